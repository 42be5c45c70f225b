using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration;

/// <summary>
/// The outcome of resolving an asset spec.
///
/// A record with a null <see cref="SourcePath"/> still carries its
/// <see cref="RelativePath"/>, so a consumer whose layout puts the file in a
/// known place without a copy it can reach — the .22 preview's VFS, mainly —
/// can find it there. Any other consumer reads <see cref="Found"/> and warns.
/// </summary>
public readonly struct ResolvedAsset
{
    /// <summary>A real file on disk, or null.</summary>
    public string SourcePath { get; }

    /// <summary>
    /// Path relative to the asset folder, for consumers whose files live in a
    /// layout rather than on disk.
    /// </summary>
    public string RelativePath { get; }

    /// <summary>
    /// A miss can still carry a RelativePath, so Found is the only test of whether a file is on
    /// disk.
    /// </summary>
    public bool Found => SourcePath != null;

    public ResolvedAsset(string sourcePath, string relativePath)
    {
        SourcePath = sourcePath;
        RelativePath = relativePath;
    }

    /// <summary>
    /// None has neither path; it is for a spec that names nothing, as opposed to a named file that
    /// is missing.
    /// </summary>
    public static readonly ResolvedAsset None = new(null, null);
}

/// <summary>
/// Files in the mod's own folders, under their own spec prefixes, with no
/// index behind them.
///
/// The projects this input serves name a model by its real file —
/// <c>model:Ship_Techrot__Salvage.glb</c> against
/// <c>models/Ship_Techrot__Salvage.glb</c> — and an icon by its file under
/// <c>icons/</c>. So there is nothing to build: the spec is already the file
/// name (ADR 0007).
/// </summary>
public sealed class FolderAssetSource : IAssetSource
{
    private readonly string _modRoot;

    public FolderAssetSource(string modRoot)
    {
        // A null root becomes "", so paths resolve against the working directory and Path.Combine
        // never sees null.
        _modRoot = modRoot ?? "";
    }

    public ResolvedAsset Resolve(string spec, AssetKind kind)
    {
        // An empty spec has nothing to resolve, whatever the kind.
        if (string.IsNullOrEmpty(spec)) return ResolvedAsset.None;

        switch (kind)
        {
            case AssetKind.Icon:
            {
                // For example, "icon:ui\\gear.png" becomes "ui/gear.png", which is looked up under
                // icons/ui/gear.png.
                string name = After(spec, "icon:");
                if (name == null) return ResolvedAsset.None;
                string p = Path.Combine(_modRoot, "icons",
                    name.Replace('/', Path.DirectorySeparatorChar));
                // A miss still returns the name, so a layout-based consumer can look for the file
                // there.
                return File.Exists(p) ? new ResolvedAsset(p, name)
                                      : new ResolvedAsset(null, name);
            }

            // The mod's own sounds/ folder first, then assets/audio/.
            case AssetKind.Audio:
            {
                // Audio alone accepts an unprefixed spec and takes it as a path relative to either
                // folder.
                string name = After(spec, "audio:") ?? spec.Replace('\\', '/').TrimStart('/');
                if (string.IsNullOrWhiteSpace(name)) return ResolvedAsset.None;
                // Order matters: a file in both folders resolves to the one under sounds/.
                foreach (string dir in new[] { "sounds", Path.Combine("assets", "audio") })
                {
                    string p = Path.Combine(_modRoot, dir, name.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(p)) return new ResolvedAsset(p, name);
                }
                return new ResolvedAsset(null, name);
            }

            // Every kind other than Icon and Audio resolves here as a model.
            default:
            {
                string name = After(spec, "model:");
                if (name != null)
                {
                    string p = Path.Combine(_modRoot, "models",
                        name.Replace('/', Path.DirectorySeparatorChar));
                    return File.Exists(p) ? new ResolvedAsset(p, name)
                                          : new ResolvedAsset(null, name);
                }

                // A packager's absolute input (`arsenal-forge pack gltf:/x.gltf`)
                // must not fall through to "no asset at .../icons/gltf:/x.gltf"
                // — that was the path smoke-interim.sh paid for.
                if (spec.StartsWith("gltf:", StringComparison.Ordinal))
                {
                    // The five characters of "gltf:" are removed, and the rest is used as-is as an
                    // absolute path; only the file name becomes RelativePath.
                    string abs = spec.Substring(5);
                    string file = Path.GetFileName(abs);
                    return File.Exists(abs) ? new ResolvedAsset(abs, file)
                                            : new ResolvedAsset(null, file);
                }

                return ResolvedAsset.None;
            }
        }
    }

    public string Describe() =>
        $"the mod's own icons/, models/ and sounds/ folders ({_modRoot})";

    /// <summary>
    /// Returns null when the prefix is absent, which callers take to mean "not this kind of spec".
    /// </summary>
    private static string After(string spec, string prefix) =>
        spec.StartsWith(prefix, StringComparison.Ordinal)
            ? spec.Substring(prefix.Length).Replace('\\', '/').TrimStart('/')
            : null;
}

/// <summary>
/// Files a provider's index names, reached through the index.
///
/// A provider does not publish unpacked folders — it publishes
/// <c>arsenal_index.json</c> and an archive of what the index names. This is
/// the same resolution every such provider gets, done again here in the
/// readers that resolve. Where a provider instead hands one an unpacked tree,
/// <see cref="FolderAssetSource"/> is how it resolves instead (ADR 0007).
/// </summary>
public sealed class IndexAssetSource : IAssetSource
{
    private readonly string _root;
    private readonly string _origin;

    // Keyed by (type, name): "VIC_Block" is an icon and a model and a sound.
    private readonly Dictionary<string, AssetEntry> _byNameAndType = new(StringComparer.OrdinalIgnoreCase);

    public IndexAssetSource(AssetIndex index, string root, string origin = "an asset index")
    {
        _root = root ?? "";
        _origin = origin;
        // Entries without a name or output are dropped. A repeated (type, name) keeps the last
        // one, because later entries overwrite.
        foreach (var a in index?.Assets ?? new List<AssetEntry>())
        {
            if (string.IsNullOrWhiteSpace(a?.Name) || string.IsNullOrWhiteSpace(a.Output))
                continue;
            _byNameAndType[Key(a.Name, a.Type)] = a;
        }
    }

    /// <summary>
    /// The index beside a mod, if there is one.
    ///
    /// The standalone package folder must carry its own index — the archive
    /// ships it, and the unpacked mod tree gets one copied in (ADR 0007) — so
    /// the reader resolves from the folder it was handed, same as the models
    /// folder.
    /// </summary>
    public static IndexAssetSource FromMod(string modRoot)
    {
        // The expected path is assets/assets.index.json under the mod root; a missing or
        // unparsable file gives null, not an empty source.
        string indexPath = Path.Combine(modRoot ?? "", "assets", "assets.index.json");
        if (!File.Exists(indexPath)) return null;
        try
        {
            var index = JsonSerializer.Deserialize<AssetIndex>(File.ReadAllText(indexPath));
            if (index == null) return null;
            // Outputs resolve against the assets folder, which is the folder holding the index.
            return new IndexAssetSource(index, Path.Combine(modRoot ?? "", "assets"), indexPath);
        }
        catch
        {
            return null;
        }
    }

    public ResolvedAsset Resolve(string spec, AssetKind kind)
    {
        string name = LogicalName(spec);
        if (name == null) return ResolvedAsset.None;

        // Kind maps to the index's type strings. Any kind other than Icon or Audio is looked up as
        // "model".
        string type = kind switch
        {
            AssetKind.Icon => "texture",
            AssetKind.Audio => "audio",
            _ => "model",
        };
        if (!_byNameAndType.TryGetValue(Key(name, type), out var entry))
            return ResolvedAsset.None;

        string output = entry.Output.Replace('\\', '/');
        string disk = Path.Combine(_root, output.Replace('/', Path.DirectorySeparatorChar));
        // Output paths are stored with forward slashes and converted to the platform separator
        // only for the disk check.
        return File.Exists(disk) ? new ResolvedAsset(disk, output)
                                 : new ResolvedAsset(null, output);
    }

    public string Describe() => _origin;

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// From a prefixed spec: <c>icon:x</c>, <c>model:y.glb</c>,
    /// <c>audio:z.wav</c>, or a packager's <c>gltf:/abs/path.gltf</c>.
    /// A spec with no prefix names nothing.
    /// </summary>
    private static string LogicalName(string spec)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        string s = null;
        // Prefixes are checked in order, and the first match wins.
        foreach (string prefix in new[] { "icon:", "model:", "gltf:", "audio:" })
            if (spec.StartsWith(prefix, StringComparison.Ordinal))
            {
                s = spec.Substring(prefix.Length);
                break;
            }
        if (s == null) return null;
        // The extension and folders are removed, so "gltf:/x/Ship.gltf" and "model:Ship.glb" both
        // look up "Ship".
        s = s.Replace('\\', '/').TrimStart('/');
        // A gltf path may point at a sidecar that omits the glb
        // (the E30 disambiguation), or carry no extension at all.
        return Path.GetFileNameWithoutExtension(s);
    }

    /// <summary>
    /// A NUL separator cannot occur in ordinary names, so no type and name pair can be mistaken for
    /// another.
    /// </summary>
    private static string Key(string name, string type) => type + "\u0000" + name;
}
