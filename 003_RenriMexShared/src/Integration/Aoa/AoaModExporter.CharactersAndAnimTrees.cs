/*
 * Writes the XML text of game definitions for terrain, weapon tags and recipes, human characters
 * and their spawn groups, per-weapon ammunition and projectiles, and animation trees into a shared
 * StringBuilder. Each Emit method appends its dec elements and adds a plain-language note to a
 * shared list for anything it refused, replaced with a base-game default or left out. Asset paths
 * go through AssetLane.IconRef and Renderer. EmitTerrain reads lane.LastIconWidth and
 * LastIconHeight straight after an IconRef call, so that call must be the last lane call before
 * the read. Character and anim tree emission check names against the DefinitionBundle: factions,
 * spawn tables and the declared animation type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Text.Json;
using System.Text;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter : IModExporter
{
    /// <summary>
    /// Emits one TerrainDec. An authored texture or edge mask of the wrong size is swapped for the
    /// base-game default, a build section is written only when there is a positive cost, and every
    /// substitution is reported through notes. Accepted texture sizes are recorded in atlasSizes
    /// under the atlas slug.
    /// </summary>
    private static void EmitTerrain(StringBuilder sb, TerrainDef t, int idx, AssetLane lane, List<string> notes, Dictionary<string, (int W, int H, string Declared)> atlasSizes, DefinitionBundle bundle)
    {
        // A terrain with a blank name is labelled by its position; for example, idx 3 gives
        // "Terrain3", and that label also becomes the dec name.
        var label  = string.IsNullOrWhiteSpace(t.Name) ? $"Terrain{idx}" : t.Name;
        // A blank atlas means "Natural". This slug is the key under which an accepted texture size
        // is stored in atlasSizes.
        var atlasName = Slug(string.IsNullOrWhiteSpace(t.TerrainAtlas) ? "Natural" : t.TerrainAtlas);
        var texture = lane.IconRef(t.TexturePath ?? "", DefaultTerrainTexture);
        // A texture counts as authored only when IconRef returned something other than the
        // default, so any path that resolves to the default texture is treated as unauthored.
        var authored = texture != DefaultTerrainTexture;

        // A texture that cannot be measured, is not square or is not
        // TerrainAlbedoSize on a side is refused, and the base-game texture
        // is used instead.
        if (authored)
        {
            // These sizes belong to the image most recently passed to IconRef, which is the
            // texture resolved above. Another lane call placed in between would make these lines
            // read the wrong image's size.
            var w = lane.LastIconWidth;
            var h = lane.LastIconHeight;
            string refusal = null;
            // The checks run in order and only the first failure is reported. A 300x200 texture is
            // refused as non-square, not as the wrong size, and 0x0 means the size could not be
            // measured at all.
            if (w <= 0 || h <= 0)
                refusal = "its texture could not be measured";
            else if (w != h)
                refusal = $"its texture is {w}x{h}, and a terrain layer must be square";
            else if (w != TerrainAlbedoSize)
                refusal = $"its texture is {w}x{h} and every terrain albedo layer must be " +
                          $"{TerrainAlbedoSize}x{TerrainAlbedoSize} " +
                          "— that is what the game's own ground textures are, read from aoa.pck, " +
                          "and they all share ONE array";
            else if (t.AtlasLayerSize > 0 && t.AtlasLayerSize != TerrainAlbedoSize)
                notes.Add($"terrain '{label}' declares AtlasLayerSize {t.AtlasLayerSize}, but the game's terrain " +
                          $"layers are {TerrainAlbedoSize}x{TerrainAlbedoSize} — measured from aoa.pck, not " +
                          "guessed. The declaration was ignored; delete it.");

            // A mismatched AtlasLayerSize only adds a note; refusal stays null, so a correctly
            // sized texture is still shipped.
            if (refusal != null)
            {
                notes.Add($"terrain '{label}' was emitted with the BASE-GAME ground texture because {refusal}. " +
                          "A mismatched layer does not look wrong — it nulls the whole atlas array and map " +
                          "generation never completes, so this is refused rather than shipped.");
                // Clearing authored here also triggers the "base-game ground texture" note near
                // the end, so a refused texture produces two notes.
                texture = DefaultTerrainTexture;
                authored = false;
            }
            else
            {
                // Keyed by atlas, so when several terrains in the same atlas ship textures, the
                // last accepted one's size and label are the entry that remains.
                atlasSizes[atlasName] = (w, h, label);
                notes.Add($"terrain '{label}' ships its own {w}x{w} texture. ⚠ It joins THE game's single terrain " +
                          "texture array — one array for every terrain in the game, not one per atlas — " +
                          $"and every layer must share one size and format. The base game's layers are not " +
                          $"readable from here, so if {w}x{w} does not match them, MAP GENERATION WILL HANG " +
                          "rather than render wrongly. Test it on a new colony before shipping.");
            }
        }

        // The dec name comes from the internal label, while the displayed Label prefers t.Label
        // and uses the internal label only when t.Label is blank.
        sb.Append($"    <TerrainDec decName=\"{Slug(label)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(t.Label) ? label : t.Label)}</Label>\n");
        if (!string.IsNullOrWhiteSpace(t.Description))
            sb.Append($"        <Description>{Esc(t.Description)}</Description>\n");
        // A fertility of exactly zero is left out, so zero and "not set" produce the same XML.
        if (t.Fertility != 0)
            sb.Append($"        <Fertility>{Num(t.Fertility)}</Fertility>\n");
        if (!string.IsNullOrWhiteSpace(t.FootstepType))
            sb.Append($"        <FootstepType>{Esc(t.FootstepType)}</FootstepType>\n");

        // A terrain with build costs is a floor definition, and the game derives
        // its buildability from whether any cost is present — so the costs and the
        // category have to land together.
        var buildCosts = (t.BuildCosts ?? new Dictionary<string, int>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && kv.Value > 0).ToList();
        // The filter has already dropped blank resource names and non-positive amounts. For
        // {Wood:5, "":3, Stone:0}, only Wood is written, and an all-dropped set falls through to
        // the branch below.
        if (buildCosts.Count > 0)
        {
            sb.Append("        <BuildCosts>\n");
            foreach (var kv in buildCosts)
                sb.Append($"            <{Slug(kv.Key)}>{kv.Value}</{Slug(kv.Key)}>\n");
            sb.Append("        </BuildCosts>\n");
            // A work amount that is not positive becomes 100, and a blank category becomes
            // "Floors", so a floor with costs is never written without either.
            sb.Append($"        <WorkAmount>{Num(t.WorkAmount > 0 ? t.WorkAmount : 100)}</WorkAmount>\n");
            sb.Append($"        <Category>{Slug(string.IsNullOrWhiteSpace(t.Category) ? "Floors" : t.Category)}</Category>\n");
            // This IconRef call comes after the texture size has been read and before the edge
            // mask is resolved, so it does not disturb either measurement.
            sb.Append($"        <Icon>{lane.IconRef(t.Icon ?? "", DefaultStationIcon)}</Icon>\n");
        }
        else if (t.WorkAmount > 0 || !string.IsNullOrWhiteSpace(t.Icon) || !string.IsNullOrWhiteSpace(t.Category))
        {
            // Build settings with no costs would be read as "no cost", which is
            // natural ground nobody can build. Said, rather than silently dropped.
            notes.Add($"terrain '{label}' carries build settings but no costs, so the game treats it as natural ground nobody can build — " +
                      $"IsBuildable is derived from the costs alone, and the category, work and icon were left out rather than emitted as a build that cannot start");
        }

        // Same rule as the texture: an edge mask of the wrong size is refused.
        var edgeMask = lane.IconRef(t.EdgeMaskPath ?? "", DefaultEdgeMask);
        // Only an edge mask that resolved to something other than the default is checked. An
        // unmeasured mask reads 0x0 and fails the size test like any other mismatch.
        if (edgeMask != DefaultEdgeMask)
        {
            // As with the texture, these sizes come from the IconRef call that resolved the edge
            // mask just above.
            var mw = lane.LastIconWidth;
            var mh = lane.LastIconHeight;
            if (mw != TerrainEdgeMaskWidth || mh != TerrainEdgeMaskHeight)
            {
                notes.Add($"terrain '{label}' was emitted with the BASE-GAME edge mask because its own is " +
                          $"{mw}x{mh} and every mask layer must be {TerrainEdgeMaskWidth}x{TerrainEdgeMaskHeight} " +
                          "— the game's masks are that size and they all share ONE array, separate from the " +
                          "albedo array and a different shape. A mismatched mask nulls that array and map " +
                          "generation never completes.");
                edgeMask = DefaultEdgeMask;
            }
            else
            {
                // Only an exact width and height match reaches this branch.
                notes.Add($"terrain '{label}' ships its own {mw}x{mh} edge mask, which matches the game's masks.");
            }
        }

        // The render data references a TerrainAtlasDec by name.
        sb.Append("        <TileRenderData>\n");
        // After a refusal this is the default texture, not the author's path.
        sb.Append($"            <TexturePath>{texture}</TexturePath>\n");
        sb.Append($"            <EdgeMaskPath>{edgeMask}</EdgeMaskPath>\n");
        // Repeats the atlas expression used for atlasName, so the referenced atlas and the
        // atlasSizes key come from the same value.
        sb.Append($"            <TerrainAtlasDec>{Slug(string.IsNullOrWhiteSpace(t.TerrainAtlas) ? "Natural" : t.TerrainAtlas)}</TerrainAtlasDec>\n");
        // A priority of 100 is left out, so only a different value is written.
        if (t.EdgeMaskPriority != 100)
            sb.Append($"            <EdgeMaskPriority>{t.EdgeMaskPriority}</EdgeMaskPriority>\n");
        sb.Append("        </TileRenderData>\n");
        sb.Append("    </TerrainDec>\n\n");

        // Fires both for a terrain that never supplied a texture and for one whose texture was
        // refused above.
        if (!authored)
            notes.Add($"terrain '{label}' draws with the base-game ground texture ({DefaultTerrainTexture}) — " +
                      "it will load and render, but it looks like ordinary soil until the author supplies one");
        // Tests the raw path, not the resolved mask. A mask refused for its size gets only the
        // refusal note, not this one as well.
        if (string.IsNullOrWhiteSpace(t.EdgeMaskPath))
            notes.Add($"terrain '{label}' uses the base-game edge mask — the mask is how a tile blends into its neighbours, so this ground meets the world on borrowed edges");

        // Added for every terrain. The category part appears only when a build section was
        // written, and it quotes t.Category as authored, not the "Floors" default.
        notes.Add($"terrain '{label}' names atlas '{(string.IsNullOrWhiteSpace(t.TerrainAtlas) ? "Natural" : t.TerrainAtlas)}'" +
                  (buildCosts.Count > 0 ? $" and build category '{t.Category}'" : "") +
                  ". Those are typed references the game resolves at load — it ships three atlases " +
                  "(Natural, Artificial, Roofing) and eleven build categories, and an unresolved name fails the whole dec.");
    }

    // ── CARRIED WEAPONS ───────────────────────────────────────────────────
    private static void EmitWeaponTag(StringBuilder sb, string gearTag, List<string> tags = null)
    {
        // Explicit tags are escaped and listed. gearTag is written unescaped, and only when tags
        // is null or empty.
        sb.Append("        <WeaponTags>\n");
        if (tags != null && tags.Count > 0)
            foreach (var t in tags) sb.Append($"            <li>{Esc(t)}</li>\n");
        else
            sb.Append($"            <li>{gearTag}</li>\n");
        sb.Append("        </WeaponTags>\n");
    }

    /// <summary>
    /// Gives a weapon its recipe: a recipe in the mod that produces it is inlined;
    /// otherwise the weapon's own craft cost is written, if it has one.
    /// </summary>
    private static void EmitWeaponRecipe(StringBuilder sb, WeaponDef w, CraftingIndex crafting, List<string> notes)
    {
        // The crafting index is looked up by the weapon's slugged name, so a recipe counts as
        // producing this weapon only when its output slug matches exactly.
        var itemSlug = Slug(w.Name);
        if (crafting.ByItem.ContainsKey(itemSlug))
        {
            // When a recipe exists it always wins; the weapon's own cost only produces a note.
            if (w.CraftWorkAmount > 0)
                notes.Add($"weapon '{w.Name}' has both a craft cost of its own and a recipe that produces it — an item carries exactly ONE Recipe, so the recipe was used and the weapon's own CraftWorkAmount ignored");
            EmitInlineRecipe(sb, itemSlug, w.Name, crafting, notes);
            return;
        }
        // With neither a matching recipe nor a positive work amount, the weapon gets no Recipe
        // element.
        if (w.CraftWorkAmount <= 0) return;
        sb.Append("        <Recipe>\n");
        sb.Append($"            <WorkAmount>{Num(w.CraftWorkAmount)}</WorkAmount>\n");
        // The Ingredients block is written only when there are ingredients, so a recipe can carry
        // a work amount alone.
        if (w.CraftIngredients is { Count: > 0 })
        {
            sb.Append("            <Ingredients>\n");
            // Each resource name becomes an element name through Slug; the amount is written as it
            // is.
            foreach (var (resource, amount) in w.CraftIngredients)
                sb.Append($"                <{Slug(resource)}>{amount}</{Slug(resource)}>\n");
            sb.Append("            </Ingredients>\n");
        }
        sb.Append("        </Recipe>\n");
    }

    // ── CHARACTERS ────────────────────────────────────────────────────────
    //
    // A character is two declarations rather than one: an ArchetypeDec for what
    // a spawned human wears and carries, and an AgentGroupDec for whether such a
    // human turns up at all.

    private static ArchetypeProfile? ArchetypeFor(string type)
        => type?.ToLowerInvariant() switch
        {
            "colonist" => new ArchetypeProfile("Civilian", 0.5, 0.2, 0.5, 0),
            "raider"   => new ArchetypeProfile("Civilian", 1.0, 0.25, 0.25, 0),

            // Any other type is not a human archetype; it is reported and withheld.
            _ => null
        };

    /// <summary>
    /// Writes an ArchetypeDec for a colonist or raider, then an AgentGroupDec, but only when the
    /// character's faction is one the bundle defines. It then notes whether any spawn table reaches
    /// that group and which character fields had nowhere to go.
    /// </summary>
    private static void EmitCharacter(StringBuilder sb, CharacterDef c, int idx, AssetLane lane, List<string> notes,
                                      string gearTag, DefinitionBundle bundle, LoadoutIndex loadouts)
    {
        // The type is matched case-insensitively, and a null type also gives no profile, so such a
        // character produces no XML at all.
        var arch = ArchetypeFor(c.Type);
        if (arch == null)
        {
            notes.Add($"character '{c.Name}' is type '{c.Type}' and was not emitted — an ArchetypeDec makes " +
                      $"a HUMAN, and a creature or robot is an AgentDec: a rigged prefab, a named animation tree and a collider skeleton bound to that rig, none of which a character definition carries");
            return;
        }

        var profile = arch.Value;
        // This slug names the archetype, becomes the group name with "Band" appended, and is what
        // spawn-table group names are compared against.
        var slug = Slug(c.Name);
        sb.Append($"    <ArchetypeDec decName=\"{slug}\">\n");
        sb.Append($"        <Label>{Esc(c.Name)}</Label>\n");

        sb.Append($"        <ApparelTags>\n            <li>{profile.ApparelTag}</li>\n        </ApparelTags>\n");

        // A loadout name the mod does not define cannot be turned into a group
        // tag, so the archetype falls back to the mod-wide gear tag — reported
        // rather than silently widened.
        var tag = loadouts.TagForLoadout(c.DefaultLoadout);
        // A blank loadout also gets the mod-wide tag, but without a note; only a named loadout
        // that cannot be resolved is reported.
        if (tag == null && !string.IsNullOrWhiteSpace(c.DefaultLoadout))
            notes.Add($"character '{c.Name}' names loadout '{c.DefaultLoadout}', which this mod does not " +
                      $"define — it falls back to the mod-wide tag and can spawn with any weapon here");
        sb.Append("        <WeaponTags>\n");
        sb.Append($"            <li>{tag ?? gearTag}</li>\n");
        sb.Append("        </WeaponTags>\n");

        // The chances and rank come from the fixed profile for the type, not from the character
        // definition.
        sb.Append($"        <WeaponChance>{Num(profile.WeaponChance)}</WeaponChance>\n");
        sb.Append($"        <HeadwearChance>{Num(profile.HeadwearChance)}</HeadwearChance>\n");
        sb.Append($"        <CarryGearChance>{Num(profile.CarryGearChance)}</CarryGearChance>\n");
        // Every archetype carries between 0 and 2 extra ammo, whatever its type.
        sb.Append("        <AdditionalAmmo>\n            <Min>0</Min>\n            <Max>2</Max>\n        </AdditionalAmmo>\n");
        sb.Append($"        <Rank>{profile.Rank}</Rank>\n");
        sb.Append("    </ArchetypeDec>\n\n");

        // The group names the faction its members belong to, so a character
        // without a faction this mod defines gets no group.
        var factionSlugs = new HashSet<string>((bundle.Factions ?? new List<FactionDef>()).Select(f => Slug(f.Name)), StringComparer.Ordinal);
        // Both sides pass through Slug and are compared ordinally, so the faction must match a
        // defined faction's slugged name exactly.
        if (string.IsNullOrWhiteSpace(c.Faction)
            || !factionSlugs.Contains(Slug(c.Faction)))
        {
            notes.Add($"character '{c.Name}' has no spawn group: an AgentGroupDec names the FACTION its " +
                      (string.IsNullOrWhiteSpace(c.Faction)
                          ? "members belong to, and this character names none"
                          : $"members belong to, and '{c.Faction}' is not one this mod defines"));
        }
        else
        {
        // The group holds this one archetype with probability 1.0, and both count and limit are
        // fixed at 1 to 4.
        sb.Append($"    <AgentGroupDec decName=\"{slug}Band\">\n");
        sb.Append($"        <Archetypes>\n            <li>\n");
        sb.Append($"                <Probability>1.0</Probability>\n");
        sb.Append($"                <Archetypes>\n                    <{slug}>1</{slug}>\n                </Archetypes>\n");
        sb.Append($"                <Count>\n                    <Min>1</Min>\n                    <Max>4</Max>\n                </Count>\n");
        sb.Append($"                <Limit>\n                    <Min>1</Min>\n                    <Max>4</Max>\n                </Limit>\n");
        sb.Append($"            </li>\n        </Archetypes>\n");
        // The faction is the only possible faction, with weight 1.
        sb.Append($"        <PossibleFactions>\n            <{Slug(c.Faction)}>1</{Slug(c.Faction)}>\n        </PossibleFactions>\n");
        sb.Append($"    </AgentGroupDec>\n\n");

        // Null table, set or group lists count as empty. The group is reached when any spawn
        // group's slugged name equals this slug plus "Band"; for a slug X, that is "XBand".
        var reaches = (bundle.SpawnTables ?? new List<SpawnTableDef>())
            .Any(t => (t.Sets ?? new List<SpawnSetDef>())
                .Any(s => (s.Groups ?? new List<SpawnGroupDef>()).Any(g => Slug(g.Group) == $"{slug}Band")));
        notes.Add($"character '{c.Name}': its group spawns 1-4 of them — those numbers are INVENTED, taken from the " +
                  $"two groups the game ships, because a character definition has no field for party size. " +
                  (reaches
                      ? $"✅ And '{slug}Band' IS reached: a spawn table in this mod names it, so the group can turn up on a random parcel."
                      : $"⚠ And nothing spawns '{slug}Band': the game reaches an AgentGroupDec through a WorldEventDec " +
                        $"worker (blocked — one compiled worker per event) or an AgentGroupSpawnTableDec. Add a spawn table " +
                        $"naming this group and the hop closes."));
        }

        // Values a character definition carries that an archetype does not:
        // reported rather than guessed.
        var missing = new List<string>();
        // Collects fields that are set but that an ArchetypeDec cannot hold. The loadout is listed
        // even when it was resolved into a weapon tag above.
        if (c.Health > 0)      missing.Add("health");
        if (c.MoveSpeed > 0)   missing.Add("move speed");
        if (c.Skills is { Count: > 0 }) missing.Add($"{c.Skills.Count} skill(s)");
        if (!string.IsNullOrWhiteSpace(c.DefaultLoadout)) missing.Add($"loadout '{c.DefaultLoadout}'");
        if (!string.IsNullOrWhiteSpace(c.Icon)) missing.Add("icon");
        if (missing.Count > 0)
            notes.Add($"character '{c.Name}': {string.Join(", ", missing)} could not be carried — an archetype " +
                      $"decides what a spawned human WEARS and CARRIES, nothing about their body or ability. Those belong to the " +
                      $"AgentDec the game already ships for humans.");
    }

    /// <summary>
    /// Built-in ranged profiles by weapon type. An unknown type has no profile.
    /// </summary>
    private static RangedProfile? ProfileFor(string type) => type?.ToLowerInvariant() switch
    {
        "pistol" => new RangedProfile("HandgunAmmo",     "Pistol", "PistolFire", "PistolMelee", "HandgunShot",    "GunTailRapid",  12,  true),
        "rifle"  => new RangedProfile("SmallRifleAmmo",  "Rifle",  "RifleFire",  "RifleMelee",  "SmallRifleShot", "GunTailRapid",  30,  false),
        "heavy"  => new RangedProfile("LargeRifleAmmo",  "Rifle",  "RifleFire",  "RifleMelee",  "LargeRifleShot", "GunTailMedium", 20,  false),
        _ => null
    };

    /// <summary>
    /// The per-weapon ammo dec's name.
    /// </summary>
    private static string AmmoDecName(string weaponSlug) => weaponSlug + "Ammo";
    /// <summary>
    /// Both dec names are built from the same weapon slug, so the ProjectileDec reference written
    /// in the ammo always names the projectile emitted just before it.
    /// </summary>
    private static string ProjectileDecName(string weaponSlug) => weaponSlug + "Projectile";

    /// <summary>
    /// Emits the per-weapon ProjectileDec and AmmoDec for a weapon whose type has
    /// a ranged profile, so the weapon's own Damage applies.
    /// </summary>
    private static void EmitAmmoAndProjectile(StringBuilder sb, WeaponDef w, AssetLane lane, List<string> notes)
    {
        // The profile only decides whether anything is emitted and which ammo the note mentions;
        // none of its other values reach the XML here.
        var profile = ProfileFor(w.WeaponType);
        // An unrecognized WeaponType has no profile, so nothing is emitted.
        if (profile == null)
            return;
        var slug = Slug(w.Name);

        // The projectile carries the damage; the ammo links to it by name.
        sb.Append($"    <ProjectileDec decName=\"{ProjectileDecName(slug)}\" parent=\"BaseProjectile\">\n");
        // Both labels use the weapon name in lower case, followed by "round" or "ammo".
        sb.Append($"        <Label>{Esc(w.Name.ToLowerInvariant())} round</Label>\n");
        sb.Append($"        <Damage>{Num(w.Damage)}</Damage>\n");
        // Penetration is a third of the damage, never below 1. Damage 12 gives 4, and Damage 2
        // gives 1 because 0.667 is raised to the minimum.
        sb.Append($"        <Penetration>{Num(System.Math.Max(1.0, w.Damage / 3.0))}</Penetration>\n");
        sb.Append("        <Speed>35</Speed>\n");
        sb.Append("    </ProjectileDec>\n\n");

        sb.Append($"    <AmmoDec decName=\"{AmmoDecName(slug)}\" parent=\"BaseAmmo\">\n");
        sb.Append($"        <Label>{Esc(w.Name.ToLowerInvariant())} ammo</Label>\n");
        sb.Append($"        <Description>Ammunition for the {Esc(w.Name)}.</Description>\n");
        // Passing an empty path makes IconRef resolve to the given fallback icon path, so ammo
        // never carries an authored icon.
        sb.Append($"        <Icon>{lane.IconRef("", "UI/Items/PotatoIcon")}</Icon>\n");

        // An empty mesh path likewise gives the default ammo mesh and material.
        var (ammoMesh, ammoMat) = lane.Renderer("", DefaultAmmoMesh, DefaultMaterial, "ItemRendererProps");
        sb.Append("        <Renderer class=\"ItemRendererProps\">\n");
        sb.Append($"            <MeshPath>{ammoMesh}</MeshPath>\n");
        sb.Append($"            <Material>{ammoMat}</Material>\n");
        sb.Append("        </Renderer>\n");
        sb.Append($"        <ProjectileDec>{ProjectileDecName(slug)}</ProjectileDec>\n");
        // Mass, volume and stack size are fixed values shared by every emitted ammo.
        sb.Append("        <BaseStats>\n            <Mass>0.012</Mass>\n            <Volume>0.002</Volume>\n        </BaseStats>\n");
        sb.Append("        <MaxStackCount>10000</MaxStackCount>\n");
        sb.Append("    </AmmoDec>\n\n");

        notes.Add($"weapon '{w.Name}' now ships its own ammunition ({AmmoDecName(slug)}) so its Damage of {Num(w.Damage)} actually applies — it previously fired {profile.Value.Ammo} at the vanilla number. ⚠ That ammo has no source yet: give it a recipe, or a loot table entry, or the weapon cannot be fired after the magazine it spawns with.");
    }

    // ── ANIMATION TREES ───────────────────────────────────────────────────
    private static void EmitAnimTree(StringBuilder sb, AnimTreeDef a, int idx, AssetLane lane, List<string> notes, DefinitionBundle bundle)
    {
        // Idle is the one required clip, because it is the last fallback for every other slot.
        // Without it, nothing is written for this tree.
        if (string.IsNullOrWhiteSpace(a.Idle))
        {
            notes.Add($"anim tree '{a.Name}' has no Idle animation and was NOT emitted — every shipped tree fills Idle, " +
                      $"and a creature with no idle state has nothing to play when standing still.");
            return;
        }

        // Taken from whichever step set is filled.
        var anySteps = new[] { a.FootstepsForward, a.FootstepsWalkForward, a.FootstepsWalkBackward, a.FootstepsWalkLeft, a.FootstepsWalkRight }
            .FirstOrDefault(l => l is { Count: > 0 }) ?? new List<double>();

        // The locomotion block sits under the Standing posture; no other posture is written.
        sb.Append($"    <AnimTreeDec decName=\"{Slug(a.Name)}\">\n");
        sb.Append("        <Postures>\n            <Standing>\n                <Locomotion>\n");

        // Returns the first non-blank candidate, or an empty string when there is none.
        string First(string key, params string[] candidates)
            => candidates.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";

        // A blank clip takes its fallback, and only a blank fallback leaves the element empty.
        void Clip(string key, string anim, string fallback)
        {
            if (string.IsNullOrWhiteSpace(anim)) anim = fallback;
            if (string.IsNullOrWhiteSpace(anim))
            {
                // An empty animation writes an empty element, so each locomotion key is always
                // present even when the fallback chain supplies no clip.
                sb.Append($"                    <{key} />\n");
                return;
            }
            // The element's content is whatever EmitClip returns, given the clip, its fallback and
            // the shared step timings.
            var col = EmitClip(sb, anim, fallback, anySteps);
            sb.Append($"                    <{key}>{col}</{key}>\n");
        }

        Clip("Idle",         a.Idle,        a.Idle);
        // Forward and WalkForward stand in for each other, and the back and side clips fall back
        // to WalkForward, then Forward. A tree that sets only Forward plays Forward in all five
        // slots.
        Clip("Forward",      a.Forward,     First("Forward", a.Forward, a.WalkForward));
        Clip("WalkForward",  a.WalkForward, First("WalkForward", a.WalkForward, a.Forward));
        Clip("WalkBackward", a.WalkBackward, First("WalkBackward", a.WalkBackward, a.WalkForward, a.Forward));
        Clip("WalkLeft",     a.WalkLeft,    First("WalkLeft", a.WalkLeft, a.WalkForward, a.Forward));
        Clip("WalkRight",    a.WalkRight,   First("WalkRight", a.WalkRight, a.WalkForward, a.Forward));

        void Steps(string key, List<double> from)
        {
            // A list that is null or empty writes nothing; otherwise its values are joined with
            // single spaces inside cells.
            if (from is not { Count: > 0 }) return;
            sb.Append($"                    <{key}><cells>{string.Join(" ", from.Select(s => Num(s)))}</cells></{key}>\n");
        }

        Steps("FootstepsForward", a.FootstepsForward);
        Steps("FootstepsWalkForward", a.FootstepsWalkForward);
        Steps("FootstepsWalkBackward", a.FootstepsWalkBackward);
        Steps("FootstepsWalkLeft", a.FootstepsWalkLeft);
        Steps("FootstepsWalkRight", a.FootstepsWalkRight);

        sb.Append("                </Locomotion>\n");

        // A key naming a type the game does not declare is reported and left out.
        int animKeys = 0;
        // Names are compared exactly with List.Contains, so letter case must match the declared
        // type name.
        var attackNames = (bundle.AttackAnimTypes ?? new List<AttackAnimTypeDef>()).Select(x => x.Name).ToList();
        var weaponNames = (bundle.WeaponAnimTypes ?? new List<WeaponAnimTypeDef>()).Select(x => x.Name).ToList();
        var reloadNames = (bundle.WeaponReloadAnimTypes ?? new List<WeaponReloadAnimTypeDef>()).Select(x => x.Name).ToList();
        void WeaponMap(string key, Dictionary<string, string> map, List<string> legal, string what)
        {
            if (map is not { Count: > 0 }) return;
            // The count includes entries refused below, so the later note can report slots that
            // were not written.
            animKeys += map.Count;
            // The wrapper element is written before the entries are checked, so a map whose
            // entries are all refused still leaves an empty element.
            sb.Append($"                        <{key}>\n");
            foreach (var (t, anim) in map)
            {
                if (!legal.Contains(t))
                {
                    notes.Add($"anim tree '{a.Name}' {key} names {what} '{t}', which the game does not " +
                              $"declare — that key's TypeName has no dec, and TryCreateDictionary refuses the WHOLE tree. " +
                              $"Everything else was carried; this key was left out. Declare '{t}' to get it.");
                    continue;
                }
                // A blank animation for a type is written as the Idle clip instead.
                sb.Append($"                            <V><T K=\"{Esc(t)}\" /><T A=\"{Esc(t)}\" I=\"{Esc(First(key, anim, a.Idle))}\" /></V>\n");
            }
            sb.Append($"                        </{key}>\n");
        }
        WeaponMap("AttackAnims",       a.AttackAnims,       attackNames, "attack animation type");
        WeaponMap("WeaponIdleAnims",   a.WeaponIdleAnims,   weaponNames, "weapon animation type");
        WeaponMap("WeaponAimAnims",    a.WeaponAimAnims,    weaponNames, "weapon animation type");
        WeaponMap("WeaponReloadAnims", a.WeaponReloadAnims, reloadNames, "weapon reload type");
        if (animKeys > 0)
            notes.Add($"anim tree '{a.Name}' fills {animKeys} weapon/attack slot(s). ⚠ None of the game's three " +
                      $"ANIMAL trees carries any — only Humanoid does — so this claims the rig can hold and fire a weapon. " +
                      $"Nothing here can check that the rig actually has those poses.");
        sb.Append("            </Standing>\n        </Postures>\n");

        // The single Death clip serves both the downed and the dying state.
        if (!string.IsNullOrWhiteSpace(a.Death))
        {
            sb.Append($"        <Downed>{Esc(a.Death)}</Downed>\n");
            sb.Append($"        <Dying>{Esc(a.Death)}</Dying>\n");
        }
        else
        {
            notes.Add($"anim tree '{a.Name}' has no Death animation, so a creature using it stays standing when downed and when killed.");
        }
        // Empty only when all five footstep lists are empty, since anySteps takes the first
        // non-empty one.
        if (anySteps.Count == 0)
            notes.Add($"anim tree '{a.Name}' has no footstep timings, so a creature using it moves silently. Every tree the game ships carries them.");
        sb.Append("    </AnimTreeDec>\n\n");
    }
}
