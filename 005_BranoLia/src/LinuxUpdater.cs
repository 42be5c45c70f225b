using System;
using System.IO;
using System.Threading.Tasks;
using RenriMex.Updater;

namespace BranoLia;

/// <summary>
/// The Linux Hub is an AppImage, which Velopack does not install: it updates itself by replacing its own AppImage
/// file with a newer one from the feed (<c>&lt;feed&gt;/hub/linux/VERSION</c> and the AppImage of the same name beside it).
/// The running copy carries on; the new one starts next time.
/// </summary>
public static class LinuxUpdater
{
    public static async Task<bool> SelfUpdateIfNewer(Action<double> progress)
    {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (string.IsNullOrEmpty(appImage) || !File.Exists(appImage) || AppVersion.IsDev) return false;
        string feed = new UpdaterOptions { AppId = "hub", FeedBaseUrl = FeedClient.UpdateFeedBase }.FeedUrl + "/linux/";
        using var http = FeedClient.Create(TimeSpan.FromSeconds(20));
        string latest = (await http.GetStringAsync(feed + "VERSION")).Trim();
        if (AppVersion.Compare(latest, AppVersion.Current) <= 0) return false;
        string next = appImage + ".new";
        await Task.Run(() => FeedClient.DownloadResumable(feed + Path.GetFileName(appImage), next, "RenriMex Hub " + latest, _ => { }, _ => { }, progress));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(next, File.GetUnixFileMode(appImage) | UnixFileMode.UserExecute);
        File.Move(next, appImage, overwrite: true);
        HubLog.Write("self-update", $"Hub {latest} downloaded over {appImage}; it starts next time.");
        return true;
    }
}
