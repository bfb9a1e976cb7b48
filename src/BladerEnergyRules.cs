/*
 * Keeps Blader energy values and costs. BladerEnergyCarry remembers energy per owner, clamped to
 * the range 0 to 100. BladerPersistenceRules removes one named entry from saved collections.
 * BladerEnergyRules halves costs and limits how often the secondary cost is charged.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BladerEnergyCarry
    {
        readonly Dictionary<string,float> values=new Dictionary<string,float>();
        internal void Clear()=>values.Clear();
        internal void Remember(string owner,float energy)
        {
            // Empty owners and non-finite energy are ignored, so an earlier value for that owner
            // stays.
            if(string.IsNullOrEmpty(owner) || float.IsNaN(energy) || float.IsInfinity(energy))return;
            values[owner]=Math.Max(0,Math.Min(100,energy));
        }
        internal bool TryGet(string owner,out float energy)
        {
            energy=0;
            return owner!=null && values.TryGetValue(owner,out energy);
        }
    }

    internal static class BladerPersistenceRules
    {
        internal static void Remove(Dictionary<string,int> items,Dictionary<string,int> batteries,List<string> takenNames,string dedicatedName)
        {
            if(string.IsNullOrEmpty(dedicatedName))return;
            items.Remove(dedicatedName);
            batteries.Remove(dedicatedName);
            // Removes only the first matching name from the list.
            takenNames.Remove(dedicatedName);
        }
    }

    internal sealed class BladerEnergyRules
    {
        double nextSecondaryCost;
        /// <summary>
        /// Only positive costs are halved.
        /// </summary>
        internal static float HalfCost(float vanilla)=>vanilla>0?vanilla*.5f:vanilla;
        internal bool TrySecondaryCost(double now,float reducedCost,out float cost)
        {
            cost=0;
            // A cost is charged at most once per 0.1 seconds; the epsilon lets a call exactly at
            // the boundary pass. For example, calls at 1.0, 1.05 and 1.1 charge, refuse and
            // charge.
            if(reducedCost<=0 || now+.0000001<nextSecondaryCost)return false;
            nextSecondaryCost=now+.1;
            cost=reducedCost;
            return true;
        }
        /// <summary>
        /// After a reset the next call at any time of 0 or later charges.
        /// </summary>
        internal void Reset()=>nextSecondaryCost=0;
    }
}
