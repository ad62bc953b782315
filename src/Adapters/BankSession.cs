/*
 * Runs the bank window every frame: drains the pressings the page posts, turns them into bank and
 * packing runs, and keeps the view fresh through BankFeed. Refreshes come on a one-second timer,
 * when the timer is zeroed to force one, or when the click menu changes. The window's open state
 * lives here, and Open and Close keep InputGate and the page in step with it.
 */
using System;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using PackageBank.Core;
using UnityEngine;

namespace PackageBank.Adapters;

/// <summary>The mod's session: the one button, the open window and the pressings coming back out of it.</summary>
sealed partial class BankSession
{
    const float RefreshSeconds = 1f;
    const string WindowName = "PackageBank.panel";

    private readonly IBankGame _game;
    private readonly BankPage _page;
    private readonly BankFeed _feed;
    private readonly Action<string> _log;
    private readonly PageMailbox _messages = PageInbox.Listen(PageCommand.Prefix);
    /// <summary>
    /// These limits apply until UseLimits replaces them; the feed receives the same value at
    /// construction.
    /// </summary>
    private BankLimits _limits = new(true, 4, 6, 8, 4, true);
    private float _nextRefreshAt;
    /// <summary>
    /// Polling the menu each frame is needed only while no hook reports menu openings through
    /// MenuOpened.
    /// </summary>
    private bool _watchesMenuEveryFrame = true;
    private bool _isOpen;
    private long? _menuOpenOn;
    private bool _hasReportedMenuReadFailure;

    public BankSession(IBankGame game, BankPage page, Action<string> log)
    {
        _game = game;
        _page = page;
        _log = log;
        _feed = new BankFeed(game, page, _limits, log);
    }

    public void UseLimits(BankLimits limits)
    {
        _limits = limits;
        _feed.UseLimits(limits);
        // Zeroing the timer makes the next Update refresh at once under the new limits.
        _nextRefreshAt = 0f;
    }

    public void MenuHooked(bool isHooked) => _watchesMenuEveryFrame = !isHooked;

    public void Update()
    {
        var now = UnityEngine.Time.unscaledTime;
        _page.KeepInstalled(now);
        // Every waiting message is handled in this frame; a failing one is logged and the rest
        // still run.
        while (_messages.TryTake(out var word))
            HandleSafely(PageCommand.Parse(word));
        // Esc closes the window and returns, so no refresh runs in that frame.
        if (_isOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        if (now >= _nextRefreshAt || (_watchesMenuEveryFrame && HasMenuChanged()))
            Refresh();
    }

    bool HasMenuChanged()
    {
        long? openOn;
        try
        {
            openOn = GameMenu.OpenOn();
        }
        catch (Exception ex)
        {
            // A read failure returns false, which leaves refreshes to the timer; it is logged only
            // the first time.
            if (!_hasReportedMenuReadFailure)
                _log($"reading the click menu failed (reported once): {ex}");
            _hasReportedMenuReadFailure = true;
            return false;
        }
        if (openOn == _menuOpenOn) return false;
        _menuOpenOn = openOn;
        return true;
    }

    public void MenuOpened(long id)
    {
        GameMenu.Opening(id);
        // An id of 0 is stored as null, the same value as when no menu has been seen.
        _menuOpenOn = id == 0 ? null : id;
        Refresh();
    }

    void HandleSafely(PageCommand command)
    {
        try
        {
            Handle(command);
        }
        catch (Exception ex)
        {
            _log($"page command {command} failed: {ex}");
        }
    }

    void Handle(PageCommand command)
    {
        switch (command)
        {
            case PageCommand.Toggle:
                Toggle();
                break;
            case PageCommand.Close:
                Close();
                break;
            case PageCommand.Store store:
                Press($"bank package {store.PackageId}", () => BankRun.Store(_game, _limits, store.PackageId));
                break;
            case PageCommand.StoreShopRow row:
                Press($"bank shop row {row.Index}", () => BankRun.StoreShopRow(_game, _limits, row.Index));
                break;
            case PageCommand.StoreMenu:
                Press("bank from the click menu", () => BankRun.StoreMenu(_game, _limits));
                break;
            case PageCommand.PackMenu:
                Press("pack up from the click menu", () => PackRun.PackMenu(_game, _limits));
                break;
            case PageCommand.TakeOut take:
                Press($"take out slot {take.Slot}", () => BankRun.TakeOut(_game, take.Slot));
                break;
            case PageCommand.Ready:
                // For a reloaded page: forget the sent words, reset the feed, force a refresh,
                // then put an open window back.
                _log("page script ready");
                _page.Reloaded(); // the reloaded page starts with no words
                _feed.PageReloaded();
                _nextRefreshAt = 0f;
                ReopenAfterReload();
                break;
            case PageCommand.NoScript:
                _page.Install();
                break;
            case PageCommand.Unknown unknown:
                _log($"page said: {unknown.Text}");
                break;
            default:
                // The throw goes to HandleSafely, which logs it.
                throw new InvalidOperationException($"unhandled page command {command}");
        }
    }

    /// <summary>
    /// Logs the run with its outcome and shows the player its line as a notice; the kept view is
    /// dropped so the refresh at once shows the change.
    /// </summary>
    void Press(string what, Func<BankOutcome> run)
    {
        var outcome = run();
        _log($"{what}: {outcome}");
        var isChinese = GameLanguage.IsChinese();
        GameNotice.Show(Texts.Source.Pick(isChinese), OutcomeMessage.Of(outcome, isChinese));
        _feed.Forget();
        Refresh();
    }

    void Refresh()
    {
        // The next refresh is scheduled before the feed runs, so an exception still leaves the
        // next attempt a second away; a false result means the window can't stay open.
        _nextRefreshAt = UnityEngine.Time.unscaledTime + RefreshSeconds;
        if (!_feed.Refresh(_isOpen))
            Close();
    }

    void Toggle()
    {
        if (_isOpen) Close();
        else Open();
    }

    void Open()
    {
        var view = _feed.View();
        // With no view, the window stays shut and the input gate is left untouched.
        if (view is null) return;
        _isOpen = true;
        InputGate.Opened(WindowName);
        _feed.Shown(view);
        _page.Open(view);
        _log("panel opened");
    }

    void Close()
    {
        // This guard keeps each InputGate.Opened paired with exactly one Closed.
        if (!_isOpen) return;
        _isOpen = false;
        InputGate.Closed(WindowName);
        _page.Close();
    }

    void ReopenAfterReload()
    {
        // Only a window that was open is redrawn; the input gate is still held, so it is not
        // opened again.
        if (!_isOpen) return;
        var view = _feed.View();
        if (view is null)
        {
            Close();
            return;
        }
        _feed.Shown(view);
        _page.Open(view);
    }
}
