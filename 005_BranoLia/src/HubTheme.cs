using Godot;
using RenriMex.Shared.Theme;

namespace BranoLia;

/// <summary>The Hub's colours and its two style boxes, on the shared Ash palette.</summary>
public static class HubTheme
{
    public static readonly Color Bg = AshPalette.BackgroundDark;
    public static readonly Color Surface = AshPalette.SurfaceDark;
    public static readonly Color SurfaceRaised = AshPalette.SurfaceRaised;
    public static readonly Color Border = AshPalette.BorderSubtle;
    public static readonly Color Accent = AshPalette.Accent;
    public static readonly Color AccentDim = AshPalette.AccentDeep;
    public static readonly Color TextPrimary = AshPalette.TextPrimary;
    public static readonly Color TextMuted = AshPalette.TextMuted;

    /// <summary>A card frame; a locked card sits flat on the page with a dim border.</summary>
    public static StyleBoxFlat Card(bool locked = false)
    {
        var sb = AshTheme.CardBox();
        sb.SetContentMarginAll(16);
        if (locked) { sb.BgColor = Surface; sb.BorderColor = AshPalette.LineQuiet; sb.ShadowSize = 0; }
        return sb;
    }

    /// <summary>A small rounded pill behind a label.</summary>
    public static StyleBox Chip(Color bg)
    {
        var sb = new StyleBoxFlat { BgColor = bg };
        sb.SetCornerRadiusAll(AshTheme.RadiusS);
        sb.ContentMarginLeft = sb.ContentMarginRight = 10;
        sb.ContentMarginTop = sb.ContentMarginBottom = 4;
        return sb;
    }
}
