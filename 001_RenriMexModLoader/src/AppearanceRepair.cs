using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Load-side repair for appearance data saved with a null HairStyle.
    ///
    /// A prefix on RigController.UpdateAppearance checks the AppearanceData it is handed; when its HairStyle is
    /// null, a style is picked from the gender's HairStyleDec list, seeded from the saved hair and skin colors, so
    /// the save loads instead of failing. The saved colors are untouched.
    /// </summary>
    internal static class AppearanceRepair
    {
        private static FieldInfo _hairStyle, _hairColor, _skinColor, _maleStyles, _femaleStyles;
        private static int _repaired;

        public static void Install(Harmony harmony)
        {
            try
            {
                // The game assembly is found by the type it defines, not by file name; this only
                // works if it is already loaded when Install runs.
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetType("Ascent.Things.RigController", false) != null);
                if (asm == null) { AshLog.Warn("Appearance repair: RigController not found — bricked saves will NOT be repaired."); return; }
                var rigCtrl = asm.GetType("Ascent.Things.RigController");
                var ad = asm.GetType("Ascent.Things.AppearanceData");
                var dec = asm.GetType("Ascent.Things.HairStyleDec");
                var update = AccessTools.Method(rigCtrl, "UpdateAppearance");
                // Each missing piece is checked separately and disables the repair with a warning
                // rather than throwing.
                if (update == null || ad == null || dec == null)
                {
                    AshLog.Warn("Appearance repair: game types/method missing — bricked saves will NOT be repaired."); return;
                }
                // Resolve the member tokens ONCE, here, rather than per save-load pawn.
                _hairStyle = AccessTools.Field(ad, "HairStyle");
                _hairColor = AccessTools.Field(ad, "HairColor");
                _skinColor = AccessTools.Field(ad, "SkinColor");
                _maleStyles = dec.GetField("AllMaleStyles", BindingFlags.Public | BindingFlags.Static);
                _femaleStyles = dec.GetField("AllFemaleStyles", BindingFlags.Public | BindingFlags.Static);
                // Colors are optional: without them the seed stays 17 and the choice is still
                // deterministic.
                if (_hairStyle == null || _maleStyles == null || _femaleStyles == null)
                {
                    AshLog.Warn("Appearance repair: AppearanceData.HairStyle / HairStyleDec style lists missing — bricked saves will NOT be repaired."); return;
                }
                // Prefix: runs BEFORE the game reads .HairStyle. A failure to patch is caught here; nothing else breaks.
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(AppearanceRepair).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
                AshLog.Info("Appearance repair installed — a save with a null hairstyle will load instead of killing the map.");
            }
            catch (Exception ex) { AshLog.Error("Appearance repair failed to install", ex); }
        }

        // PREFIX on RigController.UpdateAppearance(Type, AppearanceData, string gender).
        private static void Prefix(object[] __args)
        {
            try
            {
                // Args: (Type, AppearanceData, string). Null app means there is nothing to repair.
                object app = __args.Length > 1 ? __args[1] : null;
                if (app == null) return;
                if (_hairStyle.GetValue(app) != null) return; // hairstyle present — nothing to do

                // Only ever SET the hairstyle — never touch the saved colors.
                var gender = __args.Length > 2 && string.Equals(__args[2]?.ToString(), "Female", StringComparison.OrdinalIgnoreCase)
                    ? _femaleStyles : _maleStyles;
                var pool = gender.GetValue(null) as System.Collections.IList;
                // With an empty or non-list pool the hairstyle stays null and the game proceeds as
                // it would have without the repair.
                if (pool == null || pool.Count == 0) return;

                // The same colors always give the same style, so repeated loads of one save pick
                // the same hair.
                int sel = 17;
                if (_hairColor != null) sel = unchecked(sel * 31 + (_hairColor.GetValue(app)?.GetHashCode() ?? 0));
                if (_skinColor != null) sel = unchecked(sel * 31 + (_skinColor.GetValue(app)?.GetHashCode() ?? 0));
                // The mask clears the sign bit so the modulo is never negative; e.g. sel = -5 with
                // 4 styles gives (2147483643 % 4) = 3.
                _hairStyle.SetValue(app, pool[(sel & int.MaxValue) % pool.Count]);

                // The counter is not synchronized; it only controls the one-time warning and
                // RepairedCount.
                if (++_repaired == 1)
                {
                    // Logged once per run, loudly: a save from a current loader should never need this.
                    AshLog.Warn("★ Repaired a pawn with a NULL hairstyle — this save was written by a build that corrupted dec references (see DecCacheGuard). It will load now, and re-saving heals it permanently. If you are seeing this on a save made with a CURRENT loader, that is a BUG: report it.");
                }
            }
            catch { /* never let a repair attempt break the whole colony load */ }
        }

        public static int RepairedCount => _repaired;
    }
}
