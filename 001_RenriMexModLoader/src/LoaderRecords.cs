using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriMex.ModLoader;

/// <summary>A console command a mod registered (see <see cref="DevConsole"/>).</summary>
public sealed class DevCommand
{
    public string ModId { get; set; }
    public string Category { get; set; }
    public string Label { get; set; }
    public Action Action { get; set; }
    public bool PlayerSafe { get; set; }
}

/// <summary>A mod's live editor model. No editor runs inside the game, so <see cref="ModInfo.Node"/> stays null.</summary>
internal sealed class ModNode { }

/// <summary>Time spent in each mod's callbacks, per context, when <see cref="Enabled"/>.</summary>
public static class ModPerf
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(string ModId, string Context), (long Calls, long Ticks)> Totals = new();

    public static bool Enabled { get; set; }

    public static void Record(string modId, string context, long stopwatchTicks)
    {
        lock (Gate)
        {
            Totals.TryGetValue((modId, context), out var t);
            Totals[(modId, context)] = (t.Calls + 1, t.Ticks + stopwatchTicks);
        }
    }
}

/// <summary>Per-mod outcome of this boot ("passed", "disabled", "rejected", "superseded").</summary>
internal static class ModDiagnostics
{
    internal sealed class Entry
    {
        public string ModId;
        public string Outcome;
    }

    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);

    public static Entry Record(string modId)
    {
        lock (Entries)
        {
            if (!Entries.TryGetValue(modId, out var e)) Entries[modId] = e = new Entry { ModId = modId };
            return e;
        }
    }
}

/// <summary>The game's own mod menu as the loader sees it: its Mods folder and the active list on disk.</summary>
internal static class NativeModMenu
{
    private static readonly List<(string ModId, string Reason)> Excluded = new();

    /// <summary>The game's native Mods folder (<c>ModManager.ModFolderPath</c>, else <c>user://Mods</c>).</summary>
    public static string ModsDir
    {
        get
        {
            var folder = GameTypes.Resolve("Ascent.Engine.ModManager")?.GetField("ModFolderPath", BindingFlags.Static | BindingFlags.Public);
            if (folder?.GetValue(null) is string dir && dir.Length > 0)
                return NativeModLoadGuard.GodotCall("Godot.ProjectSettings", "GlobalizePath", dir) as string ?? dir;
            return NativeModLoadGuard.GodotCall("Godot.ProjectSettings", "GlobalizePath", "user://Mods") as string;
        }
    }

    /// <summary>The keys in the game's <c>user://ActiveMods.xml</c>, read with the game's own Dec recorder.</summary>
    public static IEnumerable<string> ActiveOnDisk()
    {
        try
        {
            string user = NativeModLoadGuard.GodotCall("Godot.ProjectSettings", "GlobalizePath", "user://") as string;
            string path = user == null ? null : Path.Combine(user, "ActiveMods.xml");
            var read = ModLoaderCore.DecAssembly?.GetType("Dec.Recorder")?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "ReadSimple" && m.IsGenericMethodDefinition)?.MakeGenericMethod(typeof(List<string>));
            if (path == null || !File.Exists(path) || read == null) return Array.Empty<string>();
            return read.Invoke(null, new object[] { File.ReadAllText(path), "ActiveMods", path, null }) as List<string> ?? new List<string>();
        }
        catch (Exception ex)
        {
            AshLog.Warn("Native mod menu: could not read ActiveMods.xml — " + ex.Message);
            return Array.Empty<string>();
        }
    }

    public static void NoteExcluded(string modId, string reason)
    {
        lock (Excluded) Excluded.Add((modId, reason));
        AshLog.Info($"Native mod menu: {modId} excluded ({reason}).");
    }
}
