/*
 * Allows one spend per stage within a room. A new room clears both the stage and the spent flag,
 * and a new non-null stage resets the spent flag.
 */
namespace GuestMedic;

/// <summary>Native stage-local Burger eligibility state, keyed by generated stage rather than dungeon.</summary>
internal sealed class BurgerStageCharge
{
    private object? room;
    private object? stage;
    private bool spent;

    internal bool Available => room != null && stage != null && !spent;

    internal void Observe(object? currentRoom, object? currentStage)
    {
        if (room != currentRoom)
        {
            room = currentRoom;
            // The stage is cleared so that Available stays false until a stage is seen in this
            // room.
            stage = null;
            spent = false;
        }
        // A null stage leaves the previously seen stage in place.
        if (currentStage != null && stage != currentStage)
        {
            stage = currentStage;
            spent = false;
        }
    }

    internal bool TrySpend()
    {
        if (!Available) return false;
        spent = true;
        return true;
    }
}
