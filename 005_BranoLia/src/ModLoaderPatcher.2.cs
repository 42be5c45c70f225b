using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenriMex.Updater;
using Godot;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace BranoLia;

/// <summary>
/// Installs/removes the AshLoader bootstrap into the game. We patch GameRoot._Ready with a
/// tiny injected helper that Assembly.LoadFrom()s our AshLoader.dll and calls
/// Entry.Bootstrap. Reversible: the first patch takes a "Ascent of Ashes.dll.ashbak"
/// backup, and Unpatch restores it. Uses Mono.Cecil for the IL-level work.
/// </summary>
public static class ModLoaderPatcher
{
    private const string GameTypeName = "Ascent.Engine.GameRoot";
    private const string GameMethod = "_Ready";
    private const string HelperName = "RenriMexModLoaderBootstrap";
    private const string EntryTypeName = "RenriMex.ModLoader.Entry";
    private const string EntryMethod = "Bootstrap";
    public const string DataFolderName = "data_Ascent of Ashes_windows_x86_64";
    private const string GameDllName = "Ascent of Ashes.dll";
    private const string UnsignedFlagName = "ashloader.unsigned.txt";
    private const string GameNotFoundMessage = "Ascent of Ashes could not be found. Use “Locate game…” to select the installation folder.";
    private const string LoaderNotInstalledMessage = "The mod loader is not installed. Enable it first, so there is somewhere to apply this setting.";
    private const string DevModeFlagName = "ashloader.devmode.txt";
    private const string TrustRecordName = "ashloader.trust.log";

    public enum State { GameNotFound, LoaderMissing, NotEnabled, NeedsReapply, Enabled }

    public static string? FindGameDir()
    {
        // Locating the game lives in GameLocator so it has one shared implementation.
        return GameLocator.FindGameDir();
    }

    /// Path to the mod loader files shipped with this Hub install — what “Repair mod
    /// loader” re-deploys when AshLoader.dll is gone or stale. Empty if the executable's
    /// directory can't be determined.
    public static string BundledLoaderDir() => LoaderDir();

    private static string DataDir(string gameDir) => Path.Combine(gameDir, DataFolderName);
    private static string GameDll(string gameDir) => Path.Combine(DataDir(gameDir), GameDllName);
    /// <summary>
    /// An empty result makes the loader paths bare file names, which are then resolved against the
    /// current directory.
    /// </summary>
    private static string LoaderDir() => Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
    private static string LoaderDll() => Path.Combine(LoaderDir(), "AshLoader.dll");
    private static string HarmonyDll() => Path.Combine(LoaderDir(), "0Harmony.dll");

    public static State GetState()
    {
        var gameDir = FindGameDir();
        if (gameDir is null) return State.GameNotFound;
        // The checks run in this order, so a missing game hides a missing loader, and a missing
        // loader hides the patch state.
        if (!File.Exists(LoaderDll()) || !File.Exists(HarmonyDll())) return State.LoaderMissing;
        var dll = GameDll(gameDir);
        if (IsPatched(dll)) return State.Enabled;
        // patched it before but the game dll is unpatched again (e.g. after a game update) —
        // a backup still exists, so "Repair mod loader" just needs to re-patch.
        return File.Exists(dll + ".ashbak") ? State.NeedsReapply : State.NotEnabled;
    }

    public static bool IsPatched(string dll)
    {
        try
        {
            // InMemory reads the whole file into memory and releases the handle. Later File.Copy
            // calls can then overwrite the same DLL.
            using var m = ModuleDefinition.ReadModule(dll,
                new ReaderParameters { InMemory = true, ReadSymbols = false });
            var game = m.GetType(GameTypeName);
            return game is not null && game.Methods.Any(x => x.Name == HelperName);
        }
        catch { return false; }
    }

    /// Boot path: copy this build's own loader DLLs over the copies already sitting in the
    /// game's data dir if they've drifted, so a Hub that's newer than the loader that was
    /// last (re)installed still runs against it without a whole Install/Repair pass.
    /// Cheap (size+bytes compare, two small files), and skips outright if the game is
    /// running — AshLoader.dll is locked while it's loaded, so a copy would just fail
    /// anyway. Never throws into the Hub's own startup.
    public static void EnsureLoaderCurrent()
    {
        try
        {
            var gameDir = FindGameDir();
            if (gameDir is null) return;
            if (!IsPatched(GameDll(gameDir))) return; // not enabled — nothing to update
            if (!File.Exists(LoaderDll()) || !File.Exists(HarmonyDll())) return;
            var dataDir = DataDir(gameDir);
            var deployed = Path.Combine(dataDir, "AshLoader.dll");
            var deployedHarmony = Path.Combine(dataDir, "0Harmony.dll");
            // Both files must match for the early return. A change in either one triggers the
            // copy.
            if (FilesEqual(deployed, LoaderDll()) && FilesEqual(deployedHarmony, HarmonyDll()))
                return; // already current — the common case, no game-running probe needed
            // The process check only runs once a copy is actually needed.
            if (IsGameRunning()) return; // locked — try again next launch
            // A missing deployed loader is logged as 0 bytes, for example "0 -> 51200 bytes".
            var oldSize = File.Exists(deployed) ? new FileInfo(deployed).Length : 0;
            File.Copy(HarmonyDll(), deployedHarmony, overwrite: true);
            var pdb = Path.ChangeExtension(LoaderDll(), ".pdb");
            if (File.Exists(pdb))
            {
                // best-effort symbols
                try { File.Copy(pdb, Path.Combine(dataDir, "AshLoader.pdb"), overwrite: true); } catch { }
            }
            // the loader itself last
            File.Copy(LoaderDll(), deployed, overwrite: true);
            GD.Print($"[ModLoader] loader auto-updated to the bundled version: {oldSize} -> {new FileInfo(deployed).Length} bytes.");
        }
        catch (Exception e)
        {
            // logged, never thrown — a failed copy just leaves the old loader in place and
            // tries again next launch
            GD.Print($"[ModLoader] loader auto-update FAILED (will retry next run): {e.GetType().Name} — {e.Message}");
        }
    }

    /// <summary>
    /// Matches on the process name "aoa" (aoa.exe), whatever folder it was started from.
    /// </summary>
    public static bool IsGameRunning() => Process.GetProcessesByName("aoa").Length > 0;

    private static bool FilesEqual(string a, string b)
    {
        try
        {
            var fa = new FileInfo(a); var fb = new FileInfo(b);
            if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
            // Sizes are compared before anything is read, so different sizes cost no file reads.
            // Equal sizes fall through to a byte-by-byte compare.
            return File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    public static bool Patch(string modsDir, out string message)
    {
        var gameDir = FindGameDir();
        if (gameDir is null) { message = "Couldn't find Ascent of Ashes (is it installed via Steam?)."; return false; }
        if (Process.GetProcessesByName("aoa").Length > 0)
        { message = "Close Ascent of Ashes first, then try again."; return false; }

        var dataDir = DataDir(gameDir);
        var dll = GameDll(gameDir);
        var bak = dll + ".ashbak";

        // A located folder that isn't actually a full game install must fail cleanly here.
        if (!Directory.Exists(dataDir))
        {
            message = "That folder has aoa.exe but not the game data — it doesn't look like a full Ascent of Ashes install. Use “Locate game…” to pick your Steam copy (the folder containing aoa.exe).";
            return false;
        }

        if (!File.Exists(LoaderDll()) || !File.Exists(HarmonyDll()))
        { message = "Loader files are missing from the Hub install."; return false; }

        try
        {
            // If the live file is already ours and a backup exists, restore the backup into
            // the working copy first so re-patching is always exactly one injection.
            // Otherwise the live file is unpatched — back it up before patching.
            if (IsPatched(dll) && File.Exists(bak))
                File.Copy(bak, dll, overwrite: true);
            else
                File.Copy(dll, bak, overwrite: true);

            var asmResolver = new DefaultAssemblyResolver();
            asmResolver.AddSearchDirectory(dataDir);
            // References are resolved from the game's data folder, so Cecil can find the game's
            // own dependencies while writing.
            using var game = ModuleDefinition.ReadModule(dll,
                new ReaderParameters { InMemory = true, ReadSymbols = false, AssemblyResolver = asmResolver });
            var gameType = game.GetType(GameTypeName);
            // Only the parameterless overload counts. If it is missing or has no body, the build
            // is reported as unrecognized.
            var target = gameType?.Methods.FirstOrDefault(m => m.Name == GameMethod && m.Parameters.Count == 0);
            if (target?.Body is null) { message = "This Ascent of Ashes build isn't recognized (it may have updated)."; return false; }

            // The absolute AshLoader.dll path is baked into the game's IL as a string. If the game
            // folder moves, the patch has to be reapplied.
            var helper = BuildHelper(game, Path.Combine(dataDir, "AshLoader.dll"));
            gameType!.Methods.Add(helper);
            var ilProc = target.Body.GetILProcessor();
            // The call goes in front of the method's first instruction, so the loader boots before
            // any of GameRoot._Ready's own code runs. Restoring the backup first keeps this to one
            // call per patch.
            ilProc.InsertBefore(target.Body.Instructions[0], ilProc.Create(OpCodes.Call, helper));

            // Writing to a side file first means a failed Write leaves the live DLL untouched.
            // Only a finished image is copied over it.
            var tmp = dll + ".ashtmp";
            try { game.Write(tmp); }
            catch { if (File.Exists(tmp)) File.Delete(tmp); throw; }
            File.Copy(tmp, dll, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception e)
        {
            message = "Couldn't enable the mod loader: " + e.Message;
            return false;
        }

        File.Copy(LoaderDll(), Path.Combine(dataDir, "AshLoader.dll"), overwrite: true);
        File.Copy(HarmonyDll(), Path.Combine(dataDir, "0Harmony.dll"), overwrite: true);
        var pdb = Path.ChangeExtension(LoaderDll(), ".pdb");
        if (File.Exists(pdb)) File.Copy(pdb, Path.Combine(dataDir, "AshLoader.pdb"), overwrite: true);

        // The game-side loader reads the mods folder path from this file.
        File.WriteAllText(Path.Combine(dataDir, "ashloader.mods.txt"), modsDir);

        // Publisher-blocklist snapshot: Hub-bundled copy if present, then WriteFresh
        // refreshes the game's copy.
        var blocklist = Path.Combine(LoaderDir(), "ashloader.blocklist.json");
        if (File.Exists(blocklist))
            File.Copy(blocklist, Path.Combine(dataDir, "ashloader.blocklist.json"), overwrite: true);
        // This runs after the bundled copy, so the refreshed snapshot replaces the bundled one.
        BlocklistSync.WriteFresh(dataDir);

        message = "Mod loader enabled. Launch Ascent of Ashes from the Hub.";
        return true;
    }

    /// Refreshes the game-data copy of the blocklist without touching the rest of the
    /// install. Only runs when the loader is deployed in the game's data dir.
    public static void RefreshBlocklist()
    {
        try
        {
            var gameDir = FindGameDir();
            if (gameDir is null) return; // game not installed — nothing to top up
            var dataDir = DataDir(gameDir);
            // Only when the loader is actually deployed — the blocklist files are only
            // consumed by the loader.
            if (!File.Exists(Path.Combine(dataDir, "AshLoader.dll"))) return;
            BlocklistSync.WriteFresh(dataDir);
        }
        catch
        {
            // best-effort — must never crash the Hub
        }
    }

    /// The ASHLOADER_ENFORCE_SIGNATURES environment override forces the signature gate on
    /// for this session; the flag writers refuse to change anything while it is active.
    /// Accepts "1", "true", "True".
    public static bool SignatureGateForcedByEnv()
    {
        // A missing variable becomes "", which matches none of the accepted values.
        var v = Environment.GetEnvironmentVariable("ASHLOADER_ENFORCE_SIGNATURES") ?? "";
        return v == "1" || v == "true" || v == "True";
    }

    /// True while the loader will load unsigned mods — i.e. the ashloader.unsigned.txt
    /// flag exists in the game's data dir with "1"/"true"/"True" content. Default is
    /// false = the signature gate is ON.
    public static bool UnsignedAllowed()
    {
        try
        {
            // The environment override beats the flag file, so an existing flag reads as false for
            // this session.
            if (SignatureGateForcedByEnv()) return false;
            var gameDir = FindGameDir();
            if (gameDir is null) return false;
            var flag = Path.Combine(DataDir(gameDir), UnsignedFlagName);
            if (!File.Exists(flag)) return false;
            var txt = File.ReadAllText(flag).Trim();
            // Text is trimmed, so "1" followed by a newline still counts. Any other content, such
            // as "yes", leaves the gate on.
            return txt == "1" || txt == "true" || txt == "True";
        }
        catch { return false; }
    }

    /// User-facing opt-out from signature verification. allow → writes the flag
    /// (unsigned mods load). !allow → deletes it (gate restored). Message-style result
    /// matching Patch/Unpatch.
    public static bool SetUnsignedAllowed(bool allow, out string message)
    {
        if (SignatureGateForcedByEnv())
        {
            message = "Signature verification is enforced for this session by ASHLOADER_ENFORCE_SIGNATURES. No change was made.";
            return false;
        }
        var gameDir = FindGameDir();
        if (gameDir is null) { message = GameNotFoundMessage; return false; }
        var dataDir = DataDir(gameDir);
        if (!File.Exists(Path.Combine(dataDir, "AshLoader.dll")))
        { message = LoaderNotInstalledMessage; return false; }
        var flag = Path.Combine(dataDir, UnsignedFlagName);
        try
        {
            if (allow)
            {
                File.WriteAllText(flag, "1");
                message = "Signature verification is off. Unverified mods will load; you are responsible for the code you install.";
            }
            else
            {
                // Turning the gate back on when no flag exists still succeeds.
                if (File.Exists(flag)) File.Delete(flag);
                message = "Signature verification is on. Only RenriMex-signed mods will load.";
            }
            return true;
        }
        catch (Exception e)
        {
            message = "Signature verification could not be changed: " + e.Message;
            return false;
        }
    }

    // --- Developer mode (silence the in-game indicator) -----------------------------------
    // Persisted like the unsigned flag: a file in the game's data dir (DevModeFlagName)
    // with "1" content.

    /// True when developer mode is on (flag file in the game's data dir).
    public static bool DeveloperModeEnabled()
    {
        try
        {
            var gameDir = FindGameDir();
            if (gameDir is null) return false;
            var flag = Path.Combine(DataDir(gameDir), DevModeFlagName);
            if (!File.Exists(flag)) return false;
            var txt = File.ReadAllText(flag).Trim();
            return txt == "1" || txt == "true" || txt == "True";
        }
        catch { return false; }
    }

    /// silence=true WRITES the flag (in-game indicator hidden). false DELETES it
    /// (indicator returns). Every toggle also appends a line to the trust record.
    public static bool SetDeveloperMode(bool silence, out string message)
    {
        var gameDir = FindGameDir();
        if (gameDir is null) { message = GameNotFoundMessage; return false; }
        var dataDir = DataDir(gameDir);
        if (!File.Exists(Path.Combine(dataDir, "AshLoader.dll")))
        { message = LoaderNotInstalledMessage; return false; }
        var flag = Path.Combine(dataDir, DevModeFlagName);
        try
        {
            if (silence)
            {
                File.WriteAllText(flag, "1");
                message = "Developer mode enabled. The in-game indicator is hidden; unverified mods continue to run.";
            }
            else
            {
                if (File.Exists(flag)) File.Delete(flag);
                message = "Developer mode disabled. The in-game indicator will be shown while unverified mods are loaded.";
            }
            // The trust line is written only after the flag change succeeds. A failed write or
            // delete jumps to the catch and records nothing.
            RecordTrustEvent(dataDir, silence
                ? "Developer mode ENABLED by the user — in-game unverified mod indicator hidden."
                : "Developer mode DISABLED by the user — in-game unverified mod indicator restored.");
            return true;
        }
        catch (Exception e)
        {
            message = "Developer mode could not be changed: " + e.Message;
            return false;
        }
    }

    /// Append one timestamped line to the trust record. Best-effort —
    /// a history line must never fail the flag operation it describes.
    private static void RecordTrustEvent(string dataDir, string what)
    {
        try
        {
            File.AppendAllText(Path.Combine(dataDir, TrustRecordName),
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z  {what}{Environment.NewLine}");
        }
        catch { }
    }

    public static bool Unpatch(out string message)
    {
        var gameDir = FindGameDir();
        if (gameDir is null) { message = "Couldn't find Ascent of Ashes."; return false; }
        if (Process.GetProcessesByName("aoa").Length > 0)
        { message = "Close Ascent of Ashes first."; return false; }

        var dll = GameDll(gameDir);
        var bak = dll + ".ashbak";
        // Without a backup there is nothing to restore from, so the game DLL is left as it is.
        if (!File.Exists(bak))
        { message = "No backup found — use Steam ‘Verify integrity of game files’ to restore."; return false; }
        try
        {
            // Only the game DLL is restored. The loader files, flags and the backup stay in the
            // data folder.
            File.Copy(bak, dll, overwrite: true);
            message = "Mod loader removed; the game is back to vanilla.";
            return true;
        }
        catch (Exception e) { message = "Couldn't remove the loader: " + e.Message; return false; }
    }

    // The injected helper loads AshLoader.dll and calls Entry.Bootstrap via reflection.
    // Any exception is swallowed, not fatal: a modding helper failing to boot must never
    // crash the actual game.
    private static MethodDefinition BuildHelper(ModuleDefinition game, string ashLoaderPath)
    {
        var helper = new MethodDefinition(HelperName,
            MethodAttributes.Static | MethodAttributes.Private | MethodAttributes.HideBySig,
            game.TypeSystem.Void);

        // Each overload is picked by its exact parameter types, because Assembly.GetType and
        // Type.GetMethod have several. ImportReference turns each one into a reference owned by
        // the game module.
        var loadFrom = game.ImportReference(typeof(System.Reflection.Assembly).GetMethod("LoadFrom", new[] { typeof(string) })!);
        var getTypeM = game.ImportReference(typeof(System.Reflection.Assembly).GetMethod("GetType", new[] { typeof(string) })!);
        var getMethodM = game.ImportReference(typeof(System.Type).GetMethod("GetMethod", new[] { typeof(string) })!);
        var invokeM = game.ImportReference(typeof(System.Reflection.MethodBase).GetMethod("Invoke", new[] { typeof(object), typeof(object[]) })!);
        var exType = game.ImportReference(typeof(Exception));

        var il = helper.Body.GetILProcessor();
        var ret = Instruction.Create(OpCodes.Ret);

        // The try range starts at this instruction, so a failing LoadFrom is caught as well.
        var tryStart = Instruction.Create(OpCodes.Ldstr, ashLoaderPath);
        il.Append(tryStart);
        il.Append(Instruction.Create(OpCodes.Call, loadFrom));
        il.Append(Instruction.Create(OpCodes.Ldstr, EntryTypeName));
        il.Append(Instruction.Create(OpCodes.Callvirt, getTypeM));
        il.Append(Instruction.Create(OpCodes.Ldstr, EntryMethod));
        il.Append(Instruction.Create(OpCodes.Callvirt, getMethodM));
        // First null is the Invoke target, which works because Bootstrap is static. Second null is
        // the argument array for a method with no parameters.
        il.Append(Instruction.Create(OpCodes.Ldnull));
        il.Append(Instruction.Create(OpCodes.Ldnull));
        il.Append(Instruction.Create(OpCodes.Callvirt, invokeM));
        il.Append(Instruction.Create(OpCodes.Pop)); // Invoke returns object; Bootstrap's void
        il.Append(Instruction.Create(OpCodes.Leave, ret));

        // TryEnd is exclusive, so the same Pop both closes the try range and opens the catch. The
        // caught exception arrives on the stack and must be popped before Leave.
        var tryEnd = Instruction.Create(OpCodes.Pop); // catch handler begins: exception on stack
        il.Append(tryEnd);
        il.Append(Instruction.Create(OpCodes.Leave, ret)); // swallow — never fail the game's startup

        il.Append(ret);

        // HandlerEnd is also exclusive. Pointing it at ret leaves ret outside the handler, as the
        // target that both Leave instructions need.
        helper.Body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Catch)
        {
            CatchType = exType,
            TryStart = tryStart,
            TryEnd = tryEnd,
            HandlerStart = tryEnd,
            HandlerEnd = ret,
        });
        return helper;
    }
}
