/*
 * Exercises the shared UI controls and helpers inside a Godot Host. Most tests build controls, add
 * them to the host's scene tree, drive them with Press, Frames or RunUntil, and then assert on the
 * text that Screen renders or on the controls' own state. The content-floor and session-guard
 * tests call the code directly, without a tree. The launcher test points GODOT_RES_DIR at a
 * temporary tool tree and clears it in finally, because the variable is process-wide.
 */
using Godot;
using Godot.Host;
using RenriMex.Shared.Core;
using RenriMex.Shared.Integration;
using RenriMex.Shared.UI;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Shared;

public class UiTests
{
    [Fact]
    public void DiagnosticsPanelRunsAndRendersTheReport()
    {
        var host = new Host();
        // The feed URL uses port 1 on loopback, where the feed check is expected to fail; that is
        // why the report ends as "Problems found". ExtraChecks adds one Ok item, and its detail
        // must show up in the rendered report.
        var panel = host.Add(new AshDiagnosticsPanel(() => new DiagnosticsContext
        {
            AppDisplayName = "Hub", AppVersion = "9.9", FeedBaseUrl = "http://127.0.0.1:1",
            ExtraChecks = () => new[] { new DiagItem("mods", DiagStatus.Ok, "2 found") },
        }));
        // Before any run there is no report to copy, so the copy button starts disabled.
        Assert.Contains("[Button] (disabled) Copy report", host.Screen());
        Assert.True(host.Press("Run diagnostics"));
        // The diagnostics complete over later frames, and RunUntil returns true once the summary
        // line is on screen.
        Assert.True(host.RunUntil(() => host.Screen().Contains("Problems found — Hub v9.9")));
        string screen = host.Screen();
        Assert.Contains("[Label] Install", screen);
        Assert.Contains("[Label] 2 found", screen);
        Assert.True(host.Press("Copy report"));
        // The copied text is read back from the system clipboard through DisplayServer. It opens
        // with the product name and then the app's display name.
        Assert.StartsWith("RenriMex diagnostics — Hub", DisplayServer.ClipboardGet());
        Assert.Contains("Report copied", host.Screen());
    }

    [Fact]
    public void DockSavesAndRestoresItsLayout()
    {
        var host = new Host();
        var dock = new AshDock();
        // Brush uses the default and starts expanded, while layers is registered collapsed. The
        // saved pairs below record each tool as [visible, expanded].
        dock.RegisterTool("brush", "Brush", new Label { Text = "brush body" });
        dock.RegisterTool("layers", "Layers", new Label { Text = "layer body" }, startExpanded: false);
        dock.Build();
        host.Add(dock);
        host.Frames(2);
        string saved = dock.SaveLayout();
        Assert.Contains("\"brush\":[true,true]", saved);
        Assert.Contains("\"layers\":[true,false]", saved);

        dock.HideTool("brush");
        dock.ExpandTool("layers");
        Assert.False(dock.IsToolVisible("brush"));
        // Loading the saved JSON undoes both the hide and the expand, so a second save matches the
        // first byte for byte.
        dock.LoadLayout(saved);
        Assert.True(dock.IsToolVisible("brush"));
        Assert.Equal(saved, dock.SaveLayout());
        dock.LoadLayout("{ not json");                   // ignored
        Assert.Equal(saved, dock.SaveLayout());

        var menu = dock.BuildPanelsMenu();
        host.Add(menu);
        // Emitting id_pressed with id 0 acts like picking the first menu entry. That toggles brush
        // off and unchecks its item.
        menu.GetPopup().EmitSignal("id_pressed", 0);
        Assert.False(dock.IsToolVisible("brush"));
        Assert.False(menu.GetPopup().IsItemChecked(0));
    }

    [Fact]
    public void PopOutMovesABodyIntoAWindowAndBack()
    {
        var host = new Host();
        var owner = host.Add(new VBoxContainer());
        // A twin card with the same title is attached first. This lets the test check that
        // pop-outs are tracked per card, not per title.
        var (twin, twinBody) = AshCard.Make("Preview");
        owner.AddChild(twin);
        // The last argument is the app name: the pop-out window's title joins it and the card
        // title with " — ".
        AshPopOut.Attach(owner, twin, twinBody, "Preview", new Vector2I(400, 300), "Studio");
        var (card, body) = AshCard.Make("Preview");
        owner.AddChild(card);
        var content = new Label { Text = "the preview" };
        body.AddChild(content);
        AshPopOut.Attach(owner, card, body, "Preview", new Vector2I(400, 300), "Studio");

        // This press pops out the card holding content. Its body moves into a new Window that
        // becomes a child of owner.
        Assert.True(host.Press("↗"));
        var win = owner.GetChildren().OfType<Window>().Single();
        Assert.Equal("Studio — Preview", win.Title);
        Assert.Same(win, content.GetWindow());
        Assert.Contains("[Button] ↙", host.Screen());

        // A second card with the same title pops out into a window of its own; the first stays out.
        Assert.True(host.Press("↗"));
        Assert.Equal(2, owner.GetChildren().OfType<Window>().Count());
        Assert.Same(win, content.GetWindow());
        Assert.NotSame(win, twinBody.GetWindow());

        // Pressing ↙ docks the body back. The window is checked only after one more frame, once it
        // has been freed.
        Assert.True(host.Press("↙"));
        host.Frames(1);
        Assert.False(GodotObject.IsInstanceValid(win));
        Assert.Same(host.Tree.Root, content.GetWindow());
        Assert.Contains("[Button] ↗", host.Screen());
    }

    [Fact]
    public void BuildersMakeTheirControls()
    {
        var host = new Host();
        int clicks = 0;
        // The empty state renders its title and text as labels and the action as a button that
        // runs the callback. The last argument becomes a second button.
        host.Add(AshEmptyState.Make("add", "No mods yet", "Drop a mod folder here.", "Add mod", () => clicks++, "Learn more"));
        var (card, _) = AshCard.Make("Card title");
        host.Add(card);
        var section = host.Add(AshUi.TitledSection("Section", "a hint"));
        string screen = host.Screen();
        Assert.Contains("[Label] No mods yet", screen);
        Assert.Contains("[Label] Drop a mod folder here.", screen);
        Assert.Contains("[Button] Learn more", screen);
        Assert.Contains("[Label] Card title", screen);
        Assert.Contains("a hint", screen);
        Assert.True(host.Press("Add mod"));
        Assert.Equal(1, clicks);
        // AddHeaderAction returns a control for a card made by AshCard.Make, but null for a plain
        // PanelContainer that lacks the card's header.
        Assert.NotNull(AshCard.AddHeaderAction(card, "x", "close"));
        Assert.Null(AshCard.AddHeaderAction(new PanelContainer(), "x", "close"));
        Assert.Equal("Eyebrow", AshUi.Eyebrow("e").ThemeTypeVariation.ToString());
    }

    [Fact]
    public void ContentFloorFollowsTheWidestChild()
    {
        var root = new HBoxContainer { Name = "Bar", CustomMinimumSize = new Vector2(300, 0) };
        var narrow = new Control { Name = "Narrow", CustomMinimumSize = new Vector2(120, 0) };
        var wide = new HBoxContainer { Name = "Wide", CustomMinimumSize = new Vector2(250, 0) };
        var widest = new Button { Name = "Deep", CustomMinimumSize = new Vector2(640.2f, 0) };
        root.AddChild(narrow); root.AddChild(wide); wide.AddChild(widest);
        // The result is the largest minimum width in the subtree, rounded up, together with the
        // type and name of the control that set it. The nested button's 640.2 becomes 641 and
        // beats root's 300 and Wide's 250.
        Assert.Equal((641, "Button:Deep"), AshWindow.ContentFloor(root));
    }

    [Fact]
    public void SessionGuardHoldsThePendingActionWhileDirty()
    {
        var g = new SessionGuard("Studio");
        int changes = 0;
        g.StateChanged += () => changes++;
        Assert.True(g.CanProceed(PendingAction.Quit));
        // A mark made inside the Suppressed scope leaves the guard clean.
        using (g.Suppressed()) g.MarkDirty();
        Assert.False(g.IsDirty);
        // The second MarkDirty on an already dirty guard raises no event, so StateChanged has
        // fired only once.
        g.MarkDirty(); g.MarkDirty();
        Assert.Equal(1, changes);
        // A dirty, never-saved session shows a bullet and "Untitled" before the app name.
        Assert.Equal("• Untitled — Studio", g.WindowTitle());
        // While the guard is dirty, a blocked action is held as pending. A later request replaces
        // an earlier one, which is why New is returned below, not Open.
        Assert.False(g.CanProceed(PendingAction.Open));
        Assert.False(g.CanProceed(PendingAction.New));
        // ResolvePending hands back the held action once and then clears it.
        Assert.Equal(PendingAction.New, g.ResolvePending());
        Assert.Equal(PendingAction.None, g.ResolvePending());
        // Saving clears the dirty flag, and the title shows the file name without its extension.
        g.MarkSaved("/work/level3.ashp");
        Assert.Equal("level3 — Studio", g.WindowTitle());
        Assert.True(g.CanProceed(PendingAction.Quit));
    }

    [Fact]
    public void PeerLauncherStartsAToolFoundThroughItsManifest()
    {
        using var dir = new TempDir();
        string marker = dir["launched.txt"];
        // The tool is a shell script that writes its arguments to the marker file, so the test can
        // see how it was launched. It is given the execute bit on the next line.
        string exe = dir.Write("tools/crucible/bin/crucible.sh", $"#!/bin/sh\necho \"$@\" > '{marker}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        dir.Write("tools/crucible/tool_manifest.json", "{\"id\":\"RENRIMEX_CRUCIBLE\",\"launch\":{\"exportedExecutable\":\"bin/crucible.sh\"}}");
        Directory.CreateDirectory(dir["tools/hub/current"]);
        // ToolLocator resolves tools starting from this hub folder. The crucible manifest is found
        // even though its id is upper-case and the lookup name is lower-case.
        Environment.SetEnvironmentVariable("GODOT_RES_DIR", dir["tools/hub/current"]);
        try
        {
            Assert.Equal(exe, ToolLocator.LocateExportedExecutable("renrimex_crucible"));
            Assert.Null(ToolLocator.LocateExportedExecutable("renrimex_refinery"));
            Assert.True(PeerLauncher.TryLaunchCrucible("--session a.jam", out var msg), msg);
            // The launch does not wait for the process, so the test polls for up to five seconds
            // until the script has written the marker.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.ReadAllText(marker).Length > 0, 5000));
            // The launcher puts "--" before the caller's arguments.
            Assert.Equal("-- --session a.jam", File.ReadAllText(marker).Trim());
            Assert.False(PeerLauncher.TryLaunch("renrimex_refinery", "", out msg));
            Assert.Contains("not found", msg);
        }
        finally { Environment.SetEnvironmentVariable("GODOT_RES_DIR", null); }
    }
}
