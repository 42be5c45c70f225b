using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.ModLoader;

/// <summary>UI row for one provider in a capability view.</summary>
public sealed class ProviderRow
{
    /// <summary>Provider mod id.</summary>
    public string? ModId;
    /// <summary>Declared base priority.</summary>
    public int Priority;
    /// <summary>Effective priority after any override.</summary>
    public int EffectivePriority;
    /// <summary>Resolution state from the broker.</summary>
    public ProviderResolutionState State;
    /// <summary>Human-readable annotation.</summary>
    public string? Note;
    /// <summary>True when the effective priority differs from the declared one.</summary>
    public bool Overridden => EffectivePriority != Priority;
}

/// <summary>One capability in the snapshot.</summary>
public sealed class CapabilityView
{
    /// <summary>The capability.</summary>
    public CapabilityId Id;
    /// <summary>Arbitration mode.</summary>
    public ResolutionMode Mode;
    /// <summary>Unit label.</summary>
    public string? Unit;
    /// <summary>Winner mod id ("renrimex.loader" for the default, "composed" for an aggregate).</summary>
    public string? Winner;
    /// <summary>True when a provider answers.</summary>
    public bool AnsweredByProvider;
    /// <summary>True when no Active provider exists (loader default).</summary>
    public bool DefaultOnly;
    /// <summary>True when the broker reported a resolution; otherwise the winner is inferred from the chain.</summary>
    public bool Resolved;
    /// <summary>The resolution chain, top first (Query) or contribution list (Aggregate).</summary>
    public List<ProviderRow> Chain = new List<ProviderRow>();
    /// <summary>Mod ids that consume this capability's family.</summary>
    public List<string> Consumers = new List<string>();
}

/// <summary>One event channel in the snapshot.</summary>
public sealed class EventRow
{
    /// <summary>Channel name.</summary>
    public string? Event;
    /// <summary>Declared publishers.</summary>
    public List<string> Publishers = new List<string>();
    /// <summary>Declared subscribers.</summary>
    public List<string> Subscribers = new List<string>();
}

/// <summary>
/// The hub's Resolution panel snapshot: everything the window renders, computed from
/// the broker and the capability registry. <see cref="Render"/> gives a plain-text dump.
/// </summary>
public sealed class ResolutionSnapshot
{
    /// <summary>
    /// Builds the snapshot from a broker. Sorts: capabilities by id, providers by
    /// effective priority (load order breaks query ties), events in registry order.
    /// </summary>
    public static ResolutionSnapshot Capture(WorldStateBroker broker)
    {
        // Capabilities are sorted case-insensitively by their string form, so the view order is
        // stable across runs.
        var snap = new ResolutionSnapshot();
        foreach (var id in broker.RegisteredCapabilities().OrderBy(c => c.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            broker.TryGetCapabilityInfo(id, out var mode, out var unit);
            var view = new CapabilityView { Id = id, Mode = mode, Unit = unit };
            var descriptors = new List<ProviderDescriptor>(broker.DescribeProviders(id));
            if (mode == ResolutionMode.Query)
            {
                descriptors.Sort((a, b) =>
                {
                    // Higher effective priority first; equal priorities fall back to lower load
                    // order.
                    int c = b.EffectivePriority.CompareTo(a.EffectivePriority);   // higher priority first
                    return c != 0 ? c : a.LoadOrder.CompareTo(b.LoadOrder);      // load order tiebreak
                });
                bool winnerTaken = false;
                foreach (var p in descriptors)
                {
                    ProviderResolutionState st;
                    string note;
                    // The checks run in order: user-disabled beats circuit-broken, and neither can
                    // take the win, so the winner is the first provider that is both enabled and
                    // not faulted.
                    if (!p.Enabled) { st = ProviderResolutionState.DisabledByUser; note = "disabled by user"; }
                    else if (ModFault.IsDisabled(p.ModId)) { st = ProviderResolutionState.CircuitBroken; note = "circuit-broken"; }
                    else if (!winnerTaken) { st = ProviderResolutionState.Active; note = "winning"; winnerTaken = true; }
                    else { st = ProviderResolutionState.Dormant; note = "lower priority"; }
                    view.Chain.Add(Row(p, st, note));
                }
            }
            else // Aggregate: every provider contributes; every state still annotated
            {
                // Aggregate chains are ordered by effective priority only; OrderByDescending is
                // stable, so ties keep the broker's order.
                foreach (var p in descriptors.OrderByDescending(d => d.EffectivePriority))
                {
                    ProviderResolutionState st;
                    string note;
                    if (!p.Enabled) { st = ProviderResolutionState.DisabledByUser; note = "disabled by user"; }
                    else if (ModFault.IsDisabled(p.ModId)) { st = ProviderResolutionState.CircuitBroken; note = "circuit-broken"; }
                    else { st = ProviderResolutionState.Active; note = "contributing"; }
                    view.Chain.Add(Row(p, st, note));
                }
            }

            // A chain with no Active row, including an empty one, means the loader default
            // answers.
            view.DefaultOnly = !view.Chain.Exists(r => r.State == ProviderResolutionState.Active);
            // A broker-reported resolution wins over the inferred one; inference runs only when
            // the broker has none.
            if (broker.TryGetResolution(id, out string? winner, out bool answered))
            {
                view.Winner = winner;
                view.AnsweredByProvider = answered;
                view.Resolved = true;
            }
            else
            {
                var firstActive = view.Chain.Find(r => r.State == ProviderResolutionState.Active);
                // Inferred winner: the loader default when nothing is active, "composed" for
                // Aggregate, otherwise the first Active row's mod.
                view.Winner = view.DefaultOnly || firstActive == null ? "renrimex.loader"
                    : (mode == ResolutionMode.Aggregate ? "composed" : firstActive.ModId);
                view.AnsweredByProvider = !view.DefaultOnly;
                view.Resolved = false;
            }
            view.Consumers = new List<string>(ModCapabilityRegistry.ConsumersOf(id.Family));
            snap.Capabilities.Add(view);
        }

        foreach (var ev in ModCapabilityRegistry.AllEvents())
            snap.Events.Add(new EventRow
            {
                Event = ev,
                Publishers = new List<string>(ModCapabilityRegistry.PublishersOf(ev)),
                Subscribers = new List<string>(ModCapabilityRegistry.SubscribersOf(ev)),
            });
        snap.BetterWith = ModCapabilityRegistry.ComputeBetterWith();
        snap.Diagnostics = ModCapabilityRegistry.Reconcile(broker);
        snap.SaveNotices = new List<string>(BrokerSaveDiagnostics.Notices);
        return snap;
    }

    /// <summary>Plain-text rendering of the snapshot.</summary>
    public string Render()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== RenriMex World-State Broker — Resolution ===");
        sb.AppendLine($"{Capabilities.Count} capability(ies), {Events.Count} event channel(s).");
        sb.AppendLine();
        foreach (var c in Capabilities)
        {
            string unit = string.IsNullOrEmpty(c.Unit) ? "" : $", unit={c.Unit}";
            sb.AppendLine($"{c.Id}   [{c.Mode.ToString().ToUpperInvariant()}{unit}]");
            sb.AppendLine(c.Mode == ResolutionMode.Aggregate ? "  contributions (all composed):" : "  resolution chain (top wins):");
            foreach (var r in c.Chain)
            {
                string mark = r.State == ProviderResolutionState.Active
                    ? (c.Mode == ResolutionMode.Aggregate ? "  ✔ " : "  ▣ ")
                    : (r.State == ProviderResolutionState.CircuitBroken ? "  ✖ " : (r.State == ProviderResolutionState.DisabledByUser ? "  ⊘ " : "  ▤ "));
                // Only the query winner gets the winning marker; aggregate contributors show their
                // note instead.
                string suffix = (r.State == ProviderResolutionState.Active && c.Mode == ResolutionMode.Query) ? "  ◀ winning" : "  (" + r.Note + ")";
                // An overridden priority shows both values, e.g. "pri 10→50"; otherwise only the
                // effective one, padded to width 4.
                string pri = r.EffectivePriority != r.Priority ? $"pri {r.Priority}→{r.EffectivePriority}" : $"pri {r.EffectivePriority,4}";
                sb.AppendLine($"{mark}{r.ModId,-24} {pri,-14} {StateLabel(r.State)}{suffix}");
            }
            // The loader default is always listed last at priority 0, answering only when no
            // provider is active.
            sb.AppendLine($"  ▤ (loader default)       pri    0   {(c.DefaultOnly ? "ANSWERING (default-only)" : "floor")}");
            if (c.Consumers.Count > 0) sb.AppendLine("  consumers: " + string.Join(", ", c.Consumers));
            sb.AppendLine();
        }
        if (Events.Count > 0)
        {
            sb.AppendLine("--- Events ---");
            foreach (var e in Events)
                sb.AppendLine($"  {e.Event}: publishers=[{string.Join(", ", e.Publishers)}] subscribers=[{string.Join(", ", e.Subscribers)}]");
            sb.AppendLine();
        }
        sb.AppendLine("--- Works better with (recommendations, never requirements) ---");
        if (BetterWith.Count == 0) sb.AppendLine("  (none)");
        else foreach (var w in BetterWith) sb.AppendLine("  ~ " + w.ToString());
        sb.AppendLine();
        sb.AppendLine("--- Reconciliation (declared vs registered) ---");
        if (Diagnostics.Count == 0) sb.AppendLine("  clean.");
        else foreach (var d in Diagnostics) sb.AppendLine("  ! " + d);
        if (SaveNotices.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Save diagnostics (provider bindings changed since this save) ---");
            foreach (var n in SaveNotices) sb.AppendLine("  ⚑ " + n);
        }
        return sb.ToString();
    }

    private static ProviderRow Row(ProviderDescriptor p, ProviderResolutionState s, string note) => new ProviderRow
    {
        ModId = p.ModId,
        Priority = p.Priority,
        EffectivePriority = p.EffectivePriority,
        State = s,
        Note = note,
    };

    private static string StateLabel(ProviderResolutionState s) => s switch
    {
        ProviderResolutionState.Active => "ACTIVE",
        ProviderResolutionState.Dormant => "DORMANT",
        ProviderResolutionState.CircuitBroken => "CIRCUIT-BROKEN",
        ProviderResolutionState.DisabledByUser => "DISABLED (user)",
        _ => s.ToString(),
    };

    /// <summary>One view per capability, sorted by id.</summary>
    public List<CapabilityView> Capabilities = new List<CapabilityView>();
    /// <summary>One row per event channel.</summary>
    public List<EventRow> Events = new List<EventRow>();
    /// <summary>Computed recommendations between mods.</summary>
    public List<BetterWith> BetterWith = new List<BetterWith>();
    /// <summary>Declared-vs-registered reconciliation lines.</summary>
    public List<string> Diagnostics = new List<string>();
    /// <summary>Save-time diagnostics notices (empty when none).</summary>
    public List<string> SaveNotices = new List<string>();
}
