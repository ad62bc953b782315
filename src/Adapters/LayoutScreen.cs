/*
 * Keeps the game's spot search from its last ShowBuildingPos call and uses it to add or drop a
 * spot box by its point name. Join registers a box only while the screen root is active and then
 * reapplies whichever filter is pending; Leave clears every map the search keeps under that name,
 * hover marks included.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Show;
using GameCore.Scripts;
using UnityEngine;

namespace PackageBank.Adapters;

// Registers a spot box made while the Layout screen is open the way the
// screen holds its own: the pose of its "BuildingPos_Cube" child, its show
// state under its point, and the screen's pending slot-type or floor filter.
// Left out, the spot shows on every floor until the screen is opened again.
internal static partial class LayoutScreen
{
	private const string CubeName = "BuildingPos_Cube";
	private const string BaseState = "State01";

	// The screen's search, kept as the game shows its spots.
	public static void Apply(PatchKit hooks)
		=> hooks.Patch(typeof(LayoutScreen), typeof(MapNodeSearch),
			nameof(MapNodeSearch.ShowBuildingPos), postfix: nameof(AfterShowBuildingPos),
			failEffect: "",
			notes: "a spot where house furniture stood that opens while the Layout screen is open shows on every floor until the screen is opened again");

	private static MapNodeSearch? _search;

	/// <summary>
	/// Holds the last instance seen, replaced on each call.
	/// </summary>
	private static void AfterShowBuildingPos(MapNodeSearch __instance) => _search = __instance;

	/// <summary>
	/// The kept search while the Layout screen still shows it; null once the screen is closed or
	/// gone.
	/// </summary>
	private static MapNodeSearch? OpenSearch() =>
		_search != null && _search.gameObject.activeSelf ? _search : null;

	// Adds a box and its cube to the open screen.
	public static void Join(Transform root, GameObject box)
	{
		if (!root.gameObject.activeSelf) return;
		var search = OpenSearch();
		if (search?._buildingPosShowStates is null) return;
		var cube = box.transform.Find(CubeName);
		if (cube is null) return;
		var show = cube.GetComponent<ShowState>();
		if (show is null) return;

		// The box's name is the point key in the screen's maps, so Leave must be given the same
		// name.
		var point = box.name;
		box.SetActive(true);
		MapNodeSearch.ApplyWallSlotCubePose(point, cube);
		search._buildingPosShowStates[point] = show;
		search.SetSlotState(point, show, BaseState, "PackageBank");
		// A pending slot-type filter wins over a floor filter; with neither pending, nothing is
		// filtered again.
		if (search._pendingFilterSlotType > 0)
			search.FilterBuildingPosSlots(search._pendingFilterSlotType);
		else if (search._pendingFilterFloorId > 0)
			search.OnSwitchFloor(search._pendingFilterFloorId);
	}

	// Drops what the screen still holds under the point's name.
	public static void Leave(string name)
	{
		var search = OpenSearch();
		if (search is null) return;
		search._buildingPosShowStates?.Remove(name);
		search._slotBaseStates?.Remove(name);
		if (search._hoveredSlotNode == name) search._hoveredSlotNode = null;
		if (search._hoverPaintedSlot == name) search._hoverPaintedSlot = null;
	}
}
