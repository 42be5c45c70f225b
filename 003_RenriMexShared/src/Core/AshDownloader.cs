namespace RenriMex.Shared.Core;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// A resumable download engine that streams straight to disk.
///
/// The guarantees this class owns:
///   1. <b>Stream to disk.</b> The body is never buffered in memory, which is also what makes resume possible.
///   2. <b>Resumable by Range.</b> The partial persists across processes in the temp directory; a dropped
///      connection costs only what had not yet arrived.
///   3. <b>Verifies.</b> When the server promised a <c>Content-Length</c>, a transfer is only complete once that many
///      bytes have arrived.
///   4. <b>Promotes atomically.</b> The partial is moved over the destination only on success.
///   5. <b>Bounded.</b> A stall timeout, a wall-clock budget, a limit on consecutive attempts that move no bytes and
///      a last-resort attempt ceiling.
///
/// It is <b>synchronous by design</b>: the caller blocks until it returns or throws.
/// </summary>
public static class AshDownloader
{
	/// <summary>
	/// No new byte for this long aborts the attempt and retries — so a connection that never closes cannot pin the
	/// caller. Counted per attempt, not against the whole download.
	/// </summary>
	private const int StallMs = 90_000;

	/// <summary>
	/// A <b>hard wall-clock budget</b>, because <see cref="StallMs"/> is blind to a connection that trickles bytes
	/// slowly.
	/// </summary>
	private static readonly TimeSpan TotalBudget = TimeSpan.FromMinutes(45);

	/// <summary>Last-resort ceiling on attempts. Generous enough that a flapping connection never hits it.</summary>
	private const int MaxAttempts = 20_000;

	/// <summary>
	/// Limit on <b>consecutive attempts that move no bytes</b>. Resuming from the same offset over a dead route cannot
	/// succeed, so stop trying and say so.
	/// </summary>
	private const int DeadAttemptsGiveUp = 3;

	/// <summary>Partial downloads older than this are swept at startup, so abandoned runs cannot fill a disk.</summary>
	private static readonly TimeSpan PartialLifetime = TimeSpan.FromDays(7);

	/// <summary>
	/// Downloads <paramref name="url"/> to <paramref name="dest"/>, resuming any existing partial.
	/// </summary>
	/// <param name="url">The resource. HTTPS is expected; redirects are followed.</param>
	/// <param name="dest">Final file path. Its parent directory is created.</param>
	/// <param name="label">Human label for progress lines.</param>
	/// <param name="userAgent">Sent as the User-Agent; an unparseable value falls back to a default token.</param>
	/// <param name="progress">Optional textual progress sink, throttled to roughly every 1 MiB.</param>
	/// <param name="onBytes">Optional byte-count sink, called on every received buffer.</param>
	/// <param name="onFraction">
	/// Optional <b>0..1</b> fraction sink, called on every received buffer and skipped when the server did not
	/// promise a length.
	/// </param>
	/// <param name="onFinished">
	/// Called once the loop ends, win or lose, with what the engine ended up with and why it stopped — see
	/// <see cref="DownloadOutcome"/>.
	/// </param>
	/// <returns>Total byte length of the final file.</returns>
	/// <exception cref="IOException">
	/// Throws when the server's <b>promised</b> length did not arrive, or when nothing was received. A transfer that
	/// <b>never promised a length</b> and received bytes does <b>not</b> throw: it promotes what it received.
	/// </exception>
	public static long Download(string url, string dest, string label, string userAgent,
		Action<string>? progress = null, Action<long>? onBytes = null, Action<double>? onFraction = null, Action<DownloadOutcome>? onFinished = null)
	{
		// The partial path depends only on the URL, so a later run for the same URL picks up the
		// same file and resumes from its length, even when dest differs.
		string partPath = PartialPathFor(url);
		SweepStalePartials();

		// An unreadable or absent partial counts as zero, which starts the transfer from the first
		// byte.
		long received = ExistingLength(partPath);
		long total = -1;            // -1 unknown until the server speaks; stays unknown on chunked transfers.
		int deadAttempts = 0;
		int attemptsUsed = 0;
		int productiveAttempts = 0; // Attempts that moved at least one byte.
		Exception? lastFailure = null;
		DateTime startedUtc = DateTime.UtcNow;
		DateTime deadline = startedUtc + TotalBudget;
		string stopReason = "unknown";

		if (received > 0)
			progress?.Invoke($"Resuming {label} from {received >> 20} MB…");

		bool complete = false;

		// The deadline is only checked between attempts; a single attempt that keeps receiving
		// bytes can run past it until its read loop ends.
		while (attemptsUsed < MaxAttempts && DateTime.UtcNow < deadline)
		{
			attemptsUsed++;
			long movedThisAttempt = 0;

			try
			{
				// One client per attempt, because an interrupted transfer can poison a pooled connection.
				using HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
				TrySetUserAgent(http, userAgent);

				// Range offsets are taken from received, so received must equal the partial's
				// length on disk before each request; TruncateTo below keeps the two in step.
				long offset = received; // Fixed for the whole attempt; only reset between attempts.
				using HttpRequestMessage req = new(HttpMethod.Get, url);
				if (offset > 0)
					req.Headers.Range = new RangeHeaderValue(offset, null);

				using CancellationTokenSource watchdog = new(StallMs);
				using HttpResponseMessage res = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watchdog.Token).GetAwaiter().GetResult();

				// 416: we asked for a range the server has already satisfied because the file is whole. Accept
				// it — but ONLY when the promised length agrees.
				if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
				{
					// total is only known from an earlier attempt in this process, so a 416 on the
					// first request after a restart always discards the partial and starts again.
					if (total > 0 && received >= total)
					{
						stopReason = "already complete";
						break;
					}

					// Not provably whole: restart clean rather than promote an unverified leftover.
					received = 0;
					// continue skips the dead-attempt counting below, so repeated 416 replies are
					// bounded only by the budget and the attempt ceiling.
					TruncateTo(partPath, 0);
					continue;
				}

				res.EnsureSuccessStatusCode();

				bool partialContent = res.StatusCode == HttpStatusCode.PartialContent;
				// A 200 reply to a ranged request carries the whole body, so writing must restart
				// at byte zero; TruncateTo then discards the old partial.
				if (offset > 0 && !partialContent)
				{
					// The server ignored Range and is resending the whole file. Appending would corrupt it.
					received = 0;
					progress?.Invoke("Downloading " + label + "… (server restarted the transfer)");
				}

				// The total we are promised; stays unknown when the server sends no length.
				if (total < 0)
				{
					// With 206 the full size comes from Content-Range (bytes 500-999/1000 gives
					// 1000), because Content-Length would only give the remaining 500.
					long? promised = partialContent ? res.Content.Headers.ContentRange?.Length : res.Content.Headers.ContentLength;
					total = promised ?? -1;
				}

				// Truncating to received also drops bytes that reached disk after received was
				// last counted, so the file and the counter agree before appending.
				TruncateTo(partPath, received); // Discard any torn tail before appending.
				using Stream body = res.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
				using FileStream part = new(partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
				part.Seek(received, SeekOrigin.Begin);

				byte[] buffer = new byte[81920];
				long lastReported = received;

				while (true)
				{
					// The same watchdog token covers the header wait and every read; CancelAfter
					// below restarts its 90 s window after each buffer.
					int n = body.ReadAsync(buffer, 0, buffer.Length, watchdog.Token).GetAwaiter().GetResult();
					if (n <= 0)
						break; // EOF — the only "good" exit, and still not sufficient on its own (checked below).

					part.Write(buffer, 0, n);
					received += n;
					movedThisAttempt += n;
					onBytes?.Invoke(received);
					if (total > 0)
						onFraction?.Invoke((double)received / total);

					watchdog.CancelAfter(StallMs); // Reset the stall clock; Download's own loop owns the wall-clock budget.

					// Progress text is sent once at least 1 MiB has arrived since the last report,
					// e.g. at 1 048 576 bytes, not per 80 KiB buffer.
					if (received - lastReported >= 1024L * 1024)
					{
						lastReported = received;
						progress?.Invoke(total > 0
							? $"Downloading {label}… {(received * 100) / total}% ({received >> 20}/{total >> 20} MB)"
							: $"Downloading {label}… {received >> 20} MB");
					}
				}

				// An EOF is checked against the promised length: a server can close early and the read loop cannot
				// tell that from a finished file. Without a promised length, a clean EOF counts as complete.
				if (total >= 0 && received < total)
					lastFailure = new IOException($"transfer ended early at {received} of {total} bytes");
				else
					complete = true;
			}
			catch (Exception ex)
			{
				// Any failure, including a watchdog cancellation, ends only this attempt; bytes
				// already written stay in the partial for the next one.
				lastFailure = ex;
			}

			if (movedThisAttempt > 0)
			{
				productiveAttempts++;
				deadAttempts = 0;
			}
			else
			{
				// An attempt that threw before any body byte, such as a refused connection, counts
				// as dead; three in a row stop the loop.
				deadAttempts++;
			}

			if (complete)
			{
				stopReason = "transfer complete";
				break;
			}

			if (deadAttempts >= DeadAttemptsGiveUp)
			{
				stopReason = $"{DeadAttemptsGiveUp} consecutive attempts moved zero bytes";
				break; // Do not burn the remaining attempts on a connection that cannot carry a single byte.
			}

			if (DateTime.UtcNow >= deadline)
			{
				stopReason = $"wall-clock budget of {TotalBudget.TotalMinutes:F0} min exhausted";
				break;
			}

			progress?.Invoke(total > 0
				? $"Connection interrupted at {(received * 100) / Math.Max(total, 1)}% — resuming {label}…"
				: $"Connection interrupted — resuming {label}…");

			// A productive failure resumes at once; a dead one backs off briefly so a black hole is observable.
			if (movedThisAttempt == 0)
				Thread.Sleep(Math.Min(1000 * deadAttempts, 3000));
		}

		if (attemptsUsed >= MaxAttempts)
			stopReason = $"attempt backstop of {MaxAttempts} reached";

		// With a promised length the file must match it; without one, any received bytes count.
		bool success = total < 0 ? received > 0 : received >= total;
		DownloadOutcome outcome = new(success, received, total, attemptsUsed, productiveAttempts,
			DateTime.UtcNow - startedUtc, stopReason);

		onFinished?.Invoke(outcome);

		if (!success)
			// Keep the partial on disk: the next attempt resumes from it.
			throw lastFailure ?? new IOException("The download could not be completed. " + outcome);

		Promote(partPath, dest);
		return received;
	}

	/// <summary>
	/// Moves the completed partial over the destination, creating the destination directory when there is one.
	/// </summary>
	private static void Promote(string part, string dest)
	{
		string? dir = Path.GetDirectoryName(Path.GetFullPath(dest));
		if (dir is { Length: > 0 })
			Directory.CreateDirectory(dir);

		// overwrite replaces an existing destination, and the partial no longer exists afterwards,
		// so a later run downloads from scratch.
		File.Move(part, dest, overwrite: true);
	}

	/// <summary>A stable per-URL partial path in the temp directory, so a re-run can resume it.</summary>
	private static string PartialPathFor(string url)
	{
		string dir = Path.Combine(Path.GetTempPath(), "renrimex-downloads");
		Directory.CreateDirectory(dir);

		// Only the first 8 hash bytes are used, giving a 16-hex-character file name per URL.
		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
		StringBuilder sb = new(16);
		for (int i = 0; i < 8; i++)
			sb.Append(hash[i].ToString("x2"));

		return Path.Combine(dir, sb.ToString() + ".part");
	}

	private static void SweepStalePartials()
	{
		try
		{
			string dir = Path.Combine(Path.GetTempPath(), "renrimex-downloads");
			if (!Directory.Exists(dir))
				return;

			DateTime cutoff = DateTime.UtcNow - PartialLifetime;
			foreach (string f in Directory.GetFiles(dir, "*.part"))
			{
				try
				{
					// Age is measured from the last write, so a partial resumed within seven days
					// is kept.
					if (File.GetLastWriteTimeUtc(f) < cutoff)
						File.Delete(f);
				}
				catch { /* A file still in use is left alone. */ }
			}
		}
		catch { /* Cleanup is best-effort and must never block a download. */ }
	}

	private static long ExistingLength(string path)
	{
		try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
		catch { return 0; }
	}

	private static void TrySetUserAgent(HttpClient http, string userAgent)
	{
		// ParseAdd throws on an unparseable value; fall back to a plain product token instead.
		try { http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent); }
		catch (FormatException) { http.DefaultRequestHeaders.UserAgent.ParseAdd("RenriMex"); }
	}

	private static void TruncateTo(string path, long length)
	{
		try
		{
			using FileStream fs = new(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
			// SetLength can also extend the file with zeros when it is shorter than length.
			if (fs.Length != length)
				fs.SetLength(length);
		}
		catch { /* Surfaces as an IOException on the next write. */ }
	}
}
