/*
 * Searches the folders around the running program for another tool's executable. CandidateRoots
 * lazily yields up to four ancestors each of the executable's folder and of the project resource
 * folder, skipping repeats. LocateExportedExecutable checks every immediate subfolder of each
 * ancestor, first for a tool_manifest.json with a matching id and an existing
 * launch.exportedExecutable, then for a build/ file named by GuessExeName. The first hit in that
 * order is returned, so an earlier ancestor or subfolder shadows later ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Resolves sibling tool builds using the same layout as PeerLauncher (parent directories + tool_manifest.json).
/// </summary>
public static class ToolLocator
{
    private const int MaxWalkLevels = 4;

    /// <returns>Existing .exe path or null.</returns>
    public static string? LocateExportedExecutable(string toolId)
    {
        foreach (string root in CandidateRoots())
        {
            if (!System.IO.Directory.Exists(root))
            {
                continue;
            }

            string[] dirs;
            try
            {
                // Only immediate subfolders are listed; a tool nested deeper under an ancestor is
                // not found.
                dirs = System.IO.Directory.GetDirectories(root);
            }
            catch
            {
                // Unreadable directory in the tree — skip this ancestor and keep probing.
                continue;
            }

            foreach (string dir in dirs)
            {
                // A manifest that names another id or points at a missing file does not block the
                // build/ guess for the same folder.
                string? mPath = TryGetExeFromManifest(dir, toolId);
                if (mPath is { } path)
                {
                    return path;
                }

                string guessName = GuessExeName(toolId);
                string buildPath = Path.Combine(dir, "build", guessName);
                if (File.Exists(buildPath))
                {
                    return buildPath;
                }
            }
        }

        return null;
    }

    private static IEnumerable<string> CandidateRoots()
    {
        List<string> seeds = new List<string>();
        try
        {
            // Each seed is read inside its own try, so a failing engine call just leaves that seed
            // out; with no seeds nothing is yielded and the search returns null.
            string exe = OS.GetExecutablePath();
            if (!string.IsNullOrEmpty(exe))
            {
                seeds.Add(Path.GetDirectoryName(exe) ?? exe);
            }
        }
        catch
        {
        }

        try
        {
            string res = ProjectSettings.GlobalizePath("res://");
            if (!string.IsNullOrEmpty(res))
            {
                seeds.Add(res);
            }
        }
        catch
        {
        }

        // Case-insensitive, so an ancestor reached from both seeds with differing case is probed
        // only once.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string seed in seeds)
        {
            DirectoryInfo? dir;
            try
            {
                dir = new DirectoryInfo(seed);
            }
            catch
            {
                continue;
            }

            // The walk starts at the seed's parent, so the seed folder itself is never a root.
            // Example: a seed of /a/b/c/d/e yields /a/b/c/d, /a/b/c, /a/b and /a; a shorter path
            // stops at the filesystem root.
            for (int i = 0; i < MaxWalkLevels && dir?.Parent != null; i++)
            {
                dir = dir.Parent;
                if (seen.Add(dir.FullName))
                {
                    yield return dir.FullName;
                }
            }
        }
    }

    /// <summary>Reads tool_manifest.json under a tool install folder and returns absolute path to launch.exportedExecutable, or null if mismatch.</summary>
    private static string? TryGetExeFromManifest(string toolDir, string expectedId)
    {
        string path = Path.Combine(toolDir, "tool_manifest.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = File.ReadAllText(path);
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            if (!doc.RootElement.TryGetProperty("id", out System.Text.Json.JsonElement idEl))
            {
                return null;
            }

            // Ids match ignoring case. An id that isn't a JSON string makes GetString throw, and
            // the catch below turns that into null.
            if (!string.Equals(idEl.GetString(), expectedId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!doc.RootElement.TryGetProperty("launch", out System.Text.Json.JsonElement launch))
            {
                return null;
            }

            if (!launch.TryGetProperty("exportedExecutable", out System.Text.Json.JsonElement exeEl))
            {
                return null;
            }

            string? rel = exeEl.GetString();
            if (string.IsNullOrWhiteSpace(rel))
            {
                return null;
            }

            // A relative path is resolved against the tool's own folder, not the current
            // directory.
            string full = Path.IsPathRooted(rel)
                ? rel
                : Path.GetFullPath(Path.Combine(toolDir, rel));

            return File.Exists(full) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    private static string GuessExeName(string toolId)
    {
        string n = toolId;
        if (n.StartsWith("renrimex_", StringComparison.OrdinalIgnoreCase))
        {
            // For example "renrimex_crucible" becomes "RenriMexcrucible", and the title-casing
            // step then gives "Renrimexcrucible.exe".
            n = "RenriMex" + n["renrimex_".Length..];
        }

        // Underscores are dropped before title-casing, so the id becomes one word with only its
        // first letter upper case, for example tool_x becoming Toolx.exe.
        n = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(n.Replace("_", ""));
        if (!n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            n += ".exe";
        }

        return n;
    }
}
