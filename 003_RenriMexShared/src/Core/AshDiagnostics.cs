using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenriMex.Shared.Core;

/// <summary>
/// How a check came out. Ordered worst-last so an overall verdict is a
/// <c>max()</c> rather than a switch.
/// </summary>
public enum DiagStatus { Ok, Info, Warn, Fail }

/// <summary>One line in a report.</summary>
public readonly record struct DiagItem(string Name, DiagStatus Status, string Detail);

/// <summary>
/// A named group of checks. Order is preserved, since a support conversation
/// reads top to bottom.
/// </summary>
public sealed class DiagSection
{
    public string Title { get; }
    public List<DiagItem> Items { get; } = new();

    public DiagSection(string title) => Title = title;

    /// <summary>The worst status in this section, for a one-glance summary.</summary>
    public DiagStatus Worst => Items.Count == 0 ? DiagStatus.Ok : Items.Max(i => i.Status);

    public void Add(string name, DiagStatus status, string detail) => Items.Add(new DiagItem(name, status, detail));
}

/// <summary>
/// A complete report. Knows how to render itself; deliberately knows nothing
/// about where it came from.
/// </summary>
public sealed class DiagnosticReport
{
    public string AppDisplayName { get; init; } = "RenriMex";
    public string AppId { get; init; } = "renrimex";
    public string AppVersion { get; init; } = "dev";
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public List<DiagSection> Sections { get; } = new();

    /// <summary>
    /// The worst of the section results. An empty report counts as Ok.
    /// </summary>
    public DiagStatus Overall => Sections.Count == 0 ? DiagStatus.Ok : Sections.Max(s => s.Worst);

    /// <summary>
    /// The report as plain text — what gets copied, and what a user pastes
    /// somewhere.
    /// </summary>
    public string ToPlainText()
    {
        var sb = new StringBuilder();
        // With the defaults this reads "RenriMex diagnostics — RenriMex (renrimex) vdev".
        sb.Append("RenriMex diagnostics — ").Append(AppDisplayName).Append(" (").Append(AppId).Append(") v").AppendLine(AppVersion);
        // The invariant "u" format reads the same in every locale. It appends Z without
        // converting, which holds because GeneratedUtc is UTC.
        sb.Append("Generated: ").Append(GeneratedUtc.ToString("u", CultureInfo.InvariantCulture)).AppendLine();
        // Trim drops the marker's trailing space.
        sb.Append("Overall: ").AppendLine(Marker(Overall).Trim());
        sb.AppendLine();
        sb.AppendLine("A SUPPORT FILE — check it before posting it in public.");
        sb.AppendLine("Your IP address is deliberately masked here (only the region-identifying part is kept).");
        sb.AppendLine("It does still contain your Windows user name, folder paths from this PC, and the list of");
        sb.AppendLine("mods you have installed. If any of those matter to you, send it to the RenriMex team");
        sb.AppendLine("directly rather than posting it, or edit those lines out first.");
        sb.AppendLine(new string('=', 78));
        foreach (var s in Sections)
        {
            sb.AppendLine().Append("## ").AppendLine(s.Title);
            foreach (var i in s.Items)
            {
                // Every marker is 7 characters, so item names line up in one column.
                sb.Append(Marker(i.Status)).Append(i.Name);
                // A blank detail leaves off the colon as well.
                if (!string.IsNullOrWhiteSpace(i.Detail)) sb.Append(": ").Append(i.Detail);
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Anything past Warn, which means Fail, gets XX.
    /// </summary>
    static string Marker(DiagStatus s) => s switch
    {
        DiagStatus.Ok => "[ OK ] ",
        DiagStatus.Info => "[ i  ] ",
        DiagStatus.Warn => "[ !! ] ",
        _ => "[ XX ] ",
    };
}

/// <summary>
/// Everything a <see cref="DiagnosticReport"/> needs that isn't localised — the
/// check URLs, the app's identity line, and any extra checks an app wants to add
/// alongside the shared ones.
/// </summary>
public sealed class DiagnosticsContext
{
    public string AppId { get; set; } = "renrimex";
    public string AppDisplayName { get; set; } = "RenriMex";
    public string AppVersion { get; set; } = "dev";
    public string FeedBaseUrl { get; set; } = "https://updates.modkit.example";

    /// <summary>Defaults to <c>{AppId}/RenriMex.{AppId}-stable-Setup.exe</c>.</summary>
    public string? FeedProbePath { get; set; }

    /// <summary>
    /// With AppId "renrimex" and no probe path, the path part is
    /// "renrimex/RenriMex.renrimex-stable-Setup.exe". The trims prevent a doubled slash at the
    /// join.
    /// </summary>
    public string ProbeUrl =>
        FeedBaseUrl.TrimEnd('/') + "/" + (FeedProbePath?.TrimStart('/') ?? $"{AppId}/RenriMex.{AppId}-stable-Setup.exe");

    /// <summary>
    /// Trimming the base keeps a trailing slash from producing "//cdn-cgi/trace".
    /// </summary>
    public string TraceUrl => FeedBaseUrl.TrimEnd('/') + "/cdn-cgi/trace";

    public string ExtraSectionTitle { get; set; } = "Application";

    public bool IsInstalled { get; set; }
    public bool HubLaunched { get; set; }

    public string? ExecutablePath { get; set; }
    public string? InstallRoot { get; set; }
    public string? GodotVersion { get; set; }

    /// <summary>Optional extra checks an app wants reported alongside the shared ones.</summary>
    public Func<IEnumerable<DiagItem>>? ExtraChecks { get; set; }

    public string? ClientUserAgent { get; set; }
}

/// <summary>
/// Keeps the last 500 log entries in memory, overwriting the oldest once full.
/// </summary>
public static class AshLogBuffer
{
    const int Capacity = 500;
    static readonly object Gate = new();
    static readonly LogEntry[] Ring = new LogEntry[Capacity];
    static int _count;
    static int _next;
    static bool _installed;

    public static void Install()
    {
        // The flag is set under the lock so only one caller subscribes. A second subscription
        // would record every entry twice.
        lock (Gate) { if (_installed) return; _installed = true; }
        AshLog.EntryLogged += Record;
    }

    static void Record(LogEntry entry)
    {
        lock (Gate)
        {
            // _next is the slot to write. Once the ring is full, it is also the oldest entry.
            Ring[_next] = entry;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }
    }

    public static IReadOnlyList<LogEntry> Recent(int max)
    {
        lock (Gate)
        {
            // Asking for more than is stored returns only what there is.
            int n = Math.Min(max, _count);
            var result = new List<LogEntry>(n);
            // Oldest of the requested window first, so the result reads forwards.
            int start = (_next - _count + Capacity) % Capacity;
            // Example: with 503 entries logged, _next is 3 and _count is 500, so start is 3.
            // Recent(10) skips 490 and reads slots 493..499, then 0..2.
            int skip = _count - n;
            for (int i = skip; i < _count; i++) result.Add(Ring[(start + i) % Capacity]);
            return result;
        }
    }
}
