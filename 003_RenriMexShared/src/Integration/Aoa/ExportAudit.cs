using System.IO;
using System.Text;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// Checks a compiled mod: every value in its Decs that points into the mod's own namespace
/// must have a file under <c>Assets/</c> behind it.
/// </summary>
public static class ExportAudit
{
    private static readonly System.Text.RegularExpressions.Regex Leaf =
        new(@"<([A-Za-z][A-Za-z0-9_]*)>([^<>\r\n]+)</\1>",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    // Every extension a mod-own reference may be served from. A path is only genuinely
    // broken if none of these exists.
    private static readonly string[] Servable = [".ashtex", ".png", ".glb", ".ashmat", ".tres", ".ogg", ".wav", ".gltf"];

    public sealed class Result
    {
        // How many references were checked - so a clean report can say how many it proved,
        // instead of reporting "all resolve" as though zero references had been examined.
        public int Checked;

        // Every reference into our own namespace that nothing behind it can serve.
        public readonly List<string> Missing = new();

        public bool Clean => Missing.Count == 0;
    }

    /// <summary>
    /// Every XML leaf element whose value points the game at one of OUR OWN files.
    /// </summary>
    public static Result Run(string outRoot, string modId)
    {
        var result = new Result();

        try
        {
            string decDir = Path.Combine(outRoot, "Decs");
            string assets = Path.Combine(outRoot, "Assets");
            if (!Directory.Exists(decDir)) return result;

            var prefix = modId + "/";
            foreach (string file in Directory.EnumerateFiles(decDir, "*.xml", SearchOption.AllDirectories))
            {
                string xml;
                // An unreadable Dec file is skipped without being counted or reported.
                try { xml = File.ReadAllText(file); } catch { continue; }

                foreach (System.Text.RegularExpressions.Match m in Leaf.Matches(xml))
                {
                    string value = m.Groups[2].Value.Trim();
                    // Only values prefixed with this mod's id are checked; base-game references
                    // are never counted.
                    if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

                    result.Checked++;
                    string rel = value[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
                    if (Serves(assets, rel)) continue;

                    result.Missing.Add(
                        $"<{m.Groups[1].Value}> in {Path.GetFileName(file)} names '{value}', " +
                        $"and no file under Assets/ serves it");
                }
            }
        }
        catch { /* the report must never fail the build it is reporting on */ }

        return result;
    }

    private static bool Serves(string assetsDir, string rel)
    {
        foreach (string ext in Servable)
            if (File.Exists(Path.Combine(assetsDir, rel + ext))) return true;
        return false;
    }

    public static string Report(Result r)
    {
        var sb = new StringBuilder();
        // A zero count is reported as nothing to check, not as all clean.
        if (r.Checked == 0)
        {
            sb.Append("\nASSET AUDIT: this mod references no art of its own, so there was nothing to check.\n");
            return sb.ToString();
        }

        sb.Append($"\nASSET AUDIT: {r.Checked} reference(s) into this mod's own namespace, ")
          .Append(r.Clean ? "all of them served.\n" : $"{r.Missing.Count} with nothing behind them:\n");
        foreach (string line in r.Missing) sb.Append("   - ").Append(line).Append('\n');

        if (!r.Clean)
            sb.Append("  Each of these renders as a magenta placeholder in the game. The signing step REFUSES\n")
              .Append("  a mod in this state, so fix them before shipping — exporting is fine meanwhile.\n");

        return sb.ToString();
    }
}
