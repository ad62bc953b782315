// Which house fixtures go back, and where the spots where they stood open.
using PackageBank.Core;
using Xunit;

namespace PackageBank.Tests;

public class FixtureTests
{
    // A fixture on a map point that an old version packed up: movable, slot type 0.
    static FixtureRow Old(int id, bool remove = true, int chapterType = 1, int select = 0) =>
        new(id, chapterType, select, 1, null, 1, 1, false, true, remove, 0, PosPoint: "N" + id);

    /// <summary>
    /// Each pair is (copy id or bank slot, fixture id), as the first test shows: placed (50, 1)
    /// comes back as Placed(50) for fixture 1. Standing and demolished ids go into sets, so repeats
    /// count once.
    /// </summary>
    static HomeCopies Copies(int[]? standing = null, (long, int)[]? placed = null, (long, int)[]? packages = null,
        (int, int)[]? banked = null, int[]? demolished = null) =>
        new(new HashSet<int>(standing ?? []), placed ?? [], packages ?? [], banked ?? [], new HashSet<int>(demolished ?? []));

    [Fact]
    public void Find_takes_one_copy_a_fixture_preferring_a_placed_piece()
    {
        // Fixture 4 is standing, so it is not lost. Fixture 1 is listed twice but yields one
        // entry, and its placed piece 50 wins over package 60 and bank slot 0. Fixtures 2 and 3
        // take their only copies, package 61 and slot 1, and the result follows row order.
        var lost = FixtureRepair.Find([Old(1), Old(1), Old(2), Old(3), Old(4)], 1, 1,
            Copies(standing: [4], placed: [(50, 1)], packages: [(60, 1), (61, 2)], banked: [(0, 1), (1, 3)]));
        Assert.Equal([new LostFixture(1, new FixtureCopy.Placed(50)), new LostFixture(2, new FixtureCopy.Package(61)),
            new LostFixture(3, new FixtureCopy.Banked(1))], lost);
    }

    [Fact]
    public void Find_puts_back_a_fixture_with_no_copy_only_when_demolished_and_not_removable()
    {
        // Fixtures 1 and 2 are demolished with no copy; only 1, which is not removable, comes back
        // with a null copy. Fixture 3 is neither demolished nor copied, so it is not listed.
        var lost = FixtureRepair.Find([Old(1, remove: false), Old(2), Old(3, remove: false)], 1, 1, Copies(demolished: [1, 2]));
        Assert.Equal([new LostFixture(1, null)], lost);
        // Each row has a copy but is excluded by one field: hidden, has starting items, is a loot
        // seed, select value 2, or no move.
        Assert.Empty(FixtureRepair.Find([Old(1) with { IsShown = false }, Old(2) with { HasStartingItems = true }, Old(3) with { IsLootSeed = true },
            Old(4, select: 2), Old(5) with { HasMove = false }], 1, 1, Copies(packages: [(1, 1), (2, 2), (3, 3), (4, 4), (5, 5)])));
    }

    [Fact]
    public void Chapters_load_their_own_fixture_types()
    {
        // Pairs are (fixture chapter type, chapter): chapter 0 loads type 4 but not 1, chapter
        // 1500 loads 5 but not 1, chapter 7 loads 1, chapter 2 loads 2 but not 3, and type -1
        // loads in chapter 9.
        Assert.True(FixtureRepair.IsLoadedInChapter(4, 0));
        Assert.False(FixtureRepair.IsLoadedInChapter(1, 0));
        Assert.True(FixtureRepair.IsLoadedInChapter(5, 1500));
        Assert.False(FixtureRepair.IsLoadedInChapter(1, 1500));
        Assert.True(FixtureRepair.IsLoadedInChapter(1, 7));
        Assert.True(FixtureRepair.IsLoadedInChapter(2, 2));
        Assert.False(FixtureRepair.IsLoadedInChapter(3, 2));
        Assert.True(FixtureRepair.IsLoadedInChapter(-1, 9));
        // With MapChapter 1200 set, the row is found only in chapter 1200, though type 5 on its
        // own is loaded in chapter 1500.
        var mapped = Old(1, chapterType: 5) with { MapChapter = 1200 };
        Assert.Empty(FixtureRepair.Find([mapped], 1500, 1, Copies(packages: [(1, 1)])));
        Assert.Single(FixtureRepair.Find([mapped], 1200, 1, Copies(packages: [(1, 1)])));
    }

    [Fact]
    public void Find_boxed_sets_down_one_copy_and_keeps_the_rest_and_the_blocked()
    {
        var rows = new[] { Old(7) with { SlotType = 1, MapType = null }, Old(8) with { SlotType = 1 }, Old(9) with { SlotType = 1 } };
        // Fixture 7 has packages 70 and 71 and bank slot 2; only package 70 is set down and the
        // other two copies are kept. Fixture 8, the one in the last set, is not set down at all,
        // so package 80 is kept. Fixture 9 sets down its only copy, package 90.
        var plan = FixtureRepair.FindBoxed(rows, 1, 1, Copies(packages: [(70, 7), (71, 7), (80, 8), (90, 9)], banked: [(2, 7)]),
            new HashSet<int> { 7, 8, 9 }, new HashSet<int> { 8 });
        Assert.Equal([new LostFixture(7, new FixtureCopy.Package(70)), new LostFixture(9, new FixtureCopy.Package(90))], plan.SetDown);
        Assert.Equal([new LostFixture(7, new FixtureCopy.Package(71)), new LostFixture(8, new FixtureCopy.Package(80)),
            new LostFixture(7, new FixtureCopy.Banked(2))], plan.Kept);
    }

    [Fact]
    public void The_repair_message_names_what_went_back_and_what_stayed()
    {
        Assert.StartsWith("nothing needed fixing", FixtureRepair.Describe([], []));
        // Both lists are joined with ", " and the second part follows the first in one line.
        Assert.Equal("put back where they belong: A, B. could not put back, so your copy stays (see the log): C", FixtureRepair.Describe(["A", "B"], ["C"]));
    }

    [Fact]
    public void Plan_gives_each_eligible_fixture_one_spot_on_its_floor()
    {
        var row = new FixtureRow(42, 1, 0, 101, null, 1, 1, false, true, true, 3, PosPoint: "Node_42");
        // Of these seven rows only 42 and 43 give spots: not removable, a second row with id 42,
        // slot type 8, an empty point name and map type 2 each give none. The spot id is 9_500_000
        // plus the fixture id, e.g. 42 gives 9_500_042. Fixture 43, which has a map point id, gets
        // GroundFloor in place of 101.
        var plan = FixtureSpots.Plan([row with { HasRemove = false }, row, row with { PosPoint = "Other" }, row with { FurnitureId = 43, MapPointId = 5 },
            row with { FurnitureId = 44, SlotType = 8 }, row with { FurnitureId = 45, PosPoint = "" }, row with { FurnitureId = 46, MapType = 2 }]);
        Assert.Equal([new FixtureSpot(42, 9_500_042, "PackageBank_Fixture_42", 3, 101, "Node_42"),
            new FixtureSpot(43, 9_500_043, "PackageBank_Fixture_43", 3, FixtureSpots.GroundFloor, "Node_42")], plan);
        Assert.True(FixtureSpots.IsOurs("PackageBank_Fixture_42"));
        // The name prefix is compared case-sensitively.
        Assert.False(FixtureSpots.IsOurs("packagebank_Fixture_42"));
    }

    [Fact]
    public void A_spot_shows_when_on_the_map_and_taken_or_demolished_while_on()
    {
        FixtureSpot Spot(int id) => new(id, id, "S" + id, 1, 1, "N" + id);
        var spots = new[] { Spot(1), Spot(2), Spot(3) };
        var onMap = new HashSet<string> { "N1", "N2" };
        var taken = new HashSet<string> { "S2", "S3" };
        var demolished = new HashSet<int> { 1 };
        // N3 is off the map, so S3 never shows. With the first flag on and the second off, S1
        // shows because it is demolished and S2 because it is taken. Turning the second flag on,
        // or the first flag off, leaves only the taken S2.
        Assert.Equal(new HashSet<string> { "S1", "S2" }, FixtureSpots.Shown(spots, demolished, onMap, taken, true, false));
        Assert.Equal(new HashSet<string> { "S2" }, FixtureSpots.Shown(spots, demolished, onMap, taken, true, true));
        Assert.Equal(new HashSet<string> { "S2" }, FixtureSpots.Shown(spots, demolished, onMap, taken, false, false));
    }

    [Fact]
    public void A_template_of_the_same_type_scores_by_distance_and_floor()
    {
        var spot = new FixtureSpot(1, 1, "S", 3, 101, "N");
        // The arguments are (spot, type, floor, distance): type 2 is not the spot's type 3, so
        // there is no score; on the same floor 101 the score is the distance 3; on floor 1 it is
        // 1000 plus the distance 2, giving 1002.
        Assert.Null(FixtureSpots.TemplateScore(spot, 2, 101, 1));
        Assert.Equal(3f, FixtureSpots.TemplateScore(spot, 3, 101, 3));
        Assert.Equal(1002f, FixtureSpots.TemplateScore(spot, 3, 1, 2));
        // A pass is done only when the first flag is set and the second is not; the third flag is
        // never set here.
        Assert.False(FixtureSpots.IsPassDone(false, false, false));
        Assert.True(FixtureSpots.IsPassDone(true, false, false));
        Assert.False(FixtureSpots.IsPassDone(true, true, false));
    }
}
