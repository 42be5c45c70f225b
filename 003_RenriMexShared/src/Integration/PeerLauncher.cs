using System;
using System.Diagnostics;
using System.IO;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Launches sibling tool builds.
/// Finds each tool via its install-directory tool_manifest.json launch.exportedExecutable, or a build/*.exe fallback.
/// </summary>
public static class PeerLauncher
{
    public static bool TryLaunch(string toolId, string userArgs, out string message)
    {
        string? exe = ToolLocator.LocateExportedExecutable(toolId);
        if (string.IsNullOrEmpty(exe))
        {
            message =
                $"Tool '{toolId}' not found (no matching tool_manifest.json with launch.exportedExecutable " +
                $"or build/*.exe in sibling folders). Open it once via RenriMex Studio or build its export.";
            return false;
        }

        try
        {
            // The "--" separator tells Godot that what follows belongs to the game's user args
            // rather than engine options. No args means no separator at all.
            string args = string.IsNullOrWhiteSpace(userArgs) ? "" : $"-- {userArgs}";
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty
            };
            // This does not wait for the process. "Launched" only means the start call didn't
            // throw.
            _ = Process.Start(psi);
            message = $"Launched {toolId}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Failed to launch '{toolId}': {ex.Message}";
            return false;
        }
    }

    /// <summary>Args after a user-visible "--" become Godot user args in the launched game (session .jam / autorun / etc.).</summary>
    public static bool TryLaunchCrucible(string userArgsAfterDashDash, out string message) =>
        TryLaunch("renrimex_crucible", userArgsAfterDashDash, out message);
}
