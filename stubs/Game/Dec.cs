// Stand-in for the game's Dec data library: definitions ("decs") read from XML into typed databases, a modular
// parser (one module per mod), and a simple XML recorder. Plain: the XML is read by reflection onto public fields.
using System.Collections;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    /// <summary>A definition: a named, typed record read from Dec XML.</summary>
    public abstract class Dec
    {
        public string DecName { get; internal set; } = "";
        public override string ToString() => DecName;
    }

    public static class Config
    {
        /// <summary>Called with every error; the game's default throws.</summary>
        public static Action<string> ErrorHandler = s => throw new InvalidOperationException("Dec error: " + s);
        public static Action<string> WarningHandler = s => Godot.GD.PushWarning("Dec: " + s);
    }

    public static class Database
    {
        internal static readonly List<Action> Clears = new();
        public static void Clear() { foreach (var c in Clears.ToList()) c(); }
        public static int Count => All.Count();
        internal static IEnumerable<Dec> All => Registry.Values.SelectMany(d => d.Values);
        internal static readonly Dictionary<Type, Dictionary<string, Dec>> Registry = new();

        internal static void Register(Dec dec)
        {
            for (var t = dec.GetType(); t != null && t != typeof(Dec); t = t.BaseType)
            {
                if (!Registry.TryGetValue(t, out var byName)) Registry[t] = byName = new(StringComparer.Ordinal);
                byName[dec.DecName] = dec;
            }
        }

        internal static Dec Find(Type t, string name) =>
            Registry.TryGetValue(t, out var byName) && byName.TryGetValue(name, out var d) ? d : null;
    }

    public static class Database<T> where T : Dec
    {
        static Database() => Database.Clears.Add(() => Database.Registry.Remove(typeof(T)));
        public static T Get(string name) => Database.Find(typeof(T), name) as T;
        public static IEnumerable<T> List => Database.Registry.TryGetValue(typeof(T), out var d) ? d.Values.Cast<T>() : Enumerable.Empty<T>();
        public static int Count => List.Count();
    }

    /// <summary>Reads Dec XML from several modules; a later module's dec of the same type and name patches the earlier one.</summary>
    public class ParserModular
    {
        public sealed class Module
        {
            internal readonly string Name;
            internal readonly List<string> Files = new();
            internal Module(string name) { Name = name; }

            public void AddDirectory(string directory)
            {
                if (!Directory.Exists(directory)) { Config.ErrorHandler($"module {Name}: no directory {directory}"); return; }
                Files.AddRange(Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal));
            }
        }

        readonly List<Module> _modules = new();
        readonly List<(object Target, FieldInfo Field, string Value)> _references = new();
        readonly List<(IDictionary Dict, Type KeyType, string Key, object Value)> _keyedReferences = new();

        public Module CreateModule(string name)
        {
            var m = new Module(name);
            _modules.Add(m);
            return m;
        }

        public void Finish()
        {
            foreach (var module in _modules)
                foreach (var file in module.Files)
                {
                    XDocument doc;
                    try { doc = XDocument.Load(file); }
                    catch (Exception e) { Config.ErrorHandler($"{module.Name}: {Path.GetFileName(file)} is not XML: {e.Message}"); continue; }
                    foreach (var el in doc.Root?.Elements() ?? Enumerable.Empty<XElement>()) ReadDec(module, el);
                }
            foreach (var (target, field, value) in _references)
            {
                var dec = Database.Find(field.FieldType, value);
                if (dec == null) Config.ErrorHandler($"{field.DeclaringType?.Name}.{field.Name} names '{value}', which is not a {field.FieldType.Name}");
                else field.SetValue(target, dec);
            }
            foreach (var (dict, keyType, key, value) in _keyedReferences)
            {
                var dec = Database.Find(keyType, key);
                if (dec == null) Config.ErrorHandler($"'{key}' is not a {keyType.Name}");
                else dict[dec] = value;
            }
        }

        void ReadDec(Module module, XElement el)
        {
            var type = GameType(el.Name.LocalName);
            string name = (string)el.Attribute("decName");
            if (type == null || !typeof(Dec).IsAssignableFrom(type)) { Config.ErrorHandler($"{module.Name}: unknown dec type '{el.Name.LocalName}'"); return; }
            if (string.IsNullOrEmpty(name)) { Config.ErrorHandler($"{module.Name}: a {type.Name} has no decName"); return; }
            var dec = Database.Find(type, name);
            if (dec == null || dec.GetType() != type) { dec = (Dec)Activator.CreateInstance(type)!; dec.DecName = name; }
            Fill(module, dec, el);
            Database.Register(dec);
        }

        internal static Type GameType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetType("Ascent.Engine.GameRoot", false) != null)
                .SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name);

        void Fill(Module module, object target, XElement el)
        {
            foreach (var child in el.Elements())
            {
                var field = target.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field == null) { Config.WarningHandler($"{module.Name}: {target.GetType().Name} has no field '{child.Name.LocalName}'"); continue; }
                object value;
                try { value = Read(module, field.FieldType, child, target, field); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
                { Config.ErrorHandler($"{module.Name}: {target.GetType().Name}.{field.Name} '{child.Value.Trim()}' is not a {field.FieldType.Name} ({e.Message})"); continue; }
                if (value != null) field.SetValue(target, value);
            }
        }

        object Read(Module module, Type t, XElement el, object owner, FieldInfo field)
        {
            if (typeof(Dec).IsAssignableFrom(t)) { _references.Add((owner, field, el.Value.Trim())); return null; }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)(field.GetValue(owner) ?? Activator.CreateInstance(t)!);
                var (k, v) = (t.GetGenericArguments()[0], t.GetGenericArguments()[1]);
                foreach (var entry in el.Elements())
                {
                    var value = Scalar(v, entry.Value.Trim());
                    if (typeof(Dec).IsAssignableFrom(k)) _keyedReferences.Add((dict, k, entry.Name.LocalName, value));
                    else dict[Scalar(k, entry.Name.LocalName)] = value;
                }
                return dict;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t)!;
                // List entries go only through Scalar, so a List of decs fails with
                // InvalidCastException, reported through ErrorHandler. The Dec library instead
                // resolves the dec names in a list's li entries to the decs themselves.
                foreach (var li in el.Elements("li")) list.Add(Scalar(t.GetGenericArguments()[0], li.Value.Trim()));
                return list;
            }
            if (t.IsClass && t != typeof(string))
            {
                var actual = (string)el.Attribute("class") is { } cls ? GameType(cls) ?? t : t;
                var obj = Activator.CreateInstance(actual)!;
                Fill(module, obj, el);
                return obj;
            }
            return Scalar(t, el.Value.Trim());
        }

        static object Scalar(Type t, string s)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Writes and reads plain records as XML: a list as &lt;li&gt; entries, an object as one element per public field or property.</summary>
    public static class Recorder
    {
        public static string WriteSimple<T>(T value, string rootName, object context = null)
        {
            var root = new XElement(rootName);
            if (value is IEnumerable items and not string)
                foreach (var i in items) root.Add(new XElement("li", i));
            else if (value != null)
                foreach (var m in Members(typeof(T)))
                    root.Add(new XElement(m.Name, m is FieldInfo f ? f.GetValue(value) : ((PropertyInfo)m).GetValue(value)));
            return root.ToString();
        }

        public static T ReadSimple<T>(string xml, string rootName, string inputName, object context = null)
        {
            var root = XElement.Parse(xml);
            if (root.Name.LocalName != rootName) { Config.ErrorHandler($"{inputName}: root is <{root.Name.LocalName}>, expected <{rootName}>"); return default; }
            if (typeof(T) == typeof(List<string>)) return (T)(object)root.Elements("li").Select(e => e.Value).ToList();
            var obj = Activator.CreateInstance<T>();
            foreach (var m in Members(typeof(T)))
            {
                string v = (string)root.Element(m.Name);
                if (v == null) continue;
                if (m is FieldInfo f) f.SetValue(obj, Convert.ChangeType(v, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                else if (m is PropertyInfo p && p.CanWrite) p.SetValue(obj, Convert.ChangeType(v, p.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
            }
            return obj;
        }

        static IEnumerable<MemberInfo> Members(Type t) =>
            t.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0));
    }
}
