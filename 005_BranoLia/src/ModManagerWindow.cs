using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Godot;
using RenriMex.Shared.Core;
using RenriMex.Shared.UI;

namespace BranoLia;

/// <summary>
/// Mod Manager — reorder/enable/disable the RenriMex mod loader's mods.
///
/// The loader's config is `loadOrder` + `enabled` inside each mod's own mod.json,
/// so the manager is a structured mod.json editor. Mods load in ascending
/// loadOrder, so list position = load order. Validate reports malformed XML in
/// Decs/, a decName defined by two mods, and references to mods that aren't installed.
/// </summary>
public partial class ModManagerWindow : Window
{
	private string _modsRoot = "";   // the loader's mods/ folder
	private bool _rootForced = false;   // root fixed by env — never overridden by auto-detect
	private readonly List<ModData> _order = new();   // current order = load order (index 0 first)
	private VBoxContainer _list;
	private Label _loaderStatus;
	private Label _loaderVersion;          // "v5.0.33" badge on the Enable row
	private Label _toast;
	private string _lastCheckNote = "";    // "checked 14:32" — appended to _loaderStatus
	private Button _loaderBtn;
	private Button _locateBtn;          // "Locate game…" — always visible so it can fix a wrong/lost path
	private Label _rootLabel;
	private Label _compatLabel;          // loader ↔ game build compatibility note
	private ModCatalog.Snapshot _catalog = new();   // latest catalog fetch (last-good kept on error)
	private string _aoaBuild = "";       // installed game BuildId, cached off the main thread
	private readonly HashSet<string> _updating = new();   // dirs with an update install in flight (double-press guard)
	private Button _advToggle;
	private PanelContainer _advBody;
	private CheckButton _sigCheck;
	private Label _sigState;
	private PanelContainer _unsignedBanner;
	private CheckButton _devCheck;
	private Label _devState;
	private Label _updateLabel;          // "3 updates available (checked 14:32)"
	private Button _updateAllBtn;
	private Button _checkNowBtn;
	private bool _checking;              // a check is in flight
	private bool _batchUpdating;         // an Update-all install is in flight
	private Godot.Timer _recheckTimer;
	private bool _syncingSigCheck;
	private bool _syncingDevCheck;
	private Window _diagWindow;                 // the Diagnostics popup
	private Window _shotTarget;                 // window whose viewport RENRIMEX_TEST_SHOT grabs (else main)
	private ResolutionPanelWindow _resPanel;    // Capabilities window, if open

	public override void _Ready()
	{
		Title = "RenriMex Mod Manager";
		Size = new Vector2I(1040, 760);
		MinSize = new Vector2I(820, 560);

		// Center on the screen.
		var win = DisplayServer.ScreenGetSize();
		if (win.X > 0 && win.Y > 0)
			Position = (win - Size) / 2;
		CloseRequested += () => QueueFree();

		var bg = new ColorRect { Color = HubTheme.Bg };
		bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(bg);

		var margin = new MarginContainer();
		margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		foreach (var side in new[] { "left", "right", "top", "bottom" })
			margin.AddThemeConstantOverride("margin_" + side, 16);
		AddChild(margin);

		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 10);
		margin.AddChild(col);

		BuildHeader(col);
		BuildLoaderBar(col);
		BuildUnsignedBanner(col);
		BuildAdvanced(col);
		BuildCompatBanner(col);
		BuildUpdateBar(col);
		BuildPathRow(col);
		BuildToolbar(col);
		BuildListArea(col);
		BuildFooter(col);

		// Resolution chain: env override → auto-detected root. Decided before the first Reload.
		string env = System.Environment.GetEnvironmentVariable("RENRIMEX_MODS_ROOT") ?? "";
		// An env path that doesn't exist falls back to auto-detect silently, and _rootForced stays
		// false.
		if (env.Length > 0 && Directory.Exists(env))
		{
			_modsRoot = env;
			// When forced, the root is never saved, both here and in Reload and OnBrowse.
			_rootForced = true;
		}
		else
			_modsRoot = AutoDetectRoot();

		Reload();

		// ---- screenshot mode ----
		// RENRIMEX_TEST_SHOT=<png path> [RENRIMEX_TEST_DIALOG=diagnostics|diagnostics-run|diagnostics-save|
		// devmode|signature|updatereport|updatefail] [RENRIMEX_TEST_SHOT_DELAY=<sec after _Ready>].
		// Optionally opens a dialog first, then saves the target window's viewport texture and quits.
		string shot = OS.GetEnvironment("RENRIMEX_TEST_SHOT");
		if (!string.IsNullOrEmpty(shot))
		{
			string which = (OS.GetEnvironment("RENRIMEX_TEST_DIALOG") ?? "")
				.Trim().ToLowerInvariant();
			// A missing, unparsable, zero or negative delay falls back to 1.5 seconds.
			double delay = double.TryParse(
				OS.GetEnvironment("RENRIMEX_TEST_SHOT_DELAY"),
				out double d) && d > 0 ? d : 1.5;
			if (which == "diagnostics" || which == "diagnostics-run" || which == "diagnostics-save")
				Callable.From(() =>
				{
					OnDiagnostics();
					_shotTarget = _diagWindow;
					if (which == "diagnostics-save")
						// Press Save a second before the capture so the saved-run state is shown.
						GetTree().CreateTimer(System.Math.Max(1.0, delay - 1.0)).Timeout +=
							() => PressButtonLabelled(_diagWindow, "Save");
					if (which == "diagnostics-run" || which == "diagnostics-save")
						// Run the report so the capture shows a real result instead of the empty state.
						Callable.From(() => PressFirstButton(_diagWindow)).CallDeferred();
				}).CallDeferred();
			if (which == "devmode")
				// Flip the real toggle so the developer-mode confirmation is what gets captured.
				Callable.From(() => OnDeveloperModeToggled(true)).CallDeferred();
			if (which == "signature")
				// Render the "turn verification off?" confirmation.
				Callable.From(() => OnSignatureCheckToggled(false)).CallDeferred();
			if (which == "updatereport")
				// Render the mod-update report dialog's success state without a real install.
				Callable.From(() => ShowUpdateReport("Mods updated",
						"Updated 2 mod(s). Restart Ascent of Ashes for the new versions to take effect.",
						"✓ Chains of Ash  v1.0.0 → v1.0.1\n✓ Optics  v1.0.0 → v1.1.0",
						_modsRoot)).CallDeferred();
			if (which == "updatefail")
				// Same, partial-failure variant (✗ row + "Copy details" + "Open update log").
				Callable.From(() => ShowUpdateReport("Some mods didn't update",
						"Updated 1 of 2 mod(s) — 1 failed. The one that failed is unchanged.",
						"✓ Optics  v1.0.0 → v1.1.0\n✗ Chains of Ash  v1.0.0 — Windows won't let the Hub write to that folder. Nothing was downloaded.\n   (failed while checking the mods folder is writable)",
						_modsRoot,
						"step        : checking the mods folder is writable\ndownloaded  : 0 bytes")).CallDeferred();
			GetTree().CreateTimer(delay).Timeout += () =>
			{
				// Falls back to the main viewport when no dialog window was set or it has already
				// been freed.
				var target = IsInstanceValid(_shotTarget) ? _shotTarget : GetViewport();
				try
				{
					target.GetTexture().GetImage().SavePng(shot);
				}
				catch (Exception ex)
				{
					GD.PrintErr("shot failed: " + ex.Message);
				}
				// Quits even when the capture throws, so an unattended run never hangs.
				GetTree().Quit(0);
			};
		}

		// ---- auto-update self-test hook ----
		// RENRIMEX_TEST_UPDATE=<mod id>|all runs the same ModUpdater path the UI
		// buttons use, then quits. Dormant for any normal launch.
		string updateTest = (OS.GetEnvironment("RENRIMEX_TEST_UPDATE") ?? "").Trim();
		if (updateTest.Length > 0)
			RunUpdateSelfTest(updateTest);
	}

	/// <summary>
	/// Headless driver for ModUpdater. Waits out the initial catalog fetch started by
	/// Reload(), then installs every queued update — or just the named mod — exactly
	/// as the manager's buttons do, and quits.
	/// </summary>
	private void RunUpdateSelfTest(string what)
	{
		GD.Print($"[UpdateSelfTest] target={what} root={_modsRoot}");
		// Allow the initial async catalog fetch to land first; Reload() already fired one.
		GetTree().CreateTimer(6.0).Timeout += () =>
		{
			GD.Print($"[UpdateSelfTest] catalog loaded={_catalog.Loaded} error='{_catalog.Error}' mods={_catalog.Mods.Count}");
			var needs = _order.Where(m => m.UpdateAvailable && m.Catalog is { FirstParty: true }).ToList();
			GD.Print($"[UpdateSelfTest] {needs.Count} mod(s) with an update available");

			if (string.Equals(what, "all", StringComparison.OrdinalIgnoreCase))
			{
				// The real user path: one click of the Update-all button, then wait for the
				// batch to finish before reporting and quitting.
				UpdateAll();
				var poll = new Godot.Timer { WaitTime = 2.0, Autostart = true, OneShot = false };
				poll.Timeout += () =>
				{
					// Polls every two seconds until the batch flag clears, then reports each mod's
					// version.
					if (_batchUpdating) return;
					foreach (var m in _order)
						GD.Print($"[UpdateSelfTest]   " + m.Id + " now v" + m.Version
							+ (m.UpdateAvailable ? "  (STILL BEHIND v" + m.Catalog?.Version + ")" : ""));
					GD.Print("[UpdateSelfTest] done");
					GetTree().Quit(0);
				};
				AddChild(poll);
				return;
			}

			foreach (var target in needs.Where(m => string.Equals(m.Id, what, StringComparison.OrdinalIgnoreCase))
											 .Select(m => (e: m.Catalog, dir: m.Dir, name: m.Name, oldVer: m.Version)).ToList())
			{
				// The single-mod path calls Install synchronously on the main thread rather than
				// through OnUpdateMod.
				var r = ModUpdater.Install(target.e, _modsRoot, target.dir, s => GD.Print("   … " + s));
				GD.Print($"[UpdateSelfTest] {(r.Ok ? "OK  " : "FAIL")} {target.name} v{target.oldVer} -> v{target.e.Version}: {r.Message}");
				if (!r.Ok) GD.Print("[UpdateSelfTest] detail:\n" + r.Detail);
			}
			GD.Print("[UpdateSelfTest] done");
			GetTree().Quit(0);
		};
	}

	// ---------------------------------------------------------------- UI build

	private void BuildHeader(VBoxContainer col)
	{
		var title = new Label { Text = "Mod Manager" };
		title.AddThemeFontSizeOverride("font_size", 28);
		title.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(title);

		var sub = new Label { Text = "Drag the ≡ handle to reorder load priority (top loads first). Auto-Arrange resolves dependencies." };
		sub.AddThemeFontSizeOverride("font_size", 13);
		sub.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		col.AddChild(sub);
	}

	private void BuildLoaderBar(VBoxContainer col)
	{
		var bar = new PanelContainer();
		bar.AddThemeStyleboxOverride("panel", HubTheme.Card(false));
		var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		row.AddThemeConstantOverride("separation", 12);
		bar.AddChild(row);

		var label = new Label { Text = "⚙  Mod Loader" };
		label.AddThemeFontSizeOverride("font_size", 16);
		label.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		row.AddChild(label);

		_loaderStatus = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
		_loaderStatus.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		row.AddChild(_loaderStatus);

		// Loader build badge — filled in by RefreshLoaderBar; empty until the loader is deployed.
		_loaderVersion = new Label();
		_loaderVersion.AddThemeFontSizeOverride("font_size", 13);
		_loaderVersion.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		row.AddChild(_loaderVersion);

		// Locate game: always visible, for when detection found the wrong folder or none.
		_locateBtn = MakeToolButton("Locate game…", OnLocateGame);
		_locateBtn.TooltipText = "Point the Hub at your Ascent of Ashes folder (the one containing aoa.exe) if it wasn't found automatically.";
		row.AddChild(_locateBtn);

		// Manual update check: re-applies the patch if needed, re-copies the loader,
		// then checks for a newer Hub and loader and reports the result.
		var forceBtn = MakeToolButton("↻ Check for updates", OnForceUpdateCheck);
		forceBtn.TooltipText = "Re-check for a newer Hub and mod loader now, and re-copy the loader into your game folder. Safe to press at any time.";
		row.AddChild(forceBtn);

		// Diagnostics — opens its own detail window.
		var diagBtn = MakeToolButton("Diagnostics", OnDiagnostics);
		diagBtn.TooltipText = "Write a detection log to your Desktop (and copy it to the clipboard) to send to RenriMex support.";
		row.AddChild(diagBtn);

		_loaderBtn = MakeToolButton("…", OnLoaderAction, accent: true);
		row.AddChild(_loaderBtn);

		col.AddChild(bar);
		RefreshLoaderBar();
	}

	/// <summary>
	/// The Enabled-state status line. When the loader reports bindings that failed
	/// on this game build, the line says those features are inactive.
	/// </summary>
	private static string EnabledStatus()
	{
		string gameDir = ModLoaderPatcher.FindGameDir();
		var compat = LoaderCompat.Read(gameDir);
		string build = GameBuild.Read(gameDir).Describe();
		if (compat.Present && !compat.Compatible)
			return $"Enabled, but {compat.UnresolvedCount} loader binding(s) failed on this game " +
				$"({build}) — those features are inactive. Update the Hub.";
		return "Enabled for Ascent of Ashes ✓ (" + build + ")";
	}

	private void RefreshLoaderBar()
	{
		var st = ModLoaderPatcher.GetState();
		string text; string btn; bool lineUp = true; bool btnEnabled = true;
		switch (st)
		{
			case ModLoaderPatcher.State.Enabled:
				text = EnabledStatus();
				// The button reads "Disable" while enabled, but only its colour changes. lineUp
				// stays true, so it remains pressable.
				btn = "Disable"; btnEnabled = false;
				break;
			case ModLoaderPatcher.State.NeedsReapply:
				// A Steam update replaced the game and wiped our patch.
				text = "Ascent of Ashes changed — re-apply needed";
				btn = "Re-apply";
				break;
			case ModLoaderPatcher.State.NotEnabled:
				text = "Not enabled yet";
				btn = "Enable mods";
				break;
			case ModLoaderPatcher.State.GameNotFound:
				text = "Ascent of Ashes not found — click “Locate game…” to point the Hub at it";
				btn = "Enable mods"; lineUp = false;
				break;
			default:
				text = "Loader files missing from this Hub build";
				btn = "Enable mods"; lineUp = false;
				break;
		}

		// Loader build badge — "v5.0.33 → v5.0.34 available" when the bundled
		// loader is newer than what's deployed; tooltip carries both builds.
		var li = ModLoaderPatcher.GetLoaderInfo();
		if (_loaderVersion != null)
		{
			if (!li.Patched)
			{
				_loaderVersion.Text = "";
				_loaderVersion.TooltipText = "";
			}
			else
			{
				string running = ModLoaderPatcher.LoaderInfo.Number(li.Deployed);
				// Stale means the bundled loader differs from the deployed one. Example badge:
				// "v5.0.33 → v5.0.34 available".
				_loaderVersion.Text = li.Stale
					? $"v{running} → v{ModLoaderPatcher.LoaderInfo.Number(li.Bundled)} available"
					: "v" + running;
				_loaderVersion.AddThemeColorOverride("font_color",
					li.Stale ? HubTheme.Accent : HubTheme.TextMuted);
				_loaderVersion.TooltipText =
					$"Mod loader running in your game: {(li.Deployed.Length > 0 ? li.Deployed : "not deployed")}\n" +
					$"Bundled with this Hub: {(li.Bundled.Length > 0 ? li.Bundled : "missing")}\n" +
					$"Build: {ModLoaderPatcher.LoaderInfo.Commit(li.Deployed)}" +
					(li.Stale
						? "\n\nPress Re-apply to update the loader in your game."
						: "");
			}
		}

		// Keep "…, checked 14:32" after the status text (single clipped line).
		_loaderStatus.Text = _lastCheckNote.Length > 0 ? text + "   ·   " + _lastCheckNote : text;
		_loaderBtn.Text = btn;
		_loaderBtn.Disabled = !lineUp;
		_loaderBtn.AddThemeStyleboxOverride("normal", HubTheme.Chip(btnEnabled ? HubTheme.AccentDim : HubTheme.SurfaceRaised));
		if (_locateBtn != null)
			_locateBtn.AddThemeStyleboxOverride("normal", HubTheme.Chip(st == ModLoaderPatcher.State.Enabled ? HubTheme.AccentDim : HubTheme.SurfaceRaised));

		// Keep the Advanced panel in step — it reads the same markers.
		RefreshAdvanced();
	}

	/// <summary>Warning banner shown while signature verification is off.</summary>
	private void BuildUnsignedBanner(VBoxContainer col)
	{
		_unsignedBanner = new PanelContainer { Visible = false };
		_unsignedBanner.AddThemeStyleboxOverride("panel", HubTheme.Chip(HubTheme.AccentDim));
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 10);
		_unsignedBanner.AddChild(row);

		var label = new Label
		{
			Text = "⚠  Signature verification is off. This game will load unverified mods, including code that RenriMex has not reviewed.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		label.AddThemeFontSizeOverride("font_size", 13);
		label.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		row.AddChild(label);
		row.AddChild(MakeToolButton("Turn verification on", () => ApplySignatureGate(false)));
		col.AddChild(_unsignedBanner);
	}

	/// <summary>
	/// The mod-author settings, collapsed by default.
	/// </summary>
	private void BuildAdvanced(VBoxContainer col)
	{
		_advToggle = MakeToolButton("▸  Advanced", () =>
		{
			if (_advBody == null || _advToggle == null)
				return;
			_advBody.Visible = !_advBody.Visible;
			_advToggle.Text = _advBody.Visible ? "▾  Advanced" : "▸  Advanced";
		});
		_advToggle.TooltipText = "Settings for mod authors. These are not required in order to play with mods.";
		var anchor = new HBoxContainer();
		anchor.AddChild(_advToggle);
		col.AddChild(anchor);

		_advBody = new PanelContainer { Visible = false };
		_advBody.AddThemeStyleboxOverride("panel", HubTheme.Card(false));
		var pad = new MarginContainer();
		pad.AddThemeConstantOverride("margin_left", 16);
		pad.AddThemeConstantOverride("margin_right", 16);
		pad.AddThemeConstantOverride("margin_top", 12);
		pad.AddThemeConstantOverride("margin_bottom", 12);
		_advBody.AddChild(pad);

		var body = new VBoxContainer();
		body.AddThemeConstantOverride("separation", 10);
		pad.AddChild(body);

		// Signature verification — ON by default. Turning it off lets unsigned mods load.
		var signatureRow = new HBoxContainer();
		signatureRow.AddThemeConstantOverride("separation", 12);
		var signatureLabel = new Label { Text = "Require RenriMex signatures", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		signatureLabel.AddThemeFontSizeOverride("font_size", 15);
		signatureLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		signatureRow.AddChild(signatureLabel);
		_sigState = new Label();
		_sigState.AddThemeFontSizeOverride("font_size", 12);
		signatureRow.AddChild(_sigState);
		_sigCheck = new CheckButton();
		// ON = require signatures. Turning it off asks for confirmation; turning it on applies directly.
		_sigCheck.Toggled += on => { if (!_syncingSigCheck) OnSignatureCheckToggled(on); };
		signatureRow.AddChild(_sigCheck);
		body.AddChild(signatureRow);

		var hr = new HSeparator();
		hr.AddThemeConstantOverride("separation", 2);
		body.AddChild(hr);

		var signatureNote = new Label
		{
			Text = "On (recommended) — Only RenriMex-signed mods can load. Unverified code is prevented from running on your machine.\n" +
				"Off — Any mod in the folder will load, signed or not. Disable only for mods you have built yourself, or that come from a source you have independently verified.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		signatureNote.AddThemeFontSizeOverride("font_size", 12);
		signatureNote.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		body.AddChild(signatureNote);

		var hr2 = new HSeparator();
		hr2.AddThemeConstantOverride("separation", 2);
		body.AddChild(hr2);

		// Dev mode.
		var devRow = new HBoxContainer();
		devRow.AddThemeConstantOverride("separation", 12);
		var devLabel = new Label { Text = "Developer mode", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		devLabel.AddThemeFontSizeOverride("font_size", 15);
		devLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		devRow.AddChild(devLabel);
		_devState = new Label();
		_devState.AddThemeFontSizeOverride("font_size", 12);
		devRow.AddChild(_devState);
		_devCheck = new CheckButton();
		// Enabling it warns first (it hides the in-game indicator); disabling doesn't.
		_devCheck.Toggled += on => { if (!_syncingDevCheck) OnDeveloperModeToggled(on); };
		devRow.AddChild(_devCheck);
		body.AddChild(devRow);

		var devNote = new Label
		{
			Text = "Off (recommended) — The game displays an on-screen indicator whenever unverified mods are loaded.\n" +
				"On — The indicator is hidden. Unverified mods continue to load and run. Intended for mod authors testing their own builds, who would otherwise be notified about their own work at every launch.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		devNote.AddThemeFontSizeOverride("font_size", 12);
		devNote.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		body.AddChild(devNote);

		// In screenshot mode the panel starts expanded so it shows in the capture.
		if (!string.IsNullOrEmpty(OS.GetEnvironment("RENRIMEX_TEST_SHOT")))
		{
			_advBody.Visible = true;
			_advToggle.Text = "▾  Advanced";
		}
		col.AddChild(_advBody);
		RefreshAdvanced();
	}

	private void RefreshAdvanced()
	{
		bool unsigned = ModLoaderPatcher.UnsignedAllowed();
		bool forced = ModLoaderPatcher.SignatureGateForcedByEnv();
		bool dev = ModLoaderPatcher.DeveloperModeEnabled();
		// Syncing guards keep a programmatic refresh from re-triggering the toggle handlers.
		if (_devCheck != null)
		{
			_syncingDevCheck = true;
			_devCheck.ButtonPressed = dev;
			_syncingDevCheck = false;
		}
		if (_devState != null)
		{
			_devState.Text = dev ? "On" : "Off";
			_devState.AddThemeColorOverride("font_color", dev ? HubTheme.Accent : HubTheme.TextMuted);
		}
		if (_sigCheck != null)
		{
			_syncingSigCheck = true;
			// ON means signatures are required (secure); OFF means unverified mods may load.
			_sigCheck.ButtonPressed = !unsigned;
			_syncingSigCheck = false;
			// An env-forced gate disables the toggle, but the banner still follows the marker
			// through unsigned.
			_sigCheck.Disabled = forced;
			_sigCheck.TooltipText = forced
				? "Signature verification is enforced for this session by ASHLOADER_ENFORCE_SIGNATURES and cannot be changed here."
				: "";
		}
		if (_sigState != null)
		{
			// Highlighted only while verification is off and not forced.
			_sigState.Text = forced ? "Enforced" : (unsigned ? "Off" : "On");
			_sigState.AddThemeColorOverride("font_color", unsigned && !forced ? HubTheme.Accent : HubTheme.TextMuted);
		}

		if (_unsignedBanner != null)
			_unsignedBanner.Visible = unsigned;
	}

	private void OnSignatureCheckToggled(bool requireSignatures)
	{
		if (requireSignatures)
			// Back ON — re-enable signature enforcement.
			ApplySignatureGate(false);
		else
			ConfirmInPanel(
				"Disable signature verification?",
				"Signature verification confirms that a mod was reviewed and published by RenriMex. " +
					"With verification disabled, any mod placed in your mods folder will run.",
				"Mods are executable code. They run with the same permissions as your Windows user " +
					"account, including access to your files and to network connections. Disable " +
					"verification only for mods you have built yourself, or that come from a source you " +
					"have independently verified.\n\n" +
					"If another person has asked you to disable verification so that their mod will run, do not proceed.",
				"Do you wish to proceed?",
				"Disable verification",
				"Keep verification enabled",
				() => ApplySignatureGate(true),
				RefreshAdvanced);
	}

	private void OnDeveloperModeToggled(bool silence)
	{
		// Only the ON direction gets the warning — turning it off shows the indicator again.
		if (!silence)
		{
			ApplyDeveloperMode(false);
			return;
		}
		ConfirmInPanel(
			"Hide the unverified mod indicator?",
			"Ascent of Ashes displays an indicator while unverified mods are loaded. " +
				"Hiding the indicator does not change which mods run, and does not reduce the risk they present.",
			"Unverified mods have not been reviewed by RenriMex. They execute with the same permissions as your Windows user " +
				"account, including access to your files and to network connections.\n\n" +
				"This setting is intended for mod authors testing their own builds. If another person has asked you to enable " +
				"it so that a warning stops appearing, do not proceed.",
			"Do you wish to proceed?",
			"Hide indicator",
			"Keep indicator visible",
			() => ApplyDeveloperMode(true),
			RefreshAdvanced);
	}

	/// <summary>
	/// Write/remove the developer-mode marker and refresh the panel.
	/// </summary>
	private void ApplyDeveloperMode(bool silence)
	{
		bool ok = ModLoaderPatcher.SetDeveloperMode(silence, out string msg);
		Flash(msg);
		RefreshAdvanced();
		if (ok && silence)
			GD.Print("[Hub] Developer mode enabled — the in-game unverified mod indicator is hidden.");
		else if (ok)
			GD.Print("[Hub] Developer mode disabled — the in-game unverified mod indicator is shown.");
	}

	/// <summary>
	/// Write/remove the unsigned-mods marker and refresh the panel.
	/// </summary>
	private void ApplySignatureGate(bool allowUnsigned)
	{
		bool ok = ModLoaderPatcher.SetUnsignedAllowed(allowUnsigned, out string msg);
		Flash(msg);
		RefreshAdvanced();
		if (ok && allowUnsigned)
			GD.Print("[Hub] Signature gate DISABLED by the user (unsigned mods will load).");
		else if (ok)
			GD.Print("[Hub] Signature gate re-enabled.");
	}

	/// <summary>
	/// Manual game pick — the fix when detection found the wrong folder or none.
	/// The picked folder is normalized to the game install dir and saved as an override.
	/// </summary>
	private void OnLocateGame()
	{
		var dlg = new FileDialog
		{
			FileMode = FileDialog.FileModeEnum.OpenDir,
			Access = FileDialog.AccessEnum.Filesystem,
			Title = "Pick your Ascent of Ashes folder (the one containing aoa.exe)",
			Size = new Vector2I(760, 500)
		};
		var def = ModLoaderPatcher.FindGameDir();
		if (!string.IsNullOrEmpty(def)) dlg.CurrentDir = def;
		AddChild(dlg);
		dlg.DirSelected += picked =>
		{
			string game = GameLocator.NormalizePicked(picked);
			if (game == null)
				Flash("No aoa.exe found in that folder. Pick the Ascent of Ashes folder (or its Steam library).");
			else
			{
				GameLocator.SetOverrideDir(game);
				Flash(GameLocator.OverrideForcedByEnv()
					? "Using " + game + " for this session (a game folder is forced by RENRIMEX_GAME_DIR; not saved)."
					: "Game set to: " + game);
				RefreshLoaderBar();
			}
			dlg.QueueFree();
		};
		dlg.Canceled += () => dlg.QueueFree();
		dlg.PopupCentered();
	}

	/// <summary>
	/// One "check for updates" path: refuses while the game is running, re-applies
	/// the Enable Mods patch if a game update wiped it, re-copies the loader into the
	/// game folder, then checks for a newer Hub and loader and always shows a result.
	/// </summary>
	private void OnForceUpdateCheck()
	{
		// The loader can't be replaced while the game is running (locked files).
		if (ModLoaderPatcher.IsGameRunning())
		{
			ShowUpdateReport(
				"Close Ascent of Ashes first",
				"The loader can't be replaced while the game is running. Close Ascent of Ashes, then " +
					"press “↻ Check for updates” again.",
				"", "");
			return;
		}

		// Re-apply the Enable Mods patch if a Steam update wiped it.
		if (ModLoaderPatcher.EnsureReapplied(out string reapplyMsg) || reapplyMsg.Length > 0)
			Flash(reapplyMsg);

		// Re-copy the loader files too.
		ModLoaderPatcher.EnsureLoaderCurrent();

		// Immediate feedback before the (possibly slow) network check starts.
		_lastCheckNote = "Checking for updates…";
		RefreshLoaderBar();
		// The continuation runs on a thread-pool thread, so the finish handler is deferred to the
		// main thread.
		HubUpdateStatus.CheckAsync().ContinueWith(_ => Callable.From(OnForceUpdateFinished).CallDeferred());
	}

	/// <summary>Press the first Button found under <paramref name="root"/> (depth-first);
	/// used by the screenshot mode's Diagnostics run.</summary>
	private static void PressFirstButton(Node root)
	{
		if (root == null) return;
		foreach (Node child in root.GetChildren())
		{
			if (child is Button btn)
			{
				btn.EmitSignal(BaseButton.SignalName.Pressed);
				return;
			}
			PressFirstButton(child);
		}
	}

	/// <summary>Press the first Button under <paramref name="root"/> whose text starts with
	/// <paramref name="prefix"/> (used by RENRIMEX_TEST_DIALOG=diagnostics-save to drive the "Save"
	/// button). False when no such button exists yet.</summary>
	private static bool PressButtonLabelled(Node root, string prefix)
	{
		if (root == null) return false;
		foreach (Node child in root.GetChildren())
		{
			if (child is Button btn && btn.Text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				btn.EmitSignal(BaseButton.SignalName.Pressed);
				return true;
			}
			if (PressButtonLabelled(child, prefix))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Diagnostics — opens its own non-modal window hosting the shared diagnostics panel,
	/// which builds its report from the current mods folder.
	/// </summary>
	private void OnDiagnostics()
	{
		// Already open → just bring it forward.
		if (IsInstanceValid(_diagWindow))
		{
			_diagWindow.GrabFocus();
			return;
		}
		// A real OS sub-window rather than one embedded in this viewport.
		GetViewport().GuiEmbedSubwindows = false;
		_diagWindow = new Window { Title = "RenriMex — Diagnostics", Size = new Vector2I(820, 800), MinSize = new Vector2I(640, 480) };
		// Owns its own close.
		_diagWindow.CloseRequested += () =>
		{
			_diagWindow?.QueueFree();
			// Nulled on close so IsInstanceValid fails on the next press and a new window is
			// built.
			_diagWindow = null;
		};
		var bg = new ColorRect { Color = HubTheme.Bg };
		bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_diagWindow.AddChild(bg);
		var margin = new MarginContainer();
		margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		foreach (var o in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
			margin.AddThemeConstantOverride(o, 14);
		margin.AddChild(new AshDiagnosticsPanel(() => HubDiagnostics.BuildContext(_modsRoot)));
		_diagWindow.AddChild(margin);
		AddChild(_diagWindow);
		_diagWindow.PopupCentered();
	}

	/// <summary>The primary loader button — unpatches when enabled, otherwise patches
	/// (which also covers "Re-apply" after a game update).</summary>
	private void OnLoaderAction()
	{
		var before = ModLoaderPatcher.GetState();
		bool ok;
		string msg;
		// The action is chosen from the state read once before acting, so the log line names what
		// was attempted.
		string act = before == ModLoaderPatcher.State.Enabled ? "unpatch" : "patch";
		if (before == ModLoaderPatcher.State.Enabled)
		{
			ok = ModLoaderPatcher.Unpatch(out msg);
		}
		else
		{
			ok = ModLoaderPatcher.Patch(_modsRoot, out msg);
		}
		Flash(msg);
		// Persisted hub log — the toast only lives a few seconds.
		string tag = "loader";
		HubLog.Write(tag,
			$"{act} {(ok ? "OK" : "FAILED")} (was {before}): {msg}",
			ok ? null : "mods root: " + _modsRoot);
		RefreshLoaderBar();
	}

	private void OnForceUpdateFinished()
	{
		string title; string detail;
		switch (HubUpdateStatus.State)
		{
			case HubUpdateStatus.Kind.Available:
				title = "Update available";
				detail = HubUpdateStatus.Message + " Close and reopen the Hub to install it.";
				break;
			case HubUpdateStatus.Kind.UpToDate:
				title = "Up to date";
				detail = "The Hub and the mod loader are both current.";
				break;
			case HubUpdateStatus.Kind.Failed:
				title = "Update check failed";
				detail = HubUpdateStatus.Message;
				break;
			case HubUpdateStatus.Kind.NotInstalled:
				title = "Development build — nothing to update";
				detail = "The mod loader was re-copied into your game folder, which is the part that matters.\n\n" +
					"This Hub is running from source rather than from an installed copy, so it does not " +
					"auto-update itself. That applies to the Hub only — mods and the loader are unaffected.";
				break;
			default:
				title = "Update check finished";
				detail = "Nothing further to report.";
				break;
		}
		_lastCheckNote = $"checked {DateTime.Now:HH:mm}";
		RefreshLoaderBar();
		ShowUpdateReport(title, detail);
	}


	private void BuildPathRow(VBoxContainer col)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 8);
		col.AddChild(row);

		var lbl = new Label { Text = "Mods folder:" };
		lbl.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		row.AddChild(lbl);

		_rootLabel = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true };
		_rootLabel.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		_rootLabel.AddThemeStyleboxOverride("normal", HubTheme.Chip(HubTheme.Surface));
		row.AddChild(_rootLabel);

		row.AddChild(MakeToolButton("Open folder", () => { if (Directory.Exists(_modsRoot)) OS.ShellOpen(_modsRoot); }));
		row.AddChild(MakeToolButton("Browse…", OnBrowse));
	}

	private void BuildToolbar(VBoxContainer col)
	{
		var tools = new HBoxContainer();
		tools.AddThemeConstantOverride("separation", 8);
		col.AddChild(tools);

		var browseBtn = MakeToolButton("⬇ Browse Mods", () => OS.ShellOpen(FeedClient.Address("https://modhub.example/mods/")));
		browseBtn.TooltipText = "Open the Mod Browser on modhub.example to find and download mods.";
		tools.AddChild(browseBtn);
		tools.AddChild(MakeToolButton("✓ Validate", ValidateAll, accent: true));
		tools.AddChild(MakeToolButton("⚡ Capabilities", OpenResolutionPanel));
		tools.AddChild(MakeToolButton("⤓ Auto-Arrange", AutoArrange));
		tools.AddChild(MakeToolButton("Enable all", () => SetAll(true)));
		tools.AddChild(MakeToolButton("Disable all", () => SetAll(false)));
		tools.AddChild(MakeToolButton("↻ Refresh", Reload));

		var tools2 = new HBoxContainer();
		tools2.AddThemeConstantOverride("separation", 8);
		col.AddChild(tools2);

		var saveProfile = MakeToolButton("Save load order…", SaveLoadOrder);
		saveProfile.TooltipText = "Export the current order + enabled state to a portable profile file.";
		tools2.AddChild(saveProfile);
		var loadProfile = MakeToolButton("Import load order…", ImportLoadOrder);
		loadProfile.TooltipText = "Apply a saved load-order profile to the installed mods.";
		tools2.AddChild(loadProfile);
		tools2.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });

		var save = MakeToolButton("Save changes", Save, accent: true);
		save.TooltipText = "Write the current order + enabled state back into each mod.json.";
		tools2.AddChild(save);
	}

	private void BuildFooter(VBoxContainer col)
	{
		var footer = new HBoxContainer();
		col.AddChild(footer);
		_toast = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_toast.AddThemeColorOverride("font_color", HubTheme.Accent);
		footer.AddChild(_toast);
		footer.AddChild(MakeToolButton("Close", () => QueueFree()));
	}

	// ---------------------------------------------------------------- data

	private void Reload()
	{
		_order.Clear();
		// Finish or roll back any mod folder replacement that was interrupted.
		ModUpdater.RecoverInterrupted(_modsRoot);
		_rootLabel.Text = string.IsNullOrEmpty(_modsRoot) ? "(not set — click Browse)" : _modsRoot;

		// If the chosen root has no mods but its child "mods" folder does (common
		// misconfig), use the child.
		if (!string.IsNullOrEmpty(_modsRoot) && Directory.Exists(_modsRoot) && !HasMods(_modsRoot))
		{
			string child = Path.Combine(_modsRoot, "mods");
			if (HasMods(child))
			{
				_modsRoot = child;
				if (!_rootForced) SaveRoot(child);
				_rootLabel.Text = _modsRoot;
			}
		}

		if (!string.IsNullOrEmpty(_modsRoot) && Directory.Exists(_modsRoot))
		{
			var status = ParseStatusFromLog();
			foreach (var dir in SafeDirs(_modsRoot))
			{
				string manifest = Path.Combine(dir, "mod.json");
				if (!File.Exists(manifest)) continue;
				try
				{
					_order.Add(ParseMod(dir, manifest, status));
				}
				catch (Exception ex)
				{
					GD.PrintErr("[ModManager] " + manifest + ": " + ex.Message);
				}
			}
			// Sort by load order so index 0 = loads first; ties by name.
			_order.Sort((a, b) => a.LoadOrder != b.LoadOrder
				? a.LoadOrder.CompareTo(b.LoadOrder)
				: string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
		}

		BuildRows();
		FetchCatalogAsync();   // refresh update info off the main thread
	}

	private ModData ParseMod(string dir, string manifest, Dictionary<string, string> status)
	{
		string raw = File.ReadAllText(manifest);
		var j = Json.ParseString(raw).AsGodotDictionary();
		var m = new ModData
		{
			Dir = dir,
			RawJson = raw,
			Id = GetStr(j, "id", Path.GetFileName(dir)),
			Name = GetStr(j, "name", Path.GetFileName(dir)),
			Version = GetStr(j, "version", "1.0.0"),
			Enabled = GetBool(j, "enabled", true),
			LoadOrder = GetInt(j, "loadOrder", 100),
			// Dependencies order like loadAfter: the dependent loads after its required mod.
			After = GetList(j, "dependencies").Concat(GetList(j, "loadAfter")).Distinct().ToList(),
			Before = GetList(j, "loadBefore"),
			// Save-bearing mods warn before being disabled. Empty = none declared.
			SaveCritical = GetBool(j, "saveCritical", false),
			SaveWarning = GetStr(j, "saveWarning", ""),
		};
		// The log is keyed by manifest id, case-insensitively, so a mod whose id changed since the
		// last launch gets no status.
		if (status.TryGetValue(m.Id, out string s)) m.LogStatus = s;
		// Cross-check the signature on disk for anything the log doesn't already mark rejected.
		if (m.LogStatus != "rejected" && !ModSignatureProbe.IsSigned(dir, out _))
			m.LogStatus = "rejected";
		return m;
	}

	private void BuildRows()
	{
		foreach (Node c in _list.GetChildren()) c.QueueFree();

		if (_order.Count == 0)
		{
			var empty = new Label
			{
				Text = string.IsNullOrEmpty(_modsRoot)
					? "No mods folder set. Click Browse and pick your loader's 'mods' directory."
					: "No mods found here. Each mod is a folder containing a mod.json.",
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			empty.AddThemeColorOverride("font_color", HubTheme.TextMuted);
			_list.AddChild(empty);
			return;
		}

		for (int i = 0; i < _order.Count; i++)
		{
			var row = new ModRow(_order[i], i + 1, OnReorder, OnMove, OnDirty, OnUpdateMod, ConfirmSaveCritical, _batchUpdating);
			_list.AddChild(row);
		}
	}

	private void OnReorder(string fromId, string toId)
	{
		// Both ids are looked up before anything moves, so an unknown id or a drop onto itself
		// leaves the list untouched.
		int from = _order.FindIndex(m => m.Id == fromId);
		int to = _order.FindIndex(m => m.Id == toId);
		if (from < 0 || to < 0 || from == to) return;
		var moved = _order[from];
		_order.RemoveAt(from);
		// Removing the dragged mod shifts every later index down by one, so the target is looked
		// up again. Example: in A,B,C, dragging A onto C removes A to give B,C. C is now at 1, so
		// A is inserted at 1, giving B,A,C.
		int toIdx = _order.FindIndex(m => m.Id == toId);   // re-find after removal
		// The fallback to the pre-removal index only applies if the target vanished. That cannot
		// happen when from != to, but the fallback keeps Insert in range.
		_order.Insert(toIdx >= 0 ? toIdx : to, moved);
		BuildRows();
		Flash("Reordered. Save to apply.");
	}

	private void OnMove(string id, int dir)
	{
		int i = _order.FindIndex(m => m.Id == id);
		// dir is a signed step, -1 for up and +1 for down. Moves past either end are ignored
		// rather than wrapped.
		int j = i + dir;
		if (i < 0 || j < 0 || j >= _order.Count) return;
		(_order[i], _order[j]) = (_order[j], _order[i]);
		BuildRows();
	}

	private void OnDirty() => Flash("Unsaved changes.");

	// ---------------------------------------------------------------- catalog / updates

	/// <summary>Build the (initially hidden) compatibility banner row.</summary>
	private void BuildCompatBanner(VBoxContainer col)
	{
		_compatLabel = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		_compatLabel.AddThemeFontSizeOverride("font_size", 12);
		col.AddChild(_compatLabel);
	}

	/// <summary>
	/// Refresh the loader↔game-build compatibility note. Compares the installed game
	/// build to the catalog's recommended build; hidden when either is unknown.
	/// </summary>
	private void RefreshCompatBanner()
	{
		if (_compatLabel == null) return;
		if (string.IsNullOrEmpty(_aoaBuild) || string.IsNullOrEmpty(_catalog.RecommendedAoABuild))
		{
			_compatLabel.Visible = false;
			return;
		}

		_compatLabel.Visible = true;
		if (_aoaBuild == _catalog.RecommendedAoABuild)
		{
			_compatLabel.Text = $"Ascent of Ashes build {_aoaBuild} — mod loader is up to date for this game version.";
			_compatLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		}
		else
		{
			_compatLabel.Text =
				$"⚠ Ascent of Ashes is on build {_aoaBuild}, but the mod loader is tested for build {_catalog.RecommendedAoABuild}. " +
				"If mods misbehave after a game update, re-apply the loader above — and some mods may need an update.";
			_compatLabel.AddThemeColorOverride("font_color", Color.FromHtml("#b9892f"));
		}
	}

	private void BuildUpdateBar(VBoxContainer col)
	{
		var bar = new HBoxContainer();
		bar.AddThemeConstantOverride("separation", 8);
		col.AddChild(bar);

		_updateAllBtn = MakeToolButton("⬆ Update all", () => UpdateAll(), accent: true);
		_updateAllBtn.Visible = false;
		bar.AddChild(_updateAllBtn);

		_updateLabel = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		_updateLabel.AddThemeFontSizeOverride("font_size", 12);
		_updateLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		bar.AddChild(_updateLabel);

		_checkNowBtn = MakeToolButton("↻ Check now", () => FetchCatalogAsync());
		_checkNowBtn.TooltipText = "Ask modhub.example which mod versions are current.";
		bar.AddChild(_checkNowBtn);

		// Re-check every 15 minutes while the window is open.
		_recheckTimer = new Godot.Timer { WaitTime = 15 * 60, Autostart = true, OneShot = false };
		_recheckTimer.Timeout += () =>
		{
			// A tick that lands during a check or a batch is skipped, not queued. The next try is
			// 15 minutes later.
			if (!_checking && !_batchUpdating)
				FetchCatalogAsync();
		};
		AddChild(_recheckTimer);
	}

	/// <summary>
	/// Refresh the Update-all button + status label without rebuilding rows.
	/// </summary>
	private void RefreshUpdateBar()
	{
		if (_updateLabel == null || _updateAllBtn == null || _checkNowBtn == null) return;

		_checkNowBtn.Disabled = _checking || _batchUpdating;

		// "Update all" only installs first-party catalog entries.
		int firstPartyUpdates = _order.Count(m => m.UpdateAvailable && m.Catalog is { FirstParty: true });
		int thirdPartyUpdates = _order.Count(m => m.UpdateAvailable && m.Catalog is { FirstParty: false });
		_updateAllBtn.Visible = firstPartyUpdates > 0;
		_updateAllBtn.Disabled = _batchUpdating;
		_updateAllBtn.Text = _batchUpdating ? "⬆ Updating…" : $"⬆ Update all ({firstPartyUpdates})";
		_updateAllBtn.TooltipText = "Download and install the latest version of all " +
			firstPartyUpdates + " RenriMex mod(s) with an update available. Close Ascent of Ashes first.";

		if (_checking)
		{
			_updateLabel.Text = "Checking modhub.example for mod updates…";
			_updateLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		}
		else if (_catalog.Error.Length > 0)
		{
			// A failed fetch shows its reason instead of a generic "up to date".
			_updateLabel.Text = "⚠ Couldn't check for mod updates — " + _catalog.Error +
				" Your mods are unchanged; press Check now to retry.";
			_updateLabel.AddThemeColorOverride("font_color", Color.FromHtml("#b9892f"));
		}
		else if (!_catalog.Loaded)
		{
			_updateLabel.Text = "Mod updates haven't been checked yet.";
			_updateLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
		}
		else
		{
			string checkedAt = _catalog.CheckedAt.ToString("HH:mm");
			// The label total includes third-party updates, so it can exceed the number on the
			// Update all button.
			if (firstPartyUpdates + thirdPartyUpdates == 0)
			{
				_updateLabel.Text = $"All mods are up to date (checked {checkedAt}).";
				_updateLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
			}
			else
			{
				int total = firstPartyUpdates + thirdPartyUpdates;
				_updateLabel.Text = total == 1
					? $"1 update available (checked {checkedAt})."
					: $"{total} updates available (checked {checkedAt}).";
				_updateLabel.AddThemeColorOverride("font_color", Color.FromHtml("#b9892f"));
			}
		}
	}

	private void FetchCatalogAsync()
	{
		if (_checking) return;
		_checking = true;
		// Only the bar is refreshed here. Rebuilding rows mid-check would throw away unsaved
		// reorders shown in ModRow instances, and ApplyCatalog rebuilds them once results land.
		RefreshUpdateBar();   // disable + reword the button only — never rebuild rows here

		// FindGameDir is read on the main thread before the worker starts. The worker only uses
		// the captured string.
		string gameDir = ModLoaderPatcher.FindGameDir();
		Task.Run(() =>
		{
			var snap = ModCatalog.Fetch();
			string aoa = ModCatalog.InstalledAoABuild(gameDir);
			// Results are marshalled back with CallDeferred because ApplyCatalog touches nodes,
			// which must happen on the main thread.
			Callable.From(() => ApplyCatalog(snap, aoa)).CallDeferred();
		});
	}

	private void ApplyCatalog(ModCatalog.Snapshot snap, string aoaBuild)
	{
		// Cleared before the validity check so a later FetchCatalogAsync is never blocked by a
		// stale in-flight flag.
		_checking = false;
		if (!GodotObject.IsInstanceValid(this)) return;
		// A failed refresh never replaces a snapshot that loaded earlier. Only the error and the
		// check time are copied over, so Catalog and UpdateAvailable on each mod keep the
		// last-good values, and the rows are not rebuilt.
		if (!snap.Loaded && _catalog.Loaded)
		{
			// Refresh failed but we still have last-good data — keep it and show the new reason.
			_catalog.Error = snap.Error;
			_catalog.CheckedAt = snap.CheckedAt;
			RefreshUpdateBar();
			return;
		}

		// Reached when this fetch loaded, or when nothing had loaded before. Either way the
		// snapshot and the game build are replaced together, and every mod is re-matched by Id. A
		// mod missing from the catalog gets Catalog = null and no update flag.
		_catalog = snap;
		_aoaBuild = aoaBuild;
		foreach (var m in _order)
		{
			m.Catalog = _catalog.Mods.TryGetValue(m.Id, out var e) ? e : null;
			// IsNewer takes the catalog version first and the installed version second. Swapping
			// the arguments would flag downgrades as updates.
			m.UpdateAvailable = m.Catalog != null && ModCatalog.IsNewer(m.Catalog.Version, m.Version);
		}

		RefreshCompatBanner();
		RefreshUpdateBar();
		BuildRows();
	}

	/// <summary>
	/// Download, verify and replace one mod's folder via <see cref="ModUpdater.Install"/>.
	/// Only first-party catalog mods reach this.
	/// </summary>
	private void OnUpdateMod(ModData m)
	{
		if (m.Catalog == null || !m.Catalog.FirstParty) return;   // only this registry's own mods are installable here
		if (_batchUpdating)
		{
			Flash("An Update all is already running…");
			return;
		}
		// HashSet.Add doubles as the test: it is false when the folder is already being updated.
		// The entry is removed on the main thread when the install finishes, whether it succeeded
		// or failed.
		if (!_updating.Add(m.Dir)) // already in flight for this mod
		{
			Flash("Already updating that mod…");
			return;
		}

		var entry = m.Catalog;
		// The values are copied before Task.Run so the worker never reads _modsRoot or ModData,
		// which Reload may replace meanwhile.
		string modsRoot = _modsRoot, dir = m.Dir, name = m.Name;
		Flash($"Updating {m.Name} to v{entry.Version}…");

		Task.Run(() =>
		{
			var result = ModUpdater.Install(entry, modsRoot, dir, Report);

			Callable.From(() =>
			{
				// The entry is removed before the validity check so the guard set is cleared even
				// if the window closed.
				_updating.Remove(dir);
				if (!GodotObject.IsInstanceValid(this)) return;
				Flash(result.Message);
				// A successful install triggers Reload, which re-reads the new manifest and starts
				// a fresh catalog fetch.
				if (result.Ok)
					Reload();
				else
					ShowUpdateReport("Couldn't update " + name, result.Message,
						result.Step.Length > 0 ? "Stopped while " + result.Step + "." : "", modsRoot, result.Detail);
			}).CallDeferred();
		});
	}

	/// <summary>
	/// Install calls this from the worker thread. Every toast update is deferred to the main thread
	/// and dropped if the window has been freed.
	/// </summary>
	private void Report(string msg)
	{
		// Called from worker threads — marshal the status line back to the main thread.
		Callable.From(() =>
		{
			if (GodotObject.IsInstanceValid(this))
				Flash(msg);
		}).CallDeferred();
	}

	/// <summary>
	/// Update every first-party mod that has a newer catalog version, one after another.
	/// A failure is recorded in the report and doesn't stop the rest of the batch.
	/// Refuses while another update is running or the game is open.
	/// </summary>
	private void UpdateAll()
	{
		if (_batchUpdating) return;
		// Update all refuses while any single update is in flight. OnUpdateMod refuses while a
		// batch runs, so the two never overlap.
		if (_updating.Count > 0)
		{
			Flash("A mod update is already running — try again when it finishes.");
			return;
		}

		// Targets are snapshotted as tuples so the worker never reads _order, which can be rebuilt
		// while it runs.
		var targets = _order.Where(m => m.UpdateAvailable && m.Catalog is { FirstParty: true })
			.Select(m => (e: m.Catalog, dir: m.Dir, name: m.Name, oldVer: m.Version)).ToList();
		if (targets.Count == 0)
		{
			Flash("No RenriMex mod updates to install.");
			return;
		}
		if (ModLoaderPatcher.IsGameRunning())
		{
			ShowUpdateReport("Close Ascent of Ashes first",
				"The game is running, and a mod folder can't be replaced while it's loaded. Close Ascent of Ashes, then press Update all again.",
				"", "");
			return;
		}

		_batchUpdating = true;
		RefreshUpdateBar();
		// Rows are rebuilt so each ModRow receives the batch flag set just above.
		BuildRows();
		string modsRoot = _modsRoot;

		Task.Run(() =>
		{
			var log = new List<string>();
			int done = 0, failed = 0;
			// Installs run sequentially on one worker. A failure adds a ✗ line and an indented
			// step line, and the loop continues.
			for (int i = 0; i < targets.Count; i++)
			{
				var t = targets[i];
				int n = i + 1;
				Report($"({n}/{targets.Count}) {t.name} — starting…");
				var r = ModUpdater.Install(t.e, modsRoot, t.dir, msg => Report($"({n}/{targets.Count}) {msg}"));
				if (r.Ok)
				{
					done++;
					log.Add($"✓ {t.name}  v{t.oldVer} → v{t.e.Version}");
				}
				else
				{
					failed++;
					log.Add($"✗ {t.name}  v{t.oldVer} — {r.Message}");
					log.Add("   (failed while " + r.Step + ")");
				}
			}

			Callable.From(() =>
			{
				// The flag is cleared before the validity check, so the recheck timer and buttons
				// are not left locked.
				_batchUpdating = false;
				if (!GodotObject.IsInstanceValid(this)) return;
				Reload();
				string summary = failed == 0
					? $"Updated {done} mod(s). Restart Ascent of Ashes for the new versions to take effect."
					: $"Updated {done} of {targets.Count} mod(s) — {failed} failed. The ones that failed are unchanged.";
				Flash(summary);
				ShowUpdateReport(failed == 0 ? "Mods updated" : "Some mods didn't update",
					summary, string.Join("\n", log), modsRoot);
			}).CallDeferred();
		});
	}

	/// <summary>
	/// Modal report card for update results: title, summary, per-line detail (✗ lines
	/// highlighted), the mods folder, and for failures "Copy details" / "Open update log".
	/// </summary>
	private void ShowUpdateReport(string title, string summary, string detail = "",
		string folder = "", string copyExtra = "")
	{
		// A scrim + centered card built in place.
		var scrim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.62f), MouseFilter = Control.MouseFilterEnum.Stop };
		scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(scrim);
		var overlay = new CenterContainer();
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		scrim.AddChild(overlay);
		var panel = new PanelContainer { CustomMinimumSize = new Vector2(660, 0) };
		var style = HubTheme.Card(false);
		style.BorderColor = HubTheme.Accent;
		style.BorderWidthLeft = 5;
		panel.AddThemeStyleboxOverride("panel", style);
		overlay.AddChild(panel);

		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 14);
		panel.AddChild(col);

		var titleLbl = new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		titleLbl.AddThemeFontSizeOverride("font_size", 22);
		titleLbl.AddThemeColorOverride("font_color", HubTheme.Accent);
		col.AddChild(titleLbl);

		var summaryLbl = new Label { Text = summary, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		summaryLbl.AddThemeFontSizeOverride("font_size", 15);
		summaryLbl.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(summaryLbl);

		if (!string.IsNullOrWhiteSpace(detail))
		{
			var detailCol = new VBoxContainer();
			detailCol.AddThemeConstantOverride("separation", 4);
			foreach (var line in detail.Replace("\r", "").Split('\n'))
			{
				var l = new Label { Text = line, AutowrapMode = TextServer.AutowrapMode.WordSmart };
				l.AddThemeFontSizeOverride("font_size", 13);
				l.AddThemeColorOverride("font_color", line.TrimStart().StartsWith("✗") ? HubTheme.Accent : HubTheme.TextMuted);
				detailCol.AddChild(l);
			}
			// More than 12 lines goes in a capped scroll instead of growing the card.
			if (detailCol.GetChildCount(false) > 12)
			{
				var detailScroll = new ScrollContainer { CustomMinimumSize = new Vector2(600, 300), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
				detailScroll.AddChild(detailCol);
				col.AddChild(detailScroll);
			}
			else
			{
				detailCol.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				col.AddChild(detailCol);
			}
		}

		if (folder.Length > 0)
		{
			var folderLbl = new Label { Text = "Mods folder: " + folder, AutowrapMode = TextServer.AutowrapMode.WordSmart };
			folderLbl.AddThemeFontSizeOverride("font_size", 12);
			folderLbl.AddThemeColorOverride("font_color", HubTheme.TextMuted);
			col.AddChild(folderLbl);
		}

		var buttonsRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		buttonsRow.AddThemeConstantOverride("separation", 10);
		col.AddChild(buttonsRow);
		bool closed = false;

		// A failure report gets Copy-details and Open-update-log buttons.
		bool isFailure = detail.Contains('✗') || title.StartsWith("Couldn't") || title.StartsWith("Some");
		if (isFailure)
		{
			var copyBtn = MakeToolButton("Copy details", () =>
			{
				DisplayServer.ClipboardSet(title + "\n" + summary + "\n\n" + detail +
					(folder.Length > 0 ? "\n\nMods folder: " + folder : "") +
					(copyExtra.Length > 0 ? "\n\n" + copyExtra : ""));
				Flash("Copied — paste it to RenriMex support.");
			});
			buttonsRow.AddChild(copyBtn);
			var logBtn = MakeToolButton("Open update log", () =>
			{
				string logPath = ModUpdater.LogPath;
				if (File.Exists(logPath))
					OS.ShellOpen(logPath);
				else if (Directory.Exists(Path.GetDirectoryName(logPath) ?? ""))
					OS.ShellOpen(Path.GetDirectoryName(logPath)!);
			});
			buttonsRow.AddChild(logBtn);
		}

		var okStyle = MakeToolButton("Close", Close, accent: true);
		buttonsRow.AddChild(okStyle);
		// The closed flag makes a second Esc or click after QueueFree a no-op.
		void Close()
		{
			if (closed) return;
			closed = true;
			scrim.QueueFree();
		}
		// Esc closes; the Close button takes the initial focus.
		okStyle.GuiInput += e =>
		{
			if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
				Close();
		};
		okStyle.GrabFocus();
	}

	/// <summary>
	/// Opens the Capabilities panel as a real OS sub-window with its own title bar.
	/// </summary>
	private void OpenResolutionPanel()
	{
		// Already open → just bring it forward rather than stacking duplicates.
		if (IsInstanceValid(_resPanel)) { _resPanel.GrabFocus(); return; }
		GetViewport().GuiEmbedSubwindows = false;
		_resPanel = new ResolutionPanelWindow();
		AddChild(_resPanel);
	}

	// ---------------------------------------------------------------- bulk ops

	private void SetAll(bool enabled)
	{
		if (!enabled)
		{
			// Disable-all that would take down a save-bearing mod needs the same
			// confirmation the single-row path gives.
			var critical = _order.FirstOrDefault(m => m.SaveCritical && !m.SaveCriticalConfirmed && WasEnabledOnDisk(m) && m.Enabled);
			if (critical != null)
			{
				ConfirmSaveCritical(critical, () =>
				{
					// Confirmed: mark it and carry on disabling everything.
					critical.SaveCriticalConfirmed = true;
					// Recursion ends because the confirmed mod no longer matches the filter.
					SetAll(false);
				}, () =>
				{
					// Declined: disable everything but the save-bearing mod.
					foreach (var m in _order)
						if (!ReferenceEquals(m, critical)) m.Enabled = false;
					BuildRows();
					Flash("Disabled all except " + critical.Name + ".");
				});
				return;
			}
		}
		foreach (var m in _order)
		{
			m.Enabled = enabled;
			// Re-enabling clears the confirmation, so a later disable asks again.
			if (enabled) m.SaveCriticalConfirmed = false;
		}
		BuildRows();
		Flash((enabled ? "Enabled" : "Disabled") + " all mods. Save to apply.");
	}

	private void AutoArrange()
	{
		// Topological order over loadAfter/dependencies and loadBefore:
		// Kahn's algorithm with an alphabetical tie-break.
		var ids = _order.Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// ToDictionary throws on two mods whose ids differ only by case. The throw happens before
		// _order is touched, so the list is left as it was.
		var byId = _order.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);

		// adj[a] contains b means "a must come before b".
		var adj = _order.ToDictionary(m => m.Id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
		var indeg = _order.ToDictionary(m => m.Id, _ => 0, StringComparer.OrdinalIgnoreCase);

		void AddEdge(string a, string b)
		{
			// Edges to ids that aren't installed are dropped, and so are self-edges. A missing
			// dependency never holds a mod back and is reported by Validate instead.
			if (!ids.Contains(a) || !ids.Contains(b) || a == b) return;
			// HashSet.Add returns false for a repeated edge, so the in-degree is only bumped once
			// per distinct pair.
			if (adj[a].Add(b)) indeg[b]++;
		}

		foreach (var m in _order)
		{
			foreach (var after in m.After) AddEdge(after, m.Id);   // after → us
			foreach (var before in m.Before) AddEdge(m.Id, before); // us → before
		}

		// Example: C loadAfter A and B loadBefore C. The edges are A→C and B→C, so A and B start
		// with in-degree 0, C with 2. The result is A, B, C.
		var nodes = new List<string>(indeg.Where(kv => kv.Value == 0).Select(kv => kv.Key));
		nodes.Sort(StringComparer.OrdinalIgnoreCase);
		var result = new List<string>();
		while (nodes.Count > 0)
		{
			string n = nodes[0]; nodes.RemoveAt(0);
			result.Add(n);
			foreach (var to in adj[n].OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
			{
				if (--indeg[to] == 0)
				{
					nodes.Add(to);
					// Re-sorting after each release keeps the tie-break alphabetical at every
					// step, not only at the start. This makes the arrangement deterministic for
					// the same manifests.
					nodes.Sort(StringComparer.OrdinalIgnoreCase);
				}
			}
		}

		// Every mod in a cycle keeps a non-zero in-degree and is never emitted. Those mods are
		// appended in their current list order.
		if (result.Count < _order.Count)
		{
			// Cycle — append whatever's left in its existing order, warn.
			foreach (var m in _order) if (!result.Contains(m.Id)) result.Add(m.Id);
			Flash("⚠ Dependency cycle detected — arranged best-effort. Check loadAfter/loadBefore.");
		}
		else
		{
			Flash("Auto-arranged by dependencies. Save to apply.");
		}

		_order.Clear();
		_order.AddRange(result.Select(id => byId[id]));
		BuildRows();
	}

	// ---------------------------------------------------------------- save critical

	/// <summary>
	/// Whether the mod.json on disk has the mod enabled — turning off what was already
	/// off stops nothing. Read from disk since _order's Enabled reflects pending edits.
	/// </summary>
	internal static bool WasEnabledOnDisk(ModData m)
	{
		try
		{
			var j = Json.ParseString(m.RawJson).AsGodotDictionary();
			return GetBool(j, "enabled", true);
		}
		catch { return true; }
	}

	/// <summary>
	/// Warning card shown before disabling a mod that declares saveCritical:true.
	/// `onConfirm` runs only on an explicit "Disable Anyway"; Cancel runs `onCancel`.
	/// </summary>
	internal void ConfirmSaveCritical(ModData m, Action onConfirm, Action onCancel)
	{
		// The author's own sentence when the manifest has one; a generic line otherwise.
		string saveWarning = string.IsNullOrWhiteSpace(m.SaveWarning)
			? "This mod stores data inside your saved games. Disabling it can leave a save referring to content that is no longer present."
			: m.SaveWarning.Trim();
		// Custom scrim + card, same as ShowUpdateReport.
		var scrim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.62f), MouseFilter = Control.MouseFilterEnum.Stop };
		scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(scrim);
		var overlay = new CenterContainer();
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		scrim.AddChild(overlay);
		var panel = new PanelContainer { CustomMinimumSize = new Vector2(620, 0) };
		var style = HubTheme.Card(false);
		style.BorderColor = HubTheme.Accent;
		style.BorderWidthLeft = 5;
		panel.AddThemeStyleboxOverride("panel", style);
		overlay.AddChild(panel);
		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 14);
		panel.AddChild(col);
		var title = new Label { Text = "Critical Warning" };
		title.AddThemeFontSizeOverride("font_size", 26);
		title.AddThemeColorOverride("font_color", HubTheme.Accent);
		col.AddChild(title);
		var lead = new Label { Text = "Disabling this mod will break your save and may result in permanent data loss.\nThis action cannot be safely reversed.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
		lead.AddThemeFontSizeOverride("font_size", 15);
		lead.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(lead);
		if (!string.IsNullOrWhiteSpace(saveWarning))
		{
			var saveLabel = new Label { Text = saveWarning, AutowrapMode = TextServer.AutowrapMode.WordSmart };
			saveLabel.AddThemeFontSizeOverride("font_size", 13);
			saveLabel.AddThemeColorOverride("font_color", HubTheme.TextMuted);
			col.AddChild(saveLabel);
		}
		var ask = new Label { Text = "Do you wish to proceed?", AutowrapMode = TextServer.AutowrapMode.WordSmart };
		ask.AddThemeFontSizeOverride("font_size", 15);
		ask.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(ask);
		var buttonsRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		buttonsRow.AddThemeConstantOverride("separation", 10);
		col.AddChild(buttonsRow);

		// Only the first answer counts; answering closes the card.
		bool answered = false;
		// Answer runs its action once. Esc, Cancel and the confirm button all share the flag, so a
		// double press can't fire both callbacks.
		void Answer(Action act)
		{
			if (answered) return;
			answered = true;
			act();
			scrim.QueueFree();
		}
		// Cancel always runs onCancel, then flashes that the mod stayed enabled.
		void Cancel() => Answer(() =>
		{
			onCancel();
			Flash(m.Name + " left enabled.");
		});
		var cancelBtn = MakeToolButton("Cancel", () => Cancel(), accent: true);   // safe default — keeps the mod enabled
		var proceedBtn = MakeToolButton("Disable Anyway", () => Answer(onConfirm));
		buttonsRow.AddChild(cancelBtn);
		buttonsRow.AddChild(proceedBtn);
		cancelBtn.GrabFocus();
	}

	/// <summary>
	/// Generic confirmation card: heading, lead, optional detail, question, and a
	/// cancel (default, Esc) / confirm button pair.
	/// </summary>
	private void ConfirmInPanel(string heading, string lead, string detail, string ask,
		string confirmText, string cancelText, Action onConfirm, Action onCancel)
	{
		var scrim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.62f), MouseFilter = Control.MouseFilterEnum.Stop };
		scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(scrim);
		var overlay = new CenterContainer();
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		scrim.AddChild(overlay);
		var panel = new PanelContainer { CustomMinimumSize = new Vector2(660, 0) };
		var style = HubTheme.Card(false);
		style.BorderColor = HubTheme.Accent;
		style.BorderWidthLeft = 5;
		panel.AddThemeStyleboxOverride("panel", style);
		overlay.AddChild(panel);
		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 14);
		panel.AddChild(col);

		var headingLbl = new Label { Text = heading, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		headingLbl.AddThemeFontSizeOverride("font_size", 22);
		headingLbl.AddThemeColorOverride("font_color", HubTheme.Accent);
		col.AddChild(headingLbl);

		var leadLbl = new Label { Text = lead, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		leadLbl.AddThemeFontSizeOverride("font_size", 15);
		leadLbl.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(leadLbl);

		if (!string.IsNullOrWhiteSpace(detail))
		{
			var detailLbl = new Label { Text = detail, AutowrapMode = TextServer.AutowrapMode.WordSmart };
			detailLbl.AddThemeFontSizeOverride("font_size", 13);
			detailLbl.AddThemeColorOverride("font_color", HubTheme.TextMuted);
			col.AddChild(detailLbl);
		}

		var askLbl = new Label { Text = ask, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		askLbl.AddThemeFontSizeOverride("font_size", 15);
		askLbl.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		col.AddChild(askLbl);

		var buttonsRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		buttonsRow.AddThemeConstantOverride("separation", 10);
		col.AddChild(buttonsRow);

		bool answered = false;
		void Answer(Action act)
		{
			if (answered) return;
			answered = true;
			act();
			scrim.QueueFree();
		}
		var cancelBtn = MakeToolButton(cancelText, () => Answer(onCancel), accent: true);
		var confirmBtn = MakeToolButton(confirmText, () => Answer(onConfirm));
		buttonsRow.AddChild(cancelBtn);
		buttonsRow.AddChild(confirmBtn);
		// Esc = cancel, from either button.
		Control.GuiInputEventHandler onKey = e =>
		{
			if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
				Answer(onCancel);
		};
		// Esc is handled on both buttons because only the focused control receives GuiInput.
		foreach (var b in new[] { cancelBtn, confirmBtn })
			b.GuiInput += onKey;
		cancelBtn.GrabFocus();
	}

	private void Save()
	{
		// Saving a disable on a save-critical mod asks first, then re-saves with the
		// disable confirmed; declining re-enables the mod.
		var breaking = _order.FirstOrDefault(m => m.SaveCritical && !m.Enabled && !m.SaveCriticalConfirmed && WasEnabledOnDisk(m));
		if (breaking != null)
		{
			// Confirming re-runs Save so any further save-critical mods are checked before
			// ApplySave.
			ConfirmSaveCritical(breaking, () => { breaking.SaveCriticalConfirmed = true; Save(); }, () =>
			{
				// Declining puts the mod back to enabled in the list and saves nothing. The user
				// has to press Save again.
				breaking.Enabled = true;
				BuildRows();
			});
			return;
		}
		ApplySave();
	}

	private void ApplySave()
	{
		int saved = 0;
		for (int i = 0; i < _order.Count; i++)
		{
			var m = _order[i];
			// Saved values are spaced by 10: three mods become 10, 20, 30. The gaps leave room for
			// a hand-edited mod.json to slot between two mods without renumbering the rest.
			m.LoadOrder = (i + 1) * 10;   // list position becomes the saved loadOrder
			try
			{
				// The raw text is rewritten rather than re-serialized, so unknown keys and the
				// author's formatting survive. RawJson is updated only after the write succeeds,
				// which keeps WasEnabledOnDisk matching the file.
				string rewritten = RewriteManifest(m.RawJson, m.Enabled, m.LoadOrder);
				File.WriteAllText(Path.Combine(m.Dir, "mod.json"), rewritten);
				m.RawJson = rewritten;
				saved++;
			}
			catch (Exception ex)
			{
				GD.PrintErr("[ModManager] save " + m.Id + ": " + ex.Message);
			}
		}
		Flash($"Saved {saved} mod(s). Relaunch Ascent of Ashes to apply.");
		BuildRows();
	}

	private void ValidateAll()
	{
		// Reset issues
		foreach (var m in _order) { m.Issues.Clear(); m.ValLevel = ""; }

		var ids = _order.Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var decOwners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		foreach (var m in _order)
		{
			// Malformed XML + decName collection across Decs/
			string decsDir = Path.Combine(m.Dir, "Decs");
			if (Directory.Exists(decsDir))
			{
				foreach (var xmlPath in Directory.GetFiles(decsDir, "*.xml", SearchOption.AllDirectories))
				{
					try
					{
						var doc = new XmlDocument();
						doc.Load(xmlPath);
						var nodes = doc.SelectNodes("//*[@decName]");
						if (nodes != null)
							foreach (XmlNode n in nodes)
							{
								string decName = n.Attributes?["decName"]?.Value;
								// Only enabled mods claim decNames, so a disabled duplicate never
								// raises a conflict. Malformed XML is still reported for disabled
								// mods.
								if (!string.IsNullOrEmpty(decName) && m.Enabled)
								{
									if (!decOwners.TryGetValue(decName, out var owners))
										decOwners[decName] = owners = new List<string>();
									// A mod defining the same decName in several files counts
									// once, so it never conflicts with itself.
									if (!owners.Contains(m.Id)) owners.Add(m.Id);
								}
							}
					}
					catch (Exception ex)
					{
						m.Issues.Add(Path.GetFileName(xmlPath) + ": malformed XML — " + ex.Message);
						// The error level set here survives the final pass. Only mods not already
						// at error are graded warn or valid.
						m.ValLevel = "error";
					}
				}
			}

			// Missing dependencies
			foreach (var dep in m.After.Concat(m.Before).Distinct())
			{
				// Both dependency directions are checked. Ids are compared case-insensitively,
				// matching AutoArrange.
				if (!ids.Contains(dep))
					m.Issues.Add("references a mod that isn't installed: '" + dep + "'");
			}
		}

		// decName conflicts — two+ enabled mods defining the same decName
		foreach (var owners in decOwners.Where(kv => kv.Value.Count > 1))
			foreach (var id in owners.Value)
				_order.First(x => x.Id == id).Issues.Add(
					"decName '" + owners.Key + "' also defined by: " +
					string.Join(", ", owners.Value.Where(x => !x.Equals(id, StringComparison.OrdinalIgnoreCase))));

		int nErr = 0, nWarn = 0, nOk = 0;
		foreach (var kv in _order)
		{
			if (kv.ValLevel == "error") nErr++;
			else if (kv.Issues.Count > 0) { kv.ValLevel = "warn"; nWarn++; }
			else { kv.ValLevel = "valid"; nOk++; }
		}
		BuildRows();
		Flash($"Validated: {nOk} ok · {nWarn} warning(s) · {nErr} error(s). Hover a chip for details.");
	}

	private void SaveLoadOrder()
	{
		var dlg = new FileDialog { FileMode = FileDialog.FileModeEnum.SaveFile, Access = FileDialog.AccessEnum.Filesystem, Title = "Save load order profile", Size = new Vector2I(760, 500) };
		dlg.AddFilter("*.json", "RenriMex load order");
		dlg.CurrentFile = "loadorder.json";
		AddChild(dlg);
		dlg.FileSelected += path =>
		{
			try
			{
				var sb = new StringBuilder();
				sb.Append("{\n  \"format\": \"renrimex-loadorder\",\n  \"mods\": [\n");
				for (int i = 0; i < _order.Count; i++)
				{
					var m = _order[i];
					sb.Append($"    {{ \"id\": \"{m.Id}\", \"order\": {(i + 1) * 10}, \"enabled\": {(m.Enabled ? "true" : "false")} }}");
					sb.Append(i < _order.Count - 1 ? ",\n" : "\n");
				}
				sb.Append("  ]\n}\n");
				File.WriteAllText(path, sb.ToString());
				Flash("Saved load order → " + Path.GetFileName(path));
			}
			catch (Exception ex) { Flash("Save failed: " + ex.Message); }
			dlg.QueueFree();
		};
		dlg.Canceled += () => dlg.QueueFree();
		dlg.PopupCentered();
	}

	private void ImportLoadOrder()
	{
		var dlg = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile, Access = FileDialog.AccessEnum.Filesystem, Title = "Import load order profile", Size = new Vector2I(760, 500) };
		dlg.AddFilter("*.json", "RenriMex load order");
		AddChild(dlg);
		dlg.FileSelected += path =>
		{
			try
			{
				string raw = File.ReadAllText(path);
				var j = Json.ParseString(raw).AsGodotDictionary();
				if (!j.ContainsKey("mods")) { Flash("Not an RenriMex load-order file."); dlg.QueueFree(); return; }

				var orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
				var enabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				int n = 0;
				foreach (var v in j["mods"].AsGodotArray())
				{
					var e = v.AsGodotDictionary();
					string id = GetStr(e, "id", "");
					if (id.Length == 0) continue;
					// A duplicate id in the profile keeps its last position, and an entry without
					// an id is skipped.
					orderIndex[id] = n++;
					if (e.ContainsKey("enabled")) enabled[id] = e["enabled"].AsBool();
				}

				// Mods named in the profile come first in profile order. Unlisted mods follow
				// alphabetically by name.
				_order.Sort((a, b) =>
				{
					bool ai = orderIndex.ContainsKey(a.Id), bi = orderIndex.ContainsKey(b.Id);
					if (ai && bi) return orderIndex[a.Id].CompareTo(orderIndex[b.Id]);
					if (ai) return -1;
					if (bi) return 1;
					return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
				});
				// A save-critical mod that is enabled on disk is never turned off by an import.
				var enabledPatches = new List<(ModData m, bool on)>();
				var sparedCritical = new List<string>();
				foreach (var m in _order)
				{
					if (!enabled.TryGetValue(m.Id, out bool on)) continue;
					// The import leaves a save-critical mod enabled only when it is enabled both
					// in the list and on disk. The order is still applied to it.
					if (!on && m.Enabled && m.SaveCritical && WasEnabledOnDisk(m))
						sparedCritical.Add(m.Name);
					else
						enabledPatches.Add((m, on));
				}
				foreach (var p in enabledPatches)
				{
					p.m.Enabled = p.on;
					// Turning a mod on by import clears any earlier save-critical confirmation.
					if (p.on) p.m.SaveCriticalConfirmed = false;
				}
				// The matched count includes mods whose enabled flag was left untouched.
				int applied = _order.Count(m => orderIndex.ContainsKey(m.Id));
				BuildRows();
				Flash(sparedCritical.Count > 0
					? $"Imported profile: {applied}/{_order.Count} matched. Left {string.Join(", ", sparedCritical)} enabled — a save may depend on it."
					: $"Imported profile: {applied}/{_order.Count} mod(s) matched. Save changes to apply.");
			}
			catch (Exception ex) { Flash("Import failed: " + ex.Message); }
			dlg.QueueFree();
		};
		dlg.Canceled += () => dlg.QueueFree();
		dlg.PopupCentered();
	}

	// ---------------------------------------------------------------- helpers

	private Button MakeToolButton(string text, Action onPressed, bool accent = false)
	{
		var b = new Button { Text = text };
		b.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
		b.AddThemeStyleboxOverride("normal", HubTheme.Chip(accent ? HubTheme.AccentDim : HubTheme.SurfaceRaised));
		b.AddThemeStyleboxOverride("hover", HubTheme.Chip(accent ? HubTheme.Accent : HubTheme.Border));
		b.AddThemeStyleboxOverride("pressed", HubTheme.Chip(HubTheme.AccentDim));
		b.Pressed += onPressed;
		return b;
	}

	/// <summary>
	/// Best-effort "where are the live mods": the default root, the saved root, or the
	/// saved root's "mods" child — whichever has mods first; else an existing folder;
	/// else the default root, created if possible.
	/// </summary>
	private string AutoDetectRoot()
	{
		string def = DefaultModsRoot();
		string saved = LoadSavedRoot();

		// Order matters: the default root beats the saved one when both have mods. Path.Combine on
		// an empty saved root yields "mods" relative to the working directory, which is tried like
		// any other candidate.
		foreach (var c in new[] { def, saved, Path.Combine(saved ?? "", "mods") })
			if (!string.IsNullOrEmpty(c) && HasMods(c)) return c;
		if (Directory.Exists(def)) return def;
		if (Directory.Exists(saved)) return saved;
		// A failed create is ignored. Reload then shows the empty state for a folder that doesn't
		// exist.
		try { Directory.CreateDirectory(def); } catch { }
		return def;
	}

	public static string DefaultModsRoot()
	{
		string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
		if (OperatingSystem.IsLinux())
		{
			// Flatpak Steam keeps its home under ~/.var/app.
			string flatpak = Path.Combine(home, ".var", "app", "com.valvesoftware.Steam");
			string game = ModLoaderPatcher.FindGameDir();
			// A located game dir decides Flatpak by its path. Only when no game is found does the
			// presence of the Flatpak home decide.
			if (game != null ? game.Contains("/.var/app/com.valvesoftware.Steam/") : Directory.Exists(flatpak))
				return Path.Combine(flatpak, ".local", "share", "RenriMexModLoader", "mods");
		}
		return Path.Combine(home, "RenriMexModLoader", "mods");
	}

	private static bool HasMods(string dir)
	{
		try
		{
			// Only immediate subfolders are checked. A folder counts as having mods if at least
			// one child holds a mod.json.
			return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) &&
				Directory.GetDirectories(dir).Any(d => File.Exists(Path.Combine(d, "mod.json")));
		}
		catch { return false; }
	}

	private void OnBrowse()
	{
		var dlg = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenDir, Access = FileDialog.AccessEnum.Filesystem, Title = "Pick your loader's mods folder", Size = new Vector2I(760, 500) };
		AddChild(dlg);
		dlg.DirSelected += dir =>
		{
			_modsRoot = dir;
			if (!_rootForced) SaveRoot(dir);   // env override is session-only, never persisted
			Reload();
			dlg.QueueFree();
		};
		dlg.Canceled += () => dlg.QueueFree();
		dlg.PopupCentered();
	}

	private void Flash(string msg)
	{
		_toast.Text = msg;
		// Each flash starts its own 4-second timer and none are cancelled. An older timer can
		// blank a newer message early.
		GetTree().CreateTimer(4.0).Timeout += () => { if (IsInstanceValid(_toast)) _toast.Text = ""; };
	}

	private static IEnumerable<string> SafeDirs(string root)
	{
		// Folders are enumerated alphabetically, so mods tied on loadOrder keep a stable starting
		// sequence before the name sort.
		try { return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase); }
		catch { return System.Array.Empty<string>(); }
	}

	/// <summary>Parse the loader's log in the temp folder for per-mod load results.</summary>
	private static Dictionary<string, string> ParseStatusFromLog()
	{
		var status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		try
		{
			// The log is read from the OS temp folder, not from the game folder.
			string log = Path.Combine(Path.GetTempPath(), "ashloader.log");
			if (!File.Exists(log)) return status;
			foreach (string line in File.ReadAllLines(log))
			{
				// "mod 'Id': DISABLED", "mod 'Id': passed", and "REJECTED mod 'Id': …".
				var m = Regex.Match(line, @"mod '([^']+)': (DISABLED|passed)");
				if (m.Success) status[m.Groups[1].Value] = m.Groups[2].Value == "DISABLED" ? "disabled" : "ok";
				var m2 = Regex.Match(line, @"REJECTED mod '([^']+)':");
				if (m2.Success) status[m2.Groups[1].Value] = "rejected";
			}
		}
		catch { }
		return status;
	}

	/// <summary>
	/// Rewrite enabled + loadOrder in a manifest's raw JSON, keeping every other
	/// field (and the author's formatting) untouched.
	/// </summary>
	private static string RewriteManifest(string raw, bool enabled, int loadOrder)
	{
		string s = raw;
		// ${1} keeps the key, colon and spacing captured by group 1 and swaps only the number. The
		// braces around 1 stop a loadOrder such as 30 from being read as group 130.
		s = Regex.Replace(s, @"(""loadOrder""\s*:\s*)-?\d+", $"${{1}}{loadOrder}");
		// Only literal true or false is matched. Any other value is left as it stands and isn't
		// re-inserted, because the key is already present.
		s = Regex.Replace(s, @"(""enabled""\s*:\s*)(true|false)", "${1}" + (enabled ? "true" : "false"));
		// If the keys weren't present at all, insert them before the closing brace.
		if (!s.Contains("\"enabled\"")) s = InsertKey(s, "\"enabled\": " + (enabled ? "true" : "false"));
		if (!s.Contains("\"loadOrder\"")) s = InsertKey(s, $"\"loadOrder\": {loadOrder}");
		return s;
	}

	private static string InsertKey(string s, string keyVal)
	{
		// The new member goes before the last closing brace in the text. Text with no brace is
		// returned unchanged, and the caller still writes it.
		int idx = s.LastIndexOf('}');
		if (idx < 0) return s;
		string head = s.Substring(0, idx).TrimEnd();
		// Add a comma only if the object already has members.
		bool empty = head.EndsWith("{");
		// Everything after the last brace is dropped and replaced by a single "}\n". The rest of
		// the file keeps its original layout.
		return head + (empty ? "" : ",") + "\n  " + keyVal + "\n}\n";
	}

	// ---- root persistence ----
	private const string CfgPath = "user://renrimex_hub.cfg";
	private const string CfgSection = "modmanager";
	private const string CfgKey = "mods_root";

	private static string LoadSavedRoot()
	{
		var cfg = new ConfigFile();
		if (cfg.Load(CfgPath) != Error.Ok) return "";
		return cfg.GetValue(CfgSection, CfgKey, "").AsString();
	}

	private static void SaveRoot(string root)
	{
		var cfg = new ConfigFile();
		// Loading first keeps any other sections in the file. A missing file just starts empty.
		cfg.Load(CfgPath); // ok if missing
		cfg.SetValue(CfgSection, CfgKey, root);
		cfg.Save(CfgPath);
	}

	private static string GetStr(Godot.Collections.Dictionary d, string k, string def) =>
		d.ContainsKey(k) ? d[k].AsString() : def;

	private static bool GetBool(Godot.Collections.Dictionary d, string k, bool def) =>
		d.ContainsKey(k) ? d[k].AsBool() : def;

	/// <summary>
	/// Godot's JSON parser returns every number as a double, so it is read as a double and
	/// truncated. For example, 12.7 becomes 12 and -3 stays -3.
	/// </summary>
	private static int GetInt(Godot.Collections.Dictionary d, string k, int def) =>
		d.ContainsKey(k) ? (int)d[k].AsDouble() : def;

	private static List<string> GetList(Godot.Collections.Dictionary d, string k)
	{
		var l = new List<string>();
		// Each element is converted with AsString, so a non-string entry becomes its text form
		// rather than being skipped.
		if (d.ContainsKey(k)) foreach (var v in d[k].AsGodotArray()) l.Add(v.AsString());
		return l;
	}

	// ---------------------------------------------------------------- data model

	public sealed class ModData
	{
		public string Dir = "";
		public string Id = "";
		public string Name = "";
		public string Version = "1.0.0";
		public string RawJson = "";
		public bool Enabled = true;
		public int LoadOrder = 100;
		public List<string> After = new();
		public List<string> Before = new();
		public string LogStatus = "";        // "ok" | "disabled" | "rejected" | "" (not loaded yet)
		public List<string> Issues = new();
		public string ValLevel = "";         // "" | "valid" | "warn" | "error"
		// Auto-updater state.
		public ModCatalog.Entry Catalog;   // latest published info, or null = unknown/not fetched
		public bool UpdateAvailable;
		public bool SaveCritical;              // manifest declares saveCritical:true
		/// <summary>
		/// Reset whenever the mod is re-enabled, so one confirmation never covers a later disable.
		/// </summary>
		public bool SaveCriticalConfirmed;     // user explicitly confirmed, for this pending disable
		public string SaveWarning = "";         // manifest saveWarning sentence, "" = none
	}
}
