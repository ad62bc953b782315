/*
 * Holds the data the repair decisions run on: a closed choice of where an owned copy lives, a
 * snapshot of an account's copies with its standing and demolished config ids, and a taken config
 * id paired with the copy picked to return it.
 */
namespace PackageBank.Core;

// A copy of a fixture you own. For a placed fixture or a package, `Id` is that
// piece's id; for the bank it is the warehouse slot.
//
// Why keep the copy at all: a set-down or demolished package has no copy
// anywhere. Without this, putting the fixture back means buying it again.
public abstract record FixtureCopy
{
    /// <summary>
    /// Private, so only the three nested records can derive from it and a FixtureCopy is always one
    /// of them.
    /// </summary>
    private FixtureCopy()
    {
    }

    public sealed record Placed(long Id) : FixtureCopy;
    public sealed record Package(long Id) : FixtureCopy;
    public sealed record Banked(int Slot) : FixtureCopy;
}

// What we know about each fixture you own, keyed by config id.
//
// `Standing` holds the config ids of the fixtures that are already standing,
// which are never put back a second time. `Placed`, `Packages` and `Banked`
// are the account's copies with their config ids, and `Demolished` holds the
// config ids of the fixtures that were demolished.
public sealed record HomeCopies(
    IReadOnlySet<int> Standing,
    IReadOnlyList<(long Id, int ConfigId)> Placed,
    IReadOnlyList<(long Id, int ConfigId)> Packages,
    IReadOnlyList<(int Slot, int ConfigId)> Banked,
    IReadOnlySet<int> Demolished);

// A fixture that pack-up has taken, together with the copy to return. A null
// copy means no copy of it was found.
public sealed record LostFixture(int FurnitureId, FixtureCopy? Copy);
