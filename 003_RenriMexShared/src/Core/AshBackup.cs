using System;
using System.Collections.Generic;
using System.IO;

namespace RenriMex.Shared.Core;

/// <summary>
/// Preserves a user's file as it was before this run first wrote to it, and
/// can put the preserved copy back later.
/// </summary>
public static class AshBackup
{
    const string Source = "Backup";

    /// <summary>File-name suffix the copy carries.</summary>
    public const string Suffix = ".bak";

    static readonly object Gate = new();
    /// <summary>
    /// Case-insensitive, but paths are not normalised, so "a\x" and "a/x" count as two entries.
    /// </summary>
    static readonly HashSet<string> Preserved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keep a copy of <paramref name="path"/> as it is right now, if this run has
    /// not done so already for that exact path.
    ///
    /// Call this only where the caller is about to write the file, so no copy is
    /// left of a file that was never going to be touched.
    /// </summary>
    /// <returns>True if a copy was written this call (false for a no-op, a repeat, or an absent file).</returns>
    public static bool Preserve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // The check, the copy and the add sit under one lock, so two threads writing the same file
        // produce a single backup.
        lock (Gate)
        {
            // Only the first write in a session copies. A later copy would replace the backup with
            // this run's own output.
            if (Preserved.Contains(path)) return false;
            try
            {
                if (!File.Exists(path))
                {
                    Preserved.Add(path);   // nothing to preserve, and now nothing to re-check either
                    return false;
                }
                // Overwrites a .bak left by an earlier session, so the copy always shows the file
                // at this session's first write.
                File.Copy(path, path + Suffix, overwrite: true);
                // Marked only after a successful copy. A failed copy leaves the path unmarked, so
                // the next write tries again.
                Preserved.Add(path);
                AshLog.Info(Source, $"Backed up {Path.GetFileName(path)} before this run's first write to it.");
                return true;
            }
            catch (Exception ex)
            {
                AshLog.Warning(Source, $"Could not back up '{path}': {ex.Message} — saving anyway, with no backup.");
                // Returns false instead of throwing, so the caller's save still goes ahead.
                return false;
            }
        }
    }

    /// <summary>Whether a preserved copy exists on disk for <paramref name="path"/>.</summary>
    public static bool Exists(string path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path + Suffix);

    /// <summary>
    /// Put every preserved copy for <paramref name="originalPaths"/> back over its
    /// original — but only where a copy exists. Leaves anything with no copy alone.
    /// </summary>
    /// <returns>How many files were restored.</returns>
    public static int Restore(IEnumerable<string> originalPaths)
    {
        if (originalPaths is null) return 0;
        int restored = 0;
        foreach (var path in originalPaths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                string backup = path + Suffix;
                // The backup is kept after restoring, so a restore can be repeated.
                if (!File.Exists(backup)) continue;
                string? dir = Path.GetDirectoryName(path);
                // Recreates the folder if the original's folder has since been removed.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(backup, path, overwrite: true);
                restored++;
                AshLog.Info(Source, $"Restored {Path.GetFileName(path)} from its backup.");
            }
            catch (Exception ex)
            {
                AshLog.Warning(Source, $"Could not restore '{path}': {ex.Message}");
            }
        }
        return restored;
    }

    /// <summary>
    /// Clear the per-run "already preserved" set, so the next write to a file
    /// makes a fresh backup again.
    /// </summary>
    public static void ResetSession()
    {
        // After this, the next Preserve of a file overwrites its existing .bak.
        lock (Gate) { Preserved.Clear(); }
    }
}
