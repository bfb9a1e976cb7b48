/*
 * Counts consecutive tumble hits up to tier 5. The count drops when 60 s pass after the last hit
 * or the clock goes backwards. The tier selects damage and stun, and tier 5 also prevents
 * self-damage.
 */
using System;

namespace GuestMedic;

/// <summary>Consecutive Cannonball Smash tiers within the native tumble trigger lifetime.</summary>
internal sealed class BrawlerTumbleChain
{
    internal const double Lifetime = 60.0;
    private int count;
    private double lastHit;

    internal int Current(double now)
    {
        // The expiry is checked lazily whenever the count is read.
        if (count > 0 && (now < lastHit || now - lastHit >= Lifetime)) Reset();
        return count;
    }

    /// <summary>
    /// Capped at 5, so commits after the fifth stay at tier 5.
    /// </summary>
    internal int Preview(double now) => Math.Min(5, Current(now) + 1);

    internal void Commit(double now)
    {
        count = Preview(now);
        lastHit = now;
    }

    internal void Reset()
    {
        count = 0;
        lastHit = 0.0;
    }

    /// <summary>
    /// Tier 0 gives 30, tier 1 gives 35, tier 4 gives 50, and tier 5 or more gives 100.
    /// </summary>
    internal static int Damage(int tier) => tier switch
    {
        < 1 => 30, < 2 => 35, < 3 => 40, < 4 => 45, < 5 => 50, _ => 100
    };

    /// <summary>
    /// Tiers 0 and 1 stun for 2 s, tiers 2 and 3 for 3 s, and tier 4 and up for 4 s.
    /// </summary>
    internal static float Stun(int tier) => tier < 2 ? 2f : tier < 4 ? 3f : 4f;

    internal bool PreventSelfDamage(double now) => Current(now) >= 5;
}
