// The rules the jobs rest on: the saved counters, the page's messages and view, the feed, sizes,
// boxes, story pieces, prints and memos, and the player's lines.
using System.Numerics;
using PackageBank.Core;
using Xunit;

namespace PackageBank.Tests;

public class RuleTests
{
    static KeyValuePair<string, int> Pair(string key, int value) => new(key, value);

    [Fact]
    public void Counters_round_trip_with_both_source_halves()
    {
        // The source 0x1_FFFFFFFF needs more than 32 bits, so an exact round trip holds only if
        // both the srcHi and srcLo counters keep their part; a paid value of -1 must also come
        // back unchanged.
        var entry = new BankEntry(12, 301, 3, -1, 0x1_FFFFFFFF, true);
        // Write yields pairs with key and value fields, while Read takes key/value pairs, so each
        // written pair is rebuilt before it is read back.
        var read = BankCounters.Read(BankCounters.Write(entry).Select(pair => Pair(pair.key, pair.value)));
        Assert.Equal([entry], read.Entries);
        // Each slot owns six counters in this fixed order, all named with the slot number between
        // the prefix and the field.
        Assert.Equal(["PkgBank_12_cfg", "PkgBank_12_dye", "PkgBank_12_paid", "PkgBank_12_srcHi", "PkgBank_12_srcLo", "PkgBank_12_bought"], BankCounters.Keys(12));
    }

    [Fact]
    public void Counters_skip_foreign_and_malformed_keys_and_slots_without_a_config()
    {
        // The list mixes a foreign key, a negative slot, a non-numeric slot, an unknown field, an
        // empty slot and a slot with a dye but no config, plus two bonus counters.
        var read = BankCounters.Read([
            Pair("DaysSurvived", 5), Pair("PkgBank_-1_cfg", 1), Pair("PkgBank_x_cfg", 1), Pair("PkgBank_1_foo", 1), Pair("PkgBank__cfg", 1),
            Pair("PkgBank_4_dye", 2), Pair("PkgBank_3_cfg", 7), Pair("PkgBank_3_bought", 2), Pair("PkgBank_BonusLarge", -3), Pair("PkgBank_BonusSmall", 2),
        ]);
        // Slot 3 is the only entry left; its missing fields come back as dye 0, UnknownPaid and
        // source 0, and a bought counter of 2 reads as not purchased.
        Assert.Equal([new BankEntry(3, 7, 0, BankCounters.UnknownPaid, 0, false)], read.Entries);
        // Bonus order is large, medium, small, so BonusSmall lands third and the negative
        // BonusLarge ends up as 0.
        Assert.Equal(new BankBonus(0, 0, 2), read.Bonus);
        Assert.Equal(0, BankCounters.NextSlot([]));
        // The next slot is one past the highest used slot wherever it sits in the list, so [7, 2]
        // gives 8 and an empty list gives 0.
        Assert.Equal(8, BankCounters.NextSlot([7, 2]));
    }

    [Fact]
    public void Page_messages_parse_by_verb_and_part_count()
    {
        const string p = PageCommand.Prefix;
        // A store id may be negative, while a takeout slot of -1 is refused below.
        Assert.Equal(new PageCommand.Store(-42), PageCommand.Parse(p + "store|-42"));
        Assert.Equal(new PageCommand.TakeOut(3), PageCommand.Parse(p + "takeout|3"));
        Assert.Equal(new PageCommand.StoreShopRow(0), PageCommand.Parse(p + "bank|0"));
        Assert.IsType<PageCommand.Toggle>(PageCommand.Parse(p + "toggle"));
        Assert.IsType<PageCommand.Close>(PageCommand.Parse(p + "close"));
        Assert.IsType<PageCommand.StoreMenu>(PageCommand.Parse(p + "menubank"));
        Assert.IsType<PageCommand.PackMenu>(PageCommand.Parse(p + "menupack"));
        Assert.IsType<PageCommand.Ready>(PageCommand.Parse(p + "ready"));
        Assert.IsType<PageCommand.NoScript>(PageCommand.Parse(p + "noscript"));
        // Each malformed message comes back as Unknown holding the whole raw text: a negative or
        // padded number, an empty argument, an argument to a verb that takes none, an extra part,
        // a wrong prefix and a missing argument.
        foreach (var bad in new[] { p + "takeout|-1", p + "takeout| 3", p + "store|", p + "toggle|1", p + "store|1|2", "other|toggle", p + "takeout" })
            Assert.Equal(new PageCommand.Unknown(bad), PageCommand.Parse(bad));
    }

    [Fact]
    public void The_view_says_why_each_package_waits()
    {
        // Package 1 is free, 2 is busy and 3 has no size; one small package is already banked, no
        // yard spot is free, and the piece carries a block tip.
        var bank = Make.Bank([Make.Package(1), Make.Package(2, busy: true), Make.Package(3, null)], [Make.Banked(0)], free: 0,
            shop: [new ShopRow(0, 102, 40), new ShopRow(1, 999, 1)], menu: 2, piece: Make.Piece(block: "busy tip"));
        var view = BankView.Of(bank, Make.Limits);
        // With these limits the large and small caps are 1 each, so the banked small package fills
        // its size.
        Assert.StartsWith("{\"limited\":true,\"spots\":0,\"sizes\":[{\"key\":\"large\",\"used\":0,\"cap\":1},", view);
        Assert.Contains("{\"key\":\"small\",\"used\":1,\"cap\":1}", view);
        // Story packages have no cap, so the view writes null instead of a number.
        Assert.Contains("{\"key\":\"story\",\"used\":0,\"cap\":null}", view);
        // Package 1 is small and small is at 1 of 1, so it waits because the bank is full.
        Assert.Contains("{\"id\":\"1\",\"name\":\"P1\",\"icon\":null,\"size\":\"small\",\"looted\":false,\"why\":\"full\"}", view);
        Assert.Contains("\"why\":\"busy\"}", view);
        // A package with no size is never bankable, whatever its other state.
        Assert.Contains("\"size\":null,\"looted\":false,\"why\":\"notBankable\"}", view);
        Assert.Contains("\"bank\":[{\"slot\":0,\"name\":\"B0\",\"icon\":null,\"size\":\"small\",\"looted\":false}]", view);
        // With no free spot, taking out is refused, and menu 2 names the busy package, so the menu
        // reason is busy.
        Assert.Contains("\"takeWhy\":\"noSpot\",\"menu\":{\"why\":\"busy\"}", view);
        // A blocked piece shows its own reason text and is not sent into the bank.
        Assert.Contains("\"pack\":{\"why\":\"blocked\",\"reason\":\"busy tip\",\"intoBank\":false,\"story\":false}", view);
        // Shop row 1 matches no package's config and is left out; row 0 is full for the same
        // reason as package 1.
        Assert.EndsWith("\"shop\":[{\"index\":0,\"why\":\"full\"}]}", view);
        // With a free spot, no shop, an unmatched menu and an unblocked piece, every reason field
        // becomes null.
        var open = BankView.Of(bank with { FreeSpots = 1, Shop = null!, Menu = 9, Piece = Make.Piece() }, Make.Limits);
        Assert.EndsWith("\"takeWhy\":null,\"menu\":null,\"pack\":{\"why\":null,\"reason\":null,\"intoBank\":false,\"story\":false},\"shop\":null}", open);
        // Turning pack-up off drops the whole pack section.
        Assert.Contains("\"pack\":null", BankView.Of(bank, Make.Limits with { IsPackUpOn = false }));
        // A large piece with no free spot but large room in the bank goes into the bank.
        Assert.Contains("\"intoBank\":true", BankView.Of(bank with { Piece = Make.Piece(PackageSize.Large) }, Make.Limits));
        // When the player is away there is no view at all.
        Assert.Null(BankView.Of(new BankRead.Away(), Make.Limits));
    }

    [Fact]
    public void The_feed_sends_only_changes_and_retries_refused_sends()
    {
        var game = new FakeGame(new BankRead.Ready(Make.Bank()));
        var page = new FakePage { Takes = false };
        var feed = new BankFeed(game, page, Make.Limits, _ => { });
        feed.Refresh(false);
        page.Takes = true;
        feed.Refresh(false);
        feed.Refresh(false);
        // The page refuses the first send, so the second refresh sends the same two messages
        // again, and the third finds nothing changed and sends nothing.
        Assert.Equal(["live True", "shop null", "live True", "shop null"], page.Sent);
        page.Sent.Clear();
        Assert.True(feed.Refresh(true));
        Assert.True(feed.Refresh(true));
        // Showing returns true both times but sends show only once while nothing has changed.
        Assert.Equal(["show"], page.Sent);
        game.Now = game.Now with { IsChinese = true };
        feed.Refresh(true);
        // Switching the language changes the view, so both messages go out again before a fresh
        // show.
        Assert.Equal(["show", "live True", "shop null", "show"], page.Sent);
        feed.PageReloaded();
        feed.Refresh(false);
        // After a page reload the feed sends again even though the view is unchanged.
        Assert.Equal(["live True", "shop null"], page.Sent.Skip(4));
        game.Now = game.Now with { Place = BankPlace.Away };
        // Away, showing fails and the feed has no view.
        Assert.False(feed.Refresh(true));
        Assert.Null(feed.View());
    }

    [Fact]
    public void The_feed_keeps_its_view_until_the_print_moves_or_it_is_forgotten()
    {
        var game = new FakeGame(new BankRead.Ready(Make.Bank()));
        var feed = new BankFeed(game, new FakePage(), Make.Limits, _ => { });
        feed.View();
        feed.View();
        // The second View call reuses the first read.
        Assert.Single(game.Calls);
        feed.Forget();
        feed.View();
        game.PrintValue = 2;
        feed.View();
        feed.UseLimits(Make.Limits);
        feed.View();
        // Forget, a new print and new limits each force one more read, giving four in all.
        Assert.Equal(4, game.Calls.Count);
    }

    [Fact]
    public void Sizes_come_from_the_slot_type_with_defense_before_story()
    {
        // Slot type 10 is defense even when the story flag is set, so the defense check runs
        // first.
        Assert.Equal(PackageSize.Defense, PackageSizes.Of(10, true));
        Assert.Equal(PackageSize.Story, PackageSizes.Of(3, true));
        Assert.Equal(PackageSize.Small, PackageSizes.Of(0, false));
        Assert.Equal(PackageSize.Medium, PackageSizes.Of(9, false));
        Assert.Equal(PackageSize.Large, PackageSizes.Of(8, false));
        // Slot type 5 maps to no size.
        Assert.Null(PackageSizes.Of(5, false));
        // A spot name must be exactly HomePackage followed by one or more digits; a missing or
        // mixed suffix or a lower-case first letter fails.
        Assert.True(PackageSizes.IsHomePackageSpot("HomePackage12"));
        Assert.False(PackageSizes.IsHomePackageSpot("HomePackage"));
        Assert.False(PackageSizes.IsHomePackageSpot("HomePackage1a"));
        Assert.False(PackageSizes.IsHomePackageSpot("homePackage1"));
    }

    [Fact]
    public void Only_movable_removable_furniture_on_a_spot_packs()
    {
        // Only this first set of facts packs; each other set changes one or more fields from it.
        Assert.True(PackRules.IsPackable(new PieceFacts(true, true, false, null, 3)));
        Assert.False(PackRules.IsPackable(new PieceFacts(true, true, false, 2, 3)));
        Assert.False(PackRules.IsPackable(new PieceFacts(true, true, true, 1, 3)));
        Assert.False(PackRules.IsPackable(new PieceFacts(true, false, false, 1, 3)));
        Assert.False(PackRules.IsPackable(new PieceFacts(true, true, false, 1, 0)));
    }

    [Fact]
    public void A_box_only_for_pieces_without_a_model_and_the_refund()
    {
        // A box is chosen only for an empty model, with types 1, 10 and 7 giving small, medium and
        // large boxes.
        Assert.Equal(PackageModels.SmallBox, PackageModels.BoxFor(new FurnitureRow("", true, true, 1)));
        Assert.Equal(PackageModels.MediumBox, PackageModels.BoxFor(new FurnitureRow("", true, true, 10)));
        Assert.Equal(PackageModels.LargeBox, PackageModels.BoxFor(new FurnitureRow("", true, true, 7)));
        Assert.Null(PackageModels.BoxFor(new FurnitureRow("P_Own", true, true, 1)));
        Assert.Null(PackageModels.BoxFor(new FurnitureRow("", true, false, 1)));
        Assert.Null(PackageModels.BoxFor(new FurnitureRow("", true, true, 0)));
        Assert.Null(PackageModels.BoxFor(new FurnitureRow("", true, true, 5)));
        // With a first value of 0 the second is refunded as is and a negative one becomes 0; a
        // first value of 120 gives PaidUnknown.
        Assert.Equal(50, PackageModels.RefundPaid(0, 50));
        Assert.Equal(0, PackageModels.RefundPaid(0, -3));
        Assert.Equal(PackRun.PaidUnknown, PackageModels.RefundPaid(120, 50));
    }

    [Fact]
    public void Story_groups_are_the_ones_whose_every_item_is_nearly_free()
    {
        // Group 3 has values 0 and 1 and counts, group 4 is dropped by its 2, and groups 0 and -1
        // are dropped even with a value of 0.
        Assert.Equal(new HashSet<int> { 3 }, StoryPackages.From([(3, 0), (3, 1), (4, 0), (4, 2), (0, 0), (-1, 0)]));
    }

    [Fact]
    public void Follow_keeps_a_pose_where_it_was_in_the_moved_frame()
    {
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);
        var moved = SpotMath.Follow(new SpotPose(Vector3.Zero, Quaternion.Identity), new SpotPose(new Vector3(5, 0, 0), turn),
            new SpotPose(new Vector3(1, 0, 0), Quaternion.Identity));
        // Rotating the offset (1, 0, 0) by a quarter turn about Y gives (0, 0, -1); adding the new
        // position (5, 0, 0) yields (5, 0, -1).
        Assert.Equal(5f, moved.Position.X, 4);
        Assert.Equal(-1f, moved.Position.Z, 4);
        Assert.Equal(turn, moved.Rotation);
    }

    [Fact]
    public void A_print_moves_with_any_value_and_order()
    {
        ChangePrint a = default, b = default, c = default;
        a.Add(2); a.Add(true);
        b.Add(2); b.Add(1L);
        c.Add(true); c.Add(2);
        // True and 1L print like 1, so these two prints match.
        Assert.Equal(a.Value, b.Value);
        // The same values in another order give another print.
        Assert.NotEqual(a.Value, c.Value);
        Assert.NotEqual(default(ChangePrint).Value, a.Value);
    }

    [Fact]
    public void The_memo_makes_each_id_once_per_scope()
    {
        var made = 0;
        var memo = new KeyedMemo<int, string>(id => $"{id}:{++made}");
        Assert.Equal("1:1", memo.Get(0, 1));
        Assert.Equal("1:1", memo.Get(0, 1));
        // Scope 5 makes the value afresh.
        Assert.Equal("1:2", memo.Get(5, 1));
        // Returning to scope 0 makes it a third time, so earlier scopes are not kept.
        Assert.Equal("1:3", memo.Get(0, 1));
    }

    [Fact]
    public void The_player_reads_each_outcome_in_the_game_language()
    {
        // The message names the size and shows the count as used of cap.
        Assert.Equal("The bank is full for defense packages (4 of 4).", OutcomeMessage.Of(new BankOutcome.Full(PackageSize.Defense, 4), false));
        Assert.Equal("仓库的大型包裹已存满（2/2）。", OutcomeMessage.Of(new BankOutcome.Full(PackageSize.Large, 2), true));
        Assert.Equal("Bed can't be packed up right now: growing", OutcomeMessage.Of(new BankOutcome.Blocked("Bed", "growing"), false));
        // A packed-up message can add the layout and story notes after the main sentence.
        Assert.Equal("床已打包，包裹在屋外空地上。退出「布局」后才能安装它。剧情会用到它：如果剧情卡住，请重新安装。",
            OutcomeMessage.Of(new BankOutcome.PackedUp("床", false, true, true), true));
        // Going into the bank adds why: the yard had no free spot.
        Assert.Equal("Bed packed up into the bank: the yard had no free package spot.", OutcomeMessage.Of(new BankOutcome.PackedUp("Bed", true, false), false));
        Assert.Equal(Texts.Failed.English, OutcomeMessage.Of(new BankOutcome.Failed(), false));
        Assert.Equal(Texts.NoSpot.Chinese, OutcomeMessage.Of(new BankOutcome.NoSpot(), true));
    }
}
