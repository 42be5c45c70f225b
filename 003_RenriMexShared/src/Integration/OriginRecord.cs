using System.Text.Json.Serialization;

namespace RenriMex.Shared.Integration;

/// <summary>
/// One candidate's identity for a human: where it came from and under what licence, as read
/// from an <c>origin.json</c> record.
/// </summary>
public sealed class OriginRecord
{
    /// <summary>The catalogued pack or stem the file was ingested into. Empty when only a path was known.</summary>
    [JsonPropertyName("pack")] public string Pack { get; set; } = "";

    /// <summary>
    /// A licence id from the registry. A term, never a path.
    /// </summary>
    [JsonPropertyName("license")] public string License { get; set; } = "";

    /// <summary>
    /// Missing keys leave these as empty strings, never null.
    /// </summary>
    [JsonPropertyName("attribution")] public string Attribution { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";

    /// <summary>
    /// Where this record was actually found, absolute. Empty when none was.
    /// </summary>
    [JsonIgnore] public string FoundAt { get; set; } = "";
}
