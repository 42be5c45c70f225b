/*
 * Runs the install diagnostics on a background task and renders the report as one card per
 * section. OnRun disables the buttons, builds the context on the main thread and awaits
 * AshDiagnostics.RunAsync inside Task.Run. Any exception is turned into a one-section failing
 * report. The result is then handed back to the main thread with CallDeferred, and OnDone stores
 * it, re-enables the buttons and builds the cards. Copy and save read the stored report and stay
 * disabled until the first run finishes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RenriMex.Shared.Core;
using RenriMex.Shared.Theme;
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>
/// Runs <see cref="AshDiagnostics"/> against the current install and shows the
/// result as colour-coded sections, with actions to copy or save the report.
/// </summary>
public sealed partial class AshDiagnosticsPanel : VBoxContainer
{
    /// <summary>
    /// Called again on every run through BuildContext, where a throw or a null result falls back to
    /// a default context.
    /// </summary>
    private readonly Func<DiagnosticsContext> _contextFactory;
    /// <summary>
    /// Minimum width of the name column, so detail text starts at the same x position in every row.
    /// </summary>
    private const int NameColumnWidth = 190;

    public AshDiagnosticsPanel(Func<DiagnosticsContext> contextFactory)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        Build();
    }

    /// <summary>
    /// Null until the first run completes; OnCopy and OnSave return early while it is null.
    /// </summary>
    private DiagnosticReport? _report;
    /// <summary>
    /// Set by OnRun and cleared only in OnDone, so one run is in flight at a time.
    /// </summary>
    private bool _running;

    private Button _runBtn = null!;
    private Button _copyBtn = null!;
    private Button _saveBtn = null!;
    private Label _summary = null!;
    private ScrollContainer _scroll = null!;
    private VBoxContainer _results = null!;

    // ---------------------------------------------------------------- build

    private void Build()
    {
        AshLogBuffer.Install();

        AddThemeConstantOverride("separation", 10);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;

        // Action bar --------------------------------------------------------
        var bar = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        bar.AddThemeConstantOverride("separation", 8);

        _runBtn = new Button { Text = "Run diagnostics" };
        AshTheme.MakePrimary(_runBtn);
        _runBtn.Pressed += OnRun;
        bar.AddChild(_runBtn);

        _copyBtn = new Button { Text = "Copy report", Disabled = true };
        _copyBtn.Pressed += OnCopy;
        bar.AddChild(_copyBtn);

        _saveBtn = new Button { Text = "Save report…", Disabled = true };
        _saveBtn.Pressed += OnSave;
        bar.AddChild(_saveBtn);

        bar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        AddChild(bar);
        AshUi.SlimHeaderButtons(bar);

        // Summary line ------------------------------------------------------
        _summary = new Label
        {
            Text = "Run diagnostics to check the feed, network and install state.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _summary.AddThemeColorOverride("font_color", AshPalette.TextMuted);
        AddChild(_summary);

        // Privacy note ------------------------------------------------------
        var note = new Label
        {
            Text = "Your IP address is masked in this report, but it still shows your user name, folder paths and installed mods. Check it before posting it somewhere public.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        note.AddThemeFontSizeOverride("font_size", 13);
        note.AddThemeColorOverride("font_color", AshPalette.WarningOrange);
        AddChild(note);

        // Results -----------------------------------------------------------
        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 360),
        };
        // Horizontal scrolling is disabled, so long lines wrap or are trimmed instead of widening
        // the panel.
        _results = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _results.AddThemeConstantOverride("separation", 8);
        _scroll.AddChild(_results);
        AddChild(_scroll);
    }

    // ------------------------------------------------------------- actions

    private void OnRun()
    {
        // A press while a run is in flight is ignored.
        if (_running) return;
        _running = true;
        _runBtn.Disabled = true;
        _copyBtn.Disabled = true;
        _saveBtn.Disabled = true;
        _summary.Text = "Running diagnostics…";
        _summary.AddThemeColorOverride("font_color", AshPalette.TextMuted);
        // The old cards are queued for freeing so that a re-run replaces them instead of adding to
        // them.
        ClearResults();

        // Build the context on the main thread, then run the checks off it.
        var ctx = BuildContext();
        // The task is discarded because its body catches every failure from the run itself.
        _ = Task.Run(async () =>
        {
            DiagnosticReport report;
            try
            {
                // With ConfigureAwait(false) the continuation may run off the main thread, so
                // nothing below touches nodes directly.
                report = await AshDiagnostics.RunAsync(ctx).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A diagnosis that blows up must never take the panel with it —
                // it is usually the first thing asked for *because* something
                // is broken.
                var fallback = new DiagnosticReport
                {
                    AppId = ctx.AppId, AppDisplayName = ctx.AppDisplayName,
                    AppVersion = ctx.AppVersion,
                };
                var s = new DiagSection("Diagnostics");
                s.Add("run", DiagStatus.Fail, "diagnostics failed to run: " + ex.Message);
                fallback.Sections.Add(s);
                report = fallback;
            }

            // Godot nodes must be changed on the main thread; CallDeferred runs OnDone there
            // during idle time.
            Callable.From(() => OnDone(report)).CallDeferred();
        });
    }

    private void OnDone(DiagnosticReport report)
    {
        _report = report;
        _running = false;
        _runBtn.Disabled = false;
        _copyBtn.Disabled = false;
        _saveBtn.Disabled = false;

        // For example, an overall Warn for app "MyApp" at version "1.2.0" renders as "Warnings
        // found — MyApp v1.2.0, 14:03:22", with the UTC stamp converted to local time.
        _summary.Text = $"{Word(report.Overall)} — {report.AppDisplayName} v{report.AppVersion}, {report.GeneratedUtc.ToLocalTime():HH:mm:ss}";
        _summary.AddThemeColorOverride("font_color", ColorFor(report.Overall));

        // Cards are added in the report's section order.
        foreach (var section in report.Sections)
            _results.AddChild(BuildSection(section));

        // Land on the summary, not the tail of the log.
        Callable.From(() => { if (GodotObject.IsInstanceValid(_scroll)) _scroll.ScrollVertical = 0; })
                .CallDeferred();
    }

    private void OnCopy()
    {
        if (_report == null) return;
        // The plain text is regenerated on each press.
        DisplayServer.ClipboardSet(_report.ToPlainText());
        _summary.Text = "Report copied to clipboard — paste it to support.";
        _summary.AddThemeColorOverride("font_color", AshPalette.SuccessGreen);
    }

    private void OnSave()
    {
        if (_report == null) return;
        try
        {
            // The name is stamped to the second from local time, so two saves in the same second
            // use the same name and the later write overwrites the file.
            string name = $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
            string path = SaveReportFile(name, _report.ToPlainText());

            _summary.Text = "Saved report to " + path;
            _summary.AddThemeColorOverride("font_color", AshPalette.SuccessGreen);
            AshLog.Info(DiagnosticsApp, "Saved report to " + path);
        }
        catch (Exception ex)
        {
            // Failures are shown in the summary line instead of propagating out of the button
            // handler.
            _summary.Text = "Could not save report: " + ex.Message;
            _summary.AddThemeColorOverride("font_color", AshPalette.ErrorRed);
        }
    }

    private const string DiagnosticsApp = "Diagnostics";

    /// <summary>
    /// Writes the report to the Desktop so it can be attached easily. If the
    /// Desktop is missing or unwritable it falls back to <c>user://</c>, and
    /// then to the temp folder, returning the real on-disk path.
    /// </summary>
    private static string SaveReportFile(string name, string text)
    {
        try
        {
            // When the folder can't be resolved this can be empty, which the check below treats as
            // "no desktop".
            string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
            {
                string path = Path.Combine(desktop, name);
                File.WriteAllText(path, text);
                return path;
            }
        }
        catch
        {
            // Fall through to user://, which never needs a particular drive.
        }

        try
        {
            string godotPath = "user://" + name;
            using (var f = Godot.FileAccess.Open(godotPath, Godot.FileAccess.ModeFlags.Write))
            {
                // Open signals failure with null, so it is turned into an exception to reach the
                // temp-folder fallback.
                if (f == null)
                    throw new IOException("could not open " + godotPath + " (" + Godot.FileAccess.GetOpenError() + ")");
                f.StoreString(text);
            }
            return ProjectSettings.GlobalizePath(godotPath);
        }
        catch
        {
            // The last resort has no guard of its own; if it throws, OnSave's catch reports the
            // error.
            string tempPath = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(tempPath, text);
            return tempPath;
        }
    }

    // --------------------------------------------------- context + sections

    /// <summary>
    /// Fills in what every app can know for itself on top of the tool's
    /// context. A factory that fails or returns null yields a default context.
    /// </summary>
    private DiagnosticsContext BuildContext()
    {
        DiagnosticsContext ctx;
        try { ctx = _contextFactory() ?? new DiagnosticsContext(); }
        catch { ctx = new DiagnosticsContext(); }

        // Only blank fields are filled in, so values set by the factory win.
        if (string.IsNullOrEmpty(ctx.ExecutablePath))
            ctx.ExecutablePath = OS.GetExecutablePath();
        if (string.IsNullOrEmpty(ctx.GodotVersion))
            ctx.GodotVersion = GodotVersion();
        // A true value from the factory is kept; otherwise the variable must equal exactly "1".
        if (!ctx.HubLaunched)
            ctx.HubLaunched = OS.GetEnvironment("RENRIMEX_HUB_LAUNCH") == "1";
        return ctx;
    }

    private static string GodotVersion()
    {
        try
        {
            var info = Engine.GetVersionInfo();
            // Reads the "string" entry of the engine's version dictionary, or falls back to
            // "Godot".
            return info.TryGetValue("string", out var s) ? s.AsString() : "Godot";
        }
        catch { return "Godot"; }
    }

    private static Control BuildSection(DiagSection section)
    {
        var (card, inner) = AshCard.Make(section.Title);
        foreach (var item in section.Items)
            inner.AddChild(BuildRow(item));
        return card;
    }

    /// <summary>
    /// A name of "|", or one that is empty or whitespace after trimming, marks an extra line
    /// belonging to the item above, drawn without a status dot.
    /// </summary>
    private static bool IsContinuation(DiagItem item)
    {
        switch (item.Name.Trim())
        {
            case "|": return true;
            case "": return true;
            default: return false;
        }
    }

    private static Control BuildRow(DiagItem item)
    {
        if (IsContinuation(item))
        {
            // No wrapping and ellipsis trimming keep each continuation line to a single row.
            var detail = new Label
            {
                Text = "    " + item.Detail,
                AutowrapMode = TextServer.AutowrapMode.Off,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            };
            detail.AddThemeFontSizeOverride("font_size", 12);
            detail.AddThemeColorOverride("font_color", AshPalette.TextMuted);
            return detail;
        }

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        // Top alignment keeps the dot beside the first line when the name or detail wraps.
        var dot = new Label { Text = "●", VerticalAlignment = VerticalAlignment.Top };
        dot.AddThemeColorOverride("font_color", ColorFor(item.Status));
        row.AddChild(dot);

        var name = new Label
        {
            Text = item.Name,
            CustomMinimumSize = new Vector2(NameColumnWidth, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        name.AddThemeColorOverride("font_color", AshPalette.TextSecondary);
        row.AddChild(name);

        var detailLabel = new Label
        {
            Text = item.Detail,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // A bad line stands out in its status colour; the rest use the normal text colour.
        detailLabel.AddThemeColorOverride("font_color",
            item.Status is DiagStatus.Warn or DiagStatus.Fail ? ColorFor(item.Status) : AshPalette.TextPrimary);
        row.AddChild(detailLabel);

        return row;
    }

    private void ClearResults()
    {
        foreach (var child in _results.GetChildren())
            child.QueueFree();
    }

    /// <summary>
    /// Info, and any other value not listed, uses the muted colour.
    /// </summary>
    private static Color ColorFor(DiagStatus s) => s switch
    {
        DiagStatus.Ok => AshPalette.SuccessGreen,
        DiagStatus.Warn => AshPalette.WarningOrange,
        DiagStatus.Fail => AshPalette.ErrorRed,
        _ => AshPalette.TextMuted,
    };

    /// <summary>
    /// Fail and any other unlisted value both read "Problems found". Info reads "Informational"
    /// while ColorFor gives it the muted colour.
    /// </summary>
    private static string Word(DiagStatus s) => s switch
    {
        DiagStatus.Ok => "All clear",
        DiagStatus.Info => "Informational",
        DiagStatus.Warn => "Warnings found",
        _ => "Problems found",
    };
}
