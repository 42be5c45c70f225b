/*
 * Boots the mod loader once per process. Run decides whether to boot now or on an AssemblyLoad
 * event, and Boot then works through a fixed sequence. It reads the Hub's files, builds the mod
 * list with Discover and ReadManifest, filters it through NativeTwinGuard, installs the Harmony
 * patches, hands the list to the asset bridge and writes the broker contracts. The shared _mods
 * list is read later by the DecInjection prefix when the game's Dec parser finishes, so Boot must
 * assign it before that parse. DecAssembly must also be set before DecInjection.Install runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Boots the loader once per process: reads what the Hub wrote beside the loader (the mods root, the
/// disabled flag, the blocklist), takes the overrides lock and reads the overrides, finds the mods, patches the
/// game, wires the bus, broker and scheduler, feeds the mods' Decs to the game's parse, installs the asset
/// bridge and writes the contracts and compatibility reports. Under DOTNET_STARTUP_HOOKS it runs before the
/// game's assembly is loaded, so it waits for that assembly and boots when it arrives.
/// </summary>
public static class ModLoaderCore
{
    public const string HarmonyId = "renrimex.loader";
    /// <summary>
    /// The mods-root, disabled-flag and blocklist files are read from the loader folder; the
    /// overrides file is read from the mods root, and the settings file from the mods root or else
    /// the loader folder.
    /// </summary>
    public const string ModsFileName = "ashloader.mods.txt";
    public const string DisabledFlagName = "ashloader.disabled.txt";
    public const string BlocklistFileName = "ashloader.blocklist.json";
    public const string OverridesFileName = "ashloader.overrides.json";
    public const string SettingsFileName = "ashloader.settings.ini";

    /// <summary>
    /// Stays 0 until Run's first call; the exchange to 1 makes every later call, concurrent ones
    /// included, return at once.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Empty until Boot replaces it with the twin-guarded list of enabled mods; BeforeFinish and
    /// Mods read it.
    /// </summary>
    private static List<ModInfo> _mods = new();

    /// <summary>The game's Dec library (Dec.Recorder, Dec.Database`1), once the game is loaded.</summary>
    public static Assembly DecAssembly { get; private set; }

    internal static IReadOnlyList<ModInfo> Mods => _mods;
    internal static string ModsRoot { get; private set; }
    internal static string LoaderDir => Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location);

    public static void Run()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        // The game assembly is already present, so the loader boots right away on the calling
        // thread.
        if (GameTypes.GameAssembly != null) { Boot(LoaderDir); return; }
        AshLog.Info("Game assembly not loaded yet — the loader boots when it arrives.");
        // The handler is subscribed before the second check, so an arrival between the first check
        // and the subscription is still caught; Unhook makes sure only one path boots.
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        if (GameTypes.GameAssembly != null && Unhook()) Boot(LoaderDir);   // it may have arrived in between
    }

    /// <summary>
    /// Set to 1 while a deferred boot is pending. Only the first caller whose exchange sees 1 gets
    /// true and boots; every later caller gets false.
    /// </summary>
    private static int _hooked = 1;
    private static bool Unhook()
    {
        AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        return Interlocked.Exchange(ref _hooked, 0) == 1;
    }

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
    {
        // The game's assembly is recognised by its GameRoot type; GetType with false returns null
        // for any other assembly instead of throwing.
        if (e.LoadedAssembly.GetType("Ascent.Engine.GameRoot", false) != null && Unhook()) Boot(LoaderDir);
    }

    /// <summary>Boots from the loader folder <paramref name="dir"/> (where the Hub wrote its files).</summary>
    internal static void Boot(string dir)
    {
        // Any exception stops the boot where it happened and is logged, never rethrown into the
        // game.
        try
        {
            AshLog.Info($"ModLoaderCore: booting from {dir}.");
            // Only the flag file's existence matters. Returning here leaves Mods empty and
            // DecAssembly null, and installs no patches.
            if (File.Exists(Path.Combine(dir, DisabledFlagName)))
            {
                AshLog.Info("ModLoaderCore: the loader was turned off in the Hub (" + DisabledFlagName + ") — no mods are loaded.");
                return;
            }

            // When there is no usable root, the overrides lock and the overrides file are skipped;
            // Discover then returns an empty list and the boot carries on with zero mods.
            ModsRoot = ReadModsRoot(Path.Combine(dir, ModsFileName));
            if (ModsRoot != null)
            {
                OverridesLock.Acquire(ModsRoot);
                ReadOverrides(Path.Combine(ModsRoot, OverridesFileName));
            }
            ModSettings.UseFile(Path.Combine(ModsRoot ?? dir, SettingsFileName));

            var blocked = ReadBlocklist(Path.Combine(dir, BlocklistFileName));
            var found = Discover(ModsRoot, blocked);
            // Takes the first loaded assembly that defines Dec.Database`1, else the assembly of
            // ActionAnimType's base type. DecInjection.Install and NativeModMenu.ActiveOnDisk
            // depend on this value.
            DecAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType("Dec.Database`1", false) != null)
                ?? GameTypes.Resolve("Ascent.Entities.ActionAnimType")?.BaseType?.Assembly;

            // Only enabled mods go through the twin guard. Mods whose twin in the game's Mods
            // folder wins are then removed, and each enabled mod that did not survive is logged as
            // disabled.
            _mods = NativeTwinGuard.Apply(found.Where(m => m.Enabled).ToList());
            NativeTwinGuard.AfterAdapters(_mods);
            _mods.RemoveAll(m => NativeTwinGuard.Twins.Any(t => !t.LoaderWins && string.Equals(t.Id, m.Id, StringComparison.OrdinalIgnoreCase)));
            foreach (var m in found.Where(m => m.Enabled && !_mods.Contains(m)))
                AshLog.Info($"mod '{m.Id}': DISABLED (the copy in the game's Mods folder runs instead)");
            foreach (var m in _mods)
            {
                // Only the mods that survive the guard are marked passed.
                ModDiagnostics.Record(m.Id).Outcome = "passed";
                AshLog.Info($"mod '{m.Id}': passed ({m.Name} {m.Version} by {m.Author}, load order {m.LoadOrder})");
            }

            var harmony = new Harmony(HarmonyId);
            SaveDataHooks.Install(harmony);
            GameEmitPoints.Install(harmony);
            NativeModLoadGuard.Install(harmony);
            NativeTwinGuard.Install(harmony);
            NativeModBench.Install(harmony);
            AppearanceRepair.Install(harmony);
            AttachedScenes.Install(harmony);
            FootprintGrid.Install(harmony);
            StationWork.Install(harmony);
            DecInjection.Install(harmony);

            BrokerCatalog.Install();
            ModScheduler.Initialize();

            // UseMods must run before Install, because the bridge's delegates and its install log
            // both read the mod folders set here.
            AssetBridge.UseMods(_mods);
            AssetBridge.Install(dir);

            // Contracts go to the mods root, or to the loader folder when there is none; this runs
            // after BrokerCatalog.Install.
            WriteContracts(ModsRoot ?? dir);
            GameCompat.Report();
            var loadMods = GameTypes.Resolve("Ascent.Engine.ModManager") is { } manager ? AccessTools.Method(manager, "LoadMods") : null;
            // The postfix runs at Priority.Last, after the game's LoadMods returns.
            // ReportBenchOnce keeps the report to a single run even if LoadMods is called again.
            if (NativeModBench.Enabled && loadMods != null)   // the bench's in-situ figure exists once the game's LoadMods has returned
                harmony.Patch(loadMods, postfix: new HarmonyMethod(typeof(ModLoaderCore).GetMethod(nameof(ReportBenchOnce), BindingFlags.Static | BindingFlags.NonPublic), Priority.Last));
            else NativeModBench.RunAndReport();
            AshLog.Info($"ModLoaderCore: booted — {_mods.Count} mod(s) loaded from {ModsRoot ?? "(no mods root)"}.");
        }
        catch (Exception ex) { AshLog.Error("ModLoaderCore boot failed", ex); }
    }

    private static int _benchReported;
    /// <summary>
    /// The exchange returns 0 only on the first call, so the bench report runs once.
    /// </summary>
    private static void ReportBenchOnce() { if (Interlocked.Exchange(ref _benchReported, 1) == 0) NativeModBench.RunAndReport(); }

    /// <summary>The mods root the Hub wrote; a wine <c>Z:\</c> path is mapped back when not on Windows.</summary>
    internal static string ReadModsRoot(string file)
    {
        try
        {
            if (!File.Exists(file)) { AshLog.Warn("ModLoaderCore: " + Path.GetFileName(file) + " not found — no mods root, no mods."); return null; }
            string root = File.ReadAllText(file).Trim();
            // A wine path such as Z:\home\me\mods becomes /home/me/mods. Only the Z drive is
            // mapped, and only when the text is longer than two characters.
            if (!OperatingSystem.IsWindows() && root.Length > 2 && (root[0] == 'Z' || root[0] == 'z') && root[1] == ':')
                root = root.Substring(2).Replace('\\', '/');
            // The root is returned only when the folder exists; a missing file, a missing folder
            // and a read error all give null.
            if (Directory.Exists(root)) return root;
            AshLog.Warn("ModLoaderCore: the mods root '" + root + "' does not exist.");
        }
        catch (Exception ex) { AshLog.Error("ModLoaderCore: could not read the mods root", ex); }
        return null;
    }

    private static void ReadOverrides(string path)
    {
        try
        {
            // A missing overrides file is skipped silently. A file that fails to load is logged
            // and ignored.
            if (!File.Exists(path)) return;
            int n = WorldStateBroker.Instance.LoadOverrides(File.ReadAllText(path));
            AshLog.Info($"[overrides] {n} provider override(s) read from {OverridesFileName}.");
        }
        catch (Exception ex) { AshLog.Warn("[overrides] " + OverridesFileName + " unreadable — ignored: " + ex.Message); }
    }

    /// <summary>The revoked mod ids: a JSON array of ids, or <c>{"mods":[…]}</c> of ids or <c>{"id":…}</c>. Unreadable means none (fail-open).</summary>
    internal static HashSet<string> ReadBlocklist(string path)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return ids;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Accepts ["a", {"id":"b"}] or {"mods":["a"]}. Any other root shape yields a default
            // element whose kind is Undefined, so no ids are collected.
            var list = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
                : doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("mods", out var m) ? m : default;
            if (list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                {
                    // Entries that are neither strings nor objects with a string id are skipped,
                    // and blank ids are dropped below.
                    string id = e.ValueKind == JsonValueKind.String ? e.GetString()
                        : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
                }
        }
        catch (Exception ex) { AshLog.Warn("ModLoaderCore: blocklist unreadable — failing open: " + ex.Message); }
        // If the JSON does not parse, the set is empty and no mod is blocked.
        return ids;
    }

    /// <summary>Every mod folder under the root with a mod.json, in load order; rejected and disabled ones are logged and marked.</summary>
    internal static List<ModInfo> Discover(string modsRoot, ISet<string> blocked)
    {
        var mods = new List<ModInfo>();
        if (modsRoot == null) return mods;
        // Folders are visited in ordinal order, so when two folders share an id, the first one in
        // that order keeps it.
        foreach (var dir in Directory.GetDirectories(modsRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            string manifest = Path.Combine(dir, "mod.json");
            // A folder without mod.json is skipped with no diagnostic.
            if (!File.Exists(manifest)) continue;
            var m = ReadManifest(dir, manifest, out var declare);
            // Logs and diagnostics fall back to the folder name when the manifest has no id.
            string id = m.Id ?? Path.GetFileName(dir);
            if (m.ManifestError != null) { Reject(m, id, m.ManifestError); continue; }
            if (blocked != null && blocked.Contains(m.Id)) { Reject(m, id, "revoked by the blocklist"); continue; }
            // The comparison ignores case and looks only at mods already accepted, so a rejected
            // folder never blocks a later folder with the same id.
            if (mods.Any(x => string.Equals(x.Id, m.Id, StringComparison.OrdinalIgnoreCase))) { Reject(m, id, "another folder already has this id"); continue; }
            // declare is non-null here, because ReadManifest leaves ManifestError null only after
            // it assigns declare. As a result, only accepted mods declare capabilities.
            declare();
            ModSettings.RegisterModName(m.Id, m.Name);
            // Mods turned off in the Hub stay in the list with their declarations and names
            // registered; Boot drops them later through its Enabled filter.
            if (!m.Enabled)
            {
                ModDiagnostics.Record(m.Id).Outcome = "disabled";
                AshLog.Info($"mod '{m.Id}': DISABLED (turned off in the Hub)");
            }
            mods.Add(m);
        }
        // Mods are sorted by LoadOrder, then by id ignoring case. For example, (0,"b"), (0,"a"),
        // (-1,"z") come out as z, a, b.
        return mods.OrderBy(m => m.LoadOrder).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Reject(ModInfo m, string id, string why)
    {
        // Setting Enabled to false keeps the mod out of any later filter on Enabled.
        m.Enabled = false;
        ModDiagnostics.Record(id).Outcome = "rejected";
        AshLog.Warn($"REJECTED mod '{id}': {why}");
    }

    private static ModInfo ReadManifest(string dir, string manifest, out Action declare)
    {
        var m = new ModInfo { Dir = dir };
        declare = null;
        try
        {
            // The manifest may contain comments and trailing commas.
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var r = doc.RootElement;
            string Str(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string[] Arr(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToArray() : null;
            m.Id = Str("id");
            // A blank id counts as no id and is reset to null, so Discover names the mod by its
            // folder.
            if (string.IsNullOrWhiteSpace(m.Id)) { m.Id = null; m.ManifestError = "mod.json has no id"; return m; }
            m.Name = Str("name") ?? m.Id;
            m.Author = Str("author") ?? "Unknown";
            m.Version = Str("version") ?? "1.0.0";
            // The cast truncates toward zero, so a loadOrder of 2.9 becomes 2.
            if (r.TryGetProperty("loadOrder", out var lo) && lo.ValueKind == JsonValueKind.Number) m.LoadOrder = (int)lo.GetDouble();
            // Only a JSON false disables the mod; any other value, strings and null included,
            // enables it.
            if (r.TryGetProperty("enabled", out var en)) m.Enabled = en.ValueKind != JsonValueKind.False;
            // A Decs folder is preferred over Dec. When neither exists, the value is null and
            // BeforeFinish skips the mod.
            m.DecsDir = new[] { "Decs", "Dec" }.Select(d => Path.Combine(dir, d)).FirstOrDefault(Directory.Exists);
            // Non-string array entries are dropped, and missing arrays stay null, which Declare
            // treats as empty.
            string[] provides = Arr("provides"), consumes = Arr("consumes"), publishes = Arr("publishes"), subscribes = Arr("subscribes");
            // Declaring is deferred to Discover, so a mod that is rejected later declares nothing.
            declare = () => ModCapabilityRegistry.Declare(m.Id, provides, consumes, publishes, subscribes);
        }
        catch (Exception ex) { m.ManifestError = "mod.json is not readable JSON (" + ex.Message + ")"; }
        return m;
    }

    private static void WriteContracts(string dir)
    {
        try
        {
            File.WriteAllText(Path.Combine(dir, BrokerCatalog.ContractsFileName), BrokerCatalog.ExportContractsJson(WorldStateBroker.Instance));
            AshLog.Info("[broker] contracts written to " + Path.Combine(dir, BrokerCatalog.ContractsFileName));
        }
        catch (Exception ex) { AshLog.Warn("[broker] could not write " + BrokerCatalog.ContractsFileName + ": " + ex.Message); }
    }

    /// <summary>
    /// Mod dec injection (GameBindings): before the game's modular Dec parser finishes, each loaded mod's Decs folder is
    /// added as a module of its own, and the Dec error handlers log instead of throwing, so one broken mod file does not
    /// stop the game.
    /// </summary>
    private static class DecInjection
    {
        internal static void Install(Harmony harmony)
        {
            try
            {
                // The parser's Finish is looked up on Dec.ParserModular first, then on Dec.Parser.
                var parser = DecAssembly?.GetType("Dec.ParserModular") ?? DecAssembly?.GetType("Dec.Parser");
                var finish = parser == null ? null : AccessTools.Method(parser, "Finish");
                if (finish == null) { AshLog.Warn("Dec injection: Dec.ParserModular.Finish not found — mod Decs are not loaded."); return; }
                var config = DecAssembly.GetType("Dec.Config");
                foreach (var (name, level) in new[] { ("ErrorHandler", "ERROR"), ("WarningHandler", "WARNING") })
                {
                    Action<string> handler = s => AshLog.Warn($"[dec] {level}: {s}");
                    // The property is tried first, then the field. The handler is set only when
                    // the member's type is exactly Action<string>.
                    var member = (MemberInfo)config?.GetProperty(name, BindingFlags.Static | BindingFlags.Public) ?? config?.GetField(name, BindingFlags.Static | BindingFlags.Public);
                    if (member is PropertyInfo p && p.PropertyType == typeof(Action<string>)) p.SetValue(null, handler);
                    else if (member is FieldInfo f && f.FieldType == typeof(Action<string>)) f.SetValue(null, handler);
                }
                // A prefix is used, so the mod modules exist before Finish runs.
                harmony.Patch(finish, prefix: new HarmonyMethod(typeof(DecInjection).GetMethod(nameof(BeforeFinish), BindingFlags.Static | BindingFlags.NonPublic)));
                AshLog.Info("Dec injection installed: mod Decs join the game's parse.");
            }
            catch (Exception ex) { AshLog.Error("Dec injection failed to install (non-fatal)", ex); }
        }

        private static void BeforeFinish(object __instance)
        {
            // CreateModule is looked up on the instance's runtime type. If it is absent, no mod
            // Decs are added and nothing is logged.
            var create = __instance.GetType().GetMethod("CreateModule", new[] { typeof(string) });
            if (create == null) return;
            foreach (var m in _mods.Where(m => m.DecsDir != null))
            {
                // Each mod runs in its own SafeInvoke under the context "decs", and each gets a
                // module named by its id. When SafeInvoke returns false, that mod is skipped and
                // the rest are still added.
                if (!ModFault.SafeInvoke(m.Id, () =>
                {
                    var module = create.Invoke(__instance, new object[] { m.Id });
                    // A missing AddDirectory makes this line throw inside SafeInvoke, which counts
                    // as that mod's failure.
                    module.GetType().GetMethod("AddDirectory", new[] { typeof(string) })!.Invoke(module, new object[] { m.DecsDir });
                }, "decs")) continue;
                AshLog.Mod(m.Id, "Decs added to the game's parse from " + m.DecsDir);
            }
        }
    }
}
