/*
 * Chooses the wood-box model a piece is stored as, using its own package model, its move and
 * remove flags and a size looked up through PackageSizes. It also works out the coins refunded for
 * a box handed back.
 */
namespace PackageBank.Core;

/// <summary>Just the columns the package names decide by; other hosts map their own row type.</summary>
public sealed record FurnitureRow(string PackageModel, bool HasMove, bool HasRemove, int SlotType);

/// <summary>
/// The container's look — the three <c>P_WoodBox_0N</c> packages, by <see cref="PackageSize" />,
/// and the refund arithmetic.
/// </summary>
public static class PackageModels
{
    public const string SmallBox = "P_WoodBox_01";
    public const string MediumBox = "P_WoodBox_02";
    public const string LargeBox = "P_WoodBox_03";

    /// <summary>
    /// The box a piece is stored as, by its size — and <c>null</c> for a piece with a package
    /// model of its own, one that can't be both moved and removed, one on slot type 0, or one
    /// of no box size.
    /// </summary>
    public static string? BoxFor(FurnitureRow row)
    {
        // A piece that has a package model of its own keeps it, so no box is assigned.
        if (!string.IsNullOrEmpty(row.PackageModel))
        {
            return null;
        }
        if (!row.HasMove || !row.HasRemove || row.SlotType == PackRules.NoSpotSlotType)
        {
            return null;
        }
        // With isStory false a story piece still gets a box by slot type: slot 10 becomes Defense
        // and gets MediumBox, while slot 5 has no size and gets null.
        return PackageSizes.Of(row.SlotType, isStory: false) switch
        {
            PackageSize.Small => SmallBox,
            PackageSize.Medium or PackageSize.Defense => MediumBox,
            PackageSize.Large => LargeBox,
            _ => null,
        };
    }

    /// <summary>
    /// Coins back for a box given back: with no furniture price, the pawn price (never below
    /// zero); otherwise <see cref="PackRun.PaidUnknown" />.
    /// </summary>
    public static int RefundPaid(int furniturePrice, int pawnPrice)
    {
        // Price 0 with pawn 50 gives 50, price 0 with pawn -3 gives 0, and price 120 gives -1.
        return furniturePrice <= 0 ? Math.Max(pawnPrice, 0) : PackRun.PaidUnknown;
    }
}
