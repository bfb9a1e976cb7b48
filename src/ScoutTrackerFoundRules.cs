namespace GuestMedic;

/// <summary>Native "found" feedback of the Scout tracker, once per approach of a target.</summary>
internal sealed class ScoutTrackerFoundRules
{
    /// <summary>
    /// Found at 3 m (9) and lost only beyond 4 m (16), so jitter at the edge does not repeat the
    /// feedback.
    /// </summary>
    internal const double FoundSquared = 9.0;
    private const double LostSquared = 16.0;
    private int target;
    private bool found;

    internal static bool InRange(double squared) => squared >= 0 && squared <= FoundSquared;

    /// <summary>
    /// True on the first found reading of a target. A new target starts over; the same target
    /// reports again only after it was lost.
    /// </summary>
    internal bool Observe(int id, double squared, bool foundNow, double now)
    {
        if (id != target) { target = id; found = false; }
        if (found)
        {
            if (!foundNow && (double.IsNaN(squared) || squared > LostSquared)) found = false;
            return false;
        }
        if (!foundNow || double.IsNaN(now)) return false;
        found = true;
        return true;
    }

    internal void ClearTarget()
    {
        target = 0;
        found = false;
    }

    internal void Reset() => ClearTarget();
}
