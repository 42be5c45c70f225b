/*
 * Drives the Hub UI in-process through the Godot host, pressing buttons by their text and reading
 * the rendered screen text. HubRun makes a temp folder and points environment variables at it: the
 * user folder, a mods root, a feed base the tests expect to fail, and a game folder that is never
 * created. It then adds the updater autoload and Main and runs a few frames. Each variable's
 * earlier value is saved and restored on Dispose, so a run must be disposed before the next one
 * relies on the environment. SeveralStates seeds the mods folder most tests use. The last two
 * tests call the version, catalog, Steam-parsing and update-status helpers directly.
 */
extern alias hub;
using Godot;
using Godot.Host;
using hub::BranoLia;
using RenriMex.Tests.Support;
using Xunit;

namespace RenriMex.Tests.Hub;

/// <summary>The Hub started as the engine starts it: the updater autoload and the Main root, in a fresh user folder.</summary>
public sealed class HubRun : IDisposable
{
    public readonly TempDir Dir = new();
    public readonly Host Host;
    /// <summary>
    /// Holds the value each variable had before this run; TryAdd keeps the first one seen, so a
    /// name given both as a default and in env is restored to its value before the run, not to the
    /// default.
    /// </summary>
    readonly Dictionary<string, string?> _saved = new();

    public HubRun(Action<TempDir>? mods = null, params (string Name, string Value)[] env)
    {
        // The callback runs before the mods folder is created and before any variable is set, so
        // it can write mod files; CreateDirectory then makes sure the folder exists even when the
        // callback is null.
        mods?.Invoke(Dir);
        Directory.CreateDirectory(Dir["mods"]);
        // Caller entries are appended after the defaults and set later, so a caller's value for
        // the same name wins. For example, GameLayout.Hub replaces RENRIMEX_GAME_DIR and
        // RENRIMEX_MODS_ROOT this way.
        foreach (var (name, value) in new[] { ("GODOT_USER_DIR", Dir["user"]), ("RENRIMEX_MODS_ROOT", Dir["mods"]), ("RENRIMEX_FEED_BASE", "http://127.0.0.1:1"), ("RENRIMEX_GAME_DIR", Dir["nogame"]) }.Concat(env))
        {
            _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
            Environment.SetEnvironmentVariable(name, value);
        }
        Host = new Host("RenriMex Hub");
        Host.Add(new hub::RenriMex.Suite.AshUpdaterAutoload());
        Host.Add(new Main());
        // Five frames run before the constructor returns, so Screen already shows the Hub's cards
        // when a test first reads it.
        Host.Frames(5);
    }

    public string Screen => Host.Screen();

    public void Press(string text)
    {
        // Host.Press returns false when no button on screen has this text, and the failure message
        // dumps the whole screen; three frames then let the press take effect.
        Assert.True(Host.Press(text), $"no button '{text}' on screen:\n{Screen}");
        Host.Frames(3);
    }

    /// <summary>
    /// Returns RunUntil's result, true only if the text appears within the frame budget (600 by
    /// default).
    /// </summary>
    public bool WaitFor(string text, int frames = 600) => Host.RunUntil(() => Screen.Contains(text), frames);

    /// <summary>
    /// The node itself followed by all its descendants in depth-first pre-order, internal children
    /// included through GetChildren(true).
    /// </summary>
    public static IEnumerable<Node> All(Node n) => new[] { n }.Concat(n.GetChildren(true).SelectMany(All));

    /// <summary>
    /// The separator after the id makes the match exact: "alpha" matches a label starting "alpha
    /// ·" but not one for a longer id that merely starts with alpha. Single throws when no row, or
    /// more than one, matches.
    /// </summary>
    public ModRow Row(string id) => All(Host.Tree.Root).OfType<ModRow>().Single(r => All(r).OfType<Label>().Any(l => l.Text.StartsWith(id + "  ·")));

    public void Dispose()
    {
        // A saved null removes the variable again, so variables that did not exist before the run
        // are unset afterwards.
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
        Dir.Dispose();
    }

    /// <summary>A mods folder with an enabled mod, a disabled one, one with broken Decs and missing dependencies, and a broken mod.json.</summary>
    public static void SeveralStates(TempDir d)
    {
        // alpha is enabled, orders at 20 and asks to load after beta; these fields must survive a
        // save untouched.
        d.Write("mods/alpha/mod.json", "{\n  \"id\": \"alpha\",\n  \"name\": \"Alpha\",\n  \"version\": \"1.0.0\",\n  \"enabled\": true,\n  \"loadOrder\": 20,\n  \"loadAfter\": [\"beta\"]\n}");
        // alpha and beta both define an ItemDec named Shared, which clashes only once beta is
        // enabled as well.
        d.Write("mods/alpha/Decs/A.xml", "<Decs><ItemDec decName=\"Shared\"/></Decs>");
        d.Write("mods/beta/mod.json", "{\n  \"id\": \"beta\",\n  \"name\": \"Beta\",\n  \"enabled\": false,\n  \"loadOrder\": 10\n}");
        d.Write("mods/beta/Decs/B.xml", "<Decs><ItemDec decName=\"Shared\"/></Decs>");
        // gamma depends on a mod that is not installed, and its Decs file is malformed XML.
        d.Write("mods/gamma/mod.json", "{ \"id\": \"gamma\", \"name\": \"Gamma\", \"loadOrder\": 30, \"dependencies\": [\"missing.mod\"] }");
        d.Write("mods/gamma/Decs/Bad.xml", "<Decs><oops");
        // Not JSON, yet the folder still appears in the list under its folder name.
        d.Write("mods/broken/mod.json", "{ nope");
    }
}

public class HubTests
{
    [Fact]
    public void TheHubShowsItsCardsAndOpensTheModManagerOverAModsFolder()
    {
        using var hubRun = new HubRun(HubRun.SeveralStates);
        string screen = hubRun.Screen;
        Assert.Contains("[Label] Mod Kit", screen);
        Assert.Contains("[Label] Studio", screen);
        Assert.Contains("[Button] ▶  Launch Ascent of Ashes", screen);
        Assert.Contains("[Label] dev build", screen);
        hubRun.Press("Manage Mods");
        screen = hubRun.Screen;
        Assert.Contains("[Window] RenriMex Mod Manager", screen);
        Assert.Contains("beta  ·  v1.0.0", screen);
        Assert.Contains("[Label] Disabled", screen);
        Assert.Contains("[Label] " + hubRun.Dir["mods"], screen);
        Assert.Contains("broken  ·  v1.0.0", screen);                   // a mod.json that doesn't parse still lists, by its folder
        Assert.Contains("Ascent of Ashes not found", screen);
    }

    [Fact]
    public void TogglingAndSavingRewritesEachModJson()
    {
        using var hubRun = new HubRun(HubRun.SeveralStates);
        hubRun.Press("Manage Mods");
        // The first toggle-mode button in beta's row is its enable switch.
        var toggle = HubRun.All(hubRun.Row("beta")).OfType<Button>().First(b => b.ToggleMode);
        toggle.ButtonPressed = true;
        hubRun.Press("Save changes");
        // Four is the number of folders SeveralStates writes, including the one whose mod.json
        // does not parse.
        Assert.True(hubRun.WaitFor("Saved 4 mod(s)"));
        string beta = File.ReadAllText(hubRun.Dir["mods/beta/mod.json"]);
        Assert.Contains("\"enabled\": true", beta);
        Assert.Contains("\"loadOrder\": 10", beta);                     // beta is first in the list
        string alpha = File.ReadAllText(hubRun.Dir["mods/alpha/mod.json"]);
        Assert.Contains("\"loadOrder\": 20", alpha);
        Assert.Contains("\"loadAfter\": [\"beta\"]", alpha);              // the rest of the manifest stays as written
    }

    [Fact]
    public void ValidateFindsBrokenDecsClashesAndMissingMods()
    {
        using var hubRun = new HubRun(d =>
        {
            HubRun.SeveralStates(d);
            // Re-enables beta, so its Shared dec clashes with alpha's during validation.
            d.Write("mods/beta/mod.json", "{ \"id\": \"beta\", \"name\": \"Beta\", \"enabled\": true, \"loadOrder\": 10 }");
        });
        hubRun.Press("Manage Mods");
        hubRun.Press("✓ Validate");
        Assert.Contains("Validated: 1 ok · 2 warning(s) · 1 error(s)", hubRun.Screen);
        Assert.Contains("[Label] Invalid", hubRun.Screen);
        Assert.Contains("[Label] Warnings", hubRun.Screen);
    }

    [Fact]
    public void AutoArrangeOrdersByDependenciesAndNamesACycle()
    {
        using var hubRun = new HubRun(d =>
        {
            // a loads after c and c loads after b, so the dependency order is b, c, a, whatever
            // the loadOrder numbers say.
            d.Write("mods/a/mod.json", "{ \"id\": \"a\", \"loadOrder\": 1, \"loadAfter\": [\"c\"] }");
            d.Write("mods/b/mod.json", "{ \"id\": \"b\", \"loadOrder\": 2 }");
            d.Write("mods/c/mod.json", "{ \"id\": \"c\", \"loadOrder\": 3, \"loadAfter\": [\"b\"] }");
        });
        hubRun.Press("Manage Mods");
        hubRun.Press("⤓ Auto-Arrange");
        Assert.Contains("Auto-arranged by dependencies", hubRun.Screen);
        // Takes the first character of each row's "id  ·  v…" label in tree order, which is the
        // whole id here because every id is one letter.
        var order = HubRun.All(hubRun.Host.Tree.Root).OfType<ModRow>().Select(r => HubRun.All(r).OfType<Label>().First(l => l.Text.Contains("  ·  v")).Text[..1]).ToList();
        Assert.Equal(new[] { "b", "c", "a" }, order);

        // b now loads after a, closing the loop a → c → b → a, so Auto-Arrange must report a cycle
        // instead of an order.
        File.WriteAllText(hubRun.Dir["mods/b/mod.json"], "{ \"id\": \"b\", \"loadOrder\": 2, \"loadAfter\": [\"a\"] }");
        hubRun.Press("↻ Refresh");
        hubRun.Press("⤓ Auto-Arrange");
        Assert.Contains("Dependency cycle detected", hubRun.Screen);
    }

    [Fact]
    public void ALoadOrderSavesAndImportsAndAForeignFileIsRefused()
    {
        using var hubRun = new HubRun(HubRun.SeveralStates);
        hubRun.Press("Manage Mods");
        hubRun.Press("Save load order…");
        // Host.Choose answers the open file dialog with this path; two frames let the file be
        // written.
        Assert.True(hubRun.Host.Choose(hubRun.Dir["profile.json"]));
        hubRun.Host.Frames(2);
        Assert.Contains("\"format\": \"renrimex-loadorder\"", File.ReadAllText(hubRun.Dir["profile.json"]));

        hubRun.Dir.Write("other.json", "{\"something\": 1}");
        hubRun.Press("Import load order…");
        hubRun.Host.Choose(hubRun.Dir["other.json"]);
        hubRun.Host.Frames(2);
        Assert.Contains("Not an RenriMex load-order file.", hubRun.Screen);

        // Names gamma (disabled), alpha, and ghost, which is not installed.
        hubRun.Dir.Write("mine.json", "{\"format\":\"renrimex-loadorder\",\"mods\":[{\"id\":\"gamma\",\"enabled\":false},{\"id\":\"alpha\"},{\"id\":\"ghost\"}]}");
        hubRun.Press("Import load order…");
        hubRun.Host.Choose(hubRun.Dir["mine.json"]);
        hubRun.Host.Frames(2);
        // Two entries match installed mods out of the four in the folder, and gamma's switch must
        // then be off.
        Assert.Contains("Imported profile: 2/4 mod(s) matched", hubRun.Screen);
        Assert.Contains("[Label] 1", hubRun.Screen);
        Assert.False(HubRun.All(hubRun.Row("gamma")).OfType<Button>().First(b => b.ToggleMode).ButtonPressed);
    }

    [Fact]
    public void DiagnosticsRunFromTheModManager()
    {
        using var hubRun = new HubRun(HubRun.SeveralStates);
        hubRun.Press("Manage Mods");
        hubRun.Press("Diagnostics");
        hubRun.Press("Run diagnostics");
        // The game folder does not exist, so the diagnostics end in "Problems found" and the game
        // row shows "not found".
        Assert.True(hubRun.WaitFor("Problems found — RenriMex Hub"), hubRun.Screen);
        Assert.Contains("[Label] Game, loader and mods", hubRun.Screen);
        Assert.Contains("[Label] not found", hubRun.Screen);
    }

    [Fact]
    public void TheStartHooksOpenShootDiagnoseAndLaunch()
    {
        using var tmp = new TempDir();
        // Startup hooks: save a screenshot after a 0.2 s delay, open the Mod Manager, and quit
        // within 120 frames.
        using (var shot = new HubRun(null, ("RENRIMEX_TEST_SHOT", tmp["shot.png"]), ("RENRIMEX_TEST_SHOT_DELAY", "0.2"), ("RENRIMEX_OPEN_MODS", "1")))
        {
            Assert.Contains("RenriMex Mod Manager", shot.Screen);
            shot.Host.RunUntil(() => shot.Host.Quit, 120);
            Assert.True(shot.Host.Quit);
            Assert.Equal(0x89, File.ReadAllBytes(tmp["shot.png"])[0]);   // a (blank) PNG of the window
        }
        // Writes a diagnostics report to the given file and quits.
        using (var diag = new HubRun(null, ("RENRIMEX_TEST_DIAG", tmp["diag.txt"]), ("RENRIMEX_TEST_MODS", "1")))
        {
            diag.Host.RunUntil(() => diag.Host.Quit, 60);
            Assert.True(diag.Host.Quit);
            Assert.Contains("--- loader ---", File.ReadAllText(tmp["diag.txt"]));
        }
        // The launch hook asks for studio, and the default feed base cannot serve it, so a
        // download error is shown and has to be closed.
        using var launch = new HubRun(null, ("RENRIMEX_TEST_LAUNCH", "studio"));
        Assert.True(launch.WaitFor("Couldn't download studio"), launch.Screen);
        launch.Press("Close");
        launch.Press("▶  Launch Ascent of Ashes");
        Assert.Contains("Ascent of Ashes could not be found", launch.Screen);
        launch.Press("Manage Mods");
        Assert.Contains("RenriMex Mod Manager", launch.Screen);
    }

    [Fact]
    public void VersionCatalogAndSteamRules()
    {
        // Parts compare as numbers (10 > 9), a pre-release sorts before its release, and build
        // metadata after "+" plus a missing trailing part do not change the result.
        Assert.True(AppVersion.Compare("0.5.10", "0.5.9") > 0);
        Assert.True(AppVersion.Compare("1.0.0-beta.2", "1.0.0") < 0);
        Assert.Equal(0, AppVersion.Compare("1.2", "1.2.0+sha.1"));
        Assert.True(ModCatalog.IsNewer("1.10.0", "1.9.9"));
        Assert.False(ModCatalog.IsNewer("1.0.0", "1.0.0"));
        // Each "path" value is pulled out of the libraryfolders text, with escaped double
        // backslashes reduced to one.
        var libraries = GameLocator.ParseLibraryPaths("\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"/home/u/.steam/steam\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"D:\\\\Games\\\\Steam\"\n\t}\n}").ToList();
        Assert.Equal(new[] { "/home/u/.steam/steam", "D:\\Games\\Steam" }, libraries);
        using var dir = new TempDir();
        // GameBuild.Read, given the install folder under steamapps/common, reads buildid and the
        // BetaKey branch from the app manifest in that steamapps folder; for a folder outside a
        // library it returns Known false.
        dir.Write("steamapps/appmanifest_2209140.acf", "\"AppState\"\n{\n\t\"installdir\"\t\t\"Ascent of Ashes\"\n\t\"buildid\"\t\t\"1234\"\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"beta\"\n\t}\n}");
        Directory.CreateDirectory(dir["steamapps/common/Ascent of Ashes"]);
        var build = GameBuild.Read(dir["steamapps/common/Ascent of Ashes"]);
        Assert.Equal(("1234", "beta"), (build.BuildId, build.Branch));
        Assert.False(GameBuild.Read(dir["elsewhere"]).Known);
    }

    [Fact]
    public async Task HubUpdateStatusOnAnUninstalledHub()
    {
        // The default platform locator is used, and the test process is not an installed app, so
        // both the check and the download attempt leave the state at NotInstalled.
        Velopack.VelopackApp.Build().SetLocator(Velopack.Locators.VelopackLocator.CreateDefaultForPlatform()).Run();
        await HubUpdateStatus.CheckAsync();
        Assert.Equal(HubUpdateStatus.Kind.NotInstalled, HubUpdateStatus.State);
        await HubUpdateStatus.DownloadAndApplyAsync();
        Assert.Equal(HubUpdateStatus.Kind.NotInstalled, HubUpdateStatus.State);
    }
}
