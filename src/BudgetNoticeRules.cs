/*
 * Observe records whether the current holder's budget is used up in the current room and stage.
 * Pending is true once that is seen and no notice has been sent. TryReserve claims the single
 * notice for the same holder when ready. A change of room or stage, or Rearm, allows another
 * notice.
 */
namespace GuestMedic;

/// <summary>Requests exactly one best-effort resend after observing an exhausted holder's budget.</summary>
internal sealed class BudgetNoticeRules
{
    private object? room;
    private object? stage;
    private bool sent;
    private bool exhausted;
    private string holder = "";

    internal void Observe(object? currentRoom, object? currentStage, string currentHolder,
        double used, double remaining)
    {
        // Room and stage are compared by reference, so a new object for either re-arms the notice.
        if (room != currentRoom || stage != currentStage) { room = currentRoom; stage = currentStage; sent = false; }
        holder = currentHolder;
        // Exhaustion needs a positive, finite amount used and a finite remaining of at most 1e-6,
        // so an untouched budget never counts.
        exhausted = room != null && stage != null && !string.IsNullOrEmpty(holder) &&
            used > 0 && !double.IsNaN(used) && !double.IsInfinity(used) &&
            !double.IsNaN(remaining) && !double.IsInfinity(remaining) && remaining <= 1e-6;
    }

    internal void Rearm() => sent = exhausted = false;

    internal bool Pending => exhausted && !sent;

    internal bool TryReserve(string currentHolder, bool ready)
    {
        // If the holder changed since Observe, the notice is refused.
        if (!Pending || !ready || currentHolder != holder) return false;
        sent = true;
        return true;
    }
}
