using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Mod-manager speed, measured rather than inferred.
///
/// The SCALING CURVE is synthetic: the work a mod costs (read About.xml, deserialize it, scan a
/// directory, write and read the mod order list) run against temporary stub files at
/// 1/10/50/100/500 mods. The IN-SITU FIGURE is the real thing: the game's own
/// ModManager.LoadMods(), timed as one sample on this install. They are not the same measurement
/// and the report keeps them apart.
///
/// Activation is a flag file, ashloader.modbench.txt, next to the loader. The result is written
/// to ashloader.modbench.json in the same directory.
/// </summary>
internal static class NativeModBench
{
    private const string FlagFileName = "ashloader.modbench.txt";
    private const string ReportFileName = "ashloader.modbench.json";

    /// <summary>Mod counts for the scaling curve.</summary>
    private static readonly int[] Counts = { 1, 10, 50, 100, 500 };

    /// <summary>
    /// Reused across calls: the prefix restarts it and the postfix stops it, so only the latest
    /// LoadMods call's duration is ever held.
    /// </summary>
    private static readonly Stopwatch _loadMods = new();
    /// <summary>
    /// Counts prefix entries. The postfix compares against 1, so a second or nested call never
    /// overwrites the first recorded figure.
    /// </summary>
    private static int _loadModsSeen;
    /// <summary>
    /// -1 means "not observed". Ms prints it as "n/a" and Num writes it as JSON null, never as a
    /// zero.
    /// </summary>
    private static double _loadModsMs = -1;

    public static bool Enabled { get; private set; }

    /// <summary>Arms the in-situ timer when the flag file is present.</summary>
    public static void Install(Harmony harmony)
    {
        try
        {
            string dir = LoaderDir();
            // With no flag file nothing is patched and Enabled stays false, so RunAndReport
            // returns at once.
            if (dir == null || !File.Exists(Path.Combine(dir, FlagFileName))) return;

            Enabled = true;

            Type manager = GameTypes.Resolve("Ascent.Engine.ModManager");
            MethodInfo loadMods = manager == null ? null : AccessTools.Method(manager, "LoadMods");
            // Enabled is already true here, so the synthetic curve still runs and the report
            // carries a null in-situ figure.
            if (loadMods == null)
            {
                AshLog.Warn("Native mod bench: ModManager.LoadMods not found — the in-situ timing will be skipped.");
                return;
            }
            harmony.Patch(loadMods,
                prefix: new HarmonyMethod(typeof(NativeModBench).GetMethod(nameof(LoadModsPrefix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(NativeModBench).GetMethod(nameof(LoadModsPostfix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            AshLog.Info("Native mod bench: ARMED (ashloader.modbench.txt present) — timing ModManager.LoadMods.");
        }
        catch (Exception ex)
        {
            AshLog.Error("Native mod bench failed to install", ex);
        }
    }

    /// <summary>
    /// The counter is bumped before the timer restarts, so the postfix can tell whether it is
    /// closing the first call.
    /// </summary>
    private static void LoadModsPrefix() { _loadModsSeen++; _loadMods.Restart(); }
    private static void LoadModsPostfix()
    {
        _loadMods.Stop();
        // Only the first call is recorded.
        if (_loadModsSeen == 1) _loadModsMs = _loadMods.Elapsed.TotalMilliseconds;
    }

    /// <summary>Runs the synthetic scaling curve and writes the report. Safe to call unconditionally.</summary>
    public static void RunAndReport()
    {
        if (!Enabled) return;
        // Declared outside the try so the finally block can delete the temp tree even when a step
        // inside throws.
        string scratch = null;
        try
        {
            Assembly dec = ModLoaderCore.DecAssembly;
            if (dec == null)
            {
                AshLog.Warn("Native mod bench: dec assembly not found — nothing to measure.");
                return;
            }

            // Benching the manager's own serializer keeps the scaling curve about the thing
            // under measurement instead of about a re-implementation of it.
            Type recorder = dec.GetType("Dec.Recorder");
            Type modMetaData = GameTypes.Resolve("Ascent.Engine.ModMetaData");
            if (recorder == null || modMetaData == null)
            {
                AshLog.Warn("Native mod bench: Dec.Recorder / ModMetaData not found — nothing to measure.");
                return;
            }

            // The generic definitions are picked by name alone. The first match is taken, so an
            // overload with a different parameter list would be invoked with the wrong argument
            // array.
            MethodInfo writeSimple = recorder.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "WriteSimple" && m.IsGenericMethodDefinition);
            MethodInfo readSimple = recorder.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "ReadSimple" && m.IsGenericMethodDefinition);
            if (writeSimple == null || readSimple == null)
            {
                AshLog.Warn("Native mod bench: Recorder.ReadSimple/WriteSimple not found — nothing to measure.");
                return;
            }

            // The argument arrays below assume the shapes (string, string, string, null) for
            // ReadSimple and (value, string, null) for WriteSimple.
            MethodInfo readMeta = readSimple.MakeGenericMethod(modMetaData);
            MethodInfo readList = readSimple.MakeGenericMethod(typeof(List<string>));
            MethodInfo writeList = writeSimple.MakeGenericMethod(typeof(List<string>));

            // Every run shares one fixed temp directory. Stubs from an earlier run that was not
            // cleaned up are overwritten in place, not duplicated.
            scratch = Path.Combine(Path.GetTempPath(), "renrimex-modbench");
            Directory.CreateDirectory(scratch);

            // One discarded pass before anything is measured, so the smallest sample does not
            // carry the serializer's cold start.
            try
            {
                string warmup = Path.Combine(scratch, "warm");
                BuildStubs(warmup, 1);
                string warmAbout = File.ReadAllText(Path.Combine(warmup, "mod0", "About.xml"));
                readMeta.Invoke(null, new object[] { warmAbout, "ModInfo", "input", null });
                var warmList = new List<string> { "mod0" };
                string warmXml = (string)writeList.Invoke(null, new object[] { warmList, "ModOrder", null });
                readList.Invoke(null, new object[] { warmXml, "ModOrder", "input", null });
            }
            catch (Exception warmEx)
            {
                // Not fatal — but say the discard failed, or a wrong smallest sample looks
                // indistinguishable from a genuine measurement.
                AshLog.Warn("Native mod bench: warm-up failed (" + warmEx.GetType().Name + ") — the smallest sample may read high.");
            }

            var rows = new List<string>();
            AshLog.Info("── Native mod manager — synthetic scaling ────────────────────────────────");
            AshLog.Info(string.Format(CultureInfo.InvariantCulture, "  {0,6}  {1,12}  {2,12}  {3,12}  {4,12}  {5,12}",
                "mods", "scan", "About.xml", "list write", "list read", "per mod"));

            foreach (int n in Counts)
            {
                // Each count gets its own subtree, so the directory scan for n sees exactly n mod
                // folders.
                string root = Path.Combine(scratch, "n" + n);
                BuildStubs(root, n);

                double scanMs = Measure(() =>
                {
                    foreach (string d in Directory.EnumerateDirectories(root))
                    {
                        string about = Path.Combine(d, "About.xml");
                        if (File.Exists(about)) File.ReadAllText(about);
                    }
                });

                // One About.xml through Recorder.ReadSimple<ModMetaData>, once per mod.
                string aboutXml = File.ReadAllText(Path.Combine(root, "mod0", "About.xml"));
                // This parses the same mod0 text n times, so it measures per-call deserialize cost
                // scaled by n, not the cost of n distinct files.
                double aboutMs = Measure(() =>
                {
                    for (int i = 0; i < n; i++)
                        readMeta.Invoke(null, new object[] { aboutXml, "ModInfo", "input", null });
                });

                // One ModOrder list of n names, written once and parsed once.
                var names = new List<string>();
                for (int i = 0; i < n; i++) names.Add("mod" + i);

                string written = null;
                // Measure runs this lambda twice, so `written` holds the second pass's output. If
                // both passes throw, it stays null and the read is reported as -1.
                double writeMs = Measure(() => { written = (string)writeList.Invoke(null, new object[] { names, "ModOrder", null }); });
                double readMs = written == null ? -1 : Measure(() =>
                    readList.Invoke(null, new object[] { written, "ModOrder", "input", null }));

                // A failed step (-1) counts as zero, so the per-mod figure is a lower bound. For
                // example, with n=10, scan 2, about 3, write -1, read 1, total is 6 and per mod is
                // 0.6 ms.
                double total = Math.Max(0, scanMs) + Math.Max(0, aboutMs) + Math.Max(0, writeMs) + Math.Max(0, readMs);
                AshLog.Info(string.Format(CultureInfo.InvariantCulture, "  {0,6}  {1,12}  {2,12}  {3,12}  {4,12}  {5,12}",
                    n, Ms(scanMs), Ms(aboutMs), Ms(writeMs), Ms(readMs), Ms(total / n) + "/mod"));

                rows.Add($"    {{\"mods\": {n}, \"scanMs\": {Num(scanMs)}, \"aboutParseMs\": {Num(aboutMs)}, " +
                         $"\"listWriteMs\": {Num(writeMs)}, \"listReadMs\": {Num(readMs)}}}");
            }

            AshLog.Info(_loadModsMs >= 0
                ? "  in situ: the game's own ModManager.LoadMods() took " + Ms(_loadModsMs) + " on this install."
                : "  in situ: ModManager.LoadMods() was not observed (patch missing or never called).");
            AshLog.Info("  ★ The curve is SYNTHETIC — same primitives, temp data, no game state touched. The");
            AshLog.Info("    in-situ figure is one real sample. They answer different questions; do not average them.");

            Write(rows);
        }
        catch (Exception ex)
        {
            AshLog.Error("Native mod bench failed", ex);
        }
        finally
        {
            // Failing to delete the temp tree must not mask the report or the error logged above.
            try { if (scratch != null && Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// The stubs leave GameVersion empty. Every stub's About.xml has the same shape, with only the
    /// Name differing.
    /// </summary>
    private static void BuildStubs(string root, int n)
    {
        Directory.CreateDirectory(root);
        for (int i = 0; i < n; i++)
        {
            string mod = Path.Combine(root, "mod" + i);
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "About.xml"),
                "<ModInfo><Name>Benchmark Mod " + i + "</Name><Author>bench</Author>" +
                "<ModVersion>1.0.0</ModVersion><GameVersion></GameVersion></ModInfo>");
        }
    }

    /// <summary>
    /// Best-effort: a measurement that throws reports -1 rather than taking the game down, and
    /// the report says so explicitly instead of printing a zero that reads as a result.
    /// </summary>
    private static double Measure(Action work)
    {
        try
        {
            // One warm-up pass before the timed one.
            work();
            var sw = Stopwatch.StartNew();
            work();
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // The exception is swallowed without logging, so the report shows null or "n/a" for
            // this cell and gives no cause.
            return -1;
        }
    }

    private static void Write(List<string> rows)
    {
        try
        {
            string dir = LoaderDir();
            if (dir == null) return;

            var sb = new StringBuilder();
            sb.Append("{\n  \"schema\": 1,\n");
            sb.Append("  \"inSituLoadModsMs\": ").Append(Num(_loadModsMs)).Append(",\n");
            sb.Append("  \"note\": \"inSitu is one real sample of the game's own LoadMods(); the curve is ")
              .Append("synthetic — same primitives, temp data, no game state touched.\",\n");
            // Rows are pre-formatted JSON objects. Joining them with ",\n" gives an empty array
            // when there are no rows.
            sb.Append("  \"curve\": [\n").Append(string.Join(",\n", rows)).Append("\n  ]\n}\n");
            File.WriteAllText(Path.Combine(dir, ReportFileName), sb.ToString());
            AshLog.Info("Native mod bench: wrote " + ReportFileName);
        }
        catch (Exception ex)
        {
            AshLog.Error("Native mod bench: could not write the report", ex);
        }
    }

    private static string LoaderDir()
    {
        try { return Path.GetDirectoryName(typeof(NativeModBench).Assembly.Location); }
        catch { return null; }
    }

    /// <summary>
    /// Anything under 1 ms is shown in microseconds, for example 0.42 becomes "420 µs". ToString
    /// here uses the current culture, unlike Num.
    /// </summary>
    private static string Ms(double ms) => ms < 0 ? "n/a" : (ms < 1
        ? (ms * 1000).ToString("0") + " µs"
        : ms.ToString("0.##") + " ms");

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', so the JSON stays valid on locales that use
    /// a comma.
    /// </summary>
    private static string Num(double d) => d < 0 ? "null" : d.ToString("0.####", CultureInfo.InvariantCulture);
}
