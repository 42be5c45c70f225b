/*
 * Holds one exported mod as a single object graph of plain data, with no methods of its own. A
 * fresh bundle carries header values, a ModAbout manifest, one list per definition category, and a
 * list of placed scene objects. Every collection and nested object is created by an initializer,
 * except the tree roots and visit plans noted below, so a newly built bundle has empty lists
 * rather than nulls. Definitions point at each other through id strings. Some of those properties
 * carry a References tag naming the bundle list or lists the id should come from. Several nested
 * shapes form trees: loot tables, spawn tables, body parts and behavior nodes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenriMex.Shared.Contracts
{
    /// <summary>
    /// Root container that is filled and read field by field. A bundle built with new starts with
    /// every category list empty, so callers can add to any list without a null check unless
    /// something later assigns null to it.
    /// </summary>
    public class DefinitionBundle
    {
        /// <summary>
        /// Every newly constructed bundle starts at 2. A value loaded into the property replaces
        /// it, so after loading it reflects the data and not this initializer whenever the data
        /// supplies the field.
        /// </summary>
        public int BundleFormatVersion { get; set; } = 2;
        /// <summary>
        /// A plain label string that defaults to the editor's name. Nothing in this class reads it
        /// back or checks it.
        /// </summary>
        public string Tool { get; set; } = "RenriMex Mod Editor";
        /// <summary>
        /// Kept as a string rather than a DateTime, so this class does no parsing or time-zone
        /// conversion. It stays empty until the exporting code fills it in.
        /// </summary>
        public string ExportedAtUtc { get; set; } = "";
        /// <summary>
        /// Empty by default. This is separate from About.Id and About.Name, and nothing here keeps
        /// them in step.
        /// </summary>
        public string Mod { get; set; } = "";
        /// <summary>
        /// Created eagerly, so About is never null on a freshly constructed bundle.
        /// </summary>
        public ModAbout About { get; set; } = new ModAbout();

        // categories
        public List<FactionDef>     Factions   { get; set; } = new List<FactionDef>();
        /// <summary>
        /// The names of these list properties are the same strings passed to References on def
        /// properties further down. For example, "Weapons" on VehicleDef.Weapons and "Equipment" on
        /// FactionDef.DefaultLoadout name the Weapons and Equipment lists of this class.
        /// </summary>
        public List<WeaponDef>      Weapons    { get; set; } = new List<WeaponDef>();
        public List<ItemDef>        Items      { get; set; } = new List<ItemDef>();
        public List<QuestDef>       Quests     { get; set; } = new List<QuestDef>();
        public List<VehicleDef>     Vehicles   { get; set; } = new List<VehicleDef>();
        public List<EquipmentDef>   Equipment  { get; set; } = new List<EquipmentDef>();
        public List<BuildingDef>    Buildings  { get; set; } = new List<BuildingDef>();
        public List<CharacterDef>   Characters { get; set; } = new List<CharacterDef>();
        /// <summary>
        /// The name is singular but the property is a list. The References tag "Research", used by
        /// PlantDef, ResearchDef and RecipeDef, names this list.
        /// </summary>
        public List<ResearchDef>    Research   { get; set; } = new List<ResearchDef>();
        public List<RecipeDef>      Recipes    { get; set; } = new List<RecipeDef>();
        public List<ResourceDef>    Resources  { get; set; } = new List<ResourceDef>();
        public List<StatusEffectDef> StatusEffects { get; set; } = new List<StatusEffectDef>();
        /// <summary>
        /// The tag "Apparel" on LootEntryDef.Item points at this list.
        /// </summary>
        public List<ApparelDef>     Apparel    { get; set; } = new List<ApparelDef>();
        public List<PlantDef>       Plants     { get; set; } = new List<PlantDef>();
        public List<AnimTreeDef>    AnimTrees  { get; set; } = new List<AnimTreeDef>();
        public List<MusicDef>       Music      { get; set; } = new List<MusicDef>();
        public List<NeedDef>        Needs      { get; set; } = new List<NeedDef>();
        public List<DamageTypeDef>  DamageTypes { get; set; } = new List<DamageTypeDef>();
        public List<RockDef>        Rocks      { get; set; } = new List<RockDef>();
        public List<StatDef>        Stats      { get; set; } = new List<StatDef>();
        public List<MoodEffectDef>      MoodEffects        { get; set; } = new List<MoodEffectDef>();
        public List<MoodConditionDef>   MoodConditions     { get; set; } = new List<MoodConditionDef>();
        public List<SkillDef>           Skills             { get; set; } = new List<SkillDef>();
        public List<TraitDef>           Traits             { get; set; } = new List<TraitDef>();
        public List<LootTableDef>       LootTables         { get; set; } = new List<LootTableDef>();
        public List<CreatureDef>        Creatures          { get; set; } = new List<CreatureDef>();
        public List<HairStyleDef>   HairStyles  { get; set; } = new List<HairStyleDef>();
        public List<ColorSetDef>    ColorSets   { get; set; } = new List<ColorSetDef>();
        public List<ItemCategoryDef> ItemCategories { get; set; } = new List<ItemCategoryDef>();
        public List<TutorialDef>    Tutorials { get; set; } = new List<TutorialDef>();
        public List<WorkCategoryDef> WorkCategories { get; set; } = new List<WorkCategoryDef>();
        public List<BuildCategoryDef> BuildCategories { get; set; } = new List<BuildCategoryDef>();
        public List<StatCategoryDef>  StatCategories  { get; set; } = new List<StatCategoryDef>();
        public List<CapacityDef>      Capacities      { get; set; } = new List<CapacityDef>();
        public List<EventSeverityDef>  EventSeverities  { get; set; } = new List<EventSeverityDef>();
        public List<DisplayToolDef>    DisplayTools     { get; set; } = new List<DisplayToolDef>();
        public List<SkillPreferenceDef> SkillPreferences { get; set; } = new List<SkillPreferenceDef>();
        public List<NameListDef>       NameLists        { get; set; } = new List<NameListDef>();
        /// <summary>
        /// Each BodyDef here owns its own tree of BodyPartDef nodes hanging from Root.
        /// </summary>
        public List<BodyDef>           Bodies           { get; set; } = new List<BodyDef>();
        public List<ParcelTagDef>      ParcelTags       { get; set; } = new List<ParcelTagDef>();
        public List<RoadSurfaceDef>    RoadSurfaces     { get; set; } = new List<RoadSurfaceDef>();
        public List<RoadLayoutDef>     RoadLayouts      { get; set; } = new List<RoadLayoutDef>();
        public List<MapRoadDef>        MapRoads         { get; set; } = new List<MapRoadDef>();
        /// <summary>
        /// Each entry nests sets, then groups, then optional visit plans, and all of it is stored
        /// inline.
        /// </summary>
        public List<SpawnTableDef>     SpawnTables      { get; set; } = new List<SpawnTableDef>();
        public List<DestinationDef>    Destinations     { get; set; } = new List<DestinationDef>();
        public List<ApparelStyleDef>   ApparelStyles    { get; set; } = new List<ApparelStyleDef>();
        public List<TerrainAtlasDef>   TerrainAtlases   { get; set; } = new List<TerrainAtlasDef>();
        public List<BehaviorTreeDef>       BehaviorTrees       { get; set; } = new List<BehaviorTreeDef>();
        public List<WorldEventCategoryDef> WorldEventCategories { get; set; } = new List<WorldEventCategoryDef>();
        /// <summary>
        /// A separate list from Events below, with a different shape. WorldEventDef carries a
        /// category and visitor groups, while EventDef carries a type, a trigger and a severity as
        /// plain strings.
        /// </summary>
        public List<WorldEventDef>         WorldEvents          { get; set; } = new List<WorldEventDef>();
        public List<MentalStateDef>        MentalStates         { get; set; } = new List<MentalStateDef>();
        public List<AttackAnimTypeDef>        AttackAnimTypes        { get; set; } = new List<AttackAnimTypeDef>();
        public List<WeaponAnimTypeDef>        WeaponAnimTypes        { get; set; } = new List<WeaponAnimTypeDef>();
        public List<WeaponReloadAnimTypeDef>  WeaponReloadAnimTypes  { get; set; } = new List<WeaponReloadAnimTypeDef>();
        public List<EventDef>       Events     { get; set; } = new List<EventDef>();
        public List<BiomeDef>       Biomes     { get; set; } = new List<BiomeDef>();
        public List<SoundDef>       Sounds     { get; set; } = new List<SoundDef>();
        public List<TerrainDef>     Terrain    { get; set; } = new List<TerrainDef>();
        /// <summary>
        /// Placed instances rather than definitions. Each SceneObjectRecord links back to a def
        /// only through its DefType and DefId strings.
        /// </summary>
        public List<SceneObjectRecord> Scene { get; set; } = new List<SceneObjectRecord>();

        /// <summary>
        /// A static array of 24 entity type names in ordinal alphabetical order. As a static field
        /// it belongs to the class, not to any bundle instance, so it is not one of a bundle's
        /// settable properties.
        /// </summary>
        public static readonly string[] MoveToAreaEntityTypes = new[] {
            "Agent", "Apparel", "Battery", "Bed", "BuildSite_Floor", "BuildSite_Furniture", "BuildSite_Wall",
            "BuildSite_WallAttachment", "Corpse", "CraftingStation", "Door", "Human", "Item", "Plant",
            "PowerGenerator", "Projectile", "ResearchStation", "Rock", "SolarPowerGenerator", "StaticEntity",
            "StorageContainer", "Wall", "WallAttachment", "Weapon",
        };

        // ---------- categories ----------

        public class FactionDef
        {
            /// <summary>
            /// ToString("N") gives the GUID as 32 hex digits without hyphens, and Substring keeps
            /// the first 8. So every new FactionDef gets a fresh 8-character lowercase hex id. The
            /// same initializer appears on every def class below that has an Id.
            /// </summary>
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Faction";
            public string Description { get; set; } = "";
            public string Leader { get; set; } = "";
            public string Territory { get; set; } = "Medium";
            public string Alignment { get; set; } = "Neutral";
            /// <summary>
            /// Stored with a leading '#', e.g. "#e23b4e". EventSeverityDef.UIColor further down
            /// uses six digits without the '#', so the two color fields do not share one format.
            /// </summary>
            public string ColorHex { get; set; } = "#e23b4e";
            /// <summary>
            /// The empty default means no loadout has been chosen. A non-empty value is meant to
            /// equal the Id of an entry in the bundle's Equipment list.
            /// </summary>
            [References(new[] { "Equipment" })] public string DefaultLoadout { get; set; } = ""; // id of an Equipment def
            public string PreviewModel { get; set; } = "Turret";
            /// <summary>
            /// A second color string in the same '#'-prefixed form as ColorHex.
            /// </summary>
            public string BannerColor2 { get; set; } = "#1b1317";
            public string BannerPattern { get; set; } = "Solid";
            public string BannerEmblem { get; set; } = "None";
            public string Icon { get; set; } = "";
        }

        /// <summary>
        /// One weapon definition. Ids inside it point at sounds, and ids used as dictionary keys
        /// point at ingredients.
        /// </summary>
        public class WeaponDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Weapon";
            public string Description { get; set; } = "";
            public string WeaponType { get; set; } = "Rifle";
            public double Damage { get; set; } = 10;
            public double Range { get; set; } = 20;
            public double FireRate { get; set; } = 1;
            public double Weight { get; set; } = 3.5;
            /// <summary>
            /// The tag names the Sounds list. An empty string, the default, means no sound is
            /// chosen.
            /// </summary>
            [References(new[] { "Sounds" })] public string FiringSound { get; set; } = ""; // id of a Sound def
            public string PreviewModel { get; set; } = "Rifle";
            public string Icon { get; set; } = "";
            public List<string> Tags { get; set; } = new List<string>();
            /// <summary>
            /// Quantities live in the dictionary value, so each ingredient id appears at most once.
            /// For example, {"a1b2c3d4": 5} asks for five of the def with that id.
            /// </summary>
            public Dictionary<string, int> CraftIngredients { get; set; } = new Dictionary<string, int>(); // item/resource id -> count
            /// <summary>
            /// Both this and CraftWorkAmount have no initializer, so they start at 0.
            /// </summary>
            public double MuzzleForward { get; set; }
            public double CraftWorkAmount { get; set; }
        }

        /// <summary>
        /// A generic item. Items can be named by PlantDef, RockDef, LootEntryDef, EquipmentDef,
        /// QuestDef, BuildingDef, ResearchDef and RecipeDef through their References tags.
        /// </summary>
        public class ItemDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Item";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "Misc";
            public double Value { get; set; } = 1;
            public double Weight { get; set; } = 0.5;
            public bool Stackable { get; set; } = true;
            /// <summary>
            /// Defaults to 20 alongside Stackable = true. This class does not tie the two together,
            /// so a non-stackable item still carries a MaxStack value.
            /// </summary>
            public int MaxStack { get; set; } = 20;
            public string PreviewModel { get; set; } = "Crate";
            public string Icon { get; set; } = "";
        }

        /// <summary>
        /// Wearable gear. Mass and Volume default to 1 and 2, and ArmorValue has no initializer, so
        /// it starts at 0.
        /// </summary>
        public class ApparelDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Apparel";
            public string Description { get; set; } = "";
            public string Kind { get; set; } = "Outfit";
            public string Icon { get; set; } = "";
            public string WornModel { get; set; } = "";
            public double Mass { get; set; } = 1;
            public double Volume { get; set; } = 2;
            public List<string> Tags { get; set; } = new List<string>();
            /// <summary>
            /// Defaults to 0.9. BodyParts starts empty, so a new apparel def names no parts until
            /// some are added.
            /// </summary>
            public double Coverage { get; set; } = 0.9;
            public List<string> BodyParts { get; set; } = new List<string>();
            public double ArmorValue { get; set; }
        }

        /// <summary>
        /// A growable plant. What it yields is named by id in Harvest and counted in HarvestAmount.
        /// </summary>
        public class PlantDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Plant";
            public string Description { get; set; } = "";
            public string Kind { get; set; } = "Crop";
            public string Model { get; set; } = "";
            public int DaysToGrow { get; set; } = 14;
            /// <summary>
            /// Two tags, so a valid value may be the Id of either an Item or a Resource. A single
            /// string holds only one harvest id, and HarvestAmount, defaulting to 10, gives its
            /// count.
            /// </summary>
            [References(new[] { "Items", "Resources" })] public string Harvest { get; set; } = ""; // id of an Item or Resource
            public int HarvestAmount { get; set; } = 10;
            public string CropIcon { get; set; } = "";
            /// <summary>
            /// Empty means no research is named. A value is meant to match a ResearchDef Id.
            /// </summary>
            [References(new[] { "Research" })] public string ResearchRequired { get; set; } = ""; // id of a Research def
        }

        /// <summary>
        /// Groups animation names for one rig. Each movement clip name except Idle and Death has a
        /// matching Footsteps list of doubles, and four dictionaries map string keys to further
        /// animation names.
        /// </summary>
        public class AnimTreeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "NewAnimTree";
            public string Idle { get; set; } = "";
            public string Forward { get; set; } = "";
            public string WalkForward { get; set; } = "";
            public string WalkBackward { get; set; } = "";
            public string WalkLeft { get; set; } = "";
            public string WalkRight { get; set; } = "";
            public string Death { get; set; } = "";
            /// <summary>
            /// The lists start empty. Their entries are doubles with no shown unit or range, and
            /// nothing here sorts or bounds them.
            /// </summary>
            public List<double> FootstepsForward { get; set; } = new List<double>();
            public List<double> FootstepsWalkForward { get; set; } = new List<double>();
            public List<double> FootstepsWalkBackward { get; set; } = new List<double>();
            public List<double> FootstepsWalkLeft { get; set; } = new List<double>();
            public List<double> FootstepsWalkRight { get; set; } = new List<double>();
            /// <summary>
            /// These four maps have string keys and string values. None carries a References tag.
            /// </summary>
            public Dictionary<string, string> AttackAnims { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> WeaponIdleAnims { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> WeaponAimAnims { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> WeaponReloadAnims { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Only a track string and a category, which defaults to "Regular".
        /// </summary>
        public class MusicDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "NewTrack";
            public string Track { get; set; } = "";
            public string Category { get; set; } = "Regular";
        }

        public class NeedDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Need";
            public string Description { get; set; } = "";
            public string Icon { get; set; } = "";
        }

        /// <summary>
        /// Damage kind with a display label and a pain rate. The rate defaults to 0.01, and no unit
        /// or range is enforced here.
        /// </summary>
        public class DamageTypeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Damage";
            public string InjuryLabel { get; set; } = "wound";
            public double PainPerSeverity { get; set; } = 0.01;
        }

        public class RockDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Rock";
            public string Description { get; set; } = "";
            public string Model { get; set; } = "";
            /// <summary>
            /// Unlike most reference defaults, which are empty, this one starts as the literal id
            /// "StoneBlocks". That is not an 8-hex generated id, so hand-written ids are expected
            /// to be valid targets too.
            /// </summary>
            [References(new[] { "Items", "Resources" })] public string Harvest { get; set; } = "StoneBlocks";
            public int HarvestAmount { get; set; } = 200;
            /// <summary>
            /// Defaults to 60, with HarvestAmount at 200. No unit is stated in this class.
            /// </summary>
            public double TimeToMine { get; set; } = 60;
        }

        /// <summary>
        /// A stat with a display format, a default value and an optional skill-based curve.
        /// </summary>
        public class StatDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Stat";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "General";
            /// <summary>
            /// Read as a .NET custom numeric format, "0.##%" multiplies by 100 and keeps up to two
            /// decimals. So DefaultValue 1 would show as "100%" and 0.125 as "12.5%".
            /// </summary>
            public string Format { get; set; } = "0.##%";
            public double DefaultValue { get; set; } = 1;
            public string SkillScaled { get; set; } = ""; // free text, not an id ref
            /// <summary>
            /// Each entry packs a pair into one string. For example, "5:1.2" pairs level 5 with
            /// value 1.2, and the splitting is left to the code that reads it.
            /// </summary>
            public List<string> SkillCurve { get; set; } = new List<string>(); // "Level:Value" strings
        }

        public class MoodEffectDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Mood Effect";
            public string Description { get; set; } = "";
            /// <summary>
            /// Defaults to a negative value, so a new mood effect starts as a small penalty.
            /// DurationHours has no initializer and starts at 0.
            /// </summary>
            public double Magnitude { get; set; } = -0.05;
            public double DurationHours { get; set; }
        }

        public class MoodConditionDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Mood Condition";
            /// <summary>
            /// A single string choosing the kind of condition. The other fields are all present
            /// whatever the trigger is, and the ones that do not apply keep their defaults.
            /// </summary>
            public string Trigger { get; set; } = "Need"; // Need | Apparel | Expedition
            public string Need { get; set; } = ""; // only used for a Need trigger
            /// <summary>
            /// Maps from string keys to doubles, both empty by default. No References tag says what
            /// the keys refer to.
            /// </summary>
            public Dictionary<string, double> BelowThreshold { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> AboveThreshold { get; set; } = new Dictionary<string, double>();
            public string ApparelTag { get; set; } = "";
            public string Effect { get; set; } = "";
            public string ExpeditionEffect { get; set; } = "";
            public string HomeEffect { get; set; } = "";
            /// <summary>
            /// Defaults to 7, paired with HomeEffect above.
            /// </summary>
            public double HomeEffectDelayDays { get; set; } = 7;
            /// <summary>
            /// This and ConflictingTrait are plain strings without References tags. An empty
            /// string, the default, names no trait.
            /// </summary>
            public string RequiredTrait { get; set; } = "";
            public string ConflictingTrait { get; set; } = "";
        }

        public class SkillDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Skill";
            public string Description { get; set; } = "";
        }

        public class TraitDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Trait";
            public string Description { get; set; } = "";
            public string TraitGroup { get; set; } = "";
            /// <summary>
            /// This map and NeedMods map string keys to doubles. Both start empty, so a new trait
            /// modifies nothing.
            /// </summary>
            public Dictionary<string, double> StatMods { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> NeedMods { get; set; } = new Dictionary<string, double>();
            /// <summary>
            /// No initializer, so it starts at 0, whereas ApparelStyleDef.SelectionWeight starts at
            /// 1. ExpGainSpeed also starts at 0.
            /// </summary>
            public double SelectionWeight { get; set; }
            public double ExpGainSpeed { get; set; }
        }

        /// <summary>
        /// Leaf of a loot table. The four tags allow the id to come from any of the Items,
        /// Resources, Weapons or Apparel lists.
        /// </summary>
        public class LootEntryDef
        {
            [References(new[] { "Items", "Resources", "Weapons", "Apparel" })] public string Item { get; set; } = ""; // id of an Item, Resource, Weapon, or Apparel
            public int MinCount { get; set; } = 1;
            /// <summary>
            /// Both counts default to 1, so a new entry yields exactly one. The pair is stored
            /// exactly as given.
            /// </summary>
            public int MaxCount { get; set; } = 1;
        }

        /// <summary>
        /// Middle level of a loot table: LootTableDef.Groups, then this group, then its
        /// LootEntryDef items.
        /// </summary>
        public class LootGroupDef
        {
            public List<LootEntryDef> Items { get; set; } = new List<LootEntryDef>();
            /// <summary>
            /// Defaults to one roll with a Probability of 0.5. Neither value is range-checked here.
            /// </summary>
            public int NumRolls { get; set; } = 1;
            public double Probability { get; set; } = 0.5;
        }

        /// <summary>
        /// Has no Id-bearing child types. Groups and their entries are owned inline by the table.
        /// </summary>
        public class LootTableDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Loot Table";
            public List<LootGroupDef> Groups { get; set; } = new List<LootGroupDef>();
        }

        /// <summary>
        /// A creature whose yield is a map instead of the single Harvest string plus amount that
        /// PlantDef and RockDef use. So one creature can yield several ids, each with its own
        /// count.
        /// </summary>
        public class CreatureDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Creature";
            public string Description { get; set; } = "";
            public string BaseRig { get; set; } = "Deer";
            public string Size { get; set; } = "Size1";
            public double HealthScale { get; set; } = 1;
            public double MoveSpeed { get; set; } = 3;
            public double RotationSpeed { get; set; } = 20;
            /// <summary>
            /// Plain dictionary without a References tag. For example, {"a1b2c3d4": 3} means three
            /// of that id.
            /// </summary>
            public Dictionary<string, int> Harvest { get; set; } = new Dictionary<string, int>(); // item/resource id -> count
            public string Icon { get; set; } = "";
        }

        public class HairStyleDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Hairstyle";
            public string Label { get; set; } = "";
            public string Gender { get; set; } = "None";
            public string Model { get; set; } = "";
        }

        /// <summary>
        /// The Colors list is unbounded and starts empty. Its strings are not checked for any color
        /// format here.
        /// </summary>
        public class ColorSetDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Color Set";
            public List<string> Colors { get; set; } = new List<string>();
        }

        public class ItemCategoryDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Item Category";
            public string Label { get; set; } = "";
            /// <summary>
            /// A plain string with no References tag. Empty means no parent is set.
            /// </summary>
            public string ParentCategory { get; set; } = "";
        }

        public class TutorialDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Tutorial";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
        }

        public class WorkCategoryDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Work Category";
            public string Label { get; set; } = "";
            /// <summary>
            /// Defaults to 500. Skill below is a plain string, not a tagged reference.
            /// </summary>
            public int PriorityOrder { get; set; } = 500;
            public string Skill { get; set; } = "";
        }

        public class BuildCategoryDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Build Category";
            public string Label { get; set; } = "";
        }

        public class StatCategoryDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Stat Category";
            public string Label { get; set; } = "";
        }

        public class CapacityDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Capacity";
            public string Label { get; set; } = "";
            /// <summary>
            /// Starts empty. The entries are strings without a References tag.
            /// </summary>
            public List<string> AffectedBy { get; set; } = new List<string>();
        }

        public class EventSeverityDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Severity";
            /// <summary>
            /// Six hex digits without a '#', e.g. "808080", unlike FactionDef.ColorHex.
            /// </summary>
            public string UIColor { get; set; } = "808080"; // RRGGBB hex
            /// <summary>
            /// No initializer, so every new severity starts at 0. Equal values are not prevented.
            /// </summary>
            public int SortOrder { get; set; }
        }

        public class DisplayToolDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Display Tool";
            public string Model { get; set; } = "";
        }

        public class SkillPreferenceDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Skill Preference";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
            public string Icon { get; set; } = "";
            /// <summary>
            /// Defaults to 0.1. ExpMod and PurposeMod start at 0, and DefaultWorkPriority starts at
            /// 3.
            /// </summary>
            public double Probability { get; set; } = 0.1;
            public double ExpMod { get; set; }
            public double PurposeMod { get; set; }
            public int DefaultWorkPriority { get; set; } = 3;
        }

        /// <summary>
        /// Three independent string lists for first names, nicknames and last names. Nothing here
        /// links their positions to one another.
        /// </summary>
        public class NameListDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Name List";
            public List<string> First { get; set; } = new List<string>();
            public List<string> Nick { get; set; } = new List<string>();
            public List<string> Last { get; set; } = new List<string>();
        }

        /// <summary>
        /// Recursive node. SubParts holds child parts of the same type, so a body is a tree of any
        /// depth. An empty SubParts list marks a leaf.
        /// </summary>
        public class BodyPartDef
        {
            /// <summary>
            /// The only identifier for a part, since BodyPartDef has no generated Id. It starts
            /// empty.
            /// </summary>
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
            public double BaseHealth { get; set; } = 20;
            public double BleedRate { get; set; } = 0.005;
            /// <summary>
            /// Plain strings with no References tag, empty by default.
            /// </summary>
            public List<string> Affects { get; set; } = new List<string>();
            public List<BodyPartDef> SubParts { get; set; } = new List<BodyPartDef>();
        }

        public class BodyDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Body";
            /// <summary>
            /// The one property here with no initializer, so a new BodyDef has a null Root. Code
            /// walking the tree has to handle a body with no parts.
            /// </summary>
            public BodyPartDef Root { get; set; }
        }

        public class ParcelTagDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Parcel Tag";
        }

        /// <summary>
        /// Lane geometry as integers. The defaults are a single one-way lane of width 3, with no
        /// median or sidewalk.
        /// </summary>
        public class RoadSurfaceDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Road Surface";
            /// <summary>
            /// This and SidewalkType are plain strings without References tags.
            /// </summary>
            public string Terrain { get; set; } = "";
            public int LaneWidth { get; set; } = 3;
            public int Lanes { get; set; } = 1;
            public bool OneWay { get; set; } = true;
            public int MedianWidth { get; set; } = 0;
            public string SidewalkType { get; set; } = "";
            public int SidewalkWidth { get; set; } = 0;
        }

        public class RoadLayoutDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Road Layout";
            public string Label { get; set; } = "";
            /// <summary>
            /// Defaults to "Spur". All four margin and spacing bounds below start at 0.
            /// </summary>
            public string Style { get; set; } = "Spur";
            /// <summary>
            /// Each Min and Max pair is stored as given.
            /// </summary>
            public int MinBorderMargin { get; set; } = 0;
            public int MaxBorderMargin { get; set; } = 0;
            public int MinSpacing { get; set; } = 0;
            public int MaxSpacing { get; set; } = 0;
        }

        public class MapRoadDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Map Road";
            public string Label { get; set; } = "";
            /// <summary>
            /// This and Layout are plain strings without References tags. Both start empty.
            /// </summary>
            public string RoadSurface { get; set; } = "";
            public string Layout { get; set; } = "";
        }

        /// <summary>
        /// One group inside a spawn set. Visit is optional and starts null, so only groups that are
        /// given a VisitPlanDef carry one.
        /// </summary>
        public class SpawnGroupDef
        {
            public string Group { get; set; } = "";
            /// <summary>
            /// Stored as a string with a default order name. It is not a tagged reference.
            /// </summary>
            public string Orders { get; set; } = "GroupOrders_DefendArea";
            public bool PatrolOnFoot { get; set; } = true;
            public bool DefendArea { get; set; } = true;
            public int Perimeter { get; set; } = 0;
            /// <summary>
            /// Null by default, unlike most object-valued properties in this file. Readers must
            /// check it before touching its fields.
            /// </summary>
            public VisitPlanDef Visit { get; set; } = null;
        }

        /// <summary>
        /// Shared by SpawnGroupDef and WorldEventVisitorsDef. It holds several Min and Max integer
        /// pairs whose defaults are 0–0 days, 12–36 hours, a time range of 7–11 and a wander range
        /// of 5–10.
        /// </summary>
        public class VisitPlanDef
        {
            /// <summary>
            /// Maps string keys to doubles and starts empty. No References tag is attached.
            /// </summary>
            public Dictionary<string, double> Interests { get; set; } = new Dictionary<string, double>();
            public bool IncludeStorageContents { get; set; } = false;
            public bool WalkIn { get; set; } = true;
            public bool WalkOut { get; set; } = true;
            public bool LeaveByNearestEdge { get; set; } = false;
            public int WaitDaysMin { get; set; } = 0;
            public int WaitDaysMax { get; set; } = 0;
            public int WaitHoursMin { get; set; } = 12;
            public int WaitHoursMax { get; set; } = 36;
            public int TimeRangeMin { get; set; } = 7;
            public int TimeRangeMax { get; set; } = 11;
            public int WanderRangeMin { get; set; } = 5;
            public int WanderRangeMax { get; set; } = 10;
            public bool AllowLeaderWander { get; set; } = false;
            /// <summary>
            /// Defaults to 0.25. It is a double with no range check here.
            /// </summary>
            public double FightWhenAttacked { get; set; } = 0.25;
        }

        /// <summary>
        /// A list of groups plus a Probability that defaults to 1.
        /// </summary>
        public class SpawnSetDef
        {
            public List<SpawnGroupDef> Groups { get; set; } = new List<SpawnGroupDef>();
            public double Probability { get; set; } = 1;
        }

        /// <summary>
        /// Top of a three-level tree: Sets of SpawnSetDef, each holding Groups of SpawnGroupDef,
        /// each with an optional Visit.
        /// </summary>
        public class SpawnTableDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Spawn Table";
            public List<SpawnSetDef> Sets { get; set; } = new List<SpawnSetDef>();
        }

        /// <summary>
        /// Describes a destination through text lists, weighted road maps and parcel choices. None
        /// of its string references carries a References tag.
        /// </summary>
        public class DestinationDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Destination";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
            public List<string> LootDescription { get; set; } = new List<string>();
            public List<string> EnemiesDescription { get; set; } = new List<string>();
            /// <summary>
            /// This and SecondaryRoads map string keys to double weights. Both start empty.
            /// </summary>
            public Dictionary<string, double> PrimaryRoads { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> SecondaryRoads { get; set; } = new Dictionary<string, double>();
            /// <summary>
            /// FixedParcels is a plain list, while RandomParcels maps keys to double weights. So
            /// fixed entries carry no weight and random ones do.
            /// </summary>
            public List<string> FixedParcels { get; set; } = new List<string>();
            public Dictionary<string, double> RandomParcels { get; set; } = new Dictionary<string, double>();
            /// <summary>
            /// Defaults to 0, and RandomParcelSpawnProbability also starts at 0.
            /// </summary>
            public int MaxRandomParcels { get; set; } = 0;
            public double RandomParcelSpawnProbability { get; set; } = 0;
            /// <summary>
            /// A plain string, empty by default. It is not tagged toward the SpawnTables list.
            /// </summary>
            public string RandomParcelSpawnTable { get; set; } = "";
        }

        /// <summary>
        /// Six slot maps from string keys to double values, each starting empty. SelectionWeight
        /// starts at 1.
        /// </summary>
        public class ApparelStyleDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Apparel Style";
            public double SelectionWeight { get; set; } = 1;
            public Dictionary<string, double> Primary { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> Secondary { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> Armor { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> CarryGear { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> Overcoat { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> Hat { get; set; } = new Dictionary<string, double>();
        }

        public class TerrainAtlasDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Terrain Atlas";
            /// <summary>
            /// A folder path string, empty by default. This class does not check it.
            /// </summary>
            public string ModelsFolder { get; set; } = "";
        }

        /// <summary>
        /// This and the two anim type classes below carry only an Id and a Name.
        /// </summary>
        public class AttackAnimTypeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Attack Anim Type";
        }

        public class WeaponAnimTypeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Weapon Anim Type";
        }

        public class WeaponReloadAnimTypeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Weapon Reload Anim Type";
        }

        /// <summary>
        /// Recursive node. Nodes holds children of the same type, so a tree has any depth, and an
        /// empty Nodes list is a leaf.
        /// </summary>
        public class BehaviorNodeDef
        {
            public string Node { get; set; } = "";
            /// <summary>
            /// String-to-string map, empty by default.
            /// </summary>
            public Dictionary<string, string> Objectives { get; set; } = new Dictionary<string, string>();
            public List<BehaviorNodeDef> Nodes { get; set; } = new List<BehaviorNodeDef>();
            /// <summary>
            /// No initializer, so it starts at 0.
            /// </summary>
            public int MaxRange { get; set; }
        }

        /// <summary>
        /// The top level holds a list of root nodes rather than a single root, so a tree may start
        /// with several nodes or with none.
        /// </summary>
        public class BehaviorTreeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Behavior Tree";
            public List<BehaviorNodeDef> Nodes { get; set; } = new List<BehaviorNodeDef>();
        }

        public class WorldEventCategoryDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Event Category";
            /// <summary>
            /// Defaults to 10. It is an integer, so fractional days cannot be stored.
            /// </summary>
            public int MeanDaysBetween { get; set; } = 10;
        }

        /// <summary>
        /// Close to SpawnGroupDef but without Orders. Visit is likewise null until set.
        /// </summary>
        public class WorldEventVisitorsDef
        {
            public string Group { get; set; } = "";
            public int Perimeter { get; set; }
            public bool PatrolOnFoot { get; set; } = true;
            public bool DefendArea { get; set; } = true;
            public VisitPlanDef Visit { get; set; } = null;
        }

        public class WorldEventDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New World Event";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "";
            /// <summary>
            /// The defaults span 5 to 18. The pair is kept exactly as given.
            /// </summary>
            public int EarliestStartTime { get; set; } = 5;
            public int LatestStartTime { get; set; } = 18;
            /// <summary>
            /// Refers by Name rather than by Id, unlike the tagged references in this file.
            /// Renaming an EventSeverityDef therefore changes what matches here.
            /// </summary>
            public string Severity { get; set; } = ""; // an EventSeverity def's Name
            public List<WorldEventVisitorsDef> Visitors { get; set; } = new List<WorldEventVisitorsDef>();
            public string NotificationIcon { get; set; } = "";
        }

        public class MentalStateDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Mental State";
            public string Label { get; set; } = "";
            public double MinHours { get; set; } = 1;
            public double MaxHours { get; set; } = 3;
        }

        public class VehicleDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Vehicle";
            public string Description { get; set; } = "";
            public string VehicleType { get; set; } = "Ground";
            public double Speed { get; set; } = 50;
            public double Armor { get; set; } = 100;
            public int CrewCapacity { get; set; } = 2;
            public double CargoCapacity { get; set; } = 200;
            public double Weight { get; set; } = 1500;
            /// <summary>
            /// The tag points at the Weapons list. The list may hold any number of ids, including
            /// none.
            /// </summary>
            [References(new[] { "Weapons" })] public List<string> Weapons { get; set; } = new List<string>();
            public string PreviewModel { get; set; } = "Vehicle";
            public string Icon { get; set; } = "";
        }

        public class EquipmentDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Loadout";
            public string Description { get; set; } = "";
            public string Role { get; set; } = "Infantry";
            /// <summary>
            /// Two tags, so each id may come from either Items or Weapons.
            /// </summary>
            [References(new[] { "Items", "Weapons" })] public List<string> Items { get; set; } = new List<string>();
            public string Icon { get; set; } = "";
        }

        public class QuestDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Title { get; set; } = "New Quest";
            public string Description { get; set; } = "";
            public string Difficulty { get; set; } = "Medium";
            public List<string> Objectives { get; set; } = new List<string>();
            /// <summary>
            /// Tagged toward Items and Weapons like Equipment Items. Prerequisites below is a
            /// single untagged string, unlike ResearchDef's list of tagged ids.
            /// </summary>
            [References(new[] { "Items", "Weapons" })] public List<string> Rewards { get; set; } = new List<string>();
            public string Prerequisites { get; set; } = "";
            public string Icon { get; set; } = "";
        }

        public class BuildingDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Building";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "Production";
            /// <summary>
            /// The empty string stands for no category. A value is otherwise a plain string without
            /// a References tag.
            /// </summary>
            public string BuildCategory { get; set; } = ""; // empty string = no category
            public double Capacity { get; set; } = 1000;
            /// <summary>
            /// Untagged here, while PlantDef and RecipeDef tag their ResearchRequired toward the
            /// Research list.
            /// </summary>
            public string ResearchRequired { get; set; } = "";
            /// <summary>
            /// Width and Height are integers that both start at 1.
            /// </summary>
            public int Width { get; set; } = 1;
            public int Height { get; set; } = 1;
            public double HP { get; set; } = 100;
            public double PowerDraw { get; set; } = 0;
            public double WorkToBuild { get; set; } = 500;
            public string BuildSkill { get; set; } = "Construction";
            /// <summary>
            /// Holds ids only, with no counts, in contrast to the id-to-count maps such as
            /// WeaponDef.CraftIngredients. An id may appear more than once in the list.
            /// </summary>
            [References(new[] { "Resources", "Items" })] public List<string> Cost { get; set; } = new List<string>(); // Resource or Item defs
            public string PreviewModel { get; set; } = "Crate";
            public string Icon { get; set; } = "";
        }

        public class CharacterDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Character";
            public string Description { get; set; } = "";
            public string Type { get; set; } = "Colonist";
            /// <summary>
            /// The tag points at the Factions list. Empty means no faction.
            /// </summary>
            [References(new[] { "Factions" })] public string Faction { get; set; } = "";
            public double Health { get; set; } = 100;
            public double MoveSpeed { get; set; } = 4.5;
            /// <summary>
            /// Plain strings without a References tag, empty by default.
            /// </summary>
            public List<string> Skills { get; set; } = new List<string>();
            [References(new[] { "Equipment" })] public string DefaultLoadout { get; set; } = ""; // id of an Equipment def
            public string PreviewModel { get; set; } = "Turret";
            public string Icon { get; set; } = "";
        }

        public class ResearchDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Research";
            public string Description { get; set; } = "";
            public string Field { get; set; } = "General";
            public double Cost { get; set; } = 1000;
            public double TimeDays { get; set; } = 3;
            /// <summary>
            /// The tag names the Research list itself, so one ResearchDef lists others by Id and
            /// the defs form a graph over ids.
            /// </summary>
            [References(new[] { "Research" })] public List<string> Prerequisites { get; set; } = new List<string>();
            /// <summary>
            /// Each unlock id may come from Buildings, Weapons or Items.
            /// </summary>
            [References(new[] { "Buildings", "Weapons", "Items" })] public List<string> Unlocks { get; set; } = new List<string>();
            public string Icon { get; set; } = "";
        }

        public class RecipeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Recipe";
            public string Description { get; set; } = "";
            [References(new[] { "Buildings" })] public string Workbench { get; set; } = ""; // id of a Building def
            /// <summary>
            /// Inputs and Outputs each accept Item or Resource ids. They are plain lists, so any
            /// amounts are not stored alongside the ids.
            /// </summary>
            [References(new[] { "Items", "Resources" })] public List<string> Inputs { get; set; } = new List<string>();
            [References(new[] { "Items", "Resources" })] public List<string> Outputs { get; set; } = new List<string>();
            public double WorkAmount { get; set; } = 200;
            /// <summary>
            /// A plain string defaulting to "Crafting", not a tagged reference.
            /// </summary>
            public string SkillRequired { get; set; } = "Crafting";
            [References(new[] { "Research" })] public string ResearchRequired { get; set; } = ""; // id of a Research def
            public string Icon { get; set; } = "";
        }

        public class ResourceDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Resource";
            public string Description { get; set; } = "";
            public string Kind { get; set; } = "Raw";
            public double Value { get; set; } = 1;
            public double Weight { get; set; } = 0.1;
            public int MaxStack { get; set; } = 75;
            /// <summary>
            /// Starts false with DecayDays at 0. The two values are stored independently.
            /// </summary>
            public bool Decays { get; set; } = false;
            public double DecayDays { get; set; } = 0;
            public string MarketGroup { get; set; } = "Materials";
            public string Icon { get; set; } = "";
        }

        public class StatusEffectDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Effect";
            public string Description { get; set; } = "";
            public string Type { get; set; } = "Buff";
            public double DurationHours { get; set; } = 24;
            /// <summary>
            /// Free strings, empty by default. No format is enforced here.
            /// </summary>
            public List<string> Modifiers { get; set; } = new List<string>();
            public bool Stackable { get; set; } = false;
            public string Icon { get; set; } = "";
        }

        public class EventDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Event";
            public string Description { get; set; } = "";
            public string Type { get; set; } = "Raid";
            public string Trigger { get; set; } = "";
            /// <summary>
            /// A plain string defaulting to "Medium", whereas WorldEventDef.Severity starts empty
            /// and names a severity def.
            /// </summary>
            public string Severity { get; set; } = "Medium";
            public double CooldownDays { get; set; } = 5;
            public string Icon { get; set; } = "";
        }

        public class TerrainDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Terrain";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// Maps string keys to integer counts, empty by default.
            /// </summary>
            public Dictionary<string, int> BuildCosts { get; set; } = new Dictionary<string, int>();
            public double Fertility { get; set; }
            public double WorkAmount { get; set; }
            public string Category { get; set; } = "Floors";
            public string Icon { get; set; } = "";
            public string TexturePath { get; set; } = "";
            public string EdgeMaskPath { get; set; } = "";
            /// <summary>
            /// A plain string defaulting to "Natural". It carries no References tag, even though
            /// the bundle also has a TerrainAtlases list.
            /// </summary>
            public string TerrainAtlas { get; set; } = "Natural";
            /// <summary>
            /// Defaults to 100. AtlasLayerSize has no initializer and starts at 0.
            /// </summary>
            public int EdgeMaskPriority { get; set; } = 100;
            public int AtlasLayerSize { get; set; }
            public string FootstepType { get; set; } = "";
        }

        public class BiomeDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Biome";
            public string Label { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// Defaults to 0.6 for plant coverage and 0.005 for rock coverage. Neither value is
            /// range-checked here.
            /// </summary>
            public double PlantCoverage { get; set; } = 0.6;
            public double PlantNoiseFrequency { get; set; } = 0.01;
            /// <summary>
            /// This and the Rock, Soil and Animal maps pair string keys with double weights. All
            /// four start empty.
            /// </summary>
            public Dictionary<string, double> PlantWeights { get; set; } = new Dictionary<string, double>();
            public double RockCoverage { get; set; } = 0.005;
            public Dictionary<string, double> RockWeights { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> SoilWeights { get; set; } = new Dictionary<string, double>();
            public Dictionary<string, double> AnimalWeights { get; set; } = new Dictionary<string, double>();
            /// <summary>
            /// Both counts start at 0, so a new biome asks for no animals until these are raised.
            /// </summary>
            public int MinAnimalCount { get; set; }
            public int MaxAnimalCount { get; set; }
        }

        public class SoundDef
        {
            public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "New Sound";
            public string Description { get; set; } = "";
            public List<string> Clips { get; set; } = new List<string>();
            /// <summary>
            /// PitchMin and PitchMax both start at 1. Volume starts at 1, MaxDistance at 500 and
            /// UnitSize at 10.
            /// </summary>
            public double PitchMin { get; set; } = 1;
            public double PitchMax { get; set; } = 1;
            public double Volume { get; set; } = 1;
            public double MaxDistance { get; set; } = 500;
            public double UnitSize { get; set; } = 10;
            /// <summary>
            /// No initializer, so it starts false.
            /// </summary>
            public bool DisableAttenuation { get; set; }
        }

        // ---------- cross references, scene ----------

        public class DefRef
        {
            /// <summary>
            /// Type uses a singular label such as "Faction", not the plural list name such as
            /// "Factions" that References tags use.
            /// </summary>
            public string Type { get; set; } = ""; // def type label, e.g. "Faction"
            public string Id { get; set; } = ""; // matches def Id
            public string Name { get; set; } = ""; // cached display name
        }

        public class SceneObjectRecord
        {
            /// <summary>
            /// Starts empty rather than getting a generated 8-character id like the def classes do.
            /// </summary>
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            /// <summary>
            /// A raw integer. This class does not define what its values mean.
            /// </summary>
            public int Kind { get; set; }
            /// <summary>
            /// Pos and Rot start as three zeros. The array length is not enforced after assignment.
            /// </summary>
            public float[] Pos { get; set; } = new float[3];
            public float[] Rot { get; set; } = new float[3];
            /// <summary>
            /// Starts as 1, 1, 1 so a new record has unit scale rather than zero.
            /// </summary>
            public float[] Scl { get; set; } = new float[] { 1, 1, 1 };
            /// <summary>
            /// DefType and DefId together point the placed object at a definition. Both start
            /// empty, which means the record has no linked def.
            /// </summary>
            public string DefType { get; set; } = "";
            public string DefId { get; set; } = "";
            /// <summary>
            /// A model string kept on the record itself, separate from any PreviewModel on the
            /// linked def.
            /// </summary>
            public string Model { get; set; } = "";
        }

        // ---------- mod manifest ----------

        public class ModAbout
        {
            /// <summary>
            /// Starts empty, like Name, Author and GameVersion. Nothing here fills it from the
            /// bundle's Mod string.
            /// </summary>
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Author { get; set; } = "";
            /// <summary>
            /// The only manifest field with a non-empty default.
            /// </summary>
            public string Version { get; set; } = "1.0.0";
            public string Description { get; set; } = "";
            public string GameVersion { get; set; } = "";
            /// <summary>
            /// Plain strings, empty by default, with no References tag.
            /// </summary>
            public List<string> Dependencies { get; set; } = new List<string>();
        }
    }
}
