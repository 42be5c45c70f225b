using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace BranoLia;

public static class ModUpdater
{
    // No-data timeout the player is told about when a download stalls.
    private const int StallMs = 90_000;
    private const int MaxAttempts = 20;
    private const int DeadAttemptsGiveUp = 3;
    private const string UserAgent = "BranoLia (+https://mods-portal.example; lane=stable)";

    public sealed class Result
    {
        public bool Ok;
        public string Message = "";
        // Diagnostic payload, filled on failure and on success.
        public string Step = "";
        public string Detail = "";
        public static Result Fail(string m) => new() { Ok = false, Message = m };
        public static Result Good(string m) => new() { Ok = true, Message = m };
    }

    /// <summary>Where the in-flight marker lives: the parent of the mods folder.</summary>
    private static string MarkerPath(string stageRoot) => Path.Combine(stageRoot, ".renrimex-update-inflight.json");

    /// <summary>Record the one in-flight swap so a close at the wrong instant is recoverable.</summary>
    private static void WriteMarker(string path, string installed, string old)
    {
        try { File.WriteAllText(path, JsonSerializer.Serialize(new { installed, old })); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Download entry.Url (a zip of the mod folder), verify, and replace the installed mod folder.
    /// modsRoot is game/mods; installedDir is the resolved existing folder.
    /// </summary>
    public static Result Install(ModCatalog.Entry entry, string modsRoot, string installedDir,
        Action<string>? progress = null)
    {
        if (entry == null || !entry.FirstParty)
            return Result.Fail("Only RenriMex mods can update in place.");
        if (string.IsNullOrWhiteSpace(entry.Url))
            return Result.Fail("No download URL for this update.");
        if (string.IsNullOrWhiteSpace(installedDir) || !Directory.Exists(installedDir))
            return Result.Fail("Can't find the installed mod folder.");
        // A running game holds open handles into mods/<folder>/, so the Move below can't complete.
        if (ModLoaderPatcher.IsGameRunning())
            return Result.Fail("Close Ascent of Ashes first, then update.");

        // Stage the download, the new mod and the displaced old mod inside the mods folder's parent.
        var stageRoot = Directory.GetParent(Path.GetFullPath(modsRoot))?.FullName ?? Path.GetTempPath();
        // A fresh GUID per run keeps staging folders from two attempts from colliding.
        var work = Path.Combine(stageRoot, ".renrimex-update-" + Guid.NewGuid().ToString("N"));
        var zip  = Path.Combine(work, "_dl.zip");
        var marker = MarkerPath(stageRoot);
        // Cleaned up in finally unless a failed swap left something in it that must be kept.
        var releaseWork = true;

        var step = "starting";
        long bytes = 0;
        try
        {
            step = "creating the staging folder next to your mods folder";
            Directory.CreateDirectory(work);

            // Probe the real destination before downloading: a download that can't be installed
            // is pure waste.
            step = "checking the mods folder is writable";
            // The probe runs before the download, so a permission block costs no bandwidth.
            if (!CanWriteInto(installedDir, out var writeWhy))
                return Fail(step,
                    $"Windows won't let the Hub write to {installedDir} ({writeWhy}). " +
                    "Nothing was downloaded. This is usually a permissions or antivirus block " +
                    "on that folder — try running the update again with the game closed, or move " +
                    "your mods folder out of a protected location.",
                    entry, work, installedDir, 0);

            step = "downloading";
            progress?.Invoke($"Downloading {entry.Id} v{entry.Version}…");
            bytes = DownloadResumable(entry, zip, progress, b => bytes = b);

            step = "checking the download is a mod package";
            if (!LooksLikeZip(zip))
                return Fail(step,
                    "The download wasn't a mod package — the server returned something else " +
                    "(often a network filter, a captive portal, or a security check page). " +
                    "Your mod is unchanged; try again, and if it keeps happening, download the " +
                    "mod from mods-portal.example in your browser instead.",
                    entry, work, installedDir, bytes);

            step = "unzipping the download";
            progress?.Invoke("Unpacking " + entry.Id + "…");
            SafeExtract(zip, work);

            step = "locating the mod inside the package";
            var srcDir = FindModDir(work, entry.Id);
            if (srcDir == null) return Fail(step, "The downloaded package didn't contain " + entry.Id + ".", entry, work, installedDir, bytes);

            // Verify the payload is signed before it is swapped into place.
            step = "verifying the RenriMex signature";
            if (!ModSignatureProbe.IsSigned(srcDir, out var sigWhy))
            {
                return Fail(step, "The downloaded update isn't validly signed by RenriMex — not installing. " + sigWhy, entry, work, installedDir, bytes);
            }

            step = "checking the downloaded version";
            var gotVersion = ReadVersion(srcDir);
            // An empty catalog version skips this check. A package without a readable version
            // reads as "" and fails whenever a version is expected.
            if (!string.IsNullOrEmpty(entry.Version) && gotVersion != entry.Version)
                return Fail(step, $"Downloaded package is v{gotVersion}, expected v{entry.Version} — not installing.", entry, work, installedDir, bytes);

            step = "replacing the installed mod folder";
            progress?.Invoke("Installing " + entry.Id + "…");
            var backup = Path.Combine(work, "_old");
            // Park the displaced folder inside the staging folder and record the swap, so a close
            // between the two Moves is recoverable (RecoverInterrupted, below).
            WriteMarker(marker, installedDir, backup);
            // The marker is written before the first Move, so a close between the two Moves always
            // leaves a record of where the old folder went. WriteMarker swallows its own failure,
            // so the swap still goes ahead without that record.
            try { MoveDir(installedDir, backup); }
            catch (SourceNotRemovedException)
            {
                // The old copy is only partly moved: keep the staging folder so nothing is lost.
                releaseWork = false;
                throw;
            }

            // By here the old folder sits in work/_old, and installedDir is free for the new
            // build.
            try { MoveDir(srcDir, installedDir); }
            catch
            {
                // The new build never landed: clear any partial folder, then put the old copy back.
                try { if (Directory.Exists(installedDir)) Directory.Delete(installedDir, true); }
                catch { /* surfaces in the restore Move below, which then keeps the source */ }
                // If this restore Move fails too, the staging folder is kept, because it may hold
                // the only copy of the old mod.
                try { MoveDir(backup, installedDir); }
                catch { releaseWork = false; throw; }
                throw;
            }
            // Completed: nothing left to restore.
            try { File.Delete(marker); } catch { }

            var goodMsg = $"Updated {entry.Id} to v{entry.Version}. Restart the game for it to take effect.";
            var okResult = Result.Good(goodMsg);
            okResult.Step = "done";
            okResult.Detail = Diagnostic("ok", entry, work, installedDir, bytes, null);
            Log(okResult);
            return okResult;
        }
        catch (Exception e)
        {
            // A stalled download surfaces as a cancellation, and is reported as the stall timeout
            // instead of the raw exception text.
            var cause = e is OperationCanceledException or TaskCanceledException
                ? $"The download stopped responding (no data for {StallMs / 1000} s) — check your connection and try again."
                : e.GetType().Name + " — " + e.Message;
            // A swap that couldn't be undone keeps its marker and staging folder for the next start.
            if (!releaseWork)
                return Fail(step,
                    "Update failed mid-swap — it'll be auto-recovered next time you open the Hub. (" + cause + ")",
                    entry, work, installedDir, bytes, e);
            // Everything else leaves the installed mod as it was — say so.
            try { File.Delete(marker); } catch { }
            return Fail(step,
                $"Update failed while {step} (your existing version is unchanged): {cause}",
                entry, work, installedDir, bytes, e);
        }
        finally
        {
            // The zip is always deleted, even when the staging folder must be kept. Only the
            // unpacked mod and the displaced copy matter for recovery.
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            if (releaseWork)
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }
    }

    private static Result Fail(string step, string message, ModCatalog.Entry? entry, string work, string installedDir,
        long bytes, Exception? e = null)
    {
        var r = Result.Fail(message);
        r.Step = step;
        r.Detail = Diagnostic(step, entry, work, installedDir, bytes, e);
        Log(r);
        return r;
    }

    private static string Diagnostic(string step, ModCatalog.Entry? entry, string work,
        string installedDir, long bytes, Exception? e)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine("step        : " + step);
        b.AppendLine("mod         : " + entry?.Id + " -> v" + entry?.Version);
        b.AppendLine("url         : " + entry?.Url);
        b.AppendLine("downloaded  : " + bytes + " bytes");
        b.AppendLine("install dir : " + installedDir);
        b.AppendLine("staging dir : " + work);
        b.AppendLine("staging vol : " + DescribeVolume(work));
        b.AppendLine("game running: " + SafeGameRunning());
        b.AppendLine("sig probe   : " + (ModSignatureProbe.Available ? "available (update was verified)" : "UNAVAILABLE — signature check SKIPPED"));
        if (e != null)
        {
            b.AppendLine("exception   : " + e.GetType().FullName + ": " + e.Message);
            if (e.InnerException != null)
                b.AppendLine("inner       : " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            b.AppendLine(e.StackTrace ?? "");
        }
        return b.ToString().TrimEnd();
    }

    private static string DescribeVolume(string dir)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root))
                return "(unknown)";
            var d = new DriveInfo(root);
            // Shifting right by 20 converts bytes to MB; for example, 5368709120 >> 20 = 5120.
            return root + " free=" + (d.AvailableFreeSpace >> 20) + " MB";
        }
        catch (Exception ex) { return "(unreadable: " + ex.GetType().Name + ")"; }
    }

    /// <summary>Download via the shared resumable downloader. Returns total bytes.</summary>
    private static long DownloadResumable(ModCatalog.Entry entry, string dest, Action<string>? progress, Action<long> onBytes) =>
        FeedClient.DownloadResumable(entry.Url, dest, entry.Id, progress, onBytes);

    /// <summary>Zips start with "PK" — catches an HTML error page masquerading as a download.</summary>
    private static bool LooksLikeZip(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> h = stackalloc byte[4];
            // The check requires the full local-file-header magic, not just "PK". A file shorter
            // than 4 bytes is rejected.
            return fs.Read(h) == 4 && h[0] == 0x50 && h[1] == 0x4B && h[2] == 0x03 && h[3] == 0x04;
        }
        catch { return false; }
    }

    /// <summary>Can the Hub create and delete a file in this folder?</summary>
    private static bool CanWriteInto(string dir, out string why)
    {
        why = "";
        try
        {
            var probe = Path.Combine(dir, ".renrimex-write-probe");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) { why = e.GetType().Name + ": " + e.Message; return false; }
    }

    private static string SafeGameRunning()
    {
        try { return ModLoaderPatcher.IsGameRunning() ? "yes" : "no"; }
        catch { return "(unknown)"; }
    }

    /// <summary>Where the mod-update diagnostics are written: the user data folder, or the temp
    /// folder if that can't be resolved.</summary>
    public static string LogPath
    {
        get
        {
            try { return Path.Combine(Godot.OS.GetUserDataDir(), "mod-updates.log"); }
            catch { return Path.Combine(Path.GetTempPath(), "renrimex-mod-updates.log"); }
        }
    }

    /// <summary>Append one attempt to the update log: outcome (OK/FAIL), the message the player
    /// saw, then the structured detail. Written on success too. Best effort: logging must never
    /// fail an update. Rotates once the log passes 256 KB.</summary>
    private static void Log(Result r)
    {
        try
        {
            var path = LogPath;
            try
            {
                // 262144 bytes is 256 KB. Only one old generation is kept, because .1 is
                // overwritten.
                if (File.Exists(path) && new FileInfo(path).Length > 262144)
                    File.Move(path, path + ".1", overwrite: true);
            }
            catch { }
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + (r.Ok ? "OK  " : "FAIL") + " " + r.Message
                + System.Environment.NewLine + r.Detail + System.Environment.NewLine + System.Environment.NewLine);
        }
        catch { /* diagnostics are best-effort */ }
    }

    /// <summary>
    /// Undo an update that was interrupted between the displace Move and the install Move, using
    /// the in-flight marker, then remove the staging folder that run used.
    /// Runs on every Hub startup.
    /// </summary>
    public static void RecoverInterrupted(string modsRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(modsRoot)) return;
            // Marker + debris live in modsRoot's parent (see MarkerPath).
            var stageRoot = Directory.GetParent(Path.GetFullPath(modsRoot))?.FullName ?? Path.GetTempPath();
            var marker = MarkerPath(stageRoot);
            if (!File.Exists(marker)) return;

            string installed = "", old = "";
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(marker));
                installed = doc.RootElement.TryGetProperty("installed", out var a) ? a.GetString() ?? "" : "";
                old       = doc.RootElement.TryGetProperty("old", out var b)       ? b.GetString() ?? "" : "";
            }
            catch { /* unreadable marker → fall through to debris cleanup */ }

            // Torn install: the new folder exists but has no mod.json, and the displaced original is
            // still intact. Discard the torn folder first, or the restore below finds it occupied.
            bool torn = installed.Length > 0 && Directory.Exists(installed)
                        && !File.Exists(Path.Combine(installed, "mod.json"));
            // The old copy is restored only when it survived and the install slot is either empty
            // or torn. A complete install at installedDir is left as it is.
            if (installed.Length > 0 && old.Length > 0 && Directory.Exists(old) &&
                (!Directory.Exists(installed) || torn))
            {
                if (torn)
                {
                    GD.Print("[ModUpdater] " + Path.GetFileName(installed) + " has no " +
                             "mod.json" + " — treating it as a half-finished update and " +
                             "restoring the intact copy.");
                    try { Directory.Delete(installed, true); } catch { }
                }
                // If deleting the torn folder failed, the restore is skipped so the Move isn't
                // aimed at an occupied path.
                if (!Directory.Exists(installed))
                {
                    MoveDir(old, installed);
                    GD.Print("[ModUpdater] recovered an interrupted update — restored " + Path.GetFileName(installed));
                }
            }
            try { File.Delete(marker); } catch { }
            // Sweep the staging dir this run used, if it still exists.
            try
            {
                // When the marker was unreadable, old is empty and GetParent throws. The outer
                // catch then skips the sweep.
                var parent = Directory.GetParent(old)?.FullName;
                // Only a folder named with the staging prefix is deleted, so a damaged marker
                // can't remove an unrelated folder.
                if (parent != null && Path.GetFileName(parent).StartsWith(".renrimex-update-"))
                    Directory.Delete(parent, true);
            }
            catch { }
        }
        catch { /* recovery is best-effort; never block startup */ }
    }

    private static void SafeExtract(string zipPath, string dest)
    {
        dest = Path.GetFullPath(dest);
        var withSep = dest + Path.DirectorySeparatorChar;
        using var za = ZipFile.OpenRead(zipPath);
        foreach (var e in za.Entries)
        {
            // The entry is resolved to a full path first, so ".." segments are collapsed before
            // the prefix test. For example, "../x" under C:\s\w becomes C:\s\x, which fails the
            // C:\s\w\ check.
            var target = Path.GetFullPath(Path.Combine(dest, e.FullName));
            // The separator is appended so that a sibling folder such as "work2" can't pass the
            // prefix test for "work".
            if (!target.StartsWith(withSep, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unsafe zip entry (path escape): " + e.FullName);
            // An entry with an empty Name is a directory entry. Files get their parent folder
            // created, because zips may omit directory entries.
            if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); e.ExtractToFile(target, overwrite: true); }
        }
    }

    private static string ReadVersion(string modDir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(modDir, "mod.json")));
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    private static string? FindModDir(string root, string wantId)
    {
        // The first mod.json whose id matches, ignoring case, wins. The package may nest the mod
        // folder at any depth.
        foreach (var f in Directory.EnumerateFiles(root, "mod.json", SearchOption.AllDirectories))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                if (doc.RootElement.TryGetProperty("id", out var id) &&
                    string.Equals(id.GetString(), wantId, StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(f)!;
            }
            catch { /* skip unreadable */ }
        }
        return null;
    }

    /// <summary>Move a whole directory; falls back to copy+delete across volumes.</summary>
    private static void MoveDir(string src, string dst)
    {
        // On the same drive root Directory.Move renames in one step. Across roots it can't, so the
        // tree is copied and the source is deleted afterwards.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(src)), Path.GetPathRoot(Path.GetFullPath(dst)),
                          StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(src, dst);
            return;
        }
        // Folders are created first, so empty subfolders survive the copy as well.
        Directory.CreateDirectory(dst);
        foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to, overwrite: true);
        }
        // A failed delete leaves full copies at both paths. The typed exception lets callers tell
        // this apart from a failed copy.
        try { Directory.Delete(src, true); }
        catch (Exception e) { throw new SourceNotRemovedException($"Copied to {dst} but couldn't remove {src}: {e.Message}", e); }
    }

    /// <summary>Cross-volume move copied everything but the source is still there — destination
    /// must NOT count as installed. Typed so callers can refuse to restore over the partial.</summary>
    private sealed class SourceNotRemovedException : IOException
    {
        public SourceNotRemovedException(string m, Exception inner) : base(m, inner)
        {
        }
    }
}
