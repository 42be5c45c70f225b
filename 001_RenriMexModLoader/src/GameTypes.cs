using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenriMex.ModLoader {
    /// <summary>Version-adaptive game-type resolver.</summary>
    /// <remarks>
    /// <para>A game type reference is data, never a compiled-in type identity. Consumers hold ordered
    /// lists of candidate full names and delegate lookup here; <see cref="Resolve"/> searches the game
    /// assembly and returns the first match. Member readers return null when the member is missing.</para>
    ///
    /// <para>The entity-layer generation (<c>"entities"</c> vs <c>"things"</c>) is probed once on the
    /// first successful resolve and exposed as <see cref="Generation"/>.</para>
    /// </remarks>
    internal static class GameTypes {
        /// <summary>The loaded game assembly — the assembly defining <c>Ascent.Engine.GameRoot</c>;
        /// resolved once and cached. Null when the game assembly isn't loaded yet.</summary>
        private static Assembly _gameAsm;
        public static Assembly GameAssembly {
            get {
                // A null result is not cached, so lookups repeat until the game assembly has
                // loaded.
                if (_gameAsm != null) return _gameAsm;
                _gameAsm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetType("Ascent.Engine.GameRoot", false) != null);
                return _gameAsm;
            }
        }

        /// <summary>Which entity-layer generation the game assembly uses: <c>"entities"</c>, <c>"things"</c>,
        /// or <c>"unknown"</c> until the first successful resolve.</summary>
        public static string Generation { get; private set; } = "unknown";

        private static bool _probed;

        /// <summary>
        /// Runs at most once; if neither marker type exists, Generation stays "unknown" but is
        /// never probed again.
        /// </summary>
        private static void Probe(Assembly asm) {
            _probed = true;
            if (asm.GetType("Ascent.Entities.Entity", false) != null) Generation = "entities";
            else if (asm.GetType("Ascent.Things.Thing", false) != null) Generation = "things";
            AshLog.Info("Game entity-layer generation: " + Generation + ".");
        }

        /// <summary>Resolves a game type by ordered candidate list against the GAME assembly only, so a
        /// mod's namesake type is never picked up. Returns null (and records the candidate list in
        /// <see cref="Unresolved"/>) when nothing matches; callers must guard against null and should
        /// cache the result rather than call this on a hot path.</summary>
        public static Type Resolve(params string[] candidates) {
            Assembly asm = GameAssembly;
            // A null game assembly is recorded like a miss, so early calls show up in Unresolved.
            if (asm == null) { Record(candidates); return null; }
            foreach (string name in candidates) {
                Type t = asm.GetType(name, false);
                if (t != null) {
                    // The probe waits for a successful resolve so it sees the loaded game
                    // assembly.
                    if (!_probed) Probe(asm);
                    return t;
                }
            }
            Record(candidates);
            return null;
        }

        /// <summary>Reader for a field or, failing that, a readable property by name (public or non-public,
        /// instance or static). Null when neither exists on the running build.</summary>
        public static Func<object, object> Reader(Type owner, string name) {
            if (owner == null) { Record(new[] { "<null type>." + name }); return null; }
            FieldInfo f = owner.GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Fields win over properties of the same name.
            if (f != null) return f.GetValue;
            PropertyInfo p = owner.GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Write-only properties are treated as missing.
            if (p != null && p.CanRead) return obj => p.GetValue(obj);
            Record(new[] { owner.FullName + "." + name });
            return null;
        }

        private static readonly List<string> _unresolved = new List<string>();
        /// <summary>Candidate lists and members that failed to resolve, each recorded once.
        /// Empty under normal operation.</summary>
        public static IReadOnlyList<string> Unresolved => _unresolved;

        private static void Record(IEnumerable<string> candidates) {
            // Entries are keyed by the joined list, so the same candidates in a different order
            // record separately.
            string joined = string.Join(" | ", candidates);
            if (!_unresolved.Contains(joined)) _unresolved.Add(joined);
        }
    }
}
