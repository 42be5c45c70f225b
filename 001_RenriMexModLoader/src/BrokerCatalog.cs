/*
 * Registers the six official renrimex capabilities on the broker singleton and connects the broker
 * to the game loop. Install first registers each capability with a default factory and a
 * validator. Only on its first run does it subscribe the tick handler, add the console dump
 * command and arm the optional playtest dump. Install also calls BrokerSaveDiagnostics.Install, so
 * save-binding diagnostics are registered alongside the catalog. ExportContractsJson reads the
 * same registrations back from a broker and writes them out as hand-built JSON.
 */
using System;
using System.Linq;
using System.Text;

namespace RenriMex.ModLoader;

/// <summary>
/// Registers the official capabilities with the world-state broker, each with its loader default and
/// validator, and wires the broker's tick, its console dump and the optional playtest dump.
/// </summary>
public static class BrokerCatalog
{
    /// <summary>
    /// Set on the first Install. If a later call finds the broker with no registered capabilities,
    /// the catalog is registered again even though this flag is set.
    /// </summary>
    private static bool _catalogInstalled;
    /// <summary>
    /// Kept apart from _catalogInstalled so the tick subscription, console command and playtest
    /// dump are set up once, even when the catalog itself is registered again.
    /// </summary>
    private static bool _wired;

    public const string DumpEnvVar = "ASHLOADER_BROKER_DUMP";
    public const string ContractsFileName = "broker-contracts.json";

    private const int MaxDumps = 3;
    private const int DumpEveryTicks = 600;

    public static void Install()
    {
        var broker = WorldStateBroker.Instance;
        if (_catalogInstalled && broker.RegisteredCapabilities().Count > 0) return;
        _catalogInstalled = true;
        broker.EnableAutoRefresh(300);
        BrokerSaveDiagnostics.Install();

        broker.RegisterCapability(new CapabilityDefinition<ColonyNetWorth>(
            Capabilities.ColonyNetWorth, ResolutionMode.Exclusive,
            _ => new ColonyNetWorth(0L, 0),
            v => v != null && v.Total >= 0L,
            null, null, "credits",
            v => v != null ? v.Total : 0L,
            null, null, 0), true, null);
        broker.RegisterCapability(new CapabilityDefinition<FactionStanding>(
            Capabilities.FactionStanding, ResolutionMode.Exclusive,
            _ => new FactionStanding(),
            v => v != null,
            null, null, null, null, null, null, 0), true, null);
        // Aggregate mode: the combiner sums each part's Level and a part with a null payload adds
        // 0, so contributions of 0.2 and 0.5 resolve to 0.7.
        broker.RegisterCapability(new CapabilityDefinition<RegionThreat>(
            Capabilities.RegionThreat, ResolutionMode.Aggregate,
            _ => new RegionThreat(0f),
            v => v != null,
            parts => new RegionThreat(parts.Sum(p => p.Payload?.Level ?? 0f)),
            null, "threat (normalized, additive)",
            v => v != null ? v.Level : 0f,
            0d, null, 0), true, null);
        broker.RegisterCapability(new CapabilityDefinition<WorldLocations>(
            Capabilities.WorldLocations, ResolutionMode.Exclusive,
            _ => new WorldLocations(),
            v => v != null,
            null, null, null, null, null, null, 0), true, null);
        broker.RegisterCapability(new CapabilityDefinition<PrisonerRoster>(
            Capabilities.PrisonerRoster, ResolutionMode.Exclusive,
            _ => new PrisonerRoster(),
            v => v != null,
            null, null, null, null, null, null, 0), true, null);
        // The validator rejects a payload whose four fractions fall outside 0..1 inclusive, so
        // MachinePresence 1.2 or Fracture -0.1 fails; ContractVersion is not checked.
        broker.RegisterCapability(new CapabilityDefinition<LocusState>(
            Capabilities.LocusState, ResolutionMode.Exclusive,
            _ => new LocusState(),
            v => v != null
                && v.AscensionClock >= 0f && v.AscensionClock <= 1f
                && v.MachinePresence >= 0f && v.MachinePresence <= 1f
                && v.TradeWebHealth >= 0f && v.TradeWebHealth <= 1f
                && v.Fracture >= 0f && v.Fracture <= 1f,
            null, null, "machine presence (0..1, active map)",
            v => v != null ? v.MachinePresence : 0f,
            0d, 1d, 0), true, null);

        if (!_wired)
        {
            _wired = true;
            Bus.GameTick.Subscribe("renrimex.broker", TickHandler);
            DevConsole.Register("renrimex.broker", "Broker", "Dump resolution report",
                () => AshLog.Info("\n" + ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render()));
            InstallPlaytestDump();
        }
        AshLog.Info($"[broker] official capability catalog installed "
            + $"({broker.RegisteredCapabilities().Count} capabilities, defaults ready).");
    }

    private static void InstallPlaytestDump()
    {
        // Any non-empty value of the environment variable turns the dump on; unset or empty leaves
        // it off.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DumpEnvVar))) return;
        // The scheduled closure captures this counter, so it persists across runs of the callback;
        // after three dumps the callback still fires every 600 ticks but returns at once.
        var dumps = 0;
        ModScheduler.ScheduleEvery("renrimex.broker", DumpEveryTicks, () =>
        {
            if (dumps >= MaxDumps) return;
            dumps++;
            AshLog.Info($"\n===== BROKER PLAYTEST DUMP {dumps}/{MaxDumps} =====\n"
                + ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render());
        });
        AshLog.Info($"[broker] {DumpEnvVar} set — will log the resolution report {MaxDumps}× "
            + $"(every {DumpEveryTicks} ticks, once a map is running).");
    }

    /// <summary>JSON listing of the official contracts registered with <paramref name="broker"/>, sorted by name.</summary>
    public static string ExportContractsJson(WorldStateBroker broker)
    {
        // Only the renrimex namespace is exported, and names are sorted ordinally, so the output
        // is stable between runs.
        var ids = broker.RegisteredCapabilities()
            .Where(id => string.Equals(id.Namespace, Capabilities.Ns, StringComparison.OrdinalIgnoreCase))
            .OrderBy(id => id.Name, StringComparer.Ordinal)
            .ToList();
        // The JSON is assembled by hand, and every string value goes through Str for quoting and
        // escaping.
        var sb = new StringBuilder();
        sb.Append("{\n  \"format\": 1,\n");
        sb.Append("  \"generatedBy\": \"AshLoader BrokerCatalog.ExportContractsJson — DO NOT HAND-EDIT\",\n");
        sb.Append("  \"namespace\": \"").Append(Capabilities.Ns).Append("\",\n");
        sb.Append("  \"capabilities\": [\n");
        // Every entry except the last gets a trailing comma so the array stays valid; with no
        // matching ids the array is empty.
        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            // The mode is lowercased, so Aggregate is written as "aggregate"; a null unit or
            // payload type is written as JSON null by Str.
            broker.TryGetCapabilityInfo(id, out var mode, out var unit);
            broker.TryGetPayloadType(id, out var payload);
            sb.Append("    { \"name\": ").Append(Str(id.Name))
                .Append(", \"version\": ").Append(id.Version)
                .Append(", \"mode\": ").Append(Str(mode.ToString().ToLowerInvariant()))
                .Append(", \"unit\": ").Append(Str(unit))
                .Append(", \"payload\": ").Append(Str(payload?.Name))
                .Append(" }")
                .Append(i < ids.Count - 1 ? "," : "")
                .Append('\n');
        }
        sb.Append("  ]\n}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order, the backslash added
    /// for a quote would itself be doubled. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Str(string? s) =>
        s != null ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : "null";

    /// <summary>
    /// Ignores the tick data and only advances the broker; it is stored once in a static field and
    /// subscribed under the renrimex.broker key by Install.
    /// </summary>
    private static readonly Action<GameTickData> TickHandler = _ => WorldStateBroker.Instance.AdvanceTick();
}
