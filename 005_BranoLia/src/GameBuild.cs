using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BranoLia;

/// <summary>
/// What an installed Ascent of Ashes is, as Steam itself recorded it: which branch and
/// buildid the managed install was taken or last updated from. Beta saves live in a
/// different directory to main saves, so the branch is worth knowing before anyone calls a
/// backup comparison apples-to-apples.
///
/// Read from the appmanifest sitting beside the steamapps/common/ directory the install
/// lives in (steamapps/ is the grandparent of the game dir). Nothing installed / unreadable
/// -> <see cref="Info.Known"/> false, and the UI says nothing rather than something wrong.
/// </summary>
public static class GameBuild
{
    public readonly struct Info
    {
        public bool Known { get; init; }
        public string BuildId { get; init; }
        public string Branch { get; init; }

        /// <summary>
        /// With no branch only the build id shows, e.g. "build 123"; with one, e.g. "beta 123".
        /// </summary>
        public string Describe() => !Known ? "build unknown"
            : string.IsNullOrEmpty(Branch) ? "build " + BuildId
            : Branch + " " + BuildId;
    }

    /// <summary>Scan every appmanifest_*.acf beside a steamapps/common/ directory for the
    /// Ascent of Ashes record. blocking-io-ok: a few tiny reads, on demand.</summary>
    public static Info Read(string gameDir)
    {
        try
        {
            if (string.IsNullOrEmpty(gameDir)) return default;
            // gameDir is expected as steamapps/common/<game>; a trailing separator would make this
            // the game dir itself.
            string commonDir = Path.GetDirectoryName(gameDir);       // .../steamapps/common
            string steamapps = commonDir == null ? null : Path.GetDirectoryName(commonDir);
            if (steamapps == null || !Directory.Exists(steamapps)) return default;

            foreach (string manifest in Directory.GetFiles(steamapps, "appmanifest_*.acf"))
            {
                string text;
                // One unreadable manifest is skipped instead of aborting the scan.
                try { text = File.ReadAllText(manifest); } catch { continue; }
                var dir = Regex.Match(text, @"""installdir""\s*""([^""]+)""", RegexOptions.IgnoreCase);
                // Matching is by installdir name, not app id, case-insensitively.
                if (!dir.Success ||
                    !string.Equals(dir.Groups[1].Value.Trim(), "Ascent of Ashes", StringComparison.OrdinalIgnoreCase))
                    continue;
                var build = Regex.Match(text, @"""buildid""\s*""([^""]+)""", RegexOptions.IgnoreCase);
                var key = Regex.Match(text, @"""BetaKey""\s*""([^""]+)""", RegexOptions.IgnoreCase);
                // The first matching manifest wins; any others for the same installdir are never
                // read.
                return new Info
                {
                    Known = build.Success,
                    BuildId = build.Success ? build.Groups[1].Value.Trim() : "",
                    Branch = key.Success ? key.Groups[1].Value.Trim() : "",
                };
            }
        }
        catch { /* unreadable manifest — say nothing rather than something wrong */ }
        return default;
    }
}
