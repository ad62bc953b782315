/*
 * Keeps every line the mod shows as a Phrase that holds English and Simplified Chinese text, with
 * {0} and {1} slots that callers fill through Say. The named phrases are single messages and size
 * words. Page is the keyed table that PageWords turns into one script object per language. All
 * gathers both into one flat list, and it depends on the fields above it already being set, so
 * declaration order matters.
 */
using System.Collections.Generic;
using System.Linq;
using ExiledToolkit.Kit;

namespace PackageBank.Core;

/// <summary>The words the mod shows, in English and Simplified Chinese.</summary>
public static class Texts
{
    const string Log = "BepInEx/package-bank.log";

    public static readonly Phrase NoGame = new("Load a game first.", "请先载入游戏。");

    public static readonly Phrase NotHome = new("Go home first: your packages are there.", "请先回家：你的包裹在那里。");
    public static readonly Phrase Gone = new("That package is gone.", "这个包裹已经不在了。");

    /// <summary>
    /// Each {0} slot takes the first argument passed to Say, as OutcomeMessage does with the
    /// package name for the packing lines.
    /// </summary>
    public static readonly Phrase NotBankable = new("{0} can't go in the bank.", "{0}无法存入仓库。");
    public static readonly Phrase Busy = new("{0} is being moved or installed.", "{0}正在搬运或安装。");
    /// <summary>
    /// Both counts use {1}, so one number fills them: with "large" and 4 the English line reads
    /// "The bank is full for large packages (4 of 4)."
    /// </summary>
    public static readonly Phrase Full = new(
        "The bank is full for {0} packages ({1} of {1}).",
        "仓库的{0}包裹已存满（{1}/{1}）。");

    public static readonly Phrase Stored = new("{0} put in the bank.", "{0}已存入仓库。");
    public static readonly Phrase NoSpot = new(
        "No free package spot at home: install, refund or bank a package first.",
        "家里没有空的包裹位置：请先安装、退货或存入一个包裹。");

    public static readonly Phrase TakenOut = new("{0} taken out of the bank.", "{0}已从仓库取出。");

    public static readonly Phrase HoldsItems = new("Empty {0} first: it still holds items.", "请先清空{0}：里面还有物品。");
    /// <summary>
    /// {1} takes the reason text that follows the colon.
    /// </summary>
    public static readonly Phrase Blocked = new("{0} can't be packed up right now: {1}", "{0}现在无法打包：{1}");

    /// <summary>
    /// The three packing outcomes: NoRoom when neither the yard nor the bank can take the package,
    /// PackedUp when it goes to the yard, PackedUpIntoBank when it goes to the bank.
    /// </summary>
    public static readonly Phrase NoRoom = new(
        "No free package spot in the yard, and no room in the bank for {0}.",
        "屋外空地上没有空的包裹位置，仓库也放不下{0}。");
    public static readonly Phrase PackedUp = new("{0} packed up. Its package is in the yard.", "{0}已打包，包裹在屋外空地上。");
    public static readonly Phrase PackedUpIntoBank = new(
        "{0} packed up into the bank: the yard had no free package spot.",
        "{0}已打包存入仓库：屋外空地上没有空的包裹位置。");
    /// <summary>
    /// Notes that OutcomeMessage appends, in this order, after a packing line when the package is
    /// in Layout or is used by the story.
    /// </summary>
    public static readonly Phrase LayoutNote = new("Leave Layout to install it.", "退出「布局」后才能安装它。");
    public static readonly Phrase StoryNote = new("The story uses it: install it again if the story gets stuck.", "剧情会用到它：如果剧情卡住，请重新安装。");
    public static readonly Phrase Source = new("Package Bank", "包裹仓库");
    /// <summary>
    /// The log path is written out in both languages rather than filled in through a slot.
    /// </summary>
    public static readonly Phrase Failed = new("Package Bank failed, see BepInEx/package-bank.log.", "Package Bank 出错，详见 BepInEx/package-bank.log。");

    /// <summary>
    /// Lowercase size words for use inside sentences; the page's capitalised shelf labels are
    /// separate entries in Page.
    /// </summary>
    public static readonly Phrase Large = new("large", "大型");
    public static readonly Phrase Medium = new("medium", "中型");
    public static readonly Phrase Small = new("small", "小型");
    public static readonly Phrase Story = new("story", "剧情");
    public static readonly Phrase Defense = new("defense", "防御设施");

    /// <summary>
    /// Large, Medium, Small and Defense map to their own word; every other size, Story included,
    /// falls to the default arm.
    /// </summary>
    public static Phrase SizeName(PackageSize size) => size switch
    {
        PackageSize.Large => Large,
        PackageSize.Medium => Medium,
        PackageSize.Small => Small,
        PackageSize.Defense => Defense,
        _ => Story,
    };

    /// <summary>The words the page shows, as a named table the page script reads.</summary>
    public static readonly IReadOnlyList<(string Key, Phrase Words)> Page =
    [
        ("title", new Phrase("Package Bank", "包裹仓库")),
        ("tip", new Phrase("Store packages for later and take them out again", "把包裹存起来，需要时再取出")),
        ("counts", new Phrase("{0} in the yard, {1} in the bank", "屋外空地上 {0} 个，仓库中 {1} 个")),
        ("inYard", new Phrase("In the yard", "屋外空地上")),
        ("inBankTitle", new Phrase("In the bank", "仓库中")),
        ("inBank", new Phrase("In the bank ({0})", "仓库中（{0}）")),
        ("bank", new Phrase("Bank", "存入")),
        ("takeOut", new Phrase("Take out", "取出")),
        ("large", new Phrase("Large", "大型")),
        ("medium", new Phrase("Medium", "中型")),
        ("small", new Phrase("Small", "小型")),
        ("story", new Phrase("Story Items", "剧情物品")),
        ("defense", new Phrase("Defenses", "防御设施")),
        ("noLimit", new Phrase("No limit", "无上限")),
        ("spotsFree", new Phrase("{0} free package spots in the yard", "屋外空地上有 {0} 个空的包裹位置")),
        ("spotFree", new Phrase("1 free package spot in the yard", "屋外空地上有 1 个空的包裹位置")),
        ("noRefund", new Phrase("Not refundable", "不可退货")),
        ("busy", new Phrase("Being moved or installed", "正在搬运或安装")),
        ("notBankable", new Phrase("Can't be banked", "无法存入")),
        ("full", new Phrase("Bank full for this size", "该尺寸已存满")),
        ("shelfFull", new Phrase("bank full", "仓库已满")),
        ("noSpot", new Phrase("No free package spot", "没有空的包裹位置")),
        (
            "noSpotNote",
            new Phrase(
                "No free package spot in the yard. Install, refund or bank a package to make room, then take one out.",
                "屋外空地上没有空的包裹位置。请先安装、退货或存入一个包裹腾出位置，再取出。")),
        ("emptyHome", new Phrase("No packages in the yard.", "屋外空地上没有包裹。")),
        ("emptyHomeHint", new Phrase("Packages you buy in the build shop land here.", "在建造商店买的包裹会出现在这里。")),
        ("emptyBank", new Phrase("The bank is empty.", "仓库是空的。")),
        ("emptyBankHint", new Phrase("Press Bank on a package in the yard to store it here.", "在屋外空地的包裹上按「存入」，就能把它存到这里。")),
        ("emptyShelf", new Phrase("Nothing from the {0} shelf here.", "这里没有「{0}」类的包裹。")),
        ("showing", new Phrase("Showing {0} only", "只显示「{0}」")),
        ("showAll", new Phrase("Show all", "显示全部")),
        ("escClose", new Phrase("Esc to close", "按 Esc 关闭")),
        ("packUp", new Phrase("Pack up", "打包")),
        ("holdsItems", new Phrase("Empty it first: it still holds items", "请先清空：里面还有物品")),
        ("noRoom", new Phrase("No free package spot, and no room in the bank", "没有空的包裹位置，仓库也放不下")),
        ("packToBank", new Phrase("Goes into the bank: the yard has no free package spot", "将存入仓库：屋外空地上没有空的包裹位置")),
        ("storyWarn", new Phrase("The story uses this. Install it again if the story gets stuck.", "剧情会用到它。如果剧情卡住，请重新安装。")),
    ];

    /// <summary>
    /// Declared after Page and the named phrases because static fields initialise in declaration
    /// order; placed above them, Collect would see null fields and Page.Select would throw.
    /// </summary>
    public static IReadOnlyList<Phrase> All { get; } = Collect();

    static List<Phrase> Collect()
    {
        // Named phrases come first, in this order, followed by every Page entry's Phrase without
        // its key.
        var list = new List<Phrase>
        {
            NoGame, NotHome, Gone, NotBankable, Busy, Full, Stored, NoSpot, TakenOut, HoldsItems,
            Blocked, NoRoom, PackedUp, PackedUpIntoBank, LayoutNote, StoryNote, Source, Failed,
            Large, Medium, Small, Story, Defense,
        };
        list.AddRange(Page.Select(word => word.Words));
        return list;
    }
}
