/*
 * Tick returns true once per interval while a Burger source stays active. The first tick for a new
 * source only schedules. Inactive, missing or non-finite input clears the schedule. Static helpers
 * compute healing and cost amounts.
 */
using System;

namespace GuestMedic;

/// <summary>Per-Burger heal scheduling and same-grab deduplication, without game APIs.</summary>
internal sealed class BurgerRules
{
    internal const double AliveInterval = 1.0;
    internal const double DeadInterval = 1.0;
    private object? source;
    private double due;

    internal void Reset()
    {
        source = null;
        due = 0.0;
    }

    internal bool Tick(object? currentSource, bool active, double now, bool deadHead = false)
    {
        // Both intervals are 1 s, so deadHead does not change the timing here.
        double interval = deadHead ? DeadInterval : AliveInterval;
        if (!active || currentSource == null || double.IsNaN(now) || double.IsInfinity(now))
        {
            Reset();
            return false;
        }
        if (source != currentSource)
        {
            source = currentSource;
            due = now + interval;
            return false;
        }
        if (now < due) return false;
        // The next due time counts from now, not from the old due time, so a late tick pushes
        // later ones back: due 5.0 and a tick at 5.3 schedules 6.3.
        due = now + interval;
        return true;
    }

    /// <summary>
    /// Heals up to 10, or 3 with a dead head, capped by the missing health: 95 of 100 heals 5. A
    /// dead or full target gets 0.
    /// </summary>
    internal static int Healing(int health, int maximum, bool deadHead) =>
        health > 0 && maximum > health ? Math.Min(deadHead ? 3 : 10, maximum - health) : 0;

    internal static int InstantHealing(int health, int maximum) =>
        health > 0 && maximum > health ? Math.Min(50, maximum - health) : 0;

    /// <summary>
    /// The cost never takes health below 0, and 0 health stays 0.
    /// </summary>
    internal static int AfterCost(int health, int cost = 3) =>
        health > 0 ? Math.Max(0, health - cost) : 0;
}
