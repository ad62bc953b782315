/*
 * Keeps the page in step with the game on each Refresh. It reads the game state, shows or hides
 * the button, and rebuilds the bank view only when the save print changes. Shop text and panel
 * views go to the page only when they differ from what was last sent. The sent and shown fields
 * mirror what the page holds, and PageReloaded clears them so everything is sent again. A send the
 * page reports as failed is not recorded, so it is retried on the next tick.
 */
namespace PackageBank.Core;

/// <summary>
/// The conversation with the page. Tells it when to show the button and what to show in it,
/// sending a message only when one of those has changed.
/// </summary>
public sealed class BankFeed {
	readonly IBankGame _game;
	readonly IBankPage _page;
	readonly Action<string> _log;
	BankLimits _limits;

	/// <summary>
	/// Whether a printed view is kept for the print in <see cref="_viewPrint"/>.
	/// </summary>
	bool _hasView;

	/// <summary>
	/// The save print that the kept view was built for.
	/// </summary>
	long _viewPrint;
	string? _view;
	bool _isViewForPages;

	/// <summary>False until the view was built once.</summary>
	bool _hasBuiltView;

	/// <summary>The message that is on the page.</summary>
	string? _shownView;

	/// <summary>
	/// Null means the button's state is unknown, so the first SendLive always sends.
	/// </summary>
	bool? _sentLive;
	bool _hasSentShop;
	string? _sentShop;
	/// <summary>
	/// Null until the first reading.
	/// </summary>
	bool? _language;

	/// <param name="game"></param>
	/// <param name="page"></param>
	/// <param name="limits"></param>
	/// <param name="log"></param>
	public BankFeed(IBankGame game, IBankPage page, BankLimits limits, Action<string> log) {
		(_game, _page, _limits, _log) = (game, page, limits, log);
	}

	/// <summary>Use a new reading of the game's size settings.</summary>
	/// <param name="limits"></param>
	public void UseLimits(BankLimits limits) {
		_limits = limits;
		// New limits change the capacities, so the kept view is dropped.
		_hasView = false;
	}

	/// <summary>Throw away the printed view so the next one reflects the latest change.</summary>
	public void Forget() => _hasView = false;

	/// <summary>The page reloaded and lost its message.</summary>
	public void PageReloaded() {
		// The kept view survives a reload; only the record of what the page holds is cleared.
		_sentLive = null;
		_hasSentShop = false;
		_sentShop = null;
		_shownView = null;
	}

	/// <summary>The message for whatever is on screen now, or <see langword="null"/> away from home.</summary>
	public string? View() {
		BankState state = _game.State();
		NoteLanguage(state.IsChinese);
		// NoteLanguage runs first, so a language change drops the kept view before it is reused.
		return state.Place != BankPlace.Home ? null : ViewNow();
	}

	/// <summary>Remember the message that is now on the page.</summary>
	/// <param name="view"></param>
	public void Shown(string? view) => _shownView = view;

	/// <summary>
	/// One tick. Keeps the button shown or hidden, sends the shop text when it changes,
	/// and sends a new view only when the page needs one.
	/// Returns whether the panel needs attention afterwards.
	/// </summary>
	/// <param name="isPanelOpen"></param>
	public bool Refresh(bool isPanelOpen) {
		BankState state = _game.State();
		bool isHome = state.Place == BankPlace.Home;
		NoteLanguage(state.IsChinese);
		SendLive(isHome);

		// At home with the panel closed, the shop shut and no menu, building is skipped, but only
		// after one view exists; the first tick at home always builds one so _isViewForPages is
		// set.
		string? wanted = !isHome || !isPanelOpen && !state.IsShopOpen && !state.Menu.HasValue && _hasBuiltView
			? null
			: ViewNow();
		// The page gets shop text only when the view fills shop, menu or pack; otherwise it gets
		// null.
		SendShop(wanted != null && _isViewForPages ? wanted : null);

		// Panel closed: true. Panel open away from home: false. Panel open at home: true, sending
		// only a changed view.
		if (!isPanelOpen) {
			return true;
		}

		if (wanted is null) {
			return false;
		}

		if (wanted == _shownView) {
			return true;
		}

		_shownView = wanted;
		_page.Show(wanted);
		return true;
	}

	/// <summary>The view for the current save. Printed once per save change.</summary>
	string ViewNow() {
		_hasBuiltView = true;
		long print = _game.Print();
		// Same print as the kept view: reuse it without reading the save.
		if (_hasView && print == _viewPrint) {
			return _view!;
		}

		string view = BankView.Of(_game.Read(), _limits)!;
		_hasView = true;
		_viewPrint = print;
		_view = view;

		// The view matters to the pages when any of shop, menu or pack is filled.
		_isViewForPages = view != null
			&& (!view.Contains("\"shop\":null", StringComparison.Ordinal)
				|| !view.Contains("\"menu\":null", StringComparison.Ordinal)
				|| !view.Contains("\"pack\":null", StringComparison.Ordinal));
		return view;
	}

	/// <summary>The button and text show one language at a time, so a change needs a new paint.</summary>
	/// <param name="isChinese"></param>
	void NoteLanguage(bool isChinese) {
		// A repeated reading changes nothing.
		if (_language == isChinese) {
			return;
		}

		if (_language is not null) {
			// The first reading is not a change.
			_hasView = false;
			PageReloaded();
		}

		_language = isChinese;
	}

	/// <summary>Show or hide the button, sending only when that changes.</summary>
	/// <param name="isLive"></param>
	void SendLive(bool isLive) {
		if (isLive == _sentLive) {
			return;
		}

		// If the page refuses, _sentLive stays unchanged and the next tick tries again.
		if (!_page.Live(isLive)) {
			return;
		}

		_sentLive = isLive;
		_log(isLive ? "HUD button shown" : "HUD button hidden");
	}

	/// <summary>Send the right text for the place, and only what has changed.</summary>
	/// <param name="shop"></param>
	void SendShop(string? shop) {
		if (_hasSentShop && shop == _sentShop) {
			return;
		}

		// A refused send is left unrecorded, so it is retried on the next tick.
		if (!_page.Shop(shop)) {
			return;
		}

		_hasSentShop = true;
		_sentShop = shop;
	}
}
