/*
 * Writes a definition bundle to disk as a game mod folder under the export directory: a JSON
 * manifest, XML category files under Decs, and the assets those definitions use. Export runs
 * everything in a fixed order. It clears the exporter's own category files, writes the manifest,
 * and builds the crafting and loadout indexes that several emitters read. It then writes each
 * category through WriteCategory, which skips categories with no output. Every category shares one
 * AssetLane, and most emitters share one notes list, so the provenance, audit and skipped-notes
 * steps at the end see everything written before them. Any exception is logged and turned into a
 * null return.
 */
using System.Text;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>Writes a <see cref="DefinitionBundle"/> out as a game mod: a folder holding a
/// <c>mod.json</c> manifest and a <c>Decs/</c> folder with one XML file per definition
/// category, plus the assets the definitions ship.</summary>
public sealed partial class AoaModExporter : IModExporter
{
    /// <summary>
    /// Returns the mod folder path on success and null on any exception. A failure partway through
    /// leaves the files written up to that point on disk, after the stale files have already been
    /// deleted.
    /// </summary>
    public string Export(string modRoot, string modName, DefinitionBundle bundle)
    {
        try
        {
            // The slug is reused in several places: as the folder name, as the manifest id, as the
            // prefix of the gear tag, and as an argument to the asset lane, loadout index,
            // provenance and audit.
            var modId = Slug(modName);

            var modDir = Path.Combine(ModPaths.ExportDir(modRoot), "aoa", modId);
            var decsDir = Path.Combine(modDir, "Decs");
            // Creating Decs also creates the mod folder above it, so the manifest written next has
            // a directory to go into.
            Directory.CreateDirectory(decsDir);

            // Re-export is a replacement, not a merge: erase what this forge wrote before
            // writing, so removing a def in the editor removes it from the mod rather than
            // leaving a stale entry behind. Only the forge's own category files: anything
            // hand-named stays.
            foreach (var f in OwnedDecFiles)
            {
                var stale = Path.Combine(decsDir, f);
                if (File.Exists(stale))
                    File.Delete(stale);
            }

            WriteManifest(Path.Combine(modDir, "mod.json"), modId, modName, bundle);

            // One lane serves every category. Its counters and Warnings, read at the end, add up
            // the icons, meshes and materials from all emitters, and its Shipped list feeds the
            // provenance file.
            var assets = new AssetLane(SourceFor(modRoot), modDir, modId);
            var emitNotes = new List<string>();
            // In this method the dictionary is handed only to the terrain emitter.
            var atlasSizes = new Dictionary<string, (int w, int h, string textureRel)>();
            // The crafting index is built before resources, items and buildings are emitted,
            // because their emitters and the weapon emitter all take it. WriteStationPatches reads
            // it only after those three categories are done.
            var crafting = IndexCrafting(bundle, emitNotes);

            WriteCategory(decsDir, "Factions", bundle.Factions, EmitFaction, assets);
            WriteCategory(decsDir, DefaultItemCategory, bundle.Resources, (sb, r, i, l) => EmitResource(sb, r, i, l, crafting, emitNotes), assets);
            WriteCategory(decsDir, "Items", bundle.Items, (sb, it, i, l) => EmitItem(sb, it, i, l, crafting, emitNotes), assets);
            WriteCategory(decsDir, "Buildings", bundle.Buildings, (sb, b, i, l) => EmitBuilding(sb, b, i, l, crafting, emitNotes, bundle), assets);

            // Station patches are written once every crafting definition has been emitted.
            WriteStationPatches(decsDir, crafting);

            WriteCategory(decsDir, "Research", bundle.Research, EmitResearch, assets);
            WriteCategory(decsDir, "Terrain", bundle.Terrain, (sb, t, i, l) => EmitTerrain(sb, t, i, l, emitNotes, atlasSizes, bundle), assets);
            WriteCategory(decsDir, "Biomes", bundle.Biomes, (sb, bi, i, l) => EmitBiome(sb, bi, i, l, emitNotes), assets);

            // Equipment tags: the mod's own gear tag, plus one tag per loadout.
            var gearTag = modId + "Gear";

            // Loadouts are indexed before Tags.xml, the weapons and the characters, because all
            // three of those take the tag names or the index itself.
            var loadouts = LoadoutIndex.Build(bundle, modId, emitNotes);
            // A null list makes the null-conditional Count compare as false. So with Weapons null,
            // Characters empty and no loadouts, the condition is false and no Tags.xml is written.
            if ((bundle.Weapons?.Count > 0 || bundle.Characters?.Count > 0) || loadouts.Any)
            {
                var tags = new StringBuilder("<Decs>\n");
                // The gear tag is the slug plus "Gear", so a slug of "x" gives the tag "xGear".
                tags.Append($"    <EquipmentTag decName=\"{gearTag}\"/>\n");
                foreach (var lt in loadouts.Tags) tags.Append($"    <EquipmentTag decName=\"{lt}\"/>\n");
                tags.Append("</Decs>\n");
                File.WriteAllText(Path.Combine(decsDir, "Tags.xml"), tags.ToString());
            }

            WriteCategory(decsDir, "Sounds", bundle.Sounds, (sb, snd, i, l) => EmitSound(sb, snd, i, l, emitNotes), assets);

            WriteCategory(decsDir, "LootTables", bundle.LootTables, (sb, lt, i2, l) => EmitLootTable(sb, lt, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "Bodies", bundle.Bodies, (sb, b, i2, l) => EmitBody(sb, b, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "DisplayTools", bundle.DisplayTools, (sb, d, i2, l) => EmitDisplayTool(sb, d, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "SkillPreferences", bundle.SkillPreferences, (sb, s, i2, l) => EmitSkillPreference(sb, s, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "NameLists", bundle.NameLists, (sb, n, i2, l) => EmitNameList(sb, n, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "ColorSets", bundle.ColorSets, (sb, c, i2, l) => EmitColorSet(sb, c, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "ItemCategories", bundle.ItemCategories, (sb, c, i2, l) => EmitItemCategory(sb, c, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Tutorials", bundle.Tutorials, (sb, tu, i2, l) => EmitTutorial(sb, tu, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "WorkCategories", bundle.WorkCategories, (sb, w, i2, l) => EmitWorkCategory(sb, w, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "BuildCategories", bundle.BuildCategories, (sb, b, i2, l) => EmitBuildCategory(sb, b, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "StatCategories", bundle.StatCategories, (sb, s, i2, l) => EmitStatCategory(sb, s, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Capacities", bundle.Capacities, (sb, c, i2, l) => EmitCapacity(sb, c, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Severities", bundle.EventSeverities, (sb, e, i2, l) => EmitEventSeverity(sb, e, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "ParcelTags", bundle.ParcelTags, (sb, p, i2, l) => EmitParcelTag(sb, p, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "RoadSurfaces", bundle.RoadSurfaces, (sb, r, i2, l) => EmitRoadSurface(sb, r, i2, l, bundle, emitNotes), assets);

            WriteCategory(decsDir, "RoadLayouts", bundle.RoadLayouts, (sb, r, i2, l) => EmitRoadLayout(sb, r, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "MapRoads", bundle.MapRoads, (sb, r, i2, l) => EmitMapRoad(sb, r, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "SpawnTables", bundle.SpawnTables, (sb, s, i2, l) => EmitSpawnTable(sb, s, i2, l, bundle, emitNotes), assets);

            WriteCategory(decsDir, "Destinations", bundle.Destinations, (sb, d, i2, l) => EmitDestination(sb, d, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "ApparelStyles", bundle.ApparelStyles, (sb, a, i2, l) => EmitApparelStyle(sb, a, i2, l, bundle, emitNotes), assets);

            // Marker categories ignore the lane. Their last argument is built from the position in
            // the list, so the third attack animation type gets "AttackAnimType2".
            WriteCategory(decsDir, "AnimationTypes", bundle.AttackAnimTypes, (sb, a, i2, _) => EmitMarkerDec(sb, "AttackAnimType", a.Name, "AttackAnimType" + i2), assets);
            WriteCategory(decsDir, "WeaponAnimTypes", bundle.WeaponAnimTypes, (sb, w, i2, _) => EmitMarkerDec(sb, "WeaponAnimType", w.Name, "WeaponAnimType" + i2), assets);
            WriteCategory(decsDir, "WeaponReloadTypes", bundle.WeaponReloadAnimTypes, (sb, w, i2, _) => EmitMarkerDec(sb, "WeaponReloadAnimType", w.Name, "WeaponReloadAnimType" + i2), assets);
            WriteCategory(decsDir, "TerrainAtlases", bundle.TerrainAtlases, (sb, t, i2, l) => EmitTerrainAtlas(sb, t, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "BehaviorTrees", bundle.BehaviorTrees, (sb, b, i2, l) => EmitBehaviorTree(sb, b, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "EventCategories", bundle.WorldEventCategories, (sb, c, i2, l) => EmitWorldEventCategory(sb, c, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "WorldEvents", bundle.WorldEvents, (sb, e, i2, l) => EmitWorldEvent(sb, e, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "MentalStates", bundle.MentalStates, (sb, m, i2, l) => EmitMentalState(sb, m, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "HairStyles", bundle.HairStyles, (sb, h, i2, l) => EmitHairStyle(sb, h, i2, l, emitNotes), assets);

            WriteCategory(decsDir, "Creatures", bundle.Creatures, (sb, cr, i2, l) => EmitCreature(sb, cr, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "Skills", bundle.Skills, (sb, sk, i2, l) => EmitSkill(sb, sk, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Traits", bundle.Traits, (sb, t2, i2, l) => EmitTrait(sb, t2, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "MoodEffects", bundle.MoodEffects, (sb, e, i2, l) => EmitMoodEffect(sb, e, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "MoodConditions", bundle.MoodConditions, (sb, c2, i2, l) => EmitMoodCondition(sb, c2, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "Stats", bundle.Stats, (sb, st, i2, l) => EmitStat(sb, st, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Music", bundle.Music, (sb, m, i2, l) => EmitMusic(sb, m, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Needs", bundle.Needs, (sb, n, i2, l) => EmitNeed(sb, n, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "DamageTypes", bundle.DamageTypes, (sb, d, i2, l) => EmitDamageType(sb, d, i2, l, emitNotes), assets);
            WriteCategory(decsDir, "Rocks", bundle.Rocks, (sb, r, i2, l) => EmitRock(sb, r, i2, l, emitNotes), assets);

            WriteCategory(decsDir, "AnimationTrees", bundle.AnimTrees, (sb, a, i2, l) => EmitAnimTree(sb, a, i2, l, emitNotes, bundle), assets);
            WriteCategory(decsDir, "Plants", bundle.Plants, (sb, pl, i2, l) => EmitPlant(sb, pl, i2, l, bundle, emitNotes), assets);
            WriteCategory(decsDir, "Apparel", bundle.Apparel, (sb, a, i2, l) => EmitApparel(sb, a, i2, l, emitNotes), assets);
            // Weapons take the gear tag, the crafting index and the loadouts, and they are written
            // after every category above them.
            WriteCategory(decsDir, "Weapons", bundle.Weapons, (sb, w, i, l) =>
                EmitWeapon(sb, w, i, l, emitNotes, gearTag, bundle, crafting, loadouts), assets);

            // Ammo and projectiles are written after the weapons they belong to.
            WriteCategory(decsDir, "Ammo", bundle.Weapons, (sb, w, i2, l) => EmitAmmoAndProjectile(sb, w, l, emitNotes), assets);

            // Characters follow the weapons and tags they reference.
            WriteCategory(decsDir, "Characters", bundle.Characters, (sb, c, i, l) =>
                EmitCharacter(sb, c, i, l, emitNotes, gearTag, bundle, loadouts), assets);

            // Same-name definitions across files are flagged rather than left to a silent
            // load-order win.
            CheckDecNameCollisions(decsDir, emitNotes);

            // Provenance is written only after every category has run, so the lane's Shipped list
            // is complete.
            AssetProvenance.Write(modDir, modId, assets.Shipped, emitNotes);

            // The asset audit: anything the defs reference with nothing behind it would
            // render as the game's placeholder, and signing is then refused.
            var audit = ExportAudit.Run(modDir, modId);
            // The bundle, the lane and the audit result are all passed in, and notes go into the
            // same list the emitters filled.
            NoteSkipped(modDir, bundle, assets, audit, emitNotes);
            AshLog.Info(Source, $"Exported AoA mod '{modId}' to {modDir}");
            // The asset summary line is logged only when at least one icon, mesh or material was
            // written or copied.
            if (assets.IconsWritten + assets.MeshesCopied + assets.MaterialsWritten > 0)
                AshLog.Info(Source, $"  ships {assets.IconsWritten} icon(s), {assets.MeshesCopied} mesh(es), {assets.MaterialsWritten} material(s) of its own");
            foreach (var w in assets.Warnings) AshLog.Warning(Source, $"  warning: {w}");
            // A failed audit is logged as errors but does not fail the export. The method still
            // returns the mod folder.
            if (!audit.Clean)
            {
                AshLog.Error(Source,
                    $"  ASSET AUDIT: {audit.Missing.Count} reference(s) with nothing "
                    + $"behind them — the game renders a placeholder, and signing will refuse this:");
                foreach (var m in audit.Missing) AshLog.Error(Source, $"    - {m}");
            }
            return modDir;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends up here, and callers see null instead of a
            // path.
            AshLog.Exception(Source, "Export failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Where the mod's assets come from: the mod's asset index when it has one,
    /// otherwise the mod folder itself.
    /// </summary>
    private static IAssetSource SourceFor(string modRoot)
    {
        // A null mod root becomes an empty string before it is passed to either source. The
        // index-backed source is used whenever FromMod returns one, and the plain folder source
        // otherwise.
        var index = IndexAssetSource.FromMod(modRoot ?? "");
        if (index != null)
        {
            AshLog.Info(Source, "  assets from " + index.Describe());
            return index;
        }
        return new FolderAssetSource(modRoot ?? "");
    }

    /// <summary>
    /// The mod manifest. `id` is the folder's own name; author and version fall back
    /// to defaults when the bundle leaves them blank.
    /// </summary>
    private static void WriteManifest(string path, string modId, string modName, DefinitionBundle bundle)
    {
        // Whitespace-only author and version values count as blank and get the defaults. The
        // null-conditional guards a bundle whose About is null.
        var author = string.IsNullOrWhiteSpace(bundle.About?.Author) ? "Unknown" : bundle.About.Author;
        var version = string.IsNullOrWhiteSpace(bundle.About?.Version) ? "1.0.0" : bundle.About.Version;

        var sb = new StringBuilder();
        sb.Append("{\n");
        // Each string value passes through JsonEsc before it is placed between quotes. The
        // manifest is built by hand rather than with a serializer.
        sb.Append($"  \"id\": \"{JsonEsc(modId)}\",\n");
        sb.Append($"  \"name\": \"{JsonEsc(modName)}\",\n");
        sb.Append($"  \"version\": \"{JsonEsc(version)}\",\n");
        sb.Append($"  \"author\": \"{JsonEsc(author)}\",\n");
        // The load order and enabled flag are fixed values and do not come from the bundle.
        sb.Append("  \"loadOrder\": 100,\n");
        sb.Append("  \"enabled\": true\n");
        sb.Append("}\n");
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Write one category file. Empty categories write nothing at all — there is no
    /// reason to ship empty files.
    /// </summary>
    private static void WriteCategory<T>(string decsDir, string fileName, List<T> defs,
        Action<StringBuilder, T, int, AssetLane> emit, AssetLane lane)
    {
        // A null or empty list writes nothing. If this file name is among the ones deleted at the
        // start of Export, that category is simply absent from the re-exported mod.
        if (defs == null || defs.Count == 0) return;

        var sb = new StringBuilder();
        sb.Append("<Decs>\n");
        for (var i = 0; i < defs.Count; i++)
            emit(sb, defs[i], i, lane);
        sb.Append("</Decs>\n");

        // If no definition was emitted, the file would carry nothing at all.
        if (sb.Length <= "<Decs>\n</Decs>\n".Length) return;

        // The length check above compares against the bare wrapper, seven characters for the
        // opening tag line plus eight for the closing one, fifteen in all. So if every emitter
        // appended nothing, the builder is exactly 15 characters long and no file is written.
        File.WriteAllText(Path.Combine(decsDir, fileName + ".xml"), sb.ToString());
    }
}
