/*
 * Grants charges for walking and finds a free spot in front of the hand to place an item.
 * BatteryMovementRules builds up walking time, where sprinting counts double, and returns a charge
 * for each 4 seconds. It also reports the time left until the next charge in English or Japanese.
 * BatteryPlacementRules moves a point along the facing direction until it lies outside every body
 * box, each box widened by a clearance.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic
{
    internal sealed class BatteryMovementRules
    {
        internal const double WalkingSeconds=4;
        internal double Progress{get;private set;}
        internal void Reset()=>Progress=0;
        internal int Advance(double delta,bool walking,bool sprinting,bool eligible)
        {
            // Frames longer than 0.5 seconds, or with invalid or non-positive length, add nothing
            // at all; they are not capped.
            if(!eligible || !walking || double.IsNaN(delta) || double.IsInfinity(delta) || delta<=0 || delta>.5)return 0;
            Progress+=delta*(sprinting?2:1);
            // The tiny epsilon keeps floating drift from dropping a charge at exactly 4 seconds.
            // For example, progress of 3.9 plus a 0.15-second sprint frame (0.3) gives 4.2, which
            // yields 1 charge and leaves 0.2.
            int charges=(int)Math.Floor((Progress+.0000001)/WalkingSeconds);
            Progress=Math.Max(0,Progress-charges*WalkingSeconds);
            return charges;
        }
        internal static bool Walking(bool grounded,bool tumbling,double inputSquared,double speedSquared)
        {
            // Requires input magnitude above 0.01 and speed above 0.05, since the thresholds are
            // compared as squares.
            return grounded && !tumbling && inputSquared>1e-4 && !double.IsInfinity(inputSquared) && speedSquared>.0025 && !double.IsInfinity(speedSquared);
        }

        internal static bool CanCharge(float energy)
        {
            // Charging is allowed only for finite energy of at least 0 and below 100.
            return !float.IsNaN(energy) && !float.IsInfinity(energy) && energy>=0 && energy<100;
        }
        internal static float Amount(bool rechargeItem,bool weapon=false){return rechargeItem?2:(weapon?.5f:1);}
        /// <summary>
        /// At most one level is ever hidden: with 3 current and 0 hidden this gives 1, and with 1
        /// already hidden it gives 0.
        /// </summary>
        internal static int LevelsToHide(int current,int hidden){return Math.Min(Math.Max(0,current),Math.Max(0,1-hidden));}
        internal string Status(bool japanese)
        {
            double remaining=Math.Max(0,WalkingSeconds-Progress);
            // Remaining time is rounded up to a tenth, and sprint time is half of it. For example,
            // 2.34 seconds left shows 2.4 s walking and 1.2 s sprinting.
            string walk=(Math.Ceiling(remaining*10-.0000001)/10).ToString("0.#",CultureInfo.InvariantCulture);
            string run=(Math.Ceiling(remaining*5-.0000001)/10).ToString("0.#",CultureInfo.InvariantCulture);
            return japanese?("次の充電まで歩き"+walk+"秒、走り"+run+"秒"):("Next charge: "+walk+" s walking or "+run+" s sprinting");
        }
    }

    internal static class BatteryPlacementRules
    {
        internal const float Clearance=.5f;
        internal const float HandOffset=.35f;
        static bool Finite(Vector3 p)=>!float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);
        internal static void AddFinite(List<Bounds> result,Bounds bounds)
        {
            // Boxes with non-finite values or zero size are left out.
            if(Finite(bounds.center) && Finite(bounds.extents) && bounds.extents.sqrMagnitude>0)result.Add(bounds);
        }
        internal static Vector3 InFrontOfHand(Vector3 hand,Vector3 forward,List<Bounds> bodies)
        {
            if(!Finite(hand) || !Finite(forward) || forward.sqrMagnitude<.000001f)throw new ArgumentException("Invalid Battery hand position/direction.");
            forward=forward.normalized;
            float distance=HandOffset;
            Vector3 point=hand+forward*distance;
            // One pass can push the point into another box, so passes repeat until nothing moves,
            // up to one more pass than there are boxes.
            for(int pass=0;pass<=bodies.Count;pass++)
            {
                bool moved=false;
                foreach(Bounds b in bodies)
                {
                    if(!Finite(b.min) || !Finite(b.max))continue;
                    Vector3 min=b.min-Vector3.one*Clearance,max=b.max+Vector3.one*Clearance;
                    if(point.x<min.x || point.x>max.x || point.z<min.z || point.z>max.z || point.y<min.y || point.y>max.y)continue;
                    float leave=float.PositiveInfinity;
                    // leave is the shortest step along forward that reaches a face of the widened
                    // box; axes the direction barely moves along are skipped.
                    for(int i=0;i<3;i++)
                    {
                        float d=forward[i];
                        if(d>.000001f)leave=Mathf.Min(leave,(max[i]-point[i])/d);
                        else if(d<-.000001f)leave=Mathf.Min(leave,(min[i]-point[i])/d);
                    }
                    // A 0.01 margin places the point just past the face. For example, with the
                    // hand at the origin, forward +x and a box spanning x 0 to 1 widened to -0.5
                    // to 1.5, the point moves from 0.35 to 1.51.
                    distance+=leave+.01f;
                    point=hand+forward*distance;
                    moved=true;
                }
                if(!moved)break;
            }
            if(!Finite(point))throw new ArgumentException("Invalid Battery source bounds.");
            return point;
        }
    }
}
