using System.Text;

namespace RenriMex.ModLoader;

/// <summary>The widget a setting renders as on the in-game settings screen.</summary>
public enum SettingKind
{
    /// <summary>An on/off switch.</summary>
    Toggle,
    /// <summary>A continuous or integral value within Min..Max.</summary>
    Slider,
    /// <summary>One of a fixed list of labelled options (Value is the index).</summary>
    Choice,
}

/// <summary>
/// One setting a mod declared. Read it back through <see cref="ModSettings.For"/>;
/// the framework routes the player's edits through <see cref="Value"/> and
/// <see cref="OnChanged"/>, so a mod never needs to know a settings UI exists.
/// </summary>
public sealed class ModSetting
{
    /// <summary>The declaring mod's ID.</summary>
    public string ModId { get; internal set; }
    /// <summary>Stable key, unique within the mod — the persisted setting id.</summary>
    public string Key { get; internal set; }
    /// <summary>Label shown beside the widget.</summary>
    public string Label { get; internal set; }
    /// <summary>Tooltip shown on hover; optional.</summary>
    public string Tooltip { get; internal set; }
    /// <summary>Which widget this setting renders as.</summary>
    public SettingKind Kind { get; internal set; }
    /// <summary>The value adopted when the player has saved no choice.</summary>
    public object Default { get; internal set; }
    /// <summary>Slider lower bound (inclusive).</summary>
    public double Min { get; internal set; }
    /// <summary>Slider upper bound (inclusive).</summary>
    public double Max { get; internal set; }
    /// <summary>Slider: snap the value to whole numbers.</summary>
    public bool Integral { get; internal set; }
    /// <summary>Choice: the options, index = Value.</summary>
    public string[] Options { get; internal set; }

    /// <summary>
    /// Current value: the player's saved choice if there is one, else
    /// <see cref="Default"/>. Read THIS, not Default — and read it live, because
    /// a setting changed mid-session is visible here immediately.
    /// </summary>
    public object Value { get => _value ?? Default; internal set => _value = value; }
    private object _value;

    /// <summary>
    /// Invoked (fault-isolated) after the player changes this setting. Use it to
    /// rebuild a cached derivation; reading <see cref="Value"/> directly needs no
    /// callback at all.
    /// </summary>
    public Action OnChanged { get; internal set; }

    /// <summary>Toggle value. A non-Toggle setting reads as its default.</summary>
    public bool Bool => Value is bool b ? b : (Default is bool d && d);
    /// <summary>Slider value.</summary>
    public double Number => Value is double d ? d : (Default is double dd ? dd : 0);
    /// <summary>Slider value, rounded.</summary>
    public int Int => (int)Math.Round(Number);
    /// <summary>Choice: the zero-based index of the selected option.</summary>
    public int Index => Value is int i ? i : (Default is int d ? d : 0);
    /// <summary>Choice: the selected option's label, or "" if unset.</summary>
    public string Selected => Options is { Length: > 0 } o && Index >= 0 && Index < o.Length ? o[Index] : "";
}

/// <summary>
/// THE PLAYER-TUNING SEAM. A mod declares a setting once; the settings screen
/// lists it, the player's choice is persisted, and the mod reads it back through
/// <see cref="ModSetting.Value"/> or is told through
/// <see cref="ModSetting.OnChanged"/>.
///
/// <para>Persistence: one ini file at the path given to <see cref="UseFile"/>,
/// holding <c>modid/key=value</c> lines. It is rewritten through a temporary
/// file and a replace, and anything unreadable in it is skipped.</para>
/// </summary>
public static class ModSettings
{
    private static readonly List<ModSetting> All_ = new();
    private static readonly object Gate = new();
    private static Dictionary<string, string> _stored = new(StringComparer.Ordinal);

    /// <summary>Mod ID → display name for its settings page. Empty until a mod calls <see cref="RegisterModName"/>.</summary>
    private static readonly Dictionary<string, string> Names_ = new(StringComparer.Ordinal);

    /// <summary>
    /// Route the settings file to <paramref name="path"/> and adopt whatever a
    /// previous session stored for the settings already registered.
    /// </summary>
    public static void UseFile(string path)
    {
        lock (Gate)
        {
            // Clearing _loaded forces a re-read of the new file. Values already held in _stored
            // are kept and only overwritten key by key.
            _path = path;
            _loaded = false;
            LoadLocked();
            foreach (var s in All_) ApplyStoredLocked(s);
        }
    }
    private static string _path;
    private static bool _loaded;

    /// <summary>
    /// Register a setting. Returns it, so a constructor reads as the declaration
    /// it is. Registering the same (modId, key) again replaces the old entry.
    /// </summary>
    public static ModSetting Register(ModSetting s)
    {
        if (s == null || string.IsNullOrEmpty(s.Key) || string.IsNullOrEmpty(s.ModId)) return s;
        lock (Gate)
        {
            All_.RemoveAll(x => x.ModId == s.ModId && x.Key == s.Key);
            All_.Add(s);
            // A setting registered before UseFile finds no path here, so it picks up stored values
            // when UseFile runs.
            LoadLocked();
            // A re-registered setting must still see the value the player chose
            // last session.
            ApplyStoredLocked(s);
        }
        return s;
    }

    /// <summary>Every registered setting, across all mods.</summary>
    public static ModSetting[] Settings
    {
        get { lock (Gate) return All_.ToArray(); }
    }

    /// <summary>
    /// Give a mod the name its settings pages show. Keyed by ModId; a later call
    /// for the same mod replaces the earlier name. Empty ids or names are ignored.
    /// </summary>
    public static void RegisterModName(string modId, string name)
    {
        if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(name)) return;
        lock (Gate) { Names_[modId] = name; }
    }

    /// <summary>The settings page's name for <paramref name="modId"/>, or the id itself when none was registered.</summary>
    public static string DisplayName(string modId)
    {
        if (string.IsNullOrEmpty(modId)) return "";
        lock (Gate) return Names_.TryGetValue(modId, out var n) ? n : modId;
    }

    /// <summary>IDs of every mod with at least one setting, in registration order.</summary>
    public static string[] ModsWithSettings
    {
        get { lock (Gate) return All_.Select(s => s.ModId).Distinct(StringComparer.Ordinal).ToArray(); }
    }

    /// <summary>Every setting a given mod declared, in registration order.</summary>
    public static ModSetting[] For(string modId)
    {
        lock (Gate) return All_.Where(s => string.Equals(s.ModId, modId, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>
    /// Apply edits (setting → new value) in one pass: store, persist once, then
    /// notify.
    /// </summary>
    public static void Apply(IDictionary<ModSetting, object> edits)
    {
        if (edits == null || edits.Count == 0) return;
        var changed = new List<ModSetting>();
        lock (Gate)
        {
            foreach (var e in edits)
            {
                var s = e.Key;
                // Equals compares boxed values by type too, so an int 1 edit to a double 1.0
                // slider counts as a change.
                if (s == null || Equals(s.Value, e.Value)) continue;
                s.Value = e.Value;
                // The stored string comes from Serialize, so a mismatched value type is persisted
                // as the default's form.
                _stored[StoreKey(s)] = Serialize(s);
                changed.Add(s);
            }
            // With no real change, nothing is written and no callbacks run.
            if (changed.Count == 0) return;
            SaveLocked();
        }
        // Callbacks run after the lock is released, so they can read settings or call Apply
        // without deadlocking.
        foreach (var s in changed)
        {
            AshLog.Info($"[settings] {s.ModId}/{s.Key} = {Serialize(s)}");
            if (s.OnChanged != null) ModFault.SafeInvoke(s.ModId, s.OnChanged, "setting-changed:" + s.Key);
        }
    }

    /// <summary>Reset every setting of one mod to its declared default and persist.</summary>
    public static void ResetToDefaults(string modId)
    {
        var edits = new Dictionary<ModSetting, object>();
        foreach (var s in For(modId)) edits[s] = s.Default;
        Apply(edits);
    }

    // ---------------------------------------------------------------- storage

    private static string StoreKey(ModSetting s) => s.ModId + "/" + s.Key;

    private static string Serialize(ModSetting s)
        => s.Kind switch
        {
            SettingKind.Toggle => s.Bool ? "true" : "false",
            SettingKind.Slider => s.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            SettingKind.Choice => s.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => "",
        };

    private static void ApplyStoredLocked(ModSetting s)
    {
        if (!_stored.TryGetValue(StoreKey(s), out var raw) || raw == null) return;
        try
        {
            switch (s.Kind)
            {
                case SettingKind.Toggle:
                    if (bool.TryParse(raw, out var b)) s.Value = b;
                    break;
                case SettingKind.Slider:
                    if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                        s.Value = Math.Clamp(s.Integral ? Math.Round(d) : d, s.Min, s.Max);
                    break;
                case SettingKind.Choice:
                    // An out-of-range index is ignored, so the setting keeps its default.
                    if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out var i)
                        && s.Options != null && i >= 0 && i < s.Options.Length)
                        s.Value = i;
                    break;
            }
        }
        catch { /* a corrupt line must not break a settings screen */ }
    }

    // ini format: key=value lines; # starts a comment; anything unreadable is
    // skipped, never fatal (a hand-edited or half-written file still loads).
    private static void LoadLocked()
    {
        if (_loaded || string.IsNullOrEmpty(_path)) return;
        // _loaded is set before reading, so an unreadable file is not retried until UseFile is
        // called again.
        _loaded = true;
        try
        {
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadAllLines(_path))
            {
                var t = line?.Trim();
                // Only whole-line comments are recognized; a '#' after a value stays part of the
                // value.
                if (string.IsNullOrEmpty(t) || t.StartsWith("#", StringComparison.Ordinal)) continue;
                var eq = t.IndexOf('=');
                // A line with no '=', or one starting with '=', is skipped. A duplicate key keeps
                // its last value.
                if (eq <= 0) continue;
                _stored[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
            }
            AshLog.Info($"[settings] loaded {_stored.Count} value(s) from {_path}");
        }
        catch (Exception e) { AshLog.Warn("[settings] could not read " + _path + ": " + e.Message); }
    }

    private static void SaveLocked()
    {
        if (string.IsNullOrEmpty(_path)) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("# RenriMex mod settings. Managed by the game's ESC ▸ Mod Settings screen;");
            sb.AppendLine("# safe to edit by hand — an unreadable line is ignored, not fatal.");
            foreach (var kv in _stored.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
            // Write-then-replace so a crash mid-write cannot leave a truncated file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            // File.Replace swaps the file in place when it exists. On a first save Move is used,
            // since Replace needs an existing target.
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }
        catch (Exception e) { AshLog.Warn("[settings] could not write " + _path + ": " + e.Message); }
    }
}
