/*
 * Routes store and take-out requests from the Home list, the menu selection and a shop row through
 * one fresh game.Read(). An away reader maps to NotHome and any other non-ready read maps to
 * NoGame. Every store path ends in StoreFound, which turns a missing package into Gone, returns
 * the first refusal from Refusal, and otherwise builds a new entry on the next slot before asking
 * the game to store it. Refusal and PackageFor are public so the JSON view reports the same
 * reasons these actions give.
 */
using System.Collections.Generic;
using System.Linq;

namespace PackageBank.Core;

/// <summary>
/// Stores packages in the bank and takes them back out.
///
/// Home, shop, and menu packages are checked against the bank's limits before they go in. A package
/// taken out needs a free spot.
/// </summary>
public static class BankRun
{
  /// <summary>Stores a Home package by its id.</summary>
  public static BankOutcome Store(IBankGame game, BankLimits limits, long packageId)
  {
    // A package id that is not at home reaches StoreFound as null and comes back as Gone.
    return game.Read() switch
    {
      BankRead.Ready ready => StoreFound(game, limits, ready.Bank,
          ready.Bank.Home.FirstOrDefault(package => package.Id == packageId), null),
      BankRead.Away => new BankOutcome.NotHome(),
      _ => new BankOutcome.NoGame(),
    };
  }

  /// <summary>Stores the package the menu has selected.</summary>
  public static BankOutcome StoreMenu(IBankGame game, BankLimits limits)
  {
    // The selected id is handed to Store, which reads the game a second time; a Ready bank with no
    // menu selection gives Gone.
    return game.Read() switch
    {
      BankRead.Ready { Bank.Menu: { } menu } => Store(game, limits, menu),
      BankRead.Ready => new BankOutcome.Gone(),
      BankRead.Away => new BankOutcome.NotHome(),
      _ => new BankOutcome.NoGame(),
    };
  }

  /// <summary>Stores the package that answers for a shop row.</summary>
  public static BankOutcome StoreShopRow(IBankGame game, BankLimits limits, int rowIndex)
  {
    // Several rows may share an index, and only the first is used. A null Shop list makes the
    // pattern fail, so it falls to Gone like an unmatched index.
    return game.Read() switch
    {
      BankRead.Ready ready when ready.Bank.Shop?.Where(candidate => candidate.Index == rowIndex).ToList()
          is { Count: > 0 } shopRows => StoreFound(game, limits, ready.Bank,
          PackageFor(ready.Bank, shopRows[0]), shopRows[0].Index),
      BankRead.Ready => new BankOutcome.Gone(),
      BankRead.Away => new BankOutcome.NotHome(),
      _ => new BankOutcome.NoGame(),
    };
  }

  /// <summary>A stored package back onto the floor.</summary>
  public static BankOutcome TakeOut(IBankGame game, int slot)
  {
    switch (game.Read())
    {
      case BankRead.Ready ready:
        {
          BankedPackage? package = ready.Bank.Banked.FirstOrDefault(candidate => candidate.Entry.Slot == slot);
          if (package is null)
          {
            return new BankOutcome.Gone();
          }
          // Free spots are checked after the slot lookup, so an unknown slot reports Gone even
          // when the floor is full.
          if (ready.Bank.FreeSpots <= 0)
          {
            return new BankOutcome.NoSpot();
          }
          // The game's result is compared only against zero: zero means Failed, and any other
          // value means TakenOut.
          return game.TakeOut(package.Entry) == 0 ? new BankOutcome.Failed() : new BankOutcome.TakenOut(package.Name);
        }
      case BankRead.Away:
        return new BankOutcome.NotHome();
      default:
        return new BankOutcome.NoGame();
    }
  }

  /// <summary>
  /// The package a shop row answers for: a bought Home package of the row's config, preferring one that
  /// is not busy and has the row's price. Null when no such package is at home.
  /// </summary>
  public static HomePackage? PackageFor(Bank bank, ShopRow row)
  {
    List<HomePackage> candidates = bank.Home.Where(package => package.IsPurchased && package.ConfigId == row.ConfigId).ToList();
    List<HomePackage> available = candidates.Where(package => !package.IsBusy).ToList();
    // Preference runs from a paid match among free packages, to any free package, to a busy one,
    // so Refusal reports Busy rather than the row looking empty. Example: bought packages of the
    // config, one busy paid 100 and one free paid 80, row price 100: the free one at 80 is chosen.
    return available.FirstOrDefault(package => package.Paid == row.Paid)
        ?? available.FirstOrDefault()
        ?? candidates.FirstOrDefault();
  }

  /// <summary>Why a package does not store, or null where it does: it needs a size, must not be busy, and needs room.</summary>
  public static BankOutcome? Refusal(Bank bank, BankLimits limits, HomePackage package)
  {
    // Checks run in order: no size, then busy, then no room, so a busy package of a full size
    // reports Busy. The capacity's ! holds because HasRoom is false only when a capacity exists.
    return package.Size is not { } size
        ? new BankOutcome.NotBankable(package.Name)
        : package.IsBusy
        ? new BankOutcome.Busy(package.Name)
        : HasRoom(bank, limits, size) ? null : new BankOutcome.Full(size, limits.Capacity(size, bank.Bonus)!.Value);
  }

  /// <summary>A size still has a spare slot, or the bank is unlimited.</summary>
  public static bool HasRoom(Bank bank, BankLimits limits, PackageSize size)
  {
    // A null capacity means no limit. Example: capacity 3 with three banked packages of that size
    // gives 3 < 3, which is false.
    return limits.Capacity(size, bank.Bonus) is not { } capacity
        || bank.Banked.Count(banked => banked.Size == size) < capacity;
  }

  private static BankOutcome StoreFound(IBankGame game, BankLimits limits, Bank bank, HomePackage? package, int? shopIndex)
  {
    if (package is null)
    {
      return new BankOutcome.Gone();
    }
    if (Refusal(bank, limits, package) is { } refusal)
    {
      return refusal;
    }
    // The slot comes from the slots already banked; the rest of the entry copies the package.
    BankEntry entry = new(BankCounters.NextSlot(bank.Banked.Select(banked => banked.Entry.Slot)),
        package.ConfigId, package.Dye, package.Paid, package.Source, package.IsPurchased);
    return game.Store(package, entry, shopIndex) ? new BankOutcome.Stored(package.Name) : new BankOutcome.Failed();
  }
}
