using System.Reflection;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>
/// PER-WORLD, MOD-OWNED SAVE DATA. After every game save the loader lets each
/// registered provider serialize its own state into a sidecar file next to the
/// save (`&lt;save&gt;.zip.renrimex`), and on every load it hands each provider its
/// blob back through <see cref="DispatchPending(object)"/>.
///
/// A sidecar is plain JSON through the loader's own JsonSerializer.
///
/// Zero-tax by construction: no provider registered → `WriteSidecar` bails
/// before allocating, and a save that has no sidecar stages
/// `ModSaveLoad.Existed = false` (version 0).
/// </summary>
public static class ModSaveData
{
    public const int SidecarFormat = 1;
    public const string SidecarSuffix = ".renrimex";

    private sealed class Envelope
    {
        public int format { get; set; } = SidecarFormat;
        /// <summary>
        /// The world this blob belongs to (see <see cref="SaveIdentity"/>). A
        /// sidecar whose world is NOT the one being loaded is discarded and
        /// every mod starts from its defaults. Null on sidecars written without
        /// a known world; those are trusted, because there is then nothing to
        /// compare against.
        /// </summary>
        public string world { get; set; }
        public Dictionary<string, Entry> mods { get; set; } = new();
    }

    private sealed class Entry
    {
        public int version { get; set; }
        public string data { get; set; }
    }

    private sealed class Provider
    {
        public string ModId;
        public string Key;
        public int Version;
        public Func<string> Save;
        public Action<ModSaveLoad> Load;
    }

    private static readonly object Gate = new();
    private static readonly List<Provider> Providers = new();
    private static Envelope _pending;
    private static bool _pendingActive;
    /// <summary>The world that was active when the sidecar for the pending load
    /// was staged — see <see cref="DispatchPending(object)"/>. A WEAK reference, so
    /// holding it cannot keep a finished world's whole object graph alive.</summary>
    private static WeakReference<object> _stagedFrom;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>How long the sidecar waits for the game's save write to finish.</summary>
    internal static TimeSpan SaveWatchLimit = TimeSpan.FromMinutes(10);
    /// <summary>Whether a game write is still running — see <see cref="ProbeSaving"/>.</summary>
    internal static Func<bool?> SavingProbe = ProbeSaving;

    /// <summary>The world the game is showing — see <see cref="ActiveWorld"/>.</summary>
    internal static Func<object> WorldProbe = ActiveWorld;

    internal const string PendingSuffix = ".pending";
    private static int _saveGeneration;

    /// <summary>
    /// Register a mod's save-data provider. Registering the same key again
    /// replaces the earlier provider.
    /// </summary>
    public static void Register(string modId, string key, int currentVersion,
        Func<string> save, Action<ModSaveLoad> load)
    {
        // An empty key is allowed here; only a missing mod id or callback rejects the call.
        if (string.IsNullOrWhiteSpace(modId) || save == null || load == null)
        {
            AshLog.Warn($"ModSaveData.Register ignored: bad args (modId='{modId}', key='{key}', save={save != null}, load={load != null}).");
            return;
        }
        // An empty key falls back to the mod id, so a mod with one provider needs no key.
        key = string.IsNullOrWhiteSpace(key) ? modId : key;
        lock (Gate)
        {
            // Replace by key so a reload does not accumulate dupes.
            Providers.RemoveAll(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            Providers.Add(new Provider { ModId = modId, Key = key, Version = currentVersion, Save = save, Load = load });
        }
        AshLog.Mod(modId, $"registered save-data '{key}' (v{currentVersion}).");
    }

    public static int ProviderCount { get { lock (Gate) return Providers.Count; } }

    /// <summary>
    /// Serialize every provider's blob to `<paramref name="saveFilePath"/>` +
    /// `.renrimex`. Zero cost and no file when nothing is registered.
    ///
    /// <para>The blobs go to a <c>.pending</c> file first. If the game is not
    /// saving right now, that file is put in place at once; otherwise a detached
    /// watcher polls the game's save flag every 100 ms (up to
    /// <see cref="SaveWatchLimit"/>) and only then promotes the sidecar, provided
    /// the save file shows it was written. A newer save supersedes the watcher,
    /// which then leaves the shared pending file to the newer save.</para>
    /// </summary>
    public static void WriteSidecar(string saveFilePath)
    {
        if (string.IsNullOrEmpty(saveFilePath)) return;
        Provider[] providers;
        lock (Gate)
        {
            if (Providers.Count == 0) return;
            providers = Providers.ToArray();
        }

        // The world is stamped at write time so DispatchPending can refuse this blob for a
        // different world later.
        var env = new Envelope { world = SaveIdentity.CurrentOrOverride() };
        foreach (var p in providers)
        {
            string blob = null;
            // A provider that throws or returns null is left out of the envelope, so on load it
            // gets Existed = false rather than stale data.
            if (ModFault.SafeInvoke(p.ModId, () => { blob = p.Save(); }, "savedata:save") && blob != null)
                env.mods[p.Key] = new Entry { version = p.Version, data = blob };
        }

        var sidecar = saveFilePath + SidecarSuffix;
        var pending = sidecar + PendingSuffix;
        var count = env.mods.Count;
        var startedUtc = DateTime.UtcNow;
        int generation;
        try
        {
            // A failed write returns before the generation is bumped, so a watcher already waiting
            // for an older save is not superseded by it.
            System.IO.File.WriteAllText(pending, JsonSerializer.Serialize(env, JsonOpts));
            // The generation is taken only after the pending file is on disk, so a later
            // WriteSidecar call always holds a higher number and wins.
            generation = Interlocked.Increment(ref _saveGeneration);
        }
        catch (Exception ex)
        {
            AshLog.Error("Save-data: failed writing sidecar " + pending + " (non-fatal)", ex);
            return;
        }

        // When no save is in progress, or the flag cannot be read (null), the sidecar is promoted
        // at once, as if the save had already finished.
        if (!(SavingProbe() ?? false))
        {
            Promote(saveFilePath, pending, sidecar, count, startedUtc, assumeSucceeded: true);
            return;
        }

        Task.Run(async () =>
        {
            // When the limit passes with the flag still set, the watcher stops polling and lets
            // SaveSucceeded judge the save file as it stands.
            var limit = DateTime.UtcNow + SaveWatchLimit;
            while ((SavingProbe() ?? false) && DateTime.UtcNow < limit)
                await Task.Delay(100).ConfigureAwait(false);
            // A newer WriteSidecar bumped the generation while this watcher waited. Both writes
            // use the same pending path, so the newer write owns the file and this watcher must
            // neither promote nor delete it.
            if (generation != Volatile.Read(ref _saveGeneration))
                return;
            Promote(saveFilePath, pending, sidecar, count, startedUtc, assumeSucceeded: false);
        });
    }

    /// <summary>
    /// Did the game actually finish its save write?
    ///
    /// <para>Judged from the saved file: it exists and its modification time is
    /// not older than two seconds before the moment we started watching. A write
    /// that left the file untouched is a cancelled save, and a cancelled save
    /// must not get a sidecar.</para>
    /// </summary>
    internal static bool SaveSucceeded(bool exists, DateTime lastWriteUtc, DateTime startedUtc)
        => exists && lastWriteUtc >= startedUtc - TimeSpan.FromSeconds(2);

    /// <summary>
    /// Put the finished sidecar in place. <paramref name="assumeSucceeded"/> skips
    /// re-examining the save file for the caller that found no save in progress.
    /// </summary>
    private static void Promote(string saveFilePath, string pending, string sidecar, int count,
        DateTime startedUtc, bool assumeSucceeded)
    {
        try
        {
            var saveInfo = new System.IO.FileInfo(saveFilePath);
            // The file time is read only when the file exists. A missing file gives MinValue and
            // always fails the check.
            if (assumeSucceeded || SaveSucceeded(saveInfo.Exists,
                    saveInfo.Exists ? saveInfo.LastWriteTimeUtc : DateTime.MinValue, startedUtc))
            {
                // overwrite: true replaces the sidecar from an earlier save of the same file.
                System.IO.File.Move(pending, sidecar, overwrite: true);
                AshLog.Info($"Save-data: wrote sidecar ({count} mod blob(s)) -> {System.IO.Path.GetFileName(sidecar)}");
            }
            else
            {
                // After a cancelled save the earlier sidecar stays untouched, so it still matches
                // the save file left on disk.
                TryDelete(pending);
                AshLog.Warn("Save-data: the save " + System.IO.Path.GetFileName(saveFilePath)
                    + " was not written, so its mod data was left as it was (the game showed why).");
            }
        }
        catch (Exception ex) { AshLog.Error("Save-data: failed writing sidecar " + sidecar + " (non-fatal)", ex); }
    }

    private static void TryDelete(string path)
    {
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Reflection read of the game's own save-in-progress flag
    /// (<c>Ascent.UI.SaveMenu.OperationInProgress</c>), so the loader keeps NO
    /// compile-time reference to the game assemblies. Null when the flag cannot
    /// be found or read.
    /// </summary>
    private static bool _probeWarned;
    private static FieldInfo _operationInProgress;

    private static bool? ProbeSaving()
    {
        try
        {
            // The FieldInfo is cached only once it is found. A missing type returns null and is
            // looked up again on the next call.
            if (_operationInProgress == null)
            {
                var t = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Ascent.UI.SaveMenu", false)).FirstOrDefault(t => t != null);
                if (t == null) return null;
                _operationInProgress = t.GetField("OperationInProgress",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (_operationInProgress == null)
                {
                    // The warning is logged once. Later calls just return null, which WriteSidecar
                    // treats as not saving.
                    if (!_probeWarned) { _probeWarned = true; AshLog.Warn("Save-data: SaveMenu.OperationInProgress not found — sidecars are written when the save starts, not when it succeeds."); }
                    return null;
                }
            }
            // A value that is not a bool reads as unknown (null) rather than false.
            return _operationInProgress.GetValue(null) is bool b ? b : null;
        }
        catch { return null; }
    }
    public static void Stage(string saveFilePath)
    {
        Envelope env = null;
        var sidecar = saveFilePath + SidecarSuffix;
        try
        {
            if (System.IO.File.Exists(sidecar))
            {
                // A sidecar holding the JSON literal null deserializes to null and becomes an
                // empty envelope, so this load still dispatches.
                env = JsonSerializer.Deserialize<Envelope>(System.IO.File.ReadAllText(sidecar)) ?? new Envelope();
                AshLog.Info($"Save-data: staged sidecar ({env.mods?.Count ?? 0} mod blob(s)) from {System.IO.Path.GetFileName(sidecar)}");
            }
        }
        catch (Exception ex)
        {
            AshLog.Error("Save-data: failed reading sidecar " + sidecar + " (loading with none)", ex);
            // A corrupt sidecar is staged as empty, so every provider still gets its load call,
            // with Existed = false.
            env = null;
        }
        // The world is read before taking the lock, because WorldProbe runs reflection and game
        // code.
        var world = WorldProbe();
        lock (Gate)
        {
            _pending = env ?? new Envelope();
            _pendingActive = true;
            // No active world leaves _stagedFrom null, and LoadReplacedWorld then always treats
            // the load as completed.
            _stagedFrom = world != null ? new WeakReference<object>(world) : null;
        }
    }

    /// <summary>
    /// The world the game is showing right now, read by reflection from
    /// <c>Ascent.Worlds.World.Active</c> (property first, then field), so the
    /// loader keeps no compile-time reference to the game assemblies.
    /// </summary>
    private static object ActiveWorld()
    {
        try
        {
            var t = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Ascent.Worlds.World", false)).FirstOrDefault(t => t != null);
            // The property is tried first. The field is read only when the property is absent or
            // returns null.
            return t?.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? t?.GetField("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Pure: did a load complete? True unless we can <i>positively</i> show that
    /// it did not — i.e. a world was active when the sidecar was staged and the
    /// very same object is still active now. Comparison is by reference on purpose.
    /// </summary>
    internal static bool LoadReplacedWorld(object stagedFrom, object activating)
        => stagedFrom == null || activating == null || !ReferenceEquals(stagedFrom, activating);

    /// <summary>
    /// Dispatch the staged blobs — exactly once per load.
    ///
    /// <para><paramref name="activating"/> is the world the load is handing over
    /// to. When it is still the world that was active at staging time, the load
    /// was abandoned and its staged data is dropped rather than replayed into
    /// the world in play.</para>
    /// </summary>
    public static void DispatchPending() => DispatchPending(null);

    public static void DispatchPending(object activating)
    {
        Envelope env;
        Provider[] providers;
        object stagedFrom = null;
        lock (Gate)
        {
            if (!_pendingActive) return;
            // A collected world leaves stagedFrom null, which counts as a completed load.
            _stagedFrom?.TryGetTarget(out stagedFrom);
            // The pending flag is cleared before any checks, so a second call for the same load
            // returns at once, even when this one drops the data.
            _pendingActive = false;
            env = _pending;
            _pending = null;
            _stagedFrom = null;
            // Providers are copied under the lock so Load callbacks run outside it and may call
            // Register.
            providers = Providers.ToArray();
        }

        if (!LoadReplacedWorld(stagedFrom, activating))
        {
            AshLog.Warn("Save-data: the last load did not complete, so its mod data was dropped; the game in play keeps its own.");
            return;
        }
        env ??= new Envelope();

        // Cross-world guard: a sidecar is only trusted for the world it was
        // written for. Compared only when BOTH sides are known, so a sidecar
        // without a world and a run with no game both load whatever is there.
        var current = SaveIdentity.CurrentOrOverride();
        // A mismatch replaces the envelope with an empty one, so every provider still gets a load
        // call, with Existed = false.
        if (env.world != null && current != null
            && !string.Equals(env.world, current, StringComparison.Ordinal))
        {
            AshLog.Warn($"Save-data: this save's mod data belongs to a DIFFERENT world ({env.world} vs {current}) "
                + "— almost certainly a sidecar left behind by a deleted colony whose name was reused. Ignoring it; "
                + "every mod will load its defaults for this game.");
            env = new Envelope();
        }

        foreach (var p in providers)
        {
            Entry entry = null;
            // mods can be null when the sidecar JSON had "mods": null.
            env.mods?.TryGetValue(p.Key, out entry);
            var info = entry == null
                ? new ModSaveLoad { Data = null, Version = 0, Existed = false }
                : new ModSaveLoad { Data = entry.data, Version = entry.version, Existed = true };
            ModFault.SafeInvoke(p.ModId, () => p.Load(info), "savedata:load");
        }
    }

    /// <summary>Test affordance: clear all state.</summary>
    public static void Reset()
    {
        lock (Gate) { Providers.Clear(); _pending = null; _pendingActive = false; _stagedFrom = null; }
    }
}
