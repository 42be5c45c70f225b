using System.Text;
using System.IO;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// The other output of the compile step, alongside the Decs.
///
/// Ships the mod's own art under <c>Assets/</c>. Icons are compressed to <c>.ashtex</c>,
/// which the loader serves in place of the <c>.png</c> the game asks for. Meshes and audio
/// clips are copied as they are.
///
/// Whenever a file cannot be shipped, the lane hands back the base-game value and records a
/// warning, so the mod still loads.
/// </summary>
public sealed class AssetLane
{
    /// <summary>The edge length of the game's own icons.</summary>
    private const int GameIconEdge = 128;

    /// <summary>
    /// What one of the game's own icons costs on the VRAM ledger. Warning about a larger icon
    /// IS comparing it against this.
    /// </summary>
    private const long GameIconVram = 21872L;

    private readonly IAssetSource _source;
    private readonly string _assetsDir;
    private readonly string _modId;

    /// <summary>
    /// What got written and where it came from. This is the cross-Dec dedupe: a definition
    /// can legitimately deliver the same picture under several decNames and they all land on
    /// one file.
    /// </summary>
    private readonly Dictionary<string, string> _written = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<string> _warnings = [];
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Every file this lane shipped under <c>Assets/</c>, and the source file it came from.
    /// </summary>
    public IReadOnlyDictionary<string, string> Shipped => _written;

    /// <summary>
    /// The size of the LAST icon written - that is the one its Dec just had an <c>Icon</c> line
    /// emitted for, because <see cref="IconRef"/> is called immediately after.
    /// </summary>
    public int LastIconWidth { get; private set; }

    /// <summary>Height of the last icon written. See <see cref="LastIconWidth"/>.</summary>
    public int LastIconHeight { get; private set; }

    // How many asset decisions came out as "use the base-game file".
    public int IconFallbacks { get; private set; }
    public int MeshFallbacks { get; private set; }
    public int MaterialFallbacks { get; private set; }

    public int IconsWritten { get; private set; }
    public int MeshesCopied { get; private set; }
    public long BytesWritten { get; private set; }

    /// <summary>
    /// Never throws on a null source: it falls back to an empty-root FolderAssetSource. The mod id
    /// becomes the first segment of every reference this lane hands back.
    /// </summary>
    public AssetLane(IAssetSource source, string outRoot, string modId)
    {
        _source = source ?? new FolderAssetSource("");
        _assetsDir = Path.Combine(outRoot, "Assets");
        _modId = modId;
    }

    // =========================================================================
    // Icons
    // =========================================================================

    /// <summary>
    /// Returns the <c>Icon = ...</c> value for a definition, or <paramref name="fallback"/>
    /// when the mod has no valid icon.
    /// </summary>
    public string IconRef(string spec, string fallback)
    {
        // A fallback is detected by comparing the result to the fallback string, so every early
        // return of the core method counts once here.
        string r = IconRefCore(spec, fallback);
        if (r == fallback) IconFallbacks++; // one place, not one per return
        return r;
    }

    private string IconRefCore(string spec, string fallback)
    {
        ResolvedAsset asset = _source.Resolve(spec, AssetKind.Icon);
        // A null RelativePath means the spec names no mod file at all, so the fallback is returned
        // silently with no warning.
        if (asset.RelativePath == null) return fallback;
        string rel = asset.RelativePath;

        if (!asset.Found)
        {
            Warn($"icon '{rel}' is referenced, but its file is missing from {_source.Describe()} — using the " +
                 $"base-game icon instead ({fallback})");
            return fallback;
        }

        string src = asset.SourcePath;
        // The icon's claim key is the .ashtex path, not the source's own extension, so two icons
        // differing only in extension collide here.
        string ashtexRel = Path.ChangeExtension(rel, ".ashtex");

        ClaimResult claim = Claim(ashtexRel, src);
        if (claim == ClaimResult.Conflict) return fallback;
        // A second definition sharing the icon gets the reference without a rewrite, and
        // LastIconWidth/Height stay at whatever the previous write set.
        if (claim == ClaimResult.AlreadyShipped) return Reference(ashtexRel); // a second Dec sharing it

        string dst = Path.Combine(_assetsDir, ashtexRel);
        string? decodeErr = AshTex.WriteFromFile(src, dst, mipmaps: true);
        if (decodeErr != null)
        {
            Warn($"icon '{rel}' could not be compressed ({decodeErr}) — using the base-game icon instead");
            // The claim is released on failure so a later, different source may still take this
            // path; the half-written file may remain on disk.
            _written.Remove(ashtexRel);
            return fallback;
        }

        // Dimensions come from reading back the written file; an unreadable result records 0x0
        // rather than stale numbers.
        var (w, h, _, _) = AshTex.Read(dst, out string? readErr);
        LastIconWidth = readErr == null ? w : 0;
        LastIconHeight = readErr == null ? h : 0;
        IconsWritten++;
        BytesWritten += new FileInfo(dst).Length;
        // This runs only on a fresh write, so a shared icon warns once, not once per definition.
        WarnIfOversized(rel, dst);
        return Reference(ashtexRel);
    }

    /// <summary>
    /// A mesh that uses a normal map but carries no vertex tangents shades wrong in game,
    /// because a mod's mesh is read at runtime and nothing generates the tangents for it.
    /// </summary>
    private void WarnIfNormalMappedWithoutTangents(string rel, string writtenPath)
    {
        MeshConvert.TangentReport report = MeshConvert.InspectTangents(writtenPath);
        if (!report.NormalMappedWithoutTangents) return;

        Warn($"model '{rel}' has {report.NormalMappedMaterials} of {report.Materials} material(s) using a normal map, " +
             $"but {report.PrimitivesMissingTangent} of its primitive(s) carry no vertex tangents — so the normal " +
             "map is sampled in a tangent space that does not exist and the shading will be wrong in game. " +
             "The game's own art avoids this only because Godot's editor importer generates tangents at import; " +
             "a mod's mesh is read at runtime and gets whatever the file has. Re-export with tangents enabled " +
             "(Blender's glTF exporter: Geometry > Tangents, which is OFF by default). It ships either way.");
    }

    /// <summary>
    /// An oversized icon is not wrong - it ships - but it costs VRAM the game's own icons do
    /// not, and the author should hear that.
    /// </summary>
    private void WarnIfOversized(string sourceName, string writtenPath)
    {
        var (w, h, mips, _) = AshTex.Read(writtenPath, out string? err);
        if (err != null || w <= 0) return;

        long cost = AshTex.BptcPayloadSize(w, h, mips);
        // The threshold is twice a stock icon, 43744 bytes; a 256x256 icon, roughly four times the
        // pixels, would exceed it.
        if (cost <= GameIconVram * 2) return;

        Warn($"icon '{sourceName}' is {w}x{h} and costs {cost / 1024.0:F0} KB of VRAM — " +
             $"the game's own icons are {GameIconEdge}x{GameIconEdge} at {GameIconVram / 1024.0:F0} KB " +
             $"({cost / (double)GameIconVram:F0}x). That is your call; it ships either way.");
    }

    // =========================================================================
    // Meshes and materials
    // =========================================================================

    /// <param name="rendererClass">
    /// The class that will consume the mesh. <c>StorageRendererProps</c> and
    /// <c>PlantRendererProps</c> also load stage meshes named after the mesh itself, so those
    /// stage files must ship beside it; see <see cref="DerivedStages"/>.
    /// </param>
    /// <returns>(MeshPath, LeafMatPath) for the renderer definition.</returns>
    public (string mesh, string material) Renderer(
        string spec, string meshFallback, string materialFallback,
        string rendererClass = "MeshRendererProps")
    {
        var r = RendererCore(spec, meshFallback, materialFallback, rendererClass);
        // Material fallbacks are counted whenever the material equals the fallback, including when
        // the mesh itself fell back.
        if (r.material == materialFallback) MaterialFallbacks++; // one place, not one per return
        return r;
    }

    private (string mesh, string material) RendererCore(
        string spec, string meshFallback, string materialFallback,
        string rendererClass = "MeshRendererProps")
    {
        // Whatever mesh was handled LAST is what the material is derived from - and that is
        // right in both cases: MeshRef leaves it set only when it DID use the mod's mesh, and
        // it clears it the moment it takes the fallback.
        string meshRef = MeshRef(spec, meshFallback, rendererClass);
        // The mesh fallback is returned unmodified, so either check catches it; any fallback mesh
        // also forces the fallback material.
        if (ReferenceEquals(meshRef, meshFallback) || meshRef == meshFallback)
            return (meshRef, materialFallback);

        // This reads state set by the MeshRef call just above; calling anything that resets
        // _lastMeshSource in between would break the pairing.
        string? material = _lastMeshSource == null
            ? null
            : AshMatWriter.Write(_lastMeshSource, _assetsDir, _lastMeshRel, _modId, _warnings);

        if (material != null)
        {
            MaterialsWritten++;
            NoteDerived(_lastMeshRel!, _lastMeshSource!);
        }

        return (meshRef, material ?? materialFallback);
    }

    /// <summary>
    /// Records every file the material writer just wrote beside the mesh, so they are listed
    /// in <see cref="Shipped"/> like everything else this lane ships.
    /// </summary>
    private void NoteDerived(string relBase, string source)
    {
        string dir = Path.GetDirectoryName(Path.Combine(_assetsDir, relBase)) ?? _assetsDir;
        if (!Directory.Exists(dir)) return;

        string stem = Path.GetFileName(relBase);
        string parent = Path.GetDirectoryName(relBase) ?? "";

        foreach (string path in Directory.GetFiles(dir))
        {
            string name = Path.GetFileName(path);
            // A file counts as the writer's output when named stem.ashmat or starting with
            // "stem_", so an unrelated file sharing that prefix is recorded too.
            bool ours = name.Equals(stem + ".ashmat", StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase);
            if (!ours) continue;

            string rel = parent.Length == 0 ? name : Path.Combine(parent, name);
            // An existing claim is never overwritten, so a path already shipped from another
            // source keeps its original entry.
            if (!_written.ContainsKey(rel)) _written[rel] = source; // first writer wins, as always
        }
    }

    public int MaterialsWritten { get; private set; }

    /// <summary>The source file of the last mesh this lane shipped, or null after a fallback.</summary>
    private string? _lastMeshSource;

    /// <summary>The as-written relative base of that source (no extension), for writing its artifacts.</summary>
    private string? _lastMeshRel;

    /// <summary>
    /// Returns the <c>MeshPath</c> value for a definition, or <paramref name="fallback"/> when
    /// the mod's mesh cannot be shipped.
    /// </summary>
    public string MeshRef(string spec, string fallback,
        string rendererClass = "MeshRendererProps")
    {
        string r = MeshRefCore(spec, fallback, rendererClass);
        if (r == fallback) MeshFallbacks++; // one place, not one per return
        return r;
    }

    private string MeshRefCore(string spec, string fallback,
        string rendererClass = "MeshRendererProps")
    {
        // Cleared first so every early return leaves no mesh for RendererCore to derive a material
        // from.
        _lastMeshSource = null;
        _lastMeshRel = null;

        ResolvedAsset asset = _source.Resolve(spec, AssetKind.Model);
        if (asset.RelativePath == null) return fallback;
        string rel = asset.RelativePath;

        if (!asset.Found)
        {
            Warn($"model '{rel}' is referenced, but its file is missing from {_source.Describe()} — using the " +
                 $"base-game mesh instead ({fallback})");
            return fallback;
        }

        string src = asset.SourcePath;
        // Only .glb passes; a .gltf with the same name is refused even though the audit treats
        // .gltf as servable.
        if (!src.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
        {
            Warn($"model '{rel}' is not a .glb, and a renderer's MeshPath only ever loads " +
                 $"\"{Path.GetFileNameWithoutExtension(rel)}.glb\" — using the base-game mesh instead. " +
                 $"Export it as .glb to ship it.");
            return fallback;
        }

        // A missing stage file makes the definition throw during load, so nothing is claimed
        // or written for a mesh whose stages are not all there.
        List<string> missing = MissingDerivedStages(src, rendererClass);
        // Checked before Claim so a refused mesh reserves no path and blocks no later mesh.
        if (missing.Count > 0)
        {
            Warn($"model '{rel}' is used by a {rendererClass}, which also loads " + string.Join(" and ", missing) +
                 " — those are missing, and the game dereferences them with no null check, so the definition " +
                 "would THROW during load rather than render a placeholder. The base-game mesh was used instead; " +
                 "ship the missing stage files to use your own.");
            return fallback;
        }

        ClaimResult claim = Claim(rel, src);
        if (claim == ClaimResult.Conflict) return fallback;
        // On AlreadyShipped the copy is skipped but stage files and the last-mesh state are still
        // set, so the sharing definition still gets a material.
        if (claim == ClaimResult.Fresh)
        {
            string dst = Path.Combine(_assetsDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
            MeshesCopied++;
            BytesWritten += new FileInfo(dst).Length;
            WarnIfNormalMappedWithoutTangents(rel, dst);
        }

        CheckDerivedStages(src, rel, rendererClass);
        _lastMeshSource = src;
        // Extension dropped, as the material writer derives its own file names from this base.
        _lastMeshRel = Path.ChangeExtension(rel, null); // "Assets/X/Slot_1_Full"
        return Reference(rel);
    }

    public int ClipsCopied { get; private set; }

    /// <summary>
    /// An audio clip, shipped into the mod's <c>Assets</c> and handed back as a reference for
    /// the writer to pin.
    ///
    /// The game appends <c>.ogg</c> to a clip path and loads nothing else, so any other format
    /// is refused here with a reason. A null result leaves the definition's <c>Clip</c> out,
    /// so the game keeps the vanilla clip.
    /// </summary>
    public string? AudioRef(string spec)
    {
        ResolvedAsset asset = _source.Resolve(spec, AssetKind.Audio);
        if (asset.RelativePath == null) return null;
        string rel = asset.RelativePath;

        if (!asset.Found)
        {
            Warn($"clip '{rel}' is referenced, but its file is missing from {_source.Describe()}");
            return null;
        }

        string src = asset.SourcePath;
        string ext = Path.GetExtension(src).ToLowerInvariant();
        if (ext != ".ogg")
        {
            Warn($"clip '{rel}' is a {ext} file — the game appends .ogg to a clip path and loads nothing " +
                 $"else, so this clip was not shipped. Convert it to .ogg (a .wav here throws inside the " +
                 $"game's audio converter and takes the whole SoundDec down with it).");
            return null;
        }

        ClaimResult claim = Claim(rel, src);
        if (claim == ClaimResult.Conflict) return null;
        // A clip shared by several definitions is copied once and referenced by each.
        if (claim == ClaimResult.AlreadyShipped) return Reference(rel);

        string dst = Path.Combine(_assetsDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst, overwrite: true);
        ClipsCopied++;
        BytesWritten += new FileInfo(dst).Length;
        return Reference(rel);
    }

    // =========================================================================
    // Helpers
    // =========================================================================

    /// <summary>
    /// The stage meshes a renderer class loads by appending a suffix to the mesh's own name.
    /// The game dereferences them with no null check, so each one must ship beside the source.
    /// </summary>
    private static readonly Dictionary<string, string[]> DerivedStages = new(StringComparer.Ordinal)
    {
        ["StorageRendererProps"] = ["_Low", "_Partial", "_Full"],
        ["PlantRendererProps"]   = ["_Half", "_Sprout"],
    };

    /// <summary>
    /// The derived stages a renderer needs that this source does not have, checked BEFORE
    /// anything is claimed or written.
    /// </summary>
    private List<string> MissingDerivedStages(string source, string rendererClass)
    {
        var missing = new List<string>();
        // A null or unlisted renderer class has no stages, so the result is empty.
        if (!DerivedStages.TryGetValue(rendererClass ?? "", out var stages)) return missing;

        string dir = Path.GetDirectoryName(source) ?? "";
        string stem = Path.GetFileNameWithoutExtension(source);
        foreach (string tag in stages)
            if (!File.Exists(Path.Combine(dir, stem + tag + ".glb")))
                missing.Add(stem + tag + ".glb");
        return missing;
    }

    /// <summary>Ships every stage file a renderer class loads beside the mesh itself.</summary>
    private void CheckDerivedStages(string source, string rel, string rendererClass)
    {
        if (!DerivedStages.TryGetValue(rendererClass ?? "", out var stages)) return;

        string dir = Path.GetDirectoryName(source) ?? "";
        string stem = Path.GetFileNameWithoutExtension(source);

        foreach (string tag in stages)
        {
            string abs = Path.Combine(dir, stem + tag + ".glb");
            // Normally unreachable, because MissingDerivedStages refused such a mesh first; it
            // catches a file removed between the two checks.
            if (!File.Exists(abs))
            {
                Warn($"'{rel}' is used by a {rendererClass}, which also loads \"{stem}{tag}.glb\" — that file " +
                     "is missing, so the game will render a placeholder for it. The signing gate will refuse this.");
                continue;
            }

            string stageRel = Path.Combine(Path.GetDirectoryName(rel) ?? "", stem + tag + ".glb");
            // Conflicting or already-shipped stages are skipped without copying; a conflict has
            // already warned inside Claim.
            if (Claim(stageRel, abs) != ClaimResult.Fresh) continue;

            string dst = Path.Combine(_assetsDir, stageRel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(abs, dst, overwrite: true);
            MeshesCopied++;
            BytesWritten += new FileInfo(dst).Length;
        }
    }

    /// <summary>The summary of what this lane shipped, or "" when it did nothing at all.</summary>
    public string Report()
    {
        // Clips and materials alone do not make this report non-empty.
        if (IconsWritten == 0 && MeshesCopied == 0 && _warnings.Count == 0) return "";

        var sb = new StringBuilder();
        sb.Append("\nASSETS: this mod ships ").Append(IconsWritten).Append(" icon(s) and ")
          .Append(MeshesCopied).Append(" mesh(es) of its own, ")
          .Append((BytesWritten / 1024.0).ToString("F1")).Append(" KB under Assets/.\n");

        if (IconsWritten > 0)
            sb.Append("  Icons are compressed to .ashtex; the game asks for \".png\" and the loader serves the\n")
              .Append("  compressed file in its place, which is the only way a mod texture reaches VRAM compressed.\n");

        if (_warnings.Count > 0)
        {
            sb.Append("\n  WARNINGS — these fell back to base-game art, so the mod still loads:\n");
            foreach (string warning in _warnings) sb.Append("   - ").Append(warning).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>The reference a definition carries: the mod id, then the path without extension.</summary>
    private string Reference(string rel) =>
        _modId + "/" + Path.ChangeExtension(rel, null).Replace('\\', '/');

    /// <summary>
    /// Reserves <paramref name="rel"/> for <paramref name="source"/>. The same source twice is
    /// shared; two different sources on one path keep the first and warn about the second.
    /// </summary>
    private ClaimResult Claim(string rel, string source)
    {
        if (_written.TryGetValue(rel, out string? kept))
        {
            // Source paths compare case-insensitively, matching the keys of _written.
            if (string.Equals(kept, source, StringComparison.OrdinalIgnoreCase)) return ClaimResult.AlreadyShipped;

            Warn($"two different files both want to be Assets/{rel.Replace('\\', '/')} — '{kept}' was kept and " +
                 $"'{source}' was not shipped. Rename one of them.");
            return ClaimResult.Conflict;
        }

        // The first source to reach a path owns it for the lane's lifetime.
        _written[rel] = source;
        return ClaimResult.Fresh;
    }

    private void Warn(string message) => _warnings.Add(message);

    private enum ClaimResult
    {
        Fresh,
        AlreadyShipped,
        Conflict,
    }
}
