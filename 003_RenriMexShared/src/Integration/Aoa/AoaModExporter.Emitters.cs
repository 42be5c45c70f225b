/*
 * Turns each definition from a DefinitionBundle into one XML dec element appended to a shared
 * StringBuilder, with one emitter per kind: destinations, apparel styles, display tools, skill
 * preferences, name lists, bodies, skills, traits, mood effects, mood conditions and stats. Every
 * emitter takes the output builder and a notes list. Most of them check the definition before
 * writing and add a readable note for each problem found. Depending on the problem, the emitter
 * corrects the value, emits it as given, or returns before anything is appended. Apparel styles
 * and bodies are rendered into a scratch builder and copied over only once complete, so a late
 * rejection leaves the output untouched. Names go through Slug for decName attributes and
 * references, and free text goes through Esc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenriMex.Shared.Contracts;
using static RenriMex.Shared.Contracts.DefinitionBundle;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter
{
    /// <summary>
    /// Writes one DestinationDec, or nothing when the destination has no usable parcel. idx
    /// supplies the fallback name and, when it is 0, triggers the one-time note about added
    /// destinations. bundle is consulted only to tell roads, parcel tags and spawn tables this mod
    /// ships from ones it does not.
    /// </summary>
    private static void EmitDestination(StringBuilder sb, DestinationDef d, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(d.Name) ? $"Destination{idx}" : d.Name;
        // Compares slugged names on both sides, so a tag matches whenever the two spellings slug
        // alike. A null ParcelTags list makes every tag unknown.
        bool KnownParcel(string tag) => (bundle.ParcelTags ?? new()).Any(p => Slug(p.Name) == Slug(tag));

        // A destination with no parcels generates an empty site.
        var fixedParcels = (d.FixedParcels ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        // Only entries with a positive weight count, because a random parcel weighted 0 or below
        // can never be drawn; a map holding only {"Farm": 0} still counts as no parcels.
        var randomParcels = (d.RandomParcels ?? new Dictionary<string, double>()).Count(kv => kv.Value > 0);
        // This check runs before anything is appended, so a rejected destination leaves sb
        // untouched.
        if (fixedParcels.Count == 0 && randomParcels == 0)
        {
            notes.Add($"destination '{name}' names no parcel, fixed or random, and was not emitted — the " +
                       "player would travel to it and arrive at empty ground.");
            return;
        }

        sb.Append($"    <DestinationDec decName=\"{Slug(name)}\">\n");
        // Label falls back to the lowercased name: a destination named Quarry with no label is
        // written with the label quarry.
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(d.Label) ? name.ToLowerInvariant() : d.Label)}</Label>\n");
        if (!string.IsNullOrWhiteSpace(d.Description)) sb.Append($"        <Description>{Esc(d.Description)}</Description>\n");
        Sentence(sb, "LootDescription", d.LootDescription);
        Sentence(sb, "EnemiesDescription", d.EnemiesDescription);

        // A road this mod does not ship is more often the game's own than a typo, so this is a note and
        // not a failure.
        foreach (var kv in (d.PrimaryRoads ?? new()).Concat(d.SecondaryRoads ?? new()))
            if (kv.Value > 0 && !(bundle.MapRoads ?? new()).Any(x => Slug(x.Name) == Slug(kv.Key)))
                notes.Add($"destination '{name}': road '{kv.Key}' is not one this mod ships — fine if it is the " +
                           "game's (BasicSidewalk, SmallHighway, CityGrid…), fatal if it is a typo.");

        // WeightedDecMap writes the element into sb, and its result is treated here as the count
        // of entries kept. Both road maps are written, but only an empty primary map draws a note.
        var primary = WeightedDecMap(sb, "PrimaryRoads", d.PrimaryRoads, "        ",
            $"destination '{name}'", "road", notes);
        WeightedDecMap(sb, "SecondaryRoads", d.SecondaryRoads, "        ", $"destination '{name}'", "road", notes);
        if (primary == 0)
            notes.Add($"destination '{name}' has no primary road. The shipped destinations all inherit one, so the " +
                       "site generates without a trunk road through it rather than failing.");

        // The FixedParcels element is written only when at least one non-blank tag survives the
        // filter. Each tag is slugged, and an unknown tag is still written after its note.
        if (fixedParcels.Count > 0)
        {
            sb.Append("        <FixedParcels>\n");
            foreach (var t in fixedParcels)
            {
                // A parcel nothing provides leaves that part of the site empty.
                if (!KnownParcel(t))
                    notes.Add($"destination '{name}': parcel tag '{t}' is not one this mod ships. Fine if it is " +
                               "the game's; otherwise the site asks for a parcel nothing provides.");
                sb.Append($"            <li>{Slug(t)}</li>\n");
            }
            sb.Append("        </FixedParcels>\n");
        }
        // Unknown random tags are reported here in a separate pass because WeightedDecMap does the
        // writing. Entries weighted 0 or below are skipped by this check.
        foreach (var kv in d.RandomParcels ?? new())
            if (kv.Value > 0 && !KnownParcel(kv.Key))
                notes.Add($"destination '{name}': random parcel tag '{kv.Key}' is not one this mod ships.");

        var random = WeightedDecMap(sb, "RandomParcels", d.RandomParcels, "        ",
            $"destination '{name}'", "parcel tag", notes);
        // Negative draw counts become 0 first. With two weighted random entries and
        // MaxRandomParcels set to -3, drawn goes to 0, is then raised to 1 and a note is added.
        // With no random entries, 0 is written as is.
        var drawn = Math.Max(0, d.MaxRandomParcels);
        if (random > 0 && drawn == 0)
        {
            // A list drawn from at most zero times is never read, so the draw count is raised to one.
            notes.Add($"destination '{name}' lists {random} random parcel(s) but draws at most 0 — the list is " +
                       $"never read. MaxRandomParcels raised to 1 so the entries mean something.");
            drawn = 1;
        }
        sb.Append($"        <MaxRandomParcels>{drawn}</MaxRandomParcels>\n");

        // A spawn table is only written when one is named; a probability without a table rolls nothing.
        if (!string.IsNullOrWhiteSpace(d.RandomParcelSpawnTable))
        {
            // ByName builds the predicate that matches a spawn table by name. A table the bundle
            // lacks is only noted, because it may be one of the game's own.
            if (!(bundle.SpawnTables ?? new()).Any(ByName(d.RandomParcelSpawnTable)))
                notes.Add($"destination '{name}': spawn table '{d.RandomParcelSpawnTable}' is not one this mod " +
                           "ships. Fine if it is the game's RandomParcelSpawns; a typo means nothing spawns.");
            // The written probability is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0. The
            // note quotes the original value, and a clamped 0 is still emitted.
            var p = Math.Clamp(d.RandomParcelSpawnProbability, 0, 1);
            if (p <= 0)
                notes.Add($"destination '{name}' names a spawn table but its probability is " +
                           $"{Num(d.RandomParcelSpawnProbability)}, so the table is never rolled. Emitted as " +
                           "given — an unpopulated site may be the intent.");
            sb.Append($"        <RandomParcelSpawnTable>{Slug(d.RandomParcelSpawnTable)}</RandomParcelSpawnTable>\n");
            sb.Append($"        <RandomParcelSpawnProbability>{Num(p)}</RandomParcelSpawnProbability>\n");
        }
        else if (d.RandomParcelSpawnProbability > 0)
        {
            // Without a table the probability is dropped and only noted. A probability of 0 or
            // less with no table passes silently.
            notes.Add($"destination '{name}' sets a spawn probability of {Num(d.RandomParcelSpawnProbability)} " +
                       "but names no spawn table, so nothing is rolled. The probability was not emitted.");
        }

        sb.Append("    </DestinationDec>\n\n");
        // Counts every destination in the bundle, including any rejected above, and reports only
        // when the destination at index 0 reaches this point. With 3 added, 7.0 / 10 prints as
        // 70%, so each vanilla destination is picked 70% as often as before.
        var added = (bundle.Destinations ?? new()).Count;
        if (idx == 0 && added > 0)
            notes.Add($"this mod adds {added} destination(s) to the 7 the game ships. ⚠ Destinations are picked " +
                       $"UNWEIGHTED, so each vanilla one becomes proportionally rarer — with " +
                       $"{added} added, a given vanilla destination is chosen {7.0 / (7 + added):P0} as often as before.");
    }

    /// <summary>
    /// Writes one ApparelStyleDec when the style has a positive weight and at least one slot with
    /// positive-weight entries. Otherwise it only adds a note.
    /// </summary>
    private static void EmitApparelStyle(StringBuilder sb, ApparelStyleDef a, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(a.Name) ? $"ApparelStyle{idx}" : a.Name;
        var owner = $"apparel style '{name}'";

        // Styles are picked by weight, so a style with no weight is present and unreachable.
        if (a.SelectionWeight <= 0)
        {
            notes.Add($"{owner} has selection weight {Num(a.SelectionWeight)} and was not emitted — the game " +
                       "picks styles by weight, so a zero-weight style is present and unreachable.");
            return;
        }

        // Check names the bundle owns, whether or not they were drawn.
        void Colours(Dictionary<string, double> m, string slot)
        {
            if (m == null) return;
            foreach (var kv in m)
                if (kv.Value > 0 && !(bundle.ColorSets ?? new()).Any(ByName(kv.Key)))
                    notes.Add($"{owner} points at apparel colour set '{kv.Key}', which is not defined. Fine if it is " +
                               "one the game ships (OldSoldier, Rust…); otherwise that slot dresses nobody.");
        }
        Colours(a.Primary, "Primary"); Colours(a.Secondary, "Secondary"); Colours(a.Armor, "Armor");
        Colours(a.CarryGear, "CarryGear"); Colours(a.Overcoat, "Overcoat"); Colours(a.Hat, "Hat");

        // Slots are rendered into a scratch builder first, so a style whose slots all come out
        // empty can still be dropped without leaving a half-written element in sb.
        var body = new StringBuilder();
        var kept = 0;
        // kept counts slots, not entries: a slot adds 1 when WeightedDecMap reports any entry. Six
        // filled slots give 6, while one slot with ten colours gives 1.
        kept += WeightedDecMap(body, "Primary", a.Primary, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        kept += WeightedDecMap(body, "Secondary", a.Secondary, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        kept += WeightedDecMap(body, "Armor", a.Armor, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        kept += WeightedDecMap(body, "CarryGear", a.CarryGear, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        kept += WeightedDecMap(body, "Overcoat", a.Overcoat, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        kept += WeightedDecMap(body, "Hat", a.Hat, "        ", owner, "colour set", notes) > 0 ? 1 : 0;
        if (kept == 0)
        {
            notes.Add($"{owner} fills none of its six slots and was not emitted — it would still be picked by " +
                       "weight and would then have no colour to dress anyone in.");
            return;
        }
        // An empty or all-zero Primary is let through with a note, provided some other slot is
        // filled.
        if (a.Primary == null || a.Primary.Count(kv => kv.Value > 0) == 0)
            notes.Add($"{owner} has no Primary colours. Every shipped style fills Primary; the slot is the base " +
                       "garment colour, so a survivor in this style takes whatever the engine defaults to.");

        sb.Append($"    <ApparelStyleDec decName=\"{Slug(name)}\">\n");
        // Omitted when it is 1.
        if (Math.Abs(a.SelectionWeight - 1) > 1e-4)
            sb.Append($"        <SelectionWeight>{Num(a.SelectionWeight)}</SelectionWeight>\n");
        sb.Append(body);
        sb.Append("    </ApparelStyleDec>\n\n");
    }

    /// <summary>
    /// Writes a DisplayToolDec whose mesh and material come from lane.Renderer, with the default
    /// tool mesh and material as fallbacks.
    /// </summary>
    private static void EmitDisplayTool(StringBuilder sb, DisplayToolDef d, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(d.Name) ? $"DisplayTool{idx}" : d.Name;

        // MeshPath and Material are bare strings; both fall back to the base-game axe.
        var (mesh, material) = lane.Renderer(d.Model, DefaultToolMesh, DefaultToolMaterial, "MeshRendererProps");
        // A fallback is noted only when a model was actually named; a tool with no model gets the
        // default mesh silently.
        if (mesh == DefaultToolMesh && !string.IsNullOrWhiteSpace(d.Model))
            notes.Add($"display tool '{name}' shows the base-game axe because its own model could not be shipped.");

        sb.Append($"    <DisplayToolDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <MeshPath>{mesh}</MeshPath>\n");
        sb.Append($"        <Material>{material}</Material>\n");
        sb.Append("    </DisplayToolDec>\n\n");
    }

    /// <summary>
    /// Writes a SkillPreferenceDec in which every element is always present and Probability is
    /// forced into 0..1.
    /// </summary>
    private static void EmitSkillPreference(StringBuilder sb, SkillPreferenceDef s, int idx,
        AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(s.Name) ? $"SkillPreference{idx}" : s.Name;

        // Probability is each preference's OWN chance, rolled independently rather than a share of a
        // distribution, so they need not add up. Only a value outside 0..1 is corrected.
        var probability = s.Probability;
        if (probability is < 0 or > 1)
        {
            notes.Add($"skill preference '{name}' has probability {Num(s.Probability)}, which is not a chance " +
                       "between 0 and 1 — clamped. These are INDEPENDENT rolls rather than a distribution (the " +
                       "game's three sum to 0.2725), so they need not add up, but none may exceed 1 on its own.");
            // Out-of-range values snap to the nearest bound: 1.3 becomes 1 and -0.1 becomes 0.
            probability = probability < 0 ? 0 : 1;
        }
        else if (probability == 0)
        {
            // A zero probability is kept and emitted as 0; only this note marks it.
            notes.Add($"skill preference '{name}' has a probability of zero, so no colonist will ever roll it.");
        }

        sb.Append($"    <SkillPreferenceDec decName=\"{Slug(name)}\">\n");
        sb.Append($"        <Label>{Esc(string.IsNullOrWhiteSpace(s.Label) ? name.ToLowerInvariant() : s.Label)}</Label>\n");
        // A null description becomes an empty Description element rather than being left out.
        sb.Append($"        <Description>{Esc(s.Description ?? "")}</Description>\n");
        // IconRef resolves the icon through the asset lane and falls back to the default
        // preference icon.
        sb.Append($"        <Icon>{lane.IconRef(s.Icon, DefaultPreferenceIcon)}</Icon>\n");
        sb.Append($"        <Probability>{Num(probability)}</Probability>\n");
        sb.Append($"        <ExpMod>{Num(s.ExpMod)}</ExpMod>\n");
        sb.Append($"        <PurposeMod>{Num(s.PurposeMod)}</PurposeMod>\n");
        sb.Append($"        <DefaultWorkPriority>{s.DefaultWorkPriority}</DefaultWorkPriority>\n");
        sb.Append("    </SkillPreferenceDec>\n\n");
    }

    /// <summary>
    /// Writes a NameListDec only when at least one non-blank first name survives Clean. Missing
    /// surnames only add a note, and nicknames are optional.
    /// </summary>
    private static void EmitNameList(StringBuilder sb, NameListDef n, int idx, AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(n.Name) ? $"NameList{idx}" : n.Name;
        // Counts come from Clean, so whitespace-only entries do not count: a First list of "" and
        // "  " gives 0, and the list is dropped.
        var first = Clean(n.First).Count;
        var last = Clean(n.Last).Count;

        // A list needs first names; a nickname and a surname cannot name anyone on their own.
        if (first == 0)
        {
            notes.Add($"name list '{name}' has no first names and was not emitted — a nickname and a surname cannot " +
                       "name a colonist on their own.");
            return;
        }
        if (last == 0)
            notes.Add($"name list '{name}' has no surnames, so everyone drawn from it goes by one name.");

        sb.Append($"    <NameListDec decName=\"{Slug(name)}\">\n");
        AppendNames(sb, "First", n.First);
        AppendNames(sb, "Nick", n.Nick);
        AppendNames(sb, "Last", n.Last);
        sb.Append("    </NameListDec>\n\n");
    }

    /// <summary>
    /// Returns a new list of the non-blank entries, trimmed and in their original order. Null input
    /// yields an empty list rather than null, and duplicates are kept.
    /// </summary>
    private static List<string> Clean(List<string>? xs)
    {
        var kept = new List<string>();
        if (xs == null) return kept;
        foreach (var t in xs) if (!string.IsNullOrWhiteSpace(t)) kept.Add(t.Trim());
        return kept;
    }

    /// <summary>
    /// Writes one element holding an escaped li for each cleaned name. When no names survive, it
    /// writes nothing at all, not even an empty tag.
    /// </summary>
    private static void AppendNames(StringBuilder sb, string element, List<string>? xs)
    {
        var kept = Clean(xs);
        if (kept.Count == 0) return;
        sb.Append($"        <{element}>\n");
        foreach (var t in kept) sb.Append($"            <li>{Esc(t)}</li>\n");
        sb.Append($"        </{element}>\n");
    }

    /// <summary>
    /// Writes a BodyDec only when the root part and every part beneath it can be written. A failure
    /// anywhere in the tree drops the whole body, and the reason is already in notes.
    /// </summary>
    private static void EmitBody(StringBuilder sb, BodyDef b, int idx, AssetLane lane, List<string> notes)
    {
        var name = string.IsNullOrWhiteSpace(b.Name) ? $"Body{idx}" : b.Name;
        if (b.Root == null || string.IsNullOrWhiteSpace(b.Root.Key))
        {
            notes.Add($"body '{name}' has no root part and was not emitted — a body plan with nothing in it gives " +
                       "every creature that wears it no place to be hurt.");
            return;
        }

        var body = new StringBuilder();
        // Reference equality, not BodyPartDef's own equality, decides whether a part has been
        // seen. Entries are never removed, so the same part object reached twice anywhere in the
        // tree stops the body.
        var seen = new HashSet<BodyPartDef>(ReferenceEqualityComparer.Instance);
        // Depth 3 is the indent level for top-level parts inside BodyDec and Parts. The scratch
        // builder means a failure deep in the tree discards everything written so far.
        if (!AppendBodyPart(body, b.Root, 3, seen, name, notes))
            return;
        sb.Append($"    <BodyDec decName=\"{Slug(name)}\">\n        <Parts>\n");
        sb.Append(body);
        sb.Append("        </Parts>\n    </BodyDec>\n\n");
    }

    // SubParts are child tags, not an <li> list, so parts are written recursively. Returning false drops
    // the whole body.
    private static bool AppendBodyPart(StringBuilder sb, BodyPartDef part, int depth,
        HashSet<BodyPartDef> seen, string bodyName, List<string> notes)
    {
        // A null part writes nothing and counts as success.
        if (part == null) return true;

        // A part's tag is its Key, so an unnamed part cannot be written at all.
        if (string.IsNullOrWhiteSpace(part.Key))
        {
            notes.Add($"body '{bodyName}' has a part with no name and was not emitted — a part's name is its XML " +
                       "tag, so an unnamed one cannot be written at all.");
            return false;
        }
        // A part that contains itself would never finish. Following the reference rather than the key keeps
        // two parts with the same name apart.
        if (!seen.Add(part))
        {
            notes.Add($"body '{bodyName}' lists part '{part.Key}' inside itself and was not emitted — a body that " +
                       "contains itself has no depth, and following it would never finish.");
            return false;
        }
        // depth starts at 3 and grows by 2 per level, so (depth - 1) / 2 is the nesting level: 3
        // gives 1 for the root, 5 gives 2 and 7 gives 3. The body is rejected once that level
        // exceeds MaxBodyDepth.
        if ((depth - 1) / 2 > MaxBodyDepth)
        {
            notes.Add($"body '{bodyName}' nests parts more than {MaxBodyDepth} deep and was not emitted. The game's " +
                       "own deepest body reaches six; past this is a mistake rather than an anatomy.");
            return false;
        }

        // The indent is depth times four spaces, so the root sits at 12 spaces. Children are
        // called with depth + 2 because they sit inside the SubParts element, one step further in.
        var pad = new string(' ', depth * 4);
        var tag = Slug(part.Key);
        sb.Append($"{pad}<{tag}>\n");
        sb.Append($"{pad}    <Label>{Esc(string.IsNullOrWhiteSpace(part.Label) ? part.Key.ToLowerInvariant() : part.Label)}</Label>\n");
        // BaseHealth is floored at 1 and BleedRate at 0, so a part with health 0 and bleed -2 is
        // written with 1 and 0.
        sb.Append($"{pad}    <BaseHealth>{Num(Math.Max(1, part.BaseHealth))}</BaseHealth>\n");
        sb.Append($"{pad}    <BleedRate>{Num(Math.Max(0, part.BleedRate))}</BleedRate>\n");

        var affects = new List<string>();
        foreach (var a in part.Affects ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(a)) continue;
            // Groups outside BodyPartGroups are noted but still written, trimmed. Blank entries
            // are skipped entirely.
            if (Array.IndexOf(BodyPartGroups, a.Trim()) < 0)
                notes.Add($"body '{bodyName}', part '{part.Key}': '{a}' is not one of the body-part groups the game " +
                           $"computes capacities from ({string.Join(", ", BodyPartGroups)}). Losing this part will " +
                           "reduce nothing unless a CapacityDec in this mod names that group too.");
            affects.Add(a.Trim());
        }
        if (affects.Count > 0)
        {
            sb.Append($"{pad}    <Affects>\n");
            foreach (var a in affects) sb.Append($"{pad}        <li>{a}</li>\n");
            sb.Append($"{pad}    </Affects>\n");
        }

        // Null children are skipped silently. A child that fails stops the loop and returns false
        // at once, so this part's closing tags are never written and EmitBody discards the scratch
        // builder.
        var subs = new List<BodyPartDef>();
        foreach (var s in part.SubParts ?? new List<BodyPartDef>())
            if (s != null) subs.Add(s);
        if (subs.Count > 0)
        {
            sb.Append($"{pad}    <SubParts>\n");
            foreach (var s in subs)
                if (!AppendBodyPart(sb, s, depth + 2, seen, bodyName, notes)) return false;
            sb.Append($"{pad}    </SubParts>\n");
        }

        sb.Append($"{pad}</{tag}>\n");
        return true;
    }

    /// <summary>
    /// Writes a SkillDec from the name and description without checks, then adds the note below
    /// once for every skill emitted.
    /// </summary>
    private static void EmitSkill(StringBuilder sb, SkillDef sk, int idx, AssetLane lane, List<string> notes)
    {
        sb.Append($"    <SkillDec decName=\"{Slug(sk.Name)}\">\n");
        sb.Append($"        <Label>{Esc(sk.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(sk.Description)}</Description>\n");
        sb.Append("    </SkillDec>\n\n");

        // A skill with nothing scaling off it is inert, so say so rather than emitting a dead skill silently.
        notes.Add($"skill '{sk.Name}' will appear and level up, but nothing reads it until a stat scales off it — " +
                   "add a stat with SkillScaled set to this skill, or it changes nothing.");
    }

    /// <summary>
    /// Writes a TraitDec in which need modifiers are filtered against HumanNeeds and stat modifiers
    /// are passed through unchecked.
    /// </summary>
    private static void EmitTrait(StringBuilder sb, TraitDef t, int idx, AssetLane lane, List<string> notes)
    {
        sb.Append($"    <TraitDec decName=\"{Slug(t.Name)}\">\n");
        sb.Append($"        <Label>{Esc(t.Name)}</Label>\n");
        sb.Append($"        <Description>{Esc(t.Description)}</Description>\n");

        // Only needs a colonist has may be modified; any other key throws when the trait is applied.
        Dictionary<string, double> needs = new();
        // A need key is kept when its slug is in HumanNeeds, but it is stored under the key as
        // written. Unknown keys are dropped with a note.
        foreach (var kv in t.NeedMods ?? new Dictionary<string, double>())
        {
            if (HumanNeeds.Contains(Slug(kv.Key))) needs[kv.Key] = kv.Value;
            else notes.Add($"trait '{t.Name}' modifies need '{kv.Key}', which a colonist does not have " +
                            $"({string.Join(", ", HumanNeeds)}) — dropped. A trait is rolled onto a colonist, and " +
                            "a need they do not carry throws when the trait is applied.");
        }
        AppendWeights(sb, "StatMods", t.StatMods);
        AppendWeights(sb, "NeedMods", needs);

        // ExpGainSpeed is left out when it is 0 or below; SelectionWeight below follows the same
        // rule.
        if (t.ExpGainSpeed > 0) sb.Append($"        <ExpGainSpeed>{Num(t.ExpGainSpeed)}</ExpGainSpeed>\n");

        // Base-game traits set no weight or 0.1, so a weight above 1 is flagged.
        if (t.SelectionWeight > 0)
        {
            sb.Append($"        <SelectionWeight>{Num(t.SelectionWeight)}</SelectionWeight>\n");
            if (t.SelectionWeight > 1)
                notes.Add($"trait '{t.Name}' has a selection weight of {Num(t.SelectionWeight)}. Of the 30 traits " +
                           "the game ships, 27 set no weight at all and the rest set 0.1, so this one will appear on " +
                           "far more pawns than any base-game trait. It ships as written — but if you meant 'about " +
                           "as common as a normal trait', leave it unset.");
        }

        // A group the game does not ship is left off, so the trait is ungrouped.
        if (!string.IsNullOrWhiteSpace(t.TraitGroup))
        {
            // The group is matched case-insensitively after trimming and is written in the
            // TraitGroups list's own spelling, so a differently cased or padded name comes out in
            // the listed form.
            var group = TraitGroups.FirstOrDefault(g =>
                string.Equals(g, (t.TraitGroup ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (group != null) sb.Append($"        <TraitGroup>{group}</TraitGroup>\n");
            else notes.Add($"trait '{t.Name}': group '{t.TraitGroup}' is not one the game ships, so the trait " +
                            $"was left UNGROUPED and can roll alongside any other. Ships: {string.Join(", ", TraitGroups)}.");
        }

        sb.Append("    </TraitDec>\n\n");
    }

    /// <summary>
    /// Writes a MoodEffectDec without validation. The label is the lowercased name, Magnitude is
    /// always written, and DurationHours appears only when positive.
    /// </summary>
    private static void EmitMoodEffect(StringBuilder sb, MoodEffectDef e, int idx, AssetLane lane, List<string> notes)
    {
        sb.Append($"    <MoodEffectDec decName=\"{Slug(e.Name)}\">\n");
        sb.Append($"        <Label>{Esc(e.Name.ToLowerInvariant())}</Label>\n");
        sb.Append($"        <Description>{Esc(e.Description)}</Description>\n");
        sb.Append($"        <Magnitude>{Num(e.Magnitude)}</Magnitude>\n");

        if (e.DurationHours > 0) sb.Append($"        <DurationHours>{Num(e.DurationHours)}</DurationHours>\n");

        sb.Append("    </MoodEffectDec>\n\n");
    }

    /// <summary>
    /// Writes a MoodConditionDec whose Worker class is chosen by the trigger. A trigger with no
    /// worker, or a need trigger on a need colonists lack, returns before anything is written.
    /// </summary>
    private static void EmitMoodCondition(StringBuilder sb, MoodConditionDef c, int idx,
        AssetLane lane, DefinitionBundle bundle, List<string> notes)
    {
        // Trimming and lowercasing make the trigger case-insensitive, so " Need " and "NEED" both
        // become need. A null trigger becomes empty and falls to the no-worker case.
        var trigger = (c.Trigger ?? "").Trim().ToLowerInvariant();

        // The trigger picks the worker class; a trigger with no worker is not emitted.
        string workerClass = trigger switch
        {
            "need" => "MoodConditionWorker_Need",
            "apparealtag" or "appareltag" => "MoodConditionWorker_ApparelTag",
            "permanent" => "MoodConditionWorker_Permanent",
            "expedition" => "MoodConditionWorker_Expedition",
            "pain" => "MoodConditionWorker_Pain",
            _ => ""
        };

        if (workerClass.Length == 0)
        {
            notes.Add($"mood condition '{c.Name}': trigger '{c.Trigger}' is not one the game has a worker " +
                       "for, and was not emitted. Valid: Need, ApparelTag, Permanent, Expedition, Pain.");
            return;
        }
        // Only a named need is checked here. An empty need passes this check, is noted later
        // inside the Worker element, and the condition is still emitted.
        if (trigger == "need" && !string.IsNullOrWhiteSpace(c.Need) && !HumanNeeds.Contains(Slug(c.Need)))
        {
            // A colonist's needs are fixed by the game, so a condition on any other need is dropped.
            notes.Add($"mood condition '{c.Name}' triggers on need '{c.Need}', which is not one a colonist has " +
                       $"({string.Join(", ", HumanNeeds)}). NOT EMITTED — a colonist's needs come from the game's " +
                       "own Human AgentDec, so reading any other one throws the moment a new colony is created. " +
                       "A mod may declare its own NeedDec for a creature of its own; it cannot give one to a human.");
            return;
        }

        sb.Append($"    <MoodConditionDec decName=\"{Slug(c.Name)}\">\n");
        // The scope bundles the builder, the condition and notes so that AppendTrait and
        // AppendStatMap can write and report through a single ref argument.
        var scope = new MoodConditionScope { notes = notes, condition = c, sb = sb };
        // RequiredTrait is written before Worker and ConflictingTrait after it, and that is the
        // element order in the output.
        AppendTrait("RequiredTrait", c.RequiredTrait, ref scope);

        sb.Append($"        <Worker class=\"{workerClass}\">\n");
        // Each case writes only the fields its worker uses. Both spellings of the apparel trigger
        // share one case, and fields other than the need are written without checks.
        switch (trigger)
        {
            case "need":
                if (string.IsNullOrWhiteSpace(c.Need))
                    notes.Add($"mood condition '{c.Name}' is need-driven but names no need, so nothing will ever trigger it.");
                else sb.Append($"            <need>{Slug(c.Need)}</need>\n");
                AppendStatMap("belowThreshold", c.BelowThreshold, ref scope);
                AppendStatMap("aboveThreshold", c.AboveThreshold, ref scope);
                break;
            case "pain":
                // A pain condition writes only the aboveThreshold map; BelowThreshold is ignored
                // for this trigger.
                AppendStatMap("aboveThreshold", c.AboveThreshold, ref scope);
                break;
            case "appareltag" or "apparealtag":
                sb.Append($"            <tag>{Esc(c.ApparelTag)}</tag>\n");
                sb.Append($"            <effect>{Slug(c.Effect)}</effect>\n");
                break;
            case "permanent":
                sb.Append($"            <effect>{Slug(c.Effect)}</effect>\n");
                break;
            case "expedition":
                sb.Append($"            <expeditionEffect>{Slug(c.ExpeditionEffect)}</expeditionEffect>\n");
                sb.Append($"            <homeEffect>{Slug(c.HomeEffect)}</homeEffect>\n");
                sb.Append($"            <homeEffectDelayDays>{Num(c.HomeEffectDelayDays)}</homeEffectDelayDays>\n");
                break;
        }
        sb.Append("        </Worker>\n");

        AppendTrait("ConflictingTrait", c.ConflictingTrait, ref scope);
        sb.Append("    </MoodConditionDec>\n\n");
    }

    /// <summary>
    /// Writes a StatDec that is either skill-scaled, with a StatWorker_Skill and a curve, or flat,
    /// with a DefaultValue and a plain StatWorker.
    /// </summary>
    private static void EmitStat(StringBuilder sb, StatDef st, int idx, AssetLane lane, List<string> notes)
    {
        // A category the game does not ship falls back to General.
        var category = StatCategories.FirstOrDefault(c =>
            string.Equals(c, (st.Category ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
        if (category.Length == 0)
        {
            notes.Add($"stat '{st.Name}': category '{st.Category}' is not one the game ships — corrected to " +
                       $"General. Ships: {string.Join(", ", StatCategories)}.");
            category = "General";
        }

        // A skill that is not one of the game's twelve is emitted FLAT rather than skill-scaled, since a
        // dangling skill reference would fail the whole dec.
        var skill = "";
        if (!string.IsNullOrWhiteSpace(st.SkillScaled))
        {
            // SkillScaled must match a GameSkills entry, ignoring case. On a miss, skill stays
            // empty, which selects the flat branch below.
            skill = GameSkills.FirstOrDefault(x =>
                string.Equals(x, st.SkillScaled.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            if (skill.Length == 0)
                notes.Add($"stat '{st.Name}': skill '{st.SkillScaled}' is not one of the game's twelve, so the " +
                           $"stat was emitted FLAT instead of skill-scaled. A dangling skill reference would fail " +
                           $"the whole dec. Ships: {string.Join(", ", GameSkills)}.");
        }

        sb.Append($"    <StatDec decName=\"{Slug(st.Name)}\">\n");
        sb.Append($"        <Label>{Esc(st.Name.ToLowerInvariant())}</Label>\n");
        sb.Append($"        <Description>{Esc(st.Description)}</Description>\n");
        // A blank Format falls back to 0.##%.
        sb.Append($"        <Format>{Esc(string.IsNullOrWhiteSpace(st.Format) ? "0.##%" : st.Format)}</Format>\n");
        sb.Append($"        <Category>{category}</Category>\n");

        if (skill.Length > 0)
        {
            // A stat with no curve of its own gets the default one.
            var curve = st.SkillCurve is { Count: > 0 } ? st.SkillCurve : new List<string> { "1,1", "20,4" };
            sb.Append("        <worker class=\"StatWorker_Skill\">\n");
            sb.Append($"            <skill>{skill}</skill>\n");
            sb.Append("            <curve>\n");
            foreach (var point in curve) sb.Append($"                <li>{Esc(point)}</li>\n");
            sb.Append("            </curve>\n");
            sb.Append("        </worker>\n");
        }
        else
        {
            // DefaultValue appears only in the flat branch; a skill-scaled stat writes no
            // DefaultValue.
            sb.Append($"        <DefaultValue>{Num(st.DefaultValue)}</DefaultValue>\n");
            sb.Append("        <worker class=\"StatWorker\"/>\n");
        }

        sb.Append("    </StatDec>\n\n");
    }
}
