/*
 * Gives house furniture with no package model of its own a wood box in the config, and holds the
 * set of boxed fixture ids, exposed read-only as Boxed.
 */
using GameCore.HotUpdate.Battle.Logic;
using PackageBank.Core;

namespace PackageBank.Adapters;

// The furniture ids of the fixtures that were boxed.
internal sealed class PackageBoxes(Action<string> log)
{
	private readonly Action<string> _log = log;
	private nint _table;
	private readonly HashSet<int> _boxed = [];
	private int _tableVersion = -1;

	public IReadOnlySet<int> Boxed => _boxed;

	// Boxes every row of a new or changed furniture table that BoxFor
	// picks a box for; an unchanged table is left alone.
	public void Ensure(ConfigManager config)
	{
		var table = config._Config_Furniture_Dict;
		if (table is null || (table.Pointer == _table && table._version == _tableVersion)) return;
		var boxed = 0;
		var rows = table.GetEnumerator();
		while (rows.MoveNext())
		{
			var row = rows.Current.Value;
			if (row is null) continue;
			var box = PackageModels.BoxFor(new FurnitureRow(row.PackageModel ?? "",
				row.MoveFunc is { Count: > 0 }, row.RemoveFunc is { Count: > 0 }, row.SlotType));
			if (box is null) continue;
			row.PackageModel = box;
			_boxed.Add(rows.Current.Key);
			boxed++;
		}
		_table = table.Pointer;
		_tableVersion = table._version;
		_log($"{boxed} pieces of furniture with no package of their own got a box");
	}
}
