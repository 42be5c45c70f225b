using System;

namespace RenriMex.ModLoader {
    /// <summary>Per-mod event/scheduler context. Every subscription and callback is tagged with the mod's
    /// id, so unloading a mod can tear down exactly what it registered.</summary>
    public sealed class ModContext {
        public string ModId { get; }
        public int LoadOrder { get; }

        /// <summary>
        /// Mods created without an explicit order get load order 100.
        /// </summary>
        public ModContext(string modId) : this(modId, 100) { }

        public ModContext(string modId, int loadOrder) {
            ModId = modId;
            LoadOrder = loadOrder;
        }

        /// <summary>Subscribe to a named bus event.</summary>
        public void Subscribe(string eventName, Action<BusEvent> handler) => Bus.Subscribe(eventName, ModId, handler);

        /// <summary>Emit a named bus event (cold channel).</summary>
        public void Emit(string eventName, object data = null) => Bus.Emit(eventName, data);

        /// <summary>Hot-channel subscription for the per-frame GameTick clock.</summary>
        public void OnGameTick(Action<GameTickData> handler) => Bus.GameTick.Subscribe(ModId, handler);

        /// <summary>Schedule recurring game-time work owned by this mod. The returned handle is opaque to
        /// the mod.</summary>
        public object ScheduleEvery(int intervalTicks, Action work) => ModScheduler.ScheduleEvery(ModId, intervalTicks, work);

        /// <summary>Register this mod's save-section serializer under its mod id with an explicit schema
        /// version (see <see cref="ModSaveData.Register"/>).</summary>
        public void RegisterSaveData(int currentVersion, Func<string> save, Action<ModSaveLoad> load) => ModSaveData.Register(ModId, ModId, currentVersion, save, load);

        /// <summary>Register under an explicit section key + version (for when one mod writes multiple
        /// distinct sections; see <see cref="ModSaveData.Register"/>).</summary>
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<ModSaveLoad> load) => ModSaveData.Register(ModId, key, currentVersion, save, load);

        /// <summary>Register a dev-console command under this mod's id (category = mod id by default;
        /// the 3-arg overload takes an explicit category).</summary>
        public void AddDevCommand(string label, Action action) => DevConsole.Register(ModId, ModId, label, action);
        /// <summary>
        /// Both overloads register under ModId as owner, so unloading tears down either kind.
        /// </summary>
        public void AddDevCommand(string category, string label, Action action) => DevConsole.Register(ModId, category, label, action);
        /// <summary>Register a player-facing command.</summary>
        public void AddPlayerCommand(string category, string label, Action action) => DevConsole.Register(ModId, category, label, action, true);

        /// <summary>Register a native Settings entry under this mod's id; returns the registered setting.</summary>
        public ModSetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Toggle, Default = defaultValue, OnChanged = onChanged });

        /// <summary>
        /// Integral defaults are rounded before clamping, e.g. defaultValue 7.6 with min 0 and max
        /// 5 gives 5; Math.Clamp throws if min exceeds max.
        /// </summary>
        public ModSetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Slider, Min = min, Max = max, Integral = integral,
                Default = Math.Clamp(integral ? Math.Round(defaultValue) : defaultValue, min, max), OnChanged = onChanged });

        /// <summary>
        /// A null options array becomes empty and any out-of-range index falls back to 0, e.g.
        /// index 3 with two options gives 0.
        /// </summary>
        public ModSetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Choice, Options = options ?? new string[0],
                Default = options != null && defaultIndex >= 0 && defaultIndex < options.Length ? defaultIndex : 0, OnChanged = onChanged });

        /// <summary>Query the authoritative capability by a typed key.</summary>
        public T Query<T>(CapabilityId capability) => WorldStateBroker.Instance.Query<T>(capability);

        /// <summary>Query with a capability request (key + minimum version).</summary>
        public bool TryQuery<T>(CapabilityRequest request, out T value, out int resolvedVersion) => WorldStateBroker.Instance.TryQuery(request, out value, out resolvedVersion);

        /// <summary>Register a downstream provider for a capability.</summary>
        public void RegisterProvider<T>(ICapabilityProvider<T> provider) => WorldStateBroker.Instance.RegisterProvider(provider, ModId, LoadOrder);

        /// <summary>Define a new capability owned by this mod.</summary>
        public void RegisterCapability<T>(CapabilityDefinition<T> definition) => WorldStateBroker.Instance.RegisterCapability(definition, isCore: false, owner: ModId);

        /// <summary>Subscribe to cap-changed notifications.</summary>
        public IDisposable OnCapabilityChanged(CapabilityId capability, Action handler) => WorldStateBroker.Instance.OnChanged(capability, ModId, handler);

        /// <summary>Invalidate the cached value of a capability.</summary>
        public void InvalidateCapability(CapabilityId capability) => WorldStateBroker.Instance.Invalidate(capability);
    }

    /// <summary>The per-section read handed to a save-data load callback.</summary>
    public sealed class ModSaveLoad {
        /// <summary>The mod's serialized section string for this save.</summary>
        public string Data;
        /// <summary>The schema version stamped on the section at write time.</summary>
        public int Version;
        /// <summary>Whether this mod's section was actually present in the loaded save.</summary>
        public bool Existed;
    }
}
