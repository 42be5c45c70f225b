using System.IO;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// Locates the installed game.
///
/// A few common install folders are tried first; after that the Steam library folders are
/// read from the client's own <c>libraryfolders.vdf</c> rather than scanning the disk.
/// A folder counts as the game only when the game's <c>.pck</c> is in it.
/// </summary>
public sealed class GameInstall
{
    public const string InstallDirName = "Ascent of Ashes";

    // The game's pack file; its presence is what marks a folder as the install.
    public const string PackName = "aoa.pck";

    private static readonly string[] HardcodedCandidates =
    [
        @"C:\Program Files (x86)\Steam\steamapps\common\" + InstallDirName,
        @"C:\Program Files\Steam\steamapps\common\" + InstallDirName,
        @"D:\Steam\steamapps\common\" + InstallDirName,
        @"D:\SteamLibrary\steamapps\common\" + InstallDirName,
        @"E:\SteamLibrary\steamapps\common\" + InstallDirName,
    ];

    // The Steam client folders whose libraryfolders.vdf is read.
    private static readonly string[] SteamClients =
    [
        @"C:\Program Files (x86)\Steam",
        @"C:\Program Files\Steam",
    ];

    public string GameDir { get; }
    public string PackPath => Path.Combine(GameDir, PackName);
    public string DecsDir => Path.Combine(GameDir, "Decs");

    private GameInstall(string gameDir) => GameDir = gameDir;

    /// <summary>True only when both things the game needs are actually on disk.</summary>
    public bool IsComplete => File.Exists(PackPath) && Directory.Exists(DecsDir);

    /// <summary>
    /// What is missing, or null.
    /// </summary>
    public string? MissingPiece =>
        !File.Exists(PackPath) ? PackName :
        !Directory.Exists(DecsDir) ? "Decs folder" :
        null;

    public static GameInstall? Find()
    {
        foreach (var c in HardcodedCandidates)
        {
            // The folder must also contain the pack; a leftover empty install folder is passed
            // over.
            if (Directory.Exists(c) && File.Exists(Path.Combine(c, PackName))) return new GameInstall(c);
        }

        foreach (var lib in SteamLibraries())
        {
            var candidate = Path.Combine(lib, "steamapps", "common", InstallDirName);
            if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, PackName)))
                return new GameInstall(candidate);
        }
        return null;
    }

    /// <summary>
    /// No checks are made; IsComplete and MissingPiece report what is absent.
    /// </summary>
    public static GameInstall At(string gameDir) => new(gameDir);

    /// <summary>
    /// Steam library roots, parsed out of <c>libraryfolders.vdf</c>.
    ///
    /// This is not a general VDF parser and does not pretend to be one - Steam's format here
    /// is flat enough that a quoted-token scan is enough for it. Anything unexpected yields
    /// fewer libraries, never an exception at the user's machine.
    /// </summary>
    private static IEnumerable<string> SteamLibraries()
    {
        foreach (var client in SteamClients)
        {
            var vdf = Path.Combine(client, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;

            string[] lines;
            try { lines = File.ReadAllLines(vdf); } catch { continue; }

            foreach (var line in lines)
            {
                // Matched line by line, so a key and value split across lines are not found.
                int k = line.IndexOf("\"path\"", StringComparison.OrdinalIgnoreCase);
                if (k < 0) continue;
                var value = line[(k + "\"path\"".Length)..];

                // The path is the first quoted value after the key.
                int open = value.IndexOf('"');
                if (open < 0) continue;
                int close = value.IndexOf('"', open + 1);
                if (close < 0) continue;

                // VDF escapes backslashes, so a doubled backslash becomes one.
                var path = value[(open + 1)..close].Replace("\\\\", "\\");
                if (path.Length > 0) yield return path;
            }
        }
    }
}
