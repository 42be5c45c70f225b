using System;
using System.Diagnostics;
using System.Linq;
using Godot;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace BranoLia;

/// <summary>
/// Adds native (.NET) mod loading to Ascent of Ashes. This patches <c>GameRoot._Ready</c> of the game's
/// <c>Ascent of Ashes.dll</c> to load <c>AshLoader.dll</c> first, which then loads the mods from the recorded mod folder.
///
/// The patcher has two independent jobs:
/// <list type="bullet">
///   <item>Keep the <i>deployed</i> loader files in step with the <i>bundled</i> ones, refreshing them in place in the
///         game's data folder.</item>
///   <item>Re-apply the patch when a game update replaces <c>Ascent of Ashes.dll</c>. The patch is applied to a clean
///         copy from the .ashbak backup each time, so it is safe to run on every Hub startup.</item>
/// </list>
/// The game is never written to while it is running.
/// </summary>
public static class ModLoaderPatcher
{
    private const string GameTypeName = "Ascent.Engine.GameRoot";
    private const string GameMethod = "_Ready";
    private const string HelperName = "RenriMexModLoaderBootstrap";
    private const string EntryTypeName = "RenriMex.ModLoader.Entry";
    private const string EntryMethod = "Bootstrap";

    /// <summary>
    /// The game's embedded-PCK data folder — the only part of the install this patcher may write to.
    /// </summary>
    public const string DataFolderName = "data_Ascent of Ashes_windows_x86_64";

    private const string GameDllName = "Ascent of Ashes.dll";

    /// Presence of this file in the data folder means the user turned the loader off in the Hub — a game update must
    /// not switch it back on behind their back.
    private const string DisabledFlagName = "ashloader.disabled.txt";

    /// Presence of this file tells the loader to load mods whose signature carries no recognized level — a user choice,
    /// recorded where the gate reads it, at the moment that choice is made.
    private const string UnsignedFlagName = "ashloader.unsigned.txt";

    private const string GameNotFoundMessage = "Ascent of Ashes could not be found. Use “Locate game…” to select the installation folder.";
    private const string LoaderNotInstalledMessage = "The mod loader is not installed. Enable it first, so there is somewhere to apply this setting.";

    /// Developer mode: mods still run without verification, but the in-game indicator is hidden. Flag-file only
    /// (like signature mode).
    private const string DevModeFlagName = "ashloader.devmode.txt";

    /// One line per trust decision the user makes.
    private const string TrustRecordName = "ashloader.trust.log";

    public readonly struct LoaderInfo
    {
        public bool GameFound { get; init; }
        public bool Patched { get; init; }

        /// Informational version of <c>AshLoader.dll</c> in the game's data folder — "" if it isn't there yet.
        public string Deployed { get; init; }

        /// Informational version of the bundled <c>AshLoader.dll</c> — "" if the Hub carries none (a source build).
        public string Bundled { get; init; }

        /// A patched install whose deployed loader differs from the bundled one.
        public bool Stale => Patched && Deployed.Length > 0 && Bundled.Length > 0 && Deployed != Bundled;

        /// <c>1.0.5+a1b2c3d4</c> reads as <c>1.0.5</c>. Before the loader stamped a commit, the plain version read
        /// <c>1.0.0</c> across every build, so that version is reported as what it is — most likely an install that
        /// predates real version stamping — rather than quoted as if it identified something.
        public static string Number(string informational)
        {
            if (string.IsNullOrEmpty(informational)) return "unknown";
            var plus = informational.IndexOf('+');
            var number = plus < 0 ? informational : informational[..plus];
            // Example: "1.0.5+a1b2c3d4" gives "1.0.5", "1.0.0+abc" gives "1.0.0 (older)", and
            // "2.1" gives "2.1".
            return number == "1.0.0" ? "1.0.0 (older)" : number;
        }

        /// The build identity the loader stamped in (<c>&lt;version&gt;+&lt;commit&gt;</c>), shortened to 7 characters —
        /// "unknown" when no commit was stamped.
        public static string Commit(string informational)
        {
            if (string.IsNullOrEmpty(informational)) return "unknown";
            var plus = informational.IndexOf('+');
            // A trailing '+' with nothing after it counts as no commit.
            if (plus < 0 || plus + 1 >= informational.Length) return "unknown";
            var commit = informational[(plus + 1)..];
            // Example: "1.0.5+a1b2c3d4e5" gives "a1b2c3d", and a commit of 7 characters or fewer
            // is returned whole.
            return commit.Length <= 7 ? commit : commit[..7];
        }
    }

    public enum State
    {
        GameNotFound,
        LoaderMissing,
        NotEnabled,
        NeedsReapply,
        Enabled
    }

    public static string FindGameDir() => GameLocator.FindGameDir();

    /// The Hub's own bundled loader directory — what "enable" deploys, and what a fresh install should run. Exposed so
    /// guidance elsewhere (the mod page) compares against the same thing the patcher does instead of guessing.
    public static string BundledLoaderDir() => LoaderDir();

    private static string DataDir(string gameDir) => System.IO.Path.Combine(gameDir, DataFolderName);

    private static string GameDll(string gameDir) => System.IO.Path.Combine(DataDir(gameDir), GameDllName);

    private static string LoaderDir() => System.IO.Path.GetDirectoryName(Godot.OS.GetExecutablePath()) ?? "";

    private static string LoaderDll() => System.IO.Path.Combine(LoaderDir(), "AshLoader.dll");

    /// The game runs under wine on Linux, so a POSIX mods path is handed to the loader through wine's Z: drive mapping,
    /// which resolves to the POSIX root.
    private static string LoaderModsPath(string modsDir)
    {
        // Only absolute POSIX paths on Linux are translated; Windows paths and relative paths pass
        // through unchanged.
        if (!System.OperatingSystem.IsLinux() || !modsDir.StartsWith('/')) return modsDir;
        return @"Z:" + modsDir.Replace('/', '\\');
    }

    /// AshHarmony.dll is the Harmony build the loader needs. The Hub bundles it; we install it alongside AshLoader.dll.
    private static string AshHarmonyDll() => System.IO.Path.Combine(LoaderDir(), "AshHarmony.dll");

    /// AshAssetBridge is an optional second module the patcher deploys next to the loader.
    private static string AssetBridgeDll() => System.IO.Path.Combine(LoaderDir(), "AshAssetBridge.dll");

    /// The misnamed Harmony DLL an earlier build dropped into the game folder. Nothing deploys it — it is only ever
    /// deleted.
    private static string StaleHarmonyDll(string dataDir) => System.IO.Path.Combine(dataDir, "0Harmony.dll");

    public static LoaderInfo GetLoaderInfo()
    {
        var game = FindGameDir();
        var patched = game is not null && IsPatched(GameDll(game));
        return new LoaderInfo
        {
            GameFound = game is not null,
            Patched = patched,
            Deployed = game is null ? "" : ReadInformationalVersion(System.IO.Path.Combine(DataDir(game), "AshLoader.dll")),
            Bundled = ReadInformationalVersion(LoaderDll())
        };
    }

    private static string ReadInformationalVersion(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return "";
            return FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static State GetState()
    {
        var game = FindGameDir();
        if (game is null) return State.GameNotFound;
        // Missing bundled files outrank every patch state, because enabling cannot work without
        // them.
        if (!System.IO.File.Exists(LoaderDll()) || !System.IO.File.Exists(AshHarmonyDll())) return State.LoaderMissing;

        var dll = GameDll(game);
        if (IsPatched(dll)) return State.Enabled;
        // Enabled before (backup present, not turned off in the Hub) but the game updated → the patch is gone.
        return System.IO.File.Exists(dll + ".ashbak") && !System.IO.File.Exists(System.IO.Path.Combine(DataDir(game), DisabledFlagName)) ? State.NeedsReapply : State.NotEnabled;
    }

    public static bool IsPatched(string dll)
    {
        try
        {
            // InMemory reads the whole file and releases it, so the game DLL is not left locked
            // after the check.
            var rp = new ReaderParameters { InMemory = true, ReadSymbols = false };

            using var module = ModuleDefinition.ReadModule(dll, rp);
            var game = module.GetType(GameTypeName);
            // The injected helper's name is the only patch marker; the inserted call is not
            // checked.
            return game is not null && game.Methods.Any(m => m.Name == HelperName);
        }
        catch
        {
            // Any file that is unreadable or not a managed module reads as unpatched.
            return false;
        }
    }

    /// <summary>
    /// Keeps the DEPLOYED loader files in step with the BUNDLED ones and removes a stale 0Harmony.dll.
    ///
    /// Deliberately conservative: it only touches an install this patcher has patched, never while the game is running,
    /// and nothing runs unless the bundled loader files are present.
    /// </summary>
    public static void EnsureLoaderCurrent()
    {
        try
        {
            var game = FindGameDir();
            if (game is null) return;
            if (!IsPatched(GameDll(game))) return;                              // not ours to manage
            if (!System.IO.File.Exists(LoaderDll()) || !System.IO.File.Exists(AshHarmonyDll())) return;  // no bundle

            var data = DataDir(game);
            var deployed = System.IO.Path.Combine(data, "AshLoader.dll");
            var deployedHarmony = System.IO.Path.Combine(data, "AshHarmony.dll");
            var deployedAssetBridge = System.IO.Path.Combine(data, "AshAssetBridge.dll");
            var bundledHasBridge = System.IO.File.Exists(AssetBridgeDll());
            var staleHarmony = StaleHarmonyDll(data);
            // Nothing is written unless some file differs. The asset bridge counts only when the
            // Hub bundles one, and a leftover 0Harmony.dll alone is enough to trigger a refresh.
            if (FilesEqual(deployed, LoaderDll()) && FilesEqual(deployedHarmony, AshHarmonyDll())
                && (!bundledHasBridge || FilesEqual(deployedAssetBridge, AssetBridgeDll()))
                && !System.IO.File.Exists(staleHarmony))
                return;                                                         // already current — the common case

            // The running-game check comes after the equality test, so the common case never has
            // to enumerate processes.
            if (IsGameRunning()) return;                                        // will try again next launch
            // The old size is kept only for the log line; a missing deployed loader is logged as 0
            // bytes.
            var beforeLength = System.IO.File.Exists(deployed) ? new System.IO.FileInfo(deployed).Length : 0L;
            // Harmony and the bridge are copied before the loader, so the loader is never replaced
            // while its dependency is still stale.
            System.IO.File.Copy(AshHarmonyDll(), deployedHarmony, overwrite: true);
            if (bundledHasBridge) System.IO.File.Copy(AssetBridgeDll(), deployedAssetBridge, overwrite: true);

            // Before the loader itself is replaced.
            if (System.IO.File.Exists(staleHarmony))
            {
                try { System.IO.File.Delete(staleHarmony); GD.Print("[ModLoader] removed a stale 0Harmony.dll from the game folder — it was binding that name ahead of any native mod's own copy."); }
                catch (System.Exception ex) { GD.Print($"[ModLoader] could NOT remove stale 0Harmony.dll: {ex.Message}"); }
            }

            var pdb = System.IO.Path.ChangeExtension(LoaderDll(), ".pdb");
            if (System.IO.File.Exists(pdb))
            {
                // PDB failures are swallowed on purpose; only the DLL copies can abort the
                // refresh.
                try { System.IO.File.Copy(pdb, System.IO.Path.Combine(data, "AshLoader.pdb"), overwrite: true); }
                catch { /* a stale pdb only costs symbols in crash logs */ }
            }

            // Copy the bundled loader over the deployed one.
            System.IO.File.Copy(LoaderDll(), deployed, overwrite: true);

            GD.Print($"[ModLoader] loader auto-updated to the bundled version: {beforeLength} -> {new System.IO.FileInfo(deployed).Length} bytes.");
        }
        catch (System.Exception ex)
        {
            // Every failure ends here, so a Hub startup never throws from this method.
            GD.Print($"[ModLoader] loader auto-update FAILED (will retry next run): {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// Re-applies the patch if a game update replaced the game's DLL. Returns true when it acted (or should).
    public static bool EnsureReapplied(out string message)
    {
        message = "";
        try
        {
            // GetState already rules out a missing game, missing bundle, or an intact patch. Only
            // a backup paired with an unpatched DLL gets past this line.
            if (GetState() != State.NeedsReapply) return false;
            var game = FindGameDir();
            if (game is null) return false;
            var data = DataDir(game);
            var dll = GameDll(game);
            var backup = dll + ".ashbak";

            // Never switch the loader back on after the user turned it off.
            if (System.IO.File.Exists(System.IO.Path.Combine(data, DisabledFlagName))) return false;
            // When the DLL matches the backup byte for byte, it is the unpatched original that was
            // restored or verified, not a new build. Reapplying in that case would undo a
            // deliberate restore.
            if (FilesEqual(dll, backup)) return false;       // a game file restore / standard launch, not an update
            if (IsGameRunning()) return false;               // never write next to a running process

            // Re-apply against the mods folder recorded by the last enable.
            var modsFile = System.IO.Path.Combine(data, "ashloader.mods.txt");
            // The recorded path is the one handed to the loader, which may already be in Z: form.
            // It is passed back through Patch, and LoaderModsPath leaves that form unchanged.
            var mods = System.IO.File.Exists(modsFile) ? System.IO.File.ReadAllText(modsFile).Trim() : "";
            // With no recorded mods folder, there is nothing to aim the loader at, so nothing is
            // written.
            if (mods.Length == 0) return false;

            var ok = Patch(mods, out var why);
            message = ok
                ? "Ascent of Ashes update detected. RenriMex Mod Loader patch re-applied."
                : "Ascent of Ashes update detected. The RenriMex Mod Loader patch could not be re-applied: " + why;
            HubLog.Write("loader", "re-apply after a game update " + (ok ? "OK" : "FAILED") + ": " + why,
                ok ? null : "mods root: " + mods);
            return ok;
        }
        catch (System.Exception ex)
        {
            message = "Ascent of Ashes update detected. The RenriMex Mod Loader patch could not be re-applied: " + ex.Message;
            HubLog.Write("loader", $"re-apply after a game update FAILED: {ex.GetType().Name} — {ex.Message}", null);
            return false;
        }
    }

    /// <summary>
    /// Both process names are checked, since the name can be reported with or without the
    /// extension.
    /// </summary>
    public static bool IsGameRunning() =>
        System.Diagnostics.Process.GetProcessesByName("aoa").Length > 0 ||
        System.Diagnostics.Process.GetProcessesByName("aoa.exe").Length > 0;

    private static bool FilesEqual(string a, string b)
    {
        try
        {
            var ia = new System.IO.FileInfo(a);
            var ib = new System.IO.FileInfo(b);
            // Missing files count as unequal. The size test avoids reading either file when the
            // lengths already differ.
            if (!ia.Exists || !ib.Exists || ia.Length != ib.Length) return false;
            return System.IO.File.ReadAllBytes(a).AsSpan().SequenceEqual(System.IO.File.ReadAllBytes(b));
        }
        catch
        {
            return false;
        }
    }

    public static bool Patch(string modsDir, out string message)
    {
        var game = FindGameDir();
        if (game is null) { message = "Couldn't find Ascent of Ashes (is it installed via Steam?)."; return false; }
        // This is checked before the backup copy, so a refused run leaves the install untouched.
        if (IsGameRunning()) { message = "Close Ascent of Ashes first, then try again."; return false; }   // never write the game's DLL while it holds it open
        var data = DataDir(game);
        var dll = GameDll(game);
        var backup = dll + ".ashbak";
        if (!System.IO.Directory.Exists(data))
        {
            message = "That folder has aoa.exe but not the game data — it doesn't look like a full Ascent of Ashes install. Use “Locate game…” to pick your Steam copy (the folder containing aoa.exe).";
            return false;
        }
        if (!System.IO.File.Exists(LoaderDll()) || !System.IO.File.Exists(AshHarmonyDll())) { message = "Loader files are missing from the Hub install."; return false; }

        try
        {
            // Keep a pristine copy of the original so the patch can be applied to a clean DLL each time. Back up from
            // the current DLL unless it's already patched (then restore the backup first to get a clean base).
            if (IsPatched(dll) && System.IO.File.Exists(backup)) System.IO.File.Copy(backup, dll, overwrite: true);
            else System.IO.File.Copy(dll, backup, overwrite: true);

            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(data);
            // The resolver looks in the game's data folder, so the game's own references resolve
            // when the module is written.
            var readerParams = new ReaderParameters { InMemory = true, ReadSymbols = false, AssemblyResolver = resolver };

            using (var module = ModuleDefinition.ReadModule(dll, readerParams))
            {
                var gameRoot = module.GetType(GameTypeName);
                // Only the parameterless overload is patched, and it must have a body.
                var entry = gameRoot?.Methods.FirstOrDefault(m => m.Name == GameMethod && m.Parameters.Count == 0);
                if (entry?.Body is null) { message = "This Ascent of Ashes build isn't recognized (it may have updated)."; return false; }

                // The loader path is baked into the IL as an absolute path. Moving the install
                // means patching again.
                var helper = BuildHelper(module, System.IO.Path.Combine(data, "AshLoader.dll"));
                // gameRoot cannot be null here, because entry was found on it.
                gameRoot!.Methods.Add(helper);

                var il = entry.Body.GetILProcessor();
                // The call goes before the first existing instruction, so the loader runs ahead of
                // any of the game's own _Ready code. The original body is left as it was after
                // that call.
                il.InsertBefore(entry.Body.Instructions[0], il.Create(OpCodes.Call, helper));

                // Write to a temp file, then copy it over the game DLL — never point Write() at the live file.
                var tmp = dll + ".ashtmp";
                try
                {
                    module.Write(tmp);
                }
                catch
                {
                    try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                    throw;
                }
                // Only a fully written temp file reaches the game DLL. If Write throws, the temp
                // file is removed and the DLL stays as it was, which at this point is the clean
                // base.
                System.IO.File.Copy(tmp, dll, overwrite: true);
                System.IO.File.Delete(tmp);
            }

            // Loader files are deployed only after the DLL write succeeds, so a failed patch does
            // not leave a loader behind.
            System.IO.File.Copy(LoaderDll(), System.IO.Path.Combine(data, "AshLoader.dll"), overwrite: true);
            System.IO.File.Copy(AshHarmonyDll(), System.IO.Path.Combine(data, "AshHarmony.dll"), overwrite: true);
            if (System.IO.File.Exists(AssetBridgeDll()))
                System.IO.File.Copy(AssetBridgeDll(), System.IO.Path.Combine(data, "AshAssetBridge.dll"), overwrite: true);

            // An install upgraded from a build that shipped the old "0Harmony.dll" name still carries the stale copy.
            var staleHarmony = StaleHarmonyDll(data);
            if (System.IO.File.Exists(staleHarmony))
            {
                try { System.IO.File.Delete(staleHarmony); }
                catch (System.Exception ex) { GD.Print($"[ModLoader] could NOT remove stale 0Harmony.dll: {ex.Message}"); }
            }

            var pdb = System.IO.Path.ChangeExtension(LoaderDll(), ".pdb");
            if (System.IO.File.Exists(pdb)) System.IO.File.Copy(pdb, System.IO.Path.Combine(data, "AshLoader.pdb"), overwrite: true);
            // The mods path is stored in the form the loader will read, with the Z: translation
            // applied on Linux.
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ashloader.mods.txt"), LoaderModsPath(modsDir));
            // Switching the loader on clears any earlier "turned off" mark, so a game update can re-apply as expected.
            try { System.IO.File.Delete(System.IO.Path.Combine(data, DisabledFlagName)); } catch { }

            // The native-mod blocklist bundled with the Hub, if any, rides along too.
            var blocklist = System.IO.Path.Combine(LoaderDir(), "ashloader.blocklist.json");
            if (System.IO.File.Exists(blocklist))
                System.IO.File.Copy(blocklist, System.IO.Path.Combine(data, "ashloader.blocklist.json"), overwrite: true);
            // The bundled blocklist is copied first and the fresh fetch is tried after it. A
            // failed fetch still returns success, because enabling does not depend on it.
            if (!BlocklistSync.WriteFresh(data))
            {
                // The existing list is kept and the loader fails open.
                HubLog.Write("blocklist", "refresh FAILED while enabling the loader — the existing list is kept (fail-open), so revocations may be stale", data);
            }

            message = "Mod loader enabled. Launch Ascent of Ashes from the Hub.";
            return true;
        }
        catch (System.Exception ex)
        {
            message = "Couldn't enable the mod loader: " + ex.Message;
            return false;
        }
    }

    /// Re-downloads the native-mod blocklist the next launch will trust. Only runs when a loader is deployed; silent on
    /// purpose — the loader fails open, so the worst outcome is a revocation one fetch late.
    public static void RefreshBlocklist()
    {
        try
        {
            var game = FindGameDir();
            if (game is null) return;
            var data = DataDir(game);
            // The blocklist is written only where a deployed loader exists to read it.
            if (!System.IO.File.Exists(System.IO.Path.Combine(data, "AshLoader.dll"))) return;   // nothing would read the file
            if (!BlocklistSync.WriteFresh(data)) HubLog.Write("blocklist", "pre-launch refresh FAILED — keeping the existing list (fail-open)", data);
        }
        catch
        {
            // Best-effort by definition: the loader fails open, so the worst outcome is a revocation one fetch late.
        }
    }

    /// <summary>Mirrors the loader's own ASHLOADER_ENFORCE_SIGNATURES parsing, so the UI never claims a state the launch won't have.</summary>
    public static bool SignatureGateForcedByEnv()
    {
        var env = System.Environment.GetEnvironmentVariable("ASHLOADER_ENFORCE_SIGNATURES") ?? "";
        // Only "1", "true" and "True" count. Any other value, including "TRUE", leaves the gate to
        // the flag file.
        return env is "1" or "true" or "True";
    }

    /// True when the current enable allows mods without a recognized signature — the answer the trust surfaces repeat.
    public static bool UnsignedAllowed()
    {
        try
        {
            // Same ordering as the loader's gate: the environment variable outranks a saved choice.
            if (SignatureGateForcedByEnv()) return false;
            var game = FindGameDir();
            if (game is null) return false;
            var flag = System.IO.Path.Combine(DataDir(game), UnsignedFlagName);
            if (!System.IO.File.Exists(flag)) return false;
            var raw = System.IO.File.ReadAllText(flag).Trim();
            // The flag file accepts the same three values as the environment variable; an empty or
            // other value means verification stays on.
            return raw is "1" or "true" or "True";
        }
        catch
        {
            return false;
        }
    }

    public static bool SetUnsignedAllowed(bool allow, out string message)
    {
        // An inherited environment flag may be what the loader is enforcing — writing the flag-file would then be a promise
        // the next launch cannot keep. Refuse plainly rather than imply the setting changed.
        if (SignatureGateForcedByEnv())
        {
            message = "Signature verification is enforced for this session by ASHLOADER_ENFORCE_SIGNATURES. No change was made.";
            return false;
        }
        var game = FindGameDir();
        if (game is null) { message = GameNotFoundMessage; return false; }
        var data = DataDir(game);
        // Flags are written only where a deployed loader will read them.
        if (!System.IO.File.Exists(System.IO.Path.Combine(data, "AshLoader.dll"))) { message = LoaderNotInstalledMessage; return false; }

        var flag = System.IO.Path.Combine(data, UnsignedFlagName);
        try
        {
            if (allow)
            {
                // Only "1" is ever written, which is one of the values the reader accepts.
                System.IO.File.WriteAllText(flag, "1");
                message = "Signature verification is off. Unverified mods will load; you are responsible for the code you install.";
            }
            else
            {
                // Turning the setting off removes the file rather than writing "0"; the file's
                // absence is what means off.
                if (System.IO.File.Exists(flag)) System.IO.File.Delete(flag);
                message = "Signature verification is on. Only RenriMex-signed mods will load.";
            }
            return true;
        }
        catch (System.Exception ex)
        {
            message = "Signature verification could not be changed: " + ex.Message;
            return false;
        }
    }

    /// <summary>True when developer mode is set — the in-game unverified-mod indicator is hidden.</summary>
    public static bool DeveloperModeEnabled()
    {
        try
        {
            var game = FindGameDir();
            if (game is null) return false;
            var flag = System.IO.Path.Combine(DataDir(game), DevModeFlagName);
            if (!System.IO.File.Exists(flag)) return false;
            var raw = System.IO.File.ReadAllText(flag).Trim();
            return raw is "1" or "true" or "True";
        }
        catch
        {
            return false;
        }
    }

    /// Sets developer mode and records the change in the trust log.
    public static bool SetDeveloperMode(bool silence, out string message)
    {
        var game = FindGameDir();
        if (game is null) { message = GameNotFoundMessage; return false; }
        var data = DataDir(game);
        if (!System.IO.File.Exists(System.IO.Path.Combine(data, "AshLoader.dll"))) { message = LoaderNotInstalledMessage; return false; }

        var flag = System.IO.Path.Combine(data, DevModeFlagName);
        try
        {
            if (silence)
            {
                System.IO.File.WriteAllText(flag, "1");
                message = "Developer mode enabled. The in-game indicator is hidden; unverified mods continue to run.";
            }
            else
            {
                if (System.IO.File.Exists(flag)) System.IO.File.Delete(flag);
                message = "Developer mode disabled. The in-game indicator will be shown while unverified mods are loaded.";
            }
            // The audit line is written only after the flag change succeeded, and a logging
            // failure never turns success into failure.
            RecordTrustEvent(data, silence ? "Developer mode ENABLED by the user — in-game unverified mod indicator hidden." : "Developer mode DISABLED by the user — in-game unverified mod indicator restored.");
            return true;
        }
        catch (System.Exception ex)
        {
            message = "Developer mode could not be changed: " + ex.Message;
            return false;
        }
    }

    /// Appends one line to ashloader.trust.log in the game's data folder, beside the other mod-host state.
    private static void RecordTrustEvent(string dataDir, string what)
    {
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(dataDir, TrustRecordName),
                $"{System.DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z  {what}{System.Environment.NewLine}");
        }
        catch { /* best-effort audit line — must never block the user's choice */ }
    }

    public static bool Unpatch(out string message)
    {
        var game = FindGameDir();
        if (game is null) { message = "Couldn't find Ascent of Ashes."; return false; }
        if (IsGameRunning()) { message = "Close Ascent of Ashes first."; return false; }

        var dll = GameDll(game);
        var backup = dll + ".ashbak";
        // Without a backup there is no clean copy of the game here to restore, so nothing is
        // touched.
        if (!System.IO.File.Exists(backup)) { message = "No backup found — use Steam ‘Verify integrity of game files’ to restore."; return false; }

        // Restoring a backup made from a DIFFERENT build of the game silently rolls the user back — and unlike a patch,
        // that downgrade changes game behavior with no prompt and no obvious cause.
        try
        {
            var exe = System.IO.Path.Combine(game, "aoa.exe");
            // The build check needs the exe; without it, the restore proceeds unchecked.
            if (System.IO.File.Exists(exe))
            {
                var backupTime = System.IO.File.GetLastWriteTimeUtc(backup);
                var gameTime = System.IO.File.GetLastWriteTimeUtc(exe);
                // The 10-minute slack covers the backup and the exe being written a little apart
                // during the same install. Example: backup at 12:00 and exe at 12:08 passes, but
                // an exe at 12:11 is treated as a newer build and the restore is refused.
                if (backupTime < gameTime - System.TimeSpan.FromMinutes(10))
                {
                    message = $"The backup is from an older version of Ascent of Ashes " +
                        $"({backupTime.ToLocalTime():yyyy-MM-dd}, while the installed game is from " +
                        $"{gameTime.ToLocalTime():yyyy-MM-dd}) — restoring it would replace your game " +
                        "files with the wrong version. Use Steam ‘Verify integrity of game files’ instead; " +
                        "that removes the loader and gives you the correct build.";
                    return false;
                }
            }
        }
        catch { /* timestamps unreadable — proceed with the plain check below */ }

        try
        {
            // The backup is copied rather than moved, so it stays in place for a later enable.
            System.IO.File.Copy(backup, dll, overwrite: true);

            try
            {
                // The disabled flag is what stops EnsureReapplied from switching the loader back
                // on after the next game update. Patch deletes it again.
                System.IO.File.WriteAllText(System.IO.Path.Combine(DataDir(game), DisabledFlagName),
                                            "disabled in the Hub " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            }
            catch { /* the loader still runs either way; worst case the flag is missed once */ }

            message = "Mod loader removed; the game is back to vanilla.";
            return true;
        }
        catch (System.Exception ex)
        {
            message = "Couldn't remove the loader: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the static helper injected into GameRoot: it loads the deployed AshLoader.dll with Assembly.LoadFrom and
    /// invokes its entry method, swallowing any exception so the game still starts.
    /// </summary>
    private static MethodDefinition BuildHelper(ModuleDefinition game, string ashLoaderPath)
    {
        // The helper's name doubles as the patch marker that IsPatched looks for.
        var helper = new MethodDefinition(HelperName,
            Mono.Cecil.MethodAttributes.Private | Mono.Cecil.MethodAttributes.Static | Mono.Cecil.MethodAttributes.HideBySig, game.TypeSystem.Void);

        var loadFrom = game.ImportReference(typeof(System.Reflection.Assembly).GetMethod("LoadFrom", new[] { typeof(string) })!);
        var getTypeByName = game.ImportReference(typeof(System.Reflection.Assembly).GetMethod("GetType", new[] { typeof(string) })!);
        var getMethod = game.ImportReference(typeof(System.Type).GetMethod("GetMethod", new[] { typeof(string) })!);
        var invoke = game.ImportReference(typeof(System.Reflection.MethodBase).GetMethod("Invoke", new[] { typeof(object), typeof(object[]) })!);
        var exceptionType = game.ImportReference(typeof(System.Exception));

        var il = helper.Body.GetILProcessor();
        var end = Instruction.Create(OpCodes.Ret);
        // The handler's Pop discards the caught exception the runtime pushes, keeping the stack
        // balanced for the leave.
        var catchStart = Instruction.Create(OpCodes.Pop);

        // The try block starts at this instruction, so everything from loading the assembly
        // through Invoke is covered.
        var tryStart = Instruction.Create(OpCodes.Ldstr, ashLoaderPath);
        il.Append(tryStart);                                        // assembly path (loader's dir comes from there)
        il.Append(Instruction.Create(OpCodes.Call, loadFrom));
        il.Append(Instruction.Create(OpCodes.Ldstr, EntryTypeName));
        il.Append(Instruction.Create(OpCodes.Callvirt, getTypeByName));
        il.Append(Instruction.Create(OpCodes.Ldstr, EntryMethod));
        il.Append(Instruction.Create(OpCodes.Callvirt, getMethod));
        il.Append(Instruction.Create(OpCodes.Ldnull));              // instance: static
        il.Append(Instruction.Create(OpCodes.Ldnull));              // args: none
        il.Append(Instruction.Create(OpCodes.Callvirt, invoke));
        // Invoke's return value, which is null for a void entry, is discarded before leaving the
        // protected region.
        il.Append(Instruction.Create(OpCodes.Pop));
        // Both the try block and the catch block must exit through leave rather than branch,
        // landing on the shared ret.
        il.Append(Instruction.Create(OpCodes.Leave, end));

        il.Append(catchStart);
        il.Append(Instruction.Create(OpCodes.Leave, end));
        il.Append(end);

        // TryEnd and HandlerStart are the same instruction, and HandlerEnd is the ret. Any
        // exception from the loader is swallowed and _Ready carries on.
        helper.Body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Catch)
        {
            CatchType = exceptionType,
            TryStart = tryStart,
            TryEnd = catchStart,
            HandlerStart = catchStart,
            HandlerEnd = end
        });
        return helper;
    }
}
