/*
 * Counts the items a player carries from three maps of item id to slot hash, where -1 or a missing
 * id means empty, plus any held item, and allows speed only below three.
 */
using System.Collections.Generic;

namespace GuestMedic;

internal static class AgentInventoryRules
{
    static bool Occupied(IDictionary<string, int> slots, string id, out int hash)
    {
        hash = -1;
        return slots.TryGetValue(id, out hash) && hash != -1;
    }

    internal static int CarriedCount(string id, IDictionary<string, int> first, IDictionary<string, int> second, IDictionary<string, int> third, bool holdsInventoryItem, int? heldHash, bool heldStoredByThisPlayer)
    {
        // -1 marks invalid input, which SpeedAllowed then rejects.
        if (string.IsNullOrEmpty(id) || first == null || second == null || third == null)
            return -1;
        bool inFirst = Occupied(first, id, out int firstHash);
        bool inSecond = Occupied(second, id, out int secondHash);
        bool inThird = Occupied(third, id, out int thirdHash);
        int count = (inFirst ? 1 : 0) + (inSecond ? 1 : 0) + (inThird ? 1 : 0);
        // A held item already stored in one of this player's occupied slots with the same hash is
        // not counted twice; any other held item adds one.
        bool heldInSlot = holdsInventoryItem && heldStoredByThisPlayer && heldHash.HasValue &&
            (inFirst && firstHash == heldHash.Value ||
             inSecond && secondHash == heldHash.Value ||
             inThird && thirdHash == heldHash.Value);
        if (holdsInventoryItem && !heldInSlot)
            count++;
        return count;
    }

    internal static bool SpeedAllowed(int carriedCount)
    {
        return carriedCount >= 0 && carriedCount < 3;
    }
}
