using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// The native-twin guard. When ONE mod's folder exists in BOTH the loader hub and the game's
    /// native install, the engine would load it a second time. This guard enforces "one mod, one
    /// instance" per install by letting the NEWER copy win at boot:
    ///
    ///   * Loader copy newer (or equal): the native Mods dir is withheld from the engine, so its
    ///     Dec/ never loads. The loader copy runs in full.
    ///   * Native copy newer: the loader copy is left out of the mod list and the native copy runs.
    ///
    /// After the adapters have booted, a loader-wins twin whose adapter did not claim the hand-over
    /// falls back to the native copy, and a warning tells the player to remove it.
    /// </summary>
    internal static class NativeTwinGuard
    {
        /// <summary>One mod found installed in both trees.</summary>
        internal sealed class Twin
        {
            /// <summary>The mod's id (from its mod.json <c>id</c>, else the folder name).</summary>
            public string Id;
            /// <summary>Version of the loader (Hub) copy (root mod.json <c>version</c>).</summary>
            public string LoaderVersion;
            /// <summary>Version of the game's native copy (root mod.json <c>version</c>, else
            /// About.xml <c>ModVersion</c>).</summary>
            public string NativeVersion;
            /// <summary>The loader-side mod folder (full path).</summary>
            public string LoaderDir;
            /// <summary>The native Mods subfolder (full path).</summary>
            public string NativeDir;
            /// <summary>The native copy's key in the game's ActiveMods list (its Mods subfolder
            /// name, which needn't equal the mod id).</summary>
            public string NativeKey;
            /// <summary>True when the loader copy is the newer one (ties: the loader copy wins).</summary>
            public bool LoaderWins;
        }

        /// <summary>
        /// Holds every twin found by the last Apply, winners and losers alike; AfterAdapters flips
        /// LoaderWins in place on a fallback, so this list stays the single record of each twin's
        /// final outcome.
        /// </summary>
        private static readonly List<Twin> _twins = new List<Twin>();
        /// <summary>Full paths of the native Mods folders withheld from the engine (set by
        /// Apply, cleared by AfterAdapters when a hand-over falls back).</summary>
        private static readonly HashSet<string> _skipNative = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The ActiveMods keys of the withheld native copies (matched against the engine's
        /// live active list in the LoadModDecs prefix).</summary>
        private static readonly HashSet<string> _skipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The twins found by the last <see cref="Apply"/>.</summary>
        internal static IReadOnlyList<Twin> Twins => _twins;

        /// <summary>AppDomain key that marks a native mod folder as withheld by the guard.</summary>
        internal static string SkipKey(string nativeFolder) => "renrimex.loader.twin-skip." + nativeFolder;

        /// <summary>AppDomain key that a twin-aware adapter sets (to "1") when it has taken its
        /// hand-over. <see cref="AfterAdapters"/> restores the native copy for any twin whose
        /// adapter didn't claim it.</summary>
        internal static string AwareKey(string modId) => "renrimex.adapter.twin-aware." + modId;

        /// <summary>Pure detection: which enabled loader mods also exist as a folder in at least
        /// one of the game's ActiveMods (<paramref name="nativeActive"/>). For each such folder the
        /// newer copy is decided by comparing the loader copy's version with the native one.</summary>
        internal static List<Twin> Find(IEnumerable<ModInfo> loaderMods, string gameModsDir, IEnumerable<string> nativeActive)
        {
            // Missing Mods dir or no active list means no twins at all: the empty result lets
            // Apply pass the mod list through unchanged.
            var twins = new List<Twin>();
            if (string.IsNullOrEmpty(gameModsDir) || !Directory.Exists(gameModsDir) || nativeActive == null)
                return twins;

            // Disabled loader mods and mods without an id can never twin, so a native copy
            // matching only those is left alone.
            var mods = (loaderMods ?? Enumerable.Empty<ModInfo>())
                .Where(m => m != null && m.Enabled && !string.IsNullOrEmpty(m.Id))
                .ToList();

            // Distinct: the active list can repeat an entry.
            foreach (var key in nativeActive.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // ActiveMods keys are Mods subfolder names, so the folder path comes from the key,
                // while the identity below may differ from it.
                var dir = Path.Combine(gameModsDir, key);
                if (!Directory.Exists(dir)) continue;
                // Only a folder holding an Assembly/ or a Dec/ can be a twin.
                if (!Directory.Exists(Path.Combine(dir, "Assembly")) &&
                    !Directory.Exists(Path.Combine(dir, "Dec")))
                    continue;

                (string unid, string nativeVer) = Identity(dir);
                // With no readable mod.json id the folder name stands in as the id, so a native
                // folder renamed away from its id without metadata is not matched.
                string id = unid ?? key;
                // A loader mod whose own folder is this very native folder is the same install,
                // not a twin, so it is skipped.
                var loaderCopy = mods.FirstOrDefault(m =>
                    string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase) && !SamePath(m.Dir, dir));
                if (loaderCopy == null) continue; // not also in the loader hub

                // At most one twin per native folder: FirstOrDefault takes the first loader mod
                // with the id, and later duplicates with that id are ignored.
                twins.Add(new Twin
                {
                    Id = loaderCopy.Id,
                    LoaderVersion = loaderCopy.Version,
                    NativeVersion = nativeVer,
                    LoaderDir = loaderCopy.Dir,
                    NativeDir = dir,
                    NativeKey = key,
                    // Tie goes to the loader copy.
                    LoaderWins = BranoLia.AppVersion.Compare(loaderCopy.Version ?? "0", nativeVer ?? "0") >= 0,
                });
            }

            return twins;
        }

        /// <summary>
        /// The boot-time decision: native-wins twins are announced and recorded as superseded;
        /// loader-wins twins have their native copy withheld from the engine (at the
        /// ModManager.LoadModDecs seam). Returns <paramref name="mods"/> minus the losing loader
        /// copies so their Dec/ never loads.
        /// </summary>
        internal static List<ModInfo> Apply(List<ModInfo> mods)
        {
            // Any failure returns the input list untouched, so the boot behaves as if the guard
            // were absent and both copies load.
            try
            {
                // All three collections are reset together so a repeated Apply never keeps a
                // withheld folder or key from an earlier run.
                _twins.Clear();
                _skipNative.Clear();
                _skipKeys.Clear();
                _twins.AddRange(Find(mods, NativeModMenu.ModsDir, NativeModMenu.ActiveOnDisk()));

                foreach (var t in _twins)
                {
                    string ranStr = t.LoaderWins
                        ? (t.LoaderVersion ?? "?") + " from the RenriMex Hub"
                        : (t.NativeVersion ?? "?") + " from the game's Mods folder";
                    string otherCopy = t.LoaderWins
                        ? (t.NativeVersion ?? "?") + " in " + t.NativeDir
                        : (t.LoaderVersion ?? "?") + " from the RenriMex Hub (" + t.LoaderDir + ")";
                    if (!t.LoaderWins)
                        Announce(t.Id, ranStr, otherCopy);

                    if (t.LoaderWins)
                    {
                        // Stored as a full path because SkipsNativeFile compares full paths by
                        // prefix.
                        _skipNative.Add(Path.GetFullPath(t.NativeDir));
                        _skipKeys.Add(t.NativeKey);
                        // The AppDomain flag is keyed by the native folder name (NativeKey), not
                        // the mod id, so other code must look it up by folder.
                        AppDomain.CurrentDomain.SetData(SkipKey(t.NativeKey), "loader");
                    }

                    // Every twin gets a diagnostics entry; only a native-wins twin is marked
                    // superseded here.
                    ModDiagnostics.Entry ownerEntry = ModDiagnostics.Record(t.Id);
                    if (!t.LoaderWins)
                    {
                        ownerEntry.Outcome = "superseded";
                        NativeModMenu.NoteExcluded(t.Id, "native-copy-newer: " + otherCopy);
                    }
                }

                var losers = new HashSet<string>(
                    _twins.Where(t => !t.LoaderWins).Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
                // Losers are matched by id, so every loader mod sharing a losing id is dropped;
                // with no losers the same list instance is returned.
                return losers.Count == 0 ? mods : mods.Where(m => !losers.Contains(m.Id)).ToList();
            }
            catch (Exception e)
            {
                AshLog.Error("Native twin guard failed (non-fatal; both copies load as before)", e);
                return mods;
            }
        }

        /// <summary>
        /// Run after the adapters have booted: every withheld (loader-wins) twin whose adapter
        /// claimed the hand-over keeps its native copy withheld and is announced. Every other twin
        /// falls back: the native copy is no longer withheld, the loader copy's Dec/ is dropped,
        /// and a warning asks the player to remove the native copy. Returns how many fell back.
        /// </summary>
        internal static int AfterAdapters(List<ModInfo> mods)
        {
            int swapped = 0;
            try
            {
                // Native-wins twins were already settled in Apply; only withheld native copies
                // need the hand-over check.
                foreach (var t in _twins.Where(t => t.LoaderWins))
                {
                    // Only the exact string "1" counts as a claim; any other value or type falls
                    // back.
                    bool claimed = AppDomain.CurrentDomain.GetData(AwareKey(t.Id)) as string == "1";
                    if (claimed)
                    {
                        Announce(t.Id, (t.LoaderVersion ?? "?") + " from the RenriMex Hub",
                            (t.NativeVersion ?? "?") + " in " + t.NativeDir);
                        continue;
                    }

                    // Cleared so Twins reports the native copy as the one running after the
                    // fallback.
                    t.LoaderWins = false;
                    _skipNative.Remove(Path.GetFullPath(t.NativeDir));
                    _skipKeys.Remove(t.NativeKey);
                    // The flag is cleared with the same NativeKey it was set with in Apply.
                    AppDomain.CurrentDomain.SetData(SkipKey(t.NativeKey), null);
                    // The Dec/ flows through the engine from the native copy again.
                    foreach (var m in mods.Where(m => string.Equals(m.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
                        m.DecsDir = null;

                    // The return counts fallbacks only; claimed twins add nothing.
                    swapped++;
                    string detail = $"★ {t.Id}: this version ({t.LoaderVersion ?? "?"}) cannot hand over from a copy in the game's Mods " +
                                    $"folder, so that copy ({t.NativeVersion ?? "?"}, {t.NativeDir}) is the one running, without duplicates. " +
                                    "Remove it to run the newer version.";
                    AshLog.Warn(detail);
                    GodotWarn("[RenriMex] " + detail);
                }
            }
            catch (Exception e)
            {
                AshLog.Error("Native twin guard: hand-off check failed", e);
            }
            return swapped;
        }

        /// <summary>True when <paramref name="path"/> lives under a native twin folder the guard
        /// decided to withhold from the engine.</summary>
        internal static bool SkipsNativeFile(string path)
        {
            // Fast path: with nothing withheld no path can match, and an empty path never matches.
            if (_skipNative.Count == 0 || string.IsNullOrEmpty(path)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                // The separator is appended before the prefix test so that a sibling like "ModX2"
                // is not taken to be inside "ModX".
                return _skipNative.Any(d =>
                    full.StartsWith(d.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>Patches <c>ModManager.LoadModDecs</c> with a prefix that skips each withheld
        /// mod's native Dec/. The prefix lets the original run when nothing is withheld or when
        /// its own replacement can't proceed.</summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                Type mm = GameTypes.Resolve("Ascent.Engine.ModManager");
                MethodInfo target = mm == null ? null : AccessTools.Method(mm, "LoadModDecs");
                if (target == null)
                {
                    AshLog.Warn("Native twin guard: ModManager.LoadModDecs not found — a mod installed twice will load its decs twice.");
                    return;
                }

                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(NativeTwinGuard).GetMethod(nameof(LoadModDecsPrefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                AshLog.Error("Native twin guard failed to install (non-fatal)", e);
            }
        }

        private static bool LoadModDecsPrefix(object parser, MethodBase __originalMethod)
        {
            // Nothing withheld means the engine's own LoadModDecs runs unchanged.
            if (_skipKeys.Count == 0 || parser == null) return true;
            try
            {
                Type mgr = __originalMethod.DeclaringType;
                string modFolder = mgr.GetField("ModFolderPath", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as string;
                var active = mgr.GetMethod("GetActiveMods", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, null) as IEnumerable<string>;
                MethodInfo createModule = parser.GetType().GetMethod("CreateModule", new[] { typeof(string) });
                // If any reflected member is missing the original runs instead, so a changed
                // engine loads every Dec/ rather than none.
                if (modFolder == null || active == null || createModule == null) return true;

                // The active list is copied before iterating so the loop does not enumerate the
                // engine's live collection while modules are created.
                foreach (string key in active.ToList())
                {
                    if (_skipKeys.Contains(key))
                    {
                        AshLog.Info($"Native twin guard: {key}'s Dec/ left out (the RenriMex copy runs).");
                        continue;
                    }

                    // This replays the original per mod: one module per active key, fed its Dec/
                    // folder; keys without a Dec/ get no module.
                    string decs = Path.Combine(modFolder, key, "Dec");
                    if (!Directory.Exists(decs)) continue;
                    object module = createModule.Invoke(parser, new object[] { key });
                    module?.GetType().GetMethod("AddDirectory", new[] { typeof(string) })
                           ?.Invoke(module, new object[] { decs });
                }
                // Returning false skips the original; returning true anywhere else lets it run, so
                // decs are never loaded twice by both paths.
                return false; // replacement done; skip the original
            }
            catch (Exception e)
            {
                AshLog.Error("Native twin guard: LoadModDecs replacement failed; the game's own runs", e);
                return true;
            }
        }

        /// <summary>
        /// Identity + version of a mod folder: id and version from root mod.json, the version
        /// falling back to About.xml's <c>ModVersion</c>.
        /// </summary>
        internal static (string id, string version) Identity(string dir)
        {
            string id = null, version = null;
            try
            {
                var mj = Path.Combine(dir, "mod.json");
                if (File.Exists(mj))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(mj));
                    if (doc.RootElement.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String) id = i.GetString();
                    if (doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String) version = v.GetString();
                }

                // About.xml is read only when mod.json gives no string version; a non-string JSON
                // version also falls through to it.
                if (version == null)
                {
                    var about = Path.Combine(dir, "About.xml");
                    if (File.Exists(about))
                    {
                        // The captured version stops at whitespace or '<', so surrounding spaces
                        // are dropped.
                        var m = Regex.Match(File.ReadAllText(about), @"<ModVersion>\s*([^<\s]+)\s*</ModVersion>");
                        if (m.Success) version = m.Groups[1].Value;
                    }
                }
            }
            catch { /* unreadable metadata → caller falls back to the folder name */ }
            // Either part may be null; callers treat a null id as "use the folder name" and a null
            // version as "0".
            return (id, version);
        }

        private static bool SamePath(string a, string b)
        {
            try
            {
                // Trailing separators are trimmed so "dir" and "dir\" compare equal; a path that
                // cannot be resolved counts as different.
                return string.Equals(
                    Path.GetFullPath(a ?? "").TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(b ?? "").TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Log + console line for one twin.</summary>
        private static void Announce(string id, string ran, string other)
        {
            string detail = $"★ {id} is installed twice. Running {ran}; the other copy ({other}) was not loaded. " +
                            $"Remove one of them to stop this message.";
            AshLog.Warn(detail);
            GodotWarn("[RenriMex] " + detail);
        }

        /// <summary>Warning line in the engine's own console.</summary>
        private static void GodotWarn(string line) => NativeModLoadGuard.GodotCall("Godot.GD", "PushWarning", line);
    }
}
