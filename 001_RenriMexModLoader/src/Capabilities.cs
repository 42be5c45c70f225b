using System;
using System.Collections.Generic;

namespace RenriMex.ModLoader;

/// <summary>
/// The official capability contracts AshLoader itself can serve. Consumers and providers bind against these ids
/// and the payload shapes below; each is at version 1. Payloads are plain data, not sim objects.
/// </summary>
public static class Capabilities
{
    /// <summary>Namespace of the official contracts.</summary>
    public const string Ns = "renrimex";

    /// <summary>True for <paramref name="family"/> under the <c>renrimex</c> family — reserved for official contracts.</summary>
    public static bool IsReservedFamily(string? family) =>
        !string.IsNullOrEmpty(family)
        && (family.Equals(Ns, StringComparison.OrdinalIgnoreCase)
            || family.StartsWith(Ns + ".", StringComparison.OrdinalIgnoreCase));

    /// <summary>The colony's net worth (credits) and the tier it falls in. Exclusive: one provider's answer
    /// wins.</summary>
    public static readonly CapabilityId ColonyNetWorth = new(Ns, "colony.net_worth", 1);

    /// <summary>Per-faction standing; a missing faction means neutral (0).</summary>
    public static readonly CapabilityId FactionStanding = new(Ns, "faction.standing", 1);

    /// <summary>Region threat. Aggregate: each provider's contribution is summed.</summary>
    public static readonly CapabilityId RegionThreat = new(Ns, "region.threat", 1);

    /// <summary>Named world locations (settlements and the like) for colonists to travel between.</summary>
    public static readonly CapabilityId WorldLocations = new(Ns, "world.locations", 1);

    /// <summary>This colony's current prisoner roster.</summary>
    public static readonly CapabilityId PrisonerRoster = new(Ns, "captivity.roster", 1);

    /// <summary>World-state contract for machine presence on the active map. Exclusive.</summary>
    public static readonly CapabilityId LocusState = new(Ns, "world/locus-state", 1);
}

/// <summary>Payload of the colony net worth capability.</summary>
public sealed class ColonyNetWorth : IEquatable<ColonyNetWorth>
{
    /// <summary>
    /// Total must not be negative to pass the registered validator; the loader default is 0 credits
    /// at tier 0.
    /// </summary>
    public long Total;
    public int Tier;

    public ColonyNetWorth()
    {
    }

    public ColonyNetWorth(long total, int tier)
    {
        Total = total;
        Tier = tier;
    }

    public bool Equals(ColonyNetWorth? o) => o is not null && Total == o.Total && Tier == o.Tier;
    public override bool Equals(object? o) => Equals(o as ColonyNetWorth);
    /// <summary>
    /// Total is multiplied by 397 and truncated to int before the tier is mixed in. For example,
    /// Total 10 and Tier 2 give 3970 ^ 2 = 3968.
    /// </summary>
    public override int GetHashCode() => unchecked((int)(Total * 397) ^ Tier);
}

/// <summary>Payload of the faction standing capability. Faction keys are compared ordinally and
/// case-insensitively; absent keys read as 0 in <see cref="Standing"/>. The dictionary is copied on
/// construction and exposed as a read-only view.</summary>
public sealed class FactionStanding : IEquatable<FactionStanding>
{
    /// <summary>
    /// Keys ignore case, so "Ash" and "ash" share one entry. When the source dictionary is copied,
    /// keys that differ only by case throw.
    /// </summary>
    private readonly Dictionary<string, int> _byFaction;

    /// <summary>
    /// Passing null gives an empty payload, where every faction reads as neutral (0).
    /// </summary>
    public FactionStanding() : this(null)
    {
    }

    public FactionStanding(IDictionary<string, int>? byFaction)
    {
        _byFaction = byFaction != null
            ? new Dictionary<string, int>(byFaction, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Standing for <paramref name="faction"/>; missing factions are neutral (0).</summary>
    public int Standing(string? faction) =>
        faction != null && _byFaction.TryGetValue(faction, out var v) ? v : 0;

    /// <summary>Every known faction's standing; read-only view of the payload's own contents.</summary>
    public IReadOnlyDictionary<string, int> All => _byFaction;

    /// <summary>
    /// Equality is by content: both sides have the same count and every key maps to the same value,
    /// with keys compared ignoring case.
    /// </summary>
    public bool Equals(FactionStanding? o)
    {
        if (o is null || _byFaction.Count != o._byFaction.Count) return false;
        foreach (var (k, v) in _byFaction)
            if (!o._byFaction.TryGetValue(k, out var ov) || ov != v) return false;
        return true;
    }

    public override bool Equals(object? o) => Equals(o as FactionStanding);
    /// <summary>
    /// Only the count is hashed, so it stays consistent with the content-based equality.
    /// </summary>
    public override int GetHashCode() => _byFaction.Count;
}

/// <summary>Payload of the aggregate region-threat capability. <c>Level</c> is summed across contributing
/// providers.</summary>
public sealed class RegionThreat : IEquatable<RegionThreat>
{
    /// <summary>
    /// Summed across providers by the aggregate resolver; no range is enforced, since the validator
    /// only rejects null.
    /// </summary>
    public float Level;

    public RegionThreat()
    {
    }

    public RegionThreat(float level)
    {
        Level = level;
    }

    /// <summary>
    /// float.Equals treats NaN as equal to NaN, so a NaN level does not count as a change on every
    /// comparison.
    /// </summary>
    public bool Equals(RegionThreat? o) => o is not null && Level.Equals(o.Level);
    public override bool Equals(object? o) => Equals(o as RegionThreat);
    public override int GetHashCode() => Level.GetHashCode();
}

/// <summary>One named world location as seen by the broker (a settlement or other point of interest).
/// <c>Id</c> is the stable handle.</summary>
public sealed class WorldLocation
{
    public string? Id;
    /// <summary>Location type vocabulary (currently "Settlement").</summary>
    public string? Kind;
    /// <summary>Owning faction name, if any.</summary>
    public string? Faction;
    public float X;
    public float Y;

    public WorldLocation()
    {
    }

    public WorldLocation(string? id, string? kind, string? faction, float x, float y)
    {
        Id = id;
        Kind = kind;
        Faction = faction;
        X = x;
        Y = y;
    }
}

/// <summary>Payload of the world-locations capability.</summary>
public sealed class WorldLocations : IEquatable<WorldLocations>
{
    /// <summary>
    /// The field is public and mutable; the constructors only ensure it is never null, with an
    /// empty array as the default.
    /// </summary>
    public IReadOnlyList<WorldLocation> Locations;

    public WorldLocations()
    {
        Locations = Array.Empty<WorldLocation>();
    }

    public WorldLocations(IReadOnlyList<WorldLocation>? locations)
    {
        Locations = locations ?? Array.Empty<WorldLocation>();
    }

    public bool Equals(WorldLocations? o)
    {
        if (o is null || Locations.Count != o.Locations.Count) return false;
        // Order-sensitive and by Id only: coordinate-only changes do not count as a change.
        for (var i = 0; i < Locations.Count; i++)
            if (!string.Equals(Locations[i]?.Id, o.Locations[i]?.Id, StringComparison.Ordinal)) return false;
        return true;
    }

    public override bool Equals(object? o) => Equals(o as WorldLocations);
    /// <summary>
    /// Hashing only the count keeps it consistent with equality, which compares Ids by position.
    /// </summary>
    public override int GetHashCode() => Locations.Count;
}

/// <summary>One imprisoned pawn as seen by the broker: display name, faction name and resistance.</summary>
public sealed class PrisonerInfo
{
    public string? PawnName;
    public string? Faction;
    public int Resistance;

    public PrisonerInfo()
    {
    }

    public PrisonerInfo(string? pawnName, string? faction, int resistance)
    {
        PawnName = pawnName;
        Faction = faction;
        Resistance = resistance;
    }
}

/// <summary>Payload of the prisoner-roster capability. Equality compares pawn name and resistance.</summary>
public sealed class PrisonerRoster : IEquatable<PrisonerRoster>
{
    /// <summary>
    /// As with Locations, null input becomes an empty roster, so Count is always safe to read.
    /// </summary>
    public IReadOnlyList<PrisonerInfo> Prisoners;
    public int Count => Prisoners.Count;

    public PrisonerRoster()
    {
        Prisoners = Array.Empty<PrisonerInfo>();
    }

    public PrisonerRoster(IReadOnlyList<PrisonerInfo>? prisoners)
    {
        Prisoners = prisoners ?? Array.Empty<PrisonerInfo>();
    }

    /// <summary>
    /// Faction is not compared, so a change of faction alone does not count as a change.
    /// </summary>
    public bool Equals(PrisonerRoster? o)
    {
        if (o is null || Prisoners.Count != o.Prisoners.Count) return false;
        // Order-sensitive: a reordering counts as a change.
        for (var i = 0; i < Prisoners.Count; i++)
            if (!string.Equals(Prisoners[i]?.PawnName, o.Prisoners[i]?.PawnName, StringComparison.Ordinal)
                || Prisoners[i]?.Resistance != o.Prisoners[i]?.Resistance)
                return false;
        return true;
    }

    public override bool Equals(object? o) => Equals(o as PrisonerRoster);
    public override int GetHashCode() => Prisoners.Count;
}

/// <summary>Payload of the locus-state capability. Every value other than <c>ContractVersion</c> is
/// expected in 0..1.</summary>
public sealed class LocusState : IEquatable<LocusState>
{
    /// <summary>
    /// The parameterless constructor sets this to 1, while the other constructor keeps whatever
    /// value the caller passes.
    /// </summary>
    public int ContractVersion;
    public float AscensionClock;
    public float MachinePresence;
    public float TradeWebHealth;
    public float Fracture;

    public LocusState()
    {
        ContractVersion = 1;
    }

    public LocusState(int contractVersion, float ascensionClock, float machinePresence, float tradeWebHealth,
        float fracture)
    {
        ContractVersion = contractVersion;
        AscensionClock = ascensionClock;
        MachinePresence = machinePresence;
        TradeWebHealth = tradeWebHealth;
        Fracture = fracture;
    }

    /// <summary>
    /// Equality uses == on floats, so a NaN field makes a payload unequal to itself. The validator
    /// rejects NaN anyway, because every range comparison fails on NaN.
    /// </summary>
    public bool Equals(LocusState? o) =>
        o is not null && ContractVersion == o.ContractVersion && AscensionClock == o.AscensionClock
        && MachinePresence == o.MachinePresence && TradeWebHealth == o.TradeWebHealth && Fracture == o.Fracture;

    public override bool Equals(object? o) => Equals(o as LocusState);

    public override int GetHashCode()
    {
        unchecked
        {
            var h = 17;
            h = h * 31 + ContractVersion;
            h = h * 31 + AscensionClock.GetHashCode();
            h = h * 31 + MachinePresence.GetHashCode();
            h = h * 31 + TradeWebHealth.GetHashCode();
            h = h * 31 + Fracture.GetHashCode();
            return h;
        }
    }
}
