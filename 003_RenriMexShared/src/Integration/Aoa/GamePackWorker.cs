using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// The other half of <see cref="GamePackRunner"/>: the work the second run is
/// for, and the result file the launching run is waiting on.
/// </summary>
public static class GamePackWorker
{
    /// <summary>
    /// Picks the job path out of the command line: the argument that follows
    /// <see cref="GamePackResult.JobFlag"/>, and nothing else.
    /// </summary>
    public static string? JobPathFrom(IEnumerable<string> args)
    {
        // Takes the first occurrence of the flag. If the flag is the last argument, the result is
        // null.
        var a = args.ToArray();
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != GamePackResult.JobFlag) continue;
            return i + 1 < a.Length ? a[i + 1] : null;
        }
        return null;
    }

    /// <summary>
    /// Does the work and reports where to. Never throws and never leaves the
    /// result file unwritten: a missing result file is the difference between
    /// a message and a hang.
    /// </summary>
    public static int Run(string jobPath)
    {
        // Ok starts false, so every early return reports a failure.
        var result = new GamePackResult();
        string resultPath = GamePackResult.ResultPathFor(jobPath);

        try
        {
            if (!File.Exists(jobPath))
            {
                result.Error = $"no job file at '{jobPath}'";
                return Finish(result, resultPath);
            }
            var job = GamePackJob.FromJson(File.ReadAllText(jobPath));
            if (job is null)
            {
                result.Error = "the job file could not be read";
                return Finish(result, resultPath);
            }

            // A mount failure ends the run before any item is tried.
            if (!GamePackExport.Mount(job.PackPath, out string err))
            {
                result.Error = err;
                return Finish(result, resultPath);
            }

            int done = 0;
            foreach (var item in job.Items)
            {
                // One failure must not discard what already succeeded.
                var outcome = GamePackExport.Export(item.ToAsset(), job.OutDir);
                result.Written.AddRange(outcome.Written);
                result.Skipped.AddRange(outcome.Skipped);
                done++;
                // Must match the runner's parser: prefix, then "done/total", a space, and the
                // name.
                GD.Print($"{GamePackResult.ProgressPrefix}{done}/{job.Items.Count} {item.DecName}");
            }

            // Ok means at least one file was written. Skips alone do not fail the run.
            result.Ok = result.Written.Count > 0;
            if (!result.Ok && result.Error.Length == 0) result.Error = "nothing could be exported";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Error = ex.Message;
        }
        return Finish(result, resultPath);
    }

    static int Finish(GamePackResult result, string resultPath)
    {
        // A write failure is swallowed, and the runner then reports that no result was left.
        try { File.WriteAllText(resultPath, result.ToJson()); } catch { }
        // The exit code mirrors Ok, but the runner relies on the result file.
        return result.Ok ? 0 : 1;
    }
}
