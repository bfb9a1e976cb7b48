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
}
}
