/*
 * Combines the game's per-size holding limits with a bank bonus to give the player's capacity for
 * one size.
 */
namespace PackageBank.Core;

/// <summary>
/// How many packages of each size one bank can hold.
/// </summary>
public sealed record BankLimits(bool IsLimited, int Large, int Medium, int Small, int Defense, bool IsPackUpOn = true) {
	/// <summary>Most packages the player can hold, or <see langword="null"/> when counting is off or the kind is unknown.</summary>
	/// <param name="size"></param>
	/// <param name="bonus"></param>
	public int? Capacity(PackageSize size, BankBonus bonus) {
		if (!IsLimited) {
			return null;
		}

		// An unknown size yields null, and null plus any bonus stays null, so unknown kinds return
		// null.
		int? owned = size switch {
			PackageSize.Large => Large,
			PackageSize.Medium => Medium,
			PackageSize.Small => Small,
			PackageSize.Defense => Defense,
			_ => null
		};
		// Example: Large 10 with a Large bonus of 3 returns 13; Defense never gains a bonus
		// because For gives it 0.
		return owned + bonus.For(size);
	}
}
