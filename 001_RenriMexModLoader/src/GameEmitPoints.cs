using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader {
    /// <summary>Harmony postfixes on game methods that turn game events into bus emits. Every game type and
    /// member is resolved by name at install time; a missing one is logged and that emit point is skipped.</summary>
    internal static class GameEmitPoints {
        private static FieldInfo _destLabel, _destDescription;  // DestinationDec Label/Description

        private static FieldInfo _expDestination, _destDec;     // Expedition.Destination, Destination.Dec

        // ——— Cold-emit payload-field references (DamageDealt/AgentGroupSpawned) ———
        // Resolved best-effort at Install() via known game field names; every accessor is null-safe.
        private static FieldInfo _healthOwner;      // ComplexHealthTracker owner/entity/parent  (DamageDealt target)
        private static FieldInfo _dmgAmount;        // DamageData.Amount/FinalDamage/Damage/Value (DamageDealt amount)
        private static FieldInfo _groupFaction;     // AgentGroup.Faction                          (AgentGroupSpawned faction) — field fallback
        private static PropertyInfo _groupFactionProp; // AgentGroup.Faction as a property — tried first
        private static FieldInfo _factionDisplayName; // FactionDec.DisplayName                     (AgentGroupSpawned faction name)

        // ——— GameTick-throttled CombatState poll ———
        // Every CombatPollEveryTicks GameTick postfixes we walk the active map's spawned humans and count
        // the player's hostiles via FactionManager.IsRelationshipHostile; the cold CombatState event
        // fires only on a CHANGE of that boolean.
        private static bool _inCombat;
        private static int _combatPollSkip;
        private const int CombatPollEveryTicks = 30;

        // Cached poll reflection: Active → ActiveMap → GetSpawnedEntities<Human>() → FactionManager.
        private static MethodInfo _getSpawnedHumans;                 // GetSpawnedEntities<Human>()
        private static PropertyInfo _worldActive;                    // World.Active (static)
        private static PropertyInfo _activeMap;                      // ActiveMap
        private static PropertyInfo _humanFaction;                   // Human.Faction
        private static PropertyInfo _agentIsDeadOrDowned;            // Agent.IsDeadOrDowned
        private static MethodInfo _factionManagerIsHostile;          // FactionManager.IsRelationshipHostile(fa, fb)

        /// <summary>Installs the game-level emit points. Individual failures are isolated and logged.</summary>
        public static void Install(Harmony harmony) {
            InstallGameTick(harmony);
            InstallDestinationDiscovered(harmony);
            InstallExpeditionStarted(harmony);
            InstallWorldClosed(harmony);
            InstallPawnDied(harmony);
            InstallPawnDowned(harmony);
            InstallDamageDealt(harmony);
            InstallAgentGroupSpawned(harmony);
        }

        // ========================== Resolution helpers ==========================

        private static Assembly FindGameAsm(string probeType) {
            // Returns the first loaded assembly that defines the probe type, or null if the game
            // assembly isn't loaded yet.
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetType(probeType, false) != null);
        }

        /// <summary>Resolves a type by exact full name across all loaded assemblies. Null when not found.</summary>
        private static Type FindGameType(params string[] fullNames) {
            // Assemblies are the outer loop, so an earlier-loaded assembly wins even for a later
            // candidate name.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var n in fullNames) {
                    var t = asm.GetType(n, false);
                    if (t != null) return t;
                }
            return null;
        }

        /// <summary>First field of <paramref name="t"/> matching any of <paramref name="names"/>, or null.</summary>
        private static FieldInfo FindField(Type t, params string[] names) {
            foreach (var n in names) {
                var fi = AccessTools.Field(t, n);
                if (fi != null) return fi;
            }
            return null;
        }

        // ========================== Emit-point installs ==========================

        /// <summary>Patches MouseMode.Update, which runs every game frame — our GameTick clock.</summary>
        private static void InstallGameTick(Harmony harmony) {
            try {
                var asm = FindGameAsm("Ascent.UI.MouseMode");
                if (asm == null) { AshLog.Warn("Emit points: game assembly (Ascent.UI.MouseMode) not found — GameTick skipped."); return; }

                var mouseMode = asm.GetType("Ascent.UI.MouseMode");
                var target = AccessTools.Method(mouseMode, "Update");
                if (target == null) { AshLog.Warn("Emit points: Ascent.UI.MouseMode.Update not found — GameTick not installed."); return; }

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(MouseModeUpdatePostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(target, postfix: post);
                AshLog.Info("Emit point installed: MouseMode.Update -> hot channel Bus.GameTick.");
            } catch (Exception e) { AshLog.Error("Installing GameTick emit point failed (non-fatal)", e); }
        }

        private static void InstallDestinationDiscovered(Harmony harmony) {
            try {
                var asm = FindGameAsm("Ascent.Maps.ExpeditionManager");
                if (asm == null) { AshLog.Warn("Emit points: Ascent.Maps.ExpeditionManager not found — DestinationDiscovered skipped."); return; }

                var expType = asm.GetType("Ascent.Maps.ExpeditionManager");
                var addMethod = AccessTools.Method(expType, "AddDestination");

                if (addMethod == null) { AshLog.Warn("Emit points: ExpeditionManager.AddDestination not found — DestinationDiscovered not installed."); return; }

                // DestinationDec reflection caching — label and description for the event payload.
                var destDecType = asm.GetType("Ascent.Maps.DestinationDec");
                if (destDecType != null) {
                    _destLabel = AccessTools.Field(destDecType, "Label");
                    _destDescription = AccessTools.Field(destDecType, "Description");
                }

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(AddDestinationPostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(addMethod, postfix: post);
                AshLog.Info("Emit point installed: ExpeditionManager.AddDestination -> cold Bus.Emit('DestinationDiscovered').");
            } catch (Exception e) { AshLog.Error("Installing DestinationDiscovered emit point failed (non-fatal)", e); }
        }

        /// <summary>MouseMode.Update postfix: every game frame — our GameTick clock. The combat poll runs
        /// BEFORE the GameTick SubscriberCount early-out, since CombatState subscribers don't subscribe to
        /// GameTick; the poll has its own subscriber check.</summary>
        public static void MouseModeUpdatePostfix(object __instance) {
            // Runs before the GameTick early-out so combat polling continues even when nothing
            // listens to GameTick.
            PollCombatState();
            if (Bus.GameTick.SubscriberCount == 0) return;
            Bus.GameTick.Publish(new GameTickData(__instance));
        }

        // The first AddDestination argument is taken via Harmony's __0 parameter; the event carries the
        // DestinationDec's Label and Description.
        public static void AddDestinationPostfix(object __0) {
            if (__0 == null) return;
            if (Bus.SubscriberCount("DestinationDiscovered") == 0) return;
            // Missing Label/Description fields yield null strings in the payload rather than
            // skipping the event.
            string label = _destLabel?.GetValue(__0) as string;
            string description = _destDescription?.GetValue(__0) as string;
            Bus.Emit("DestinationDiscovered", new DestinationDiscoveredEvent(__0, label, description));
        }

        /// <summary>Patches ExpeditionManager.StartExpedition and emits ExpeditionStarted on the cold channel
        /// with the destination's Dec as data.</summary>
        private static void InstallExpeditionStarted(Harmony harmony) {
            try {
                var asm = FindGameAsm("Ascent.Maps.ExpeditionManager");
                if (asm == null) { AshLog.Warn("Emit points: Ascent.Maps.ExpeditionManager not found — ExpeditionStarted skipped."); return; }

                var expType = asm.GetType("Ascent.Maps.ExpeditionManager");
                var startMethod = AccessTools.Method(expType, "StartExpedition");
                if (startMethod == null) { AshLog.Warn("Emit points: ExpeditionManager.StartExpedition not found — ExpeditionStarted not installed."); return; }

                var expeditionType = asm.GetType("Ascent.Maps.Expedition");
                var destinationType = asm.GetType("Ascent.Maps.Destination");
                if (expeditionType != null) _expDestination = AccessTools.Field(expeditionType, "Destination");
                if (destinationType != null) _destDec = AccessTools.Field(destinationType, "Dec");

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(StartExpeditionPostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(startMethod, postfix: post);
                AshLog.Info("Emit point installed: ExpeditionManager.StartExpedition -> cold Bus.Emit('ExpeditionStarted').");
            } catch (Exception e) { AshLog.Error("Installing ExpeditionStarted emit point failed (non-fatal)", e); }
        }

        // __0 is the first StartExpedition argument; its Destination.Dec is read only when someone subscribed.
        public static void StartExpeditionPostfix(object __0) {
            if (__0 == null) return;
            if (Bus.SubscriberCount("ExpeditionStarted") == 0) return;
            object destination = _expDestination?.GetValue(__0);
            // Both links must resolve; a missing Destination or Dec suppresses the event instead
            // of emitting a null payload.
            object dec = destination != null ? _destDec?.GetValue(destination) : null;
            if (dec == null) return;
            Bus.Emit("ExpeditionStarted", new ExpeditionStartedEvent(dec));
        }

        /// <summary>Patches MainMenu.ReturnFromGame() and emits a payload-less WorldClosed.</summary>
        private static void InstallWorldClosed(Harmony harmony) {
            try {
                var asm = FindGameAsm("Ascent.UI.MainMenu");
                if (asm == null) { AshLog.Warn("Emit points: Ascent.UI.MainMenu not found — WorldClosed skipped."); return; }

                var mainMenu = asm.GetType("Ascent.UI.MainMenu");
                // Type.EmptyTypes restricts the match to the parameterless overload.
                var target = AccessTools.Method(mainMenu, "ReturnFromGame", Type.EmptyTypes);
                if (target == null) { AshLog.Warn("Emit points: MainMenu.ReturnFromGame not found — WorldClosed not installed."); return; }

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(ReturnFromGamePostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(target, postfix: post);
                AshLog.Info("Emit point installed: MainMenu.ReturnFromGame -> cold Bus.Emit('WorldClosed').");
            } catch (Exception e) { AshLog.Error("Installing WorldClosed emit point failed (non-fatal)", e); }
        }

        // Payload-less, so the instance param is intentionally not declared.
        public static void ReturnFromGamePostfix() {
            if (Bus.SubscriberCount("WorldClosed") == 0) return;
            Bus.Emit("WorldClosed", null);
        }

        // ========================== Cold-emit postfix installers ==========================

        /// <summary>Patches Agent.Kill() (zero params) and emits PawnDied. Kill takes no source parameter,
        /// so the killer faction name in the payload is null.</summary>
        private static void InstallPawnDied(Harmony harmony) {
            try {
                var agentType = FindGameType("Ascent.Things.Agent", "Ascent.Entities.Agent");
                if (agentType == null) { AshLog.Warn("Emit points: Agent type not found — PawnDied skipped."); return; }

                // Only the zero-parameter Kill overload is patched; other overloads raise no
                // PawnDied.
                var killMethod = AccessTools.Method(agentType, "Kill", Type.EmptyTypes);
                if (killMethod == null) { AshLog.Warn("Emit points: Agent.Kill not found — PawnDied not installed."); return; }

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(AgentKillPostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(killMethod, postfix: post);
                AshLog.Info("Emit point installed: Agent.Kill -> cold Bus.Emit('PawnDied').");
            } catch (Exception e) { AshLog.Error("Installing PawnDied emit point failed (non-fatal)", e); }
        }

        /// <summary>Patches the TaskIncapacitated(Agent) constructor and emits PawnDowned. The constructor
        /// carries no hit-source parameter, so the hitting faction name in the payload is null.</summary>
        private static void InstallPawnDowned(Harmony harmony) {
            try {
                var agentType = FindGameType("Ascent.Things.Agent", "Ascent.Entities.Agent");
                var taskType = FindGameType("Ascent.AI.TaskIncapacitated");
                if (agentType == null || taskType == null) { AshLog.Warn("Emit points: TaskIncapacitated/Agent not found — PawnDowned skipped."); return; }

                // Only the constructor taking exactly one Agent is patched.
                var ctor = AccessTools.Constructor(taskType, new[] { agentType });
                if (ctor == null) { AshLog.Warn("Emit points: TaskIncapacitated(Agent) ctor not found — PawnDowned not installed."); return; }

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(TaskIncapacitatedPostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(ctor, postfix: post);
                AshLog.Info("Emit point installed: TaskIncapacitated(Agent) -> cold Bus.Emit('PawnDowned').");
            } catch (Exception e) { AshLog.Error("Installing PawnDowned emit point failed (non-fatal)", e); }
        }

        /// <summary>Patches ComplexHealthTracker.Damage and emits DamageDealt with the tracker's owner and the
        /// damage amount. The owner field and the amount field are resolved against a small list of known
        /// names. Postfix only — never mutates the damage.</summary>
        private static void InstallDamageDealt(Harmony harmony) {
            try {
                var trackerType = FindGameType("Ascent.Entities.ComplexHealthTracker", "Ascent.Things.ComplexHealthTracker");
                if (trackerType == null) { AshLog.Warn("Emit points: ComplexHealthTracker not found — DamageDealt skipped."); return; }

                var dmgMethod = AccessTools.Method(trackerType, "Damage");
                if (dmgMethod == null) { AshLog.Warn("Emit points: ComplexHealthTracker.Damage not found — DamageDealt not installed."); return; }

                _healthOwner = FindField(trackerType, "owner", "entity", "parent", "_owner", "_entity");
                var dmgDataType = FindGameType("Ascent.Entities.DamageData", "Ascent.Things.DamageData");
                if (dmgDataType != null) _dmgAmount = FindField(dmgDataType, "Amount", "FinalDamage", "Damage", "Value", "amount");

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(HealthDamagePostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(dmgMethod, postfix: post);
                AshLog.Info("Emit point installed: ComplexHealthTracker.Damage -> cold Bus.Emit('DamageDealt').");
            } catch (Exception e) { AshLog.Error("Installing DamageDealt emit point failed (non-fatal)", e); }
        }

        // Killer faction is null — Agent.Kill takes no source parameter.
        public static void AgentKillPostfix(object __instance) {
            if (__instance == null) return;
            if (Bus.SubscriberCount("PawnDied") == 0) return;
            Bus.Emit("PawnDied", new PawnDiedEvent(__instance, null));
        }

        // Hitting faction is null — TaskIncapacitated's ctor takes only the Agent.
        public static void TaskIncapacitatedPostfix(object __0) {
            if (__0 == null) return;
            if (Bus.SubscriberCount("PawnDowned") == 0) return;
            Bus.Emit("PawnDowned", new PawnDownedEvent(__0, null));
        }

        // The cold DamageDealt event carries the tracker's owner; no event when the owner doesn't resolve.
        public static void HealthDamagePostfix(object __instance, object __0) {
            if (__instance == null) return;
            if (Bus.SubscriberCount("DamageDealt") == 0) return;
            // The owner field is resolved once against several candidate names; when none matched,
            // no DamageDealt events are emitted.
            object rawOwner = _healthOwner?.GetValue(__instance);
            if (rawOwner == null) return;
            // The amount defaults to 0 when DamageData or its amount field did not resolve; the
            // event still fires as long as the owner resolved.
            double amount = 0;
            if (_dmgAmount != null && __0 != null) {
                try {
                    amount = System.Convert.ToDouble(_dmgAmount.GetValue(__0));
                } catch { amount = 0; }
            }
            Bus.Emit("DamageDealt", new DamageDealtEvent(rawOwner, amount));
        }

        /// <summary>Patches AgentGroup.SpawnAgents() and emits AgentGroupSpawned. Game faction metadata is best-effort
        /// from reflection and may be null when the group has no resolvable faction.</summary>
        private static void InstallAgentGroupSpawned(Harmony harmony) {
            try {
                var agentGroupType = FindGameType("Ascent.Maps.AgentGroup");
                if (agentGroupType == null) { AshLog.Warn("Emit points: AgentGroup not found — AgentGroupSpawned skipped."); return; }

                var spawnMethod = AccessTools.Method(agentGroupType, "SpawnAgents");
                if (spawnMethod == null) { AshLog.Warn("Emit points: AgentGroup.SpawnAgents not found — AgentGroupSpawned not installed."); return; }

                _groupFaction = FindField(agentGroupType, "Faction", "faction", "_faction");
                _groupFactionProp = AccessTools.Property(agentGroupType, "Faction");
                var factionDecType = FindGameType("Ascent.Worlds.FactionDec");
                if (factionDecType != null) _factionDisplayName = FindField(factionDecType, "DisplayName");

                var post = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(SpawnAgentsPostfix), BindingFlags.Static | BindingFlags.Public));
                harmony.Patch(spawnMethod, postfix: post);
                AshLog.Info("Emit point installed: AgentGroup.SpawnAgents -> cold Bus.Emit('AgentGroupSpawned').");
            } catch (Exception e) { AshLog.Error("Installing AgentGroupSpawned emit point failed (non-fatal)", e); }
        }

        /// <summary>
        /// Parameters are taken by position: __0 and __3 are passed through to the payload, __2
        /// supplies the count and __3 is kept only if it is a string.
        /// </summary>
        public static void SpawnAgentsPostfix(object __instance, object __0, object __2, object __3) {
            if (Bus.SubscriberCount("AgentGroupSpawned") == 0) return;
            try {
                string faction = null;
                // The property is tried first; when it exists the field fallback is never read,
                // even if the property returns null.
                object fac = _groupFactionProp != null ? _groupFactionProp.GetValue(__instance) : _groupFaction?.GetValue(__instance);
                if (fac != null && _factionDisplayName != null) faction = _factionDisplayName.GetValue(fac) as string;
                // A non-collection third argument counts as zero rather than failing the event.
                int count = (__2 as ICollection)?.Count ?? 0;
                Bus.Emit("AgentGroupSpawned", new AgentGroupSpawnedEvent(__instance, __0, faction, count, __3 as string));
            } catch (Exception ex) { AshLog.Warn("AgentGroupSpawned emit skipped: " + ex.Message); }
        }

        // ========================== CombatState poll ==========================

        /// <summary>GameTick-throttled CombatState producer: every <see cref="CombatPollEveryTicks"/>
        /// GameTick postfixes, counts the player's hostiles on the active map and emits the cold
        /// CombatState event ONLY when the in-combat boolean flips. Does nothing without CombatState
        /// subscribers; failures are logged as warnings and never thrown out of the GameTick postfix.</summary>
        public static void PollCombatState() {
            if (Bus.SubscriberCount("CombatState") == 0) return;
            // The counter starts at zero, so the first poll after a CombatState subscriber appears
            // runs at once; later polls run every 30th GameTick postfix.
            if (--_combatPollSkip > 0) return;
            _combatPollSkip = CombatPollEveryTicks;
            try {
                int hostiles = CountHostilesOnMap();
                bool inCombat = hostiles > 0;
                // _inCombat starts false, so a map with no hostiles never raises an initial event;
                // the first event is always the flip to true.
                if (inCombat == _inCombat) return;                   // no flip → no event
                _inCombat = inCombat;
                Bus.Emit("CombatState", new CombatStateEvent(inCombat, hostiles));
            } catch (Exception ex) {
                AshLog.Warn("CombatState poll skipped: " + ex.Message);
            }
        }

        /// <summary>Counts living, standing humans hostile to the player on the active map. Returns 0 when
        /// the world, map, entities or faction data aren't available.</summary>
        private static int CountHostilesOnMap() {
            var worldType = FindGameType("Ascent.Worlds.World");
            if (worldType == null) return 0;
            // Reflection members are cached on first success; a null lookup is retried on the next
            // poll because ??= only assigns over null.
            _worldActive ??= AccessTools.Property(worldType, "Active");
            object world = _worldActive?.GetValue(null);            // static property
            if (world == null) return 0;
            // ActiveMap is looked up on the runtime world type, so the cache assumes that type
            // never changes.
            _activeMap ??= AccessTools.Property(world.GetType(), "ActiveMap");
            object map = _activeMap?.GetValue(world);
            if (map == null) return 0;

            var humanType = FindGameType("Ascent.Entities.Human");
            if (humanType == null) return 0;
            // GetSpawnedEntities is closed over Human once; the generic instance is reused for
            // every later poll.
            _getSpawnedHumans ??= AccessTools.Method(map.GetType(), "GetSpawnedEntities")?.MakeGenericMethod(humanType);
            var spawned = _getSpawnedHumans?.Invoke(map, null) as IEnumerable;
            if (spawned == null) return 0;

            var factionType = FindGameType("Ascent.Worlds.FactionManager");
            _factionManagerIsHostile ??= factionType != null
                ? AccessTools.Method(factionType, "IsRelationshipHostile") : null;
            // FactionManager is read off the active world, not the map.
            object factions = AccessTools.Property(world.GetType(), "FactionManager")?.GetValue(world);
            var factionDecOfType = FindGameType("Ascent.Worlds.FactionDecOf");
            // Player is read from a static field; a null here means no combat can be detected and
            // the count is 0.
            object player = AccessTools.Field(factionDecOfType, "Player")?.GetValue(null);
            if (factions == null || player == null || _factionManagerIsHostile == null) return 0;

            int hostiles = 0;
            foreach (object human in spawned) {
                if (human == null) continue;
                // Cached from the first non-null human's runtime type; humans of other subclasses
                // reuse the same PropertyInfo.
                _humanFaction ??= AccessTools.Property(human.GetType(), "Faction");
                _agentIsDeadOrDowned ??= AccessTools.Property(human.GetType(), "IsDeadOrDowned");
                object downed = _agentIsDeadOrDowned?.GetValue(human);
                // A null or non-bool result is treated as alive, so the human still counts if
                // hostile.
                if (downed is true) continue;                         // downed/dead humans aren't threats
                object fac = _humanFaction?.GetValue(human);
                if (fac == null) continue;
                // Argument order is the human's faction first, then the player's.
                object verdict = _factionManagerIsHostile.Invoke(factions, new[] { fac, player });
                if (verdict is true) hostiles++;
            }
            return hostiles;
        }
    }
}
