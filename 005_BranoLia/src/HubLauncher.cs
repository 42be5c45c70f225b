using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Godot;
using RenriMex.Shared.Core;
using RenriMex.Shared.Integration;

namespace BranoLia;

/// <summary>Starts the game through Steam, and the suite's tools (installing one from the update feed when it is missing).</summary>
public static class HubLauncher
{
    /// <summary>Refreshes the blocklist the loader reads, then asks Steam to start the game.</summary>
    public static bool TryLaunchAoA(out string message)
    {
        if (ModLoaderPatcher.FindGameDir() is null)
        {
            message = "Ascent of Ashes could not be found. Use “Locate game…” in the Mod Manager to select the installation folder.";
            return false;
        }
        ModLoaderPatcher.RefreshBlocklist();
        var err = OS.ShellOpen("steam://rungameid/2209140");
        message = err == Error.Ok ? "Starting Ascent of Ashes through Steam…" : "Steam could not be asked to start the game (" + err + ").";
        return err == Error.Ok;
    }

    /// <summary>
    /// Opens tool <paramref name="id"/> ("modkit", "studio": exported as renrimex_&lt;id&gt;) with RENRIMEX_HUB_LAUNCH=1.
    /// A tool that is not installed is installed first with its setup from the update feed.
    /// </summary>
    public static async Task LaunchOrInstall(string id, Action<string> status, Action<double>? fraction = null)
    {
        string tool = "renrimex_" + id;
        if (ToolLocator.LocateExportedExecutable(tool) is null)
        {
            string url = new DiagnosticsContext { AppId = id, FeedBaseUrl = FeedClient.UpdateFeedBase }.ProbeUrl;
            string setup = Path.Combine(Path.GetTempPath(), Path.GetFileName(url));
            status($"Downloading {id}…");
            try { await Task.Run(() => FeedClient.DownloadResumable(url, setup, id, status, _ => { }, f => fraction?.Invoke(f))); }
            catch (Exception e) { status($"Couldn't download {id}: {e.Message}"); return; }
            status($"Installing {id}…");
            try { await Task.Run(() => Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true })?.WaitForExit()); }
            catch (Exception e) { status($"Couldn't run the {id} installer ({setup}): {e.Message}"); return; }
        }
        System.Environment.SetEnvironmentVariable("RENRIMEX_HUB_LAUNCH", "1");
        bool ok = PeerLauncher.TryLaunch(tool, "", out string message);
        status(ok ? $"{id} is opening." : message);
    }
}
