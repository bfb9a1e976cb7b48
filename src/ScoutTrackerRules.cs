namespace GuestMedic;

/// <summary>Enemy ranking and callout range for the Scout's dedicated tracker.</summary>
internal static class ScoutTrackerRules
{
    /// <summary>
    /// Callouts reach 15 m, compared squared: 225.
    /// </summary>
    internal const double RangeSquared = 225.0;

    internal static bool InRange(double squared) => squared >= 0 && squared <= RangeSquared;

    /// <summary>
    /// The nearer candidate wins; an exact tie goes to the lower instance ID so the choice is
    /// stable. A non-finite distance never wins.
    /// </summary>
    internal static bool Better(double value, int id, double best, int bestId)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return false;
        return value < best || value == best && id < bestId;
    }
}
