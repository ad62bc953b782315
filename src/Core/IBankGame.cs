/*
 * Game operations the core works through, from reading state to storing, taking out and packing up
 * packages.
 */
namespace PackageBank.Core;

public interface IBankGame
{
	BankState State();

	long Print();

	BankRead Read();

	bool Store(
		HomePackage package,
		BankEntry entry,
		int? shopIndex);

	long TakeOut(BankEntry entry);

	bool PackUp(PlacedPiece piece);

	bool PackUpIntoBank(PlacedPiece piece, BankEntry entry);
}
