/*
 * Chooses at most one nearby enemy per call to announce by direction, with distance hysteresis and
 * a per-enemy cooldown. Due limits calls to about once per second of the caller's clock.
 * NotifyEnemies first updates which ids are inside range and still waiting to be announced, then
 * picks the closest waiting one and builds its message. CompleteNotice then clears that enemy and
 * any close peer of the same group, and blocks them for 10 seconds. The inside, pending and
 * noticeBlockedUntil sets persist between calls, and ids absent from a call's samples are dropped
 * from all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace GuestMedic
{
    internal sealed class AgentRadarRules
    {
        internal enum GroupKind { None=0, Gnome=1, Banger=2 }
        internal readonly struct Sample
        {
            /// <summary>
            /// X, Y and Z are used only to measure the distance between group peers, not the
            /// distance to the listener.
            /// </summary>
            internal readonly int Id; internal readonly double DistanceSquared; internal readonly double Angle; internal readonly GroupKind Group; internal readonly double X,Y,Z;
            internal Sample(int id,double distanceSquared,double angle):this(id,distanceSquared,angle,GroupKind.None,0,0,0){}
            internal Sample(int id,double distanceSquared,double angle,GroupKind group,double x,double y,double z){Id=id;DistanceSquared=distanceSquared;Angle=angle;Group=group;X=x;Y=y;Z=z;}
        }
        /// <summary>
        /// Peers within 5 units of the announced enemy (5 squared is 25) are announced with it.
        /// </summary>
        const double GroupRadiusSquared=25;
        /// <summary>
        /// next is the earliest time Due fires again and last is the previous time seen, so a clock
        /// that goes backwards can be detected; NaN means not started.
        /// </summary>
        double next=double.NaN,last=double.NaN;
        readonly HashSet<int> inside=new HashSet<int>();
        /// <summary>
        /// Ids that entered range and have not been announced yet; an id leaves this set when
        /// announced, when it moves out of range or when it vanishes from the samples.
        /// </summary>
        readonly HashSet<int> pending=new HashSet<int>();
        /// <summary>
        /// Cooldown end time per id; while an entry is present the id cannot be announced, even if
        /// it leaves and re-enters range.
        /// </summary>
        readonly Dictionary<int,double> noticeBlockedUntil=new Dictionary<int,double>();
        internal void Reset(){next=last=double.NaN;inside.Clear();pending.Clear();noticeBlockedUntil.Clear();}
        /// <summary>
        /// Starting, or a clock that moved backwards, fires at once. For example now=5 returns true
        /// with next=6, 5.5 returns false and 6 returns true with next=7. A NaN or infinite clock
        /// clears all state and does not fire.
        /// </summary>
        internal bool Due(double now)
        {
            if(double.IsNaN(now) || double.IsInfinity(now)){Reset();return false;}
            if(double.IsNaN(next) || now<last){Reset();last=now;next=now+1;return true;}
            last=now;
            if(now<next)return false;
            next=now+1;return true;
        }
        internal string Notify(double distanceSquared,double signedAngle,double now,bool canSpeak)=>NotifyEnemies(new[]{new Sample(0,distanceSquared,signedAngle)},now,canSpeak);
        internal string NotifyEnemies(IEnumerable<Sample> observations,double now,bool canSpeak){int? enemyId;return NotifyEnemies(observations,now,canSpeak,out enemyId);}
        /// <summary>
        /// enemyId is set only when a message is returned; in every other case it stays null.
        /// </summary>
        internal string NotifyEnemies(IEnumerable<Sample> observations,double now,bool canSpeak,out int? enemyId)
        {
            enemyId=null;
            // Samples with NaN, infinite or negative distance are dropped and count as absent for
            // the pruning below.
            Sample[] samples=observations.Where(s=>!double.IsNaN(s.DistanceSquared) && !double.IsInfinity(s.DistanceSquared) && s.DistanceSquared>=0).ToArray();
            HashSet<int> live=new HashSet<int>(samples.Select(s=>s.Id));
            inside.RemoveWhere(id=>!live.Contains(id));
            pending.RemoveWhere(id=>!live.Contains(id));
            // Cooldowns end when now reaches their end time, or when the id is no longer present.
            foreach(int stale in noticeBlockedUntil.Where(p=>!live.Contains(p.Key) || now>=p.Value).Select(p=>p.Key).ToArray())noticeBlockedUntil.Remove(stale);
            foreach(Sample sample in samples)
            {
                // Hysteresis: an enemy enters at squared distance 225 or less (15 units) and
                // leaves at 256 or more (16 units). A sample at 240 keeps its previous state, so
                // an enemy on the edge does not flicker.
                if(sample.DistanceSquared>=256){inside.Remove(sample.Id);pending.Remove(sample.Id);}
                else if(sample.DistanceSquared<=225 && inside.Add(sample.Id))pending.Add(sample.Id);
            }
            // Membership is updated even while speech is not allowed, so an enemy that arrives
            // during silence stays pending and can be announced later if it is still in range.
            if(!canSpeak)return null;
            // The closest waiting enemy comes first, and ties go to the lower Id so the choice is
            // deterministic. When the angle makes Message return null, the next candidate is
            // tried.
            foreach(Sample candidate in samples.Where(s=>s.DistanceSquared<=225 && pending.Contains(s.Id) && !noticeBlockedUntil.ContainsKey(s.Id)).OrderBy(s=>s.DistanceSquared).ThenBy(s=>s.Id))
            {
                string message=Message(candidate.DistanceSquared,candidate.Angle);
                if(message==null)continue;
                CompleteNotice(candidate,samples,now);
                enemyId=candidate.Id;
                return message;
            }
            return null;
        }
        void CompleteNotice(Sample announced,Sample[] samples,double now)
        {
            foreach(Sample sample in samples)
            {
                if(sample.Id!=announced.Id && !NearbyGroupPeer(announced,sample))continue;
                pending.Remove(sample.Id);
                // An existing cooldown is not overwritten, so an enemy already blocked does not
                // have its cooldown extended by a peer's announcement.
                if(!noticeBlockedUntil.ContainsKey(sample.Id))noticeBlockedUntil[sample.Id]=now+10;
            }
        }
        static bool NearbyGroupPeer(Sample announced,Sample peer)
        {
            // Ungrouped enemies never pull peers along, and only samples of the same group kind
            // count as peers.
            if(announced.Group==GroupKind.None || peer.Group!=announced.Group)return false;
            double dx=announced.X-peer.X,dy=announced.Y-peer.Y,dz=announced.Z-peer.Z;
            double squared=dx*dx+dy*dy+dz*dz;
            return !double.IsNaN(squared) && squared<=GroupRadiusSquared;
        }
        internal static string Message(double distanceSquared,double signedAngle)
        {
            if(double.IsNaN(distanceSquared) || distanceSquared<0 || distanceSquared>225)return null;
            if(double.IsNaN(signedAngle) || double.IsInfinity(signedAngle))return null;
            // Wraps any finite angle into the range -180 to 180. For example 190 becomes -170 and
            // gives "Enemy behind", while 45 stays 45 and gives "Enemy right".
            double angle=((signedAngle+180)%360+360)%360-180;
            // Angles within 30 degrees of straight ahead are ahead and angles 126 degrees or more
            // away are behind; the sign picks right or left for everything in between.
            if(Math.Abs(angle)<=30)return "Enemy ahead";
            if(Math.Abs(angle)>=126)return "Enemy behind";
            return angle>0?"Enemy right":"Enemy left";
        }
    }
}
