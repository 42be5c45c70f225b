using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Environment = System.Environment;

namespace BranoLia;

/// <summary>
/// Locates the Ascent of Ashes install directory — zero manual action required for the
/// Steam-install happy path.
///
/// Order: env override → saved override → hard-coded common paths → Steam library discovery
/// (registry's SteamPath + libraryfolders.vdf, all `path` entries across every library).
///
/// Steam's appmanifest_*.acf is the authoritative source of a game's installdir, and the
/// library holding the install is not necessarily listed in libraryfolders.vdf. Discovery
/// therefore scans the common/ folder of EVERY enumerated library.
/// </summary>
public static class GameLocator
{
    public const string GameExe = "aoa.exe";

    private const string CfgPath = "user://renrimex_hub.cfg";
    private const string CfgSection = "game";
    private const string CfgKey = "dir";
    private const string EnvOverride = "RENRIMEX_GAME_DIR";

    /// <summary>installdir name of Ascent of Ashes under steamapps/common.</summary>
    public const string InstallDirName = "Ascent of Ashes";

    /// <summary>Hard-coded fallback locations, including the two Program Files Steam roots.
    /// Kept as a plain list so the diagnostics can show the user exactly what was tried.</summary>
    public static readonly string[] HardcodedCandidates =
    {
        "C:\\Program Files (x86)\\Steam\\steamapps\\common\\Ascent of Ashes",
        "C:\\Program Files\\Steam\\steamapps\\common\\Ascent of Ashes",
        "D:\\Steam\\steamapps\\common\\Ascent of Ashes",
        "D:\\SteamLibrary\\steamapps\\common\\Ascent of Ashes",
        "E:\\SteamLibrary\\steamapps\\common\\Ascent of Ashes",
    };

    /// <summary>game dir IN a given library root = root/steamapps/common/Ascent of Ashes.</summary>
    private static string GameDirIn(string library)
        => Path.Combine(library, "steamapps", "common", InstallDirName);

    // ── core discovery ───────────────────────────────────────────────

    /// <summary>Returns the game directory (absolute), or null if it can't be found automatically.</summary>
    public static string FindGameDir()
    {
        // 1. Env override — always wins when set (dev/CI/guide usage).
        string env = SafeEnv(EnvOverride);
        // An env value set without aoa.exe does not stop discovery; it falls through to the saved
        // override and the scans. OverrideForcedByEnv still reports it as forced.
        if (env.Length > 0 && HasGameExe(env)) return env;

        // 2. Saved manual override from a previous "Locate game…" pick.
        string overridden = GetOverrideDir();
        // A saved path that has since lost aoa.exe is ignored, not cleared, so it stays in config
        // until the user clears it or picks again.
        if (overridden.Length > 0 && HasGameExe(overridden)) return overridden;

        // Insertion order is the tie-break for the ownership pass below. Hard-coded paths are
        // listed first, then libraries in SteamLibraries order.
        var candidates = new List<string>();

        // 3. Hard-coded common paths — covers every observed default install layout.
        foreach (string c in HardcodedCandidates) Consider(c, candidates);

        // 4. Steam library discovery — SteamPath + ALL libraryfolders.vdf paths,
        //    scanning each library's common/ folder for the game.
        foreach (string lib in SteamLibraries()) Consider(GameDirIn(lib), candidates);

        // Validate ownership before trusting: a library whose app manifest names
        // installdir "Ascent of Ashes" is an authoritative hit. This ranks a real
        // install above any stale hard-coded path hit, and the ordering stays
        // deterministic (candidate list = hard-coded order, then library order).
        foreach (string c in candidates)
            if (LibraryOwnsInstall(c)) return c;

        // No authoritative hit: fall back to the first folder that merely has aoa.exe, else nothing.
        return candidates.FirstOrDefault();
    }

    /// <summary>Adds dir to the candidates when it contains the game exe and isn't listed yet.</summary>
    private static void Consider(string dir, List<string> candidates)
    {
        // Comparison ignores case because Windows paths differ only in case across tiers, for
        // example the registry path versus a vdf path. An exact duplicate would otherwise be
        // checked twice for ownership and would not change the result.
        if (HasGameExe(dir) && !candidates.Any(x => string.Equals(x, dir, StringComparison.OrdinalIgnoreCase)))
            candidates.Add(dir);
    }

    /// <summary>True when gameDir is a game folder inside a library whose app manifest
    /// names installdir "Ascent of Ashes" — i.e. Steam itself knows this install.</summary>
    private static bool LibraryOwnsInstall(string gameDir)
    {
        try
        {
            // Assumes gameDir ends in steamapps/common/<name>. Two parent steps then reach
            // steamapps, which is where Steam keeps appmanifest_*.acf. A hard-coded path at a
            // filesystem root gives a null parent and returns false.
            string common = Path.GetDirectoryName(gameDir);               // .../steamapps/common
            string lib = common == null ? null : Path.GetDirectoryName(common); // .../steamapps
            if (lib == null || !Directory.Exists(lib)) return false;
            // Any manifest in this steamapps naming the install dir counts. The app id in the file
            // name is not checked, so ownership is decided per library and not per file.
            foreach (string acf in Directory.GetFiles(lib, "appmanifest_*.acf"))
            {
                string txt = TryRead(acf);
                if (txt == null) continue;
                // installdir "Ascent of Ashes" (VDF text; case-insensitive key, trim quotes).
                var m = Regex.Match(txt, "\"installdir\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                // The captured value is trimmed and compared ignoring case, so "ascent of ashes"
                // in a manifest still counts as a match.
                if (m.Success && string.Equals(m.Groups[1].Value.Trim(), InstallDirName,
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { /* unreadable lib → not owned */ }
        return false;
    }

    /// <summary>True if dir looks like the game install (contains the game exe).</summary>
    public static bool HasGameExe(string dir)
    {
        try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe)); }
        catch { return false; }
    }

    /// <summary>
    /// Returns the manual override from user config, or "" if unset/unreadable. Reads the
    /// Godot config file at <c>user://renrimex_hub.cfg</c>; a <c>ConfigFile.Load()</c> failure
    /// (file missing or corrupt) is the "unset" path and is silently swallowed via a bare
    /// <c>catch</c> — callers treat "" as unset and fall through to env/Steam/hardcoded
    /// discovery. Callable at startup and from any later tool that needs the resolved directory.
    /// </summary>
    public static string GetOverrideDir()
    {
        try
        {
            var cfg = new ConfigFile();
            // A missing or unparsable file returns "" just as an unset key does, so callers cannot
            // tell the two apart.
            if (cfg.Load(CfgPath) != Error.Ok) return "";
            return cfg.GetValue(CfgSection, CfgKey, "").AsString();
        }
        catch { return ""; }
    }

    /// <summary>True when RENRIMEX_GAME_DIR is set — the env var is the dev/CI SOURCE OF TRUTH
    /// and takes precedence over the saved config file. The Locate game… picker and
    /// SetOverrideDir must never persist over it (see SetOverrideDir / NormalizePicked).</summary>
    public static bool OverrideForcedByEnv() => SafeEnv(EnvOverride).Length > 0;

    /// <summary>The RENRIMEX_GAME_DIR value itself (may be empty). Exposed so the picker can
    /// state plainly "your saved preference is X, but RENRIMEX_GAME_DIR points elsewhere"
    /// instead of leaving the user guessing why X keeps not sticking.</summary>
    public static string EnvOverrideDir() => SafeEnv(EnvOverride);

    /// <summary>
    /// Persists a manual game-directory override into config. The value should already be
    /// normalized (see <see cref="NormalizePicked"/>) so it always points at the folder that
    /// directly contains aoa.exe — a library root pick would otherwise remember a path that
    /// fails <see cref="HasGameExe"/>.
    /// </summary>
    public static void SetOverrideDir(string dir)
    {
        if (OverrideForcedByEnv())
        {
            // RENRIMEX_GAME_DIR wins at startup regardless; writing the file would be
            // silently ignored and misleading. No-op with a diagnostic instead.
            GD.Print("[GameLocator] RENRIMEX_GAME_DIR is in effect — not persisting a game-dir override (env-gated).");
            return;
        }
        var cfg = new ConfigFile();
        Error load = cfg.Load(CfgPath);
        // Load failing can mean "no config file yet" (fresh install) — the only case where
        // missing in-memory state is safe. If the file EXISTS but won't load (corrupt,
        // locked), writing fresh sections would silently wipe the user's other settings.
        if (load != Error.Ok && FileExists(CfgPath))
        {
            GD.PrintErr($"[GameLocator] {CfgPath} is unreadable ({load}); refusing to overwrite it to avoid wiping other settings.");
            return;
        }
        cfg.SetValue(CfgSection, CfgKey, dir);
        // The Save result is not checked, so a failed write leaves the previous override in effect
        // without any signal.
        cfg.Save(CfgPath);
    }

    private static bool FileExists(string userPath)
    {
        try { return File.Exists(ProjectSettings.GlobalizePath(userPath)); }
        catch { return false; }
    }

    /// <summary>Clears the manual override, reverting to automatic discovery.</summary>
    public static void ClearOverrideDir()
    {
        var cfg = new ConfigFile();
        // No readable config means nothing to erase. This also avoids creating an empty file.
        if (cfg.Load(CfgPath) != Error.Ok) return;
        cfg.EraseSectionKey(CfgSection, CfgKey);
        cfg.Save(CfgPath);
    }

    /// <summary>
    /// Resolves a folder the user picked in "Locate game…" to the folder that actually
    /// contains aoa.exe — so the choice can never describe one folder (steamapps\common)
    /// while patching another (the aoa.exe folder).
    ///
    /// Accepted picks (case-insensitive, exactly as Steam lays things out):
    ///   • the game folder itself                      .../steamapps/common/Ascent of Ashes
    ///   • a Steam library root                        → steamapps/common/Ascent of Ashes
    ///   • the steamapps folder directly               → common/Ascent of Ashes
    ///   • any folder with the game folder directly inside it
    /// Returns null when no game folder can be resolved — the caller must refuse to save
    /// and look for another folder (never store a path that fails <see cref="HasGameExe"/>).
    /// </summary>
    public static string NormalizePicked(string picked)
    {
        if (string.IsNullOrEmpty(picked)) return null;
        try
        {
            // The checks run from the most to the least specific. A pick that is already the game
            // folder is kept exactly as given, with no rewrite.
            if (HasGameExe(picked)) return picked;               // game folder itself (aoa.exe here)
            string inside = GameDirIn(picked);                   // library root
            if (HasGameExe(inside)) return inside;
            string viaCommon = Path.Combine(picked, "common", InstallDirName); // steamapps folder
            if (HasGameExe(viaCommon)) return viaCommon;
            // Last resort: shallow scan — the pick might name some other location.
            foreach (string d in Directory.GetDirectories(picked))
                if (HasGameExe(d)) return d;
        }
        catch { }
        return null;
    }

    // ── Steam library discovery (all tiers funnel through here) ──────

    /// <summary>
    /// Enumerates plausible Steam library root dirs: the Steam install root itself
    /// (which owns the default steamapps/common) plus every path listed in
    /// steamapps/libraryfolders.vdf for each Steam root candidate.
    /// </summary>
    public static IEnumerable<string> SteamLibraries()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in SteamClientDirs())
        {
            // A client root reached through two routes, such as the registry and a default path,
            // is yielded once. Its vdf is parsed only once.
            if (!seen.Add(root)) continue;
            // The client root is yielded even when it does not exist. Callers probe it with
            // HasGameExe, which returns false for missing folders.
            yield return root;
            string vdf = LibraryFoldersVdf(root);
            string content = TryRead(vdf);
            if (content == null) continue;
            // Library paths share the seen set with client roots, so a vdf entry naming the Steam
            // root itself is not yielded a second time.
            foreach (string lib in ParseLibraryPaths(content))
                if (seen.Add(lib)) yield return lib;
        }
    }

    private static string LibraryFoldersVdf(string client)
        => Path.Combine(client, "steamapps", "libraryfolders.vdf");

    /// <summary>Steam client root candidates (not library roots): registry first, then
    /// the OS-native default locations as belt-and-braces fallbacks.</summary>
    public static IEnumerable<string> SteamClientDirs()
    {
        if (OperatingSystem.IsLinux())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Flatpak first.
            yield return Path.Combine(home, ".var/app/com.valvesoftware.Steam/.local/share/Steam");
            yield return Path.Combine(home, ".steam/steam");
            yield return Path.Combine(home, ".local/share/Steam");
            yield return Path.Combine(home, "snap/steam/common/.local/share/Steam");
            yield break; // no registry on Linux (SteamPath key is Windows-only).
        }

        // The registry root comes first, so its libraryfolders.vdf is read before any default
        // location's.
        string fromReg = SteamPathFromRegistry();
        if (fromReg.Length > 0) yield return fromReg;
        yield return "C:\\Program Files (x86)\\Steam";
        yield return "C:\\Program Files\\Steam";
        string pf64 = SafeEnv("ProgramFiles(x86)");
        string pf = SafeEnv("ProgramFiles");
        if (pf64.Length > 0) yield return Path.Combine(pf64, "Steam");
        if (pf.Length > 0) yield return Path.Combine(pf, "Steam");
    }

    /// <summary>Reads HKCU Valve\Steam SteamPath (stored with forward slashes), then
    /// HKLM Valve\Steam InstallPath.</summary>
    public static string SteamPathFromRegistry()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            string v = k?.GetValue("SteamPath") as string;
            // SteamPath uses forward slashes, for example "c:/program files (x86)/steam" becomes
            // "c:\program files (x86)\steam", so it matches the backslash defaults during
            // case-insensitive de-duplication.
            if (!string.IsNullOrEmpty(v)) return v.Replace('/', '\\');
        }
        catch { }
        try
        {
            // This only reads the 32-bit view node under WOW6432Node. InstallPath is returned
            // unchanged because it already uses backslashes.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            string v = k?.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(v)) return v;
        }
        catch { }
        return "";
    }

    /// <summary>Parses every `"path"  "..."` entry out of a libraryfolders.vdf.
    /// VDF escapes backslashes as `\\`, so we unescape to plain backslashes.
    /// Tolerant regex over the whole file — also picks up old flat
    /// `"N"  "X:\\Y"` numeric-key entries.</summary>
    public static IEnumerable<string> ParseLibraryPaths(string vdf)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Matches: "path" "X:\\Steam"
        foreach (Match m in Regex.Matches(vdf, "\"path\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase))
        {
            // Each doubled backslash is collapsed to a single one, so "D:\\\\SteamLibrary" in the
            // file text becomes D:\SteamLibrary.
            string path = m.Groups[1].Value.Replace("\\\\", "\\").Trim();
            if (path.Length > 0 && seen.Add(path)) yield return path;
        }
        // Bare "N"  "X:\\path" flat entries (older Steam format).
        foreach (Match m in Regex.Matches(vdf,
                     "\"\\d+\"\\s*\"([A-Za-z]:\\\\[^\"]*)\"",
                     RegexOptions.IgnoreCase))
        {
            // A path already found through a "path" key is deduplicated by the shared seen set,
            // ignoring case.
            string path = m.Groups[1].Value.Replace("\\\\", "\\").Trim();
            if (path.Length > 0 && seen.Add(path)) yield return path;
        }
    }

    // ── diagnostics ──────────────────────────────────────────────────

    /// <summary>Builds a flat, copy/paste-friendly report of every detection tier and its
    /// result, for the hub's "copy diagnostics" button. No mods/saves are touched.</summary>
    public static string BuildDiagnostics()
    {
        var sb = new System.Text.StringBuilder();
        void L(string s = "") => sb.AppendLine(s);
        string Yn(bool b) => b ? "YES" : "no";

        L("===== RenriMex Hub — game detection diagnostics =====");
        // Formatting the date depends on culture, so it is guarded, and a failure only drops this
        // line.
        try { L("generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")); } catch { }
        L("hub version: " + HubVersion());
        L();

        L("--- environment ---");
        Safe(sb, "OS", () => Environment.OSVersion.VersionString + "  (64-bit: " + Environment.Is64BitOperatingSystem + ")");
        Safe(sb, "user name", () => Environment.UserName);
        Safe(sb, "culture", () => System.Globalization.CultureInfo.CurrentCulture.Name
                                  + " / UI " + System.Globalization.CultureInfo.CurrentUICulture.Name);
        Safe(sb, "system encoding", () => System.Text.Encoding.Default.WebName
                                  + "  (ANSI codepage " + System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage + ")");
        Safe(sb, "profile path", () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Safe(sb, "profile is ASCII", () => IsAscii(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).ToString());
        Safe(sb, "LocalAppData", () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        Safe(sb, "config file", () => { try { return ProjectSettings.GlobalizePath(CfgPath); } catch { return CfgPath; } });
        Safe(sb, "hub exe dir", () => { try { return Path.GetDirectoryName(OS.GetExecutablePath()) ?? "?"; } catch { return "?"; } });
        L();

        L("--- tier 1: RENRIMEX_GAME_DIR env override ---");
        string env = SafeEnv(EnvOverride);
        L(env.Length == 0 ? "(not set)" : env + "  → aoa.exe: " + Yn(HasGameExe(env)));
        L();

        L("--- tier 2: manual override (Locate game… button) ---");
        string overridden = GetOverrideDir();
        L(overridden.Length == 0 ? "(none saved)" : overridden + "  → aoa.exe: " + Yn(HasGameExe(overridden)));
        L();

        L("--- tier 3: hard-coded common paths ---");
        foreach (string c in HardcodedCandidates)
            L("  [" + (HasGameExe(c) ? "HIT " : "miss") + "] " + c);
        L();

        L("--- tier 4: Steam libraries (libraryfolders.vdf) ---");
        Safe(sb, "registry SteamPath", () => { string r = SteamPathFromRegistry(); return r.Length == 0 ? "(not found in registry)" : r; });
        try
        {
            // The list is materialized before the loop so a failure while enumerating lands in the
            // catch below and not partway through the output.
            foreach (string client in SteamClientDirs().Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                string vdf = LibraryFoldersVdf(client);
                bool exists = SafeDirExists(client);
                L("  steam client: [" + (exists ? "exists" : "missing") + "] " + client);
                if (!exists) continue;
                // This reports whether the vdf exists. A file that exists but cannot be read shows
                // "found" with no library lines under it.
                L($"      libraryfolders.vdf: {(File.Exists(vdf) ? "found" : "MISSING")}  ({vdf})");
                string content = TryRead(vdf);
                if (content != null)
                {
                    foreach (string lib in ParseLibraryPaths(content).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        string gameHere = GameDirIn(lib);
                        L("      library: " + lib + "   → game here: " + Yn(HasGameExe(gameHere)));
                    }
                }
            }
        }
        catch (Exception ex) { L("  (steam scan error: " + ex.GetType().Name + " — " + ex.Message + ")"); }
        L();

        L("--- result ---");
        string found = null;
        // This is the same resolution the hub performs, so the result section reflects real
        // behaviour, including the env and saved-override tiers.
        try { found = FindGameDir(); } catch (Exception ex) { L("FindGameDir threw: " + ex.Message); }
        L("resolved game dir: " + (found ?? "NOT FOUND"));
        if (found != null)
        {
            Safe(sb, GameExe, () => File.Exists(Path.Combine(found, GameExe)) ? "present" : "MISSING");
            // Derived from the resolved folder, for example <game>\data_Ascent of
            // Ashes_windows_x86_64. Every deployed-file check below reads from this folder.
            string dataDir = Path.Combine(found, "data_Ascent of Ashes_windows_x86_64");
            Safe(sb, "data folder", () => Directory.Exists(dataDir) ? dataDir : "MISSING (" + dataDir + ")");
            Safe(sb, "deployed AshLoader.dll", () => DescribeFile(Path.Combine(dataDir, "AshLoader.dll")));
            Safe(sb, "deployed AshHarmony.dll", () => DescribeFile(Path.Combine(dataDir, "AshHarmony.dll")));
            Safe(sb, "stale 0Harmony.dll", () =>
            {
                string p = Path.Combine(dataDir, "0Harmony.dll");
                return File.Exists(p) ? "PRESENT — " + DescribeFile(p) + "  (should have been removed; re-run Patch)" : "absent (correct)";
            });
        }
        L();

        L("--- loader ---");
        Safe(sb, "loader state", () => ModLoaderPatcher.GetState().ToString());
        // found may be null here. GameBuild and LoaderCompat receive it as given, and any
        // exception they raise is reported by Safe as an error line.
        Safe(sb, "game build", () => GameBuild.Read(found).Describe());
        Safe(sb, "loader compatibility", () =>
        {
            var r = LoaderCompat.Read(found);
            return r.Present
                ? (r.Compatible ? "OK" : "INCOMPATIBLE") + " — " + r.UnresolvedCount + " unresolved, entity layer: " + r.Generation
                : "no report (game not launched since enabling)";
        });
        Safe(sb, "bundled AshLoader.dll", () => DescribeFile(Path.Combine(ModLoaderPatcher.BundledLoaderDir(), "AshLoader.dll")));
        Safe(sb, "bundled AshHarmony.dll", () => DescribeFile(Path.Combine(ModLoaderPatcher.BundledLoaderDir(), "AshHarmony.dll")));
        Safe(sb, "game running", () => ModLoaderPatcher.IsGameRunning().ToString());
        L();
        L("===== end diagnostics =====");
        return sb.ToString();
    }

    /// <summary>
    /// Each labelled line is isolated, so one failing probe writes "(error: ...)" and the rest of
    /// the report is still built.
    /// </summary>
    private static void Safe(System.Text.StringBuilder sb, string label, Func<string> f)
    {
        try { sb.AppendLine($"{label}: {f()}"); }
        catch (Exception ex) { sb.AppendLine($"{label}: (error: {ex.GetType().Name} — {ex.Message})"); }
    }

    private static string DescribeFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return "MISSING (" + path + ")";
            var fi = new FileInfo(path);
            return $"{fi.Length} bytes  ({path})";
        }
        catch (Exception ex) { return "(error: " + ex.Message + ")"; }
    }

    private static string TryRead(string path)
    {
        // Null covers both a missing file and a read failure. Callers treat either case as "no
        // content" and skip parsing.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    private static bool SafeDirExists(string p)
    {
        try { return Directory.Exists(p); } catch { return false; }
    }

    private static string SafeEnv(string name)
    {
        try { return Environment.GetEnvironmentVariable(name) ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Any character at or above 128 makes the profile path non-ASCII. The report shows this
    /// because such paths often break native tools.
    /// </summary>
    private static bool IsAscii(string s) => s.All(c => c < 128);

    /// <summary>Reads the app version for the diagnostics "hub version:" line. Prefers the
    /// project setting application/config/version; falls back to the assembly version if
    /// that's unset, and finally to "unknown" so this line is always present even if
    /// something is misconfigured.</summary>
    public static string HubVersion()
    {
        try
        {
            // An empty setting counts as unset, so the assembly version is tried next.
            string v = ProjectSettings.GetSetting("application/config/version", "").AsString();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        catch { }
        try
        {
            string v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        catch { }
        return "unknown";
    }
}
