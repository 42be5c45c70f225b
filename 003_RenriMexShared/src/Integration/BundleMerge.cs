using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Merges several <see cref="DefinitionBundle"/>s into one, category by
/// category.
///
/// A mod's definitions may span multiple files once it carries more than one
/// faction, so software must accept several bundles rather than requiring a
/// single concatenated file (DECISIONS §8).
///
/// The merge is by <b>name</b>, not by <c>Id</c>: the `Id` is a per-category
/// counter the builder assigns as it goes, so two bundles that are each valid
/// on their own both call their first entry <c>0</c>. Concatenating them is
/// exactly how `ASH RESERVISTS` lost its divisions to `SILVER CHARGERS` — the
/// simulator sorted the two together and the definition named by <c>Id</c> 0
/// stopped being the one the other files pointed at.
/// Entries that share a name and carry the same content collapse to one;
/// entries that share a name and <em>differ</em> are reported as a
/// <see cref="Conflict"/> rather than silently shadowing one another, because
/// "last file wins" is the same mistake told quietly.
/// </summary>
public static class BundleMerge
{
    public sealed class Result
    {
        public DefinitionBundle Bundle { get; init; } = new();

        /// <summary>
        /// True when nothing had to be reconciled and nothing was lost. A
        /// bundle stops importing with conflicts — picking a winner quietly is
        /// how a `requiredBy` ends up pointing at a different weapon than one
        /// of its siblings says it does.
        /// </summary>
        public bool Ok => Conflicts.Count == 0;

        public List<Conflict> Conflicts { get; } = new();

        /// <summary>Benign merge events: duplicates collapsed, provenance taken from the first source.</summary>
        public List<string> Notes { get; } = new();
    }

    /// <summary>
    /// A name defined twice with different content. <c>Origin</c> is whatever
    /// the caller labelled the bundle with — a file name on import, or a pack
    /// id when several packs are merged.
    /// </summary>
    public sealed class Conflict
    {
        public string Category { get; init; } = "";
        public string Name { get; init; } = "";
        public string FirstSource { get; init; } = "";
        public string SecondSource { get; init; } = "";

        public override string ToString() =>
            $"{Category} '{Name}' is defined differently by {FirstSource} and {SecondSource}";
    }

    public readonly struct Source
    {
        public DefinitionBundle Bundle { get; }
        public string Origin { get; }
        public Source(DefinitionBundle bundle, string origin) { Bundle = bundle; Origin = origin; }
    }

    /// <summary>Merge in the order the sources were supplied.</summary>
    public static Result Merge(IEnumerable<Source> sources,
        string tool = "RenriMex Refinery")
    {
        var result = new Result { Bundle = new DefinitionBundle { Tool = tool } };
        // The list is materialized once, because the sources are read once for About and again for
        // every category.
        var list = sources.ToList();
        if (list.Count == 0) return result;

        // Provenance fields travel with the FIRST source: it is the bundle being
        // extended. Everything else merging in after it merely adds to the arrays.
        result.Bundle.Mod = list[0].Bundle.Mod;
        MergeAbout(list, result);

        // Every field of DefinitionBundle that is a list is a definition
        // category or an asset group — discovered by reflection so a category
        // added later cannot be silently dropped from merged output.
        var categories = typeof(DefinitionBundle)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType.IsGenericType
                     && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                     && p.PropertyType.GetGenericArguments()[0] != typeof(string))
            .ToArray();

        foreach (var prop in categories)
        {
            // The names seen so far are scoped to one category, so the same name in two categories
            // is not a conflict.
            var seen = new Dictionary<string, (object Entry, string Origin)>(StringComparer.OrdinalIgnoreCase);
            var target = (IList)prop.GetValue(result.Bundle)!;

            foreach (var src in list)
            {
                var items = (IList?)prop.GetValue(src.Bundle);
                if (items == null) continue;

                foreach (object entry in items)
                {
                    if (entry == null) continue;
                    string name = Identity(entry);

                    // Entries without a name can be neither compared nor
                    // checked, so they are skipped rather than being guessed at.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        result.Notes.Add($"{prop.Name}: an entry from {src.Origin} has no name and was skipped.");
                        continue;
                    }

                    if (!seen.TryGetValue(name, out var first))
                    {
                        seen[name] = (entry, src.Origin);
                        // Entries are shared, not copied, so a merged bundle and its source hold
                        // the same objects.
                        target.Add(entry);
                        continue;
                    }

                    // When content differs, the first entry stays in the output and the later one
                    // is only reported.
                    if (SameIgnoringId(first.Entry, entry))
                    {
                        result.Notes.Add($"{prop.Name} '{name}': identical in {first.Origin} and {src.Origin}, kept once.");
                        continue;
                    }

                    result.Conflicts.Add(new Conflict
                    {
                        Category = prop.Name,
                        Name = name,
                        FirstSource = first.Origin,
                        SecondSource = src.Origin,
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The name an entry is keyed on: its <c>Name</c>, or its <c>Title</c>
    /// where it has no name.
    /// </summary>
    private static string Identity(object entry)
    {
        var t = entry.GetType();
        // Name is preferred over Title when a type has both.
        var prop = t.GetProperty("Name") ?? t.GetProperty("Title"); // Deployment is titled
        return (prop?.GetValue(entry) as string) ?? "";
    }

    /// <summary>
    /// Structural equality with <c>Id</c> excluded, since bundles built in
    /// isolation number their entries independently.
    /// </summary>
    private static bool SameIgnoringId(object a, object b) => Canonical(a) == Canonical(b);

    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    private static string Canonical(object o)
    {
        JsonNode? node = JsonSerializer.SerializeToNode(o, o.GetType(), Compact);
        // Only a top-level Id is removed; Ids nested inside an entry still count in the
        // comparison.
        if (node is JsonObject obj) obj.Remove("Id");
        // Property order comes from the type, so two entries of one type serialize in the same
        // order.
        return node?.ToJsonString() ?? "";
    }

    /// <summary>
    /// Provenance is a single value per bundle, not a list, so a merge cannot
    /// concatenate it. Take the first non-empty value; where a later source
    /// disagrees and says something, record that it was dropped rather than
    /// letting the overwrite be invisible.
    /// </summary>
    private static void MergeAbout(List<Source> sources, Result result)
    {
        var about = new DefinitionBundle.ModAbout();
        // Only string properties are merged; any other About field is left at its default.
        foreach (var p in typeof(DefinitionBundle.ModAbout).GetProperties())
        {
            if (p.PropertyType != typeof(string)) continue;

            string? chosen = null;
            string? from = null;
            foreach (var src in sources)
            {
                // A source whose About is null makes GetValue throw, because reflection on an
                // instance property needs a target.
                var value = p.GetValue(src.Bundle.About) as string;
                if (string.IsNullOrWhiteSpace(value)) continue;

                if (chosen == null) { chosen = value; from = src.Origin; continue; }

                if (!string.Equals(chosen, value, StringComparison.Ordinal))
                    result.Notes.Add($"About.{p.Name}: {from} says '{chosen}', {src.Origin} says '{value}' — kept '{chosen}'.");
            }

            if (chosen != null) p.SetValue(about, chosen);
        }
        result.Bundle.About = about;
    }
}
