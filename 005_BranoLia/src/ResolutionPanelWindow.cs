/*
 * Shows each capability listed in broker-contracts.json under the mods folder as a card of
 * provider mods, each with an enable switch and priority arrows. _Ready takes the mods folder from
 * a ModManagerWindow parent, builds a status label above an empty body and calls Rebuild. Rebuild
 * reads the disk afresh each time: Contracts for the capabilities, then, per capability, Providers
 * from each mod's mod.json and Overrides from ashloader.overrides.json. Every control writes
 * through OverridesWriter and hands the result to Apply, which sets the status and queues another
 * Rebuild so the cards are read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace BranoLia;

/// <summary>
/// The Mod Manager's "Capabilities" window: the capabilities the loader last reported (<c>broker-contracts.json</c> in
/// the mods folder), the mods that declare they provide each one (their mod.json <c>provides</c>), and the user's
/// overrides — enable or disable a provider, raise or lower its priority, reset a capability — written through
/// <see cref="OverridesWriter"/> for the next game run.
/// </summary>
public partial class ResolutionPanelWindow : Window
{
    /// <summary>
    /// Each arrow press writes the stored priority plus or minus this step.
    /// </summary>
    private const int PriorityStep = 10;
    private string _modsRoot = "";
    private VBoxContainer _body = null!;
    private Label _status = null!;

    public override void _Ready()
    {
        Title = "Capabilities";
        Size = new Vector2I(640, 520);
        CloseRequested += () => QueueFree();
        // With any other parent, _modsRoot stays empty, and the file names below are then resolved
        // against the process's current directory.
        _modsRoot = (GetParent() as ModManagerWindow)?.ModsRoot ?? "";
        var bg = new ColorRect { Color = HubTheme.Bg };
        bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(bg);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(scroll);
        var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(col);
        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _status.AddThemeColorOverride("font_color", HubTheme.TextMuted);
        col.AddChild(_status);
        _body = new VBoxContainer();
        col.AddChild(_body);
        Rebuild();
    }

    /// <summary>
    /// Id is the key matched against mod.json provides and the overrides file; Name, Mode and Unit
    /// only appear in the card header.
    /// </summary>
    private sealed record Capability(string Id, string Name, string Mode, string? Unit);

    /// <summary>
    /// A missing report gives an empty list, which Rebuild shows as "no report yet". Nothing is
    /// caught here, so a missing property makes GetProperty throw KeyNotFoundException out of
    /// Rebuild.
    /// </summary>
    private List<Capability> Contracts()
    {
        string file = Path.Combine(_modsRoot, "broker-contracts.json");
        var list = new List<Capability>();
        if (!File.Exists(file)) return list;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        string ns = doc.RootElement.GetProperty("namespace").GetString() ?? "";
        foreach (var c in doc.RootElement.GetProperty("capabilities").EnumerateArray())
        {
            string name = c.GetProperty("name").GetString() ?? "";
            // Namespace "core", name "fuel" and version 2 give the Id "core:fuel@2". Unit is null
            // whenever the JSON value is not a string.
            list.Add(new Capability($"{ns}:{name}@{c.GetProperty("version").GetInt32()}", name,
                c.GetProperty("mode").GetString() ?? "", c.GetProperty("unit").ValueKind == JsonValueKind.String ? c.GetProperty("unit").GetString() : null));
        }
        return list;
    }

    /// <summary>The mods whose mod.json declares they provide <paramref name="capId"/>.</summary>
    private IEnumerable<string> Providers(string capId)
    {
        // A missing mods folder yields no providers; each subfolder counts as one mod and is
        // skipped when it has no mod.json.
        foreach (var dir in Directory.Exists(_modsRoot) ? Directory.GetDirectories(_modsRoot) : Array.Empty<string>())
        {
            string manifest = Path.Combine(dir, "mod.json");
            if (!File.Exists(manifest)) continue;
            string? id = null; bool provides = false;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() : null;
                // The match ignores case, so a provides entry "Core:Fuel@2" matches "core:fuel@2".
                provides = doc.RootElement.TryGetProperty("provides", out var p) && p.ValueKind == JsonValueKind.Array
                           && p.EnumerateArray().Any(x => string.Equals(x.GetString(), capId, StringComparison.OrdinalIgnoreCase));
            }
            catch (JsonException) { }
            // A mod needs both an id and a matching provides entry; a manifest that fails to parse
            // leaves provides false and is left out.
            if (provides && id != null) yield return id;
        }
    }

    /// <summary>The overrides on disk for one capability: provider → (enabled, effective priority).</summary>
    private Dictionary<string, (bool Enabled, int? Priority)> Overrides(string capId)
    {
        // Keys are compared ordinally, unlike the case-insensitive provides match. When a
        // providerModId appears twice, the later entry wins.
        var map = new Dictionary<string, (bool, int?)>();
        string file = Path.Combine(_modsRoot, "ashloader.overrides.json");
        try
        {
            if (!File.Exists(file)) return map;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            // The capability Id must match the key under "capabilities" exactly, otherwise the
            // capability has no overrides.
            if (!doc.RootElement.TryGetProperty("capabilities", out var caps) || !caps.TryGetProperty(capId, out var list)) return map;
            // Enabled is true unless the entry holds a literal false. A missing or non-numeric
            // effectivePriority gives null, and a fractional one is truncated, so 7.9 gives 7.
            foreach (var e in list.EnumerateArray())
                map[e.GetProperty("providerModId").GetString() ?? ""] = (
                    !e.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.False,
                    e.TryGetProperty("effectivePriority", out var pr) && pr.ValueKind == JsonValueKind.Number ? (int)pr.GetDouble() : null);
        }
        catch (JsonException) { }
        return map;
    }

    private void Rebuild()
    {
        // QueueFree removes the old cards only at the end of the frame, so they sit beside the new
        // cards until then.
        foreach (Node c in _body.GetChildren()) c.QueueFree();
        var caps = Contracts();
        if (caps.Count == 0)
        {
            _status.Text = "No capability report yet — start the game once with the mod loader enabled.";
            return;
        }
        // The hint is written only while the status is empty, so a message set by Apply stays
        // after the deferred rebuild.
        if (_status.Text.Length == 0) _status.Text = "Changes apply the next time the game starts.";
        foreach (var cap in caps)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", HubTheme.Card());
            var rows = new VBoxContainer();
            card.AddChild(rows);
            var head = new HBoxContainer();
            head.AddChild(new Label { Text = $"{cap.Name}  ({cap.Mode}{(cap.Unit != null ? ", " + cap.Unit : "")})", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            var reset = new Button { Text = "Reset", TooltipText = "Forget every override of " + cap.Name };
            // foreach gives each lambda its own cap, so each Reset clears only its own card's
            // capability.
            reset.Pressed += () => Apply(OverridesWriter.ResetCapability(_modsRoot, cap.Id));
            head.AddChild(reset);
            rows.AddChild(head);
            var overrides = Overrides(cap.Id);
            // Override-only ids are appended after the declared providers, so a mod that no longer
            // declares the capability can still be switched or reset. Distinct is ordinal, so
            // "ModA" and "moda" both get a row.
            var providers = Providers(cap.Id).Concat(overrides.Keys).Distinct().ToList();
            if (providers.Count == 0) rows.AddChild(new Label { Text = "No mod provides it: the loader default answers." });
            foreach (var mod in providers)
            {
                // Without an override, o keeps its default of Enabled false and Priority null. The
                // ContainsKey check is what treats such a provider as enabled.
                overrides.TryGetValue(mod, out var o);
                bool enabled = !overrides.ContainsKey(mod) || o.Enabled;
                var row = new HBoxContainer();
                var toggle = new CheckButton { Text = mod, ButtonPressed = enabled, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                // The handler is attached after ButtonPressed is set, so building the row writes
                // nothing; only a user toggle calls SetEnabled.
                toggle.Toggled += on => Apply(OverridesWriter.SetEnabled(_modsRoot, cap.Id, mod, on));
                row.AddChild(toggle);
                row.AddChild(new Label { Text = o.Priority is { } p ? "priority " + p : "declared priority" });
                // Arrows step from the stored priority, or from 0 when none is stored. With
                // nothing stored, ▲ writes 10 and ▼ writes -10, whatever the declared priority;
                // with 30 stored, ▲ writes 40.
                int basePriority = o.Priority ?? 0;
                foreach (var (text, delta) in new[] { ("▲", PriorityStep), ("▼", -PriorityStep) })
                {
                    var b = new Button { Text = text, TooltipText = (delta > 0 ? "Raise " : "Lower ") + mod + "'s priority" };
                    // basePriority is fixed when the row is built. Apply's rebuild makes new
                    // buttons, so the next press starts from the newly stored value.
                    b.Pressed += () => Apply(OverridesWriter.SetPriority(_modsRoot, cap.Id, mod, basePriority + delta));
                    row.AddChild(b);
                }
                rows.AddChild(row);
            }
            _body.AddChild(card);
        }
    }

    private void Apply(OverridesWriter.Result result)
    {
        // Any result other than Committed or GameRunning reports a failed save.
        _status.Text = result switch
        {
            OverridesWriter.Result.Committed => "Saved — applies the next time the game starts.",
            OverridesWriter.Result.GameRunning => "Ascent of Ashes is running and holds the overrides: close the game, then try again.",
            _ => "The change could not be saved.",
        };
        // Rebuild runs deferred, after the pressed or toggled signal that called Apply has
        // returned.
        Callable.From(Rebuild).CallDeferred();
    }
}
