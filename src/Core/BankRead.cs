/*
 * Models a locker read as exactly one of three cases, where only Ready carries a Bank; BankEntry
 * holds one slot's reported values.
 */
namespace PackageBank.Core;

/// <summary>What the locker is doing, or why it isn't doing anything.
/// A base is home, or visiting, or not there at all.</summary>
public abstract record BankRead
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so no other case can be
    /// added.
    /// </summary>
    private BankRead() { }

    public sealed record NoGame : BankRead;
    public sealed record Away : BankRead;
    public sealed record Ready(Bank Bank) : BankRead;
}

/// <summary>One bankable slot, and what is reported for it.</summary>
public sealed record BankEntry(
    int Slot,
    int ConfigId,
    int Dye,
    int Paid,
    long Source,
    bool IsPurchased);
