/*
 * Helpers for settling and discovering negotiated objects. They cover a bounded breadth-first
 * search over connected items, a tracker that decides an object has come to rest, and a throttle
 * for a notice shown while something stays unresolved.
 */
namespace GuestMedic;

internal static class NegotiatorHeightDiscoveryRules
{
    /// <summary>
    /// Searches breadth-first from accepted, distinct seeds, with order doubling as the queue.
    /// Complete becomes false once one more accepted item would pass limit. With limit 3 and seed A
    /// whose neighbors are B, C and D, it returns A, B, C and complete is false.
    /// </summary>
    internal static List<T> Connected<T>(IEnumerable<T> seeds, Func<T, IEnumerable<T>> neighbors,
        Func<T, bool> accept, int limit, out bool complete)
    {
        HashSet<T> seen = new();
        List<T> order = new();
        complete = true;
        foreach (T seed in seeds)
        {
            if (!accept(seed) || !seen.Add(seed)) continue;
            if (order.Count >= limit)
            {
                complete = false;
                break;
            }
            order.Add(seed);
        }
        for (int index = 0; index < order.Count; index++)
            foreach (T neighbor in neighbors(order[index]))
            {
                if (!accept(neighbor) || !seen.Add(neighbor)) continue;
                if (order.Count >= limit)
                {
                    complete = false;
                    return order;
                }
                order.Add(neighbor);
            }
        return order;
    }
}

internal sealed class NegotiatorHeightStationary
{
    double since = double.NaN;
    double last;
    float x, y, z;

    internal bool Observe(bool nativeSettled, bool held, bool quiet, float px, float py, float pz, double now)
    {
        if (held || !quiet || double.IsNaN(now) || double.IsInfinity(now))
        {
            // Held, moving or bad-time samples clear the rest timer, but the native settled flag
            // still counts when the object is not held.
            since = double.NaN;
            return !held && nativeSettled;
        }
        // The squared distance is measured from the anchor, not the last sample. A move over 0.02
        // units, slow drift adding up past that, a gap over 0.5 s or time going backwards each
        // restart the 0.5 s timer.
        double delta = (px - x) * (px - x) + (py - y) * (py - y) + (pz - z) * (pz - z);
        if (double.IsNaN(since) || now < last || now - last > .5 || delta > .0004)
        {
            since = now;
            x = px;
            y = py;
            z = pz;
        }
        last = now;
        return nativeSettled || now - since >= .5 - 1e-9;
    }
}

internal sealed class NegotiatorHeightUnresolvedNotice
{
    double since = double.NaN;
    double last;
    double next;
    bool announced;

    internal void Reset()
    {
        since = double.NaN;
        announced = false;
    }
    internal bool Observe(bool unresolved, bool speechBlocked, double now)
    {
        if (!unresolved || double.IsNaN(now) || double.IsInfinity(now))
        {
            Reset();
            return false;
        }
        // A gap over 0.5 s or time going backwards starts a new unresolved streak.
        if (double.IsNaN(since) || now < last || now - last > .5)
        {
            since = now;
            announced = false;
        }
        last = now;
        // Announces once per streak after 3 s unresolved and no sooner than 8 s after the last
        // announcement. Reset does not clear next, so that spacing carries across streaks.
        if (announced || speechBlocked || now < next || now - since < 3.0 - 1e-9) return false;
        announced = true;
        next = now + 8.0;
        return true;
    }
}
