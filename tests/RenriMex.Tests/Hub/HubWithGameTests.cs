/*
 * End-to-end tests in which the Hub and the patched game run together over a copied game library.
 * GameLayout copies the built game library into a temp tree and exposes its game, data, mods and
 * temp paths. It can also start the game or a process named like it. HostProcess launches the
 * engine host as a child process with extra environment variables and returns its exit code with
 * stdout followed by stderr. The tests enable the loader from the Hub, run the game as a child,
 * and read the loader log the child writes into the shared temp folder. They then check what the
 * Hub shows afterwards. Restamp produces assemblies that report another informational version, and
 * the tests use it to reach the update and stale-loader paths.
 */
extern alias hub;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Godot;
using hub::BranoLia;
using Mono.Cecil;
using RenriMex.Tests.Game;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Hub;

/// <summary>
/// The game stand-in's Steam library copied into a temp folder, with a mods folder and the temp folder that the game's
/// loader log and the Hub's log reader share; the patched game runs from it as a child process.
/// </summary>
public sealed class GameLayout : IDisposable
{
    public readonly TempDir Dir = new();
    public string Game => Dir["library/steamapps/common/Ascent of Ashes"];
    public string Data => Path.Combine(Game, "data_Ascent of Ashes_windows_x86_64");
    public string GameDll => Path.Combine(Data, "Ascent of Ashes.dll");
    public string Mods => Dir["mods"];
    /// <summary>
    /// RunGame and Hub both pass this folder as TMPDIR, which is why the loader log of a child game
    /// run is read from here.
    /// </summary>
    public string Temp => Dir["tmp"];
    public string LoaderLog => Path.Combine(Temp, "ashloader.log");

    public GameLayout()
    {
        // The library comes from the game project's build output for the same configuration as the
        // tests. For a base folder ending bin/Debug/net8.0/, trimming and one GetDirectoryName
        // give bin/Debug, and GetFileName picks "Debug".
        string library = Path.Combine(Repo.Root, "stubs", "Game", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net8.0", "library");
        foreach (var f in Directory.GetFiles(library, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(Dir["library"], Path.GetRelativePath(library, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // No overwrite is needed because the temp folder starts empty.
            File.Copy(f, to);
        }
        // Gives the executable a current write time. The disable test then moves the backup an
        // hour earlier to look older than the game, and back to now to look current.
        File.SetLastWriteTimeUtc(Path.Combine(Game, "aoa.exe"), DateTime.UtcNow);
        Directory.CreateDirectory(Mods);
        Directory.CreateDirectory(Temp);
    }

    /// <summary>The Hub over this layout: the game folder, the mods folder and the temp folder set as a user's machine has them.</summary>
    public HubRun Hub(params (string Name, string Value)[] env) =>
        new(null, new[] { ("RENRIMEX_GAME_DIR", Game), ("RENRIMEX_MODS_ROOT", Mods), ("TMPDIR", Temp) }.Concat(env).ToArray());

    /// <summary>Starts the (patched) game in the engine host, as Steam starts aoa.exe.</summary>
    public string RunGame()
    {
        var (exit, stdout) = HostProcess.Run(new[] { GameDll, "--root", "Ascent.Engine.GameRoot" }, ("GODOT_USER_DIR", Dir["user"]), ("TMPDIR", Temp));
        // stdout is the assertion message, so a failed game run shows what it printed.
        Assert.True(exit == 0, stdout);
        return stdout;
    }

    /// <summary>A copy of <paramref name="from"/> whose informational version reads <paramref name="version"/>: another build.</summary>
    public static void Restamp(string from, string to, string version)
    {
        // InMemory reads the whole module up front, so no handle on from stays open while the copy
        // is written to to.
        using var module = ModuleDefinition.ReadModule(from, new ReaderParameters { InMemory = true });
        // Single throws unless the assembly carries exactly one informational version attribute.
        var attr = module.Assembly.CustomAttributes.Single(a => a.AttributeType.Name == nameof(System.Reflection.AssemblyInformationalVersionAttribute));
        // Only the version string changes; the argument keeps its original type.
        attr.ConstructorArguments[0] = new CustomAttributeArgument(attr.ConstructorArguments[0].Type, version);
        module.Write(to);
    }

    /// <summary>A process named like the game, as the Hub sees a running Ascent of Ashes (natively, or as aoa.exe under wine).</summary>
    public Process StartFakeGameProcess(string name = "aoa")
    {
        string aoa = Dir[name];
        // A copy of /bin/sleep under the game's name, made executable and run for 120 seconds;
        // this ties the helper to Unix, and callers kill it themselves.
        File.Copy("/bin/sleep", aoa, true);
        File.SetUnixFileMode(aoa, File.GetUnixFileMode(aoa) | UnixFileMode.UserExecute);
        return Process.Start(aoa, "120");
    }

    public void Dispose() => Dir.Dispose();
}

public static class HostProcess
{
    /// <summary>Runs the engine host from the test's folder as its own process; returns the exit code and what it printed.</summary>
    public static (int Exit, string Out) Run(string[] args, params (string Name, string Value)[] env)
    {
        // The GodotHost executable sits beside the test binaries; both output streams are
        // redirected.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GodotHost")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // stderr is drained asynchronously while stdout is read to the end, so neither pipe fills
        // up and stalls the child.
        var err = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit(120_000);
        // stderr is appended after stdout, not interleaved with it.
        return (p.ExitCode, stdout + err.Result);
    }
}

public class HubWithGameTests
{
    static void Mod(GameLayout g, string folder, string manifest, string? item = null)
    {
        Directory.CreateDirectory(Path.Combine(g.Mods, folder));
        File.WriteAllText(Path.Combine(g.Mods, folder, "mod.json"), manifest);
        // The item's name is what shows up in the game's output when the mod loads.
        if (item != null) g.Dir.Write($"mods/{folder}/Decs/{item}.xml", $"<Decs><ItemDec decName=\"{item}\"/></Decs>");
    }

    [Fact]
    public void EnableFromTheHubThenTheGameLoadsTheModsAndTheHubReadsTheOutcome()
    {
        using var g = new GameLayout();
        Mod(g, "alpha", "{\"id\":\"alpha\",\"version\":\"1.0.0\",\"provides\":[\"renrimex:region.threat@1\"]}", "HubStone");
        Mod(g, "off", "{\"id\":\"off\",\"enabled\":false}", "OffStone");
        Mod(g, "revoked", "{\"id\":\"revoked\"}", "BadStone");
        string blocklist = "{\"mods\":[{\"id\":\"revoked\"}]}";
        // The handler captures the blocklist variable, so reassigning it later changes what the
        // feed serves to later requests.
        using var feed = new LocalServer(ctx => LocalServer.Send(ctx, Encoding.UTF8.GetBytes(blocklist)));
        using (var hubRun = g.Hub(("RENRIMEX_FEED_BASE", feed.Url)))
        {
            hubRun.Press("Manage Mods");
            Assert.Contains("Not enabled yet", hubRun.Screen);
            hubRun.Press("Enable mods");
            Assert.Contains("Mod loader enabled. Launch Ascent of Ashes from the Hub.", hubRun.Screen);
            Assert.Contains("Enabled for Ascent of Ashes ✓", hubRun.Screen);
            Assert.True(ModLoaderPatcher.IsPatched(g.GameDll));
            foreach (var f in new[] { "Ascent of Ashes.dll.ashbak", "AshLoader.dll", "AshHarmony.dll", "AshAssetBridge.dll" })
                Assert.True(File.Exists(Path.Combine(g.Data, f)), f);
            // Enabling copies the feed's blocklist into the data folder as-is and writes the mods
            // path in its Z: backslash form.
            Assert.Equal(blocklist, File.ReadAllText(Path.Combine(g.Data, "ashloader.blocklist.json")));
            Assert.Equal("Z:" + g.Mods.Replace('/', '\\'), File.ReadAllText(Path.Combine(g.Data, "ashloader.mods.txt")));
            Assert.Contains("patch OK (was NotEnabled)", File.ReadAllText(hubRun.Dir["user/hub.log"]));

            string game = g.RunGame();
            Assert.Contains("HubStone", game);
            Assert.DoesNotContain("OffStone", game);
            Assert.DoesNotContain("BadStone", game);
            string log = File.ReadAllText(g.LoaderLog);
            Assert.Contains("Entry.Bootstrap() — injected into GameRoot._Ready()", log);
            Assert.Contains("REJECTED mod 'revoked': revoked by the blocklist", log);

            hubRun.Press("↻ Refresh");
            // The first label in the row that reads Loaded, Disabled or ⚠ Unsigned is taken as
            // that mod's status.
            string Status(string id) => HubRun.All(hubRun.Row(id)).OfType<Label>().Select(l => l.Text).First(t => t is "Loaded" or "Disabled" or "⚠ Unsigned");
            Assert.Equal(("Loaded", "Disabled", "⚠ Unsigned"), (Status("alpha"), Status("off"), Status("revoked")));

            // Once the feed serves an empty list, pressing Launch refreshes the data folder's
            // blocklist before anything else, whether or not the game can be started.
            blocklist = "{\"mods\":[]}";
            hubRun.Press("Close");
            hubRun.Press("▶  Launch Ascent of Ashes");
            Assert.Equal(blocklist, File.ReadAllText(Path.Combine(g.Data, "ashloader.blocklist.json")));
        }
        // Deleting the log makes the next run's log contain only that run, in which revoked now
        // passes.
        File.Delete(g.LoaderLog);
        g.RunGame();
        Assert.Contains("mod 'revoked': passed", File.ReadAllText(g.LoaderLog));
    }

    [Fact]
    public void TheTestPatchHookEnablesTheLoaderForTheDefaultModsFolder()
    {
        using var g = new GameLayout();
        Directory.CreateDirectory(g.Dir["home"]);
        // The test-patch hook patches and quits at start. With HOME redirected, the mods path
        // written is the one under HOME, not the layout's mods folder that Hub() sets.
        using var hubRun = g.Hub(("RENRIMEX_TEST_PATCH", "1"), ("HOME", g.Dir["home"]));
        Assert.True(hubRun.Host.Quit);
        Assert.True(ModLoaderPatcher.IsPatched(g.GameDll));
        Assert.Equal("Z:" + Path.Combine(g.Dir["home"], "RenriMexModLoader", "mods").Replace('/', '\\'), File.ReadAllText(Path.Combine(g.Data, "ashloader.mods.txt")));
    }

    [Fact]
    public void CapabilityOverridesEditedInTheHubReachTheNextGameRunAndWaitWhileTheGameHoldsThem()
    {
        using var g = new GameLayout();
        Mod(g, "alpha", "{\"id\":\"alpha\",\"provides\":[\"renrimex:region.threat@1\"]}");
        using var hubRun = g.Hub();
        hubRun.Press("Manage Mods");
        hubRun.Press("⚡ Capabilities");
        // No game run has happened yet, so there is no capability report; the window is closed
        // before enabling the loader.
        Assert.Contains("No capability report yet", hubRun.Screen);
        Assert.True(hubRun.Host.Close());
        hubRun.Host.Frames(2);
        hubRun.Press("Enable mods");
        g.RunGame();
        // No overrides file exists yet, so the first run logs no provider overrides.
        Assert.DoesNotContain("provider override(s)", File.ReadAllText(g.LoaderLog));

        hubRun.Press("⚡ Capabilities");
        var toggle = HubRun.All(hubRun.Host.Tree.Root).OfType<CheckButton>().Single(c => c.Text == "alpha");
        RenriMex.ModLoader.OverridesLock.Acquire(g.Mods);                       // the running game holds the overrides
        try
        {
            // Turning the provider off while the lock is held must not write the overrides file;
            // the Hub reports that the game holds them. The lock is released in finally even if
            // the wait fails.
            toggle.ButtonPressed = false;
            Assert.True(hubRun.WaitFor("Ascent of Ashes is running and holds the overrides"), hubRun.Screen);
        }
        finally { RenriMex.ModLoader.OverridesLock.Release(); }
        Assert.False(File.Exists(Path.Combine(g.Mods, "ashloader.overrides.json")));
        hubRun.Host.Frames(2);

        // The check button is looked up again rather than reusing the earlier reference.
        toggle = HubRun.All(hubRun.Host.Tree.Root).OfType<CheckButton>().Single(c => c.Text == "alpha");
        toggle.ButtonPressed = false;
        // With the lock free, the change is saved and the next game run logs one provider
        // override.
        Assert.True(hubRun.WaitFor("Saved — applies the next time the game starts."), hubRun.Screen);
        g.RunGame();
        Assert.Contains("[overrides] 1 provider override(s)", File.ReadAllText(g.LoaderLog));
    }

    [Fact]
    public void DisableRefusalsSelfHealAndTheStaleLoaderNotice()
    {
        using var g = new GameLayout();
        using (var hubRun = g.Hub())
        {
            hubRun.Press("Manage Mods");
            hubRun.Press("Enable mods");
            string backup = g.GameDll + ".ashbak";
            // An hour-old backup counts as older than the game, so Disable refuses and the patch
            // stays.
            File.SetLastWriteTimeUtc(backup, DateTime.UtcNow.AddHours(-1));
            hubRun.Press("Disable");
            Assert.Contains("The backup is from an older version of Ascent of Ashes", hubRun.Screen);
            Assert.True(ModLoaderPatcher.IsPatched(g.GameDll));

            // A process named aoa.exe counts as a running game, so Disable refuses even with a
            // current backup.
            using (var aoa = g.StartFakeGameProcess("aoa.exe"))
            {
                File.SetLastWriteTimeUtc(backup, DateTime.UtcNow);
                hubRun.Press("Disable");
                Assert.Contains("Close Ascent of Ashes first.", hubRun.Screen);
                aoa.Kill();
                aoa.WaitForExit();
            }
            // Disabling restores the backup's exact bytes and leaves a disabled flag in the data
            // folder.
            hubRun.Press("Disable");
            Assert.Contains("Mod loader removed; the game is back to vanilla.", hubRun.Screen);
            Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes(g.GameDll));
            Assert.True(File.Exists(Path.Combine(g.Data, "ashloader.disabled.txt")));
            Assert.Contains("Not enabled yet", hubRun.Screen);
        }

        // A game update while the loader is turned off leaves it off.
        GameLayout.Restamp(g.GameDll + ".ashbak", g.GameDll, "1.1.0");
        using (var hubRun = g.Hub())
            Assert.False(ModLoaderPatcher.IsPatched(g.GameDll));

        // A game update while it is on: the Hub's start puts the patch back and says so.
        using (var hubRun = g.Hub())
        {
            hubRun.Press("Manage Mods");
            hubRun.Press("Enable mods");
        }
        // After re-enabling, a restamp to 1.2.0 stands in for a game update; the next start
        // re-patches, shows the notice, and OK dismisses it.
        GameLayout.Restamp(g.GameDll + ".ashbak", g.GameDll, "1.2.0");
        using (var hubRun = g.Hub())
        {
            Assert.True(ModLoaderPatcher.IsPatched(g.GameDll));
            Assert.Contains("Ascent of Ashes update detected. RenriMex Mod Loader patch re-applied.", hubRun.Screen);
            hubRun.Press("OK");
            Assert.DoesNotContain("update detected", hubRun.Screen);
        }

        // A stale deployed loader is refreshed at start, or noticed while the game runs and refreshed on "Update loader".
        string deployed = Path.Combine(g.Data, "AshLoader.dll"), bundled = Path.Combine(AppContext.BaseDirectory, "AshLoader.dll");
        // The deployed loader is replaced with a copy stamped 0.9.0+old; a Hub start with no game
        // running swaps the bundled bytes back in.
        GameLayout.Restamp(bundled, deployed, "0.9.0+old");
        using (var hubRun = g.Hub())
            Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(deployed));
        GameLayout.Restamp(bundled, deployed, "0.9.0+old");
        // The fake process (named aoa) makes the Hub leave the old loader in place, show its
        // version and refuse Update loader until the process is gone.
        using (var aoa = g.StartFakeGameProcess())
        using (var hubRun = g.Hub())
        {
            Assert.Contains("Your game is running mod loader 0.9.0", hubRun.Screen);
            hubRun.Press("Update loader");
            Assert.Contains("Close Ascent of Ashes first, then press Update loader again.", hubRun.Screen);
            aoa.Kill();
            aoa.WaitForExit();
            hubRun.Press("Update loader");
            Assert.DoesNotContain("Update loader", hubRun.Screen);
            Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(deployed));
        }
    }

    [Fact]
    public void TheSignatureAndDeveloperSwitchesAskFirstAndWriteTheirFlags()
    {
        using var g = new GameLayout();
        using var hubRun = g.Hub();
        hubRun.Press("Manage Mods");
        hubRun.Press("Enable mods");
        hubRun.Press("▸  Advanced");
        // Depends on tree order: after Advanced opens, the first check button is signature
        // verification and the second is developer mode.
        var checks = HubRun.All(hubRun.Host.Tree.Root).OfType<CheckButton>().ToList();
        var (signatures, developer) = (checks[0], checks[1]);
        string unsignedFlag = Path.Combine(g.Data, "ashloader.unsigned.txt"), devFlag = Path.Combine(g.Data, "ashloader.devmode.txt");

        // Unchecking asks first; choosing to keep verification re-checks the box and writes no
        // flag.
        signatures.ButtonPressed = false;
        hubRun.Host.Frames(2);
        hubRun.Press("Keep verification enabled");
        Assert.True(signatures.ButtonPressed);
        Assert.False(File.Exists(unsignedFlag));
        signatures.ButtonPressed = false;
        hubRun.Host.Frames(2);
        // Confirming writes "1" to the unsigned flag; turning verification back on makes
        // UnsignedAllowed false again.
        hubRun.Press("Disable verification");
        Assert.Equal("1", File.ReadAllText(unsignedFlag).Trim());
        Assert.Contains("Signature verification is off.", hubRun.Screen);
        hubRun.Press("Turn verification on");
        Assert.False(ModLoaderPatcher.UnsignedAllowed());

        // Turning developer mode on creates its flag file and turning it off deletes it.
        developer.ButtonPressed = true;
        hubRun.Host.Frames(2);
        hubRun.Press("Hide indicator");
        Assert.True(File.Exists(devFlag));
        developer.ButtonPressed = false;
        hubRun.Host.Frames(2);
        Assert.False(File.Exists(devFlag));
        var trust = File.ReadAllLines(Path.Combine(g.Data, "ashloader.trust.log"));
        // After the whole sequence the trust log holds two lines, the first recording the
        // developer-mode enable.
        Assert.Equal(2, trust.Length);
        Assert.Contains("Developer mode ENABLED by the user", trust[0]);

        // With ASHLOADER_ENFORCE_SIGNATURES set, SetUnsignedAllowed refuses and gives the reason;
        // the variable is cleared in finally.
        Environment.SetEnvironmentVariable("ASHLOADER_ENFORCE_SIGNATURES", "1");
        try
        {
            Assert.False(ModLoaderPatcher.SetUnsignedAllowed(true, out string why));
            Assert.Contains("enforced for this session", why);
        }
        finally { Environment.SetEnvironmentVariable("ASHLOADER_ENFORCE_SIGNATURES", null); }
    }

    static byte[] ModZip(string id, string version)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal finishes
        // the zip, so ToArray must come after the using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry(id + "/mod.json").Open()))
            w.Write($"{{\"id\":\"{id}\",\"version\":\"{version}\"}}");
        return ms.ToArray();
    }

    [Fact]
    public void TheCatalogChecksTheBuildAndUpdatesModsFromTheFeed()
    {
        using var g = new GameLayout();
        Mod(g, "alpha", "{\"id\":\"alpha\",\"version\":\"1.0.0\"}");
        Mod(g, "beta", "{\"id\":\"beta\",\"version\":\"1.0.0\"}");
        Mod(g, "gamma", "{\"id\":\"gamma\",\"version\":\"1.0.0\"}");
        // alpha has a real package; beta's url returns an HTML page, gamma has only a page and is
        // not first-party, the recommended build is 999, and any other path gets a 404.
        using var feed = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/mods/catalog.json" => LocalServer.Send(ctx, Encoding.UTF8.GetBytes(
                "{\"loader\":{\"recommendedAoABuild\":\"999\"},\"mods\":[" +
                $"{{\"id\":\"alpha\",\"version\":\"1.1.0\",\"url\":\"{ctx.Request.Url.GetLeftPart(UriPartial.Authority)}/alpha.zip\",\"firstParty\":true}}," +
                $"{{\"id\":\"beta\",\"version\":\"2.0.0\",\"url\":\"{ctx.Request.Url.GetLeftPart(UriPartial.Authority)}/beta.zip\",\"firstParty\":true}}," +
                "{\"id\":\"gamma\",\"version\":\"1.5.0\",\"page\":\"https://example.invalid/gamma\",\"firstParty\":false}]}")),
            "/alpha.zip" => LocalServer.Send(ctx, ModZip("alpha", "1.1.0")),
            "/beta.zip" => LocalServer.Send(ctx, Encoding.UTF8.GetBytes("<html>sign in to continue</html>")),
            _ => LocalServer.Send(ctx, Array.Empty<byte>(), 404),
        });

        // An update that was cut off between its two moves is put back at the next start.
        string stage = Path.Combine(g.Dir.Path, ".renrimex-update-1");
        // Leaves gamma moved into the stage's _old folder with an in-flight record naming both
        // places, as an update cut off mid-way would.
        Directory.CreateDirectory(stage);
        Directory.Move(Path.Combine(g.Mods, "gamma"), Path.Combine(stage, "_old"));
        File.WriteAllText(Path.Combine(g.Dir.Path, ".renrimex-update-inflight.json"),
            System.Text.Json.JsonSerializer.Serialize(new { installed = Path.Combine(g.Mods, "gamma"), old = Path.Combine(stage, "_old") }));

        using (var hubRun = g.Hub(("RENRIMEX_FEED_BASE", feed.Url)))
        {
            hubRun.Press("Manage Mods");
            // Opening the manager has put gamma back and removed the stage folder.
            Assert.True(File.Exists(Path.Combine(g.Mods, "gamma", "mod.json")));
            Assert.False(Directory.Exists(stage));
            // All three mods have a newer catalog version, but Update all counts only alpha and
            // beta, the first-party entries that carry a url.
            Assert.True(hubRun.WaitFor("3 updates available"), hubRun.Screen);
            Assert.Contains("⚠ Ascent of Ashes is on build 1000, but the mod loader is tested for build 999.", hubRun.Screen);
            Assert.Contains("[Button] ⬆ Update all (2)", hubRun.Screen);

            // The signal is emitted on alpha's own Update button, since several rows have a button
            // with that text.
            HubRun.All(hubRun.Row("alpha")).OfType<Button>().Single(b => b.Text == "Update").EmitSignal(BaseButton.SignalName.Pressed);
            Assert.True(hubRun.WaitFor("2 updates available"), hubRun.Screen);
            Assert.Contains("\"version\":\"1.1.0\"", File.ReadAllText(Path.Combine(g.Mods, "alpha", "mod.json")));

            // beta's download is HTML, not a zip, so its update fails, its manifest stays at 1.0.0
            // and the failure is logged.
            hubRun.Press("⬆ Update all (1)");
            Assert.True(hubRun.WaitFor("Some mods didn't update"), hubRun.Screen);
            Assert.Contains("The download wasn't a mod package", hubRun.Screen);
            Assert.Contains("\"version\":\"1.0.0\"", File.ReadAllText(Path.Combine(g.Mods, "beta", "mod.json")));
            Assert.Contains("FAIL The download wasn't a mod package", File.ReadAllText(hubRun.Dir["user/mod-updates.log"]));
        }

        // alpha is reset to 1.0.0 so the update hook has something to do; the hook updates it
        // unattended and quits within 900 frames.
        File.WriteAllText(Path.Combine(g.Mods, "alpha", "mod.json"), "{\"id\":\"alpha\",\"version\":\"1.0.0\"}");
        using (var selfTest = g.Hub(("RENRIMEX_FEED_BASE", feed.Url), ("RENRIMEX_OPEN_MODS", "1"), ("RENRIMEX_TEST_UPDATE", "alpha")))
        {
            Assert.True(selfTest.Host.RunUntil(() => selfTest.Host.Quit, 900));
            Assert.Contains("\"version\":\"1.1.0\"", File.ReadAllText(Path.Combine(g.Mods, "alpha", "mod.json")));
        }
    }

    [Fact]
    public void AnUnreachableCatalogAndAGarbageBlocklistLeaveWhatIsThere()
    {
        using var g = new GameLayout();
        Mod(g, "alpha", "{\"id\":\"alpha\",\"version\":\"1.0.0\"}");
        using var hubRun = g.Hub();
        hubRun.Press("Manage Mods");
        // The default feed base cannot be reached, so the catalog check warns and the mod list
        // stays as it is.
        Assert.True(hubRun.WaitFor("⚠ Couldn't check for mod updates"), hubRun.Screen);
        hubRun.Press("Enable mods");

        string list = Path.Combine(g.Data, "ashloader.blocklist.json");
        File.WriteAllText(list, "{\"mods\":[{\"id\":\"kept\"}]}");
        using var feed = new LocalServer(ctx => LocalServer.Send(ctx, Encoding.UTF8.GetBytes("<html>portal</html>")));
        // HubRun saved RENRIMEX_FEED_BASE when it set its default, so this process-wide value is
        // put back when hubRun is disposed.
        Environment.SetEnvironmentVariable("RENRIMEX_FEED_BASE", feed.Url);
        // The feed answers with HTML, so both the direct write and the pre-launch refresh keep the
        // existing blocklist, and the failure goes to the Hub log.
        Assert.False(BlocklistSync.WriteFresh(g.Data));
        ModLoaderPatcher.RefreshBlocklist();
        Assert.Equal("{\"mods\":[{\"id\":\"kept\"}]}", File.ReadAllText(list));
        Assert.Contains("pre-launch refresh FAILED", File.ReadAllText(hubRun.Dir["user/hub.log"]));

        using var aoa = g.StartFakeGameProcess();
        // Patching refuses while a process named like the game is running.
        Assert.False(ModLoaderPatcher.Patch(g.Mods, out string why));
        Assert.Equal("Close Ascent of Ashes first, then try again.", why);
        aoa.Kill();
    }

    [Fact]
    public void TheLinuxHubReplacesItsAppImageFromTheFeed()
    {
        using var g = new GameLayout();
        // APPDIR's VERSION reads 0.5.0 and the feed's reads 0.6.0, so the Hub sees a newer build
        // and replaces the file named by APPIMAGE with the download.
        g.Dir.Write("app/VERSION", "0.5.0");
        string appImage = g.Dir.Write("RenriMexHub.AppImage", "old hub");
        using var feed = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/hub/linux/VERSION" => LocalServer.Send(ctx, Encoding.UTF8.GetBytes("0.6.0\n")),
            "/hub/linux/RenriMexHub.AppImage" => LocalServer.Send(ctx, Encoding.UTF8.GetBytes("new hub")),
            _ => LocalServer.Send(ctx, Array.Empty<byte>(), 404),
        });
        // The Hub runs as a child host with the updater autoload for 240 frames.
        var (exit, output) = HostProcess.Run(
            new[] { Path.Combine(AppContext.BaseDirectory, "BranoLia.dll"), "--root", "BranoLia.Main", "--autoload", "RenriMex.Suite.AshUpdaterAutoload", "--frames", "240" },
            ("APPIMAGE", appImage), ("APPDIR", g.Dir["app"]), ("RENRIMEX_FEED_BASE", feed.Url), ("GODOT_USER_DIR", g.Dir["user"]),
            ("RENRIMEX_GAME_DIR", g.Game), ("RENRIMEX_MODS_ROOT", g.Mods));
        Assert.Equal(0, exit);
        Assert.Contains("[Label] v0.5.0", output);
        Assert.Contains("A newer Hub was downloaded (you're on v0.5.0)", output);
        Assert.Equal("new hub", File.ReadAllText(appImage));
        // The feed url for the updater is the base with "hub" appended, which relies on feed.Url
        // ending in a slash.
        Assert.Contains("[HubUpdate] RenriMexUpdater: feed=" + feed.Url + "hub", output);
    }
}
