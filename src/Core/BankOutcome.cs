/*
 * Each bank operation returns one of these nested records: cases without data signal a state,
 * while the rest carry the package name and sometimes a reason, size or capacity for the caller to
 * report.
 */
namespace PackageBank.Core;

/// <summary>
/// What a bank operation came back with.
/// </summary>
public abstract record BankOutcome
{
    /// <summary>
    /// Because this constructor is private, only the nested records can derive from BankOutcome, so
    /// the set of outcomes stays closed.
    /// </summary>
    private BankOutcome()
    {
    }

    public sealed record NoGame : BankOutcome;          // no round in progress

    public sealed record NotHome : BankOutcome;         // not in your home

    public sealed record Gone : BankOutcome;

    public sealed record NotBankable(string Name) : BankOutcome;

    public sealed record Busy(string Name) : BankOutcome;

    public sealed record Full(PackageSize Size, int Capacity) : BankOutcome;

    public sealed record Stored(string Name) : BankOutcome;

    public sealed record NoSpot : BankOutcome;

    public sealed record TakenOut(string Name) : BankOutcome;

    public sealed record HoldsItems(string Name) : BankOutcome;

    public sealed record Blocked(string Name, string Reason) : BankOutcome;

    public sealed record NoRoom(string Name) : BankOutcome;

    /// <summary>
    /// IsInLayout defaults to false, so callers may leave it out.
    /// </summary>
    public sealed record PackedUp(
        string Name,
        bool IsIntoBank,
        bool IsStory,
        bool IsInLayout = false) : BankOutcome;

    public sealed record Failed : BankOutcome;
}
