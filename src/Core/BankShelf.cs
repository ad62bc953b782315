/*
 * Derives a room layout and new entries from a set of bank entries, always ordering by slot so the
 * lowest slot counts as first.
 */
using System.Collections.Generic;
using System.Linq;

namespace PackageBank.Core;

/// <summary>Helpers over the bank's entries.</summary>
public static class BankShelf
{
  /// <summary>What the room should build, one furniture per entry in order.</summary>
  public static int[] Furniture(IEnumerable<BankEntry> entries)
  {
    return entries.OrderBy(entry => entry.Slot).Select(entry => entry.ConfigId).ToArray();
  }

  /// <summary>The entry of a config with the lowest slot, or null for none.</summary>
  public static BankEntry? Oldest(IEnumerable<BankEntry> entries, int configId)
  {
    return entries.Where(entry => entry.ConfigId == configId).OrderBy(entry => entry.Slot).FirstOrDefault();
  }

  /// <summary>A new entry for a package deposited by hand, on a slot not yet used.</summary>
  public static BankEntry Deposit(IEnumerable<BankEntry> entries, int configId, int dye)
  {
    // A hand deposit records a paid value of -1, source 0 and not purchased, so the view shows it
    // as looted.
    return new BankEntry(BankCounters.NextSlot(entries.Select(entry => entry.Slot)), configId, dye, BankCounters.UnknownPaid, 0, false);
  }
}
