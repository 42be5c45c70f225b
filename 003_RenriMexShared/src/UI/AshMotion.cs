using RenriMex.Shared.Core;
using Godot;

namespace RenriMex.Shared.UI;

/// <summary>
/// Interaction motion for RenriMex's Godot shells.
///
/// Static by default, motion a reward. Every interactive button gets a
/// responsive, non-playful response; the layout itself never animates.
///
/// Hover LIFTS (modulate raises above white), press settles between hover and
/// rest. Panels fade in and out through <see cref="FadeIn"/> / <see cref="FadeOut"/>.
///
/// Opt-out is the <see cref="NoMotionMeta"/> meta on a control, in which case its
/// whole subtree is skipped.
/// </summary>
public static class AshMotion
{
    /// <summary>Meta key that exempts a control, and everything under it, from motion.</summary>
    /// <remarks>
    /// Under this meta <see cref="FadeIn"/> and <see cref="FadeOut"/> only set
    /// visibility and start no tween.
    /// </remarks>
    public const string NoMotionMeta = "ash_no_motion";

    /// <summary>Seconds. Short enough that a fast pass across several buttons never
    /// reads as lag.</summary>
    public const double Duration = 0.09;

    /// <summary>Lifted colour level on hover (multiplies the base — 1.0 rests it).</summary>
    private const float HoverLift = 1.4f;
    /// <summary>Colour level while pressed.</summary>
    private const float PressSink = 1.12f;

    /// <summary>
    /// Bind every <see cref="BaseButton"/> under <paramref name="root"/> that does
    /// not have an opt-out. Idempotent — each control is bound once, so this is
    /// safe to call after the tree has changed.
    /// </summary>
    public static int Attach(Node root)
    {
        // A null root binds nothing and hooks no tree, so the count is zero.
        if (root == null)
        {
            return 0;
        }
        int count = 0;
        Walk(root, ref count);
        // Runs after the walk, so buttons already in the tree are counted in the return value and
        // only later additions reach LiveAttachCount.
        AttachLive(root);
        return count;
    }

    /// <summary>Buttons picked up after the scan — diagnostics and tests.</summary>
    public static int LiveAttachCount { get; private set; }

    /// <summary>
    /// Buttons created after the <see cref="Attach"/> walk are picked up through
    /// the tree's node-added signal, so they get the same motion. The tree is
    /// hooked once.
    /// </summary>
    private static void AttachLive(Node root)
    {
        SceneTree tree = root.GetTree();
        if (tree == null)
        {
            return;
        }
        // The meta sits on the SceneTree, not the root, so attaching a second root in the same
        // tree still adds only one NodeAdded handler.
        if (tree.HasMeta(LiveMeta))
        {
            return;
        }
        tree.SetMeta(LiveMeta, true);
        tree.NodeAdded += OnNodeAdded;
    }

    /// <summary>Marks the tree once, so attaching the same root twice cannot double-listen.</summary>
    private const string LiveMeta = "ash_motion_live";

    private static void OnNodeAdded(Node node)
    {
        // Every node added anywhere in the tree passes through here, so non-buttons leave at once.
        if (!(node is BaseButton b))
        {
            return;
        }
        // Walk UP before attaching: the opt-out lives on an ancestor, and a
        // Walk-style descent from the added node can never reach it.
        for (Node p = node; p != null; p = p.GetParent())
        {
            if (p is Control c && c.HasMeta(NoMotionMeta))
            {
                return;
            }
        }
        // AttachButton refuses a button already marked bound, so a button found by both the walk
        // and the signal is bound and counted once.
        if (AttachButton(b))
        {
            LiveAttachCount++;
        }
    }

    private static void Walk(Node node, ref int count)
    {
        // Returning before the children are visited is what exempts the whole subtree, not just
        // this control.
        if (node is Control c && c.HasMeta(NoMotionMeta))
        {
            return;
        }
        if (node is BaseButton b && AttachButton(b))
        {
            count++;
        }
        foreach (Node child in node.GetChildren())
        {
            Walk(child, ref count);
        }
    }

    private static bool AttachButton(BaseButton b)
    {
        // The bound meta is the idempotency guard; without it a second Attach would add a second
        // set of handlers and every hover would start two tweens.
        if (b.HasMeta("ash_motion_bound"))
        {
            return false;
        }
        b.SetMeta("ash_motion_bound", true);

        b.MouseEntered += () => Tween(b, HoverLift);
        b.MouseExited += () => Tween(b, 1f);
        b.ButtonDown += () => Tween(b, PressSink);
        // On release the level goes back to the hover lift while the pointer is still over the
        // button, and to rest (1.0) otherwise.
        b.ButtonUp += () => Tween(b, b.IsHovered() ? HoverLift : 1f);
        return true;
    }

    /// <summary>Duration of a fade, in seconds.</summary>
    public const double FadeDuration = 0.14;

    // Meta key holding the live tween, so a rapid second change replaces the
    // first instead of stacking two tweens fighting over modulate.
    private const string TweenMeta = "ash_motion_tween";

    /// <summary>
    /// Fade a panel IN — modulate:a to 1 over <see cref="FadeDuration"/>. A hidden
    /// panel starts from transparent. Under <c>ash_no_motion</c> it just goes
    /// visible.
    /// </summary>
    public static bool FadeIn(Control c)
    {
        if (c == null || !GodotObject.IsInstanceValid(c) || !c.IsInsideTree())
        {
            return false;
        }
        if (c.HasMeta(NoMotionMeta))
        {
            c.Visible = true;
            // Resets any partial fade, so a control faded out earlier does not come back half
            // transparent.
            c.Modulate = Colors.White;
            return false;
        }
        // A control that is already visible keeps its current alpha and fades up from there, so a
        // fade interrupted halfway continues without a jump.
        if (!c.Visible)
        {
            c.Modulate = new Color(1f, 1f, 1f, 0f);
            c.Visible = true;
        }

        // FadeIn, FadeOut and the button tweens share one meta slot, so a fade cancels a running
        // hover tween on the same control and the other way round.
        KillTween(c);
        Tween tween = c.CreateTween();
        tween.SetTrans(Godot.Tween.TransitionType.Sine).SetEase(Godot.Tween.EaseType.Out);
        tween.TweenProperty(c, "modulate:a", 1f, FadeDuration);
        c.SetMeta(TweenMeta, tween);
        return true;
    }

    /// <summary>
    /// Fade a panel OUT, then hide it at the end. Returns false (and hides at
    /// once) for <c>ash_no_motion</c>.
    /// </summary>
    public static bool FadeOut(Control c)
    {
        if (c == null || !GodotObject.IsInstanceValid(c) || !c.IsInsideTree())
        {
            return false;
        }
        if (c.HasMeta(NoMotionMeta))
        {
            c.Visible = false;
            return false;
        }
        // Already hidden: no tween is started and the result is false, so callers can tell nothing
        // animated.
        if (!c.Visible)
        {
            return false;
        }

        KillTween(c);
        Tween tween = c.CreateTween();
        tween.SetTrans(Godot.Tween.TransitionType.Sine).SetEase(Godot.Tween.EaseType.In);
        tween.TweenProperty(c, "modulate:a", 0f, FadeDuration);
        tween.TweenCallback(Callable.From(() =>
        {
            // The callback runs a fade duration later; the control may have been freed by then.
            if (GodotObject.IsInstanceValid(c))
            {
                c.Visible = false;
            }
        }));
        c.SetMeta(TweenMeta, tween);
        return true;
    }

    /// <summary>
    /// Cross-fade one panel out and another in — the tab/mode crossfade.
    /// `hide` may be invalid/NoMotion (FadeOut handles both).
    /// </summary>
    public static void Swap(Control hide, Control show)
    {
        // Both run in the same frame, so the two panels overlap for FadeDuration (0.14 s) while
        // one fades out and the other in.
        FadeOut(hide);
        FadeIn(show);
    }

    private static void KillTween(Control c)
    {
        // A tween that has finished or been killed may already be invalid, so it is checked before
        // Kill.
        if (c.HasMeta(TweenMeta) && c.GetMeta(TweenMeta).As<Tween>() is Tween t
            && GodotObject.IsInstanceValid(t))
        {
            t.Kill();
        }
    }

    private static void Tween(Control c, float level)
    {
        if (!GodotObject.IsInstanceValid(c) || !c.IsInsideTree())
        {
            return;
        }
        KillTween(c);

        Tween tween = c.CreateTween();
        tween.SetTrans(Godot.Tween.TransitionType.Sine).SetEase(Godot.Tween.EaseType.Out);
        // Alpha is pinned to 1, so a hover tween also ends any partial fade on the button.
        tween.TweenProperty(c, "modulate", new Color(level, level, level, 1f), Duration);
        c.SetMeta(TweenMeta, tween);
    }
}
