/*
 * Controls how the blade appears after it spawns. The constructor records the creation time and an
 * optional warm-up deadline. TryStart records one start time once the owner reports
 * initialization, the warm-up has passed and Delay has elapsed. Blend and CanAttack both work from
 * that start time.
 */
using System;

namespace GuestMedic;

/// <summary>Spawn-and-grow presentation of the blade.</summary>
internal sealed class BladerAppearance
{
    internal const float InitialScale = 0.01f;
    internal const double Delay = 0.2;
    internal const double Duration = 0.2;
    internal const double SpawnWarmup = 0.6;
    private readonly double createdAt;
    private readonly double warmUntil;
    private double startedAt = double.NaN;

    internal BladerAppearance(double now, double warmUntil = 0.0)
    {
        createdAt = now;
        this.warmUntil = warmUntil;
    }

    internal bool TryStart(double now, bool initialized)
    {
        // The 1e-7 slack lets a frame that lands a hair before the 0.2 s delay still count. Once a
        // start is recorded, startedAt is no longer NaN, so later calls return false.
        if (!initialized || now < warmUntil ||
            !double.IsNaN(startedAt) || now - createdAt + 1e-7 < Delay) return false;
        startedAt = now;
        return true;
    }

    internal float Blend(double now)
    {
        if (double.IsNaN(startedAt)) return 0f;
        double t = Math.Max(0.0, Math.Min(1.0, (now - startedAt) / Duration));
        // Smoothstep easing: t = 0.5 gives 0.5, and t = 0.25 gives 0.0625 × 2.5 = 0.15625.
        return (float)(t * t * (3.0 - 2.0 * t));
    }

    /// <summary>
    /// Attacks open 0.25 s after the start, just after the 0.2 s growth has finished.
    /// </summary>
    internal bool CanAttack(double now) => !double.IsNaN(startedAt) &&
        now - startedAt + 1e-7 >= 0.25;
}
