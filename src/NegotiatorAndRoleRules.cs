/*
 * Pure rule and state helpers for a game mod: timed checks for a height-extraction bonus, a
 * departure countdown, role menu input, role picking and random assignment, supply timers, a
 * repair budget, rider cart driving and impacts, and localized status and announcement text. Most
 * classes are small state machines that the caller feeds with a current time on each update; they
 * keep their own timestamps and restart their timing when time runs backwards, jumps or gets a
 * non-finite value. Several read-only checks are static and hold no state. The height classes
 * share one NegotiatorHeightRules instance: NegotiatorHeightDeparture drives its Observe and
 * Interrupt, and NegotiatorHeightReadySpeech takes its one-shot announcement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace GuestMedic;

internal static class NegotiatorHeightExtractionRules {
    /// <summary>
    /// True for any waiting state (2, 3, 4 or 8), for state 5, and for state 6 only while a reward
    /// is pending.
    /// </summary>
    internal static bool CanTrack(int state, bool pending) =>
        NegotiatorRules.WaitingState(state) || state == 5 || (pending && state == 6);

    internal static bool Hold(bool alive, bool shop, int state, bool pending) =>
        alive && !shop && pending && CanTrack(state, pending);

    /// <summary>
    /// Queued state 5 never needs a cancel; otherwise an advance state (3, 4, 6 or 8) in either
    /// argument does. Example: state 2 with queued 6 gives true, and queued 5 gives false whatever
    /// the state.
    /// </summary>
    internal static bool NeedsCancel(int state, int queued) =>
        queued != 5 && (NegotiatorRules.AdvanceState(queued) || NegotiatorRules.AdvanceState(state));
}

/// <summary>
/// Requires eligibility to last HoldSeconds without a gap, then allows a grace period of
/// HoldSeconds of ineligibility before qualification is lost; Commit ends tracking for good.
/// </summary>
internal sealed class NegotiatorHeightRules {
    internal const double HoldSeconds = 1.0;
    /// <summary>
    /// NaN means unset. since is when the current eligible run began, invalidSince when the current
    /// ineligible run began, and last is the previous Observe time, used to spot gaps and time
    /// running backwards.
    /// </summary>
    private double since = double.NaN, invalidSince = double.NaN, last;
    /// <summary>
    /// speechAt and lastRemaining throttle Shortfall; readyAnnounced limits TakeReadyAnnouncement
    /// to one true per qualification.
    /// </summary>
    private double speechAt;
    private string lastRemaining;
    private bool readyAnnounced;
    private bool qualified;
    private bool currentEligible;
    internal bool HasQualified => !Awarded && qualified;
    /// <summary>
    /// Only Commit sets this and nothing in the class clears it, so once awarded every Observe
    /// returns false.
    /// </summary>
    internal bool Awarded { get; private set; }
    internal bool AnnouncementReady => HasQualified && currentEligible;
    /// <summary>
    /// Clears the running streaks and the announcement flag but keeps Awarded and the Shortfall
    /// throttle.
    /// </summary>
    internal void Interrupt() {
        since = invalidSince = double.NaN;
        qualified = currentEligible = readyAnnounced = false;
    }
    /// <summary>
    /// Also clears the Shortfall throttle, so the next Shortfall can speak at once.
    /// </summary>
    internal void Disable() {
        Interrupt();
        lastRemaining = null;
        speechAt = 0;
    }
    internal bool TakeReadyAnnouncement() {
        if (!AnnouncementReady || readyAnnounced) return false;
        readyAnnounced = true;
        return true;
    }
    /// <summary>
    /// Returns true while qualified, including the grace period. Example: eligible at 0, 0.3, 0.6
    /// and 1.0 qualifies at 1.0; if eligibility then drops at 10, a call at 10.5 still returns true
    /// and a call at 11.0 interrupts and returns false.
    /// </summary>
    internal bool Observe(bool eligible, string members, double now) {
        if (Awarded || double.IsNaN(now) || double.IsInfinity(now)) {
            Interrupt();
            return false;
        }
        // A clock that runs backwards restarts everything.
        if (now < last) Interrupt();
        currentEligible = eligible && !string.IsNullOrEmpty(members);
        if (!currentEligible) {
            if (double.IsNaN(invalidSince)) invalidSince = now;
            // An ineligible streak before qualifying ends tracking at once; after qualifying, only
            // a streak of HoldSeconds does. The 1e-9 absorbs floating-point error at the boundary.
            if (!qualified || now - invalidSince >= HoldSeconds - 1e-9) {
                Interrupt();
                last = now;
                return false;
            }
            last = now;
            // Grace period: still qualified, but currentEligible is false, so AnnouncementReady is
            // false.
            return true;
        }
        // Before qualifying, the run restarts when there is none, when coming back from
        // ineligible, or after a gap over 0.5 s. Example: calls at 0 and then 0.7 set since to
        // 0.7. Once qualified, returning within grace keeps the qualification.
        if (!qualified && (double.IsNaN(since) || !double.IsNaN(invalidSince) || now - last > .5)) since = now;
        invalidSince = double.NaN;
        last = now;
        qualified = qualified || now - since >= HoldSeconds - 1e-9;
        return qualified;
    }
    internal void Commit() {
        Awarded = true;
        Interrupt();
    }
    /// <summary>
    /// Returns text or null. The rounding is half away from zero (2.5 gives "3", 0.4 gives "0",
    /// which becomes "Almost there"). It speaks at most every 8 s and only when the rounded value
    /// has changed; a call refused by the cooldown does not record its value.
    /// </summary>
    internal string Shortfall(float remaining, double now, bool japanese) {
        if (Awarded || float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining <= .001f) return null;
        string value = Math.Round(remaining, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        if (now < speechAt || value == lastRemaining) return null;
        lastRemaining = value;
        speechAt = now + 8.0;
        return value == "0" ? japanese ? "もう少し" : "Almost there"
            : japanese ? "約" + value + "メートル" : "About " + value + (value == "1" ? " meter remaining" : " meters remaining");
    }
    /// <summary>
    /// Linear from first at 0 completed to fifteenth at 14 completed, clamped outside that range.
    /// Example: first 2, fifteenth 9, completed 7 gives 2 + 7 × 0.5 = 5.5.
    /// </summary>
    internal static float RequiredHeight(float first, float fifteenth, int completed) =>
        first + (fifteenth - first) * Math.Max(0f, Math.Min(1f, completed / 14f));
    internal static int[] Stack(IList<Node> nodes, out float highest) => Stack(nodes, out highest, out _);
    /// <summary>
    /// Supports holds list indices, not Ids. Floor nodes get level 1, and each other node takes one
    /// more than the level of the first reached support, repeated until nothing changes. A node set
    /// earlier in a round can support a later one in the same round. Unreached nodes keep level 0.
    /// </summary>
    internal static int[] Stack(IList<Node> nodes, out float highest, out bool complete) {
        highest = 0f;
        var level = new int[nodes.Count];
        for (int i = 0; i < nodes.Count; i++) if (nodes[i].Floor) level[i] = 1;
        for (int round = 0; round < nodes.Count; round++) {
            bool changed = false;
            for (int i = 0; i < nodes.Count; i++) {
                if (level[i] != 0) continue;
                foreach (int support in nodes[i].Supports) if (support >= 0 && support < nodes.Count && support != i && level[support] > 0) {
                    level[i] = level[support] + 1;
                    changed = true;
                    break;
                }
            }
            if (!changed) break;
        }
        // complete means a non-empty list in which every node reaches the floor.
        complete = nodes.Count > 0 && level.All(v => v > 0);
        int anchor = -1;
        for (int i = 0; i < nodes.Count; i++) {
            if (level[i] <= 0) continue;
            highest = Math.Max(highest, nodes[i].Top);
            // The anchor is the highest reached node above floor level; on equal Top the lower
            // index wins.
            if (level[i] >= 2 && (anchor < 0 || nodes[i].Top > nodes[anchor].Top)) anchor = i;
        }
        // With no anchor, highest still holds the tallest reached node, which may be a floor node.
        if (anchor < 0) return [];
        highest = nodes[anchor].Top;
        var selected = new HashSet<int> { anchor };
        var queue = new Queue<int>();
        queue.Enqueue(anchor);
        // Breadth-first walk over reached nodes linked by a support in either direction, so the
        // result includes the nodes below the anchor and any that rest on them. Example: A floor
        // (top 1), B on A (top 2), C on B (top 3) gives anchor C, highest 3, and all three Ids.
        while (queue.Count > 0) {
            int current = queue.Dequeue();
            for (int i = 0; i < nodes.Count; i++) {
                if (level[i] <= 0 || selected.Contains(i)) continue;
                if (!nodes[current].Supports.Contains(i) && !nodes[i].Supports.Contains(current)) continue;
                selected.Add(i);
                queue.Enqueue(i);
            }
        }
        return selected.OrderBy(i => nodes[i].Id).ToArray();
    }
    internal sealed class Node {
        internal int Id;
        internal float Top;
        internal bool Floor;
        internal readonly List<int> Supports = [];
    }
}

/// <summary>
/// next is set before spawn runs, so a failed spawn waits one second just like a successful one;
/// Reset allows an immediate try.
/// </summary>
internal sealed class NegotiatorHeightRewardRetry {
    private double next;
    internal void Reset() => next = 0;
    internal bool Attempt(double now, Func<bool> spawn) {
        if (now < next) return false;
        next = now + 1.0;
        return spawn();
    }
}

internal sealed class NegotiatorHeightReadySpeech {
    private double next = double.NegativeInfinity;
    internal void Reset() => next = double.NegativeInfinity;
    /// <summary>
    /// The 7 s cooldown is checked first so the one-shot announcement is not used up while cooling
    /// down.
    /// </summary>
    internal bool TryTake(NegotiatorHeightRules rules, double now) {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < next) return false;
        if (!rules.TakeReadyAnnouncement()) return false;
        next = now + 7.0;
        return true;
    }
}

/// <summary>
/// Ready once the same complete structure (signature) has stayed within 0.05 of the height captured
/// when the run began, with no gap over 0.5 s, for HoldSeconds. The anchor does not follow slow
/// drift: starting at 4.00, 4.04 keeps the run and 4.06 restarts it.
/// </summary>
internal sealed class NegotiatorHeightNotice {
    private double since = double.NaN, last;
    private float anchor;
    private string members;
    internal void Reset() {
        since = double.NaN;
        members = null;
    }
    internal bool Ready(bool complete, string signature, float height, double now) {
        if (!complete || string.IsNullOrEmpty(signature) || float.IsNaN(height) || float.IsInfinity(height) || double.IsNaN(now) || double.IsInfinity(now)) {
            Reset();
            return false;
        }
        if (double.IsNaN(since) || signature != members || Math.Abs(height - anchor) > .05f || now < last || now - last > .5) {
            since = now;
            members = signature;
            anchor = height;
        }
        last = now;
        return now - since >= NegotiatorHeightRules.HoldSeconds - 1e-9;
    }
}

/// <summary>
/// After a qualified stay inside, leaving starts a pending countdown. It has an introduction, then
/// 5 down to 1 one second apart, and Observe returns true when that finishes. Example: exit at 0
/// speaks the introduction, the numbers come at 3 through 7, and true is returned from 8.
/// </summary>
internal sealed class NegotiatorHeightDeparture {
    internal bool WasInside { get; private set; }
    internal bool Ready { get; private set; }
    internal bool Pending { get; private set; }
    /// <summary>
    /// lastCount 7 means pending but the introduction has not started yet.
    /// </summary>
    internal bool WaitingForSpeech => Pending && lastCount == 7;
    /// <summary>
    /// Set to -1 on every Observe, so a step to speak shows up only in the call that produced it.
    /// </summary>
    internal int Speech { get; private set; } = -1;
    private double nextSpeech;
    private double last;
    private int lastCount;
    internal void Reset() {
        WasInside = Ready = Pending = false;
        Speech = -1;
    }
    internal static string SpeechText(int step, bool japanese) => step switch {
        >= 1 and <= 5 => step.ToString(CultureInfo.InvariantCulture),
        6 => japanese ? "ボーナス受け取りまで" : "Bonus arrives in",
        _ => null
    };
    /// <summary>
    /// speechBlocked or an ineligible exit delays the introduction until a later call that is
    /// neither blocked nor ineligible.
    /// </summary>
    internal bool Observe(bool inside, bool eligible, string members, double now, NegotiatorHeightRules rules,
        bool speechBlocked = false) {
        Speech = -1;
        if (rules.Awarded || double.IsNaN(now) || double.IsInfinity(now)) {
            Reset();
            rules.Interrupt();
            return false;
        }
        // Going back inside cancels any pending countdown; Ready follows the rules' qualification.
        if (inside) {
            Pending = false;
            WasInside = true;
            Ready = rules.Observe(eligible, members, now);
            return false;
        }
        if (WasInside) {
            bool readyAtExit = rules.Observe(eligible, members, now);
            Reset();
            if (!readyAtExit) {
                rules.Interrupt();
                return false;
            }
            Pending = Ready = true;
            last = now;
            lastCount = 7;
            if (!speechBlocked && eligible) BeginIntroduction(now);
            return false;
        }
        if (!Pending) return false;
        // The pending reward is lost if time runs backwards or the rules lose qualification, which
        // includes the end of the grace period.
        if (now < last || !rules.Observe(eligible, members, now)) {
            Reset();
            rules.Interrupt();
            return false;
        }
        // During grace the countdown pauses: nextSpeech moves forward by the elapsed time.
        if (!eligible || string.IsNullOrEmpty(members)) {
            nextSpeech += Math.Max(0, now - last);
            last = now;
            return false;
        }
        last = now;
        if (WaitingForSpeech) {
            if (!speechBlocked && eligible) BeginIntroduction(now);
            return false;
        }
        if (now + 1e-9 < nextSpeech) return false;
        // After step 1 this keeps returning true on later due calls until something resets the
        // state or marks the rules awarded.
        if (lastCount == 1) return true;
        Speech = --lastCount;
        // Steps stay one second apart even when calls come late, and never fall due sooner than
        // the next second.
        nextSpeech = Math.Max(nextSpeech + 1.0, now + 1.0);
        return false;
    }

    private void BeginIntroduction(double now) {
        nextSpeech = now + 3.0;
        lastCount = 6;
        Speech = 6;
    }
}

internal sealed class NegotiatorRules {
    /// <summary>
    /// True for 0 through 7, which is 8 of the 15 values 0 to 14.
    /// </summary>
    internal static bool Discount(int rollFromZeroToFourteen) => rollFromZeroToFourteen is >= 0 and < 8;

    private readonly HashSet<int> heldPoints = [];
    /// <summary>
    /// Returns true only when a point moves into holding; releasing it removes it, so a later hold
    /// counts again.
    /// </summary>
    internal bool ObservePoint(int point, bool holding) {
        if (!holding) {
            heldPoints.Remove(point);
            return false;
        }
        return heldPoints.Add(point);
    }
    internal void ClearPoints() => heldPoints.Clear();
    internal void Reset() => ClearPoints();
    internal static bool WaitingState(int state) => state is 2 or 3 or 4 or 8;
    internal static bool MoonPendingState(int state) => state is 0 or 1 or 2 or 3 or 4 or 12;
    internal static bool AdvanceState(int state) => state is 3 or 4 or 6 or 8;
    internal static bool Hold(bool alive, bool shop, int state, bool goalReady, int amount, int goal,
        bool inside) => alive && !shop && WaitingState(state) && goalReady && amount >= goal && inside;

    /// <summary>
    /// Any variant other than 0 or 1 gives the third line.
    /// </summary>
    internal static string Speech(bool japanese, int variant) => japanese ? variant switch {
        0 => "Taxman、もう少し待ってくれたら良い仕事ができるよ",
        1 => "Taxman、もっとお金が欲しくないかい？",
        _ => "Taxman、せっかちは素晴らしい稼ぎを遠ざけるよ"
    } : variant switch {
        0 => "Taxman, give me a little more time and I'll make it worth your while.",
        1 => "Taxman, wouldn't you like to make more money?",
        _ => "Taxman, impatience gets in the way of a great payday."
    };
}

internal sealed class NegotiatorSpeechCooldown {
    private readonly Dictionary<string, double> readyAt = [];
    /// <summary>
    /// Each id has its own 300 s cooldown; an empty id is never ready.
    /// </summary>
    internal bool Ready(string id, double now) => !string.IsNullOrEmpty(id) && (!readyAt.TryGetValue(id, out double time) || now >= time);
    internal bool Reserve(string id, double now) {
        if (!Ready(id, now)) return false;
        readyAt[id] = now + 300;
        return true;
    }
    internal void ResetSession() => readyAt.Clear();
}

internal sealed class RoleMenuHold {
    private bool tracking;
    private bool fired;
    private float started;
    internal void Reset() => tracking = fired = false;
    /// <summary>
    /// A press starts on a down edge; down while already tracking does not restart the timer.
    /// Holding for 1 s fires Randomize once. Releasing before that gives Tap, and releasing after
    /// it gives None. If the release and the 1 s mark land on the same step, Randomize wins.
    /// </summary>
    internal RoleMenuAction Step(bool down, bool held, bool allowed, float now) {
        if (!allowed) {
            Reset();
            return RoleMenuAction.None;
        }
        if (down && !tracking) {
            tracking = true;
            fired = false;
            started = now;
        }
        if (!tracking) return RoleMenuAction.None;
        if (!fired && now - started >= 1f) {
            fired = true;
            if (!held) Reset();
            return RoleMenuAction.Randomize;
        }
        if (!held) {
            bool tap = !fired;
            Reset();
            return tap ? RoleMenuAction.Tap : RoleMenuAction.None;
        }
        return RoleMenuAction.None;
    }
}

internal static class RoleAvailability {
    internal const int RetiredJet = 26;

    /// <summary>
    /// Valid indices below count, except RetiredJet.
    /// </summary>
    internal static bool IsAssignable(int role, int count) => role >= 0 && role < count && role != RetiredJet;

    internal static int[] All(int count) {
        var roles = new List<int>();
        for (int i = 0; i < count; i++) if (IsAssignable(i, count)) roles.Add(i);
        return roles.ToArray();
    }

    /// <summary>
    /// current is normalized into range first (-1 with count 30 becomes 29), then the method steps
    /// in the given direction and skips roles that cannot be assigned. Example: count 30, current
    /// 25, direction +1 skips 26 and returns 27. It returns -1 only if count is not positive or no
    /// role is assignable.
    /// </summary>
    internal static int Next(int current, int direction, int count) {
        if (count <= 0) return -1;
        int step = direction < 0 ? -1 : 1;
        current = ((current % count) + count) % count;
        for (int n = 0; n < count; n++) {
            current = (current + step + count) % count;
            if (IsAssignable(current, count)) return current;
        }
        return -1;
    }
}

internal static class RandomRoleRules {
    /// <summary>
    /// owners is indexed by role. A role counts as available when it is unowned or owned by a
    /// selected name. Role 23 is always left out, and role 5 is left out unless includeBurger.
    /// </summary>
    internal static int[] Available(string[] owners, ISet<string> selected, bool includeBurger = false) {
        var roles = new List<int>();
        for (int role = 0; role < owners.Length; role++) {
            if (!RoleAvailability.IsAssignable(role, owners.Length)) continue;
            if (role == 23 || (role == 5 && !includeBurger)) continue;
            if (owners[role] == null || selected.Contains(owners[role])) roles.Add(role);
        }
        return roles.ToArray();
    }

    internal static int[] Plan(int playerCount, int[] roles, Func<int, int> next) {
        if (playerCount < 0) throw new ArgumentException();
        // With no eligible players, role 5 is never handed out.
        return Plan(new bool[playerCount], roles, next);
    }

    /// <summary>
    /// next(n) must return a value in [0, n). The result is one role per player, drawn from the
    /// pool without replacement, or null when there are too few roles. Role 5 can go only to an
    /// eligible player.
    /// </summary>
    internal static int[] Plan(bool[] burgerEligible, int[] roles, Func<int, int> next) {
        if (burgerEligible == null || roles == null || next == null)
            throw new ArgumentException();
        int players = burgerEligible.Length;
        var result = new int[players];
        var pool = new List<int>(roles);
        bool hasBurger = pool.Remove(5);
        var burgerPlayers = new List<int>();
        for (int i = 0; i < players; i++) if (burgerEligible[i]) burgerPlayers.Add(i);
        // Role 5 adds capacity only when some player can take it.
        if (players > pool.Count + (hasBurger && burgerPlayers.Count > 0 ? 1 : 0)) return null;
        // The draw range makes role 5 certain exactly when the pool alone cannot cover every
        // player. Example: pool of 2 after removal, 3 players, 1 eligible gives next(1), so that
        // player gets 5. With pool 4, 3 players and 2 eligible, next(4) gives either eligible
        // player on 0 or 1, and nobody on 2 or 3.
        int burgerPlayer = hasBurger && burgerPlayers.Count > 0
            ? next(pool.Count - players + 1 + burgerPlayers.Count) is var choice && choice < burgerPlayers.Count
                ? burgerPlayers[choice] : -1 : -1;
        for (int i = 0; i < players; i++) if (i == burgerPlayer) result[i] = 5;
        else {
            int pick = next(pool.Count);
            result[i] = pool[pick];
            pool.RemoveAt(pick);
        }
        return result;
    }
}

/// <summary>
/// Per key, a deadline is set five minutes after the first empty observation and is not pushed back
/// while the key stays empty. A non-empty observation, a non-finite time or Issued clears it, so
/// the next empty observation starts a fresh five minutes.
/// </summary>
internal sealed class RemoteConsumableSupplyClock {
    internal const double Seconds = 5 * 60;
    private readonly Dictionary<string, double> deadlines = new(StringComparer.Ordinal);
    internal void Observe(string key, double now, bool empty) {
        if (!empty || !Finite(now)) {
            Reset(key);
            return;
        }
        if (!string.IsNullOrEmpty(key) && !deadlines.ContainsKey(key)) deadlines[key] = now + Seconds;
    }
    internal bool Ready(string key, double now) => !string.IsNullOrEmpty(key) && Finite(now)
        && deadlines.TryGetValue(key, out double deadline) && now >= deadline;
    internal void Issued(string key, double now) => Reset(key);
    internal void Reset(string key) { if (!string.IsNullOrEmpty(key)) deadlines.Remove(key); }
    internal void Clear() => deadlines.Clear();
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

internal static class RemoteConsumableSupplyRules {
    internal static bool CanTransfer(bool ownerHasStock, bool slotFree, int availableCandidates) =>
        !ownerHasStock && slotFree && availableCandidates > 0;
    internal static bool CanGenerate(bool ownerHasStock, bool truckHasStock, bool slotFree, bool ready, bool pending) =>
        !ownerHasStock && !truckHasStock && slotFree && ready && !pending;
    /// <summary>
    /// A slot is free when the owner has no entry at that index or the entry is -1.
    /// </summary>
    internal static bool SlotFree(Dictionary<string, int>[] slots, string owner, int index) =>
        slots != null && index >= 0 && index < slots.Length && !string.IsNullOrEmpty(owner)
            && (!slots[index].TryGetValue(owner, out int value) || value == -1);
    /// <summary>
    /// Compares the stored value with name.GetHashCode(); -1 counts as empty and never matches.
    /// </summary>
    internal static bool Matches(Dictionary<string, int>[] slots, string owner, int index, string name) =>
        slots != null && index >= 0 && index < slots.Length && !string.IsNullOrEmpty(owner)
            && !string.IsNullOrEmpty(name) && slots[index].TryGetValue(owner, out int value)
            && value != -1 && value == name.GetHashCode();
}

/// <summary>
/// Repair budget in percent of an item's original value: Limit percent per map, earned at Rate
/// percent per second of holding. A session change clears everything; a map change clears usage
/// only after a session is set.
/// </summary>
internal sealed class RepairRules {
    internal const double Rate = 2, Limit = 50;
    private object room, stage, holder, item;
    private double nextTick, lastTime, pending;
    internal string Selected { get; private set; }
    internal double Used { get; private set; }
    internal double Remaining => Math.Max(0, Limit - Used);
    internal bool RechargingRemainder { get; private set; }
    internal bool RechargeRequired => RechargingRemainder || Remaining <= 1e-6;
    internal void SetSession(object value) {
        if (value == room) return;
        room = value;
        stage = null;
        Selected = null;
        Used = 0;
        RechargingRemainder = false;
        ResetHold();
    }
    internal void SetMap(object value) {
        if (room == null || value == null || stage == value) return;
        stage = value;
        Used = 0;
        RechargingRemainder = false;
        ResetHold();
    }
    internal void Select(string id) {
        Selected = string.IsNullOrEmpty(id) ? null : id;
        ResetHold();
    }
    internal void ResetHold() {
        holder = item = null;
        nextTick = lastTime = pending = 0;
    }
    internal void ObserveExternalUsage(double value) {
        // Can only raise Used, capped at Limit.
        if (Finite(value)) Used = Math.Min(Limit, Math.Max(Used, value));
    }
    /// <summary>
    /// Returns the amount to repair this call, or 0. Complete must then report the real change so
    /// that pending and Used get reduced.
    /// </summary>
    internal float Tick(string id, object avatar, object heldItem, double original, double current, double now, bool channeling = true) {
        if (!channeling || room == null || stage == null || Selected == null || id != Selected || avatar == null || heldItem == null
            || !Finite(now) || !Finite(original) || !Finite(current) || original <= 0 || current < 0
            || current >= original || Remaining <= 0) {
            ResetHold();
            return 0;
        }
        // A new holder, a new item or time running backwards only arms a one-second timer; nothing
        // is repaired on that call.
        if (holder != avatar || item != heldItem || now < lastTime) {
            ResetHold();
            holder = avatar;
            item = heldItem;
            lastTime = now;
            nextTick = now + 1;
            return 0;
        }
        lastTime = now;
        if (now < nextTick) {
            return 0;
        }
        nextTick = now + 1;
        // Example: original 200, current 150: after one second pending is 2, so candidate is 4 and
        // 4 is returned. With original 30, 2 percent gives 0.6 and returns 0, and the next second
        // 4 percent gives 1.2 and returns 1.
        pending = Math.Min(Remaining, pending + Rate);
        double needed = original - current;
        double candidate = original * pending / 100.0;
        // Rounding up on the last step brings the item to full.
        if (candidate >= needed) return (float)Math.Ceiling(needed);
        if (candidate >= 1.0) return (float)Math.Floor(candidate);
        // When the pending amount is capped by a remainder smaller than Rate and still yields less
        // than one unit, the rest of the budget is unusable and a recharge is flagged. Example:
        // remaining 0.5 on original 100 gives candidate 0.5.
        if (pending >= Remaining && Remaining < Rate && Used > 0) RechargingRemainder = true;
        return 0;
    }
    internal void Complete(double original, double before, double after) {
        if (!Finite(original) || original <= 0 || !Finite(before) || !Finite(after)) return;
        // Gain in percent, counting only up to the original value. Example: original 30, from 20
        // to 21 gives about 3.33.
        double gain = Math.Max(0, Math.Min(original, after) - before) / original * 100.0;
        Used = Math.Min(Limit, Used + gain);
        pending = Math.Max(0, pending - gain);
        if (after >= original) ResetHold();
    }
    internal bool Refill() {
        // Needs a session, a map, some usage, and either a used-up budget or a flagged remainder.
        if (room == null || stage == null || Used <= 0 || !RechargeRequired) return false;
        Used = 0;
        RechargingRemainder = false;
        ResetHold();
        return true;
    }
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
}

internal sealed class RiderCartContact : MonoBehaviour {
    internal PhysGrabCart Cart;
    internal Vector3 BeforeCollision;
    /// <summary>
    /// Stores the cart body's linear velocity at the time of the call, or zero when the cart or its
    /// Rigidbody is missing.
    /// </summary>
    internal void SampleVelocity() {
        var body = Cart ? Cart.GetComponent<Rigidbody>() : null;
        BeforeCollision = body ? body.linearVelocity : Vector3.zero;
    }
    /// <summary>
    /// Both enter and stay forward to the plugin; Hits debounces repeated contacts per enemy.
    /// </summary>
    private void OnCollisionEnter(Collision collision) {
        if (enabled && Plugin.Current) Plugin.Current.RiderCartCollision(this, collision);
    }
    private void OnCollisionStay(Collision collision) {
        if (enabled && Plugin.Current) Plugin.Current.RiderCartCollision(this, collision);
    }
    private void OnDisable() {
        BeforeCollision = Vector3.zero;
        Hits.Clear();
    }
    internal readonly RiderContactRules Hits = new();
}

internal static class RiderDriveRules {
    internal const float MaximumSpeed = 6f, Acceleration = 30f;

    private static bool Valid(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    /// <summary>
    /// Invalid input or a non-positive dt leaves the velocity unchanged. Input below a length of
    /// 0.05 targets a stop, and length 0.5 or more targets full speed. Example: length 0.275
    /// targets 3.
    /// </summary>
    internal static void Step(float vx, float vz, float dx, float dz, float dt,
        out float x, out float z) {
        x = vx;
        z = vz;
        if (!Valid(vx) || !Valid(vz) || !Valid(dx) || !Valid(dz) || !Valid(dt) || dt <= 0) return;
        double magnitude = Math.Sqrt((double)dx * dx + (double)dz * dz);
        double requested = MaximumSpeed * Math.Min(1.0, Math.Max(0.0, (magnitude - .05) / .45));
        double targetX = magnitude > .05 ? dx / magnitude * requested : 0;
        double targetZ = magnitude > .05 ? dz / magnitude * requested : 0;
        double deltaX = targetX - vx, deltaZ = targetZ - vz;
        double deltaMagnitude = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
        // dt is capped at 0.05, so one step changes velocity by at most 1.5. Example: from rest
        // with input (1, 0) and dt 0.02, x becomes 0.6.
        double maximumChange = Acceleration * Math.Min(dt, .05f);
        double changeScale = deltaMagnitude > maximumChange ? maximumChange / deltaMagnitude : 1;
        double nextX = vx + deltaX * changeScale, nextZ = vz + deltaZ * changeScale;
        double nextMagnitude = Math.Sqrt(nextX * nextX + nextZ * nextZ);
        // The final clamp keeps the result at or below MaximumSpeed.
        double speedScale = nextMagnitude > MaximumSpeed ? MaximumSpeed / nextMagnitude : 1;
        x = (float)(nextX * speedScale);
        z = (float)(nextZ * speedScale);
    }
}

internal static class RiderRules {
    internal const float MinimumImpactSpeed = 3f;
    internal const int CartDamage = 30;
    internal const float CartStun = 2f;
    private static readonly HashSet<string> ShortCartStunEnemies =
        new(StringComparer.OrdinalIgnoreCase) {
            "Trudge", "Cleanup Crew", "Loom", "Pony", "Headman", "Robe", "Huntsman", "Clown", "Bowtie"
        };

    /// <summary>
    /// Matching is case-insensitive after trimming; listed names get 0.5 s, and any other name or
    /// null gets CartStun.
    /// </summary>
    internal static float CartStunDuration(string enemyName) =>
        ShortCartStunEnemies.Contains((enemyName ?? "").Trim()) ? .5f : CartStun;
    /// <summary>
    /// Positive damage is tripled in long arithmetic and saturates at int.MaxValue; zero or
    /// negative passes through.
    /// </summary>
    internal static int VehicleDamage(int damage) => damage > 0 ? (int)Math.Min(int.MaxValue, damage * 3L) : damage;
    /// <summary>
    /// True when the lower-cased name contains scooter, scout or hauler and none of snow, arctic or
    /// race.
    /// </summary>
    internal static bool VehicleName(string name) => name is { }
        && !(name.ToLowerInvariant() is { } v && (v.Contains("snow") || v.Contains("arctic") || v.Contains("race")))
        && name.ToLowerInvariant() is { } value
        && (value.Contains("scooter") || value.Contains("scout") || value.Contains("hauler"));
    internal static bool StrongImpact(float cartSpeed, float closingSpeed) =>
        !float.IsNaN(cartSpeed) && !float.IsInfinity(cartSpeed) &&
        !float.IsNaN(closingSpeed) && !float.IsInfinity(closingSpeed) &&
        cartSpeed >= MinimumImpactSpeed && closingSpeed >= MinimumImpactSpeed;
}

internal sealed class RiderContactRules {
    private readonly Dictionary<int, double> hits = [];
    /// <summary>
    /// A refused hit does not refresh the timestamp, so the one-second window counts from the last
    /// accepted hit.
    /// </summary>
    internal bool Hit(int enemy, double now) {
        if (hits.TryGetValue(enemy, out double previous) && now - previous < 1) return false;
        hits[enemy] = now;
        return true;
    }
    internal void Clear() => hits.Clear();
}

internal static class RoleAbilityStatusText {
    /// <summary>
    /// Rounds up, so 2.1 shows as 3; NaN and non-positive values show 0.
    /// </summary>
    internal static int Seconds(double remaining) =>
        double.IsNaN(remaining) || remaining <= 0 ? 0
            : (int)Math.Min(int.MaxValue, Math.Ceiling(remaining));

    internal static string Cooldown(int role, double remaining, bool ready, bool japanese) =>
        CooldownCore(role, Seconds(remaining), ready, japanese);

    private static string CooldownCore(int role, int seconds, bool ready, bool japanese) {
        string value = seconds.ToString(CultureInfo.InvariantCulture);
        // Only roles 0, 1, 2, 4 and 15 have text; any other role gives null.
        return role switch {
            0 => japanese ? ready ? "蘇生可能" : "蘇生CT" + value + "秒"
                : ready ? "Revival ready" : "Revival cooldown: " + value + " s",
            1 => japanese ? ready ? "修理可能" : "修理CT" + value + "秒"
                : ready ? "Repair ready" : "Repair cooldown: " + value + " s",
            2 => japanese ? ready ? "無敵可能" : "無敵CT" + value + "秒"
                : ready ? "Invincibility ready" : "Invincibility cooldown: " + value + " s",
            4 when ready => japanese ? "パワーモード可能" : "Power mode ready",
            4 => japanese ? "パワーモードCT" + value + "秒"
                : "Power mode cooldown: " + value + " s",
            15 when ready => japanese ? "魔法行使可能" : "Magic available",
            15 => japanese ? "魔力回復まで" + value + "秒"
                : "Mana recovery in " + value + " s",
            _ => null
        };
    }

    internal static string Mimic(double remaining, bool japanese) =>
        japanese ? "コピー解除まで" + Seconds(remaining).ToString(CultureInfo.InvariantCulture) + "秒"
            : "Copy ends in " + Seconds(remaining).ToString(CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// 30 seconds of use is 100 percent, so 15 s gives 50. The 1e-7 keeps floating-point error from
    /// flooring an exact percentage one too low. NaN counts as 0, and the result is clamped to 0 to
    /// 100.
    /// </summary>
    internal static string Fatigue(double usedSeconds, bool japanese) {
        if (double.IsNaN(usedSeconds)) usedSeconds = 0;
        int percent = (int)Math.Floor(Math.Max(0, Math.Min(100,
            usedSeconds / 30.0 * 100.0 + 1e-7)));
        string value = percent.ToString(CultureInfo.InvariantCulture);
        return japanese ? "疲労度" + value + "パーセント" : "Fatigue " + value + "%";
    }
}

internal static class RoleAnnouncementSpeech {
    internal static void Send(PlayerAvatar player, string roleName) {
        string localeCode = SemiFunc.LocaleGetCode();
        Plugin.SendRoleSpeech(player, Translate(roleName, localeCode),
            IsJapanese(localeCode) ? "ja-JP" : null);
    }

    /// <summary>
    /// Matches "ja" or any "ja-" prefix, ignoring case; a null code is not Japanese.
    /// </summary>
    private static bool IsJapanese(string localeCode) =>
        string.Equals(localeCode, "ja", StringComparison.OrdinalIgnoreCase)
        || (localeCode?.StartsWith("ja-", StringComparison.OrdinalIgnoreCase) ?? false);

    internal static string Translate(string roleName, string localeCode) {
        // Role names not in the table, and all non-Japanese locales, return the input unchanged.
        if (!IsJapanese(localeCode)) return roleName;
        return roleName switch {
            "No role" => "役職なし", "Magnet" => "マグネット", "Mage" => "メイジ",
            "King" => "キング", "Assassin" => "アサシン", "Mimic" => "ミミック",
            "Sonic" => "ソニック", "Shaman" => "シャーマン", "DemonLord" => "デーモンロード",
            "Trader" => "トレーダー", "Rider" => "ライダー", "Jet" => "ジェット",
            "Influencer" => "インフルエンサー", "Gunslinger" => "ガンスリンガー",
            "Sparky" => "スパーキー", "Medic" => "メディック", "Mechanic" => "メカニック",
            "Tank" => "タンク", "Bird" => "バード", "Brawler" => "ブロウラー",
            "Burger" => "バーガー", "Scout" => "スカウト", "Trapper" => "トラッパー",
            "Bomber" => "ボマー", "Blader" => "ブレイダー", "Eater" => "イーター",
            "Zombie" => "ゾンビ", "Negotiator" => "ネゴシエーター", "Muscle" => "マッスル",
            _ => roleName
        };
    }
}
