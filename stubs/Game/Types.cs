// Stand-in for the game ("Ascent of Ashes"): the Ascent.* types and members the mod loader and the Hub's
// patcher reach, written plainly so their calls do what their names say.
using System.Collections;
using System.Runtime.CompilerServices;
using Dec;
using Godot;

namespace Ascent.Engine
{
    public sealed class ModMetaData
    {
        public string Name = "";
        public string Author = "";
        public string ModVersion = "";
        public string GameVersion = "";
    }
}

namespace Ascent.UI
{
    public sealed class MouseModeSelect { }

    public sealed class MouseMode
    {
        public int Frames;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(double delta) => Frames++;
    }

    public static class MainMenu
    {
        public static bool InGame;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReturnFromGame() { InGame = false; Worlds.World.Active = null; }
    }

    /// <summary>Saves and loads the world: a save is a file under user://saves.</summary>
    public static class SaveMenu
    {
        static bool OperationInProgress;

        public static string GetSaveFilePath(string fileName) =>
            Path.Combine(ProjectSettings.GlobalizePath("user://saves"), (fileName ?? "autosave") + ".sav");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartSaveToFile(string fileName, bool quickSave = false)
        {
            OperationInProgress = true;
            try
            {
                var path = GetSaveFilePath(fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, Recorder.WriteSimple(Worlds.World.Active!.HomeMap.Data, "World"));
            }
            finally { OperationInProgress = false; }
        }

        /// <summary>The save being loaded; the game builds its world from it on the next frame.</summary>
        public static Worlds.MapData PendingLoad;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartLoadFromFile(string fileName) =>
            PendingLoad = Recorder.ReadSimple<Worlds.MapData>(File.ReadAllText(GetSaveFilePath(fileName)), "World", fileName);
    }
}

namespace Ascent.Worlds
{
    public class FactionDec : Dec.Dec
    {
        public string DisplayName = "";
        public bool HostileToPlayer;
    }

    public static class FactionDecOf
    {
        public static FactionDec Player;
    }

    public sealed class FactionManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsRelationshipHostile(FactionDec a, FactionDec b) => a != b && (a.HostileToPlayer || b.HostileToPlayer);
    }

    public sealed class MapData
    {
        public int Seed;
        public string Name = "";
    }

    public sealed class World
    {
        public static World Active { get; set; }
        public Maps.Map HomeMap { get; }
        public Maps.Map ActiveMap { get; private set; }
        public FactionManager FactionManager { get; } = new();
        public int Activations;

        public World(MapData data) { HomeMap = new Maps.Map { Data = data }; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateMap() { ActiveMap = HomeMap; Activations++; }
    }
}

namespace Ascent.Maps
{
    public sealed class Map
    {
        public Worlds.MapData Data;
        public readonly List<Entities.Entity> Spawned = new();
        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entities.Entity => Spawned.OfType<T>();
    }

    public class DestinationDec : Dec.Dec
    {
        public string Label = "";
        public string Description = "";
    }

    public sealed class Destination { public DestinationDec Dec; }
    public sealed class Expedition { public Destination Destination; }

    public sealed class ExpeditionManager
    {
        public readonly List<DestinationDec> Known = new();
        public Expedition Current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDestination(DestinationDec destination, bool notify = true) => Known.Add(destination);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartExpedition(Expedition expedition, bool confirm = true) => Current = expedition;
    }

    public sealed class AgentGroup
    {
        public Worlds.FactionDec Faction { get; set; }
        public readonly List<Entities.Agent> Members = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnAgents(Map map, object spawnPoint, ICollection agents, string reason)
        {
            foreach (Entities.Agent a in agents) { Members.Add(a); map.Spawned.Add(a); }
        }
    }

    public struct TileCoordinates { public int X; public int Z; }

    public sealed class TileData
    {
        public TileCoordinates Coordinates;
        public override string ToString() => $"({Coordinates.X},{Coordinates.Z})";
    }

    public static class FurniturePlacementValidator
    {
        /// <summary>The footprint's tiles as a height x width grid, laid in the order they come.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TileData[,] GetOccupiedTiles2D(IEnumerable<TileData> tiles, int width, int height)
        {
            var grid = new TileData[height, width];
            int i = 0;
            foreach (var t in tiles) { if (i >= width * height) break; grid[i / width, i % width] = t; i++; }
            return grid;
        }
    }
}

namespace Ascent.Entities
{
    public class Entity { public string Name = ""; }

    public class Agent : Entity
    {
        public bool Dead;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() => Dead = true;
    }

    public class Human : Agent
    {
        public Worlds.FactionDec Faction { get; set; }
        public bool Downed;
        public bool IsDeadOrDowned => Dead || Downed;
    }

    public sealed class DamageData { public double Amount; }

    public sealed class ComplexHealthTracker
    {
        public Agent owner;
        public double Health = 100;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageData data) => Health -= data.Amount;
    }

    public sealed class BuildSite : Entity { }
    public sealed class Building : Entity { }

    public sealed class MeshRenderer
    {
        public Node3D AttachedEffect;
        public List<object> CullingItems = new();
        public Entity Owner;
        public int Moves;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRendering() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMove() => Moves++;
    }

    public class BuildingDec : Dec.Dec { public string Label = ""; }
    public sealed class CraftingStation { public BuildingDec Dec; }
    public sealed class CraftingBill { public CraftingStation Station; }

    public class ActionAnimType : Dec.Dec { }

    public class AnimTreeDec : Dec.Dec
    {
        public Dictionary<ActionAnimType, string> Actions = new();
    }

    /// <summary>A thing's display: the mesh and material a dec names.</summary>
    public class RendererProps
    {
        public string MeshPath = "";
        public string Material = "";
    }

    public class MeshRendererProps : RendererProps { }

    public class ItemDec : Dec.Dec
    {
        public string Label = "";
        public string Description = "";
        public string Icon = "";
        public string EntityType = "";
        public int MaxStackCount;
        public string Category = "";
        public RendererProps Renderer;
    }
}

namespace Ascent.AI
{
    public class Toil { public Entities.ActionAnimType AnimType; }
    public sealed class ToilCraft : Toil { public Entities.CraftingBill bill; }

    public sealed class TaskIncapacitated
    {
        public readonly Entities.Agent Agent;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TaskIncapacitated(Entities.Agent agent) { Agent = agent; if (agent is Entities.Human h) h.Downed = true; }
    }

    public sealed class TaskCraft
    {
        public Entities.CraftingBill Bill;
        public IEnumerable<Toil> GetToils()
        {
            yield return new Toil();
            yield return new ToilCraft { bill = Bill };
        }
    }
}

namespace Ascent.Things
{
    public class HairStyleDec : Dec.Dec
    {
        public static List<HairStyleDec> AllMaleStyles = new();
        public static List<HairStyleDec> AllFemaleStyles = new();
        public string Gender = "Male";
    }

    public sealed class AppearanceData
    {
        public HairStyleDec HairStyle;
        public Color HairColor;
        public Color SkinColor;
    }

    public enum Gender { Male, Female }

    public static class RigController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string UpdateAppearance(Type rig, AppearanceData appearance, Gender gender) =>
            appearance.HairStyle?.DecName ?? throw new NullReferenceException("the pawn has no hair style");
    }
}
