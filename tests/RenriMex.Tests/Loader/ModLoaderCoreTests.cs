using RenriMex.ModLoader;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Loader;

using AssetBridge = RenriMex.ModLoader.AssetBridge;

public class ModLoaderCoreTests
{
    [Fact]
    public void BootReadsTheHubFilesFindsTheModsAndWritesItsReports()
    {
        using var dir = new TempDir();
        string loaderDir = dir["data"], mods = dir["mods"];
        Directory.CreateDirectory(loaderDir);
        dir.Write("mods/alpha/mod.json", "{\"id\":\"core.alpha\",\"name\":\"Alpha\",\"version\":\"1.0.0\",\"loadOrder\":20}");
        Directory.CreateDirectory(dir["mods/alpha/Decs"]);
        dir.Write("mods/beta/mod.json", "{\"id\":\"core.beta\",\"enabled\":false}");
        dir.Write("mods/gamma/mod.json", "{\"name\":\"no id\"}");
        dir.Write("mods/delta/mod.json", "{\"id\":\"core.revoked\"}");
        dir.Write("mods/eps/mod.json", "{ broken");
        dir.Write("mods/ashloader.overrides.json", "{\"format\":1,\"capabilities\":{\"renrimex:region.threat@1\":[{\"providerModId\":\"core.alpha\",\"enabled\":false}]}}");
        dir.Write("data/ashloader.blocklist.json", "{\"mods\":[{\"id\":\"core.revoked\"}]}");
        string wine = OperatingSystem.IsWindows() ? mods : "Z:" + mods.Replace('/', '\\');
        dir.Write("data/ashloader.mods.txt", wine + "\n");
        string log = dir["ashloader.log"];
        Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, log);
        try
        {
            AshLog.Init();
            ModLoaderCore.Boot(loaderDir);
            Assert.Equal(mods, ModLoaderCore.ModsRoot);
            Assert.Equal(new[] { "core.alpha" }, ModLoaderCore.Mods.Select(m => m.Id));
            Assert.Equal(Path.Combine(mods, "alpha", "Decs"), ModLoaderCore.Mods[0].DecsDir);
            string text = File.ReadAllText(log);
            Assert.Contains("mod 'core.alpha': passed", text);
            Assert.Contains("mod 'core.beta': DISABLED", text);
            Assert.Contains("REJECTED mod 'gamma': mod.json has no id", text);
            Assert.Contains("REJECTED mod 'core.revoked': revoked by the blocklist", text);
            Assert.Contains("REJECTED mod 'eps': mod.json is not readable JSON", text);
            Assert.Contains("[overrides] 1 provider override(s)", text);
            Assert.True(File.Exists(Path.Combine(mods, BrokerCatalog.ContractsFileName)));
            Assert.True(OverridesLock.Held);
            Assert.True(AssetBridge.Owns("res://core.alpha/Icons/Sword.png"));
            Assert.False(AssetBridge.Owns("res://core.beta/Icons/Sword.png"));
            Assert.False(AssetBridge.Owns("res://core.alpha/../beta/x.png"));
        }
        finally
        {
            OverridesLock.Release();
            WorldStateBroker.Instance.LoadOverrides("{}");
            Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, null);
            AshLog.Init();
        }
    }

    [Fact]
    public void TheHubsDisabledFlagStopsTheBoot()
    {
        using var dir = new TempDir();
        dir.Write("data/ashloader.disabled.txt", "");
        dir.Write("data/ashloader.mods.txt", dir["mods"]);
        dir.Write("mods/x/mod.json", "{\"id\":\"core.off\"}");
        string log = dir["ashloader.log"];
        Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, log);
        try
        {
            AshLog.Init();
            ModLoaderCore.Boot(dir["data"]);
            Assert.Contains("turned off in the Hub", File.ReadAllText(log));
            Assert.DoesNotContain("core.off", File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable(AshLog.LogPathEnvVar, null); AshLog.Init(); }
    }

    [Fact]
    public void AssetPathsMapToTheModsFiles()
    {
        using var dir = new TempDir();
        string icon = dir.Write("m/Assets/Icons/Sword.ashtex", "x");
        string glb = dir.Write("m/Assets/Models/Rock.glb", "x");
        AssetBridge.UseMods(new[] { new ModInfo { Id = "asset.mod", Dir = dir["m"] } });
        Assert.Equal(icon, AssetBridge.Resolve("res://asset.mod/Icons/Sword.png"));
        Assert.Equal(glb, AssetBridge.Resolve("res://asset.mod/Models/Rock.tscn"));
        Assert.Equal(AssetBridge.SynthSentinel, AssetBridge.Resolve("res://asset.mod/Models/Rock.tres"));
        Assert.Equal(AssetBridge.PlaceholderSentinel, AssetBridge.Resolve("res://asset.mod/Icons/Shield.png"));
        Assert.False(AssetBridge.Exists("res://asset.mod/Icons/Shield.png"));
        Assert.Null(AssetBridge.Resolve("res://UI/Items/PotatoIcon.png"));
    }
}
