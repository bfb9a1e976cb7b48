/*
 * Runs a timed mode for one player at a time. Tick is called with the current player each update
 * and returns true when a fresh angry edge may start the mode. The caller then calls Activate,
 * which starts a run of the constructor's duration followed by a 600-second cooldown. Entries
 * persist per room, and a stage change disarms every entry. Notices queue Started, Ended and Ready
 * messages; Peek reads the head and Reserve removes it.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic {
internal sealed class TimedRoleModeRules {
	internal enum NoticeKind { Started, Ended, Ready }
	internal sealed class Notice { internal string Player; internal NoticeKind Kind; }
	sealed class Entry { internal double ReadyAt; internal bool Used, ReadyNotified, Armed; }
	readonly double duration;
	internal const double CooldownSeconds = 600;
	object room, stage;
	readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
	readonly List<Notice> notices = new List<Notice>();
	string observed, active;
	double until;
	internal TimedRoleModeRules(double seconds) { duration = seconds; }
	internal string ActivePlayer { get { return active; } }
	internal bool IsActive(string id, double now) { return id != null && id == active && now < until; }
	internal void Context(object nextRoom, object nextStage) {
		if (room != nextRoom) { entries.Clear(); room = nextRoom; observed = null; active = null; notices.Clear(); }
		if (stage != nextStage) {
			// Ready notices dropped before being shown clear ReadyNotified, so the player is told
			// again later.
			foreach (var n in notices) if (n.Kind == NoticeKind.Ready && entries.TryGetValue(n.Player, out var e)) e.ReadyNotified = false;
			stage = nextStage; active = null; observed = null; notices.Clear();
			// The same character may occupy the next round. Re-arm only
			// after a calm tick in the new round.
			foreach (var e in entries.Values) e.Armed = false;
		}
	}
	internal bool Tick(string id, bool keepActive, bool mayStart, bool angry, double now) {
		if (double.IsNaN(now) || double.IsInfinity(now)) return false;
		// An active run ends with an Ended notice when the ticked player changes, keepActive is
		// false or the duration has passed.
		if (active != null && (active != id || !keepActive || now >= until)) Cancel(true);
		// Notices for other players, except Ended ones, are dropped; any of them that were Ready get re-notified
		// later.
		foreach (var n in notices) if (n.Player != id && n.Kind == NoticeKind.Ready && entries.TryGetValue(n.Player, out var o)) o.ReadyNotified = false;
		// Started notices also go once their run is no longer active, even for the ticked player.
		notices.RemoveAll(n => (n.Player != id && n.Kind != NoticeKind.Ended) || (n.Kind == NoticeKind.Started && !IsActive(n.Player, now)));
		if (room == null || stage == null || string.IsNullOrEmpty(id)) { observed = null; return false; }
		if (!entries.TryGetValue(id, out var entry)) entries[id] = entry = new Entry();
		// On switching to a player, it is armed only if calm now, so anger already held at the
		// switch does not trigger.
		if (observed != id) { observed = id; entry.Armed = !angry; }
		if (entry.Used && !entry.ReadyNotified && now >= entry.ReadyAt && mayStart) {
			entry.ReadyNotified = true; notices.Add(new Notice { Player = id, Kind = NoticeKind.Ready });
		}
		// Starting is edge-triggered. A calm tick arms, and the next angry tick spends the arm, so
		// holding anger returns true at most once.
		if (!angry) { entry.Armed = true; return false; }
		if (!entry.Armed) return false;
		entry.Armed = false;
		// Needs no active run and either no earlier use or an elapsed cooldown. The arm is spent
		// even when this is false.
		return mayStart && active == null && (!entry.Used || now >= entry.ReadyAt);
	}
	internal void Activate(string id, double now) {
		// The entry only exists after a Tick for this id.
		if (!entries.TryGetValue(id, out var entry)) throw new InvalidOperationException("Observe the role before activating it.");
		active = id; until = now + duration; entry.Used = true; entry.ReadyAt = now + CooldownSeconds; entry.ReadyNotified = false;
		// Any older notice for this player is replaced by Started.
		notices.RemoveAll(n => n.Player == id);
		notices.Add(new Notice { Player = id, Kind = NoticeKind.Started });
	}
	internal void Cancel(bool announce) {
		if (active == null) return;
		var id = active; active = null;
		// An unshown Started is withdrawn. Ended is queued only when announce is set.
		notices.RemoveAll(n => n.Player == id && n.Kind == NoticeKind.Started);
		if (announce) notices.Add(new Notice { Player = id, Kind = NoticeKind.Ended });
	}
	internal Notice Peek() { return notices.Count == 0 ? null : notices[0]; }
	internal void Reserve() { if (notices.Count > 0) notices.RemoveAt(0); }
}
}
