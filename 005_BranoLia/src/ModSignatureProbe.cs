using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Godot;

namespace BranoLia;

/// <summary>
/// Verifies a mod pack's signature through the loader's own <c>ModSignature.Verify</c>, found in AshLoader.dll
/// next to the running executable, in the hub's own directory or in res://build. If the loader isn't there,
/// the probe reports "unavailable" and every pack is treated as signed.
/// </summary>
public static class ModSignatureProbe
{
    private static bool _tried;
    private static MethodInfo _verify;   // (string modDir, out string reason) -> bool

    private static void Init()
    {
        // The flag is set before the attempt, so a missing or failing loader is probed once per
        // process and never retried.
        if (_tried) return; _tried = true;
        try {
            foreach (var dir in CandidateDirs()) {
                var dll = Path.Combine(dir, "AshLoader.dll"); if (!File.Exists(dll)) continue;
                // A DLL lacking the type falls through to the next directory.
                var t = Assembly.LoadFrom(dll).GetType("RenriMex.ModLoader.ModSignature"); if (t == null) continue;
                // This matches Verify(string, out string). The out parameter needs the by-ref
                // string type.
                _verify  = t.GetMethod("Verify", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string), typeof(string).MakeByRefType() }, null);
                if (_verify != null) { GD.Print($"[ModManager] signature probe ready ({dll})"); return; }
            }
            GD.PushWarning("[ModManager] signature probe: AshLoader.dll/Verify not found — proactive flag disabled (loader still enforces).");
        } catch (Exception ex) { GD.PushWarning("[ModManager] signature probe init failed: " + ex.Message); }
    }

    private static IEnumerable<string> CandidateDirs()
    {
        // A failing lookup just drops that directory from the search.
        string exe = null; try { exe = Path.GetDirectoryName(OS.GetExecutablePath()); } catch { }
        if (!string.IsNullOrEmpty(exe)) yield return exe;
        yield return AppContext.BaseDirectory;   // the hub's own directory
        string localBuild = null; try { localBuild = ProjectSettings.GlobalizePath("res://build"); } catch { }
        if (!string.IsNullOrEmpty(localBuild)) yield return localBuild;
    }

    public static bool Available { get { Init(); return _verify != null; } }

    /// <summary>True if the pack's tree verifies; true with an empty reason when the loader isn't available.</summary>
    public static bool IsSigned(string modDir, out string reason)
    {
        reason = ""; Init();
        // Without the loader every pack counts as signed, with an empty reason.
        if (_verify == null) return true;
        try
        {
            object[] args = { modDir, null };
            var ok = (bool)_verify.Invoke(null, args);
            // Reflection writes the out value back into args[1], and a null reason becomes empty.
            // A throwing Verify is logged and also counts as signed.
            reason = args[1] as string ?? "";
            return ok;
        }
        catch (Exception ex) { GD.PushWarning($"[ModManager] verify failed for {modDir}: {ex.Message}"); return true; }
    }
}
