/*
 * Three places the bank can report, numbered 0 to 2.
 */
namespace PackageBank.Core;

public enum BankPlace
{
	NoGame = 0,
	Away = 1,
	Home = 2,
}
