using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Station work animations, with zero mod opt-in.
    ///
    /// While a craft toil is handed out, <c>ToilCraft.bill.Station</c> names the machine being worked
    /// at. We look up the clip named <c>{Station}_Work</c> in the <c>Dec</c> animation database: if it
    /// is declared and the <see cref="TreeName"/> tree has an entry for it, the toil plays that clip;
    /// otherwise the toil keeps its requested clip and nothing changes.
    ///
    /// The patch is a Postfix on the <c>MoveNext</c> of the <c>Ascent.AI.TaskCraft.GetToils</c>
    /// iterator, acting on each toil as it is yielded.
    /// </summary>
    internal static class StationWork
    {
        /// <summary>The clip a station asks for is this name with <see cref="Suffix"/> appended.</summary>
        public const string Suffix = "_Work";

        /// <summary>The animation tree a work clip must have an entry in.</summary>
        public const string TreeName = "Humanoid";

        private static Type _toilCraft, _animTypeType, _treeType;
        private static FieldInfo _bill, _animType, _actions, _current;
        private static Func<object, object> _station;
        /// <summary>
        /// The reader is resolved lazily from the first station's runtime type and then reused for
        /// all stations.
        /// </summary>
        private static Func<object, object> _decOf;
        private static PropertyInfo _decName;
        private static MethodInfo _getAnim, _getTree;
        /// <summary>
        /// Keys are station names, so each misconfigured station produces one warning per session.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Set after the first runtime exception; from then on every Postfix call returns
        /// immediately.
        /// </summary>
        private static bool _failed;
        private static int _swapped;

        public static void Install(Harmony harmony)
        {
            try
            {
                var crafting = GameTypes.Resolve("Ascent.AI.TaskCraft");
                var toil = GameTypes.Resolve("Ascent.AI.Toil");
                _toilCraft = GameTypes.Resolve("Ascent.AI.ToilCraft");
                var bill = GameTypes.Resolve("Ascent.Entities.CraftingBill");
                _animTypeType = GameTypes.Resolve("Ascent.Entities.ActionAnimType");
                _treeType = GameTypes.Resolve("Ascent.Entities.AnimTreeDec");

                // GetToils is an iterator: GetToils() assembles a closure and returns it, and every
                // toil is yielded out of that closure's MoveNext.
                var closure = crafting == null ? null : crafting.GetNestedTypes(BindingFlags.NonPublic)
                    .FirstOrDefault(n => n.Name.Contains("<GetToils>"));
                var enumerate = closure == null ? null : AccessTools.Method(closure, "MoveNext");
                // The compiler-generated field that holds the value most recently yielded by
                // MoveNext.
                _current = closure != null ? closure.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(f => f.Name.Contains("__current")) : null;

                _bill = _toilCraft == null ? null : AccessTools.Field(_toilCraft, "bill");
                _animType = toil == null ? null : AccessTools.Field(toil, "AnimType");
                _station = GameTypes.Reader(bill, "Station");
                _actions = _treeType == null ? null : AccessTools.Field(_treeType, "Actions");

                var missing = string.Join(", ",
                    new[] { ("TaskCraft.GetToils iterator", (object)enumerate),
                            ("its current toil", _current), ("ToilCraft.bill", _bill),
                            ("Toil.AnimType", _animType), ("CraftingBill.Station", _station),
                            ("AnimTreeDec.Actions", _actions), ("ActionAnimType", _animTypeType) }
                        .Where(m => m.Item2 == null).Select(m => m.Item1));
                // All members must resolve before patching, because Swap dereferences them without
                // null checks.
                if (missing.Length > 0)
                {
                    AshLog.Warn("Station work animations: game members missing (" + missing + ") — "
                        + "every station keeps the game's standing pose.");
                    return;
                }

                harmony.Patch(enumerate, postfix: new HarmonyMethod(
                    typeof(StationWork).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                AshLog.Info("Station work animations installed — a station X plays a mod's X" + Suffix
                    + " clip while it is crafted at.");
            }
            catch (Exception ex) { AshLog.Error("Station work animations failed to install", ex); }
        }

        /// <summary>Enumerated toil: if one is a craft toil, the bill it runs at, and a declared work
        /// clip exists, request that clip instead of the type default.</summary>
        private static void Postfix(object __instance, bool __result)
        {
            // A false __result means the iterator is finished, and __current no longer holds a new
            // toil.
            if (_failed || !__result) return;
            try
            {
                var t = _current.GetValue(__instance);
                // An exact type match, so subclasses of ToilCraft are left untouched.
                if (t != null && t.GetType() == _toilCraft) Swap(t);
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static void Swap(object toil)
        {
            var station = _station(_bill.GetValue(toil));
            if (station == null) return;
            // Cached from the first station seen; if later stations differ in type, this reader is
            // still the one used.
            if (_decOf == null) _decOf = GameTypes.Reader(station.GetType(), "Dec");
            var dec = _decOf == null ? null : _decOf(station);
            if (dec == null) return;
            if (_decName == null) _decName = dec.GetType().GetProperty("DecName");
            var name = _decName == null ? null : _decName.GetValue(dec) as string;
            if (string.IsNullOrEmpty(name)) return;

            if (_getAnim == null)
            {
                var dbType = (ModLoaderCore.DecAssembly?.GetType("Dec.Database`1"))
                    ?? _animTypeType.BaseType?.Assembly.GetType("Dec.Database`1");
                // Leaves _getAnim null, so the database lookup is retried on the next toil.
                if (dbType == null) return;
                _getAnim = dbType.MakeGenericType(_animTypeType).GetMethod("Get", new[] { typeof(string) });
                _getTree = dbType.MakeGenericType(_treeType).GetMethod("Get", new[] { typeof(string) });
            }
            // For a station named "Forge", this looks up the clip "Forge_Work".
            var clip = _getAnim.Invoke(null, new object[] { name + Suffix });
            if (System.Environment.GetEnvironmentVariable("ASHLOADER_TRACE_WORK") == "1")
                AshLog.Info($"[work-trace] craft toil at '{name}': {name}{Suffix} "
                    + $"{(clip == null ? "not declared" : "declared")}");
            if (clip == null) return;                      // no work clip declared: nothing to change
            var tree = _getTree.Invoke(null, new object[] { TreeName });
            var actions = tree == null ? null : _actions.GetValue(tree) as IDictionary;
            // A clip that is declared but has no tree entry would leave the worker with no
            // animation, so the swap is skipped.
            if (actions == null || !actions.Contains(clip) || actions[clip] == null)
            {
                Once(name, "Station work animations: '" + name + Suffix + "' is declared but the " + TreeName
                    + " tree has no clip for it, so the station keeps the standing pose (add it to the tree's "
                    + "<Actions mode=\"patch\">).");
                return;
            }
            // Replaces the toil's requested clip only after the tree check has confirmed the clip
            // can be played.
            _animType.SetValue(toil, clip);
            // Only the first successful swap in a session is logged, to keep the log short.
            if (_swapped++ == 0) AshLog.Info("Station work animations: '" + name + "' plays " + name + Suffix + ".");
        }

        private static void Fail(Exception ex)
        {
            // One failure disables the feature for the session rather than throwing on every toil.
            _failed = true;
            AshLog.Warn("Station work animations disabled this session: " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void Once(string key, string message)
        {
            if (_warned.Add(key)) AshLog.Warn(message);
        }
    }
}
