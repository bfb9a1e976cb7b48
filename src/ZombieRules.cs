using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Timing and damage of the Zombie's death-head combat.</summary>
internal sealed class ZombieRules
{
    /// <summary>
    /// The aura pulses, holder damage and repeat contact hits all run on a 2 s beat.
    /// </summary>
    internal const double IntervalSeconds = 2.0;
    internal const int ContactDamageNormal = 20;
    internal const int ContactDamageStrong = 30;
    private double nextPulse = double.NaN;
    private readonly Dictionary<string, double> holders = new Dictionary<string, double>();
    private readonly HashSet<long> touching = new HashSet<long>();
    private readonly Dictionary<int, double> enemyReady = new Dictionary<int, double>();

    /// <summary>
    /// The first call starts the beat and does not pulse; after that, one pulse every 2 s. A clock
    /// that went backwards starts over.
    /// </summary>
    internal bool Pulse(double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (double.IsNaN(nextPulse) || now < nextPulse - IntervalSeconds) { nextPulse = now + IntervalSeconds; return false; }
        if (now < nextPulse) return false;
        nextPulse = now + IntervalSeconds;
        return true;
    }

    /// <summary>
    /// Each holder is hurt 2 s after the grab and every 2 s while holding. Anyone who let go is
    /// forgotten, so grabbing again waits the full 2 s.
    /// </summary>
    internal List<string> Held(IEnumerable<string> ids, double now)
    {
        var due = new List<string>();
        var current = new HashSet<string>(ids);
        foreach (string gone in new List<string>(holders.Keys))
            if (!current.Contains(gone)) holders.Remove(gone);
        foreach (string id in current)
        {
            if (!holders.TryGetValue(id, out double at)) { holders[id] = now + IntervalSeconds; continue; }
            if (now < at) continue;
            holders[id] = now + IntervalSeconds;
            due.Add(id);
        }
        return due;
    }

    /// <summary>
    /// A contact hits when the collider pair starts touching and the enemy has not been hit by
    /// contact in the last 2 s. Staying in contact does not hit again; the aura covers that.
    /// </summary>
    internal bool Contact(long pair, int enemy, double now)
    {
        if (!touching.Add(pair)) return false;
        if (enemyReady.TryGetValue(enemy, out double ready) && now < ready) return false;
        enemyReady[enemy] = now + IntervalSeconds;
        return true;
    }

    internal void Exit(long pair) => touching.Remove(pair);

    internal void Reset()
    {
        nextPulse = double.NaN;
        holders.Clear();
        touching.Clear();
        enemyReady.Clear();
    }

    /// <summary>
    /// Strong only above the configured speed; a non-finite speed is never strong.
    /// </summary>
    internal static bool StrongImpact(float speed, float threshold) =>
        !float.IsNaN(speed) && !float.IsInfinity(speed) && speed > threshold;

    internal static int ContactDamage(bool strong) => strong ? ContactDamageStrong : ContactDamageNormal;

    /// <summary>
    /// Only a strong hit stuns, never a Clown (EnemyBeamer) or a Trudge (EnemySlowWalker), and only
    /// an enemy with an enabled stun state.
    /// </summary>
    internal static bool CanStun(bool strong, bool beamer, bool slowWalker, bool stunState) =>
        strong && !beamer && !slowWalker && stunState;
}
