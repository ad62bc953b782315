/*
 * Maps bank contents to and from flat integer counters in the save file. Write splits one entry
 * into six counters named prefix, slot, underscore and field, with the 64-bit source stored as two
 * halves. Read does the reverse: it keeps only this mod's counters, picks out the three bonus
 * counters, groups the rest by slot and rebuilds the entries in slot order. Keys and NextSlot let
 * callers find one slot's counters and choose an unused slot number.
 */
using System.Globalization;

namespace PackageBank.Core;

/// <summary>
/// How a bank is saved in the save file. Each counter holds one number, so one field of
/// one package gets its own counter: <c>PkgBank_1_cfg</c> is the parked package's id.
/// </summary>
public static class BankCounters {
	/// <summary>What every counter of this mod starts with.</summary>
	public const string Prefix = "PkgBank_";

	/// <summary>Extra Large capacity.</summary>
	public const string BonusLarge = Prefix + "BonusLarge";

	/// <summary>Extra Medium capacity.</summary>
	public const string BonusMedium = Prefix + "BonusMedium";

	/// <summary>Extra Small capacity.</summary>
	public const string BonusSmall = Prefix + "BonusSmall";

	/// <summary>Types of fields kept for one package.</summary>
	static readonly string[] Fields = [
												ConfigField,
												DyeField,
												PaidField,
												SourceHighField,
												SourceLowField,
												BoughtField
											];

	/// <summary>Paid value read for a package when none was kept.</summary>
	public const int UnknownPaid = -1;
	/// <summary>
	/// Saved counter names are built from these suffixes, so changing one orphans existing saves;
	/// TrySplit accepts only names listed in Fields.
	/// </summary>
	const string ConfigField = "cfg";
	const string DyeField = "dye";
	const string PaidField = "paid";
	const string SourceHighField = "srcHi";
	const string SourceLowField = "srcLo";
	const string BoughtField = "bought";

	/// <summary>
	/// Source is split into its high and low 32 bits, so source 0x1_00000002 gives srcHi 1 and
	/// srcLo 2; IsPurchased is stored as 1 or 0.
	/// </summary>
	public static IReadOnlyList<(string key, int value)> Write(BankEntry entry)
		=> [
			   (Key(entry.Slot, ConfigField), entry.ConfigId),
			   (Key(entry.Slot, DyeField), entry.Dye),
			   (Key(entry.Slot, PaidField), entry.Paid),
			   (Key(entry.Slot, SourceHighField), (int)(entry.Source >> 32)),
			   (Key(entry.Slot, SourceLowField), (int)entry.Source),
			   (Key(entry.Slot, BoughtField), entry.IsPurchased ? 1 : 0)
		   ];

	/// <summary>Counter names of one slot's fields.</summary>
	/// <param name="slot"></param>
	public static IReadOnlyList<string> Keys(int slot)
		=> [.. Fields.Select(field => Key(slot, field))];

	/// <summary>The saved bank. Empty when the save has no bank keys.</summary>
	/// <param name="counters"></param>
	public static BankContents Read(IEnumerable<KeyValuePair<string, int>> counters) {
		// Slot number, then field name, then the saved value.
		var fields = new Dictionary<int, Dictionary<string, int>>();
		BankBonus bonus = BankBonus.None;

		foreach ((string? key, var value) in counters) {
			// Counters from the game or other mods are skipped; the ordinal comparison keeps the
			// match independent of culture.
			if (!key.StartsWith(Prefix, StringComparison.Ordinal)) {
				continue;
			}

			// Bonus names are checked before TrySplit because they carry no slot. Negative values
			// clamp to 0, and a repeated name keeps the last value.
			switch (key) {
				case BonusLarge:
					bonus = bonus with { Large = Math.Max(0, value) };
					continue;
				case BonusMedium:
					bonus = bonus with { Medium = Math.Max(0, value) };
					continue;
				case BonusSmall:
					bonus = bonus with { Small = Math.Max(0, value) };
					continue;
			}

			// Names with a missing or non-digit slot, or an unknown field, are ignored.
			if (!TrySplit(key, out int slot, out string field)) {
				continue;
			}

			if (!fields.TryGetValue(slot, out Dictionary<string, int>? bag)) {
				fields[slot] = bag = [];
			}

			// A repeated field for the same slot overwrites the earlier value.
			bag[field] = value;
		}

		// A slot without a cfg counter is dropped, since the config id has no fallback; the rest
		// are returned by ascending slot.
		var banked = fields
					.Where(slot => slot.Value.ContainsKey(ConfigField))
					.OrderBy(slot => slot.Key)
					.Select(slot => Entry(slot.Key, slot.Value))
					.ToList();

		return new BankContents(banked, bonus);
	}

	/// <summary>One past the highest slot used, <c>0</c> when there is none.</summary>
	/// <param name="usedSlots"></param>
	public static int NextSlot(IEnumerable<int> usedSlots) => usedSlots.DefaultIfEmpty(-1).Max() + 1;

	/// <summary>
	/// A parked package out of its fields. Fields that were never kept read as unknown.
	/// </summary>
	/// <param name="slot"></param>
	/// <param name="fields"></param>
	static BankEntry Entry(int slot, IReadOnlyDictionary<string, int> fields) {
		// Any field that was never saved reads as the given fallback.
		int Field(string name, int fallback) => fields.TryGetValue(name, out int value) ? value : fallback;

		// The low half is cast to uint so its sign bit cannot spread into the high half: srcHi 1
		// with srcLo -1 gives 0x1_FFFFFFFF, not -1.
		long source = (long)Field(SourceHighField, 0) << 32 | (uint)Field(SourceLowField, 0);
		// Paid falls back to UnknownPaid, and the package counts as bought only when its counter
		// is exactly 1.
		return new BankEntry(
			slot,
			fields[ConfigField],
			Field(DyeField, 0),
			Field(PaidField, UnknownPaid),
			source,
			Field(BoughtField, 0) == 1);
	}

	/// <summary>
	/// The invariant culture keeps the digits stable across locales; slot 3 with field cfg gives
	/// PkgBank_3_cfg.
	/// </summary>
	static string Key(int slot, string field) => Prefix + slot.ToString(CultureInfo.InvariantCulture) + "_" + field;

	/// <summary>
	/// Splits a key into its slot and field. The slot is digits only.
	/// </summary>
	/// <param name="key"></param>
	/// <param name="slot"></param>
	/// <param name="field"></param>
	static bool TrySplit(string key, out int slot, out string field) {
		// The caller has already checked the prefix, so slicing it off is safe.
		string rest = key[Prefix.Length..];
		int gap = rest.IndexOf('_');
		field = gap < 0 ? "" : rest[(gap + 1)..];
		slot = 0;
		// gap > 0 rejects an empty slot, and NumberStyles.None rejects signs and spaces:
		// PkgBank_12_dye yields slot 12 and field dye, while PkgBank_-1_cfg fails.
		return gap > 0
			   && Array.IndexOf(Fields, field) >= 0
			   && int.TryParse(rest[..gap], NumberStyles.None, CultureInfo.InvariantCulture, out slot);
	}
}
