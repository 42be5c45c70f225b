/*
 * Declares, inside the partial AoaModExporter, seven auto-layout structs that group a
 * DefinitionBundle with note lists, string builders, names and counters, plus methods on the
 * nested class ca that each forward one definition to a matching static Emit method of the
 * exporter. Every forwarder passes the caller's StringBuilder, the definition, its index (except
 * nw) and the AssetLane straight through, and adds the instance's emitNotes. Some forwarders also
 * hand over mb.bundle, and the weapon and character forwarders add gearTag and loadouts. These
 * instance fields are read at call time, so they must be set on the ca instance before any
 * forwarder runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    public sealed partial class AoaModExporter : IModExporter
    {
        /// <summary>
        /// LayoutKind.Auto lets the runtime choose field order and packing, so this struct and each
        /// struct below has no fixed memory layout and cannot be marshalled to unmanaged code. A
        /// default bm has a null bundle, notes and owner.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bm { public RenriMex.Shared.Contracts.DefinitionBundle bundle; public System.Collections.Generic.List<string> notes; public string owner; }

        /// <summary>
        /// Differs from bm only in naming its string field name instead of owner; the two are
        /// separate types, so one cannot be assigned to the other.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bc { public RenriMex.Shared.Contracts.DefinitionBundle bundle; public System.Collections.Generic.List<string> notes; public string name; }

        /// <summary>
        /// Pairs a single MoodConditionDef with a notes list and an output StringBuilder; unlike bm
        /// and bc it carries no bundle.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bq { public System.Collections.Generic.List<string> notes; public RenriMex.Shared.Contracts.DefinitionBundle.MoodConditionDef c; public System.Text.StringBuilder sb; }

        /// <summary>
        /// written is a plain int, so a default az starts with written at 0 and null notes, bundle
        /// and body until they are assigned.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct az { public System.Collections.Generic.List<string> notes; public string name; public RenriMex.Shared.Contracts.DefinitionBundle bundle; public int written; public System.Text.StringBuilder body; }

        /// <summary>
        /// Holds only a bundle reference; copying the struct copies that reference, so both copies
        /// point at the same DefinitionBundle.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct ci { public RenriMex.Shared.Contracts.DefinitionBundle bundle; }

        /// <summary>
        /// Gathers one AnimTreeDef with an output builder, notes, a list of doubles in anySteps and
        /// an int count in animKeys, which starts at 0 in a default value.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct ce { public RenriMex.Shared.Contracts.DefinitionBundle.AnimTreeDef a; public System.Collections.Generic.List<string> notes; public System.Text.StringBuilder sb; public System.Collections.Generic.List<double> anySteps; public int animKeys; }

        /// <summary>
        /// Same single-field shape as ci but a distinct type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct cg { public RenriMex.Shared.Contracts.DefinitionBundle bundle; }

        private sealed partial class ca
        {
            /// <summary>
            /// Passes the definition, index and lane through unchanged and appends this instance's
            /// emitNotes, so the static emitter receives the notes list without the caller
            /// supplying it; most methods below follow this shape.
            /// </summary>
            internal void mh(StringBuilder sb, DefinitionBundle.SoundDef snd, int i, AssetLane l) => AoaModExporter.EmitSound(sb, snd, i, l, this.emitNotes);

            /// <summary>
            /// Unlike mh, also passes mb.bundle, so EmitLootTable gets the whole bundle alongside
            /// the single loot table.
            /// </summary>
            internal void mi(StringBuilder sb, DefinitionBundle.LootTableDef lt, int i2, AssetLane l) => AoaModExporter.EmitLootTable(sb, lt, i2, l, this.mb.bundle, this.emitNotes);

            internal void mj(StringBuilder sb, DefinitionBundle.BodyDef b, int i2, AssetLane l) => AoaModExporter.EmitBody(sb, b, i2, l, this.emitNotes);

            internal void mk(StringBuilder sb, DefinitionBundle.DisplayToolDef d, int i2, AssetLane l) => AoaModExporter.EmitDisplayTool(sb, d, i2, l, this.emitNotes);

            internal void ml(StringBuilder sb, DefinitionBundle.SkillPreferenceDef s, int i2, AssetLane l) => AoaModExporter.EmitSkillPreference(sb, s, i2, l, this.emitNotes);

            internal void mm(StringBuilder sb, DefinitionBundle.NameListDef n, int i2, AssetLane l) => AoaModExporter.EmitNameList(sb, n, i2, l, this.emitNotes);

            internal void mn(StringBuilder sb, DefinitionBundle.ColorSetDef c, int i2, AssetLane l) => AoaModExporter.EmitColorSet(sb, c, i2, l, this.emitNotes);

            internal void mo(StringBuilder sb, DefinitionBundle.ItemCategoryDef c, int i2, AssetLane l) => AoaModExporter.EmitItemCategory(sb, c, i2, l, this.emitNotes);

            internal void mp(StringBuilder sb, DefinitionBundle.TutorialDef tu, int i2, AssetLane l) => AoaModExporter.EmitTutorial(sb, tu, i2, l, this.emitNotes);

            internal void mq(StringBuilder sb, DefinitionBundle.WorkCategoryDef w, int i2, AssetLane l) => AoaModExporter.EmitWorkCategory(sb, w, i2, l, this.emitNotes);

            /// <summary>
            /// Build categories are among the kinds that receive mb.bundle; an unset mb here fails
            /// when the call dereferences it.
            /// </summary>
            internal void mr(StringBuilder sb, DefinitionBundle.BuildCategoryDef b, int i2, AssetLane l) => AoaModExporter.EmitBuildCategory(sb, b, i2, l, this.mb.bundle, this.emitNotes);

            internal void ms(StringBuilder sb, DefinitionBundle.StatCategoryDef s, int i2, AssetLane l) => AoaModExporter.EmitStatCategory(sb, s, i2, l, this.emitNotes);

            internal void mt(StringBuilder sb, DefinitionBundle.CapacityDef c, int i2, AssetLane l) => AoaModExporter.EmitCapacity(sb, c, i2, l, this.emitNotes);

            internal void mu(StringBuilder sb, DefinitionBundle.EventSeverityDef e, int i2, AssetLane l) => AoaModExporter.EmitEventSeverity(sb, e, i2, l, this.emitNotes);

            internal void mv(StringBuilder sb, DefinitionBundle.ParcelTagDef p, int i2, AssetLane l) => AoaModExporter.EmitParcelTag(sb, p, i2, l, this.emitNotes);

            /// <summary>
            /// Road surfaces, map roads, spawn tables, destinations and apparel styles below also
            /// receive mb.bundle in the position just before the notes.
            /// </summary>
            internal void mw(StringBuilder sb, DefinitionBundle.RoadSurfaceDef r, int i2, AssetLane l) => AoaModExporter.EmitRoadSurface(sb, r, i2, l, this.mb.bundle, this.emitNotes);

            internal void mx(StringBuilder sb, DefinitionBundle.RoadLayoutDef r, int i2, AssetLane l) => AoaModExporter.EmitRoadLayout(sb, r, i2, l, this.emitNotes);

            internal void my(StringBuilder sb, DefinitionBundle.MapRoadDef r, int i2, AssetLane l) => AoaModExporter.EmitMapRoad(sb, r, i2, l, this.mb.bundle, this.emitNotes);

            internal void mz(StringBuilder sb, DefinitionBundle.SpawnTableDef s, int i2, AssetLane l) => AoaModExporter.EmitSpawnTable(sb, s, i2, l, this.mb.bundle, this.emitNotes);

            internal void na(StringBuilder sb, DefinitionBundle.DestinationDef d, int i2, AssetLane l) => AoaModExporter.EmitDestination(sb, d, i2, l, this.mb.bundle, this.emitNotes);

            internal void nb(StringBuilder sb, DefinitionBundle.ApparelStyleDef a, int i2, AssetLane l) => AoaModExporter.EmitApparelStyle(sb, a, i2, l, this.mb.bundle, this.emitNotes);

            internal void nc(StringBuilder sb, DefinitionBundle.TerrainAtlasDef t, int i2, AssetLane l) => AoaModExporter.EmitTerrainAtlas(sb, t, i2, l, this.emitNotes);

            /// <summary>
            /// Behavior trees receive mb.bundle; world event categories on the next method do not,
            /// while world events after it do.
            /// </summary>
            internal void nd(StringBuilder sb, DefinitionBundle.BehaviorTreeDef b, int i2, AssetLane l) => AoaModExporter.EmitBehaviorTree(sb, b, i2, l, this.mb.bundle, this.emitNotes);

            internal void ne(StringBuilder sb, DefinitionBundle.WorldEventCategoryDef c, int i2, AssetLane l) => AoaModExporter.EmitWorldEventCategory(sb, c, i2, l, this.emitNotes);

            internal void nf(StringBuilder sb, DefinitionBundle.WorldEventDef e, int i2, AssetLane l) => AoaModExporter.EmitWorldEvent(sb, e, i2, l, this.mb.bundle, this.emitNotes);

            internal void ng(StringBuilder sb, DefinitionBundle.MentalStateDef m, int i2, AssetLane l) => AoaModExporter.EmitMentalState(sb, m, i2, l, this.emitNotes);

            internal void nh(StringBuilder sb, DefinitionBundle.HairStyleDef h, int i2, AssetLane l) => AoaModExporter.EmitHairStyle(sb, h, i2, l, this.emitNotes);

            /// <summary>
            /// Creatures receive the bundle; skills, traits and mood effects that follow get only
            /// the notes.
            /// </summary>
            internal void ni(StringBuilder sb, DefinitionBundle.CreatureDef cr, int i2, AssetLane l) => AoaModExporter.EmitCreature(sb, cr, i2, l, this.mb.bundle, this.emitNotes);

            internal void nj(StringBuilder sb, DefinitionBundle.SkillDef sk, int i2, AssetLane l) => AoaModExporter.EmitSkill(sb, sk, i2, l, this.emitNotes);

            internal void nk(StringBuilder sb, DefinitionBundle.TraitDef t2, int i2, AssetLane l) => AoaModExporter.EmitTrait(sb, t2, i2, l, this.emitNotes);

            internal void nl(StringBuilder sb, DefinitionBundle.MoodEffectDef e, int i2, AssetLane l) => AoaModExporter.EmitMoodEffect(sb, e, i2, l, this.emitNotes);

            /// <summary>
            /// Mood conditions are the one mood kind that receives mb.bundle.
            /// </summary>
            internal void nm(StringBuilder sb, DefinitionBundle.MoodConditionDef c2, int i2, AssetLane l) => AoaModExporter.EmitMoodCondition(sb, c2, i2, l, this.mb.bundle, this.emitNotes);

            internal void nn(StringBuilder sb, DefinitionBundle.StatDef st, int i2, AssetLane l) => AoaModExporter.EmitStat(sb, st, i2, l, this.emitNotes);

            internal void no(StringBuilder sb, DefinitionBundle.MusicDef m, int i2, AssetLane l) => AoaModExporter.EmitMusic(sb, m, i2, l, this.emitNotes);

            internal void np(StringBuilder sb, DefinitionBundle.NeedDef n, int i2, AssetLane l) => AoaModExporter.EmitNeed(sb, n, i2, l, this.emitNotes);

            internal void nq(StringBuilder sb, DefinitionBundle.DamageTypeDef d, int i2, AssetLane l) => AoaModExporter.EmitDamageType(sb, d, i2, l, this.emitNotes);

            internal void nr(StringBuilder sb, DefinitionBundle.RockDef r, int i2, AssetLane l) => AoaModExporter.EmitRock(sb, r, i2, l, this.emitNotes);

            /// <summary>
            /// EmitAnimTree takes emitNotes before mb.bundle, the reverse of the other
            /// bundle-taking calls, so swapping these two arguments to match the rest would not
            /// compile if their types differ.
            /// </summary>
            internal void ns(StringBuilder sb, DefinitionBundle.AnimTreeDef a, int i2, AssetLane l) => AoaModExporter.EmitAnimTree(sb, a, i2, l, this.emitNotes, this.mb.bundle);

            /// <summary>
            /// Plants receive mb.bundle in the usual position after the lane.
            /// </summary>
            internal void nt(StringBuilder sb, DefinitionBundle.PlantDef pl, int i2, AssetLane l) => AoaModExporter.EmitPlant(sb, pl, i2, l, this.mb.bundle, this.emitNotes);

            internal void nu(StringBuilder sb, DefinitionBundle.ApparelDef a, int i2, AssetLane l) => AoaModExporter.EmitApparel(sb, a, i2, l, this.emitNotes);

            /// <summary>
            /// The widest forwarder: besides notes and bundle it passes gearTag, crafting and
            /// loadouts, all read from this instance when the call is made.
            /// </summary>
            internal void nv(StringBuilder sb, DefinitionBundle.WeaponDef w, int i, AssetLane l) => AoaModExporter.EmitWeapon(sb, w, i, l, this.emitNotes, this.gearTag, this.mb.bundle, this.crafting, this.loadouts);

            /// <summary>
            /// Calls EmitAmmoAndProjectile with the same WeaponDef type as nv but passes only the
            /// builder, weapon, lane and notes; the index argument is not forwarded.
            /// </summary>
            internal void nw(StringBuilder sb, DefinitionBundle.WeaponDef w, int i2, AssetLane l) => AoaModExporter.EmitAmmoAndProjectile(sb, w, l, this.emitNotes);

            /// <summary>
            /// Characters receive gearTag, the bundle and loadouts like weapons do, but crafting is
            /// not passed.
            /// </summary>
            internal void nx(StringBuilder sb, DefinitionBundle.CharacterDef c, int i, AssetLane l) => AoaModExporter.EmitCharacter(sb, c, i, l, this.emitNotes, this.gearTag, this.mb.bundle, this.loadouts);
        }
    }
}
