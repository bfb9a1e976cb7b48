/*
 * Holds several rule sets: counting a player's inventory slots for an item id to gate abilities,
 * and classifying enemies and pacing radar callouts by distance and bearing. It also sends
 * callouts through chat with optional Japanese text. A ledger hides and restores purchased upgrade
 * levels while saves keep the full value, and an assassination helper delays early attempts and
 * scales damage. For radar, Due limits work to once per second, then NotifyEnemies updates
 * per-enemy zone sets and returns at most one message, using the English strings Translate
 * recognises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GuestMedic
{
    internal static class AgentInventoryRules
    {
        private static bool Occupied(
            IDictionary<string, int> slots,
            string id,
            out int hash)
        {
            hash = -1;
            // A slot counts only when the id is present and its hash is not -1.
            return slots.TryGetValue(id, out hash) && hash != -1;
        }

        internal static int CarriedCount(
            string id,
            IDictionary<string, int> first,
            IDictionary<string, int> second,
            IDictionary<string, int> third,
            bool holdsInventoryItem,
            int? heldHash,
            bool heldStoredByThisPlayer)
        {
            // -1 marks invalid input, which AbilitiesAllowed treats as not allowed.
            if (string.IsNullOrEmpty(id) || first == null || second == null || third == null) return -1;
            bool firstUsed=Occupied(first,id,out int firstHash);
            bool secondUsed=Occupied(second,id,out int secondHash);
            bool thirdUsed=Occupied(third,id,out int thirdHash);
            int count=(firstUsed?1:0)+(secondUsed?1:0)+(thirdUsed?1:0);
            // The held item is added separately unless this player stored it in one of the three
            // slots, which avoids counting it twice. Example: two slots used plus holding an
            // unrelated item gives 3.
            bool held=holdsInventoryItem && heldStoredByThisPlayer && heldHash.HasValue &&
                (firstUsed && firstHash==heldHash.Value ||
                secondUsed && secondHash==heldHash.Value ||
                thirdUsed && thirdHash==heldHash.Value);
            if(holdsInventoryItem && !held) count++;
            return count;
        }

        internal static bool AbilitiesAllowed(int carriedCount)
        {
            // Allowed only for counts 0 to 2.
            return carriedCount >= 0 && carriedCount < 3;
        }
    }
}

namespace GuestMedic
{
    internal static class AgentRadarGroup
    {
        internal static AgentRadarRules.GroupKind GetKind(Enemy enemy)
        {
            if (!enemy) return AgentRadarRules.GroupKind.None;
            // Gnome is checked first, so an enemy with both components is classed as Gnome.
            if (enemy.GetComponent<EnemyGnome>()) return AgentRadarRules.GroupKind.Gnome;
            if (enemy.GetComponent<EnemyBang>()) return AgentRadarRules.GroupKind.Banger;
            return AgentRadarRules.GroupKind.None;
        }
    }

    internal sealed class AgentRadarRules
    {
        /// <summary>
        /// Group peers must lie within 5 units of the announced enemy.
        /// </summary>
        private const double GroupRadiusSquared=25d;
        internal enum GroupKind { None, Gnome, Banger }
        internal readonly struct Sample
        {
            internal readonly int Id;
            internal readonly double DistanceSquared;
            internal readonly double Angle;
            internal readonly GroupKind Group;
            internal readonly double X;
            internal readonly double Y;
            internal readonly double Z;
            internal Sample(int id,double distanceSquared,double angle)
                : this(id,distanceSquared,angle,GroupKind.None,0d,0d,0d) { }
            internal Sample(int id,double distanceSquared,double angle,
                GroupKind group,double x,double y,double z)
            {
                Id=id;DistanceSquared=distanceSquared;Angle=angle;Group=group;
                X=x;Y=y;Z=z;
            }
        }
        private double next=double.NaN;
        private double last=double.NaN;
        private readonly HashSet<int> inside=new HashSet<int>();
        private readonly HashSet<int> pending=new HashSet<int>();
        /// <summary>
        /// The outer ring, within 25 units, and the inner ring, within 15 units, each keep an
        /// inside set and a pending-notice set. Both cooldown maps are keyed by enemy id.
        /// </summary>
        private readonly HashSet<int> insideOuter=new HashSet<int>();
        private readonly HashSet<int> pendingNearby=new HashSet<int>();
        private readonly Dictionary<int,double> noticeBlockedUntil=new Dictionary<int,double>();
        private readonly Dictionary<int,double> nearbyBlockedUntil=
            new Dictionary<int,double>();
        internal void Reset()
        {
            next=last=double.NaN;
            insideOuter.Clear();pendingNearby.Clear();
            inside.Clear();pending.Clear();
            noticeBlockedUntil.Clear();nearbyBlockedUntil.Clear();
        }
        internal bool Due(double now)
        {
            if(double.IsNaN(now) || double.IsInfinity(now))
            {
                Reset();
                return false;
            }
            // The first call, or a clock that ran backwards, resets all state and schedules the
            // first tick one second later.
            if(double.IsNaN(next) || now<last)
            {
                Reset();last=now;next=now+1d;return false;
            }
            last=now;
            if(now<next) return false;
            // The next tick is counted from now, not from the old next, so a late call never
            // triggers catch-up ticks.
            next=now+1d;
            return true;
        }
        internal string Notify(double distanceSquared,double signedAngle,double now,bool canSpeak)
        {
            Sample observed=new Sample(0,distanceSquared,signedAngle);
            return NotifyEnemies(new[]{observed},now,canSpeak);
        }
        internal string NotifyEnemies(IEnumerable<Sample> observations,double now,
            bool canSpeak)
        {
            int? enemyId;
            return NotifyEnemies(observations,now,canSpeak,out enemyId);
        }
        internal string NotifyEnemies(IEnumerable<Sample> observations,double now,
            bool canSpeak,out int? enemyId)
        {
            enemyId=null;
            // Samples with NaN, infinite or negative distance are dropped first, so such an enemy
            // counts as gone and loses all its state.
            Sample[] valid=observations.Where(s=>
                !double.IsNaN(s.DistanceSquared) && !double.IsInfinity(s.DistanceSquared) &&
                s.DistanceSquared>=0).ToArray();
            HashSet<int> live=new HashSet<int>(valid.Select(s=>s.Id));
            inside.RemoveWhere(id=>!live.Contains(id));
            pending.RemoveWhere(id=>!live.Contains(id));
            insideOuter.RemoveWhere(id=>!live.Contains(id));
            pendingNearby.RemoveWhere(id=>!live.Contains(id));
            // Cooldowns are cleared for enemies no longer present or whose time has passed.
            foreach(int id in noticeBlockedUntil.Where(pair=>!live.Contains(pair.Key) ||
                now>=pair.Value).Select(pair=>pair.Key).ToArray())
                noticeBlockedUntil.Remove(id);
            foreach(int id in nearbyBlockedUntil.Where(pair=>!live.Contains(pair.Key) ||
                now>=pair.Value).Select(pair=>pair.Key).ToArray())
                nearbyBlockedUntil.Remove(id);
            foreach(Sample sample in valid)
            {
                // Entering the outer ring arms one pending nearby notice, which is re-armed only
                // after leaving beyond 25 units.
                if(sample.DistanceSquared>625d)
                {
                    insideOuter.Remove(sample.Id);
                    pendingNearby.Remove(sample.Id);
                }
                else if(insideOuter.Add(sample.Id))
                {
                    pendingNearby.Add(sample.Id);
                }
                // The inner ring is entered at 225 (15 units) but left only at 256 (16 units), so
                // distances between keep the current state.
                if(sample.DistanceSquared>=256d)
                {
                    inside.Remove(sample.Id);
                    pending.Remove(sample.Id);
                }
                else if(sample.DistanceSquared<=225d)
                {
                    // Reaching the inner ring cancels a pending nearby notice because the
                    // directional one replaces it.
                    pendingNearby.Remove(sample.Id);
                    if(inside.Add(sample.Id)) pending.Add(sample.Id);
                }
            }
            // Zone state is updated even when speech is not allowed, so pending notices wait for a
            // later call.
            if(!canSpeak) return null;
            // The closest pending inner enemy without a cooldown wins, with ties going to the
            // lower id. Message returns null for a non-finite angle, and that enemy is then
            // skipped.
            foreach(Sample nearest in valid
                .Where(s=>s.DistanceSquared<=225d && pending.Contains(s.Id) &&
                    !noticeBlockedUntil.ContainsKey(s.Id))
                .OrderBy(s=>s.DistanceSquared).ThenBy(s=>s.Id))
            {
                string message=Message(nearest.DistanceSquared,nearest.Angle);
                if(message==null) continue;
                CompleteNotice(nearest,valid,now,true);
                enemyId=nearest.Id;
                return message;
            }
            // Only when no directional notice was given does the nearest pending outer-ring enemy
            // get the nearby message.
            foreach(Sample nearby in valid
                .Where(s=>s.DistanceSquared>225d &&
                    s.DistanceSquared<=625d && pendingNearby.Contains(s.Id) &&
                    !noticeBlockedUntil.ContainsKey(s.Id) &&
                    !nearbyBlockedUntil.ContainsKey(s.Id))
                .OrderBy(s=>s.DistanceSquared).ThenBy(s=>s.Id))
            {
                CompleteNotice(nearby,valid,now,false);
                enemyId=nearby.Id;
                return "Enemy nearby";
            }
            return null;
        }
        private void CompleteNotice(Sample announced,Sample[] samples,double now,
            bool direction)
        {
            foreach(Sample peer in samples)
            {
                // Affected enemies are the announced one plus any same-group enemies within 5
                // units of it.
                if(peer.Id!=announced.Id && !NearbyGroupPeer(announced,peer)) continue;
                pendingNearby.Remove(peer.Id);
                if(!direction)
                {
                    // A nearby notice puts only grouped enemies on cooldown; an ungrouped one just
                    // loses its pending flag.
                    if(announced.Group!=GroupKind.None &&
                        !nearbyBlockedUntil.ContainsKey(peer.Id))
                        nearbyBlockedUntil[peer.Id]=now+10d;
                    continue;
                }
                pending.Remove(peer.Id);
                // An existing cooldown is not extended.
                if(!noticeBlockedUntil.ContainsKey(peer.Id))
                    noticeBlockedUntil[peer.Id]=now+10d;
            }
        }
        private static bool NearbyGroupPeer(Sample announced,Sample peer)
        {
            // Ungrouped announcements have no peers, and NaN coordinates fail the distance test.
            if(announced.Group==GroupKind.None || peer.Group!=announced.Group) return false;
            double dx=announced.X-peer.X;
            double dy=announced.Y-peer.Y;
            double dz=announced.Z-peer.Z;
            double separation=dx*dx+dy*dy+dz*dz;
            return !double.IsNaN(separation) &&
                separation<=GroupRadiusSquared;
        }
        internal static string Message(double distanceSquared,double signedAngle)
        {
            if(double.IsNaN(distanceSquared) || distanceSquared<0 ||
                distanceSquared>625d) return null;
            if(distanceSquared>225d)
                return "Enemy nearby";
            if(double.IsNaN(signedAngle) || double.IsInfinity(signedAngle))
                return null;
            // Maps any angle into [-180,180): 190 becomes -170 and 90 stays 90.
            double normalized=((signedAngle+180d)%360d+360d)%360d-180d;
            // Within 30 degrees is ahead, 126 or more is behind, and otherwise positive angles are
            // right and negative ones left.
            if(Math.Abs(normalized)<=30d) return "Enemy ahead";
            if(Math.Abs(normalized)>=126d) return "Enemy behind";
            return normalized>0d?"Enemy right":"Enemy left";
        }
    }
}

namespace GuestMedic
{
    internal static class AgentSpeech
    {
        internal static void Send(PlayerAvatar player,string message,
            string enemyName=null)
        {
            string code=SemiFunc.LocaleGetCode();
            player.ChatMessageSend(Translate(message,code,enemyName),
                IsJapanese(code)?"ja-JP":null);
        }
        private static bool IsJapanese(string localeCode)
        {
            // Matches "ja" or any "ja-" region code, ignoring case.
            return string.Equals(localeCode,"ja",StringComparison.OrdinalIgnoreCase) ||
                (localeCode!=null && localeCode.StartsWith("ja-",
                    StringComparison.OrdinalIgnoreCase));
        }
        internal static string Translate(string message,string localeCode,
            string enemyName=null)
        {
            // Other locales, and any message not listed below, get the English text unchanged.
            if(!IsJapanese(localeCode)) return message;
            // A blank enemy name falls back to a generic placeholder word.
            string name=string.IsNullOrWhiteSpace(enemyName)?"敵":enemyName.Trim();
            switch(message)
            {
             case "Agent":return "エージェント";
             case "Enemy nearby":return "敵の反応あり";
             case "Enemy ahead":return "前方に"+name;
             case "Enemy behind":return "後方に"+name;
             case "Enemy right":return "右方向に"+name;
             case "Enemy left":return "左方向に"+name;
             default:return message;
            }
        }
    }
}

namespace GuestMedic
{
    internal sealed class AgentUpgradeLedger
    {
        internal readonly string Player;
        internal readonly string Upgrade;
        internal readonly string Stat;
        internal readonly Dictionary<string,int> Values;
        internal int Hidden { get; private set; }
        internal int Current
        {
            get
            {
                int value;
                // Negative stored values count as 0.
                return Values.TryGetValue(Player,out value) ? Math.Max(0,value) : 0;
            }
        }
        internal int Purchased
        {
            // Visible plus hidden levels, computed in long and capped at int.MaxValue.
            get { return (int)Math.Min(int.MaxValue,(long)Current+Hidden); }
        }
        internal AgentUpgradeLedger(string player,string upgrade,
            Dictionary<string,int> values)
        {
            Player=player;Upgrade=upgrade;Stat="playerUpgrade"+upgrade;
            Values=values;
        }
        internal int RecordRemoved(int before)
        {
            // The caller passes the value from before the reduction: before 5 and current 2 add 3
            // to Hidden.
            int removed=Math.Max(0,before-Current);
            Hidden=(int)Math.Min(int.MaxValue,(long)Hidden+removed);
            return removed;
        }
        internal int RecordRestored(int before)
        {
            // Returns no more than is hidden: Hidden 3, before 2, current 4 restores 2 and leaves
            // 1.
            int restored=Math.Min(Hidden,Math.Max(0,Current-before));
            Hidden-=restored;
            return restored;
        }
        internal void RestoreDictionaryOnly()
        {
            if(Hidden==0) return;
            // Writes the full purchased level back and clears Hidden; does nothing when nothing is
            // hidden.
            Values[Player]=Purchased;Hidden=0;
        }
        internal Dictionary<string,int> ForSave()
        {
            // The copy keeps the source's comparer so keys match the same way as in the live
            // dictionary.
            Dictionary<string,int> copy=new Dictionary<string,int>(Values,
                Values.Comparer);
            // The save copy carries the full purchased level while the live dictionary keeps the
            // reduced value.
            if(Hidden>0) copy[Player]=Purchased;
            return copy;
        }
    }
}

namespace GuestMedic
{
    internal sealed class AssassinRules
    {
        internal bool Delay(long pair,int nativeThreshold,double now)
        {
            Attempt attempt;
            // A pair's attempt chain restarts after a gap over 0.6 seconds or when the clock runs
            // backwards.
            if(!attempts.TryGetValue(pair,out attempt) || now<attempt.Last ||
                now-attempt.Last>0.6)
                attempts[pair]=attempt=new Attempt();
            attempt.Last=now;if(attempt.Allowed) return false;
            // With a threshold of 2, the first two calls delay and the third returns false and
            // sets Allowed. Later calls in the chain return false. A threshold below 1 acts as 1.
            if(++attempt.Count>Math.Max(1,nativeThreshold)) {attempt.Allowed=true;return false;}
            return true;
        }
        internal static bool Unaware(bool seen,bool target,bool chasing)
        {return !seen && !(target && chasing);}
        internal static int Damage(int damage,bool firearm=false,bool unaware=true)
        {
            if(damage<=0) return damage;
            // The percent is in tenths: 1.5x when unaware, 1.1x with a firearm, otherwise 1.0x,
            // rounded to nearest. Example: 7 unaware gives (105+5)/10 = 11.
            long percent=unaware?15:(firearm?11:10);
            return (int)Math.Min(int.MaxValue,(damage*percent+5)/10);
        }
        internal void Reset(){attempts.Clear();}
        private sealed class Attempt{internal double Last;internal int Count;internal bool Allowed;}
        private readonly Dictionary<long,Attempt> attempts=new Dictionary<long,Attempt>();
    }
}
