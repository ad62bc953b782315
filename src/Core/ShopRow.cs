namespace PackageBank.Core;

// A row of the shop.
public readonly record struct ShopRow(int Index, int ConfigId, int Paid);
