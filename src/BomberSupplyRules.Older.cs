namespace GuestMedic;

using System;
using System.Collections.Generic;

// The per-run reservation: one grant each, and the temporary grenade
// instance names handed out for them.
internal sealed class BomberSupplyRules
{
    /// <summary>
    /// Player ids already granted this run. Reset is the only thing that lets a player be granted
    /// again.
    /// </summary>
    readonly HashSet<string> issued = new HashSet<string>(StringComparer.Ordinal);
    internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);

    internal bool Issued(string player) => issued.Contains(player);
    /// <summary>
    /// A null or empty id never reserves. HashSet.Add makes a second request for the same player
    /// fail.
    /// </summary>
    internal bool Reserve(string player) => !string.IsNullOrEmpty(player) && issued.Add(player);

    internal void Reset()
    {
        issued.Clear();
        Names.Clear();
    }

    // A missing slot or -1 counts as free.
    internal static bool Free(Dictionary<string, int> slot, string player)
        => !slot.TryGetValue(player, out int current) || current == -1;

    // The slot must still hold exactly this hash.
    internal static bool Matches(Dictionary<string, int> slot, string player, int hash)
        => hash != -1 && slot.TryGetValue(player, out int current) && current == hash;

    // ItemName + "/" + -1, -2, ...: kept off anything already alive or
    // already reserved, by name and by hash.
    internal string AllocateName(string itemName, Dictionary<string, int> items)
    {
        var taken = new HashSet<int>();
        foreach (string name in items.Keys) taken.Add(name.GetHashCode());
        foreach (string name in Names) taken.Add(name.GetHashCode());

        // Hashes are compared because inventory slots store a name's hash. A hash of -1 is skipped
        // because -1 marks an empty slot.
        for (int n = -1; n > int.MinValue; n--)
        {
            string candidate = itemName + "/" + n;
            int hash = candidate.GetHashCode();
            if (hash == -1 || taken.Contains(hash)) continue;
            if (items.ContainsKey(candidate) || Names.Contains(candidate)) continue;
            Names.Add(candidate);
            return candidate;
        }

        // Reached only if every suffix from -1 down to int.MinValue + 1 is taken.
        throw new InvalidOperationException("Temporary grenade instance names exhausted.");
    }

    // Save copies only: the temporary grenades are stripped from the item
    // tables, and inventory slots holding one of their hashes are rewritten
    // to empty.
    internal void FilterSave(
        SortedDictionary<string, Dictionary<string, int>> copy)
    {
        foreach (string table in new[] { "item", "itemStatBattery" })
        {
            if (!copy.TryGetValue(table, out var items)) continue;
            // Each table is replaced with a filtered copy, so the inner dictionaries passed in are
            // left untouched.
            var kept = new Dictionary<string, int>(items);
            foreach (string name in Names) kept.Remove(name);
            copy[table] = kept;
        }

        // A slot is cleared when it holds the hash of any temporary name, since slots keep hashes
        // rather than names.
        var neg = new HashSet<int>();
        foreach (string name in Names) neg.Add(name.GetHashCode());
        foreach (string table
            in new[] { "playerInventorySpot1", "playerInventorySpot2", "playerInventorySpot3" })
        {
            if (!copy.TryGetValue(table, out var slots)) continue;
            const int Empty = -1;
            var kept = new Dictionary<string, int>(slots);
            // Reads the original while writing to the copy, so the loop never modifies the
            // collection it enumerates.
            foreach (var kv in slots)
                if (kv.Value != Empty && neg.Contains(kv.Value))
                    kept[kv.Key] = Empty;
            copy[table] = kept;
        }
    }
}
