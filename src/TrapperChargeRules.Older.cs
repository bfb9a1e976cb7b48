/*
 * Spend writes back the clamped count minus one, so a stored 9 becomes 5. Null tables or empty
 * names report 0 and never spend.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic {
// An unrecorded instance starts with six charges.
internal static class TrapperChargeRules {
	internal const int Capacity = 6;
	internal static int Remaining(IDictionary<string, int> charges, string instanceName) {
		if (charges == null || string.IsNullOrEmpty(instanceName)) return 0;
		if (!charges.TryGetValue(instanceName, out var value)) return Capacity;
		return Math.Max(0, Math.Min(Capacity, value));
	}
	internal static bool Spend(IDictionary<string, int> charges, string instanceName) {
		int value = Remaining(charges, instanceName);
		if (value <= 0) return false;
		charges[instanceName] = value - 1;
		return true;
	}
}
}
