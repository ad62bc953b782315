namespace PackageBank.Core;

/// <summary>
/// Where the player is and whether the page is up, read together at one moment.
/// </summary>
public readonly record struct BankState(BankPlace Place, bool IsShopOpen, long? Menu, bool IsChinese);
