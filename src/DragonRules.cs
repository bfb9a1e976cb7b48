/*
 * Schedules breath hits: Begin starts a breath once, HitDue grants a hit every Interval while
 * breathing and while the flame is ready, and Stop ends the breath.
 */
namespace GuestMedic;

// Pure lifecycle rules for the long-press breath.
internal sealed class DragonRules
{
    internal const int Damage = 20;
    internal const float FlameScale = 2f;
    internal const float CarrierScale = 0.0001f;
    internal const float Stun = 0f;
    internal const double Interval = 0.2;
    internal const double CarrierLifetime = 4.0;
    internal bool Breathing { get; private set; }
    private double nextHit;
    internal bool Begin(double now)
    {
        if (Breathing) return false;
        Breathing = true;
        nextHit = now + Interval;
        return true;
    }
    internal bool HitDue(double now, bool flameReady)
    {
        if (!Breathing || !flameReady || now < nextHit) return false;
        // Rescheduling from now rather than from nextHit means a late poll yields one hit and no
        // catch-up burst.
        nextHit = now + Interval;
        return true;
    }
    internal void Stop()
    {
        Breathing = false;
        nextHit = 0;
    }
}
