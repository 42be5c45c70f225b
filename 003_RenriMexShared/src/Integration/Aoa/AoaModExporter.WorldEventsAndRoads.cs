using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter : IModExporter
{
    // A world event brings one or more agent groups. A group with a Visit plan arrives, visits and
    // leaves; a group without one is written with the defend-area orders and holds the area.
    private static void EmitWorldEvent(StringBuilder sb, WorldEventDef e, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(e.Name) ? $"WorldEvent{idx}" : e.Name;

        // A null list and a list of only blank groups are handled the same way: nothing is
        // written.
        var workers = (e.Visitors ?? new List<WorldEventVisitorsDef>())
            .Where(v => !string.IsNullOrWhiteSpace(v.Group)).ToList();
        if (workers.Count == 0)
        {
            notes.Add($"world event '{name}' has no group to bring and was not emitted — an event with no " +
                      "worker still fires and still announces itself, and then nothing happens.");
            return;
        }

        var earliest = Math.Clamp(e.EarliestStartTime, 0, 23);
        var latest = Math.Clamp(e.LatestStartTime, 0, 23);
        // Clamped first, then swapped, so the note reports the authored hours while the emitted
        // window uses the clamped ones. Example: 30 and 5 clamp to 23 and 5, then swap to 5..23.
        if (latest < earliest) { notes.Add($"world event '{name}' could start between {e.EarliestStartTime}:00 and " +
                      $"{e.LatestStartTime}:00, which is not a window. Swapped."); (earliest, latest) = (latest, earliest); }

        if (!string.IsNullOrWhiteSpace(e.Category) &&
            !(bundle.WorldEventCategories ?? new List<WorldEventCategoryDef>()).Any(c => Slug(c.Name) == Slug(e.Category)))
            notes.Add($"world event '{name}' is in category '{e.Category}', which this mod does not define. " +
                      "Fine if it is the game's 'Visitors'; a typo fails the dec at load.");
        if (!string.IsNullOrWhiteSpace(e.Severity) &&
            !(bundle.EventSeverities ?? new List<EventSeverityDef>()).Any(s => Slug(s.Name) == Slug(e.Severity)))
            notes.Add($"world event '{name}' has severity '{e.Severity}', which this mod does not define. " +
                      "Fine if it is one of the game's four; a typo fails the dec at load.");

        sb.Append($"    <WorldEventDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(e.Label) ? name : e.Label)}</Label>\n");
        if (!string.IsNullOrWhiteSpace(e.Description))
            sb.Append($"        <Description>{Esc(e.Description)}</Description>\n");
        if (!string.IsNullOrWhiteSpace(e.Category))
            sb.Append($"        <Category>{Slug(e.Category)}</Category>\n");
        sb.Append($"        <EarliestStartTime>{earliest}</EarliestStartTime>\n");
        sb.Append($"        <LatestStartTime>{latest}</LatestStartTime>\n");
        if (!string.IsNullOrWhiteSpace(e.NotificationIcon))
            sb.Append($"        <NotificationIcon>{Esc(lane.IconRef(e.NotificationIcon, "UI/Notifications/Visitors"))}</NotificationIcon>\n");
        if (!string.IsNullOrWhiteSpace(e.Severity))
            sb.Append($"        <Severity>{Slug(e.Severity)}</Severity>\n");
        sb.Append($"        <Workers>\n");
        foreach (var v in workers)
        {
            // Matched by slug, so a group spelled with different case or spacing than the mod's
            // own still counts as shipped; the same slug is what gets written below.
            if (!ModAgentGroups(bundle).Contains(Slug(v.Group)))
                notes.Add($"world event '{name}': agent group '{v.Group}' is not one this mod ships. Fine if it " +
                          "is the game's; a typo brings nobody and says nothing.");

            sb.Append($"            <li class=\"WorldEventWorker_Visitors\">\n");
            sb.Append($"                <GroupDec>{Slug(v.Group)}</GroupDec>\n");
            if (v.Visit != null)
            {
                sb.Append($"                <Orders class=\"{VisitOrders}\">\n");
                EmitVisitOrders(sb, v.Visit, "                    ", $"world event '{name}'", notes);
                sb.Append($"                </Orders>\n");
            }
            else
            {
                sb.Append($"                <Orders class=\"{AuthorableOrders}\">\n");
                sb.Append($"                    <Patrol>\n                        <Walk>{(v.PatrolOnFoot ? "true" : "false")}</Walk>\n                    </Patrol>\n");
                sb.Append($"                    <Attack>\n                        <DefendArea>{(v.DefendArea ? "true" : "false")}</DefendArea>\n");
                if (v.Perimeter > 0) sb.Append($"                        <Perimeter>{v.Perimeter}</Perimeter>\n");
                sb.Append($"                    </Attack>\n");
                sb.Append($"                </Orders>\n");
            }
            sb.Append($"            </li>\n");
        }
        sb.Append($"        </Workers>\n    </WorldEventDec>\n\n");

        // Counted once over the kept workers, so one event can produce both notes: one for
        // visiting groups and one for groups that hold the area.
        var visiting = workers.Count(x => x.Visit != null);
        if (visiting > 0)
            notes.Add($"world event '{name}': {visiting} group(s) spawn under {VisitOrders} — they arrive, " +
                      "walk to what interests them, wait, and LEAVE, like the game's own scavengers. " +
                      "⚠ Unproven in play: only a launch shows them actually leaving.");
        if (visiting < workers.Count)
            notes.Add($"world event '{name}': {workers.Count - visiting} group(s) spawn under {AuthorableOrders} — " +
                      "they arrive and HOLD the area. These do not leave. Give the " +
                      $"group a Visit plan if you meant visitors rather than a garrison.");
    }

    // MentalState. One concrete worker exists, so a mod picks WHICH mental STATE it is but not WHAT it
    // does to a colonist. The note says so, because "write a breakdown" turning into "write a colonist
    // who runs to the front door" is a surprise the author could not have seen coming.
    private static void EmitMentalState(StringBuilder sb, MentalStateDef m, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(m.Name) ? $"MentalState{idx}" : m.Name;

        // min is floored at zero and max at min, so an inverted range becomes a zero-width one.
        // Example: 4 to 2 hours is emitted as 4 to 4.
        double min = Math.Max(0, m.MinHours), max = Math.Max(min, m.MaxHours);
        // Compares the raw values, so a negative minimum alone is clamped without a note.
        if (m.MaxHours < m.MinHours) notes.Add($"mental state '{name}' lasts {Num(m.MinHours)} to {Num(m.MaxHours)} hours, which is " +
                      $"inverted. Raised to match the minimum.");

        notes.Add($"mental state '{name}' uses MentalStateWorkerFlee, because it is the ONLY concrete mental " +
                  "state worker the game compiles. A mod can change the label and the duration; it cannot change " +
                  "what the colonist does.");

        sb.Append($"    <MentalStateDec decName=\"{Slug(name)}\">\n");
        // Falls back to the lowercased name for the label, while decName uses the slug of the
        // original name.
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(m.Label) ? name.ToLowerInvariant() : m.Label)}</Label>\n");
        sb.Append($"        <DurationHours>\n");
        sb.Append($"            <Min>{Num(min)}</Min>\n            <Max>{Num(max)}</Max>\n");
        sb.Append($"        </DurationHours>\n");
        sb.Append($"        <Worker class=\"MentalStateWorkerFlee\"/>\n");
        sb.Append($"    </MentalStateDec>\n\n");
    }

    // One NAMED behaviour tree, written node by node.
    private static void EmitBehaviorTree(StringBuilder sb, BehaviorTreeDef t, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(t.Name) ? $"BehaviorTree{idx}" : t.Name;

        var nodes = (t.Nodes ?? new List<BehaviorNodeDef>()).Where(n => !string.IsNullOrWhiteSpace(n.Node)).ToList();
        if (nodes.Count == 0) { notes.Add($"behaviour tree '{name}' has no nodes and was not emitted — an agent running an " +
                      "empty tree decides nothing and stands still."); return; }

        var scope = new BehaviorTreeScope { notes = notes, name = name, bundle = bundle, body = new StringBuilder() };
        int i = 0;
        foreach (var n in nodes)
        {
            // The index in the path counts only nodes that passed the blank filter, so a blank
            // first entry makes the next node "[0]". Written into a separate buffer so nothing
            // reaches the output until at least one node is known to survive.
            EmitBehaviorNode(n, "            ", $"{name}[{i++}]", ref scope);
        }

        // written is counted by EmitBehaviorNode and can stay below nodes.Count when it rejects
        // nodes; only a total of zero stops the tree.
        if (scope.written == 0) { notes.Add($"behaviour tree '{name}' had {nodes.Count} node(s) and none of them " +
                      "survived, so it was not emitted — a tree with an empty node list makes no decisions at all."); return; }

        // That no node is an Idle is noted rather than repaired, because a tree that never reaches the
        // Idle state is a real defect the mod should fix in its own file, where it can see it.
        if (!nodes.Any(n => string.Equals(ResolveDecisionNode(n.Node), "Idle", StringComparison.Ordinal)))
            notes.Add($"behaviour tree '{name}' does not end in an Idle node. All four trees the game ships do — " +
                      "nodes are tried in priority order, so a tree where nothing matches leaves the agent with no " +
                      "decision at all.");

        sb.Append($"    <BehaviorTreeDec decName=\"{Slug(name)}\">\n        <Nodes>\n");
        // The buffer is appended only after both the empty checks, so a rejected tree leaves no
        // partial dec behind.
        sb.Append(scope.body);
        sb.Append($"        </Nodes>\n    </BehaviorTreeDec>\n\n");
    }

    // One NAMED terrain atlas. The record is only a name and the folder to walk for edge meshes;
    // everything else the atlas knows comes from the meshes themselves.
    private static void EmitTerrainAtlas(StringBuilder sb, TerrainAtlasDef t, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(t.Name) ? $"TerrainAtlas{idx}" : t.Name;
        // Surrounding spaces and leading or trailing slashes are removed, so " /Models/Edges/ " is
        // written as "Models/Edges"; a value of only slashes or spaces counts as no folder.
        var folder = (t.ModelsFolder ?? "").Trim().Trim('/');

        if (folder.Length == 0)
        {
            notes.Add($"terrain atlas '{name}' names no models folder, so its terrains get flat tiles with " +
                      "no edge meshes — the same shape as the game's own 'Artificial' atlas.");
            // A self-closing dec with no folder, not a skipped one, because an atlas without edge
            // meshes is still usable.
            sb.Append($"    <TerrainAtlasDec decName=\"{Slug(name)}\"/>\n\n");
            return;
        }

        notes.Add($"terrain atlas '{name}' scans '{folder}' for edge meshes at load. ⚠ The game sorts them by " +
                  "FILENAME — a name must contain _fourAdjacent_/_threeAdjacent_/_twoAdjacentCorner_/" +
                  "_twoAdjacentStraight_/_oneAdjacent_ (plus an optional _*Diagonal_ part) or it silently " +
                  "counts as the no-adjacent case. A folder that does not exist is a warning in the log, not " +
                  "an error, so an empty atlas looks exactly like a working one.");

        sb.Append($"    <TerrainAtlasDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <AtlasModelsFolder>{Esc(folder)}</AtlasModelsFolder>\n");
        sb.Append($"    </TerrainAtlasDec>\n\n");
    }

    // One NAMED parcel tag. Almost nothing: the dec is a name, because the tag only comes alive when a
    // FILE references it.
    private static void EmitParcelTag(StringBuilder sb, ParcelTagDef p, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(p.Name) ? $"ParcelTag{idx}" : p.Name;

        notes.Add($"parcel tag '{name}' is defined. A tag only does something once a parcel FILE carries it" +
                  " — parcels are not definitions, so this export cannot check that and does not try.");
        sb.Append($"    <ParcelTagDec decName=\"{Slug(name)}\"/>\n\n");
    }

    // One NAMED road surface. Lane width and lane count are raised to at least one.
    private static void EmitRoadSurface(StringBuilder sb, RoadSurfaceDef r, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(r.Name) ? $"RoadSurface{idx}" : r.Name;

        if (string.IsNullOrWhiteSpace(r.Terrain))
        { notes.Add($"road surface '{name}' names no terrain and was not emitted — a road is paved WITH a terrain, " +
                      "and the field is a dec reference the game resolves at load."); return; }
        var terrains = new RoadSurfaceScope { bundle = bundle, notes = notes, name = name };
        CheckRoadTerrain(r.Terrain, "roadway", ref terrains);

        // Both are floored at one; median and sidewalk widths below are floored at zero instead,
        // since a road may have neither.
        var lw = Math.Max(1, r.LaneWidth); var lanes = Math.Max(1, r.Lanes);
        if (r.LaneWidth < 1 || r.Lanes < 1)
            notes.Add($"road surface '{name}' had lane width {r.LaneWidth} and {r.Lanes} lane(s), raised to" +
                      $" {lw}/{lanes} — a road narrower than one tile is not a road.");

        sb.Append($"    <RoadSurfaceDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Terrain>{Slug(r.Terrain)}</Terrain>\n");
        sb.Append($"        <LaneWidth>{lw}</LaneWidth>\n");
        sb.Append($"        <Lanes>{lanes}</Lanes>\n");
        sb.Append($"        <OneWay>{(r.OneWay ? "true" : "false")}</OneWay>\n");
        sb.Append($"        <MedianWidth>{Math.Max(0, r.MedianWidth)}</MedianWidth>\n");
        // SIDEWALKS — the authored width of the pavement strip and the terrain it is laid with.
        sb.Append($"        <SidewalkWidth>{Math.Max(0, r.SidewalkWidth)}</SidewalkWidth>\n");
        // The width is always written, but the sidewalk terrain is checked and written only when
        // named.
        if (!string.IsNullOrWhiteSpace(r.SidewalkType))
        {
            CheckRoadTerrain(r.SidewalkType, "sidewalk", ref terrains);
            sb.Append($"        <SidewalkType>{Slug(r.SidewalkType)}</SidewalkType>\n");
        }
        else if (r.SidewalkWidth > 0)
            notes.Add($"road surface '{name}' reserves {r.SidewalkWidth} tile(s) of pavement but names no " +
                      "sidewalk terrain, so the strip is laid with whatever the map already had there.");
        sb.Append($"    </RoadSurfaceDec>\n\n");
    }

    // One NAMED road layout — the recipe the planner cuts a map's roads from.
    private static void EmitRoadLayout(StringBuilder sb, RoadLayoutDef r, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(r.Name) ? $"RoadLayout{idx}" : r.Name;

        // Style is a compiled enum, not a reference — an unknown name fails the dec, it does not fall
        // back. Checked against the game's five.
        var style = (r.Style ?? "").Trim();
        // Matched ignoring case but emitted as the canonical spelling from RoadStyles, so the enum
        // value written always parses.
        var matched = RoadStyles.FirstOrDefault(s => string.Equals(s, style, StringComparison.OrdinalIgnoreCase));
        if (matched == null)
        { notes.Add($"road layout '{name}' has style '{r.Style}', which is not one of the game's five " +
                      $"({string.Join(", ", RoadStyles)}), and was not emitted — the style is a compiled enum, " +
                      "so an unknown name fails the dec at load rather than falling back."); return; }

        // An inverted range is raised to match its minimum.
        var mnMin = Math.Max(0, r.MinBorderMargin); var mnMax = Math.Max(mnMin, r.MaxBorderMargin);
        // Each maximum is floored at its own clamped minimum, so margin 5..3 becomes 5..5 and
        // spacing 2..8 stays 2..8.
        var spMin = Math.Max(0, r.MinSpacing);      var spMax = Math.Max(spMin, r.MaxSpacing);
        // One note covers either range; the authored values are not repeated in it.
        if (r.MaxBorderMargin < r.MinBorderMargin || r.MaxSpacing < r.MinSpacing)
            notes.Add($"road layout '{name}' had an inverted range and it was raised to match its minimum — " +
                      "an inverted range is read as a range, not as an error.");

        sb.Append($"    <RoadLayoutDec decName=\"{Slug(name)}\">\n");
        if (!string.IsNullOrWhiteSpace(r.Label))
            sb.Append($"        <Label>{Esc(r.Label)}</Label>\n");
        sb.Append($"        <Style>{matched}</Style>\n");
        sb.Append($"        <MinBorderMargin>{mnMin}</MinBorderMargin>\n");
        sb.Append($"        <MaxBorderMargin>{mnMax}</MaxBorderMargin>\n");
        sb.Append($"        <MinSpacing>{spMin}</MinSpacing>\n");
        sb.Append($"        <MaxSpacing>{spMax}</MaxSpacing>\n");
        sb.Append($"    </RoadLayoutDec>\n\n");
    }

    // One parcel's road CONTRIBUTION — a surface and a layout, both dec references, both of which must
    // resolve when the MAP loads, not when this file does.
    private static void EmitMapRoad(StringBuilder sb, MapRoadDef r, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(r.Name) ? $"MapRoad{idx}" : r.Name;

        // When both are missing the note names only the surface, since it is tested first.
        if (string.IsNullOrWhiteSpace(r.RoadSurface) || string.IsNullOrWhiteSpace(r.Layout))
        { notes.Add($"map road '{name}' is missing its " + (string.IsNullOrWhiteSpace(r.RoadSurface) ? "surface" : "layout") +
                      " and was not emitted — a road is a surface AND a layout, and both are dec references."); return; }

        // Warn rather than repair: a miss is fatal to the CONSUMING map, not to this file, and is the
        // game's own layout or surface more often than this mod's.
        if (!(bundle.RoadSurfaces ?? new List<RoadSurfaceDef>()).Any(x => Slug(x.Name) == Slug(r.RoadSurface)))
            notes.Add($"map road '{name}': surface '{r.RoadSurface}' is not one this mod ships — fine if it is " +
                      "the game's (Sidewalk, SmallRoadway, SmallHighway, LargeHighway), fatal if it is a typo.");
        // Both references are checked by slug, the same form written below, so a case or spacing
        // difference does not raise a false warning.
        if (!(bundle.RoadLayouts ?? new List<RoadLayoutDef>()).Any(x => Slug(x.Name) == Slug(r.Layout)))
            notes.Add($"map road '{name}': layout '{r.Layout}' is not one this mod ships — fine if it is the " +
                      "game's, fatal if it is a typo.");

        sb.Append($"    <MapRoadDec decName=\"{Slug(name)}\">\n");
        if (!string.IsNullOrWhiteSpace(r.Label))
            sb.Append($"        <Label>{Esc(r.Label)}</Label>\n");
        sb.Append($"        <RoadSurface>{Slug(r.RoadSurface)}</RoadSurface>\n");
        sb.Append($"        <Layout>{Slug(r.Layout)}</Layout>\n");
        sb.Append($"    </MapRoadDec>\n\n");
    }

    // One probable, weighted group set.
    private static void EmitSpawnTable(StringBuilder sb, SpawnTableDef t, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(t.Name) ? $"SpawnTable{idx}" : t.Name;

        // Filter as we go: empty sets, sets that can never be picked and groups whose orders cannot be
        // written are dropped with a note, and a set left with no group is dropped too.
        var sets = new List<SpawnSetDef>();
        foreach (var set in t.Sets ?? new List<SpawnSetDef>())
        {
            var groups = (set.Groups ?? new List<SpawnGroupDef>()).Where(g => !string.IsNullOrWhiteSpace(g.Group)).ToList();
            if (groups.Count == 0) { notes.Add($"spawn table '{name}': a set names no agent group and was dropped — " +
                      "an empty set still takes its share of the roll and then spawns nothing."); continue; }
            // Checked after the empty-group test, so a set that is both empty and zero-weight
            // produces only the "names no agent group" note. A negative probability is treated the
            // same as zero.
            if (set.Probability <= 0) { notes.Add($"spawn table '{name}': a set has probability " +
                      $"{Num(set.Probability)} and was dropped — it can never be picked."); continue; }

            var kept = new List<SpawnGroupDef>();
            foreach (var g in groups)
            {
                var orders = (g.Orders ?? "").Trim();
                // Case-insensitive match against the known class names, so "visitorders" and
                // "VisitOrders" both resolve; an empty or whitespace Orders matches nothing and
                // the group is dropped.
                var matched = GroupOrderClasses.FirstOrDefault(c => string.Equals(c, orders, StringComparison.OrdinalIgnoreCase));
                if (matched == null)
                { notes.Add($"spawn table '{name}': group '{g.Group}' asks for orders '{g.Orders}', which is " +
                          $"not a class the game ships ({string.Join(", ", GroupOrderClasses)}). Dropped — " +
                          "an unknown class name is not a fallback, it fails the dec at load."); continue; }
                // Compared with == rather than ignoring case, which holds because matched is the
                // exact string taken from GroupOrderClasses, not the author's text.
                if (matched == VisitOrders && g.Visit == null)
                { notes.Add($"spawn table '{name}': group '{g.Group}' asks for '{matched}' but carries no Visit " +
                          "plan. That class is five reference fields; emitted bare, the worker is built with nulls and " +
                          "the group arrives and stands still. Dropped — set Visit to say what they walk to, " +
                          "how long they wait, and how they leave."); continue; }
                // These are real game classes, but they cannot be written from a definition at all. They
                // are dropped with that reason, not listed among "not a class the game ships", which would
                // send an author looking for a spelling slip that is not there.
                if (matched != AuthorableOrders && matched != VisitOrders)
                { notes.Add($"spawn table '{name}': group '{g.Group}' asks for '{matched}', which is a real class " +
                          "but cannot be written from a definition — it takes a LIST of sub-goal objects, each with " +
                          "its own class attribute and fields. Dropped rather than emitted empty: an orders block " +
                          $"with no sub-goals spawns a group that stands still. Use {AuthorableOrders} or {VisitOrders}."); continue; }
                // Not checked against the game: a group this mod does not ship is only noted, since it may
                // well be one of the game's own.
                if (!ModAgentGroups(bundle).Contains(Slug(g.Group)))
                    notes.Add($"spawn table '{name}': agent group '{g.Group}' is not one this mod ships. Fine if " +
                              "it is the game's (RaidersLow, WanderingScavengers); a typo spawns nothing and says nothing. " +
                              "★ This mod's own groups are named '<character>Band' — " +
                              (ModAgentGroups(bundle).Count == 0
                                  ? "and it defines none, because a group needs a character whose faction this mod also defines."
                                  : "it defines: " + string.Join(", ", ModAgentGroups(bundle)) + "."));
                // Rebuilt rather than reused: Orders is replaced by the canonical spelling from
                // GroupOrderClasses, so the emitted class attribute always matches the game's
                // casing even when the author typed it differently, and Perimeter is floored at
                // zero. Visit is kept only for VisitOrders, so it is non-null exactly
                // when Orders is VisitOrders.
                kept.Add(new SpawnGroupDef { Group = g.Group, Orders = matched,
                    PatrolOnFoot = g.PatrolOnFoot, DefendArea = g.DefendArea, Perimeter = Math.Max(0, g.Perimeter),
                    Visit = matched == VisitOrders ? g.Visit : null });
            }
            // Every group in this set was dropped and each already has its own note, so the set
            // goes silently.
            if (kept.Count == 0) continue;
            sets.Add(new SpawnSetDef { Probability = set.Probability, Groups = kept });
        }

        // Only reached when every set was empty, unpickable or lost all its groups; each of those
        // already left a note, so this one names the table itself.
        if (sets.Count == 0) { notes.Add($"spawn table '{name}' has no usable set and was not emitted — a table " +
                      "with nothing in it is selected like any other and then spawns nobody."); return; }

        sb.Append($"    <AgentGroupSpawnTableDec decName=\"{Slug(name)}\">\n        <GroupSets>\n");
        foreach (var st in sets)
        {
            sb.Append($"            <li>\n");
            // Written from the authored value unchanged; probabilities are not normalised, so sets
            // of 2 and 1 are emitted as 2 and 1, not as 0.667 and 0.333.
            sb.Append($"                <Probability>").Append(Num(st.Probability)).Append($"</Probability>\n");
            sb.Append($"                <SpawnGroups>\n");
            foreach (var g in st.Groups)
            {
                sb.Append($"                    <li>\n");
                sb.Append($"                        <GroupDec>{Slug(g.Group)}</GroupDec>\n");
                sb.Append($"                        <Orders class=\"{g.Orders}\">\n");
                // Branches on Visit, not on Orders: only VisitOrders groups keep a Visit plan past
                // the filters above, so a non-null Visit here means the class attribute already
                // says VisitOrders and the patrol/attack fields would not belong.
                if (g.Visit != null)
                {
                    EmitVisitOrders(sb, g.Visit, "                            ", $"spawn table '{name}' group '{g.Group}'", notes);
                }
                else
                {
                    var gIndent = "                            ";
                    sb.Append($"{gIndent}<Patrol>\n                                <Walk>{(g.PatrolOnFoot ? "true" : "false")}</Walk>\n" +
                              $"{gIndent}</Patrol>\n");
                    sb.Append($"{gIndent}<Attack>\n                                <DefendArea>{(g.DefendArea ? "true" : "false")}</DefendArea>\n");
                    if (g.Perimeter > 0) sb.Append($"{gIndent}    <Perimeter>{g.Perimeter}</Perimeter>\n");
                    sb.Append($"{gIndent}</Attack>\n");
                }
                sb.Append($"                        </Orders>\n");
                sb.Append($"                    </li>\n");
            }
            sb.Append($"                </SpawnGroups>\n            </li>\n");
        }
        sb.Append($"        </GroupSets>\n    </AgentGroupSpawnTableDec>\n\n");
    }
}
