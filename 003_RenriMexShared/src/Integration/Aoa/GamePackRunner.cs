using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// Runs <see cref="GamePackExport"/> in a second process of this application,
/// and waits for it.
///
/// Every parameter rides in a job file, and the answer comes back in a result
/// file next to it. <c>GamePackWorker</c> is the other half.
/// </summary>
public static class GamePackRunner
{
    /// <summary>Per finished asset. Called off the UI thread.</summary>
    public delegate void ProgressHandler(int done, int total, string name);

    /// <summary>
    /// Never throws. Failure comes back as Ok false with Error set, and the job and result files
    /// are removed before returning.
    /// </summary>
    public static GamePackResult Run(GameInstall game, IReadOnlyList<GameAsset> assets,
        string outDir, ProgressHandler? onProgress = null, CancellationToken cancel = default,
        int timeoutSeconds = 600)
    {
        // Made absolute here so the job names one fixed folder, whichever directory the worker
        // resolves paths against.
        var job = new GamePackJob { PackPath = game.PackPath, OutDir = Path.GetFullPath(outDir) };
        foreach (var a in assets) job.Items.Add(GamePackJobItem.From(a));

        // A fresh name per run keeps concurrent runs from sharing a job or result file.
        string jobPath    = Path.Combine(Path.GetTempPath(), "renrimex-gamepack-" + Guid.NewGuid().ToString("N") + ".json");
        string resultPath = GamePackResult.ResultPathFor(jobPath);

        try { File.WriteAllText(jobPath, job.ToJson()); }
        catch (Exception ex) { return new GamePackResult { Ok = false, Error = "could not write the job file: " + ex.Message }; }

        // The extraction runs in this application's own executable.
        string? self = Environment.ProcessPath;
        if (self is null || !File.Exists(self))
            return new GamePackResult { Ok = false, Error = "could not find this application's own executable" };

        var psi = new ProcessStartInfo
        {
            FileName = self,
            UseShellExecute = false,
            RedirectStandardOutput = true,   // GD.Print reaches the launcher's own stdout
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        // Keeps the second engine run from opening a window.
        psi.ArgumentList.Add("--headless");
        psi.ArgumentList.Add("--renrimex-gamepack-job");
        psi.ArgumentList.Add(jobPath);

        try
        {
            using var proc = Process.Start(psi)!;
            if (proc is null) return new GamePackResult { Ok = false, Error = "the extractor would not start" };

            // Progress lines from the worker are passed on to the caller.
            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null || onProgress is null) return;
                // Any other stdout line is ordinary engine output and is ignored.
                if (!e.Data.StartsWith(GamePackResult.ProgressPrefix, StringComparison.Ordinal)) return;
                string payload = e.Data[GamePackResult.ProgressPrefix.Length..];
                // "3/12 Iron Sword" gives counts 3 and 12 and the name "Iron Sword". The split
                // stops at the first space, so names may contain spaces. Malformed lines are
                // dropped.
                string[] msgParts = payload.Split(' ', 2);
                string[] counts = msgParts[0].Split('/');
                if (counts.Length == 2 && int.TryParse(counts[0], out int done) && int.TryParse(counts[1], out int total))
                    onProgress(done, total, msgParts.Length > 1 ? msgParts[1] : "");
            };
            // Both redirected streams must be drained; an unread pipe can fill up and stall the
            // child.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Polls every 200 ms so cancellation and the timeout are noticed while waiting.
            while (!proc.WaitForExit(200))
            {
                if (cancel.IsCancellationRequested)
                {
                    // Kill can throw if the process has already exited, and that is ignored.
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return new GamePackResult { Ok = false, Error = "cancelled" };
                }
                if (proc.StartTime.Add(TimeSpan.FromSeconds(timeoutSeconds)) < DateTime.Now)
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return new GamePackResult { Ok = false, Error = $"gave up after {timeoutSeconds}s" };
                }
            }

            // The result file is the whole contract. The exit code is kept for
            // the message when there isn't one, but not trusted on its own.
            if (File.Exists(resultPath) && GamePackResult.FromJson(File.ReadAllText(resultPath)) is { } result)
                return result;
            // Also reached when the result file exists but does not parse.
            return new GamePackResult { Ok = false, Error = $"the extractor left no result (exit code {proc.ExitCode})" };
        }
        catch (Exception ex)
        {
            return new GamePackResult { Ok = false, Error = ex.Message };
        }
        finally
        {
            // Runs on every return path, including cancel, timeout and exceptions.
            try { File.Delete(jobPath); } catch { }
            try { File.Delete(resultPath); } catch { }
        }
    }
}
