/*
 * Exercises the mod event bus, the tick-driven scheduler and the world-state broker through static
 * entry points whose state is shared across the process. Because of that, the bus and scheduler
 * tests reset ModFault (and ModScheduler where used) before and after, so fault counts and
 * disabled flags cannot leak between tests. Broker tests define capabilities in the tests family
 * through one helper. They register providers either directly or through ModContext with a load
 * order, then read back the resolved value, the reported winner and the effect of JSON overrides.
 */
using RenriMex.ModLoader;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Loader;

public class BusTests
{
    [Fact]
    public void AFaultingSubscriberIsIsolatedThenDisabledAfterItsBudget()
    {
        // Fault counts and disabled flags are static, so a clean slate is needed before counting
        // faults.
        ModFault.Reset();
        var good = new List<string>();
        Bus.Subscribe("bus.test", "mod.good", e => good.Add(e.As<string>()!));
        int badCalls = 0;
        // This subscriber throws on every call, so each emit it receives adds one fault until its
        // budget runs out.
        Bus.Subscribe("bus.test", "mod.bad", _ => { badCalls++; throw new InvalidOperationException("boom"); });
        Assert.Equal(2, Bus.SubscriberCount("bus.test"));
        // Emitting two more than the threshold shows the cut-off: if the threshold were 3, five
        // events go out, the good subscriber sees all five and the bad one only three before it is
        // disabled.
        for (int i = 0; i < ModFault.DisableThreshold + 2; i++) Bus.Emit("bus.test", "e" + i);
        Assert.Equal(ModFault.DisableThreshold + 2, good.Count);
        Assert.Equal(ModFault.DisableThreshold, badCalls);
        Assert.True(ModFault.IsDisabled("mod.bad"));
        Assert.Equal(ModFault.DisableThreshold, ModFault.FaultCount("mod.bad"));
        ModFault.Disable(ModFault.CoreId, "test");
        Assert.False(ModFault.IsDisabled(ModFault.CoreId));   // the core is never disabled
        // Reset again so the disabled mod.bad does not affect later tests.
        ModFault.Reset();
    }

    [Fact]
    public void GameTickDrivesTheSchedulerJobsOnceJobsAndUnschedule()
    {
        ModFault.Reset();
        ModScheduler.Reset();
        ModScheduler.Initialize();
        ModScheduler.Initialize();                              // re-wiring must not double the ticks
        int every3 = 0, every1 = 0, once = 0;
        // The handle is kept so this job can be unscheduled later; the other jobs are left
        // running.
        var handle = ModScheduler.ScheduleEvery("mod.sched", 3, () => every3++);
        ModScheduler.ScheduleEvery("mod.sched", 1, () => every1++);
        ModScheduler.ScheduleOnce("mod.sched", () => once++);
        // A zero interval is rejected by returning null rather than throwing, and no job is added.
        Assert.Null(ModScheduler.ScheduleEvery("mod.sched", 0, () => { }));
        // Publishing GameTick directly drives the scheduler; nine ticks is a multiple of three, so
        // the every-3 job fires exactly three times whatever tick it started on.
        for (int i = 0; i < 9; i++) Bus.GameTick.Publish(new GameTickData(null));
        Assert.Equal(9, every1);
        Assert.Equal(3, every3);                                // whatever the phase offset: once per 3 ticks
        Assert.Equal(1, once);
        ModScheduler.Unschedule(handle);
        for (int i = 0; i < 6; i++) Bus.GameTick.Publish(new GameTickData(null));
        Assert.Equal(3, every3);
        // Three jobs were accepted; the once job removes itself after running and every3 was
        // unscheduled, leaving only the every-1 job.
        Assert.Equal(1, ModScheduler.JobCount);
        ModScheduler.Reset();
    }
}

public class BrokerTests
{
    sealed record Level(double Value);

    /// <summary>
    /// A provider whose capability, priority and answer are fixed at construction, so one class can
    /// stand in for a normal, an out-of-range or a throwing provider.
    /// </summary>
    sealed class Provider(CapabilityId cap, int priority, Func<Level> value) : ICapabilityProvider<Level>
    {
        public CapabilityId Capability => cap;
        public int Priority => priority;
        public Level Provide() => value();
    }

    /// <summary>
    /// Registers a version-1 capability whose default is -1, whose validator rejects null, whose
    /// reducer sums the payloads for aggregate mode and whose selector must lie in 0..100.
    /// </summary>
    static CapabilityId Define(string name, ResolutionMode mode)
    {
        var id = new CapabilityId("tests", name, 1);
        WorldStateBroker.Instance.RegisterCapability(new CapabilityDefinition<Level>(id, mode,
            defaultFactory: _ => new Level(-1), validate: v => v != null,
            reducer: parts => new Level(parts.Sum(p => p.Payload.Value)), unit: "u",
            selector: v => v.Value, selectorMin: 0, selectorMax: 100));
        return id;
    }

    [Fact]
    public void ExclusiveResolutionFollowsPriorityLoadOrderValidatorsAndFaults()
    {
        ModFault.Reset();
        var broker = WorldStateBroker.Instance;
        var id = Define("exclusive", ResolutionMode.Exclusive);
        // With no providers the default factory answers, and TryGetResolution names the loader as
        // winner with byProvider false.
        Assert.Equal(-1, broker.Query<Level>(id).Value);                      // loader default
        Assert.True(broker.TryGetResolution(id, out var w, out var byProvider));
        Assert.Equal(("renrimex.loader", false), (w, byProvider));

        new ModContext("mod.low", 50).RegisterProvider(new Provider(id, 10, () => new Level(1)));
        new ModContext("mod.tie.late", 60).RegisterProvider(new Provider(id, 20, () => new Level(3)));
        new ModContext("mod.tie.early", 40).RegisterProvider(new Provider(id, 20, () => new Level(2)));
        // Priorities are 10, 20 and 20; the two 20s tie and load order 40 beats 60, giving 2.
        Assert.Equal(2, broker.Query<Level>(id).Value);                       // top priority, lower load order wins the tie

        var tooHigh = new Provider(id, 30, () => new Level(1000));            // outside the selector bounds
        broker.RegisterProvider(tooHigh, "mod.invalid", 1);
        // Priority 30 outranks the rest, but 1000 is above selectorMax 100, so the answer is
        // rejected and resolution falls back to the value 2.
        Assert.Equal(2, broker.Query<Level>(id).Value);

        broker.RegisterProvider(new Provider(id, 40, () => throw new InvalidOperationException()), "mod.thrower", 1);
        // The throwing provider at priority 40 is skipped and the answer stays 2, while the
        // exception is recorded as a fault against its mod.
        Assert.Equal(2, broker.Query<Level>(id).Value);
        Assert.Equal(1, ModFault.FaultCount("mod.thrower"));

        ModFault.Disable("mod.tie.early", "test");
        // The broker is invalidated after the disable so it resolves again; with the tie winner
        // gone, mod.tie.late at priority 20 answers 3.
        broker.Invalidate(id);
        Assert.Equal(3, broker.Query<Level>(id).Value);
        ModFault.Reset();
    }

    [Fact]
    public void AggregateComposesAndOverridesReorderOrDisableProviders()
    {
        ModFault.Reset();
        var broker = WorldStateBroker.Instance;
        var agg = Define("aggregate", ResolutionMode.Aggregate);
        broker.RegisterProvider(new Provider(agg, 5, () => new Level(1.5)), "mod.a", 1);
        broker.RegisterProvider(new Provider(agg, 5, () => new Level(2)), "mod.b", 2);
        // Aggregate mode runs the reducer over both answers: 1.5 + 2 = 3.5, and the winner is
        // reported as "composed".
        Assert.Equal(3.5, broker.Query<Level>(agg).Value);
        Assert.True(broker.TryGetResolution(agg, out var winner, out _));
        Assert.Equal("composed", winner);

        var ex = Define("override", ResolutionMode.Exclusive);
        broker.RegisterProvider(new Provider(ex, 50, () => new Level(50)), "mod.high", 1);
        broker.RegisterProvider(new Provider(ex, 10, () => new Level(10)), "mod.raised", 2);
        int changes = 0;
        // The subscription is disposed at the end of the test by using, so the watcher does not
        // outlive it.
        using var sub = broker.OnChanged(ex, "mod.watcher", () => changes++);
        Assert.Equal(50, broker.Query<Level>(ex).Value);
        // Overrides are keyed by the capability id's string form: mod.raised gets an effective
        // priority of 90 and mod.b is switched off in the aggregate.
        broker.LoadOverrides("{\"format\":1,\"capabilities\":{\"" + ex + "\":[{\"providerModId\":\"mod.raised\",\"enabled\":true,\"effectivePriority\":90}]," +
                             "\"" + agg + "\":[{\"providerModId\":\"mod.b\",\"enabled\":false}]}}");
        Assert.True(changes > 0);
        // The effective priority of 90 now beats 50, so mod.raised's 10 wins, and the aggregate
        // sums only mod.a's 1.5.
        Assert.Equal(10, broker.Query<Level>(ex).Value);
        Assert.Equal(1.5, broker.Query<Level>(agg).Value);
        var raised = broker.DescribeProviders(ex).Single(p => p.ModId == "mod.raised");
        // The declared priority is kept and the override is reported separately as the effective
        // priority.
        Assert.Equal((10, 90), (raised.Priority, raised.EffectivePriority));

        Assert.True(broker.TryQuery<Level>(new CapabilityRequest("tests", "override", 1), out var v, out int version));
        Assert.Equal((10.0, 1), (v.Value, version));
        // Only version 1 was defined, so a request for version 2 finds nothing.
        Assert.False(broker.TryQuery<Level>(new CapabilityRequest("tests", "override", 2), out _, out _));

        // A mod may not define a capability in the reserved family.
        new ModContext("mod.sneaky").RegisterCapability(new CapabilityDefinition<Level>(new CapabilityId("renrimex", "sneaky", 1), ResolutionMode.Query));
        Assert.DoesNotContain(broker.RegisteredCapabilities(), c => c.Name == "sneaky");
        // Loading an empty override document resets the shared singleton for later tests.
        broker.LoadOverrides("{}");
    }

    [Fact]
    public void CatalogInstallsTheOfficialContractsAndExportsThem()
    {
        BrokerCatalog.Install();
        var broker = WorldStateBroker.Instance;
        // No provider is registered for these contracts, so their defaults answer with zeros.
        Assert.Equal(0L, broker.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth).Total);
        Assert.Equal(0f, broker.Query<RegionThreat>(Capabilities.RegionThreat).Level);
        string json = BrokerCatalog.ExportContractsJson(broker);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var caps = doc.RootElement.GetProperty("capabilities").EnumerateArray().ToList();
        Assert.Equal(6, caps.Count);
        // The exported list must already be in ordinal name order, so comparing it with its own
        // sorted copy checks the ordering.
        Assert.Equal(caps.Select(c => c.GetProperty("name").GetString()).OrderBy(n => n, StringComparer.Ordinal), caps.Select(c => c.GetProperty("name").GetString()));
        var threat = caps.Single(c => c.GetProperty("name").GetString() == "region.threat");
        Assert.Equal("aggregate", threat.GetProperty("mode").GetString());
        Assert.Equal("RegionThreat", threat.GetProperty("payload").GetString());

        // LocusState must stay within 0..1: an out-of-range answer falls back to the default.
        broker.RegisterProvider(new LocusProvider(), "mod.locus", 1);
        // The provider answers 1.5, which is outside 0..1, so the query returns the default of 0.
        Assert.Equal(0f, broker.Query<LocusState>(Capabilities.LocusState).MachinePresence);

        string report = ResolutionSnapshot.Capture(broker).Render();
        // The report line pairs the capability id with its mode and unit label in a fixed layout.
        Assert.Contains("renrimex:region.threat@1   [AGGREGATE, unit=threat (normalized, additive)]", report);
        Assert.Contains("mod.locus", report);
        Assert.Contains("(loader default)", report);
    }

    sealed class LocusProvider : ICapabilityProvider<LocusState>
    {
        public CapabilityId Capability => Capabilities.LocusState;
        public int Priority => 10;
        public LocusState Provide() { var s = new LocusState(); s.MachinePresence = 1.5f; return s; }
    }
}
