/*
 * Trader rules. Draw turns a value budget into a random list of upgrades, subtracting each pick's
 * price until less than the cheapest price is left. TraderOrbNoticeRules decides when visible ids
 * need a new announcement, TraderIdentityRules allocates and recognises reward names in a reserved
 * numeric suffix range, TraderGrabRules detects two grabs within two seconds, and
 * TraderLayoutRules fits items into a grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GuestMedic;

internal static class TraderRules
{
    internal const int MinimumValue = 3000;
    /// <summary>
    /// Both arrays are indexed by the TraderUpgrade value. The slot at index 3, whose price is
    /// charged when Health is drawn, has weight 0, so Health comes only from the separate health
    /// share in Draw.
    /// </summary>
    private static readonly int[] Prices = { 3000, 3000, 5000, 6000, 7000, 3000, 3000, 5000, 3000 };
    private static readonly int[] Weights = { 18, 18, 8, 0, 2, 18, 18, 8, 18 };
    internal static int CostOf(TraderUpgrade kind) => Prices[(int)kind];

    /// <summary>
    /// next(n) must return a value in [0, n), or the draw throws. The value is floored, and a
    /// budget under 3000 or a non-finite one gives an empty array; each loop subtracts at least
    /// 3000, so the loop ends.
    /// </summary>
    internal static TraderUpgrade[] Draw(double value, Func<int, int> next, int healthChancePercent = 10)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < MinimumValue)
        {
            return Array.Empty<TraderUpgrade>();
        }
        if (next == null)
        {
            throw new ArgumentNullException(nameof(next));
        }
        healthChancePercent = Math.Max(0, Math.Min(100, healthChancePercent));
        double remaining = Math.Floor(value);
        var result = new List<TraderUpgrade>();
        while (remaining >= MinimumValue)
        {
            int total = 0;
            for (int index = 0; index < Prices.Length; index++)
            {
                if (Prices[index] <= remaining)
                {
                    total += Weights[index];
                }
            }

            // When the 6000 health price is affordable, the roll range is scaled by 100 so health
            // gets exactly healthChancePercent percent and the equipment shares the rest by
            // weight. Example: remaining 6500 at 10 percent makes the affordable weights sum to
            // 106, so range is 10600, rolls below 1060 give health and each item's weight is
            // multiplied by 90.
            bool canHealth = Prices[3] <= remaining;
            int healthWeight = canHealth ? healthChancePercent * total : 0;
            int equipmentScale = canHealth ? 100 - healthChancePercent : 1;
            int range = canHealth ? 100 * total : total;
            int roll = next(range);
            if (roll < 0 || roll >= range)
            {
                throw new ArgumentOutOfRangeException(nameof(next),
                    "Random draw must be within the requested range.");
            }

            if (roll < healthWeight)
            {
                result.Add(TraderUpgrade.Health);
                remaining -= Prices[3];
                continue;
            }
            roll -= healthWeight;

            // The leftover roll is below the scaled total of the affordable weights, so this loop
            // always picks an item; zero-weight slots are passed over.
            for (int index = 0; index < Prices.Length; index++)
            {
                if (Prices[index] > remaining)
                {
                    continue;
                }
                int weight = Weights[index] * equipmentScale;
                if (roll < weight)
                {
                    result.Add((TraderUpgrade)index);
                    remaining -= Prices[index];
                    break;
                }
                roll -= weight;
            }
        }
        return result.ToArray();
    }
}

/// <summary>
/// Observe is true while any visible id is unannounced; MarkSpoken marks ids as announced. An id
/// loses its announcement only after being seen missing for more than 0.5 seconds across Observe
/// calls: missing at 10.0 and back at 10.3 stays announced, while still missing at 10.6 it is
/// forgotten and announced again when seen.
/// </summary>
internal sealed class TraderOrbNoticeRules
{
    private readonly Dictionary<int, double> absentSince = new Dictionary<int, double>();
    private readonly HashSet<int> announced = new HashSet<int>();
    internal void Reset() { absentSince.Clear(); announced.Clear(); }
    internal bool Observe(IEnumerable<int> ids, double now)
    {
        var current = new HashSet<int>(ids);
        foreach (int id in announced.ToArray())
        {
            if (current.Contains(id))
            {
                if (absentSince.TryGetValue(id, out double start) && now - start > 0.5)
                {
                    announced.Remove(id);
                }
                absentSince.Remove(id);
                continue;
            }
            if (!absentSince.TryGetValue(id, out double since))
            {
                absentSince[id] = now;
            }
            else if (now - since > 0.5)
            {
                announced.Remove(id);
                absentSince.Remove(id);
            }
        }
        return current.Any(id => !announced.Contains(id));
    }
    internal void MarkSpoken(IEnumerable<int> ids)
    {
        foreach (int id in ids)
        {
            announced.Add(id);
            absentSince.Remove(id);
        }
    }
}

internal static class TraderIdentityRules
{
    /// <summary>
    /// Accepts a non-empty prefix, a slash and an integer from -1499999999 to -1000000000, the
    /// range Allocate draws from.
    /// </summary>
    internal static bool IsReward(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        int separator = name.LastIndexOf('/');
        return separator > 0 && int.TryParse(name.Substring(separator + 1),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && value >= -1499999999 && value <= -1000000000;
    }

    /// <summary>
    /// Returns the first suffix whose name is not yet a key and whose hash is neither -1 nor equal
    /// to any existing key's hash. The scan is linear from the bottom of the range on every call.
    /// </summary>
    internal static string Allocate(string item, Dictionary<string, int> items)
    {
        var hashes = new HashSet<int>();
        foreach (string name in items.Keys)
        {
            hashes.Add(name.GetHashCode());
        }

        for (int value = -1499999999; value <= -1000000000; value++)
        {
            string name = item + "/" + value.ToString(CultureInfo.InvariantCulture);
            if (!items.ContainsKey(name) && name.GetHashCode() != -1
                && !hashes.Contains(name.GetHashCode()))
            {
                return name;
            }
        }
        throw new InvalidOperationException("Trader reward identities exhausted.");
    }
}

/// <summary>
/// Revisions must strictly increase, so repeated or stale events are ignored, and a grab counts
/// only after Release. An ineligible grab, or one with no goods, disarms. Example: an eligible grab
/// at 5.0 arms; after Release, a second at 6.5 returns true, while one at 7.5 re-arms with first at
/// 7.5.
/// </summary>
internal sealed class TraderGrabRules
{
    private bool down;
    private bool armed;
    private double first;
    private int revision;

    internal void Reset()
    {
        down = armed = false;
        first = 0;
        revision = 0;
    }

    internal void Release() => down = false;

    internal bool Grab(int rev, double now, bool eligibleGrab, bool hasGoods)
    {
        if (rev <= 0 || rev <= revision || double.IsNaN(now) || double.IsInfinity(now))
        {
            return false;
        }
        revision = rev;
        if (down)
        {
            return false;
        }

        down = true;
        if (!eligibleGrab || !hasGoods)
        {
            armed = false;
            return false;
        }

        if (armed && now >= first && now - first <= 2.0)
        {
            armed = false;
            return true;
        }
        armed = true;
        first = now;
        return false;
    }
}

internal static class TraderLayoutRules
{
    /// <summary>
    /// Picks the fewest columns whose rows fit, each cell sx by sz: count 5 with room for 4 columns
    /// and 3 rows gives 2 by 3. If no column count fits, it still returns true with the largest
    /// grid, which holds fewer cells than count: count 10 with room for 3 by 2 gives 3 by 2.
    /// </summary>
    internal static bool Grid(int count, double width, double length, double sx, double sz,
        out int columns, out int rows)
    {
        columns = rows = 0;
        if (count <= 0 || !Positive(width) || !Positive(length) || !Positive(sx) || !Positive(sz))
        {
            return false;
        }
        int maximumColumns = (int)Math.Min(count, Math.Floor(width / sx));
        int maximumRows = (int)Math.Min(count, Math.Floor(length / sz));
        if (maximumColumns < 1 || maximumRows < 1)
        {
            return false;
        }

        for (int candidate = 1; candidate <= maximumColumns; candidate++)
        {
            int neededRows = (count - 1) / candidate + 1;
            if (neededRows <= maximumRows)
            {
                columns = candidate;
                rows = neededRows;
                return true;
            }
        }
        columns = maximumColumns;
        rows = maximumRows;
        return true;
    }

    /// <summary>
    /// NaN fails value &gt; 0, so NaN is rejected too.
    /// </summary>
    private static bool Positive(double value) => value > 0 && !double.IsInfinity(value);
}
