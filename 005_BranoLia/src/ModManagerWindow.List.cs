using Godot;

namespace BranoLia;

public partial class ModManagerWindow
{
    /// <summary>The mods folder the manager shows (the Capabilities window edits its overrides).</summary>
    internal string ModsRoot => _modsRoot;

    /// <summary>The scrolling list BuildRows fills with one ModRow per mod.</summary>
    private void BuildListArea(VBoxContainer col)
    {
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);
        col.AddChild(scroll);
    }
}
