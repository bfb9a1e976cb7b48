/*
 * Holds a player's flight bonus inside a shared level dictionary, so the value without the bonus
 * can be saved. The bonus is taken off only the player's own entry, and that entry never goes
 * below zero.
 */
using System;
using System.Collections.Generic;
namespace GuestMedic
{
    internal sealed class BirdBonus
    {
        internal readonly string Player; internal readonly Dictionary<string,int> Values; internal readonly int Amount;
        internal BirdBonus(string player,Dictionary<string,int> values,int amount){Player=player;Values=values;Amount=amount;}
        internal int Current{get{int v;return Values.TryGetValue(Player,out v)?v:0;}}
        internal int WithoutBonus=>Math.Max(0,Current-Amount);
        internal Dictionary<string,int> ForSave()
        {
            Dictionary<string,int> clean=new Dictionary<string,int>(Values);
            // A player without an entry is not added, and other players' entries are copied
            // unchanged.
            if(clean.ContainsKey(Player))clean[Player]=WithoutBonus;
            return clean;
        }
        /// <summary>
        /// The bonus is the number of levels needed to reach the target from the purchased count;
        /// for example, 2 purchased with a target of 5 gives 3.
        /// </summary>
        internal static int WingsBonus(int purchased,int target)=>Math.Max(0,target-purchased);
    }
}
