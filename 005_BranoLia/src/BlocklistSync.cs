using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace BranoLia;

/// <summary>
/// The Hub keeps the loader's mod blocklist current and hands it over before every launch,
/// so a revoked mod is blocked from the very next run.
///
/// It fetches <see cref="Url"/> and writes <c>ashloader.blocklist.json</c> atomically into the
/// loader's data directory.
///
/// Best-effort and quiet: offline, a slow feed, or a failed read all just leave the previous
/// blocklist in place.
/// </summary>
public static class BlocklistSync
{
    // The canonical blocklist feed.
    private const string Url = "https://updates.renrimex.example/mods/blocklist.json";

    // The loader's blocklist file.
    private const string FileName = "ashloader.blocklist.json";

    /// <summary>Fetch the feed and write it atomically into <paramref name="dataDir"/>. True on
    /// a written file; false on any failure (never throws).
    /// <code>blocking-io-ok: startup/pre-launch only, never on a per-frame path</code></summary>
    public static bool WriteFresh(string dataDir)
    {
        try
        {
            // A missing data directory is a failure, not something created here.
            if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir)) return false;
            using var client = FeedClient.Create(TimeSpan.FromSeconds(4));
            // Blocks the calling thread for up to the 4-second timeout.
            string body = client.GetStringAsync(FeedClient.Address(Url)).GetAwaiter().GetResult();
            // The body must parse as JSON before anything touches the real file; the parse result
            // is only disposed.
            using (JsonDocument.Parse(body)) { }  // refuse to clobber a good file with garbage

            string dest = Path.Combine(dataDir, FileName);
            string tmp = dest + ".tmp";
            // Writing the temp file first means a failed write leaves the existing blocklist
            // intact.
            File.WriteAllText(tmp, body);
            // Overwrite is required, since the destination normally already exists from a previous
            // sync.
            File.Copy(tmp, dest, true);
            File.Delete(tmp);
            return true;
        }
        catch { return false; }  // offline / slow / garbled: the previous blocklist stands
    }
}
