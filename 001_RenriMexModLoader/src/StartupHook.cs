/*
 * Starts the mod loader from the .NET startup hook: it opens the log, adds a dependency resolver
 * for the hook's directory, then calls ModLoaderCore.Run. Any exception during startup is logged
 * and not rethrown, so the game keeps starting.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using RenriMex.ModLoader;

/// <summary>
/// DOTNET_STARTUP_HOOKS entry point. Runtime calls Initialize() right after CoreCLR starts and before Main.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        try
        {
            AshLog.Init();
            var dotnetVer = Environment.Version?.ToString();
            AshLog.Info($"Startup hook fired. Runtime={dotnetVer} Base={AppContext.BaseDirectory}");

            // Dependencies shipped beside the hook assembly are resolved from its own directory.
            var hookDir = Path.GetDirectoryName(typeof(StartupHook).Assembly.Location);
            AshLog.Info($"Hook assembly dir: {hookDir}");

            // The handler is added before Boot, so anything the loader needs that default probing
            // misses is looked for beside the hook assembly.
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                try
                {
                    var candidate = Path.Combine(hookDir!, name.Name + ".dll");
                    if (File.Exists(candidate))
                    {
                        AshLog.Info("Resolving dependency from hook dir: " + name.Name);
                        return ctx.LoadFromAssemblyPath(candidate);
                    }
                }
                catch (Exception ex) { AshLog.Error("Resolver failed for " + name, ex); }
                // Returning null lets other handlers try, or lets the load fail as normal.
                return null;
            };

            Boot();
        }
        catch (Exception ex)
        {
            AshLog.Error("Startup hook failed", ex);
        }
    }

    private static void Boot() => ModLoaderCore.Run();
}
