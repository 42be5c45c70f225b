using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Finds the bundle(s) a mod folder was authored as.
///
/// The contract is the JSON on disk, not where an author puts it (DECISIONS
/// §8): <c>export/</c> was a convention, and three of our own projects defined
/// a full bundle outside it with none found. Several bundles is also legal —
/// the .24 loader merges every file it is handed.
/// </summary>
public static class BundleDiscovery
{
    /// <summary>
    /// Folders searched, in order. <c>""</c> is the mod root itself — a bundle
    /// dropped in the top level is as much its format as one under export/.
    /// </summary>
    public static readonly string[] SearchDirs = { "export", "", "definitions", "data" };

    /// <summary>
    /// What the engine writes when it is handed more than one bundle, and so
    /// cannot keep the source's file name. Beside <c>mod.locc.json</c>
    /// (FORGE_ROADMAP Phase E.4) so the catalogue is never a stranger next
    /// to it.
    /// </summary>
    public const string MergedRelativePath = "definitions/mod.merged.json";

    /// <summary>Result of <see cref="Locate"/>: what to hand the engine, and what that hand-off is shortcutting.</summary>
    public sealed class Located
    {
        /// <summary>What to pass to the simulator for this mod.</summary>
        public List<string> Bundles { get; } = new();

        /// <summary>True when <see cref="Bundles"/> is the engine's merge of several files.</summary>
        public bool Merged { get; init; }

        /// <summary>
        /// Sources on disk newer than the merge. Their definitions were not in
        /// the last run — which is the bug this exists to prevent: an edit that
        /// runs against yesterday's catalogue and fails with a name that looks
        /// unrelated to it.
        /// </summary>
        public List<string> StaleAgainst { get; } = new();
    }

    /// <summary>
    /// The one file to hand the engine, and whether it is still telling the
    /// truth — the ADR 0016 asset term's bundle counterpart, and the .25
    /// defect's answer (a stale merged file ran two and a half minutes before
    /// failing on a Red Frame wepcat the editor showed a Blue one for).
    /// </summary>
    public static Located Locate(string modRoot)
    {
        // Scan returns an empty list for a blank root, so the early return that follows only stops
        // the path work.
        var scanned = Scan(modRoot);
        if (string.IsNullOrWhiteSpace(modRoot)) return new Located();

        string merged = Path.Combine(modRoot,
            MergedRelativePath.Replace('/', Path.DirectorySeparatorChar));
        // A merged file that is not a valid bundle is ignored, and the scanned sources are handed
        // over as they are.
        if (!File.Exists(merged) || !LooksLikeBundle(merged))
        {
            var plain = new Located { Merged = false };
            plain.Bundles.AddRange(scanned);
            return plain;
        }

        var result = new Located { Merged = true };
        result.Bundles.Add(merged);
        // Timestamps are compared in UTC so a change of time zone cannot mark a source as stale or
        // fresh wrongly.
        DateTime builtAt = File.GetLastWriteTimeUtc(merged);
        foreach (string src in scanned)
        {
            // The merged file lives under definitions/, which Scan also searches, so it would
            // otherwise be compared with itself.
            if (string.Equals(src, merged, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.GetLastWriteTimeUtc(src) > builtAt) result.StaleAgainst.Add(src);
        }
        return result;
    }

    /// <summary>Every bundle in the folder, in search order. Back-compatible list form of <see cref="Locate"/>.</summary>
    public static List<string> Find(string modRoot) => Locate(modRoot).Bundles;

    /// <summary>
    /// Every bundle a mod folder was authored as, in search order — not the
    /// one that was built. The single `.renrimex-blueprint.json` a third party
    /// reached for first is the Simulator's own working format
    /// (FORGE_ROADMAP Phase E.4), not a .23 bundle.
    /// </summary>
    public static List<string> Scan(string modRoot)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(modRoot)) return found;

        foreach (string dir in SearchDirs)
        {
            // The empty entry in SearchDirs stands for the mod root itself.
            string folder = string.IsNullOrEmpty(dir) ? modRoot : Path.Combine(modRoot, dir);
            if (!Directory.Exists(folder)) continue;

            // Only the top level of each folder is searched, so a bundle in a subfolder is not
            // found.
            foreach (string path in Directory.GetFiles(folder, "*.json",
                         SearchOption.TopDirectoryOnly))
            {
                if (!LooksLikeBundle(path)) continue;
                // This check guards against the same file being listed twice; distinct search
                // folders normally yield distinct paths.
                if (!found.Contains(path)) found.Add(path);
            }
        }
        return found;
    }

    /// <summary>
    /// Whether a file is a bundle: carries the marker the editor documents
    /// (ADR 0001 §2) and at least one populated definition category. An empty
    /// skeleton has no marker and is not a bundle.
    /// </summary>
    public static bool LooksLikeBundle(string path)
    {
        try
        {
            // Any read or parse failure is caught below, and the file counts as not a bundle.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Without the version marker, even a populated file is not treated as a bundle.
            if (!Has(root, "BundleFormatVersion")) return false;

            foreach (string category in Categories)
                if (Populated(root, category)) return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool Has(JsonElement r, string name) =>
        r.TryGetProperty(name, out _) || r.TryGetProperty(Camel(name), out _);

    /// <summary>
    /// Both spellings are accepted. A PascalCase array that is empty still lets a populated
    /// camelCase one count.
    /// </summary>
    private static bool Populated(JsonElement r, string name)
    {
        if (r.TryGetProperty(name, out var pascal)
            && pascal.ValueKind == JsonValueKind.Array && pascal.GetArrayLength() > 0)
            return true;
        return r.TryGetProperty(Camel(name), out var camel)
            && camel.ValueKind == JsonValueKind.Array && camel.GetArrayLength() > 0;
    }

    /// <summary>
    /// Assumes a non-empty name, which holds for the fixed names passed in.
    /// </summary>
    private static string Camel(string s) => char.ToLowerInvariant(s[0]) + s.Substring(1);

    /// <summary>
    /// The bundle's arrays (DefinitionBundle.cs). Asset lists —
    /// Textures/Models — are deliberately absent: the .24 note explains
    /// why a bundle-level asset list is not what a name resolves through.
    /// </summary>
    private static readonly string[] Categories =
    {
        "Factions", "Weapons", "Items", "Quests", "Vehicles", "Equipment",
        "Buildings", "Characters", "Research", "Recipes", "Resources",
        "StatusEffects", "Events", "Biomes", "Sounds",
    };
}
