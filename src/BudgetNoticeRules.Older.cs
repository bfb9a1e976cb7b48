/*
 * Decides when a budget-exhausted notice may go out. Observe records the current room, stage and
 * holder and works out whether the budget is spent. TryReserve then grants the notice once, and
 * only to that same holder.
 */
namespace GuestMedic;


// Notice state is keyed by the full announcement condition. Once the
// condition clears, the notice is fresh again.
internal sealed class BudgetNoticeRules
{
    object room, stage;
    bool sent, exhausted;
    string holder;

    internal void Observe(object currentRoom, object currentStage,
        string currentHolder, double used, double remaining)
    {
        // Rooms and stages are compared by reference, so a new room or stage object clears the
        // sent flag.
        if (room != currentRoom || stage != currentStage)
        {
            room = currentRoom;
            stage = currentStage;
            sent = false;
        }

        holder = currentHolder;
        // Remaining at or below 1e-6 counts as zero, and some budget must already be used.
        exhausted = room != null && stage != null
            && !string.IsNullOrEmpty(holder)
            && used > 0 && !double.IsNaN(used) && !double.IsInfinity(used)
            && !double.IsNaN(remaining) && !double.IsInfinity(remaining)
            && remaining <= 1e-6;
    }

    internal void Rearm()
    {
        sent = false;
        exhausted = false;
    }

    internal bool Pending => exhausted && !sent;

    internal bool TryReserve(string currentHolder, bool ready)
    {
        // Example: after Observe with holder "a", a call with "b" returns false and leaves the
        // notice pending.
        if (!Pending || !ready || currentHolder != holder) return false;
        sent = true;
        return true;
    }
}
