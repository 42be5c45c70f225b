namespace RenriMex.ModLoader;

using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// The game's build ID, read from the Steam app manifest, or null when it cannot be read —
/// which skips version rules.
/// </summary>
internal static class GameBuild
{
	/// <summary>
	/// The Steam app id of the game; it names the appmanifest file.
	/// </summary>
	private const string AppId = "2209140";

	/// <summary>
	/// Probed once per process; a null result is cached too, so a failed read is not retried.
	/// </summary>
	private static bool _probed;
	private static string? _build;

	internal static string? Current
	{
		get
		{
			if (_probed) return _build;
			_probed = true;
			try { _build = Probe(); }
			catch (Exception ex)
			{
				AshLog.Warn($"Game build: probe failed ({ex.Message}) — version rules will be skipped.");
				_build = null;
			}
			return _build;
		}
	}

	// For tests only: lets a test stand in for the build read from disk.
	internal static void OverrideForTests(string build)
	{
		// Marks the build as probed so Current returns this value and never reads disk.
		_probed = true;
		_build = build;
	}

	private static string? Probe()
	{
		// Walks up to six directories from the loader's own folder looking for the app manifest.
		var root = Path.GetDirectoryName(typeof(GameBuild).Assembly.Location);
		// Six levels: the folder itself and five parents; it stops early at the filesystem root.
		for (int i = 0; i < 6 && !string.IsNullOrEmpty(root); i++, root = Path.GetDirectoryName(root))
		{
			var acf = Path.Combine(root, "appmanifest_" + AppId + ".acf");
			if (!File.Exists(acf)) continue;
			// An ACF is a VDF text blob, not JSON — a regex, not a parser.
			var m = Regex.Match(File.ReadAllText(acf), "\"buildid\"\\s*\"(\\d+)\"");
			if (m.Success) { AshLog.Info($"Game build: {m.Groups[1].Value} (from {Path.GetFileName(acf)})"); return m.Groups[1].Value; }
			// Found the anchor but no buildid in it — say THAT, not "not found", which is a different fact.
			AshLog.Warn($"Game build: found {Path.GetFileName(acf)} but no buildid in it.");
			// The first manifest found ends the search even when it has no buildid.
			return null;
		}
		return null; // no Steam install here
	}
}
