/*
 * Timing and bookkeeping helpers for the blade: a recall request armed by a closing edge, a
 * delayed scale-in appearance, per-swing hit deduplication with per-enemy cooldowns, a temporary
 * stun override on a HurtCollider, and a bounded time-stamped history queue. Each class keeps its
 * own state and is driven by callers passing the current time.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BladerRecallRules
    {
        private bool closedPreviously;
        private bool pending;
        private double expiresAt;

        /// <summary>
        /// A request is armed only on the change from open to closed while allowed, and it stays
        /// valid for 3 seconds; any call with allowed false drops it.
        /// </summary>
        internal void Observe(bool closed,bool allowed,double now)
        {
            if(!allowed) pending=false;
            else if(closed && !closedPreviously)
            {
                pending=true;expiresAt=now+3d;
            }
            closedPreviously=closed;
        }

        /// <summary>
        /// A request held or past its expiry is discarded; when merely not ready it stays pending
        /// for a later call; otherwise it is consumed exactly once.
        /// </summary>
        internal bool Take(bool ready,bool alreadyHeld,double now)
        {
            if(!pending) return false;
            if(alreadyHeld || now>expiresAt) {pending=false;return false;}
            if(!ready) return false;
            pending=false;return true;
        }

        internal void Reset()
        {
            closedPreviously=false;pending=false;
        }
    }

    internal sealed class BladerAppearance
    {
        internal const float InitialScale=0.01f;
        internal const double Delay=0.2;
        internal const double Duration=0.2;
        internal const double SpawnWarmup=0.6;
        private readonly double createdAt;
        private readonly double warmUntil;
        private double startedAt=double.NaN;

        internal BladerAppearance(double now,double warmUntil=0)
        {
            createdAt=now;
            this.warmUntil=warmUntil;
        }

        internal bool TryStart(double now,bool initialized)
        {
            // The small epsilon lets a call at exactly Delay after creation pass despite rounding,
            // and startedAt being set means TryStart succeeds at most once.
            if(!initialized || now<warmUntil || !double.IsNaN(startedAt) ||
                now-createdAt+0.0000001<Delay) return false;
            startedAt=now;return true;
        }

        internal float Blend(double now)
        {
            if(double.IsNaN(startedAt)) return 0;
            double fraction=Math.Max(0,Math.Min(1,(now-startedAt)/Duration));
            // Smoothstep easing: a fraction of 0.5 gives 0.5, and 0.25 gives 0.0625*2.5 = 0.15625;
            // before the start it stays 0.
            return (float)(fraction*fraction*(3-2*fraction));
        }

        internal bool CanAttack(double now)
        {
            // Attacks open 0.25 seconds after the appearance starts, just after the 0.2-second
            // blend has finished.
            return !double.IsNaN(startedAt) &&
                now-startedAt+0.0000001>=0.25;
        }
    }

    internal sealed class BladerHitRules
    {
        private readonly Dictionary<int,double> cooldowns=new Dictionary<int,double>();
        private readonly HashSet<int> hitThisSwing=new HashSet<int>();
        private long currentSwing;

        internal bool TryHit(long swing,int enemy,double now,double cooldown)
        {
            // Swing ids must be positive and non-decreasing, so a call carrying an older swing is
            // rejected outright.
            if(swing<=0 || double.IsNaN(now) || double.IsInfinity(now) ||
                swing<currentSwing) return false;
            if(swing>currentSwing)
            {
                currentSwing=swing;hitThisSwing.Clear();
            }

            double expiresAt;
            // An enemy is hit at most once per swing and, even in a new swing, not again until its
            // cooldown has passed.
            if(hitThisSwing.Contains(enemy) ||
                (cooldowns.TryGetValue(enemy,out expiresAt) && now<expiresAt))
                return false;
            hitThisSwing.Add(enemy);
            // A negative cooldown is treated as zero.
            cooldowns[enemy]=now+Math.Max(0,cooldown);
            return true;
        }

        internal void Reset()
        {
            currentSwing=0;hitThisSwing.Clear();cooldowns.Clear();
        }
    }

    internal sealed class BladerSwordStunOverride
    {
        private readonly bool enabled;
        private readonly float duration;
        private readonly EnemyType type;

        internal BladerSwordStunOverride(
            HurtCollider collider,EnemyType target,bool doubleSword=false)
        {
            // The collider's original settings are captured first so Restore can put them back
            // after the hit.
            enabled=collider.enemyStun;
            duration=collider.enemyStunTime;
            type=collider.enemyStunType;

            EnemyType maximum=doubleSword ?
                EnemyType.Heavy :
                EnemyType.VeryHeavy;
            // With two swords, targets above Heavy in the enum order lose stun entirely. Targets
            // from Medium up to the maximum get a 1-second stun typed as the maximum. Lighter
            // targets keep the collider's own settings.
            if(doubleSword && target>maximum)
            {
                collider.enemyStun=false;
                return;
            }
            if(target>=EnemyType.Medium && target<=maximum)
            {
                collider.enemyStun=true;
                collider.enemyStunTime=1f;
                collider.enemyStunType=maximum;
            }
        }

        internal void Restore(HurtCollider collider)
        {
            collider.enemyStun=enabled;
            collider.enemyStunTime=duration;
            collider.enemyStunType=type;
        }
    }

    internal sealed class BladerHistory<T>
    {
        private readonly Queue<Tuple<double,T>> samples=
            new Queue<Tuple<double,T>>();

        internal int Count { get { return samples.Count; } }

        internal void Add(double time,T value)
        {
            samples.Enqueue(Tuple.Create(time,value));
            while(samples.Count>64) samples.Dequeue();
        }

        internal bool Take(double cutoff,out T value)
        {
            // One sample per call, and only the oldest, when its time is at or before the cutoff;
            // a newer head blocks all later samples.
            if(samples.Count>0 && samples.Peek().Item1<=cutoff)
            {
                value=samples.Dequeue().Item2;
                return true;
            }
            value=default(T);
            return false;
        }

        internal void Clear()
        {
            samples.Clear();
        }
    }
}
