using System;
using System.IO;
using Godot;

namespace BranoLia;

/// <summary>The Hub's persisted log (user://hub.log): one timestamped line per entry, with an optional detail line.</summary>
public static class HubLog
{
    private static readonly object Gate = new();

    public static string LogPath
    {
        get
        {
            // If the Godot user data folder cannot be resolved, the log goes to a file in the temp
            // folder.
            try { return Path.Combine(OS.GetUserDataDir(), "hub.log"); }
            catch { return Path.Combine(Path.GetTempPath(), "renrimex-hub.log"); }
        }
    }

    public static void Write(string area, string message, string? detail = null)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}";
        GD.Print("[Hub] " + line);
        try
        {
            // The lock keeps lines from concurrent writers whole. The detail goes on its own line,
            // indented by four spaces.
            lock (Gate)
                File.AppendAllText(LogPath, line + Environment.NewLine + (detail != null ? "    " + detail + Environment.NewLine : ""));
        }
        catch { /* the log never stops the Hub */ }
    }
}
