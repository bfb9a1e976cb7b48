/*
 * Records the first alive-to-dead transition and schedules a revival 2 s later. TryConsume claims
 * that revival once. Consuming or Cancel finishes the instance, after which no kill is recorded.
 */
namespace GuestMedic;

/// <summary>Counts one killing blow and requests exactly one native revival opportunity.</summary>
internal sealed class BomberLife
{
    internal const int PlayerDamage = 100;
    internal const float ExplosionSize = 1.5f;
    internal const float ForceMultiplier = 1.0f;
    internal const double ReviveDelay = 2.0;
    private bool killed;
    private double reviveAt;
    private bool finished;

    internal bool Pending => killed && !finished;

    internal bool RecordKill(bool aliveBefore, bool deadAfter, double now)
    {
        // Only a change from alive to dead counts, and only once per instance.
        if (finished || killed || !aliveBefore || !deadAfter) return false;
        killed = true;
        reviveAt = now + ReviveDelay;
        return true;
    }

    internal bool Ready(double now) => Pending && now >= reviveAt;

    /// <summary>
    /// Expired becomes true more than 10 s after the revival time: a kill at 0 s makes the revival
    /// ready at 2 s and expired after 12 s.
    /// </summary>
    internal bool Expired(double now) => Pending && now > reviveAt + 10.0;

    internal bool TryConsume(double now)
    {
        if (!Ready(now)) return false;
        finished = true;
        return true;
    }

    /// <summary>
    /// True during the first second after startedAt. After that, true while a revival is pending
    /// and has not expired.
    /// </summary>
    internal static bool HoldWipe(double startedAt, double now, bool pending, bool expired) =>
        now < startedAt + 1.0 || pending && !expired;

    internal void Cancel() => finished = true;
}
