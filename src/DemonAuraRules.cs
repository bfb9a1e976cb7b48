/*
 * Step produces a pulse each second while active, the first one second after activation. InCone
 * tests whether a point within range lies inside a cone ahead with a 15-degree half angle.
 */
using System;

namespace GuestMedic;

/// <summary>Exactly one damage pulse per second after activation.</summary>
internal sealed class DemonAuraRules
{
    private double next = -1.0;

    internal void Reset() => next = -1.0;

    internal bool Step(double now, bool active)
    {
        if (!active)
        {
            Reset();
            return false;
        }
        if (next < 0.0)
        {
            // The first active step only schedules, so activation at 4.0 pulses first at 5.0.
            next = now + 1.0;
            return false;
        }
        if (now < next) return false;
        // The next pulse counts from now, so a late step shifts the rhythm.
        next = now + 1.0;
        return true;
    }

    internal static bool InCone(float squared, float forwardDot, float range)
    {
        // Range must be positive and at most 10. squared is the squared distance, so 9 is out at
        // range 2 because 9 > 4.
        if (!(range > 0f) || !(range <= 10f) || squared < 0f || squared > range * range)
            return false;
        if (float.IsNaN(forwardDot) || float.IsInfinity(forwardDot)) return false;
        const double halfAngleCos = 0.9659258262890683; // 15 degrees.
        // Compares forwardDot with distance × cos 15°. When forwardDot is a dot product with a
        // unit forward vector, this is an angle test: at distance 2 it needs at least about 1.93.
        return forwardDot >=
               Math.Sqrt(squared) * halfAngleCos - 1e-6;
    }
}
