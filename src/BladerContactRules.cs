/*
 * Tracks which enemies are blocked and scales Blader damage. An enemy stays blocked while it keeps
 * touching and is released 0.12 seconds after the last touch. Damage formulas work in long
 * arithmetic before casting back to int. A separate per-enemy guard protects an enemy for one
 * second after each contact.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BladerContactRules
    {
        readonly Dictionary<int,double> blocked=new Dictionary<int,double>();
        internal void Observe(IEnumerable<int> touching,double now)
        {
            // Touches only refresh enemies that are already blocked; blocking itself happens only
            // through Block.
            foreach(int id in touching)if(blocked.ContainsKey(id))blocked[id]=now;
            List<int> stale=new List<int>();
            foreach(KeyValuePair<int,double> pair in blocked)if(now-pair.Value>.12)stale.Add(pair.Key);
            foreach(int id in stale)blocked.Remove(id);
        }
        internal bool IsBlocked(int enemy)=>blocked.ContainsKey(enemy);
        internal void Block(int enemy,double now)=>blocked[enemy]=now;
        internal void Reset()=>blocked.Clear();
    }

    internal sealed class BladerCombatRules
    {
        /// <summary>
        /// 120% of the damage rounded half up and capped at int.MaxValue; for example 7 gives 8.
        /// Non-positive damage passes through unchanged.
        /// </summary>
        internal static int Damage(int damage)=>damage>0?(int)Math.Min(int.MaxValue,(damage*120L+50)/100):damage;
        /// <summary>
        /// 80% of the damage with halves rounded up, but at least 1, so 1 stays 1.
        /// </summary>
        internal static int DedicatedDamage(int damage)=>damage>0?(int)Math.Max(1,(damage*80L+50)/100):damage;
        /// <summary>
        /// A tenth of the damage rounded up, so 15 gives 2.
        /// </summary>
        internal static int Reduced(int damage)=>damage>0?(int)((damage+9L)/10):damage;
        readonly Dictionary<int,double> guardedUntil=new Dictionary<int,double>();
        /// <summary>
        /// Each contact sets protection to one second after now; a contact at a NaN or infinite
        /// time is ignored.
        /// </summary>
        internal void Contact(int enemy,double now){if(!double.IsNaN(now)&&!double.IsInfinity(now))guardedUntil[enemy]=now+1;}
        internal bool Protected(int enemy,double now){double until;return guardedUntil.TryGetValue(enemy,out until) && now<until;}
        internal void Clear()=>guardedUntil.Clear();
    }
}
