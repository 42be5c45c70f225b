using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;

namespace BranoLia;

public partial class Main : Control
{
    private PanelContainer _updateNotice;
    private Label _updateLabel;
    // A one-shot notice raised by the loader self-heal at startup — shown in the
    // same notice area as the update banner, until the user dismisses it.
    private string _loaderNotice;
    // The notice's action button — "Update" (deployed loader is older) or "OK"
    // (dismiss a one-shot report like the self-heal notice).
    private BubbleButton _updateButton;

    private const int WindowWidth = 740;
    private const int WindowBaseHeight = 786;    // v1.4.10 — version footer sits just under the Launch CTA, as in 1.2.x
    // Extra height given to the window while the update notice is shown.
    private const int NoticeReserve = 100;

    private ModManagerWindow _modManager;

    public override void _Ready()
    {
        // Never run twice. A duplicate instance stacks a second window under this one
        // and leaks Steam updater connections — the cause of repeated connection failures.
        if (HubSingleInstance.IsSecondary(this))
            return;

        // Window frame: sized to the hub content (the mod-browser card was removed in
        // v1.4, dropping the library down to build tools + studio) so there's no dead
        // space between the cards and the version footer.
        var window = GetWindow();
        window.Title = "RenriMex";
        window.Unresizable = true;
        window.Size = new Vector2I(WindowWidth, WindowBaseHeight);
        // The notice may later resize the window, and GiveNoticeRoom re-centres it the same way.
        var screen = DisplayServer.ScreenGetSize();
        // The window is only centred when the screen size is known. Otherwise it keeps its default
        // position.
        if (screen.X > 0 && screen.Y > 0)
            window.Position = (screen - window.Size) / 2;

        // Content is anchored to fill the window.
        SetAnchorsPreset(Control.LayoutPreset.FullRect);
        BuildBackground();
        BuildContent();
        // Heal the mod loader at startup; any report it gives is shown as a one-shot notice.
        {
            string healMsg;
            // Runs after BuildContent but before RefreshUpdateUi, so a heal report stored here is
            // already in place for the first render.
            ModLoaderPatcher.EnsureReapplied(out healMsg);
            // An empty message means there is nothing to report, and no one-shot notice is queued.
            if (healMsg.Length > 0)
                _loaderNotice = healMsg;
        }
        // Quietly keep the deployed mod loader current with this Hub; surface it only
        // when the auto-update can't run (e.g. the game is open).
        ModLoaderPatcher.EnsureLoaderCurrent();
        if (OperatingSystem.IsLinux())
            BuildVersionBadge();
        if (OperatingSystem.IsLinux()) _ = CheckSelfUpdateAsync();
        // Render once now with whatever state exists. Later changes arrive through the Changed
        // subscription on the next line.
        RefreshUpdateUi();
        // Subscribed before CheckAsync starts, so a quick status change is not missed.
        // Unsubscribed in _ExitTree.
        HubUpdateStatus.Changed += OnUpdateStatusChanged;
        HubUpdateStatus.CheckAsync();

        // Test hook: AoA Mod Manager opens itself on launch for an automated smoke
        // test (RENRIMEX_OPEN_MODS=1). No effect in normal use — the env var is
        // only set by the CI harness.
        if (OS.GetEnvironment("RENRIMEX_OPEN_MODS") == "1")
            Callable.From(OnManageMods).CallDeferred();

        // Headless-test hook: after the UI has had a few frames to lay out, snapshot
        // the viewport to a PNG and quit (RENRIMEX_TEST_SHOT=/path/out.png — only
        // set by the CI harness, like RENRIMEX_OPEN_MODS).
        string shot = OS.GetEnvironment("RENRIMEX_TEST_SHOT");
        if (!string.IsNullOrEmpty(shot))
        {
            // The delay must parse and be above zero. Otherwise it defaults to 3 seconds, so "0",
            // "-1" or garbage all give 3.
            double delay = double.TryParse(OS.GetEnvironment("RENRIMEX_TEST_SHOT_DELAY"), out double d) && d > 0 ? d : 3.0;
            GetTree().CreateTimer(delay).Timeout += () =>
            {
                // Any save error is logged and the app still quits, so a harness never hangs
                // waiting on a failed shot.
                try { GetViewport().GetTexture().GetImage().SavePng(shot); }
                catch (Exception e) { GD.PrintErr("shot failed: " + e.Message); }
                GetTree().Quit();
            };
        }

        // Headless-test hook: drive a launch without a click — id|title
        // (e.g. RENRIMEX_TEST_LAUNCH=studio|Studio). Exercises the real
        // install-or-launch path; the overlay surfaces the prompt/progress.
        string testLaunch = OS.GetEnvironment("RENRIMEX_TEST_LAUNCH");
        if (!string.IsNullOrEmpty(testLaunch))
            Callable.From(() => OnLaunch(testLaunch, testLaunch)).CallDeferred();

        // Headless-test hook: patch GamePath.xml straight away (to the resolved default
        // mods folder) and quit with a result line — so CI can assert the patcher's
        // addressing + tri-state + backup-once logic without simulating a button click.
        if (OS.GetEnvironment("RENRIMEX_TEST_PATCH") == "1")
        {
            // Deferred so the patch runs after _Ready finishes and the tree is live.
            // GetTree().Quit() needs that.
            Callable.From(() =>
            {
                string modsRoot = ModManagerWindow.DefaultModsRoot();
                GD.Print("[TEST_PATCH] modsRoot=" + modsRoot);
                GD.Print($"[TEST_PATCH] state-before={ModLoaderPatcher.GetState()}");
                bool ok = ModLoaderPatcher.Patch(modsRoot, out string msg);
                GD.Print($"[TEST_PATCH] ok={ok} msg=\"{msg}\" state-after={ModLoaderPatcher.GetState()}");
                GetTree().Quit();
            }).CallDeferred();
        }

        // Headless-test hook: open the Mod Manager (the real create/edit flow) and
        // leave it up so CI can capture the sectioned manager — Edit metadata dialog,
        // the Standard/BYOVOLT section tabs, and the Add New browse panel.
        // (RENRIMEX_TEST_MODS=1 — only set by the CI harness, like RENRIMEX_OPEN_MODS.)
        if (!string.IsNullOrEmpty(OS.GetEnvironment("RENRIMEX_TEST_MODS")))
            Callable.From(OnManageMods).CallDeferred();

        // Test hook: dump a full environment/registry/drive diagnostics report to a
        // file and quit — for capturing what Steam/drive state a CI run's Godot sees.
        string diagOut = OS.GetEnvironment("RENRIMEX_TEST_DIAG");
        if (!string.IsNullOrEmpty(diagOut))
        {
            Callable.From(() =>
            {
                // Write errors are logged, and the app quits either way.
                try { File.WriteAllText(diagOut, GameLocator.BuildDiagnostics()); }
                catch (Exception e) { GD.PrintErr("diag dump failed: " + e.Message); }
                GetTree().Quit();
            }).CallDeferred();
        }
    }

    /// <summary>Full-bleed city backdrop with a dim overlay for text contrast.</summary>
    private void BuildBackground()
    {
        // The layers are added in order base colour, then art, then dim, so each one draws over
        // the previous.
        var bg = new ColorRect { Color = HubTheme.Bg, MouseFilter = MouseFilterEnum.Ignore };
        bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(bg);

        var art = TryLoadTexture("res://assets/backgrounds/city_aerial.jpg");
        if (art != null)
        {
            var texRect = new TextureRect
            {
                Texture = art,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                // Half-transparent so foreground cards and text stay readable.
                Modulate = new Color(1f, 1f, 1f, 0.50f),
            };
            texRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(texRect);
        }
        var dim = new ColorRect { Color = new Color(0.05f, 0.03f, 0.04f, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(dim);
    }

    private void BuildContent()
    {
        var margin = new MarginContainer();
        margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 36);
        margin.AddThemeConstantOverride("margin_right", 36);
        margin.AddThemeConstantOverride("margin_top", 22);   // v1.4.10 — back to the 1.2.x top and bottom margins
        margin.AddThemeConstantOverride("margin_bottom", 22);
        AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 14);   // v1.4.10 — 1.2.x spacing (content height fits 740 + the notice)
        margin.AddChild(root);

        // Top bar: at-a-glance logo + link chips.
        var topBar = new HBoxContainer();
        topBar.AddThemeConstantOverride("separation", 8);
        root.AddChild(topBar);
        var logo = TryLoadTexture("res://assets/logos/renrimex_a.png");  // v1.4.3 — the A-only icon this soft update restores
        if (logo != null)
            topBar.AddChild(new TextureRect
            {
                Texture = logo,
                CustomMinimumSize = new Vector2(40, 40),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        topBar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        // v1.4.0 — Browse Mods opens the site's Mod Browser page.
        var modsBtn = new BubbleButton { Text = "Browse Mods", Compact = true };
        modsBtn.TooltipText = "Open the Mod Browser on mod-browser.example to find and download mods.";
        modsBtn.Pressed += () => OS.ShellOpen(FeedClient.Address("https://mod-browser.example/mods/"));
        topBar.AddChild(modsBtn);
        var manageBtn = new BubbleButton { Text = "Manage Mods", Compact = true };
        manageBtn.Pressed += OnManageMods;
        topBar.AddChild(manageBtn);
        topBar.AddChild(MakeChip("v1 · Free", HubTheme.AccentDim));

        // Update notice — its own band, between the top bar and the hero, so the
        // wordmark/buttons are never pushed around. Hidden while Idle/UpToDate.
        _updateNotice = new PanelContainer { Visible = false };
        _updateNotice.AddThemeStyleboxOverride("panel", HubTheme.Chip(HubTheme.SurfaceRaised));
        root.AddChild(_updateNotice);
        var updateRow = new HBoxContainer();
        updateRow.AddThemeConstantOverride("separation", 10);
        _updateNotice.AddChild(updateRow);
        _updateLabel = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _updateLabel.MaxLinesVisible = 3;     // loader-update notices run 2-3 lines (v1.4.6)
        _updateLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Pass lets hover reach the label, so its tooltip shows the full text cut off by the
        // 3-line limit.
        _updateLabel.MouseFilter = MouseFilterEnum.Pass;   // hover → tooltip (v1.4.6)
        _updateLabel.AddThemeFontSizeOverride("font_size", 13);
        _updateLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        updateRow.AddChild(_updateLabel);
        _updateButton = new BubbleButton { Text = "Update", Compact = true };
        _updateButton.Pressed += OnUpdatePressed;
        updateRow.AddChild(_updateButton);

        // Fills leftover height, pinning the wordmark + Launch CTA to the vertical
        // centre regardless of the hub version-status banner above (it toggles on every
        // silent update check).
        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        // Hero: wordmark.
        var wordmark = TryLoadTexture("res://assets/logos/renrimex_wordmark.png");
        if (wordmark != null)
        {
            root.AddChild(new TextureRect
            {
                Texture = wordmark,
                CustomMinimumSize = new Vector2(0, 150),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
        else
        {
            var titleLabel = new Label { Text = "RenriMex", HorizontalAlignment = HorizontalAlignment.Center };
            titleLabel.AddThemeFontSizeOverride("font_size", 54);
            titleLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
            root.AddChild(titleLabel);
        }
        var subtitle = new Label { Text = "Modding tools for Ascent of Ashes", HorizontalAlignment = HorizontalAlignment.Center };
        subtitle.AddThemeFontSizeOverride("font_size", 17);
        subtitle.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        root.AddChild(subtitle);

        root.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        var launchGame = new BubbleButton { Text = "▶  Launch Ascent of Ashes", Compact = true, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        launchGame.Pressed += OnLaunchGame;
        root.AddChild(launchGame);
        root.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });

        // Cards.
        var cards = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        cards.AddThemeConstantOverride("separation", 24);
        root.AddChild(cards);
        cards.AddChild(BuildCard("modkit", "Mod Kit", "res://assets/logos/modkit.png",
            "Build mods — everything you need to get started."));
        cards.AddChild(BuildCard("studio", "Studio", "res://assets/logos/studio.png",
            "The full suite & extras."));

        // The hub version is shown by the footer badge on Linux (bottom-right).
        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
    }

    private Control BuildCard(string id, string title, string logoPath, string desc)
    {
        // The lock state is read once when the card is built. A later unlock does not change the
        // card until it is rebuilt.
        bool unlocked = Entitlements.IsUnlocked(id);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(300, 300) };   // v1.4.10 — 1.2.x height, fits the 740 window with the notice
        panel.AddThemeStyleboxOverride("panel", HubTheme.Card(locked: !unlocked));

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);
        panel.AddChild(box);

        box.AddChild(BuildLogoIcon(logoPath));
        var t = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center };
        t.AddThemeFontSizeOverride("font_size", 24);
        t.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        box.AddChild(t);
        var d = new Label { Text = unlocked ? desc : Entitlements.LockMessage(id), HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 40) };   // v1.4.10
        d.AddThemeFontSizeOverride("font_size", 14);
        d.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        box.AddChild(d);
        box.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        // A locked card's button is disabled, so the OnLaunch handler cannot fire for it.
        var btn = new BubbleButton { Text = unlocked ? "Launch" : "Locked", Disabled = !unlocked, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        btn.Pressed += () => OnLaunch(id, title);
        box.AddChild(btn);

        return panel;
    }

    private Control BuildLogoIcon(string path)
    {
        var tex = TryLoadTexture(path);
        // A null texture still yields an empty 120px box, so card layout stays the same without a
        // logo.
        return new TextureRect
        {
            Texture = tex,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            // Shorter logo box so a card's "Launch" button is fully visible (not clipped).
            CustomMinimumSize = new Vector2(0, 120),
            SizeFlagsHorizontal = SizeFlags.Fill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    // ---- Hub update banner -------------------------------------------------
    private void OnUpdateStatusChanged()
    {
        // Check/download run on worker threads — hop back to the main thread
        // before touching any UI node.
        Callable.From(RefreshUpdateUi).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Unhooks the static event so it no longer points to this freed node.
        HubUpdateStatus.Changed -= OnUpdateStatusChanged;
    }

    /// <summary>Render the update notice from the mod loader state, the one-shot
    /// loader notice and HubUpdateStatus.</summary>
    private void RefreshUpdateUi()
    {
        var loaderInfo = ModLoaderPatcher.GetLoaderInfo();
        // The loader info is read before the null guard, so GetLoaderInfo runs even when the
        // notice nodes are not built yet.
        if (_updateNotice == null || _updateLabel == null || _updateButton == null) return;
        // The deployed mod loader is older than the one this Hub bundles. This needs the
        // user's attention — it wins over everything else so the notice can never be
        // flickered away by the silent update checker.
        if (loaderInfo.Stale)
        {
            _updateLabel.Text = $"Your game is running mod loader {ModLoaderPatcher.LoaderInfo.Number(loaderInfo.Deployed)}, "
                              + $"but this Hub includes {ModLoaderPatcher.LoaderInfo.Number(loaderInfo.Bundled)}.";
            _updateButton.Text = "Update loader";
            _updateButton.Disabled = false;
            _updateNotice.Visible = true;
            // This branch returns without calling GiveNoticeRoom or setting the tooltip, so the
            // window keeps whatever room and tooltip it had before.
            return;
        }
        // A one-shot notice (e.g. the loader was restored at startup) takes the slot
        // ahead of the hub update states.
        if (_loaderNotice != null)
        {
            _updateLabel.Text = _loaderNotice;
            _updateButton.Text = "OK";
            _updateButton.Disabled = false;
            _updateNotice.Visible = true;
            _updateLabel.TooltipText = _updateLabel.Text;
            GiveNoticeRoom(true);
            return;
        }
        switch (HubUpdateStatus.State)
        {
            case HubUpdateStatus.Kind.Available:
                _updateLabel.Text = $"{HubUpdateStatus.Message} Updating also brings the newest mod loader.";
                _updateButton.Text = "Update";
                _updateButton.Disabled = false;
                _updateNotice.Visible = true;
                break;
            case HubUpdateStatus.Kind.Failed:
                _updateLabel.Text = HubUpdateStatus.Message;
                _updateButton.Text = "Retry";
                _updateButton.Disabled = false;
                _updateNotice.Visible = true;
                break;
            case HubUpdateStatus.Kind.Checking:
                _updateLabel.Text = HubUpdateStatus.Message;
                // There is nothing to act on while a check runs, so the button is disabled but
                // keeps its previous text.
                _updateButton.Disabled = true;
                _updateNotice.Visible = true;
                break;
            case HubUpdateStatus.Kind.Downloaded:
                _updateLabel.Text = HubUpdateStatus.Message;
                _updateButton.Disabled = true;
                _updateNotice.Visible = true;
                break;
            default:
                _updateNotice.Visible = false;
                break;
        }
        // Tooltip mirrors the label because the label shows at most 3 lines and trims the rest
        // with an ellipsis.
        _updateLabel.TooltipText = _updateLabel.Text;
        // Every hub state except the default shows the notice, so the window grows for Checking
        // and Downloaded as well as for Available and Failed.
        GiveNoticeRoom(_updateNotice.Visible);
    }

    // Grow/shrink the window so the notice never covers content: give it room
    // when shown, return it when hidden. The height stays at least 60px short of
    // the screen height (but never below the base height) and the window is re-centred.
    private bool _noticeSpaceGiven;
    private void GiveNoticeRoom(bool wanted)
    {
        // Only acts when the wanted state changes, so repeated refreshes with the notice already
        // shown do not resize or re-centre the window again.
        if (wanted == _noticeSpaceGiven) return;
        _noticeSpaceGiven = wanted;
        var window = GetWindow();
        // Worked example: base 786 plus the 100px reserve gives 886 while the notice is shown. On
        // a 900px-tall screen the cap is 840, so the window becomes 840. On a 700px screen the cap
        // would be 640, and the floor then lifts it back to 786.
        int height = WindowBaseHeight + (wanted ? NoticeReserve : 0);
        var screen = DisplayServer.ScreenGetSize();
        // A screen height of 0 or below means the size is unknown, so the screen cap is skipped
        // and only the floor applies.
        if (screen.Y > 0) height = Mathf.Min(height, screen.Y - 60);
        // The floor is applied after the screen cap, so the base height wins on screens shorter
        // than base + 60.
        if (height < WindowBaseHeight) height = WindowBaseHeight;
        window.Size = new Vector2I(WindowWidth, height);
        if (screen.X > 0 && screen.Y > 0)
            window.Position = (screen - window.Size) / 2;
    }

    private void OnUpdatePressed()
    {
        // Loader update takes priority.
        if (ModLoaderPatcher.GetLoaderInfo().Stale)
        {
            if (ModLoaderPatcher.IsGameRunning())
                _updateLabel.Text = "Close Ascent of Ashes first, then press Update loader again.";
            else
            {
                ModLoaderPatcher.EnsureLoaderCurrent();
                // Refresh afterwards: if the loader is now current, the notice falls through to
                // the one-shot notice or the hub state.
                RefreshUpdateUi();
            }
            return;
        }
        // A one-shot notice (e.g. the loader self-heal) — acknowledge and dismiss it.
        if (_loaderNotice != null)
        {
            // Clearing the field is what dismisses the notice. The refresh then shows the hub
            // state or hides the notice.
            _loaderNotice = null;
            RefreshUpdateUi();
            return;
        }
        // Failed retries the check instead of downloading. Checking and Downloaded never reach
        // here because their button is disabled.
        if (HubUpdateStatus.State == HubUpdateStatus.Kind.Failed)
        {
            HubUpdateStatus.CheckAsync();
            return;
        }
        HubUpdateStatus.DownloadAndApplyAsync();
    }

    private Label MakeChip(string text, Color bg)
    {
        var chip = new Label { Text = text };
        chip.AddThemeFontSizeOverride("font_size", 13);
        chip.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        chip.AddThemeStyleboxOverride("normal", HubTheme.Chip(bg));
        return chip;
    }

    private void OnLaunchGame()
    {
        bool launched = HubLauncher.TryLaunchAoA(out string message);

        // Minimal confirmation / error dialog so the button always gives feedback.
        var dlg = new AcceptDialog { Title = "Ascent of Ashes", DialogText = message };
        if (!launched)
        {
            // On failure, offer a shortcut into the Mod Manager.
            dlg.AddButton("Manage Mods", true, "manage");
            // Only the custom "manage" action is handled here. OK and close are freed by the
            // handlers below.
            dlg.CustomAction += action =>
            {
                // The dialog is freed before the manager opens, so the error box does not stay
                // behind it.
                if (action.ToString() == "manage")
                {
                    dlg.QueueFree();
                    OnManageMods();
                }
            };
        }
        AddChild(dlg);
        dlg.PopupCentered();
        // These handlers are added after PopupCentered, which is fine because they only fire on
        // user action.
        dlg.Confirmed += () => dlg.QueueFree();
        dlg.CloseRequested += () => dlg.QueueFree();
    }

    /// <summary>Open the AoA Mod Manager (the real create/edit window) for registered
    /// mods and the install/runtime roots. Standalone — no launcher/download logic here.</summary>
    private void OnManageMods()
    {
        // Only one manager window at a time. A second press focuses the existing one.
        if (GodotObject.IsInstanceValid(_modManager)) { _modManager.GrabFocus(); return; }
        // Subwindows stop embedding, so the manager opens as a separate OS window.
        GetViewport().GuiEmbedSubwindows = false;   // real OS window — survives fullscreen launch
        _modManager = new ModManagerWindow();
        AddChild(_modManager);
    }

    /// <summary>Launch a component, installing it on demand. Shows a modal panel with
    /// progress while it installs; the panel stays afterwards with its button
    /// relabelled "Close".</summary>
    private async void OnLaunch(string id, string title)
    {
        var ui = ShowInstallPanel(title);
        await HubLauncher.LaunchOrInstall(id,
            msg => { if (GodotObject.IsInstanceValid(ui.Status)) ui.Status.SetDeferred(Label.PropertyName.Text, msg); },
            frac => { if (GodotObject.IsInstanceValid(ui.Bar)) { ui.Bar.SetDeferred(Godot.Range.PropertyName.Value, Mathf.Clamp(frac, 0, 1) * 100.0); ui.Bar.SetDeferred(CanvasItem.PropertyName.Visible, true); } });
        // Done: relabel the panel's button so it reads as a plain close.
        if (GodotObject.IsInstanceValid(ui.Close))
            ui.Close.SetDeferred(Button.PropertyName.Text, "Close");
    }

    private InstallUi ShowInstallPanel(string title)
    {
        // Layer 90 draws the panel above the hub content. The shade stops mouse input, so the hub
        // behind it cannot be clicked while the panel is up.
        var layer = new CanvasLayer { Layer = 90, Name = "AshInstallPanel" };
        AddChild(layer);
        var shade = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = MouseFilterEnum.Stop };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(shade);
        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -230, OffsetTop = -95, OffsetRight = 230, OffsetBottom = 95,
        };
        var ps = new StyleBoxFlat { BgColor = HubTheme.Surface, BorderColor = HubTheme.Border };
        ps.SetBorderWidthAll(1); ps.SetCornerRadiusAll(6);
        ps.ContentMarginLeft = 20; ps.ContentMarginRight = 20; ps.ContentMarginTop = 16; ps.ContentMarginBottom = 16;
        panel.AddThemeStyleboxOverride("panel", ps);
        layer.AddChild(panel);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 12);
        panel.AddChild(col);
        var titleLabel = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center };
        titleLabel.AddThemeFontSizeOverride("font_size", 20);
        titleLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        col.AddChild(titleLabel);
        var status = new Label
        {
            Text = "Preparing " + title + "…",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, 44),   // reserves 3 lines so content never reflows under a shown bar
        };
        status.AddThemeFontSizeOverride("font_size", 13);
        status.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        col.AddChild(status);
        var bar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0, ShowPercentage = true };
        bar.CustomMinimumSize = new Vector2(0, 18);
        // Hidden until the first progress report arrives, so a status-only step shows no
        // percentage.
        bar.Visible = false;                          // no frame yet → no percentage
        var barBg = new StyleBoxFlat { BgColor = HubTheme.SurfaceRaised };
        barBg.SetCornerRadiusAll(4);
        var barFill = new StyleBoxFlat { BgColor = HubTheme.Accent };
        barFill.SetCornerRadiusAll(4);
        bar.AddThemeStyleboxOverride("background", barBg);
        bar.AddThemeStyleboxOverride("fill", barFill);
        bar.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        col.AddChild(bar);
        var close = new BubbleButton { Text = "Hide", Compact = true, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        close.TooltipText = "Hides this panel. The download continues, and the tool opens when it's ready.";
        close.Pressed += () =>
        {
            // Only the layer is freed. The LaunchOrInstall task keeps running and its callbacks
            // find the nodes invalid.
            if (GodotObject.IsInstanceValid(layer)) layer.QueueFree();
        };
        col.AddChild(close);
        return new InstallUi { Root = panel, Status = status, Bar = bar, Close = close };
    }

    private sealed class InstallUi
    {
        public PanelContainer Root;
        public Label Status;
        public ProgressBar Bar;
        public Button Close;
    }

    /// <summary>Bottom-right version footer, Linux only.</summary>
    private void BuildVersionBadge()
    {
        var badge = new Label
        {
            Text = AppVersion.Display,
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        badge.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        // Kept at the 1.2.x corner — the launch CTA sits lower on the taller window and
        // no longer overlaps this footer.
        badge.OffsetLeft = -140; badge.OffsetTop = -26; badge.OffsetRight = -12; badge.OffsetBottom = -8;
        badge.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.35f));
        badge.AddThemeFontSizeOverride("font_size", 12);
        AddChild(badge);
    }


    // ---- Hub self-update (Linux) -------------------------------------------

    /// Download a newer Hub in the background and tell the user to restart.
    private async Task CheckSelfUpdateAsync()
    {
        bool updated = false;
        try
        {
            // The progress callback is ignored because only the final result is reported.
            updated = await LinuxUpdater.SelfUpdateIfNewer(_ => { });
        }
        catch { /* offline or no release — nothing to do */ }

        if (updated)
            Callable.From(() =>
            {
                var dlg = new AcceptDialog
                {
                    Title = "RenriMex Hub",
                    DialogText = "A newer Hub was downloaded (you're on " + AppVersion.Display + ").\nRestart the Hub to apply it.",
                };
                AddChild(dlg);
                dlg.PopupCentered();
                dlg.Confirmed += () => dlg.QueueFree();
                dlg.CloseRequested += () => dlg.QueueFree();
            }).CallDeferred();
    }

    private static Texture2D TryLoadTexture(string path)
    {
        // Missing or unloadable art returns null. Callers then skip the image or use a text
        // fallback.
        if (!ResourceLoader.Exists(path)) return null;
        try { return GD.Load<Texture2D>(path); }
        catch { return null; }
    }
}
