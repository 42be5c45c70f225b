using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;

namespace BranoLia;

/// <summary>
/// Catalog-driven update awareness: reads the published mod catalog (latest mod versions and
/// the recommended game build) and the installed game build, and compares versions so the
/// manager can show "update available" / "out of date".
///
/// Fail-soft: an unreachable network or absent file yields an empty snapshot and NO
/// badges — never a blocked manager.
/// </summary>
public static class ModCatalog
{
    private const string CatalogUrl = "https://modportal.example/mods/catalog.json";
    /// <summary>
    /// Used only to build the appmanifest file name below.
    /// </summary>
    private const int AoAAppId = 0; // Ascent of Ashes Steam app id (placeholder)
    public const string ModBrowserUrl = "https://modportal.example/mods/";

    /// <summary>Parsed catalog: per-mod latest version + the recommended Ashen build.</summary>
    public sealed class Entry
    {
        public string Id = "", Version = "", Url = "", Page = "";
        public bool FirstParty;
    }

    public sealed class Snapshot
    {
        public bool Loaded;                 // false ⇒ unreachable/offline (graceful: show nothing)
        /// <summary>
        /// Case-insensitive keys, so catalog ids differing only by case collapse to one entry and
        /// lookups ignore case.
        /// </summary>
        public readonly Dictionary<string, Entry> Mods = new(StringComparer.OrdinalIgnoreCase);
        public string RecommendedAoABuild = "";
    }

    /// <summary>
    /// Fetch + parse the catalog (blocking, 10 s timeout; call off the main thread). Returns an
    /// empty, Loaded=false snapshot on any failure so callers simply omit update badges.
    /// </summary>
    public static Snapshot Fetch()
    {
        var snap = new Snapshot();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Blocks the calling thread up to the 10-second timeout; a timeout throws and is
            // caught below as a failed fetch.
            var body = http.GetStringAsync(CatalogUrl).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A missing loader section or build key leaves RecommendedAoABuild empty while mods
            // still load.
            if (root.TryGetProperty("loader", out var loader) &&
                loader.TryGetProperty("recommendedAoABuild", out var rec))
                snap.RecommendedAoABuild = rec.GetString() ?? "";

            if (root.TryGetProperty("mods", out var mods) && mods.ValueKind == JsonValueKind.Array)
                foreach (var m in mods.EnumerateArray())
                {
                    var e = new Entry
                    {
                        Id = Str(m, "id"),
                        Version = Str(m, "version"),
                        Url = Str(m, "url"),
                        Page = Str(m, "page"),
                        FirstParty = m.TryGetProperty("firstParty", out var fp) && fp.ValueKind == JsonValueKind.True,
                    };
                    // Entries without an id are dropped; a repeated id keeps the last one in the
                    // array.
                    if (e.Id.Length > 0) snap.Mods[e.Id] = e;
                }

            // Set only after the whole parse succeeds, so a partial failure reports Loaded=false
            // even if some mods were added.
            snap.Loaded = true;
        }
        catch (Exception ex)
        {
            GD.Print("[ModCatalog] catalog fetch failed (no updates shown): " + ex.Message);
        }
        return snap;
    }

    private static string Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// The INSTALLED Ascent of Ashes build id, read from the Steam `appmanifest_&lt;appid&gt;.acf`
    /// two directory levels above <paramref name="gameDir"/>. Compared against the catalog's
    /// recommendedAoABuild — a cheap, no-launch read.
    /// </summary>
    public static string InstalledAoABuild(string gameDir)
    {
        try
        {
            if (string.IsNullOrEmpty(gameDir)) return "";
            // For gameDir ".../steamapps/common/Game", common is ".../steamapps/common" and
            // steamapps is ".../steamapps".
            var common = System.IO.Path.GetDirectoryName(gameDir);
            var steamapps = common == null ? null : System.IO.Path.GetDirectoryName(common);
            if (steamapps == null) return "";
            var acf = System.IO.Path.Combine(steamapps, $"appmanifest_{AoAAppId}.acf");
            if (!System.IO.File.Exists(acf)) return "";
            // ACF lines look like: "buildid"		"<number>". The last quoted token is the build id.
            foreach (var line in System.IO.File.ReadAllLines(acf))
            {
                if (line.Contains("\"buildid\"", StringComparison.OrdinalIgnoreCase))
                {
                    var quoted = Regex.Matches(line, "\"([^\"]*)\"");
                    // The last match is taken because the key itself is the first quoted token;
                    // lines with fewer than two tokens are skipped.
                    if (quoted.Count >= 2) return quoted[quoted.Count - 1].Groups[1].Value;
                }
            }
            return "";
        }
        catch { return ""; } // fail-soft: unreadable ⇒ no build compare
    }

    /// <summary>Numeric-segment semver compare: true iff <paramref name="latest"/> &gt; <paramref name="installed"/>.</summary>
    public static bool IsNewer(string latest, string installed)
    {
        // Non-numeric parts become 0, so "1.2.0" vs "1.2" are equal and "1.3b" reads as 1.3.
        int[] a = Parse(latest), b = Parse(installed);
        for (int i = 0, n = Math.Max(a.Length, b.Length); i < n; i++)
        {
            // Missing trailing segments count as 0, e.g. latest "1.10" vs installed "1.9" compares
            // 10 > 9 and returns true.
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer.
        return false;
    }

    private static int[] Parse(string v) =>
        (v ?? "").Split('.').Select(p =>
        {
            // Only leading digits count: "3-beta" gives 3, "rc1" gives 0; a value past int range
            // also gives 0.
            var digits = new string(p.TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) ? n : 0;
        }).ToArray();
}
