using Godot;

namespace BranoLia;

/// <summary>
/// RenriMex main window: top bar with mod tools, the wordmark and tagline, a primary
/// game launch button and the two product cards.
/// </summary>
public partial class Main : Control
{
    ModManagerWindow _modManager;

    public override void _Ready()
    {
        // Compact, fixed-size launcher window (740x786), centered on the primary monitor.
        var win = GetWindow();
        // Fixed size plus Unresizable keeps the hand-tuned margins, card sizes and spacers laid
        // out as designed; a resizable window would stretch the expand-fill spacers.
        win.Title = "RenriMex";
        win.Unresizable = true;
        win.Size = new Vector2I(740, 786);
        var screen = DisplayServer.ScreenGetSize();
        // DisplayServer can report a zero size (headless or no monitor); centering is skipped then
        // so the window is not pushed to a negative position.
        if (screen.X > 0 && screen.Y > 0)
            win.Position = (screen - win.Size) / 2;

        // FullRect makes the root Control cover the whole window so the background layers and the
        // margin container fill it.
        SetAnchorsPreset(LayoutPreset.FullRect);
        BuildBackground();
        BuildContent();

        // Runs before the dev hooks so any deferred launch or mod-manager preview sees the loader
        // already checked.
        ModLoaderPatcher.EnsureLoaderCurrent();

        // Dev hook (env RENRIMEX_OPEN_MODS=1): pop the mod manager on launch so
        // the flow can be previewed without a click. Inert in normal use.
        if (OS.GetEnvironment("RENRIMEX_OPEN_MODS") == "1")
            Callable.From(OnManageMods).CallDeferred();

        // Dev hook: RENRIMEX_TEST_LAUNCH=<id> runs the launch path for that id on start.
        var testLaunch = OS.GetEnvironment("RENRIMEX_TEST_LAUNCH");
        // The id doubles as the dialog title because no display name is known for an arbitrary
        // test id.
        if (!string.IsNullOrEmpty(testLaunch))
            Callable.From(() => OnLaunch(testLaunch, testLaunch)).CallDeferred();

        // Dev hook (RENRIMEX_TEST_MODS set): pop the mod manager on launch.
        if (!string.IsNullOrEmpty(OS.GetEnvironment("RENRIMEX_TEST_MODS")))
            Callable.From(OnManageMods).CallDeferred();

        // Dev hook: dump the full game-detection diagnostics to a file and exit (used to
        // verify detection without launching). Inert in normal use.
        var diagOut = OS.GetEnvironment("RENRIMEX_TEST_DIAG");
        // The value is an output file path; Quit runs even when the write fails, so the process
        // always exits in this mode.
        if (!string.IsNullOrEmpty(diagOut))
            Callable.From(() =>
            {
                try { System.IO.File.WriteAllText(diagOut, GameLocator.BuildDiagnostics()); }
                catch (System.Exception ex) { GD.PrintErr("diag dump failed: " + ex.Message); }
                GetTree().Quit();
            }).CallDeferred();
    }

    /// <summary>Hub background = the dark base, with the dimmed city-aerial art
    /// overlaid and a dark tint on top.</summary>
    void BuildBackground()
    {
        // Layers are stacked in child order: solid base first, then the art, then the tint. Ignore
        // keeps all three from eating clicks meant for the content.
        var bg = new ColorRect { Color = HubTheme.Bg, MouseFilter = MouseFilterEnum.Ignore };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        var art = TryLoadTexture("res://assets/backgrounds/city_aerial.jpg");
        // A missing art file leaves just the base and tint, which still gives a dark background.
        if (art != null)
        {
            var h = new TextureRect
            {
                Texture = art,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                Modulate = new Color(1, 1, 1, 0.5f),
            };
            h.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(h);
        }
        // Alpha 0.55 over art at 0.5 opacity keeps the text and cards readable on top of the
        // image.
        var tint = new ColorRect { Color = new Color(0.05f, 0.03f, 0.04f, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
        tint.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(tint);
    }

    /// <summary>36dp side margins + 22dp top/bottom margins, 14dp gaps.</summary>
    void BuildContent()
    {
        var pad = new MarginContainer();
        pad.SetAnchorsPreset(LayoutPreset.FullRect);
        pad.AddThemeConstantOverride("margin_left", 36); pad.AddThemeConstantOverride("margin_right", 36);
        pad.AddThemeConstantOverride("margin_top", 22); pad.AddThemeConstantOverride("margin_bottom", 22);
        AddChild(pad);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 14);
        pad.AddChild(root);

        // Top bar: mark to the LEFT, mod-manager tools to the RIGHT.
        var topbar = new HBoxContainer();
        topbar.AddThemeConstantOverride("separation", 8);
        root.AddChild(topbar);

        var mark = TryLoadTexture("res://assets/logos/renrimex_a.png");
        if (mark != null)
            topbar.AddChild(new TextureRect
            {
                Texture = mark,
                CustomMinimumSize = new Vector2(40, 40),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });

        // Expand-fill spacer pushes everything after it (browse, manage, chip) to the right edge.
        topbar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        var browse = new BubbleButton { Text = "Browse Mods", Compact = true };
        browse.TooltipText = "Open the Mod Browser on modportal.example to find and download mods.";
        browse.Pressed += () => OS.ShellOpen(ModCatalog.ModBrowserUrl);
        topbar.AddChild(browse);

        var manage = new BubbleButton { Text = "Manage Mods", Compact = true };
        manage.Pressed += OnManageMods;
        topbar.AddChild(manage);

        topbar.AddChild(MakeChip("v1 · Free", HubTheme.AccentDim));

        // ── Hero: wordmark (or a text fallback) and tagline.
        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var wordmark = TryLoadTexture("res://assets/logos/renrimex_wordmark.png");
        if (wordmark != null)
            root.AddChild(new TextureRect
            {
                Texture = wordmark,
                CustomMinimumSize = new Vector2(0, 150),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        else
        {
            // Text fallback keeps the hero readable when the wordmark image is absent.
            var name = new Label { Text = "RenriMex", HorizontalAlignment = HorizontalAlignment.Center };
            name.AddThemeFontSizeOverride("font_size", 54);
            name.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
            root.AddChild(name);
        }

        var tagline = new Label { Text = "Modding tools for Ascent of Ashes", HorizontalAlignment = HorizontalAlignment.Center };
        tagline.AddThemeFontSizeOverride("font_size", 17);
        tagline.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        root.AddChild(tagline);

        root.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });

        // ── Big primary game action.
        var big = new BubbleButton
        {
            Text = "▶  Launch Ascent of Ashes",
            Compact = true,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        big.Pressed += OnLaunchGame;
        root.AddChild(big);

        root.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });

        // ── Two equal cards.
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 24);
        root.AddChild(row);
        row.AddChild(BuildCard("modkit", "Mod Kit", "res://assets/logos/modkit.png",
            "Build mods — everything you need to get started."));
        row.AddChild(BuildCard("studio", "Studio", "res://assets/logos/studio.png",
            "The full suite & extras."));

        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
    }

    Control BuildCard(string id, string title, string logoPath, string desc)
    {
        // Ownership is read once at build time; the card does not refresh if entitlement changes
        // while the window is open.
        bool unlocked = Entitlements.IsUnlocked(id);

        var card = new PanelContainer { CustomMinimumSize = new Vector2(300, 300) };
        // Card(true) gives the locked style, so the argument is the inverse of unlocked.
        card.AddThemeStyleboxOverride("panel", HubTheme.Card(!unlocked));

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 12);
        card.AddChild(col);

        col.AddChild(BuildLogoIcon(logoPath));

        var title_l = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center };
        title_l.AddThemeFontSizeOverride("font_size", 24);
        title_l.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        col.AddChild(title_l);

        // Locked cards show the entitlement lock message in place of the product description.
        var desc_l = new Label
        {
            Text = unlocked ? desc : Entitlements.LockMessage(id),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, 40),
        };
        desc_l.AddThemeFontSizeOverride("font_size", 14);
        desc_l.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        col.AddChild(desc_l);

        col.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        // Disabled keeps a locked card's Pressed handler from firing, so OnLaunch only runs for
        // unlocked ids.
        var btn = new BubbleButton
        {
            Text = unlocked ? "Launch" : "Locked",
            Disabled = !unlocked,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        // Captures id and title per card, so each button launches its own product.
        btn.Pressed += () => OnLaunch(id, title);
        col.AddChild(btn);

        return card;
    }

    /// <summary>Card logo icon, scaled to fit the card.</summary>
    Control BuildLogoIcon(string path)
    {
        // A missing logo yields a null texture; the 120-px minimum height still reserves the space
        // so both cards line up.
        return new TextureRect
        {
            Texture = TryLoadTexture(path),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 120),
            SizeFlagsHorizontal = SizeFlags.Fill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    Label MakeChip(string text, Color bg)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", 13);
        l.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        l.AddThemeStyleboxOverride("normal", HubTheme.Chip(bg));
        return l;
    }

    /// <summary>
    /// One-click main-menu launch of Ascent of Ashes. On failure the dialog offers a
    /// shortcut to the mod manager.
    /// </summary>
    void OnLaunchGame()
    {
        // msg holds the dialog text for both outcomes, success or failure.
        var launched = HubLauncher.TryLaunchAoA(out var msg);
        // The dialog is freed on confirm, on close and when the mod-manager button is used.
        var dlg = new AcceptDialog { Title = "Ascent of Ashes", DialogText = msg };
        if (!launched)
        {
            // The custom action string "manage" must match the check in the handler below.
            dlg.AddButton("Manage Mods", right: true, action: "manage");
            dlg.CustomAction += action =>
            {
                // The dialog is freed before the manager opens so a failed-launch dialog does not
                // linger behind it.
                if (action.ToString() == "manage") { dlg.QueueFree(); OnManageMods(); }
            };
        }
        AddChild(dlg);
        dlg.PopupCentered();
        dlg.Confirmed += dlg.QueueFree;
        dlg.CloseRequested += dlg.QueueFree;
    }

    /// <summary>Open the mod manager: review mods, set load order, disable, remove, then Apply.</summary>
    void OnManageMods()
    {
        // Singleton: an open manager is focused instead of opening a second one. Subwindows
        // are not embedded, so the manager opens as its own window.
        if (GodotObject.IsInstanceValid(_modManager)) { _modManager.GrabFocus(); return; }
        // Turned off before the window is added so the manager is created as a separate OS window,
        // not embedded in this one.
        GetViewport().GuiEmbedSubwindows = false;
        _modManager = new ModManagerWindow();
        AddChild(_modManager);
    }

    async void OnLaunch(string id, string title)
    {
        // The dialog shows right away; progress text from the launcher replaces it as work goes
        // on.
        var dlg = new AcceptDialog { Title = title, DialogText = "Preparing " + title + "…" };
        AddChild(dlg);
        dlg.PopupCentered();
        dlg.Confirmed += dlg.QueueFree;
        dlg.CloseRequested += dlg.QueueFree;

        // The progress callback can fire off the main thread, so the text is set deferred; the
        // validity check covers the user closing the dialog before a later update arrives.
        await HubLauncher.LaunchOrInstall(id, msg =>
        {
            if (GodotObject.IsInstanceValid(dlg)) dlg.SetDeferred("dialog_text", msg);
        });
    }

    // ── Assets (TryLoadTexture skips missing paths) ──
    static Texture2D TryLoadTexture(string path)
    {
        // Exists is checked first so a missing asset returns null without the loader logging an
        // error; the catch also maps a failed load to null.
        if (!ResourceLoader.Exists(path)) return null;
        try { return GD.Load<Texture2D>(path); } catch { return null; }
    }
}
