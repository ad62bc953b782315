/*
 * Wraps a WebPage that loads the embedded page script, and exposes the bank window as calls into
 * that script.
 */
using System;
using System.Reflection;
using ExiledToolkit.Web;
using PackageBank.Core;

namespace PackageBank.Adapters;

/// <summary>The window on the page, driven through the page's own script.</summary>
sealed class BankPage : IBankPage
{
    const string ScriptResource = "PackageBank.page.js";
    const string Global = "window.__slpkgbank";
    readonly WebPage _page;

    /// <summary>
    /// Words gives the page the per-language statement built by PageWords.
    /// </summary>
    public BankPage(Action<string> log) => _page = new WebPage(
        typeof(BankPage).Assembly, ScriptResource, Global, PageCommand.Prefix + "noscript", log)
    { Words = PageWords.Script };

    public void KeepInstalled(float now) => _page.KeepInstalled(now);
    public void Install() => _page.Install();

    /// <summary>
    /// A reloaded page starts with no words, so the wrapper's word state is cleared.
    /// </summary>
    public void Reloaded() => _page.ForgetWords();

    public void Open(string viewJson) => _page.Call($"open({viewJson})");
    public void Show(string viewJson) => _page.Call($"setData({viewJson})");
    public void Close() => _page.Call("close()");

    public bool Live(bool isLive) => _page.Call(isLive ? "live(true)" : "live(false)");
    /// <summary>
    /// The view JSON is inserted as raw script; a null view passes the literal null.
    /// </summary>
    public bool Shop(string? viewJson) => _page.Call($"shop({viewJson ?? "null"})");
}
