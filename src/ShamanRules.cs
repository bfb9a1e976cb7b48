using System;
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>
/// Soul sensing per dead ally, the bound-orb notice limit, and the Shaman's texts.
/// </summary>
internal sealed class ShamanRules
{
    internal const float SenseRange = 30f;
    internal const float WarningRange = 5f;
    internal const float BoundInterval = 30f;
    private readonly HashSet<string> located = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);
    private float boundAt = float.NegativeInfinity;

    internal void Reset()
    {
        located.Clear();
        warned.Clear();
        boundAt = float.NegativeInfinity;
    }

    /// <summary>
    /// A living (or newly dead) ally starts with nothing sensed.
    /// </summary>
    internal void Living(string id)
    {
        located.Remove(id);
        warned.Remove(id);
    }

    /// <summary>
    /// A death within WarningRange of the Shaman is not announced, and its head counts as already
    /// sensed, since the Shaman is there.
    /// </summary>
    internal bool SuppressNearbyDeath(string id, float distanceSquared)
    {
        if (!InRange(distanceSquared, WarningRange)) return false;
        located.Add(id);
        warned.Add(id);
        return true;
    }

    /// <summary>
    /// Returns 2 the first time the head comes within WarningRange, 1 the first time it comes
    /// within SenseRange, otherwise 0. Each notice is armed again once the head is beyond 1.25
    /// times its range. Example: heads at 40, 20, 4 and 20 m give 0, 1, 2, 0.
    /// </summary>
    internal int Sense(string id, float distanceSquared)
    {
        if (float.IsNaN(distanceSquared) || float.IsInfinity(distanceSquared) || distanceSquared < 0f) return 0;
        if (distanceSquared > WarningRange * WarningRange * 1.5625f) warned.Remove(id);
        if (distanceSquared > SenseRange * SenseRange * 1.5625f) located.Remove(id);
        int result = 0;
        if (InRange(distanceSquared, SenseRange) && located.Add(id)) result = 1;
        if (InRange(distanceSquared, WarningRange) && warned.Add(id)) result = 2;
        return result;
    }

    internal bool CanBindNotice(float now) => now - boundAt >= BoundInterval;

    /// <summary>
    /// Consents to speaking a bound notice at most once per BoundInterval.
    /// </summary>
    internal bool Bound(float now)
    {
        if (!CanBindNotice(now)) return false;
        boundAt = now;
        return true;
    }

    internal static bool InRange(float distanceSquared, float range) =>
        !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) && distanceSquared >= 0f && distanceSquared <= range * range;

    /// <summary>
    /// One health per $100 of the orb's value, rounded, at most 100; an invalid value heals nothing.
    /// </summary>
    internal static int Healing(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0 : (int)Math.Min(100.0, Math.Round(value / 100.0));

    internal static string Text(Plugin.SoulNotice notice, string name, bool japanese)
    {
        switch (notice)
        {
            case Plugin.SoulNotice.Death: return japanese ? name + "の魂が肉体を離れた" : name + "'s soul has left the body.";
            case Plugin.SoulNotice.Location: return japanese ? name + "の魂を近くに感じる" : "I sense " + name + "'s soul nearby.";
            case Plugin.SoulNotice.PositionWarning: return japanese ? name + "の魂がすぐそばにある" : name + "'s soul is right here.";
            default: return japanese ? "オーブを縛った" : "I have bound this orb.";
        }
    }

    internal static string WanderingSouls(List<string> names, bool japanese)
    {
        if (names == null || names.Count == 0) return japanese ? "さまよう魂はない" : "No wandering souls.";
        return japanese ? "さまよう魂: " + string.Join("、", names) : "Wandering souls: " + string.Join(", ", names);
    }
}
