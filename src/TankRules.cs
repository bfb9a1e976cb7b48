/*
 * Tracks the selected player within a session (room) and a map (stage), and matches recorded hits
 * against observed health drops to decide how much damage transfers. Record keeps up to 16 hits
 * per victim, each valid for 1.25 seconds. MatchDamage then takes the victim's whole list and
 * succeeds only if exactly one live hit explains the drop. Changing the session, map or selection
 * discards recorded hits, and Record ignores input until all three are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuestMedic {
internal sealed class TankRules {
	sealed class Hit { internal int Source, Before, Damage; internal bool Enemy; internal double Expires; }
	readonly Dictionary<string, List<Hit>> hits = new Dictionary<string, List<Hit>>();
	internal string Selected { get; private set; }
	object room, stage;
	readonly HashSet<string> initializedHealth = new HashSet<string>(StringComparer.Ordinal);

	internal static int RestoreInitialHealth(bool firstReport, int saved,
		int reported, int reportedMax, int upgrades) {
		// Baseline is 100 plus non-negative upgrades. A first report at exactly baseline for both
		// health and maximum is treated as a default that may hide saved health. Example: upgrades
		// 20, saved 180, reported 120/120 returns min(180, 220) = 180.
		long baseline = 100L + Math.Max(0, upgrades);
		if (!firstReport || saved <= baseline || reported != baseline || reportedMax != baseline)
			return reported;

		// Preserve the saved health, but never above the current maximum.
		return Math.Min(saved, Maximum(upgrades));
	}

	internal void SetSession(object value) {
		if (room == value) return;
		// A new session also forgets which ids already had their health initialized.
		room = value; stage = null; Selected = null; hits.Clear(); initializedHealth.Clear();
	}
	internal void SetMap(object value) {
		// Nil means a temporary loading gap, not a new round.
		if (value == null || stage == value) return;
		stage = value;
		hits.Clear();
	}
	internal void Select(string id) { if (Selected != id) { Selected = id; hits.Clear(); } }
	internal void ClearHits() { hits.Clear(); }
	internal bool InitializeHealth(string id) {
		// True at most once per id per session, and only for the selected id; HashSet.Add supplies
		// the once-only part.
		return room != null && !string.IsNullOrEmpty(id) && id == Selected
			&& initializedHealth.Add(id);
	}
	internal void Record(string victim, int source, int before, int damage, bool enemy, double now) {
		if (room == null || stage == null || Selected == null || string.IsNullOrEmpty(victim)
			|| before <= 0 || damage <= 0 || !Finite(now)) return;
		if (!hits.TryGetValue(victim, out var q)) hits[victim] = q = new List<Hit>();
		// Removing any earlier hit from the same source keeps one entry per source, the newest.
		q.RemoveAll(h => h.Expires < now || h.Source == source);
		// The sentinel has Before 0, and MatchDamage requires a positive before equal to h.Before.
		// While the sentinel is live the victim cannot match.
		if (q.Count >= 16) {
			q.Clear();
			// One unmatched sentinel covers a damage burst.
			q.Add(new Hit { Source = int.MinValue, Expires = now + 1.25 });
			return;
		}
		q.Add(new Hit { Source = source, Before = before, Damage = damage, Enemy = enemy, Expires = now + 1.25 });
	}
	internal bool Match(string victim, int before, int after, double now, out int incoming) {
		return MatchDamage(victim, before, after, now, true, out incoming);
	}
	internal bool MatchDamage(string victim, int before, int after, double now,
		bool enemyOnly, out int incoming) {
		incoming = 0;
		if (string.IsNullOrEmpty(victim) || !hits.TryGetValue(victim, out var q)) return false;
		// The list is removed up front, so even a failed match consumes it. Expired hits are
		// pruned before counting.
		hits.Remove(victim); q.RemoveAll(h => h.Expires < now);
		if (!Finite(now) || q.Count != 1 || before <= 0 || after >= before || after < 0) return false;
		var h = q[0];
		// A death trigger may see several coalesced losses; the recorded hit,
		// not the remaining value, determines transfer.
		if (enemyOnly && !h.Enemy || h.Before != before
			|| (after > 0 ? h.Damage != before - after : h.Damage < before)) return false;
		incoming = h.Damage;
		return true;
	}
	internal static int Absorbed(int incoming, int health) {
		// The absorbed amount never takes health below 1. Incoming 9 transfers 5, but with health
		// 3 only 2 is absorbed.
		return incoming <= 0 || health <= 1 ? 0 : Math.Min(health - 1, TransferDamage(incoming));
	}
	// The designed 50% transfer is rounded up.
	internal static int TransferDamage(int incoming) {
		// Long arithmetic lets int.MaxValue add 1 without overflow. For example, incoming 7 gives
		// 4.
		return incoming <= 0 ? 0 : (int)((incoming + 1L) / 2L);
	}
	internal static int Maximum(int upgradeBonus) {
		// Base maximum is 200 plus non-negative upgrades, clamped to int.MaxValue.
		return (int)Math.Min(int.MaxValue, 200L + Math.Max(0, upgradeBonus));
	}
	internal static bool InRange(float squaredDistance) {
		// A squared distance of at most 64 means a radius of 8. NaN and negative values fail.
		return !float.IsNaN(squaredDistance) && squaredDistance >= 0f && squaredDistance <= 64f;
	}
	/// <summary>
	/// Comparing the difference tolerates int wraparound in unchecked arithmetic. Sent int.MinValue
	/// after issued int.MaxValue gives 1, so it counts as newer.
	/// </summary>
	internal static bool OlderReport(int sent, int issued) { return sent - issued < 0; }
	static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
}
}
