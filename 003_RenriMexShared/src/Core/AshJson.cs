namespace RenriMex.Shared.Core;

using System.Text.Json;

/// <summary>
/// The one JSON configuration every RenriMex document is read and written with, so a document written by one tool
/// round-trips through every other.
/// </summary>
public static class AshJson
{
	/// <summary>Lenient reading: case-insensitive names, comments skipped, trailing commas allowed.</summary>
	public static readonly JsonSerializerOptions Default = new()
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	/// <summary>The same settings, writing indented output for files meant to be diffed.</summary>
	public static readonly JsonSerializerOptions WriteIndented = new(Default) { WriteIndented = true };
}
