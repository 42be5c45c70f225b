// Stand-in for the Godot engine (GodotSharp): Variant, StringName, NodePath, Callable and the
// Godot collections, holding plain .NET values.
using System.Collections;

namespace Godot
{
    public partial struct Variant : IEquatable<Variant>
    {
        public enum Type : long
        {
            Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Vector3 = 9, Color = 20,
            StringName = 21, NodePath = 22, Object = 24, Callable = 25, Dictionary = 27, Array = 28,
        }

        readonly object _obj;
        Variant(object obj) { _obj = obj; }

        /// <summary>The boxed value (ints as long, floats as double, as the engine stores them).</summary>
        public object Obj => _obj;

        /// <summary>
        /// Arrays such as Vector3[], float[], byte[] or int[], and Quaternion, fall to the last arm
        /// and report Object here, while the engine reports their own packed-array or Quaternion
        /// type; this stub's enum has no members for them.
        /// </summary>
        public Type VariantType => _obj switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Vector2 => Type.Vector2, Vector2I => Type.Vector2I, Vector3 => Type.Vector3, Color => Type.Color,
            StringName => Type.StringName, NodePath => Type.NodePath, GodotObject => Type.Object, Callable => Type.Callable,
            Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array, _ => Type.Object,
        };

        internal static Variant From(object o) => o switch
        {
            null => default,
            Variant v => v,
            int i => new Variant((long)i),
            uint u => new Variant((long)u),
            short s => new Variant((long)s),
            byte b => new Variant((long)b),
            float f => new Variant((double)f),
            Enum e => new Variant(Convert.ToInt64(e)),
            _ => new Variant(o),
        };

        public T As<T>() => (T)ConvertTo(typeof(T));

        internal object ConvertTo(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (_obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(_obj)) return _obj;
            if (t == typeof(string)) return AsString();
            if (t == typeof(StringName)) return new StringName(AsString());
            if (t == typeof(NodePath)) return new NodePath(AsString());
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(_obj));
            if (_obj is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(_obj, t, System.Globalization.CultureInfo.InvariantCulture);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Array<>) && _obj is Collections.Array a)
                return Activator.CreateInstance(t, a);
            throw new InvalidCastException($"Variant of {_obj.GetType().Name} is not a {t.Name}");
        }

        public bool AsBool() => _obj switch { bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
        /// <summary>
        /// Strings go through Convert here, so a string that is not a number throws
        /// FormatException; the engine's conversion does not throw for such a string. The same
        /// holds for AsInt64 and AsDouble.
        /// </summary>
        public int AsInt32() => _obj is null ? 0 : Convert.ToInt32(_obj is bool b ? (b ? 1 : 0) : _obj, System.Globalization.CultureInfo.InvariantCulture);
        public long AsInt64() => _obj is null ? 0 : Convert.ToInt64(_obj is bool b ? (b ? 1 : 0) : _obj, System.Globalization.CultureInfo.InvariantCulture);
        public double AsDouble() => _obj is null ? 0 : Convert.ToDouble(_obj is bool b ? (b ? 1 : 0) : _obj, System.Globalization.CultureInfo.InvariantCulture);
        public float AsSingle() => (float)AsDouble();
        public string AsString() => _obj switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => _obj.ToString(),
        };
        // A mismatched type converts to an empty collection, as the engine's Variant does.
        public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
        public Vector3[] AsVector3Array() => _obj as Vector3[] ?? Array.Empty<Vector3>();
        public float[] AsFloat32Array() => _obj as float[] ?? Array.Empty<float>();
        public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
        public GodotObject AsGodotObject() => _obj as GodotObject;

        public static implicit operator Variant(string from) => From(from);
        public static implicit operator Variant(bool from) => From(from);
        public static implicit operator Variant(int from) => From(from);
        public static implicit operator Variant(long from) => From(from);
        public static implicit operator Variant(float from) => From(from);
        public static implicit operator Variant(double from) => From(from);
        public static implicit operator Variant(GodotObject from) => From(from);
        public static implicit operator Variant(Color from) => From(from);
        public static implicit operator Variant(Vector2 from) => From(from);
        public static implicit operator Variant(Vector3 from) => From(from);
        public static implicit operator Variant(Quaternion from) => From(from);
        public static implicit operator Variant(StringName from) => From(from);
        public static implicit operator Variant(byte[] from) => From(from);
        public static implicit operator Variant(string[] from) => From(from);
        public static implicit operator Variant(float[] from) => From(from);
        public static implicit operator Variant(int[] from) => From(from);
        public static implicit operator Variant(Vector3[] from) => From(from);
        public static implicit operator Variant(Collections.Array from) => From(from);
        public static implicit operator Variant(Collections.Dictionary from) => From(from);
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator GodotObject(Variant from) => from.AsGodotObject();

        public bool Equals(Variant o) => Equals(_obj, o._obj);
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => _obj?.GetHashCode() ?? 0;
        public override string ToString() => AsString();
    }

    public sealed partial class StringName : IEquatable<StringName>
    {
        readonly string _s;
        public StringName() { _s = ""; }
        public StringName(string name) { _s = name ?? ""; }
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._s;
        public bool IsEmpty => _s.Length == 0;
        public bool Equals(StringName o) => o is not null && o._s == _s;
        public override bool Equals(object obj) => obj is StringName o && Equals(o);
        public override int GetHashCode() => _s.GetHashCode();
        public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public override string ToString() => _s;
    }

    public sealed partial class NodePath : IEquatable<NodePath>
    {
        readonly string _s;
        public NodePath() { _s = ""; }
        public NodePath(string path) { _s = path ?? ""; }
        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from?._s;
        public bool IsEmpty => _s.Length == 0;
        public bool Equals(NodePath o) => o is not null && o._s == _s;
        public override bool Equals(object obj) => obj is NodePath o && Equals(o);
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
    }

    /// <summary>A delegate the engine can call now or on the next frame.</summary>
    public readonly partial struct Callable
    {
        readonly Delegate _d;
        Callable(Delegate d) { _d = d; }
        public Delegate Delegate => _d;

        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
        public static Callable From<TResult>(Func<TResult> func) => new(func);
        public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
        public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);

        public Variant Call(params Variant[] args)
        {
            if (_d == null) return default;
            var ps = _d.Method.GetParameters();
            var conv = new object[ps.Length];
            // Missing arguments are passed as null, which DynamicInvoke turns into the default of
            // a value-type parameter, and extra arguments are dropped; the engine's Callable.From
            // trampolines throw on an argument-count mismatch instead.
            for (int i = 0; i < ps.Length; i++) conv[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : null;
            return Variant.From(_d.DynamicInvoke(conv));
        }

        /// <summary>Runs on the main loop at the end of the current frame (safe from any thread).</summary>
        public void CallDeferred(params Variant[] args)
        {
            var self = this;
            SceneTree.Defer(() => self.Call(args));
        }
    }
}

namespace Godot.Collections
{
    public partial class Array : IList<Variant>
    {
        internal readonly List<Variant> Items = new();
        public Array() { }
        public Array(IEnumerable<Variant> items) { Items.AddRange(items); }
        public void Add(Variant item) => Items.Add(item);
        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public Variant this[int index] { get => Items[index]; set => Items[index] = value; }
        public void Clear() => Items.Clear();
        public bool Contains(Variant item) => Items.Contains(item);
        public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public int IndexOf(Variant item) => Items.IndexOf(item);
        public void Insert(int index, Variant item) => Items.Insert(index, item);
        public bool Remove(Variant item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public IEnumerator<Variant> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Array<T> : IList<T>
    {
        readonly List<T> _items = new();
        public Array() { }
        public Array(IEnumerable<T> items) { _items.AddRange(items); }
        /// <summary>
        /// Copies each element, converted with As&lt;T&gt;, into a separate list, whereas the
        /// engine's Array&lt;T&gt;(Array) wraps the given array, so there a change made through
        /// either one is seen through the other; here it is not.
        /// </summary>
        public Array(Array from) { foreach (var v in from) _items.Add(v.As<T>()); }
        public void Add(T item) => _items.Add(item);
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Likewise builds a new untyped Array of converted copies, where the engine hands back the
        /// very array the typed one wraps.
        /// </summary>
        public static implicit operator Array(Array<T> from) => new(from._items.Select(x => Variant.From(x)));
    }

    public partial class Dictionary : IDictionary<Variant, Variant>
    {
        readonly Dictionary<Variant, Variant> _d = new();
        public Dictionary() { }
        public void Add(Variant key, Variant value) => _d.Add(key, value);
        public bool ContainsKey(Variant key) => _d.ContainsKey(key);
        public bool Remove(Variant key) => _d.Remove(key);
        public bool TryGetValue(Variant key, out Variant value) => _d.TryGetValue(key, out value);
        public Variant this[Variant key] { get => _d[key]; set => _d[key] = value; }
        public ICollection<Variant> Keys => _d.Keys;
        public ICollection<Variant> Values => _d.Values;
        public int Count => _d.Count;
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<Variant, Variant> item) => _d.Add(item.Key, item.Value);
        public void Clear() => _d.Clear();
        public bool Contains(KeyValuePair<Variant, Variant> item) => _d.Contains(item);
        public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_d).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_d).Remove(item);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
