/*
 * Turns parsed definitions into game dec XML. It appends faction, resource, item, building and
 * sound elements to a shared StringBuilder. IndexCrafting must run before the item and building
 * emitters, because they read the CraftingIndex it returns: ByItem supplies each item's inline
 * Recipe, Craftables decides which buildings become crafting stations, and ForeignCraftables feeds
 * WriteStationPatches. Every step adds plain-language entries to a shared notes list whenever
 * something is dropped, remapped or defaulted. CheckDecNameCollisions rereads the XML files
 * already written to the decs directory, so it only sees what has reached disk.
 */
using System.Text;
using System.Text.RegularExpressions;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;
using RenriMex.Shared.Integration;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter : IModExporter
{
    // ------------------------------------------------------------------ per-kind

    private static void EmitFaction(StringBuilder sb, FactionDef f, int idx, AssetLane lane)
    {
        // Name (display), Alignment, Description — a faction has no icon.
        sb.Append($"    <FactionDec decName=\"{Slug(f.Name)}\">\n");
        // The display name is escaped for XML, while the decName attribute uses the slug.
        sb.Append($"        <DisplayName>{Esc(f.Name)}</DisplayName>\n");
        // The match is exact and case-sensitive: "Hostile" gives 0, "Friendly" gives 75, and
        // anything else, including null or "hostile", gives 50.
        sb.Append("        <DefaultRelationship>").Append(f.Alignment == "Hostile" ? 0 : f.Alignment == "Friendly" ? 75 : 50).Append("</DefaultRelationship>\n");
        // The description has no element of its own, so it is kept only as an XML comment inside
        // the dec.
        if (!string.IsNullOrWhiteSpace(f.Description)) sb.Append($"        <!-- {Esc(f.Description)} -->\n");
        sb.Append("    </FactionDec>\n\n");
    }

    /// <summary>
    /// Writes a resource as an ItemDec fixed to the Resources category. It passes no preview model,
    /// so the renderer always gets DefaultMesh. A recipe is added only when the crafting index has
    /// one for this resource's slug.
    /// </summary>
    private static void EmitResource(StringBuilder sb, ResourceDef r, int idx, AssetLane lane, CraftingIndex crafting, List<string> notes)
    {
        sb.Append($"    <ItemDec decName=\"{Slug(r.Name)}\">\n");
        sb.Append($"        <Label>{Esc(r.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(r.Description)}</Description>\n");
        // The second argument is a fixed default icon path handed to IconRef together with the
        // definition's own icon.
        sb.Append($"        <Icon>{lane.IconRef(r.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
        sb.Append("        <EntityType>Item</EntityType>\n        <Category>Resources</Category>\n");
        // A MaxStack of 0 or less is clamped to 1, so a resource is always stackable at least
        // once.
        sb.Append("        <MaxStackCount>").Append(Math.Max(1, r.MaxStack)).Append("</MaxStackCount>\n");
        EmitRenderer(sb, lane, null, false, "MeshRendererProps", null, null, null, false, DefaultMesh);
        sb.Append("        <BaseStats>\n");
        sb.Append("            <Mass>").Append(Num(r.Weight)).Append("</Mass>\n");
        sb.Append("            <Volume>1</Volume>\n");
        sb.Append("        </BaseStats>\n");
        // The resource's slug is the key EmitInlineRecipe looks up in crafting.ByItem, so it must
        // match the slug IndexCrafting stored as a known product.
        EmitInlineRecipe(sb, Slug(r.Name), r.Name, crafting, notes);
        sb.Append("    </ItemDec>\n\n");
    }

    /// <summary>
    /// Writes an item as an ItemDec. Unlike a resource, it uses the item's preview model and maps
    /// its own category.
    /// </summary>
    private static void EmitItem(StringBuilder sb, ItemDef i, int idx, AssetLane lane, CraftingIndex crafting, List<string> notes)
    {
        sb.Append($"    <ItemDec decName=\"{Slug(i.Name)}\">\n");
        sb.Append($"        <Label>{Esc(i.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(i.Description)}</Description>\n");
        sb.Append($"        <Icon>{lane.IconRef(i.Icon, "UI/Items/PotatoIcon")}</Icon>\n");
        sb.Append("        <EntityType>Item</EntityType>\n");
        // A non-stackable item always gets 1, whatever MaxStack says. A stackable one with
        // MaxStack 0 also gets 1, and one with MaxStack 20 gets 20.
        sb.Append("        <MaxStackCount>").Append(i.Stackable ? Math.Max(1, i.MaxStack) : 1).Append("</MaxStackCount>\n");
        EmitRenderer(sb, lane, i.PreviewModel, false, "MeshRendererProps", null, null, null, false, DefaultMesh);
        sb.Append("        <BaseStats>\n");
        sb.Append("            <Mass>").Append(Num(i.Weight)).Append("</Mass>\n");
        sb.Append("            <Volume>1</Volume>\n");
        sb.Append("        </BaseStats>\n");
        // Category is written after BaseStats here, whereas a resource writes it right after
        // EntityType.
        sb.Append($"        <Category>{ItemCategory(i.Category)}</Category>\n");
        EmitInlineRecipe(sb, Slug(i.Name), i.Name, crafting, notes);
        sb.Append("    </ItemDec>\n\n");
    }

    /// <summary>
    /// Picks a dec element from whether the building hosts any pack recipe and from its category.
    /// It then writes the shared fields, a BuildableProps component and fields specific to its
    /// type. A door or wall attachment with no known wall shape is rolled back entirely. In that
    /// case nothing reaches the output and only a note remains.
    /// </summary>
    private static void EmitBuilding(StringBuilder sb, BuildingDef b, int idx, AssetLane lane, CraftingIndex crafting, List<string> notes, DefinitionBundle bundle)
    {
        // A building that something in the pack is crafted at is a CraftingStationDec;
        // everything else gets its dec type from the building's category.
        var slug = Slug(b.Name);
        // hasJobs is true only when the building's slug has a non-empty craftables list. The out
        // variable jobs is read again further down when the Craftables block is written.
        var hasJobs = crafting.Craftables.TryGetValue(slug, out var jobs) && jobs.Count > 0;

        (string Element, string Parent) kind = (b.Category ?? "").Trim().ToLowerInvariant() switch
        {
            "wall" => ("WallDec", "BaseWall"),
            "storage" => ("StorageDec", "BaseStorage"),
            "bed" => ("BedDec", "BaseBed"),
            "door" => ("DoorDec", ""),
            "battery" => ("BatteryDec", ""),
            "power" => ("PowerGeneratorDec", ""),
            "window" or "wallattachment" => ("WallAttachmentDec", ""),
            _ => ("StaticEntityDec", ""),
        };
        // Station status overrides the category. A building in the "storage" category that
        // something is crafted at becomes CraftingStationDec with parent BaseCraftingStation.
        var element = hasJobs ? "CraftingStationDec" : kind.Element;
        var parent = hasJobs ? "BaseCraftingStation" : kind.Parent;
        // Records the builder length before anything is appended, so a refused door or window can
        // be cut back to exactly this point.
        var start = sb.Length;

        // The parent attribute is written only when the chosen kind has one, for example for
        // walls, storage, beds and stations.
        sb.Append(parent.Length > 0
            ? $"    <{element} decName=\"{slug}\" parent=\"{parent}\">\n"
            : $"    <{element} decName=\"{slug}\">\n");

        sb.Append($"        <Label>{Esc(b.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(b.Description)}</Description>\n");
        // EntityType is only emitted where no parent class sets it.
        if (!hasJobs && parent.Length == 0) sb.Append("        <EntityType>").Append(element switch { "DoorDec" => "Door", "BatteryDec" => "Battery", "PowerGeneratorDec" => "SolarPowerGenerator", "WallAttachmentDec" => "WallAttachment", _ => "StaticEntity" }).Append("</EntityType>\n");

        // A wall gets no <Bounds>.
        if (element != "WallDec") sb.Append("        <Bounds>").Append(Math.Max(1, b.Width)).Append(",1,").Append(Math.Max(1, b.Height)).Append("</Bounds>\n");

        // Chosen from the final element, so a station always gets MeshRendererProps even if its
        // category was wall or storage.
        var rendererClass = element switch { "WallDec" => "WallRendererProps", "StorageDec" => "StorageRendererProps", "DoorDec" => "DoorRendererProps", _ => "MeshRendererProps" };
        // Bounds are clamped to at least 1×1 and passed to the renderer even for walls, which get
        // no Bounds element.
        var bounds = ((int, int)?)(Math.Max(1, b.Width), Math.Max(1, b.Height));
        // Every building is rotatable except a wall attachment.
        var rotatable = element != "WallAttachmentDec";
        // This switches on kind.Element, not the final element. A storage-category station
        // therefore keeps the storage mesh, and the station mesh is used only when the category
        // fell through to the default branch, such as wall, battery, power or anything
        // unrecognised.
        var defaultMesh = kind.Element switch { "StorageDec" => DefaultStorageMesh, "BedDec" => DefaultBedMesh, "DoorDec" => DefaultDoorMesh, "WallAttachmentDec" => DefaultWindowMesh, _ => hasJobs ? DefaultStationMesh : DefaultBuildingMesh };
        // The wall flag is true only for WallDec.
        EmitRenderer(sb, lane, b.PreviewModel, rotatable, rendererClass, null, null, bounds, element == "WallDec", defaultMesh);

        // A station goes on the Crafting tab and anything else on Structures, unless the
        // building names a tab the game or this pack defines.
        var category = hasJobs ? "Crafting" : "Structures";
        // A requested build tab is slugged and accepted if it matches the slug of a BuildCategory
        // in the bundle or an entry in GameBuildCategories. Otherwise the default tab stays and a
        // note is added.
        if (!string.IsNullOrWhiteSpace(b.BuildCategory))
        {
            var want = Slug(b.BuildCategory);
            if ((bundle.BuildCategories ?? []).Any(c => Slug(c.Name) == want) || GameBuildCategories.Contains(want)) category = want;
            else notes.Add($"building '{b.Name}' asks for architect tab '{b.BuildCategory}', which is neither one " +
                $"of the game's eleven nor a BuildCategory this mod defines — filed under '{category}' " +
                "instead. An unresolved category fails the whole dec at load.");
        }
        // Work amount, icon, tab, research and costs all live inside the BuildableProps component,
        // not on the dec itself.
        sb.Append("        <Components>\n            <li class=\"BuildableProps\">\n");
        sb.Append("                <WorkAmount>").Append(Num(b.WorkToBuild)).Append("</WorkAmount>\n");
        // The fallback icon differs for stations and other buildings, using the same hasJobs test.
        sb.Append($"                <Icon>{lane.IconRef(b.Icon, hasJobs ? DefaultStationIcon : DefaultBuildingIcon)}</Icon>\n");
        sb.Append($"                <Category>{category}</Category>\n");
        // Research is slugged to a dec name. An electrical building without research is still
        // emitted, and only a note records that it is available at once.
        if (!string.IsNullOrWhiteSpace(b.ResearchRequired)) sb.Append($"                <Research>{Slug(b.ResearchRequired)}</Research>\n");
        else if (element is "BatteryDec" or "PowerGeneratorDec") notes.Add($"building '{b.Name}' is electrical but needs no research, so it can be built from the first day. Every battery and generator the game ships is gated behind Electricity — set a research requirement if you did not mean it to be available immediately.");
        // Each cost entry becomes an element named by its slug with a quantity of 10. A null or
        // empty cost list writes no BuildCosts block.
        if (b.Cost != null && b.Cost.Count > 0)
        {
            sb.Append("                <BuildCosts>\n");
            foreach (var c in b.Cost) sb.Append($"                    <{Slug(c)}>10</{Slug(c)}>\n");
            sb.Append("                </BuildCosts>\n");
        }
        sb.Append("            </li>\n        </Components>\n");

        // This first switch sets navigation and update flags. The second one below writes values
        // that depend on the type, so the order of elements in the dec follows these two passes.
        switch (element)
        {
            case "DoorDec":
                sb.Append("        <IsNavigationObstacle>false</IsNavigationObstacle>\n");
                // Doors get a 0.5 resist for each of the four damage types listed.
                sb.Append("        <DamageResist>\n"); foreach (var d in new[] { "Ballistic", "Blunt", "Piercing", "Slashing" }) sb.Append($"            <{d}>0.5</{d}>\n"); sb.Append("        </DamageResist>\n");
                break;
            case "BatteryDec" or "PowerGeneratorDec": sb.Append("        <UpdateType>Never</UpdateType>\n"); sb.Append("        <IsNavigationObstacle>true</IsNavigationObstacle>\n"); break;
            case "WallAttachmentDec": sb.Append("        <UpdateType>Never</UpdateType>\n"); break;
        }
        switch (element)
        {
            case "BatteryDec":
                // A capacity below 1.0, including 0, is written as 1.0.
                sb.Append("        <Capacity>").Append(Num(Math.Max(1.0, b.Capacity))).Append("</Capacity>\n");
                break;
            case "PowerGeneratorDec":
                // A generator's output is the magnitude of its power draw.
                var output = Math.Abs(b.PowerDraw);
                // A draw of -500 gives output 500 with no note, a draw of 500 gives 500 with a
                // note, and a draw of 0 gives 1000 with a note.
                if (output <= 0.0) { output = 1000.0; notes.Add($"building '{b.Name}' is a power generator with no power draw set, so it would have generated nothing — emitted at 1000, the same as the game's solar panel."); }
                else if (b.PowerDraw > 0) notes.Add($"building '{b.Name}' is a power generator, so its power draw of {Num(b.PowerDraw)} was read as OUTPUT — a generator's draw is negative by " +
                    "convention, and the magnitude is what was used either way.");
                sb.Append("        <Output>").Append(Num(output)).Append("</Output>\n");
                break;
            case "DoorDec" or "WallAttachmentDec":
                // The wall shape is looked up by element name, so only element types with an entry
                // in AoaWallShapes.All can be emitted.
                if (AoaWallShapes.All.TryGetValue(element, out var shape))
                {
                    // The shape contributes both a WallShape element and a raw XML fragment,
                    // written as is.
                    sb.Append($"        <WallShape>{shape.thing}</WallShape>\n"); sb.Append(shape.xml).Append('\n');
                    // Only windows and wall attachments get LightOpacity 0; doors do not.
                    if (element == "WallAttachmentDec") sb.Append("        <LightOpacity>0</LightOpacity>\n");
                    notes.Add($"building '{b.Name}' uses the game's own " + (element=="DoorDec"?"door":"window") + " outline, so the hole it cuts in a wall is that shape whatever mesh you gave it. A mesh built to different proportions will not line up with the opening.");
                }
                else
                {
                    notes.Add($"building '{b.Name}' is a {element} and this exporter has no wall shape for that " +
                        "type, so it was NOT emitted. A wall attachment with no WallShape asks the game for 'Models/Walls/Wall_.glb' during MAP CONSTRUCTION, which does not exist — map generation then dies and no colony can be created. Refusing the building is the mild outcome.");
                    // Truncating to start removes everything this call appended, opening tag
                    // included. The return then skips the closing tag, so the output stays
                    // well-formed.
                    sb.Length = start;
                    return;
                }
                break;
        }
        // A station lists the items crafted at it; the work itself lives on each item's Recipe.
        if (hasJobs)
        {
            // Items appear in the order IndexCrafting added them, which is bundle recipe order.
            sb.Append("        <Craftables>\n");
            foreach (var item in jobs) sb.Append($"            <li>{item}</li>\n");
            sb.Append("        </Craftables>\n");
            // Every station gets the same fixed interaction spot, whatever its size.
            sb.Append("        <InteractionSpot>0,0,1</InteractionSpot>\n");
        }

        switch (element)
        {
            case "BedDec":
                // Beds get a fixed sleep spot and fixed comfort and rest values; none of them come
                // from the definition.
                sb.Append("        <SleepSpot>0,0,1.0</SleepSpot>\n");
                sb.Append("        <BaseStats>\n");
                sb.Append("            <Comfort>0.5</Comfort>\n");
                sb.Append("            <RestQuality>0.8</RestQuality>\n");
                sb.Append("        </BaseStats>\n");
                break;
            case "StorageDec":
                sb.Append("        <BaseStats>\n");
                // Capacity is 300 per tile. A 2×3 storage gives 1800, and a width or height of 0
                // counts as 1.
                sb.Append("            <VolumeCapacity>").Append(300 * Math.Max(1, b.Width) * Math.Max(1, b.Height)).Append("</VolumeCapacity>\n");
                sb.Append("        </BaseStats>\n");
                break;
        }
        // The closing tag uses the final element, so it matches the opening tag even when station
        // status overrode the category.
        sb.Append($"    </{element}>\n\n");
    }

    // ------------------------------------------------------------------ crafting

    /// <summary>Folds a bundle's recipes into what each dec needs from them.<br/>
    /// Every recipe that produces something this pack defines becomes that item's
    /// <c>ItemDec.Recipe</c>; the item is listed at the pack station that makes it, or at a
    /// game station that is patched to offer it.<br/>
    /// Pure and deterministic, in bundle order, so the output is stable and the notes are a
    /// reviewable account of everything that was <i>not</i> emitted.</summary>
    private static CraftingIndex IndexCrafting(DefinitionBundle bundle, List<string> notes)
    {
        // Maps a pack building slug to the product slugs crafted there, in recipe order.
        var byStation = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Maps a product slug to the single recipe kept for it. EmitInlineRecipe reads this.
        var byItem = new Dictionary<string, RecipeDef>(StringComparer.Ordinal);
        // Maps a station slug that is not a pack building to the products it should be patched to
        // offer.
        var foreign = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // With no recipes, an empty index is returned, so every later lookup misses and no
        // building becomes a station.
        if (bundle.Recipes == null || bundle.Recipes.Count == 0) return new(byStation, byItem, foreign);

        // Stations and products are compared by slug.
        var stations = new HashSet<string>((bundle.Buildings ?? []).Select(b => Slug(b.Name)), StringComparer.Ordinal);

        // A recipe can only be folded into a dec this pack defines.
        var knownProducts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var i in bundle.Items ?? []) knownProducts.Add(Slug(i.Name));
        foreach (var r in bundle.Resources ?? []) knownProducts.Add(Slug(r.Name));
        // Weapons are valid products too, so a weapon recipe is indexed like an item recipe.
        foreach (var w in bundle.Weapons ?? []) knownProducts.Add(Slug(w.Name));

        foreach (var r in bundle.Recipes)
        {
            // Only the first output is considered. An empty or missing output list gives an empty
            // name, and the recipe is dropped.
            var output = r.Outputs is { Count: > 0 } ? RefName(r.Outputs[0]) : "";
            if (string.IsNullOrWhiteSpace(output))
            {
                notes.Add($"recipe '{r.Name}' has no output and was dropped — a recipe lives ON the item it produces (ItemDec.Recipe), so with no output there is nothing for it to be");
                continue;
            }
            if (r.Outputs.Count > 1) notes.Add($"recipe '{r.Name}' lists {r.Outputs.Count} outputs; an item's Recipe produces that " +
                $"item and nothing else, so only '{output}' was used");
            // The product is compared as a slug, so an output named differently from the item but
            // with the same slug still matches.
            var product = Slug(output);
            if (!knownProducts.Contains(product))
            {
                notes.Add($"recipe '{r.Name}' produces '{output}', which this mod does not define — a recipe " +
                    "is folded INTO the output item's own dec, so making a base-game item craftable would mean patching that item; the recipe was dropped");
                continue;
            }
            // The first recipe for an output wins.
            if (byItem.TryGetValue(product, out var kept))
            {
                notes.Add($"recipe '{r.Name}' also produces '{output}', which '{kept.Name}' already makes — an item carries exactly ONE Recipe, so the later one was dropped");
                continue;
            }
            // The recipe is stored before the workbench is checked. An item whose recipe names no
            // workbench still gets a Recipe element, but no station lists it.
            byItem[product] = r;

            if (string.IsNullOrWhiteSpace(r.Workbench))
            {
                notes.Add($"recipe '{r.Name}' names no workbench, so no station offers '{output}' and nothing in the game can craft it");
                continue;
            }
            // The workbench is slugged so it can be compared with building slugs.
            var station = Slug(r.Workbench);
            if (!stations.Contains(station))
            {
                // The station is assumed to be one of the game's own and is patched to offer the item.
                notes.Add($"recipe '{r.Name}' is crafted at '{r.Workbench}', which this mod does not define, so " +
                    $"'{station}' is assumed to be one of the game's own stations and is PATCHED to offer " +
                    $"'{output}' alongside whatever it already makes. ⚠ If no station by that name " +
                    "exists, the patch creates a station dec nothing spawns and the game logs one error.");
                // The list is created the first time a foreign station is seen, and later recipes
                // for the same station append to it.
                if (!foreign.TryGetValue(station, out var carried)) foreign[station] = carried = [];
                carried.Add(product);
                continue;
            }
            // Same pattern for pack stations, which EmitBuilding later reads to decide hasJobs and
            // write Craftables.
            if (!byStation.TryGetValue(station, out var bill)) byStation[station] = bill = [];
            bill.Add(product);
        }
        return new(byStation, byItem, foreign);
    }

    /// <summary>The pack's single Stations.xml patch file: one CraftingStationDec patch per
    /// non-pack station that has a bill offered to it, appending ONLY those new craftables.</summary>
    private static void WriteStationPatches(string decsDir, CraftingIndex crafting)
    {
        // No foreign craftables means no Stations.xml is written at all.
        if (crafting.ForeignCraftables.Count == 0) return;
        var sb = new StringBuilder("<Decs>\n");
        // Stations are sorted ordinally so the file is stable between runs, and each station's
        // items keep recipe order.
        foreach (var (station, items) in crafting.ForeignCraftables.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // mode="patch" with Craftables mode="append" adds to an existing station dec instead
            // of defining a new one.
            sb.Append($"    <CraftingStationDec decName=\"{station}\" mode=\"patch\">\n");
            sb.Append("        <Craftables mode=\"append\">\n");
            foreach (var item in items) sb.Append($"            <li>{item}</li>\n");
            sb.Append("        </Craftables>\n");
            sb.Append("    </CraftingStationDec>\n\n");
        }
        sb.Append("</Decs>\n");
        // The file is written in one call and replaces any Stations.xml already in the directory.
        File.WriteAllText(Path.Combine(decsDir, "Stations.xml"), sb.ToString());
    }

    /// <summary>An item's <c>Recipe</c> element — the part of an <c>ItemDec</c> that makes
    /// THIS item craftable.<br/>
    /// <c>Count</c> is only written above 1; ingredients that resolve to the same dec name
    /// are summed.</summary>
    private static void EmitInlineRecipe(StringBuilder sb, string itemSlug, string itemName, CraftingIndex crafting, List<string> notes)
    {
        // Items with no indexed recipe get no Recipe element.
        if (!crafting.ByItem.TryGetValue(itemSlug, out var r)) return;
        var (skill, stat) = CraftingSkillFor(r, itemName, notes);
        sb.Append("        <Recipe>\n");
        // Outputs[0] always exists here, because IndexCrafting only stores recipes with at least
        // one output. A quantity of 0 or 1 leaves Count unwritten, while 3 writes it.
        var count = Math.Max(1, RefQuantity(r.Outputs[0]));
        if (count > 1) sb.Append("            <Count>").Append(count).Append("</Count>\n");
        sb.Append("            <WorkAmount>").Append(Num(r.WorkAmount)).Append("</WorkAmount>\n");
        sb.Append($"            <CraftingSkill>{skill}</CraftingSkill>\n");
        sb.Append($"            <CraftingStat>{stat}</CraftingStat>\n");
        // Recipe research is written as a slug, the same way building research is.
        if (!string.IsNullOrWhiteSpace(r.ResearchRequired)) sb.Append($"            <RequiredResearch>{Slug(r.ResearchRequired)}</RequiredResearch>\n");

        // quantity sums amounts per slug, and order keeps the first-seen order so the output
        // follows the recipe's input list.
        var quantity = new Dictionary<string, int>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var raw in r.Inputs ?? [])
        {
            var name = RefName(raw);
            // Inputs whose names are blank are skipped without a note.
            if (string.IsNullOrWhiteSpace(name)) continue;
            var key = Slug(name);
            if (!quantity.ContainsKey(key)) order.Add(key);
            else notes.Add($"recipe '{r.Name}': ingredient '{name}' resolves to the same dec name as an " +
                $"earlier one ({key}); their quantities were summed — check this is what you meant");
            // Each input adds at least 1. Two inputs that slug to the same key with quantities 2
            // and 0 give a single element of 3, plus a note.
            quantity[key] = quantity.GetValueOrDefault(key) + Math.Max(1, RefQuantity(raw));
        }
        if (order.Count > 0)
        {
            sb.Append("            <Ingredients>\n");
            foreach (var key in order) sb.Append($"                <{key}>{quantity[key]}</{key}>\n");
            sb.Append("            </Ingredients>\n");
        }
        else notes.Add($"recipe '{r.Name}' lists no ingredients, so '{itemName}' can be crafted out of nothing");
        sb.Append("        </Recipe>\n");
        // The note is added after the Recipe element is closed, so it never affects the XML.
        if (!string.IsNullOrWhiteSpace(r.Description)) notes.Add($"recipe '{r.Name}': its description was dropped — the game builds a bill's label from the output item, and an item's Recipe has no description field");
    }

    /// <summary>Returns the crafting skill and stat the dec will name. A skill that is not one
    /// of <see cref="DispatchableCraftingSkills"/> (matched case-insensitively) is mapped to
    /// the first of them, and a note says so.</summary>
    private static (string Skill, string Stat) CraftingSkillFor(RecipeDef r, string itemName, List<string> notes)
    {
        // A null skill becomes an empty string, which matches no entry and so takes the fallback.
        var wanted = (r.SkillRequired ?? "").Trim();
        foreach (var (name, stat) in DispatchableCraftingSkills)
        {
            // Returns the table's own spelling, so "cooking" comes back in the casing stored in
            // DispatchableCraftingSkills.
            if (string.Equals(wanted, name, StringComparison.OrdinalIgnoreCase)) return (name, stat);
        }
        notes.Add($"recipe '{r.Name}': crafting skill " + (wanted.Length == 0 ? "was not set" : $"'{wanted}' is not one the game dispatches on") +
            $" — mapped to Mechanics so a colonist will actually work the bill. Only Mechanics, Cooking and Tailoring have a task worker; anything else leaves '{itemName}' listed at the station and never crafted.");
        // The fallback is always the first entry of the table.
        return DispatchableCraftingSkills[0];
    }

    // ------------------------------------------------------------------ helpers

    private static string Things(int? n) => n is { } ? $"{n} item{(n == 1 ? "" : "s")}/building{(n == 1 ? "" : "s")}" : "every item/building";

    /// <summary>Dec names are flat IDs the game looks up by string, so two definitions that
    /// slug to the same name collide. Every emitted file is scanned and each repeated dec
    /// name gets a note.</summary>
    private static void CheckDecNameCollisions(string decsDir, List<string> notes)
    {
        // Maps each dec name to the first file and element seen with it, and later uses are
        // reported against that entry.
        var owner = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every .xml file in the directory is scanned, including Stations.xml when it was written.
        foreach (var file in Directory.GetFiles(decsDir, "*.xml"))
        {
            var def = Path.GetFileNameWithoutExtension(file);
            // The pattern matches only when decName is the first attribute, after a single space
            // following the element name.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"<(\w+) decName=""([^""]+)"""))
            {
                var key = m.Groups[2].Value;
                // Identifies an occurrence by file name and element, for example "Items
                // (ItemDec)".
                var id = def + " (" + m.Groups[1].Value + ")";
                if (owner.TryGetValue(key, out var first)) notes.Add($"dec name '{key}' is used twice — by {first} and {id}. One overwrites the " +
                    "other in the game; rename one of the definitions.");
                else owner[key] = id;
            }
        }
    }

    // ------------------------------------------------------------------ sounds

    /// <summary>A <b>sound effect</b>, emitted as a <c>SoundDec</c>.<br/>
    /// A sound none of whose clips resolve to a shipped file is not emitted; pitch, volume,
    /// distance and unit size are only written where they differ from the defaults.</summary>
    private static void EmitSound(StringBuilder sb, SoundDef s, int idx, AssetLane lane, List<string> notes)
    {
        // Only clips for which AudioRef returns a value are kept, in the order they were given.
        var clips = new List<string>();
        foreach (var raw in s.Clips ?? [])
        {
            var material = lane.AudioRef(raw);
            if (material != null) clips.Add(material);
        }
        // With no usable clip, nothing at all is appended for the sound.
        if (clips.Count == 0)
        {
            notes.Add($"sound '{s.Name}' was not emitted — none of its clips resolved to a .wav or .ogg the mod ships, and the game logs an error for a sound with no clips");
            return;
        }
        sb.Append($"    <SoundDec decName=\"{Slug(s.Name)}\">\n");
        sb.Append("        <Clips>\n");
        foreach (var c in clips) sb.Append($"            <li>{c}</li>\n");
        sb.Append("        </Clips>\n");
        // Pitch is written when either bound differs from 1.0, and both bounds are written
        // together.
        if (s.PitchMin != 1.0 || s.PitchMax != 1.0) { sb.Append("        <Pitch>\n"); sb.Append("            <Min>").Append(Num(s.PitchMin)).Append("</Min>\n"); sb.Append("            <Max>").Append(Num(s.PitchMax)).Append("</Max>\n"); sb.Append("        </Pitch>\n"); }
        if (s.Volume != 1.0) sb.Append("        <Volume>").Append(Num(s.Volume)).Append("</Volume>\n");
        // MaxDistance is left out at 500 and UnitSize at 10.0, the values treated as defaults
        // here.
        if (s.MaxDistance != 500) sb.Append("        <MaxDistance>").Append(Num(s.MaxDistance)).Append("</MaxDistance>\n");
        if (s.UnitSize != 10.0) sb.Append("        <UnitSize>").Append(Num(s.UnitSize)).Append("</UnitSize>\n");
        if (s.DisableAttenuation) sb.Append("        <DisableAttenuation>true</DisableAttenuation>\n");
        sb.Append("    </SoundDec>\n\n");
        // The note fires only when exactly one clip was given and it resolved. Three given with
        // one resolving adds no note.
        if (clips.Count == 1 && (s.Clips?.Count ?? 0) == 1) notes.Add($"sound '{s.Name}' ships one clip, so it plays identically every time — the game varies a sound by picking between several, which is why eleven of its twenty carry more than one");
    }
}
