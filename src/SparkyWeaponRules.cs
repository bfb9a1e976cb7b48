using System;
using System.Linq;

namespace GuestMedic;

internal static class SparkyWeaponRules
{
    /// <summary>
    /// Any of the names, with case, spaces, '-' and '_' ignored, containing "boltzap".
    /// </summary>
    internal static bool IsBoltZap(string[] names) =>
        names != null && names.Any(n => n != null &&
            new string(n.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()).Contains("boltzap"));

    /// <summary>
    /// A burst fits its five shots into one native firing interval: 0.5 gives 0.1.
    /// </summary>
    internal static float Interval(float original) => original / SparkyBurst.Shots;

    /// <summary>
    /// A burst shot costs a fifth of the native bar removal. Example: 1 bar of 10 costs 2 energy.
    /// </summary>
    internal static float BarCost(int bars, int batteryBars) =>
        bars <= 0 || batteryBars <= 0 ? 0f : bars * 100f / batteryBars / SparkyBurst.Shots;
}
