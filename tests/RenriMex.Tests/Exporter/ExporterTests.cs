/*
 * Tests the exporter, which turns a definition bundle and a mod folder into a game mod. FindRepo
 * walks up from the test binaries to the folder holding RenriMex.sln, where the shared example
 * bundle and example mod live. ModFolder copies that example mod into a fresh temp dir so each
 * test can change it. Most tests run AoaModExporter.Export and read back the written mod.json,
 * Decs XML, Assets, attribution and UNMAPPED report. Others call the pieces directly: reference
 * validation, audit, merge, discovery, license lookup, mesh conversion and game catalogue reading.
 * The last test starts the ExportExample program as a child process against a fake game folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using RenriMex.Shared.Integration;
using RenriMex.Shared.Integration.Aoa;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Exporter;

public class ExporterTests
{
    /// <summary>
    /// Resolved once in the static initializer; if no RenriMex.sln is found, the thrown exception
    /// fails every test in the class.
    /// </summary>
    static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        // Stops at the filesystem root, where Parent is null.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "RenriMex.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("RenriMex.sln");
    }

    static string Example(string rel) => Path.Combine(Repo, "003_RenriMexShared", "example", rel);

    /// <summary>
    /// Reads the file again on every call, so each test gets its own bundle to change.
    /// </summary>
    static DefinitionBundle ExampleBundle() => JsonSerializer.Deserialize<DefinitionBundle>(File.ReadAllText(Example("bundle.json")), AshJson.Default)!;

    static string ModFolder(TempDir dir)
    {
        // Copies recursively and keeps the relative layout; File.Copy does not overwrite, so it
        // depends on a fresh TempDir.
        foreach (var f in Directory.GetFiles(Example("mod"), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir["mod"], Path.GetRelativePath(Example("mod"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        return dir["mod"];
    }

    [Fact]
    public void ExportsABundleAsAGameMod()
    {
        using var dir = new TempDir();
        string mod = ModFolder(dir);
        dir.Write("mod/icons/.renrimex-origin.json", "{\"pack\":\"Ore Pack\",\"license\":\"CC-BY-4.0\",\"attribution\":\"Ore by A. Artist\",\"url\":\"https://example.org/ore\"}");
        var bundle = ExampleBundle();
        // Adding a building makes the exporter write Buildings.xml; its cost refers to an item by
        // name.
        bundle.Buildings.Add(new DefinitionBundle.BuildingDef { Name = "Smelter", Cost = { "Iron Ore" } });
        string? outDir = new AoaModExporter().Export(mod, "Ironhold", bundle);
        // The output goes to <mod>/export/aoa/<mod name>.
        Assert.Equal(Path.Combine(mod, "export", "aoa", "Ironhold"), outDir);

        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir!, "mod.json"))))
            Assert.Equal(("Ironhold", "1.2.0", "RenriMex"), (manifest.RootElement.GetProperty("id").GetString(), manifest.RootElement.GetProperty("version").GetString(), manifest.RootElement.GetProperty("author").GetString()));
        var decs = Directory.GetFiles(Path.Combine(outDir!, "Decs")).Select(Path.GetFileName).ToList();
        // All six files must be present; other Decs files are allowed.
        Assert.Subset(new HashSet<string?> { "Resources.xml", "Items.xml", "Sounds.xml", "Creatures.xml", "LootTables.xml", "Buildings.xml" }, decs.ToHashSet());
        string items = File.ReadAllText(Path.Combine(outDir!, "Decs", "Items.xml"));
        Assert.Contains("<Icon>Ironhold/ore</Icon>", items);
        Assert.Contains("<MeshPath>Ironhold/rock</MeshPath>", items);
        Assert.Contains("<Prefab>Models/Creatures/Deer</Prefab>", File.ReadAllText(Path.Combine(outDir!, "Decs", "Creatures.xml")));
        Assert.Contains("<IronOre>2</IronOre>", File.ReadAllText(Path.Combine(outDir!, "Decs", "Creatures.xml")));

        var tex = File.ReadAllBytes(Path.Combine(outDir!, "Assets", "ore.ashtex"));
        // The exported icon must be a valid ashtex; `why` carries the parse failure into the
        // assert message.
        Assert.True(RenriMex.ModLoader.AshTexFormat.TryParse(tex, tex.Length, out var head, out var why), why);
        Assert.Equal((16, 16), (head.Width, head.Height));
        Assert.True(File.Exists(Path.Combine(outDir!, "Assets", "rock.glb")));
        Assert.Equal("standard", RenriMex.ModLoader.AshMat.ShaderOfFile(Path.Combine(outDir!, "Assets", "rock.ashmat")));
        Assert.True(File.Exists(Path.Combine(outDir!, "Assets", "hit.ogg")));
        Assert.Contains("CC-BY-4.0", File.ReadAllText(Path.Combine(outDir!, "Assets", ".renrimex-provenance.json")));
        Assert.Contains("Ore by A. Artist", File.ReadAllText(Path.Combine(outDir!, "ATTRIBUTION.txt")));
        string unmapped = File.ReadAllText(Path.Combine(outDir!, "UNMAPPED.txt"));
        // Removing carriage returns makes the match independent of line endings.
        Assert.Contains("ASSET AUDIT: 6 reference(s) into this mod's own namespace, all of them served.", unmapped.Replace("\r", ""));
    }

    [Fact]
    public void TheModelsMaterialCarriesIntoItsAshmat()
    {
        using var dir = new TempDir();
        string mod = ModFolder(dir);
        // The glTF base colour, roughness and metallic factors of the "Red" material are expected
        // to carry into the exported ashmat.
        Glb.Triangle(Path.Combine(mod, "models", "rock.glb"), "Red", materialFields: ",\"pbrMetallicRoughness\":{\"baseColorFactor\":[1,0,0,1],\"roughnessFactor\":0.25,\"metallicFactor\":0.5}");
        string outDir = new AoaModExporter().Export(mod, "Ironhold", ExampleBundle())!;
        string mat = File.ReadAllText(Path.Combine(outDir, "Assets", "rock.ashmat"));
        Assert.Contains("\"albedo_color\": [1, 0, 0, 1]", mat);
        Assert.Contains("\"roughness\": 0.25", mat);
        Assert.Contains("\"metallic\": 0.5", mat);
    }

    [Fact]
    public void ABlankLocomotionClipTakesItsFallbackAndOnlyVisitOrdersCarryAVisit()
    {
        using var dir = new TempDir();
        var bundle = ExampleBundle();
        bundle.AnimTrees.Add(new DefinitionBundle.AnimTreeDef { Name = "Strider", Idle = "Stand", WalkForward = "Walk" });
        // The group has a Visit object but no visit orders, so the expected output is DefendArea
        // orders without MoveToArea.
        bundle.SpawnTables.Add(new DefinitionBundle.SpawnTableDef { Name = "Raid", Sets = { new() { Groups = { new() { Group = "RaidersLow", Visit = new() } } } } });
        string outDir = new AoaModExporter().Export(ModFolder(dir), "Ironhold", bundle)!;
        Assert.Contains("<Forward>Walk</Forward>", File.ReadAllText(Path.Combine(outDir, "Decs", "AnimationTrees.xml")));
        string spawns = File.ReadAllText(Path.Combine(outDir, "Decs", "SpawnTables.xml"));
        Assert.Contains("<Orders class=\"GroupOrders_DefendArea\">", spawns);
        Assert.DoesNotContain("<MoveToArea>", spawns);
    }

    [Fact]
    public void BrokenReferencesAndUnknownAssetsAreReportedNotThrown()
    {
        using var dir = new TempDir();
        string mod = ModFolder(dir);
        var bundle = ExampleBundle();
        bundle.Items[0].Icon = "icon:missing.png";
        bundle.Creatures[0].BaseRig = "Dragon";
        // Three broken references: a missing icon, an unknown rig and a workbench name absent from
        // Buildings; "Iron Ore" still resolves.
        bundle.Recipes.Add(new DefinitionBundle.RecipeDef { Name = "Smelt", Workbench = "NoSuchBench", Inputs = { "Iron Ore" }, Outputs = { "Iron Ingot" } });
        var dangling = BundleReferences.Validate(bundle);
        Assert.Contains(dangling, u => u.Field == "Workbench" && u.Value == "NoSuchBench" && u.LookedIn.SequenceEqual(new[] { "Buildings" }));
        Assert.DoesNotContain(dangling, u => u.Value == "Iron Ore");
        // Export still returns a folder and lists the problems in UNMAPPED.txt instead of
        // throwing.
        string? outDir = new AoaModExporter().Export(mod, "Ironhold", bundle);
        Assert.NotNull(outDir);
        string unmapped = File.ReadAllText(Path.Combine(outDir!, "UNMAPPED.txt"));
        Assert.Contains("Dragon", unmapped);
        Assert.Contains("missing.png", unmapped);
        // Creatures.xml may not be written at all; it is then read as empty.
        Assert.DoesNotContain("OreDeer", File.Exists(Path.Combine(outDir!, "Decs", "Creatures.xml")) ? File.ReadAllText(Path.Combine(outDir!, "Decs", "Creatures.xml")) : "");
    }

    [Fact]
    public void AuditFindsAReferenceNothingServes()
    {
        using var dir = new TempDir();
        // There are three references: two in the namespace "m" and one game path; only m/ore has a
        // served file, whose contents are not inspected, so Checked is 2 and one is missing.
        dir.Write("out/Decs/Items.xml", "<Decs><ItemDec decName=\"A\"><Icon>m/ore</Icon><MeshPath>m/gone</MeshPath><Other>Models/Items/Wood</Other></ItemDec></Decs>");
        dir.Write("out/Assets/ore.ashtex", "x");
        var r = ExportAudit.Run(dir["out"], "m");
        Assert.Equal(2, r.Checked);
        Assert.Single(r.Missing);
        Assert.Contains("m/gone", r.Missing[0]);
        Assert.False(r.Clean);
    }

    [Fact]
    public void MergeReportsConflictsAndDiscoveryFindsBundles()
    {
        var a = new DefinitionBundle();
        a.Items.Add(new DefinitionBundle.ItemDef { Name = "Ingot", Value = 5 });
        var b = new DefinitionBundle();
        b.Items.Add(new DefinitionBundle.ItemDef { Name = "Ingot", Value = 9 });
        b.Resources.Add(new DefinitionBundle.ResourceDef { Name = "Ore" });
        // The same name with different values is a conflict that names both sources in order; the
        // resource that does not conflict is still merged.
        var merged = BundleMerge.Merge(new[] { new BundleMerge.Source(a, "a.json"), new BundleMerge.Source(b, "b.json") });
        Assert.False(merged.Ok);
        Assert.Equal("Items 'Ingot' is defined differently by a.json and b.json", merged.Conflicts.Single().ToString());
        Assert.Single(merged.Bundle.Resources);

        using var dir = new TempDir();
        dir.Write("modroot/export/bundle.json", JsonSerializer.Serialize(a));
        dir.Write("modroot/definitions/extra.json", JsonSerializer.Serialize(b));
        dir.Write("modroot/notes.json", "{\"hello\":1}");
        var found = BundleDiscovery.Find(dir["modroot"]);
        Assert.Contains(dir["modroot/export/bundle.json"], found);
        Assert.DoesNotContain(dir["modroot/notes.json"], found);
        Assert.False(BundleDiscovery.LooksLikeBundle(dir["modroot/notes.json"]));
    }

    /// <summary>
    /// Lookup trims spaces and ignores case, and unknown ids give null.
    /// </summary>
    [Theory]
    [InlineData("cc0-1.0", true, false)]
    [InlineData(" CC-BY-4.0 ", true, true)]
    [InlineData("CC-BY-NC-4.0", false, true)]
    public void LicenseTermsAreLookedUpLoosely(string id, bool redistributable, bool attribution)
    {
        var t = LicensePolicy.Lookup(id)!.Value;
        Assert.Equal((redistributable, attribution), (t.Redistributable, t.AttributionRequired));
        Assert.Null(LicensePolicy.Lookup("my-own-license"));
        Assert.True(LicensePolicy.IsOwnWork("OWN-WORK"));
    }

    [Fact]
    public void ConvertsAnObjInProcessAndMeasuresTheResult()
    {
        using var dir = new TempDir();
        dir.Write("crate.mtl", "newmtl wood\nKd 0.6 0.4 0.2\n");
        // The quad splits into 2 triangles and the second face adds 1, giving 3. The extents 2, 1
        // and 3 scaled by 0.5 give 1, 0.5 and 1.5. The file has no normals or UVs, and tangents
        // are reported missing.
        string obj = dir.Write("crate.obj", "mtllib crate.mtl\no Crate\nv 0 0 0\nv 2 0 0\nv 2 1 0\nv 0 1 0\nv 0 0 3\nusemtl wood\nf 1 2 3 4\nf 1 2 5\n");
        var r = MeshConvert.ToGlb(obj, dir["crate.glb"], new MeshConvert.Options { Scale = 0.5f });
        Assert.True(r.Ok, r.Error);
        Assert.Equal(3, r.Triangles);
        Assert.Equal((1f, 0.5f, 1.5f), (r.SizeX, r.SizeY, r.SizeZ));
        var tangents = MeshConvert.InspectTangents(dir["crate.glb"]);
        Assert.True(tangents.AnyMissing);
        var extent = MeshFootprint.Measure(dir["crate.glb"])!.Value;
        Assert.Equal(1.0, extent.X, 3);
        Assert.Equal(1.5, extent.Z, 3);
        // A depth of 1.5 at a tile size of 1.0 rounds up to 2 tiles.
        Assert.Equal(2, extent.TilesZ(1.0));

        dir.Write("ship.fbx", "not really");
        // A bogus fbx fails through Ok rather than an exception.
        var fbx = MeshConvert.ToGlb(dir["ship.fbx"], dir["ship.glb"]);
        Assert.False(fbx.Ok);
    }

    [Fact]
    public void ReadsTheGamesCatalogueAndInstall()
    {
        using var dir = new TempDir();
        // Ore declares no mesh and takes its MeshPath from the abstract Base through its parent
        // attribute.
        dir.Write("game/Decs/Items.xml", "<Decs><ItemDec decName=\"Base\" abstract=\"true\"><Renderer><MeshPath>Models/Items/Crate</MeshPath></Renderer></ItemDec>" +
                                         "<ItemDec decName=\"Ore\" parent=\"Base\"><Label>ore</Label><Icon>UI/Items/Ore</Icon></ItemDec></Decs>");
        // The malformed file adds a warning starting with its name and does not stop the read.
        dir.Write("game/Decs/Broken.xml", "<Decs><oops");
        var assets = GameCatalogue.Read(dir["game/Decs"], out var warnings);
        var ore = assets.Single(a => a.DecName == "Ore");
        Assert.Equal(("UI/Items/Ore", "Models/Items/Crate"), (ore.IconPath, ore.MeshPath));   // the mesh comes from its parent
        Assert.Contains(warnings, w => w.StartsWith("Broken.xml"));
        var install = GameInstall.At(dir["game"]);
        Assert.False(install.IsComplete);
        Assert.Contains("aoa.pck", install.MissingPiece);
    }

    [Fact]
    public void TheRunnerExtractsGameArtThroughAChildCopyOfTheProgram()
    {
        using var dir = new TempDir();
        string mod = ModFolder(dir);
        dir.Write("game/Decs/Items.xml", "<Decs><ItemDec decName=\"Ore\"><Icon>UI/Items/Ore</Icon><Renderer><MeshPath>Models/Rock</MeshPath><Material>Textures/RockMat</Material></Renderer></ItemDec></Decs>");
        // aoa.pck is written as a zip holding a model and an icon under the paths that the Decs
        // entry names.
        using (var zip = ZipFile.Open(dir["game/aoa.pck"], ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Example("mod/models/rock.glb"), "Models/Rock.glb");
            zip.CreateEntryFromFile(Example("mod/icons/ore.png"), "UI/Items/Ore.png");
        }
        // The ExportExample program is expected next to the test assembly, with the .exe suffix
        // only on Windows.
        string exe = Path.Combine(Path.GetDirectoryName(typeof(ExporterTests).Assembly.Location)!, OperatingSystem.IsWindows() ? "ExportExample.exe" : "ExportExample");
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Example("bundle.json"), mod, "--game", dir["game"] }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe cannot block the child while
        // the test waits.
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit(120_000);
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("extracted 1/1 Ore", stdout);
        Assert.Contains("game art: 2 file(s) written, 1 skipped", stdout);
        Assert.True(File.Exists(Path.Combine(mod, "game-art", "Ore.glb")));
        Assert.True(File.Exists(Path.Combine(mod, "game-art", "Ore_icon.png")));
        Assert.Contains("proprietary", File.ReadAllText(Path.Combine(mod, "game-art", ".renrimex-origin.json")));
        Assert.Contains(Path.Combine(mod, "export", "aoa", "Ironhold"), stdout);
    }
}
