/*
 * Manages trapper copy names: a slash and an integer suffix from -2000000000 to -1500000000. That
 * range does not overlap the trader reward range, so the two kinds of generated names stay apart.
 * ReserveCopies adds copy names to taken, ClearCopyRecords removes them everywhere, and Allocate
 * picks a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GuestMedic;

internal static class TrapperIdentityRules
{
    internal static void ReserveCopies(Dictionary<string, int> items, List<string> taken)
    {
        foreach (string name in items.Keys)
        {
            if (IsCopy(name) && !taken.Contains(name))
            {
                taken.Add(name);
            }
        }
    }

    internal static int ClearCopyRecords(Dictionary<string, int> items,
        Dictionary<string, int> batteries, List<string> taken,
        Dictionary<string, int> charges)
    {
        // Names are collected from all four collections first, so each is removed from every one;
        // the count is of distinct names, and charges may be null.
        var names = items.Keys.Concat(batteries.Keys).Concat(taken)
            .Concat(charges?.Keys ?? Enumerable.Empty<string>()).Where(IsCopy)
            .Distinct().ToArray();
        foreach (string name in names)
        {
            items.Remove(name);
            batteries.Remove(name);
            taken.RemoveAll(n => n == name);
            charges?.Remove(name);
        }
        return names.Length;
    }

    internal static bool IsCopy(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        int separator = name.LastIndexOf('/');
        return separator > 0 && int.TryParse(name.Substring(separator + 1),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && value >= -2000000000 && value <= -1500000000;
    }

    internal static string Allocate(string item, Dictionary<string, int> items)
    {
        var hashes = new HashSet<int>();
        foreach (string name in items.Keys)
        {
            hashes.Add(name.GetHashCode());
        }

        // Uses the same hash tests as the trader version and throws only once all 500000001 values
        // fail them.
        for (int value = -2000000000; value <= -1500000000; value++)
        {
            string name = item + "/" + value.ToString(CultureInfo.InvariantCulture);
            if (!items.ContainsKey(name) && name.GetHashCode() != -1
                && !hashes.Contains(name.GetHashCode()))
            {
                return name;
            }
        }
        throw new InvalidOperationException("Trapper copy identities exhausted.");
    }
}
