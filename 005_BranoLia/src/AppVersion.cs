using System;
using System.IO;

namespace BranoLia;

/// <summary>
/// The running RenriMex build's real version, where the installer records it.
///
/// In the AppImage the authoritative string is the <c>VERSION</c> file at the squashfs root,
/// which <c>$APPDIR</c> points at. Outside an AppImage nothing recorded a version, so the run
/// counts as a dev run.
/// </summary>
public static class AppVersion
{
    /// <summary>A local dev run — nothing recorded a version, and the update check says exactly
    /// that rather than offering a download.</summary>
    public const string Dev = "dev";

    /// <summary>Shipped before the version was baked in: an install that predates this.</summary>
    public const string Legacy = "0.0.0";

    private static string _cached;

    public static string Current
    {
        get
        {
            // Cached after the first read, so the environment and the VERSION file are consulted
            // once per process; a later change to either is not seen.
            if (_cached != null) return _cached;
            string appDir = Environment.GetEnvironmentVariable("APPDIR");
            // Without APPIMAGE set this is a dev run even if APPDIR happens to be set.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE"))) return _cached = Dev;
            try
            {
                string verFile = Path.Combine(appDir ?? "", "VERSION");
                if (!string.IsNullOrEmpty(appDir) && File.Exists(verFile))
                {
                    string v = File.ReadAllText(verFile).Trim();
                    // An empty or whitespace-only VERSION file falls through to Legacy rather than
                    // caching an empty version.
                    if (v.Length > 0) return _cached = v;
                }
            }
            catch { /* unreadable: fall back to the legacy version */ }
            // Reached when APPDIR is empty, the file is missing or empty, or the read threw.
            return _cached = Legacy;
        }
    }

    /// <summary>For display only: a dev run says what it is instead of "vdev".</summary>
    public static bool IsDev => Current == Dev;

    /// <summary>
    /// Non-dev gets a "v" prefix, e.g. "0.5.10" shows as "v0.5.10".
    /// </summary>
    public static string Display => IsDev ? "dev build" : "v" + Current;

    /// <summary>Orders two versions: positive when <paramref name="a"/> is newer, negative when
    /// older, 0 when the same. Compares the dot-separated numeric core first and only falls
    /// back to a pre-release comparison on a tie, so "0.5.10" beats "0.5.9" — a naive string
    /// compare gets that one backwards. A missing or malformed part counts as 0, and a version
    /// with a pre-release sorts BELOW the same core without one (so "0.5.0-beta.1" is older
    /// than "0.5.0").</summary>
    public static int Compare(string a, string b)
    {
        SplitVersion(a, out string aCore, out string aPre);
        SplitVersion(b, out string bCore, out string bPre);

        int[] ac = ParseCore(aCore), bc = ParseCore(bCore);
        int len = Math.Max(ac.Length, bc.Length);
        for (int i = 0; i < len; i++)
        {
            // Missing trailing parts count as 0, so "1.2" and "1.2.0" compare equal.
            int av = i < ac.Length ? ac[i] : 0, bv = i < bc.Length ? bc[i] : 0;
            if (av != bv) return av.CompareTo(bv);
        }
        // Only reached when the numeric cores tie, e.g. "0.5.0-beta.1" against "0.5.0" returns -1
        // on the next checks.
        if (aPre.Length == 0 && bPre.Length == 0) return 0;
        if (aPre.Length == 0) return 1;  // final release outranks any pre-release of the same core
        if (bPre.Length == 0) return -1;
        return ComparePreRelease(aPre, bPre);
    }

    // Peel a SemVer pre-release ("1.0.0-beta.1") and trim build metadata ("1.0.0+sha.abc")
    // apart from the X.Y.Z core, so ParseCore sees only the numeric parts.
    private static void SplitVersion(string v, out string core, out string pre)
    {
        core = "";
        pre = "";
        if (string.IsNullOrWhiteSpace(v)) return;
        v = v.Trim();

        int build = v.IndexOf('+');
        // Build metadata is dropped before the dash search, so "1.0.0+sha-abc" has no pre-release.
        if (build >= 0) v = v.Substring(0, build);

        // The first dash splits, so "1.0.0-rc-2" keeps "rc-2" as the whole pre-release.
        int dash = v.IndexOf('-');
        if (dash >= 0)
        {
            pre = v.Substring(dash + 1);
            core = v.Substring(0, dash);
        }
        else
            core = v;
    }

    private static int[] ParseCore(string v)
    {
        // Empty or whitespace input parses as the single part 0, so it equals "0.0.0".
        if (string.IsNullOrWhiteSpace(v)) return new[] { 0 };
        string[] parts = v.Split('.');
        var nums = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            nums[i] = int.TryParse(parts[i].Trim(), out int n) && n >= 0 ? n : 0;
        return nums;
    }

    // SemVer-style: numeric identifiers compare numerically, alphanumeric ones ordinally,
    // numeric sorts below alphanumeric, and a longer pre-release list outranks its own prefix.
    private static int ComparePreRelease(string a, string b)
    {
        string[] ap = a.Split('.');
        string[] bp = b.Split('.');
        int len = Math.Max(ap.Length, bp.Length);
        for (int i = 0; i < len; i++)
        {
            // Ran out first while all earlier identifiers matched: the shorter list is older, e.g.
            // "beta" < "beta.1".
            if (i >= ap.Length) return -1;
            if (i >= bp.Length) return 1;

            string sa = ap[i].Trim(), sb = bp[i].Trim();
            bool an = int.TryParse(sa, out int ax) && ax >= 0;
            bool bn = int.TryParse(sb, out int bx) && bx >= 0;
            if (an && bn)
            {
                if (ax != bx) return ax.CompareTo(bx);
            }
            else if (an) return -1;
            else if (bn) return 1;
            else
            {
                int c = string.CompareOrdinal(sa, sb);
                // Normalised to -1/1 so callers see only the sign.
                if (c != 0) return c < 0 ? -1 : 1;
            }
        }
        return 0;
    }
}
