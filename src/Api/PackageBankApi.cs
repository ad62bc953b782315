/*
 * Gives other mods read, take-out and deposit access to the bank, which is held in a static field
 * that Use sets. Every entry point catches its own exceptions and turns them into a log line and
 * an empty result, so a caller never sees a throw.
 */
using System;
using PackageBank.Adapters;
using PackageBank.Core;

namespace PackageBank.Api;

/// <summary>Reads and fills the bank for another mod.</summary>
public static class PackageBankApi
{
    /// <summary>What <see cref="TakeOut(int)"/> returns when there is no free package spot in the yard.</summary>
    public const long NoFreeSpot = -1;

    static GameBank? _bank;
    static Action<string> _log = _ => { };

    internal static void Use(GameBank bank, Action<string> log)
    {
        // Until this runs, reads return an empty array, TakeOut returns 0 and Deposit returns
        // false.
        _bank = bank;
        _log = log;
    }

    /// <summary>The furniture ids stored in the bank.</summary>
    public static int[] BankedFurniture()
    {
        try
        {
            return _bank is null ? Array.Empty<int>() : BankShelf.Furniture(_bank.Entries());
        }
        catch (Exception ex)
        {
            _log($"another mod's read of the bank failed: {ex.Message}");
            return Array.Empty<int>();
        }
    }

    /// <summary>
    /// Takes the oldest banked package of a furniture out into the yard. Returns its package id; 0 when there is
    /// none or taking it out failed; and <see cref="NoFreeSpot"/> when the yard's package spots are full.
    /// </summary>
    public static long TakeOut(int configId)
    {
        try
        {
            // The bank is read once into a local, so every step below works on the same bank.
            var bank = _bank;
            var entry = bank is null ? null : BankShelf.Oldest(bank.Entries(), configId);
            // A missing furniture returns 0 before the spots are checked, so NoFreeSpot means an
            // entry exists but the yard is full.
            if (bank is null || entry is null) return 0;
            if (bank.FreeSpots() <= 0) return NoFreeSpot;
            var packageId = bank.TakeOut(entry);
            // GameBank.TakeOut returns 0 when it fails, and that 0 passes straight to the caller.
            _log(packageId == 0
                ? $"another mod asked for furniture {configId}, taking it out failed"
                : $"another mod took furniture {configId} out as package {packageId}");
            return packageId;
        }
        catch (Exception ex)
        {
            _log($"another mod's take-out failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Puts a package of a furniture into the bank with its dye. Returns whether it was put in.
    /// </summary>
    public static bool Deposit(int configId, int dye)
    {
        try
        {
            var bank = _bank;
            if (bank is null || configId <= 0) return false;
            // The entry, slot included, is built from the current entries, and it is logged only
            // if bank.Deposit accepts it.
            var stored = BankShelf.Deposit(bank.Entries(), configId, dye);
            if (!bank.Deposit(stored)) return false;
            _log($"another mod put furniture {configId} (color {dye}) into the bank, slot {stored.Slot}");
            return true;
        }
        catch (Exception ex)
        {
            _log($"another mod's deposit failed: {ex.Message}");
            return false;
        }
    }
}
