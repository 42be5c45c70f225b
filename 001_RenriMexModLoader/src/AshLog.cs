using System;
using System.IO;

namespace RenriMex.ModLoader
{
    /// <summary>Tiny file logger. Console output is unreliable for mods; the log file always works.</summary>
    internal static class AshLog
    {
        // Lets hosts/tests redirect the log to another file. Child processes inherit the environment, so
        // exporting this in the harness reaches the in-game loader too.
        public const string LogPathEnvVar = "ASHLOADER_LOG";
        public const string DefaultFileName = "ashloader.log";

        /// <summary>
        /// One lock per process serializes appends so lines from different threads are not
        /// interleaved.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _path;

        public static string Path => _path;

        public static void Init()
        {
            try
            {
                var overridePath = Environment.GetEnvironmentVariable(LogPathEnvVar);
                // A whitespace-only value counts as unset and the temp-directory default is used.
                if (!string.IsNullOrWhiteSpace(overridePath))
                {
                    _path = overridePath;
                    var overrideDir = System.IO.Path.GetDirectoryName(_path);
                    // A bare file name has no directory part, so nothing is created and the path
                    // is relative to the working directory.
                    if (!string.IsNullOrEmpty(overrideDir)) Directory.CreateDirectory(overrideDir);
                }
                else
                {
                    _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), DefaultFileName);
                }
                // Keep the PREVIOUS run's log as ashloader.log.1 instead of deleting it.
                RotatePrevious(_path);
                // Truncates to a fresh header; RotatePrevious has already moved the old file aside
                // when it could.
                File.WriteAllText(_path, $"=== RenriMex Mod Loader — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}");
            }
            catch { /* logging must never crash the game */ }
        }

        // Retain up to three previous runs (.1, .2, .3).
        private static void RotatePrevious(string path)
        {
            string Slot(int i) => path + "." + i;
            try
            {
                // Slots shift oldest-first: .3 is deleted, then .2 to .3 and .1 to .2, so no move
                // hits an existing file.
                if (!File.Exists(path)) return;
                try { if (File.Exists(Slot(3))) File.Delete(Slot(3)); } catch { }
                for (int i = 2; i >= 1; i--)
                    try { if (File.Exists(Slot(i))) File.Move(Slot(i), Slot(i + 1)); } catch { }
                // If this move fails the old log is overwritten by the header write that follows.
                File.Move(path, Slot(1));
            }
            catch { /* a locked previous log must never stop the new run logging */ }
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERR ", msg);
        public static void Error(string msg, Exception ex) => Write("ERR ", msg + " :: " + ex);

        private static void Write(string level, string msg)
        {
            // Writes before Init still work because Init runs lazily here; if Init failed, _path
            // may stay null and the write is silently dropped.
            if (_path == null) Init();
            try
            {
                lock (Gate)
                    File.AppendAllText(_path, $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        // Mod-attributed lines: stamp the mod's id so a failure is attributable to the mod that caused it.
        public static void Mod(string modId, string msg) => Write("INFO", $"[mod:{modId ?? "(unknown)"}] {msg}");
        public static void ModWarn(string modId, string msg) => Write("WARN", $"[mod:{modId ?? "(unknown)"}] {msg}");
    }
}
