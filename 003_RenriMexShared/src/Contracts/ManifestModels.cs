namespace RenriMex.Shared.Contracts;

using System.Collections.Generic;
using Godot;
using System.Text.Json.Serialization;

/// <summary>
/// The asset index written by the refinery: the tool that produced it, when, for which mod, and one entry per asset.
/// </summary>
public sealed class AssetIndex
{
	/// <summary>
	/// Property names are fixed here, so renaming a C# property does not change the written index.
	/// </summary>
	[JsonPropertyName("indexFormatVersion")]
	public int IndexFormatVersion { get; set; } = 1;

	[JsonPropertyName("tool")]
	public string Tool { get; set; } = "renrimex_refinery";

	[JsonPropertyName("generatedAtUtc")]
	public string GeneratedAtUtc { get; set; } = "";

	[JsonPropertyName("mod")]
	public string? Mod { get; set; }

	[JsonPropertyName("assets")]
	public List<AssetEntry> Assets { get; set; } = new();
}

/// <summary>One asset in the index: its source, its output, and its levels of detail.</summary>
public sealed class AssetEntry
{
	[JsonPropertyName("name")]
	public string Name { get; set; } = "";

	[JsonPropertyName("type")]
	public string Type { get; set; } = "";

	[JsonPropertyName("source")]
	public string? Source { get; set; }

	[JsonPropertyName("output")]
	public string Output { get; set; } = "";

	[JsonPropertyName("hash")]
	public string? Hash { get; set; }

	/// <summary>
	/// Stays 0 when the JSON omits it.
	/// </summary>
	[JsonPropertyName("sizeBytes")]
	public long SizeBytes { get; set; }

	[JsonPropertyName("preset")]
	public string? Preset { get; set; }

	[JsonPropertyName("lods")]
	public List<AssetLod> Lods { get; set; } = new();
}

/// <summary>One level of detail: the reduction ratio and the file it was written to.</summary>
public sealed class AssetLod
{
	/// <summary>
	/// Stays 0 when the JSON omits it.
	/// </summary>
	[JsonPropertyName("ratio")]
	public float Ratio { get; set; }

	[JsonPropertyName("file")]
	public string File { get; set; } = "";
}

/// <summary>A tool's <c>tool_manifest.json</c>: its id, and how to launch its exported build.</summary>
public sealed class ToolManifest
{
	[JsonPropertyName("id")]
	public string Id { get; set; } = "";

	[JsonPropertyName("launch")]
	public ToolLaunch? Launch { get; set; }
}

/// <summary>The manifest's <c>launch</c> block; the executable is relative to the tool's folder.</summary>
public sealed class ToolLaunch
{
	[JsonPropertyName("exportedExecutable")]
	public string? ExportedExecutable { get; set; }
}
