/*
 * Turns page messages into a closed set of command records. Parse checks the prefix, splits the
 * rest on '|', and matches the verb together with the part count. A known verb with the wrong
 * number of parts, or a number that fails to parse, falls through to Unknown, which carries the
 * whole message.
 */
using System;
using System.Globalization;

namespace PackageBank.Core {
	public abstract record PageCommand {
		public const string Prefix = "slmod|packagebank|";

		/// <summary>
		/// A private constructor means only the nested records can derive from PageCommand.
		/// </summary>
		private PageCommand() {
		}

		public sealed record Toggle : PageCommand;
		public sealed record Close : PageCommand;
		public sealed record Store(long PackageId) : PageCommand;
		public sealed record TakeOut(int Slot) : PageCommand;
		public sealed record StoreShopRow(int Index) : PageCommand;
		public sealed record Ready() : PageCommand;
		public sealed record StoreMenu() : PageCommand;
		public sealed record PackMenu() : PageCommand;
		public sealed record NoScript() : PageCommand;
		public sealed record Unknown(string Text) : PageCommand;

		public static bool IsOurs(string message) {
			return message != null && message.StartsWith(Prefix, StringComparison.Ordinal);
		}

		public static PageCommand Parse(string message) {
			// A null message also ends here, as Unknown(null).
			if (!IsOurs(message)) return new Unknown(message);
			// Split always returns at least one part, so parts[0] is safe. A trailing '|' adds an
			// empty part, so "store|" becomes ("store", "") and ends as Unknown.
			var parts = message.Substring(Prefix.Length).Split('|');
			return (parts[0], parts.Length) switch {
				("toggle", 1) => new Toggle(),
				("close", 1) => new Close(),
				("store", 2) when long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id) => new Store(id),
				("takeout", 2) when TryNumber(parts[1], out var slot) => new TakeOut(slot),
				("bank", 2) when TryNumber(parts[1], out var index) => new StoreShopRow(index),
				("menubank", 1) => new StoreMenu(),
				("menupack", 1) => new PackMenu(),
				("ready", 1) => new Ready(),
				("noscript", 1) => new NoScript(),
				_ => new Unknown(message),
			};
		}

		/// <summary>
		/// NumberStyles.None rejects signs and whitespace, so "-1" or " 3" gives Unknown, while
		/// store ids may carry a leading sign.
		/// </summary>
		private static bool TryNumber(string text, out int number) {
			return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
		}
	}
}
