using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// A mod dll that fails to load must not get to choose what happens next.
///
/// Two changes to ModManager.LoadMods(). Per file: the assembly load is wrapped, and a mod that
/// cannot be loaded is skipped and named through the loader's own warning channel. If an
/// assembly of the same name is already loaded in the context, the mod gets that one.
///
/// And a list-level backstop: snapshot ModOrder.xml and ActiveMods.xml before the call, and if
/// either was deleted while the call was in flight, put it back and say so. Only a snapshot this
/// code observed is restored.
/// </summary>
internal static class NativeModLoadGuard
{
    private static string _orderPath;
    private static string _activePath;
    private static byte[] _order;
    private static byte[] _active;
    /// <summary>
    /// This is static and never cleared, so it accumulates across every LoadMods call in the
    /// process.
    /// </summary>
    private static readonly List<string> _skipped = new();

    /// <summary>Mod dlls that were skipped this session, with the reason.</summary>
    internal static IReadOnlyList<string> Skipped => _skipped;

    /// <summary>
    /// Only the one-string overload is matched. Calls to other overloads are neither counted nor
    /// rewritten.
    /// </summary>
    private static readonly MethodInfo LoadFromPath =
        AccessTools.Method(typeof(AssemblyLoadContext), nameof(AssemblyLoadContext.LoadFromAssemblyPath),
            new[] { typeof(string) });

    public static void Install(Harmony harmony)
    {
        try
        {
            Type manager = GameTypes.Resolve("Ascent.Engine.ModManager");
            MethodInfo loadMods = manager == null ? null : AccessTools.Method(manager, "LoadMods");
            if (loadMods == null || LoadFromPath == null)
            {
                AshLog.Warn("Native mod-list guard: ModManager.LoadMods not found — not installed. " +
                            "One broken mod can still reset the player's mod list.");
                return;
            }

            // The per-file guard rewrites the single assembly-load call; if the game has a
            // different number of them, only the list backstop is installed.
            int loadCalls = PatchProcessor.GetOriginalInstructions(loadMods).Count(ci => ci.Calls(LoadFromPath));
            // With zero or several matching calls, the transpiler is passed as null, so only the
            // snapshot prefix and restore postfix are applied.
            bool guardLoadMods = loadCalls == 1;

            harmony.Patch(loadMods,
                prefix: new HarmonyMethod(typeof(NativeModLoadGuard).GetMethod(nameof(Snapshot),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(NativeModLoadGuard).GetMethod(nameof(RestoreIfDeleted),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)),
                transpiler: guardLoadMods ? new HarmonyMethod(typeof(NativeModLoadGuard).GetMethod(
                    nameof(Transpiler), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)) : null);
            AshLog.Info(guardLoadMods
                ? "Native mod-list guard: installed — a mod dll that fails to load is skipped and named, and the game's mod list is never deleted for it."
                : "Native mod-list guard: LoadMods has " + loadCalls + " assembly-load call(s), expected 1 — the game changed. " +
                  "Per-file guard OFF; the list backstop is still on.");
        }
        catch (Exception ex)
        {
            AshLog.Error("Native mod-list guard failed to install (non-fatal)", ex);
        }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo safe = typeof(NativeModLoadGuard).GetMethod(nameof(SafeLoad),
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        foreach (var ins in code)
        {
            if (ins.Calls(LoadFromPath))
            {
                // The instance call becomes a static call with the same stack layout: the context
                // is followed by the path, which SafeLoad takes as its two parameters.
                ins.opcode = OpCodes.Call;
                ins.operand = safe;
            }
            yield return ins;
        }
    }

    private static Assembly SafeLoad(AssemblyLoadContext ctx, string path)
    {
        if (NativeTwinGuard.SkipsNativeFile(path))
        {
            AshLog.Info("Native twin guard: " + ModRelative(path) + " not loaded (the RenriMex copy runs).");
            // Returning null hands the game a missing assembly. The game's own code after the call
            // decides what to do with it.
            return null;
        }
        try
        {
            return ctx.LoadFromAssemblyPath(path);
        }
        catch (Exception ex)
        {
            string why = ex.GetType().Name + ": " + ex.Message;
            try
            {
                // Reading the assembly name can throw on a corrupt file. That throw is caught
                // below and falls back to a plain skip.
                string name = System.Reflection.AssemblyName.GetAssemblyName(path).Name;
                // The name match is case-insensitive and ignores version, so any same-named
                // assembly already in this context is substituted.
                Assembly existing = ctx.Assemblies.FirstOrDefault(
                    a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    why = "a different " + name + ".dll is already loaded (" + SafeLocation(existing) + "); this mod gets that one";
                    Skip(path, why);
                    return existing;
                }
            }
            catch { /* fall through to the skip */ }
            Skip(path, why);
            return null;
        }
    }

    private static void Skip(string path, string reason)
    {
        string rel = ModRelative(path);
        _skipped.Add(rel + " — " + reason);
        string msg = "★ Native mod-list guard: skipped " + rel + " — " + reason +
                     ". Without the RenriMex loader the game would have stopped loading mods here and deleted " +
                     "the player's mod list; it was kept.";
        AshLog.Warn(msg);
        // GodotCall swallows every failure, so a missing GodotSharp only loses the in-engine
        // warning, not the log line.
        GodotCall("Godot.GD", "PushWarning", "[RenriMex] " + msg);
    }

    /// <summary>
    /// Keeps the bytes of ModOrder.xml and ActiveMods.xml as they were before LoadMods runs.
    /// </summary>
    private static void Snapshot()
    {
        try
        {
            // user data dir as the game sees it
            string user = GodotCall("Godot.ProjectSettings", "GlobalizePath", "user://") as string;
            // Without a resolvable user dir, the previous paths and snapshot are kept. The postfix
            // nulls the bytes, so nothing stale is restored.
            if (string.IsNullOrEmpty(user)) return;
            _orderPath = Path.Combine(user, "ModOrder.xml");
            _activePath = Path.Combine(user, "ActiveMods.xml");
            // A file that was absent before the call leaves a null snapshot and is never created
            // by the restore.
            _order = File.Exists(_orderPath) ? File.ReadAllBytes(_orderPath) : null;
            _active = File.Exists(_activePath) ? File.ReadAllBytes(_activePath) : null;
        }
        catch (Exception ex) { AshLog.Error("Native mod-list guard: could not snapshot the mod list", ex); }
    }

    private static void RestoreIfDeleted()
    {
        try
        {
            bool restored = false;
            // A file is restored only if it was deleted. One that was rewritten or truncated
            // during the call is left as the game wrote it.
            if (_order != null && _orderPath != null && !File.Exists(_orderPath)) { File.WriteAllBytes(_orderPath, _order); restored = true; }
            if (_active != null && _activePath != null && !File.Exists(_activePath)) { File.WriteAllBytes(_activePath, _active); restored = true; }
            if (restored)
                AshLog.Warn("★ Native mod-list guard: the game deleted the mod list while loading mods; it has been put back. " +
                            "See the game log (godot.log) for the error that caused it.");
        }
        catch (Exception ex) { AshLog.Error("Native mod-list guard: could not restore the mod list", ex); }
        finally { _order = null; _active = null; }
    }

    /// <summary>Calls a public static one-string method on a GodotSharp type; null when it is absent or throws.</summary>
    internal static object GodotCall(string type, string method, string arg)
    {
        try
        {
            Assembly godot = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "GodotSharp", StringComparison.OrdinalIgnoreCase));
            return godot?.GetType(type)?.GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                null, new[] { typeof(string) }, null)?.Invoke(null, new object[] { arg });
        }
        catch { return null; }
    }

    private static string ModRelative(string path)
    {
        try { return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) + "/Assembly/" + Path.GetFileName(path); }
        catch { return path; }
    }

    private static string SafeLocation(Assembly a)
    {
        // Assemblies loaded from a byte array have an empty Location, so they are labelled as in
        // memory.
        try { return string.IsNullOrEmpty(a.Location) ? "(in memory)" : ModRelative(a.Location); }
        catch { return "(unknown)"; }
    }
}
