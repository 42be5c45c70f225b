using System.IO;
using System.Xml.Linq;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// A definition as read out of the game's Decs, with the art it points at.
/// </summary>
public sealed class GameAsset
{
    public string DecName { get; init; } = "";
    public string DecType { get; init; } = "";

    public string DisplayName =>
        Label.Length > 0 ? Label : DecName;

    public string Label { get; init; } = "";
    public string Description { get; init; } = "";

    public string? MeshPath { get; init; }
    public string? MaterialPath { get; init; }
    public string? IconPath { get; init; }
    public string? TexturePath { get; init; }

    /// <summary>
    /// Animation files this Dec names, in file order.
    /// </summary>
    public IReadOnlyList<string> AnimationPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The Dec this one inherits an absent value from, looked up by name under the same
    /// DecType. Null when the Dec names no parent.
    /// </summary>
    public string? Parent { get; init; }

    /// <summary>True when there is anything the loader can do with this asset at all.</summary>
    public bool HasArt =>
        MeshPath != null || MaterialPath != null || IconPath != null || TexturePath != null;

    public override string ToString() => $"{DecType}/{DecName}";
}

/// <summary>
/// Reads every definition out of a game's <c>Decs</c> tree.
///
/// Only the art elements listed below are read; everything else in the definition is
/// ignored rather than transformed, and values are kept as the opaque strings they are.
/// </summary>
public static class GameCatalogue
{
    // The elements each kind of art is read from, first match wins.
    private static readonly string[] MeshFields =
        { "MeshPath", "Prefab", "Mesh", "EquippedMeshPath" };

    private static readonly string[] MaterialFields =
        { "Material", "MaterialPath", "EquippedMaterial", "LeafMatPath" };

    private static readonly string[] IconFields = { "Icon", "CropIcon" };

    private static readonly string[] TextureFields = { "TexturePath", "EdgeMaskPath" };

    // Every one of these is collected, not just the first.
    private static readonly string[] AnimationFields = { "AnimationFile", "Animations", "AnimationsPath" };

    /// <param name="warnings">
    /// Read problems are reported, not swallowed - a catalogue that quietly lost a file is
    /// the exact failure this whole file exists to prevent.
    /// </param>
    public static List<GameAsset> Read(string decsDir, out List<string> warnings)
    {
        warnings = new List<string>();
        var all = new List<GameAsset>();
        // A missing folder yields an empty list plus one warning rather than an exception.
        if (!Directory.Exists(decsDir)) { warnings.Add("no Decs folder at '" + decsDir + "'"); return all; }

        foreach (var file in Directory.EnumerateFiles(decsDir, "*.xml", SearchOption.AllDirectories))
        {
            XDocument doc;
            try { doc = XDocument.Load(file); }
            catch (Exception e) { warnings.Add(Path.GetFileName(file) + ": " + e.Message); continue; }
            if (doc.Root == null) continue;

            foreach (var el in doc.Root.Elements())
            {
                var name = el.Attribute("decName")?.Value;
                // Elements without a decName are skipped, since Resolve keys by type and name.
                if (string.IsNullOrWhiteSpace(name)) continue;
                all.Add(new GameAsset
                {
                    DecName     = name,
                    DecType     = el.Name.LocalName,
                    Parent      = el.Attribute("parent")?.Value,
                    Label       = Text(el, "Label") ?? "",
                    Description = Text(el, "Description") ?? "",
                    MeshPath    = First(el, MeshFields),
                    MaterialPath = First(el, MaterialFields),
                    IconPath    = First(el, IconFields),
                    TexturePath = First(el, TextureFields),
                    AnimationPaths = All(el, AnimationFields),
                });
            }
        }

        // Inheritance is applied only after every file is read, so a parent may sit in a later
        // file than its child.
        return Resolve(all);
    }

    /// <summary>
    /// Fill in art a Dec inherits rather than declares, from its parent chain. A child that
    /// declares any of its own art keeps it.
    /// </summary>
    private static List<GameAsset> Resolve(List<GameAsset> all)
    {
        // Keyed by type and name together: a parent is only looked up under the child's own DecType.
        var byKey = new Dictionary<string, GameAsset>(StringComparer.OrdinalIgnoreCase);
        // On duplicate type and name, the later Dec wins the lookup, but both stay in the list.
        foreach (var a in all) byKey[a.DecType + "/" + a.DecName] = a;

        var resolved = new List<GameAsset>(all.Count);
        foreach (var a in all)
        {
            string? mesh = a.MeshPath, mat = a.MaterialPath, icon = a.IconPath, tex = a.TexturePath;
            var anims = a.AnimationPaths;

            // Walk the chain under this Dec's own DecType; a parent that does not resolve
            // there contributes nothing. The depth is capped, so a cycle cannot hang the walk.
            var parent = a.Parent;
            // Depth is capped at eight links; any art further up is not inherited.
            for (int guard = 0; parent != null && guard++ < 8; )
            {
                // A parent missing under this DecType ends the walk, even if a Dec of that name
                // exists under another type.
                if (!byKey.TryGetValue(a.DecType + "/" + parent, out var up)) break;
                mesh ??= up.MeshPath;
                mat ??= up.MaterialPath;
                icon ??= up.IconPath;
                tex ??= up.TexturePath;
                // Animations inherit as one whole list, only when the child has none, and are
                // never merged.
                if (anims.Count == 0) anims = up.AnimationPaths;
                parent = up.Parent;
            }

            resolved.Add(new GameAsset
            {
                DecName = a.DecName, DecType = a.DecType, Parent = a.Parent,
                Label = a.Label, Description = a.Description,
                MeshPath = mesh, MaterialPath = mat, IconPath = icon, TexturePath = tex,
                AnimationPaths = anims,
            });
        }
        return resolved;
    }

    private static string? Text(XElement el, string name)
    {
        // Descendants searches the whole subtree, so a matching element nested inside another
        // field also counts.
        var v = el.Descendants(name).FirstOrDefault()?.Value;
        // Whitespace-only text is not rejected here and is returned trimmed as an empty string.
        return (v != null && v.Length > 0) ? v.Trim() : null;
    }

    private static string? First(XElement el, string[] names)
    {
        foreach (var n in names)
        {
            var v = Text(el, n);
            if (v != null) return v;
        }
        return null;
    }

    private static IReadOnlyList<string> All(XElement el, string[] names)
    {
        var list = new List<string>();
        foreach (var n in names)
        {
            // Unlike Text, only direct children are read for animations.
            foreach (var child in el.Elements(n))
            {
                var v = child.Value;
                if (v != null && v.Length > 0) list.Add(v.Trim());
            }
        }
        return list;
    }
}
