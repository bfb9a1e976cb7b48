/*
 * Times a thrown blade's flight. Release after being held, or a call to BeginThrow, starts a
 * 3-second expiry, and holding the blade again cancels it. Observe returns true only on the frame
 * the blade changes from held to not held.
 */
namespace GuestMedic
{
    internal sealed class AssassinBladeFlightRules
    {
        internal const float Speed=15f;
        bool heldPreviously; double expiresAt=double.PositiveInfinity;
        internal bool Observe(bool held,double now)
        {
            bool released=heldPreviously && !held;
            if(held)expiresAt=double.PositiveInfinity; else if(released)expiresAt=now+3;
            heldPreviously=held;
            return released;
        }
        internal bool Expired(double now)=>now>=expiresAt;
        internal void BeginThrow(double now){heldPreviously=false;expiresAt=now+3;}
        internal void Reset(){heldPreviously=false;expiresAt=double.PositiveInfinity;}
    }
}
