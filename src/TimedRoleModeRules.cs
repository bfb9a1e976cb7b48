/*
 * Tracks timed per-player modes and the Tank's damage bookkeeping. TimedRoleModeRules lets one
 * player at a time hold a timed mode. Context resets it on room or stage changes, Tick reports
 * when the observed player may start, and Activate, which throws unless Tick has created that
 * player's entry, starts it; notices are drained with Peek and Reserve. TankRules pairs damage
 * records from Record with later health reports through MatchDamage, and TankInvincibilityRules
 * keeps short pit and hit windows to judge whether a health drop was lethal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuestMedic;

internal sealed class TimedRoleModeRules
{
    internal const double CooldownSeconds = 600.0;
    private readonly double duration;
    /// <summary>
    /// Per-player state kept for the whole room. ReadyAt means something only once Used is set,
    /// ReadyNotified stops a Ready notice from repeating, and Armed is the edge trigger in Tick, so
    /// holding the angry input starts the mode at most once.
    /// </summary>
    private sealed class Entry
    {
        internal double ReadyAt;
        internal bool Used;
        internal bool ReadyNotified;
        internal bool Armed;
    }

    private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    private object room;
    private object stage;
    /// <summary>
    /// The last id passed to Tick; when it changes, that player's Armed flag is reset from the
    /// current angry input.
    /// </summary>
    private string observed;
    private string active;
    /// <summary>
    /// Meaningful only while active is non-null.
    /// </summary>
    private double until;
    internal string ActivePlayer => active;

    internal bool IsActive(string id, double now)
        => id != null && id == active && now < until;

    /// <summary>
    /// Zero for unknown or never-used players; otherwise the time left until ReadyAt, clamped at
    /// zero.
    /// </summary>
    internal double RemainingCooldown(string id, double now)
        => id != null && entries.TryGetValue(id, out Entry value) && value.Used
            ? Math.Max(0, value.ReadyAt - now) : 0;

    internal sealed class Notice
    {
        internal string Player;
        internal NoticeKind Kind;
    }
    internal enum NoticeKind { Started, Ended, Ready }

    private readonly List<Notice> notices = new List<Notice>();

    internal TimedRoleModeRules(double seconds)
    {
        duration = seconds;
    }

    /// <summary>
    /// A new room forgets every entry, so cooldowns do not carry over between rooms. A new stage
    /// keeps cooldowns but drops the active mode without an Ended notice, empties the queue and
    /// disarms everyone, so an angry input held across the change cannot start the mode until it is
    /// released.
    /// </summary>
    internal void Context(object nextRoom, object nextStage)
    {
        if (room != nextRoom)
        {
            entries.Clear();
            room = nextRoom;
            observed = null;
            active = null;
            notices.Clear();
        }

        if (stage != nextStage)
        {
            // Ready notices still queued are about to be discarded; clearing ReadyNotified lets
            // Tick queue them again on the new stage.
            foreach (Notice notice in notices)
            {
                if (notice.Kind == NoticeKind.Ready && entries.TryGetValue(notice.Player, out Entry value))
                {
                    value.ReadyNotified = false;
                }
            }
            stage = nextStage;
            active = null;
            observed = null;
            notices.Clear();
            foreach (Entry entry in entries.Values)
            {
                entry.Armed = false;
            }
        }
    }

    /// <summary>
    /// Returns true only on a rising edge of angry: the entry must have been armed by an earlier
    /// calm tick, mayStart must hold, no mode may be active and the cooldown must have passed. A
    /// true result starts nothing; the caller follows with Activate. Non-finite time returns false
    /// before any state changes.
    /// </summary>
    internal bool Tick(string id, bool keepActive, bool mayStart, bool angry, double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now))
        {
            return false;
        }
        // The active mode ends, with an Ended notice, when another player is observed, keepActive
        // drops or the duration has run out.
        if (active != null && (active != id || !keepActive || now >= until))
        {
            Cancel(true);
        }
        // Other players' notices, except Ended ones, are dropped. Their Ready flags reset, so the
        // notice is issued again once they are observed.
        foreach (Notice notice in notices)
        {
            if (notice.Player != id && notice.Kind == NoticeKind.Ready
                && entries.TryGetValue(notice.Player, out Entry value))
            {
                value.ReadyNotified = false;
            }
        }
        // Started notices also go once their player is no longer active, so a start message is not
        // left queued after the mode ends.
        notices.RemoveAll(n => (n.Player != id && n.Kind != NoticeKind.Ended)
            || ((n.Kind == NoticeKind.Started) && !IsActive(n.Player, now)));
        // Without a room, stage or id nothing is tracked, and observed is cleared so the next
        // valid player counts as newly observed.
        if (room == null || stage == null || string.IsNullOrEmpty(id))
        {
            observed = null;
            return false;
        }
        if (!entries.TryGetValue(id, out Entry entry))
        {
            entries[id] = entry = new Entry();
        }

        if (observed != id)
        {
            observed = id;
            // A player first seen while already angry starts unarmed and must calm down once
            // before the mode can trigger.
            entry.Armed = !angry;
        }
        // Ready is queued once per cooldown and only while the mode could be started; Activate
        // clears ReadyNotified for the next cycle.
        if (entry.Used && !entry.ReadyNotified && now >= entry.ReadyAt && mayStart)
        {
            entry.ReadyNotified = true;
            notices.Add(new Notice { Player = id, Kind = NoticeKind.Ready });
        }
        if (!angry)
        {
            entry.Armed = true;
            return false;
        }
        if (!entry.Armed)
        {
            return false;
        }
        // The arm is spent even when the result is false, for example during cooldown, so the
        // player must release and press again once it ends.
        entry.Armed = false;
        return mayStart && active == null && (!entry.Used || now >= entry.ReadyAt);
    }

    /// <summary>
    /// Any earlier notices for this player are replaced by a single Started notice. A different
    /// active player is replaced without an Ended notice for them.
    /// </summary>
    internal void Activate(string id, double now)
    {
        if (!entries.TryGetValue(id, out Entry entry))
        {
            throw new InvalidOperationException("Observe the role before activating it.");
        }
        active = id;
        until = now + duration;
        entry.Used = true;
        // Cooldown runs from activation, not from the end of the mode: activating at 100 with a
        // 30-second duration ends the mode at 130 and makes it ready again at 700.
        entry.ReadyAt = now + CooldownSeconds;
        entry.ReadyNotified = false;
        notices.RemoveAll(n => n.Player == id);
        notices.Add(new Notice { Player = id, Kind = NoticeKind.Started });
    }

    /// <summary>
    /// Does nothing when no mode is active. A pending Started notice is withdrawn, and announce
    /// decides whether an Ended notice replaces it; Tick always passes true.
    /// </summary>
    internal void Cancel(bool announce)
    {
        if (active == null)
        {
            return;
        }
        string previous = active;
        active = null;
        notices.RemoveAll(n => n.Player == previous && n.Kind == NoticeKind.Started);
        if (announce)
        {
            notices.Add(new Notice { Player = previous, Kind = NoticeKind.Ended });
        }
    }

    /// <summary>
    /// Peek returns the oldest notice without removing it; Reserve removes that head, so a shown
    /// notice is consumed by calling Reserve after Peek.
    /// </summary>
    internal Notice Peek() => notices.Count == 0 ? null : notices[0];
    internal void Reserve()
    {
        if (notices.Count > 0)
        {
            notices.RemoveAt(0);
        }
    }
}

internal static class TimedRoleModeText
{
    /// <summary>
    /// The label is chosen by tank and the suffix by kind: Ready adds availability, Ended adds the
    /// end wording, and Started leaves the bare label, e.g. tank false with Ended gives "Power mode
    /// ended". The Japanese branch joins its parts the same way, without a space.
    /// </summary>
    internal static string Message(bool tank, TimedRoleModeRules.NoticeKind kind, string locale)
    {
        if (BudgetRecoveryText.IsJapanese(locale))
        {
            return (tank ? "無敵モード" : "パワーモード") + (kind == TimedRoleModeRules.NoticeKind.Ready
                ? "使用可能" : kind == TimedRoleModeRules.NoticeKind.Ended ? "終了" : "");
        }
        return (tank ? "Invincible" : "Power mode") + (kind == TimedRoleModeRules.NoticeKind.Ready
            ? " available" : kind == TimedRoleModeRules.NoticeKind.Ended ? " ended" : "");
    }
}

/// <summary>
/// Room, stage and Selected changes each clear pending hits, but only a room change clears the set
/// of players whose health has been initialized.
/// </summary>
internal sealed class TankRules
{
    private object room;
    private object stage;

    internal string Selected { get; private set; }

    /// <summary>
    /// Only on the first report does a saved health above the baseline of 100 plus upgrades win
    /// over a reported health and maximum that both sit exactly at that baseline. Example: upgrades
    /// 20 give baseline 120; saved 180 with reported 120 of 120 returns min(180, 220) = 180. Every
    /// other case returns reported.
    /// </summary>
    internal static int RestoreInitialHealth(bool firstReport, int saved, int reported,
        int reportedMax, int upgrades)
    {
        long baseline = 100L + Math.Max(0, upgrades);
        return firstReport && saved > baseline && reported == baseline
            && reportedMax == baseline
            ? Math.Min(saved, Maximum(upgrades)) : reported;
    }

    internal void SetSession(object value)
    {
        if (room == value)
        {
            return;
        }
        room = value;
        stage = null;
        Selected = null;
        hits.Clear();
        initializedHealth.Clear();
    }

    /// <summary>
    /// A null map is ignored rather than clearing stage.
    /// </summary>
    internal void SetMap(object value)
    {
        if (value != null && stage != value)
        {
            stage = value;
            hits.Clear();
        }
    }

    internal void Select(string id)
    {
        if (Selected != id)
        {
            Selected = id;
            hits.Clear();
        }
    }

    internal void ClearHits()
    {
        hits.Clear();
    }

    /// <summary>
    /// True only the first time per room for the selected player, because HashSet.Add returns false
    /// for a repeat.
    /// </summary>
    internal bool InitializeHealth(string id)
        => room != null && !string.IsNullOrEmpty(id) && id == Selected
            && initializedHealth.Add(id);

    /// <summary>
    /// Each victim keeps at most one pending hit per source, each valid for 1.25 seconds; nothing
    /// is recorded without a selected player or with non-positive health or damage.
    /// </summary>
    internal void Record(string victim, int source, int before, int damage,
        bool enemy, double now)
    {
        if (room == null || stage == null || Selected == null
            || string.IsNullOrEmpty(victim) || before <= 0 || damage <= 0
            || !Finite(now))
        {
            return;
        }
        if (!hits.TryGetValue(victim, out List<Hit> pending))
        {
            hits[victim] = pending = new List<Hit>();
        }

        // Old or duplicate-source records lose confirmation instead of
        // becoming an unbounded queue for hostile or pathological packets.
        pending.RemoveAll(h => h.Expires < now || h.Source == source);
        // At 16 pending hits the list becomes one placeholder with Before 0. MatchDamage needs
        // exactly one hit whose Before equals a positive health, so this victim cannot match until
        // the placeholder expires or its entry is consumed.
        if (pending.Count >= 16)
        {
            pending.Clear();
            pending.Add(new Hit
            {
                Source = int.MinValue,
                Expires = now + 1.25
            });
            return;
        }
        pending.Add(new Hit
        {
            Source = source,
            Before = before,
            Damage = damage,
            Enemy = enemy,
            Expires = now + 1.25
        });
    }

    internal bool Match(string victim, int before, int after, double now, out int incoming)
        => MatchDamage(victim, before, after, now, true, out incoming);

    /// <summary>
    /// The victim's records are removed on every call that finds them, match or not, so each health
    /// report gets one attempt. A match needs exactly one unexpired hit with the same Before; a
    /// non-lethal drop must equal its damage exactly, while a drop to zero accepts any damage of at
    /// least the old health. Example: before 50, after 30 and damage 20 match with incoming 20;
    /// before 50, after 0 and damage 70 match with incoming 70.
    /// </summary>
    internal bool MatchDamage(string victim, int before, int after, double now,
        bool enemyOnly, out int incoming)
    {
        incoming = 0;
        if (string.IsNullOrEmpty(victim) || !hits.TryGetValue(victim, out List<Hit> pending))
        {
            return false;
        }
        hits.Remove(victim);
        pending.RemoveAll(h => h.Expires < now);
        if (!Finite(now) || pending.Count != 1 || before <= 0 || after >= before || after < 0)
        {
            return false;
        }

        Hit hit = pending[0];
        if ((enemyOnly && !hit.Enemy) || hit.Before != before || ((after > 0
            ? hit.Damage != before - after : hit.Damage < before)))
        {
            return false;
        }
        incoming = hit.Damage;
        return true;
    }

    /// <summary>
    /// Always leaves at least 1 health. Example: incoming 40, health 15 absorbs 14.
    /// </summary>
    internal static int Absorbed(int incoming, int health)
        => incoming > 0 && health > 1
            ? Math.Min(health - 1, TransferDamage(incoming)) : 0;

    /// <summary>
    /// The Tank pays 50% of the covered damage, rounded up: 7 costs 4.
    /// </summary>
    internal static int TransferDamage(int incoming)
        => incoming <= 0 ? 0 : (int)((incoming + 1L) / 2L);

    /// <summary>
    /// A negative bonus counts as zero; the sum is taken in long and capped at int.MaxValue.
    /// </summary>
    internal static int Maximum(int upgradeBonus)
        => (int)Math.Min(int.MaxValue, 200L + Math.Max(0, upgradeBonus));

    /// <summary>
    /// Compares against 8 squared, so no square root is needed; NaN and negative values fail.
    /// </summary>
    internal static bool InRange(float squaredDistance)
        => !float.IsNaN(squaredDistance) && squaredDistance >= 0
            && squaredDistance <= 8.0f * 8.0f;

    /// <summary>
    /// Ordering by the sign of the difference copes with counters that wrap in unchecked
    /// arithmetic: sent int.MaxValue against issued int.MinValue + 1 wraps to -2, so it counts as
    /// older.
    /// </summary>
    internal static bool OlderReport(int sent, int issued)
        => sent - issued < 0;
    private readonly Dictionary<string, List<Hit>> hits = new Dictionary<string, List<Hit>>();
    private readonly HashSet<string> initializedHealth = new HashSet<string>(StringComparer.Ordinal);

    private sealed class Hit
    {
        internal int Source;
        internal int Before;
        internal int Damage;
        internal bool Enemy;
        internal double Expires;
    }

    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>
/// Frames may exit out of order. Find returns the newest frame for the victim, compared by
/// reference, and Exit removes exactly that frame.
/// </summary>
internal sealed class TankHitScope
{
    internal sealed class Frame
    {
        internal object Victim;
        internal bool Enemy;
        internal object Source;
    }

    private readonly List<Frame> frames = new List<Frame>();

    internal Frame Enter(object victim, bool enemy, object source = null)
    {
        Frame frame = new Frame { Victim = victim, Enemy = enemy, Source = source };
        frames.Add(frame);
        return frame;
    }

    internal Frame Find(object victim)
    {
        for (int index = frames.Count - 1; index >= 0; index--)
        {
            if (frames[index].Victim == victim)
            {
                return frames[index];
            }
        }
        return null;
    }

    internal void Exit(Frame frame)
    {
        if (frame != null)
        {
            frames.Remove(frame);
        }
    }

    internal void Clear() => frames.Clear();
}

/// <summary>
/// Each id keeps at most one hit record, replaced by every later non-pit hit; a pit record deletes
/// it and blocks lethal confirmation for 1.5 seconds.
/// </summary>
internal sealed class TankInvincibilityRules
{
    private sealed class Hit
    {
        internal int Before;
        internal int Damage;
        internal double Until;
    }

    private readonly Dictionary<string, double> pitUntil = new Dictionary<string, double>();
    private readonly Dictionary<string, Hit> hits = new Dictionary<string, Hit>();

    internal void Clear()
    {
        pitUntil.Clear();
        hits.Clear();
    }

    internal void Record(string id, bool pit, int before, int damage, double now)
    {
        if (string.IsNullOrEmpty(id) || !Finite(now))
        {
            return;
        }
        if (pit)
        {
            pitUntil[id] = now + 1.5;
            hits.Remove(id);
        }
        else if (before > 0 && damage > 0)
        {
            hits[id] = new Hit
            {
                Before = before,
                Damage = damage,
                Until = now + 1.25
            };
        }
    }

    internal bool Pit(string id, double now)
        => id != null && Finite(now) && pitUntil.TryGetValue(id, out double until)
            && now <= until;

    /// <summary>
    /// A recent pit vetoes even when damage is known. Otherwise known local or enemy damage
    /// confirms at once, and a recorded hit confirms only while unexpired, starting from the same
    /// health and dealing at least that much, e.g. before 40 with a recorded Before 40 and damage
    /// 45.
    /// </summary>
    internal bool ConfirmedLethal(string id, int before, bool localKnownDamage,
        bool enemyKnown, double now)
    {
        if (before <= 0 || !Finite(now) || Pit(id, now))
        {
            return false;
        }
        if (localKnownDamage || enemyKnown)
        {
            return true;
        }
        return id != null && hits.TryGetValue(id, out Hit hit)
            && now <= hit.Until && hit.Before == before && hit.Damage >= before;
    }

    /// <summary>
    /// Clamps the pre-hit health into 0..currentMaximum, so a maximum lowered since the hit caps
    /// the restore.
    /// </summary>
    internal static int RestoredHealth(int before, int currentMaximum)
        => Math.Min(Math.Max(0, before), Math.Max(0, currentMaximum));

    /// <summary>
    /// Without the mode cover needs health above 1, because Absorbed never takes the last point;
    /// with the mode any living Tank can cover, and CoverCost is zero.
    /// </summary>
    internal static bool CoverAvailable(int health, bool mode)
        => health > 1 || (mode && health > 0);

    internal static int CoverCost(int incoming, int health, bool mode)
        => mode ? 0 : TankRules.Absorbed(incoming, health);

    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
