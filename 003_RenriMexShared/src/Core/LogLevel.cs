namespace RenriMex.Shared.Core;

/// <summary>Severity of a <see cref="LogEntry"/>, ordered from least to most severe (AshLog compares levels).</summary>
public enum LogLevel
{
	Debug,
	Info,
	Warning,
	Error,
}
