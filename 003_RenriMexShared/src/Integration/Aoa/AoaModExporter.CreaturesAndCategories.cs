using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter : IModExporter
{
    private static void EmitLootTable(StringBuilder sb, LootTableDef lt, int idx, AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        // A group with no item in it can never roll anything, so it contributes nothing but would still be
        // written as a Loot <li>. That is not "work, but empty" — it is a table that reads as working.
        List<LootGroupDef> roll = (lt.Groups ?? new List<LootGroupDef>()).Where(g => g.Items is { Count: > 0 }).ToList();
        if (roll.Count == 0)
        {
            notes.Add($"loot table '{lt.Name}' has no group with any item in it and was not emitted — an empty table yields nothing and reads as working.");
            return;
        }
        sb.Append($"    <LootTableDec decName=\"{Slug(lt.Name)}\">\n");
        sb.Append("        <Loot>\n");
        foreach (LootGroupDef g in roll)
        {
            sb.Append("            <li>\n                <Items>\n");
            foreach (LootEntryDef e in g.Items)
            {
                // A blank item name is skipped without a note. The group was already kept by the
                // filter above, so its <Items> can still come out with fewer entries than the
                // author wrote.
                if (string.IsNullOrWhiteSpace(e.Item)) continue;
                // The count is clamped to 0 first, and then the maximum is raised to at least that
                // clamped minimum. For example, MinCount -2 and MaxCount 3 become 0..3, and
                // MinCount 5 and MaxCount 2 become 5..5. The note checks the raw values, so a
                // negative minimum on its own is corrected without a note.
                int min = Math.Max(0, e.MinCount), max = Math.Max(min, e.MaxCount);
                if (e.MaxCount < e.MinCount)
                    notes.Add($"loot table '{lt.Name}': '{e.Item}' had MaxCount {e.MaxCount} below MinCount {e.MinCount} — raised to {max} so the range is not inverted.");
                // An unknown name is NOT dropped: a loot table can legitimately name a base-game item
                // (Meat, Leather), which this mod does not ship. It is named so the author can tell a
                // typo from that, and because an input that quietly vanishes is not a connection.
                var craftables = new CraftableScope { bundle = bundle };
                if (!BundleDefinesCraftable(e.Item, ref craftables))
                    notes.Add($"loot table '{lt.Name}': '{e.Item}' is not an item, resource, weapon or " +
                              $"apparel this mod ships. If it is a base-game name that is fine; if it is a typo the entry silently never drops.");
                sb.Append("                    <li>\n");
                sb.Append($"                        <Item>{Slug(e.Item)}</Item>\n");
                sb.Append($"                        <MinCount>{min}</MinCount>\n");
                sb.Append($"                        <MaxCount>{max}</MaxCount>\n");
                sb.Append("                    </li>\n");
            }
            sb.Append("                </Items>\n");
            // A NumRolls of zero or less is written as 1, so a kept group always rolls at least
            // once. This correction adds no note.
            sb.Append($"                <NumRolls>{Math.Max(1, g.NumRolls)}</NumRolls>\n");
            // Probability is clamped into 0..1 without a note. For example, 1.5 is written as 1
            // and -0.2 is written as 0.
            sb.Append("                <Probability>").Append(Num(Math.Clamp(g.Probability, 0.0, 1.0))).Append("</Probability>\n");
            sb.Append("            </li>\n");
        }
        sb.Append("        </Loot>\n");
        sb.Append("    </LootTableDec>\n\n");
    }

    private static void EmitCreature(StringBuilder sb, CreatureDef c, int idx, AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        // Both trimming and a null BaseRig turn into a lookup key, so a null or blank rig misses
        // the table and the creature is dropped like any unknown rig.
        if (!AoaCreatureRigs.All.TryGetValue((c.BaseRig ?? "").Trim(), out CreatureRig? rig))
        {
            notes.Add($"creature '{c.Name}' names base rig '{c.BaseRig}', which is not one the game ships " +
                      $"({AoaCreatureRigs.RigList()}) — it was not emitted, because a creature with no " +
                      "skeleton has no model, no animation and no hit boxes.");
            return;
        }
        // DataContractSerializer drops the member of an enum that is not listed, and throws on a
        // value that is not one of them at all — which would lose the whole def, harvest included.
        string size = (c.Size ?? "").Trim();
        // The match is exact and case-sensitive, so "size2" or "Large" falls back to Size1.
        if (size is not ("Size1" or "Size2" or "Size3"))
        {
            notes.Add($"creature '{c.Name}' has size '{c.Size}', which is not one of Size1, Size2 or Size3 " +
                      "— it was emitted as Size1.");
            size = "Size1";
        }
        double healthScale = c.HealthScale, speed = c.MoveSpeed, turn = c.RotationSpeed;
        if (healthScale <= 0)
        {
            notes.Add($"creature '{c.Name}' had a health scale of {Num(c.HealthScale)} — raised to 1, " +
                      "because a creature with no health is dead where it spawns.");
            healthScale = 1;
        }
        if (speed <= 0)
        {
            notes.Add($"creature '{c.Name}' had a move speed of {Num(c.MoveSpeed)} — raised to 1; at zero it " +
                      "can never reach food or water and starves in place.");
            speed = 1;
        }
        // A turn rate of zero or less becomes 20 without a note, unlike health and speed above.
        if (turn <= 0) turn = 20;

        sb.Append($"    <AgentDec decName=\"{Slug(c.Name)}\" parent=\"BaseAnimal\">\n");
        sb.Append($"        <Label>{Esc(c.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(c.Description)}</Description>\n");
        sb.Append($"        <Icon>{lane.IconRef(c.Icon ?? "", DefaultAgentIcon)}</Icon>\n");
        sb.Append($"        <Size>{size}</Size>\n");
        sb.Append($"        <Bounds>{rig.Bounds}</Bounds>\n");
        sb.Append(rig.RendererXml).Append('\n');
        // ComplexHealthTrackerProps, and not SimpleHealthTrackerProps: the latter carries only
        // Body and Capacities and resolves to NO body parts at all. Body and HealthScale are the
        // two values that make a creature hunted-down-able rather than immortal.
        sb.Append("        <HealthProperties class=\"ComplexHealthTrackerProps\">\n");
        sb.Append($"            <Body>{rig.Body}</Body>\n");
        sb.Append("            <HealthScale>").Append(Num(healthScale)).Append("</HealthScale>\n");
        sb.Append(rig.CapacitiesXml).Append('\n');
        sb.Append("        </HealthProperties>\n");
        sb.Append("        <BaseStats>\n");
        sb.Append("            <MoveSpeed>").Append(Num(speed)).Append("</MoveSpeed>\n");
        sb.Append("            <RotationSpeed>").Append(Num(turn)).Append("</RotationSpeed>\n");
        sb.Append("        </BaseStats>\n");
        sb.Append(rig.FootstepsXml).Append('\n');

        // Harvest is a dict of item -> yield. Empty is legal and means nothing to hunt for, which
        // is a reason to know about rather than a reason to refuse — a predator is still worth having.
        var yields = (c.Harvest ?? new Dictionary<string, int>()).Where(kv => !string.IsNullOrWhiteSpace(kv.Key)).ToList();
        // HuntableProps is a real component and the only home for a Harvest dict, so it is always
        // written, even empty — the parent's harvest, whatever it is, is not this creature's answer.
        sb.Append("        <Components>\n");
        sb.Append("            <li class=\"HuntableProps\">\n                <Harvest>\n");
        foreach (var kv in yields)
        {
            int count = kv.Value;
            if (count <= 0)
            {
                notes.Add($"creature '{c.Name}': harvesting it yields {kv.Value} {kv.Key} — raised to 1, " +
                          "since a yield of zero or less makes the creature not worth hunting at all.");
                count = 1;
            }
            // The key is written as the element's *name*: KnownItems and ResourceDef are serialized
            // as dictionary entries, so each item is an element named for its def.
            var craftables = new CraftableScope { bundle = bundle };
            if (!BundleDefinesCraftable(kv.Key, ref craftables))
                notes.Add($"creature '{c.Name}': harvesting yields '{kv.Key}', which is not an item or " +
                          "resource this mod ships. If it is a base-game name (Meat, Leather) that is fine; " +
                          "if it is a typo the yield silently vanishes when the creature is butchered.");
            // The yield is written after correction, so a -3 or a 0 is written as 1.
            sb.Append($"                    <{Slug(kv.Key)}>{count}</{Slug(kv.Key)}>\n");
        }
        sb.Append("                </Harvest>\n            </li>\n");
        sb.Append("        </Components>\n");
        sb.Append("    </AgentDec>\n\n");

        // This note is added after the def is written, so it reports what was emitted rather than
        // holding anything back.
        if (yields.Count == 0)
            notes.Add($"creature '{c.Name}' yields nothing when butchered — it can be hunted, but there is no reason to.");
        notes.Add($"creature '{c.Name}' uses the {rig.Name} rig, so in game it looks and moves exactly like " +
                  $"{rig.Shape} — same model, same animations. Its stats, health and yields are its own.");
    }

    private static void EmitHairStyle(StringBuilder sb, HairStyleDef h, int idx, AssetLane lane, List<string> notes)
    {
        // The fallback name includes the index, so two unnamed hairstyles get distinct dec names
        // such as Hair0 and Hair1.
        string name = string.IsNullOrWhiteSpace(h.Name) ? $"Hair{idx}" : h.Name;
        string gender = (h.Gender ?? "").Trim();
        // The gender check is an exact, untrimmed-case match against HairGenders after trimming
        // whitespace.
        if (Array.IndexOf(HairGenders, gender) < 0)
        {
            notes.Add($"hairstyle '{name}' has gender '{h.Gender}', which is not one of Female, Male or None — " +
                      "emitted as None, so it is offered to everyone rather than to nobody.");
            gender = "None";
        }
        // A hairstyle with no mesh is not an error: the game's own Bald carries no MeshPath, and a bald
        // style is a style.
        string? meshPath = null;
        if (!string.IsNullOrWhiteSpace(h.Model))
        {
            // Only the shipped file path is used from the renderer. Its other arguments are
            // placeholders, since the hairstyle dec writes nothing but MeshPath.
            string? shipped = lane.Renderer(h.Model, "", DefaultMaterial, "MeshRendererProps").mesh;
            if (string.IsNullOrEmpty(shipped))
            {
                notes.Add($"hairstyle '{name}' was NOT emitted: its mesh '{h.Model}' could not be shipped. A " +
                          "hairstyle falls back to nothing rather than to the game's own hair — a style that " +
                          "silently wears someone else's is worse than one the player is never offered.");
                return;
            }
            meshPath = shipped;
        }
        else
        {
            notes.Add($"hairstyle '{name}' ships no mesh, so it is a bald style. That is a shape the game " +
                      "itself uses (its own 'Bald' carries no MeshPath); if you meant to give it hair, set a model.");
        }
        sb.Append($"    <HairStyleDec decName=\"{Slug(name)}\">\n");
        // When no label is given, the name is lower-cased as the label, as in the other category
        // decs. Tutorials and stat and build categories keep the name's case.
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(h.Label) ? name.ToLowerInvariant() : h.Label)}</Label>\n");
        if (meshPath != null) sb.Append($"        <MeshPath>{meshPath}</MeshPath>\n");
        sb.Append($"        <Gender>{gender}</Gender>\n");
        sb.Append("    </HairStyleDec>\n\n");
    }

    /// <summary>
    /// Lower-case without the leading '#', or null when it is not usable. The game parses Colors as hex
    /// auto-primitives, so anything else would not fail the dec — it would silently become a wrong shade of grey.
    /// </summary>
    private static string? HexColour(string raw)
    {
        // Every leading '#' is removed, so "##ff0000" is accepted too.
        string s = (raw ?? "").Trim().TrimStart('#');
        // Exactly six hex digits are required, so the shorthand "#f80" and the alpha form
        // "#ff8800cc" are both rejected. "#FF8800" becomes "ff8800".
        if (s.Length != 6 || s.Any(c => !Uri.IsHexDigit(c))) return null;
        return s.ToLowerInvariant();
    }

    private static void EmitColorSet(StringBuilder sb, ColorSetDef c, int idx, AssetLane lane, List<string> notes)
    {
        // The fallback name carries the index, so unnamed palettes do not collide on one dec name.
        string name = string.IsNullOrWhiteSpace(c.Name) ? $"ColorSet{idx}" : c.Name;
        var kept = new List<string>();
        foreach (string raw in c.Colors ?? new List<string>())
        {
            string? hex = HexColour(raw);
            // A dropped colour is reported, but the palette is still emitted as long as at least
            // one colour survives.
            if (hex == null) notes.Add($"colour set '{name}': '{raw}' is not a six-digit hex colour and was dropped.");
            else kept.Add(hex);
        }
        if (kept.Count == 0)
        {
            notes.Add($"colour set '{name}' has no usable colours and was not emitted — an empty palette gives character generation nothing to pick from.");
            return;
        }
        sb.Append($"    <ColorSetDec decName=\"{Slug(name)}\">\n        <Colors>\n");
        foreach (string hex in kept) sb.Append($"            <li>{hex}</li>\n");
        sb.Append("        </Colors>\n    </ColorSetDec>\n\n");
    }

    private static void EmitItemCategory(StringBuilder sb, ItemCategoryDef c, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(c.Name) ? $"ItemCategory{idx}" : c.Name;
        sb.Append($"    <ItemCategoryDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(c.Label) ? name.ToLowerInvariant() : c.Label)}</Label>\n");
        if (!string.IsNullOrWhiteSpace(c.ParentCategory))
        {
            sb.Append($"        <ParentCategory>{Slug(c.ParentCategory)}</ParentCategory>\n");
            // This note is added whenever a parent is named, because whether the parent resolves
            // is not checked here.
            notes.Add($"item category '{name}' sits under '{c.ParentCategory}'. That must be a category the game " +
                      "or this mod defines — an unresolved parent fails the whole dec at load.");
        }
        sb.Append("    </ItemCategoryDec>\n\n");
    }

    private static void EmitTutorial(StringBuilder sb, TutorialDef tu, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(tu.Name) ? $"Tutorial{idx}" : tu.Name;
        if (string.IsNullOrWhiteSpace(tu.Description))
            notes.Add($"tutorial '{name}' has no text, so it appears in the list and explains nothing.");
        sb.Append($"    <TutorialDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(tu.Label) ? name : tu.Label)}</Label>\n");
        sb.Append($"        <Description>{Esc(tu.Description ?? "")}</Description>\n");
        sb.Append("    </TutorialDec>\n\n");
    }

    private static void EmitWorkCategory(StringBuilder sb, WorkCategoryDef w, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(w.Name) ? $"WorkCategory{idx}" : w.Name;
        sb.Append($"    <WorkCategoryDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(w.Label) ? name.ToLowerInvariant() : w.Label)}</Label>\n");
        // PriorityOrder is written as authored, with no range check.
        sb.Append($"        <PriorityOrder>{w.PriorityOrder}</PriorityOrder>\n");
        if (!string.IsNullOrWhiteSpace(w.Skill)) sb.Append($"        <Skill>{Slug(w.Skill)}</Skill>\n");
        else notes.Add($"work category '{name}' trains no skill, so nobody gets better at it. One of the game's " +
                       "twelve is like that, so it is allowed — but it is unusual.");
        sb.Append("    </WorkCategoryDec>\n\n");
    }

    private static void EmitBuildCategory(StringBuilder sb, BuildCategoryDef b, int idx, AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(b.Name) ? $"BuildCategory{idx}" : b.Name;
        string slug = Slug(name);
        // Both sides go through Slug, so a building counts as filed here whenever its
        // BuildCategory slugs to the same string as this name. Null Buildings or Terrain lists
        // count as nothing filed.
        bool used = (bundle.Buildings ?? new List<BuildingDef>()).Any(x => Slug(x.BuildCategory) == slug)
                 || (bundle.Terrain ?? new List<TerrainDef>()).Any(x => Slug(x.Category) == slug);
        if (!used)
        {
            // An empty category is not a harmless decoration: the build dec still appears in the
            // architect menu and opens on nothing, which reads as a broken mod rather than a choice.
            notes.Add($"build category '{name}' was NOT emitted because nothing in this mod files itself under it. " +
                      "An empty category still appears in the architect menu and opens on nothing, which reads as a " +
                      "broken mod. Set a building's BuildCategory (or a terrain's Category) to " +
                      $"'{name}' and it will be emitted.");
            return;
        }
        sb.Append($"    <BuildCategoryDec decName=\"{slug}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(b.Label) ? name : b.Label)}</Label>\n");
        sb.Append("    </BuildCategoryDec>\n\n");
    }

    private static void EmitStatCategory(StringBuilder sb, StatCategoryDef s, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(s.Name) ? $"StatCategory{idx}" : s.Name;
        sb.Append($"    <StatCategoryDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(s.Label) ? name : s.Label)}</Label>\n");
        sb.Append("    </StatCategoryDec>\n\n");
    }

    private static void EmitCapacity(StringBuilder sb, CapacityDef c, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(c.Name) ? $"Capacity{idx}" : c.Name;
        var groups = new List<string>();
        foreach (string g in c.AffectedBy ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(g)) groups.Add(g);
        sb.Append($"    <CapacityDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(c.Label) ? name.ToLowerInvariant() : c.Label)}</Label>\n");
        if (groups.Count > 0)
        {
            sb.Append("        <AffectedBy>\n");
            foreach (string g in groups) sb.Append($"            <li>{Slug(g)}</li>\n");
            sb.Append("        </AffectedBy>\n");
            notes.Add($"capacity '{name}' is computed from {groups.Count} body-part group(s). Each must be one the " +
                      "game defines — an unresolved group fails the dec at load.");
        }
        else notes.Add($"capacity '{name}' names no body parts, so nothing can ever reduce it — it will sit at full " +
                       "however badly the colonist is hurt. All five the game ships name at least one.");
        sb.Append("    </CapacityDec>\n\n");
    }

    private static void EmitEventSeverity(StringBuilder sb, EventSeverityDef e, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(e.Name) ? $"Severity{idx}" : e.Name;
        // A null colour goes through HexColour's null handling and ends up grey rather than
        // throwing.
        string? hex = HexColour(e.UIColor);
        if (hex == null)
        {
            notes.Add($"severity '{name}' has colour '{e.UIColor}', which is not a six-digit hex — emitted grey.");
            // This is stored without the '#'. The '#' is added back on write, unlike colour sets,
            // which are written bare.
            hex = "808080";
        }
        sb.Append($"    <EventSeverityDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <UIColor>#{hex}</UIColor>\n");
        // SortOrder is written as authored.
        sb.Append($"        <SortOrder>{e.SortOrder}</SortOrder>\n");
        sb.Append("    </EventSeverityDec>\n\n");
    }

    /// <summary>
    /// The agent groups this mod's characters form: one per character whose faction is one the mod defines.
    /// </summary>
    private static HashSet<string> ModAgentGroups(DefinitionBundle bundle)
    {
        // Factions are compared by ordinal slug, so a character's faction matches only when both
        // names slug to the same string.
        var factions = new HashSet<string>((bundle.Factions ?? new List<FactionDef>()).Select(f => Slug(f.Name)), StringComparer.Ordinal);
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (CharacterDef ch in bundle.Characters ?? new List<CharacterDef>())
            if (!string.IsNullOrWhiteSpace(ch.Faction) && factions.Contains(Slug(ch.Faction))) groups.Add(Slug(ch.Name) + "Band");
        return groups;
    }

    /// <summary>
    /// Writes the five things a visit type does, in the order the game's deserializer requires them:
    /// MoveToArea, WaitUntil, LeaveMap, FightWhenAttacked and Fight.
    /// </summary>
    private static void EmitVisitOrders(StringBuilder sb, VisitPlanDef v, string indent, string owner, List<string> notes)
    {
        // Membership is an ordinal, case-sensitive match against the list, so "fruit" is dropped
        // when the list holds "Fruit".
        var usable = new HashSet<string>(DefinitionBundle.MoveToAreaEntityTypes, StringComparer.Ordinal);
        var interests = new List<KeyValuePair<string, double>>();
        foreach (KeyValuePair<string, double> kv in v.Interests ?? new Dictionary<string, double>())
        {
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            if (!usable.Contains(kv.Key))
            {
                // An unusable key is dropped before its weight is checked, so a bad name with a
                // bad weight gets only this one note.
                notes.Add($"{owner}: visit interest '{kv.Key}' is not a concrete spawned entity class, so MoveToArea's exact-type match can never hit it — dropped. The 24 usable names are on DefinitionBundle.MoveToAreaEntityTypes.");
                continue;
            }
            if (kv.Value <= 0)
            {
                notes.Add($"{owner}: visit interest '{kv.Key}' has weight {kv.Value}, which cannot be picked " +
                          "on a weighted choice — dropped rather than written as a decoy.");
                continue;
            }
            interests.Add(kv);
        }
        // The visit is still written with an empty MoveToArea. This only warns, and does not
        // refuse.
        if (interests.Count == 0)
            notes.Add($"{owner}: this visit names nothing to walk to, so the group arrives and mills at the edge. Give it interests from DefinitionBundle.MoveToAreaEntityTypes.");

        sb.Append($"{indent}<MoveToArea>\n");
        // <EntityTypes> is omitted entirely when nothing survives, rather than written empty.
        if (interests.Count > 0)
        {
            sb.Append($"{indent}    <EntityTypes>\n");
            // The key is the C# type NAME and the value is the weight — the game registers this as an
            // XML-root-object dictionary, so the element literally is <Fruit>… and not an <li> or a <Type>.
            foreach (KeyValuePair<string, double> kv in interests)
                sb.Append($"{indent}        <{kv.Key}>{Num(kv.Value)}</{kv.Key}>\n");
            sb.Append($"{indent}    </EntityTypes>\n");
        }
        sb.Append($"{indent}    <IncludeStorageContents>{(v.IncludeStorageContents ? "true" : "false")}</IncludeStorageContents>\n");
        sb.Append($"{indent}    <Walk>{(v.WalkIn ? "true" : "false")}</Walk>\n");
        sb.Append($"{indent}</MoveToArea>\n");

        sb.Append($"{indent}<WaitUntil>\n");
        // The wait ranges are written as authored. Nothing here checks that Min is at most Max.
        sb.Append($"{indent}    <WaitDays>\n{indent}        <Min>{v.WaitDaysMin}</Min>\n{indent}        <Max>{v.WaitDaysMax}</Max>\n{indent}    </WaitDays>\n");
        sb.Append($"{indent}    <WaitHours>\n{indent}        <Min>{v.WaitHoursMin}</Min>\n{indent}        <Max>{v.WaitHoursMax}</Max>\n{indent}    </WaitHours>\n");
        // TimeRange is an EXCLUSION window (start > end crosses midnight), not a daylight window.
        sb.Append($"{indent}    <TimeRange>\n{indent}        <Min>{v.TimeRangeMin}</Min>\n{indent}        <Max>{v.TimeRangeMax}</Max>\n{indent}    </TimeRange>\n");
        // WanderRange is written only when it is not exactly 5..10. Any other pair, even 10..5, is
        // written out.
        if (v.WanderRangeMin != 5 || v.WanderRangeMax != 10)
            sb.Append($"{indent}    <WanderRange>\n{indent}        <Min>{v.WanderRangeMin}</Min>\n{indent}        <Max>{v.WanderRangeMax}</Max>\n{indent}    </WanderRange>\n");
        // AllowLeaderWander is written only when true, so false leaves the element out.
        if (v.AllowLeaderWander)
            sb.Append($"{indent}    <AllowLeaderWander>true</AllowLeaderWander>\n");
        sb.Append($"{indent}</WaitUntil>\n");

        sb.Append($"{indent}<LeaveMap>\n");
        // NearestEdge is likewise written only when true, while Walk is always written.
        if (v.LeaveByNearestEdge) sb.Append($"{indent}    <NearestEdge>true</NearestEdge>\n");
        sb.Append($"{indent}    <Walk>{(v.WalkOut ? "true" : "false")}</Walk>\n");
        sb.Append($"{indent}</LeaveMap>\n");

        sb.Append($"{indent}<FightWhenAttacked>{Num(v.FightWhenAttacked)}</FightWhenAttacked>\n");
        // Fight is always present and carries no settings of its own.
        sb.Append($"{indent}<Fight/>\n");
    }

    /// <summary>Writes a weighted map as named child elements, skipping what the engine cannot use.</summary>
    /// <remarks>
    /// Returns how many entries were actually written, so a caller can tell an authored decoy table from an
    /// empty one.
    /// </remarks>
    private static int WeightedDecMap(StringBuilder sb, string element, Dictionary<string, double> map, string indent, string owner, string what, List<string> notes)
    {
        var kept = new List<KeyValuePair<string, double>>();
        // A null map is treated as empty, so nothing is written and the method returns 0.
        foreach (KeyValuePair<string, double> kv in map ?? new Dictionary<string, double>())
        {
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            if (kv.Value <= 0)
            {
                notes.Add($"{owner}: {what} '{kv.Key}' has weight {Num(kv.Value)} and was dropped — a " +
                          "zero-weight entry can never be picked, so it reads as a choice and is not one.");
                continue;
            }
            kept.Add(kv);
        }
        // When nothing survives, the wrapping element is not written at all, and the 0 lets the
        // caller tell this case apart.
        if (kept.Count == 0) return 0;
        sb.Append($"{indent}<{element}>\n");
        // The entries are serialized by ELEMENT NAME, so each key is slugged into a valid element name.
        foreach (KeyValuePair<string, double> kv in kept)
            sb.Append($"{indent}    <{Slug(kv.Key)}>").Append(Num(kv.Value)).Append($"</{Slug(kv.Key)}>\n");
        sb.Append($"{indent}</{element}>\n");
        return kept.Count;
    }

    /// <summary>
    /// Writes a CameraShakeDec/ExplosionSoundDec/DeathEffectDec marker. These three defs have no fields of their
    /// own — the type IS the data, so the dec is the reference. <paramref name="decType"/> is the exact dec element
    /// name the vanilla defs use.
    /// </summary>
    private static void EmitMarkerDec(StringBuilder sb, string decType, string name, string fallback)
    {
        // A blank name uses the caller's fallback before slugging. The element is self-closing
        // because these decs carry no fields.
        sb.Append($"    <{decType} decName=\"{Slug(string.IsNullOrWhiteSpace(name) ? fallback : name)}\"/>\n\n");
    }

    private static void EmitWorldEventCategory(StringBuilder sb, WorldEventCategoryDef c, int idx, AssetLane lane, List<string> notes)
    {
        string name = string.IsNullOrWhiteSpace(c.Name) ? $"EventCategory{idx}" : c.Name;
        // A positive period is a contract, not a preference. Days >= 1 also makes the game's stationary-
        // frequency exponential well defined, which a zero or negative value never was.
        int days = c.MeanDaysBetween;
        // For example, a MeanDaysBetween of 0 or -4 is written as 1 with a note, and 3 is written
        // as 3.
        if (days < 1)
        {
            notes.Add($"event category '{name}' asks for a mean of {c.MeanDaysBetween} days between events, " +
                      "which is not a period. Raised to 1 — the game's own Visitors category uses a positive mean.");
            days = 1;
        }
        sb.Append($"    <WorldEventCategoryDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <MeanGameDaysBetweenEvents>{days}</MeanGameDaysBetweenEvents>\n");
        sb.Append("    </WorldEventCategoryDec>\n\n");
    }
}
