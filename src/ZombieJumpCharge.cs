using System;

namespace GuestMedic;

/// <summary>Death-head jump charging for the Zombie.</summary>
internal static class ZombieJumpCharge
{
    /// <summary>
    /// The Zombie's head charges twice as fast, up to the native maximum. Others, or a maximum that
    /// is not positive, get the native current + delta.
    /// </summary>
    internal static float Advance(float current, float delta, float maximum, bool zombie)
    {
        if (!zombie || !(maximum > 0f) || float.IsInfinity(maximum)) return current + delta;
        if (current >= maximum) return current;
        return Math.Min(maximum, current + delta * 2f);
    }
}
