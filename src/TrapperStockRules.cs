using System.Collections.Generic;
using System.Linq;

namespace GuestMedic {
internal static class TrapperStockRules {
/// Selects only an unambiguous candidate, lowest slot first. Returning
/// default lets the caller proceed rather than choosing an arbitrary
/// object among equivalent instances.
internal static T Leftmost<T>(IEnumerable<KeyValuePair<int, T>> candidates) where T : class {
	// Slots 0..2 only; if the lowest slot has more than one object, default is returned.
	var first = candidates.Where(p => p.Key >= 0 && p.Key < 3 && p.Value != null)
		.GroupBy(p => p.Key).OrderBy(g => g.Key).FirstOrDefault();
	return first == null || first.Count() != 1 ? default(T) : first.First().Value;
}
/// True when the owner's saved inventory holds an item of the family, or when
/// it cannot be read: missing tables, or a slot hash that names no single saved
/// item. Slots hold the hash of an item name, and -1 marks a free slot.
internal static bool StoredMineOrUnknown(Dictionary<string, int>[] slots, string owner,
	Dictionary<string, int> items, ICollection<int> families) {
	if (slots == null || string.IsNullOrEmpty(owner) || items == null || families == null) return true;
	foreach (var slot in slots) {
		if (slot == null) return true;
		if (!slot.TryGetValue(owner, out int hash) || hash == -1) continue;
		var names = items.Keys.Where(n => n != null && n.GetHashCode() == hash).Take(2).ToList();
		if (names.Count != 1 || families.Contains(items[names[0]])) return true;
	}
	return false;
}
}
}
