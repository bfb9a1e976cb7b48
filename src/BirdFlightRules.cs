/*
 * Limits time in the air. The first forward input while airborne and eligible starts a deadline,
 * and Step returns true until that deadline passes. Standing on the ground for 0.15 seconds clears
 * the deadline so a new flight can start.
 */
using System;
namespace GuestMedic
{
    internal sealed class BirdFlightRules
    {
        double deadline=double.NaN,groundedSince=double.NaN;
        internal static bool IsGrounded(bool tumbling,bool avatarGrounded)=>!tumbling && avatarGrounded;
        internal double Remaining(double now){return double.IsNaN(deadline)?0:Math.Max(0,deadline-now);}
        internal void Reset(){deadline=groundedSince=double.NaN;}
        internal bool Step(double now,bool grounded,bool eligible,bool forward,double seconds)
        {
            if(double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds<=0)return false;
            if(grounded)
            {
                if(double.IsNaN(groundedSince))groundedSince=now;
                // Short touches on the ground do not reset the flight. The deadline is cleared
                // only after 0.15 seconds of continuous ground contact.
                if(now-groundedSince>=.15)deadline=double.NaN;
                return false;
            }
            groundedSince=double.NaN;
            if(!eligible)return false;
            // Without a running deadline, flight starts only when forward is pressed. A deadline
            // already running keeps counting even while eligible is false.
            if(double.IsNaN(deadline))
            {
                if(!forward)return false;
                deadline=now+seconds;
            }
            return now<deadline;
        }
    }
}
