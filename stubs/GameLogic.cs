// Stand-in for the game's own logic types (GameCore.HotUpdate.Battle.Logic) that the plug-in
// reads and calls: the config tables, the world and its agents, the player's build component with
// the yard's package spots and purchase records, demolishing, and the start procedure that sets
// house fixtures down. Each member does the plain thing its name says; GameHost loads them from a
// world file.
using System.Runtime.CompilerServices;
using GameCore.HotUpdate;
using Il2Dictionary = Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Logic
{
    public sealed class ConfigManager : Il2CppSystem.Object
    {
        public Il2Dictionary.Dictionary<int, Config_Furniture>? _Config_Furniture_Dict = new();
        public Il2Dictionary.Dictionary<int, Config_GuidanceFurniture>? _Config_GuidanceFurniture_Dict = new();
        public Il2Dictionary.Dictionary<string, Config_MapSlot>? _mapSlotByName = new();
        internal readonly Dictionary<int, Config_MapPoint> MapPoints = [];
        internal readonly Dictionary<int, Config_Map> Maps = [];
        internal readonly Il2Dictionary.Dictionary<int, Config_Item> Items = new();
        internal static int PlayerSelectId;

        public Config_MapPoint? Get_Config_MapPoint(int id) => MapPoints.GetValueOrDefault(id);

        public Config_Furniture? Get_Config_Furniture(int id) =>
            _Config_Furniture_Dict is { } rows && rows.TryGetValue(id, out var row) ? row : null;

        public Il2Dictionary.Dictionary<int, Config_Item> Get_Config_Item_All() => Items;

        public Config_Map? Get_Config_Map(int id) => Maps.GetValueOrDefault(id);

        public static int GetCurrentPlayerSelectId() => PlayerSelectId;
    }

    public sealed class Config_Furniture : Il2CppSystem.Object
    {
        public int ID;
        public string? Name;
        public string? Name_Local;
        public string? ICON;
        public int SlotType;
        public int BagId;
        public int FurniturePrice;
        public int PawnPrice;
        public List<int>? MoveFunc;
        public List<int>? RemoveFunc;
        /// <summary>The package model the game makes a package of this furniture with; none, no package.</summary>
        public string? PackageModel;
    }

    public sealed class Config_GuidanceFurniture : Il2CppSystem.Object
    {
        public int FurnitureId;
        public int MapPointID;
        public int ChapterType;
        public int PlayerSelectId;
        public int PosType;
        public bool IsLootSeed;
        public bool IsShow;
        public string? PosPoint;
        public int PackageID;
        public List<int>? ItemIdList, ItemIdList_P1, ItemIdList_P2, ItemIdList_P3, ItemIdList_P4;
    }

    public sealed class Config_MapPoint(int id, int type, int chapterId)
    {
        public int ID = id;
        public int Type = type;
        public int ChapterID = chapterId;
    }

    public sealed class Config_Item(int target, int price)
    {
        public int TargetFurnitureID = target;
        public int price = price;
    }

    public sealed class Config_Map : Il2CppSystem.Object
    {
        public Il2Dictionary.Dictionary<string, Vector3>? _BuildingNodeMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<string, Quaternion>? _BuildingNodeRotationMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<string, Vector3>? _BuildingNodeActionPosMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<string, Quaternion>? _BuildingNodeActionRotationMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<string, Vector3>? _NodeMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<string, Quaternion>? _NodeRotationMap_k__BackingField = new();
    }

    public sealed class Config_MapSlot
    {
        public int ID;
        public int MapID;
        public string Name = "";
        public bool IsOpen;
        public bool DemoTwoIsOpen;
        public int Type;
        public int Room;
        public bool IsExtendable;
        public string UnlockTag = "";
        public int TowerRow;
    }

    public sealed class GameSave
    {
        public int InitChapterId;
    }

    public sealed class GameSaveManager : Il2CppSystem.Object
    {
        public GameSave? gameSave;
    }

    public static class GameKey
    {
        public const string Text_FF_PlantingCantRemove = "The plant is still growing and can't be removed.";

        public static string GetSlotTypeName(int slotType) => $"Slot type {slotType}";
    }

    public enum GameMode
    {
        Initial = 0,
        ExpeditionModel = 1,
        Endless = 2,
    }

    public sealed class ItemManager
    {
        internal readonly Dictionary<long, List<int>> Held = [];

        public List<int>? GetItemDataList(long instanceId) => Held.GetValueOrDefault(instanceId);
    }

    public sealed class BattleLogicWorld : Il2CppSystem.Object
    {
        public GameMode GameModeKey;
        public bool IsPlanMode;
        public ItemManager? ItemManager = new();
        public AgentManager? _AgentManager;
    }

    public sealed class GameCounter
    {
        public static GameCounter? Cur { get; set; }

        public Il2Dictionary.Dictionary<string, int>? GameCounterDict = new();
    }

    public class BaseAgent : Il2CppSystem.Object
    {
        internal readonly List<object> Parts = [];
        internal AgentManager Owner = null!;

        public long InstanceId;

        /// <summary>The agent's components, as the game's agent tools find them.</summary>
        public IReadOnlyList<object> Components => Parts;
    }

    public sealed class LeadingRole : BaseAgent;

    public sealed class Furniture : BaseAgent
    {
        public int AgentConfigId;
        public int DyeSlot;
        public int MapConfigId;
        public bool IsDead;
        public bool _IsShow_k__BackingField = true;
        public bool _IsGuidanceFurniture_k__BackingField;
        internal bool IsAnchor;
        internal bool IsRemoveHidden;

        public bool IsShow => _IsShow_k__BackingField;
        public bool IsGuidanceFurniture => _IsGuidanceFurniture_k__BackingField;

        public bool IsSoleMainEventAnchor(int configId) => IsAnchor && configId == AgentConfigId;
        public bool IsDemolishHiddenOutsideEndless() => IsRemoveHidden;
    }

    public sealed class BagFurniture : BaseAgent
    {
        public bool IsShow = true;
        public int DyeSlot;
        public bool _IsDoorBox_k__BackingField;
        public int _FurnitureConfigId_k__BackingField;
    }

    public sealed class SlotComponent
    {
        public string? _SlotName_k__BackingField;
    }

    public enum PlantState
    {
        Normal = 0,
        Waiting = 1,
        Growing = 2,
    }

    public sealed class PlantComponent
    {
        public PlantState State;
    }

    public sealed class TransformComponent
    {
        public Vector3 Position;
    }

    public sealed class UserComponent
    {
        public int MapConfigId;
    }

    public sealed class AgentManager : Il2CppSystem.Object
    {
        internal readonly Dictionary<long, BaseAgent> Agents = [];
        internal ConfigManager Config = null!;
        internal BattleLogicWorld World = null!;
        internal LeadingRole? Role;
        internal int HomeMapPoint;
        private long _nextId = 1000;

        public Il2Dictionary.List<Furniture> GetAllFurnitures()
        {
            var all = new Il2Dictionary.List<Furniture>();
            foreach (var agent in Agents.Values)
                if (agent is Furniture furniture) all.Add(furniture);
            return all;
        }

        public BaseAgent? GetAgent(long id) => Agents.GetValueOrDefault(id);

        public void RemoveFurniture(long id) => Agents.Remove(id);

        public LeadingRole? GetLeadingRole() => Role;

        /// <summary>Drops save entries of one agent id that a save holds twice, before the agents load.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DeduplicateAgentSavesForLoad(List<long> savedIds)
        {
            var before = savedIds.Count;
            var seen = new HashSet<long>();
            savedIds.RemoveAll(id => !seen.Add(id));
            return before - savedIds.Count;
        }

        /// <summary>
        /// The start procedure: sets down each house fixture of the chapter and the player's
        /// choice that is not demolished, not standing and not left out by id or by spot.
        /// </summary>
        public void LoadFurnitureFromGuidance(int chapterId, int playerSelectId,
            Il2Dictionary.HashSet<int> taken, Il2Dictionary.HashSet<string>? takenSpots)
        {
            var demolished = Role?.GetBuild()?.GetDemolishedGuidanceIds();
            var entries = Config._Config_GuidanceFurniture_Dict!.GetEnumerator();
            while (entries.MoveNext())
            {
                var row = entries.Current.Value;
                if (!row.IsShow || row.ChapterType is not (1 or -1)
                    || (row.PlayerSelectId > 0 && row.PlayerSelectId != playerSelectId)
                    || taken.Contains(row.FurnitureId) || demolished?.Contains(row.FurnitureId) == true
                    || (row.PosPoint is { } point && takenSpots?.Contains(point) == true)
                    || Agents.Values.OfType<Furniture>().Any(piece => piece.IsGuidanceFurniture && piece.AgentConfigId == row.FurnitureId))
                    continue;
                var piece = AddFurniture(row.FurnitureId, null, row.MapPointID);
                piece._IsGuidanceFurniture_k__BackingField = true;
            }
        }

        internal T Add<T>(T agent) where T : BaseAgent
        {
            agent.InstanceId = ++_nextId;
            agent.Owner = this;
            Agents[agent.InstanceId] = agent;
            return agent;
        }

        internal Furniture AddFurniture(int configId, string? spot, int mapPoint)
        {
            var piece = Add(new Furniture { AgentConfigId = configId, MapConfigId = mapPoint });
            piece.Parts.Add(new SlotComponent { _SlotName_k__BackingField = spot });
            piece.Parts.Add(new TransformComponent());
            return piece;
        }
    }

    public sealed class BuildComponent
    {
        public const int PAID_UNKNOWN = -1;

        internal AgentManager Agents = null!;
        internal Config_Map Map = null!;
        internal List<string> PackageSpots = [];
        internal int MaxCapacity;
        internal readonly Il2Dictionary.HashSet<int> Demolished = new();

        public Il2Dictionary.Dictionary<long, string> _PackagePointMap_k__BackingField = new();
        public Il2Dictionary.Dictionary<long, long>? PurchaseSourceMap = new();
        public Il2Dictionary.Dictionary<long, int>? PurchasePaidMap = new();

        public Il2Dictionary.Dictionary<long, string> PackagePointMap => _PackagePointMap_k__BackingField;

        public Il2Dictionary.HashSet<int>? GetDemolishedGuidanceIds() => Demolished;

        public int GetFreePackagePointCount() => PackageSpots.Count(spot => !SpotsInUse().Contains(spot));

        public int GetPurchaseCount() => PurchaseSourceMap!.Count;

        public int GetMaxCapacity() => MaxCapacity;

        public int GetPurchasePaid(long id) => PurchasePaidMap!.TryGetValue(id, out var paid) ? paid : PAID_UNKNOWN;

        /// <summary>Makes a package of the furniture on the first free spot; 0 with no spot or no package model.</summary>
        public long CreateBagFurniture(int configId, Vector3 position, bool isDoorBox, int dyeSlot)
        {
            var row = Agents.Config.Get_Config_Furniture(configId);
            var spot = FreeSpot();
            if (string.IsNullOrEmpty(row?.PackageModel) || spot is null) return 0;
            var bag = Agents.Add(new BagFurniture { _FurnitureConfigId_k__BackingField = configId, _IsDoorBox_k__BackingField = isDoorBox, DyeSlot = dyeSlot });
            bag.Parts.Add(new TransformComponent { Position = position });
            PackagePointMap[bag.InstanceId] = spot;
            return bag.InstanceId;
        }

        public bool DestroyBagFurniture(long id)
        {
            if (!PackagePointMap.Remove(id)) return false;
            Agents.Agents.Remove(id);
            return true;
        }

        public bool AddPurchased(long id, long source, int paid)
        {
            PurchaseSourceMap![id] = source;
            PurchasePaidMap![id] = paid;
            return true;
        }

        public void RemovePurchased(long id)
        {
            PurchaseSourceMap!.Remove(id);
            PurchasePaidMap!.Remove(id);
        }

        /// <summary>Drops the map's entries whose package is gone.</summary>
        public void ReconcilePackagePoints(string reason)
        {
            var entries = PackagePointMap.GetEnumerator();
            while (entries.MoveNext())
                if (Agents.GetAgent(entries.Current.Key) is not BagFurniture) PackagePointMap.Remove(entries.Current.Key);
        }

        /// <summary>
        /// The player installs a yard package on an open build spot with a slot row and nothing on
        /// it: the package goes, a piece stands. 0 when it can't.
        /// </summary>
        public long Install(long packageId, string spot)
        {
            if (Agents.GetAgent(packageId) is not BagFurniture bag || !Map._BuildingNodeMap_k__BackingField!.ContainsKey(spot)
                || !Agents.Config._mapSlotByName!.ContainsKey(spot)
                || Agents.Agents.Values.OfType<Furniture>().Any(piece => piece.GetSlot() == spot))
                return 0;
            DestroyBagFurniture(packageId);
            RemovePurchased(packageId);
            var piece = Agents.AddFurniture(bag._FurnitureConfigId_k__BackingField, spot, Agents.HomeMapPoint);
            piece.DyeSlot = bag.DyeSlot;
            return piece.InstanceId;
        }

        internal string? FreeSpot()
        {
            var used = SpotsInUse();
            return PackageSpots.FirstOrDefault(spot => !used.Contains(spot));
        }

        private HashSet<string> SpotsInUse()
        {
            var used = new HashSet<string>();
            var entries = PackagePointMap.GetEnumerator();
            while (entries.MoveNext()) used.Add(entries.Current.Value);
            return used;
        }
    }

    public static class AE_DisableFurniture
    {
        /// <summary>Takes a piece down the game's way, unless something blocks it; a house fixture is marked demolished.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DemolishFurniture(Furniture furniture)
        {
            if (TryGetDemolishBlockTip(furniture, out _)) return;
            furniture.IsDead = true;
            furniture._IsShow_k__BackingField = false;
            if (furniture.IsGuidanceFurniture) furniture.Owner.Role?.GetBuild()?.Demolished.Add(furniture.AgentConfigId);
            furniture.Owner.World.ItemManager?.Held.Remove(furniture.InstanceId);
            furniture.Owner.RemoveFurniture(furniture.InstanceId);
        }

        public static bool TryGetDemolishBlockTip(Furniture furniture, out string tip)
        {
            var growing = furniture.Parts.OfType<PlantComponent>().Any(plant => plant.State == PlantState.Growing);
            tip = growing ? GameKey.Text_FF_PlantingCantRemove : "";
            return growing;
        }
    }

    internal static class AgentParts
    {
        internal static BuildComponent? GetBuild(this BaseAgent agent) => agent.Parts.OfType<BuildComponent>().FirstOrDefault();

        internal static string? GetSlot(this BaseAgent agent) =>
            agent.Parts.OfType<SlotComponent>().FirstOrDefault()?._SlotName_k__BackingField;
    }
}
