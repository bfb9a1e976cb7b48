/*
 * Decides whether velocity-based ignition of a carried object is suppressed. It suppresses while a
 * protected holder carries it, and after release for up to 0.75 seconds while it still moves,
 * stopping once it has been at or below 0.1 speed for 0.1 seconds. Invalid or backward time,
 * disallowed protection, an external impact or a holder mismatch resets everything.
 */
namespace GuestMedic;

internal sealed class TrapperCarryVelocityGuard
{
    internal const double ReleaseGraceSeconds = 0.75;
    internal const float StationarySpeed = 0.1f;
    internal const double StationarySeconds = 0.1;

    private bool hasProtectedCarry;
    private bool hasObservedTime;
    private double lastObservedTime;
    private double lastProtectedHeldTime;
    private bool settling;
    private double stationarySince;

    internal bool ShouldSuppressVelocityIgnition(bool protectionAllowed,
        bool heldProtected, bool anyHolder, float speed, double now,
        bool externalImpact = false)
    {
        // heldProtected and anyHolder must agree; an object held by a holder who is not protected
        // resets the guard.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0
            || float.IsNaN(speed) || float.IsInfinity(speed) || speed < 0f
            || (hasObservedTime && now < lastObservedTime)
            || !protectionAllowed
            || externalImpact
            || (heldProtected && !anyHolder) || (anyHolder && !heldProtected))
        {
            Reset();
            return false;
        }

        hasObservedTime = true;
        lastObservedTime = now;
        if (heldProtected)
        {
            hasProtectedCarry = true;
            lastProtectedHeldTime = now;
            settling = false;
            return true;
        }

        if (!hasProtectedCarry)
        {
            return false;
        }

        if (now - lastProtectedHeldTime >= ReleaseGraceSeconds)
        {
            Reset();
            return false;
        }
        if (speed > StationarySpeed)
        {
            settling = false;
            return true;
        }

        // Example: released at 2.0, slow at 2.3 starts settling and returns true; still slow at
        // 2.45, it has settled 0.15 seconds, so it resets and returns false.
        if (!settling)
        {
            settling = true;
            stationarySince = now;
        }
        else if (now - stationarySince >= StationarySeconds)
        {
            Reset();
            return false;
        }
        return true;
    }

    internal void Reset()
    {
        hasProtectedCarry = false;
        hasObservedTime = false;
        lastObservedTime = 0.0;
        lastProtectedHeldTime = 0.0;
        settling = false;
        stationarySince = 0.0;
    }
}
