/*
 * Records in each save which provider answered every registered broker capability, and on load
 * compares that record with the current bindings to report what changed. CurrentBindings reduces
 * each capability to one string: the loader default, a composed list of aggregate contributors, or
 * the winning exclusive provider's mod id. Save serializes that map through ModSaveData. Load
 * rebuilds the map, diffs the two, logs each difference and keeps the change texts in Notices, a
 * shared list guarded by Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>
/// Stores which provider answered each capability in the save, and on load reports every binding that changed
/// since the save was written.
/// </summary>
public static class BrokerSaveDiagnostics
{
    public const string ModId = "renrimex.loader.saves";
    private const string Key = "broker.resolution";
    private const int BlobVersion = 1;
    private const string ComposedPrefix = "composed:";
    private const string LoaderDefault = "renrimex.loader";

    private static readonly object Gate = new();
    private static readonly List<string> _notices = new();

    public static IReadOnlyList<string> Notices
    {
        get
        {
            // Returns a copy taken under the lock, so callers can iterate it while Load clears and
            // refills the list.
            lock (Gate)
                return _notices.ToArray();
        }
    }

    public static void Install()
    {
        ModSaveData.Register(ModId, Key, BlobVersion, Save, Load);
    }

    public static void Reset()
    {
        lock (Gate)
            _notices.Clear();
    }

    internal static Dictionary<string, string> CurrentBindings(WorldStateBroker? broker)
    {
        // Keys are case-insensitive, so ids that differ only by case share one binding.
        var bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (broker == null) return bindings;
        foreach (var id in broker.RegisteredCapabilities())
        {
            if (!broker.TryGetCapabilityInfo(id, out var mode, out _)) continue;
            // Providers that are switched off, or whose mod ModFault has disabled, are dropped
            // before choosing; if none remain, the capability is bound to the loader default.
            var providers = broker.DescribeProviders(id)
                .Where(p => p.Enabled && !ModFault.IsDisabled(p.ModId))
                .ToList();
            if (providers.Count == 0)
                bindings[id.ToString()] = LoaderDefault;
            else if (mode == ResolutionMode.Aggregate)
                bindings[id.ToString()] = ComposedPrefix + string.Join(",",
                    providers.Select(p => p.ModId).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            else
                bindings[id.ToString()] = providers
                    .OrderByDescending(p => p.EffectivePriority)
                    .ThenBy(p => p.LoadOrder)
                    .First().ModId;
        }
        return bindings;
    }

    public static string Save() =>
        JsonSerializer.Serialize(new Blob { bindings = CurrentBindings(WorldStateBroker.Instance) });

    public static void Load(ModSaveLoad info)
    {
        // Cleared first, so a load with no blob, another blob version or unreadable data leaves no
        // stale notices from an earlier save.
        lock (Gate)
            _notices.Clear();
        if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
        if (info.Version != BlobVersion)
        {
            AshLog.Info($"[broker] save-diagnostics blob v{info.Version} != v{BlobVersion} — skipping delta notice.");
            return;
        }
        Dictionary<string, string>? was;
        try
        {
            was = JsonSerializer.Deserialize<Blob>(info.Data)?.bindings;
            if (was == null) return;
        }
        catch (Exception ex)
        {
            AshLog.Error("[broker] failed reading save-diagnostics blob (non-fatal)", ex);
            return;
        }
        var now = CurrentBindings(WorldStateBroker.Instance);
        var changes = new List<string>();
        foreach (var (capability, before) in was)
        {
            // A capability that is in the save but not registered now becomes a notice; one
            // registered now but absent from the save is only logged below and never added to
            // notices.
            if (!now.TryGetValue(capability, out var after))
                changes.Add(capability + ": no longer registered (was provided by " + Describe(before) + ").");
            else if (!string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
            {
                // Bindings compare case-insensitively, so only a real provider change reaches
                // these messages, which are worded by whether the loader default is on either
                // side.
                if (after == LoaderDefault)
                    changes.Add(capability + ": was provided by " + Describe(before)
                        + "; it is now unavailable, so the loader default answers. Derived values may differ.");
                else if (before == LoaderDefault)
                    changes.Add(capability + ": was answered by the loader default; it is now provided by "
                        + Describe(after) + ". Derived values may differ.");
                else
                    changes.Add($"{capability}: was provided by {Describe(before)}; it is now provided by "
                        + $"{Describe(after)}. Derived values may differ.");
            }
        }
        foreach (var added in now.Keys.Where(k => !was.ContainsKey(k)))
            AshLog.Info("[broker] save-diagnostics: " + added + " is new since this save was written.");
        lock (Gate)
            _notices.AddRange(changes);
        if (changes.Count == 0)
        {
            AshLog.Info("[broker] save-diagnostics: provider bindings unchanged since this save.");
            return;
        }
        foreach (var change in changes)
            AshLog.Warn("[broker] save-diagnostics: " + change);
    }

    private static string Describe(string? binding)
    {
        // Turns a stored binding into readable text: composed:a,b becomes contributors [a,b], a
        // bare prefix becomes no contributors, and a mod id is quoted.
        if (string.IsNullOrEmpty(binding)) return "(unknown)";
        if (binding == LoaderDefault) return "the loader default";
        if (binding.StartsWith(ComposedPrefix, StringComparison.Ordinal))
        {
            var contributors = binding.Substring(ComposedPrefix.Length);
            return !string.IsNullOrEmpty(contributors) ? "contributors [" + contributors + "]" : "no contributors";
        }
        return "'" + binding + "'";
    }

    private sealed class Blob
    {
        /// <summary>
        /// The lowercase names are the JSON keys, since the serializer writes property names as
        /// they are declared.
        /// </summary>
        public int format { get; set; } = 1;
        public Dictionary<string, string> bindings { get; set; } = new();
    }
}
