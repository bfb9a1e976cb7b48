/*
 * Holds back the expression while a boombox is held. After release it stays held back until the
 * closed signal has stayed false for 0.25 s, and Reset clears the block.
 */
namespace GuestMedic;

/// <summary>Observable expression state.</summary>
internal sealed class BladerExpressionRules
{
    private bool blocked;
    private double openSince = double.NaN;

    internal bool Observe(bool holdingBoombox, bool closed, double now)
    {
        if (holdingBoombox) { blocked = true; openSince = double.NaN; return false; }
        if (!blocked) return true;
        if (closed) { openSince = double.NaN; return false; }
        if (double.IsNaN(openSince)) openSince = now;
        // Closing again restarts the timer. For example, if the expression is open at 1.0 s, it is
        // still blocked at 1.2 s and released at 1.25 s.
        if (now - openSince < 0.25) return false;
        blocked = false;
        openSince = double.NaN;
        return true;
    }

    internal void Reset()
    {
        blocked = false;
        openSince = double.NaN;
    }
}
