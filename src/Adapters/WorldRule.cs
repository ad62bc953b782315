/*
 * Holds a single string constant, Tag.
 */
namespace PackageBank.Adapters;

internal static class WorldRule
{
	public const string Tag = "ModManager.WorldRule";
}
