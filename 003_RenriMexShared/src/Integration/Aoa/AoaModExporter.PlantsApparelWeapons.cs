/*
 * Turns definitions from a RenriMex bundle into game dec XML by appending text to a shared
 * StringBuilder, one Emit method per kind: music, needs, damage types, rocks, plants, apparel,
 * weapons, research and biomes. Each emitter reads one definition, resolves assets through the
 * AssetLane, and writes a single dec element. When it corrects, drops or skips something, it adds
 * a plain-language line to the notes list. Input the game would reject is filtered against shipped
 * lists or refused outright, so one bad entry does not stop the whole mod loading. Weapons split
 * into melee and ranged paths, and biomes are checked in full before any of their XML is written.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;
using RenriMex.Shared.Integration;

// Exports an RenriMex bundle as a playable Ash of the Ancestors MOD.

namespace RenriMex.Shared.Integration.Aoa
{
    public sealed partial class AoaModExporter : IModExporter
    {
        // ---------- MusicDec ----------
        private static void EmitMusic(StringBuilder sb, MusicDef m, int idx, AssetLane lane, List<string> notes)
        {
            // AudioRef is given an empty string when the track is null. A null result means the
            // lane could not resolve the track to audio it carries.
            string track = lane.AudioRef(m.Track ?? "");
            if (track == null)
            {
                // Fallback for an unresolved track: a non-blank name with no colon is written as
                // it stands. Anything containing a colon, or a blank track, is reported and the
                // whole dec is skipped.
                if (!string.IsNullOrWhiteSpace(m.Track) && !m.Track.Contains(':'))
                    track = m.Track;  // a track name this mod carries
                else
                {
                    notes.Add($"music '{m.Name}' has no playable track and was not emitted.");
                    return;
                }
            }
            // Matches the category against MusicCategories ignoring case and surrounding space.
            // The result is the shipped spelling, so "regular " comes out in the list's own
            // casing.
            string cat = MusicCategories.FirstOrDefault(c =>
                string.Equals(c, (m.Category ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            // An unknown, blank or null category falls back to Regular rather than dropping the
            // track, and the note lists the categories that are accepted.
            if (cat.Length == 0)
            {
                notes.Add($"music '{m.Name}': category '{m.Category}' is not one the game ships — corrected to " +
                    $"Regular. Ships: {string.Join(", ", MusicCategories)}.");
                cat = "Regular";
            }

            // Nothing is written until the track and category have both been settled, so a skipped
            // music entry leaves no partial element behind.
            sb.Append($"    <MusicDec decName=\"{Slug(m.Name)}\">\n");
            sb.Append($"        <Track>{Esc(track)}</Track>\n");
            sb.Append($"        <Category>{cat}</Category>\n");
            sb.Append("    </MusicDec>\n\n");
        }

        private static void EmitNeed(StringBuilder sb, NeedDef n, int idx, AssetLane lane, List<string> notes)
        {
            // Only identity and display fields are written; the dec carries no drain or refill
            // values.
            sb.Append($"    <NeedDec decName=\"{Slug(n.Name)}\">\n");
            sb.Append($"        <Label>{Esc(n.Name)}</Label>\n");
            sb.Append($"        <Description>{Esc(n.Description)}</Description>\n");
            // IconRef receives the potato icon path as a default, used when the need's own icon
            // does not resolve.
            sb.Append($"        <Icon>{lane.IconRef(n.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
            sb.Append("    </NeedDec>\n\n");
            // A note is added for every need, even one that emitted correctly.
            notes.Add($"need '{n.Name}' will appear on the needs panel and stay where it starts — " +
                "what drains and refills a need is game code, so a need without an assembly to drive it does nothing.");
        }

        private static void EmitDamageType(StringBuilder sb, DamageTypeDef d, int idx, AssetLane lane, List<string> notes)
        {
            sb.Append($"    <DamageTypeDec decName=\"{Slug(d.Name)}\">\n");
            // The display label is the name in lower case. InjuryLabel and PainPerSeverity are
            // passed through unchanged.
            sb.Append($"        <Label>{Esc(d.Name.ToLowerInvariant())}</Label>\n");
            sb.Append($"        <InjuryLabel>{Esc(d.InjuryLabel)}</InjuryLabel>\n");
            sb.Append("        <PainPerSeverity>").Append(Num(d.PainPerSeverity)).Append("</PainPerSeverity>\n");
            sb.Append("    </DamageTypeDec>\n\n");
        }

        private static void EmitRock(StringBuilder sb, RockDef r, int idx, AssetLane lane, List<string> notes)
        {
            // Every rock inherits from BaseRock, so it only overrides label, description, renderer
            // and mining yield.
            sb.Append($"    <RockDec decName=\"{Slug(r.Name)}\" parent=\"BaseRock\">\n");
            sb.Append($"        <Label>{Esc(r.Name.ToLowerInvariant())}</Label>\n");
            sb.Append($"        <Description>{Esc(r.Description)}</Description>\n");
            // Renders the rock's own model through the shared renderer helper, with
            // DefaultRockMesh as the mesh to fall back on.
            EmitRenderer(sb, lane, r.Model, true, "MeshRendererProps", null, null, null, false, DefaultRockMesh);
            sb.Append("        <Components>\n            <li class=\"MineableProps\">\n");
            sb.Append("                <Harvest>\n");
            // The harvest's slug becomes the element name itself, and the amount is at least 1.
            // For example, Harvest "Iron Ore" with HarvestAmount 0 gives one element holding 1.
            sb.Append($"                    <{Slug(r.Harvest)}>{Math.Max(1, r.HarvestAmount)}</{Slug(r.Harvest)}>\n");
            sb.Append("                </Harvest>\n");
            sb.Append("                <TimeToMine>").Append(Num(r.TimeToMine)).Append("</TimeToMine>\n");
            sb.Append("            </li>\n        </Components>\n");
            sb.Append("    </RockDec>\n\n");
        }

        private static string PlantParent(string kind)
        {
            // Kind is trimmed and lowercased first, so "Tree", " tree " and "TREE" all map to
            // BaseTree. A null, empty or unknown kind becomes BaseCrop.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "tree": return "BaseTree";
                case "shrub": case "bush": return "BasePlant";
                default: return "BaseCrop";
            }
        }

        // A plant's kind decides its parent dec and whether it carries the crop fields.
        private static void EmitPlant(StringBuilder sb, PlantDef pl, int idx, AssetLane lane, DefinitionBundle bundle, List<string> notes)
        {
            string plant = Slug(pl.Name);
            // Normalised the same way as PlantParent, so isCrop is true exactly when the parent is
            // BaseCrop. The two must change together, or a crop could be written without crop
            // fields, or a tree with them.
            string kind = (pl.Kind ?? "").Trim().ToLowerInvariant();
            bool isCrop = kind != "tree" && kind != "shrub" && kind != "bush";

            sb.Append($"    <PlantDec decName=\"{plant}\" parent=\"{PlantParent(pl.Kind)}\">\n");
            sb.Append($"        <Label>{Esc(pl.Name.ToLowerInvariant())}</Label>\n");
            sb.Append($"        <Description>{Esc(pl.Description)}</Description>\n");

            // Renderer returns a mesh and material pair, falling back to the default plant mesh
            // and material.
            var pm = lane.Renderer(pl.Model, DefaultPlantMesh, DefaultMaterial, "PlantRendererProps");
            sb.Append("        <Renderer class=\"PlantRendererProps\">\n");
            sb.Append($"            <MeshPath>{pm.mesh}</MeshPath>\n");
            sb.Append($"            <Material>{pm.material}</Material>\n");
            sb.Append("            <HasLeaf>false</HasLeaf>\n");
            sb.Append("        </Renderer>\n");
            // DaysToGrow is only written when positive. Zero or a negative value leaves the parent
            // dec's value in place.
            if (pl.DaysToGrow > 0)
                sb.Append("        <DaysToGrow>").Append(pl.DaysToGrow).Append("</DaysToGrow>\n");

            if (isCrop)
            {
                // CropIcon exists only in the crop branch; trees, shrubs and bushes never get one.
                sb.Append($"        <CropIcon>{lane.IconRef(pl.CropIcon, "UI/Items/PotatoIcon")}</CropIcon>\n");
                // The harvest is written either way; one that is not an item or resource
                // this mod defines is reported in a note.
                string harvest = (pl.Harvest ?? "").Trim();
                if (harvest.Length > 0)
                {
                    // A harvest counts as local when its slug matches the slug of any bundle item
                    // or resource, so differences in spelling that Slug removes still match. A
                    // null list counts as empty.
                    bool local = (bundle.Items ?? new List<ItemDef>()).Any(i => Slug(i.Name) == Slug(harvest))
                              || (bundle.Resources ?? new List<ResourceDef>()).Any(r => Slug(r.Name) == Slug(harvest));
                    if (local)
                    {
                        // Local harvest: written with the amount held to at least 1 and no note.
                        sb.Append($"        <Harvest>{Slug(harvest)}</Harvest>\n");
                        sb.Append("        <HarvestAmount>").Append(Math.Max(1, pl.HarvestAmount)).Append("</HarvestAmount>\n");
                    }
                    else
                    {
                        // The same XML as the local branch, plus a note, because the reference may
                        // be a base-game item the bundle cannot check.
                        sb.Append($"        <Harvest>{Slug(harvest)}</Harvest>\n");
                        sb.Append("        <HarvestAmount>").Append(Math.Max(1, pl.HarvestAmount)).Append("</HarvestAmount>\n");
                        notes.Add($"plant '{pl.Name}': its harvest '{harvest}' is not an item or resource this mod " +
                            "ships. If it is a base-game item that is fine; if it is a typo the whole PlantDec fails at load, because Harvest is a typed reference.");
                    }
                }
                else
                    notes.Add($"plant '{pl.Name}' is a crop with no harvest, so it can be planted and grown and yields nothing when it is cut.");
            }
            else if (!string.IsNullOrWhiteSpace(pl.Harvest))
                notes.Add($"plant '{pl.Name}' is a {kind} and its harvest '{pl.Harvest}' was dropped — Harvest and " +
                    "HarvestAmount are crop fields; a tree yields wood through its own cut behaviour.");

            // Research is written as a slug reference for every kind of plant, trees included.
            if (!string.IsNullOrWhiteSpace(pl.ResearchRequired))
                sb.Append($"        <Research>{Slug(pl.ResearchRequired)}</Research>\n");

            sb.Append("    </PlantDec>\n\n");
        }

        // ---------- ApparelDec ----------
        private static string ApparelParent(string kind)
        {
            // Several spellings share one parent, for example "armour" and "armor" both map to
            // BaseArmor. Anything unlisted, null included, becomes BaseOutfit.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "hat": case "helmet": case "head": return "BaseHat";
                case "armor": case "armour": return "BaseArmor";
                case "outerwear": case "coat": return "BaseOuterWear";
                case "carrygear": case "pack": return "BaseCarryGear";
                default: return "BaseOutfit";
            }
        }

        private static void EmitApparel(StringBuilder sb, ApparelDef a, int idx, AssetLane lane, List<string> notes)
        {
            string item = Slug(a.Name);

            sb.Append($"    <ApparelDec decName=\"{item}\" parent=\"{ApparelParent(a.Kind)}\">\n");
            sb.Append($"        <Label>{Esc(a.Name.ToLowerInvariant())}</Label>\n");
            sb.Append($"        <Description>{Esc(a.Description)}</Description>\n");
            sb.Append($"        <Icon>{lane.IconRef(a.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
            // This mesh and material pair is written twice: once in the Renderer block and again
            // in the single Variants entry further down.
            var mp = lane.Renderer(a.WornModel, DefaultApparelMesh, DefaultMaterial, "ItemRendererProps");
            sb.Append("        <Renderer class=\"ItemRendererProps\">\n");
            sb.Append($"            <MeshPath>{mp.mesh}</MeshPath>\n");
            sb.Append($"            <Material>{mp.material}</Material>\n");
            sb.Append("        </Renderer>\n");
            sb.Append("        <BaseStats>\n");
            sb.Append("            <Mass>").Append(Num(a.Mass)).Append("</Mass>\n");
            sb.Append("            <Volume>").Append(Num(a.Volume)).Append("</Volume>\n");
            sb.Append("        </BaseStats>\n");

            var tags = new List<string>();
            // Each tag is kept only when it matches ShippedApparelTags ignoring case, and it is
            // stored in the list's own spelling. A null tag never matches and is dropped with a
            // note. A tag listed twice is written twice.
            foreach (var t in a.Tags ?? new List<string>())
            {
                string keep = ShippedApparelTags.FirstOrDefault(x =>
                    string.Equals(x, t?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
                if (keep.Length > 0) tags.Add(keep);
                else notes.Add($"apparel '{a.Name}': tag '{t}' is not one the game ships and was dropped — an " +
                    $"unresolved ApparelTag fails the whole dec at load. Ships: {string.Join(", ", ShippedApparelTags)}");
            }
            // The ApparelTags block is left out entirely when no tag survives, rather than written
            // empty.
            if (tags.Count > 0)
            {
                sb.Append("        <ApparelTags>\n");
                foreach (var t in tags) sb.Append($"            <li>{t}</li>\n");
                sb.Append("        </ApparelTags>\n");
            }

            // Armour is COVERAGE over body parts, not a number on the garment.
            if (a.ArmorValue > 0)
            {
                // Body parts go through the same case-insensitive check against ShippedBodyParts,
                // and each unknown part gets its own note.
                var parts = new List<string>();
                foreach (var p in a.BodyParts ?? new List<string>())
                {
                    string keep = ShippedBodyParts.FirstOrDefault(x =>
                        string.Equals(x, p?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
                    if (keep.Length > 0) parts.Add(keep);
                    else notes.Add($"apparel '{a.Name}': body part '{p}' is not one the game ships and was dropped. " +
                        $"Ships: {string.Join(", ", ShippedBodyParts)}");
                }
                // With an armour value but no valid part, no ArmorCoverage is written at all, so
                // the garment gives no protection.
                if (parts.Count == 0)
                    notes.Add($"apparel '{a.Name}' has an armour value of {Num(a.ArmorValue)} but names no body part " +
                        "the game ships, so it protects nothing — armour is coverage OVER parts, not a number on the garment.");
                else
                {
                    // All armour goes into one coverage entry that lists every kept body part.
                    sb.Append("        <ArmorCoverage>\n            <li>\n");
                    sb.Append($"                <Label>{Esc(a.Name.ToLowerInvariant())}</Label>\n");
                    sb.Append("                <ArmorValue>").Append(Num(a.ArmorValue)).Append("</ArmorValue>\n");
                    // Coverage is clamped to 0 through 1, so 1.5 is written as 1 and -0.2 as 0.
                    sb.Append("                <Coverage>").Append(Num(Math.Clamp(a.Coverage, 0, 1))).Append("</Coverage>\n");
                    sb.Append("                <BodyParts>\n");
                    foreach (var p in parts) sb.Append($"                    <li>{p}</li>\n");
                    sb.Append("                </BodyParts>\n            </li>\n        </ArmorCoverage>\n");
                }
            }

            // One variant is always written, named after the garment and reusing the Renderer's
            // mesh and material.
            sb.Append("        <Variants>\n            <li>\n");
            sb.Append($"                <Label>{Esc(a.Name.ToLowerInvariant())}</Label>\n");
            sb.Append($"                <MeshPath>{mp.mesh}</MeshPath>\n");
            sb.Append($"                <MaterialPath>{mp.material}</MaterialPath>\n");
            sb.Append("            </li>\n        </Variants>\n");
            sb.Append("    </ApparelDec>\n\n");
        }

        // ---------- WeaponDec ----------
        // A melee weapon carries the bundle's damage itself; a ranged weapon takes its
        // damage from its ammunition, so the bundle's Damage only reaches melee attacks.
        private static void EmitWeapon(StringBuilder sb, WeaponDef w, int idx, AssetLane lane, List<string> notes,
            string gearTag, DefinitionBundle bundle, CraftingIndex crafting, LoadoutIndex loadouts)
        {
            // Any type other than Melee, compared ignoring case, goes to the ranged path, and that
            // includes a null type. The melee XML below runs only for Melee.
            if (!string.Equals(w.WeaponType, "Melee", StringComparison.OrdinalIgnoreCase))
            {
                var profile = ProfileFor(w.WeaponType);
                // ProfileFor has no profile for this type, so the weapon is left out and only a
                // note records it.
                if (!profile.HasValue)
                {
                    notes.Add($"weapon '{w.Name}' is type '{w.WeaponType}' and was not emitted — the game ships " +
                        "no weapon of that kind to derive one from. It has no grenade or explosive dec at all, and every shipped weapon is melee or fires one of five ammo types.");
                    return;
                }
                EmitRangedWeapon(sb, w, lane, notes, profile.Value, gearTag, bundle, crafting, loadouts);
                return;
            }

            // FireRate of zero or less is treated as 1, which keeps the division below from
            // producing infinity. For example, FireRate 2 gives a BaseAttackTime of 0.5 and
            // FireRate 0 gives 1.
            double rate = w.FireRate > 0 ? w.FireRate : 1;
            sb.Append($"    <WeaponDec decName=\"{Slug(w.Name)}\" parent=\"BaseMeleeWeapon\">\n");
            sb.Append($"        <Label>{Esc(w.Name)}</Label>\n");
            sb.Append($"        <Description>{Esc(w.Description)}</Description>\n");
            sb.Append($"        <Icon>{lane.IconRef(w.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
            // Passes the melee ground rotation and offset, so a dropped melee weapon sits
            // differently from a ranged one.
            EmitRenderer(sb, lane, w.PreviewModel, false, "ItemRendererProps", MeleeGroundRotation, MeleeGroundOffset, null, false, DefaultWeaponMesh);
            sb.Append("        <BaseStats>\n");
            sb.Append("            <Mass>").Append(Num(w.Weight)).Append("</Mass>\n");
            sb.Append("            <Volume>1</Volume>\n");
            sb.Append("        </BaseStats>\n");
            sb.Append("        <AnimationType>MeleeOneHand</AnimationType>\n");
            sb.Append("        <HolsterType>Hip</HolsterType>\n");
            sb.Append("        <DrawTime>0.75</DrawTime>\n");
            sb.Append("        <Attacks>\n            <li class=\"MeleeAttackData\">\n");
            sb.Append("                <Label>strike</Label>\n");
            // Only in this melee attack does the bundle's Damage reach the game; its damage type
            // is always Blunt.
            sb.Append("                <BaseDamage>").Append(Num(w.Damage)).Append("</BaseDamage>\n");
            sb.Append("                <BasePenetration>0.5</BasePenetration>\n");
            sb.Append("                <BaseAttackTime>").Append(Num(1 / rate)).Append("</BaseAttackTime>\n");
            sb.Append("                <DamageType>Blunt</DamageType>\n");
            sb.Append("                <Animation>MeleeOneHandSwing</Animation>\n");
            sb.Append("            </li>\n        </Attacks>\n");
            // The recipe and the gear tags are written inside the WeaponDec, before it is closed.
            EmitWeaponRecipe(sb, w, crafting, notes);
            // The weapon's own tags win when it has any. Otherwise the tags come from whatever
            // loadouts mention this weapon by name.
            EmitWeaponTag(sb, gearTag, w.Tags != null && w.Tags.Count > 0 ? w.Tags : loadouts.TagsForWeapon(w.Name));
            sb.Append("    </WeaponDec>\n\n");
            // A firing sound on a melee weapon is not written at all; it only produces a note.
            if (!string.IsNullOrWhiteSpace(w.FiringSound))
                notes.Add($"weapon '{w.Name}' names a firing sound '{w.FiringSound}', but it is melee — the " +
                    "game gives a firing sound to ranged weapons only, so nothing plays it");
        }

        private static void EmitRangedWeapon(StringBuilder sb, WeaponDef w, AssetLane lane, List<string> notes,
            RangedProfile p, string gearTag, DefinitionBundle bundle, CraftingIndex crafting, LoadoutIndex loadouts)
        {
            // A range of zero or less falls back to 20.
            double range = w.Range > 0 ? w.Range : 20;
            sb.Append($"    <WeaponDec decName=\"{Slug(w.Name)}\" parent=\"BaseRangedWeapon\">\n");
            sb.Append($"        <Label>{Esc(w.Name)}</Label>\n");
            sb.Append($"        <Description>{Esc(w.Description)}</Description>\n");
            sb.Append($"        <Icon>{lane.IconRef(w.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
            EmitRenderer(sb, lane, w.PreviewModel, false, "ItemRendererProps", RangedGroundRotation, RangedGroundOffset, null, false, DefaultWeaponMesh);
            sb.Append("        <BaseStats>\n");
            sb.Append("            <Mass>").Append(Num(w.Weight)).Append("</Mass>\n");
            sb.Append("            <Volume>1</Volume>\n");
            sb.Append("        </BaseStats>\n");
            // Animation, holster, magazine, fire animation and sounds all come from the ranged
            // profile. Most other handling values are fixed numbers shared by every ranged weapon.
            sb.Append($"        <AnimationType>{p.AnimationType}</AnimationType>\n");
            if (p.HolsterOnHip)
                sb.Append("        <HolsterType>Hip</HolsterType>\n");
            sb.Append("        <MagazineSize>").Append(p.Magazine).Append("</MagazineSize>\n");
            // The ammo reference is derived from this weapon's slug through AmmoDecName, so it has
            // to match whatever dec name the ammo output uses for the same weapon.
            sb.Append($"        <Ammo>{AmmoDecName(Slug(w.Name))}</Ammo>\n");
            sb.Append("        <DrawTime>0.75</DrawTime>\n");
            sb.Append("        <ReloadTime>2</ReloadTime>\n");
            sb.Append("        <ReloadAnimation>Magazine</ReloadAnimation>\n");
            sb.Append("        <AimTime>0.7</AimTime>\n");
            sb.Append("        <BaseSway>0.12</BaseSway>\n");
            sb.Append("        <Range>").Append(Num(range)).Append("</Range>\n");
            // The muzzle sits at a fixed height. Its forward distance is the weapon's own value
            // when positive, and FallbackMuzzleForward otherwise.
            double muzzle = w.MuzzleForward > 0 ? w.MuzzleForward : FallbackMuzzleForward;
            sb.Append($"        <MuzzleOffset>0.0, {Num(MuzzleHeight)}, {Num(muzzle)}</MuzzleOffset>\n");
            sb.Append("        <Attacks>\n            <li class=\"RangedAttackData\">\n");
            sb.Append("                <BaseSpread>0.018</BaseSpread>\n");
            sb.Append("                <BaseRecoil>0.4</BaseRecoil>\n");
            sb.Append($"                <Animation>{p.FireAnimation}</Animation>\n");

            // A firing sound is only named when this mod defines it; otherwise the
            // profile's base-game sound stays.
            string sound = p.FiringSound;
            if (!string.IsNullOrWhiteSpace(w.FiringSound))
            {
                // The sound is matched by slug against the bundle's sounds, with an ordinal
                // comparison after slugging. A null sound list means nothing matches.
                bool defined = (bundle.Sounds ?? new List<SoundDef>()).Any(s =>
                    string.Equals(Slug(s.Name), Slug(w.FiringSound), StringComparison.Ordinal));
                if (defined)
                    sound = Slug(w.FiringSound);
                else
                    notes.Add($"weapon '{w.Name}' fires sound '{w.FiringSound}', which this mod does not " +
                        $"define — it keeps the base game's {p.FiringSound} rather than naming a sound " +
                        "that is not there, which would stop the whole mod loading");
            }
            // Ends up as either the bundle's own sound slug or the profile's base-game sound,
            // never an unchecked name.
            sb.Append($"                <FiringSound>{sound}</FiringSound>\n");
            sb.Append($"                <TailSound>{p.TailSound}</TailSound>\n");
            // Every ranged weapon also gets a fixed melee bash: 5 damage, 1 second, Blunt.
            sb.Append("            </li>\n            <li class=\"MeleeAttackData\">\n");
            sb.Append("                <Label>bash</Label>\n");
            sb.Append("                <BaseDamage>5</BaseDamage>\n");
            sb.Append("                <BasePenetration>0.5</BasePenetration>\n");
            sb.Append("                <BaseAttackTime>1</BaseAttackTime>\n");
            sb.Append("                <DamageType>Blunt</DamageType>\n");
            sb.Append($"                <Animation>{p.MeleeAnimation}</Animation>\n");
            sb.Append("            </li>\n        </Attacks>\n");
            EmitWeaponRecipe(sb, w, crafting, notes);
            EmitWeaponTag(sb, gearTag, w.Tags != null && w.Tags.Count > 0 ? w.Tags : loadouts.TagsForWeapon(w.Name));
            sb.Append("    </WeaponDec>\n\n");

            // This note is added for every ranged weapon, because its Damage and FireRate never
            // appear in the XML.
            notes.Add($"weapon '{w.Name}' is chambered for {p.Ammo} (base-game ammunition), and THAT is where its " +
                "damage comes from — a ranged weapon's damage lives in its ammo's projectile, not on the " +
                $"weapon, so the bundle's Damage of {Num(w.Damage)} has nowhere to go. Firing rate is the " +
                "same: the game models burst count and cycle time, not a rate.");
            // Heavy reaches this point only because ProfileFor returned a profile for it, and this
            // extra note says so.
            if (string.Equals(w.WeaponType, "Heavy", StringComparison.OrdinalIgnoreCase))
                notes.Add($"weapon '{w.Name}': the game ships no heavy weapon, so it was mapped onto rifle-class " +
                    "ammunition as the nearest thing that exists — check it plays the way you intended");
        }

        private static string RefName(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return "";
            int c = entry.LastIndexOf(':');
            // Splits off a trailing ":number" and keeps the rest. "Iron:3" gives "Iron", "Iron:x"
            // keeps the whole string, and ":5" keeps the whole string because the colon must come
            // after position 0.
            return c > 0 && int.TryParse(entry[(c + 1)..], out _) ? entry[..c] : entry;
        }

        private static int RefQuantity(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return 1;
            int c = entry.LastIndexOf(':');
            // Reads the same trailing number, but only a positive one counts. "Iron:3" gives 3,
            // while "Iron:0", "Iron:-2", "Iron" and null or empty all give 1.
            return c > 0 && int.TryParse(entry[(c + 1)..], out int q) && q > 0 ? q : 1;
        }

        // ---------- ResearchItemDec ----------
        private static void EmitResearch(StringBuilder sb, ResearchDef r, int idx, AssetLane lane)
        {
            sb.Append($"    <ResearchItemDec decName=\"{Slug(r.Name)}\">\n");
            sb.Append($"        <Label>{Esc(r.Name)}</Label>\n");
            sb.Append($"        <Description>{Esc(r.Description)}</Description>\n");
            sb.Append($"        <Icon>{lane.IconRef(r.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
            sb.Append("        <Cost>").Append(Num(r.Cost)).Append("</Cost>\n");
            // Lays research out on a grid four entries tall: the column is idx / 4, each 300 wide
            // from ResearchOriginX, and the row is idx % 4, each 100 tall from 25. For example,
            // idx 5 goes to X+300, 125.
            sb.Append("        <Position>").Append(ResearchOriginX + (idx / 4) * 300).Append(',')
              .Append(25 + (idx % 4) * 100).Append("</Position>\n");
            if (r.Prerequisites != null && r.Prerequisites.Count > 0)
            {
                sb.Append("        <Prerequisites>\n");
                // Prerequisites are written as slugs of the names given and are not checked
                // against the bundle here.
                foreach (var p in r.Prerequisites) sb.Append($"            <li>{Slug(p)}</li>\n");
                sb.Append("        </Prerequisites>\n");
            }
            sb.Append("    </ResearchItemDec>\n\n");
        }

        // ---------- BiomeDec ----------
        // PlantNoiseFrequency 0.01, which is also what BiomeDec.PlantNoiseFrequency initialises to.
        private static void EmitBiome(StringBuilder sb, BiomeDef b, int idx, AssetLane lane, List<string> notes)
        {
            // A blank name falls back to Biome plus the index, for example Biome3, and this name
            // appears in both the dec and the notes.
            string name = string.IsNullOrWhiteSpace(b.Name) ? $"Biome{idx}" : b.Name;

            // Positive copes with a null map, so it can run before the null check below. What it
            // returns is the cleaned soil map that is written later.
            var soil = Positive(b.SoilWeights, out var soilZeros, out var soilNeg);
            // The three soil checks run in order (empty, then any negative, then the total) and
            // each one refuses the biome before anything is appended.
            if (b.SoilWeights == null || b.SoilWeights.Count == 0)
            {
                notes.Add($"biome '{name}' was NOT emitted — it declares no SoilWeights, and a biome's ground is " +
                    "the one thing it cannot leave to a default: BiomeDec.PostLoad builds the terrain map by " +
                    "normalising SoilWeights, so an empty one generates a map with no ground");
                return;
            }
            if (soilNeg.Count > 0)
            {
                notes.Add($"biome '{name}' was NOT emitted — negative soil weight on {string.Join(", ", soilNeg)}. " +
                    "PostLoad divides each weight by their sum to build a cumulative map; a negative entry makes that map run backwards");
                return;
            }
            // Sums the original map, including any blank-key entries that Positive leaves out.
            if (b.SoilWeights.Values.Sum() <= 0)
            {
                notes.Add($"biome '{name}' was NOT emitted — its soil weights sum to zero, which PostLoad divides by: " +
                    "every terrain band becomes NaN and the map generates without ground");
                return;
            }

            // Only SOIL is guaranteed to hold an entry, so the other maps are checked on
            // their own. ONE non-positive entry fails the WHOLE collection.
            foreach (var (label, map) in new[] { ("PlantWeights", b.PlantWeights), ("RockWeights", b.RockWeights), ("AnimalWeights", b.AnimalWeights) })
            {
                // A missing or empty plant, rock or animal map is allowed. Only entries that are
                // actually present are checked.
                if (map == null || map.Count == 0) continue;
                Positive(map, out var zs, out var ng);
                // Unlike soil, where a zero only earns a note, a single zero in these maps refuses
                // the whole biome.
                if (zs.Count == 0 && ng.Count == 0) continue;
                notes.Add($"biome '{name}' was NOT emitted — {label} has a weight of zero or less on " +
                    $"{string.Join(", ", zs.Concat(ng))}. The game's weighted roll rejects the WHOLE " +
                    "collection when any single entry is <= 0, so that one entry would silently remove every other one with it. Give it a small positive weight or drop the key.");
                return;
            }

            // From this point every check has passed, so the biome is always written in full.
            sb.Append($"    <BiomeDec decName=\"{Slug(name)}\">\n");
            sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(b.Label) ? name : b.Label)}</Label>\n");

            sb.Append("        <PlantCoverage>").Append(Num(b.PlantCoverage)).Append("</PlantCoverage>\n");
            sb.Append("        <RockCoverage>").Append(Num(b.RockCoverage)).Append("</RockCoverage>\n");
            // PlantNoiseFrequency is only written when it differs from 0.01 by more than 1e-9.
            if (Math.Abs(b.PlantNoiseFrequency - 0.01) > 1e-9)
                sb.Append("        <PlantNoiseFrequency>").Append(Num(b.PlantNoiseFrequency)).Append("</PlantNoiseFrequency>\n");

            // Soil is written from the cleaned map, without blank keys; the other three maps are
            // written as they came.
            AppendWeights(sb, "SoilWeights", soil);
            AppendWeights(sb, "PlantWeights", b.PlantWeights);
            AppendWeights(sb, "RockWeights", b.RockWeights);

            // The counts are written only when either one is positive. The maximum is raised to at
            // least the minimum, so min 5 and max 2 write 5 and 5.
            if (b.MinAnimalCount > 0 || b.MaxAnimalCount > 0)
            {
                sb.Append("        <MinAnimalCount>").Append(b.MinAnimalCount).Append("</MinAnimalCount>\n");
                sb.Append("        <MaxAnimalCount>").Append(Math.Max(b.MinAnimalCount, b.MaxAnimalCount)).Append("</MaxAnimalCount>\n");
            }
            AppendWeights(sb, "AnimalWeights", b.AnimalWeights);
            sb.Append("    </BiomeDec>\n\n");

            // These checks run after the XML is written, because they only warn about biomes that
            // still load.
            if (soilZeros.Count > 0)
                notes.Add($"biome '{name}': soil weight of zero on {string.Join(", ", soilZeros)} — harmless, but " +
                    "that terrain gets a zero-width band and will never be placed");
            if ((b.AnimalWeights?.Count ?? 0) == 0 && b.MaxAnimalCount > 0)
                notes.Add($"biome '{name}' asks for up to {b.MaxAnimalCount} animals but names none, so none spawn " +
                    "(the spawner stops when the weight map is empty — this is safe, not an error)");
            if ((b.AnimalWeights?.Count ?? 0) > 0 && b.MaxAnimalCount == 0)
                notes.Add($"biome '{name}' names animals but MaxAnimalCount is 0, so none of them spawn");
            if ((b.PlantWeights?.Count ?? 0) == 0 && b.PlantCoverage > 0)
                notes.Add($"biome '{name}' has PlantCoverage {Num(b.PlantCoverage)} but names no plants — the " +
                    "coverage has nothing to place");
            // This summary note is added for every biome that is emitted.
            notes.Add($"biome '{name}' names {b.SoilWeights?.Count ?? 0} terrain, {b.PlantWeights?.Count ?? 0} plant, " +
                $"{b.RockWeights?.Count ?? 0} rock and {b.AnimalWeights?.Count ?? 0} animal dec(s). Each must " +
                "already exist in the game or in this mod — an unresolved key fails the whole BiomeDec at load. " +
                "Animals may be base-game names or creatures this mod defines.");
        }

        /// <summary>
        /// Copies the map without its blank keys and reports the keys whose values are zero or
        /// negative. For example, {Sand: 2, Clay: 0, "": 1} returns Sand and Clay, with zeros
        /// holding Clay.
        /// </summary>
        private static Dictionary<string, double> Positive(Dictionary<string, double> map,
            out List<string> zeros, out List<string> negatives)
        {
            zeros = new List<string>();
            negatives = new List<string>();
            var kept = new Dictionary<string, double>();
            foreach (var kv in map ?? new Dictionary<string, double>())
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                if (kv.Value < 0) negatives.Add(kv.Key);
                else if (kv.Value == 0) zeros.Add(kv.Key);
                // Zero and negative entries are still kept in the copy; callers decide what to do
                // from the lists that are returned.
                kept[kv.Key] = kv.Value;
            }
            return kept;
        }
    }
}
