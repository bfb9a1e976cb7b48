/*
 * Tracks which players were issued a supply and which temporary item names were allocated.
 * AllocateName builds a name whose hash matches no existing item key or allocated name. FilterSave
 * strips those names from the item dictionaries of a save copy and clears inventory slots whose
 * value equals one of their hashes. A slot value of -1 is treated as empty throughout.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Remembers a successful Bomber supply and removes its stable temporary instances before autosave.</summary>
internal sealed class BomberSupplyRules
{
    private readonly HashSet<string> issued = new(StringComparer.Ordinal);
    internal readonly HashSet<string> Names = new(StringComparer.Ordinal);

    internal bool Issued(string player) => issued.Contains(player);

    /// <summary>
    /// Returns false for a null or empty id and for a player already reserved, so each player
    /// succeeds once until Reset.
    /// </summary>
    internal bool Reserve(string player) => !string.IsNullOrEmpty(player) && issued.Add(player);

    internal void Reset()
    {
        issued.Clear();
        Names.Clear();
    }

    /// <summary>
    /// A player missing from the slot map, or mapped to -1, counts as free.
    /// </summary>
    internal static bool Free(System.Collections.Generic.Dictionary<string, int> slot, string player) =>
        !slot.TryGetValue(player, out int hash) || hash == -1;

    /// <summary>
    /// A hash of -1 never matches, because -1 marks an empty slot.
    /// </summary>
    internal static bool Matches(System.Collections.Generic.Dictionary<string, int> slot, string player, int hash) =>
        hash != -1 && slot.TryGetValue(player, out int value) && value == hash;

    internal string AllocateName(string itemName, System.Collections.Generic.Dictionary<string, int> items)
    {
        // Slots hold names by hash. A hash shared with a real item would make FilterSave clear
        // that item's slot, so every hash already in use is collected first.
        var used = new HashSet<int>();
        foreach (string key in items.Keys) used.Add(key.GetHashCode());
        foreach (string key in Names) used.Add(key.GetHashCode());
        // Suffixes count down from -1, giving candidates such as itemName/-1 and then itemName/-2.
        // A candidate is skipped if its hash is -1 or already used, or if the name itself already
        // exists.
        for (int suffix = -1; suffix > int.MinValue; suffix--)
        {
            string candidate = itemName + "/" + suffix;
            int hash = candidate.GetHashCode();
            if (hash == -1 || used.Contains(hash) || items.ContainsKey(candidate) || Names.Contains(candidate)) continue;
            Names.Add(candidate);
            return candidate;
        }
        throw new System.InvalidOperationException("Temporary grenade instance names exhausted.");
    }

    internal void FilterSave(SortedDictionary<string, System.Collections.Generic.Dictionary<string, int>> copy)
    {
        // Each item dictionary is copied before names are removed, so the dictionary objects that
        // copy held before the call are not changed.
        foreach (string dictionary in new[] { "item", "itemStatBattery" })
        {
            if (!copy.TryGetValue(dictionary, out var values)) continue;
            var filtered = new System.Collections.Generic.Dictionary<string, int>(values);
            foreach (string name in Names) filtered.Remove(name);
            copy[dictionary] = filtered;
        }

        HashSet<int> hashes = new();
        foreach (string name in Names) hashes.Add(name.GetHashCode());
        // Any slot value equal to an allocated name's hash is set to -1 in a copied slot map. The
        // map being enumerated is left untouched.
        foreach (string spot in new[] { "playerInventorySpot1", "playerInventorySpot2", "playerInventorySpot3" })
        {
            if (!copy.TryGetValue(spot, out var slot)) continue;
            var filtered = new System.Collections.Generic.Dictionary<string, int>(slot);
            foreach (var pair in slot)
                if (pair.Value != -1 && hashes.Contains(pair.Value)) filtered[pair.Key] = -1;
            copy[spot] = filtered;
        }
    }
}
