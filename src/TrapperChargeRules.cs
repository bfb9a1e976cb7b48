/*
 * Counts trapper charges per instance name, up to 6.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuestMedic;

internal static class TrapperChargeRules
{
    internal const int Capacity = 6;

    /// <summary>
    /// A missing entry means a full 6, and stored values are clamped to 0..6. Null charges or an
    /// empty name give 0, so Spend fails without writing. Example: an absent name spends to a
    /// stored 5.
    /// </summary>
    internal static int Remaining(IDictionary<string, int> charges, string instanceName)
    {
        if (charges == null || string.IsNullOrEmpty(instanceName))
        {
            return 0;
        }
        return charges.TryGetValue(instanceName, out int value)
            ? Math.Max(0, Math.Min(Capacity, value)) : Capacity;
    }

    internal static bool Spend(IDictionary<string, int> charges, string instanceName)
    {
        int remaining = Remaining(charges, instanceName);
        if (remaining <= 0)
        {
            return false;
        }
        charges[instanceName] = remaining - 1;
        return true;
    }
}
