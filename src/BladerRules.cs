/*
 * Blade rules covering several concerns: remembered energy per owner, a stack of frames that cuts
 * force against a victim, and removal of dedicated item entries from saved data. They also handle
 * damage scaling with per-enemy guard windows, contact blocks that lapse once an enemy stops
 * touching, a throttled secondary energy cost, a yaw-driven sway amount, and expression blocking
 * around a boombox. Callers supply the time, and every stateful class exposes a Reset or Clear.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BladerEnergyCarry
    {
        private readonly Dictionary<string,float> values=
            new Dictionary<string,float>();
        internal void Clear() { values.Clear(); }
        internal void Remember(string owner,float energy)
        {
            if(string.IsNullOrEmpty(owner) || float.IsNaN(energy) ||
                float.IsInfinity(energy)) return;
            // Stored energy is clamped to 0..100; an empty owner or a non-finite value is ignored,
            // leaving any earlier value in place.
            values[owner]=Math.Max(0,Math.Min(
                100f,energy));
        }
        internal bool TryGet(string owner,out float energy)
        {
            energy=0;
            // A null owner or an unknown one returns false with energy 0.
            return owner!=null && values.TryGetValue(owner,out energy);
        }
    }

    internal sealed class BladerForceScope
    {
        internal sealed class Frame
        {
            internal object Victim;
            internal bool Reduce;
        }
        private readonly List<Frame> frames=new List<Frame>();
        internal Frame Enter(object victim,bool reduce)
        {
            Frame frame=new Frame{Victim=victim,Reduce=reduce};
            frames.Add(frame);
            return frame;
        }
        internal float Multiplier(object victim)
        {
            if(victim==null || frames.Count==0) return 1;
            // Only the most recently entered frame counts, so a nested frame for another victim
            // leaves the multiplier at 1 even if an outer frame matches.
            Frame current=frames[frames.Count-1];
            if(!current.Reduce || !ReferenceEquals(current.Victim,victim)) return 1;
            return 0.1f;
        }
        internal void Exit(Frame frame)
        {
            // Removes that specific frame wherever it sits, so scopes exited out of order do not
            // drop each other's frames.
            if(frame!=null) frames.Remove(frame);
        }
        internal void Clear()
        {
            frames.Clear();
        }
    }

    internal static class BladerPersistenceRules
    {
        internal static void Remove(Dictionary<string,int> items,
            Dictionary<string,int> batteries,List<string> takenNames,string dedicatedName)
        {
            // A null or empty name leaves all three collections untouched; the list loses only its
            // first matching entry.
            if(string.IsNullOrEmpty(dedicatedName)) return;
            items.Remove(dedicatedName);
            batteries.Remove(dedicatedName);
            takenNames.Remove(dedicatedName);
        }
    }

    internal sealed class BladerCombatRules
    {
        internal static int Damage(int damage)
        {
            if(damage<=0) return damage;
            // Adds 10% rounded to nearest, in long arithmetic capped at int.MaxValue: 7 gives
            // (770+50)/100 = 8, and 5 gives 600/100 = 6.
            return (int)Math.Min(int.MaxValue,
                (damage*110L+50L)/100L);
        }
        internal static int Reduced(int damage)
        {
            if(damage<=0) return damage;
            // Rounds a tenth upward, so any positive damage stays at least 1: 25 gives 34/10 = 3.
            return (int)(((long)damage+9)/10);
        }
        private readonly Dictionary<int,double> guardedUntil=
            new Dictionary<int,double>();
        internal void Contact(int enemy,double now)
        {
            // Each contact guards the enemy for 1 second from now, and non-finite times are
            // ignored.
            if(!double.IsNaN(now) && !double.IsInfinity(now))
            guardedUntil[enemy]=now+1d;
        }
        internal bool Protected(int enemy,double now)
        {
            double until;
            return guardedUntil.TryGetValue(enemy,out until) && now<until;
        }
        internal void Clear(){guardedUntil.Clear();}
    }

    internal sealed class BladerContactRules
    {
        private readonly Dictionary<int,double> blocked=
            new Dictionary<int,double>();
        internal void Observe(IEnumerable<int> touching,double now)
        {
            // Touching only refreshes enemies that are already blocked and never creates a block.
            foreach(int enemy in touching)
                if(blocked.ContainsKey(enemy)) blocked[enemy]=now;
            // Keys are collected first, because removing from a Dictionary while enumerating it
            // throws. An enemy unrefreshed for over 0.12 seconds is unblocked.
            List<int> expired=new List<int>();
            foreach(KeyValuePair<int,double> pair in blocked)
                if(now-pair.Value>0.12) expired.Add(pair.Key);
            foreach(int enemy in expired) blocked.Remove(enemy);
        }
        internal bool IsBlocked(int enemy)
        {
            return blocked.ContainsKey(enemy);
        }
        internal void Block(int enemy,double now)
        {
            blocked[enemy]=now;
        }
        internal void Reset()
        {
            blocked.Clear();
        }
    }

    internal sealed class BladerEnergyRules
    {
        private double nextSecondaryCost;
        internal static float HalfCost(float vanilla)
        {
            return vanilla<=0 ? vanilla : vanilla*0.5f;
        }
        internal bool TrySecondaryCost(double now,float reducedCost,out float cost)
        {
            cost=0;
            // Charges at most once every 0.1 seconds, with the epsilon admitting the exact
            // boundary. A non-positive cost neither charges nor moves the timer.
            if(reducedCost<=0 || now+0.0000001<nextSecondaryCost) return false;
            nextSecondaryCost=now+0.1;
            cost=reducedCost;
            return true;
        }
        internal void Reset(){nextSecondaryCost=0;}
    }

    internal sealed class BladerSway
    {
        private bool sampled;
        private double previousYaw;
        private double previousTime;
        private int side;
        private double amount;
        internal double Sample(double yaw,double now,double maximum)
        {
            if(!Finite(yaw) || !Finite(now) || !Finite(maximum))
            {
                sampled=false;return amount;
            }
            maximum=Math.Max(0,maximum);
            double elapsed=now-previousTime;
            // On the first sample, after a gap over 0.25 seconds, or when the clock runs
            // backwards, only the baseline is reset. The amount is merely reclamped to the new
            // maximum.
            if(!sampled || elapsed>0.25||
                elapsed<0)
            {
                sampled=true;previousYaw=yaw;previousTime=now;
                amount=Math.Max(-maximum,Math.Min(maximum,amount));
                return amount;
            }
            if(elapsed<0.000001) return amount;
            // Wraps the change into -180..180, so going from 359 to 1 counts as +2 degrees, not
            // -358.
            double delta=(yaw-previousYaw)%360d;
            if(delta>180d) delta-=360d;if(delta<-180d) delta+=360d;
            previousYaw=yaw;previousTime=now;
            double rate=delta/elapsed;
            // Turning at 4 degrees per second or faster sets the side opposite to the turn; slower
            // turns keep the previous side.
            if(Math.Abs(rate)>=4d)
                side=rate>0?-1:1;
            double target=side*maximum;
            // Eases toward the target with a 0.08-second time constant: after 0.08 seconds about
            // 63% of the gap is covered.
            amount+=(target-amount)*(1-Math.Exp(-elapsed/
                0.08));
            amount=Math.Max(-maximum,Math.Min(maximum,amount));
            return amount;
        }
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        internal void Reset(){sampled=false;side=0;amount=previousYaw=previousTime=0;}
    }

    internal sealed class BladerExpressionRules
    {
        private bool blocked;
        private double openSince=double.NaN;
        internal bool Observe(bool holdingBoombox,bool closed,double now)
        {
            // Holding the boombox sets the block. After release, it lifts only once closed has
            // read false for 0.25 seconds running, and any closed reading restarts that wait.
            if(holdingBoombox) {blocked=true;openSince=double.NaN;return false;}
            if(!blocked) return true;
            if(closed) {openSince=double.NaN;return false;}
            if(double.IsNaN(openSince)) openSince=now;
            if(now-openSince<0.25) return false;
            blocked=false;openSince=double.NaN;
            return true;
        }
        internal void Reset(){blocked=false;openSince=double.NaN;}
    }
}
