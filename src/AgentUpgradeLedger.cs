/*
 * Tracks how many levels of one player's upgrade have been taken out of a shared level dictionary,
 * so the full purchased count can be put back or saved. Current reads the dictionary entry,
 * clamped at zero. Hidden counts the removed levels, and Purchased adds the two, capped at
 * int.MaxValue. Callers pass the level they read before changing the dictionary to RecordRemoved
 * or RecordRestored, and the difference updates Hidden.
 */
using System;
using System.Collections.Generic;
namespace GuestMedic
{
    internal sealed class AgentUpgradeLedger
    {
        internal readonly string Player; internal readonly string Upgrade; internal readonly string Stat; internal readonly Dictionary<string,int> Values;
        internal string Kind=>Upgrade;
        internal int Hidden{get;private set;}
        internal int Current{get{int v;return Values.TryGetValue(Player,out v)?Math.Max(0,v):0;}}
        internal int Purchased=>(int)Math.Min(int.MaxValue,(long)Current+Hidden);
        internal AgentUpgradeLedger(string player,string upgrade,Dictionary<string,int> values){Player=player;Upgrade=upgrade;Stat="playerUpgrade"+upgrade;Values=values;}
        /// <summary>
        /// For example, a level read before the change of 3 and a Current of 1 now records 2 hidden
        /// levels. A rise in the value records nothing.
        /// </summary>
        internal int RecordRemoved(int before)
        {
            int removed=Math.Max(0,before-Current);
            Hidden=(int)Math.Min(int.MaxValue,(long)Hidden+removed);
            return removed;
        }
        internal int RecordRestored(int before)
        {
            // Only levels that were hidden can be counted as restored. With 2 hidden, a level of 1
            // before and 4 now, the result is 2 and Hidden drops to 0.
            int restored=Math.Min(Hidden,Math.Max(0,Current-before));
            Hidden-=restored;
            return restored;
        }
        internal void RestoreDictionaryOnly()
        {
            if(Hidden==0)return;
            // Purchased is read before Hidden is cleared, because it depends on Hidden.
            Values[Player]=Purchased;
            Hidden=0;
        }
        internal void SetHiddenForTemporaryOverlay(int value)
        {
            if(value<0)throw new ArgumentOutOfRangeException(nameof(value));
            Hidden=value;
        }
        internal Dictionary<string,int> ForSave()=>ForSave(Values);
        internal Dictionary<string,int> ForSave(Dictionary<string,int> previous)
        {
            // The copy keeps the comparer of previous and leaves previous unchanged. The player's
            // entry is taken from Purchased, which reads Values, not previous.
            Dictionary<string,int> clean=new Dictionary<string,int>(previous,previous.Comparer);
            if(Hidden>0)clean[Player]=Purchased;
            return clean;
        }
    }
}
