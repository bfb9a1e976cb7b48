namespace GuestMedic;

// Single-owner, time-bounded revival for a Bomber. A real kill arms one
// revival after ReviveDelay; the first eligible tick consumes it, and
// Cancel retires the life for good. History remains single-use.
internal sealed class BomberLife
{
    /// <summary>
    /// Example: a kill recorded at t=5 is ready from 8 and expires after 18, ten seconds past the
    /// revival time.
    /// </summary>
    internal const int EnemyDamage = 300, PlayerDamage = 100;
    internal const float ExplosionSize = 1.5f, ForceMultiplier = 1f;
    internal const double ReviveDelay = 3.0;
    bool killed, finished;
    double reviveAt;

    internal bool Pending => killed && !finished;

    // Real kill only; false on any repeat.
    internal bool RecordKill(bool aliveBefore, bool deadAfter, double now)
    {
        // A life arms at most once and never after Cancel. A kill counts only when this call saw
        // the target go from alive to dead.
        if (finished || killed || !aliveBefore || !deadAfter) return false;
        killed = true;
        reviveAt = now + ReviveDelay;
        return true;
    }

    internal bool Ready(double now) => Pending && now >= reviveAt;

    internal bool Expired(double now) => Pending && now > reviveAt + 10.0;

    // The single owner transition: the first eligible tick revives, every
    // later tick reports no revival.
    internal bool TryConsume(double now)
    {
        if (!Ready(now)) return false;
        finished = true;
        return true;
    }

    // A wipe is held for its first second, and afterwards only while the
    // life is pending and unexpired.
    internal static bool HoldWipe(double startedAt, double now,
        bool pending, bool expired)
    {
        // A wipe started at 20 is held until 21 regardless, and after that only while a revival is
        // still owed.
        return now < startedAt + 1.0 || (pending && !expired);
    }

    internal void Cancel() => finished = true;
}
