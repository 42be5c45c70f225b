using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenriMex.ModLoader;

/// <summary>
/// Boot-time WRITE ownership of the override store: a <see cref="FileStream"/> holding
/// <c>ashloader.overrides.lock</c> with <see cref="FileShare.None"/> for the process's whole
/// life. Exactly one game instance owns writes — acquired at boot, never toggled while the
/// game runs.
///
/// <para>The lock is acquired under a 3s budget (retrying every 50ms); on budget exhaustion the
/// process boots WITHOUT write ownership and a warning says the override panel is read-only.
/// Never write overrides without the lock; never block the boot indefinitely.</para>
///
/// <para>The held descriptor opens with <c>FileOptions.WriteThrough</c>, and a leftover
/// <c>.json.tmp</c> from a crashed write is swept at boot.</para>
/// </summary>
internal static class OverridesLock
{
    /// <summary>Lock file name, beside the override store.</summary>
    private const string LockFileName = "ashloader.overrides.lock";

    /// <summary>Total acquisition budget. 60 × 50ms = 3s.</summary>
    private const int BudgetMs = 3000;

    /// <summary>Wait between acquisition attempts.</summary>
    private const int StepMs = 50;

    /// <summary>The held write handle. Null when read-only (budget exhausted, or not yet
    /// acquired).</summary>
    private static FileStream? _handle;

    /// <summary>True iff this process owns writes (holds the lock handle).</summary>
    public static bool Held => _handle != null;

    /// <summary>
    /// Acquires the write lock at boot. Sequence: sweep a stale <c>.tmp</c> → warn about a
    /// network or synced root → open the lock file with <see cref="FileShare.None"/> under the
    /// 3s/50ms budget → on success hold it for the process life; on budget exhaustion boot
    /// read-only with a warning.
    /// </summary>
    public static void Acquire(string? modsRoot)
    {
        // No root means no store: the process stays read-only without logging.
        if (string.IsNullOrEmpty(modsRoot)) return;
        // The stale temp is removed before locking so a crashed write's leftovers never get
        // mistaken for a pending swap.
        SweepStaleTemps(modsRoot);
        WarnIfSynced(modsRoot);
        string path = Path.Combine(modsRoot, LockFileName);
        // The budget is measured by elapsed time, not attempt count, so slow failing opens still
        // end near 3s.
        Stopwatch sw = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // Clean or unclean exit, the handle (and so the lock) vanishes with the process
                // and the next boot's open succeeds.
                _handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, bufferSize: 1, FileOptions.WriteThrough);
                // The stream is never disposed here; keeping _handle alive is what keeps the lock.
                AshLog.Info("[overrides] write-lock acquired (ashloader.overrides.lock).");
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors retry; any other exception escapes Acquire.
                if (sw.ElapsedMilliseconds >= BudgetMs)
                {
                    AshLog.Warn($"[overrides] could not acquire the write-lock after {BudgetMs}ms ({ex.GetType().Name}). " +
                                "Booting WITHOUT write ownership — the in-game override panel is READ-ONLY this session (another game instance running, or a foreign lock holder). Overrides still apply from disk.");
                    // Stays null so Held reports read-only for the whole session.
                    _handle = null;
                    return;
                }
                Thread.Sleep(StepMs);
            }
        }
    }

    /// <summary>
    /// Explicit release (clean-exit path only; an unclean exit needs none — the handle vanishes
    /// with the process, next boot's open succeeds).
    /// </summary>
    public static void Release()
    {
        // Dispose errors are ignored and the handle is cleared anyway, so Held is false
        // afterwards.
        try { _handle?.Dispose(); } catch { }
        _handle = null;
    }

    /// <summary>
    /// Boot-time sweep: a leftover <c>ashloader.overrides.json.tmp</c> from a crashed write is
    /// deleted before the lock is taken.
    /// </summary>
    private static void SweepStaleTemps(string modsRoot)
    {
        try
        {
            string tmp = Path.Combine(modsRoot, "ashloader.overrides.json.tmp");
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// A heads-up when the store lives somewhere the atomic swap/file lock is unreliable
    /// (UNC/network path, OneDrive-synced folder). Advisory only — boot still proceeds, and a
    /// failed check never blocks boot.
    /// </summary>
    private static void WarnIfSynced(string modsRoot)
    {
        try
        {
            string full = Path.GetFullPath(modsRoot);
            // A leading double backslash marks a UNC path on Windows.
            if (full.StartsWith("\\\\", StringComparison.Ordinal))
                AshLog.Warn("[overrides] ModsRoot is a UNC/network path — atomic swap and file locks are unreliable there. Use a local mods root.");
            string? oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            // Compared case-insensitively as a plain prefix against the OneDrive environment
            // variable's full path.
            if (!string.IsNullOrEmpty(oneDrive) && full.StartsWith(Path.GetFullPath(oneDrive), StringComparison.OrdinalIgnoreCase))
                AshLog.Warn("[overrides] ModsRoot is inside a OneDrive-synced folder — atomic swap and file locks may be unreliable. Prefer a local, non-synced mods root.");
        }
        catch { /* path-check is advisory only */ }
    }
}
