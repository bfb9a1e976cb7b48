namespace GuestMedic;

using System;

// The eater half: the healing tick and the amounts each tick may heal.
internal sealed class BurgerRules
{
    internal const double AliveInterval = 1.0;
    internal const double DeadInterval = 1.0;

    object source;
    double due;

    internal void Reset()
    {
        source = null;
        due = 0;
    }

    internal bool Tick(object currentSource, bool active, double now, bool deadHead = false)
    {
        double interval = deadHead ? DeadInterval : AliveInterval;
        if (!active || currentSource == null || double.IsNaN(now) || double.IsInfinity(now))
        {
            Reset();
            return false;
        }

        // The first tick on a new source only schedules. Healing starts one interval later.
        if (source != currentSource)
        {
            source = currentSource;
            due = now + interval;
            return false;
        }

        if (now < due) return false;
        // Rescheduled from now rather than from due, so a late tick never causes catch-up heals.
        due = now + interval;
        return true;
    }

    // Never heals past the maximum.
    internal static int Healing(int health, int maximum, bool deadHead)
    {
        // Health of zero or less gets nothing. Example: 95 of 100 heals 5; a dead head heals at
        // most 3 per tick.
        if (health <= 0) return 0;
        return maximum <= health ? 0
            : Math.Min(deadHead ? 3 : 10, maximum - health);
    }

    // A one-off heal of up to 50; dead heads never receive it.
    internal static int InstantHealing(int health, int maximum)
        => health <= 0 || maximum <= health ? 0 : Math.Min(50, maximum - health);

    /// <summary>
    /// Never goes below zero, and already-zero health stays zero.
    /// </summary>
    internal static int AfterCost(int health, int cost = 3)
        => health <= 0 ? 0 : Math.Max(0, health - cost);
}
