/*
 * Answers one pack click. PackMenu reads the game and returns early when the mode is off, no piece
 * is picked or the player is away. Otherwise PackFound runs Refusal and then packs, either into a
 * free spot through PackUp or into the bank through PackUpIntoBank with an entry built by
 * EntryFor. Refusal and GoesToBank both turn on FreeSpots, so room for a size is only asked about
 * when no spot is free.
 */
namespace PackageBank.Core;

/// <summary>
/// <see cref="PackRun" /> picks the <em>packer</em>'s transition — the outcome of picking a
/// piece up: at home the piece is packed or refused, away the click is answered as not home,
/// and with no game there is nothing to do.
/// </summary>
public static class PackRun
{
    /// <summary>The refund marker for a paid amount that is not known.</summary>
    public const int PaidUnknown = -1;

    /// <summary>
    /// What one pick of the furniture-packing click does: nothing while the mode is off or no
    /// piece is picked, not-home while away, otherwise the refusals and then the pack.
    /// </summary>
    public static BankOutcome PackMenu(IBankGame game, BankLimits limits)
    {
        // Checked before the game is read, so with the mode off nothing is read.
        if (!limits.IsPackUpOn)
        {
            return new BankOutcome.Gone();
        }
        switch (game.Read())
        {
            // A ready read with no bank or no picked piece ends quietly as Gone, the same as the
            // mode being off.
            case BankRead.Ready { Bank: null } or BankRead.Ready { Bank.Piece: null }:
                return new BankOutcome.Gone();
            case BankRead.Ready { Bank.Piece: { } piece } ready:
                return PackFound(game, limits, ready.Bank, piece);
            case BankRead.Away:
                return new BankOutcome.NotHome();
            // Any read other than Ready or Away is answered as NoGame.
            default:
                return new BankOutcome.NoGame();
        }
    }

    /// <summary>Why the click must go unanswered, or <c>null</c> when it may be acted on.</summary>
    /// <remarks>
    /// In order: a piece holding items, a piece with a block reason, and — with no free spot —
    /// no room in the bank for the piece's size (or no size at all).
    /// </remarks>
    public static BankOutcome? Refusal(Bank bank, BankLimits limits, PlacedPiece piece)
    {
        // Refusal order is items held, then a block reason, then room.
        if (piece.HoldsItems)
        {
            return new BankOutcome.HoldsItems(piece.Name);
        }
        if (piece.Block is { } block)
        {
            return new BankOutcome.Blocked(piece.Name, block);
        }
        // With a free spot the size room is never checked. With FreeSpots 0, a piece of no size or
        // a size HasRoom rejects gets NoRoom.
        return bank.FreeSpots <= 0 && !(piece.Size is { } size && BankRun.HasRoom(bank, limits, size))
            ? new BankOutcome.NoRoom(piece.Name)
            : null;
    }

    /// <summary>Whether a piece that passed <see cref="Refusal" /> goes into the bank: when no spot is free.</summary>
    public static bool GoesToBank(Bank bank) => bank.FreeSpots <= 0;

    /// <summary>
    /// Packs a picked piece: refused first, then either into the bank or into a free spot.
    /// </summary>
    private static BankOutcome PackFound(IBankGame game, BankLimits limits, Bank bank, PlacedPiece piece)
    {
        if (Refusal(bank, limits, piece) is { } refused)
        {
            return refused;
        }
        // This is the same FreeSpots test Refusal used, so a piece headed to the bank here has
        // already passed the room check.
        var toBank = GoesToBank(bank);
        var packed = toBank ? game.PackUpIntoBank(piece, EntryFor(bank, piece)) : game.PackUp(piece);
        // The layout flag is reported only for a pack into a free spot, never for a pack into the
        // bank.
        return packed
            ? new BankOutcome.PackedUp(piece.Name, toBank, piece.IsStory, piece.IsInLayout && !toBank)
            : new BankOutcome.Failed();
    }

    /// <summary>
    /// The bank entry for a piece packed straight into the bank: the next free slot, and the
    /// piece's model, dye and paid amount.
    /// </summary>
    private static BankEntry EntryFor(Bank bank, PlacedPiece piece)
    {
        // The slot comes from NextSlot over the slots already banked; the source is 0 and the
        // entry is marked refundable, as GameBank.PackUp marks a packed piece.
        return new BankEntry(
            Slot: BankCounters.NextSlot(bank.Banked.Select(banked => banked.Entry.Slot)),
            ConfigId: piece.ConfigId,
            Dye: piece.Dye,
            Paid: piece.Paid,
            Source: 0,
            IsPurchased: true);
    }
}
