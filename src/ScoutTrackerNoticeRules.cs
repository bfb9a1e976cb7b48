namespace GuestMedic;

/// <summary>Enemy-name callouts of the Scout tracker: each newly locked enemy once.</summary>
internal sealed class ScoutTrackerNoticeRules
{
    /// <summary>
    /// Callouts are at least 3 s apart. A lock that cannot be spoken yet stays pending.
    /// </summary>
    internal const double IntervalSeconds = 3.0;
    private int target;
    private double next = double.NegativeInfinity;

    /// <summary>
    /// True when the locked enemy differs from the last one announced, speech is allowed and the
    /// interval has passed. The same enemy is announced again only after ClearTarget.
    /// </summary>
    internal bool Observe(int enemy, double now, bool speakingAllowed)
    {
        if (enemy == 0 || enemy == target || !speakingAllowed || double.IsNaN(now) || now < next) return false;
        target = enemy;
        next = now + IntervalSeconds;
        return true;
    }

    internal void ClearTarget() => target = 0;

    internal void Reset()
    {
        target = 0;
        next = double.NegativeInfinity;
    }
}
