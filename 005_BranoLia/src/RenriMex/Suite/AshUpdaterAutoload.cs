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
        /// Godot calls _Ready once the node enters the scene tree; this autoload only logs,
        /// starting no update check.
        /// </summary>
        public override void _Ready()
        {
            // This is the only output.
            GD.Print("[Updater] Linux build — auto-update + Hub-gating disabled (AppImage distribution).");
        }
    }
}
