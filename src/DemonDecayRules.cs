namespace GuestMedic;

// Health changes must come from elapsed wall time, not from a frame counter.
// Otherwise a two-second level reload on a fast PC receives ~120 fewer ticks
// than the same load on a slow PC. Keep that as bounded whole-second steps.
internal sealed class DemonDecayRules
{
    private double elapsed;
    internal void Reset() => elapsed = 0;
    internal bool Step(double now, double delta, bool active)
    {
        // Inactive or invalid deltas neither advance nor clear the accumulator.
        if (!active || delta <= 0 || double.IsNaN(delta) || double.IsInfinity(delta)) return false;
        elapsed += delta;
        if (elapsed < 1) return false;
        // The remainder is discarded, so 0.6 + 0.6 gives one step and drops 0.2. A single 5 s
        // delta also gives only one step.
        elapsed = 0;
        return true;
    }
}
