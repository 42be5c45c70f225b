/*
 * Builds a centered empty-state panel made of an optional muted 48px icon, a headline, an optional
 * wrapped reason and up to two buttons, and returns the outer CenterContainer for the caller to
 * place. Each optional part is skipped when its text is null, empty or whitespace, so a call with
 * only a headline yields a lone centered label. Callbacks are attached only when they are
 * non-null.
 */
using RenriMex.Shared.Theme;
using Godot;

namespace RenriMex.Shared.UI;

// The single empty-state pattern (mockup §07: one pattern — icon, reason,
// action — reused everywhere instead of clever in-panel empty states).
public static class AshEmptyState
{
    public static Control Make(string icon, string headline, string? reason = null,
                               string? actionText = null, System.Action? onAction = null,
                               string? secondaryText = null, System.Action? onSecondary = null,
                               string actionIcon = "add")
    {
        var anchor = new CenterContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var stack = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        stack.AddThemeConstantOverride("separation", 10);
        anchor.AddChild(stack);

        // The icon is dropped both when its name is blank and when AshIcons.Get returns null, so
        // an unresolved icon leaves no empty slot.
        if (!string.IsNullOrWhiteSpace(icon))
        {
            var tex = AshIcons.Get(icon, AshPalette.TextMuted, 48);
            if (tex != null)
            {
                var img = new TextureRect
                {
                    Texture = tex,
                    StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                    CustomMinimumSize = new Vector2(56, 56),
                };
                stack.AddChild(img);
            }
        }

        var head = new Label { Text = headline, HorizontalAlignment = HorizontalAlignment.Center, ThemeTypeVariation = "Heading" };
        head.AddThemeColorOverride("font_color", AshPalette.TextPrimary);
        stack.AddChild(head);

        if (!string.IsNullOrWhiteSpace(reason))
        {
            // The 420px minimum width gives the word-wrapping label a fixed width to break lines
            // against inside the centered stack.
            var why = new Label
            {
                Text = reason,
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(420, 0),
            };
            why.AddThemeColorOverride("font_color", AshPalette.TextDim);
            stack.AddChild(why);
        }

        if (!string.IsNullOrWhiteSpace(actionText))
        {
            // This 6px spacer comes on top of the stack's 10px separation and sets the primary
            // action apart from the text above it.
            stack.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
            var btn = new Button { Text = actionText };
            if (!string.IsNullOrWhiteSpace(actionIcon))
                btn.Icon = AshIcons.Get(actionIcon, AshPalette.TextPrimary, 16);
            AshTheme.MakePrimary(btn);
            if (onAction != null) btn.Pressed += () => onAction();
            // The button sits in its own centered HBoxContainer so it keeps its natural width
            // instead of filling the VBox horizontally.
            var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            row.AddChild(btn);
            stack.AddChild(row);
        }

        if (!string.IsNullOrWhiteSpace(secondaryText))
        {
            var btn2 = new Button { Text = secondaryText, Flat = true };
            btn2.AddThemeColorOverride("font_color", AshPalette.TextMuted);
            btn2.AddThemeColorOverride("font_hover_color", AshPalette.TextPrimary);
            if (onSecondary != null) btn2.Pressed += () => onSecondary();
            var row2 = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            row2.AddChild(btn2);
            stack.AddChild(row2);
        }

        return anchor;
    }
}
