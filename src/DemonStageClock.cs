using System;

namespace GuestMedic;

// Measures time since the start gate fired for the current room and stage.
internal sealed class DemonStageClock
{
    private object? room, stage;
    private double started = -1;
    internal void Observe(object? currentRoom, object? currentStage, bool ready, double now)
    {
        // Identity, not equality, decides a new room or stage, and any change restarts the clock.
        if (!ReferenceEquals(room, currentRoom) || !ReferenceEquals(stage, currentStage))
        {
            room = currentRoom;
            stage = currentStage;
            started = -1;
        }
        // Only the first ready observation sets the start. Elapsed stays 0 until then and never
        // goes negative.
        if (ready && started < 0) started = now;
    }
    internal double Elapsed(double now) => started < 0 ? 0 : Math.Max(0, now - started);
}
