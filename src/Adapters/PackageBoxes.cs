/*
 * Holds the set of boxed fixture ids and exposes it read-only as Boxed.
 */
namespace PackageBank.Adapters;

// The furniture ids of the fixtures that were boxed.
internal sealed class PackageBoxes(Action<string> log)
{
	private readonly Action<string> _log = log;
	private nint _table;
	private readonly HashSet<int> _boxed = [];
	private int _tableVersion = -1;

	public IReadOnlySet<int> Boxed => _boxed;
}
