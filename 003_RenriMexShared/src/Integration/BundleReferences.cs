using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Cross-reference checking for a bundle: a name a definition carries must be
/// defined somewhere in the same bundle.
///
/// Exists because a save can cross the network (SPECIFICATION §4c), and the
/// unknown-faction fallback (FORGE_ROADMAP Phase E.3) names every other
/// failure this could ever raise.
/// </summary>
public static class BundleReferences
{
    /// <summary>
    /// A declared name that resolves nowhere. <c>Category</c> is the field
    /// holding the definition, <c>Owner</c> that definition's own name,
    /// <c>Field</c>/<c>Value</c> the dangling reference, and
    /// <c>LookedIn</c> the categories that <em>were</em> considered — so when
    /// the intended target turns out to have been the wrong category, the
    /// report shows it without being asked for.
    /// </summary>
    public sealed class Unresolved
    {
        public string Category { get; init; } = "";
        public string Owner    { get; init; } = "";
        public string Field    { get; init; } = "";
        public string Value    { get; init; } = "";
        public string[] LookedIn { get; init; } = Array.Empty<string>();

        public override string ToString() =>
            $"{Category} '{Owner}': {Field} '{Value}' is not defined "
            + $"(looked in {string.Join(", ", LookedIn)})";
    }

    /// <summary>
    /// The bundle's definition categories: its public list properties whose
    /// element type is not a string.
    /// </summary>
    private static PropertyInfo[] Categories() =>
        typeof(DefinitionBundle).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType.IsGenericType
                && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                && p.PropertyType.GetGenericArguments()[0] != typeof(string))
            .ToArray();

    /// <returns>
    /// One entry per (reference, field) that resolves nowhere. Empty means the
    /// bundle is self-consistent — <em>which</em> faction or weapon a name
    /// resolves to was never in question; this is only about the name existing.
    /// </returns>
    public static List<Unresolved> Validate(DefinitionBundle? bundle)
    {
        var dangling = new List<Unresolved>();
        if (bundle == null) return dangling;

        PropertyInfo[] categories = Categories();

        // Defined names per category, compared case-insensitively: weapon keys
        // in content data differ in case from names in formations (probe §2),
        // and "is this resolvable" is a question about identity, not spelling.
        var defined = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var cat in categories)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A category list that is null counts as defining nothing.
            foreach (var e in (IList?)cat.GetValue(bundle) ?? new List<object>())
            {
                if (e == null) continue;
                string name = Identity(e);
                // An entry without a name can be referenced by nothing, so it is left out of the
                // set of defined names.
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            defined[cat.Name] = names;
        }

        foreach (var cat in categories)
        foreach (var entry in (IList?)cat.GetValue(bundle) ?? new List<object>())
        {
            if (entry == null) continue;
            string owner = Identity(entry);

            // Only properties marked [References] are checked; all other strings are free text.
            foreach (var prop in entry.GetType().GetProperties())
            {
                var attr = prop.GetCustomAttribute<ReferencesAttribute>();
                if (attr == null) continue;

                foreach (string value in ValuesOf(prop, entry))
                {
                    string name = RefName(value);

                    // An empty reference names nothing, so there is nothing to
                    // resolve; which empties are legal is not this check's
                    // question.
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // A reference passes if it is found in any one of the categories the attribute
                    // lists. A category the bundle lacks just never matches.
                    bool resolved = attr.Categories.Any(c =>
                        defined.TryGetValue(c, out var set) && set.Contains(name));

                    if (!resolved)
                        dangling.Add(new Unresolved
                        {
                            Category = cat.Name,
                            Owner = owner,
                            Field = prop.Name,
                            Value = name,
                            LookedIn = attr.Categories,
                        });
                }
            }
        }

        return dangling;
    }

    /// <summary>
    /// A reference property's values. Scalar for almost every one; a
    /// <c>List&lt;string&gt;</c> for e.g. <c>Weapon.CompatibleItems</c>. A list
    /// is not treated as a dotted path.
    /// </summary>
    private static IEnumerable<string> ValuesOf(PropertyInfo p, object entry)
    {
        object? v = p.GetValue(entry);
        // A blank scalar gives no values, so it is skipped the same way a blank name is.
        if (v is string s) { if (!string.IsNullOrWhiteSpace(s)) yield return s; yield break; }
        // Any other type, null included, gives no values.
        if (v is IEnumerable<string> many)
            foreach (var one in many) if (!string.IsNullOrWhiteSpace(one)) yield return one;
    }

    /// <summary>
    /// The name an entry is defined <em>under</em>: its <c>Name</c>, or its
    /// <c>Title</c> where it has no name.
    /// </summary>
    private static string Identity(object entry) {
        var t = entry.GetType();
        var prop = t.GetProperty("Name") ?? t.GetProperty("Title");
        return (prop?.GetValue(entry) as string) ?? "";
    }

    /// <summary>
    /// The definition a referencing field names. A bare name (Ghostkeel's
    /// <c>DevelopedAtDivision</c> is <c>"SCARWIND"</c>) names the entry itself;
    /// a value ending in a numeric index (<c>"Weapon:Shield_Maker:0"</c>) has
    /// that index dropped, since it is a SaveState index, which no bundle
    /// carries at import.
    /// </summary>
    private static string RefName(string value)
    {
        // The last colon is used, so "Weapon:Shield_Maker:0" becomes "Weapon:Shield_Maker"; a
        // colon at position 0 is kept.
        int colon = value.LastIndexOf(':');
        return colon > 0 && int.TryParse(value[(colon + 1)..], out _)
            ? value[..colon]
            : value;
    }
}
