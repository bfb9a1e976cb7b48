using System;
using System.Collections.Generic;
using System.Linq;

namespace GuestMedic;

/// <summary>
/// The orbs the Shaman touched, set off together on each fresh opening of wide eyes.
/// </summary>
internal sealed class ShamanDetonationRules<T> where T : class
{
    private readonly Dictionary<T, double> touched = new Dictionary<T, double>();
    private bool observed, previous;

    internal void Touch(T orb, double now)
    {
        if (orb != null && !double.IsNaN(now) && !double.IsInfinity(now)) touched[orb] = now;
    }

    internal void Remove(T orb)
    {
        if (orb != null) touched.Remove(orb);
    }

    /// <summary>
    /// Takes wide as the baseline without firing, so eyes already wide must close and open again.
    /// </summary>
    internal void Sync(bool wide)
    {
        observed = true;
        previous = wide;
    }

    /// <summary>
    /// On a rising edge of wide while allowed, returns every touched orb, earliest touch first, and
    /// forgets them. Otherwise returns an empty array.
    /// </summary>
    internal T[] Pulse(bool wide, bool allowed, double now)
    {
        bool rising = observed && wide && !previous;
        Sync(wide);
        if (!rising || !allowed || touched.Count == 0) return Array.Empty<T>();
        T[] ready = touched.Where(p => p.Value <= now).OrderBy(p => p.Value).Select(p => p.Key).ToArray();
        foreach (T orb in ready) touched.Remove(orb);
        return ready;
    }

    internal void Reset()
    {
        touched.Clear();
        observed = previous = false;
    }

    /// <summary>
    /// Doubles the explosion's enemy damage; zero and negatives pass unchanged, capped at int.MaxValue.
    /// </summary>
    internal static int Damage(int damage) => damage <= 0 ? damage : (int)Math.Min(int.MaxValue, damage * 2L);

    internal static string Speech(bool japanese) => japanese ? "魂よ、爆ぜよ" : "Souls, burst!";
}
