/*
 * Tracks the newest swing id and a cooldown deadline for each enemy. An enemy can be hit only once
 * per swing and not while its cooldown runs. Swing ids that are stale, zero or negative are
 * refused, as is a non-finite time.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>One enemy receives at most one sword hit per quiet swing.</summary>
internal sealed class BladerHitRules
{
    private readonly Dictionary<int, double> cooldowns = new();
    private readonly HashSet<int> hitThisSwing = new();
    private long currentSwing;

    internal bool TryHit(long swing, int enemy, double now, double cooldown)
    {
        if (swing <= 0 || double.IsNaN(now) || double.IsInfinity(now) || swing < currentSwing) return false;
        // A newer swing clears the per-swing set but keeps the cooldowns. An enemy hit at 1.0 s
        // with a 0.5 s cooldown is still refused on the next swing at 1.3 s.
        if (swing > currentSwing) { currentSwing = swing; hitThisSwing.Clear(); }
        if (hitThisSwing.Contains(enemy) || cooldowns.TryGetValue(enemy, out double until) && now < until)
            return false;
        hitThisSwing.Add(enemy);
        // A negative cooldown counts as zero.
        cooldowns[enemy] = now + Math.Max(0.0, cooldown);
        return true;
    }

    internal void Reset()
    {
        currentSwing = 0;
        hitThisSwing.Clear();
        cooldowns.Clear();
    }
}
