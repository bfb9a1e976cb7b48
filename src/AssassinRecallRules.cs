/*
 * Turns the closed and allowed signals into two requests, each consumed once. Closing while
 * allowed arms a recall for 3 seconds. Opening again, after being closed while allowed, arms a
 * launch for 3 seconds. Holding the item or letting the window expire cancels a request. A request
 * that is not ready yet stays armed for later calls.
 */
namespace GuestMedic
{
    internal sealed class AssassinRecallRules
    {
        bool closedPreviously,allowedPreviously,pending,launchPending; double expiresAt,launchExpiresAt;
        internal void Observe(bool closed,bool allowed,double now)
        {
            // Only the closed-to-open transition arms a launch, and only if it was allowed before
            // and is still allowed now.
            if(!allowed || closed) launchPending=false; else if(closedPreviously && allowedPreviously){launchPending=true;launchExpiresAt=now+3;}
            if(!allowed || !closed) pending=false; else if(!closedPreviously){pending=true;expiresAt=now+3;}
            closedPreviously=closed;allowedPreviously=allowed;
        }
        internal bool Take(bool ready,bool alreadyHeld,double now)
        {
            if(!pending)return false;if(alreadyHeld || now>expiresAt){pending=false;return false;}
            if(!ready)return false;pending=false;return true;
        }
        internal bool TakeLaunch(bool ready,bool following,bool held,double now)
        {
            if(!launchPending)return false;if(held || now>launchExpiresAt){launchPending=false;return false;}
            // Once ready, the launch request is used up whether or not following is true, and the
            // call returns following.
            if(!ready)return false;launchPending=false;return following;
        }
        internal void Reset(){closedPreviously=allowedPreviously=pending=launchPending=false;}
    }
}
