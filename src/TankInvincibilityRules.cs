/*
 * Remembers two things per id: a pit marker valid for 1.5 seconds and the latest ordinary hit
 * valid for 1.25 seconds. Recording a pit erases the stored hit, and while the marker is live
 * ConfirmedLethal refuses. Otherwise a death counts if either caller flag says the damage was
 * known, or if the stored hit matches the health before it and was at least that large.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic {
	// Distinguishes pit deaths from ordinary lethal damage.
	internal sealed class TankInvincibilityRules {
		readonly Dictionary<string, double> pitUntil = new Dictionary<string, double>();
		readonly Dictionary<string, Hit> hits = new Dictionary<string, Hit>();
		sealed class Hit { internal int Before, Damage; internal double Until; }

		internal void Clear() { pitUntil.Clear(); hits.Clear(); }
		internal void Record(string id, bool pit, int before, int damage, double now) {
			if (string.IsNullOrEmpty(id) || !Finite(now)) return;
			if (pit) { pitUntil[id] = now + 1.5; hits.Remove(id); return; }
			if (before > 0 && damage > 0) hits[id] = new Hit { Before = before, Damage = damage, Until = now + 1.25 };
		}
		internal bool Pit(string id, double now) { return id != null && Finite(now) && pitUntil.TryGetValue(id, out var until) && now <= until; }
		internal bool ConfirmedLethal(string id, int before, bool localKnownDamage, bool enemyKnown, double now) {
			if (before <= 0 || !Finite(now) || Pit(id, now)) return false;
			if (localKnownDamage || enemyKnown) return true;
			// Example: before 40 accepts a stored hit with Before 40 and Damage 40 or more, as
			// long as 1.25 seconds have not passed since it was recorded.
			return id != null && hits.TryGetValue(id, out var hit) && now <= hit.Until
				&& hit.Before == before && hit.Damage >= before;
		}
		internal static int RestoredHealth(int before, int currentMaximum) {
			return Math.Min(Math.Max(0, before), Math.Max(0, currentMaximum));
		}
		/// <summary>
		/// Cover normally needs health above 1. In mode it needs only health above 0, because
		/// CoverCost is then 0.
		/// </summary>
		internal static bool CoverAvailable(int health, bool mode) { return health > 1 || (mode && health > 0); }
		internal static int CoverCost(int incoming, int health, bool mode) { return mode ? 0 : TankRules.Absorbed(incoming, health); }
		static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
	}
}
