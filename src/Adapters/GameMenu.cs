/*
 * Reports which logic id the game's build-menu page is open for, and closes the page when it shows
 * a given id. Opening stores an id together with the current frame, and OpenOn returns that id for
 * the rest of the frame without checking the UI. In later frames, OpenOn asks the UI system
 * whether the page is active and reads SelectLogicId from the page's state in the state tree. An
 * id of 0 counts as none.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace PackageBank.Adapters;

/// <summary>
/// The game's build-menu page and the logic id it is open for.
/// </summary>
internal static class GameMenu
{
    private static Il2CppSystem.Type _menuPage;

    private static Il2CppSystem.Type _menuState;

    /// <summary>
    /// The Il2Cpp type is looked up on first use and then kept for all later checks.
    /// </summary>
    private static Il2CppSystem.Type MenuPage =>
        _menuPage ??= Il2CppType.Of<WebUI_SelectMenu>();

    private static Il2CppSystem.Type MenuState =>
        _menuState ??= Il2CppType.Of<State_Web_SelectMenu>();

    /// <summary>
    /// Records the id the page is being opened for. Within the same frame this
    /// id is reported as the open one.
    /// </summary>
    public static void Opening(long id)
    {
        _openingOn = id;

        _openingFrame = Time.frameCount;
    }

    /// <summary>The id the game's page is showing now, if any, or the one being opened this frame.</summary>
    public static long? OpenOn()
    {
        // The recorded id wins only during the frame in which Opening ran. A recorded 0 returns
        // null even if the page is showing.
        if (_openingFrame == Time.frameCount)
        {
            if (_openingOn != 0L)
            {
                return _openingOn;
            }

            return null;
        }

        ReduxUISystem system = GameSingleton.Existing<ReduxUISystem>();

        if (system is null || !system.IsUIActive(MenuPage))
        {
            return null;
        }

        Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, BaseReduxState> states =
            system.reduxStoreLayer?.stateTree;

        if (states is null || !states.TryGetValue(MenuState, out BaseReduxState state))
        {
            return null;
        }

        // A missing or uncastable state yields 0, which is reported as null like a closed page.
        long id = state?.TryCast<State_Web_SelectMenu>()?.SelectLogicId ?? 0L;

        if (id != 0L)
        {
            return id;
        }

        return null;
    }

    /// <summary>Closes the game's build-menu page if it is open for the given id.</summary>
    public static void CloseIfOn(long id)
    {
        // A closed page gives null, which never equals a long, so nothing is sent.
        if (OpenOn() == id)
        {
            Ac_SelectMenu_Close.SendAction();
        }
    }

    private static long _openingOn;

    /// <summary>
    /// Starts at -1, which no frame count matches, so OpenOn reads the UI until Opening is first
    /// called.
    /// </summary>
    private static int _openingFrame = -1;
}
