using System.IO;
using Godot;

namespace RenriMex.Shared.Theme;

/// <summary>Static helpers that produce Ash-styled Godot <see cref="StyleBoxFlat"/>s and the Godot theme.</summary>
public static partial class AshTheme
{
    // ---- Typography --------------------------------------------------------
    // One scale for the whole app. Every call site points at one of these constants so
    // the type in the app always lands on a scale step.
    /// <summary>Page titles.</summary>
    public const int FontSizeH1 = 30;
    /// <summary>Section and heading titles.</summary>
    public const int FontSizeH2 = 22;
    /// <summary>Default UI text, button labels, row content.</summary>
    public const int FontSizeBody = 16;
    /// <summary>Form labels, row captions, secondary text.</summary>
    public const int FontSizeSmall = 14;
    /// <summary>Section eyebrows, chips, tags and micro-labels.</summary>
    public const int FontSizeTiny = 12;
    // Spacing constants, tuned for a 1080p window.

    /// <summary>Tight gap: inside a chip, between an icon and its caption.</summary>
    public const int SpacingXS = 4;
    /// <summary>Small gap: between related controls in a cluster.</summary>
    public const int SpacingS = 8;
    /// <summary>Medium gap: between groups within one panel or toolbar.</summary>
    public const int SpacingM = 14;
    /// <summary>Large gap: page gutters and readout sides.</summary>
    public const int SpacingL = 20;
    /// <summary>Extra-large gap: between unrelated panels.</summary>
    public const int SpacingXL = 28;

    /// <summary>Corner radius for small controls.</summary>
    public const int RadiusS = 6;
    /// <summary>Corner radius for inputs and dropdowns.</summary>
    public const int RadiusM = 8;
    /// <summary>Corner radius for panels, cards and dialogs.</summary>
    public const int RadiusL = 11;

    // UI font cache.
    private static Font _uiFont;        // default body text
    private static Font _uiFontSemi;    // headings / field labels
    private static Font _uiFontMedium;  // controls
    private static Font _uiFontTabular; // numeric readouts (tabular figures)
    private static Font _displayFont;   // display face for headings
    private static Font _trackedFont;   // tracked face for section kickers

    /// <summary>The UI face with tabular figures, loaded once and cached.</summary>
    public static Font TabularFont => _uiFontTabular ??= AshFonts.Tabular(400);

    /// <summary>The primary UI font instance at <paramref name="wght"/>.</summary>
    public static Font FontAtWeight(int wght) => AshFonts.Weight(wght);

    /// <summary>Adds the scoped Label type variations the screens use: section heads and
    /// eyebrows, field labels, readouts and headings.</summary>
    public static void HeadingAndLabelVariations(Godot.Theme t)
    {
        // These are looked up once per call and shared across variations, so each variation that
        // uses the same face gets the same instance.
        Font tracked = AshFonts.Tracked(500);
        Font display = AshFonts.DisplayAt(700);
        Font readout = AshFonts.Weight(600);

        t.SetTypeVariation("SectionHeader", "Label");
        // The tracked face is preferred and the 600-weight face is the fallback. If both are null
        // the variation keeps the inherited Label font, and size and colour still apply.
        if (tracked != null) t.SetFont("font", "SectionHeader", tracked);
        else if (readout != null) t.SetFont("font", "SectionHeader", readout);
        t.SetFontSize("font_size", "SectionHeader", FontSizeTiny);
        t.SetColor("font_color", "SectionHeader", AshPalette.TextMuted);

        t.SetTypeVariation("Eyebrow", "Label");
        if (tracked != null) t.SetFont("font", "Eyebrow", tracked);
        else if (readout != null) t.SetFont("font", "Eyebrow", readout);
        t.SetFontSize("font_size", "Eyebrow", FontSizeTiny);
        t.SetColor("font_color", "Eyebrow", AshPalette.TextDim);

        t.SetTypeVariation("FieldLabel", "Label");
        // FieldLabel and Readout have no fallback, so a null readout font leaves them on the
        // inherited font.
        if (readout != null) t.SetFont("font", "FieldLabel", readout);
        t.SetFontSize("font_size", "FieldLabel", FontSizeSmall);
        t.SetColor("font_color", "FieldLabel", AshPalette.TextMuted);

        t.SetTypeVariation("Readout", "Label");
        if (readout != null) t.SetFont("font", "Readout", readout);
        t.SetFontSize("font_size", "Readout", FontSizeSmall);
        t.SetColor("font_color", "Readout", AshPalette.TextSecondary);

        t.SetTypeVariation("Heading", "Label");
        if (display != null) t.SetFont("font", "Heading", display);
        else if (readout != null) t.SetFont("font", "Heading", readout);
        t.SetFontSize("font_size", "Heading", FontSizeH2);
        t.SetColor("font_color", "Heading", AshPalette.TextPrimary);
    }

    /// <summary>The shared title-band recipe: a horizontal accent-to-dark gradient a heading
    /// sits on.</summary>
    public static StyleBoxTexture AccentHeaderBox()
    {
        Gradient grad = new();
        grad.SetColor(0, AshPalette.AccentDeep);
        grad.SetColor(1, AshPalette.SurfaceDark);
        // Fill runs from x=0 to x=1 at y=0, so the gradient is horizontal. 256x16 is enough
        // because the style box stretches it.
        GradientTexture2D tex = new() { Gradient = grad, Width = 256, Height = 16,
            FillFrom = new Vector2(0f, 0f), FillTo = new Vector2(1f, 0f) };
        return new StyleBoxTexture { Texture = tex };
    }

    /// <summary>The shared panel base: a top-lighter to bottom-deeper shade gradient over the
    /// dark background, modulated by <paramref name="brightness"/>.</summary>
    public static StyleBoxTexture PanelBaseBox(float brightness = 1f)
    {
        Color bg = AshPalette.BackgroundDark;
        return new StyleBoxTexture
        {
            Texture = ChromeGradient(bg.Lightened(0.035f), bg, false),
            ModulateColor = new Color(brightness, brightness, brightness, 1f)
        };
    }

    /// <summary>Bottom menu strip background: rounded dark surface, hairline border and a soft shadow.</summary>
    public static StyleBoxFlat DockBarBox()
    {
        StyleBoxFlat sb = Box(AshPalette.SurfaceDark, RadiusL, AshPalette.BorderSubtle, 1, 0, 0);
        sb.ShadowColor = new Color(0, 0, 0, 0.45f);
        sb.ShadowSize = 10;
        sb.ShadowOffset = new Vector2(0f, 3f);
        return sb;
    }
    /// <summary>Column frame inside the bottom menu strip (one per menu).</summary>
    public static StyleBoxFlat DockColumnBox() => Box(AshPalette.SurfaceRaised, RadiusM, AshPalette.BorderSubtle, 1, 0, 0);
    /// <summary>Column header / item bar; the active one carries an accent bar on its left edge.</summary>
    public static StyleBoxFlat DockColumnHeaderBox(bool active)
    {
        if (active)
        {
            StyleBoxFlat s = new() { BgColor = AshPalette.SurfaceRaised };
            // Only the left border has width, so BorderColor draws only the accent bar. This box
            // is built by hand because Box sets all four borders.
            s.SetCornerRadiusAll(RadiusM); s.BorderWidthLeft = 3; s.BorderColor = AshPalette.Accent;
            s.ContentMarginLeft = 10; s.ContentMarginRight = 10; s.ContentMarginTop = 6; s.ContentMarginBottom = 6;
            return s;
        }
        // Inactive headers keep the 10/6 padding used by the active one, so the label does not
        // shift when the state changes.
        return Box(AshPalette.SurfaceDark, RadiusM, AshPalette.BorderSubtle, 1, 10, 6);
    }

    /// <summary>Card frame: raised surface, hairline border and one shadow value.</summary>
    public static StyleBoxFlat CardBox()
    {
        StyleBoxFlat sb = Box(AshPalette.SurfaceRaised, RadiusL, AshPalette.BorderSubtle, 1, 0, 0);
        sb.ShadowColor = new Color(0, 0, 0, 0.42f);
        sb.ShadowSize = 10;
        sb.ShadowOffset = new Vector2(0f, 3f);
        return sb;
    }

    /// <summary>A card's header strip: rounded top corners and a hairline under it.</summary>
    public static StyleBoxFlat CardHeaderBox()
    {
        StyleBoxFlat sb = new()
        {
            BgColor = Color.FromHtml("#2a2125"),
            CornerRadiusTopLeft = RadiusL,
            CornerRadiusTopRight = RadiusL,
            BorderWidthBottom = 1,
            BorderColor = AshPalette.BorderSubtle,
            ContentMarginLeft = 12, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6
        };
        return sb;
    }

    /// <summary>Title bar of detached dockable panels: the same header strip the windows use.</summary>
    public static StyleBox DockTitleBarBox() => HeaderStripBox();

    // StyleBoxTexture view over a ready ImageTexture.
    private static StyleBoxTexture Chrome(ImageTexture tex)
        => new() { Texture = tex, TextureMarginTop = 1, TextureMarginBottom = 1 };

    /// <summary>Anti-aliased circle mask: the outer ring in <paramref name="rim"/>, the inside in
    /// <paramref name="fill"/>.</summary>
    private static ImageTexture Dot(int d, Color fill, Color rim)
    {
        Image img = Image.CreateEmpty(d, d, false, Image.Format.Rgba8);
        // Coverage is measured from pixel centres, so x + 0.5 samples the middle of each pixel.
        // With d = 16, c = 8 and r = 6.8, the outer 1.2px band takes the rim colour.
        float c = d / 2f, r = c - 1.2f;
        for (int y = 0; y < d; y++) for (int x = 0; x < d; x++)
        {
            float dist = new Vector2(x + 0.5f - c, y + 0.5f - c).Length();
            // Pixels past the circle are written fully transparent. The image starts empty, and
            // this makes the corners explicit.
            if (dist > c) { img.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }
            Color k = dist > r ? rim : fill;
            // Alpha fades linearly over the last pixel inside the edge. A pixel 7.5 from the
            // centre keeps half its colour alpha, and one at 7 or less keeps all of it, which
            // smooths the edge without supersampling.
            img.SetPixel(x, y, new Color(k, k.A * Mathf.Clamp(c - dist, 0f, 1f)));
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>A 64px vertical color gradient, optionally with a lit top rim and/or a colored
    /// bottom edge. Stretched over the strip region, so one image serves any strip height.</summary>
    private static ImageTexture ChromeGradient(Color top, Color bottom, bool rim = false, Color? edge = null)
    {
        // The image is only one pixel wide because the texture is stretched. Width adds nothing to
        // a vertical gradient.
        Image img = Image.CreateEmpty(1, 64, false, Image.Format.Rgba8);
        // Dividing by 63 rather than 64 makes the last row reach exactly the bottom colour, so row
        // 0 is top and row 63 is bottom.
        for (int y = 0; y < 64; y++) img.SetPixel(0, y, top.Lerp(bottom, y / 63f));
        // The rim and edge are written after the gradient, so they overwrite its first and last
        // rows. The order matters.
        if (rim) img.SetPixel(0, 0, top.Lerp(Colors.White, 0.22f));   // lit glass rim
        if (edge is { } e) img.SetPixel(0, 63, e);
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Overrides a Button's normal/hover/pressed/focus styles with the crimson primary-button look.</summary>
    public static void MakePrimary(Button button)
    {
        // A null button returns without doing anything, so callers can pass optional controls.
        if (button == null) return;
        // Glow ring: the accent at low alpha around the border.
        StyleBoxFlat normal = PrimaryBox(AshPalette.Accent, AshPalette.AccentHover);
        StyleBoxFlat hover = PrimaryBox(AshPalette.AccentHover, Colors.White);
        // Pressed: deeper fill, no glow ring.
        StyleBoxFlat pressed = Box(AshPalette.AccentRedDark, RadiusS, AshPalette.Accent, 1, 18, 2);
        StyleBoxFlat focus = PrimaryBox(AshPalette.Accent, Colors.White);
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeStyleboxOverride("focus", focus);
        button.AddThemeColorOverride("font_color", Colors.White);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", Colors.White);
    }

    private static StyleBoxFlat PrimaryBox(Color bg, Color border)
    {
        StyleBoxFlat sb = Box(bg, RadiusS, border, 1, 18, 2);
        Color c = AshPalette.Accent;
        // The glow uses the accent colour whatever fill or border is passed in. A zero offset
        // makes it an even ring, not a drop shadow.
        sb.ShadowColor = new Color(c.R, c.G, c.B, 0.45f);  // glow ring (primary glow)
        sb.ShadowSize = 9;
        sb.ShadowOffset = Vector2.Zero;
        return sb;
    }

    /// <summary>Builds a flat rounded <see cref="StyleBoxFlat"/> with consistent content margins.</summary>
    private static StyleBoxFlat Box(Color bg, int radius, Color? border = null, int borderW = 0, int padX = 8, int padY = 6)
    {
        StyleBoxFlat sb = new() { BgColor = bg };
        sb.SetCornerRadiusAll(radius);
        sb.ContentMarginLeft = padX; sb.ContentMarginRight = padX; sb.ContentMarginTop = padY; sb.ContentMarginBottom = padY;
        // The border is applied only when a colour is given and the width is positive. Either
        // missing gives a borderless box.
        if (border is { } b && borderW > 0)
        {
            sb.SetBorderWidthAll(borderW);
            sb.BorderColor = b;
        }
        return sb;
    }

    /// <summary>Loads a font file at runtime, or null if the file is missing (caller falls back to default).</summary>
    private static Font TryLoadFont(string windowsPath)
    {
        try
        {
            // Checking existence first avoids a load attempt on a missing path. Any exception also
            // becomes null, so a missing font never stops theme construction.
            if (!File.Exists(windowsPath)) return null;
            FontFile ff = new();
            // FontFile.LoadDynamicFont returns Godot.Error; null on failure so
            // the caller falls back to the default theme font.
            return ff.LoadDynamicFont(windowsPath) == Error.Ok ? ff : null;
        }
        catch { return null; }
    }

    /// <summary>Style a Button as a line-style action button: dark face with a hairline border
    /// that turns crimson on hover and press.</summary>
    public static void StyleButton(Button btn)
    {
        if (btn == null) return;
        btn.AddThemeFontSizeOverride("font_size", FontSizeBody);
        StyleBoxFlat normal = new()
        {
            BgColor = AshPalette.SurfaceDark,
            CornerRadiusTopLeft = RadiusS,
            CornerRadiusTopRight = RadiusS,
            CornerRadiusBottomLeft = RadiusS,
            CornerRadiusBottomRight = RadiusS,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = AshPalette.BorderSubtle
        };
        btn.AddThemeStyleboxOverride("normal", normal);
        // Hover: the border turns to the accent over a faint warm wash.
        StyleBoxFlat hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(0.10f, 0.06f, 0.07f, 1f);
        hover.BorderColor = AshPalette.Accent;
        btn.AddThemeStyleboxOverride("hover", hover);
        StyleBoxFlat pressed = (StyleBoxFlat)normal.Duplicate();
        pressed.BgColor = AshPalette.AccentRedDark;
        pressed.BorderColor = AshPalette.Accent;
        btn.AddThemeStyleboxOverride("pressed", pressed);
        btn.AddThemeColorOverride("font_color", AshPalette.TextPrimary);
        btn.AddThemeColorOverride("font_hover_color", AshPalette.TextPrimary);
        btn.AddThemeColorOverride("font_pressed_color", Colors.White);
    }

    // Shared state-color constants (state-color language)
    private static readonly Color Transparent = new(0, 0, 0, 0);
    private static readonly Color HoverTint = Color.FromHtml("#241c20");
    private static readonly Color SelectTint = Color.FromHtml("#2c1d22");

    // The theme-wide focus ring color.
    private static readonly Color FocusRing = AshPalette.Accent;

    // Control faces: a rounded fill with a hairline border, either with a dark drop shadow
    // or with an accent glow ring.
    internal static StyleBoxFlat FaceBox(Color bg, Color border, int shadow, float shadowA)
    {
        // The horizontal padding reuses FontSizeBody (16) as a pixel value. Changing the body font
        // size also changes this padding.
        StyleBoxFlat sb = Box(bg, RadiusM, border, 1, FontSizeBody, 3);
        sb.ShadowColor = new Color(0, 0, 0, shadowA);
        sb.ShadowSize = shadow;
        sb.ShadowOffset = new Vector2(0f, 1f);
        return sb;
    }
    internal static StyleBoxFlat FaceGlowBox(Color bg, Color border)
    {
        StyleBoxFlat sb = Box(bg, RadiusM, border, 1, 18, 3);
        // Only the alpha is replaced. The accent hue at 0.34 gives the focus-style glow.
        sb.ShadowColor = new Color(AshPalette.Accent, 0.34f);
        sb.ShadowSize = 8; sb.ShadowOffset = Vector2.Zero;
        return sb;
    }
}
