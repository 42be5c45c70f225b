namespace RenriMex.Shared.Contracts;

using System;
using Godot;

/// <summary>
/// Reads the refinery's command-line options, as <c>--flag=value</c> or <c>--flag value</c>.
/// </summary>
/// <remarks>
/// Wraps Godot's own parser. <see cref="OS.GetCmdlineUserArgs()"/> already strips the
/// <c>--</c> separator, which is the single most common argument-parsing bug.
/// </remarks>
public static class CliArgs
{
	/// <summary>User arguments only, with the <c>--</c> separator removed.</summary>
	public static string[] GetUserArgs() => OS.GetCmdlineUserArgs();

	/// <summary>The mod directory to refine.</summary>
	public static string? GetModPath() => GetStringValue("--mod");

	public static string? GetScene() => GetStringValue("--scene");

	public static string? GetBehavior() => GetStringValue("--behavior");

	public static string? GetDefinitions() => GetStringValue("--definitions");

	/// <summary>Agent count, defaulting to <paramref name="defaultValue"/> (1) when absent or unparseable.</summary>
	public static int GetAgents(int defaultValue = 1)
	{
		string? raw = GetStringValue("--agents");
		// Zero and negative counts fall back to the default, as does a missing value.
		return int.TryParse(raw, out int value) && value > 0 ? value : defaultValue;
	}

	/// <summary>
	/// The debug TCP port handed in by the launcher, defaulting to <paramref name="defaultValue"/> (-1) when absent
	/// or not a positive number.
	/// </summary>
	public static int GetDebugPort(int defaultValue = -1)
	{
		string? raw = GetStringValue("--debug-port");
		// Zero and negative ports fall back to the default.
		return int.TryParse(raw, out int value) && value > 0 ? value : defaultValue;
	}

	private static string? GetStringValue(string flag)
	{
		string[] args = GetUserArgs();

		for (int i = 0; i < args.Length; i++)
		{
			string arg = args[i];

			// Flags match case-insensitively, and the first match wins when a flag repeats.
			if (arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
				return arg[(flag.Length + 1)..].Trim('"', '\'');

			// A flag in last position with no following value is ignored; a following flag would
			// be taken as the value.
			if (arg.Equals(flag, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
				return args[i + 1].Trim('"', '\'');
		}

		return null;
	}
}
