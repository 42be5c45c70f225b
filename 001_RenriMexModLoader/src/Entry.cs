namespace RenriMex.ModLoader;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

public static class Entry
{
	/// <summary>
	/// Not thread-safe: two threads entering Bootstrap at once could both pass the check.
	/// </summary>
	private static bool _booted;

	/// <summary>Assembly.Location throws NotSupportedException (not FileNotFound) for dynamic/
	/// in-memory assemblies, and returns "" for ones loaded from memory. Unwrap both safely.</summary>
	private static string SafeLocation(Assembly a)
	{
		// An empty Location and a throwing Location get different labels, so the log tells the two
		// cases apart.
		try { return string.IsNullOrEmpty(a.Location) ? "(no location — loaded from memory)" : a.Location; }
		catch { return "(location unavailable)"; }
	}

	/// <summary>Logs every Harmony-named assembly in the process, at a named moment, with its version,
	/// owning AssemblyLoadContext, MVID and path, and warns when more than one copy of 0Harmony is loaded.</summary>
	internal static void LogHarmonyCensus(string when)
	{
		try
		{
			var harmony = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a.GetName().Name is { } n && n.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0)
				.ToList();
			AshLog.Info($"Harmony census ({when}): {harmony.Count} Harmony-named assembly/assemblies.");
			foreach (var a in harmony)
				AshLog.Info($"    {a.GetName().Name} {a.GetName().Version}  ALC='{AssemblyLoadContext.GetLoadContext(a)?.Name ?? "(unnamed/default)"}'  mvid={a.ManifestModule.ModuleVersionId}  path={SafeLocation(a)}");
			// Only exact "0Harmony" names count as copies; other Harmony-named assemblies are
			// listed but not counted.
			var harmonyCopies = harmony.Count(a => string.Equals(a.GetName().Name, "0Harmony", StringComparison.OrdinalIgnoreCase));
			if (harmonyCopies > 1)
				AshLog.Warn($"★★ {harmonyCopies} SEPARATE COPIES OF 0Harmony ARE LOADED — MonoMod's types exist " +
					"more than once, and any Harmony call that builds a DynamicMethod across them fails a constraint " +
					"check. This is the reported failure in AshTaskGuard and AshPortalGuard. (HarmonySharedState is " +
					"Harmony's own state assembly and is NOT a second copy — it is listed above but not counted " +
					"here.)");
		}
		catch (Exception ex) { AshLog.Error("Harmony census failed", ex); }
	}

	/// <summary>Runs once per process; a second call returns at once.</summary>
	public static void Bootstrap()
	{
		if (_booted) return;
		// Set before the work, so a bootstrap that throws part-way is not retried.
		_booted = true;

		try
		{
			AshLog.Init();
			AshLog.Info("Entry.Bootstrap() — injected into GameRoot._Ready(). Approach B live.");
			LogHarmonyCensus("at bootstrap");
			// Only logs; it fires for every later load, in any context, for the rest of the
			// process.
			AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
			{
				try
				{
					var n = e.LoadedAssembly.GetName();
					if (n.Name != null && n.Name.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0)
						AshLog.Warn($"★ HARMONY LOADED: {n.Name} {n.Version}  ALC='{AssemblyLoadContext.GetLoadContext(e.LoadedAssembly)?.Name ?? "(unnamed/default)"}'  path={SafeLocation(e.LoadedAssembly)}");
				}
				catch { /* never let logging break the loader */ }
			};
			// Candidate dependency files are looked up in this folder by "<simple name>.dll".
			var hookDir = Path.GetDirectoryName(typeof(Entry).Assembly.Location)!; // Entry's own Location does not throw for disk-loaded assemblies.

			// Dependencies found next to the loader go into ONE context owned by this loader,
			// not into the game's Default context. Each one is loaded once and then served from ourDeps.
			var ashDeps = new AssemblyLoadContext("RenriMexDeps", isCollectible: false);
			// Keyed by simple name, case-insensitive, so versions are ignored: the first copy
			// loaded serves every later request.
			var ourDeps = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
			Func<AssemblyLoadContext, AssemblyName, Assembly?> onResolving = (ctx, name) =>
			{
				try
				{
					// 0Harmony is never served to the Default context, so native mods that ship
					// their own Harmony keep their own copy.
					if (string.Equals(name.Name, "0Harmony", StringComparison.OrdinalIgnoreCase))
					{
						// ASHLOADER_NO_HARMONY_SERVE=1 declines 0Harmony to every context.
						bool forceAll = Environment.GetEnvironmentVariable("ASHLOADER_NO_HARMONY_SERVE") == "1";
						// Returning null lets the requesting context fall back to its own
						// resolution, or fail the load.
						if (forceAll || ctx == AssemblyLoadContext.Default)
						{
							AshLog.Info($"Declining to serve '0Harmony' to {(forceAll ? "ALL contexts (ASHLOADER_NO_HARMONY_SERVE=1)" : "the Default context")} — that binding is what breaks native mods that ship their own Harmony. Requested by '{ctx?.Name ?? "(unnamed/default)"}'.");
							return null;
						}
					}
					// The cache is checked before the process-wide scan so our own copies win over
					// same-named assemblies elsewhere.
					if (name.Name != null && ourDeps.TryGetValue(name.Name, out var served)) return served;
					// The first assembly with a matching name wins, whatever its version or
					// context.
					foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
						if (asm.GetName().Name == name.Name)
						{
							// Serving an assembly owned by another context is logged, since a later
							// failure may be about exactly that.
							var owner = AssemblyLoadContext.GetLoadContext(asm);
							if (!ReferenceEquals(owner, ctx))
								AshLog.Warn($"★ CROSS-CONTEXT RESOLVE: '{name.Name}' requested by ALC '{ctx?.Name ?? "(unnamed)"}' served from ALC '{owner?.Name ?? "(unnamed/default)"}' ({asm.Location})");
							return asm;
						}
					var candidate = Path.Combine(hookDir, name.Name + ".dll");
					if (File.Exists(candidate))
					{
						// Throws if the file is not a valid assembly; the catch below logs it and
						// the request resolves to null.
						var dep = ashDeps.LoadFromAssemblyPath(candidate);
						if (name.Name != null) ourDeps[name.Name] = dep;
						AshLog.Info($"Resolving dependency from loader dir: {name.Name} -> into ALC 'RenriMexDeps' (requested by '{ctx?.Name ?? "(unnamed/default)"}')");
						return dep;
					}
				}
				catch (Exception ex) { AshLog.Error($"Resolver failed for {name}", ex); }
				return null;
			};
			var loaderAlc = AssemblyLoadContext.GetLoadContext(typeof(Entry).Assembly) ?? AssemblyLoadContext.Default;
			// Resolving fires only after a context's own probing fails, so this never overrides an
			// assembly the context can find itself.
			loaderAlc.Resolving += onResolving;

			// The game's assembly may live in a context of its own, which the loader context's
			// resolver never sees. Attach the same hook there.
			var gameAsm = AppDomain.CurrentDomain.GetAssemblies()
								.FirstOrDefault(a => a.GetType("Ascent.UI.MouseModeSelect", false) != null);
			// The game assembly is found by a type it defines; if that type is renamed, only the
			// loader context gets the hook.
			var gameAlc = gameAsm != null ? AssemblyLoadContext.GetLoadContext(gameAsm) : null;
			// Attaching twice to one context would run the resolver twice for each miss.
			if (gameAlc != null && !ReferenceEquals(gameAlc, loaderAlc))
			{
				gameAlc.Resolving += onResolving;
				AshLog.Info($"Resolver also attached to game ALC: {gameAlc.Name ?? "(unnamed)"}");
			}

			// Runs only after the resolvers are attached, so mod loading can use them.
			ModLoaderCore.Run();
		}
		catch (Exception ex) { AshLog.Error("Entry.Bootstrap failed", ex); }
	}
}
