using System;
using System.Collections.Generic;
using RenriMex.Shared.Core;
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>
/// Pop a studio card out into its own OS window and back.
///
/// The pane body is reparented into a new window, so one implementation serves
/// whether it is drawn in the main tree or in its own window. Pressing the
/// button again, or closing the window, docks it back where it was.
/// </summary>
public static class AshPopOut
{
    private const string Source = "AshPopOut";

    private sealed class Torn
    {
        public Window Win;
        public Node Home;
        public int Index;
    }

    /// <summary>Live pop-outs, keyed by app + pane, so a second call docks instead of duplicating.</summary>
    private static readonly Dictionary<string, Torn> _torn = new Dictionary<string, Torn>();

    /// <summary>Give a studio card a header action that pops it out into a window.</summary>
    /// <param name="owner">
    /// The Node the new <see cref="Window"/> is added under — any Node in the SAME tree
    /// as the studio, so the window shuts down with the app.
    /// </param>
    public static void Attach(
        Node owner,
        PanelContainer card,
        Control body,
        string title,
        Vector2I size,
        string appName)
    {
        Button btn = AshCard.AddHeaderAction(card, "↗", "Pop " + title + " out into its own window");
        if (btn == null)
        {
            AshLog.Warning(Source, "No header action on the " + title + " card — pop-out unavailable.");
            return;
        }
        Attach(owner, btn, body, title, size, appName);
    }

    /// <summary>Wire an existing button — for cards whose header already carries one.</summary>
    public static void Attach(
        Node owner,
        Button btn,
        Control body,
        string title,
        Vector2I size,
        string appName)
    {
        if (owner == null || btn == null || body == null)
        {
            return;
        }
        // Pop-outs are keyed by app name, title and body, so two cards with the same title in the
        // same app keep separate entries.
        string key = appName + "::" + title + "::" + body.GetInstanceId();
        btn.Pressed += () =>
        {
            // The same button toggles: an entry for the key means the pane is out and the press
            // docks it.
            if (_torn.TryGetValue(key, out Torn t))
            {
                Dock(key, body, t, btn, title);
            }
            else
            {
                Pop(owner, key, body, title, size, appName, btn);
            }
        };
    }

    private static void Pop(
        Node owner,
        string key,
        Control body,
        string title,
        Vector2I size,
        string appName,
        Button btn)
    {
        // A body with no parent has no place to dock back to, so it is not popped out.
        Node home = body.GetParent();
        if (home == null)
        {
            return;
        }
        // The index is taken before removal so Dock can put the pane back at the same position
        // among its siblings.
        int idx = body.GetIndex();

        // Always on top so a pane dragged to a side monitor stays findable.
        // The user can drag it.
        var win = new Window
        {
            Title = appName + " — " + title,
            Size = size,
            Position = DisplayServer.WindowGetPosition(0) + new Vector2I(80, 80),
            AlwaysOnTop = true,
        };

        // Inherit the studio's theme so the pane reads as part of the same tool.
        if (owner is Control oc && oc.Theme != null)
        {
            win.Theme = oc.Theme;
        }

        var t = new Torn { Win = win, Home = home, Index = idx };

        // Closing the window docks the pane back rather than deleting it.
        win.CloseRequested += () =>
        {
            // Dock removes the key before freeing the window, so a close request after docking
            // does nothing.
            if (_torn.ContainsKey(key))
            {
                Dock(key, body, t, btn, title);
            }
        };

        // The window is added to the tree before the body is moved, so the body is only taken from
        // its home once the window exists.
        owner.AddChild(win);

        var host = new PanelContainer();
        host.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        win.AddChild(host);

        home.RemoveChild(body);
        host.AddChild(body);

        // The entry is recorded only after reparenting, so an early return above leaves no stale
        // key that would make the next press try to dock.
        _torn[key] = t;
        btn.Text = "↙";
        btn.TooltipText = "Dock " + title + " back into the window";
        AshLog.Info(Source, title + " popped out into its own window.");
    }

    private static void Dock(string key, Control body, Torn t, Button btn, string title)
    {
        _torn.Remove(key);

        // The body is taken from the window's host container, whatever its parent is at that
        // moment.
        body.GetParent()?.RemoveChild(body);
        t.Home.AddChild(body);
        // The body was just appended, so child count minus one is its own slot; the index is
        // clamped to it in case the home lost children while the pane was out.
        t.Home.MoveChild(body, Math.Min(t.Index, Math.Max(0, t.Home.GetChildCount() - 1)));

        // QueueFree also frees the host PanelContainer; the body has already been moved out, so it
        // survives.
        t.Win.QueueFree();

        btn.Text = "↗";
        btn.TooltipText = "Pop " + title + " out into its own window";
        AshLog.Info(Source, title + " docked back.");
    }
}
