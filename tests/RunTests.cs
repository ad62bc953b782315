// The bank and packing runs: what each refuses, in which order, and what it asks of the game.
using PackageBank.Core;
using Xunit;

namespace PackageBank.Tests;

public class RunTests
{
    [Fact]
    public void Store_refuses_no_size_before_busy_before_full()
    {
        var full = Make.Bank([Make.Package(1, null, busy: true), Make.Package(2, busy: true), Make.Package(3)], [Make.Banked(0)]);
        // Package 1 is both sizeless and busy, and the missing size is reported first.
        Assert.IsType<BankOutcome.NotBankable>(BankRun.Refusal(full, Make.Limits, full.Home[0]));
        Assert.IsType<BankOutcome.Busy>(BankRun.Refusal(full, Make.Limits, full.Home[1]));
        // Package 3 is small, and the one banked small package already fills a cap of 1.
        Assert.Equal(new BankOutcome.Full(PackageSize.Small, 1), BankRun.Refusal(full, Make.Limits, full.Home[2]));
        // Without limits nothing stops package 3.
        Assert.Null(BankRun.Refusal(full, Make.Limits with { IsLimited = false }, full.Home[2]));
    }

    [Fact]
    public void Store_writes_the_next_slot_and_reports_unknown_ids_and_places()
    {
        var game = new FakeGame(new BankRead.Ready(Make.Bank([Make.Package(7)], [Make.Banked(4, PackageSize.Large)])));
        Assert.Equal(new BankOutcome.Stored("P7"), BankRun.Store(game, Make.Limits, 7));
        // The highest banked slot is 4, so the new entry goes into slot 5.
        Assert.Contains("store 7 BankEntry { Slot = 5, ConfigId = 102, Dye = 0, Paid = 40, Source = 7007, IsPurchased = True } ", game.Calls);
        // An id no home package has is gone.
        Assert.IsType<BankOutcome.Gone>(BankRun.Store(game, Make.Limits, 8));
        // Once the game reports a failed write, the same store becomes Failed.
        game.Result = false;
        Assert.IsType<BankOutcome.Failed>(BankRun.Store(game, Make.Limits, 7));
        Assert.IsType<BankOutcome.NotHome>(BankRun.Store(new FakeGame(new BankRead.Away()), Make.Limits, 7));
        Assert.IsType<BankOutcome.NoGame>(BankRun.StoreMenu(new FakeGame(new BankRead.NoGame()), Make.Limits));
        // This bank has no menu package, so storing from the menu finds nothing.
        Assert.IsType<BankOutcome.Gone>(BankRun.StoreMenu(game, Make.Limits));
    }

    [Fact]
    public void A_shop_row_stands_for_a_free_bought_package_of_its_price_first()
    {
        var bank = Make.Bank([Make.Package(1, busy: true, paid: 100), Make.Package(2, paid: 80), Make.Package(3, paid: 100, bought: false), Make.Package(4, paid: 100)],
            shop: [new ShopRow(0, 102, 100), new ShopRow(1, 555, 1)]);
        // For row 0 at price 100, package 4 wins: 1 is busy, 2 has another price and 3 was not
        // bought.
        Assert.Equal(4, BankRun.PackageFor(bank, bank.Shop[0])!.Id);
        // With only 1 and 2 left, the free package 2 beats the busy one despite its price.
        Assert.Equal(2, BankRun.PackageFor(bank with { Home = bank.Home.Take(2).ToList() }, bank.Shop[0])!.Id);
        // A busy package is used only when nothing else is left.
        Assert.Equal(1, BankRun.PackageFor(bank with { Home = bank.Home.Take(1).ToList() }, bank.Shop[0])!.Id);
        var game = new FakeGame(new BankRead.Ready(bank));
        // Row 1's config matches no package.
        Assert.IsType<BankOutcome.Gone>(BankRun.StoreShopRow(game, Make.Limits, 1));
        Assert.IsType<BankOutcome.Gone>(BankRun.StoreShopRow(new FakeGame(new BankRead.Ready(bank with { Shop = null! })), Make.Limits, 0));
        Assert.IsType<BankOutcome.Stored>(BankRun.StoreShopRow(game, Make.Limits, 0));
        // Unlike a plain store, the recorded call ends with 0.
        Assert.EndsWith(" 0", game.Calls.Last());
    }

    [Fact]
    public void Take_out_needs_the_slot_then_a_free_spot_and_the_game_making_it()
    {
        var game = new FakeGame(new BankRead.Ready(Make.Bank(banked: [Make.Banked(3)], free: 0)));
        // A missing slot is reported before the free-spot check.
        Assert.IsType<BankOutcome.Gone>(BankRun.TakeOut(game, 9));
        Assert.IsType<BankOutcome.NoSpot>(BankRun.TakeOut(game, 3));
        game.Reading = new BankRead.Ready(Make.Bank(banked: [Make.Banked(3)], free: 1));
        Assert.Equal(new BankOutcome.TakenOut("B3"), BankRun.TakeOut(game, 3));
        game.TakeOutResult = 0;
        // A take-out result of 0 from the game means failure.
        Assert.IsType<BankOutcome.Failed>(BankRun.TakeOut(game, 3));
    }

    [Fact]
    public void Pack_up_refuses_items_then_a_block_then_no_room()
    {
        var full = Make.Bank(banked: [Make.Banked(0)], free: 0);
        // Held items win over the block, which wins over lack of room.
        Assert.IsType<BankOutcome.HoldsItems>(PackRun.Refusal(full, Make.Limits, Make.Piece(holds: true, block: "x")));
        Assert.Equal(new BankOutcome.Blocked("Piece", "x"), PackRun.Refusal(full, Make.Limits, Make.Piece(block: "x")));
        Assert.IsType<BankOutcome.NoRoom>(PackRun.Refusal(full, Make.Limits, Make.Piece()));
        // A sizeless piece needs a yard spot, so it has no room even without limits.
        Assert.IsType<BankOutcome.NoRoom>(PackRun.Refusal(full, Make.Limits with { IsLimited = false }, Make.Piece(size: null)));
        Assert.Null(PackRun.Refusal(full with { FreeSpots = 1 }, Make.Limits, Make.Piece(size: null)));
        // A large piece with no yard spot still fits, because the bank has large room.
        Assert.Null(PackRun.Refusal(full, Make.Limits, Make.Piece(PackageSize.Large)));
    }

    [Fact]
    public void Pack_up_goes_to_the_yard_or_into_the_bank_as_a_refundable_entry()
    {
        var game = new FakeGame(new BankRead.Ready(Make.Bank(banked: [Make.Banked(2)], free: 1, piece: Make.Piece() with { IsInLayout = true })));
        // With a free yard spot the piece goes to the yard, not the bank.
        Assert.Equal(new BankOutcome.PackedUp("Piece", false, false, true), PackRun.PackMenu(game, Make.Limits));
        game.Reading = new BankRead.Ready(Make.Bank(banked: [Make.Banked(2)], free: 0, piece: Make.Piece(PackageSize.Large) with { IsInLayout = true }));
        Assert.Equal(new BankOutcome.PackedUp("Piece", true, false, false), PackRun.PackMenu(game, Make.Limits));
        // With no spot it becomes a bank entry in the next slot, one past banked slot 2.
        Assert.Equal("packup 900 into BankEntry { Slot = 3, ConfigId = 101, Dye = 1, Paid = 15, Source = 0, IsPurchased = True }", game.Calls.Last());
        game.Result = false;
        Assert.IsType<BankOutcome.Failed>(PackRun.PackMenu(game, Make.Limits));
        game.Calls.Clear();
        Assert.IsType<BankOutcome.Gone>(PackRun.PackMenu(game, Make.Limits with { IsPackUpOn = false }));
        // With pack-up off the run stops before asking the game anything.
        Assert.Empty(game.Calls);
        Assert.IsType<BankOutcome.Gone>(PackRun.PackMenu(new FakeGame(new BankRead.Ready(Make.Bank())), Make.Limits));
        Assert.IsType<BankOutcome.NotHome>(PackRun.PackMenu(new FakeGame(new BankRead.Away()), Make.Limits));
    }

    [Fact]
    public void Capacity_adds_the_bonus_but_not_to_defense_and_is_none_unlimited()
    {
        var limits = new BankLimits(true, 4, 6, 8, 2);
        var bonus = new BankBonus(3, 2, 1);
        // Large is 4 plus the large bonus of 3.
        Assert.Equal(7, limits.Capacity(PackageSize.Large, bonus));
        Assert.Equal(8, limits.Capacity(PackageSize.Medium, bonus));
        Assert.Equal(9, limits.Capacity(PackageSize.Small, bonus));
        // Defense keeps its base of 2 and gets no bonus.
        Assert.Equal(2, limits.Capacity(PackageSize.Defense, bonus));
        // Story and every size without limits have no capacity.
        Assert.Null(limits.Capacity(PackageSize.Story, bonus));
        Assert.Null((limits with { IsLimited = false }).Capacity(PackageSize.Large, bonus));
    }
}
