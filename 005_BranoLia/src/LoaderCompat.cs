/*
 * Reads the loader's compatibility JSON from the game's data folder into a Report. A null folder,
 * a missing file or any exception while reading or parsing gives the defaults: absent, compatible,
 * zero unresolved, "unknown".
 */
using System.IO;
using System.Text.Json;

namespace BranoLia;

/// <summary>What the loader's last game run found about this game build (<c>ashloader.compat.json</c> in the game's data folder).</summary>
public static class LoaderCompat
{
    public readonly record struct Report(bool Present, bool Compatible, int UnresolvedCount, string Generation);

    public static Report Read(string? gameDir)
    {
        try
        {
            string file = Path.Combine(gameDir ?? "", ModLoaderPatcher.DataFolderName, "ashloader.compat.json");
            if (gameDir == null || !File.Exists(file)) return new Report(false, true, 0, "unknown");
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var r = doc.RootElement;
            // Only a literal JSON true counts as compatible, a missing or non-Int32 count gives 0,
            // and a null generation gives "unknown".
            return new Report(true,
                r.TryGetProperty("compatible", out var c) && c.ValueKind == JsonValueKind.True,
                r.TryGetProperty("unresolvedCount", out var n) && n.TryGetInt32(out int count) ? count : 0,
                r.TryGetProperty("entityLayerGeneration", out var g) ? g.GetString() ?? "unknown" : "unknown");
        }
        catch { return new Report(false, true, 0, "unknown"); }
    }
}
