/*
 * Declares the typed ids for the capabilities the core catalog installs, plus the plain entry
 * types for world locations and the captivity roster. Each id pairs the shared namespace with a
 * dotted name at version 1. BrokerCatalog registers each id with a default provider and exports
 * only ids in this namespace.
 */
namespace RenriMex.ModLoader
{
    /// <summary>Typed ids for the capabilities the core catalog installs.</summary>
    public static class Capabilities
    {
        /// <summary>
        /// ExportContractsJson keeps only ids whose namespace matches this value, ignoring case, so
        /// renaming it changes which capabilities are exported.
        /// </summary>
        public const string Ns = "renrimex";

        public static readonly CapabilityId ColonyNetWorth = new CapabilityId(Ns, "colony.net_worth", 1);
        public static readonly CapabilityId FactionStanding = new CapabilityId(Ns, "faction.standing", 1);
        public static readonly CapabilityId RegionThreat = new CapabilityId(Ns, "region.threat", 1);
        public static readonly CapabilityId WorldLocations = new CapabilityId(Ns, "world.locations", 1);
        /// <summary>
        /// The exported name is this string, "captivity.roster", not the field name.
        /// </summary>
        public static readonly CapabilityId PrisonerRoster = new CapabilityId(Ns, "captivity.roster", 1);
    }

    /// <summary>One location on the world map.</summary>
    public sealed class WorldLocation
    {
        public string Id;
        public string Kind;
        public string Faction;
        public float X;
        public float Y;

        /// <summary>
        /// Leaves every field at null or zero.
        /// </summary>
        public WorldLocation() { }

        public WorldLocation(string id, string kind, string faction, float x, float y)
        {
            Id = id;
            Kind = kind;
            Faction = faction;
            X = x;
            Y = y;
        }
    }

    /// <summary>One entry of the captivity roster.</summary>
    public sealed class PrisonerInfo
    {
        public string PawnName;
        public string Faction;
        public int Resistance;

        public PrisonerInfo() { }

        public PrisonerInfo(string pawnName, string faction, int resistance)
        {
            PawnName = pawnName;
            Faction = faction;
            Resistance = resistance;
        }
    }
}
