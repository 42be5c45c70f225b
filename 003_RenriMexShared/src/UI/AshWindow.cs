using System;
using RenriMex.Shared.Core;
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>
/// Window sizing for the RenriMex tool family: fit the host window's minimum
/// width to its measured content, and collapse a toolbar to its icon-only form.
/// </summary>
public static class AshWindow
{
    /// <summary>Slack for button padding/spacing the toolbar's own minimum size does not report.</summary>
    public const int Slack = 24;

    /// <summary>
    /// The reference configuration: a full-HD display. A content floor wider than
    /// this cannot be shown correctly on target hardware at ANY window size — that
    /// is a content bug, and the response is to warn loudly and point at the
    /// widest node.
    /// </summary>
    public const int ReferenceWidth = 1920;

    /// <summary>
    /// A floor below this is a node that kept only its own INTERNAL minimum and is
    /// squeezing instead of wrapping — the culprit to point at, not the root.
    /// </summary>
    public const int MinPlausibleWidth = 640;

    /// <summary>
    /// The content floor exceeds the reference display, so no window size can
    /// satisfy it: the node that set it, the floor, and the warning text.
    /// </summary>
    public static event Action<string, int, string> ContentFloorExceeded;

    /// <summary>
    /// Set the host window's minimum width to the content's measured minimum, so
    /// the actions are never scrolled off and never drawn clipped.
    ///
    /// <b>One-shot and deferred</b>, after the first layout pass — a <c>Container</c>'s
    /// combined minimum size does not settle synchronously on first add.
    /// Deliberately NOT a per-resize guard: that would drag the window back up
    /// whenever the user shrinks it.
    /// </summary>
    public static void FitToToolbar(Node host, Control toolbar)
    {
        if (host == null || toolbar == null)
        {
            return;
        }
        if (!host.IsInsideTree())
        {
            return;
        }
        // A zero-second timer fires on a later frame, after the first layout pass, which is when
        // the container minimum sizes have settled.
        host.GetTree().CreateTimer(0).Timeout += () => Apply(host, toolbar);
    }

    private static void Apply(Node host, Control toolbar)
    {
        // The timer callback runs a frame later; either node may have been freed in between.
        if (!GodotObject.IsInstanceValid(host) || !GodotObject.IsInstanceValid(toolbar))
        {
            return;
        }
        if (!host.IsInsideTree())
        {
            return;
        }
        Window win = host.GetWindow();
        if (win == null)
        {
            return;
        }

        (int Width, string Node) measured = ContentFloor(host);
        int floor = measured.Width;
        string culprit = measured.Node;

        int need = floor + Slack;
        // A floor of zero (nothing measured) gives need == Slack, and then the window is not
        // touched.
        if (need <= Slack)
        {
            return; // nothing measured besides the slack — leave the window alone
        }

        // A floor wider than the reference display cannot be satisfied by any
        // window size: warn loudly and name the widest node.
        if (floor > ReferenceWidth)
        {
            string warning =
                $"AshWindow: content floor {floor}px exceeds the {ReferenceWidth}px reference " +
                $"display — this tool cannot be shown correctly on a full-HD screen at any window " +
                $"size. Widest node on the critical chain: {culprit}. Fix the CONTENT (collapsible " +
                $"or narrower panes); no window size can satisfy this.";
            GD.PushWarning(warning);
            GD.Print("ASHWINDOW_REFUSE floor=" + floor + " ref=" + ReferenceWidth + " culprit=" + culprit);
            ContentFloorExceeded?.Invoke(culprit, floor, warning);
        }

        // Never grow the window past the usable screen width.
        int screenw = DisplayServer.ScreenGetUsableRect(
            DisplayServer.WindowGetCurrentScreen()).Size.X;
        // A usable width of 0 means the screen was not reported, so no clamp is applied. Example:
        // floor 2000 gives need 2024; on a 1920 px screen need becomes 1920.
        if (screenw > 0 && need > screenw)
        {
            GD.Print($"ASHWINDOW_CLAMP need={need} screen={screenw} culprit={culprit}");
            need = screenw;
        }

        // Both minimum and size only grow, so a window the user has already made wider keeps its
        // width.
        if (win.MinSize.X < need)
        {
            win.MinSize = new Vector2I(need, win.MinSize.Y);
        }
        if (win.Size.X < need)
        {
            win.Size = new Vector2I(need, win.Size.Y);
        }

        GD.Print(
            $"ASHWINDOW toolbar={Mathf.CeilToInt(toolbar.GetCombinedMinimumSize().X)} " +
            $"floor={floor} culprit={culprit} need={need} screen={screenw} " +
            $"minsize={win.MinSize.X} size={win.Size.X}");
    }

    /// <summary>
    /// MEASURED, not guessed: the width a node CAN render at without clipping or
    /// forcing a scrollbar — its own combined minimum, following the widest of its
    /// DIRECT children (one level at a time, so a control is not counted again
    /// through each of its wrapper containers) — at every level from
    /// <paramref name="root"/> down. The WIDEST node on that chain IS the floor,
    /// and it is returned by name with it.
    /// </summary>
    public static (int Width, string Node) ContentFloor(Node root)
    {
        float floor = 0f;
        string culprit = "(none)";
        Node node = root;
        // At most 32 levels are followed, so a deep or odd tree cannot make the measurement
        // unbounded.
        for (int i = 0; node != null && i < 32; i++)
        {
            if (node is Control cnode)
            {
                float w = cnode.GetCombinedMinimumSize().X;
                // With >=, a tie goes to the deeper node, so the culprit named is the innermost
                // node that sets the floor.
                if (w >= floor)
                {
                    floor = w;
                    culprit = $"{node.GetType().Name}:{node.Name}";
                }
            }
            Node widest = null;
            float widestw = -1f;
            foreach (Node child in node.GetChildren())
            {
                if (child is Control cc)
                {
                    float w = cc.GetCombinedMinimumSize().X;
                    // Only the widest direct child is followed; narrower siblings and their
                    // subtrees are never measured.
                    if (w > widestw)
                    {
                        widestw = w;
                        widest = child;
                    }
                }
            }
            // A leaf, or one whose Control children all measure zero, ends the chain.
            if (widest == null || widestw <= 0f)
            {
                break;
            }
            node = widest;
        }
        return (Mathf.CeilToInt(floor), culprit);
    }

    /// <summary>
    /// Squeeze the toolbar toward its icon-only form by emptying button texts that
    /// also have an icon. Returns true when the minimum width dropped.
    /// </summary>
    public static bool Collapse(Control toolbar)
    {
        if (toolbar == null)
        {
            return false;
        }
        float before = toolbar.GetCombinedMinimumSize().X;
        CollapseInto(toolbar);
        // The minimum is refreshed before it is measured again, otherwise 'after' could read the
        // stale width.
        toolbar.UpdateMinimumSize();
        float after = toolbar.GetCombinedMinimumSize().X;
        return after < before;
    }

    private static void CollapseInto(Node n)
    {
        foreach (Node child in n.GetChildren())
        {
            // Exactly Button — subclasses keep their text.
            if (child.GetType() == typeof(Button) && child is Button b
                && b.Icon != null && !string.IsNullOrEmpty(b.Text))
            {
                // The full text is kept in meta, and the tooltip is filled only when empty, so the
                // label stays reachable on hover.
                b.SetMeta("ash_full_text", b.Text);
                if (string.IsNullOrEmpty(b.TooltipText))
                {
                    b.TooltipText = b.Text;
                }
                b.Text = "";
                b.UpdateMinimumSize(); // re-read, not the stale pre-collapse size
            }
            CollapseInto(child);
        }
    }
}
