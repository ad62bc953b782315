/*
 * Postfixes the game's furniture demolish with a call to one stored action, so every demolish,
 * this mod's own included, notifies the subscriber.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;

namespace PackageBank.Adapters;

// Tells the subscriber after the game's own removal of a furniture, so a
// spot where house furniture stood can open at once.
internal static class PieceRemoved
{
	public static void Apply(PatchKit hooks, Action removed)
	{
		_removed = removed;
		hooks.Patch(typeof(PieceRemoved), typeof(AE_DisableFurniture),
			nameof(AE_DisableFurniture.DemolishFurniture), postfix: nameof(AfterRemove),
			failEffect: "a spot opens as soon as house furniture is packed up or removed",
			notes: "a spot where house furniture stood opens only on the next load or trip, not when the furniture is taken down");
	}

	private static void AfterRemove() => _removed();

	/// <summary>
	/// A no-op until Apply stores the subscriber.
	/// </summary>
	private static Action _removed = () => { };
}
