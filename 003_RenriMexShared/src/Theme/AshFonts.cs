using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Godot;

namespace RenriMex.Shared.Theme;

/// <summary>
/// Godot RenriMex fonts — three vendored OFL faces:
///   IBM Plex Sans (body)
///   IBM Plex Mono (readouts)
///   Archivo       (display)
///
/// The TTFs ship as embedded resources. Godot's <c>LoadDynamicFont</c> wants a
/// <i>path</i>, so each face is unpacked once into the per-user cache dir and then
/// loaded.
/// </summary>
public static class AshFonts
{
    private const string SansFile = "IBMPlexSans-VF.ttf";
    private const string MonoFile = "IBMPlexMono-Regular.ttf";
    private const string DisplayFile = "Archivo-VF.ttf";

    private static FontFile _sans;
    private static FontFile _mono;
    private static FontFile _display;
    private static bool _tried;

    /// <summary>Body / UI sans, or null when the faces could not be loaded.</summary>
    public static FontFile Sans { get { Ensure(); return _sans; } }

    /// <summary>Monospace readout face, or null when it could not be loaded.</summary>
    public static FontFile Mono { get { Ensure(); return _mono; } }

    /// <summary>Display face (Archivo), or null when it could not be loaded.</summary>
    public static FontFile Display { get { Ensure(); return _display; } }

    /// <summary>
    /// The display face at an explicit weight — Archivo is variable, so the
    /// weight drives the wght axis directly.
    /// </summary>
    public static Font DisplayAt(int wght)
    {
        Ensure();
        if (_display == null)
        {
            return null;
        }
        var v = new FontVariation
        {
            BaseFont = _display,
        };
        v.SetVariationOpentype(new Godot.Collections.Dictionary { { "wght", wght } });
        return v;
    }

    /// <summary>
    /// The mono face with one glyph of extra spacing, applied as a FontVariation
    /// on the mono base at the given weight.
    /// </summary>
    public static Font Tracked(int wght = 500)
    {
        Ensure();
        if (_mono == null)
        {
            return null;
        }
        var v = new FontVariation
        {
            BaseFont = _mono,
            SpacingGlyph = 1,
        };
        v.SetVariationOpentype(new Godot.Collections.Dictionary { { "wght", wght } });
        return v;
    }

    /// <summary>True when the vendored faces loaded successfully.</summary>
    public static bool Available { get { Ensure(); return _sans != null; } }

    /// <summary>The body sans at an explicit weight — the same variable-axis move <see cref="DisplayAt"/> makes for Archivo. Null when the faces did not load.</summary>
    public static Font Weight(int wght)
    {
        Ensure();
        if (_sans == null)
        {
            return null;
        }
        var v = new FontVariation { BaseFont = _sans };
        v.SetVariationOpentype(new Godot.Collections.Dictionary { { "wght", wght } });
        return v;
    }

    /// <summary>The sans face with the OpenType tabular-numerals feature on — keeps number columns aligned.</summary>
    public static Font Tabular(int wght = 400)
    {
        Ensure();
        if (_sans == null)
        {
            return null;
        }
        var v = new FontVariation { BaseFont = _sans };
        v.SetVariationOpentype(new Godot.Collections.Dictionary { { "wght", wght } });
        v.OpentypeFeatures = new Godot.Collections.Dictionary { { "tnum", 1 } };
        return v;
    }

    private static void Ensure()
    {
        if (_tried)
        {
            return;
        }
        // Set before loading, so a failed load is never retried; every later call sees the same
        // null faces.
        _tried = true;
        try
        {
            string cacheDir = CacheDir();
            // CreateDirectory does nothing when the folder exists, so this is fine on every start.
            Directory.CreateDirectory(cacheDir);
            _sans = Load(SansFile, Path.Combine(cacheDir, SansFile));
            _mono = Load(MonoFile, Path.Combine(cacheDir, MonoFile));
            _display = Load(DisplayFile, Path.Combine(cacheDir, DisplayFile));
        }
        catch (System.Exception ex)
        {
            GD.PushWarning("[AshFonts] vendored faces unavailable, falling back: " + ex.Message);
            _display = null;
            _mono = null;
            _sans = null;
        }
    }

    /// <summary>Per-user cache dir the embedded fonts are unpacked into.</summary>
    private static string CacheDir()
    {
        string baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrEmpty(baseDir))
        {
            // An empty LocalApplicationData path falls back to the temp folder.
            baseDir = Path.GetTempPath();
        }
        return Path.Combine(baseDir, "RenriMex", "fonts");
    }

    /// <summary>
    /// Load one vendored TTF: export the embedded resource to <paramref name="path"/>
    /// (re-exported only when the on-disk copy is missing or a different size), then
    /// hand Godot the file.
    /// </summary>
    private static FontFile Load(string fileName, string path)
    {
        Assembly asm = Assembly.GetExecutingAssembly();

        // The resource name carries the project path in front of the file name,
        // so the key is found by suffix rather than by exact match.
        string resourceName = null;
        foreach (string candidate in asm.GetManifestResourceNames())
        {
            // The first resource whose name ends in the file name wins, so two embedded files with
            // the same name would load only the first.
            if (candidate.EndsWith(fileName, System.StringComparison.Ordinal))
            {
                resourceName = candidate;
                break;
            }
        }
        if (resourceName == null)
        {
            GD.PushWarning("[AshFonts] no embedded resource ending in " + fileName +
                " — available: " + string.Join(", ", asm.GetManifestResourceNames()));
            return null;
        }
        using Stream src = asm.GetManifestResourceStream(resourceName);
        if (src == null)
        {
            GD.PushWarning("[AshFonts] stream unavailable for " + resourceName);
            return null;
        }
        // Equal size is the only freshness test; a changed font of the same byte length would not
        // be exported again.
        if (!File.Exists(path) || new FileInfo(path).Length != src.Length)
        {
            using FileStream dst = File.Create(path);
            src.CopyTo(dst);
        }
        var font = new FontFile();
        // A face that fails to load returns null, the same as a missing resource.
        return font.LoadDynamicFont(path) == Error.Ok ? font : null;
    }
}
