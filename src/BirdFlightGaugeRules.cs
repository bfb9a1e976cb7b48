/*
 * Converts a flight duration into the number of gauge levels it needs, and never returns fewer
 * than the configured minimum or 1.
 */
using System;
namespace GuestMedic
{
    internal static class BirdFlightGaugeRules
    {
        internal static int RequiredLevels(double seconds,int configuredMinimum)
        {
            if(double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds<=0)seconds=15;
            // Uses four levels per second after the first; invalid durations become 15 seconds,
            // which gives ceil(14*4) = 56.
            int energyLevels=(int)Math.Min(2147483647.0,Math.Max(0,Math.Ceiling((seconds-1)*4)));
            return Math.Max(Math.Max(1,configuredMinimum),energyLevels);
        }
    }
}
