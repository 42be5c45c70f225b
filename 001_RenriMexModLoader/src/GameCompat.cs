namespace RenriMex.ModLoader;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// Game-compatibility reporting, so a game update is diagnosed instead of debugged from symptoms.
/// Logs the entity layer GameTypes chose and any binding that did not resolve, and writes a
/// machine-readable verdict next to the loader assembly.
///
/// The report is PURELY OBSERVATIONAL. It changes no binding, no patch and no load.
/// </summary>
internal static class GameCompat
{
	/// <summary>Written into the loader's own directory on every session, for an external check
	/// to read without launching the game.</summary>
	public const string ReportFileName = "ashloader.compat.json";

	/// <summary>
	/// Called for logging only; every failure is caught, so a bad report never stops loading.
	/// </summary>
	public static void Report()
	{
		try
		{
			var unresolved = GameTypes.Unresolved;
			var gen = GameTypes.Generation;
			if (unresolved.Count == 0)
				AshLog.Info($"Game compatibility: OK — all game bindings resolved (entity layer: {gen}).");
			else
				AshLog.Warn($"★ Game compatibility: {unresolved.Count} binding(s) did NOT resolve on this build " +
					$"(entity layer: {gen}). The features behind them are INACTIVE this session. " +
					"This is what a game update looks like — the loader needs migrating, it is not 'working fine':");
			foreach (var u in unresolved) AshLog.Warn("    unresolved: " + u);
			// Written even when everything resolved, so the file never keeps a previous session's
			// verdict.
			WriteReport(gen, unresolved);
		}
		catch (Exception ex) { AshLog.Error("Game compatibility report failed", ex); }
	}

	private static void WriteReport(string generation, IReadOnlyList<string> unresolved)
	{
		try
		{
			var dir = Path.GetDirectoryName(typeof(GameCompat).Assembly.Location);
			// Location is empty for an assembly loaded from memory, leaving no folder to write in.
			if (string.IsNullOrEmpty(dir)) return; // nowhere to write it: the log line above is still the record
			var unr = unresolved.Count == 0 ? ""
				: string.Join(",", unresolved.Select(u => "\n    " + Quote(u)));
			var json =
				"{\n" +
				"  \"entityLayerGeneration\": " + Quote(generation) + ",\n" +
				"  \"compatible\": " + (unresolved.Count == 0 ? "true" : "false") + ",\n" +
				"  \"unresolvedCount\": " + unresolved.Count + ",\n" +
				"  \"unresolved\": [" + unr + (unresolved.Count == 0 ? "" : "\n  ") + "]\n" +
				"}\n";
			File.WriteAllText(Path.Combine(dir, ReportFileName), json);
		}
		catch { /* best-effort */ }
	}

	private static string Quote(string s)
		=> "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ") + "\"";
}
