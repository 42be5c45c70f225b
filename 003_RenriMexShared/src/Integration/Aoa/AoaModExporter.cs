/*
 * Holds the fixed settings for exporting a mod as Dec XML for Ascent of Ashes: asset paths named
 * as defaults, terrain texture sizes, rotation and offset strings, muzzle placement numbers,
 * research layout values and order names. It also maps kit categories to item categories and gives
 * the exporter's Id and DisplayName through the IModExporter interface.
 */
using System.IO.Compression;

namespace RenriMex.Shared.Integration.Aoa;

public sealed partial class AoaModExporter : IModExporter
{
    /// <summary>
    /// nameof keeps this text matched to the class name if the class is renamed.
    /// </summary>
    const string Source = nameof(AoaModExporter);
    const string DefaultMesh = "Models/Items/Wood";
    const string DefaultPlantMesh = "Models/Plants/BroadleafShrub/BroadleafShrub";
    const string DefaultStorageMesh = "Models/Buildings/Furniture/StorageCrate";
    const string DefaultBedMesh = "Models/Buildings/Furniture/SleepingSpot";
    const string DefaultStationMesh = "Models/Buildings/Campfire";
    const string DefaultBuildingMesh = "Models/Buildings/Ladder";
    const string DefaultDoorMesh = "Models/Doors/Door";
    const string DefaultWindowMesh = "Models/Windows/Window";
    const string DefaultToolMesh = "Models/Tools/Axe";
    const string DefaultToolMaterial = "Textures/Tools/AxeMat";
    const string DefaultPreferenceIcon = "UI/Character/DislikeIcon";
    const string DefaultRockMesh = "Models/Natural/Rock/SmallRock";
    const string DefaultApparelMesh = "Models/Items/SummerClothing";
    const string DefaultWeaponMesh = "Models/Weapons/TacPistol";
    const string DefaultAmmoMesh = "Models/Items/HandgunAmmo";
    const string DefaultMaterial = "Textures/Items/WoodMat";
    const string DefaultResearchIcon = "UI/Items/PotatoIcon";
    const string DefaultAgentIcon = "UI/Agents/DeerIcon";
    const string DefaultItemIcon = "UI/Items/PotatoIcon";
    const string DefaultStationIcon = "UI/Architect/CraftingSpotIcon";
    const string DefaultBuildingIcon = "UI/Architect/WoodenStairsIcon";
    const string DefaultWallMeshPrefix = "Models/Walls/Wall";
    const string DefaultTerrainTexture = "Textures/Terrain/StandardSoilAlbedo";
    const int TerrainAlbedoSize = 2048;
    const int TerrainEdgeMaskWidth = 640;
    const int TerrainEdgeMaskHeight = 512;
    const string DefaultEdgeMask = "Textures/Terrain/NaturalEdgePieces";
    /// <summary>
    /// Rotations and offsets are kept as comma-separated triples of numbers in text form, not
    /// parsed into vectors.
    /// </summary>
    const string MeleeGroundRotation = "0,225,-90";
    const string RangedGroundRotation = "0,-45,-90";
    const string RangedGroundOffset = "0.05,0.05,-0.075";
    const string MeleeGroundOffset = "0.05,0.025,-0.05";
    const double FallbackMuzzleForward = 0.31;
    const double MuzzleHeight = 0.126;
    const string DefaultItemCategory = "Resources";
    public string Id => "aoa-dec";
    public string DisplayName => "Ascent of Ashes Mod (Dec XML)";

    const int ResearchRowsPerColumn = 4;

    const int ResearchOriginX = 1225;

    const string AuthorableOrders = "GroupOrders_DefendArea";
    const string VisitOrders = "GroupOrders_VisitMap";

    const int MaxBodyDepth = 12;

    /// <summary>
    /// Matching is exact and case-sensitive. "Consumable" gives "Food", while "tool" matches no arm
    /// and gives "Resources". A null kit category also falls to the discard arm and gives
    /// "Resources".
    /// </summary>
    static string ItemCategory(string kitCategory) => kitCategory switch
    {
        "Resource" => DefaultItemCategory,
        "Consumable" => "Food",
        "Tool" => "CarryGear",
        "Apparel" => "Apparel",
        _ => DefaultItemCategory,
    };
}
