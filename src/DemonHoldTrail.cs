/*
 * Step records the point for the current time and returns the trail's point from 0.08 s earlier.
 * It interpolates between the two samples around that earlier time. Older samples are dropped,
 * keeping only the last one at or before the cutoff, and a time that goes backwards clears the
 * history.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic;

/// <summary>History of one Demon orb's drift, read back with a short delay.</summary>
internal sealed class DemonHoldTrail
{
    internal const float Distance = 2f;
    internal const double Delay = 0.08;
    internal const int Capacity = 5;
    private readonly List<Sample> samples = new();

    internal void Reset() => samples.Clear();

    internal Vector3 Step(double now, Vector3 point)
    {
        if (samples.Count > 0 && now < samples[samples.Count - 1].Time) Reset();
        var sample = new Sample { Time = now, Point = point };
        // A second call at the same time replaces the last sample instead of adding one, which
        // avoids a zero-length interval in the interpolation below.
        if (samples.Count > 0 && now == samples[samples.Count - 1].Time)
            samples[samples.Count - 1] = sample;
        else samples.Add(sample);

        double cutoff = now - Delay;
        int discard = 0;
        while (discard + 1 < samples.Count && samples[discard + 1].Time <= cutoff) discard++;
        if (discard > 0) samples.RemoveRange(0, discard);
        // Until the history covers the cutoff, the oldest point is returned, which on the first
        // call is the point just passed in.
        if (samples.Count < 2 || cutoff <= samples[0].Time) return samples[0].Point;

        // Example: with samples at 1.00 and 1.10, now 1.10 gives cutoff 1.02 and alpha 0.02 / 0.10
        // = 0.2.
        float alpha = (float)((cutoff - samples[0].Time) / (samples[1].Time - samples[0].Time));
        return Vector3.Lerp(samples[0].Point, samples[1].Point, alpha);
    }

    private struct Sample
    {
        internal double Time;
        internal Vector3 Point;
    }
}
