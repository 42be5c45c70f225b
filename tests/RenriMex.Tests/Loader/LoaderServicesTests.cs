/*
 * Tests for the mod loader's services, most of which keep static state shared across tests. The
 * first test drives ModContext as one entry point over the event bus, tick scheduler, settings,
 * save data, dev console and capability broker. Others cover settings persisted to a file,
 * save-data sidecars and their staging, including two overlapping saves, console visibility and
 * fault containment, native twin detection, the overrides lock file, log rotation and the Harmony
 * reference name. Tests that touch fault, scheduler or save-data state reset it, and swapped hooks
 * or environment variables are restored in finally blocks.
 */
using System.Reflection;
using RenriMex.ModLoader;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Loader;

public class LoaderServicesTests
{
    [Fact]
    public void ModContextReachesBusSchedulerSettingsSaveDataCommandsAndBroker()
    {
        // State left by other tests would change counts such as ProviderCount, so the static
        // services are reset and the scheduler initialized before the context is built.
        ModFault.Reset(); ModScheduler.Reset(); ModScheduler.Initialize(); ModSaveData.Reset();
        var ctx = new ModContext("mod.facade", 30);
        string? got = null;
        ctx.Subscribe("facade.event", e => got = e.As<string>());
        ctx.Emit("facade.event", "hello");
        Assert.Equal("hello", got);
        int ticks = 0, work = 0;
        ctx.OnGameTick(_ => ticks++);
        ctx.ScheduleEvery(2, () => work++);
        // Four ticks run the OnGameTick handler four times; the every-2 schedule runs on every
        // second tick, giving (4, 2).
        for (int i = 0; i < 4; i++) Bus.GameTick.Publish(new GameTickData(null));
        Assert.Equal((4, 2), (ticks, work));
        // The asserts expect an out-of-range default to be brought into range: 7.6 with a maximum
        // of 5 gives 5.0, and index 3 of two choices gives 0.
        var slider = ctx.AddSlider("speed", "Speed", 0, 5, 7.6, integral: true);
        Assert.Equal(5.0, slider.Default);
        Assert.Equal(0, ctx.AddChoice("mode", "Mode", new[] { "a", "b" }, 3).Default);
        Assert.Contains(ModSettings.For("mod.facade"), s => s.Key == "speed");
        ctx.RegisterSaveData(2, () => "blob", _ => { });
        Assert.Equal(1, ModSaveData.ProviderCount);
        ctx.AddPlayerCommand("Tools", "Say hi", () => got = "hi");
        // The last command registered under this mod id is the one just added.
        var cmd = DevConsole.Commands.Last(c => c.ModId == "mod.facade");
        Assert.True(cmd.PlayerSafe);
        DevConsole.Invoke(cmd);
        Assert.Equal("hi", got);
        var id = new CapabilityId("facade", "value", 1);
        ctx.RegisterCapability(new CapabilityDefinition<string>(id, ResolutionMode.Query, _ => "default"));
        Assert.Equal("default", ctx.Query<string>(id));
        // Resetting again keeps this provider and its scheduled work out of later tests.
        ModScheduler.Reset(); ModSaveData.Reset();
    }

    [Fact]
    public void SettingsPersistToTheirFileAndComeBack()
    {
        using var dir = new TempDir();
        string file = dir["settings.ini"];
        ModSettings.UseFile(file);
        var ctx = new ModContext("mod.settings");
        var toggle = ctx.AddToggle("fast", "Fast", false);
        var choice = ctx.AddChoice("theme", "Theme", new[] { "dark", "light" }, 0);
        // Values are keyed by the setting objects; afterwards the file is expected to hold a
        // "mod.settings/fast=" entry.
        ModSettings.Apply(new Dictionary<ModSetting, object> { [toggle] = true, [choice] = 1 });
        Assert.Contains("mod.settings/fast=", File.ReadAllText(file));
        ModSettings.ResetToDefaults("mod.settings");
        Assert.False(toggle.Bool);
        ModSettings.Apply(new Dictionary<ModSetting, object> { [toggle] = true });
        ModSettings.UseFile(dir["other.ini"]);
        // After true is applied, switching to another file and back is expected to read true from
        // the stored file.
        ModSettings.UseFile(file);                              // the stored value is adopted again
        Assert.True(ModSettings.For("mod.settings").Single(s => s.Key == "fast").Bool);
    }

    [Fact]
    public void SaveDataWritesASidecarThenStagesAndDispatchesIt()
    {
        using var dir = new TempDir();
        ModSaveData.Reset();
        string save = dir.Write("colony.sav", "save");
        var loads = new List<ModSaveLoad>();
        ModSaveData.Register("mod.saves", "mod.saves", 3, () => "{\"coins\":5}", loads.Add);
        // The second provider returns null. Both providers still get a load record on dispatch,
        // but only the first is expected to have Existed set.
        ModSaveData.Register("mod.fresh", "mod.fresh", 1, () => null!, loads.Add);
        ModSaveData.WriteSidecar(save);
        string sidecar = save + ModSaveData.SidecarSuffix;
        Assert.True(File.Exists(sidecar));
        Assert.Contains("coins", File.ReadAllText(sidecar));
        ModSaveData.Stage(save);
        ModSaveData.DispatchPending();
        Assert.Equal(2, loads.Count);
        var mine = loads.Single(l => l.Existed);
        Assert.Equal(("{\"coins\":5}", 3), (mine.Data, mine.Version));
        // Dispatch is expected to consume what was staged, so a second call adds nothing.
        ModSaveData.DispatchPending();                          // nothing staged: nothing dispatched twice
        Assert.Equal(2, loads.Count);

        // Two saves of the same file while the game is still writing: the older watcher gives up
        // first and must leave the shared pending file to the newer save.
        int coins = 6;
        // The counter gives each provider call a different string, so the final sidecar shows
        // which save won. The test expects the second value, "coins 7".
        ModSaveData.Register("mod.saves", "mod.saves", 3, () => "coins " + coins++, loads.Add);
        var (probe, watchLimit) = (ModSaveData.SavingProbe, ModSaveData.SaveWatchLimit);
        // The probe makes the game look as if it is always still writing. With a 600 ms limit and
        // the second save 300 ms later, the first watcher's limit runs out while the second is
        // still watching.
        ModSaveData.SavingProbe = () => true;
        ModSaveData.SaveWatchLimit = TimeSpan.FromMilliseconds(600);
        try
        {
            ModSaveData.WriteSidecar(save);
            Thread.Sleep(300);
            ModSaveData.WriteSidecar(save);
            // Waits up to 5 seconds for the pending file to disappear.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(sidecar + ModSaveData.PendingSuffix), 5000));
            Assert.Contains("coins 7", File.ReadAllText(sidecar));
        }
        finally { ModSaveData.SavingProbe = probe; ModSaveData.SaveWatchLimit = watchLimit; }
        ModSaveData.Reset();
    }

    [Fact]
    public void DevConsoleShowsOnlyPlayerCommandsOutsideADevSession()
    {
        DevConsole.Register("mod.dev", "", "Dev only", () => { });
        // The trailing true marks a player command. Only that command is expected to stay visible
        // when the console is not enabled, hence 2 or 1.
        DevConsole.Register("mod.dev", "Play", "For players", () => throw new Exception("bad"), true);
        var mine = DevConsole.Commands.Where(c => c.ModId == "mod.dev").ToList();
        Assert.Equal("mod.dev", mine[0].Category);               // empty category falls back to the mod id
        var visible = DevConsole.VisibleCommands.Where(c => c.ModId == "mod.dev").ToList();
        Assert.Equal(DevConsole.Enabled ? 2 : 1, visible.Count);
        ModFault.Reset();
        // The exception is expected to be recorded as one fault against the mod instead of
        // propagating.
        DevConsole.Invoke(mine[1]);                              // a throwing command is contained
        Assert.Equal(1, ModFault.FaultCount("mod.dev"));
        ModFault.Reset();
    }

    [Fact]
    public void TwinGuardPicksTheNewerCopy()
    {
        using var dir = new TempDir();
        dir.Write("native/Older/mod.json", "{\"id\":\"twin.old\",\"version\":\"1.2.0\"}");
        Directory.CreateDirectory(dir["native/Older/Dec"]);
        dir.Write("native/Newer/About.xml", "<ModInfo><ModVersion>2.0.0</ModVersion></ModInfo>");
        Directory.CreateDirectory(dir["native/Newer/Assembly"]);
        dir.Write("native/NoCode/mod.json", "{\"id\":\"twin.nocode\"}");
        var loaderMods = new List<ModInfo>
        {
            new() { Id = "twin.old", Version = "1.10.0", Dir = dir["hub/a"] },
            new() { Id = "Newer", Version = "2.0.0-beta.1", Dir = dir["hub/b"] },
            new() { Id = "twin.nocode", Version = "9.0", Dir = dir["hub/c"] },
        };
        // Only Older and Newer are expected to count: NoCode has a manifest but no subfolder like
        // the others, and Missing has no folder at all.
        var twins = NativeTwinGuard.Find(loaderMods, dir["native"], new[] { "Older", "Newer", "NoCode", "Missing" });
        Assert.Equal(2, twins.Count);
        // Versions compare by number, so 10 beats 2 in the minor part, while a pre-release of
        // 2.0.0 ranks below 2.0.0.
        Assert.True(twins.Single(t => t.Id == "twin.old").LoaderWins);      // 1.10.0 beats 1.2.0
        Assert.False(twins.Single(t => t.Id == "Newer").LoaderWins);        // a pre-release is older
        // A native root that does not exist yields no twins.
        Assert.Empty(NativeTwinGuard.Find(loaderMods, dir["nowhere"], new[] { "Older" }));
    }

    [Fact]
    public void OverridesLockHoldsTheFileAndSweepsTheTemp()
    {
        using var dir = new TempDir();
        // A leftover temp file from an interrupted write is expected to be removed by Acquire.
        dir.Write("ashloader.overrides.json.tmp", "torn");
        OverridesLock.Acquire(dir.Path);
        try
        {
            Assert.True(OverridesLock.Held);
            Assert.False(File.Exists(dir["ashloader.overrides.json.tmp"]));
            // While the lock is held, an exclusive open fails; after Release the same open
            // succeeds.
            Assert.Throws<IOException>(() => new FileStream(dir["ashloader.overrides.lock"], FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        }
        finally { OverridesLock.Release(); }
        Assert.False(OverridesLock.Held);
        using (new FileStream(dir["ashloader.overrides.lock"], FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }

    [Fact]
    public void LogKeepsThreePreviousRuns()
    {
        using var dir = new TempDir();
        string log = dir["ashloader.log"];
        // The previous path is kept so the finally block can restore it and re-initialize logging
        // for later tests.
        string? before = Environment.GetEnvironmentVariable(AshLog.LogPathEnvVar);
        Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, log);
        try
        {
            // Each Init rotates the log. After five runs: current holds run 5, ".1" run 4, ".3"
            // run 2, and run 1 is dropped, since there is no ".4".
            for (int run = 1; run <= 5; run++) { AshLog.Init(); AshLog.Info("run " + run); }
            Assert.Contains("run 5", File.ReadAllText(log));
            Assert.Contains("run 4", File.ReadAllText(log + ".1"));
            Assert.Contains("run 2", File.ReadAllText(log + ".3"));
            Assert.False(File.Exists(log + ".4"));
        }
        finally { Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, before); AshLog.Init(); }
    }

    [Fact]
    public void TheLoaderReferencesHarmonyAsAshHarmony()
    {
        var loader = typeof(Entry).Assembly;
        var refs = loader.GetReferencedAssemblies().Select(r => r.Name).ToList();
        Assert.Contains("AshHarmony", refs);
        Assert.DoesNotContain("0Harmony", refs);
        // The DLL shipped beside the loader must also carry the AshHarmony assembly name, not only
        // the reference.
        string beside = Path.Combine(Path.GetDirectoryName(loader.Location)!, "AshHarmony.dll");
        Assert.Equal("AshHarmony", AssemblyName.GetAssemblyName(beside).Name);
    }
}
