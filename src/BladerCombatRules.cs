/*
 * Holds two pieces of combat state for the Blader. BladerForceScope keeps a stack of frames, and
 * only the newest frame decides whether force on a victim is cut to a tenth. BladerSway turns the
 * rate of yaw change into a smoothed sideways lean, capped at a given maximum.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BladerForceScope
    {
        internal sealed class Frame { internal object Victim; internal bool Reduce; }
        readonly List<Frame> frames=new List<Frame>();
        internal Frame Enter(object victim,bool reduce)
        {
            Frame f=new Frame{Victim=victim,Reduce=reduce};
            frames.Add(f);
            return f;
        }
        internal float Multiplier(object victim)
        {
            if(victim==null || frames.Count==0)return 1f;
            Frame top=frames[frames.Count-1];
            // Only the top frame counts, and the victim must be that same object reference.
            return top.Reduce && top.Victim==victim?.1f:1f;
        }
        internal void Exit(Frame frame)
        {
            // A frame can be removed from anywhere in the list, not only the top.
            if(frame!=null)frames.Remove(frame);
        }
        internal void Clear()=>frames.Clear();
    }

    internal sealed class BladerSway
    {
        bool sampled;
        double previousYaw,previousTime,amount;
        int side;
        internal double Sample(double yaw,double now,double maximum)
        {
            if(!Finite(yaw) || !Finite(now) || !Finite(maximum)) { sampled=false; return amount; }
            maximum=Math.Max(0,maximum);
            double dt=now-previousTime;
            // The first sample, a gap over 0.25 seconds or a clock moving backwards starts
            // tracking again without moving the sway. The current amount is only clamped to the
            // new maximum.
            if(!sampled || dt>.25 || dt<0)
            {
                sampled=true; previousYaw=yaw; previousTime=now;
                amount=Math.Max(-maximum,Math.Min(maximum,amount));
                return amount;
            }
            if(dt<1e-6)return amount;
            double delta=(yaw-previousYaw)%360;
            // Wraps the change into the range -180 to 180. For example, turning from 350 to 10
            // gives +20, not -340.
            if(delta>180)delta-=360; if(delta<-180)delta+=360;
            previousYaw=yaw; previousTime=now;
            double rate=delta/dt;
            // Only turn rates of 4 per second or more choose a side, and the lean goes opposite to
            // the turn. Slower turns keep the previous side.
            if(Math.Abs(rate)>=4)side=rate>0?-1:1;
            double target=side*maximum;
            // Eases toward the target with a time constant of 0.08 seconds. A step of 0.08 seconds
            // covers about 63% of the remaining gap.
            amount+=(target-amount)*(1-Math.Exp(-dt/.08));
            amount=Math.Max(-maximum,Math.Min(maximum,amount));
            return amount;
        }
        static bool Finite(double value)=>!double.IsNaN(value) && !double.IsInfinity(value);
        internal void Reset(){sampled=false;side=0;amount=0;previousYaw=previousTime=0;}
    }
}
