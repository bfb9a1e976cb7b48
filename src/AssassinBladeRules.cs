using System;
namespace GuestMedic
{
    internal static class AssassinBladeRules
    {
        /// <summary>
        /// A backstab while energized costs three times the stock energy; a negative stock cost
        /// counts as zero.
        /// </summary>
        internal static float EnergyCost(float stockCost, bool backstab, bool energized)=>Math.Max(0f,stockCost)*(backstab && energized?3:1);
        internal static int Damage(int stockDamage,bool thrown,bool veteran,bool backstab=false,bool energized=true)
        {
            // A backstab while energized deals a fixed 1000, or 200 for a veteran. Otherwise the
            // result is half the stock damage, rounded half away from zero and at least 1; for
            // example 25 gives 13 and 1 gives 1.
            return stockDamage<=0?0:backstab && energized?(veteran?200:1000):Math.Max(1,(int)Math.Round(stockDamage*.5,MidpointRounding.AwayFromZero));
        }
    }
}
