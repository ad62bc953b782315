namespace PackageBank.Core;

/// <summary>
/// Parked packages and the capacity they add back.
/// </summary>
public sealed record BankContents(IReadOnlyList<BankEntry> Entries, BankBonus Bonus) {
	/// <summary>True when <paramref name="other"/> holds the same packages in the same order.</summary>
	/// <param name="other"></param>
	public bool SameAs(BankContents other) => Bonus == other.Bonus
											  && Entries.SequenceEqual(other.Entries);
}
