namespace RenriMex.Shared.Integration.Aoa;

/// <summary>One of the game's creature rigs: its body, bounds and the XML snippets a creature on it is emitted with.</summary>
public sealed class CreatureRig
{
    public string Name { get; init; } = "";
    public string Body { get; init; } = "";
    public string Bounds { get; init; } = "";
    public string Shape { get; init; } = "";
    public string RendererXml { get; init; } = "";
    public string FootstepsXml { get; init; } = "";
    public string CapacitiesXml { get; init; } = "";
}
