using System;
using System.Net.Http;

namespace BranoLia;

/// <summary>
/// The shared, politely-identified HTTP client for the platform endpoints — the feeds, the
/// mods worker, and the release downloads all see one contact in the User-Agent instead of a
/// bare runtime signature.
/// </summary>
static class FeedClient
{
    // The Hub names its lane in the User-Agent instead of hoping every fetch path remembers
    // to add it.
    private const string Product = "BranoLia";
    /// <summary>
    /// The leading "+" is part of the product comment inside the User-Agent.
    /// </summary>
    private const string Home = "+https://renrimex.example";
    internal const string Lane = "stable";

    // The single string the asset host and the mods worker both parse: one builder keeps it
    // matched on both sides.
    internal const string UserAgent = Product + " (" + Home + "; lane=" + Lane + ")";

    /// <summary>Env RENRIMEX_FEED_BASE (e.g. http://127.0.0.1:8000) puts another base address in place of the fixed hosts.</summary>
    internal static string Address(string url)
    {
        string? base_ = Environment.GetEnvironmentVariable("RENRIMEX_FEED_BASE");
        if (string.IsNullOrWhiteSpace(base_) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        return base_.TrimEnd('/') + u.PathAndQuery;
    }

    /// <summary>The update feed's base address, after <see cref="Address"/>.</summary>
    internal static string UpdateFeedBase => Address(new RenriMex.Updater.UpdaterOptions().FeedBaseUrl);

    /// <summary>A stock client with the given timeout, identified by <see cref="UserAgent"/>.</summary>
    internal static HttpClient Create(TimeSpan timeout)
    {
        // Each call builds a new HttpClient; the caller owns and disposes it.
        var http = new HttpClient { Timeout = timeout };
        // ParseAdd throws on a malformed value, so a change to the constants must stay valid
        // User-Agent syntax.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return http;
    }

    /// <summary>
    /// A resumable download through the shared core, identified by <see cref="UserAgent"/>.
    /// Returns whatever the shared <see cref="RenriMex.Shared.Core.AshDownloader"/> returns.
    /// Blocking.
    /// </summary>
    internal static long DownloadResumable(string url, string dest, string label, Action<string> progress,
        Action<long> onBytes, Action<double> onFraction = null, Action<RenriMex.Shared.Core.DownloadOutcome> onFinished = null) =>
        RenriMex.Shared.Core.AshDownloader.Download(url, dest, label, FeedClient.UserAgent, progress, onBytes, onFraction,
            onFinished);

}
