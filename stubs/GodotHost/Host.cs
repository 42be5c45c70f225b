// Stand-in for the Godot engine's own part: it loads a project assembly, creates its autoloads and
// its root node as the engine does from project settings, runs frames until Quit() or a frame
// limit, clicks the buttons named on its command line (the user's clicks), and prints the visible
// controls (the screen) when it ends.
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Godot.Host;

public sealed class Host
{
    public SceneTree Tree { get; }

    public Host(string projectName = "project")
    {
        ProjectSettings.SetSetting("application/config/name", projectName);
        OS.ExecutablePath ??= Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "GodotHost.exe" : "GodotHost");
        Tree = new SceneTree();
    }

    /// <summary>The command line the project sees through OS.GetCmdlineArgs / GetCmdlineUserArgs.</summary>
    public static void SetCommandLine(string[] args) => OS.CmdlineArgs = args;

    /// <summary>Adds a node under the root, as an autoload or the main scene is added.</summary>
    public T Add<T>(T node) where T : Node
    {
        if (string.IsNullOrEmpty(node.Name)) node.Name = node.GetType().Name;
        Tree.Root.AddChild(node);
        return node;
    }

    public bool Quit => Tree.QuitRequested;
    public int ExitCode => Tree.ExitCode;

    /// <summary>Runs <paramref name="count"/> frames (stops early on Quit). Real time passes between frames, as on screen.</summary>
    public void Frames(int count, double frameSeconds = 1.0 / 60)
    {
        for (int i = 0; i < count && !Tree.QuitRequested; i++)
        {
            Tree.Step(frameSeconds);
            if (frameSeconds > 0) Thread.Sleep(TimeSpan.FromSeconds(frameSeconds));
        }
    }

    /// <summary>Runs frames until <paramref name="done"/> holds or Quit, at most <paramref name="maxFrames"/>.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames = 1200)
    {
        for (int i = 0; i < maxFrames && !Tree.QuitRequested; i++)
        {
            if (done()) return true;
            Frames(1);
        }
        return done();
    }

    static bool Shown(Node n)
    {
        for (; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c.Visible) return false;
            if (n is Window w && !w.Visible) return false;
            if (n is CanvasLayer l && !l.Visible) return false;
        }
        return true;
    }

    static string TextOf(Node n) => n switch
    {
        Button b => b.Text,
        Label l => l.Text,
        LinkButton lb => lb.Text,
        Window w => w.Title,
        _ => null,
    };

    /// <summary>The visible buttons whose text is <paramref name="text"/> (exact first, then trimmed of symbols).</summary>
    IEnumerable<BaseButton> ButtonsNamed(string text)
    {
        var all = Tree.Root.SelfAndDescendants().OfType<BaseButton>().Where(Shown).ToList();
        var exact = all.Where(b => TextOf(b) == text).ToList();
        return exact.Count > 0 ? exact : all.Where(b => (TextOf(b) ?? "").Contains(text, StringComparison.Ordinal));
    }

    /// <summary>The user's click on the visible, enabled button showing <paramref name="text"/> (the last one opened).</summary>
    public bool Press(string text)
    {
        var b = ButtonsNamed(text).LastOrDefault(x => !x.Disabled);
        if (b == null) return false;
        SceneTree.Guard(() => b.Click());
        return true;
    }

    /// <summary>The user choosing a path in the open file dialog.</summary>
    public bool Choose(string path)
    {
        var d = Tree.Root.SelfAndDescendants().OfType<FileDialog>().LastOrDefault(Shown);
        if (d == null) return false;
        SceneTree.Guard(() => d.Choose(path));
        return true;
    }

    /// <summary>The user closing the last visible window (its close button).</summary>
    public bool Close()
    {
        var w = Tree.Root.SelfAndDescendants().OfType<Window>().LastOrDefault(x => x != Tree.Root && Shown(x));
        if (w == null) return false;
        SceneTree.Guard(w.RequestClose);
        return true;
    }

    /// <summary>The screen as text: every visible window and control that shows text, indented by depth.</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        void Walk(Node n, int depth)
        {
            if (!Shown(n)) return;
            string text = TextOf(n);
            bool window = n is Window;
            if (window || !string.IsNullOrEmpty(text))
            {
                sb.Append(new string(' ', depth * 2)).Append('[').Append(n.GetClass()).Append(']');
                if (n is BaseButton bb && bb.Disabled) sb.Append(" (disabled)");
                if (n is BaseButton tb && tb.ToggleMode) sb.Append(tb.ButtonPressed ? " (on)" : " (off)");
                if (!string.IsNullOrEmpty(text)) sb.Append(' ').Append(text.Replace("\n", " / "));
                sb.AppendLine();
            }
            foreach (var c in n.AllChildren) Walk(c, window || !string.IsNullOrEmpty(text) ? depth + 1 : depth);
        }
        Walk(Tree.Root, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Loads a project assembly into the default context (its dependencies are probed from its folder) and, when it
    /// holds the engine's init entry (GodotPlugins.Game.Main), calls it as the engine does.
    /// </summary>
    public static Assembly LoadProject(string path)
    {
        string full = Path.GetFullPath(path), dir = Path.GetDirectoryName(full)!;
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            string candidate = Path.Combine(dir, name.Name + ".dll");
            return File.Exists(candidate) ? ctx.LoadFromAssemblyPath(candidate) : null;
        };
        var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(full);
        InitGameAssembly(asm);
        return asm;
    }

    static unsafe bool InitGameAssembly(Assembly asm)
    {
        var init = asm.GetType("GodotPlugins.Game.Main")?.GetMethod("InitializeFromGameProject", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        if (init == null) return false;
        var fn = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, Godot.NativeInterop.godot_bool>)init.MethodHandle.GetFunctionPointer();
        return fn(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) == Godot.NativeInterop.godot_bool.True;
    }
}
