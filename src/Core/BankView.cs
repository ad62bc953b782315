/*
 * Builds the panel's JSON string by hand, one object per read. It uses BankRun.Refusal,
 * BankRun.PackageFor and PackRun so each reason shown is the one the matching action would return.
 * Of emits the top-level fields in a fixed order and delegates each nested object to a helper that
 * returns a finished JSON fragment. Str, Num and Bool are the only formatters: text passes through
 * JsText.Literal, null text becomes the literal null, and numbers use the invariant culture.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using ExiledToolkit.Web;

namespace PackageBank.Core;

/// <summary>What the packages tab of the store's interface reads, as hand-built JSON.</summary>
public static class BankView
{
  /// <summary>The page's view of one read, or null with nothing there yet.</summary>
  public static string? Of(BankRead read, BankLimits limits)
  {
    // Only a Ready read produces JSON; an away or missing game returns null.
    return read is BankRead.Ready ready ? Of(ready.Bank, limits) : null;
  }

  /// <summary>
  /// The tab's state: whether limits apply, the free spots, the use and room per size, the Home
  /// packages with why each does not store, the banked packages, why a take waits (<c>takeWhy</c>),
  /// and the menu package, the piece in hand and the shop rows.
  /// </summary>
  public static string Of(Bank bank, BankLimits limits)
  {
    StringBuilder json = new(512);
    json.Append("{\"limited\":").Append(Bool(limits.IsLimited));
    json.Append(",\"spots\":").Append(Num(bank.FreeSpots));
    json.Append(",\"sizes\":[").Append(string.Join(",",
        PackageSizes.All.Select(size => Size(bank, limits, size)))).Append(']');
    json.Append(",\"home\":[").Append(string.Join(",",
        bank.Home.Select(package => Home(bank, limits, package)))).Append(']');
    json.Append(",\"bank\":[").Append(string.Join(",",
        bank.Banked.Select(Banked))).Append(']');
    // Mirrors TakeOut's check, so the panel reports noSpot exactly when taking out an existing
    // slot would return NoSpot.
    json.Append(",\"takeWhy\":").Append(bank.FreeSpots > 0 ? "null" : Str("noSpot"));
    json.Append(",\"menu\":").Append(Menu(bank, limits));
    json.Append(",\"pack\":").Append(Pack(bank, limits));
    json.Append(",\"shop\":").Append(bank.Shop is null
        ? "null"
        : "[" + string.Join(",", bank.Shop.Select(row => ShopRow(bank, limits, row)).Where(row => row is not null)) + "]");
    return json.Append('}').ToString();
  }

  // ── packages ──────────────────────────────────────────────────────────────────

  private static string Size(Bank bank, BankLimits limits, PackageSize size)
  {
    int used = bank.Banked.Count(banked => banked.Size == size);
    // cap is null when the size has no limit, matching how HasRoom reads a null capacity.
    int? capacity = limits.Capacity(size, bank.Bonus);
    return "{\"key\":" + Str(PackageSizes.Key(size))
        + ",\"used\":" + Num(used)
        + ",\"cap\":" + (capacity is null ? "null" : Num(capacity.Value))
        + "}";
  }

  private static string Home(Bank bank, BankLimits limits, HomePackage package)
  {
    BankOutcome? refusal = BankRun.Refusal(bank, limits, package);
    // The long id is written as a string so no digits are lost if the reader parses numbers as
    // doubles.
    return "{\"id\":" + Str(package.Id.ToString(CultureInfo.InvariantCulture))
        + ",\"name\":" + Str(package.Name)
        + ",\"icon\":" + Str(package.Icon)
        + ",\"size\":" + SizeKey(package.Size)
        + ",\"looted\":" + Bool(!package.IsPurchased)
        + ",\"why\":" + Why(refusal)
        + "}";
  }

  private static string Banked(BankedPackage banked)
  {
    return "{\"slot\":" + Num(banked.Entry.Slot)
        + ",\"name\":" + Str(banked.Name)
        + ",\"icon\":" + Str(banked.Icon)
        + ",\"size\":" + SizeKey(banked.Size)
        + ",\"looted\":" + Bool(!banked.Entry.IsPurchased)
        + "}";
  }

  private static string Menu(Bank bank, BankLimits limits)
  {
    // Null when no menu id is set or the id matches no Home package.
    return bank.Home.FirstOrDefault(candidate => candidate.Id == bank.Menu) is { } menu
        ? "{\"why\":" + Why(BankRun.Refusal(bank, limits, menu)) + "}"
        : "null";
  }

  /// <summary>The piece in hand: why it does not pack, the blocking reason, whether packing sends it to the bank, and whether it is story stock.</summary>
  private static string Pack(Bank bank, BankLimits limits)
  {
    // With pack-up off or nothing in hand, the whole pack field is null.
    if (!limits.IsPackUpOn || bank.Piece is not { } piece)
    {
      return "null";
    }
    BankOutcome? refusal = PackRun.Refusal(bank, limits, piece);
    // HoldsItems and Blocked have their own keys; any other refusal from PackRun is reported as
    // noRoom.
    string? why = refusal switch
    {
      BankOutcome.HoldsItems => Str("holdsItems"),
      BankOutcome.Blocked => Str("blocked"),
      not null => Str("noRoom"),
      null => "null",
    };
    return "{\"why\":" + why
        + ",\"reason\":" + Str((refusal as BankOutcome.Blocked)?.Reason)
        + ",\"intoBank\":" + Bool(refusal is null && PackRun.GoesToBank(bank))
        + ",\"story\":" + Bool(piece.IsStory) + "}";
  }

  /// <summary>A catalogue row and why its package does not store, or null where no package of the row is at home.</summary>
  private static string? ShopRow(Bank bank, BankLimits limits, ShopRow row)
  {
    return BankRun.PackageFor(bank, row) is { } package
        ? "{\"index\":" + Num(row.Index) + ",\"why\":" + Why(BankRun.Refusal(bank, limits, package)) + "}"
        : null;
  }

  private static string Why(BankOutcome? refusal)
  {
    // Refusal only yields NotBankable, Busy or Full, so the catch-all arm stands for NotBankable.
    return refusal switch
    {
      BankOutcome.Busy => Str("busy"),
      BankOutcome.Full => Str("full"),
      not null => Str("notBankable"),
      _ => "null",
    };
  }

  /// <summary>The size's reader key, or null for a package the bank cannot hold.</summary>
  private static string SizeKey(PackageSize? size)
  {
    return size is not { } present ? "null" : Str(PackageSizes.Key(present));
  }

  // ── JSON pieces ───────────────────────────────────────────────────────────────

  private static string Str(string? text)
  {
    return text is null ? "null" : JsText.Literal(text);
  }

  private static string Num(int number)
  {
    return number.ToString(CultureInfo.InvariantCulture);
  }

  private static string Bool(bool value)
  {
    return value ? "true" : "false";
  }
}
