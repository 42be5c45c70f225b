using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Records where a mod's assets came from and under what terms.
///
/// Two channels, by design:
///   - A <see cref="OriginFileName"/> sidecar inside a pack. Invisible while
///     the mod on top is untouched, so a base pack's authorship is not
///     disclosed behind its derivative without its author's say-so.
///   - An inventory written when the package ships. Complete and quotable,
///     because a released mod is the one situation where everything behind
///     it has already released its own work.
///
/// Part of the published contract: arsenal-forge reads <c>ATTRIBUTION.txt</c>
/// off the storefront page, so the names here are not internal.
/// </summary>
public static class AssetProvenance
{
    /// <summary>Dropped inside a pack's downloaded folder and inherited by every asset resolved from under it.</summary>
    public const string OriginFileName = ".renrimex-origin.json";

    /// <summary>Inside a mod's package: one record per shipped asset.</summary>
    public const string ManifestFileName = ".renrimex-provenance.json";

    /// <summary>
    /// Plain-text credits, copied from the bundle so a player reads them before
    /// installing and a download page can quote them without unpacking.
    /// </summary>
    public const string AttributionFileName = "ATTRIBUTION.txt";

    // ------------------------------------------------------------------ resolution

    /// <summary>
    /// The sidecar file beside a given file that would hold its own record.
    /// Never reads it.
    /// </summary>
    public static string SidecarFor(string path) => path + ".origin.json";

    /// <summary>
    /// The innermost origin record at or above <paramref name="sourcePath"/>.
    /// A sidecar beside the file wins, then one inside its own folder, then
    /// each folder up — so a pack that splits its icons and models into two
    /// folders describes them once, at the top.
    ///
    /// Callers resolving many names in the same folder pass a
    /// <paramref name="cache"/> so it is walked once, not once per name.
    /// A null entry in the cache means "looked, and there is none".
    /// </summary>
    public static OriginRecord ResolveFor(string sourcePath,
        IDictionary<string, OriginRecord> cache = null)
    {
        // A blank path has no folder to walk, so it has no record.
        if (string.IsNullOrWhiteSpace(sourcePath)) return null;

        // The per-file sidecar is checked before any folder walk, so one file can override the
        // record its folder would give it.
        string beside = SidecarFor(sourcePath);
        if (File.Exists(beside))
        {
            OriginRecord own = Read(beside);
            if (own != null) return own;
            // An unreadable sidecar is no record at all: keep walking the
            // folders above instead.
        }

        string folder;
        // GetFullPath makes a relative path walkable up to the drive root; a malformed path
        // throws, and is treated as having no record.
        try { folder = Path.GetDirectoryName(Path.GetFullPath(sourcePath)); }
        catch { return null; }

        var trail = new List<string>();
        // GetDirectoryName returns null at the root, which ends the walk.
        for (; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            // A cached folder answers for every folder visited below it on this walk, so those are
            // filled in before returning.
            if (cache != null && cache.TryGetValue(folder, out var hit))
            {
                foreach (string seen in trail) cache[seen] = hit;
                return hit;
            }
            // The folder joins the trail before its own file is checked, so a hit here is cached
            // for this folder as well.
            trail.Add(folder);

            string candidate = Path.Combine(folder, OriginFileName);
            if (File.Exists(candidate))
            {
                var found = Read(candidate);
                // A found but unreadable origin file caches as null, and the walk stops here
                // instead of going on to the folders above it.
                if (cache != null) foreach (string seen in trail) cache[seen] = found;
                return found;
            }
        }

        // Every folder up to the root had nothing; caching null records "looked, and there is
        // none" for each of them.
        if (cache != null) foreach (string seen in trail) cache[seen] = null;
        return null;
    }

    // ------------------------------------------------------------------ conversion

    /// <summary>
    /// Copy an asset's record onto its converted output, if it had one. Returns
    /// false — writing nothing — when the source is first-party or a mod's own
    /// asset, which is the common case and needs no disclosure.
    /// </summary>
    public static bool CarryAcross(string sourcePath, string destPath)
    {
        // No cache is passed, so each call walks the folders again.
        OriginRecord rec = ResolveFor(sourcePath);
        if (rec == null) return false;

        // A fresh record is built so FoundAt, which Read sets, is not serialized as the source's
        // location for the copy.
        var carried = new OriginRecord
        {
            Pack = rec.Pack,
            License = rec.License,
            Attribution = rec.Attribution,
            Url = rec.Url,
            // The record the file was converted from is the useful provenance;
            // the pack is how to find it again.
            Notes = string.IsNullOrWhiteSpace(rec.Notes)
                ? "carried from " + rec.FoundAt
                : rec.Notes + " | carried from " + rec.FoundAt,
        };

        // For example, destPath "out/a.glb" is given the sidecar "out/a.glb.origin.json".
        string destSidecar = SidecarFor(destPath);
        string dir = Path.GetDirectoryName(destSidecar);
        // A bare file name has no directory part, and then nothing needs creating.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(destSidecar,
            JsonSerializer.Serialize(carried, Json) + "\n");
        return true;
    }

    // ------------------------------------------------------------------ claiming

    /// <summary>
    /// Mark a folder as the creator's own work — the first-party counterpart
    /// to dropping a pack sidecar in. Without it, an asset with no record
    /// cannot be told apart from one nobody looked at.
    /// Returns the file written.
    /// </summary>
    public static string Claim(string folder, string who = null, string notes = null)
    {
        // The folder is created first so a claim on a folder that does not exist yet still
        // succeeds.
        Directory.CreateDirectory(folder);

        // An empty Attribution and Url keep this record's credit block short if it is ever written
        // out.
        var rec = new OriginRecord
        {
            Pack = string.IsNullOrWhiteSpace(who) ? "own work" : who,
            License = "own-work",
            Attribution = "",
            Url = "",
            Notes = notes ?? "Claimed as first-party work. Anything copied in "
                           + "from a pack carries its own record and is unaffected by this.",
        };
        string path = Path.Combine(folder, OriginFileName);
        File.WriteAllText(path, JsonSerializer.Serialize(rec, Json) + "\n");
        return path;
    }

    // ------------------------------------------------------------------ reading

    public static OriginRecord Read(string originFile)
    {
        try
        {
            // FoundAt is set after deserializing, so any FoundAt value inside the file is
            // overwritten by the real path.
            var rec = JsonSerializer.Deserialize<OriginRecord>(File.ReadAllText(originFile));
            if (rec != null) rec.FoundAt = originFile;
            return rec;
        }
        catch
        {
            // A damaged record is not fatal, but it is not a record either —
            // callers treat it as absent and keep the inheritance walking.
            return null;
        }
    }

    // ------------------------------------------------------------------ writing

    /// <summary>
    /// Write the package's inventory and its plain-text attribution.
    ///
    /// <paramref name="shipped"/> maps each file as it will be laid out to the
    /// source it was built from, so the inventory is exactly what the archive
    /// holds rather than a guess at it.
    ///
    /// <paramref name="notes"/> collects assets that shipped without a record.
    /// They are entered with an empty licence rather than being taken on
    /// trust, which is what lets a mod be cleared without reading
    /// every credits file.
    /// </summary>
    public static void Write(string modRoot, string modId,
        IEnumerable<KeyValuePair<string, string>> shipped, List<string> notes = null)
    {
        // The cache is case-insensitive so a folder spelled in two cases is walked only once.
        var manifest = new ProvenanceManifest { Mod = modId };
        var unknown = new List<string>();
        var packs = new Dictionary<string, OriginRecord>(StringComparer.Ordinal);
        var cache = new Dictionary<string, OriginRecord>(StringComparer.OrdinalIgnoreCase);

        // Sorting by layout path makes the inventory the same from build to build, whatever order
        // the caller supplied.
        foreach (var kv in shipped.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
        {
            string file = kv.Key.Replace('\\', '/');
            // A null source makes ResolveFor return null, so the entry is written with empty
            // fields and is counted as unknown.
            OriginRecord rec = ResolveFor(kv.Value, cache);

            manifest.Assets.Add(new ProvenanceEntry
            {
                File = file,
                // The source is what separates "we shipped it" from "we shipped
                // someone else's work because it was there" when clearing.
                Source = kv.Value?.Replace('\\', '/') ?? "",
                Pack = rec?.Pack ?? "",
                License = rec?.License ?? "",
                Attribution = rec?.Attribution ?? "",
                Url = rec?.Url ?? "",
            });

            // A record that has a pack but no licence counts as unknown and gets no credit.
            if (rec == null || string.IsNullOrWhiteSpace(rec.License))
                unknown.Add(file);
            else if (!string.IsNullOrWhiteSpace(rec.Pack))
                // One credit per pack, not per icon — a pack runs to hundreds
                // and a credits file that long is ignored, which defeats it.
                packs[rec.Pack] = rec;
        }

        // The inventory always goes to Assets/ under the mod root, even when no asset resolved.
        string assetsDir = Path.Combine(modRoot, "Assets");
        Directory.CreateDirectory(assetsDir);
        File.WriteAllText(Path.Combine(assetsDir, ManifestFileName),
            JsonSerializer.Serialize(manifest, Json) + "\n");

        WriteAttribution(modRoot, packs.Values);

        // Only the first six names are listed. With 10 unknown files, the note shows six and then
        // "(+4 more)".
        if (unknown.Count > 0 && notes != null)
            notes.Add($"{unknown.Count} shipped asset(s) have no origin record and"
                + $" CANNOT BE CLEARED FOR RELEASE: {string.Join(", ", unknown.Take(6))}"
                + (unknown.Count > 6 ? $" (+{unknown.Count - 6} more)" : "")
                + $". Put a {AssetProvenance.OriginFileName} in the folder each one"
                + " was downloaded into — signing refuses a mod it cannot account for.");
    }

    private static void WriteAttribution(string modRoot, IEnumerable<OriginRecord> packs)
    {
        // Ordered, since a regenerated credits file should not change just
        // because the walk did.
        var list = packs.OrderBy(static p => p.Pack, StringComparer.Ordinal).ToList();
        string path = Path.Combine(modRoot, AttributionFileName);
        // An empty list removes any old credits file instead of writing one with only a heading.
        if (list.Count == 0)
        {
            // A pack removed since the last build leaves its credit behind.
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        var sb = new StringBuilder();
        sb.Append("Third-party assets in this mod\n");
        sb.Append("==============================\n\n");
        foreach (OriginRecord rec in list)
        {
            // Pack is never blank here, because Write only collects records that have a Pack.
            sb.Append(rec.Pack).Append('\n');
            if (!string.IsNullOrWhiteSpace(rec.Attribution))
                sb.Append("  ").Append(rec.Attribution).Append('\n');
            if (!string.IsNullOrWhiteSpace(rec.License))
                sb.Append("  Licence: ").Append(rec.License).Append('\n');
            if (!string.IsNullOrWhiteSpace(rec.Url))
                sb.Append("  ").Append(rec.Url).Append('\n');
            sb.Append('\n');
        }
        File.WriteAllText(path, sb.ToString());
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
