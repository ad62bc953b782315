/*
 * The page side: a live flag and views passed as JSON text.
 */
namespace PackageBank.Core;

public interface IBankPage
{
	bool Live(bool isLive);

	bool Shop(string viewJson);

	void Show(string viewJson);
}
