// A game and a page the core can be run against, recording what it asks of them.
using PackageBank.Core;

namespace PackageBank.Tests;

/// <summary>
/// Records each read and each change the core asks for as one line in Calls, so a test can check
/// the order and the arguments; State and Print return the public fields and record nothing.
/// </summary>
sealed class FakeGame(BankRead read) : IBankGame
{
    public BankRead Reading = read;
    public BankState Now = new(BankPlace.Home, false, null, false);
    public long PrintValue = 1;
    public long TakeOutResult = 5000;
    /// <summary>
    /// One switch for Store, PackUp and PackUpIntoBank: setting it false makes all three report
    /// failure together.
    /// </summary>
    public bool Result = true;
    public readonly List<string> Calls = [];

    public BankState State() => Now;
    public long Print() => PrintValue;
    public BankRead Read() { Calls.Add("read"); return Reading; }
    public bool Store(HomePackage package, BankEntry entry, int? shopIndex) { Calls.Add($"store {package.Id} {entry} {shopIndex}"); return Result; }
    public long TakeOut(BankEntry entry) { Calls.Add($"takeout {entry.Slot}"); return TakeOutResult; }
    public bool PackUp(PlacedPiece piece) { Calls.Add($"packup {piece.Id}"); return Result; }
    public bool PackUpIntoBank(PlacedPiece piece, BankEntry entry) { Calls.Add($"packup {piece.Id} into {entry}"); return Result; }
}

sealed class FakePage : IBankPage
{
    public bool Takes = true;
    public readonly List<string> Sent = [];

    public bool Live(bool isLive) { Sent.Add($"live {isLive}"); return Takes; }
    /// <summary>
    /// A null view is recorded as the text "null", so a test can tell a cleared shop view from an
    /// empty string.
    /// </summary>
    public bool Shop(string viewJson) { Sent.Add($"shop {viewJson ?? "null"}"); return Takes; }
    /// <summary>
    /// Only the fact of the call is recorded, not the JSON that was shown.
    /// </summary>
    public void Show(string viewJson) => Sent.Add("show");
}

static class Make
{
    /// <summary>
    /// The third and ninth arguments are built from the id, so Package(3) gives "P3" and 7003, and
    /// distinct ids give distinct values.
    /// </summary>
    public static HomePackage Package(long id, PackageSize? size = PackageSize.Small, bool busy = false, int config = 102, bool bought = true, int paid = 40) =>
        new(id, config, $"P{id}", null, size, busy, bought, paid, 7000 + id, 0);

    public static BankedPackage Banked(int slot, PackageSize? size = PackageSize.Small, int config = 102) =>
        new(new BankEntry(slot, config, 0, 40, 0, true), $"B{slot}", null, size);

    /// <summary>
    /// Every piece gets id 900; block stays null unless given, and the ! only quiets the nullable
    /// warning.
    /// </summary>
    public static PlacedPiece Piece(PackageSize? size = PackageSize.Small, bool holds = false, string? block = null) =>
        new(900, 101, "Piece", size, 1, holds, block!, false, false, 15);

    /// <summary>
    /// The shop list likewise stays null unless given, while the home and banked lists are always
    /// copied into new collections.
    /// </summary>
    public static Bank Bank(IEnumerable<HomePackage>? home = null, IEnumerable<BankedPackage>? banked = null, int free = 2,
        IReadOnlyList<ShopRow>? shop = null, long? menu = null, PlacedPiece? piece = null) =>
        new([.. home ?? []], [.. banked ?? []], BankBonus.None, free, shop!, menu, piece);

    public static readonly BankLimits Limits = new(true, 1, 1, 1, 1);
}
