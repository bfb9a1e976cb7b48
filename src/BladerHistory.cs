/*
 * Keeps up to 64 time-stamped samples in arrival order and returns them oldest first once their
 * time is at or before a cutoff.
 */
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Bounded rewind window for latency-compensated sword contacts.</summary>
internal sealed class BladerHistory<T>
{
    private readonly Queue<(double Time, T Value)> samples = new();
    internal int Count => samples.Count;

    internal void Add(double time, T value)
    {
        // After adding, the oldest samples are dropped so that at most 64 remain.
        samples.Enqueue((time, value));
        while (samples.Count > 64) samples.Dequeue();
    }

    internal bool Take(double cutoff, out T value)
    {
        // Only the head of the queue is checked, so callers repeat Take to drain every sample at
        // or before the cutoff. A later sample with an earlier time waits behind the head.
        if (samples.Count > 0 && samples.Peek().Time <= cutoff)
        {
            value = samples.Dequeue().Value;
            return true;
        }
        value = default!;
        return false;
    }

    internal void Clear() => samples.Clear();
}
