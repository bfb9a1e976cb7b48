/*
 * Meters one selected medic's healing and single revival for each session and map. Every grant
 * goes through Allowed, which needs a session, a map and a matching Selected id. Each session or
 * map change wipes usage, the revival cooldown and the heal channel, and bumps an epoch.
 * HealingTick paces repeated calls for one avatar into two-second ticks, ReserveHealing books each
 * tick's amount against the pool, and RefillHealing resets a drained pool. TryRevive books the
 * revival before running the caller's action. TickRevival returns the revival after the cooldown
 * and raises a notice, which ReserveRevivalNotice consumes once.
 */
using System;

namespace GuestMedic
{
    // Healing and revival allowances for the selected medic. Each tick restores
    // up to five health, capped by the remaining capacity and the missing health.
    internal sealed class GrantRules
    {
        internal const int HealPerTick = 5;
        internal const double TickSeconds = 2d;
        internal const double ReviveCooldownSeconds = 600d;
        /// <summary>
        /// Defaults to 100 and is changed only through Configure, which clamps it to 0..100000.
        /// </summary>
        internal int HealingLimit { get; private set; } = 100;
        internal int ReviveLimit { get { return 1; } }
        internal double ReviveReadyAt { get; private set; }
        internal bool ReviveNoticePending { get; private set; }

        /// <summary>
        /// Set for the duration of a TryRevive action. It blocks a nested revive and keeps
        /// TickRevival from replenishing mid-action.
        /// </summary>
        bool reviving;
        /// <summary>
        /// Session and map are compared by reference only. channelOwner is the avatar whose heal
        /// timing is being tracked.
        /// </summary>
        object session, map, channelOwner;
        double nextTick, lastTime;
        /// <summary>
        /// Changes on every session or map switch. TryRevive compares it before and after the
        /// action to detect a reset that happened meanwhile.
        /// </summary>
        long epoch;
        internal string Selected { get; private set; }
        internal int HealingUsed { get; private set; }
        internal int HealingRemaining { get { return Math.Max(0, HealingLimit - HealingUsed); } }
        internal int RevivesUsed { get; private set; }
        internal int RevivesRemaining { get { return Math.Max(0, ReviveLimit - RevivesUsed); } }

        internal void Configure(int healingLimit)
        {
            HealingLimit = Math.Max(0, Math.Min(100000, healingLimit));
            // A limit that leaves nothing remaining also stops any heal channel in progress.
            if (HealingRemaining == 0) ResetChannel();
        }

        internal static int ExpressionForDigit(int digit)
        {
            // Maps 0 to 6 and 5..9 to 1..5; every other digit gives -1. For example, 7 gives 3.
            if (digit == 0) return 6;
            if (digit < 5 || digit > 9) return -1;
            return digit - 4;
        }

        internal void SetSession(object value)
        {
            // Setting the same session again keeps usage. A new one also clears the map, so SetMap
            // must be called again before anything is Allowed.
            if (value == session) return;
            session = value; map = null;
            Selected = null;
            HealingUsed = 0; ResetRevival(); ResetChannel(); epoch++;
        }

        // Return whether the caller must forget per-map object observations.
        internal bool SetMap(object value)
        {
            // A map change is ignored until a session exists. Repeating the current map returns
            // false, so observations are not cleared twice.
            if (session == null || value == null || value == map) return false;
            map = value;
            HealingUsed = 0;
            ResetRevival(); ResetChannel(); epoch++;
            return true;
        }

        /// <summary>
        /// An empty id clears the selection. Any selection change restarts the heal channel.
        /// </summary>
        internal void Select(string id) { Selected = string.IsNullOrEmpty(id) ? null : id; ResetChannel(); }
        bool Allowed(string id) { return session != null && map != null && Selected != null && id == Selected; }

        internal void ResetChannel() { channelOwner = null; nextTick = lastTime = 0d; }

        /// <summary>
        /// Returns true only once per two seconds of uninterrupted calls for the same avatar. The
        /// first call just arms the channel. Example: calls at 10 (armed, due 12), 11 (false), 12
        /// (true, due 14). A call with a different avatar or an earlier time than the last re-arms
        /// without ticking. Any disallowed or non-finite input resets the channel.
        /// </summary>
        internal bool HealingTick(string id, object avatar, bool eligible, double now)
        {
            if (!Allowed(id) || avatar == null || !eligible
                || HealingRemaining == 0 || double.IsNaN(now) || double.IsInfinity(now)) { ResetChannel(); return false; }
            if (channelOwner != avatar || now < lastTime)
            { channelOwner = avatar; lastTime = now; nextTick = now + TickSeconds; return false; }
            lastTime = now;
            if (now < nextTick) return false;
            nextTick = now + TickSeconds;
            return true;
        }

        void ResetRevival()
        {
            RevivesUsed = 0; ReviveReadyAt = 0d; ReviveNoticePending = false; reviving = false;
        }

        // Replenish the revival once its cooldown has elapsed.
        internal void TickRevival(double now)
        {
            // Does nothing while a revive is in progress or when none is used. Also nothing before
            // ReviveReadyAt; a revival at time 100 replenishes once now reaches 700.
            if (session == null || map == null || reviving || RevivesUsed == 0
                || double.IsNaN(now) || double.IsInfinity(now) || now < ReviveReadyAt) return;
            RevivesUsed = 0;
            ReviveReadyAt = 0d;
            ReviveNoticePending = true;
        }

        internal bool ReserveRevivalNotice(string id)
        {
            if (!Allowed(id) || !ReviveNoticePending) return false;
            // The notice is handed out once and is cleared before returning true.
            ReviveNoticePending = false;
            return true;
        }

        // Consume one revival and start the ten-minute cooldown. A false result
        // restores both, unless the session or map changed meanwhile.
        internal bool TryRevive(string id, double now, Func<bool> action)
        {
            // Negative or non-finite times and a null action are rejected before anything is
            // booked.
            if (!Allowed(id) || reviving || RevivesRemaining <= 0 || action == null
                || double.IsNaN(now) || double.IsInfinity(now) || now < 0d) return false;
            long started = epoch;
            // Saved so that a failed revive can put back a notice it cleared.
            bool hadNotice = ReviveNoticePending;
            // The use and the cooldown are booked before the action runs, so the action itself
            // sees no revival left.
            RevivesUsed++;
            ReviveReadyAt = now + ReviveCooldownSeconds;
            ReviveNoticePending = false;
            reviving = true;
            bool success = false;
            try { success = action(); return success; }
            finally
            {
                // If the epoch moved, SetSession or SetMap already cleared all revival state
                // including reviving, so the rollback is skipped rather than undoing counts for
                // the new map.
                if (started == epoch) { reviving = false; if (!success) { RevivesUsed--; ReviveReadyAt = 0d; ReviveNoticePending = hadNotice; } }
            }
        }

        // Up to five per activation, capped by remaining capacity and missing health.
        internal int ReserveHealing(string id, int current, int maximum)
        {
            // Downed (non-positive) or full-health targets get nothing and book nothing.
            if (!Allowed(id) || current <= 0 || maximum <= current) return 0;
            // Example: current 97, maximum 100, 50 remaining gives min(5, min(50, 3)) = 3. The
            // amount is booked immediately, whether or not the caller applies it.
            int healAmount = Math.Min(HealPerTick, Math.Min(HealingRemaining, maximum - current));
            HealingUsed += healAmount;
            return healAmount;
        }

        // Refill only once the healing capacity has been used up.
        internal bool RefillHealing()
        {
            // Refuses while any capacity remains or when nothing was used. A limit of zero
            // therefore never refills.
            if (session == null || map == null || HealingLimit <= 0
                || HealingUsed <= 0 || HealingRemaining > 0) return false;
            HealingUsed = 0; ResetChannel(); return true;
        }

        internal static int RevivalHealth(int configured, int maximum)
        {
            // Both values are floored at 1 and the smaller is taken. Configured 0 with maximum 50
            // gives 1; configured 80 with maximum 50 gives 50.
            return Math.Min(Math.Max(1, configured), Math.Max(1, maximum));
        }

        // Reject non-finite game state and distances rather than
        // depending upon host-specific comparison of NaN.
        internal static bool WithinRadius(float distanceSquared, float radius)
        { return !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) && distanceSquared >= 0f && distanceSquared <= radius * radius; }
    }
}
