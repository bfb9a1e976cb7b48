/*
 * Computes a drag acceleration that slows a flying bird. It damps the whole velocity when there is
 * no input, and otherwise damps only the part not moving along the input direction. The result is
 * capped at 4.68.
 */
using System;
using UnityEngine;
namespace GuestMedic
{
    internal static class BirdInertiaRules
    {
        internal const float CoastRate=1.17f;
        internal const float TurnRate=.936f;
        internal const float MaximumAcceleration=4.68f;
        internal static Vector3 Acceleration(Vector3 velocity,Vector3 inputDirection,float step)
        {
            // Invalid values, or steps longer than 0.5 seconds, give no acceleration at all.
            if(!Finite(velocity) || !Finite(inputDirection) || !Finite(step) || step<=0 || step>.5f)return Vector3.zero;
            float input=inputDirection.sqrMagnitude;
            if(!Finite(input) || !Finite(velocity.sqrMagnitude))return Vector3.zero;
            Vector3 lost=velocity; float rate=CoastRate;
            if(input>=.0001f)
            {
                Vector3 direction=inputDirection.normalized;
                // Velocity along the input direction is kept, so only sideways or backward motion
                // decays while steering.
                lost-=direction*Mathf.Max(0,Vector3.Dot(velocity,direction));
                // The turn damping grows with input strength, reaching its full 0.936 at an input
                // magnitude of 1.
                rate=TurnRate*Mathf.Min(1,(float)Math.Sqrt(input));
            }
            // Convert the exact fixed-step exponential integral back into a signed
            // constant acceleration.
            float pre=(float)((1-Math.Exp(-rate*step))/step);
            return Vector3.ClampMagnitude(lost*-pre,MaximumAcceleration);
        }
        static bool Finite(float value){return !float.IsNaN(value) && !float.IsInfinity(value);}
        static bool Finite(Vector3 value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z);}
    }
}
