namespace GuestMedic;

using System.Collections.Generic;

// Per-player eaten balances, credited once per object and capped at
// Capacity. Input is edge-driven: a held button counts once.
internal sealed class EaterRules
{
    internal const int Capacity = 30000;

    readonly Dictionary<string, int> balances = new Dictionary<string, int>();
    /// <summary>
    /// Object ids are shared across players: an object credited to one can never be credited to
    /// another.
    /// </summary>
    readonly HashSet<int> eaten = new HashSet<int>();

    bool expression;

    internal int Balance(string id)
        => id != null && balances.TryGetValue(id, out int v) ? v : 0;

    // True only on the frame the input rises.
    internal bool Press(bool active)
    {
        bool pressed = active && !expression;
        expression = active;
        return pressed;
    }

    /// <summary>
    /// Passing the current state stops a held button from counting as a fresh press after a reset.
    /// </summary>
    internal void ResetInput(bool active = false) => expression = active;

    // The two smallest volumes only.
    internal static bool Fits(int volume)
        => volume == 0 || volume == 1;

    internal static bool HaulState(int state)
        => (state >= 2 && state <= 6) || state == 8;

    internal bool ExceedsCapacity(string id, int value)
        => value >= 0 && (long)Balance(id) + value > Capacity;

    // Receipt at most once, and never past the owner's remaining headroom.
    internal bool CanCredit(string id, int objectId, int value)
        => id != null && value >= 0 && !eaten.Contains(objectId)
            && !ExceedsCapacity(id, value);

    internal bool Credit(string id, int objectId, int value)
    {
        if (!CanCredit(id, objectId, value)) return false;
        // The object is marked only on success, so one rejected for lack of headroom can be
        // credited later.
        eaten.Add(objectId);
        balances[id] = Balance(id) + value;
        return true;
    }

    internal bool Settle(string id, int amount)
    {
        // Cannot settle more than the balance. A zero amount is allowed and succeeds.
        if (id == null || amount < 0 || amount > Balance(id)) return false;
        balances[id] = Balance(id) - amount;
        return true;
    }

    // A death halves the balance.
    internal bool ApplyDeath(string id, bool wasDead, bool isDead)
    {
        // Only an alive-to-dead transition halves the balance. Integer division turns 7 into 3 and
        // 1 into 0.
        if (id == null | wasDead || !isDead) return false;
        int value = Balance(id);
        if (value <= 0) return false;
        balances[id] = value / 2;
        return true;
    }

    internal void Reset()
    {
        balances.Clear();
        eaten.Clear();
        expression = false;
    }

    // No enemy involved, inside, and dangerous now or within the last 1.5s.
    internal static bool CrushCandidate(int enemyIndex, bool inside,
        bool dangerous, double sinceDanger)
        => enemyIndex < 0 && inside
            && (dangerous || (sinceDanger >= 0 && sinceDanger < 1.5));
}
