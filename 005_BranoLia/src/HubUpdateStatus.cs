using System;
using System.Threading.Tasks;
using Godot;
using RenriMex.Updater;
using Velopack;
using Velopack.Locators;

namespace BranoLia;

/// <summary>
/// The Hub's own update state over 002's RenriMexUpdater (feed app id "hub"). <see cref="Changed"/> is raised on the
/// main loop, so its handlers may touch the UI.
/// </summary>
public static class HubUpdateStatus
{
    public enum Kind { Idle, Checking, UpToDate, Available, Downloaded, Failed, NotInstalled }

    public static event Action? Changed;
    public static Kind State { get; private set; } = Kind.Idle;
    public static string Message { get; private set; } = "";

    private static RenriMexUpdater? _updater;

    private static RenriMexUpdater Updater()
    {
        if (_updater != null) return _updater;
        // The Windows autoload runs VelopackApp at start; elsewhere the default locator is set here.
        if (!VelopackLocator.IsCurrentSet) VelopackApp.Build().Run();
        return _updater = new RenriMexUpdater(new UpdaterOptions { AppId = "hub", FeedBaseUrl = FeedClient.UpdateFeedBase },
            msg => GD.Print("[HubUpdate] " + msg));
    }

    private static void Set(Kind kind, string message)
    {
        State = kind;
        Message = message;
        Callable.From(() => Changed?.Invoke()).CallDeferred();
    }

    private static void Report(UpdateResult r)
    {
        switch (r.Outcome)
        {
            case UpdateOutcome.UpToDate: Set(Kind.UpToDate, "The Hub is up to date."); break;
            case UpdateOutcome.UpdateAvailable: Set(Kind.Available, $"Hub {r.Version} is available."); break;
            case UpdateOutcome.Downloaded: Set(Kind.Downloaded, $"Hub {r.Version} is downloaded — restarting to install it…"); break;
            case UpdateOutcome.NotInstalled: Set(Kind.NotInstalled, "This Hub is not an installed copy, so it does not update itself."); break;
            default: Set(Kind.Failed, "Couldn't check for a Hub update: " + (r.Error?.Message ?? "unknown error")); break;
        }
    }

    public static async Task CheckAsync()
    {
        Set(Kind.Checking, "Checking for a Hub update…");
        try { Report(await Updater().CheckAsync()); }
        catch (Exception e) { Set(Kind.Failed, "Couldn't check for a Hub update: " + e.Message); }
    }

    /// <summary>Downloads the update; on success Velopack applies it and restarts the Hub.</summary>
    public static async Task DownloadAndApplyAsync()
    {
        Set(Kind.Checking, "Downloading the Hub update…");
        try
        {
            var u = Updater();
            var r = await u.DownloadAsync();
            Report(r);
            if (r.Outcome == UpdateOutcome.Downloaded) u.ApplyAndRestart();
        }
        catch (Exception e) { Set(Kind.Failed, "The Hub update failed: " + e.Message); }
    }
}
