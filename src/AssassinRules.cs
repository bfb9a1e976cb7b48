/*
 * Decides whether to hold back an effect for a pair, and scales damage by whether the target was
 * unaware.
 */
using System;
using System.Collections.Generic;
namespace GuestMedic
{
    internal sealed class AssassinRules
    {
        sealed class Attempt { internal double Last; internal int Count; internal bool Allowed; }
        readonly Dictionary<long, Attempt> attempts = new Dictionary<long, Attempt>();
        internal bool Delay(long pair, int nativeThreshold, double now, bool restarted = false)
        {
            // A pair's count restarts when the caller says so, when the clock moves backwards, or
            // when more than 0.6 seconds pass between calls.
            Attempt a; if(!attempts.TryGetValue(pair,out a) || restarted || now<a.Last || now-a.Last>.6)attempts[pair]=a=new Attempt();
            a.Last=now; if(a.Allowed)return false;
            // Delay returns true until the count exceeds twice the native threshold (at least 1
            // counts). After that it returns false until the count restarts. For example, with a
            // threshold of 3, calls 1 to 6 return true and call 7 returns false.
            int count; checked { count=++a.Count; } if(count>Math.Min(int.MaxValue-1L,2L*Math.Max(1,nativeThreshold))){a.Allowed=true;return false;}
            return true;
        }
        /// <summary>
        /// The target counts as unaware when it has not seen the attacker and is not both targeting
        /// and chasing.
        /// </summary>
        internal static bool Unaware(bool seen,bool target,bool chasing)=>!seen && !(target && chasing);
        internal static int Damage(int damage,bool firearm=false,bool unaware=true)
        {
            // Non-positive damage passes through unchanged. Otherwise it is multiplied by 15/10
            // when unaware and 10/10 when not, with halves rounded up; for example 7 unaware gives
            // (105+5)/10 = 11.
            if(damage<=0)return damage; long percent=unaware?(firearm?15L:15L):(firearm?10L:10L);
            return (int)Math.Min(int.MaxValue,(damage*percent+5)/10);
        }
        internal void Reset() { attempts.Clear(); }
    }
}
