using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;

namespace RenriMex.ModLoader;

/// <summary>
/// The loader's side of the asset bridge (AshAssetBridge.dll): the resource paths of enabled mods
/// (<c>res://&lt;modId&gt;/&lt;path&gt;</c>, as the exporter writes references) are owned here and mapped to the mod's
/// files under its <c>Assets/</c> folder, and the bridge is installed with those delegates when its DLL sits beside the loader.
/// </summary>
public static class AssetBridge
{
    public const int ContractVersion = 5;
    public const string BridgeDll = "AshAssetBridge.dll";
    public const string SynthSentinel = "<renrimex:synthesise>";
    public const string PlaceholderSentinel = "<renrimex:placeholder>";

    private static Dictionary<string, string> _modDirs = new(StringComparer.Ordinal);

    // The files a requested extension is served from, in order (.png is served from the compressed .ashtex first).
    private static readonly Dictionary<string, string[]> Served = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = new[] { ".ashtex", ".png" },
        [".tres"] = new[] { ".ashmat" },
        [".tscn"] = new[] { ".ashvfx", ".ashanim", ".glb", ".gltf" },
        [".glb"] = new[] { ".glb" },
        [".gltf"] = new[] { ".gltf" },
        [".wav"] = new[] { ".wav", ".ogg" },
        [".ogg"] = new[] { ".ogg", ".wav" },
    };

    /// <summary>The enabled mods whose assets are served: id → folder.</summary>
    internal static void UseMods(IEnumerable<ModInfo> mods) =>
        _modDirs = mods.Where(m => m.Enabled && !string.IsNullOrEmpty(m.Id) && !string.IsNullOrEmpty(m.Dir))
            .GroupBy(m => m.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Dir, StringComparer.Ordinal);

    private static bool Split(string resPath, out string modDir, out string rel)
    {
        modDir = rel = null;
        if (string.IsNullOrEmpty(resPath) || !resPath.StartsWith("res://", StringComparison.Ordinal)) return false;
        string p = resPath.Substring(6);
        int slash = p.IndexOf('/');
        if (slash <= 0 || !_modDirs.TryGetValue(p.Substring(0, slash), out modDir)) return false;
        rel = p.Substring(slash + 1);
        return rel.Length > 0 && !rel.Split('/').Contains("..");
    }

    /// <summary>True for a resource path under an enabled mod's id.</summary>
    public static bool Owns(string resPath) => Split(resPath, out _, out _);

    /// <summary>The mod file behind a served path, or null when there is none.</summary>
    public static string FileFor(string resPath)
    {
        if (!Split(resPath, out var dir, out var rel)) return null;
        string ext = Path.GetExtension(rel);
        string stem = Path.Combine(dir, "Assets", rel.Substring(0, rel.Length - ext.Length));
        if (!Served.TryGetValue(ext, out var from)) from = new[] { ext };
        return from.Select(e => stem + e).FirstOrDefault(File.Exists);
    }

    public static bool Exists(string resPath) => FileFor(resPath) != null;

    /// <summary>The file, else a plain material for a missing material, else the placeholder.</summary>
    public static string Resolve(string resPath)
    {
        if (!Owns(resPath)) return null;
        return FileFor(resPath) ?? (resPath.EndsWith(".tres", StringComparison.OrdinalIgnoreCase) ? SynthSentinel : PlaceholderSentinel);
    }

    /// <summary>Loads AshAssetBridge.dll from beside the loader and installs it; the bridge's refusal reason is logged.</summary>
    internal static bool Install(string loaderDir)
    {
        string dll = Path.Combine(loaderDir ?? "", BridgeDll);
        if (!File.Exists(dll)) { AshLog.Info("Asset bridge: " + BridgeDll + " not beside the loader — mod assets are not served."); return false; }
        try
        {
            var alc = AssemblyLoadContext.GetLoadContext(typeof(AssetBridge).Assembly) ?? AssemblyLoadContext.Default;
            var asm = alc.Assemblies.FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(BridgeDll)) ?? alc.LoadFromAssemblyPath(dll);
            var install = asm.GetType("RenriMex.AssetBridge.Bridge")?.GetMethod("Install");
            if (install == null) { AshLog.Warn("Asset bridge: " + BridgeDll + " has no Bridge.Install — not installed."); return false; }
            Func<string, bool> owns = Owns, exists = Exists;
            Func<string, string> resolve = Resolve;
            Action<string> log = AshLog.Info;
            Action<string, string> served = (path, file) => AshLog.Info($"[assets] served {path} <- {file}");
            var reason = install.Invoke(null, new object[] { ContractVersion, owns, exists, resolve, SynthSentinel, PlaceholderSentinel, log, served, false }) as string;
            if (reason != null) { AshLog.Warn("Asset bridge refused: " + reason); return false; }
            AshLog.Info($"Asset bridge installed (contract v{ContractVersion}) for {_modDirs.Count} mod(s).");
            return true;
        }
        catch (Exception ex) { AshLog.Error("Asset bridge failed to install", ex); return false; }
    }
}
