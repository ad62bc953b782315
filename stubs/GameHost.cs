// Stand-in for the game itself around the plug-in: it holds the game's singletons, loads a home
// from a world file (JSON) as loading a save would, and carries out what the player does: open
// the click menu or the build shop, open the Layout screen, remove a piece, install a package,
// go on a trip, switch the language. Notices the game shows the player go to Noticed.
using System.Text.Json;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameCore.HotUpdate
{
    public sealed record WorldFile(
        string Language = "en", string Mode = "Initial", int Chapter = 1, int PlayerSelect = 1,
        int Home = 1, int Away = 2, int YardSpots = 8, int MaxCapacity = 40,
        List<WorldFurniture>? Furniture = null, List<WorldItem>? Items = null, List<WorldMapPoint>? MapPoints = null,
        List<WorldGuidance>? Guidance = null, List<WorldSlot>? Slots = null, Dictionary<string, float[]>? Nodes = null,
        List<WorldPackage>? Packages = null, List<WorldPiece>? Pieces = null, Dictionary<string, int>? Counters = null,
        List<int>? Demolished = null, Dictionary<string, Dictionary<string, string>>? Texts = null);

    public sealed record WorldFurniture(int Id, string Name, int Slot, string? Local = null, bool Move = true, bool Remove = true,
        int Bag = 0, string? Icon = null, int Price = 0, int Pawn = 0, string? Model = null);

    public sealed record WorldItem(int Target, int Price);

    public sealed record WorldMapPoint(int Id, int Type, int Chapter = 0);

    public sealed record WorldGuidance(int Furniture, int MapPoint, string? Point, int ChapterType = 1, int PlayerSelect = 0,
        int PosType = 1, bool LootSeed = false, bool Show = true, int Package = 0, int Items = 0);

    /// <summary>One of the game's own build spots: its slot row, its place on the map and its box in the scene.</summary>
    public sealed record WorldSlot(int Id, string Name, int Type, float[] At, int Map = 1);

    public sealed record WorldPackage(int Furniture, bool Bought = false, int Paid = 0, int Dye = 0, bool Busy = false);

    public sealed record WorldPiece(int Furniture, string? Spot = null, int Items = 0, string? Plant = null, int Dye = 0,
        bool Anchor = false, bool RemoveHidden = false);

    public static class GameHost
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        };

        public static readonly Dictionary<Type, object> Singletons = [];
        public static string Language { get; set; } = "en";
        public static Dictionary<string, Dictionary<string, string>> Texts { get; private set; } = [];

        /// <summary>A notice the game shows the player: its title and its line.</summary>
        public static event Action<string, string>? Noticed;

        private static WorldFile _file = new();
        private static MapNodeSearch? _search;

        public static ReduxUISystem Ui => Get<ReduxUISystem>() ?? Set(new ReduxUISystem());
        public static BattleLogicWorld? World => Get<BattleLogicWorld>();
        public static AgentManager? Agents => World?._AgentManager;
        public static BuildComponent? Build => Agents?.GetLeadingRole()?.GetBuild();

        public static T? Get<T>() where T : class => Singletons.GetValueOrDefault(typeof(T)) as T;

        public static T Set<T>(T value) where T : class
        {
            Singletons[typeof(T)] = value;
            return value;
        }

        public static void Notice(string title, string text) => Noticed?.Invoke(title, text);

        /// <summary>Ends the game: no world, config or save is left.</summary>
        public static void Unload()
        {
            Singletons.Clear();
            GameCounter.Cur = null;
            foreach (var root in SceneManager.Scenes.SelectMany(scene => scene.GetRootGameObjects())) UnityEngine.Object.Destroy(root);
            SceneManager.Scenes.Clear();
        }

        /// <summary>Loads the home of a world file, the way the game loads a save.</summary>
        public static void Load(string path)
        {
            _file = JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), Json)!;
            var file = _file;
            Unload();
            Language = file.Language;
            Texts = file.Texts ?? [];

            var config = Set(new ConfigManager());
            ConfigManager.PlayerSelectId = file.PlayerSelect;
            foreach (var row in file.Furniture ?? [])
                config._Config_Furniture_Dict![row.Id] = new Config_Furniture
                {
                    ID = row.Id, Name = row.Name, Name_Local = row.Local, ICON = row.Icon, SlotType = row.Slot, BagId = row.Bag,
                    FurniturePrice = row.Price, PawnPrice = row.Pawn, PackageModel = row.Model,
                    MoveFunc = row.Move ? [1] : [], RemoveFunc = row.Remove ? [1] : [],
                };
            foreach (var item in file.Items ?? []) config.Items[config.Items.Count + 1] = new Config_Item(item.Target, item.Price);
            foreach (var point in file.MapPoints ?? []) config.MapPoints[point.Id] = new Config_MapPoint(point.Id, point.Type, point.Chapter);
            var index = 0;
            foreach (var row in file.Guidance ?? [])
                config._Config_GuidanceFurniture_Dict![++index] = new Config_GuidanceFurniture
                {
                    FurnitureId = row.Furniture, MapPointID = row.MapPoint, PosPoint = row.Point, ChapterType = row.ChapterType,
                    PlayerSelectId = row.PlayerSelect, PosType = row.PosType, IsLootSeed = row.LootSeed, IsShow = row.Show,
                    PackageID = row.Package, ItemIdList = [.. Enumerable.Range(1, row.Items)],
                };
            var map = config.Maps[file.Home] = new Config_Map();
            foreach (var (name, at) in file.Nodes ?? []) map._NodeMap_k__BackingField![name] = Vector(at);

            // The scene: the home, its BuildingPos root with a box per build spot, and the Layout screen.
            var home = new GameObject("Home");
            var root = new GameObject("BuildingPos");
            root.SetActive(false);
            root.transform.SetParent(home.transform);
            foreach (var slot in file.Slots ?? [])
            {
                config._mapSlotByName![slot.Name] = new Config_MapSlot { ID = slot.Id, Name = slot.Name, Type = slot.Type, MapID = slot.Map, IsOpen = true };
                map._BuildingNodeMap_k__BackingField![slot.Name] = Vector(slot.At);
                map._BuildingNodeRotationMap_k__BackingField![slot.Name] = Quaternion.identity;
                map._BuildingNodeActionPosMap_k__BackingField![slot.Name] = Vector([slot.At[0], slot.At[1], slot.At[2] + 1]);
                map._BuildingNodeActionRotationMap_k__BackingField![slot.Name] = Quaternion.identity;
                var box = new GameObject(slot.Name);
                box.transform.SetPositionAndRotation(Vector(slot.At), Quaternion.identity);
                box.transform.SetParent(root.transform);
                var cube = new GameObject("BuildingPos_Cube");
                cube.AddComponent<ShowState>();
                cube.transform.SetPositionAndRotation(Vector(slot.At), Quaternion.identity);
                cube.transform.SetParent(box.transform);
            }
            var screen = new GameObject("LayoutScreen");
            screen.SetActive(false);
            _search = screen.AddComponent<MapNodeSearch>();
            _search.Root = root.transform;
            SceneManager.Scenes.Add(new Scene("Home", home, screen));

            var world = Set(new BattleLogicWorld { GameModeKey = Enum.Parse<GameMode>(file.Mode) });
            var agents = world._AgentManager = new AgentManager { Config = config, World = world, HomeMapPoint = file.Home };
            Set(new GameSaveManager { gameSave = new GameSave { InitChapterId = file.Chapter } });
            GameCounter.Cur = new GameCounter();
            foreach (var (key, value) in file.Counters ?? []) GameCounter.Cur.GameCounterDict![key] = value;

            // The save's agents are read after the game drops the ones saved twice.
            var saved = Enumerable.Range(0, (file.Packages?.Count ?? 0) + (file.Pieces?.Count ?? 0)).Select(i => (long)i).ToList();
            agents.DeduplicateAgentSavesForLoad(saved);

            var role = agents.Role = agents.Add(new LeadingRole());
            var build = new BuildComponent
            {
                Agents = agents, Map = map, MaxCapacity = file.MaxCapacity,
                PackageSpots = [.. Enumerable.Range(1, file.YardSpots).Select(n => $"HomePackage{n}")],
            };
            foreach (var id in file.Demolished ?? []) build.Demolished.Add(id);
            role.Parts.Add(build);
            role.Parts.Add(new UserComponent { MapConfigId = world.GameModeKey == GameMode.ExpeditionModel ? file.Away : file.Home });
            role.Parts.Add(new TransformComponent { Position = new Vector3(0, 0, -5) });
            foreach (var package in file.Packages ?? [])
            {
                var bag = agents.Add(new BagFurniture { _FurnitureConfigId_k__BackingField = package.Furniture, DyeSlot = package.Dye, IsShow = !package.Busy });
                build.PackagePointMap[bag.InstanceId] = build.FreeSpot()!;
                if (package.Bought) build.AddPurchased(bag.InstanceId, 7000 + bag.InstanceId, package.Paid);
            }
            foreach (var savedPiece in file.Pieces ?? [])
            {
                // A piece saved on a spot with no slot row loads without its spot.
                var spot = savedPiece.Spot is { } name && config._mapSlotByName!.ContainsKey(name) ? name : null;
                var piece = agents.AddFurniture(savedPiece.Furniture, spot, file.Home);
                piece.DyeSlot = savedPiece.Dye;
                piece.IsAnchor = savedPiece.Anchor;
                piece.IsRemoveHidden = savedPiece.RemoveHidden;
                if (savedPiece.Plant is { } plant) piece.Parts.Add(new PlantComponent { State = Enum.Parse<PlantState>(plant) });
                if (savedPiece.Items > 0) world.ItemManager!.Held[piece.InstanceId] = [.. Enumerable.Range(1, savedPiece.Items)];
            }
            agents.LoadFurnitureFromGuidance(file.Chapter, file.PlayerSelect, new(), null);
        }

        /// <summary>Home (the Initial mode, at the home's map point) or an expedition.</summary>
        public static void Go(bool home)
        {
            World!.GameModeKey = home ? GameMode.Initial : GameMode.ExpeditionModel;
            Agents!.GetLeadingRole()!.Parts.OfType<UserComponent>().First().MapConfigId = home ? _file.Home : _file.Away;
        }

        /// <summary>The build shop page, a row for each bought package in the yard.</summary>
        public static void OpenShop()
        {
            var build = Build!;
            var config = Get<ConfigManager>()!;
            var state = new State_Web_BuildShop();
            var ids = build.PackagePointMap.GetEnumerator();
            while (ids.MoveNext())
            {
                if (!build.PurchaseSourceMap!.ContainsKey(ids.Current.Key) || Agents!.GetAgent(ids.Current.Key) is not BagFurniture bag) continue;
                var row = config.Get_Config_Furniture(bag._FurnitureConfigId_k__BackingField);
                var item = new Data_Web_BuildShop_Package { Index = state.Packages!.Count, PaidGold = build.GetPurchasePaid(bag.InstanceId) };
                item.ConfigId.Value = bag._FurnitureConfigId_k__BackingField;
                item.Name.Value = row?.Name ?? "";
                item.SizeName.Value = GameKey.GetSlotTypeName(row?.SlotType ?? 0);
                state.Packages.Add(item);
                var slot = Enumerable.Range(0, state.Slots!.Count).Select(i => state.Slots[i]).FirstOrDefault(s => s.SlotTypeId == (row?.SlotType ?? 0));
                if (slot is null) state.Slots.Add(slot = new Data_Web_BuildShop_Slot { SlotTypeId = row?.SlotType ?? 0 });
                slot.Current.Value++;
            }
            state.EnsureReactivePropertiesInitialized();
            state.PackageCapacity!.Value = build.GetPurchaseCount();
            state.PackageMaxCapacity!.Value = Math.Min(build.GetMaxCapacity(), build.GetPurchaseCount() + build.GetFreePackagePointCount());
            Ui.Open<WebUI_BuildShop, State_Web_BuildShop>(state);
        }

        public static void CloseShop() => Ui.Close<WebUI_BuildShop>();

        public static State_Web_BuildShop? Shop =>
            Ui.IsUIActive(Il2CppInterop.Runtime.Il2CppType.Of<WebUI_BuildShop>())
            && Ui.reduxStoreLayer!.stateTree!.TryGetValue(Il2CppInterop.Runtime.Il2CppType.Of<State_Web_BuildShop>(), out var state)
                ? state as State_Web_BuildShop : null;

        /// <summary>The Layout screen: plan mode, and the spot search shows the build spots.</summary>
        public static void Layout(bool open)
        {
            World!.IsPlanMode = open;
            _search!.gameObject.SetActive(open);
            _search.Root!.gameObject.SetActive(open);
            if (open) _search.ShowBuildingPos();
        }

        public static MapNodeSearch? Search => _search;

        /// <summary>The player removes a placed piece.</summary>
        public static bool Remove(long id)
        {
            if (Agents?.GetAgent(id) is not Furniture piece) return false;
            AE_DisableFurniture.DemolishFurniture(piece);
            return piece.IsDead;
        }

        public static string? SlotOf(Furniture piece) => piece.GetSlot();

        private static Vector3 Vector(float[] at) => new(at[0], at[1], at[2]);
    }
}
