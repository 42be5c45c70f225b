/*
 * Boots the mod loader once per test run over a prepared temp layout, runs the game's scripted
 * session in the engine host, and then checks what that single run left behind. The run leaves the
 * loader log, the captured console output, bus events, tick and schedule counts, save loads, and
 * JSON reports written beside the loader assembly. LoaderInGame builds the data folder, the mods
 * root and the user folder, then sets environment variables and registers an observer mod. It then
 * calls ModLoaderCore.Boot and only after that starts the host session. Every Fact in
 * LoaderInGameTests reads LoaderInGame.Instance, so they all share that one run and its state. The
 * last test instead starts the host as its own process with a startup hook.
 */
using Godot.Host;
using RenriMex.ModLoader;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using AshLog = RenriMex.ModLoader.AshLog;
using RenriMex.Shared.Integration.Aoa;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Game;

/// <summary>
/// The loader booted in the game stand-in, once per test run, as the game runs it: a data folder with what the Hub
/// writes, a mods root with an exported mod and mods in several states, native mods in the game's user folder,
/// then the game's scripted session with the hooks installed. The tests read what the session left behind.
/// </summary>
public sealed class LoaderInGame
{
    /// <summary>
    /// Lazy builds the instance on first access and only once, so the whole boot and session run a
    /// single time however many tests read Instance. With Lazy's default thread-safety mode, tests
    /// that touch it at the same moment wait for that one construction.
    /// </summary>
    static readonly Lazy<LoaderInGame> Shared = new(() => new LoaderInGame());
    public static LoaderInGame Instance => Shared.Value;

    public readonly TempDir Dir = new();
    public string Data => Dir["data"];
    public string Mods => Dir["mods"];
    /// <summary>
    /// Folder of the loader assembly itself; the bench trigger file, ashloader.compat.json and
    /// ashloader.modbench.json live here, so they sit in the test build output rather than in the
    /// temp folder.
    /// </summary>
    public string LoaderBin => Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location)!;
    /// <summary>
    /// Output holds only what the session printed after Console.SetOut, not what Boot printed; Log
    /// is the loader log path that AshLog.Init is pointed at.
    /// </summary>
    public readonly string Output, Log;
    /// <summary>
    /// Filled during the session by the bus subscriptions and observer callbacks registered below;
    /// ExitCode is copied from the host after it stops.
    /// </summary>
    public readonly List<BusEvent> Events = new();
    public readonly List<ModSaveLoad> Loads = new();
    public int Ticks, Scheduled, ExitCode;

    LoaderInGame()
    {
        string example = Path.Combine(Repo.Root, "003_RenriMexShared", "example");
        // bundle.json is read with the shared AshJson options, and the null-forgiving operator
        // means a null result would only fail later, inside the exporter.
        var bundle = System.Text.Json.JsonSerializer.Deserialize<DefinitionBundle>(File.ReadAllText(Path.Combine(example, "bundle.json")), RenriMex.Shared.Core.AshJson.Default)!;
        CopyTree(Path.Combine(example, "mod"), Dir["src"]);
        // The example mod's sources are copied to "src" and exported under the name Ironhold. The
        // exported folder is then copied into the mods root, where the first test expects "mod
        // 'Ironhold': passed".
        string exported = new AoaModExporter().Export(Dir["src"], "Ironhold", bundle)!;
        CopyTree(exported, Path.Combine(Mods, "Ironhold"));
        // Two folders declare the id forgework. One is kept and the other is rejected with
        // "another folder already has this id", and the kept one's consumes entry for
        // renrimex.region must survive the rejected copy's empty list.
        Dir.Write("mods/forgework/mod.json", "{\"id\":\"forgework\",\"version\":\"1.0.0\",\"loadOrder\":10,\"consumes\":[\"renrimex.region\"]}");
        Dir.Write("mods/forgework-copy/mod.json", "{\"id\":\"forgework\",\"consumes\":[]}");
        // Declares the Forge_Work action and maps it for Humanoid, which the session later prints
        // as "crafting at Forge: work animation Forge_Work".
        Dir.Write("mods/forgework/Decs/Work.xml", "<Decs><ActionAnimType decName=\"Forge_Work\"/><AnimTreeDec decName=\"Humanoid\"><Actions><Forge_Work>Humanoid/Hammer</Forge_Work></Actions></AnimTreeDec></Decs>");
        Dir.Write("mods/badpile/mod.json", "{\"id\":\"badpile\"}");
        // "lots" cannot convert to the Int32 MaxStackCount, so the loader reports a dec error
        // while the game still exits with 0.
        Dir.Write("mods/badpile/Decs/Pile.xml", "<Decs><ItemDec decName=\"BadPile\"><MaxStackCount>lots</MaxStackCount></ItemDec></Decs>");
        // Same id as the native mod under user/Mods/Twin but a higher version (2.0.0 against
        // 1.0.0). The tests expect this copy to be DISABLED with "cannot hand over" in the log,
        // and TwinNative rather than TwinHub to be served.
        Dir.Write("mods/twin/mod.json", "{\"id\":\"twinmod\",\"version\":\"2.0.0\"}");
        Dir.Write("mods/twin/Decs/Twin.xml", "<Decs><ItemDec decName=\"TwinHub\"/></Decs>");
        // Each of these four folders maps to one outcome in the first test: disabled by its
        // manifest, no id, revoked by the blocklist written below, and mod.json that is not JSON.
        Dir.Write("mods/off/mod.json", "{\"id\":\"core.off\",\"enabled\":false}");
        Dir.Write("mods/noid/mod.json", "{\"name\":\"no id\"}");
        Dir.Write("mods/revoked/mod.json", "{\"id\":\"core.revoked\"}");
        Dir.Write("mods/broken/mod.json", "{ broken");
        // Turns off forgework as a provider of one capability, which the loader reports as
        // "[overrides] 1 provider override(s)".
        Dir.Write("mods/ashloader.overrides.json", "{\"format\":1,\"capabilities\":{\"renrimex:region.threat@1\":[{\"providerModId\":\"forgework\",\"enabled\":false}]}}");
        Dir.Write("data/ashloader.blocklist.json", "{\"mods\":[{\"id\":\"core.revoked\"}]}");
        // Off Windows the mods root is written as a Windows path on drive Z: with backslashes, the
        // same form the Hub writes (HubWithGameTests asserts it). For example, a temp path
        // /tmp/x/mods becomes Z:\tmp\x\mods.
        Dir.Write("data/ashloader.mods.txt", OperatingSystem.IsWindows() ? Mods : "Z:" + Mods.Replace('/', '\\'));

        // Text in a .dll file, so the native mod guard has to skip it; a test expects an entry
        // starting with this relative path in NativeModLoadGuard.Skipped.
        Dir.Write("user/Mods/Broken/Assembly/Broken.dll", "this is not an assembly");
        Dir.Write("user/Mods/Twin/mod.json", "{\"id\":\"twinmod\",\"version\":\"1.0.0\"}");
        Dir.Write("user/Mods/Twin/Dec/Twin.xml", "<Decs><ItemDec decName=\"TwinNative\"/></Decs>");
        // Both native folders are active and listed in this order, written in the format produced
        // by Dec.Recorder.WriteSimple.
        var active = new List<string> { "Broken", "Twin" };
        Dir.Write("user/ActiveMods.xml", Dec.Recorder.WriteSimple(active, "ActiveMods"));
        Dir.Write("user/ModOrder.xml", Dec.Recorder.WriteSimple(active, "ModOrder"));

        Log = Dir["ashloader.log"];
        // Both variables must be set before AshLog.Init so the log goes to Log, and before the
        // session so the engine's user folder is the temp "user" folder. The finally block clears
        // them again.
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", Dir["user"]);
        Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, Log);
        AshLog.Init();
        // An empty ashloader.modbench.txt sits beside the loader only while Boot runs and is
        // deleted before the session. The tests then read ashloader.modbench.json from the same
        // folder.
        File.WriteAllText(Path.Combine(LoaderBin, "ashloader.modbench.txt"), "");

        // The nine event names are subscribed under one subscriber id, and every published event
        // is appended to Events. TheGameEmitPointsPublishTheirEvents uses Single, so each of these
        // must be published exactly once in the session.
        foreach (var name in new[] { "SaveStarting", "DestinationDiscovered", "ExpeditionStarted", "WorldClosed", "PawnDied", "PawnDowned", "DamageDealt", "AgentGroupSpawned", "CombatState" })
            Bus.Subscribe(name, "tests.observer", Events.Add);
        // Observer mod that counts game ticks and the every-10 schedule, and registers version 1
        // save data "observer-data". Each load result is recorded in Loads, which the sidecar test
        // checks for Existed, Data and Version.
        var observer = new ModContext("tests.observer");
        observer.OnGameTick(_ => Ticks++);
        observer.ScheduleEvery(10, () => Scheduled++);
        observer.RegisterSaveData(1, () => "observer-data", Loads.Add);

        var output = new StringWriter();
        var stdout = Console.Out;
        try
        {
            _ = typeof(Ascent.Engine.GameRoot);           // the game's assembly is loaded, as when the game runs
            // The asset bridge is copied into the data folder before Boot; the bridge tests expect
            // "Asset bridge installed (contract v5)" in the log.
            File.Copy(Path.Combine(LoaderBin, "AshAssetBridge.dll"), Path.Combine(Data, "AshAssetBridge.dll"));
            ModLoaderCore.Boot(Data);                     // where the patched GameRoot._Ready calls Entry.Bootstrap
            File.Delete(Path.Combine(LoaderBin, "ashloader.modbench.txt"));
            // Console output is captured only from here on, so Output holds the session's prints
            // and not the boot messages.
            Console.SetOut(output);
            var host = new Host("Ascent of Ashes");
            host.Add(new Ascent.Engine.GameRoot());
            // Runs frames until the game quits, capped at 600; the tick test needs at least 60 of
            // them to have reached the observer.
            host.RunUntil(() => host.Quit, 600);
            ExitCode = host.ExitCode;
        }
        finally
        {
            // Runs whether or not the session throws. It restores the console, releases
            // OverridesLock and clears the two variables so later tests in the process do not
            // inherit the log path or user folder.
            Console.SetOut(stdout);
            OverridesLock.Release();
            Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, null);
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", null);
        }
        Output = output.ToString();
    }

    /// <summary>
    /// Read afresh from disk on each access, so it includes everything the loader wrote up to that
    /// moment.
    /// </summary>
    public string LogText => File.ReadAllText(Log);

    /// <summary>
    /// Copies every file under from to the same relative path under to, creating directories and
    /// overwriting existing files; empty directories are not copied because only files are
    /// enumerated.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
        }
    }
}

public static class Repo
{
    /// <summary>
    /// Computed once when Repo is first used; a throw from Find surfaces as a
    /// TypeInitializationException on that first use.
    /// </summary>
    public static readonly string Root = Find();
    static string Find()
    {
        // Walks up from the test binary folder and returns the first ancestor containing
        // RenriMex.sln; the root of the drive is the last folder tried before the throw.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "RenriMex.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("RenriMex.sln");
    }
}

public class LoaderInGameTests
{
    /// <summary>
    /// Every test reads the same shared run, so none of them may change its state.
    /// </summary>
    static LoaderInGame Game => LoaderInGame.Instance;

    [Fact]
    public void TheLoaderReadsTheHubFilesAndLogsEachModsOutcome()
    {
        string log = Game.LogText;
        Assert.Equal(0, Game.ExitCode);
        Assert.Contains("mod 'Ironhold': passed", log);
        Assert.Contains("mod 'forgework': passed", log);
        Assert.Contains("mod 'core.off': DISABLED", log);
        Assert.Contains("REJECTED mod 'noid': mod.json has no id", log);
        Assert.Contains("REJECTED mod 'core.revoked': revoked by the blocklist", log);
        Assert.Contains("REJECTED mod 'broken': mod.json is not readable JSON", log);
        Assert.Contains("[overrides] 1 provider override(s)", log);
        Assert.Contains("Game compatibility: OK", log);
        using var contracts = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.Mods, BrokerCatalog.ContractsFileName)));
        // Six capability entries are expected in the contracts file the loader writes into the
        // mods root under BrokerCatalog.ContractsFileName.
        Assert.Equal(6, contracts.RootElement.GetProperty("capabilities").GetArrayLength());
        using var compat = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.LoaderBin, "ashloader.compat.json")));
        Assert.True(compat.RootElement.GetProperty("compatible").GetBoolean());
        Assert.Equal("entities", compat.RootElement.GetProperty("entityLayerGeneration").GetString());
        Assert.Contains("\"listWriteMs\"", File.ReadAllText(Path.Combine(Game.LoaderBin, "ashloader.modbench.json")));
    }

    [Fact]
    public void TheBenchRecordsTheGamesOwnLoadModsOnceItHasRun() =>
        Assert.Matches("\"inSituLoadModsMs\": [0-9]", File.ReadAllText(Path.Combine(Game.LoaderBin, "ashloader.modbench.json")));

    [Fact]
    public void ARejectedModsDeclarationsLeaveTheKeptModsInPlace()
    {
        Assert.Contains("REJECTED mod 'forgework': another folder already has this id", Game.LogText);
        // The rejected duplicate's empty consumes list must not remove the kept forgework from the
        // consumers of renrimex.region.
        Assert.Contains("forgework", ModCapabilityRegistry.ConsumersOf("renrimex.region"));
    }

    [Fact]
    public void ATwinThatFallsBackIsDisabledAndNotServed()
    {
        Assert.Contains("mod 'twinmod': DISABLED", Game.LogText);
        Assert.DoesNotContain("mod 'twinmod': passed", Game.LogText);
        Assert.Contains("Asset bridge installed (contract v5) for 3 mod(s).", Game.LogText);
    }

    [Fact]
    public void ADecValueThatDoesNotConvertIsReportedAndTheGameGoesOn()
    {
        Assert.Equal(0, Game.ExitCode);
        Assert.Contains("[dec] ERROR: badpile: ItemDec.MaxStackCount 'lots' is not a Int32", Game.LogText);
        Assert.Contains("crafting at Forge: work animation Forge_Work", Game.Output);
    }

    [Fact]
    public void GameTickReachesTheSchedulerAndTheBroker()
    {
        Assert.True(Game.Ticks >= 60, $"{Game.Ticks} ticks");
        // Allows one either way around Ticks / 10. With 63 ticks, 63 / 10 is 6 in integer
        // division, so Scheduled may be 5, 6 or 7, depending on where the first tick falls against
        // the 10-tick period.
        Assert.InRange(Game.Scheduled, Game.Ticks / 10 - 1, Game.Ticks / 10 + 1);
        Assert.Contains("60 frames played", Game.Output);
    }

    [Fact]
    public void TheGameEmitPointsPublishTheirEvents()
    {
        // Single throws when the name was published zero times or more than once, so this also
        // checks that each emit point fires exactly once.
        BusEvent One(string name) => Game.Events.Single(e => e.Name == name);
        Assert.Equal("slot1", One("SaveStarting").As<string>());
        Assert.Equal("old mine", One("DestinationDiscovered").As<DestinationDiscoveredEvent>()!.Label);
        Assert.IsType<Ascent.Maps.DestinationDec>(One("ExpeditionStarted").As<ExpeditionStartedEvent>()!.DestinationDec);
        Assert.Equal("Raider", ((Ascent.Entities.Human)One("PawnDied").As<PawnDiedEvent>()!.Agent).Name);
        Assert.Equal("Settler", ((Ascent.Entities.Human)One("PawnDowned").As<PawnDownedEvent>()!.Agent).Name);
        Assert.Equal(12.5, One("DamageDealt").As<DamageDealtEvent>()!.Amount);
        var spawned = One("AgentGroupSpawned").As<AgentGroupSpawnedEvent>()!;
        Assert.Equal((2, "Ash Raiders", "raid"), (spawned.Count, spawned.Faction, spawned.Arg3));
        Assert.Equal(new CombatStateEvent(true, 1), One("CombatState").As<CombatStateEvent>());
        Assert.Null(One("WorldClosed").Data);
    }

    [Fact]
    public void SaveDataGoesIntoASidecarAndComesBackOnLoad()
    {
        Assert.Contains("mod sidecar written", Game.Output);
        Assert.Contains(Game.Loads, l => l.Existed && l.Data == "observer-data" && l.Version == 1);
        // Exactly one .renrimex file must exist anywhere under the user folder, which is the
        // sidecar written beside the session's save.
        string sidecar = Directory.GetFiles(Game.Dir["user"], "*.renrimex", SearchOption.AllDirectories).Single();
        Assert.Contains("seed:1234", File.ReadAllText(sidecar));
    }

    [Fact]
    public void NativeModsAreGuardedAgainstABrokenDllAndATwin()
    {
        // Both native mods load and the active list stays as written, even though Broken's
        // assembly is skipped and Twin has a loader-side twin.
        Assert.Contains("native mods: 2 loaded (Broken, Twin); mod list kept", Game.Output);
        Assert.Contains(NativeModLoadGuard.Skipped, s => s.StartsWith("Broken/Assembly/Broken.dll"));
        Assert.Contains("twinmod: this version (2.0.0) cannot hand over", Game.LogText);
        Assert.Contains("TwinNative", Game.Output);
        Assert.DoesNotContain("TwinHub", Game.Output);
    }

    [Fact]
    public void TheGameFixesRunThroughTheirHooks()
    {
        Assert.Matches("pawn with no hair style loads with: (Braid|Bob)", Game.Output);
        Assert.Contains("4 x 2 footprint, first row: (3,1) (2,1) (1,1) (0,1)", Game.Output);
        Assert.Contains("crafting at Forge: work animation Forge_Work", Game.Output);
        Assert.Contains("IronIngot: scene Ironhold/rock attached, culling 1 mesh(es); on a blueprint hidden", Game.Output);
    }

    [Fact]
    public void TheAssetBridgeServesTheModsAssetsToTheGame()
    {
        Assert.Contains("Asset bridge installed (contract v5)", Game.LogText);
        Assert.Contains("IronIngot: icon Ironhold/ore 16x16 BptcRgba", Game.Output);
        Assert.Contains("[assets] served res://Ironhold/ore.png <- ", Game.LogText);
    }

    [Fact]
    public void TheStartupHookBootsTheLoaderInTheGameProcess()
    {
        // Fresh game layout, but the mods path comes from the shared run, so reading Game.Mods
        // also forces that run to happen first.
        using var g = new RenriMex.Tests.Hub.GameLayout();
        foreach (var dll in new[] { "AshLoader.dll", "AshHarmony.dll", "AshAssetBridge.dll" })
            File.Copy(Path.Combine(Game.LoaderBin, dll), Path.Combine(g.Data, dll), true);
        File.WriteAllText(Path.Combine(g.Data, "ashloader.mods.txt"), Game.Mods);
        // The loader is attached through DOTNET_STARTUP_HOOKS rather than a patched GameRoot. The
        // log must show the hook firing before the game assembly loads and the boot following once
        // it arrives.
        var (exit, stdout) = RenriMex.Tests.Hub.HostProcess.Run(new[] { g.GameDll, "--root", "Ascent.Engine.GameRoot" },
            ("DOTNET_STARTUP_HOOKS", Path.Combine(g.Data, "AshLoader.dll")), ("GODOT_USER_DIR", g.Dir["user"]), ("ASHLOADER_LOG", g.Dir["loader.log"]));
        Assert.Equal(0, exit);
        Assert.Contains("IronIngot: icon Ironhold/ore 16x16 BptcRgba", stdout);
        string log = File.ReadAllText(g.Dir["loader.log"]);
        Assert.Contains("Startup hook fired.", log);
        Assert.Contains("Game assembly not loaded yet — the loader boots when it arrives.", log);
        Assert.Contains("mod 'Ironhold': passed", log);
        Assert.True(File.Exists(Path.Combine(g.Data, "ashloader.compat.json")));
    }
}
