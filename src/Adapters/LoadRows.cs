/*
 * Hooks the agent manager's save deduplication with a prefix that calls one stored action. Apply
 * must run before a load for the preparation to happen at that load.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;

namespace PackageBank.Adapters;

// Runs the given preparation before the game deduplicates the agent saves
// of a load, so the spots where house furniture stood and the boxes for
// house furniture are ready before the save's own pass.
internal static class LoadRows
{
	public static void Apply(PatchKit hooks, Action beforeLoad)
	{
		_beforeLoad = beforeLoad;
		hooks.Patch(typeof(LoadRows), typeof(AgentManager),
			nameof(AgentManager.DeduplicateAgentSavesForLoad), pre: nameof(BeforeLoad),
			failEffect: "the spots where house furniture stood and the boxes for house furniture are ready before a save loads",
			notes: "a piece on a spot where house furniture stood may load without its spot if the game made a new spot table, and a saved package of house furniture may not show until you pack up or take out something");
	}

	private static void BeforeLoad() => _beforeLoad();

	/// <summary>
	/// A no-op until Apply stores the action, so the prefix does nothing before then.
	/// </summary>
	private static Action _beforeLoad = () => { };
}
