/*
 * Builds a diagnostic report by filling sections in a fixed order. Install facts come from the
 * context, and a network section comes from a HEAD probe of the feed and a GET of a trace page.
 * The app's extra checks follow when it supplies them, then the latest log entries. The network
 * calls share one client with a per-request timeout and the context's user agent. Each check turns
 * its own failure into a status item instead of throwing, so a report comes back even when the
 * network is down.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace RenriMex.Shared.Core;

/// <summary>
/// Runs the shared checks a <see cref="DiagnosticsContext"/> describes (install state, the feed
/// probe and the network trace, the app's own checks, the recent log) into a
/// <see cref="DiagnosticReport"/>. Runs off the main thread; touches no UI.
/// </summary>
public static class AshDiagnostics
{
    const int RecentLogLines = 40;
    /// <summary>
    /// Applies to each request, so the two sequential network calls wait at most about twenty
    /// seconds together.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    public static async Task<DiagnosticReport> RunAsync(DiagnosticsContext ctx)
    {
        var report = new DiagnosticReport { AppId = ctx.AppId, AppDisplayName = ctx.AppDisplayName, AppVersion = ctx.AppVersion };

        var install = new DiagSection("Install");
        install.Add("installed", ctx.IsInstalled ? DiagStatus.Ok : DiagStatus.Info,
            ctx.IsInstalled ? "installed by the setup" : "not an installed copy (development or portable run)");
        install.Add("launched from hub", DiagStatus.Info, ctx.HubLaunched ? "yes" : "no");
        install.Add("executable", DiagStatus.Info, ctx.ExecutablePath ?? "unknown");
        // Checked only when a root is given; a missing directory is a warning.
        if (!string.IsNullOrEmpty(ctx.InstallRoot))
            install.Add("install root", Directory.Exists(ctx.InstallRoot) ? DiagStatus.Ok : DiagStatus.Warn, ctx.InstallRoot);
        install.Add("engine", DiagStatus.Info, ctx.GodotVersion ?? "unknown");
        install.Add("system", DiagStatus.Info, RuntimeInformation.OSDescription + " / .NET " + Environment.Version);
        report.Sections.Add(install);

        var network = new DiagSection("Network");
        using (var http = new HttpClient { Timeout = RequestTimeout })
        {
            if (!string.IsNullOrWhiteSpace(ctx.ClientUserAgent))
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ctx.ClientUserAgent);
            await ProbeFeed(http, ctx.ProbeUrl, network).ConfigureAwait(false);
            await Trace(http, ctx.TraceUrl, network).ConfigureAwait(false);
        }
        report.Sections.Add(network);

        if (ctx.ExtraChecks != null)
        {
            var extra = new DiagSection(ctx.ExtraSectionTitle);
            // An exception from the app's checks becomes one Fail item in that section.
            try { extra.Items.AddRange(ctx.ExtraChecks()); }
            catch (Exception ex) { extra.Add("checks", DiagStatus.Fail, "could not run: " + ex.Message); }
            report.Sections.Add(extra);
        }

        var log = new DiagSection("Recent log");
        // Error and above map to Fail, Warning to Warn and everything else to Info; times are
        // shown in UTC.
        foreach (var e in AshLogBuffer.Recent(RecentLogLines))
            log.Add(e.Source, e.Level >= LogLevel.Error ? DiagStatus.Fail : e.Level == LogLevel.Warning ? DiagStatus.Warn : DiagStatus.Info,
                $"{e.TimestampUtc:HH:mm:ss} {e.Message}");
        if (log.Items.Count == 0) log.Add("log", DiagStatus.Info, "nothing logged yet");
        report.Sections.Add(log);
        return report;
    }

    static async Task ProbeFeed(HttpClient http, string url, DiagSection into)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Only the headers are read; a non-2xx status is a warning that shows the code, while
            // an exception is a failure.
            into.Add("update feed", resp.IsSuccessStatusCode ? DiagStatus.Ok : DiagStatus.Warn, $"{(int)resp.StatusCode} {resp.StatusCode} — {url}");
        }
        catch (Exception ex) { into.Add("update feed", DiagStatus.Fail, $"unreachable ({ex.Message}) — {url}"); }
    }

    static async Task Trace(HttpClient http, string url, DiagSection into)
    {
        // Unlike the feed probe, an unreachable trace is only a warning.
        try
        {
            string text = await http.GetStringAsync(url).ConfigureAwait(false);
            // Reads key=value lines, splitting at the first '=' only; lines without one are
            // dropped, and keys match case-insensitively.
            var fields = text.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            into.Add("trace", DiagStatus.Ok, "reachable");
            if (fields.TryGetValue("ip", out var ip)) into.Add("ip (masked)", DiagStatus.Info, MaskIp(ip));
            if (fields.TryGetValue("loc", out var loc)) into.Add("region", DiagStatus.Info, loc);
        }
        catch (Exception ex) { into.Add("trace", DiagStatus.Warn, $"unreachable ({ex.Message}) — {url}"); }
    }

    /// <summary>Keeps only the region-identifying part of an address: two IPv4 octets, or two IPv6 groups.</summary>
    internal static string MaskIp(string ip)
    {
        if (!IPAddress.TryParse(ip, out var addr)) return "unrecognised";
        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = addr.GetAddressBytes();
            // Keeps the first two octets, so a.b.c.d becomes a.b.x.x.
            return $"{b[0]}.{b[1]}.x.x";
        }
        // Splits the text form, so compressed addresses keep their empty groups; e.g. a leading
        // "::" yields "::x:x:x:x:x:x".
        var groups = addr.ToString().Split(':');
        return string.Join(":", groups.Take(2)) + ":x:x:x:x:x:x";
    }
}
