namespace RenriMex.ModLoader;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// User-triggered commands registered by mods. Non-dev commands are only shown while the
/// session is a dev session.
/// </summary>
public static class DevConsole
{
	// A category is a shared menu title: any number of mods may add to one. It falls back to the mod id.
	private static readonly List<DevCommand> Commands_ = new();
	/// <summary>
	/// Guards Commands_ only; Enabled is read inside the lock but does no locking of its own.
	/// </summary>
	private static readonly object Gate = new();

	/// <summary>
	/// -1 = not yet read, 0 = off, 1 = on; an int so one field holds all three states.
	/// </summary>
	private static int _enabledCache = -1;

	/// <summary>True for a dev session by any of three ways in, so installing this mod
	/// never makes it visible on its own. Cached after the first read.</summary>
	public static bool Enabled
	{
		get
		{
			// The first answer sticks for the process: setting a variable or creating the marker
			// file later has no effect.
			if (_enabledCache >= 0) return _enabledCache == 1;
			var on = false;
			// Each source sits in its own try so a failing read falls through to the next source
			// instead of ending the check.
			try { on = Environment.GetEnvironmentVariable("RENRIMEX_DEV") == "1"; }
			catch { }
			if (!on)
				try { on = Environment.GetEnvironmentVariable("ASHLOADER_ALLOW_UNSIGNED") == "1"; }
				catch { }
			if (!on)
				try { on = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrimex.dev")); }
				catch { }
			// The cache is written without the lock; two first readers may both probe, but both
			// store the same answer.
			_enabledCache = on ? 1 : 0;
			return on;
		}
	}

	/// <summary>Says in the log that a console-opening mod is installed, and whether this
	/// session counts as dev.</summary>
	public static void MarkConsolePresent()
	{
		ConsolePresent = true;
		AshLog.Info($"[dev] console mod present (dev session = {Enabled}).");
	}

	/// <summary>True once a console-opening mod has called MarkConsolePresent.</summary>
	public static bool ConsolePresent { get; private set; }

	/// <summary>Registers a dev-only command.</summary>
	public static void Register(string modId, string category, string label, Action action)
		=> Register(modId, category, label, action, false);

	/// <summary>playerSafe = true marks a command as one an ordinary mod user may see and use, with the dev
	/// session off.</summary>
	public static void Register(string modId, string category, string label, Action action, bool playerSafe)
	{
		if (action == null || string.IsNullOrEmpty(label)) return;
		// The category falls back to the mod id, but the log line below prints the category as
		// passed, which may be empty.
		lock (Gate) Commands_.Add(new DevCommand { ModId = modId, Category = string.IsNullOrEmpty(category) ? modId : category, Label = label, Action = action, PlayerSafe = playerSafe });
		AshLog.Info($"[dev] {(playerSafe ? "player" : "dev")} command registered: {category} / {label} ({modId})");
	}

	/// <summary>Every registered command. Callers that DRAW these must use VisibleCommands instead, which
	/// withholds the non-dev ones while the session is not a dev session.</summary>
	public static DevCommand[] Commands { get { lock (Gate) return Commands_.ToArray(); } }

	/// <summary>What a menu draws. With the dev session off, the non-dev commands are withheld: the safety
	/// gating lives here, at the read, not per mod.</summary>
	public static DevCommand[] VisibleCommands
	{
		// Enabled is evaluated on every read, so a menu built before the cache settles still
		// follows the session state.
		get { lock (Gate) return Enabled ? Commands_.ToArray() : Commands_.Where(c => c.PlayerSafe).ToArray(); }
	}

	/// <summary>Runs the command through ModFault.SafeInvoke.</summary>
	public static void Invoke(DevCommand cmd)
	{
		// A null command or one without an action is ignored rather than reported.
		if (cmd?.Action == null) return;
		ModFault.SafeInvoke(cmd.ModId, cmd.Action, "dev-command:" + cmd.Label);
	}
}
