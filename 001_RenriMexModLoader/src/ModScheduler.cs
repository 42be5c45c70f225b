using System.Collections.Generic;

namespace RenriMex.ModLoader;

/// <summary>
/// The loader's own scheduler for mod work on the sim loop.
///
/// The loader subscribes to <see cref="Bus.GameTick"/>. Each tick it runs
/// its own clock and fires whatever has fallen due, by (mod, interval) not per
/// object, with the due instant staggered across a stable hash of the mod id so
/// co-installed mods do not do their work in the same frame.
///
/// COST: nothing is registered by the loader itself; a mod that schedules
/// nothing adds no work of its own.
/// </summary>
public static class ModScheduler
{
    /// <summary>Bus identity of the scheduler's own tick subscription.</summary>
    private const string SystemId = "renrimex.scheduler";

    private sealed class Job
    {
        public string ModId;
        public int Interval;   // fire every N GameTick ticks
        public int Offset;     // stable-hash phase, 0..Interval-1
        public Action Work;
    }

    private static readonly object Gate = new();
    private static readonly List<Job> Jobs = new();
    private static readonly List<OneShot> Pending = new();
    private static long _tick;
    private static bool _wired;

    /// <summary>One-shot work queued through <see cref="ScheduleOnce"/>.</summary>
    private sealed class OneShot
    {
        public string ModId;
        public Action Work;
    }

    /// <summary>
    /// Wire the scheduler to the bus. Idempotent — safe to call more than once.
    /// </summary>
    public static void Initialize()
    {
        // Unsubscribe first: re-calling must not stack duplicate OnTick
        // subscriptions, or every mod's due work would fire twice.
        Bus.GameTick.Unsubscribe(OnTick);
        Bus.GameTick.Subscribe(SystemId, OnTick);
        if (!_wired)
        {
            _wired = true;
            AshLog.Info("ModScheduler wired to Bus.GameTick.");
        }
    }

    /// <summary>
    /// Schedule <paramref name="work"/> to run on the sim loop every
    /// <paramref name="intervalTicks"/> ticks. Returns a handle for
    /// <see cref="Unschedule"/>, or null if nothing was scheduled.
    /// </summary>
    public static object ScheduleEvery(string modId, int intervalTicks, Action work)
    {
        // Zero or negative intervals are rejected, which also keeps the modulo in OnTick from
        // dividing by zero.
        if (work == null || intervalTicks < 1) return null;
        var job = new Job { ModId = modId ?? "(unknown)", Interval = intervalTicks, Work = work };
        lock (Gate)
        {
            // Stable-hash phase: the same (modId, slot) always lands the same
            // offset, and different mods generally land different ones, so
            // co-installed intervals do not all fire on the same tick.
            var slot = Jobs.Count;
            // The slot is the job count at insertion time, so after an Unschedule a new job can
            // repeat an earlier slot and its offset. For intervalTicks = 1 the offset is always 0.
            job.Offset = (int)(StableHash(job.ModId + "#" + slot) % (uint)intervalTicks);
            Jobs.Add(job);
        }
        AshLog.Mod(modId, $"scheduled work every {intervalTicks} ticks (offset {job.Offset}).");
        return job;
    }

    /// <summary>
    /// Queue <paramref name="work"/> to run ONCE at the next GameTick, through
    /// the same SafeInvoke isolation as everything else.
    /// </summary>
    public static void ScheduleOnce(string modId, Action work)
    {
        if (work == null) return;
        lock (Gate)
        {
            Pending.Add(new OneShot { ModId = modId ?? "(unknown)", Work = work });
        }
    }

    /// <summary>Remove a job previously returned by <see cref="ScheduleEvery"/>.</summary>
    public static void Unschedule(object handle)
    {
        if (handle is not Job job) return;
        lock (Gate) Jobs.Remove(job);
    }

    /// <summary>Diagnostic: currently scheduled job count.</summary>
    public static int JobCount { get { lock (Gate) return Jobs.Count; } }

    /// <summary>Test affordance: clear all state (used between fixture runs).</summary>
    public static void Reset()
    {
        // _wired is not cleared, so a later Initialize after Reset resubscribes without logging
        // again.
        lock (Gate) { Jobs.Clear(); Pending.Clear(); _tick = 0; }
    }

    private static void OnTick(GameTickData _)
    {
        Job[] due;
        OneShot[] shots = null;
        lock (Gate)
        {
            _tick++;
            // One-shots drain BEFORE this tick's due jobs.
            if (Pending.Count > 0) { shots = Pending.ToArray(); Pending.Clear(); }
            List<Job> d = null;
            for (int i = 0; i < Jobs.Count; i++)
            {
                var j = Jobs[i];
                // A job fires when (tick + offset) is a multiple of the interval. With interval 10
                // and offset 3 it fires on ticks 7, 17, 27 and so on.
                if ((_tick + j.Offset) % j.Interval == 0) (d ??= new List<Job>()).Add(j);
            }
            due = d?.ToArray() ?? System.Array.Empty<Job>();
        }
        // Run outside the lock: job work may schedule or unschedule.
        if (shots != null) for (int i = 0; i < shots.Length; i++) ModFault.SafeInvoke(shots[i].ModId, shots[i].Work, "once:" + shots[i].ModId);
        for (int i = 0; i < due.Length; i++) ModFault.SafeInvoke(due[i].ModId, due[i].Work, "tick:" + due[i].ModId);
    }

    private static uint StableHash(string s)
    {
        // FNV-1a 32-bit: tiny, allocation-free, and identical across runs and
        // platforms (unlike string.GetHashCode, which is seed-randomized on .NET).
        uint h = 2166136261u;
        for (int i = 0; i < s.Length; i++)
        {
            // Each UTF-16 char is folded in whole, not per byte.
            h ^= s[i];
            h *= 16777619u;
        }
        return h;
    }
}
