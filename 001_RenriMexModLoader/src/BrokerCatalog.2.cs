using System;
using System.Linq;
using System.Text;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// The official capability layer: typed identities and default providers for the core capabilities, installed at
    /// core startup before any mod can subscribe.
    ///
    /// <para>Nothing here changes what any mod can already call. These are ADDITIONS: typed ids, a default so a downstream
    /// mod's Resolve does not fail on a key nobody has contributed to yet, and the Exclusive/Aggregate split below.</para>
    ///
    /// <para>Capabilities: colony net worth, faction standing, region threat, world locations, captivity roster.</para>
    /// </summary>
    public static class BrokerCatalog
    {
        private static bool _installed;

        public const string DumpEnvVar = "ASHLOADER_BROKER_DUMP";
        public const string ContractsFileName = "broker-contracts.json";

        /// <summary>
        /// Install the official capabilities and seed a default contribution for each, so a downstream mod that calls Resolve
        /// before anyone has pushed data still gets a value. Runs once; later calls return immediately.
        /// </summary>
        public static void Install()
        {
            // Not thread-safe: the flag is set before registration, so a failure partway leaves
            // the catalog half-installed and later calls still return.
            if (_installed) return;
            _installed = true;
            var broker = WorldStateBroker.Instance;

            // Auto-refresh every 300 ticks (~5s at 60 tps).
            broker.EnableAutoRefresh(refreshEveryTicks: 300);
            BrokerSaveDiagnostics.Install();

            // Exclusive: one owner per key.
            broker.RegisterCapability(new CapabilityDefinition<ColonyNetWorth>(
                Capabilities.ColonyNetWorth,
                ResolutionMode.Exclusive,
                defaultFactory: _ => new ColonyNetWorth(0, 0),
                validate: v => v != null && v.Total >= 0,
                unit: "credits",
                selector: v => v == null ? 0 : v.Total));

            // The default is an empty FactionStanding so Resolve returns a non-null value before
            // anyone contributes.
            broker.RegisterCapability(new CapabilityDefinition<FactionStanding>(
                Capabilities.FactionStanding,
                ResolutionMode.Exclusive,
                defaultFactory: _ => new FactionStanding(),
                validate: v => v != null));

            // Aggregate: independently contributed threat levels are summed. The reducer sees the contributor payloads only.
            broker.RegisterCapability(new CapabilityDefinition<RegionThreat>(
                Capabilities.RegionThreat,
                ResolutionMode.Aggregate,
                defaultFactory: _ => new RegionThreat(0f),
                validate: v => v != null,
                reducer: parts => new RegionThreat(parts.Sum(p => (p.Payload?.Level ?? 0f))),
                unit: "threat (normalized, additive)",
                selector: v => v == null ? 0 : v.Level,
                selectorMin: 0,
                selectorMax: null));

            // World locations and the prisoner roster default to empty instances and accept any
            // non-null payload.
            broker.RegisterCapability(new CapabilityDefinition<WorldLocations>(
                Capabilities.WorldLocations, ResolutionMode.Exclusive, defaultFactory: _ => new WorldLocations(), validate: v => v != null));

            broker.RegisterCapability(new CapabilityDefinition<PrisonerRoster>(
                Capabilities.PrisonerRoster, ResolutionMode.Exclusive, defaultFactory: _ => new PrisonerRoster(), validate: v => v != null));

            // Advance the broker on every game tick.
            Bus.GameTick.Subscribe("renrimex.broker", _ => WorldStateBroker.Instance.AdvanceTick());

            // Console playtest surface: dump the resolution report on demand.
            DevConsole.Register("renrimex.broker", "Broker", "Dump resolution report",
                () => AshLog.Info("\n" + ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render()));
            // Registered after the capabilities so the first dump already sees all five.
            InstallPlaytestDump();

            AshLog.Info("[broker] official capability catalog installed (5 capabilities, defaults ready).");
        }

        // The same dump as the "Broker" console command, behind an environment variable, so any playtest produces the
        // resolution report in the log. Bounded (3 dumps) and off by default.
        private static void InstallPlaytestDump()
        {
            // Any non-empty value enables the dump; its content is ignored.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DumpEnvVar))) return;
            int dumps = 0;
            const int max = 3, everyTicks = 600;
            // The callback keeps running after three dumps and just returns; at 600 ticks apart,
            // three dumps span 1800 ticks.
            ModScheduler.ScheduleEvery("renrimex.broker", everyTicks, () =>
            {
                if (dumps >= max) return;
                dumps++;
                AshLog.Info($"\n===== BROKER PLAYTEST DUMP {dumps}/{max} =====\n"
                    + ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render());
            });
            AshLog.Info($"[broker] {DumpEnvVar} set — will log the resolution report {max}× " +
                        $"(every {everyTicks} ticks, once a map is running).");
        }

        /// <summary>
        /// The published capability contract as one JSON document: name, version, mode, unit and payload type of each
        /// capability in the core namespace, ordered by name. This is an EXPORT for people, not a canonical source.
        /// </summary>
        public static string ExportContractsJson(WorldStateBroker b)
        {
            // Ordinal ordering keeps the output stable across cultures, so exports can be compared
            // line by line.
            var caps = b.RegisteredCapabilities()
                .Where(id => string.Equals(id.Namespace, Capabilities.Ns, StringComparison.OrdinalIgnoreCase))
                .OrderBy(id => id.Name, StringComparer.Ordinal)
                .ToList();
            var json = new StringBuilder();
            json.Append("{\n  \"format\": 1,\n");
            json.Append("  \"generatedBy\": \"AshLoader BrokerCatalog.ExportContractsJson — DO NOT HAND-EDIT\",\n");
            json.Append("  \"namespace\": \"" + Capabilities.Ns + "\",\n");
            json.Append("  \"capabilities\": [\n");
            for (int i = 0; i < caps.Count; i++)
            {
                var id = caps[i];
                // Return values are ignored; a failed lookup leaves mode at its default and unit
                // or payload as null, printed as JSON null.
                b.TryGetCapabilityInfo(id, out ResolutionMode mode, out string unit);
                b.TryGetPayloadType(id, out Type payload);
                json.Append($"    {{ \"name\": {Str(id.Name)}, \"version\": {id.Version}, \"mode\": {Str(mode.ToString().ToLowerInvariant())}, \"unit\": {Str(unit)}, \"payload\": {Str(payload?.Name)} }}");
                // No comma after the last entry, since JSON does not allow a trailing comma.
                json.Append(i < caps.Count - 1 ? ",\n" : "\n");
            }
            json.Append("  ]\n}\n");
            return json.ToString();
        }

        // The schema's strings are machine-named, so escaping is defensive rather than expected.
        private static string Str(string s) => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
