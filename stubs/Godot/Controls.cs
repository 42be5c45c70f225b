// Stand-in for the Godot engine (GodotSharp): 2D canvas items, controls, containers, buttons and
// dialogs. Plain: properties keep their values; no layout or drawing is done. Buttons raise their
// signals when the engine side (GodotHost) clicks them.
namespace Godot
{
    public partial class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = new(1, 1, 1, 1);
        public Material Material { get; set; }
        public bool ShowBehindParent { get; set; }
        public void Hide() => Visible = false;


        public new partial class PropertyName : Node.PropertyName
        {
            public static readonly StringName Visible = "visible";
            public static readonly StringName Modulate = "modulate";
        }
        public new partial class SignalName : Node.SignalName { }
    }

    public partial class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
        public bool Visible { get; set; } = true;
    }

    public partial class Control : CanvasItem
    {
        public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2, Move = 13, Drag = 6 }
        public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
        public enum LayoutPreset : long { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15 }
        public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }
        public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
        [Flags]
        public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

        public delegate void GuiInputEventHandler(InputEvent @event);
        public event GuiInputEventHandler GuiInput;
        public event Action MouseEntered;
        public event Action MouseExited;

        internal readonly Dictionary<string, object> ThemeOverrides = new();
        Callable _dragFunc, _canDropFunc, _dropFunc;

        public Control() { }

        public float AnchorLeft { get; set; }
        public float AnchorTop { get; set; }
        public float AnchorRight { get; set; }
        public float AnchorBottom { get; set; }
        public float OffsetLeft { get; set; }
        public float OffsetTop { get; set; }
        public float OffsetRight { get; set; }
        public float OffsetBottom { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        /// <summary>
        /// Every control here starts with focus mode All; in Godot a plain Control starts with
        /// None, and buttons are among those that default to All.
        /// </summary>
        public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.All;
        public CursorShape MouseDefaultCursorShape { get; set; }
        public MouseFilterEnum MouseFilter { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public Theme Theme { get; set; }
        public StringName ThemeTypeVariation { get; set; } = "";
        public string TooltipText { get; set; } = "";

        public void AddThemeColorOverride(StringName name, Color color) => ThemeOverrides["color/" + name] = color;
        public void AddThemeConstantOverride(StringName name, int constant) => ThemeOverrides["constant/" + name] = constant;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => ThemeOverrides["font_size/" + name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => ThemeOverrides["stylebox/" + name] = stylebox;

        /// <summary>No layout is computed: the minimum size is the custom one.</summary>
        public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;
        /// <summary>
        /// This and GrabFocus are empty here; Godot recomputes the minimum size and moves keyboard
        /// focus to the control.
        /// </summary>
        public void UpdateMinimumSize() { }
        public void GrabFocus() { }

        /// <summary>
        /// Only FullRect sets the right and bottom anchors to 1, and keepOffsets is ignored; every
        /// other preset leaves all four anchors at 0, whereas Godot gives each preset its own
        /// anchors, such as 0.5 for Center.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            bool full = preset == LayoutPreset.FullRect;
            AnchorLeft = 0; AnchorTop = 0; AnchorRight = full ? 1 : 0; AnchorBottom = full ? 1 : 0;
        }

        /// <summary>
        /// resizeMode is ignored and the offsets become margin and minus margin for every preset;
        /// Godot works them out from the preset, the minimum size and the resize mode.
        /// </summary>
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            SetAnchorsPreset(preset);
            OffsetLeft = OffsetTop = margin; OffsetRight = OffsetBottom = -margin;
        }

        public void SetDragForwarding(Callable dragFunc, Callable canDropFunc, Callable dropFunc)
        { _dragFunc = dragFunc; _canDropFunc = canDropFunc; _dropFunc = dropFunc; }

        /// <summary>
        /// Empty here; Godot shows the given control under the mouse during a drag.
        /// </summary>
        public void SetDragPreview(Control control) { }

        public virtual Variant _GetDragData(Vector2 atPosition) => _dragFunc.Delegate != null ? _dragFunc.Call(atPosition) : default;
        public virtual bool _CanDropData(Vector2 atPosition, Variant data) => _canDropFunc.Delegate != null && _canDropFunc.Call(atPosition, data).AsBool();
        public virtual void _DropData(Vector2 atPosition, Variant data) { if (_dropFunc.Delegate != null) _dropFunc.Call(atPosition, data); }

        public new partial class PropertyName : CanvasItem.PropertyName { }
        public new partial class SignalName : CanvasItem.SignalName { }
    }

    public partial class Container : Control { }

    public partial class BoxContainer : Container
    {
        public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }
        public AlignmentMode Alignment { get; set; }
    }

    public partial class HBoxContainer : BoxContainer { }
    public partial class VBoxContainer : BoxContainer { }
    public partial class CenterContainer : Container { }
    public partial class MarginContainer : Container { }
    public partial class PanelContainer : Container { }
    public partial class Panel : Control { }

    public partial class ScrollContainer : Container
    {
        public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3 }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public int ScrollVertical { get; set; }
    }

    public partial class Separator : Control { }
    public partial class HSeparator : Separator { }
    public partial class VSeparator : Separator { }

    public partial class ColorRect : Control
    {
        public Color Color { get; set; } = new(1, 1, 1, 1);
    }

    public partial class TextureRect : Control
    {
        public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
        public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public bool ClipText { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
        public bool Uppercase { get; set; }
        public int MaxLinesVisible { get; set; } = -1;

        public new partial class PropertyName : Control.PropertyName
        {
            public static readonly StringName Text = "text";
        }
    }

    public partial class Range : Control
    {
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double Step { get; set; } = 1;
        /// <summary>
        /// Value is stored as given, with none of the clamping to MinValue and MaxValue or rounding
        /// to Step that Godot does.
        /// </summary>
        public double Value { get; set; }

        public new partial class PropertyName : Control.PropertyName
        {
            public static readonly StringName Value = "value";
        }
    }

    public partial class ProgressBar : Range
    {
        public bool ShowPercentage { get; set; } = true;
    }

    public partial class BaseButton : Control
    {
        public delegate void ToggledEventHandler(bool toggledOn);
        public event Action ButtonDown;
        public event Action ButtonUp;
        public event Action Pressed;
        public event ToggledEventHandler Toggled;

        bool _pressed;
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }

        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (_pressed == value) return;
                _pressed = value;
                if (ToggleMode) Toggled?.Invoke(value);
            }
        }

        public void SetPressedNoSignal(bool pressed) => _pressed = pressed;
        /// <summary>
        /// Always false here, since no mouse is tracked; Godot reports whether the mouse is over
        /// the button.
        /// </summary>
        public bool IsHovered() => false;

        /// <summary>A click by the user: down, up, the toggle for toggle buttons, then Pressed. A disabled button ignores it.</summary>
        internal bool Click()
        {
            if (Disabled) return false;
            ButtonDown?.Invoke();
            ButtonUp?.Invoke();
            if (ToggleMode) ButtonPressed = !ButtonPressed;
            Pressed?.Invoke();
            return true;
        }

        public new partial class PropertyName : Control.PropertyName
        {
            public static readonly StringName Disabled = "disabled";
            public static readonly StringName ButtonPressed = "button_pressed";
        }
        public new partial class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed";
            public static readonly StringName Toggled = "toggled";
        }
    }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        public bool ClipText { get; set; }
        public bool Flat { get; set; }
        public Texture2D Icon { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

        public new partial class PropertyName : BaseButton.PropertyName
        {
            public static readonly StringName Text = "text";
        }
    }

    public partial class CheckBox : Button { public CheckBox() { ToggleMode = true; } }
    public partial class CheckButton : Button { public CheckButton() { ToggleMode = true; } }
    public partial class LinkButton : BaseButton { public string Text { get; set; } = ""; public string Uri { get; set; } = ""; }

    public partial class MenuButton : Button
    {
        readonly PopupMenu _popup = new();
        public MenuButton() { AddChild(_popup, false, InternalMode.Back); _popup.Visible = false; }
        public PopupMenu GetPopup() => _popup;
    }

    public partial class Popup : Window
    {
        public Popup() { Visible = false; }
    }

    public partial class PopupMenu : Popup
    {
        public delegate void IdPressedEventHandler(long id);
        public event IdPressedEventHandler IdPressed;
        internal readonly List<(string Label, int Id, bool Checkable, bool Checked)> Items = new();

        /// <summary>
        /// The accelerator key is ignored here; as in Godot, an id below zero takes the item's
        /// index, so the first item added without an id gets id 0.
        /// </summary>
        public void AddCheckItem(string label, int id = -1, Key accel = Key.None) => Items.Add((label, id < 0 ? Items.Count : id, true, false));
        public void SetItemChecked(int index, bool @checked) { var i = Items[index]; Items[index] = (i.Label, i.Id, i.Checkable, @checked); }
        public bool IsItemChecked(int index) => Items[index].Checked;

        /// <summary>The user picking an item.</summary>
        internal void Pick(int index) => IdPressed?.Invoke(Items[index].Id);
    }

    public partial class AcceptDialog : Window
    {
        public delegate void CustomActionEventHandler(StringName action);
        public event Action Confirmed;
        public event Action Canceled;
        public event CustomActionEventHandler CustomAction;

        readonly Button _ok = new() { Text = "OK" };
        readonly HBoxContainer _buttons = new();
        readonly Label _text = new();

        public AcceptDialog()
        {
            Visible = false;
            Title = "Alert!";
            AddChild(_text, false, InternalMode.Front);
            AddChild(_buttons, false, InternalMode.Back);
            _buttons.AddChild(_ok);
            _ok.Pressed += () => { Visible = false; Confirmed?.Invoke(); };
            CloseRequested += () => { Visible = false; Canceled?.Invoke(); };
        }

        public string DialogText { get => _text.Text; set => _text.Text = value; }

        public Button AddButton(string text, bool right = false, string action = "")
        {
            var b = new Button { Text = text };
            _buttons.AddChild(b);
            if (!right) _buttons.MoveChild(b, 0);
            b.Pressed += () => { if (!string.IsNullOrEmpty(action)) CustomAction?.Invoke(action); };
            return b;
        }

        public Button AddCancelButton(string name)
        {
            var b = AddButton(name);
            b.Pressed += () => { Visible = false; Canceled?.Invoke(); };
            return b;
        }
    }

    public partial class ConfirmationDialog : AcceptDialog
    {
        readonly Button _cancel;
        public ConfirmationDialog() { _cancel = AddCancelButton("Cancel"); }
    }

    public partial class FileDialog : ConfirmationDialog
    {
        public enum AccessEnum : long { Resources = 0, Userdata = 1, Filesystem = 2 }
        public enum FileModeEnum : long { OpenFile = 0, OpenFiles = 1, OpenDir = 2, OpenAny = 3, SaveFile = 4 }
        public delegate void DirSelectedEventHandler(string dir);
        public delegate void FileSelectedEventHandler(string path);
        public event DirSelectedEventHandler DirSelected;
        public event FileSelectedEventHandler FileSelected;

        internal readonly List<string> Filters = new();
        public AccessEnum Access { get; set; }
        public FileModeEnum FileMode { get; set; } = FileModeEnum.SaveFile;
        public string CurrentDir { get; set; } = "";
        public string CurrentFile { get; set; } = "";
        public string CurrentPath { get => Path.Combine(CurrentDir, CurrentFile); set { CurrentDir = Path.GetDirectoryName(value) ?? ""; CurrentFile = Path.GetFileName(value); } }
        public void AddFilter(string filter, string description = "") => Filters.Add(filter);

        /// <summary>The user choosing a path in the dialog.</summary>
        internal void Choose(string path)
        {
            Visible = false;
            // Every mode but OpenDir raises FileSelected here, OpenFiles included, where Godot
            // emits files_selected with the chosen paths.
            if (FileMode == FileModeEnum.OpenDir) DirSelected?.Invoke(path); else FileSelected?.Invoke(path);
        }
    }

    public partial class TextServer : RefCounted
    {
        public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
        public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    }

    public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }
    public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

    public partial class InputEvent : Resource { }
    public partial class InputEventFromWindow : InputEvent { }
    public partial class InputEventWithModifiers : InputEventFromWindow { }
    public partial class InputEventKey : InputEventWithModifiers
    {
        public Key Keycode { get; set; }
        public bool Pressed { get; set; }
    }

    public enum Key : long { None = 0, Escape = 4194305, Enter = 4194309 }
}

namespace Godot
{
    /// <summary>The res:// script a C# class is attached as.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute : Attribute
    {
        public string Path { get; }
        public ScriptPathAttribute(string path) => Path = path;
    }
}
