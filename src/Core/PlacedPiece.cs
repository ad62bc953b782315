namespace PackageBank.Core;

/// <summary>The piece you're standing at, for placing it.</summary>
public sealed record PlacedPiece(
    long Id,
    int ConfigId,
    string Name,
    PackageSize? Size,
    int Dye,
    bool HoldsItems,
    string Block,
    bool IsStory,
    bool IsInLayout = false,
    int Paid = PackRun.PaidUnknown);
