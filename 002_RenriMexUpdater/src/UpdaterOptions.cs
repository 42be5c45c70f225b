namespace RenriMex.Updater;

/// <summary>
/// Per-app updater configuration.
/// </summary>
public sealed class UpdaterOptions
{
    /// <summary>
    /// Feed URL for this app: <c>{FeedBaseUrl}/{AppId}</c>. The channel is passed to
    /// Velopack separately. Throws if <see cref="AppId"/> is empty.
    /// </summary>
    public string FeedUrl
    {
        get
        {
            // Checked on every read, so the constructor's first use of FeedUrl fails fast when
            // AppId was never set instead of pointing at the bare base URL.
            if (string.IsNullOrWhiteSpace(AppId)) throw new InvalidOperationException("UpdaterOptions.AppId is required.");
            return FeedBaseUrl.TrimEnd('/') + "/" + AppId.Trim('/');
        }
    }

    /// <summary>Base URL Velopack publishes to (no trailing slash).</summary>
    public string FeedBaseUrl { get; set; } = "https://updates.renrimex.example";

    /// <summary>Per-app segment of the feed path, e.g. <c>"steamkit2pics"</c>.</summary>
    public string AppId      { get; set; } = "";

    /// <summary>Channel to ask the feed for.</summary>
    public string Channel    { get; set; } = "stable";

    /// <summary>Allow Velopack to downgrade to an older release on demand. Default false.</summary>
    public bool   AllowDowngrade { get; set; } = false;
}
