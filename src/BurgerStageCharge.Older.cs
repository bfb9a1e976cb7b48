namespace GuestMedic;

// One charge per stage: a new room or a new stage restores it.
internal sealed class BurgerStageCharge
{
    object room, stage;
    bool spent;

    internal void Observe(object currentRoom, object currentStage)
    {
        if (room != currentRoom)
        {
            room = currentRoom;
            // The stage is cleared on a room change, so a stage object reused in a new room still
            // restores the charge.
            stage = null;
            spent = false;
        }

        // A null stage keeps the previous one. Right after a room change, TrySpend refuses until a
        // stage is known.
        if (currentStage != null && stage != currentStage)
        {
            stage = currentStage;
            spent = false;
        }
    }

    internal bool TrySpend()
    {
        if (room == null || stage == null || spent) return false;
        spent = true;
        return true;
    }
}
