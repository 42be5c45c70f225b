using Velopack;
using Velopack.Sources;

namespace RenriMex.Updater;

/// <summary>The outcome of an <see cref="RenriMexUpdater.CheckAsync"/>.</summary>
public enum UpdateOutcome
{
    /// <summary>Client is on the newest version of its channel.</summary>
    UpToDate,
    /// <summary>Feed advertises a newer version; not downloaded yet.</summary>
    UpdateAvailable,
    /// <summary>Delta or full package is downloaded and staged, awaiting <see cref="RenriMexUpdater.ApplyAndRestart"/>.</summary>
    Downloaded,
    /// <summary>Running out-of-band (e.g. from source in a dev checkout) — updater is a no-op.</summary>
    NotInstalled,
    /// <summary>Network/IO failure. <see cref="UpdateResult.Error"/> carries the exception.</summary>
    Failed,
}

public sealed class UpdateResult
{
    public UpdateOutcome Outcome { get; init; }
    public string?       Version { get; init; }
    public string?       CurrentVersion { get; init; }
    public Exception?    Error { get; init; }
    /// <summary>
    /// True for both found and staged updates, so callers can show a prompt without checking which
    /// step has run.
    /// </summary>
    public bool          HasUpdate => Outcome is UpdateOutcome.UpdateAvailable or UpdateOutcome.Downloaded;
    public override string ToString() => $"{Outcome}{(Version != null ? " v" + Version : "")}{(Error != null ? " :: " + Error.Message : "")}";
}

/// <summary>
/// Typed wrapper over Velopack that reports every step as an <see cref="UpdateResult"/>.
/// </summary>
public sealed class RenriMexUpdater
{
    private readonly UpdateManager _mgr;
    private readonly Action<string> _log;
    private UpdateInfo? _pending;

    /// <summary>Construct against an already-resolved feed URL + channel.</summary>
    public RenriMexUpdater(UpdaterOptions options, Action<string>? log = null)
    {
        // Checked before FeedUrl is read below, so a null options object throws
        // ArgumentNullException rather than NullReferenceException.
        _ = options ?? throw new ArgumentNullException(nameof(options));
        // A no-op logger lets every later call to _log skip null checks.
        _log = log ?? (_ => { });

        var updateOptions = new UpdateOptions
        {
            AllowVersionDowngrade = options.AllowDowngrade,
            ExplicitChannel       = string.IsNullOrWhiteSpace(options.Channel) ? null : options.Channel,
        };

        _mgr = new UpdateManager(options.FeedUrl, updateOptions);
        _log($"RenriMexUpdater: feed={options.FeedUrl} channel={options.Channel} installed={_mgr.IsInstalled}");
    }

    /// <summary>True if this process was launched from a Velopack install. False for dev / from-source runs.</summary>
    public bool IsInstalled => _mgr.IsInstalled;

    /// <summary>Current version as advertised by Velopack, or null if not installed.</summary>
    public string? CurrentVersion => _mgr.CurrentVersion?.ToString();

    /// <summary>
    /// Must be called at the top of every entry point's <c>Main</c>. Velopack's setup/update
    /// helper spawns the app with <c>--veloapp-*</c> flags for first-run / post-update hooks;
    /// this function handles them and exits the process — returning normally just means "no
    /// hook arguments were present."
    /// </summary>
    public static void HandleStartupHooks(Action<string>? log = null)
    {
        // VelopackApp.Run handles --veloapp-* hook args only.
        try
        {
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            (log ?? (_ => { }))($"VelopackApp.Run failed: {ex}");
            // Rethrown after logging because a failed hook must not let the app continue as if it
            // had started normally.
            throw;
        }
    }

    /// <summary>Ask the feed whether a newer release exists. Does NOT download.</summary>
    public async Task<UpdateResult> CheckAsync(CancellationToken ct = default)
    {
        // Uninstalled runs return before touching the feed, so a development run never makes
        // network calls.
        if (!_mgr.IsInstalled) return NotInstalled();

        try
        {
            var info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result from Velopack means no newer release on the channel, so this is up to
            // date rather than a failure.
            if (info is null) return new UpdateResult { Outcome = UpdateOutcome.UpToDate, CurrentVersion = CurrentVersion };
            // Kept so DownloadAsync and ApplyAndRestart act on the same release this check
            // reported; a later check that finds nothing leaves the old value in place.
            _pending = info;
            return new UpdateResult
            {
                Outcome        = UpdateOutcome.UpdateAvailable,
                Version        = info.TargetFullRelease.Version.ToString(),
                CurrentVersion = CurrentVersion,
            };
        }
        catch (Exception ex) { return Failed(ex); }
    }

    /// <summary>Download the pending update (from <see cref="CheckAsync"/>, or implicit check if null).</summary>
    public async Task<UpdateResult> DownloadAsync(Action<int>? progress = null, CancellationToken ct = default)
    {
        if (!_mgr.IsInstalled) return NotInstalled();

        try
        {
            // Without a prior CheckAsync, one is run here; any result other than UpdateAvailable
            // (up to date, failed) is returned as is and nothing is downloaded.
            if (_pending is null)
            {
                var check = await CheckAsync(ct).ConfigureAwait(false);
                if (check.Outcome != UpdateOutcome.UpdateAvailable) return check;
            }

            // The null-forgiving operator is sound: either _pending was already set, or the
            // implicit check just returned UpdateAvailable, which always sets it.
            await _mgr.DownloadUpdatesAsync(_pending!, progress, cancelToken: ct).ConfigureAwait(false);
            return new UpdateResult
            {
                Outcome        = UpdateOutcome.Downloaded,
                Version        = _pending!.TargetFullRelease.Version.ToString(),
                CurrentVersion = CurrentVersion,
            };
        }
        catch (Exception ex) { return Failed(ex); }
    }

    /// <summary>
    /// Swap the staged update in and restart. Throws if nothing is staged. On
    /// success this method does NOT return — the process exits.
    /// </summary>
    public void ApplyAndRestart(string[]? restartArgs = null)
    {
        // ApplyAndRestart only checks that an update was found; it cannot tell whether
        // DownloadAsync actually finished, so callers must keep the check, download, apply order.
        if (_pending is null) throw new InvalidOperationException("No downloaded update to apply — call DownloadAsync first.");
        _mgr.ApplyUpdatesAndRestart(_pending, restartArgs);
    }

    /// <summary>
    /// Convenience: Check → Download → optionally ApplyAndRestart in one call. Returns
    /// the final <see cref="UpdateResult"/>; if <paramref name="restartIfUpdated"/> is true
    /// it will not return on success.
    /// </summary>
    public async Task<UpdateResult> UpdateAsync(bool restartIfUpdated, Action<int>? progress = null, CancellationToken ct = default)
    {
        var dl = await DownloadAsync(progress, ct).ConfigureAwait(false);
        // Restarting happens only after a fresh download; UpToDate, NotInstalled and Failed
        // results are just returned to the caller.
        if (dl.Outcome is UpdateOutcome.Downloaded && restartIfUpdated) ApplyAndRestart();
        return dl;
    }

    private UpdateResult NotInstalled()
    {
        _log("Not a Velopack install — skipping update.");
        return new UpdateResult { Outcome = UpdateOutcome.NotInstalled, CurrentVersion = CurrentVersion };
    }

    private UpdateResult Failed(Exception ex)
    {
        _log($"Update failed: {ex}");
        return new UpdateResult { Outcome = UpdateOutcome.Failed, Error = ex, CurrentVersion = CurrentVersion };
    }
}
