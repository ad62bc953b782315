namespace PackageBank.Core;

// A package the bank holds, with the name, icon and size read for it.
public sealed record BankedPackage(BankEntry Entry, string? Name, string? Icon, PackageSize? Size);
