/*
 * Names copies by appending '/' and a number from a fixed negative range to the item name. IsCopy
 * recognizes that suffix. Allocate scans the range upward and throws when it is used up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GuestMedic {
internal static class TrapperIdentityRules {
	const int First = -2000000000, Last = -1500000000;
	internal static bool IsCopy(string name) {
		if (string.IsNullOrEmpty(name)) return false;
		int slash = name.LastIndexOf('/');
		// Requiring slash > 0 means the item part before the suffix cannot be empty.
		return slash > 0 && int.TryParse(name.Substring(slash + 1),
			NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
			&& value >= First && value <= Last;
	}
	internal static string Allocate(string item, Dictionary<string, int> items) {
		var hashes = new HashSet<int>();
		foreach (var existing in items.Keys) hashes.Add(existing.GetHashCode());
		for (int number = First; number <= Last; number++) {
			string candidate = item + "/" + number.ToString(CultureInfo.InvariantCulture);
			// A candidate is rejected if its hash is -1 or matches any existing key's hash. Saved
			// slots use -1 for free, and stock lookups resolve a slot hash only when exactly one
			// name has it.
			if (!items.ContainsKey(candidate) && candidate.GetHashCode() != -1
				&& !hashes.Contains(candidate.GetHashCode()))
				return candidate;
		}
		throw new InvalidOperationException("Trapper copy identities exhausted.");
	}
}
}
