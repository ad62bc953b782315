/*
 * Works out, from fixture rows and a snapshot of the account's copies, which fixtures can be set
 * down again. Find pairs each taken config id with one copy chosen by CopyOf, while FindBoxed
 * splits the boxed packages and bank slots into those set down and those kept. Both filter rows
 * through the same shown, loaded and not-standing tests, and Describe turns the resulting names
 * into the player's message. Nothing here holds state between calls.
 */
namespace PackageBank.Core;

// Decides which fixtures a pack-up has taken that can safely be put back.
// Kept apart from the game code so the decision can be tested on its own.
public static class FixtureRepair
{
    // The position type and map type of a map point.
    public const int MapPointPosType = 1;

    // Only put fixtures back that the old pack-up took, that can be set down
    // again, that the chapter loads and that are not already standing, one per
    // config id. One with no copy is only put back if it was demolished and
    // cannot be removed.
    public static IReadOnlyList<LostFixture> Find(
        IEnumerable<FixtureRow> rows, int chapterId, int playerSelectId, HomeCopies home)
    {
        var found = new List<LostFixture>();
        var claimed = new HashSet<int>();
        foreach (var row in rows)
        {
            // Add runs last, so only a row passing every other test claims its config id; later
            // rows with that id are skipped even if this one is then dropped for having no copy.
            if (IsTakenByOldPackUp(row) && CanSetDownAgain(row) && IsLoaded(row, chapterId, playerSelectId)
                && !home.Standing.Contains(row.FurnitureId)
                && claimed.Add(row.FurnitureId))
            {
                var copy = CopyOf(home, row.FurnitureId);
                // A copy is enough; without one, the entry with a null Copy is kept only for a
                // demolished fixture whose row has no remove flag.
                if (copy is not null || (!row.HasRemove && home.Demolished.Contains(row.FurnitureId)))
                    found.Add(new LostFixture(row.FurnitureId, copy));
            }
        }
        return found;
    }

    // What uninstall has to put back before the bin may go (see UninstallPlan):
    // each boxed package or bank copy whose config id has a row this chapter
    // loads that can be set down again, is not standing and is not blocked.
    // Each such config id takes one copy; every other copy is kept.
    public static UninstallPlan FindBoxed(
        IEnumerable<FixtureRow> rows, int chapterId, int playerSelectId, HomeCopies home,
        IReadOnlySet<int> boxed, IReadOnlySet<int> blocked)
    {
        // Packages are listed before bank slots, so a config id with both gets a package set down
        // first.
        var copies = new List<(int ConfigId, FixtureCopy Copy)>();
        foreach (var package in home.Packages)
            if (boxed.Contains(package.ConfigId))
                copies.Add((package.ConfigId, new FixtureCopy.Package(package.Id)));
        foreach (var slot in home.Banked)
            if (boxed.Contains(slot.ConfigId))
                copies.Add((slot.ConfigId, new FixtureCopy.Banked(slot.Slot)));

        var restorable = new HashSet<int>();
        // Unlike Find, a row with no map type also qualifies here.
        foreach (var row in rows)
            if (boxed.Contains(row.FurnitureId) && (row.MapType is null || row.MapType == MapPointPosType)
                && CanSetDownAgain(row) && IsLoaded(row, chapterId, playerSelectId)
                && !home.Standing.Contains(row.FurnitureId) && !blocked.Contains(row.FurnitureId))
                restorable.Add(row.FurnitureId);

        var setDown = new List<LostFixture>();
        var kept = new List<LostFixture>();
        foreach (var (configId, copy) in copies)
        {
            var lost = new LostFixture(configId, copy);
            // Remove lets each restorable config id take only its first copy: with two packages
            // and a bank slot of config 7, the first package is set down and the other two are
            // kept.
            if (restorable.Remove(configId)) setDown.Add(lost);
            else kept.Add(lost);
        }
        return new UninstallPlan(setDown, kept);
    }

    // A movable fixture on a map point that the current pack rules would not
    // let you pack.
    public static bool IsTakenByOldPackUp(FixtureRow row) => row.HasMove
        && row.PosType == MapPointPosType
        && row.MapType == MapPointPosType
        && !PackRules.IsPackable(new(row.HasMove, row.HasRemove, IsRemoveHiddenHere: false,
            row.MapType, row.SlotType));

    // Only a shown fixture without starting items is set down again.
    public static bool CanSetDownAgain(FixtureRow row) =>
        row.IsShown && !row.HasStartingItems;

    // What the player is told when they press uninstall: the rooms that come
    // back empty, and the ones whose copy of their furniture stays because it
    // could no longer be returned.
    public static string Describe(IReadOnlyList<string> setDown, IReadOnlyList<string> kept)
    {
        if (setDown.Count == 0 && kept.Count == 0)
            return "nothing needed fixing: the basement entrance, the ladders and the other " +
                   "fixtures are all where they belong";
        var parts = new List<string>();
        if (setDown.Count > 0)
            parts.Add("put back where they belong: " + string.Join(", ", setDown));
        if (kept.Count > 0)
            parts.Add("could not put back, so your copy stays (see the log): " + string.Join(", ", kept));
        // With setDown A and B and kept C this gives "put back where they belong: A, B. could not
        // put back, so your copy stays (see the log): C".
        return string.Join(". ", parts);
    }

    // Whether a fixture of this chapter type is one this chapter would load.
    public static bool IsLoadedInChapter(int chapterType, int chapterId)
    {
        // Chapter 0 loads only type 4, chapters 1000 to 1999 only type 5.
        if (chapterId == 0) return chapterType == 4;
        if (chapterId >= 1000 && chapterId <= 1999)
            return chapterType == 5;
        // Reached only for other chapters: type 2 loads only in chapter 2, type 3 only in chapter
        // 1, type -1 everywhere here, and types 4 and 5 not at all; chapter 2 with type 3 gives
        // false.
        return chapterType switch
        {
            1 => true,   // always loaded
            2 => chapterId == 2,
            3 => chapterId == 1,
            _ => chapterType == -1,
        };
    }

    private static bool IsLoaded(FixtureRow row, int chapterId, int playerSelectId)
    {
        // The loot seed is never put back.
        if (row.IsLootSeed || !IsLoadedInChapter(row.ChapterType, chapterId))
            return false;
        // A player-select id of zero or less on either side means the row is not limited to one
        // player choice.
        if (playerSelectId > 0 && row.PlayerSelectId > 0 && row.PlayerSelectId != playerSelectId)
            return false;
        // In chapters 1000 to 1999 a row on a map point only counts for the
        // chapter its map belongs to.
        if (chapterId is >= 1000 and <= 1999 && row.MapPointId > 0)
            return row.MapChapter == chapterId;
        return true;
    }

    // The copy of a fixture the account owns, prefering a placed piece, then a
    // package, then the bank.
    private static FixtureCopy? CopyOf(HomeCopies home, int configId)
    {
        // Within each kind the first matching entry in list order wins.
        foreach (var placed in home.Placed)
            if (placed.ConfigId == configId) return new FixtureCopy.Placed(placed.Id);
        foreach (var package in home.Packages)
            if (package.ConfigId == configId) return new FixtureCopy.Package(package.Id);
        foreach (var slot in home.Banked)
            if (slot.ConfigId == configId) return new FixtureCopy.Banked(slot.Slot);
        return null;
    }
}
