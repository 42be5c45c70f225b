using System.IO;
using Godot;

namespace RenriMex.Shared.Integration;

public static class ModPaths
{
    /// <summary>Graph export destination for a mod, or the generic user export folder when not running inside a known layout.</summary>
    public static string ExportDir(string modRoot) =>
        string.IsNullOrWhiteSpace(modRoot)
            ? ProjectSettings.GlobalizePath("user://export")
            : Path.Combine(modRoot, "export");
}
