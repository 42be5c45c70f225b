using System.IO;
using Godot;

namespace BranoLia;

/// <summary>One Hub at a time: the first instance holds user://hub.lock open; a second one quits.</summary>
public static class HubSingleInstance
{
    private static FileStream? _held;

    /// <summary>True (and the tree is quit) when another Hub already runs.</summary>
    public static bool IsSecondary(Node node)
    {
        if (_held != null) return false;
        try
        {
            _held = new FileStream(Path.Combine(OS.GetUserDataDir(), "hub.lock"), FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            GD.Print("[Hub] another RenriMex Hub is already running — this one closes.");
            node.GetTree().Quit();
            return true;
        }
    }
}
