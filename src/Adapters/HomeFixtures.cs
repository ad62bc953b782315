/*
 * Finds house fixtures whose copy stands somewhere else and tries to set each one back on its spot
 * through the game's start procedure. Repair and SetDownBoxed read the save's chapter and the
 * player selection, turn the game's start table into plain rows, gather every copy of the fixtures
 * concerned, and hand all of it to FixtureRepair to pick what to act on. SetDown then takes the
 * fixture's demolished mark off, runs the start procedure with every other entry left out, and
 * either takes the copy away or undoes its own run. RepairOnce keys on the agent manager's pointer
 * so each loaded game gets one pass.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackageBank.Core;

namespace PackageBank.Adapters;

// Puts a house fixture back on its spot when a copy of it stands for it
// elsewhere (a placed piece, a yard package or a bank entry): the game's own
// start procedure sets the fixture down again, and the copy is taken away
// once the fixture stands. A fixture that does not settle keeps its copy and
// its mark is left as it was.
internal sealed class HomeFixtures(Action<string> log)
{
	/// <summary>
	/// Names come as "name (id)", in the order FixtureRepair returned the fixtures; Repair fills
	/// these, and SetDownBoxed only logs.
	/// </summary>
	public sealed record Outcome(
		IReadOnlyList<string> SetDown,
		IReadOnlyList<string> Kept);

	// The map point type of the home.
	private const int HomeMapType = 1;

	private readonly Action<string> _log = log;
	/// <summary>
	/// Pointer of the agent manager the last pass ran for; zero means no pass counts as done, so
	/// the next call with any manager runs again.
	/// </summary>
	private nint _checked;
	/// <summary>
	/// Keys of "id copy" already logged by Kept, so repeated uninstall preps log each fixture and
	/// copy once until ResetKept.
	/// </summary>
	private readonly HashSet<string> _kept = [];

	// Repairs once per loaded game, and only at home.
	public bool RepairOnce(
		ConfigManager config,
		AgentManager agents,
		LeadingRole role,
		BuildComponent build,
		IReadOnlyList<BankEntry> banked,
		Action<int> clearEntry,
		Func<int, string> nameOf)
	{
		// The pointer is recorded before the pass, so a pass that throws is not retried for the
		// same manager.
		if (_checked == agents.Pointer || !IsAtHome(config, role))
			return false;
		_checked = agents.Pointer;
		var outcome = Repair(config, agents, build, banked, clearEntry, nameOf);
		// A pass that did not happen (the config was not ready) is repeated
		// at the next load rather than counted as done.
		if (outcome is null)
			_checked = nint.Zero;
		// True only when at least one fixture was set down; a null outcome, or one where every
		// fixture was kept, gives false.
		return outcome is { SetDown.Count: > 0 };
	}

	/// <summary>
	/// One pass without the once-per-load guard: null when the save or the start table is missing,
	/// otherwise the names set down and kept. Only fixtures the rows mark as packed up by an old
	/// version are looked for.
	/// </summary>
	public Outcome? Repair(
		ConfigManager config,
		AgentManager agents,
		BuildComponent build,
		IReadOnlyList<BankEntry> banked,
		Action<int> clearEntry,
		Func<int, string> nameOf)
	{
		var save = GameSingleton.Existing<GameSaveManager>()?.gameSave;
		var table = config._Config_GuidanceFurniture_Dict;
		if (save is null || table is null) return null;
		var chapter = save.InitChapterId;
		var character = ConfigManager.GetCurrentPlayerSelectId();

		var rows = Rows(config, table);
		// Copies are gathered only for those old pack-up fixtures; Find decides which of them are
		// lost and which copy stands for each.
		var lost = FixtureRepair.Find(
			rows, chapter, character,
			Copies(config, agents, build, banked, OldPackUpFixtures(rows)));

		var setDown = new List<string>();
		var kept = new List<string>();
		foreach (var piece in lost)
		{
			// With nameOf giving "Bed" for 1203 the name is "Bed (1203)"; SetDown's result then
			// picks the list it goes into.
			var name = $"{nameOf(piece.FurnitureId)} ({piece.FurnitureId})";
			(SetDown(agents, build, table, chapter, character, piece, clearEntry) ? setDown : kept).Add(name);
		}
		return new Outcome(setDown, kept);
	}

	// Sets the boxed fixtures down again ahead of an uninstall, keeping clear
	// of the spots living furniture stands on; what cannot go back is noted.
	// Null while the save or the table is not ready.
	public bool? SetDownBoxed(
		ConfigManager config,
		AgentManager agents,
		BuildComponent build,
		IReadOnlyList<BankEntry> banked,
		Action<int> clearEntry,
		Func<int, string> nameOf,
		IReadOnlySet<int> boxed,
		IReadOnlySet<int> blocked)
	{
		var save = GameSingleton.Existing<GameSaveManager>()?.gameSave;
		var table = config._Config_GuidanceFurniture_Dict;
		if (save is null || table is null) return null;
		// An empty boxed set gives false rather than null, so a caller can tell "nothing to do"
		// from "not ready".
		if (boxed.Count == 0) return false;
		var chapter = save.InitChapterId;
		var character = ConfigManager.GetCurrentPlayerSelectId();

		// FindBoxed gets boxed and blocked and returns the fixtures to try (SetDown) and those
		// kept outright (Kept).
		var plan = FixtureRepair.FindBoxed(
			Rows(config, table), chapter, character,
			Copies(config, agents, build, banked, boxed),
			boxed, blocked);

		var any = false;
		foreach (var piece in plan.SetDown)
		{
			// Taken spots are read again for each attempt, since a fixture set down earlier in
			// this loop now stands on its spot.
			if (SetDown(agents, build, table, chapter, character, piece, clearEntry, TakenSpots(agents)))
				any = true;
			else
				Kept(piece, nameOf);
		}
		foreach (var piece in plan.Kept) Kept(piece, nameOf);
		// True when any fixture went back; the rest are only logged.
		return any;
	}

	// One note per fixture and copy until this is reset.
	public void ResetKept() => _kept.Clear();

	/// <summary>
	/// A banked copy is reported with its slot; any other copy is reported as a yard package.
	/// </summary>
	private void Kept(LostFixture piece, Func<int, string> nameOf)
	{
		var where = piece.Copy is FixtureCopy.Banked banked
			? $"in bank slot {banked.Slot}"
			: "in a yard package";
		// The key includes the copy's text, so the same fixture with a different copy is logged
		// again.
		if (_kept.Add($"{piece.FurnitureId} {piece.Copy}"))
			_log($"Uninstall prep: {nameOf(piece.FurnitureId)} (furniture {piece.FurnitureId}) {where} could not go back where it stood. Take it out and place it yourself before you remove PackageBank.dll, since without the mod its package is invisible.");
	}

	// The spot names the living furniture stands on.
	private static Il2CppSystem.Collections.Generic.HashSet<string> TakenSpots(AgentManager agents)
	{
		// Dead pieces and pieces with no slot name are skipped; the set is the game's own
		// collection type, as LoadFurnitureFromGuidance takes it.
		var set = new Il2CppSystem.Collections.Generic.HashSet<string>();
		var all = agents.GetAllFurnitures();
		for (var i = 0; all is not null && i < all.Count; i++)
		{
			var furniture = all[i];
			if (furniture is null || furniture.IsDead) continue;
			var spot = furniture.GetAgentComponent<SlotComponent>()?._SlotName_k__BackingField;
			if (!string.IsNullOrEmpty(spot)) set.Add(spot);
		}
		return set;
	}

	public static bool IsAtHome(ConfigManager config, LeadingRole role)
	{
		// False when the role has no user component or its map point is not found.
		var user = role.GetAgentComponent<UserComponent>();
		return user is not null
			&& config.Get_Config_MapPoint(user.MapConfigId)?.Type == HomeMapType;
	}

	// The game's table as the pure rows take it.
	public static List<FixtureRow> Rows(ConfigManager config, Il2CppSystem.Collections.Generic.Dictionary<int, Config_GuidanceFurniture> table)
	{
		// One row per non-null entry. The map point is looked up only for a positive MapPointID,
		// so MapChapter and MapType stay null otherwise; a missing furniture config gives no
		// functions and SlotType 0.
		var rows = new List<FixtureRow>();
		var entries = table.GetEnumerator();
		while (entries.MoveNext())
		{
			var entry = entries.Current.Value;
			if (entry is null) continue;
			var chapterMap = entry.MapPointID > 0 ? config.Get_Config_MapPoint(entry.MapPointID) : null;
			var furniture = config.Get_Config_Furniture(entry.FurnitureId);
			rows.Add(new FixtureRow(
				FurnitureId: entry.FurnitureId,
				ChapterType: entry.ChapterType,
				PlayerSelectId: entry.PlayerSelectId,
				MapPointId: entry.MapPointID,
				MapChapter: chapterMap?.ChapterID,
				MapType: chapterMap?.Type,
				PosType: entry.PosType,
				IsLootSeed: entry.IsLootSeed,
				HasMove: furniture?.MoveFunc is { Count: > 0 },
				HasRemove: furniture?.RemoveFunc is { Count: > 0 },
				SlotType: furniture?.SlotType ?? 0,
				IsShown: entry.IsShow,
				HasStartingItems: HasStartingItems(entry),
				PosPoint: entry.PosPoint));
		}
		return rows;
	}

	// Whether a start entry hands out anything: a package or any of its item
	// lists.
	private static bool HasStartingItems(Config_GuidanceFurniture row)
		=> (row.PackageID > 0 && row.ItemIdList is not { Count: > 0 })
			|| row.ItemIdList is { Count: > 0 }
			|| row.ItemIdList_P1 is { Count: > 0 }
			|| row.ItemIdList_P2 is { Count: > 0 }
			|| row.ItemIdList_P3 is { Count: > 0 }
			|| row.ItemIdList_P4 is { Count: > 0 };

	// The fixtures an old version packed up, as the rows tell them.
	private static HashSet<int> OldPackUpFixtures(List<FixtureRow> rows)
	{
		// A furniture id named by several rows goes in once.
		var set = new HashSet<int>();
		foreach (var row in rows)
			if (FixtureRepair.IsTakenByOldPackUp(row)) set.Add(row.FurnitureId);
		return set;
	}

	// Where every copy of the fixtures is right now: standing start pieces,
	// the home's own placed pieces, yard packages, bank entries, and the
	// build's list of demolished start entries.
	private static HomeCopies Copies(
		ConfigManager config,
		AgentManager agents,
		BuildComponent build,
		IReadOnlyList<BankEntry> banked,
		IReadOnlySet<int> fixtures)
	{
		// Only shown, living pieces of the given fixtures count: a start piece marks its fixture
		// as standing, and any other piece counts as a copy only when its map point is the home.
		var standingAnywhere = new HashSet<int>();
		var placed = new List<(long, int)>();
		var all = agents.GetAllFurnitures();
		for (var i = 0; all is not null && i < all.Count; i++)
		{
			var furniture = all[i];
			if (furniture is null || furniture.IsDead || !furniture._IsShow_k__BackingField
				|| !fixtures.Contains(furniture.AgentConfigId)) continue;
			if (furniture._IsGuidanceFurniture_k__BackingField)
				standingAnywhere.Add(furniture.AgentConfigId);
			else if (config.Get_Config_MapPoint(furniture.MapConfigId)?.Type == HomeMapType)
				placed.Add((furniture.InstanceId, furniture.AgentConfigId));
		}
		var packages = new List<(long, int)>();
		if (build._PackagePointMap_k__BackingField is { } packageMap)
		{
			var iterator = packageMap.GetEnumerator();
			while (iterator.MoveNext())
			{
				// A package is a key of the build's package map whose agent casts to BagFurniture;
				// TryCast gives null for any other agent, which is skipped.
				var agent = agents.GetAgent(iterator.Current.Key)?.TryCast<BagFurniture>();
				if (agent is not null && fixtures.Contains(agent._FurnitureConfigId_k__BackingField))
					packages.Add((iterator.Current.Key, agent._FurnitureConfigId_k__BackingField));
			}
		}
		// Bank entries keep their slot so the copy can later be cleared from it.
		var inBank = new List<(int, int)>();
		foreach (var entry in banked)
			if (fixtures.Contains(entry.ConfigId)) inBank.Add((entry.Slot, entry.ConfigId));
		var demolished = new HashSet<int>();
		// The demolished start ids are copied whole, not narrowed to the given fixtures.
		var demolishedIds = build.GetDemolishedGuidanceIds();
		if (demolishedIds is not null)
		{
			var iterator = demolishedIds.GetEnumerator();
			while (iterator.MoveNext())
			{
				demolished.Add(iterator.Current);
			}
		}
		return new HomeCopies(standingAnywhere, placed, packages, inBank, demolished);
	}

	/// <summary>
	/// takenSpots is null for the load-time repair and holds the living pieces' spots for uninstall
	/// prep; it is passed straight to the start procedure.
	/// </summary>
	private bool SetDown(
		AgentManager agents,
		BuildComponent build,
		Il2CppSystem.Collections.Generic.Dictionary<int, Config_GuidanceFurniture> table,
		int chapter,
		int character,
		LostFixture fixture,
		Action<int> clearEntry,
		Il2CppSystem.Collections.Generic.HashSet<string>? takenSpots = null)
	{
		var configId = fixture.FurnitureId;

		// The fixture's mark comes off the build's list of demolished start
		// entries, so the procedure sets it down again; it goes back below
		// when the fixture does not settle.
		var demolishedIds = build.GetDemolishedGuidanceIds();
		// Remove gives false when the id was not marked, and then nothing is added back later.
		var marked = demolishedIds is not null && demolishedIds.Remove(configId);

		// The pieces that stand now, so the run's new ones are told apart.
		var before = PiecesOf(agents, configId);

		// The furniture ids of every other start entry.
		var taken = new Il2CppSystem.Collections.Generic.HashSet<int>();
		// Every row with this fixture's id stays out of the set, so all of them remain open to the
		// run.
		var entries = table.GetEnumerator();
		while (entries.MoveNext())
		{
			var entry = entries.Current.Value;
			if (entry is not null && entry.FurnitureId != configId)
				taken.Add(entry.FurnitureId);
		}

		try
		{
			// A throw is only logged; the check below still decides, as for a fixture that did not
			// settle.
			agents.LoadFurnitureFromGuidance(chapter, character, taken, takenSpots);
		}
		catch (Exception ex)
		{
			_log($"setting furniture {configId} down again threw: {ex}");
		}

		// Set down where the game puts it: the copy is taken away.
		if (Standing(agents, configId) is not null)
		{
			// The message tells uninstall prep (spots given) apart from the load-time repair.
			_log(takenSpots is not null
				? $"Uninstall prep: furniture {configId} stands where it stood before it was packed up"
				: $"furniture {configId} was packed up by an older version; it stands where the game puts it again");
			TakeAway(agents, build, configId, fixture.Copy, clearEntry);
			return true;
		}
		// Not settled: the run's pieces are taken away and the mark is put
		// back as it was.
		ClearNewPieces(agents, configId, before);
		// Brings the list back to its state before the run: the id goes back if it was marked, and
		// is dropped if the run added it.
		if (marked) demolishedIds!.Add(configId);
		else demolishedIds?.Remove(configId);
		_log($"furniture {configId} is not where the game puts it and could not be set down again, so its copy {fixture.Copy} is kept");
		return false;
	}

	// The pieces of a fixture that stand right now.
	private static HashSet<long> PiecesOf(AgentManager agents, int configId)
	{
		// Dead pieces count as well, so only pieces made by the run look new to ClearNewPieces.
		var set = new HashSet<long>();
		var all = agents.GetAllFurnitures();
		for (var i = 0; all is not null && i < all.Count; i++)
		{
			var furniture = all[i];
			if (furniture is not null && furniture.AgentConfigId == configId)
				set.Add(furniture.InstanceId);
		}
		return set;
	}

	// Every living piece of the fixture that was not there before is
	// demolished the game's own way.
	private void ClearNewPieces(AgentManager agents, int configId, HashSet<long> before)
	{
		var all = agents.GetAllFurnitures();
		// The pieces are gathered first and demolished after, so the walk over the game's list
		// ends before any demolish runs.
		var fresh = new List<Furniture>();
		for (var i = 0; all is not null && i < all.Count; i++)
		{
			var furniture = all[i];
			if (furniture is not null && !furniture.IsDead
				&& furniture.AgentConfigId == configId && !before.Contains(furniture.InstanceId))
				fresh.Add(furniture);
		}
		foreach (var piece in fresh)
		{
			// A piece that fails is logged and the rest are still tried.
			try
			{
				AE_DisableFurniture.DemolishFurniture(piece);
				_log($"took away piece {piece.InstanceId} of furniture {configId}, which the game made but did not set down where it belongs");
			}
			catch (Exception ex)
			{
				_log($"could not take away piece {piece.InstanceId} of furniture {configId}: {ex}");
			}
		}
	}

	// A living, shown start piece of the fixture, if one stands.
	private static Furniture? Standing(AgentManager agents, int configId)
	{
		var all = agents.GetAllFurnitures();
		for (var i = 0; all is not null && i < all.Count; i++)
		{
			var furniture = all[i];
			// The shown and start-piece flags are both needed, so a player-placed copy with the
			// same config id does not count.
			if (furniture is not null && !furniture.IsDead && furniture._IsShow_k__BackingField
				&& furniture._IsGuidanceFurniture_k__BackingField && furniture.AgentConfigId == configId)
				return furniture;
		}
		return null;
	}

	// Takes the copy away so the fixture is left with the one piece on its
	// spot: placed furniture is demolished, a package is destroyed, and a
	// banked copy goes out of its slot.
	private void TakeAway(
		AgentManager agents,
		BuildComponent build,
		int configId,
		FixtureCopy copy,
		Action<int> clearEntry)
	{
		try
		{
			switch (copy)
			{
				// A placed copy whose id no longer resolves to furniture falls through to the next
				// case and is only logged.
				case FixtureCopy.Placed placed
					when agents.GetAgent(placed.Id)?.TryCast<Furniture>() is { } furniture:
					AE_DisableFurniture.DemolishFurniture(furniture);
					_log($"took away the copy of furniture {configId} on a build spot (piece {placed.Id})");
					break;
				case FixtureCopy.Placed placed:
					_log($"the copy of furniture {configId} on a build spot (piece {placed.Id}) was not found, so nothing was taken away");
					break;
				case FixtureCopy.Package package:
					// The package is destroyed, dropped from the purchase record when it is listed
					// there, and any click menu open on it is closed.
					build.DestroyBagFurniture(package.Id);
					if (build.PurchaseSourceMap?.ContainsKey(package.Id) == true)
						build.RemovePurchased(package.Id);
					GameMenu.CloseIfOn(package.Id);
					_log($"took away the package of furniture {configId} (package {package.Id})");
					break;
				case FixtureCopy.Banked banked:
					// The slot is cleared through the caller's callback.
					clearEntry(banked.Slot);
					_log($"took the banked copy of furniture {configId} out of slot {banked.Slot}");
					break;
			}
		}
		catch (Exception ex)
		{
			// After a throw the fixture stands alongside its copy, and SetDown still reports it as
			// set down.
			_log($"could not take away the copy {copy} of furniture {configId}, so there may be two of it: {ex}");
		}
	}
}
