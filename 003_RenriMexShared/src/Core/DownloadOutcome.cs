namespace RenriMex.Shared.Core;

/// <summary>What <see cref="AshDownloader.Download"/> ended up with and why it stopped.</summary>
/// <param name="Total">The length the server promised, or -1 when it never said.</param>
public sealed record DownloadOutcome(bool Success, long Received, long Total, int AttemptsUsed, int ProductiveAttempts,
	TimeSpan Elapsed, string StopReason)
{
	public override string ToString() =>
		$"{(Success ? "complete" : "incomplete")}: {Received} of {(Total < 0 ? "unknown" : Total.ToString())} bytes " +
		$"after {AttemptsUsed} attempt(s) ({ProductiveAttempts} productive) in {Elapsed.TotalSeconds:0.#}s; {StopReason}";
}
