// Stand-in for the Godot engine (GodotSharp): the interop entry points a game assembly's init
// calls. There is no native engine here, so they record that they were called.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False = 0, True = 1 }

    public sealed partial class GodotDllImportResolver
    {
        readonly IntPtr _handle;
        public GodotDllImportResolver(IntPtr internalHandle) { _handle = internalHandle; }
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) =>
            libraryName == "libgodot_android" || libraryName == "__Internal" ? _handle : IntPtr.Zero;
    }

    public static partial class NativeFuncs
    {
        internal static bool Initialized;
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) => Initialized = true;
    }
}

namespace Godot.Bridge
{
    public partial struct ManagedCallbacks
    {
        internal static bool Created;
        public static void Create(IntPtr outManagedCallbacks) => Created = true;
    }

    public static partial class ScriptManagerBridge
    {
        internal static readonly List<Assembly> ScriptAssemblies = new();
        public static void LookupScriptsInAssembly(Assembly assembly) { lock (ScriptAssemblies) ScriptAssemblies.Add(assembly); }
    }
}
