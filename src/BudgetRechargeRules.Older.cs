/*
 * Counts down a refill for each room and stage once the budget stays exhausted. Observe returns
 * true after DelaySeconds of continuous exhaustion, and the caller then calls Refilled. That arms
 * a one-shot notice, which ReserveNotice grants to any non-empty holder.
 */
namespace GuestMedic;


// Full refill belongs to the capacity that ran out after sustained absence.
// Earlier remaining uses reset the same clock; a capacity boundary starts
// with a fresh clock and a fresh exhaustion notice.
internal sealed class BudgetRechargeRules
{
    internal const double DelaySeconds = 600.0;
    object room, stage;
    double? due;
    double lastTime;
    internal bool NoticePending { get; private set; }

    internal bool Observe(object currentRoom, object currentStage,
        double used, double remaining, double limit, double now)
    {
        if (room != currentRoom || stage != currentStage)
        {
            room = currentRoom;
            stage = currentStage;
            due = null;
            NoticePending = false;
            lastTime = now;
        }

        // Invalid or unused input drops the countdown. The pending notice survives unless the
        // limit or the context is gone.
        if (room == null || stage == null || !Finite(now)
            || !Finite(used) || !Finite(remaining) || !Finite(limit)
            || limit <= 0 || used <= 0)
        {
            due = null;
            if (limit <= 0 || room == null || stage == null)
                NoticePending = false;
            return false;
        }

        // Any budget left cancels the countdown.
        if (remaining > 1e-6)
        {
            due = null;
            lastTime = now;
            return false;
        }

        NoticePending = false;
        // A clock that goes backwards restarts the countdown. Example: exhaustion first seen at
        // now=100 sets due=700, and Observe returns true from 700 onward.
        if (due == null || now < lastTime) due = now + DelaySeconds;
        lastTime = now;
        return now >= due.Value;
    }

    internal void Refilled()
    {
        due = null;
        NoticePending = true;
    }

    internal bool ReserveNotice(string holder, bool ready)
    {
        if (!NoticePending || !ready || string.IsNullOrEmpty(holder))
            return false;
        NoticePending = false;
        return true;
    }

    static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
}
