using System;
using System.IO;

namespace RenriMex.Shared.UI;

/// <summary>What an unsaved-project prompt is about to carry out on Save or Discard.</summary>
public enum PendingAction
{
    /// <summary>Nothing is waiting.</summary>
    None,

    /// <summary>Open a project (the chosen path lives on the owning view).</summary>
    Open,

    /// <summary>Start a fresh project.</summary>
    New,

    /// <summary>Leave the tool.</summary>
    Quit,
}

/// <summary>
/// Per-tool session state: the open project's path, the dirty flag behind the
/// window's <c>•</c> title prefix and the unsaved-changes prompt, and the action
/// that prompt is holding. Pure .NET and headless, so it can be unit tested.
/// </summary>
/// <remarks>
/// <para>
/// <b>Marking is signal-agnostic.</b> The view wires its own edit signals to
/// <see cref="MarkDirty"/>; <see cref="Suppressed"/> brackets a programmatic
/// rebuild (populating the UI from a freshly-loaded project) so it cannot mark
/// the session dirty.
/// </para>
/// </remarks>
public sealed class SessionGuard
{
    private readonly string _appName;
    private int _suppress;

    /// <summary>Create a guard whose window title names the given tool.</summary>
    public SessionGuard(string appName = "RenriMex") => _appName = appName;

    /// <summary>True when the in-memory session has unsaved changes.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>The open project's path, or null for an untouched "Untitled".</summary>
    public string CurrentPath { get; private set; }

    /// <summary>What the last unsaved-changes prompt is waiting to carry out.</summary>
    public PendingAction Pending { get; private set; } = PendingAction.None;

    /// <summary>
    /// Raised on a clean↔dirty or path transition so the owning view can repaint
    /// its window title via <see cref="WindowTitle"/>. The guard owns no UI and
    /// constructs no Node, so it stays headless-safe.
    /// </summary>
    public event Action StateChanged;

    /// <summary>Mark the session dirty. No-op while <see cref="Suppressed"/> is held.</summary>
    public void MarkDirty()
    {
        // Once dirty, further edits raise no StateChanged, so the title is repainted once per
        // clean-to-dirty change, not on every keystroke.
        if (_suppress > 0 || IsDirty)
        {
            return;
        }
        IsDirty = true;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Disposable scope that holds the guard suppressed — every <see cref="MarkDirty"/>
    /// inside is dropped. The view holds one while it populates widgets from freshly
    /// loaded content, so that programmatic restore is not mistaken for a user edit.
    /// </summary>
    public IDisposable Suppressed() => new Scope(this);

    /// <summary>Record a successful save: adopt the path and clear dirty.</summary>
    public void MarkSaved(string path)
    {
        // Saved and loaded both raise StateChanged even when nothing changed, so the title is
        // always repainted after either.
        CurrentPath = path;
        IsDirty = false;
        StateChanged?.Invoke();
    }

    /// <summary>Record a load or import: adopt the path and clear dirty.</summary>
    public void MarkLoaded(string path)
    {
        CurrentPath = path;
        IsDirty = false;
        StateChanged?.Invoke();
    }

    /// <summary>Record a reset to a blank project: no path, clean.</summary>
    public void MarkNewProject()
    {
        CurrentPath = null;
        IsDirty = false;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Whether <paramref name="action"/> can proceed without an unsaved-changes
    /// prompt. Always true while clean. While dirty, it records
    /// <paramref name="action"/> as <see cref="Pending"/> and returns false;
    /// cancelling leaves the session fully intact because nothing is destructive
    /// before <see cref="ResolvePending"/>.
    /// </summary>
    public bool CanProceed(PendingAction action)
    {
        if (!IsDirty)
        {
            return true;
        }
        // Each dirty call replaces Pending, so only the most recent action asked for is held.
        Pending = action;
        return false;
    }

    /// <summary>Take the pending action and clear it — called from each prompt's Save and Discard exits.</summary>
    public PendingAction ResolvePending()
    {
        PendingAction a = Pending;
        // Reading Pending clears it, so a second ResolvePending returns None and the action is
        // carried out once.
        Pending = PendingAction.None;
        return a;
    }

    /// <summary>
    /// Drop a pending prompt without acting — called from each prompt's cancel
    /// path. The window title still shows the unsaved dot, so cancel visibly leaves
    /// the session unsaved.
    /// </summary>
    public void CancelPending() => Pending = PendingAction.None;

    /// <summary>
    /// The canonical window title:
    /// <c>{•} {filename | "Untitled"} — {AppName}</c>, with the filename stem and
    /// the dot driven by <see cref="IsDirty"/>.
    /// </summary>
    public string WindowTitle()
    {
        // A path is shown by its stem only. Example: "/work/level3.ashp" gives "level3", so the
        // title reads "• level3 — RenriMex" while dirty.
        string name = CurrentPath == null ? "Untitled" : Path.GetFileNameWithoutExtension(CurrentPath);
        string dot = IsDirty ? "• " : "";
        return dot + name + " — " + _appName;
    }

    private sealed class Scope : IDisposable
    {
        private readonly SessionGuard _guard;
        private bool _disposed;

        public Scope(SessionGuard guard)
        {
            _guard = guard;
            // A counter rather than a flag, so nested Suppressed scopes work; MarkDirty stays off
            // until the outermost scope is disposed.
            _guard._suppress++;
        }

        public void Dispose()
        {
            // A second Dispose is ignored, so the counter cannot be decremented twice and go
            // negative.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _guard._suppress--;
        }
    }
}
