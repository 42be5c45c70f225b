/*
 * Builds name-keyed lookups the exporter uses when it emits a mod. LoadoutIndex gives each
 * equipment loadout a generated gear tag and gives each mod-defined weapon the tags of the
 * loadouts that list it. LoadoutIndex.Build must run first, and TagForLoadout and TagsForWeapon
 * then look names up by their slug. While building, it appends human-readable notes for loadout
 * entries it cannot honor. The profile structs at the end only group fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    public sealed partial class AoaModExporter : IModExporter
    {
        private sealed record CraftingIndex(
            Dictionary<string, List<string>> Craftables,
            Dictionary<string, DefinitionBundle.RecipeDef> ByItem,
            Dictionary<string, List<string>> ForeignCraftables);

        /// <summary>
        /// Maps each equipment loadout to the gear tag it is emitted under, and each weapon
        /// this mod defines to the tags of the loadouts that list it.
        /// </summary>
        private sealed class LoadoutIndex
        {
            /// <summary>
            /// Keys are Slug results compared ordinally, so every lookup must slug its name first,
            /// as both accessors do.
            /// </summary>
            private readonly Dictionary<string, string> _byLoadout = new(StringComparer.Ordinal);
            private readonly Dictionary<string, List<string>> _byWeapon = new(StringComparer.Ordinal);

            internal IEnumerable<string> Tags => _byLoadout.Values;

            internal bool Any => _byLoadout.Count > 0;

            internal string TagForLoadout(string loadoutName)
            {
                // A blank or null name returns null before Slug is called.
                if (string.IsNullOrWhiteSpace(loadoutName)) return null;
                return _byLoadout.TryGetValue(Slug(loadoutName), out string tag) ? tag : null;
            }

            internal List<string> TagsForWeapon(string weaponName)
            {
                if (string.IsNullOrWhiteSpace(weaponName)) return null;
                // Callers get null rather than an empty list when a weapon carries no tag.
                return _byWeapon.TryGetValue(Slug(weaponName), out List<string> tags) && tags.Count > 0 ? tags : null;
            }

            internal static LoadoutIndex Build(DefinitionBundle bundle, string modId, List<string> notes)
            {
                var index = new LoadoutIndex();
                // A null Equipment list counts as empty, so the returned index has Any false and
                // every lookup returns null.
                List<DefinitionBundle.EquipmentDef> loadouts = bundle.Equipment ?? new List<DefinitionBundle.EquipmentDef>();
                if (loadouts.Count == 0) return index;

                var weapons = new HashSet<string>(
                    (bundle.Weapons ?? new List<DefinitionBundle.WeaponDef>()).Select(w => Slug(w.Name)),
                    StringComparer.Ordinal);
                var items = new HashSet<string>(
                    (bundle.Items ?? new List<DefinitionBundle.ItemDef>()).Select(i => Slug(i.Name)),
                    StringComparer.Ordinal);
                // Holds the slugs of all non-blank character default loadouts and is used only for
                // the unreferenced-loadout note.
                var referenced = new HashSet<string>(
                    (bundle.Characters ?? new List<DefinitionBundle.CharacterDef>())
                        .Where(c => !string.IsNullOrWhiteSpace(c.DefaultLoadout))
                        .Select(c => Slug(c.DefaultLoadout)),
                    StringComparer.Ordinal);

                foreach (DefinitionBundle.EquipmentDef loadout in loadouts)
                {
                    string slug = Slug(loadout.Name);
                    // For example, modId "Foo" and a slug "Raiders" give "FooRaidersGear". If two
                    // loadouts share a slug, the later one overwrites the entry, but the tag text
                    // is the same.
                    string tag = modId + slug + "Gear";
                    index._byLoadout[slug] = tag;
                    int armed = 0;
                    foreach (string entry in loadout.Items ?? new List<string>())
                    {
                        if (string.IsNullOrWhiteSpace(entry)) continue;
                        string entrySlug = Slug(entry);
                        if (weapons.Contains(entrySlug))
                        {
                            if (!index._byWeapon.TryGetValue(entrySlug, out List<string> tags))
                                index._byWeapon[entrySlug] = tags = new List<string>();
                            // A weapon listed twice in one loadout gets the tag once, but armed
                            // still counts both entries.
                            if (!tags.Contains(tag)) tags.Add(tag);
                            armed++;
                        }
                        else if (items.Contains(entrySlug))
                        {
                            // Mod items are reported but never indexed, so they get no tag.
                            notes.Add($"loadout '{loadout.Name}' lists item '{entry}' — only WEAPONS can be carried by " +
                                "an equipment tag; apparel and gear tags live on an ApparelDec, which this exporter does not emit");
                        }
                        else
                        {
                            // An entry that matches neither a mod weapon nor a mod item falls
                            // through to here.
                            notes.Add($"loadout '{loadout.Name}' references '{entry}', which this mod does not define — " +
                                "a base-game item cannot be added to a loadout without patching its own dec, and this exporter does not patch base-game decs");
                        }
                    }
                    // Even with no weapon entries, the loadout's tag stays in _byLoadout and is
                    // still returned by Tags.
                    if (armed == 0)
                        notes.Add("loadout '" + loadout.Name + "' arms nobody: none of its entries is a weapon this mod defines, so its tag is emitted and no weapon carries it");
                    // A loadout that is no character's default is still indexed; it only draws
                    // this note.
                    if (!referenced.Contains(slug))
                        notes.Add("loadout '" + loadout.Name + "' is referenced by no character — no ArchetypeDec asks for its tag, so nothing will ever spawn carrying it");
                }
                return index;
            }
        }

        /// <summary>
        /// A value-type record, so two profiles are equal when all five fields match.
        /// </summary>
        private readonly record struct ArchetypeProfile(
            string ApparelTag,
            double WeaponChance,
            double HeadwearChance,
            double CarryGearChance,
            int Rank);

        /// <summary>
        /// Equality likewise compares all eight fields.
        /// </summary>
        private readonly record struct RangedProfile(
            string Ammo,
            string AnimationType,
            string FireAnimation,
            string MeleeAnimation,
            string FiringSound,
            string TailSound,
            int Magazine,
            bool HolsterOnHip);
    }
}
