// Stand-in for the Godot engine (GodotSharp): objects, the node tree, the scene tree's main loop
// (frames, deferred calls, timers, tweens), viewports and windows. Plain: nodes keep their
// children, properties keep their values, signals are C# events the engine side raises, and an
// exception project code lets out is printed as an error and the run goes on.
using System.Collections.Concurrent;
using System.Reflection;

namespace Godot
{
    public partial class GodotObject : IDisposable
    {
        readonly Dictionary<string, Variant> _meta = new();
        internal bool Freed;
        static ulong s_lastInstanceId;
        readonly ulong _instanceId = Interlocked.Increment(ref s_lastInstanceId);

        public GodotObject() { }

        public ulong GetInstanceId() => _instanceId;

        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

        public void SetMeta(StringName name, Variant value) => _meta[name] = value;
        public Variant GetMeta(StringName name, Variant @default = default) => _meta.TryGetValue(name, out var v) ? v : @default;
        public bool HasMeta(StringName name) => _meta.ContainsKey(name);

        /// <summary>The engine class this object is an instance of (the nearest GodotSharp type).</summary>
        public string GetClass()
        {
            var t = GetType();
            while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType;
            return t.Name;
        }

        public bool IsClass(string @class)
        {
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                if (t.Assembly == typeof(GodotObject).Assembly && t.Name == @class) return true;
            return false;
        }

        static string Norm(string s) => s.Replace("_", "").ToLowerInvariant();

        /// <summary>Raises the C# event behind a signal ("pressed" raises <c>Pressed</c>).</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(f => typeof(Delegate).IsAssignableFrom(f.FieldType) && Norm(f.Name) == Norm(signal));
                if (f == null) continue;
                if (f.GetValue(this) is Delegate d)
                {
                    var ps = d.Method.GetParameters();
                    var conv = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++) conv[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : null;
                    foreach (var one in d.GetInvocationList()) SceneTree.Guard(() => one.DynamicInvoke(conv));
                }
                return Error.Ok;
            }
            return Error.Unavailable;
        }

        PropertyInfo Prop(string name) => GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(p => Norm(p.Name) == Norm(name));

        public void Set(StringName property, Variant value)
        {
            var p = Prop(property);
            if (p?.CanWrite == true) p.SetValue(this, value.ConvertTo(p.PropertyType));
        }

        public Variant Get(StringName property) => Prop(property) is { } p ? Variant.From(p.GetValue(this)) : default;

        public void SetDeferred(StringName property, Variant value) => SceneTree.Defer(() => { if (!Freed) Set(property, value); });

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            SceneTree.Defer(() =>
            {
                var m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => Norm(x.Name) == Norm(method));
                m?.Invoke(this, m.GetParameters().Select((p, i) => i < args.Length ? args[i].ConvertTo(p.ParameterType) : null).ToArray());
            });
            return default;
        }

        /// <summary>Calls a method by its engine name ("append_from_file" calls <c>AppendFromFile</c>); missing trailing arguments take their defaults.</summary>
        public Variant Call(StringName method, params Variant[] args)
        {
            // If no method matches, this throws. The engine instead prints an error and returns a
            // nil Variant.
            var m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(x => Norm(x.Name) == Norm(method) && x.GetParameters().Length >= args.Length)
                ?? throw new MissingMethodException(GetClass(), method);
            var ps = m.GetParameters();
            var conv = ps.Select((p, i) => i < args.Length ? args[i].ConvertTo(p.ParameterType) : p.DefaultValue).ToArray();
            return Variant.From(m.Invoke(this, conv));
        }

        public virtual void Free() => Freed = true;

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public partial class PropertyName { }
        public partial class SignalName { }
    }

    public partial class RefCounted : GodotObject { }

    /// <summary>The engine's class registry: engine class names ("GLTFDocument") map to this assembly's types.</summary>
    public static partial class ClassDB
    {
        /// <summary>
        /// Class names match here without regard to case, unlike the engine's ClassDB, where the
        /// name must match exactly.
        /// </summary>
        static Type Find(string name) => typeof(GodotObject).Assembly.GetTypes()
            .FirstOrDefault(t => typeof(GodotObject).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        public static bool ClassExists(StringName @class) => Find(@class) != null;
        public static Variant Instantiate(StringName @class) => Find(@class) is { } t ? Variant.From(Activator.CreateInstance(t)) : default;
    }

    public partial class Resource : RefCounted
    {
        public string ResourceName { get; set; } = "";
        public string ResourcePath { get; set; } = "";
        /// <summary>
        /// The copy shares every object this resource refers to, and subresources is ignored. The
        /// engine duplicates sub-resources when that flag is true.
        /// </summary>
        public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    }

    public partial class MainLoop : GodotObject { }

    public partial class Node : GodotObject
    {
        public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

        readonly List<Node> _children = new();
        Node _parent;
        SceneTree _tree;
        bool _readyDone;
        bool _internal;
        StringName _name = "";
        static int _autoName;

        public event Action Ready;
        public event Action TreeEntered;
        public event Action TreeExiting;

        public StringName Name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public Node Owner { get; set; }
        public string SceneFilePath { get; set; } = "";

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }

        /// <summary>
        /// forceReadableName is ignored here. A clashing name always gets a counter appended,
        /// whereas the engine uses the flag to choose a readable name.
        /// </summary>
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (node._parent != null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            node._internal = @internal != InternalMode.Disabled;
            if (node._name.IsEmpty) node._name = $"@{node.GetClass()}@{Interlocked.Increment(ref _autoName)}";
            if (_children.Any(c => c._name == node._name)) node._name = $"{node._name}{Interlocked.Increment(ref _autoName)}";
            node._parent = this;
            _children.Add(node);
            if (_tree != null) node.Enter(_tree);
        }

        void Enter(SceneTree tree)
        {
            _tree = tree;
            SceneTree.Guard(() => { _EnterTree(); TreeEntered?.Invoke(); });
            tree.OnNodeAdded(this);
            foreach (var c in _children.ToList()) if (c._parent == this) c.Enter(tree);
            if (!_readyDone && _tree != null)
            {
                _readyDone = true;
                SceneTree.Guard(() => { _Ready(); Ready?.Invoke(); });
            }
        }

        void Exit()
        {
            foreach (var c in _children.ToList()) c.Exit();
            TreeExiting?.Invoke();
            _ExitTree();
            _tree = null;
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) return;
            _children.Remove(node);
            node._parent = null;
            if (node._tree != null) node.Exit();
        }

        public Node GetParent() => _parent;
        public SceneTree GetTree() => _tree;
        public bool IsInsideTree() => _tree != null;

        public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) =>
            new(_children.Where(c => includeInternal || !c._internal));

        public int GetChildCount(bool includeInternal = false) => _children.Count(c => includeInternal || !c._internal);

        public Node GetChild(int idx, bool includeInternal = false)
        {
            var list = _children.Where(c => includeInternal || !c._internal).ToList();
            if (idx < 0) idx += list.Count;
            return idx >= 0 && idx < list.Count ? list[idx] : null;
        }

        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx, includeInternal) as T;

        public int GetIndex(bool includeInternal = false) =>
            _parent == null ? -1 : _parent._children.Where(c => includeInternal || !c._internal).ToList().IndexOf(this);

        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode?._parent != this) return;
            _children.Remove(childNode);
            if (toIndex < 0) toIndex += _children.Count + 1;
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        }

        /// <summary>
        /// Unlike the engine, this has no "%" unique-name lookup and no ":property" subpath. Such a
        /// part is only ever compared against a plain child name.
        /// </summary>
        public Node GetNodeOrNull(NodePath path)
        {
            string p = path;
            Node n = p.StartsWith('/') ? _tree?.Root : this;
            foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (n == null) return null;
                n = part == ".." ? n._parent : part == "." ? n : n._children.FirstOrDefault(c => c._name == part);
            }
            return n;
        }

        public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
        public Node GetNode(NodePath path) => GetNodeOrNull(path) ?? throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{Name}\").");
        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

        /// <summary>Descendants whose name matches <paramref name="pattern"/> (* and ? wildcards) and whose class is <paramref name="type"/>.</summary>
        public Godot.Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
        {
            var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            var found = new Godot.Collections.Array<Node>();
            void Walk(Node n)
            {
                foreach (var c in n._children)
                {
                    if ((!owned || c.Owner != null) && rx.IsMatch(c.Name) && (string.IsNullOrEmpty(type) || c.IsClass(type))) found.Add(c);
                    if (recursive) Walk(c);
                }
            }
            Walk(this);
            return found;
        }

        public Window GetWindow()
        {
            for (var n = _parent; n != null; n = n._parent) if (n is Window w) return w;
            return _tree?.Root;
        }

        public Viewport GetViewport()
        {
            for (var n = _parent; n != null; n = n._parent) if (n is Viewport v) return v;
            return _tree?.Root;
        }

        public Tween CreateTween()
        {
            var t = new Tween(this);
            (_tree ?? SceneTree.Current)?.AddTween(t);
            return t;
        }

        public void QueueFree() => SceneTree.Defer(() => Free(), late: true);

        public override void Free()
        {
            if (Freed) return;
            _parent?.RemoveChild(this);
            foreach (var c in _children.ToList()) c.Free();
            base.Free();
        }

        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal IReadOnlyList<Node> AllChildren => _children;

        /// <summary>The glTF document a generated scene came from, so it can be written out again.</summary>
        internal GltfState SourceState;

        /// <summary>A copy of this node and its subtree (what a PackedScene instantiates).</summary>
        internal Node DuplicateTree()
        {
            var copy = (Node)MemberwiseClone();
            var kids = _children.ToList();
            typeof(Node).GetField(nameof(_children), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, new List<Node>());
            copy._parent = null; copy._tree = null; copy._readyDone = false;
            foreach (var k in kids)
            {
                var kc = k.DuplicateTree();
                copy.AddChild(kc, false, k._internal ? InternalMode.Back : InternalMode.Disabled);
                if (k.Owner == this) kc.Owner = copy;
            }
            return copy;
        }

        internal virtual void EngineProcess(double delta) { }

        public new partial class PropertyName : GodotObject.PropertyName { }
        public new partial class SignalName : GodotObject.SignalName { }
    }

    public partial class SceneTree : MainLoop
    {
        static readonly ConcurrentQueue<Action> DeferredCalls = new();
        static readonly ConcurrentQueue<Action> LateCalls = new();
        static SceneTree _current;
        readonly List<SceneTreeTimer> _timers = new();
        readonly List<Tween> _tweens = new();

        public delegate void NodeAddedEventHandler(Node node);
        public event NodeAddedEventHandler NodeAdded;
        public event Action ProcessFrame;

        public Window Root { get; }
        internal static SceneTree Current => _current;
        internal bool QuitRequested { get; private set; }
        internal int ExitCode { get; private set; }
        internal ulong FrameCount { get; private set; }

        internal SceneTree()
        {
            Root = new Window { Name = "root", Size = new Vector2I(1152, 648) };
            _current = this;
            Root.EnterAsRoot(this);
        }

        internal static void Defer(Action a, bool late = false) => (late ? LateCalls : DeferredCalls).Enqueue(a);

        internal void OnNodeAdded(Node n) => Guard(() => NodeAdded?.Invoke(n));

        /// <summary>Calls project code as the engine does: an exception it lets out is printed as an error and the run goes on.</summary>
        internal static void Guard(Action call)
        {
            try { call(); }
            catch (Exception e) { GD.PushError(e.ToString()); }
        }

        internal void AddTween(Tween t) { lock (_tweens) _tweens.Add(t); }

        public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

        /// <summary>
        /// processAlways, processInPhysics and ignoreTimeScale are ignored here, unlike the engine.
        /// Timers only count down once per Step.
        /// </summary>
        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec };
            _timers.Add(t);
            return t;
        }

        /// <summary>One frame: ProcessFrame, every node's _Process, timers, tweens, then deferred calls and frees.</summary>
        internal void Step(double delta)
        {
            FrameCount++;
            Guard(() => ProcessFrame?.Invoke());
            foreach (var n in Root.SelfAndDescendants().ToList())
            {
                if (n.Freed || !n.IsInsideTree()) continue;
                Guard(() => n._Process(delta));
                Guard(() => n.EngineProcess(delta));
            }
            foreach (var t in _timers.ToList())
                if ((t.TimeLeft -= delta) <= 0) { _timers.Remove(t); Guard(t.Fire); }
            List<Tween> tweens;
            lock (_tweens) tweens = _tweens.ToList();
            foreach (var t in tweens)
                if (!t.Advance(delta)) lock (_tweens) _tweens.Remove(t);
            FlushDeferred();
        }

        internal static void FlushDeferred()
        {
            for (int guard = 0; guard < 10000 && DeferredCalls.TryDequeue(out var a); guard++) Guard(a);
            for (int guard = 0; guard < 10000 && LateCalls.TryDequeue(out var a); guard++) Guard(a);
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        public event Action Timeout;
        public double TimeLeft { get; set; }
        internal void Fire() => Timeout?.Invoke();
    }

    public partial class Timer : Node
    {
        public event Action Timeout;
        public double WaitTime { get; set; } = 1.0;
        public bool OneShot { get; set; }
        public bool Autostart { get; set; }
        public double TimeLeft { get; private set; }
        bool _running;

        public void Start(double timeSec = -1)
        {
            if (timeSec > 0) WaitTime = timeSec;
            TimeLeft = WaitTime;
            _running = true;
        }

        public void Stop() { _running = false; TimeLeft = 0; }

        public override void _EnterTree() { if (Autostart && !_running) Start(); }

        internal override void EngineProcess(double delta)
        {
            if (!_running || (TimeLeft -= delta) > 0) return;
            if (OneShot) _running = false; else TimeLeft = WaitTime;
            Timeout?.Invoke();
        }
    }

    public partial class Tweener : RefCounted
    {
        internal virtual bool Advance(double delta) => false;
    }

    public partial class PropertyTweener : Tweener
    {
        readonly GodotObject _target;
        readonly string _property;
        readonly Variant _final;
        readonly double _duration;
        double _elapsed;
        Variant _start;
        bool _started;

        internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
        { _target = target; _property = property; _final = final; _duration = duration; }

        /// <summary>
        /// Easing and transition are ignored, so every property tween here runs linearly, unlike
        /// the engine.
        /// </summary>
        public PropertyTweener SetEase(Tween.EaseType ease) => this;
        public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

        internal override bool Advance(double delta)
        {
            if (!GodotObject.IsInstanceValid(_target)) return false;
            if (!_started) { _started = true; _start = _target.Get(_property); }
            _elapsed += delta;
            float w = _duration <= 0 ? 1f : (float)Math.Min(1.0, _elapsed / _duration);
            _target.Set(_property, w >= 1f ? _final : Lerp(_start, _final, w));
            return w < 1f;
        }

        /// <summary>
        /// Values of other types jump from start to final at the half-way point. The engine
        /// interpolates every numeric and vector type.
        /// </summary>
        static Variant Lerp(Variant a, Variant b, float w) => (a.Obj, b.Obj) switch
        {
            (double x, double y) => x + (y - x) * w,
            (long x, long y) => (long)(x + (y - x) * w),
            (Color x, Color y) => x.Lerp(y, w),
            (Vector2 x, Vector2 y) => x + (y - x) * w,
            _ => w >= 0.5f ? b : a,
        };
    }

    public partial class CallbackTweener : Tweener
    {
        readonly Callable _callback;
        internal CallbackTweener(Callable callback) { _callback = callback; }
        internal override bool Advance(double delta) { SceneTree.Guard(() => _callback.Call()); return false; }
    }

    public partial class Tween : RefCounted
    {
        public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }
        public enum TransitionType : long { Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8, Bounce = 9, Back = 10, Spring = 11 }

        public event Action Finished;

        readonly Node _bound;
        readonly List<List<Tweener>> _steps = new();
        bool _parallel;
        bool _chainNext;
        bool _killed;

        public Tween() { }
        internal Tween(Node bound) { _bound = bound; }

        T Append<T>(T tw) where T : Tweener
        {
            if (_steps.Count == 0 || !_parallel || _chainNext) _steps.Add(new List<Tweener>());
            _chainNext = false;
            _steps[^1].Add(tw);
            return tw;
        }

        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
            Append(new PropertyTweener(@object, property, finalVal, duration));

        public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

        public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
        public Tween Chain() { _chainNext = true; return this; }
        public Tween SetEase(EaseType ease) => this;
        public Tween SetTrans(TransitionType trans) => this;
        public void Kill() => _killed = true;

        internal bool Advance(double delta)
        {
            if (_killed || (_bound != null && !IsInstanceValid(_bound))) return false;
            if (_steps.Count == 0) return true;
            var step = _steps[0];
            step.RemoveAll(tw => !tw.Advance(delta));
            if (step.Count == 0) _steps.RemoveAt(0);
            if (_steps.Count > 0) return true;
            _killed = true;
            SceneTree.Guard(() => Finished?.Invoke());
            return false;
        }
    }

    public partial class Viewport : Node
    {
        public bool GuiEmbedSubwindows { get; set; } = true;

        public ViewportTexture GetTexture() => new(this is Window w ? w.Size : new Vector2I(1152, 648));

        public Camera3D GetCamera3D() =>
            SelfAndDescendants().OfType<Camera3D>().FirstOrDefault(c => c.Current) ?? SelfAndDescendants().OfType<Camera3D>().FirstOrDefault();
    }

    public partial class ViewportTexture : Texture2D
    {
        readonly Vector2I _size;
        public ViewportTexture() { }
        internal ViewportTexture(Vector2I size) { _size = size; }
        public override int GetWidth() => _size.X;
        public override int GetHeight() => _size.Y;
        /// <summary>
        /// The image is blank at the viewport's size, since nothing is rendered. The engine returns
        /// the rendered frame.
        /// </summary>
        public override Image GetImage() => Image.CreateEmpty(_size.X, _size.Y, false, Image.Format.Rgba8);
    }

    public partial class Window : Viewport
    {
        static int _ids;
        readonly int _id = Interlocked.Increment(ref _ids);

        public event Action CloseRequested;
        public Window() { }

        public string Title { get; set; } = "";
        public Vector2I Size { get; set; } = new(100, 100);
        public Vector2I Position { get; set; }
        public Vector2I MinSize { get; set; }
        public bool AlwaysOnTop { get; set; }
        public bool Transient { get; set; }
        public bool Unresizable { get; set; }
        public bool Visible { get; set; } = true;
        public Theme Theme { get; set; }

        internal void EnterAsRoot(SceneTree tree) => typeof(Node).GetMethod("Enter", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(this, new object[] { tree });

        public int GetWindowId() => _id;
        /// <summary>
        /// This does nothing here, whereas the engine gives the window focus.
        /// </summary>
        public void GrabFocus() { }
        public void Hide() => Visible = false;

        /// <summary>
        /// This only grows the window and shows it. Position is left unchanged, whereas the engine
        /// centers the window.
        /// </summary>
        public void PopupCentered(Vector2I? minsize = null)
        {
            if (minsize is { } m && (m.X > Size.X || m.Y > Size.Y)) Size = new Vector2I(Math.Max(m.X, Size.X), Math.Max(m.Y, Size.Y));
            Visible = true;
        }

        /// <summary>The user closing the window (the title bar's close button).</summary>
        internal void RequestClose() => CloseRequested?.Invoke();
    }
}
