using Godot;

namespace RenriMex.Shared.Theme;

public static partial class AshTheme
{
    /// <summary>The header strip the windows use: a lit-rim vertical gradient with a hairline bottom edge.</summary>
    public static StyleBox HeaderStripBox()
        => Chrome(ChromeGradient(AshPalette.SurfaceRaised, AshPalette.SurfaceDark, rim: true, edge: AshPalette.BorderSubtle));
}
