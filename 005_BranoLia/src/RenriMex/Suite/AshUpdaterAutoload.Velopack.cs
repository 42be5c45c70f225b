using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using Godot;
using RenriMex.Updater;
using Velopack;

namespace RenriMex.Suite;

/// <summary>
/// RenriMex tool self-update client.
///
///   1. A Velopack hook invocation (--veloapp-* flags) quits at once in
///      _EnterTree. Otherwise VelopackApp.Run() is called there for the
///      regular Velopack startup. Never shows UI.
///   2. On our own Velopack exe: check for and apply updates silently.
///      On a dev/source build (not Velopack-installed): auto-update disabled.
///
/// Launch gate: a Velopack exe started OUTSIDE the RenriMex Hub is
/// redirected to the installed Hub and exits. Tools can only run via the
/// Hub's launch flow (which sets RENRIMEX_HUB_LAUNCH).
/// Dev builds (not Velopack-installed) stay standalone for development.
/// </summary>
[ScriptPath("res://AshUpdaterAutoload.cs")]
public partial class AshUpdaterAutoload : Node
{
    // Velopack hook invocation (--veloapp-install/-updated/-obsolete/-uninstall):
    // the app must EXIT without running anything else. Set in _EnterTree,
    // which quits at once; _Ready then does nothing.
    private bool _isHook = false;

    public override void _EnterTree()
    {
        if (OperatingSystem.IsLinux()) return;
        foreach (string a in OS.GetCmdlineArgs())
        {
            if (a == "--veloapp-install" || a == "--veloapp-updated"
                || a == "--veloapp-obsolete" || a == "--veloapp-uninstall")
            {
                _isHook = true;
                break;
            }
        }
        // Quit is requested before VelopackApp.Run, so a hook invocation never runs the regular
        // startup. Quit only takes effect at the end of the frame, which is why _Ready still
        // checks _isHook.
        if (_isHook) { GetTree().Quit(0); return; }
        // A failure here is logged and startup continues, so the tool still opens without
        // Velopack's startup handling.
        try { VelopackApp.Build().Run(); }
        catch (Exception e) { GD.PushWarning("[Updater] startup hook: " + e.Message); }
    }

    public override async void _Ready()
    {
        if (OperatingSystem.IsLinux()) { LinuxReady(); return; }
        if (_isHook) return;
        try
        {
            string appId = Slug(Path.GetFileNameWithoutExtension(OS.GetExecutablePath()));
            bool isHub = appId is "hub" or "branolia";
            bool hubLaunch = OS.GetEnvironment("RENRIMEX_HUB_LAUNCH") == "1";
            var u = new RenriMexUpdater(new UpdaterOptions { AppId = appId, Channel = "stable", FeedBaseUrl = BranoLia.FeedClient.UpdateFeedBase },
                msg => GD.Print("[Updater] " + msg));
            // The badge shows for every non-hook start, including dev builds, where an empty
            // version reads "vdev".
            ShowVersionBadge(u.CurrentVersion);

            // Only a non-Hub tool started without the Hub's environment flag reaches the gate. The
            // Hub itself is never redirected, which keeps it from relaunching itself in a loop.
            if (!isHub && !hubLaunch)
            {
                if (u.IsInstalled) { GD.PushWarning("[Updater] " + appId + ": launched outside the Hub — redirecting to the Hub."); LaunchHubAndQuit(); return; }
                GD.Print("[Updater] " + appId + ": standalone dev/source build — allowed (no update).");
                return;
            }
            if (!u.IsInstalled)
            {
                GD.Print("[Updater] " + appId + ": dev/source build — auto-update disabled.");
                return;
            }
            // Only installed builds reach here: the Hub, or a tool that the Hub launched.
            var r = await u.UpdateAsync(restartIfUpdated: true);
            GD.Print("[Updater] " + appId + ": " + r);
        }
        catch (Exception e) { GD.PushWarning("[Updater] " + e.Message); }
    }

    private void ShowVersionBadge(string ver)
    {
        // Deferred because adding to the root during _Ready, while the tree is still being set up,
        // can fail. The badge is built after the current frame's setup.
        Callable.From(() =>
        {
            try
            {
                // Layer 128 keeps the badge above the game's own canvas layers. The label ignores
                // the mouse so it never swallows clicks.
                var layer = new CanvasLayer { Layer = 128, Name = "AshVersionBadge" };
                var lbl = new Label
                {
                    Text = "v" + (string.IsNullOrEmpty(ver) ? "dev" : ver),
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    AnchorLeft = 1f, AnchorTop = 1f, AnchorRight = 1f, AnchorBottom = 1f,
                    OffsetLeft = -140f, OffsetTop = -30f, OffsetRight = -12f, OffsetBottom = -8f,
                };
                lbl.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.45f));
                lbl.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
                lbl.AddThemeConstantOverride("outline_size", 3);
                layer.AddChild(lbl);
                GetTree().Root.AddChild(layer);
            }
            catch (Exception e) { GD.PushWarning("[Updater] version badge: " + e.Message); }
        }).CallDeferred();
    }

    // Tool (or its splash) was started outside Hub — jump to the Hub and quit.
    private void LaunchHubAndQuit()
    {
        try
        {
            string hub = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "RenriMex.Hub", "current", "BranoLia.exe");
            if (File.Exists(hub))
                Process.Start(new ProcessStartInfo
                {
                    FileName = hub,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(hub) ?? "",
                });
            else
                OS.Alert("Open RenriMex tools from the RenriMex Hub.", "RenriMex");
        }
        catch (Exception e)
        {
            GD.PushWarning("[Updater] Hub redirect failed: " + e.Message);
            // The alert is shown both when the Hub exe is missing and when starting it throws.
            OS.Alert("Open RenriMex tools from the RenriMex Hub.", "RenriMex");
        }
        // Quits in every case, even if the Hub could not be started.
        GetTree().Quit();
    }

    /// <summary>Velopack packId from the exe base name (lowercase alnum).</summary>
    private static string Slug(string name)
    {
        // Strips "renrimex" before filtering, so "RenriMex.Hub" becomes "hub", which is the value
        // _Ready compares against. Non-alphanumeric characters are dropped after lowercasing. An
        // empty or null name, or one made only of "renrimex", falls back to "renrimex".
        string s = (name ?? "").ToLowerInvariant().Replace("renrimex", "");
        var sb = new StringBuilder();
        foreach (char ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.Length > 0 ? sb.ToString() : "renrimex";
    }
}
