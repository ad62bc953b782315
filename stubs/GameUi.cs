// Stand-in for the game's UI side: the redux page states of the click menu and the build shop,
// the Layout screen's spot search, the show state of a spot box, the observable list and reactive
// property the pages bind to, and WebView, the game's web UI that runs the pages' scripts (here it
// only hands each script to whoever listens, since no browser runs) and carries their messages back.
using System.Runtime.CompilerServices;
using GameCore.HotUpdate;
using GameCore.Scripts;
using Il2CppInterop.Runtime;
using Il2Generic = Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace ObservableCollections
{
    public sealed class ObservableList<T>
    {
        public Il2Generic.List<T> list = new();

        public int Count => list.Count;
        public T this[int index] { get => list[index]; set => list[index] = value; }
        public void Add(T item) => list.Add(item);
        public void RemoveAt(int index) => list.RemoveAt(index);
    }
}

namespace GameCore.Scripts
{
    public sealed class ShowState : MonoBehaviour;
}

namespace GameCore.HotUpdate.Battle.Show
{
    /// <summary>The Layout screen's search over the build spots.</summary>
    public sealed class MapNodeSearch : MonoBehaviour
    {
        internal Transform? Root;

        public Il2Generic.Dictionary<string, ShowState>? _buildingPosShowStates = new();
        public Il2Generic.Dictionary<string, string>? _slotBaseStates = new();
        public string? _hoveredSlotNode;
        public string? _hoverPaintedSlot;
        public int _pendingFilterSlotType;
        public int _pendingFilterFloorId;
        internal int ShownSlotType;
        internal int ShownFloorId;

        /// <summary>Shows the spots: every box under the root with its cube's show state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowBuildingPos()
        {
            for (var i = 0; Root is not null && i < Root.childCount; i++)
            {
                var box = Root.GetChild(i);
                if (box.Find("BuildingPos_Cube")?.GetComponent<ShowState>() is { } show)
                {
                    _buildingPosShowStates![box.name] = show;
                    _slotBaseStates![box.name] = "State01";
                }
            }
        }

        /// <summary>Nothing is drawn here, so a cube keeps the pose it has.</summary>
        public static void ApplyWallSlotCubePose(string point, Transform cube) { }

        public void SetSlotState(string point, ShowState show, string state, string tag) => _slotBaseStates![point] = state;

        public void FilterBuildingPosSlots(int slotType) => ShownSlotType = slotType;

        public void OnSwitchFloor(int floorId) => ShownFloorId = floorId;
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    public class BaseReduxState : Il2CppSystem.Object;

    public sealed class ReduxStoreLayer
    {
        public Il2Generic.Dictionary<Il2CppSystem.Type, BaseReduxState>? stateTree = new();
    }

    public sealed class ReduxUISystem : Il2CppSystem.Object
    {
        internal readonly HashSet<Il2CppSystem.Type> Active = [];

        public ReduxStoreLayer? reduxStoreLayer = new();

        /// <summary>How often a page was asked to redraw from its state.</summary>
        public int Redraws { get; private set; }

        public bool IsUIActive(Il2CppSystem.Type type) => Active.Contains(type);

        public void TriggerStateSubscribe(BaseReduxState state, bool force) => Redraws++;

        internal void Open<TPage, TState>(TState state) where TState : BaseReduxState
        {
            reduxStoreLayer!.stateTree![Il2CppType.Of<TState>()] = state;
            Active.Add(Il2CppType.Of<TPage>());
        }

        internal void Close<TPage>() => Active.Remove(Il2CppType.Of<TPage>());
    }

    public sealed class ReactiveProperty<T>(T value)
    {
        public ReactiveProperty() : this(default!) { }

        public T Value = value;
    }

    public sealed class WebUI_SelectMenu;

    public sealed class State_Web_SelectMenu : BaseReduxState
    {
        public long SelectLogicId;
    }

    public static class Ac_SelectMenu_Open
    {
        /// <summary>Opens the click menu on a package or a placed piece.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(long FurnitureLogicId) =>
            GameHost.Ui.Open<WebUI_SelectMenu, State_Web_SelectMenu>(new State_Web_SelectMenu { SelectLogicId = FurnitureLogicId });
    }

    public static class Ac_SelectMenu_Close
    {
        public static void SendAction() => GameHost.Ui.Close<WebUI_SelectMenu>();
    }

    public sealed class WebUI_BuildShop;

    public sealed class State_Web_BuildShop : BaseReduxState
    {
        public ObservableCollections.ObservableList<Data_Web_BuildShop_Package>? Packages = new();
        public ObservableCollections.ObservableList<Data_Web_BuildShop_Slot>? Slots = new();
        public ReactiveProperty<int>? PackageCapacity;
        public ReactiveProperty<int>? PackageMaxCapacity;

        public void EnsureReactivePropertiesInitialized()
        {
            PackageCapacity ??= new();
            PackageMaxCapacity ??= new();
        }
    }

    public sealed class Data_Web_BuildShop_Package
    {
        public int Index;
        public int PaidGold;
        public ReactiveProperty<int> ConfigId = new();
        public ReactiveProperty<string> Name = new("");
        public ReactiveProperty<string> Icon = new("");
        public ReactiveProperty<string> SizeName = new("");
    }

    public sealed class Data_Web_BuildShop_Slot
    {
        public int SlotTypeId;
        public ReactiveProperty<int> Current = new();
    }

    /// <summary>
    /// The game's web UI. Scripts it is given go to Evaluated (no browser runs here); a page posts
    /// its messages through the bridge function window.postToGame, which arrive as Post.
    /// </summary>
    public static class WebView
    {
        public static bool IsLoaded { get; set; } = true;

        /// <summary>Moves each time the web UI loads its pages again, which drops every script given before.</summary>
        public static int Generation { get; private set; }

        /// <summary>Where the web UI keeps its icons, as file names the pages load from icons/.</summary>
        public static string IconFolder { get; set; } = "web/icons";

        public static event Action<string>? Evaluated;
        public static event Action<string>? Received;

        public static bool Evaluate(string script)
        {
            if (!IsLoaded) return false;
            Evaluated?.Invoke(script);
            return true;
        }

        public static void Post(string message) => Received?.Invoke(message);

        public static void Reload() => Generation++;
    }
}
