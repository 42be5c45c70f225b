namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// How an export actually went, per file.
/// </summary>
public sealed class ExportOutcome
{
    public List<string> Written { get; } = new();
    public List<string> Skipped { get; } = new();
    /// <summary>
    /// True when at least one file was written, even if others were skipped.
    /// </summary>
    public bool Ok => Written.Count > 0;
}
