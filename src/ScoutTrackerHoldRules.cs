namespace GuestMedic;

/// <summary>How long the Scout has held the same tracker in hand.</summary>
internal sealed class ScoutTrackerHoldRules
{
    /// <summary>
    /// Callouts wait until the tracker has been held for 0.5 s, so a quick grab or a mode switch
    /// does not speak at once.
    /// </summary>
    internal const double SettleSeconds = 0.5;
    private int item;
    private double since = double.NaN;
    private double last = double.NaN;

    internal bool Ready => !double.IsNaN(since) && last - since >= SettleSeconds;

    /// <summary>
    /// Letting go, another tracker (a new instance ID) or a clock that went backwards restarts
    /// the wait.
    /// </summary>
    internal void Observe(bool holding, int id, double now)
    {
        if (!holding || id == 0 || double.IsNaN(now) || double.IsInfinity(now)) { Reset(); return; }
        if (id != item || double.IsNaN(since) || now < last) { item = id; since = now; }
        last = now;
    }

    internal void Reset()
    {
        item = 0;
        since = last = double.NaN;
    }
}
