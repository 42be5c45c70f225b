// Stand-in for the game ("Ascent of Ashes"): its root node runs a short scripted session — native mods and Decs
// loaded, a map activated, frames, a save and a load, one of each call the mod loader hooks, the mods' assets
// loaded through ResourceLoader, back to the main menu — printing one line per step.
using System.Collections;
using System.Runtime.Loader;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Things;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.Engine
{
    /// <summary>The game's own mod menu: native mods in user://Mods, activated by user://ActiveMods.xml.</summary>
    public static class ModManager
    {
        public static string ModFolderPath = "";
        public static readonly List<string> Loaded = new();

        static string UserFile(string name) => ProjectSettings.GlobalizePath("user://" + name);

        public static IEnumerable<string> GetActiveMods()
        {
            string path = UserFile("ActiveMods.xml");
            return File.Exists(path) ? Recorder.ReadSimple<List<string>>(File.ReadAllText(path), "ActiveMods", path) ?? new List<string>() : new List<string>();
        }

        /// <summary>Loads every active mod's assemblies. One that fails to load ends mod loading, and the mod list is deleted.</summary>
        public static void LoadMods()
        {
            foreach (var key in GetActiveMods())
            {
                string dir = Path.Combine(ModFolderPath, key), about = Path.Combine(dir, "About.xml");
                var meta = File.Exists(about) ? Recorder.ReadSimple<ModMetaData>(File.ReadAllText(about), "ModInfo", about) : new ModMetaData { Name = key };
                string assemblies = Path.Combine(dir, "Assembly");
                foreach (var dll in Directory.Exists(assemblies) ? Directory.GetFiles(assemblies, "*.dll") : Array.Empty<string>())
                {
                    try
                    {
                        AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
                    }
                    catch (Exception e)
                    {
                        GD.PushError($"Mod '{meta.Name}' failed to load {Path.GetFileName(dll)}: {e.Message} — mod loading stopped and the mod list was reset.");
                        File.Delete(UserFile("ModOrder.xml"));
                        File.Delete(UserFile("ActiveMods.xml"));
                        return;
                    }
                }
                Loaded.Add(key);
            }
        }

        public static void LoadModDecs(ParserModular parser)
        {
            foreach (var key in GetActiveMods())
            {
                string decs = Path.Combine(ModFolderPath, key, "Dec");
                if (Directory.Exists(decs)) parser.CreateModule(key).AddDirectory(decs);
            }
        }
    }

    /// <summary>The game's own resources that mods build on (the crop and outline materials).</summary>
    sealed class GameResources : ResourceFormatLoader
    {
        static readonly string[] Paths = { "res://Textures/Plants/PotatoMat.tres", "res://Textures/CustomOutlineMat.tres" };
        public override bool _RecognizePath(string path, StringName type) => Paths.Contains(path);
        public override bool _Exists(string path) => _RecognizePath(path, "");
        public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
        {
            var m = new ShaderMaterial { Shader = new Shader { Code = "shader_type spatial;\nvoid vertex() {\n}\n" } };
            if (path.Contains("Outline")) m.SetShaderParameter("Width", 0.01f);
            return m;
        }
    }

    public partial class GameRoot : Node
    {
        static void Say(string line) => GD.Print("[game] " + line);

        readonly MouseMode _mouse = new();
        readonly ExpeditionManager _expeditions = new();
        int _frame;
        Human _raider, _settler;

        public override void _Ready()
        {
            Say("Ascent of Ashes (stand-in) — GameRoot ready");
            ResourceLoader.AddResourceFormatLoader(new GameResources());
            string here = Path.GetDirectoryName(typeof(GameRoot).Assembly.Location)!;
            string pack = Path.Combine(here, "..", "aoa.pck");
            if (File.Exists(pack)) ProjectSettings.LoadResourcePack(pack);

            ModManager.ModFolderPath = ProjectSettings.GlobalizePath("user://Mods");
            string list = ProjectSettings.GlobalizePath("user://ActiveMods.xml");
            bool hadList = File.Exists(list);
            ModManager.LoadMods();
            Say($"native mods: {ModManager.Loaded.Count} loaded ({string.Join(", ", ModManager.Loaded)})" + (hadList ? $"; mod list {(File.Exists(list) ? "kept" : "DELETED")}" : ""));

            var parser = new ParserModular();
            string decs = new[] { Path.Combine(here, "Decs"), Path.Combine(here, "..", "Decs") }.FirstOrDefault(Directory.Exists) ?? Path.Combine(here, "Decs");
            parser.CreateModule("Core").AddDirectory(decs);
            ModManager.LoadModDecs(parser);
            parser.Finish();
            HairStyleDec.AllMaleStyles = Database<HairStyleDec>.List.Where(h => h.Gender == "Male").ToList();
            HairStyleDec.AllFemaleStyles = Database<HairStyleDec>.List.Where(h => h.Gender == "Female").ToList();
            FactionDecOf.Player = Database<FactionDec>.Get("Player");
            Say($"decs: {Database.Count} loaded, items: {string.Join(", ", Database<ItemDec>.List.Select(i => i.DecName))}");

            World.Active = new World(new MapData { Seed = 1234, Name = "Ashfall" });
            World.Active.ActivateMap();
            MainMenu.InGame = true;
            Say($"map '{World.Active.HomeMap.Data.Name}' active (seed {World.Active.HomeMap.Data.Seed})");

            _raider = new Human { Name = "Raider", Faction = Database<FactionDec>.Get("Raiders") };
            _settler = new Human { Name = "Settler", Faction = FactionDecOf.Player };
            var group = new AgentGroup { Faction = _raider.Faction };
            group.SpawnAgents(World.Active.ActiveMap, null, new List<Agent> { _raider, _settler }, "raid");
            Say($"agent group spawned: {group.Members.Count} ({group.Faction?.DisplayName})");
        }

        public override void _Process(double delta)
        {
            if (!MainMenu.InGame) return;
            _mouse.Update(delta);
            if (SaveMenu.PendingLoad is { } loaded)
            {
                SaveMenu.PendingLoad = null;
                World.Active = new World(loaded);
                World.Active.ActivateMap();
                World.Active.HomeMap.Spawned.AddRange(new Entity[] { _raider, _settler });
                Say($"loaded the save (seed {World.Active.HomeMap.Data.Seed})");
            }
            if (++_frame == 60) SaveAndLoad();
            if (_frame == 62) Play();
        }

        void SaveAndLoad()
        {
            Say($"{_mouse.Frames} frames played");
            SaveMenu.StartSaveToFile("slot1");
            string save = SaveMenu.GetSaveFilePath("slot1");
            Say($"saved {Path.GetFileName(save)}; mod sidecar {(File.Exists(save + ".renrimex") ? "written" : "absent")}");
            SaveMenu.StartLoadFromFile("slot1");
        }

        void Play()
        {

            var mine = Database<DestinationDec>.Get("OldMine");
            _expeditions.AddDestination(mine);
            _expeditions.StartExpedition(new Expedition { Destination = new Destination { Dec = mine } });
            Say($"destination discovered and expedition started: {mine?.Label}");

            _raider.Kill();
            _ = new TaskIncapacitated(_settler);
            var health = new ComplexHealthTracker { owner = _settler };
            health.Damage(new DamageData { Amount = 12.5 });
            Say($"raider killed, settler downed, settler health {health.Health}");

            var appearance = new AppearanceData { HairColor = new Color(0.3f, 0.2f, 0.1f), SkinColor = new Color(0.8f, 0.6f, 0.5f) };
            try { Say("pawn with no hair style loads with: " + RigController.UpdateAppearance(typeof(Human), appearance, Ascent.Things.Gender.Female)); }
            catch (Exception e) { Say("pawn with no hair style fails: " + e.Message); }

            var tiles = new List<TileData>();
            for (int x = 0; x < 4; x++) for (int z = 0; z < 2; z++) tiles.Add(new TileData { Coordinates = new TileCoordinates { X = x, Z = z } });
            var grid = FurniturePlacementValidator.GetOccupiedTiles2D(tiles, 4, 2);
            Say("4 x 2 footprint, first row: " + string.Join(" ", Enumerable.Range(0, 4).Select(c => grid[0, c])));

            var bill = new CraftingBill { Station = new CraftingStation { Dec = Database<BuildingDec>.Get("Forge") } };
            var craft = new TaskCraft { Bill = bill }.GetToils().OfType<ToilCraft>().First();
            Say($"crafting at {bill.Station.Dec?.DecName}: work animation {craft.AnimType?.DecName ?? "(standing)"}");

            foreach (var item in Database<ItemDec>.List.Where(i => i.Renderer != null && i.Renderer.MeshPath.Contains('/')))
            {
                var scene = ResourceLoader.Load<PackedScene>("res://" + item.Renderer.MeshPath + ".tscn");
                if (scene?.Instantiate() is not Node3D attached) { Say($"{item.DecName}: scene {item.Renderer.MeshPath} not found"); continue; }
                var renderer = new MeshRenderer { AttachedEffect = attached, Owner = new Building() };
                renderer.StartRendering();
                var ghost = new MeshRenderer { AttachedEffect = (Node3D)scene.Instantiate(), Owner = new BuildSite() };
                ghost.StartRendering();
                Say($"{item.DecName}: scene {item.Renderer.MeshPath} attached, culling {renderer.CullingItems.Count} mesh(es); on a blueprint {(ghost.AttachedEffect.Visible ? "shown" : "hidden")}");
            }

            foreach (var item in Database<ItemDec>.List.Where(i => i.Icon.Contains('/')))
            {
                var icon = ResourceLoader.Load<Texture2D>("res://" + item.Icon + ".png");
                Say($"{item.DecName}: icon {item.Icon} " + (icon == null ? "missing" : $"{icon.GetWidth()}x{icon.GetHeight()} {icon.GetImage()?.GetFormat()}"));
            }

            MainMenu.ReturnFromGame();
            Say("returned to the main menu; quitting");
            GetTree().Quit(0);
        }
    }
}
