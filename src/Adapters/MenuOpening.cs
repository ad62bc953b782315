/*
 * Postfixes the select-menu open action and passes the furniture logic id to a stored callback.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.ReduxUI;

namespace PackageBank.Adapters;

// Tells the subscriber which furniture's click menu has just opened, so the
// Bank entry is sent with it.
internal static class MenuOpening
{
	private static PatchKit? _hooks;

	public static bool Apply(PatchKit hooks, Action<long> onOpened)
	{
		_onOpened = onOpened;
		_hooks = hooks;
		return hooks.Patch(typeof(MenuOpening), typeof(Ac_SelectMenu_Open),
			nameof(Ac_SelectMenu_Open.SendAction), postfix: nameof(Opened),
			failEffect: "the Bank entry is sent as the click menu opens",
			notes: "the Bank entry may show a moment after the menu");
	}

	/// <summary>
	/// The parameter name matches the patched method's argument, which is how HarmonyX hands the id
	/// over; a throw from the callback is reported through the hooks and not passed to the game.
	/// </summary>
	private static void Opened(long FurnitureLogicId)
	{
		try
		{
			_onOpened(FurnitureLogicId);
		}
		catch (Exception ex)
		{
			_hooks?.Fail("sending the Bank entry as the menu opened", ex);
		}
	}

	private static Action<long> _onOpened = _ => { };
}
