/*
 * Builds one horizontal row of controls for a single mod and connects them to callbacks supplied
 * by the owning window. The constructor reads the mod record once to lay out the labels and chips.
 * The toggle, update and arrow buttons either write back to that record or call onDirty, onMove,
 * onUpdate or onConfirmDisable. Drag-and-drop is a second way to reorder: a dragged row offers its
 * mod id as the drag data, and the row it lands on passes the dragged id and its own id to the
 * reorder callback. StatusChip chooses the validity label, and the validation level takes priority
 * over the loader's last-launch verdict.
 */
using System;
using System.Linq;
using Godot;

namespace BranoLia;

/// <summary>One loaded mod row: drag handle · position · enable toggle · name + id/ver/order · save-critical ⚠ ·
/// validity chip · ▲/▼ reorder. Drag-and-drop onto another row reorders too (alternative to the arrows).</summary>
public partial class ModRow : PanelContainer {
    /// <summary>
    /// The mod record this row displays; the enable toggle writes Enabled and SaveCriticalConfirmed
    /// on it.
    /// </summary>
    private readonly ModManagerWindow.ModData _m;
    /// <summary>
    /// Stored because _DropData runs long after the constructor; it receives the dragged mod id
    /// first and this row's mod id second.
    /// </summary>
    private readonly Action<string, string> _onReorder;
    /// <summary>
    /// position is only displayed; real reordering goes through onMove or onReorder. busy only
    /// affects the Update button.
    /// </summary>
    public ModRow(ModManagerWindow.ModData m, int position,
        Action<string,string> onReorder, Action<string,int> onMove, Action onDirty, Action<ModManagerWindow.ModData> onUpdate,
        Action<ModManagerWindow.ModData, Action, Action> onConfirmDisable, bool busy = false) { _m = m; _onReorder = onReorder;
        AddThemeStyleboxOverride("panel", HubTheme.Card());
        // The move cursor over the whole row hints that the row can be dragged onto another row.
        MouseDefaultCursorShape = Control.CursorShape.Move;

        var top = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        top.AddThemeConstantOverride("separation", 12);
        AddChild(top);
        var grip = new Label { Text = "≡", TooltipText = "Drag to reorder" };
        grip.AddThemeFontSizeOverride("font_size", 22); grip.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        top.AddChild(grip);
        var pos = new Label { Text = position.ToString(), CustomMinimumSize = new Vector2(26, 0), HorizontalAlignment = HorizontalAlignment.Right };
        pos.AddThemeColorOverride("font_color", HubTheme.TextMuted); top.AddChild(pos);

        // A small enable toggle beside the position number; clicking it flips the mod on/off.
        var enabled = new Button { ToggleMode = true, ButtonPressed = _m.Enabled,
            CustomMinimumSize = new Vector2(19, 19), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            TooltipText = _m.SaveCritical ? "Enabled.\n\n⚠ This mod stores data inside your saved games — disabling it may stop an\nexisting save from loading." : "Enabled" };
        // Text and colours depend on ButtonPressed, so this must run after every state change. The
        // same new box is applied to normal, hover and pressed so the toggle looks identical
        // whatever the mouse is doing.
        void styleToggle() {
            enabled.Text = enabled.ButtonPressed ? "✓" : " ";
            var b = new StyleBoxFlat { BgColor = enabled.ButtonPressed ? HubTheme.AccentDim : HubTheme.Surface,
                BorderColor = enabled.ButtonPressed ? HubTheme.Accent : HubTheme.Border };
            b.SetBorderWidthAll(1); b.SetCornerRadiusAll(4); b.SetContentMarginAll(0);
            enabled.AddThemeStyleboxOverride("normal", b);
            enabled.AddThemeStyleboxOverride("hover", b);
            enabled.AddThemeStyleboxOverride("pressed", b);
            enabled.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
            enabled.AddThemeFontSizeOverride("font_size", 12);
        }
        styleToggle();
        // This restyling handler is attached before the enable/disable handler, so it runs on
        // every toggle.
        enabled.Toggled += _ => styleToggle();
        // Disabling a save-critical mod asks first instead of silently flipping the checkbox.
        void actuallyDisable() {
            _m.SaveCriticalConfirmed = true; _m.Enabled = false;
            onDirty();
        }
        // Re-enabling clears SaveCriticalConfirmed, so a later disable asks again. Any other
        // change sets Enabled and marks the list dirty.
        enabled.Toggled += on => {
            // A prompt appears only when all four hold: turning off, the mod is save-critical, not
            // yet confirmed, and WasEnabledOnDisk is true. On confirm, actuallyDisable commits the
            // change. On cancel, the toggle is restored with SetPressedNoSignal so this handler
            // does not fire again, and styleToggle is then called by hand.
            if (!on && _m.SaveCritical && !_m.SaveCriticalConfirmed && ModManagerWindow.WasEnabledOnDisk(_m)) onConfirmDisable(_m, actuallyDisable, () => { _m.Enabled = true; enabled.SetPressedNoSignal(true); styleToggle(); });
            else { if (on) _m.SaveCriticalConfirmed = false; _m.Enabled = on; onDirty(); }
        };
        top.AddChild(enabled);

        var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var l = new Label { Text = _m.Name }; l.AddThemeFontSizeOverride("font_size", 17); l.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        info.AddChild(l);
        // For example, id foo, version 1.2 and After [a, b] gives "foo  ·  v1.2  ·  after: a, b".
        // The after part is dropped when After is empty.
        var sub = new Label { Text = $"{_m.Id}  ·  v{_m.Version}" + (_m.After.Count > 0 ? "  ·  after: " + string.Join(", ", _m.After) : "") };
        sub.AddThemeFontSizeOverride("font_size", 12); sub.AddThemeColorOverride("font_color", HubTheme.TextMuted); info.AddChild(sub);
        top.AddChild(info);

        // Save-critical ⚠ badge, styled as a chip like the other statuses.
        if (_m.SaveCritical) {
            var warn = new Label { Text = "⚠ Save-critical" };
            warn.AddThemeFontSizeOverride("font_size", 12); warn.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
            warn.AddThemeStyleboxOverride("normal", HubTheme.Chip(Color.FromHtml("#b9892f")));
            // Explain why: the mod affects existing saves.
            warn.TooltipText = string.IsNullOrWhiteSpace(_m.SaveWarning)
                ? "This mod stores things inside your saved games. Turning it off may stop an existing save loading."
                : _m.SaveWarning;
            top.AddChild(warn);
        }

        // Validity chip.
        var (chipTxt, chipCol) = StatusChip(_m);
        var chip = new Label { Text = chipTxt };
        chip.AddThemeFontSizeOverride("font_size", 12); chip.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        chip.AddThemeStyleboxOverride("normal", HubTheme.Chip(chipCol));
        // The tooltip is set only when there are issues, with one issue per line.
        if (_m.Issues.Count > 0) chip.TooltipText = string.Join("\n", _m.Issues);
        top.AddChild(chip);

        // Update available — a newer version is in the catalog. A first-party mod can be updated here;
        // a third-party mod gets a link to its page instead of being installed automatically.
        if (_m.UpdateAvailable && _m.Catalog != null) {
            var upd = new Label { Text = "Update available" };
            upd.AddThemeFontSizeOverride("font_size", 12);
            upd.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
            upd.AddThemeStyleboxOverride("normal", HubTheme.Chip(Color.FromHtml("#b9892f")));
            upd.TooltipText = $"v{_m.Version} installed · v{_m.Catalog.Version} available";
            top.AddChild(upd);
            if (_m.Catalog.FirstParty) {
                var up = new Button {
                    Text = "Update",
                    Disabled = busy,
                    // Block the per-row click while an Update all batch runs.
                    TooltipText = busy ? "An Update all is running — this mod is in the queue." : $"Update {_m.Name} to v{_m.Catalog.Version} from renrimex.dev."
                };
                up.Pressed += () => onUpdate(_m);
                top.AddChild(up);
            } else {
                var get = new Button { Text = "Get it ↗", TooltipText = $"Third-party mod — get the update from its RenriMex page. We don't auto-install other authors' code, so we're never a channel for someone else's bug or malware." };
                // Opens the catalog page when it is non-empty; otherwise it opens the address
                // FeedClient builds from the general mods path.
                get.Pressed += () => OS.ShellOpen(_m.Catalog.Page.Length > 0 ? _m.Catalog.Page : FeedClient.Address("https://renrimex.dev/mods/"));
                top.AddChild(get);
            }
        }
        // When the loader rejected this mod, offer a link to download the current signed version.
        if (_m.LogStatus == "rejected") {
            var dl = new Button { Text = "⤓ Re-download", TooltipText = "This mod isn't signed by RenriMex, so the loader blocked it. Re-download the signed version from renrimex.dev (your save is safe — these mods add no content)." };
            dl.Pressed += () => OS.ShellOpen(FeedClient.Address("https://renrimex.dev/mods/"));
            top.AddChild(dl);
        }

        // The arrows send -1 for up and +1 for down; the window's onMove is responsible for
        // handling the first and last rows.
        var up2 = new Button { Text = "▲", TooltipText = "Move up" }; up2.Pressed += () => onMove(_m.Id, -1); top.AddChild(up2);
        var dn = new Button { Text = "▼", TooltipText = "Move down" }; dn.Pressed += () => onMove(_m.Id, 1); top.AddChild(dn);
    }

    /// <summary>
    /// Returns the chip text and colour. ValLevel is checked first: for example, ValLevel "warn"
    /// with LogStatus "rejected" still gives "Warnings". Only when ValLevel matches none of the
    /// three cases does the loader's verdict apply.
    /// </summary>
    private static (string, Color) StatusChip(ModManagerWindow.ModData m) {
        switch (m.ValLevel) {
            case "error": return ("Invalid", HubTheme.Accent);
            case "warn":  return ("Warnings", Color.FromHtml("#b9892f"));
            case "valid": return ("Valid", Color.FromHtml("#2f7a3a"));
        }
        // Otherwise the loader's verdict from the last launch decides.
        if (m.LogStatus == "rejected") return ("⚠ Unsigned", HubTheme.Accent);
        // A mod the user switched off shows Disabled even if the loader auto-disabled it or loaded
        // it last launch; only rejected ranks higher.
        if (!m.Enabled) return ("Disabled", HubTheme.AccentDim);
        if (m.LogStatus == "disabled") return ("Auto-disabled", HubTheme.Accent);
        if (m.LogStatus == "ok")       return ("Loaded", Color.FromHtml("#2f7a3a"));  // proven loaded last launch
        return ("Enabled", HubTheme.Surface);
    }

    // ── Drag-and-drop reorder -------------------------------------------------
    // Provide the mod id with a drag preview, and accept only string data on drop.
    public override Variant _GetDragData(Vector2 atPosition)
    {
        var preview = new PanelContainer(); preview.AddThemeStyleboxOverride("panel", HubTheme.Chip(HubTheme.AccentDim));
        var pl = new Label { Text = "≡  " + _m.Name }; pl.AddThemeColorOverride("font_color", HubTheme.TextPrimary);
        preview.AddChild(pl);
        SetDragPreview(preview);
        // The mod id is returned as a string Variant, which is the type _CanDropData accepts.
        return _m.Id;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Any string drag is accepted here; _DropData filters out empty ids and drops onto the
        // same row.
        return data.VariantType == Variant.Type.String;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var fromId = data.AsString();
        // Dropping a row onto itself or with an empty id does nothing, so onReorder only ever
        // receives two different ids.
        if (!string.IsNullOrEmpty(fromId) && fromId != _m.Id) _onReorder(fromId, _m.Id);
    }
}
