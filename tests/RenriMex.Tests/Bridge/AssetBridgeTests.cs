using System.Text;
using Godot;
using RenriMex.ModLoader;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.AssetBridging;

using Bridge = RenriMex.AssetBridge.Bridge;
using LoaderAssets = RenriMex.ModLoader.AssetBridge;

/// <summary>The bridge as the game meets it: installed once by the loader, serving one test mod's folder.</summary>
public sealed class ServedMod : IDisposable
{
    /// <summary>
    /// Shared by every instance; each mod is the subfolder Dir gives for its Id.
    /// </summary>
    static readonly TempDir Dir = new();
    /// <summary>
    /// Makes registration and installation happen once per process; later instances only pass their
    /// own folder to UseMods.
    /// </summary>
    static bool _installed;
    public readonly string Id = "bridge" + Guid.NewGuid().ToString("N")[..8];
    public string Folder => Dir[Id];

    public ServedMod()
    {
        Directory.CreateDirectory(Folder);
        // Runs before the install guard so that every instance, not just the first, gives its
        // folder to the loader.
        LoaderAssets.UseMods(new[] { new ModInfo { Id = Id, Dir = Folder } });
        if (_installed) return;
        _installed = true;
        GameResources.Register();
        // The test output folder is passed as the base directory; the constructor fails the test
        // if Install returns false.
        Assert.True(LoaderAssets.Install(AppContext.BaseDirectory));
    }

    /// <summary>
    /// Creates the parent directories first so that nested paths like "Assets/Icons/Sword.ashtex"
    /// can be written; returns the full path.
    /// </summary>
    public string Write(string rel, string text) { var p = Path.Combine(Folder, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, text); return p; }
    public string Write(string rel, byte[] data) { var p = Path.Combine(Folder, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllBytes(p, data); return p; }
    /// <summary>The path the game asks for: the mod id, then the path under the mod's Assets folder.</summary>
    public string Res(string rel) => $"res://{Id}/{rel["Assets/".Length..]}";
    /// <summary>
    /// Empty: the folder stays in the shared temp directory; the method lets tests declare
    /// instances with `using`.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Layout: four 32-bit ints (a magic word, width, height, and the mip flag as 1 or 0) in
    /// BitConverter's native byte order make a 16-byte header, followed by a zero payload of the
    /// size BptcPayloadSize gives. An 8x4 texture without mips is 16 + 32 = 48 bytes.
    /// </summary>
    public static byte[] AshTex(int w, int h, bool mips)
    {
        var b = new MemoryStream();
        foreach (var v in new[] { 0x41534254, w, h, mips ? 1 : 0 }) b.Write(BitConverter.GetBytes(v));
        b.Write(new byte[RenriMex.ModLoader.AshTexFormat.BptcPayloadSize(w, h, mips)]);
        return b.ToArray();
    }

    /// <summary>
    /// Layout: an 8-byte ASCII tag, int version 1, float fps, int frame count and int bone count,
    /// then each bone name as a ushort UTF-8 length plus its bytes, then one pose per frame. Two
    /// bones over three frames take 3 × (3 + 2 × 4) floats × 4 bytes = 132 bytes of pose data.
    /// </summary>
    public static byte[] AshAnimClip(string[] bones, int frames = 3, float fps = 30)
    {
        var b = new MemoryStream();
        b.Write(Encoding.ASCII.GetBytes("ASHANIM1"));
        b.Write(BitConverter.GetBytes(1)); b.Write(BitConverter.GetBytes(fps)); b.Write(BitConverter.GetBytes(frames)); b.Write(BitConverter.GetBytes(bones.Length));
        foreach (var n in bones) { var nb = Encoding.UTF8.GetBytes(n); b.Write(BitConverter.GetBytes((ushort)nb.Length)); b.Write(nb); }
        for (int f = 0; f < frames; f++)
        {
            // The root position rises 0.1 per frame on Y, so the position track has changing keys;
            // each bone then gets the identity rotation (0, 0, 0, 1).
            foreach (var x in new float[] { 0, f * 0.1f, 0 }) b.Write(BitConverter.GetBytes(x));
            for (int i = 0; i < bones.Length; i++) foreach (var x in new float[] { 0, 0, 0, 1 }) b.Write(BitConverter.GetBytes(x));
        }
        return b.ToArray();
    }
}

/// <summary>The game's own resources the bridge builds on (its crop and outline materials).</summary>
sealed class GameResources : ResourceFormatLoader
{
    /// <summary>
    /// Lets the bridge load the two game material paths, which have no file behind them in the
    /// tests.
    /// </summary>
    public static void Register() => ResourceLoader.AddResourceFormatLoader(new GameResources());
    /// <summary>
    /// Matches only these two exact paths, whatever type is asked for.
    /// </summary>
    public override bool _RecognizePath(string path, StringName type) => path is "res://Textures/Plants/PotatoMat.tres" or "res://Textures/CustomOutlineMat.tres";
    public override bool _Exists(string path) => _RecognizePath(path, "");
    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        var m = new ShaderMaterial { Shader = new Shader { Code = "shader_type spatial;\nvoid vertex() {\n}\n" } };
        // The substring test tells CustomOutlineMat from PotatoMat; only the outline material gets
        // a "Width" parameter.
        if (path.Contains("Outline")) m.SetShaderParameter("Width", 0.01f);
        return m;
    }
}

public class AssetBridgeTests
{
    static Variant NoLoad(string p) => default;

    [Fact]
    public void ContractRulesRefuseAStaleLoaderAndMissingDelegatesAndASecondInstallChangesNothing()
    {
        using var mod = new ServedMod();
        Func<string, bool> yes = _ => true;
        Func<string, string?> none = _ => null;
        // The bridge expects version 5, so a loader declaring 4 is refused with a message instead
        // of an exception.
        string? stale = Bridge.Install(4, yes, yes, none, "s", "p", _ => { }, (_, _) => { }, false);
        Assert.StartsWith("contract mismatch: loader speaks v4", stale);
        // A null resolver delegate is also reported through the returned message.
        Assert.Equal("install refused: the resolver delegates were not supplied", Bridge.Install(5, yes, null!, none, "s", "p", null!, null!, false));
        // A null return means no refusal; the two null action delegates are accepted.
        Assert.Null(Bridge.Install(5, yes, yes, none, "s", "p", null!, null!, false));
        // The first installation's delegates still decide: this path is not the test mod's, so it is not served.
        Assert.False(ResourceLoader.Exists("res://someone.else/Assets/x.png"));
    }

    [Fact]
    public void ServesEveryKindOfModAsset()
    {
        using var mod = new ServedMod();
        mod.Write("Assets/Icons/Sword.ashtex", ServedMod.AshTex(64, 32, true));
        mod.Write("Assets/Mats/Steel.ashmat", $"{{\"format\":1,\"shader\":\"pbr\",\"albedo_color\":[0.5,0.25,1,1],\"roughness\":0.4,\"metallic\":0.8,\"albedo\":\"{mod.Res("Assets/Icons/Sword.png")}\",\"transparency\":\"alpha\"}}");
        mod.Write("Assets/Mats/Leaf.ashmat", "{\"format\":1,\"shader\":\"plant\",\"alpha_scissor\":0.3,\"sway_speed\":2}");
        mod.Write("Assets/Fx/Torch.ashvfx", "{\"format\":1,\"emitters\":[{\"name\":\"Flame\",\"amount\":40,\"lifetime\":0.5}],\"light\":{\"energy\":2,\"flicker\":0.3}}");
        mod.Write("Assets/Anims/Wave.ashanim", ServedMod.AshAnimClip(new[] { "DEF-Hips", "DEF-Head" }));
        Glb.Png(Path.Combine(mod.Folder, "Assets/Icons/Plain.png"), 16, 8);
        Glb.Wav(Path.Combine(mod.Folder, "Assets/Sounds/Hit.wav"));
        mod.Write("Assets/Sounds/Song.ogg", new byte[] { (byte)'O', (byte)'g', (byte)'g', (byte)'S', 0 });
        Glb.Triangle(Path.Combine(mod.Folder, "Assets/Models/Rock.glb"), material: "Steel");

        var tex = ResourceLoader.Load<Texture2D>(mod.Res("Assets/Icons/Sword.png"))!;
        Assert.Equal((64, 32), (tex.GetWidth(), tex.GetHeight()));
        // BPTC with mipmaps follows from the header AshTex wrote: 64x32 and a mip flag of 1.
        Assert.Equal(Image.Format.BptcRgba, tex.GetImage().GetFormat());
        Assert.True(tex.GetImage().HasMipmaps());

        var steel = ResourceLoader.Load<StandardMaterial3D>(mod.Res("Assets/Mats/Steel.tres"))!;
        Assert.Equal((0.4f, 0.8f), (steel.Roughness, steel.Metallic));
        Assert.Equal(new Color(0.5f, 0.25f, 1, 1), steel.AlbedoColor);
        Assert.Equal(64, steel.AlbedoTexture.GetWidth());
        Assert.Equal(BaseMaterial3D.TransparencyEnum.Alpha, steel.Transparency);
        Assert.NotNull(steel.NextPass);                                              // the game's outline

        var leaf = ResourceLoader.Load<ShaderMaterial>(mod.Res("Assets/Mats/Leaf.tres"))!;
        // The "alpha_scissor" key becomes the shader parameter "alpha_scissor_threshold"; it is
        // compared to three decimal places.
        Assert.Equal(0.3f, leaf.GetShaderParameter("alpha_scissor_threshold").AsSingle(), 3);
        Assert.Equal(2f, leaf.GetShaderParameter("sway_speed").AsSingle());

        var torch = ResourceLoader.Load<PackedScene>(mod.Res("Assets/Fx/Torch.tscn"))!.Instantiate();
        var flame = torch.GetChildren().OfType<GpuParticles3D>().Single();
        Assert.Equal(("Flame", 40), (flame.Name.ToString(), flame.Amount));
        Assert.Single(torch.GetChildren().OfType<OmniLight3D>());

        var wave = ResourceLoader.Load<PackedScene>(mod.Res("Assets/Anims/Wave.tscn"))!.Instantiate();
        var clip = wave.GetChildren().OfType<AnimationPlayer>().Single().GetAnimation("Wave");
        Assert.Equal(3, clip.GetTrackCount());                                     // hips position + two bone rotations
        // Three frames at 30 fps span two frame steps, so the length is (3 − 1) / 30.
        Assert.Equal(2f / 30f, clip.Length, 4);

        Assert.Equal(16, ResourceLoader.Load<Texture2D>(mod.Res("Assets/Icons/Plain.png"))!.GetWidth());
        Assert.Equal(8000, ResourceLoader.Load<AudioStreamWav>(mod.Res("Assets/Sounds/Hit.wav"))!.MixRate);
        // The file is only five bytes starting with "OggS"; the test only asks for a non-null
        // stream.
        Assert.NotNull(ResourceLoader.Load<AudioStreamOggVorbis>(mod.Res("Assets/Sounds/Song.ogg")));

        var rock = ResourceLoader.Load<PackedScene>(mod.Res("Assets/Models/Rock.glb"))!.Instantiate();
        var mesh = (ArrayMesh)rock.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().Single().Mesh;
        Assert.NotEqual(0L, (long)mesh.SurfaceGetFormat(0) & (long)Mesh.ArrayFormat.FormatTangent);   // generated for the outline
        // 12 floats are 3 vertices × 4 components (xyz plus w).
        Assert.Equal(12, mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Tangent].AsFloat32Array().Length);
    }

    [Fact]
    public void MissingFilesGetPlaceholdersAndForeignPathsAreLeftAlone()
    {
        using var mod = new ServedMod();
        var missing = ResourceLoader.Load<ImageTexture>(mod.Res("Assets/Icons/Nothing.png"))!;
        Assert.True(missing.GetWidth() > 0);                                        // the magenta checker
        Assert.IsType<AudioStreamWav>(ResourceLoader.Load(mod.Res("Assets/Sounds/Nothing.ogg")));
        Assert.IsType<PackedScene>(ResourceLoader.Load(mod.Res("Assets/Models/Nothing.glb")));
        Assert.IsType<StandardMaterial3D>(ResourceLoader.Load(mod.Res("Assets/Mats/Nothing.tres")));
        Assert.False(ResourceLoader.Exists(mod.Res("Assets/Icons/Nothing.png")));
        Assert.Null(ResourceLoader.Load("res://UI/Items/PotatoIcon.png"));            // not the mod's: the engine's own, absent here

        // 40 bytes are the 16-byte header plus 24 payload bytes, too few for the payload, so the
        // load gives null rather than a placeholder.
        mod.Write("Assets/Icons/Torn.ashtex", ServedMod.AshTex(8, 8, false)[..40]);
        Assert.Null(ResourceLoader.Load<Texture2D>(mod.Res("Assets/Icons/Torn.png")));
        mod.Write("Assets/Mats/Odd.ashmat", "{\"shader\":\"Plant\"}");               // case matters: refused, stand-in material
        var odd = ResourceLoader.Load<StandardMaterial3D>(mod.Res("Assets/Mats/Odd.tres"))!;
        Assert.Equal(new Color(0.37f, 0.53f, 0.71f, 1f), odd.AlbedoColor);
    }
}

/// <summary>
/// These tests call the parsers directly on bytes and JSON, without the engine's resource loading.
/// </summary>
public class AssetFormatTests
{
    [Fact]
    public void EffectParsingClampsAndRefuses()
    {
        Assert.Null(AshVfx.Parse("{\"format\":2}", out var p1));
        Assert.Contains("it declares format 2 and this build reads 1", p1);
        Assert.Null(AshVfx.Parse("[1]", out var p2));
        Assert.Contains("it is not a JSON object", p2);
        // Six emitters are cut to 4, an amount of 100000 is clamped to MaxAmount, and the dotted
        // name "a.b" is replaced by the 1-based "Emitter2".
        var fx = AshVfx.Parse("{\"emitters\":[{\"amount\":100000},{\"name\":\"a.b\"},{},{},{},{}]}", out var p3)!;
        Assert.Equal(4, fx.Emitters.Count);
        Assert.Equal(AshVfx.MaxAmount, fx.Emitters[0].Amount);
        Assert.Equal("Emitter2", fx.Emitters[1].Name);
        Assert.Contains(p3, m => m.Contains("at most 4"));
        // An empty object still parses, but it produces a warning.
        Assert.NotNull(AshVfx.Parse("{}", out var p4));
        Assert.Contains("it has no emitters and no light, so it draws nothing", p4);
    }

    [Fact]
    public void ClipsTexturesAndMaterialsRefuseWhatTheyCannotUse()
    {
        Assert.NotNull(AshAnim.Parse(ServedMod.AshAnimClip(new[] { "DEF-Hips" }), out _));
        Assert.Null(AshAnim.Parse(ServedMod.AshAnimClip(new[] { "DEF-Hips", "DEF-Hips" }), out var dup));
        Assert.Contains("it names the bone 'DEF-Hips' twice", dup);
        // One frame is below the range of 2 to 3600.
        Assert.Null(AshAnim.Parse(ServedMod.AshAnimClip(new[] { "DEF-Hips" }, frames: 1), out var one));
        Assert.Contains("it has 1 frames; a clip has 2 to 3600", one);
        var clip = ServedMod.AshAnimClip(new[] { "DEF-Hips" });
        // Dropping the last 4 bytes removes one float of the final pose; the first problem message
        // reports the short pose data.
        Assert.Null(AshAnim.Parse(clip[..^4], out var cut));
        Assert.Contains("its pose data is", cut[0]);

        var tex = ServedMod.AshTex(8, 4, false);
        Assert.True(AshTexFormat.TryParse(tex, tex.Length, out var head, out _));
        Assert.Equal((8, 4, false), (head.Width, head.Height, head.Mipmaps));
        // The stated length is one byte longer than the data, so the payload no longer fits the 32
        // bytes that an 8x4 texture needs.
        Assert.False(AshTexFormat.TryParse(tex, tex.Length + 1, out _, out var why));
        Assert.Contains("needs exactly 32", why);
        // BPTC stores 16 bytes per 4x4 block: 8x4 takes 2 blocks, and each smaller level rounds up
        // to one block.
        Assert.Equal(32 + 16 + 16 + 16, AshTexFormat.BptcPayloadSize(8, 4, true));   // 8x4, 4x2, 2x1, 1x1

        using var doc = System.Text.Json.JsonDocument.Parse("{\"shader\":\"Pbr\",\"transparency\":\"alpha\"}");
        // Shader names are case-sensitive: 'Pbr' is refused and quoted in the error, while
        // transparency is still read.
        Assert.Null(AshMat.ShaderOf(doc.RootElement, out var err));
        Assert.Contains("'Pbr'", err);
        Assert.Equal("alpha", AshMat.TransparencyOf(doc.RootElement, out _));
        // The model's extension is replaced by ".<material>.tres"; a material name containing
        // "../" is refused with null.
        Assert.Equal("res://m/Rock.Steel.tres", AshMat.PartMaterialPath("res://m/Rock.glb", "Steel"));
        Assert.Null(AshMat.PartMaterialPath("res://m/Assets/Rock.glb", "../x"));
    }

    [Fact]
    public void OutlineTangentsWeldCopiesAndFallBack()
    {
        // Two copies of one corner with different face normals share one averaged direction.
        float[] pos = { 0, 0, 0, 0, 0, 0.00005f, 1, 0, 0 };
        // The third normal is zero, so the third vertex takes the +Y fallback.
        float[] nrm = { 1, 0, 0, 0, 1, 0, 0, 0, 0 };
        // The first two positions are 0.00005 apart and are welded as one corner. Their normals
        // (1,0,0) and (0,1,0) average to (1,1,0)/√2, about 0.7071 per component.
        var t = OutlineTangents.FromNormals(pos, nrm);
        Assert.Equal(12, t.Length);
        Assert.Equal(t[0..3], t[4..7]);
        Assert.Equal(0.7071f, t[0], 3);
        Assert.Equal(1f, t[3]);
        Assert.Equal(new[] { 0f, 1f, 0f, 1f }, t[8..12]);                            // a zero normal falls back to +Y
        // The normals must match the positions in length, and null input throws.
        Assert.Throws<ArgumentException>(() => OutlineTangents.FromNormals(new float[3], new float[6]));
        Assert.Throws<ArgumentNullException>(() => OutlineTangents.FromNormals(null!, new float[3]));
    }
}
