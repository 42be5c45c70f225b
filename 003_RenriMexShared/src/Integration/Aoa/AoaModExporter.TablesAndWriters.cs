/*
 * Holds the game's fixed name vocabularies (build categories, needs, skills, traits, decision
 * nodes, objective classes, body parts and more) and the small writers that turn bundle
 * definitions into dec XML text. Most writers take a scope struct by ref that carries the output
 * StringBuilder, a notes list and counters; they append XML fragments and add a note whenever a
 * value is dropped or cannot be confirmed as the mod's own. Names are normalised through Slug on
 * both sides of every bundle lookup and for emitted element names, so they match however the
 * author punctuated them. EmitBehaviorNode recurses through a tree and checks each node against
 * the vocabularies. NoteSkipped gathers what could not be exported, the placeholder assets in use,
 * partial-export notes and the lane and audit reports into UNMAPPED.txt, and writes nothing when
 * all of these are empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    public sealed partial class AoaModExporter : IModExporter
    {
        /// <summary>EntityCategoryDec values the game ships for buildables.</summary>
        private static readonly HashSet<string> GameBuildCategories = new(StringComparer.Ordinal)
        {
            "Orders", "Zones", "Structures", "Furniture", "Crafting", "Electricity",
            "Storage", "Roofs", "Floors", "Defenses", "Research",
        };

        /// <summary>Slot ids the game reads for a HUMAN pawn's wants.</summary>
        private static readonly HashSet<string> HumanNeeds = new(StringComparer.Ordinal)
        {
            "Food", "Sleep", "Comfort", "Purpose",
        };

        /// <summary>Dec files the exporter owns.</summary>
        private static readonly string[] OwnedDecFiles =
        {
            "Factions.xml", "Resources.xml", "Items.xml", "Buildings.xml", "Research.xml",
            "Terrain.xml", "Biomes.xml", "Sounds.xml", "Weapons.xml", "Characters.xml",
            "Tags.xml", "Stations.xml", "Recipes.xml",
        };

        public AoaModExporter() { }
        /// <summary>
        /// The skills that dispatch crafting, each with the speed stat a recipe consults.
        /// </summary>
        private static readonly (string Tag, string Skill)[] DispatchableCraftingSkills =
        {
            ("Mechanics", "CraftingSpeed"),
            ("Cooking",   "CookingSpeed"),
            ("Tailoring", "TailoringSpeed"),
        };

        /// <summary>The gender values the game accepts.</summary>
        private static readonly string[] HairGenders = { "Female", "Male", "None" };

        /// <summary>RoadStyle values.</summary>
        private static readonly string[] RoadStyles =
            { "None", "Spur", "Throughway", "Corner", "Grid" };

        /// <summary>Order classes a group order can name; the game's three are the whole vocabulary.</summary>
        private static readonly string[] GroupOrderClasses =
            { "GroupOrders_DefendArea", "GroupOrders_SimpleList", "GroupOrders_VisitMap" };

        /// <summary>The 22 decision nodes a behaviour tree can compose. A tree composes from
        /// these; it cannot add a node.</summary>
        private static readonly string[] DecisionNodes =
        {
            "Build", "CombatIdle", "Drafted", "Eat", "Expedition", "FightNearbyEnemies",
            "Group", "HaulToBuildSite", "HideFromSnipers", "Idle", "Incapacitated", "Leave",
            "Loadout", "MentalState", "MoveToArea", "Objective", "Orders", "PrepareExpedition",
            "RallyExpedition", "Sleep", "SubTree", "WorkByPriority",
        };

        /// <summary>The decision nodes that hold children; every other node is a leaf.</summary>
        private static readonly string[] BranchNodes = { "SubTree", "Group", "Drafted", "Expedition" };

        /// <summary>The objective classes the game ships. The key is a type, so a mod
        /// picks from these and cannot add another.</summary>
        private static readonly string[] ObjectiveClasses = { "Objective_VisitBase", "Objective_GuardArea" };

        /// <summary>
        /// Builds a PascalCase identifier from letters and digits only. Each run of other
        /// characters marks the next kept character for upper-casing, and characters after the
        /// first of a word keep their case. For example, "iron ore-2" gives "IronOre2", and "3d
        /// model" gives "3dModel", which gets "_" prepended because it starts with a digit. Since
        /// lookups compare slugs, "iron ore" and "Iron-Ore" count as the same name.
        /// </summary>
        private static string Slug(string s)
        {
            // Null, empty or whitespace input has no characters to keep, so it falls back to a
            // fixed name.
            if (string.IsNullOrWhiteSpace(s)) return "Unnamed";
            var sb = new StringBuilder();
            bool up = true;
            foreach (var ch in s)
            {
                if (char.IsLetterOrDigit(ch)) { sb.Append(up ? char.ToUpperInvariant(ch) : ch); up = false; }
                else up = true;
            }
            var r = sb.ToString();
            // Input made only of punctuation or spaces, such as "--", keeps nothing and gets the
            // same fallback as blank input.
            if (r.Length == 0) return "Unnamed";
            // Identifiers here must not start with a digit, so a leading underscore is added.
            if (char.IsDigit(r[0])) r = "_" + r;
            return r;
        }

        /// <summary>
        /// Escapes the three characters that break XML element text. The ampersand goes first so
        /// the entities added afterwards are not escaped again. Quotes are left alone, and the
        /// callers shown place the result only in element text, never in attributes.
        /// </summary>
        private static string Esc(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>JSON string escape — mod.json values are quoted JSON.</summary>
        private static string JsonEsc(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// Formats with at most three decimals, invariant culture and no grouping. So 2 becomes
        /// "2", 1.5 becomes "1.5", 0.12345 becomes "0.123" and 1234.5 becomes "1234.5". Values
        /// smaller than 0.0005 round to zero.
        /// </summary>
        private static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// The game's named body part groups, in the order the assembly declares them.
        /// </summary>
        private static readonly string[] BodyPartGroups =
        {
            "MovementLegs", "MovementFeet", "ConsciousnessBrain", "ManipulationArms",
            "ManipulationHands", "BloodCirculationHeart", "BreathingLungs",
        };

        /// <summary>The game's ten trait groups, in the order the assembly declares them.</summary>
        private static readonly string[] TraitGroups =
        {
            "Outlook", "Strength", "WorkEthic", "Intelligence", "Perception",
            "Discipline", "EmotionalRange", "PainTolerance", "AimSpeed", "Travel",
        };

        /// <summary>All 30 shipped traits. A mod cannot add a trait; this is the vocabulary
        /// for naming one that exists.</summary>
        private static readonly string[] GameTraits =
        {
            "Ambitious", "CarefulAim", "Dim", "Disciplined", "Emotional", "Genius", "Gifted",
            "Gourmet", "HardWorking", "HeavyHanded", "Herculean", "Lazy", "LowProfile",
            "Masochist", "Nimble", "Oblivious", "Optimist", "Packmule", "Perceptive",
            "Pessimist", "Sedentary", "Simpleton", "Strong", "Stylish", "Tough",
            "TriggerHappy", "Undisciplined", "Unfeeling", "Wanderlust", "Wimpy",
        };

        /// <summary>StatDec.StatCategory — the grouping the game's stat sheet reads.</summary>
        private static readonly string[] StatCategories = { "General", "Work", "Combat", "Furniture" };

        /// <summary>The game's twelve skills, in assembly declaration order.</summary>
        private static readonly string[] GameSkills =
        {
            "Construction", "Cooking", "Fieldcraft", "Mechanics", "Medical", "Melee",
            "Mining", "Plants", "Science", "Shooting", "Speech", "Tailoring",
        };

        /// <summary>MusicDec.MusicCategory — the game declares exactly four.</summary>
        private static readonly string[] MusicCategories =
            { "MainMenu", "Regular", "Exploration", "Combat" };

        /// <summary>The seven apparel tags the game ships, in declaration order.</summary>
        private static readonly string[] ShippedApparelTags =
        {
            "Civilian", "CivilianWorker", "CivilianElite", "Elegant", "Inelegant", "Improvised", "Novelty",
        };

        /// <summary>The closed set of body parts.</summary>
        private static readonly string[] ShippedBodyParts =
        {
            "Torso", "Head", "LeftArm", "LeftForearm", "RightArm", "RightForearm",
            "LeftLeg", "LeftLowerLeg", "RightLeg", "RightLowerLeg",
        };

        /// <summary>
        /// Returns the first candidate that is not blank, in array order. When every candidate is
        /// blank, it falls back to the tree's Idle animation, so a slot is never left empty.
        /// </summary>
        private static string PickAnimation(string want, string[] candidates, ref AnimTreeScope scope)
        {
            foreach (var c in candidates) if (!string.IsNullOrWhiteSpace(c)) return c;
            return scope.tree.Idle;
        }

        /// <summary>
        /// Always writes the chosen animation. The note fires only when the author's own path was
        /// blank, which means the chosen value came from the fallback in PickAnimation.
        /// </summary>
        private static void AppendAnimationSlot(string name, string path, string chosen, ref AnimTreeScope scope)
        {
            if (string.IsNullOrWhiteSpace(path))
                scope.notes.Add($"anim tree '{scope.tree.Name}': no {name} animation — fell back to '{chosen}'. Every tree the " +
                                "game ships fills this slot; a creature without it has nothing to play in that state.");
            scope.sb.Append($"                        <{name}>{Esc(chosen)}</{name}>\n");
        }

        private static void AppendStepTimes(string name, List<double> times, ref AnimTreeScope scope)
        {
            // A state with no step times of its own borrows the scope's shared anySteps list. For
            // example, times [0.25, 0.5] produce two <li> entries, "0.25" and "0.5".
            var steps = times is { Count: > 0 } ? times : scope.anySteps;
            // With neither own nor shared times, nothing is written, not even the wrapper element.
            if (steps.Count == 0) return;
            scope.sb.Append($"                        <{name}>\n");
            foreach (var t in steps) scope.sb.Append($"                            <li>{Num(t)}</li>\n");
            scope.sb.Append($"                        </{name}>\n");
        }

        /// <summary>
        /// Writes a name-to-animation map as child elements of the given element. A null map counts
        /// as empty. Blank keys are skipped silently, and blank values are dropped with a note.
        /// Keys the mod does not define are still kept, but with a warning, because they may be
        /// game names. Each kept key adds one to scope.animKeys.
        /// </summary>
        private static void AppendAnimationMap(string element, Dictionary<string, string> map, IEnumerable<string> ownVocab, string kind, ref AnimTreeScope scope)
        {
            var kept = new List<KeyValuePair<string, string>>();
            foreach (var kv in map ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                if (string.IsNullOrWhiteSpace(kv.Value))
                {
                    scope.notes.Add($"anim tree '{scope.tree.Name}': {element} names '{kv.Key}' with no animation and it was " +
                                    "dropped — a slot mapped to nothing plays nothing, and looks authored.");
                    continue;
                }
                // Both sides go through Slug, so an author key "walk cycle" matches a vocabulary
                // entry "WalkCycle".
                if (!ownVocab.Any(v => Slug(v) == Slug(kv.Key)))
                    scope.notes.Add($"anim tree '{scope.tree.Name}': {element} key '{kv.Key}' is not a {kind} this mod defines. " +
                                    "Fine if it is one of the game's; a name that is neither resolves to no dec and fails the whole anim tree at load.");
                kept.Add(kv);
            }
            // When every entry was dropped, the element is omitted entirely instead of being
            // written empty.
            if (kept.Count == 0) return;
            scope.sb.Append($"                <{element}>\n");
            // Keys are emitted as slugs, so the element name matches the spelling used in the
            // check above.
            foreach (var kv in kept) scope.sb.Append($"                    <{Slug(kv.Key)}>{Esc(kv.Value)}</{Slug(kv.Key)}>\n");
            scope.sb.Append($"                </{element}>\n");
            scope.animKeys += kept.Count;
        }

        /// <summary>
        /// Checks whether the name matches, by slug, anything in the bundle's Items, Resources,
        /// Weapons or Apparel lists. A null list counts as empty.
        /// </summary>
        private static bool BundleDefinesCraftable(string name, ref CraftableScope scope)
        {
            var k = Slug(name);
            return (scope.bundle.Items ?? new()).Any(x => Slug(x.Name) == k)
                || (scope.bundle.Resources ?? new()).Any(x => Slug(x.Name) == k)
                || (scope.bundle.Weapons ?? new()).Any(x => Slug(x.Name) == k)
                || (scope.bundle.Apparel ?? new()).Any(x => Slug(x.Name) == k);
        }

        /// <summary>
        /// Narrower than BundleDefinesCraftable: only Items and Resources count as ingredients, so
        /// a weapon or apparel name returns false here.
        /// </summary>
        private static bool BundleDefinesIngredient(string name, ref IngredientScope scope)
        {
            var k = Slug(name);
            return (scope.bundle.Items ?? new()).Any(x => Slug(x.Name) == k)
                || (scope.bundle.Resources ?? new()).Any(x => Slug(x.Name) == k);
        }

        /// <summary>Resolves a node name, with or without its "DecisionNode_" prefix, to the
        /// game's own spelling; null when it is not one of the game's nodes.</summary>
        internal static string? ResolveDecisionNode(string raw)
        {
            // Null input is treated as an empty string, which matches no node and yields null. For
            // example, " decisionnode_eat " trims to "decisionnode_eat", loses the prefix
            // case-insensitively to become "eat", and resolves to "Eat".
            var s = (raw ?? "").Trim();
            if (s.StartsWith("DecisionNode_", StringComparison.OrdinalIgnoreCase)) s = s.Substring("DecisionNode_".Length);
            return DecisionNodes.FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes one node and, recursively, its children, appending to scope.body. The path
        /// locates each node in notes: the second surviving child of a Group under path P gets
        /// "P/Group[1]". A name that does not resolve returns before anything is written or
        /// counted, so its whole subtree is dropped with it.
        /// </summary>
        private static void EmitBehaviorNode(DefinitionBundle.BehaviorNodeDef n, string indent, string path, ref BehaviorTreeScope scope)
        {
            var node = ResolveDecisionNode(n.Node);
            if (node is null)
            {
                scope.notes.Add($"behaviour tree '{scope.name}': '{n.Node}' at {path} is not one of the game's 22 decision " +
                                $"nodes and was dropped. A mod composes from what the game compiled — it cannot add a " +
                                $"node. The vocabulary is: {string.Join(", ", DecisionNodes)}.");
                return;
            }

            // Children with blank names are filtered out silently before the branch check and
            // before indexing.
            bool isBranch = BranchNodes.Contains(node);
            var children = (n.Nodes ?? new List<DefinitionBundle.BehaviorNodeDef>())
                .Where(k => !string.IsNullOrWhiteSpace(k.Node)).ToList();
            // Only the four branch nodes may hold children. A leaf given children keeps its own
            // entry, but the children are discarded with one note.
            if (children.Count > 0 && !isBranch)
            {
                scope.notes.Add($"behaviour tree '{scope.name}': '{node}' at {path} was given {children.Count} child node(s), but " +
                                $"only {string.Join("/", BranchNodes)} hold children — every other node is a leaf, so " +
                                "those children would never be evaluated. They were not emitted.");
                children.Clear();
            }

            var objectives = new List<KeyValuePair<string, string>>();
            // A null objectives map counts as empty. On a node other than Objective, the loop
            // breaks after its first entry, so one note is written per node rather than one per
            // objective.
            foreach (var kv in n.Objectives ?? new Dictionary<string, string>())
            {
                if (node != "Objective")
                {
                    scope.notes.Add($"behaviour tree '{scope.name}': '{node}' at {path} lists objectives, which only the " +
                                    "Objective node reads. Ignored.");
                    break;
                }
                // Matching here is exact and case-sensitive against the two shipped class names,
                // because the key is written out verbatim as the element name.
                if (!ObjectiveClasses.Contains(kv.Key))
                {
                    scope.notes.Add($"behaviour tree '{scope.name}': objective '{kv.Key}' at {path} is not a class the game " +
                                    $"ships ({string.Join(", ", ObjectiveClasses)}) and was dropped. The key is a " +
                                    "System.Type, so a mod picks from these two and cannot add a third.");
                    continue;
                }
                // The target tree is checked by slug against the bundle's trees. An unknown tree
                // only adds a note; the objective is still kept and emitted.
                if (!(scope.bundle.BehaviorTrees ?? new List<DefinitionBundle.BehaviorTreeDef>()).Any(x => Slug(x.Name) == Slug(kv.Value)))
                    scope.notes.Add($"behaviour tree '{scope.name}': objective '{kv.Key}' points at tree '{kv.Value}', which " +
                                    "this mod does not define. Fine if it is the game's; a typo fails the dec at load.");
                objectives.Add(kv);
            }

            // A MaxRange of zero or less counts as unset. Without children, objectives or a used
            // range, the node is written as a self-closing <li/>.
            bool hasBody = children.Count > 0 || objectives.Count > 0 || (node == "FightNearbyEnemies" && n.MaxRange > 0);
            if (n.MaxRange > 0 && node != "FightNearbyEnemies")
                scope.notes.Add($"behaviour tree '{scope.name}': '{node}' at {path} sets MaxRange, which only " +
                                "FightNearbyEnemies reads. Ignored.");

            // Counts every emitted node, including ones written as leaves, before any children are
            // recursed into, so written ends up as the size of the whole emitted tree.
            scope.written++;
            if (!hasBody)
            {
                scope.body.Append($"{indent}<li class=\"DecisionNode_{node}\"/>\n");
                return;
            }

            scope.body.Append($"{indent}<li class=\"DecisionNode_{node}\">\n");
            if (node == "FightNearbyEnemies" && n.MaxRange > 0)
                scope.body.Append($"{indent}    <maxRange>{n.MaxRange}</maxRange>\n");
            if (objectives.Count > 0)
            {
                scope.body.Append($"{indent}    <objectives>\n");
                foreach (var kv in objectives)
                    scope.body.Append($"{indent}        <{kv.Key}>{Slug(kv.Value)}</{kv.Key}>\n");
                scope.body.Append($"{indent}    </objectives>\n");
            }
            if (children.Count > 0)
            {
                scope.body.Append($"{indent}    <Nodes>\n");
                int index = 0;
                foreach (var child in children)
                    EmitBehaviorNode(child, indent + "        ", $"{path}/{node}[{index++}]", ref scope);
                scope.body.Append($"{indent}    </Nodes>\n");
            }
            scope.body.Append($"{indent}</li>\n");
        }

        /// <summary>
        /// Reports whether the bundle's own Terrain list holds the name, compared by slug. A null
        /// list counts as empty.
        /// </summary>
        private static bool BundleDefinesTerrain(string t, ref RoadSurfaceScope scope) =>
            (scope.bundle.Terrain ?? new List<DefinitionBundle.TerrainDef>()).Any(x => Slug(x.Name) == Slug(t));

        /// <summary>
        /// Only warns and never drops: a terrain the bundle lacks may be a base-game one, so it is
        /// left in the output.
        /// </summary>
        private static void CheckRoadTerrain(string t, string role, ref RoadSurfaceScope scope)
        {
            if (!BundleDefinesTerrain(t, ref scope))
                scope.notes.Add($"road surface '{scope.name}': {role} terrain '{t}' is not one this mod ships. If it is a " +
                                "base-game terrain (AsphaltFloor, TiledSidewalk) that is correct; if it is a typo the whole dec fails to load.");
        }

        /// <summary>
        /// Only adds notes and appends no XML. Entries with a weight of zero or less, or a blank
        /// key, are skipped as unused. Any other key the bundle's colour sets lack, by slug, gets a
        /// warning.
        /// </summary>
        private static void CheckColorSets(Dictionary<string, double> map, string slot, ref ColorSetScope scope)
        {
            foreach (var kv in map ?? new Dictionary<string, double>())
            {
                if (kv.Value <= 0 || string.IsNullOrWhiteSpace(kv.Key)) continue;
                if (!(scope.bundle.ColorSets ?? new()).Any(x => Slug(x.Name) == Slug(kv.Key)))
                    scope.notes.Add($"{scope.owner}: {slot} names colour set '{kv.Key}', which this mod does not ship. Fine if " +
                                    "it is one of the game's 37; a typo fails the dec at load.");
            }
        }

        /// <summary>
        /// Trims the value and matches it case-insensitively against the shipped traits, then
        /// writes the game's own spelling. For example, " herculean " becomes "Herculean". A blank
        /// value returns without a note, while an unknown trait is dropped with one.
        /// </summary>
        private static void AppendTrait(string element, string value, ref MoodConditionScope scope)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var hit = GameTraits.FirstOrDefault(x => string.Equals(x, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            if (hit.Length == 0)
                scope.notes.Add($"mood condition '{scope.condition.Name}': {element} '{value}' is not one of the game's 30 traits " +
                                "and was dropped — a mod cannot add a trait, and a dangling one fails the dec.");
            else
                scope.sb.Append($"        <{element}>{hit}</{element}>\n");
        }

        /// <summary>
        /// Writes each stat as a slugged element holding its weight, nested one level deeper than
        /// AppendWeights. A null or empty map writes nothing, not even the wrapper.
        /// </summary>
        private static void AppendStatMap(string element, Dictionary<string, double> map, ref MoodConditionScope scope)
        {
            if (map is null || map.Count == 0) return;
            scope.sb.Append($"            <{element}>\n");
            foreach (var (stat, weight) in map)
                scope.sb.Append($"                <{Slug(stat)}>{Num(weight)}</{Slug(stat)}>\n");
            scope.sb.Append($"            </{element}>\n");
        }

        /// <summary>
        /// Writes straight to the given builder instead of a scope, and adds no notes. When the map
        /// has entries but all of their keys are blank, an empty wrapper element is still written.
        /// </summary>
        private static void AppendWeights(StringBuilder sb, string element, Dictionary<string, double> map)
        {
            if (map is null || map.Count == 0) return;
            sb.Append($"        <{element}>\n");
            foreach (var kv in map)
            {
                // A blank slot id would emit <></>; drop it.
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                sb.Append($"            <{Slug(kv.Key)}>{Num(kv.Value)}</{Slug(kv.Key)}>\n");
            }
            sb.Append($"        </{element}>\n");
        }

        private static void EmitRenderer(StringBuilder sb, AssetLane lane, string? previewModel,
                                          bool withCollider = false, string propsClass = "MeshRendererProps",
                                          string? rotation = null, string? offset = null,
                                          (int W, int L)? footprint = null,
                                          bool meshDirectory = false,
                                          string meshFallback = @"Models/Items/Wood")
        {
            // The lane supplies the mesh path and material for the preview model. A null model is
            // passed as an empty string, along with the mesh fallback and DefaultMaterial.
            var (meshPath, material) = lane.Renderer(previewModel ?? "", meshFallback, DefaultMaterial);
            sb.Append($"        <Renderer class=\"{propsClass}\">\n");
            // A building mesh (WoodGate) is per-direction: the dec points at the SET, not a .glb.
            if (meshDirectory) sb.Append("            <MeshDirectory>Models/Walls/Wall</MeshDirectory>\n");
            else sb.Append($"            <MeshPath>{meshPath}</MeshPath>\n");
            sb.Append($"            <Material>{material}</Material>\n");
            // Rotation and offset are written exactly as given, without escaping.
            if (rotation is not null) sb.Append($"            <Rotation>{rotation}</Rotation>\n");
            if (offset is not null) sb.Append($"            <Offset>{offset}</Offset>\n");
            if (withCollider)
            {
                // A box collider, sized to the footprint where the footprint is known.
                sb.Append("            <CollisionProvider class=\"ShapeCollisionProvider\">\n");
                sb.Append("                <CollisionDefinition class=\"ShapeColliderDefinition\">\n");
                // With a footprint, the box is W by L and one unit tall, centred at a height of
                // 0.5 so that its base sits at zero. For example, footprint (2, 3) gives a BoxSize
                // of "2, 1.0, 3".
                if (footprint is { } f)
                {
                    sb.Append("                    <LocalPosition>0.0, 0.5, 0.0</LocalPosition>\n");
                    sb.Append("                    <ShapeData>\n");
                    sb.Append("                        <Shape>Box</Shape>\n");
                    sb.Append($"                        <BoxSize>{f.W}, 1.0, {f.L}</BoxSize>\n");
                }
                else
                {
                    // Without a footprint, a thin 0.8 by 0.8 slab, 0.1 tall, is centred at 0.05 so
                    // it rests on the ground.
                    sb.Append("                    <LocalPosition>0.0, 0.05, 0.0</LocalPosition>\n");
                    sb.Append("                    <ShapeData>\n");
                    sb.Append("                        <Shape>Box</Shape>\n");
                    sb.Append("                        <BoxSize>0.8, 0.1, 0.8</BoxSize>\n");
                }
                sb.Append("                    </ShapeData>\n");
                sb.Append("                </CollisionDefinition>\n");
                sb.Append("            </CollisionProvider>\n");
            }
            sb.Append("        </Renderer>\n");
        }

        /// <summary>
        /// Assembles UNMAPPED.txt under outRoot from four parts: bundle categories that have no
        /// export, placeholder base-game assets, emit notes for partly exported definitions, and
        /// the lane and audit reports. Sections appear in a fixed order: dropped, partial,
        /// placeholders, then the raw reports. File.WriteAllText replaces any existing file and
        /// throws if outRoot does not exist.
        /// </summary>
        private static void NoteSkipped(string outRoot, DefinitionBundle b, AssetLane lane,
                                         ExportAudit.Result? audit, List<string>? emitNotes = null)
        {
            var dropped = new List<string>();
            // A null list makes the comparison false, so absent and empty categories are both
            // treated as nothing dropped.
            if (b.Vehicles?.Count > 0)
                dropped.Add($"{b.Vehicles.Count} vehicle(s) — ⛔ THE GAME HAS NO VEHICLE DEC. Nothing to map onto.");
            if (b.Quests?.Count > 0)
                dropped.Add($"{b.Quests.Count} quest(s) — ⛔ THE GAME HAS NO QUEST DEC of any kind. Not a pending mapping: there is no quest, mission or objective dec in the assembly at all.");
            if (b.StatusEffects?.Count > 0)
                dropped.Add("" +
                    $"{b.StatusEffects.Count} status effect(s) — there is no dec named for a status, " +
                    $"condition, hediff or buff among the shipped Decs, and this bundle's StatusEffectDef " +
                    $"carries a duration and modifiers that nothing here holds. ⇒ What the game DOES have is " +
                    $"the mood system, and this exporter now emits it: a MoodEffectDec is a named mood change " +
                    $"with a magnitude and an optional DurationHours, applied by a MoodConditionDec tied to a " +
                    $"need, an apparel tag, a trait or pain. If what you meant was a temporary mood, author it " +
                    $"as MoodEffects + MoodConditions instead of a status effect.");
            if (b.Events?.Count > 0)
                dropped.Add($"{b.Events.Count} event(s) — WorldEventDec exists but the game ships exactly ONE, too thin a sample to derive a schema from");
            // Scene objects are never a def; they are listed so the drop is not silent.
            if (b.Scene?.Count > 0)
                dropped.Add($"{b.Scene.Count} placed scene object(s) — not a definition at all: Crucible reads " +
                             "these to rebuild a preview of the author's scene, and there is no dec that places an " +
                             "object on a live map. Listed because saying nothing left an author to assume otherwise.");

            // True when at least one resource, item or building exists. Null lists count as none.
            // This gates the mesh and material placeholder lines.
            var usedCount = (b.Resources?.Count > 0 || b.Items?.Count > 0 || b.Buildings?.Count > 0) ? true : false;

            var placeholders = new List<string>();
            // With no lane, the fallback is assumed to be in use and listed. With a lane, the line
            // is listed only when it counted at least one fallback.
            if (usedCount && (lane is null || lane.MeshFallbacks > 0))
                placeholders.Add($"mesh on {Things(lane?.MeshFallbacks)} with no model of their own: Models/Items/Wood");
            if (usedCount && (lane is null || lane.MaterialFallbacks > 0))
                placeholders.Add($"material on {Things(lane?.MaterialFallbacks)}: {DefaultMaterial} — a material is read out of the mesh's own .glb, so a thing ships its own material only when it ships its own mesh AND that mesh carries one.");
            if (b.Research?.Count > 0 && (lane is null || lane.IconFallbacks > 0))
                placeholders.Add("icon on every research node with none of its own: UI/Items/PotatoIcon");
            if (b.Items?.Count > 0)
            {
                if (lane is null || lane.IconFallbacks > 0)
                    placeholders.Add("icon on every item with none of its own: UI/Items/PotatoIcon (without one an item loads but never draws)");
                // Listed whenever items exist, whatever the lane reports, because category mapping
                // runs for every item.
                placeholders.Add("item Category is mapped onto the game's EntityCategoryDecs; anything unrecognised becomes Resources");
            }

            var laneReport = lane?.Report() ?? "";
            var auditReport = audit is not null ? ExportAudit.Report(audit) : "";
            var partial = emitNotes ?? new List<string>();
            // When there is nothing to report, the method returns before creating a file.
            if (dropped.Count == 0 && placeholders.Count == 0 && partial.Count == 0
                && laneReport.Length == 0 && auditReport.Length == 0) return;

            var sb = new StringBuilder();
            if (dropped.Count > 0)
                sb.Append("These bundle categories were NOT exported:\n  - ")
                  .Append(string.Join("\n  - ", dropped))
                  .Append("\n\nThe ones marked ⛔ have no counterpart in the game at all and are not pending work.\n" +
                          "The rest need bespoke mapping onto a dec type the game does ship.\n");
            // Whenever any partial note exists, the fixed paragraph about crafting skills is
            // appended after the list, whatever those notes say.
            if (partial.Count > 0)
                sb.Append("\nEXPORTED, BUT NOT IN FULL — what each definition lost, and why:\n  - ")
                  .Append(string.Join("\n  - ", partial))
                  .Append("\n\n  A recipe's crafting skill is a SkillDec reference and this game has twelve skills,\n" +
                          "  none of them named \"Crafting\" (the bundle's default). A dangling typed reference\n" +
                          "  fails dec loading for the whole mod, so the exporter reports it rather than guessing.\n");
            if (placeholders.Count > 0)
                sb.Append("\nPLACEHOLDER BASE-GAME ASSETS were used so the defs load and render. Replace them\n" +
                          "with your own once they are pipelined:\n  - ")
                  .Append(string.Join("\n  - ", placeholders)).Append('\n');
            sb.Append(laneReport);
            sb.Append(auditReport);

            File.WriteAllText(Path.Combine(outRoot, "UNMAPPED.txt"), sb.ToString());
        }
    }
}
