/*
 * Builds the one-line result of a bank or packing run from Texts; a packing line carries the yard
 * or bank line with the name, then the Layout and story notes.
 */
using ExiledToolkit.Kit;

namespace PackageBank.Core;

/// <summary>A bank or packing run's one-line words.</summary>
public static class OutcomeMessage
{
    /// <summary>The player's line for an outcome, in the game's language.</summary>
    public static string Of(BankOutcome outcome, bool isChinese) => outcome switch
    {
        BankOutcome.NoGame => Texts.NoGame.Pick(isChinese),
        BankOutcome.NotHome => Texts.NotHome.Pick(isChinese),
        BankOutcome.Gone => Texts.Gone.Pick(isChinese),
        BankOutcome.NotBankable refused => Texts.NotBankable.Say(isChinese, refused.Name),
        BankOutcome.Busy busy => Texts.Busy.Say(isChinese, busy.Name),
        BankOutcome.Full full => Texts.Full.Say(isChinese, Texts.SizeName(full.Size).Pick(isChinese), full.Capacity),
        BankOutcome.Stored stored => Texts.Stored.Say(isChinese, stored.Name),
        BankOutcome.NoSpot => Texts.NoSpot.Pick(isChinese),
        BankOutcome.TakenOut taken => Texts.TakenOut.Say(isChinese, taken.Name),
        BankOutcome.HoldsItems holds => Texts.HoldsItems.Say(isChinese, holds.Name),
        BankOutcome.Blocked blocked => Texts.Blocked.Say(isChinese, blocked.Name, blocked.Reason),
        BankOutcome.NoRoom noRoom => Texts.NoRoom.Say(isChinese, noRoom.Name),
        BankOutcome.PackedUp packed => PackedUp(packed, isChinese),
        _ => Texts.Failed.Pick(isChinese),
    };

    static string PackedUp(BankOutcome.PackedUp packed, bool isChinese)
    {
        var line = (packed.IsIntoBank ? Texts.PackedUpIntoBank : Texts.PackedUp).Say(isChinese, packed.Name);
        if (packed.IsInLayout) line = Join(line, Texts.LayoutNote, isChinese);
        if (packed.IsStory) line = Join(line, Texts.StoryNote, isChinese);
        return line;
    }

    /// <summary>
    /// Chinese sentences are joined with no space between them, English ones with a single space.
    /// </summary>
    static string Join(string line, Phrase note, bool isChinese) =>
        line + (isChinese ? "" : " ") + note.Pick(isChinese);
}
