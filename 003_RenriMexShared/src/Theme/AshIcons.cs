using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot;

namespace RenriMex.Shared.Theme;

/// <summary>
/// Vendored icon set — Lucide glyphs shipped as embedded SVG resources, so every
/// Godot Ash tool shares one icon language.
/// </summary>
/// <remarks>
/// <para>
/// The SVGs are rasterised at the requested pixel size with the stroke width
/// rewritten, lazily, and cached per (glyph, size, tint) — an icon is
/// SVG-parsed once per variant, not once per frame.
/// Each SVG is NAMED for its Lucide glyph ("pencil", "eraser", …); the
/// <see cref="Semantic"/> table maps the semantic names callers ask for onto
/// those glyph assets, so swapping a glyph is one constant, not many call sites.
/// </para>
/// </remarks>
public static class AshIcons
{
    /// <summary>Stroke width that replaces Lucide's default 2px stroke before rasterising.</summary>
    public const float StrokeWidth = 1.75f;

    /// <summary>
    /// The semantic glyph names callers ask for. The KEYS are the operations; the
    /// VALUES are Lucide names, because the vendored SVGs are named for what
    /// THEY draw, not for the operation the caller performs. Names not in the
    /// table are looked up as glyph names directly.
    /// </summary>
    private static readonly Dictionary<string, string> Semantic = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["clear"] = "eraser", ["add"] = "plus",
        ["open"] = "folder-open", ["export"] = "upload",
        ["save"] = "save", ["new"] = "file-plus",
        ["test"] = "flask-conical", ["search"] = "search", ["delete"] = "trash-2",
        ["undo"] = "undo-2", ["import"] = "download", ["generate"] = "sparkles", ["cancel"] = "x",
        ["validate"] = "shield-check", ["run"] = "play", ["stop"] = "square",
        ["refresh"] = "refresh-cw",
        ["load"] = "folder-input", ["apply"] = "check", ["remove"] = "minus",
        ["redo"] = "redo-2", ["settings"] = "sliders-horizontal", ["publish"] = "cloud-upload",
        ["preview"] = "eye", ["merge"] = "git-merge", ["group"] = "group",
        ["edit"] = "pencil", ["browse"] = "ellipsis",
        ["layers"] = "layers", ["play"] = "play",
    };

    /// <summary>Glyph file name → raw SVG markup. Populated once, on first <see cref="Get(string, Color, int)"/>.</summary>
    private static readonly Dictionary<string, string> Sources = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Set before the scan loop, so a scan runs once per process and resources that failed to read
    /// are not retried.
    /// </summary>
    private static bool _scanned;

    /// <summary>(glyph, px, tint RGBA32) → rasterised texture.</summary>
    /// <remarks>
    /// Keyed on the tint's RGBA32 value rather than the Color itself, so equal
    /// colours share one entry.
    /// </remarks>
    private static readonly Dictionary<(string Name, int Px, uint Rgba), ImageTexture> Cache = new Dictionary<(string Name, int Px, uint Rgba), ImageTexture>();

    private static string Resolve(string name) => Semantic.TryGetValue(name, out string glyph) ? glyph : name;

    /// <summary>Every glyph name found in the embedded resources.</summary>
    public static IEnumerable<string> Names { get { Scan(); return Sources.Keys; } }

    /// <summary>
    /// An RenriMex glyph, tinted and rasterised at <paramref name="px"/>,
    /// or null when the name is unknown or the SVG will not parse — callers
    /// treat a missing icon as decorative, never as an error.
    /// </summary>
    public static Texture2D Get(string name, Color tint, int px = 18)
    {
        Scan();
        // Semantic names are resolved first; a name missing from the table is tried directly as a
        // glyph name.
        if (!Sources.TryGetValue(Resolve(name), out string template))
        {
            return null;
        }
        (string Name, int Px, uint Rgba) key = (Resolve(name), px, tint.ToRgba32());
        if (Cache.TryGetValue(key, out ImageTexture cached))
        {
            return cached;
        }
        try
        {
            // Alpha is dropped from the SVG colour but is still part of the cache key, so tints
            // differing only in alpha each rasterise their own texture.
            string colour = "#" + tint.ToHtml(false);
            string svg = template
                .Replace("currentColor", colour)
                .Replace("stroke-width=\"2\"", "stroke-width=\"" + StrokeWidth.ToString(CultureInfo.InvariantCulture) + "\"");
            var img = new Image();
            // The scale maps the viewBox onto the requested pixel size. Example: 18 px on a
            // 24-wide viewBox gives scale 0.75.
            if (img.LoadSvgFromString(svg, px / ViewBoxWidth(svg)) != Error.Ok)
            {
                // A failed parse is not cached, so each call for that variant tries again.
                return null;
            }
            var tex = ImageTexture.CreateFromImage(img);
            Cache[key] = tex;
            return tex;
        }
        catch (Exception ex)
        {
            GD.PushWarning("[AshIcons] " + name + " failed to rasterise: " + ex.Message);
            return null;
        }
    }

    /// <summary>Convenience: tint with <see cref="AshPalette.TextPrimary"/>.</summary>
    public static Texture2D Get(string name, int px = 18) => Get(name, AshPalette.TextPrimary, px);

    /// <summary>Declared width of the svg's viewBox (24 when absent or unreadable).</summary>
    private static float ViewBoxWidth(string svg)
    {
        Match m = Regex.Match(svg, @"viewBox\s*=\s*""\s*[-\d.]+\s+[-\d.]+\s+([\d.]+)");
        // The capture accepts only an unsigned width; a missing, unparsable or zero width falls
        // back to 24.
        return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float w) && w > 0f ? w : 24f;
    }

    /// <summary>
    /// Find every embedded .svg resource, whatever the folder layout, and
    /// register it under its base file name.
    /// </summary>
    private static void Scan()
    {
        if (_scanned)
        {
            return;
        }
        // Set before scanning, so a failure part-way leaves a partial table that is never
        // rescanned.
        _scanned = true;
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames())
        {
            if (!res.EndsWith(".svg", StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                using Stream s = asm.GetManifestResourceStream(res);
                if (s == null)
                {
                    continue;
                }
                using var r = new StreamReader(s);

                // The resource name is the dotted project-relative path; the glyph name is its last segment.
                string baseName = res.Substring(0, res.Length - ".svg".Length);
                // The resource name uses dots as separators, so a glyph file name that itself
                // contains a dot would keep only the part after its last dot.
                int prefix = baseName.LastIndexOf('.');
                // A later resource with the same base name replaces the earlier one.
                Sources[prefix < 0 ? baseName : baseName.Substring(prefix + 1)] = r.ReadToEnd();
            }
            catch
            {
                // Resource stream unreadable — never fatal, icons are decorative.
            }
        }
    }
}
