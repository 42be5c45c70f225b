using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter
{
    // The state the helpers in AoaModExporter.TablesAndWriters.cs share with the Emit method that calls them, passed by ref.
    private struct AnimTreeScope { public DefinitionBundle.AnimTreeDef tree; public List<string> notes; public StringBuilder sb; public List<double> anySteps; public int animKeys; }
    private struct CraftableScope { public DefinitionBundle bundle; }
    private struct IngredientScope { public DefinitionBundle bundle; }
    private struct BehaviorTreeScope { public List<string> notes; public string name; public DefinitionBundle bundle; public int written; public StringBuilder body; }
    private struct RoadSurfaceScope { public DefinitionBundle bundle; public List<string> notes; public string name; }
    private struct ColorSetScope { public DefinitionBundle bundle; public List<string> notes; public string owner; }
    private struct MoodConditionScope { public List<string> notes; public DefinitionBundle.MoodConditionDef condition; public StringBuilder sb; }

    /// <summary>A locomotion clip's content: the animation, or the fallback the tree plays when it has none.</summary>
    private static string EmitClip(StringBuilder sb, string anim, string fallback, List<double> steps)
        => Esc(string.IsNullOrWhiteSpace(anim) ? fallback : anim);

    /// <summary>A list of sentences as <c>&lt;li&gt;</c> entries; blank ones are left out, and an empty list writes nothing.</summary>
    private static void Sentence(StringBuilder sb, string element, List<string> sentences)
    {
        var kept = (sentences ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (kept.Count == 0) return;
        sb.Append($"        <{element}>\n");
        foreach (var s in kept) sb.Append($"            <li>{Esc(s)}</li>\n");
        sb.Append($"        </{element}>\n");
    }

    /// <summary>Matches a definition by name in slug form, for any definition list.</summary>
    private static Func<object, bool> ByName(string name) =>
        def => Slug((string)def?.GetType().GetProperty("Name")?.GetValue(def) ?? "") == Slug(name);
}
