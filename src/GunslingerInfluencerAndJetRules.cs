/*
 * Holds small rule objects for gameplay effects: nested health-drop accounting, gun and melee
 * attack bonuses, battery credit and recharge pricing, fire-rate and reload gestures, follower and
 * drone movement checks, and jet impacts and cooldowns. The stateful classes take the current time
 * or frame as an argument, and several of them start over when it is not finite or goes backwards.
 * JetFlightContact is the one Unity component: it forwards collisions to Plugin.Current and clears
 * its JetImpactRules and stored velocity when disabled. GunslingerRapidRules and
 * GunslingerRechargeRules work together, since the credit one builds up is fed into the other's
 * PaidEnergy pricing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic;

/// <summary>
/// Open frames act as a stack matched by target reference, so nested windows on the same target are
/// not counted twice. For example, Begin(A,100) then Begin(A,80); ending the inner frame at 50
/// returns 30 and adds 30 to the outer frame's Nested. Ending the outer frame at 40 gives 60 - 30 =
/// 30.
/// </summary>
internal sealed class RoleFeeHealthWindows<T> where T : class
{
    internal sealed class Frame
    {
        internal T Target;
        internal int Before;
        /// <summary>
        /// Sum of the drops that inner frames on the same target reported while this frame was
        /// open.
        /// </summary>
        internal long Nested;
    }

    private readonly List<Frame> frames = new();

    internal Frame Begin(T target, int before)
    {
        // A negative starting value is stored as 0.
        var frame = new Frame { Target = target, Before = Math.Max(0, before) };
        frames.Add(frame);
        return frame;
    }

    internal int End(Frame frame, int after)
    {
        // A null, unknown or already-ended frame returns 0 and leaves the other frames alone;
        // Frame keeps reference equality, so only this exact instance is removed.
        if (frame == null || !frames.Remove(frame)) return 0;
        // A rise (after above before) counts as 0. The long arithmetic keeps the subtraction from
        // overflowing.
        long total = Math.Max(0, (long)frame.Before - Math.Max(0, after));
        // Searching from the end finds the most recently begun frame on the same target that is
        // still open, and only that frame is credited.
        for (int i = frames.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(frames[i].Target, frame.Target)) continue;
            frames[i].Nested += total;
            break;
        }
        // If inner frames already reported more than this frame's own drop, the result is clamped
        // to 0.
        return (int)Math.Max(0, total - frame.Nested);
    }

    internal void Clear() => frames.Clear();
}

/// <summary>
/// Reports visible starting on the frame after the first frame where worldAfterDraw was true. For
/// example, true at frame 10 returns false and at frame 11 returns true. A single false call starts
/// the wait over.
/// </summary>
internal sealed class GunKataPresentationRules
{
    private int readyFrame = -1;

    internal bool Visible(bool worldAfterDraw, int frame)
    {
        if (!worldAfterDraw)
        {
            Reset();
            return false;
        }
        if (readyFrame < 0) readyFrame = frame;
        return frame > readyFrame;
    }

    internal void Reset() => readyFrame = -1;
}

/// <summary>
/// Deployment runs from 0 to 1. It rises at 1/DeploySeconds per second while thrusting and falls at
/// 1/ReturnSeconds otherwise, so either direction takes about 0.15 s in full.
/// </summary>
internal sealed class GunKataRangeRules
{
    internal const float DeploySeconds = .15f;
    internal const float ReturnSeconds = .15f;

    private bool active;
    private bool thrusting;
    private double last;
    private float deployment;

    internal float Value => deployment;
    internal float Yaw => 0f;
    internal bool Thrusting => thrusting;
    internal bool Returning => !thrusting && deployment > 0f;

    /// <summary>
    /// Pull overrides push: pressing both counts as not thrusting.
    /// </summary>
    internal void ObserveInput(bool push, bool pull) => thrusting = push && !pull;

    internal float Step(double now, bool push, bool pull)
    {
        // A time that is not finite drops all state and reports retracted.
        if (double.IsNaN(now) || double.IsInfinity(now)) { Reset(); return 0f; }
        // Time going backwards restarts the timeline instead of giving a negative step.
        if (active && now < last) Reset();
        // The first step after a reset has dt 0, so it only records input.
        if (!active) { active = true; last = now; }
        // Long gaps are capped at 0.1 s. A 1 s stall moves deployment by at most 0.1/0.15 ≈ 0.667.
        double dt = Math.Min(.1, Math.Max(0, now - last));
        last = now;
        ObserveInput(push, pull);

        float speed = thrusting ? 1f / DeploySeconds : -1f / ReturnSeconds;
        deployment = Math.Max(0f, Math.Min(1f, deployment + speed * (float)dt));

        // A tiny leftover is snapped to exactly 0 so Returning turns false.
        if (!thrusting && deployment <= .0001f) deployment = 0f;
        return deployment;
    }

    internal void Reset()
    {
        active = thrusting = false;
        last = 0;
        deployment = 0f;
    }
}

internal sealed class GunKataRules
{
    internal const int SwordDamage = 25;
    internal const double SwordHitCooldown = 2.0;

    internal enum Kind
    {
        None,
        Gun,
        Melee
    }

    internal sealed class Attack
    {
        internal Kind Type;
        internal int Percent;
        internal bool Committed;
        internal bool Dedicated;
        internal readonly HashSet<object> CommittedTargets = new();
    }

    private struct Hit
    {
        internal Kind Type;
        internal double At;
    }

    private readonly Dictionary<object, Hit> previous = new();
    private readonly List<object> expired = new();
    private double lastTime = double.NegativeInfinity;

    /// <summary>
    /// Percent is 100 unless the attack or its source is dedicated and the kind is not None; then
    /// Gun gives 110 and Melee gives 120.
    /// </summary>
    internal Attack Begin(Kind kind, bool dedicated = false, bool dedicatedSource = false) =>
        new() { Type = kind, Dedicated = dedicated, Percent = !(dedicated || dedicatedSource) || kind == Kind.None ? 100 : kind == Kind.Gun ? 110 : 120 };

    /// <summary>
    /// Returns true only when a dedicated, eligible attack hits a target whose last recorded hit
    /// was the other kind within 2 × SwordHitCooldown (4 s). Each Attack counts a given target
    /// once.
    /// </summary>
    internal bool Commit(Attack attack, object target, double now, bool eligibleNow = true)
    {
        if (attack == null || target == null || attack.Type == Kind.None || !attack.CommittedTargets.Add(target)) return false;
        attack.Committed = true;
        // Time running backwards drops all hit history.
        if (now < lastTime) previous.Clear();
        lastTime = now;
        expired.Clear();
        // Entries older than 4 s are gathered into the reusable list first, because the dictionary
        // cannot be changed while it is being enumerated.
        foreach (var item in previous)
            if (now - item.Value.At > SwordHitCooldown * 2) expired.Add(item.Key);
        foreach (var item in expired) previous.Remove(item);
        // A non-dedicated or ineligible hit still marks the attack Committed, but it erases the
        // target's record so no alternation can chain across it.
        if (!attack.Dedicated || !eligibleNow) { previous.Remove(target); return false; }

        bool counter = previous.TryGetValue(target, out var old) && old.Type != attack.Type &&
                       now >= old.At && now - old.At <= SwordHitCooldown * 2;
        // The newest hit always replaces the old one. A gun hit, then melee, then gun again, each
        // within 4 s of the last, gives two counters.
        previous[target] = new Hit { Type = attack.Type, At = now };
        return counter;
    }

    internal void Reset()
    {
        previous.Clear();
        expired.Clear();
        lastTime = double.NegativeInfinity;
    }

    /// <summary>
    /// Scales by percent and rounds exact halves to the even result. For example, 25 × 110 = 2750
    /// gives 27 r 50, and 27 is odd, so 28. 5 × 110 = 550 gives 5 r 50, so 6. Positive damage never
    /// drops below 1, even at 0 percent, and damage at or below 0 is returned unchanged.
    /// </summary>
    internal static int Damage(int damage, int percent)
    {
        if (damage <= 0) return damage;
        long product = (long)damage * percent;
        long result = product / 100;
        long remainder = product % 100;
        if (remainder > 50 || (remainder == 50 && (result & 1) != 0)) result++;
        return (int)Math.Min(int.MaxValue, Math.Max(1, result));
    }

    internal static int EnergyPercent(bool dedicated) => dedicated ? 50 : 100;
}

/// <summary>
/// Credit is battery spent by paired shots. It is capped at the missing battery (100 - battery) and
/// paid back as the battery rises.
/// </summary>
internal sealed class GunslingerRapidRules
{
    internal float Credit { get; private set; }

    private float observed;
    private bool initialized;
    private double lastShot = double.NegativeInfinity;
    private string lastOwner;

    private static float Clamp(float value) => Math.Max(0f, Math.Min(100f, value));

    internal void Observe(float battery)
    {
        if (!GunslingerRechargeRules.Finite(battery)) return;
        battery = Clamp(battery);
        // A rise uses up credit first. For example, credit 30 with the battery going from 40 to 55
        // leaves 15.
        if (initialized && battery > observed) Credit = Math.Max(0, Credit - (battery - observed));
        Credit = Math.Min(Credit, 100 - battery);
        observed = battery;
        initialized = true;
    }

    /// <summary>
    /// Reinstates a saved credit, clamped to the missing battery, or 0 if the credit is not finite.
    /// It also forgets the previous shot so the next shot cannot pair.
    /// </summary>
    internal void Restore(float battery, float credit)
    {
        Credit = GunslingerRechargeRules.Finite(credit)
            ? Math.Max(0, Math.Min(100 - Clamp(battery), credit))
            : 0f;
        observed = Clamp(battery);
        initialized = true;
        lastShot = double.NegativeInfinity;
        lastOwner = null;
    }

    /// <summary>
    /// Two shots pair when the same non-null owner fires again within 0.2 s; the tiny extra allows
    /// for rounding. For example, a paired shot from 80 to 70 adds 10 credit, and Observe(after)
    /// then caps the credit at 30.
    /// </summary>
    internal bool Shot(double now, string eligibleOwner, float before, float after)
    {
        Observe(before);
        double age = now - lastShot;
        bool paired = eligibleOwner != null && eligibleOwner == lastOwner &&
                      age >= 0 && age <= .200000001;
        lastOwner = eligibleOwner;
        // A null owner breaks the chain, so the next shot cannot pair with this one.
        lastShot = eligibleOwner == null ? double.NegativeInfinity : now;
        if (paired && GunslingerRechargeRules.Finite(before) && GunslingerRechargeRules.Finite(after))
            Credit += Math.Max(0, Clamp(before) - Clamp(after));
        Observe(after);
        return paired;
    }

    /// <summary>
    /// The credited part costs a third of its amount. For example, received 30 with credit 12 gives
    /// 18 + 12/3 = 22.
    /// </summary>
    internal static float PaidEnergy(float received, float credit) =>
        Math.Max(0f, received - credit) + Math.Min(received, credit) / 3f;

    /// <summary>
    /// Halves the damage and rounds halves away from zero, so 25 gives 13. Negative results become
    /// 0.
    /// </summary>
    internal static int Damage(int damage) =>
        Math.Max(0, (int)Math.Round(damage * .5, MidpointRounding.AwayFromZero));
}

internal static class GunslingerRechargeRules
{
    internal const float CostMultiplier = .75f;

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static bool Quote(float battery, float nativeCost, float available,
        out float missing, out float cost) => Quote(battery, nativeCost, available, 0f, out missing, out cost);

    /// <summary>
    /// Needs battery between 0 and 100, available between 0 and 1, a positive nativeCost and
    /// non-negative credit. For example, battery 40, credit 0 and nativeCost 0.01 give missing 60
    /// and cost 60 × 0.01 × 0.75 = 0.45, which succeeds only if available is at least that.
    /// </summary>
    internal static bool Quote(float battery, float nativeCost, float available, float credit,
        out float missing, out float cost)
    {
        missing = cost = 0;
        if (!Finite(battery) || !Finite(nativeCost) || !Finite(available) || !Finite(credit) ||
            credit < 0 || battery < 0 || battery > 100 || nativeCost <= 0 ||
            available < 0 || available > 1) return false;
        missing = 100 - battery;
        // A full battery fails with missing set and cost left at 0.
        if (missing <= .00001f) return false;
        cost = GunslingerRapidRules.PaidEnergy(missing, credit) * nativeCost * CostMultiplier;
        return Finite(cost) && cost >= 0 && cost <= available;
    }

    /// <summary>
    /// Converts a 0..1 fraction to a whole percent rounded up, so 0.423 gives 43.
    /// </summary>
    internal static int SavedCeiling(float normalized) =>
        (int)Math.Ceiling(Math.Max(0f, Math.Min(1f, normalized)) * 100.0);

    /// <summary>
    /// Stores how far the ceiling is above the exact percent, in millionths. For 43 and 0.423 that
    /// is 0.7, or 700000, with float error. It is clamped to 0..1,000,000.
    /// </summary>
    internal static int ResidualMicros(float normalized, int ceiling) =>
        (int)Math.Round(Math.Max(0d, Math.Min(1d, ceiling - normalized * 100)) * 1000000.0);

    /// <summary>
    /// Reverses SavedCeiling and ResidualMicros. Inputs out of range fall back to nativeTotal/100.
    /// The residual is taken off only when nativeTotal equals the saved base or lies strictly
    /// between it and 100. For saved 43 and residual 700000: native 43 gives 0.423, native 100
    /// gives 1.0, and native 30 gives 0.30.
    /// </summary>
    internal static float RestoreFraction(int savedBase, int residual, int nativeTotal)
    {
        if (savedBase < 0 || savedBase > 100 || residual < 0 || residual > 1000000 || nativeTotal < 0 || nativeTotal > 100)
            return nativeTotal / 100f;

        bool exact = nativeTotal == savedBase;
        bool rapid = nativeTotal > savedBase && nativeTotal < 100;
        return (float)Math.Max(0, (nativeTotal - (exact || rapid ? residual / 1000000.0 : 0)) / 100.0);
    }
}

internal static class GunslingerRules
{
    internal const float FireRate = 3f;
    internal const float TurnMultiplier = 8f;
    internal const double UpwardReloadDegrees = 720.0;
    internal const double DownwardReloadDegrees = 1080.0;
    internal const float MinimumAimCosine = 0.7372773f; // cos(42.5 degrees)

    /// <summary>
    /// Divides each gate interval by FireRate, so shots come three times as often.
    /// </summary>
    internal static float Interval(float original) => original / FireRate;

    /// <summary>
    /// Accepts targets inside the aim cone at a positive, finite squared distance.
    /// </summary>
    internal static bool Candidate(float cosine, float distanceSquared) =>
        !float.IsNaN(cosine) && !float.IsInfinity(cosine) && cosine >= MinimumAimCosine &&
        distanceSquared > 0 && !float.IsInfinity(distanceSquared);

    /// <summary>
    /// A higher cosine (closer to the aim line) wins; on an exact tie, the nearer target wins.
    /// </summary>
    internal static bool Better(float cosine, float distanceSquared, float bestCosine, float bestDistance) =>
        cosine > bestCosine || (cosine == bestCosine && distanceSquared < bestDistance);
}

/// <summary>
/// Saves the four original intervals once, writes shortened ones, and writes the saved ones back on
/// Restore. Apply while already active does nothing, so the originals cannot be overwritten by
/// already-shortened values.
/// </summary>
internal sealed class GunslingerRateLease
{
    private float[] original;

    internal bool Active => original != null;

    internal void Apply(float[] current, Action<float[]> write)
    {
        if (Active) return;
        // Every element is checked before the lease stores anything or writes, so a throw leaves
        // it inactive.
        if (current == null || current.Length != 4) throw new ArgumentException("Four firing gates required.");
        var changed = new float[4];
        for (int i = 0; i < 4; i++)
        {
            if (float.IsNaN(current[i]) || float.IsInfinity(current[i]) || current[i] < 0)
                throw new ArgumentException("Invalid firing interval.");
            changed[i] = GunslingerRules.Interval(current[i]);
        }
        // Cloning keeps the saved originals apart from later changes to the caller's array.
        original = (float[])current.Clone();
        write(changed);
    }

    internal void Restore(Action<float[]> write)
    {
        if (!Active) return;
        write((float[])original.Clone());
        original = null;
    }
}

/// <summary>
/// Adds up pitch steps into Progress. It fires once when a negative total reaches
/// UpwardReloadDegrees or a positive total reaches DownwardReloadDegrees, then starts from 0.
/// </summary>
internal sealed class GunslingerSpinRules
{
    private double lastMotion;

    internal double Progress { get; private set; }

    internal void Reset()
    {
        Progress = 0;
        lastMotion = double.NaN;
    }

    internal GunslingerSpinRules() => Reset();

    internal bool Step(double pitch, double offAxis, double now, bool eligible)
    {
        // Resets on ineligible or non-finite input, a step over 120 degrees, or off-axis motion
        // above max(2, 0.7·|pitch|). For example, a pitch of 10 allows up to 7 off-axis.
        if (!eligible || double.IsNaN(now) || double.IsInfinity(now) ||
            double.IsNaN(pitch) || double.IsInfinity(pitch) ||
            double.IsNaN(offAxis) || double.IsInfinity(offAxis) ||
            Math.Abs(pitch) > 120 || offAxis > Math.Max(2, Math.Abs(pitch) * .7))
        {
            Reset();
            return false;
        }
        // A gap over 2 s since the last counted motion, or time going backwards, starts the spin
        // over.
        if (!double.IsNaN(lastMotion) && (now < lastMotion || now - lastMotion > 2))
            Reset();
        // Steps under 0.02 degrees are ignored and do not refresh lastMotion, so a long pause
        // still runs into the 2 s gap.
        if (Math.Abs(pitch) < .02) return false;
        lastMotion = now;

        // A reversal larger than 4 degrees restarts from that step; smaller ones only subtract.
        // For example, Progress 300 with pitch -3 gives 297, but pitch -5 gives -5.
        if (Progress * pitch < 0 && Math.Abs(pitch) > 4) Progress = pitch;
        else Progress += pitch;
        double target = Progress < 0 ? GunslingerRules.UpwardReloadDegrees
            : GunslingerRules.DownwardReloadDegrees;
        // The 0.001 tolerance lets float sums that fall just short still complete.
        if (Math.Abs(Progress) < target - .001) return false;
        Progress = 0;
        return true;
    }
}

/// <summary>
/// Order is Begin, then Observe calls while held, then Release, then Finish. The gesture counts as
/// upward if the throw points up or the aim or body height rose shortly before release.
/// </summary>
internal sealed class InfluencerFollowGesture
{
    private struct Sample { internal double At; internal float Aim, Body; }

    private readonly Dictionary<int, int> revisions = new();
    private readonly List<Sample> samples = new();
    private int holder;
    private bool held;
    private bool released;
    private bool upward;
    private double lastUp = double.NegativeInfinity;

    internal bool Begin(int player, int revision, double at = 0)
    {
        // Each player's revision must strictly increase, so stale or repeated Begins are rejected.
        // A newer Begin from any player takes over as holder.
        if (revisions.TryGetValue(player, out int last) && revision <= last) return false;
        revisions[player] = revision;
        holder = player;
        held = true;
        released = upward = false;
        samples.Clear();
        lastUp = double.NegativeInfinity;
        return true;
    }

    internal void Observe(int player, float aimHeight, float bodyHeight, double now)
    {
        if (!held || holder != player || !Finite(aimHeight) || !Finite(bodyHeight) ||
            double.IsNaN(now) || double.IsInfinity(now)) return;
        // Samples older than the latest one are dropped so the window stays in time order.
        if (samples.Count > 0 && now < samples[samples.Count - 1].At) return;
        // Only the last 0.3 s of samples are compared.
        samples.RemoveAll(x => now - x.At > .3);
        // A rise of at least 0.12 in aim or 0.10 in body height, against a sample at least 20 ms
        // older, marks the moment as upward.
        foreach (var x in samples)
            if (now - x.At >= .02 && (aimHeight - x.Aim >= .12f || bodyHeight - x.Body >= .10f))
            {
                lastUp = now;
                break;
            }
        // A sample with the same timestamp replaces the last one instead of adding a duplicate.
        if (samples.Count > 0 && now == samples[samples.Count - 1].At) samples.RemoveAt(samples.Count - 1);
        samples.Add(new Sample { At = now, Aim = aimHeight, Body = bodyHeight });
        if (samples.Count > 32) samples.RemoveAt(0);
    }

    internal bool Release(int player, float throwY, float throwLength, double now)
    {
        if (!held || holder != player) return false;
        bool valid = Finite(throwY) && Finite(throwLength) &&
            !double.IsNaN(now) && !double.IsInfinity(now);
        // Downward needs y ≤ -0.15 and at least 35% of the throw length. For example, y -0.5 with
        // length 1 qualifies; explicit up is the mirror test.
        bool downward = valid && throwY <= -.15f && -throwY >= throwLength * .35f;
        bool explicitUp = valid && throwY >= .15f && throwY >= throwLength * .35f;
        // Downward always wins. Otherwise either an explicit up throw or a rise at most 0.25 s
        // before release makes the gesture upward.
        upward = valid && !downward && (explicitUp ||
            now >= lastUp && now - lastUp <= .25);
        // Release still ends the hold and returns true on input that is not finite; upward just
        // stays false.
        held = false;
        released = true;
        return true;
    }

    /// <summary>
    /// Reports the result of the last release once, then clears it.
    /// </summary>
    internal bool Finish()
    {
        bool result = released && upward;
        held = released = upward = false;
        return result;
    }

    /// <summary>
    /// Clearing revisions lets earlier revision numbers be accepted again.
    /// </summary>
    internal void Reset()
    {
        revisions.Clear();
        samples.Clear();
        held = released = upward = false;
        holder = 0;
        lastUp = double.NegativeInfinity;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// Returns true once speed has stayed at or below 0.15 for 0.3 s. Any faster or non-finite sample
/// restarts the wait.
/// </summary>
internal sealed class InfluencerDroneIdle
{
    private double quietSince = double.NaN;

    internal bool Observe(float speed, double now)
    {
        if (float.IsNaN(speed) || float.IsInfinity(speed) || speed > .15f ||
            double.IsNaN(now) || double.IsInfinity(now)) { quietSince = double.NaN; return false; }
        // Time going backwards restarts the quiet window.
        if (double.IsNaN(quietSince) || now < quietSince) quietSince = now;
        return now - quietSince >= .3;
    }

    internal void Reset() => quietSince = double.NaN;
}

/// <summary>
/// Returns true when a follower more than 3 away has stayed within 0.3 (√0.09) of an anchor point
/// for 3 s, with samples no more than 0.5 s apart.
/// </summary>
internal sealed class InfluencerFollowerStuck
{
    private bool tracking;
    private float x, y, z;
    private double since, last;

    internal void Reset() => tracking = false;

    internal bool Observe(float px, float py, float pz, float distance, double now)
    {
        if (!Finite(px) || !Finite(py) || !Finite(pz) || !Finite(distance) ||
            double.IsNaN(now) || double.IsInfinity(now) || distance <= 3) { Reset(); return false; }
        float dx = px - x, dy = py - y, dz = pz - z;
        // Moving off the anchor, a gap over 0.5 s, backward time, or a fresh start re-anchors here
        // and restarts the 3 s.
        if (!tracking || now < last || now - last > .5 || dx * dx + dy * dy + dz * dz > .09f)
        {
            tracking = true;
            x = px; y = py; z = pz;
            since = now;
        }
        last = now;
        return now - since >= 3;
    }

    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
}

internal static class InfluencerDroneRules
{
    internal const int TeleportCandidateCount = 72;
    /// <summary>
    /// Gives 72 offsets in three rings of 24, with radius 1.65, then 1.15, then 2.4. In each ring,
    /// 12 bearings 30° apart at height 0 are followed by the same 12 at height 0.5. For example,
    /// index 13 has radius 1.65, bearing 30° and y 0.5, giving x ≈ 0.825 and z ≈ 1.429.
    /// </summary>
    internal static void TeleportCandidate(int index, out float x, out float y, out float z)
    {
        if (index < 0 || index >= TeleportCandidateCount) throw new ArgumentOutOfRangeException(nameof(index));
        float radius = index / 24 == 0 ? 1.65f : index / 24 == 1 ? 1.15f : 2.4f;
        double bearing = (index % 12) * Math.PI / 6.0;
        x = (float)Math.Sin(bearing) * radius;
        z = (float)Math.Cos(bearing) * radius;
        y = (index % 24) / 12 == 0 ? 0 : .5f;
    }
    /// <summary>
    /// Beyond 18 a teleport is always needed; from 7 to 18 only when blocked. NaN never triggers
    /// one.
    /// </summary>
    internal static bool TeleportNeeded(float distance, bool blocked) =>
        !float.IsNaN(distance) && !float.IsInfinity(distance) &&
        (distance > 18 || (distance >= 7 && blocked));
    internal static float IdleScale(bool stationary, float distance) =>
        stationary && distance <= 2 ? .15f : 1f;
    internal static bool RecentContact(double elapsed) => elapsed >= 0 && elapsed <= .2;
    /// <summary>
    /// Zero from a distance of 1.5 out, rising by 12 per unit closer and capped at 10. For example,
    /// a distance of 1 gives 6.
    /// </summary>
    internal static float SeparationForce(float distance) =>
        Math.Max(0, Math.Min(10, (1.5f - distance) * 12f));
    internal static bool Pursue(float distance) => distance > 1.8f;
    /// <summary>
    /// Stays at 3 up to distance 4, then climbs in a straight line to 9 at 18 and beyond. For
    /// example, 11 gives 3 × (1 + 2 × 0.5) = 6.
    /// </summary>
    internal static float ApproachForce(float distance) =>
        3f * (1 + 2 * Math.Max(0, Math.Min(1, (distance - 4) / 14)));
}

internal static class InfluencerRules
{
    /// <summary>
    /// Checks a view-space point with z forward: it must be in front, with |x| ≤ z and |y| ≤ 0.7z.
    /// Summing the three components catches any NaN or infinite one.
    /// </summary>
    internal static bool InView(float x, float y, float z) =>
        !float.IsNaN(x + y + z) && !float.IsInfinity(x + y + z) && z > 0 &&
        Math.Abs(x) <= z && Math.Abs(y) <= z * .7f;

    internal static bool NearGround(float height, float horizontal) =>
        !float.IsNaN(height + horizontal) && height >= -.2f && height <= .8f && horizontal <= .6f;
    /// <summary>
    /// Exact, case-sensitive match against these three state names.
    /// </summary>
    internal static bool Terminal(string state) =>
        state == "Despawn" || state == "Dead" || state == "Death";
}

/// <summary>
/// Fires on the first loud sample of a run and then at most once per second. A silence over 0.3 s
/// starts a new run, which fires at once.
/// </summary>
internal sealed class InfluencerStaminaVoice
{
    private double next;
    private double lastAudible = double.NegativeInfinity;

    internal void Reset()
    {
        next = 0;
        lastAudible = double.NegativeInfinity;
    }

    internal bool Take(double now, float loudness)
    {
        // Written as a negation so that NaN loudness is also rejected.
        if (!(loudness > .005f)) return false;
        bool newRun = now - lastAudible > .3;
        lastAudible = now;
        if (!newRun && now < next) return false;
        next = now + 1;
        return true;
    }
}

/// <summary>
/// Any loud sample (microphone plus 20% of tts above 0.005) keeps the window open until 7 s after
/// it.
/// </summary>
internal sealed class InfluencerVoiceWindow
{
    private double until = double.NegativeInfinity;

    internal void Observe(double now, float microphone, float tts)
    {
        float loudness = microphone + tts * .2f;
        if (!double.IsNaN(now) && !double.IsInfinity(now) &&
            !float.IsNaN(loudness) && !float.IsInfinity(loudness) && loudness > .005f)
            until = now + 7;
    }

    internal bool Active(double now) => now < until;
    internal void Clear() => until = double.NegativeInfinity;
}

internal sealed class JetCooldownRules
{
    internal const double Cooldown = 5;
    private double nextUse = double.NegativeInfinity;

    /// <summary>
    /// Start succeeds at most once per Cooldown seconds; time that is not finite is never ready.
    /// </summary>
    internal bool Ready(double now) => !double.IsNaN(now) && !double.IsInfinity(now) && now >= nextUse;

    internal bool Start(double now)
    {
        if (!Ready(now)) return false;
        nextUse = now + Cooldown;
        return true;
    }

    internal void Reset() => nextUse = double.NegativeInfinity;
}

/// <summary>
/// Both entering and staying contacts are forwarded, so the impact rules must tell a new contact
/// from a continuing one.
/// </summary>
internal sealed class JetFlightContact : MonoBehaviour
{
    internal PhysGrabObject Body;
    internal readonly JetImpactRules Hits = new();
    internal Vector3 BeforeCollision;

    void OnCollisionEnter(Collision collision)
    {
        if (enabled && Plugin.Current) Plugin.Current.JetCollision(this, collision);
    }

    void OnCollisionStay(Collision collision)
    {
        if (enabled && Plugin.Current) Plugin.Current.JetCollision(this, collision);
    }

    void OnDisable()
    {
        Hits.Clear();
        BeforeCollision = Vector3.zero;
    }
}

internal static class JetFlightRules
{
    internal const float Speed = 15f;
    internal const float Acceleration = 80f;

    /// <summary>
    /// Below a closing speed of 1 there is no damage. Above it, damage is 30 plus 2.5 per unit over
    /// 1, with the speed capped at 5 (40 at most). For example, 2.2 gives 33.
    /// </summary>
    internal static int Damage(float closingSpeed)
    {
        if (float.IsNaN(closingSpeed) || float.IsInfinity(closingSpeed) || closingSpeed < 1f) return 0;
        return (int)Math.Round(30 + (Math.Min(closingSpeed, 5f) - 1) * 2.5, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the smaller of own and closing speed. Below 3 there is no stun, from 3 to 5 it is 1 s,
    /// and from 5 up it is 2 s. The 2 s value applies only when RiderRules.CartStunDuration for the
    /// enemy returns 2; otherwise the result is 1.
    /// </summary>
    internal static float Stun(float ownSpeed, float closingSpeed, string enemyName)
    {
        if (float.IsNaN(ownSpeed) || float.IsInfinity(ownSpeed) ||
            float.IsNaN(closingSpeed) || float.IsInfinity(closingSpeed)) return 0;
        float impact = Math.Min(ownSpeed, closingSpeed);
        if (impact < 3) return 0;
        float seconds = impact < 5 ? 1f : 2f;
        return RiderRules.CartStunDuration(enemyName) == 2f ? seconds : 1f;
    }
}

/// <summary>
/// Observe records when the tumble began. Ready turns true after the 0.2 s warmup and stays true
/// until Duration after the first Begin. Deny, or canStart false at entry, blocks the burst until
/// Observe(false) resets it.
/// </summary>
internal sealed class JetBurstRules
{
    internal const double Warmup = .2;
    internal const double Duration = 1;
    private bool tumbling;
    private bool eligible;
    private double startedAt = double.NaN;
    private double enteredAt;

    internal bool Started => tumbling && !double.IsNaN(startedAt);

    internal void Observe(bool active, double now, bool canStart = true)
    {
        if (!active) { Reset(); return; }
        if (tumbling) return;
        tumbling = true;
        eligible = canStart;
        enteredAt = now;
    }

    /// <summary>
    /// Once started, Ready stays true until Duration ends, so Begin can be called repeatedly in
    /// that time without moving startedAt.
    /// </summary>
    internal bool Ready(double now) => tumbling && eligible &&
        now - enteredAt >= Warmup && (!Started || now - startedAt < Duration);

    internal bool Active(double now) => Started && eligible && now - startedAt < Duration;

    internal bool Begin(double now)
    {
        if (!Ready(now)) return false;
        if (!Started) startedAt = now;
        return true;
    }

    internal void Deny() => eligible = false;

    /// <summary>
    /// Airborne entry is always allowed; grounded entry needs a speed above 0.1 (0.01 squared).
    /// </summary>
    internal static bool EntryAllowed(bool grounded, double speedSquared) =>
        !grounded || (!double.IsNaN(speedSquared) && !double.IsInfinity(speedSquared) && speedSquared > .01);

    internal void Reset()
    {
        tumbling = eligible = false;
        startedAt = double.NaN;
        enteredAt = 0;
    }
}

internal sealed class JetImpactRules
{
    private sealed class Contact { internal double Seen; internal double Entered; internal double Hit = double.NegativeInfinity; }
    private readonly Dictionary<int, Contact> contacts = new();
    private readonly HashSet<int> nativeHits = new();

    /// <summary>
    /// Reports a hit only on the call that opens a contact (not seen for over 0.25 s), at most once
    /// a second per enemy, and only when damage would be nonzero. For example, first contact at
    /// time 0 returns true; contact calls at 0.1 and 0.2 return false; a new entry at 0.6 is within
    /// 1 s and returns false; a new entry at 1.6 returns true.
    /// </summary>
    internal bool Touch(int enemy, double now, float closingSpeed)
    {
        if (!contacts.TryGetValue(enemy, out var contact))
            contacts[enemy] = contact = new Contact { Seen = double.NegativeInfinity };
        if (now - contact.Seen > .25) contact.Entered = now;
        contact.Seen = now;
        if (now != contact.Entered || now - contact.Hit < 1 || JetFlightRules.Damage(closingSpeed) == 0) return false;
        contact.Hit = now;
        return true;
    }

    /// <summary>
    /// Allows at most one hit per enemy until Clear. A failed Touch still updates the contact
    /// timing but does not use up this one hit.
    /// </summary>
    internal bool TouchNative(int enemy, double now, float closingSpeed)
    {
        if (nativeHits.Contains(enemy) || !Touch(enemy, now, closingSpeed)) return false;
        nativeHits.Add(enemy);
        return true;
    }

    internal void Clear()
    {
        contacts.Clear();
        nativeHits.Clear();
    }
}

internal static class JetImpactGeometry
{
    private static bool Finite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
               !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
               !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }

    /// <summary>
    /// Flips the normal to face the contact, then takes the smaller of own velocity toward the
    /// contact (never negative) and the size of the relative velocity along the normal. For
    /// example, own (0,0,5), relative (0,0,-3) and normal (0,0,-1) with the contact ahead give 3.
    /// </summary>
    internal static float Closing(Vector3 own, Vector3 relative, Vector3 normal, Vector3 towardContact)
    {
        if (!Finite(own) || !Finite(relative) || !Finite(normal) || !Finite(towardContact) ||
            normal.sqrMagnitude < 1e-6f || towardContact.sqrMagnitude < 1e-6f)
            return 0;
        normal = normal.normalized;
        if (Vector3.Dot(normal, towardContact) < 0) normal = -normal;
        return Mathf.Min(Mathf.Max(0, Vector3.Dot(own, normal)), Mathf.Abs(Vector3.Dot(relative, normal)));
    }

    /// <summary>
    /// Own velocity component toward the enemy; moving away gives 0.
    /// </summary>
    internal static float NativeClosing(Vector3 own, Vector3 towardEnemy)
    {
        if (!Finite(own) || !Finite(towardEnemy) || towardEnemy.sqrMagnitude < 1e-6f) return 0;
        return Mathf.Max(0, Vector3.Dot(own, towardEnemy.normalized));
    }
}

internal sealed class JetModeRules
{
    private bool active;
    /// <summary>
    /// Returns true only when angry changes from false to true.
    /// </summary>
    internal bool Observe(bool angry) { bool entered = angry && !active; active = angry; return entered; }
    internal void Reset() => active = false;
}
