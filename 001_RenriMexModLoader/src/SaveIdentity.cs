using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// A best-effort fingerprint of the world a sidecar was written against — the home map's
    /// generation seed. It is origin metadata only.
    /// </summary>
    internal static class SaveIdentity
    {
        /// <summary>
        /// Ensures the failure warning is logged at most once per session, however often Current
        /// throws.
        /// </summary>
        private static bool _warned;

        /// <summary>Test seam: replaces the live world probe.</summary>
        internal static Func<string> ProbeOverrideForTests;

        /// <summary>The running world's fingerprint, or null when it cannot be established
        /// (no world loaded yet, seed not exposed). Null means "origin unknown".</summary>
        internal static string Current()
        {
            try
            {
                // Each step accepts either a property or a field, so the probe survives the game
                // switching between the two.
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetType("Ascent.Worlds.World", false) != null);
                if (asm == null) return null;
                var world = asm.GetType("Ascent.Worlds.World");
                var worldObj = world?.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                               ?? world?.GetField("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                // No active world, for example at the main menu, means the origin is unknown
                // rather than an error.
                if (worldObj == null) return null;
                var map = world.GetProperty("HomeMap", BindingFlags.Public | BindingFlags.Instance)?.GetValue(worldObj)
                          ?? world.GetField("HomeMap", BindingFlags.Public | BindingFlags.Instance)?.GetValue(worldObj);
                if (map == null) return null;
                var data = map.GetType().GetField("Data", BindingFlags.Public | BindingFlags.Instance)?.GetValue(map)
                          ?? map.GetType().GetProperty("Data", BindingFlags.Public | BindingFlags.Instance)?.GetValue(map);
                if (data == null) return null;
                var seed = data.GetType().GetField("Seed", BindingFlags.Public | BindingFlags.Instance)?.GetValue(data)
                           ?? data.GetType().GetProperty("Seed", BindingFlags.Public | BindingFlags.Instance)?.GetValue(data);
                if (seed == null) return null;
                // The invariant culture keeps the text stable across locales; a seed of 12345
                // gives "seed:12345".
                return "seed:" + Convert.ToString(seed, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Callers still get null after the first failure; only the logging is suppressed.
                if (!_warned) { _warned = true;
                    AshLog.Warn("Save identity: could not fingerprint the world (" + ex.Message
                        + ") — sidecars will be accepted without the origin check this session."); }
                return null;
            }
        }

        internal static string CurrentOrOverride()
        {
            // When an override is set, the real probe is bypassed entirely.
            return ProbeOverrideForTests != null ? ProbeOverrideForTests() : Current();
        }
    }
}
