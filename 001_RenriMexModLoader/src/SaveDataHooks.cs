using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Wiring for the mod <c>save-data/v1</c> sidecar. Hooks are installed by reflection against
    /// <c>Ascent.UI.SaveMenu</c>. If that type doesn't exist we warn and move on — saves and loads
    /// work exactly as before, just without the sidecar. No game behaviour changes either way.
    /// </summary>
    internal static class SaveDataHooks
    {
        /// <summary><c>SaveMenu.GetSaveFilePath(string)</c> — rebuilds the on-disk path from just the file
        /// name the game hands us, so we never thread an internal object through a patch.</summary>
        private static MethodInfo _getSaveFilePath;

        /// <summary>Installs the save-side Prefix and Postfix onto <c>Ascent.UI.SaveMenu.StartSaveToFile</c>,
        /// the load-side Postfix onto <c>Ascent.UI.SaveMenu.StartLoadFromFile</c>, and the dispatch Postfix
        /// onto <c>Ascent.Worlds.World.ActivateMap</c>.</summary>
        public static void Install(Harmony harmony)
        {
            // Finds the assembly by probing for the type itself, so the hook works whichever game
            // assembly happens to define SaveMenu.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetType("Ascent.UI.SaveMenu", false) != null);
            if (asm == null)
            {
                AshLog.Warn("Save-data hooks: Ascent.UI.SaveMenu not found — mod save-data disabled this build.");
                // Returning here leaves every hook uninstalled, including ActivateMap, because the
                // later lookup starts from this assembly.
                return; // doesn't exist in this build, or Ash assemblies not yet loaded → skip gracefully
            }

            try
            {
                var type = asm.GetType("Ascent.UI.SaveMenu");
                // Without this method no hook can turn a file name into a path, so nothing is
                // patched.
                _getSaveFilePath = AccessTools.Method(type, "GetSaveFilePath", null, null);
                if (_getSaveFilePath == null)
                {
                    AshLog.Warn("Save-data hooks: SaveMenu.GetSaveFilePath not found — mod save-data disabled.");
                    return;
                }

                var save = AccessTools.Method(type, "StartSaveToFile", null, null);
                var load = AccessTools.Method(type, "StartLoadFromFile", null, null);

                if (save != null)
                {
                    // The prefix and postfix go in one Patch call so both run around the same
                    // StartSaveToFile invocation.
                    harmony.Patch(save,
                        prefix: Post(nameof(StartSavePrefix)),
                        postfix: Post(nameof(StartSavePostfix)));
                    AshLog.Info("Save-data hook installed: SaveMenu.StartSaveToFile -> SaveStarting (before) + WriteSidecar.");
                }
                else AshLog.Warn("Save-data hooks: SaveMenu.StartSaveToFile not found — saves won't write a sidecar.");

                if (load != null)
                {
                    // Only a postfix is needed on load: the sidecar is staged for later, not
                    // applied during the load call.
                    harmony.Patch(load, postfix: Post(nameof(StartLoadPostfix)));
                    AshLog.Info("Save-data hook installed: SaveMenu.StartLoadFromFile -> Stage.");
                }
                else AshLog.Warn("Save-data hooks: SaveMenu.StartLoadFromFile not found — loads won't restore mod data.");
            }
            catch (Exception ex)
            {
                // Any failure here still falls through to the ActivateMap install below, which has
                // its own try.
                AshLog.Error("Installing SaveMenu save-data hooks failed (non-fatal)", ex);
            }

            // World.ActivateMap — the one path every map becomes active by (a fresh world, a save load,
            // or a travel to another map). Looked up in the SaveMenu assembly first, then in every
            // loaded assembly.
            try
            {
                // The SaveMenu assembly is checked first because World usually shares it; the full
                // scan is the fallback.
                var world = asm.GetType("Ascent.Worlds.World")
                    ?? AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("Ascent.Worlds.World", false)).FirstOrDefault(t => t != null);
                // EmptyTypes resolves the parameterless overload.
                var activate = world != null
                    ? AccessTools.Method(world, "ActivateMap", Type.EmptyTypes, null) : null;
                if (activate != null)
                {
                    // Dispatch happens here rather than in StartLoadPostfix, because the loaded
                    // map does not exist yet when the load call returns.
                    harmony.Patch(activate, postfix: Post(nameof(ActivateMapPostfix)));
                    AshLog.Info("Save-data hook installed: World.ActivateMap -> DispatchPending.");
                }
                else AshLog.Warn("Save-data hooks: World.ActivateMap not found — mod data won't dispatch on load.");
            }
            catch (Exception ex)
            {
                AshLog.Error("Installing World.ActivateMap save-data hook failed (non-fatal)", ex);
            }
        }

        /// <summary>Builds the Harmony descriptor for one of this type's public static hook methods.</summary>
        private static HarmonyMethod Post(string name)
        {
            // Hook methods must stay public and static, or GetMethod returns null and
            // HarmonyMethod gets no target.
            return new HarmonyMethod(typeof(SaveDataHooks).GetMethod(name, BindingFlags.Public | BindingFlags.Static));
        }

        /// <summary>Rebuilds a save's full path from the bare file name the game passes to the hook points.</summary>
        private static string PathFor(string fileName)
        {
            // Returns null when the lookup failed or the game returns a non-string; callers then
            // skip the sidecar.
            return _getSaveFilePath?.Invoke(null, new object[] { fileName }) as string;
        }

        /// <summary>Prefix on <c>StartSaveToFile</c>: announces the save BEFORE the game serializes, so a
        /// mod's <c>SaveStarting</c> handler can fold state into the save file itself.</summary>
        public static void StartSavePrefix(string __0)
        {
            // Exceptions are swallowed so that a failing mod handler never aborts the game's save.
            try { Bus.Emit("SaveStarting", __0); }
            catch (Exception ex) { AshLog.Error("Save-data StartSavePrefix failed (non-fatal)", ex); }
        }

        /// <summary>Postfix on <c>StartSaveToFile</c>. <paramref name="__0"/> is the save file name.</summary>
        public static void StartSavePostfix(string __0)
        {
            try
            {
                // __0 binds to the first argument by position, so this depends on the file name
                // being the first parameter.
                var path = PathFor(__0);
                if (path != null) ModSaveData.WriteSidecar(path);
            }
            catch (Exception ex) { AshLog.Error("Save-data StartSavePostfix failed (non-fatal)", ex); }
        }

        /// <summary>Postfix on <c>StartLoadFromFile</c>. <paramref name="__0"/> is the save file name.</summary>
        public static void StartLoadPostfix(string __0)
        {
            try
            {
                var path = PathFor(__0);
                // Staging only records the path; DispatchPending on the next ActivateMap hands the
                // data to mods.
                if (path != null) ModSaveData.Stage(path);
            }
            catch (Exception ex) { AshLog.Error("Save-data StartLoadPostfix failed (non-fatal)", ex); }
        }

        /// <summary>Postfix on <c>World.ActivateMap</c> — the first moment the destination map exists.</summary>
        public static void ActivateMapPostfix(object __instance)
        {
            // Runs on every map activation, including travel, so DispatchPending must cope with
            // having nothing pending.
            try { ModSaveData.DispatchPending(__instance); }
            catch (Exception ex) { AshLog.Error("Save-data ActivateMapPostfix failed (non-fatal)", ex); }
        }
    }
}
