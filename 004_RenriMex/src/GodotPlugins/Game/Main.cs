/*
 * Sets up the managed side when the Godot host calls the exported entry point: native imports of
 * the Godot core assembly are resolved through the given library handle, the unmanaged callback
 * table is handed in and the managed one written out, and this assembly's scripts are registered.
 * Any exception is printed to standard error and returned as false instead of being thrown into
 * native code.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

#nullable enable
namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
		try
		{
			DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

			var godotCoreAssembly = typeof(GodotObject).Assembly;
			NativeLibrary.SetDllImportResolver(godotCoreAssembly, dllImportResolver);

			NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

			ManagedCallbacks.Create(outManagedCallbacks);

			ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

			return godot_bool.True;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e);
			return godot_bool.False;
		}
    }
}
