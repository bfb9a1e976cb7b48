/*
 * Keeps a short list of recorded hits for each id and later decides whether one of them explains a
 * lethal blow, giving back its raw damage. Record stores each hit with the health before it, valid
 * for 1.25 seconds. ConsumeLethal succeeds only when the live entries for that health agree on one
 * damage value at least as large as that health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GuestMedic {
	internal sealed class TankDirectRules {
		readonly Dictionary<string, List<Hit>> hits = new Dictionary<string, List<Hit>>();
		sealed class Hit { internal int Before, Damage; internal double Until; }
		/// <summary>
		/// Applies 85% and rounds up: raw 10 gives (850 + 99) / 100 = 9. The long arithmetic keeps
		/// large raw values from overflowing before the division.
		/// </summary>
		internal static int Taken(int raw) { return raw <= 0 ? 0 : (int)((raw * 85L + 99L) / 100L); }
		internal static int Remaining(int before, int raw) { return Math.Max(0, before - Taken(raw)); }
		internal void Clear() { hits.Clear(); }
		internal void Forget(string id) { if (id != null) hits.Remove(id); }
		internal void Record(string id, int before, int damage, double now) {
			if (id == null || before <= 0 || damage <= 0 || double.IsNaN(now) || double.IsInfinity(now)) return;
			if (!hits.TryGetValue(id, out var queue)) hits[id] = queue = new List<Hit>();
			// Drops expired hits and hits recorded against a different starting health, so the
			// list only ever holds one health level.
			queue.RemoveAll(h => h.Until < now || h.Before != before);
			// At 16 queued hits, a single -1 marker is added instead of further hits. A burst of
			// that size therefore yields two distinct values, or a value below the health, and
			// never matches as lethal.
			if (queue.Count >= 16) { if (!queue.Any(h => h.Damage < 0)) queue.Add(new Hit { Before = before, Damage = -1, Until = now + 1.25 }); }
			else queue.Add(new Hit { Before = before, Damage = damage, Until = now + 1.25 });
		}
		internal bool ConsumeLethal(string id, int before, double now, out int raw) {
			raw = 0;
			if (id == null || !hits.TryGetValue(id, out var queue)) return false;
			// The list is removed before validation, so each recorded burst is consumed by at most
			// one call, even a failing one.
			hits.Remove(id);
			if (double.IsNaN(now) || double.IsInfinity(now)) return false;
			var values = queue.Where(h => h.Until >= now && h.Before == before).Select(h => h.Damage).Distinct().ToArray();
			if (values.Length != 1 || values[0] < before) return false;
			raw = values[0];
			return true;
		}
	}
}
