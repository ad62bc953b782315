using System.Collections.Generic;

namespace PackageBank.Core;

/// <summary>The whole of the locker, read.</summary>
public sealed record Bank(
    IReadOnlyList<HomePackage> Home,
    IReadOnlyList<BankedPackage> Banked,
    BankBonus Bonus,
    int FreeSpots,
    IReadOnlyList<ShopRow> Shop,
    long? Menu = null,
    PlacedPiece? Piece = null);
