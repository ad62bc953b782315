namespace PackageBank.Core;

// One package as it sits at home.
public sealed record HomePackage(long Id, int ConfigId, string Name, string? Icon, PackageSize? Size,
    bool IsBusy, bool IsPurchased, int Paid, long Source, int Dye);
