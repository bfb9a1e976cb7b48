/*
 * Capture watches the angry flag for a rising edge and arms a pending start. Tick then starts the
 * fuse and returns 3, and after that returns each lower whole second once, ending with 0 after 3
 * s. Every other Tick returns -1. Losing allowed clears all state, and losing angry cancels a
 * running fuse.
 */
using System;

namespace GuestMedic;

/// <summary>Starts only on a live role's rising edge, then enforces the native 3 second fuse.</summary>
internal sealed class BomberFuse
{
    internal bool Running { get; private set; }
    private bool observed;
    private bool previous;
    private bool pending;
    private double startedAt;
    private int announced;

    internal void Reset()
    {
        observed = previous = pending = Running = false;
        announced = 0;
    }

    internal void Capture(bool allowed, bool angry, bool explicitSignal)
    {
        if (!allowed) { Reset(); return; }
        // Before the first observation there is no previous value, so only an explicit signal
        // counts as the edge. After that, a change from false to true counts.
        bool edge = angry && (observed ? !previous : explicitSignal);
        observed = true;
        previous = angry;
        if (!angry)
        {
            pending = Running = false;
            announced = 0;
            startedAt = 0.0;
        }
        else if (edge && !Running) pending = true;
    }

    internal int Tick(bool allowed, bool angry, double now)
    {
        // Tick never passes an explicit signal, so on a fresh instance the first angry tick alone
        // does not start the fuse.
        Capture(allowed, angry, false);
        if (!allowed) return -1;
        if (!Running)
        {
            if (!pending) return -1;
            pending = false;
            Running = true;
            startedAt = now;
            announced = 3;
            return 3;
        }
        // Example: a fuse started at 10.0 gives remaining 2 at 11.4, announced once. At 13.0
        // remaining is 0 and the fuse stops.
        int remaining = Math.Max(0, 3 - (int)Math.Floor(Math.Max(0.0, now - startedAt)));
        if (remaining == 0) { Running = false; pending = false; return 0; }
        // Repeated ticks within the same second return -1.
        if (remaining >= announced) return -1;
        announced = remaining;
        return remaining;
    }
}
