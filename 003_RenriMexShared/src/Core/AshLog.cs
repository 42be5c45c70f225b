namespace RenriMex.Shared.Core;

using System;

/// <summary>One emitted log line, as delivered to <see cref="AshLog.EntryLogged"/>.</summary>
public readonly record struct LogEntry(LogLevel Level, string Source, string Message, DateTime TimestampUtc);

/// <summary>
/// The single logging spine for the tools.
///
/// It forwards to <c>GD.Print</c>/<c>GD.PushWarning</c>/<c>GD.PushError</c>, so the visible Godot Output behaviour
/// is unchanged, and raises <see cref="EntryLogged"/> for any additional sink.
///
/// It is a STATIC surface deliberately: the tools have no single injection root.
/// </summary>
public static class AshLog
{
	/// <summary>Minimum severity that is emitted at all. Lower-severity calls are dropped before formatting.</summary>
	public static LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

	/// <summary>
	/// Forward to Godot's console (<c>GD.Print</c> / <c>GD.PushWarning</c> / <c>GD.PushError</c>). On by default;
	/// off when the <c>RENRIMEX_NO_GODOT_LOG</c> environment variable is set. Turning it off leaves only the
	/// registered sink.
	/// </summary>
	public static bool UseGodotConsole { get; set; } = Environment.GetEnvironmentVariable("RENRIMEX_NO_GODOT_LOG") is null;

	/// <summary>
	/// A secondary sink that receives every emitted entry unchanged. It is raised on the calling thread, so a handler
	/// that touches UI must handle threading itself.
	/// </summary>
	public static event Action<LogEntry>? EntryLogged;

	public static void Debug(string source, string message) => Emit(LogLevel.Debug, source, message);
	public static void Info(string source, string message) => Emit(LogLevel.Info, source, message);
	public static void Warning(string source, string message) => Emit(LogLevel.Warning, source, message);
	public static void Error(string source, string message) => Emit(LogLevel.Error, source, message);

	/// <summary>An exception rendered with its type and message.</summary>
	public static void Exception(string source, string message, Exception ex)
		=> Emit(LogLevel.Error, source, $"{message} — {ex.GetType().Name}: {ex.Message}");

	private static void Emit(LogLevel level, string source, string message)
	{
		// The check relies on LogLevel ordering from least to most severe; Exception still formats
		// its message before this check.
		if (level < MinimumLevel)
			return;

		LogEntry entry = new(level, source, message, DateTime.UtcNow);
		string line = $"[{level.ToString().ToUpperInvariant()}] ({source}) {message}";

		if (UseGodotConsole)
		{
			// Any level at or above Error goes to PushError, so added higher levels are reported
			// as errors.
			if (level >= LogLevel.Error)
				Godot.GD.PushError(line);
			else if (level == LogLevel.Warning)
				Godot.GD.PushWarning(line);
			else
				Godot.GD.Print(line);
		}

		// The sink is raised even when the Godot console is off, and it also receives entries
		// filtered only by MinimumLevel.
		EntryLogged?.Invoke(entry);
	}
}
