using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.ModLoader;

/// <summary>
/// What each mod's manifest declares about the broker and the bus (<c>mod.json</c> arrays <c>provides</c>: capability
/// keys, <c>consumes</c>: capability families, <c>publishes</c> / <c>subscribes</c>: event names), for the hub's
/// Resolution panel: who consumes what, who would work better with whom, and declared-vs-registered drift.
/// </summary>
public static class ModCapabilityRegistry
{
    private sealed record Declaration(string ModId, string[] Provides, string[] Consumes, string[] Publishes, string[] Subscribes);

    private static readonly object Gate = new();
    private static readonly List<Declaration> Declared = new();

    public static void Declare(string modId, IEnumerable<string> provides, IEnumerable<string> consumes,
        IEnumerable<string> publishes, IEnumerable<string> subscribes)
    {
        static string[] A(IEnumerable<string> s) => (s ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        lock (Gate)
        {
            Declared.RemoveAll(d => d.ModId == modId);
            Declared.Add(new Declaration(modId, A(provides), A(consumes), A(publishes), A(subscribes)));
        }
    }

    private static List<Declaration> All() { lock (Gate) return Declared.ToList(); }

    private static string FamilyOfKey(string key)
    {
        // "ns:name@version" → "ns.first-segment-of-name"
        int colon = key.IndexOf(':'), at = key.LastIndexOf('@');
        if (colon < 0) return key;
        string name = key.Substring(colon + 1, (at > colon ? at : key.Length) - colon - 1);
        return new CapabilityId(key[..colon], name, 0).Family;
    }

    public static IEnumerable<string> ConsumersOf(string family) =>
        All().Where(d => d.Consumes.Contains(family, StringComparer.OrdinalIgnoreCase)).Select(d => d.ModId);

    public static IEnumerable<string> AllEvents() =>
        All().SelectMany(d => d.Publishes.Concat(d.Subscribes)).Distinct(StringComparer.Ordinal);

    public static IEnumerable<string> PublishersOf(string eventName) =>
        All().Where(d => d.Publishes.Contains(eventName, StringComparer.Ordinal)).Select(d => d.ModId);

    public static IEnumerable<string> SubscribersOf(string eventName) =>
        All().Where(d => d.Subscribes.Contains(eventName, StringComparer.Ordinal)).Select(d => d.ModId);

    /// <summary>A consumer of a family and a mod that provides a capability in it: a recommendation, never a requirement.</summary>
    public static List<BetterWith> ComputeBetterWith()
    {
        var all = All();
        var result = new List<BetterWith>();
        foreach (var consumer in all)
            foreach (var family in consumer.Consumes)
                foreach (var provider in all.Where(p => p.ModId != consumer.ModId
                             && p.Provides.Any(k => string.Equals(FamilyOfKey(k), family, StringComparison.OrdinalIgnoreCase))))
                    result.Add(new BetterWith(consumer.ModId, provider.ModId, family));
        return result;
    }

    /// <summary>Declared providers that registered nothing, and registered providers that declared nothing.</summary>
    public static List<string> Reconcile(WorldStateBroker broker)
    {
        var lines = new List<string>();
        var registered = broker.RegisteredCapabilities()
            .SelectMany(id => broker.DescribeProviders(id).Select(p => (Key: id.ToString(), p.ModId))).ToList();
        foreach (var d in All())
            foreach (var key in d.Provides)
                if (!registered.Any(r => r.ModId == d.ModId && string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)))
                    lines.Add($"{d.ModId} declares it provides {key} but registered no provider for it.");
        foreach (var (key, modId) in registered)
        {
            var d = All().FirstOrDefault(x => x.ModId == modId);
            if (d != null && !d.Provides.Contains(key, StringComparer.OrdinalIgnoreCase))
                lines.Add($"{modId} provides {key} without declaring it in mod.json.");
        }
        return lines;
    }
}

/// <summary>"<see cref="ModId"/> works better with <see cref="With"/>": a recommendation, never a requirement.</summary>
public sealed record BetterWith(string ModId, string With, string Family)
{
    public override string ToString() => $"{ModId} works better with {With} (provides {Family})";
}
