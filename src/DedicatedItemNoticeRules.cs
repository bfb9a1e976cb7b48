/*
 * Limits denial notices to one per role and player every 5 s within a session. Changing the
 * session object clears all timers.
 */
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Dedupes native denial notices per blocked actor for a few seconds.</summary>
internal sealed class DedicatedItemNoticeRules
{
    private readonly Dictionary<string, double> next = new();
    private object? session;
    internal void Scope(object? value)
    {
        if (value == session) return;
        session = value;
        next.Clear();
    }

    internal bool Reserve(string player, int role, double now)
    {
        // Only the role numbers listed here are accepted. A null session, empty player, or
        // non-finite or negative time is refused.
        if (session == null || string.IsNullOrEmpty(player) ||
            (role != 9 && role != 0 && role != 6 &&
            role != 17 && role != 21 &&
            role != 24 && role != 25 && role != 27) ||
            double.IsNaN(now) || double.IsInfinity(now) || now < 0) return false;
        string key = role + ":" + player;
        // Example: a notice at 10 s blocks the same role and player until 15 s.
        if (next.TryGetValue(key, out double until) && now < until) return false;
        next[key] = now + 5.0;
        return true;
    }
}
