using RenriMex.Shared.Theme;
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>
/// RenriMex UI kit — small panel composition helpers (eyebrow title, field
/// label, readout, titled section) assembled from the engine's own containers
/// and the <c>AshTheme</c> type variations.
/// </summary>
public static class AshUi
{
    /// <summary>
    /// A small-caps section title labelling a region. Carries the <c>Eyebrow</c>
    /// type variation for screens whose styling is theme-driven.
    /// </summary>
    public static Label Eyebrow(string text) => new Label
    {
        Text = text,
        ThemeTypeVariation = "Eyebrow",
        Uppercase = true,
    };

    /// <summary>
    /// A small FIELD LABEL that sits above an input or a control. Carries the
    /// <c>FieldLabel</c> type variation.
    /// </summary>
    public static Label FieldLabel(string text) => new Label
    {
        Text = text,
        ThemeTypeVariation = "FieldLabel",
    };

    /// <summary>
    /// A status readout line. Carries the <c>Readout</c> type variation.
    /// </summary>
    public static Label Readout(string text) => new Label
    {
        Text = text,
        ThemeTypeVariation = "Readout",
    };

    /// <summary>
    /// An eyebrow title with an optional dim hint line below it — the standard
    /// titled section for content inside a card.
    /// </summary>
    public static VBoxContainer TitledSection(string title, string hint = null)
    {
        var box = new VBoxContainer();
        // A separation of 1 keeps the hint tight under the eyebrow title.
        box.AddThemeConstantOverride("separation", 1);
        box.AddChild(Eyebrow(title));
        // A null, empty or whitespace-only hint adds no second line, so the box holds only the
        // title.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            var h = new Label { Text = hint, ThemeTypeVariation = "FieldLabel" };
            // A colour override on top of the FieldLabel variation, so the hint is dimmer than a
            // normal field label.
            h.AddThemeColorOverride("font_color", AshPalette.TextDim);
            box.AddChild(h);
        }
        return box;
    }

    /// <summary>
    /// Give every button inside a header, including those in nested containers,
    /// its natural height centred vertically instead of stretching to the
    /// header's height.
    /// </summary>
    public static void SlimHeaderButtons(Node header)
    {
        foreach (Node child in header.GetChildren())
        {
            // A button is not searched further, so containers nested inside a button are left
            // alone.
            if (child is BaseButton b)
            {
                b.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            }
            else if (child is Container nested)
            {
                SlimHeaderButtons(nested);
            }
        }
    }
}
