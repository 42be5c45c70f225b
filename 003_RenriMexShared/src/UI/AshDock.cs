using System;
using System.Collections.Generic;
using System.Text.Json;
using RenriMex.Shared.Theme;
using Godot;

namespace RenriMex.Shared.UI;

// A reusable Adobe-style tool dock shared by The Terrain and The Character.
//
// A stable control column: every tool is a slim vertical COLUMN in one row. A
// collapsed column is ~32px wide showing only its icon (or first letter);
// clicking the header expands it (clicking again collapses) with a tiny size
// animation. The column's top bar carries the tool's title and an optional
// pop-out button: clicking that detaches THAT column into its own small
// always-on-top window while the rest of the dock stays put, and closing the
// window returns the column to its old place. This matches pro-dock semantics
// (Photoshop, Substance) rather than jumping the whole dock at once.
//
//  * One set of tools = one column card each, each with an icon glyph + name
//    header, a collapse chevron, optional pop-out affordance, and its own
//    scrollable (or not) content region. Adding a tool = RegisterTool(), never
//    a new edit point.
//  * FLOAT MODE (still whole-dock): the "↗" pane button pops the entire dock
//    out into a small detached window you can move anywhere, with a Pin
//    toggle that keeps it above other windows. The window is created with
//    transient = false: a transient satellite window keeps the parent's
//    per-view nav scope and mouse-surface grab, feeding viewport A's gestures
//    into viewport B's camera. "↙" docks it back.
//  * A "Panels" MenuButton (top-bar friendly) lists every tool with a checkbox
//    — the mockup's panel menu.
//  * Layout persistence: SaveLayout() serializes visible + expanded state per
//    tool plus the float flag and rect (NOT tear-off windows) to a small JSON
//    string the host stores wherever it likes (project.json / user pref);
//    LoadLayout() restores visibility + expansion. The dock stays
//    persistence-agnostic.
public sealed partial class AshDock : PanelContainer
{
    /// <summary>
    /// Tools are kept in registration order; the panels menu uses each tool's index in this list as
    /// its item id, and SaveLayout walks it in the same order.
    /// </summary>
    private readonly List<AshDockTool> _tools = new();
    private readonly Dictionary<string, AshDockColumn> _columns = new();
    /// <summary>
    /// Maps each detached column to its window and the row index it had when it left, so
    /// RedockColumn can put it back close to where it was.
    /// </summary>
    private readonly Dictionary<AshDockColumn, (Window window, int index)> _torn = new();
    private Godot.Theme? _theme;
    private Window? _floatWindow;
    private Godot.Node? _dockParent;
    private HBoxContainer _row = null!;
    private Button _floatBtn = null!;
    private CheckButton _pinBtn = null!;
    private bool _built;

    /// <summary>
    /// Tools take effect only if registered before Build; Build runs once and reads this list a
    /// single time. A repeated id replaces the earlier column in _columns, while both entries stay
    /// in _tools.
    /// </summary>
    public void RegisterTool(string id, string title, Control content, string glyph = "",
                             bool startExpanded = true, int minWidth = 240, bool scroll = true)
        => _tools.Add(new AshDockTool { Id = id, Title = title, Content = content, Glyph = glyph,
                                        StartExpanded = startExpanded, MinWidth = minWidth, Scroll = scroll });

    public void Build(Godot.Theme? theme = null)
    {
        // Build is one-shot: a second call would add a second margin and row under the same panel.
        if (_built) return;
        _built = true;
        _theme = theme;
        if (theme != null) Theme = theme;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        AddThemeStyleboxOverride("panel", AshTheme.DockBarBox());

        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(m, 7);
        AddChild(margin);

        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 6);
        margin.AddChild(box);

        // ---- Dock bar: a "TOOLS" header + pin + float button.
        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 6);
        bar.AddChild(new Label { Text = "TOOLS", ThemeTypeVariation = "SectionHeader", SizeFlagsHorizontal = SizeFlags.ExpandFill });
        // Pin: keep the floating dock above other windows (hidden while docked).
        _pinBtn = new CheckButton { Text = "Pin", ButtonPressed = true, Visible = false, FocusMode = FocusModeEnum.None,
            TooltipText = "Keep the floating dock above other windows" };
        // Only a floating dock has a window to pin; while docked, the toggle just stores its
        // state, and Float reads it when it creates the window.
        _pinBtn.Toggled += on => { if (_floatWindow != null) _floatWindow.AlwaysOnTop = on; };
        bar.AddChild(_pinBtn);
        // "↗" — pop the entire dock out into its own window; "↙" docks it back.
        _floatBtn = new Button { Text = "↗", Flat = true, FocusMode = FocusModeEnum.None,
            TooltipText = "Pop the dock out into a movable window (or dock it back)" };
        _floatBtn.Pressed += ToggleFloat;
        bar.AddChild(_floatBtn);
        box.AddChild(bar);

        // ---- The tool column row: one slim card per tool. Each column
        // scrolls its own content; the row itself is HBox-separated so
        // collapsed/expanded columns share the width proportionally and
        // expanded ones keep at least their MinWidth.
        _row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        _row.AddThemeConstantOverride("separation", 6);
        box.AddChild(_row);
        foreach (var t in _tools)
        {
            var col = new AshDockColumn(t);
            _columns[t.Id] = col;
            _row.AddChild(col);
            // The same header button tears the column off or docks it back, depending on whether
            // it is currently detached.
            col.PopOutRequested += () =>
            {
                if (_torn.ContainsKey(col)) RedockColumn(col);
                else TearOff(col);
            };
            // Header drag-and-drop reorder: dropping the column's bar onto
            // another column's bar moves it to that column's position in the row.
            col.Header.SetDragForwarding(
                Callable.From<Vector2, Variant>((Vector2 _) => MakeColDrag(col)),
                Callable.From<Vector2, Variant, bool>((Vector2 _, Variant d) => IsColDrag(d)),
                Callable.From<Vector2, Variant>((Vector2 _, Variant d) => DropOnCol(col, d)));
        }
    }

    private Variant MakeColDrag(AshDockColumn col)
    {
        // The payload is tagged with "ashcol" so that drags from other controls, such as Godot
        // arrays of a different shape, are not taken for column moves.
        col.Header.SetDragPreview(new Label { Text = col.Title });
        var payload = new Godot.Collections.Array(); payload.Add("ashcol"); payload.Add(col.Id);
        return payload;
    }
    private static bool IsColDrag(Variant d) =>
        d.VariantType == Variant.Type.Array && d.AsGodotArray().Count > 1 && d.AsGodotArray()[0].AsString() == "ashcol";
    private void DropOnCol(AshDockColumn target, Variant d)
    {
        if (!IsColDrag(d)) return;
        var other = d.AsGodotArray()[1].AsString();
        // Dropping a column on itself, or with an id no longer in the dock, does nothing.
        if (other == target.Id || !_columns.TryGetValue(other, out var src)) return;
        // A detached column lives in its own window, and MoveChild needs both nodes to share the
        // row as parent.
        if (src.GetParent() != _row || target.GetParent() != _row) return; // both must sit in the row
        _row.MoveChild(src, target.GetIndex());
    }

    // ------------------------------------------------------------------
    // Tear-off: pop a single column out into its own small always-on-top
    // window (FLOAT stays the whole-dock mode; per-column pop-out keeps the
    // rest docked so the user can drag a single palette over the 3D world
    // without losing the rest of the rail). Closing the torn window re-docks
    // the column at its previous index.
    public void TearOff(AshDockColumn col)
    {
        // While the whole dock floats, Float has already disabled per-column pop-out; this guard
        // also covers direct calls.
        if (IsFloating) return; // whole-dock float supersedes per-column detach
        if (col.GetParent() != _row) return; // already torn or never registered
        Window? host = GetWindow();
        if (host == null) return;
        // The position is read from the display server because the host window's own Position may
        // not be in screen coordinates for the main window.
        var p = DisplayServer.WindowGetPosition(host.GetWindowId());

        var win = new Window
        {
            Title = col.Title,
            Position = p + new Vector2I(360, 150),
            Size = new Vector2I(Math.Max(320, col.MinWidth + 40), 440),
            AlwaysOnTop = true,
            Transient = false, // satellite-window safety — see class summary
            MinSize = new Vector2I(240, 240),
        };
        if (_theme != null) win.Theme = _theme;
        // Closing the window with its own close button docks the column back instead of destroying
        // it.
        win.CloseRequested += () => RedockColumn(col);
        host.AddChild(win);

        // The index must be read before RemoveChild, because afterwards the column no longer has a
        // place in the row.
        int idx = col.GetIndex();
        _row.RemoveChild(col);
        win.AddChild(col);
        // Expansion is forced without animation, since the node is moving between trees.
        col.SetExpanded(true, false);           // a modeless palette reads as one expanded card
        col.SetTornVisual(true);                // "↙ Dock back" header button
        col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The entry is recorded last, so a TearOff that returns early leaves no stale mapping
        // behind.
        _torn[col] = (win, idx);
    }

    public void RedockColumn(AshDockColumn col)
    {
        if (!_torn.TryGetValue(col, out var t)) return;
        // The entry is removed first, so the CloseRequested handler that follows, or a second
        // call, does nothing.
        _torn.Remove(col);
        if (col.GetParent() == t.window) t.window.RemoveChild(col);
        // TopLeft undoes the FullRect anchors set at tear-off, so the row's HBox layout takes over
        // again.
        col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopLeft);
        col.SetTornVisual(false);
        _row.AddChild(col);
        // The index is clamped because other columns may have been torn off or moved while this
        // one was away; a saved index of 5 in a row that now has 3 children lands at the end.
        _row.MoveChild(col, Math.Clamp(t.index, 0, _row.GetChildCount() - 1));
        // QueueFree, not Free, is used because this may run inside the window's own CloseRequested
        // signal.
        t.window.QueueFree();
    }

    // ------------------------------------------------------------------
    // Tool visibility + expansion API.
    public void ShowTool(string id) { if (_columns.TryGetValue(id, out var c)) c.Visible = true; }
    public void HideTool(string id) { if (_columns.TryGetValue(id, out var c)) c.Visible = false; }
    public void ToggleTool(string id)
    { if (_columns.TryGetValue(id, out var c)) c.Visible = !c.Visible; }
    public bool IsToolVisible(string id) => _columns.TryGetValue(id, out var c) && c.Visible;
    public void ExpandTool(string id) { if (_columns.TryGetValue(id, out var c)) c.SetExpanded(true, true); }
    public void CollapseTool(string id) { if (_columns.TryGetValue(id, out var c)) c.SetExpanded(false, true); }

    // ------------------------------------------------------------------
    // Dock float + pin.
    public bool IsFloating => _floatWindow != null;

    /// <summary>The dock-wide float toggle (the "↗"/"↙" pane button calls this).</summary>
    public void ToggleFloat()
    {
        if (IsFloating) Dock(); else Float();
    }

    public void Float()
    {
        if (IsFloating) return;
        // Re-dock any torn-out column first so nothing is stranded in its
        // own window when the whole dock detaches into the new one.
        foreach (var t in new List<AshDockColumn>(_torn.Keys)) RedockColumn(t);
        foreach (var c in _columns.Values) c.SetPopOutAllowed(false);
        _dockParent = GetParent();
        Window? host = GetWindow();
        // Without a host window this falls back to window id 0, the main window.
        int hostId = host?.GetWindowId() ?? 0;
        Vector2I p = DisplayServer.WindowGetPosition(hostId);
        Vector2I s = DisplayServer.WindowGetSize(hostId);
        // The floating window keeps the docked size but never goes below 480 by 460.
        var floatSize = new Vector2I(Math.Max(480, (int)Size.X), Math.Max(460, (int)Size.Y));
        _floatWindow = new Window
        {
            Title = "Tools",
            Position = p + new Vector2I(Math.Max(40, s.X - floatSize.X - 50), 80),
            Size = floatSize,
            Transient = false,
            AlwaysOnTop = _pinBtn.ButtonPressed,
            MinSize = new Vector2I(360, 300),
        };
        if (_theme != null) _floatWindow.Theme = _theme;
        _floatWindow.CloseRequested += Dock;
        (host ?? GetTree().Root).AddChild(_floatWindow);
        _dockParent?.RemoveChild(this);
        _floatWindow.AddChild(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _floatBtn.Text = "↙";
        _floatBtn.TooltipText = "Dock back into the workspace";
        _pinBtn.Visible = true;
    }

    public void Dock()
    {
        if (!IsFloating) return;
        // The dock is moved out before QueueFree at the end, so freeing the window does not also
        // free the dock.
        _floatWindow!.RemoveChild(this);
        // The dock goes back as the last child of its old parent, not at its earlier sibling
        // index.
        _dockParent?.AddChild(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        foreach (var c in _columns.Values) c.SetPopOutAllowed(true);
        _floatBtn.Text = "↗";
        _floatBtn.TooltipText = "Pop the dock out into a movable window";
        _pinBtn.Visible = false;
        var w = _floatWindow;
        _floatWindow = null;
        w.QueueFree();
    }

    // ------------------------------------------------------------------
    // Panels menu (toggle tools visible).
    public MenuButton BuildPanelsMenu()
    {
        var mb = new MenuButton { Text = "Panels", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var popup = mb.GetPopup();
        // Each menu item id equals the tool's index in _tools, which the handler below uses to
        // look up the tool.
        for (int i = 0; i < _tools.Count; i++)
        {
            popup.AddCheckItem(_tools[i].Title, i);
            // Every item starts checked whatever the columns' actual visibility; each item is
            // brought in line only after that item is clicked.
            popup.SetItemChecked(i, true);
        }
        popup.IdPressed += id =>
        {
            int i = (int)id;
            if (i < 0 || i >= _tools.Count) return;
            ToggleTool(_tools[i].Id);
            // The check mark is set from the column's real visibility, not by flipping it, so an
            // unknown id leaves the item unchecked.
            popup.SetItemChecked(i, IsToolVisible(_tools[i].Id));
        };
        return mb;
    }

    // ------------------------------------------------------------------
    // Layout persistence.
    // Hosts call SaveLayout() at project save time and store the returned
    // string wherever they want (project.json / user pref) — the dock stays
    // persistence-agnostic, with no FileAccess dependency.
    public string SaveLayout()
    {
        var state = new DockState { Floating = IsFloating };
        foreach (var t in _tools)
        {
            if (!_columns.TryGetValue(t.Id, out var c)) continue;
            // Each entry is a pair of [visible, expanded], the shape LoadLayout expects.
            state.Tools[t.Id] = new[] { c.Visible, c.Expanded };
        }
        // Torn-off windows and their positions are not saved; a column that is torn off is saved
        // only by its visibility and expanded flags.
        if (IsFloating && _floatWindow != null)
            state.FloatRect = new[] { _floatWindow.Position.X, _floatWindow.Position.Y,
                                      _floatWindow.Size.X, _floatWindow.Size.Y };
        return JsonSerializer.Serialize(state);
    }

    public void LoadLayout(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        DockState? state;
        // Malformed JSON is silently ignored, leaving the current layout as it is.
        try { state = JsonSerializer.Deserialize<DockState>(json); }
        catch { return; }
        if (state is null) return;
        // Only visibility and expansion are restored. Floating and FloatRect are read in but not
        // applied here, and saved ids with no matching column are skipped.
        foreach (var kv in state.Tools)
        {
            if (!_columns.TryGetValue(kv.Key, out var c)) continue;
            // A short array cannot supply both flags, so the entry is skipped.
            if (kv.Value.Length < 2) continue;
            c.Visible = kv.Value[0];
            // The change is applied without animation, so that loading a layout does not start
            // tweens.
            c.SetExpanded(kv.Value[1], animate: false);
        }
    }

    public sealed class DockState
    {
        public Dictionary<string, bool[]> Tools { get; set; } = new(); // id -> [visible, expanded]
        public bool Floating { get; set; }
        public int[] FloatRect { get; set; } = Array.Empty<int>();
    }
}

// A single tool as the layout sees it.
public sealed class AshDockTool
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Glyph { get; init; } = "";
    public Control Content { get; init; } = null!;
    public bool StartExpanded { get; init; } = true;
    public int MinWidth { get; init; } = 240;
    public bool Scroll { get; init; } = true;
}

// One slim, vertically-stacked tool card. Collapsed = icon (or first letter)
// only (width animates 32px <-> MinWidth); expanded = "▾ icon Name" header
// over a scrollable content body. The header carries a per-column pop-out
// button that raises PopOutRequested; AshDock.TearOff is the per-column
// tear-off entry point.
public sealed partial class AshDockColumn : PanelContainer
{
    private const int CollapsedW = 32;

    public string Id { get; }
    public string Title => _title;
    public int MinWidth => _minWidth;
    public bool Expanded { get; private set; }
    public Button Header => _header;
    public event Action? PopOutRequested;

    private readonly string _glyph;
    private readonly string _title;
    private readonly int _minWidth;
    private readonly HBoxContainer _headerRow;
    private readonly Button _header;
    private readonly Button _popoutBtn;
    private readonly Control _body;
    private Tween? _tween;
    private bool _popoutAllowed = true;

    public AshDockColumn(AshDockTool tool)
    {
        Id = tool.Id;
        _glyph = tool.Glyph;
        _title = tool.Title;
        // The minimum width is never below 120, whatever MinWidth the tool asked for.
        _minWidth = Math.Max(120, tool.MinWidth);
        Expanded = tool.StartExpanded;

        AddThemeStyleboxOverride("panel", AshTheme.DockColumnBox());
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var outer = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        outer.AddThemeConstantOverride("separation", 0);
        AddChild(outer);

        // ---- The header strip: a full-width button that doubles as the
        //      collapse toggle (icon + label, chevron when expanded).
        _headerRow = new HBoxContainer();
        _headerRow.AddThemeConstantOverride("separation", 0);
        outer.AddChild(_headerRow);

        _header = new Button
        {
            Alignment = HorizontalAlignment.Left,
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipText = true,
        };
        // Clicking the header always toggles expansion. Drag forwarding on the same button handles
        // reordering.
        _header.Pressed += () => SetExpanded(!Expanded, true);
        _headerRow.AddChild(_header);

        _popoutBtn = new Button { Text = "↗", Flat = true, FocusMode = FocusModeEnum.None,
            TooltipText = "Pop this tool out into its own window" };
        _popoutBtn.Pressed += () => PopOutRequested?.Invoke();
        _headerRow.AddChild(_popoutBtn);

        // ---- The body (the tool's own UI). Either wraps in a ScrollContainer
        //      (most tools, like the terrain palette + live-edit) or pins to
        //      the full column (the asset chooser owns internal scrolling).
        tool.Content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        tool.Content.SizeFlagsVertical = SizeFlags.ExpandFill;
        if (tool.Scroll)
        {
            var s = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            s.AddChild(tool.Content);
            _body = s;
        }
        else
        {
            _body = tool.Content;
        }
        outer.AddChild(_body);

        // The initial state is applied without animation; a column that is not yet in the tree
        // could not tween anyway.
        ApplyExpanded(animate: false);
    }

    // Swap the per-column pop-out affordance between "↗ detach this column"
    // and "↙ dock back".
    public void SetTornVisual(bool torn)
    {
        _popoutBtn.Text = torn ? "↙" : "↗";
        _popoutBtn.TooltipText = torn ? "Dock this tool back into the dock" : "Pop this tool out into its own window";
    }

    // While the whole dock is floating, column-level pop-outs are promised to
    // be unavailable (see AshDock.Float's contract) — so the per-column ↗
    // button hides for as long as the floating flag is set. Re-docking
    // restores it.
    public void SetPopOutAllowed(bool allow)
    {
        _popoutAllowed = allow;
        // The button shows only when the column is expanded and pop-out is allowed; ApplyExpanded
        // repeats this same rule.
        _popoutBtn.Visible = Expanded && _popoutAllowed;
    }

    public void SetExpanded(bool expanded, bool animate)
    {
        // Setting the current state again does nothing, so no tween restarts.
        if (Expanded == expanded) return;
        Expanded = expanded;
        ApplyExpanded(animate);
    }

    private void ApplyExpanded(bool animate)
    {
        if (Expanded)
        {
            _header.Text = "▾  " + (string.IsNullOrEmpty(_glyph) ? "" : _glyph + "  ") + _title;
            _header.Alignment = HorizontalAlignment.Left;
            _header.ClipText = true;
            _headerRow.SizeFlagsVertical = SizeFlags.ShrinkBegin; // don't stretch the header over the body
            SizeFlagsHorizontal = SizeFlags.ExpandFill;          // share row width with the other expanded columns
        }
        else
        {
            // A collapsed column with no glyph shows the first character of its title; an empty
            // title would throw here.
            _header.Text = string.IsNullOrEmpty(_glyph) ? _title[..1] : _glyph;
            _header.Alignment = HorizontalAlignment.Center;
            _header.ClipText = false;
            _headerRow.SizeFlagsVertical = SizeFlags.ExpandFill;
            SizeFlagsHorizontal = SizeFlags.Fill;                // collapsed = hug the icon width
        }
        _popoutBtn.Visible = Expanded && _popoutAllowed;
        _header.TooltipText = _title;
        var headerBox = AshTheme.DockColumnHeaderBox(Expanded);
        _header.AddThemeStyleboxOverride("normal", headerBox);
        // Hover always uses the expanded style, so a collapsed header lights up under the pointer.
        _header.AddThemeStyleboxOverride("hover", AshTheme.DockColumnHeaderBox(true));
        _header.AddThemeStyleboxOverride("pressed", headerBox);
        _header.AddThemeStyleboxOverride("focus", headerBox);

        int targetW = Expanded ? _minWidth : CollapsedW;
        // Any running tween is killed so a quick re-toggle does not leave two animations fighting
        // over the width.
        _tween?.Kill();
        _tween = null;
        // Tweens need a node in the tree, so detached or non-animated changes are applied at once.
        if (!animate || !IsInsideTree())
        {
            CustomMinimumSize = new Vector2(targetW, 0);
            _body.Visible = Expanded;
            _body.Modulate = Colors.White;
        }
        else
        {
            _tween = CreateTween();
            _tween.SetParallel(true);
            // Width and fade run in parallel over 0.13s.
            _tween.TweenProperty(this, "custom_minimum_size:x", (float)targetW, 0.13f);
            if (Expanded)
            {
                _body.Visible = true;
                // The body starts fully transparent so it can fade in while the column widens.
                _body.Modulate = new Color(1, 1, 1, 0);
                _tween.TweenProperty(_body, "modulate:a", 1.0f, 0.13f);
            }
            else
            {
                _tween.TweenProperty(_body, "modulate:a", 0.0f, 0.11f);
                // Chain makes the hide wait until the fade finishes, so the body does not vanish
                // halfway through the collapse.
                _tween.Chain().TweenCallback(Callable.From(() => _body.Visible = false));
            }
        }
    }
}
