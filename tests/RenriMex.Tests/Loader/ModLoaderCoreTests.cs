using RenriMex.ModLoader;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Loader;

using AssetBridge = RenriMex.ModLoader.AssetBridge;

public class ModLoaderCoreTests
{
    [Fact]
    public void TheHubsDisabledFlagStopsTheBoot()
    {
        using var dir = new TempDir();
        // An empty flag file is enough to stop the boot; the mods list still points at a real mod
        // so the test can show that mod was never read.
        dir.Write("data/ashloader.disabled.txt", "");
        dir.Write("data/ashloader.mods.txt", dir["mods"]);
        dir.Write("mods/x/mod.json", "{\"id\":\"core.off\"}");
        string log = dir["ashloader.log"];
        // The log is redirected through the environment variable, and the finally block clears it
        // and calls Init again so other tests log normally.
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
        // A .png request resolves to the .ashtex file under Assets/Icons, and a .tscn request to
        // the .glb file under Assets/Models.
        Assert.Equal(icon, AssetBridge.Resolve("res://asset.mod/Icons/Sword.png"));
        Assert.Equal(glb, AssetBridge.Resolve("res://asset.mod/Models/Rock.tscn"));
        Assert.Equal(AssetBridge.SynthSentinel, AssetBridge.Resolve("res://asset.mod/Models/Rock.tres"));
        // A missing icon resolves to a placeholder sentinel rather than null, yet Exists still
        // reports it as absent.
        Assert.Equal(AssetBridge.PlaceholderSentinel, AssetBridge.Resolve("res://asset.mod/Icons/Shield.png"));
        Assert.False(AssetBridge.Exists("res://asset.mod/Icons/Shield.png"));
        // A path that does not name a registered mod id gets null.
        Assert.Null(AssetBridge.Resolve("res://UI/Items/PotatoIcon.png"));
    }
}
