/*
 * Arms a recall on the frame where the closed signal first turns true while allowed, and keeps it
 * for 3 s. Take fires it once when ready. Disallowing, expiry or a sword that is already held
 * cancels it.
 */
namespace GuestMedic;

/// <summary>Leading-edge close plus tap-to-summon timing for the Blader sword.</summary>
internal sealed class BladerRecallRules
{
    private bool closedPreviously;
    private bool pending;
    private double expiresAt;

    internal void Observe(bool closed, bool allowed, double now)
    {
        if (!allowed) pending = false;
        else if (closed && !closedPreviously)
        {
            pending = true;
            expiresAt = now + 3.0;
        }
        // closedPreviously updates even while disallowed, so holding closed through that period
        // does not arm a recall when it becomes allowed again.
        closedPreviously = closed;
    }

    internal bool Take(bool ready, bool alreadyHeld, double now)
    {
        if (!pending) return false;
        if (alreadyHeld || now > expiresAt)
        {
            pending = false;
            return false;
        }
        // If not ready, the request stays pending until it expires.
        if (!ready) return false;
        pending = false;
        return true;
    }

    internal void Reset()
    {
        closedPreviously = false;
        pending = false;
    }
}
