/*
 * Runs mod callbacks inside a fault firewall, counts each mod's faults, disables a mod
 * automatically once its count reaches a threshold, and throttles fault logging per mod and
 * context. The SafeInvoke overloads are the entry points: they skip disabled mods, run the
 * callback, pass any exception to ReportFault, and time the call when ModPerf is enabled.
 * ReportFault updates the fault counts, the disable set and the per-(mod, context) log state under
 * one lock, then writes its log lines after releasing it. The loader-core id is never disabled,
 * either automatically or by Disable. Reset clears all of this shared state at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenriMex.ModLoader
{
    /// <summary>Per-mod fault isolation and auto-disable policy.</summary>
    public static class ModFault
    {
        /// <summary>
        /// Guards Counts, Disabled and LogStates; every read and write of those collections takes
        /// this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, int> Counts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Disabled =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lets IsDisabled answer without locking while nothing is disabled. It is set whenever an
        /// id enters Disabled and cleared only by Reset.
        /// </summary>
        private static volatile bool _anyDisabled;
        // Keep the first LogBurst full faults, then emit one bounded summary per
        // SummaryIntervalSeconds of sustained failure, per (mod, context).
        public static int DisableThreshold = 5;
        public static int LogBurst = 5;
        /// <summary>
        /// IntervalTicks treats a negative value as zero, which makes every suppressed fault write
        /// a summary.
        /// </summary>
        public static double SummaryIntervalSeconds = 10.0;
        /// <summary>
        /// The tuple key uses default string equality, so mod ids are case-sensitive here, unlike
        /// in Counts and Disabled: "ModA" and "moda" share one fault count but keep separate log
        /// states.
        /// </summary>
        private static readonly Dictionary<ValueTuple<string, string>, LogState> LogStates =
            new Dictionary<ValueTuple<string, string>, LogState>();

        private sealed class LogState
        {
            public int Logged;
            public long Suppressed;       // in the current window — reporting it zeroes it
            public long TotalSuppressed;  // whole lifetime — never resets
            /// <summary>
            /// This is a Stopwatch timestamp. It starts at zero, so if LogBurst is 0 the very first
            /// fault is suppressed and a summary is written for it immediately.
            /// </summary>
            public long NextSummaryTicks;
        }

        /// <summary>Read-only snapshot of the mods that were disabled.</summary>
        public static IReadOnlyCollection<string> DisabledMods
        {
            // The set is copied into a list under the lock, so callers can enumerate it while
            // other threads Add or Clear.
            get { lock (Gate) { return Disabled.ToList(); } }
        }

        /// <summary>The loader-core id. Never disabled.</summary>
        public const string CoreId = "renrimex.loader";

        private static bool IsCore(string modId)
        {
            return string.Equals(modId, CoreId, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDisabled(string modId)
        {
            // A null/empty id is not a mod we own — never consult the disable set.
            if (string.IsNullOrEmpty(modId)) return false;
            if (IsCore(modId)) return false;
            // This is the common fast path. Because the flag is volatile, no lock is taken on each
            // invocation while no mod is disabled.
            if (!_anyDisabled) return false;
            lock (Gate) return Disabled.Contains(modId);
        }

        public static int FaultCount(string modId)
        {
            if (string.IsNullOrEmpty(modId)) return 0;
            lock (Gate) return Counts.TryGetValue(modId, out int c) ? c : 0;
        }

        public static void ReportFault(string modId, Exception ex, string context)
        {
            try
            {
                // Null or empty ids are counted and logged under "(unknown)". That key can reach
                // the disable set, but IsDisabled never checks empty ids, so it never blocks an
                // invocation.
                modId = string.IsNullOrEmpty(modId) ? "(unknown)" : modId;
                int count; bool disabledNow = false;
                bool writeNow = false; bool writeSummary = false;
                long suppressedSinceReport = 0; long totalSuppressed = 0;
                lock (Gate)
                {
                    Counts.TryGetValue(modId, out count);
                    count++;
                    Counts[modId] = count;
                    // The disable happens exactly once, on the fault that first reaches the
                    // threshold. With a threshold of 5, the fifth fault sets disabledNow, and
                    // later faults find the id already present. The count keeps rising if faults
                    // are still reported afterwards.
                    if (count >= DisableThreshold && !IsCore(modId) && !Disabled.Contains(modId))
                    {
                        // The core is never disabled: repeated core faults keep logging, loudly.
                        Disabled.Add(modId);
                        _anyDisabled = true;
                        disabledNow = true;
                    }

                    var key = new ValueTuple<string, string>(modId, context ?? "");
                    LogState st;
                    if (!LogStates.TryGetValue(key, out st)) { st = new LogState(); LogStates[key] = st; }
                    // Each fault inside the burst is logged in full. The fault that fills the
                    // burst starts the summary timer.
                    if (st.Logged < LogBurst)
                    {
                        st.Logged++;
                        writeNow = true;
                        // First line after a lapse must not be immediately chased by a stale summary.
                        if (st.Logged >= LogBurst)
                            st.NextSummaryTicks = Stopwatch.GetTimestamp() + IntervalTicks();
                    }
                    else
                    {
                        st.Suppressed++;
                        st.TotalSuppressed++;
                        long now = Stopwatch.GetTimestamp();
                        // Example with a 10-second interval: faults 6, 7 and so on that arrive
                        // within 10 s of the fifth are only counted. The first fault at or after
                        // the deadline writes a summary. Its window count includes itself, because
                        // Suppressed was incremented first. The window count is then zeroed and
                        // the next deadline is measured from now.
                        if (now >= st.NextSummaryTicks)
                        {
                            writeSummary = true;
                            suppressedSinceReport = st.Suppressed;
                            totalSuppressed = st.TotalSuppressed;
                            st.Suppressed = 0;
                            st.NextSummaryTicks = now + IntervalTicks();
                        }
                    }
                }
                // Logging happens after the lock is released, so AshLog calls never run while Gate
                // is held.
                string ctx = string.IsNullOrEmpty(context) ? "" : " [" + context + "]";
                if (writeNow)
                    AshLog.ModWarn(modId, $"fault{ctx} (#{count}/{DisableThreshold}) :: " + Summarize(ex));
                else if (writeSummary)
                    AshLog.ModWarn(modId, $"fault{ctx} REPEATING — {suppressedSinceReport:N0} further faults" +
                        $" suppressed in the last {SummaryIntervalSeconds:0.#}s" +
                        $" ({totalSuppressed:N0} suppressed in total, {count:N0} faults overall)." +
                        $" Latest :: {Summarize(ex)}");

                // The core warning is added only when a fault line was written this time, so it is
                // throttled the same way as ordinary fault lines.
                if (disabledNow)
                    AshLog.ModWarn(modId,
                        $"AUTO-DISABLED after {count} faults — it will no longer receive bus events or be invoked.");
                else if (IsCore(modId) && count >= DisableThreshold && (writeNow || writeSummary))
                    AshLog.Warn("[broker] LOADER-CORE fault #" + count + ctx +
                        " — the default floor is never disabled, but something in loader code is throwing" +
                        " repeatedly. Investigate.");
            }
            catch { } // the fault firewall itself must not throw
        }

        /// <summary>Host-initiated disable. Loud — a disabled mod is a visible event.</summary>
        public static void Disable(string modId, string reason)
        {
            if (string.IsNullOrEmpty(modId)) return;
            if (IsCore(modId))
            {
                AshLog.Warn("[broker] refused to disable the loader core (" + reason +
                    ") — the capability default floor must always answer.");
                return;
            }
            try
            {
                bool added;
                lock (Gate)
                {
                    // HashSet.Add returns false for an id that is already disabled, so repeated
                    // calls log nothing.
                    added = Disabled.Add(modId);
                    if (added) _anyDisabled = true;
                }
                if (added)
                    AshLog.ModWarn(modId, "DISABLED (" + reason +
                        ") — it will not receive bus events or be invoked.");
            }
            catch { }
        }

        /// <summary>Invoke a mod-callable, firewalled. Returns false if skipped (disabled) or threw
        /// (recorded).</summary>
        public static bool SafeInvoke(string modId, Action action, string context)
        {
            if (action == null) return false;
            if (IsDisabled(modId)) return false;
            // A start time is taken only when profiling is on. The finally block records elapsed
            // ticks even when the action threw.
            long start = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try { action(); return true; }
            catch (Exception ex) { ReportFault(modId, ex, context); return false; }
            finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - start); }
        }

        /// <summary>
        /// The same firewall as the Action overload, for handlers that take a single argument.
        /// </summary>
        public static bool SafeInvoke<T>(string modId, Action<T> handler, T arg, string context)
        {
            if (handler == null) return false;
            if (IsDisabled(modId)) return false;
            long start = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try { handler(arg); return true; }
            catch (Exception ex) { ReportFault(modId, ex, context); return false; }
            finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - start); }
        }

        /// <summary>
        /// Converts SummaryIntervalSeconds into Stopwatch ticks. For example, 10.0 s at a frequency
        /// of 10,000,000 Hz gives 100,000,000 ticks.
        /// </summary>
        private static long IntervalTicks()
        {
            double seconds = SummaryIntervalSeconds;
            if (seconds < 0.0) seconds = 0.0;
            return (long)(seconds * Stopwatch.Frequency);
        }

        /// <summary>Invoke a function mod-callable, firewalled. Returns false if
        /// skipped (disabled) or threw (recorded) — in that case <paramref name="result"/> is
        /// default(TResult).</summary>
        public static bool SafeInvoke<TArg, TResult>(string modId, Func<TArg, TResult> fn, TArg arg,
            string context, out TResult result)
        {
            // The result is assigned before any check, so every false return leaves it at default.
            result = default(TResult);
            if (fn == null) return false;
            if (IsDisabled(modId)) return false;
            long start = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try { result = fn(arg); return true; }
            catch (Exception ex) { ReportFault(modId, ex, context); return false; }
            finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - start); }
        }

        public static void Reset()
        {
            // Previously disabled mods become invocable again, and their counts and log throttling
            // restart from zero.
            lock (Gate) { Counts.Clear(); Disabled.Clear(); LogStates.Clear(); _anyDisabled = false; }
        }

        /// <summary>Lifetime count of suppressed faults for one mod and context.</summary>
        public static long SuppressedFaultCount(string modId, string context)
        {
            if (string.IsNullOrEmpty(modId)) return 0;
            lock (Gate)
                return LogStates.TryGetValue(new ValueTuple<string, string>(modId, context ?? ""), out LogState s)
                    ? s.TotalSuppressed : 0;
        }

        /// <summary>
        /// Sums lifetime suppressed faults over all contexts and matches the id case-insensitively,
        /// whereas SuppressedFaultCount looks up one exact key.
        /// </summary>
        public static long TotalSuppressedFaults(string modId)
        {
            if (string.IsNullOrEmpty(modId)) return 0;
            long total = 0;
            lock (Gate)
                foreach (var kv in LogStates)
                    if (string.Equals(kv.Key.Item1, modId, StringComparison.OrdinalIgnoreCase))
                        total += kv.Value.TotalSuppressed;
            return total;
        }

        private static string Summarize(Exception ex)
        {
            if (ex == null) return "(no exception)";
            string s = ex.GetType().Name + ": " + ex.Message;
            // The text is cut to 240 characters with an ellipsis added, so a huge exception
            // message cannot flood the log.
            return s.Length > 240 ? s.Substring(0, 240) + "…" : s;
        }
    }
}
