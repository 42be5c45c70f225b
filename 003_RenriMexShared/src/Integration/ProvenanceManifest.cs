/*
 * Maps a per-mod provenance manifest to JSON: a versioned header naming the mod, with one
 * origin-and-licence row per asset.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriMex.Shared.Core;

namespace RenriMex.Shared.Integration;

/// <summary>
/// One row per asset showing where the asset comes from and under what licence.
/// </summary>
public sealed class ProvenanceEntry
{
    /// <summary>
    /// A key absent from the JSON leaves these at "" rather than null.
    /// </summary>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("pack")] public string Pack { get; set; } = "";
    [JsonPropertyName("license")] public string License { get; set; } = "";
    [JsonPropertyName("attribution")] public string Attribution { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class ProvenanceManifest
{
    /// <summary>
    /// Stays 1 when the JSON omits "version".
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("mod")] public string Mod { get; set; } = "";
    /// <summary>
    /// A new manifest serializes "assets" as an empty array, not null.
    /// </summary>
    [JsonPropertyName("assets")] public List<ProvenanceEntry> Assets { get; set; } = new();
}
