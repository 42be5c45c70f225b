using Godot;

namespace RenriMex.Shared.Theme;

/// <summary>
/// The RenriMex colour palette shared by every Godot tool: dark warm-grey
/// surfaces, a forge-red accent, light text steps and state colours.
/// </summary>
public static class AshPalette
{
    // ---- surfaces ----

    /// <summary>Window / app background.</summary>
    public static readonly Color BackgroundDark = Color.FromHtml("#100c0e");

    /// <summary>Panel / dialog surface.</summary>
    public static readonly Color SurfaceDark = Color.FromHtml("#181215");

    /// <summary>Raised / hover surface.</summary>
    public static readonly Color SurfaceRaised = Color.FromHtml("#221a1d");

    /// <summary>Input field surface.</summary>
    public static readonly Color SurfaceInput = Color.FromHtml("#0f0b0d");

    /// <summary>Panel borders and dividers.</summary>
    public static readonly Color BorderSubtle = Color.FromHtml("#3a2c31");

    /// <summary>Page background behind the panels — darker than the window background.</summary>
    public static readonly Color PageDark = Color.FromHtml("#0a0709");

    /// <summary>Quiet line tone — rules, guides and unfilled tracks.</summary>
    public static readonly Color LineQuiet = Color.FromHtml("#2a2024");

    // ---- accent (forge red) ----

    /// <summary>Primary action colour — the forge red.</summary>
    public static readonly Color Accent = Color.FromHtml("#e23b4e");

    /// <summary>Hover accent.</summary>
    public static readonly Color AccentHover = Color.FromHtml("#f15768");

    /// <summary>Darker accent red.</summary>
    public static readonly Color AccentRedDark = Color.FromHtml("#a42836");

    /// <summary>Deepest accent red.</summary>
    public static readonly Color AccentDeep = Color.FromHtml("#4c1a22");

    // ---- text ----

    /// <summary>Primary text.</summary>
    public static readonly Color TextPrimary = Color.FromHtml("#f1eced");

    /// <summary>Secondary text.</summary>
    public static readonly Color TextSecondary = Color.FromHtml("#c9c0c3");

    /// <summary>Muted text.</summary>
    public static readonly Color TextMuted = Color.FromHtml("#9b9094");

    /// <summary>Dim text — hints and captions.</summary>
    public static readonly Color TextDim = Color.FromHtml("#6f6469");

    // ---- state ----

    /// <summary>Success state.</summary>
    public static readonly Color SuccessGreen = Color.FromHtml("#5fb87a");

    /// <summary>Warning state.</summary>
    public static readonly Color WarningOrange = Color.FromHtml("#e0b84a");

    /// <summary>Error state.</summary>
    public static readonly Color ErrorRed = Color.FromHtml("#e8493f");

    /// <summary><see cref="Accent"/> as an HTML hex string without alpha.</summary>
    public static readonly string AccentHex = Accent.ToHtml(false);

    /// <summary><see cref="TextMuted"/> as an HTML hex string without alpha.</summary>
    public static readonly string MutedHex = TextMuted.ToHtml(false);
}
