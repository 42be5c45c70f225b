using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Godot;
using Godot.Collections;

namespace BranoLia;

/// <summary>
/// The only writer of <c>mods/ashloader.overrides.json</c>. Edits are made under an exclusive lock
/// file that a running game also holds, and land through an atomic temp-file swap. The game reads
/// the file at startup, so callers must present an edit as taking effect on next launch.
/// </summary>
internal static class OverridesWriter
{
    private const string OverridesFile = "ashloader.overrides.json";
    private const string LockFile = "ashloader.overrides.lock";
    private const int Format = 1;

    // Commit (Set* / Reset) waits briefly in case another commit is mid-write; the poll must
    // never block the frame it runs in, so it gets a small fixed budget instead.
    private const int CommitLockBudgetMs = 1000;
    private const int PollLockBudgetMs = 60;
    private const int LockStepMs = 30;

    // Atomic swap: File.Replace needs the destination to exist — so the first override ever written
    // is created with a Move, and every later write is a Replace. Transient file locks surface as
    // IOException; retry a few times before giving up.
    private const int SwapAttempts = 6;
    private const int SwapRetryMs = 40;

    public enum Result
    {
        Committed,
        /// <summary>Another holder (the game) has the lock: the edit can NOT land, and the caller must
        /// not pretend otherwise.</summary>
        GameRunning,
        /// <summary>Couldn't take the lock or the write failed — the previous file is untouched.</summary>
        Failed
    }

    /// <summary>
    /// True while something else holds the overrides lock, which the running game does.
    /// </summary>
    public static bool IsGameRunning(string modsRoot)
    {
        if (string.IsNullOrEmpty(modsRoot)) return false;
        FileStream? held = null;
        // A successful acquire means nothing else holds the lock. The handle is released in
        // finally, so polling never keeps it.
        try { held = AcquireLock(modsRoot, PollLockBudgetMs); return false; }
        catch (LockHeldException) { return true; }
        // Any other failure (unwritable dir, AV denial) is NOT evidence the game is live; false lets
        // the edit proceed and report Failed.
        catch { return false; }
        finally { try { held?.Dispose(); } catch { } }
    }

    /// <summary>Set one provider's enabled flag for a capability, under the lock.</summary>
    public static Result SetEnabled(string modsRoot, string capId, string modId, bool enabled)
        => Commit(modsRoot, doc => MutateEntry(doc, capId, modId, e => e["enabled"] = enabled));

    public static Result SetPriority(string modsRoot, string capId, string modId, int priority)
        => Commit(modsRoot, doc => MutateEntry(doc, capId, modId, e => e["effectivePriority"] = priority));

    /// <summary>Drop a capability's overrides entirely.</summary>
    public static Result ResetCapability(string modsRoot, string capId)
        => Commit(modsRoot, doc =>
        {
            var caps = Caps(doc);
            if (caps.ContainsKey(capId)) caps.Remove(capId);
        });

    // ── Shared commit: lock, read, mutate, atomically rewrite ──────────────────────────────────────

    private static Result Commit(string modsRoot, Action<Godot.Collections.Dictionary> edit)
    {
        if (string.IsNullOrEmpty(modsRoot)) return Result.Failed;

        FileStream stream;
        // Only a lock still held when the budget runs out maps to GameRunning. Any other failure
        // maps to Failed.
        try { stream = AcquireLock(modsRoot, CommitLockBudgetMs); }
        catch (LockHeldException) { return Result.GameRunning; }
        catch { return Result.Failed; }

        try
        {
            // The document is read, edited and written all under the lock, so two commits can't
            // interleave and lose an edit.
            var doc = ReadDoc(modsRoot);
            edit(doc);
            return WriteAtomic(modsRoot, doc) ? Result.Committed : Result.Failed;
        }
        catch (Exception e)
        {
            GD.PrintErr("[OverridesWriter] commit failed: " + e.Message);
            return Result.Failed;
        }
        finally { try { stream.Dispose(); } catch { } }
    }

    /// <summary>
    /// Open (create-if-absent) the lock file with FileShare.None, retrying until the budget runs out.
    /// The caller owns disposal, which releases the lock.
    /// </summary>
    private static FileStream AcquireLock(string modsRoot, int budgetMs)
    {
        var path = Path.Combine(modsRoot, LockFile);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None is the lock itself: while this stream is open, no other opener
                // succeeds. OpenOrCreate means the first writer creates the file.
                return new FileStream(path, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Both IOException and UnauthorizedAccessException are retried. Once the budget is
                // spent only a sharing IOException is reported as a held lock; a denial or missing
                // folder is rethrown. For example, a 1000 ms budget with 30 ms steps makes about 33 tries.
                if (sw.ElapsedMilliseconds >= budgetMs)
                {
                    if (e is IOException and not DirectoryNotFoundException) throw new LockHeldException();
                    throw;
                }
                Thread.Sleep(LockStepMs);
            }
        }
    }

    // ── The document ───────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Parse the existing document, or build the empty one.
    /// </summary>
    private static Godot.Collections.Dictionary ReadDoc(string modsRoot)
    {
        var path = Path.Combine(modsRoot, OverridesFile);
        if (File.Exists(path))
        {
            try
            {
                string text;
                // FileShare.ReadWrite | FileShare.Delete lets this read coexist with another open
                // handle, including one about to replace the file.
                using (var fs = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs))
                    text = sr.ReadToEnd();

                var parsed = Json.ParseString(text);
                if (parsed.VariantType == Variant.Type.Dictionary)
                {
                    var doc = parsed.AsGodotDictionary();
                    if (!doc.ContainsKey("capabilities")) doc["capabilities"] = new Godot.Collections.Dictionary();
                    // The format field is always stamped with the current value on read, so every
                    // write carries it.
                    doc["format"] = Format;
                    return doc;
                }
            }
            catch (Exception e)
            {
                // An unparsable or non-object file falls through to the fresh document. The next
                // write therefore drops its old contents.
                GD.PrintErr($"[OverridesWriter] read {path}: {e.Message} — rewriting fresh.");
            }
        }

        var fresh = new Godot.Collections.Dictionary();
        fresh.Add("format", Format);
        fresh.Add("capabilities", new Godot.Collections.Dictionary());
        return fresh;
    }

    /// <summary>The doc's `capabilities` map.</summary>
    private static Godot.Collections.Dictionary Caps(Godot.Collections.Dictionary doc)
        => doc["capabilities"].AsGodotDictionary();

    /// <summary>Find the <c>{ providerModId, ... }</c> entry for this provider, creating one with
    /// <c>enabled</c> true if it is absent, then apply the single-field mutation the caller needs.</summary>
    private static void MutateEntry(Godot.Collections.Dictionary doc, string capId, string modId,
        Action<Godot.Collections.Dictionary> edit)
    {
        var caps = Caps(doc);
        // A capability with no list gets a new array. The line at the end stores it back, so new
        // capabilities persist.
        var list = caps.ContainsKey(capId) ? caps[capId].AsGodotArray() : new Godot.Collections.Array();

        Godot.Collections.Dictionary? entry = null;
        foreach (var item in list)
        {
            if (item.VariantType != Variant.Type.Dictionary) continue;
            var d = item.AsGodotDictionary();
            if (d.ContainsKey("providerModId")
                && d["providerModId"].AsString() == modId) { entry = d; break; }
        }

        if (entry == null)
        {
            var fresh = new Godot.Collections.Dictionary();
            fresh.Add("providerModId", modId);
            fresh.Add("enabled", true);
            entry = fresh;
            list.Add(entry);
        }

        edit(entry);
        // Reassigning the list writes it back in case the value read from the map is a copy, so
        // the mutation lands either way.
        caps[capId] = list;
    }

    // ── Atomic swap ────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Write the pretty-printed doc to a temp file, then swap it over the target with File.Replace.
    /// The destination must exist for Replace, so the first ever override uses Move instead.
    /// Transient file locks are retried briefly; on failure the temp file is removed and the
    /// previous file is left intact.
    /// </summary>
    private static bool WriteAtomic(string modsRoot, Godot.Collections.Dictionary doc)
    {
        var target = Path.Combine(modsRoot, OverridesFile);
        // The temp file sits beside the target, on the same volume, which File.Replace and
        // File.Move need for the swap.
        var temp = target + ".tmp";
        var pretty = Json.Stringify(doc, indent: "  ");
        try
        {
            File.WriteAllText(temp, pretty);

            Exception? last = null;
            for (int attempt = 0; attempt < SwapAttempts; attempt++)
            {
                try
                {
                    // Replace needs an existing destination, so the very first write uses Move
                    // instead.
                    if (File.Exists(target))
                        File.Replace(temp, target, null); // atomic; no backup copy wanted
                    else
                        File.Move(temp, target);
                    return true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    last = e;
                    Thread.Sleep(SwapRetryMs);
                }
            }
            // After 6 tries spaced 40 ms apart, the last error goes to the catch below, which
            // deletes the temp file.
            throw last ?? new IOException("swap failed");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[OverridesWriter] atomic write failed: " + ex.Message);
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            return false;
        }
    }

    /// <summary>Lock budget exhausted while another holder kept the lock file.</summary>
    private sealed class LockHeldException : Exception { }
}
