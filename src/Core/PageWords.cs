/*
 * Turns Texts.Page into one script statement per language that sets a global object of keyed
 * words.
 */
using System.Linq;
using ExiledToolkit.Web;

namespace PackageBank.Core;

/// <summary>The words the page shows, as one script statement per language.</summary>
public static class PageWords
{
    /// <summary>
    /// Both statements are built once, when the class first loads; Script only picks one of them.
    /// </summary>
    static readonly string English = Statement(false);
    static readonly string Chinese = Statement(true);

    static string Statement(bool isChinese) => "window.__slpkgbankWords={" + string.Join(",",
        Texts.Page.Select(word => $"{JsText.Literal(word.Key)}:{JsText.Literal(word.Words.Pick(isChinese))}")) + "};";

    public static string Script(bool isChinese) => isChinese ? Chinese : English;
}
