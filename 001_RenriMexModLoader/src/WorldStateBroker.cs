/*
 * Resolves typed capability queries from mod providers. Definitions and providers register into
 * locked dictionaries keyed by CapabilityId, and each query runs Resolve lazily. Resolve ranks
 * providers by overridden priority, then load order, and caches the answer in the capability's
 * entry. Invalidate drops that cache and calls change listeners; it runs after registration, after
 * overrides are reloaded from JSON, and from AdvanceTick when a refresh interval comes due.
 * Provider calls, validators and handlers run outside the lock through ModFault, so a failing mod
 * is skipped or reported rather than ending resolution. Query throws for a capability that was
 * never registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>A capability's identity: namespace, name and contract version. Its string form is the stable key
/// used in saves and in <c>ashloader.overrides.json</c>.</summary>
public sealed record CapabilityId(string Namespace, string Name, int Version)
{
    /// <summary>The namespace plus the name's first segment, e.g. "renrimex.colony".</summary>
    public string Family => Namespace + "." + Name.Split('.', '/')[0];

    /// <summary>
    /// Gives e.g. "renrimex:colony@2"; Describe looks overrides up by this exact string, so
    /// capability keys in the overrides JSON must match it, version included.
    /// </summary>
    public override string ToString() => $"{Namespace}:{Name}@{Version}";
}

/// <summary>How a capability is answered: one winner (Query, also called Exclusive) or all contributions composed.</summary>
public enum ResolutionMode
{
    Query = 0,
    /// <summary>
    /// Exclusive has the same value as Query, so the two cannot be told apart at run time; Resolve
    /// only checks whether the mode is Aggregate.
    /// </summary>
    Exclusive = Query,
    Aggregate = 1,
}

public enum ProviderResolutionState { Active, Dormant, CircuitBroken, DisabledByUser }

/// <summary>A provider as the resolution sees it, user overrides applied.</summary>
public sealed class ProviderDescriptor
{
    public string ModId;
    public int Priority;
    /// <summary>
    /// The override's priority when one is set, else Priority; this, not Priority, orders
    /// resolution.
    /// </summary>
    public int EffectivePriority;
    public int LoadOrder;
    /// <summary>
    /// False only when an override disables the provider; disabled providers are left out of
    /// resolution.
    /// </summary>
    public bool Enabled = true;
}

/// <summary>One provider's answer handed to an aggregate reducer.</summary>
public sealed record Contribution<T>(string ModId, int EffectivePriority, T Payload);

/// <summary>What a mod implements to answer a capability.</summary>
public interface ICapabilityProvider<T>
{
    CapabilityId Capability { get; }
    int Priority { get; }
    T Provide();
}

/// <summary>A query by capability key with the lowest contract version the caller understands.</summary>
public sealed record CapabilityRequest(string Namespace, string Name, int MinimumVersion);

/// <summary>A capability's contract: its mode, loader default, validator, reducer and numeric view.</summary>
public sealed class CapabilityDefinition<T>
{
    public CapabilityId Id { get; }
    public ResolutionMode Mode { get; }
    public Func<CapabilityId, T> DefaultFactory { get; }
    public Func<T, bool> Validate { get; }
    public Func<IEnumerable<Contribution<T>>, T> Reducer { get; }
    public string Description { get; }
    public string Unit { get; }
    public Func<T, double> Selector { get; }
    public double? SelectorMin { get; }
    public double? SelectorMax { get; }
    /// <summary>Ticks between refreshes of this capability; 0 uses the broker's interval.</summary>
    public int RefreshEveryTicks { get; }

    /// <summary>
    /// Only id is required: without a DefaultFactory an unanswered capability yields default(T),
    /// without a Reducer an aggregate takes its top-ranked contribution, and without a selector
    /// only Validate is checked.
    /// </summary>
    public CapabilityDefinition(CapabilityId id, ResolutionMode mode, Func<CapabilityId, T> defaultFactory = null,
        Func<T, bool> validate = null, Func<IEnumerable<Contribution<T>>, T> reducer = null, string description = null,
        string unit = null, Func<T, double> selector = null, double? selectorMin = null, double? selectorMax = null,
        int refreshEveryTicks = 0)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Mode = mode;
        DefaultFactory = defaultFactory;
        Validate = validate;
        Reducer = reducer;
        Description = description;
        Unit = unit;
        Selector = selector;
        SelectorMin = selectorMin;
        SelectorMax = selectorMax;
        RefreshEveryTicks = refreshEveryTicks;
    }

    /// <summary>A payload passes when the validator accepts it and its numeric view is within the bounds.</summary>
    internal bool Accepts(T value)
    {
        if (Validate != null && !Validate(value)) return false;
        if (Selector == null) return true;
        double v = Selector(value);
        // Each bound is checked only when set, and both are inclusive: with SelectorMin 0 and
        // SelectorMax 100, a view of 100 passes and 100.5 fails.
        return !(SelectorMin is { } lo && v < lo) && !(SelectorMax is { } hi && v > hi);
    }
}

/// <summary>
/// Answers capability queries: the highest effective priority provider wins (lower load order breaks a tie), or an
/// aggregate's reducer composes every contribution; the loader default answers when no provider does. Providers
/// that the user disabled, that fault (<see cref="ModFault"/>) or whose payload fails validation are skipped.
/// </summary>
public sealed class WorldStateBroker
{
    public const string LoaderDefaultId = "renrimex.loader";
    /// <summary>
    /// One shared broker; all its state lives in the instance fields below.
    /// </summary>
    public static WorldStateBroker Instance { get; } = new();

    /// <summary>
    /// Non-generic view of an entry, so capabilities with different payload types share one
    /// dictionary.
    /// </summary>
    private interface IEntry
    {
        ResolutionMode Mode { get; }
        string Unit { get; }
        Type PayloadType { get; }
        int RefreshEveryTicks { get; }
        void Clear();
        (string Winner, bool ByProvider) Resolution();
    }

    private sealed class Entry<T> : IEntry
    {
        public CapabilityDefinition<T> Def;
        public WorldStateBroker Broker;
        /// <summary>
        /// False means the next Resolve recomputes Value; Clear sets it false under the broker's
        /// lock, and Resolve sets it back to true.
        /// </summary>
        public bool Cached;
        public T Value;
        /// <summary>
        /// The mod whose payload won, "composed" for an aggregate with contributions, or the loader
        /// id when none answered.
        /// </summary>
        public string Winner = LoaderDefaultId;
        public bool ByProvider;
        public ResolutionMode Mode => Def.Mode;
        public string Unit => Def.Unit;
        public Type PayloadType => typeof(T);
        public int RefreshEveryTicks => Def.RefreshEveryTicks;
        public void Clear() { lock (Broker._gate) Cached = false; }
        /// <summary>
        /// Resolves first when stale, so the reported winner matches the current answer.
        /// </summary>
        public (string, bool) Resolution() { Broker.Resolve(this); return (Winner, ByProvider); }
    }

    private sealed class Provider
    {
        /// <summary>
        /// Stored untyped; Resolve casts it back to ICapabilityProvider&lt;T&gt; for the entry's T.
        /// </summary>
        public object Instance;
        public string ModId;
        /// <summary>
        /// Captured at registration; later changes to the provider's Priority are not seen.
        /// </summary>
        public int Priority;
        public int LoadOrder;
    }

    /// <summary>
    /// A null EffectivePriority keeps the provider's own priority.
    /// </summary>
    private sealed record Override(bool Enabled, int? EffectivePriority);

    /// <summary>
    /// Guards every dictionary and each entry's cached fields; provider calls, validators and
    /// listener handlers run outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<CapabilityId, IEntry> _entries = new();
    private readonly Dictionary<CapabilityId, List<Provider>> _providers = new();
    private readonly Dictionary<CapabilityId, List<(string ModId, Action Handler)>> _listeners = new();
    /// <summary>
    /// Keyed by the capability's string form and the provider mod id; LoadOverrides replaces the
    /// whole map under the lock instead of editing it.
    /// </summary>
    private Dictionary<(string Cap, string Mod), Override> _overrides = new();
    /// <summary>
    /// 0 means no broker-wide refresh; a capability's own RefreshEveryTicks takes precedence.
    /// </summary>
    private int _refreshEvery;
    /// <summary>
    /// Counts AdvanceTick calls; refresh intervals are tested against it.
    /// </summary>
    private long _tick;

    public IReadOnlyCollection<CapabilityId> RegisteredCapabilities() { lock (_gate) return _entries.Keys.ToList(); }

    /// <summary>
    /// A negative interval is clamped to 0, which turns broker-wide refresh off.
    /// </summary>
    public void EnableAutoRefresh(int refreshEveryTicks) => _refreshEvery = Math.Max(0, refreshEveryTicks);

    public void RegisterCapability<T>(CapabilityDefinition<T> definition, bool isCore = false, string owner = null)
    {
        if (definition == null) return;
        // Core callers skip the reserved-family check; any other caller defining a capability in
        // that family is refused with a warning and nothing is registered.
        if (!isCore && Capabilities.IsReservedFamily(definition.Id.Family))
        {
            AshLog.ModWarn(owner, $"refused to define {definition.Id}: the '{Capabilities.Ns}' family is reserved for official contracts.");
            return;
        }
        // Registering an id again replaces its entry, dropping any cached answer; providers
        // already registered for it stay.
        lock (_gate) _entries[definition.Id] = new Entry<T> { Def = definition, Broker = this };
        // Tells listeners that the capability was defined or redefined.
        Invalidate(definition.Id);
    }

    public void RegisterProvider<T>(ICapabilityProvider<T> provider, string modId, int loadOrder)
    {
        // A provider without a capability id is ignored without a log line.
        if (provider?.Capability == null) return;
        lock (_gate)
        {
            // Providers may register before their capability is defined; the list is created on
            // first use and keeps registration order.
            if (!_providers.TryGetValue(provider.Capability, out var list)) _providers[provider.Capability] = list = new();
            // No duplicate check: registering the same provider twice makes it rank twice.
            list.Add(new Provider { Instance = provider, ModId = modId, Priority = provider.Priority, LoadOrder = loadOrder });
        }
        AshLog.Mod(modId, $"provides {provider.Capability} at priority {provider.Priority}.");
        // Clears the cached answer so the new provider competes on the next query.
        Invalidate(provider.Capability);
    }

    public bool TryGetCapabilityInfo(CapabilityId id, out ResolutionMode mode, out string unit)
    {
        lock (_gate)
        {
            // An unknown or null id reports Query mode and no unit, and returns false.
            if (id != null && _entries.TryGetValue(id, out var e)) { mode = e.Mode; unit = e.Unit; return true; }
            mode = ResolutionMode.Query; unit = null; return false;
        }
    }

    public bool TryGetPayloadType(CapabilityId id, out Type payload)
    {
        lock (_gate)
        {
            payload = id != null && _entries.TryGetValue(id, out var e) ? e.PayloadType : null;
            return payload != null;
        }
    }

    public IEnumerable<ProviderDescriptor> DescribeProviders(CapabilityId id)
    {
        lock (_gate)
        {
            if (id == null || !_providers.TryGetValue(id, out var list)) return Array.Empty<ProviderDescriptor>();
            // Copied into a list while the lock is held, so callers enumerate a snapshot.
            return list.Select(p => Describe(id, p)).ToList();
        }
    }

    private ProviderDescriptor Describe(CapabilityId id, Provider p)
    {
        // A null mod id is looked up as the empty string. Example: an override with enabled false
        // and no priority gives EffectivePriority equal to Priority and Enabled false.
        _overrides.TryGetValue((id.ToString(), p.ModId ?? ""), out var o);
        return new ProviderDescriptor
        {
            ModId = p.ModId, Priority = p.Priority, LoadOrder = p.LoadOrder,
            EffectivePriority = o?.EffectivePriority ?? p.Priority, Enabled = o?.Enabled ?? true,
        };
    }

    /// <summary>
    /// Unknown capabilities return false; known ones may run Resolve, and so call the providers,
    /// when the cached answer is stale.
    /// </summary>
    public bool TryGetResolution(CapabilityId id, out string winner, out bool answeredByProvider)
    {
        IEntry e;
        lock (_gate) _entries.TryGetValue(id, out e);
        if (e == null) { winner = null; answeredByProvider = false; return false; }
        (winner, answeredByProvider) = e.Resolution();
        return true;
    }

    public T Query<T>(CapabilityId capability)
    {
        IEntry e;
        lock (_gate) _entries.TryGetValue(capability, out e);
        if (e == null) throw new KeyNotFoundException($"capability {capability} is not registered");
        // The stored entry's payload type must equal T exactly, else InvalidCastException.
        var entry = e as Entry<T> ?? throw new InvalidCastException($"capability {capability} carries {e.PayloadType.Name}, not {typeof(T).Name}");
        // Returns the cached value when still valid; otherwise providers are consulted now, on the
        // caller's thread.
        Resolve(entry);
        return entry.Value;
    }

    /// <summary>Answers when a registered capability with the request's key is at least the requested version.</summary>
    public bool TryQuery<T>(CapabilityRequest request, out T value, out int resolvedVersion)
    {
        value = default;
        resolvedVersion = 0;
        if (request == null) return false;
        CapabilityId id;
        // The newest matching version wins: with @1, @2 and @3 registered and MinimumVersion 2, @3
        // is used.
        lock (_gate)
            id = _entries.Keys.Where(k => k.Namespace == request.Namespace && k.Name == request.Name && k.Version >= request.MinimumVersion)
                .OrderByDescending(k => k.Version).FirstOrDefault();
        // The requested type must be assignable from the registered payload type before Query is
        // called.
        if (id == null || !TryGetPayloadType(id, out var t) || !typeof(T).IsAssignableFrom(t)) return false;
        value = Query<T>(id);
        resolvedVersion = id.Version;
        return true;
    }

    private void Resolve<T>(Entry<T> e)
    {
        // Cached answers return at once; the work below happens outside the lock, so provider code
        // never runs while holding it.
        lock (_gate) if (e.Cached) return;
        var def = e.Def;
        // Pairs each descriptor with the provider at the same index, both read in registration
        // order. Example: A at 10 with load order 2, B at 10 with load order 1, and C at 5 rank B,
        // A, C; providers disabled by override or by ModFault are dropped first.
        var ordered = DescribeProviders(def.Id).Zip(ProvidersOf(def.Id), (d, p) => (d, p))
            .Where(x => x.d.Enabled && !ModFault.IsDisabled(x.d.ModId))
            .OrderByDescending(x => x.d.EffectivePriority).ThenBy(x => x.d.LoadOrder).ToList();
        var parts = new List<Contribution<T>>();
        foreach (var (d, p) in ordered)
        {
            var provider = (ICapabilityProvider<T>)p.Instance;
            // A provider whose call fails through ModFault is skipped, and the next in rank is
            // tried.
            if (!ModFault.SafeInvoke(d.ModId, _ => provider.Provide(), 0, "provide:" + def.Id, out T payload)) continue;
            bool ok;
            // A throwing validator or selector is reported as a fault of the providing mod, not
            // the core.
            try { ok = def.Accepts(payload); }
            catch (Exception ex) { ModFault.ReportFault(d.ModId, ex, "validate:" + def.Id); continue; }
            if (!ok) { AshLog.ModWarn(d.ModId, $"payload for {def.Id} rejected by its validator."); continue; }
            parts.Add(new Contribution<T>(d.ModId, d.EffectivePriority, payload));
            // Query mode stops at the first accepted payload; Aggregate collects every accepted
            // one in rank order.
            if (def.Mode != ResolutionMode.Aggregate) break;
        }
        T value;
        string winner;
        // With nothing accepted, the loader default answers and ByProvider is set false.
        if (parts.Count == 0) { value = Default(def); winner = LoaderDefaultId; }
        else if (def.Mode != ResolutionMode.Aggregate) { value = parts[0].Payload; winner = parts[0].ModId; }
        else
        {
            // Without a reducer, an aggregate returns its top-ranked contribution but still
            // reports "composed".
            value = def.Reducer != null ? def.Reducer(parts) : parts[0].Payload;
            winner = "composed";
        }
        // All four fields are written under one lock, so a reader never sees a new value with an
        // old winner.
        lock (_gate) { e.Value = value; e.Winner = winner; e.ByProvider = parts.Count > 0; e.Cached = true; }
    }

    private static T Default<T>(CapabilityDefinition<T> def)
    {
        // A throwing factory is reported against the core id and default(T) is used instead.
        try { return def.DefaultFactory != null ? def.DefaultFactory(def.Id) : default; }
        catch (Exception ex) { ModFault.ReportFault(ModFault.CoreId, ex, "default:" + def.Id); return default; }
    }

    private List<Provider> ProvidersOf(CapabilityId id)
    {
        // Returns a copy, so the caller iterates outside the lock.
        lock (_gate) return _providers.TryGetValue(id, out var l) ? l.ToList() : new List<Provider>();
    }

    public IDisposable OnChanged(CapabilityId capability, string modId, Action handler)
    {
        // The subscription captures this same tuple, so disposing removes this registration.
        var item = (modId, handler);
        lock (_gate)
        {
            if (!_listeners.TryGetValue(capability, out var list)) _listeners[capability] = list = new();
            list.Add(item);
        }
        // Disposing again does nothing, since Subscription forgets its action after the first
        // call.
        return new Subscription(() => { lock (_gate) if (_listeners.TryGetValue(capability, out var l)) l.Remove(item); });
    }

    /// <summary>Drops the cached answer and tells the capability's listeners.</summary>
    public void Invalidate(CapabilityId capability)
    {
        IEntry e;
        (string ModId, Action Handler)[] listeners;
        lock (_gate)
        {
            _entries.TryGetValue(capability, out e);
            // Listeners are copied under the lock and called after it, so a handler that
            // subscribes or unsubscribes does not change the list being walked.
            listeners = _listeners.TryGetValue(capability, out var l) ? l.ToArray() : Array.Empty<(string, Action)>();
        }
        // Only marks the entry stale; the answer is recomputed lazily on the next query.
        e?.Clear();
        // Each handler runs through ModFault under its own mod id, so one failing handler does not
        // stop the rest.
        foreach (var (modId, handler) in listeners) ModFault.SafeInvoke(modId, handler, "capability-changed:" + capability);
    }

    /// <summary>One GameTick: capabilities whose refresh interval is due are invalidated.</summary>
    public void AdvanceTick()
    {
        // Incremented outside the lock; the first call makes tick 1.
        long tick = ++_tick;
        List<KeyValuePair<CapabilityId, IEntry>> due;
        lock (_gate)
            due = _entries.Where(kv => (kv.Value.RefreshEveryTicks > 0 ? kv.Value.RefreshEveryTicks : _refreshEvery) is int n && n > 0 && tick % n == 0).ToList();
        foreach (var kv in due) Invalidate(kv.Key);
    }

    /// <summary>Reads the Hub's overrides: <c>{format:1, capabilities:{capId:[{providerModId, enabled, effectivePriority}]}}</c>.</summary>
    public int LoadOverrides(string json)
    {
        // The map is built fully before being swapped in, so malformed JSON throws from Parse and
        // leaves the old overrides in place.
        var map = new Dictionary<(string, string), Override>();
        using (var doc = JsonDocument.Parse(json))
        {
            if (doc.RootElement.TryGetProperty("capabilities", out var caps) && caps.ValueKind == JsonValueKind.Object)
                foreach (var cap in caps.EnumerateObject())
                {
                    if (cap.Value.ValueKind != JsonValueKind.Array) continue;
                    foreach (var o in cap.Value.EnumerateArray())
                    {
                        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty("providerModId", out var mod) || mod.ValueKind != JsonValueKind.String) continue;
                        // Enabled unless the property is the JSON literal false; 0 or "false" keep
                        // the provider enabled.
                        bool enabled = !o.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.False;
                        // Non-numbers are ignored; a fractional number is truncated, so 7.9
                        // becomes 7.
                        int? pri = o.TryGetProperty("effectivePriority", out var p) && p.ValueKind == JsonValueKind.Number ? (int)p.GetDouble() : null;
                        // A repeated capability and mod pair keeps the last entry; the key is the
                        // property name as written, matched against CapabilityId.ToString.
                        map[(cap.Name, mod.GetString())] = new Override(enabled, pri);
                    }
                }
        }
        List<CapabilityId> ids;
        lock (_gate) { _overrides = map; ids = _entries.Keys.ToList(); }
        // Every registered capability is invalidated, since any of them could be affected.
        foreach (var id in ids) Invalidate(id);
        // Counts the override entries kept, not capabilities.
        return map.Count;
    }

    private sealed class Subscription : IDisposable
    {
        private Action _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        public void Dispose() { _dispose?.Invoke(); _dispose = null; }
    }
}
