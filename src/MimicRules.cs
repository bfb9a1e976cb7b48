/*
 * Timers and pure rules for a mimic ability. MimicGesture turns a stream of crouch states into a
 * trigger on a quick crouch-stand-crouch-stand sequence, and MimicDuration tracks a 900-second
 * expiry. MimicRules holds stateless eligibility and clamping checks, and MimicShareAttemptRules
 * throttles repeated share attempts into send and announce flags. Each class keeps its own state,
 * and the caller passes in the current time.
 */
namespace GuestMedic;

internal sealed class MimicGesture
{
    bool last;
    int step;
    double deadline;

    internal void Reset(bool crouched)
    {
        last = crouched;
        step = 0;
        deadline = 0.0;
    }

    /// <summary>
    /// Each edge must come within 1.0 s of the previous one. For example, crouch at 0.0, stand at
    /// 0.6, crouch at 1.2 and stand at 1.9 returns true at 1.9 and restarts the count. A gap over 1
    /// s drops step to 0, and only a new crouch starts counting again.
    /// </summary>
    internal bool Observe(bool crouched, double now)
    {
        if (step > 0 && now > deadline) step = 0;
        if (last == crouched) return false;
        last = crouched;
        if (step == 0)
        {
            if (crouched)
            {
                step = 1;
                deadline = now + 1.0;
            }
            return false;
        }
        if (crouched != (step % 2 == 0))
        {
            step = crouched ? 1 : 0;
            deadline = now + 1.0;
            return false;
        }
        step++;
        if (step == 4)
        {
            step = 0;
            return true;
        }
        deadline = now + 1.0;
        return false;
    }
}

internal sealed class MimicDuration
{
    double deadline = double.PositiveInfinity;

    internal void Start(double now) => deadline = now + 900.0;
    internal void Clear() => deadline = double.PositiveInfinity;
    internal bool Expired(double now) => now >= deadline;
    /// <summary>
    /// A cleared or never-started timer reports 0 remaining, not infinity.
    /// </summary>
    internal double Remaining(double now) => double.IsPositiveInfinity(deadline) ? 0.0 : Math.Max(0.0, deadline - now);
}

internal static class MimicRules
{
    internal static bool Allowed(string kind, bool weapon, bool dedicated, bool healing, bool charger) =>
        !dedicated && !healing && !charger && (weapon || kind is "gun" or "melee" or "staff" or "grenade" or "mine" or "trap");

    /// <summary>
    /// Held or stored items get -1, meaning no deadline. Otherwise an existing deadline is kept and
    /// a missing one starts 10 s from now.
    /// </summary>
    internal static double DropDeadline(bool held, bool stored, double deadline, double now) =>
        held || stored ? -1.0 : deadline < 0.0 ? now + 10.0 : deadline;

    /// <summary>
    /// The subtraction is done in long and clamped to 0..int.MaxValue, so current 5 with delta 8
    /// gives 0.
    /// </summary>
    internal static int Restore(int current, int delta) => (int)Math.Max(0L, Math.Min(int.MaxValue, (long)current - delta));
    internal static int CopyMuscleStrength(int current, int roleBonus) =>
        (int)Math.Max(0L, Math.Min(int.MaxValue, (long)current - Math.Max(0, roleBonus) + 10L));
}

internal sealed class MimicShareAttemptRules
{
    bool observed;
    int socket;
    int revision;
    double releaseAt;
    double noticeAt;

    internal void Reset()
    {
        observed = false;
        socket = revision = 0;
        releaseAt = noticeAt = 0.0;
    }
    internal void StartCopy(double now)
    {
        Reset();
        noticeAt = now + 10.0;
    }
    /// <summary>
    /// Bit 1 means a send is due: at once on a new target or grab revision, then every 0.25 s. Bit
    /// 2 is an announcement on a change, at most every 3 s and never within 10 s of StartCopy. A
    /// non-finite or negative time returns 0 without touching state.
    /// </summary>
    internal int Observe(int target, int grabRevision, double now, bool announce)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0) return 0;
        bool changed = !observed || socket != target || revision != grabRevision;
        if (changed)
        {
            observed = true;
            socket = target;
            revision = grabRevision;
            releaseAt = now;
        }
        int results = 0;
        if (now >= releaseAt)
        {
            releaseAt = now + 0.25;
            results |= 1;
        }
        if (changed && announce && now >= noticeAt)
        {
            noticeAt = now + 3.0;
            results |= 2;
        }
        return results;
    }
}
