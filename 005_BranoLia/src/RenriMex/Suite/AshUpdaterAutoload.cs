using Godot;

namespace RenriMex.Suite
{
    /// <summary>
    /// Linux autoload — auto-update is disabled.
    /// On Linux the distribution is the AppImage, so auto-update and
    /// Hub-gating logic don't apply.
    /// </summary>
    public partial class AshUpdaterAutoload : Node
    {
        /// <summary>
        /// On Linux, _Ready (AshUpdaterAutoload.Velopack.cs) only calls this: the autoload only logs,
        /// starting no update check.
        /// </summary>
        private void LinuxReady()
        {
            // This is the only output.
            GD.Print("[Updater] Linux build — auto-update + Hub-gating disabled (AppImage distribution).");
        }
    }
}
