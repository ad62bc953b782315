/*
 * Holds the extra capacity per package size that parked packages give back; For returns zero for
 * any other size, Defense included.
 */
namespace PackageBank.Core;

/// <summary>
/// Capacity added to each package size.
/// </summary>
public readonly record struct BankBonus(int Large, int Medium, int Small) {
	/// <summary>
	/// All zeros; Read starts from it, so sizes without a saved bonus counter add nothing.
	/// </summary>
	public static readonly BankBonus None = new(0, 0, 0);

	/// <summary>Capacity added to one size.</summary>
	/// <param name="size"></param>
	public int For(PackageSize size) => size switch {
		PackageSize.Large => Large,
		PackageSize.Medium => Medium,
		PackageSize.Small => Small,
		_ => 0
	};
}
