/*
 * Builds a titled card from nested Godot containers and can later put buttons in its title strip.
 * Make returns the outer panel plus an inner vertical box for callers to fill. AddHeaderAction
 * finds the title by child index, so it depends on the exact shape Make produces: the card's first
 * child is a vertical box, and that box's first child is the header panel.
 */
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>Card shell: a header label over a padded body.</summary>
public static class AshCard
{
    /// <summary>
    /// bodyPadding is applied to all four margins. The returned body is the inner box, not the
    /// MarginContainer, so caller-added children get 4-pixel spacing between them.
    /// </summary>
    public static (PanelContainer card, VBoxContainer body) Make(string title, int bodyPadding = 8)
    {
        var card = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        card.AddThemeStyleboxOverride("panel", RenriMex.Shared.Theme.AshTheme.CardBox());

        var margin = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("separation", 0);
        card.AddChild(margin);

        var headerPanel = new PanelContainer();
        headerPanel.AddThemeStyleboxOverride("panel", RenriMex.Shared.Theme.AshTheme.CardHeaderBox());
        var header = new Label { Text = title, ThemeTypeVariation = "SectionHeader" };
        headerPanel.AddChild(header);
        margin.AddChild(headerPanel);

        var body = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        foreach (var k in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            body.AddThemeConstantOverride(k, bodyPadding);
        var inner = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        inner.AddThemeConstantOverride("separation", 4);
        body.AddChild(inner);
        margin.AddChild(body);

        return (card, inner);
    }

    /// <summary>Adds a slim action button to a card's header (right aligned). No-op if the header is missing.</summary>
    public static Button? AddHeaderAction(PanelContainer card, string text, string tooltip)
    {
        // Returns null rather than throwing when the card's children don't match the layout Make
        // builds.
        if (card.GetChildCount() == 0 || card.GetChild(0) is not VBoxContainer margin || margin.GetChildCount() == 0) return null;
        if (margin.GetChild(0) is not PanelContainer header || header.GetChildCount() == 0) return null;

        var btn = new Button { Text = text, TooltipText = tooltip, Flat = true };

        // On the first call the header holds the bare Label, which is moved into a new row where
        // an expanding spacer pushes the button to the right. Later calls find that row and
        // append, so each further button lands right of the earlier ones.
        if (header.GetChild(0) is Label title)
        {
            // The title is detached first because Godot refuses to add a node that already has a
            // parent.
            header.RemoveChild(title);
            var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(title);
            row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            row.AddChild(btn);
            header.AddChild(row);
        }
        else if (header.GetChild(0) is HBoxContainer row)
        {
            row.AddChild(btn);
        }
        else
        {
            return null;
        }
        return btn;
    }
}
