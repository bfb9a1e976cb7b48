/*
 * A behaviour that, each physics step on the master client or in single player, makes a mine's
 * solid colliders ignore nearby colliders the supplied predicate marks as protected. Pairs are
 * shared through a static table, so several guards reuse one record. Pairs that are no longer seen
 * are released, and the last user restores the original ignore state if it was changed. Configure
 * must run first. Disabling, destroying or any exception clears all held pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic {
/// Keeps Trapper mines from colliding with protected targets. Ignored
/// pairs are shared and counted, and restored when the last user releases them.
[DefaultExecutionOrder(32000)]
public sealed class TrapperMineCollisionGuard : MonoBehaviour {
	const float ContactMargin = 0.75f;
	/// <summary>
	/// Static, so guards on different mines share one record per collider pair, counted in Users.
	/// </summary>
	static readonly Dictionary<long, Pair> sharedPairs
		= new Dictionary<long, Pair>();
	/// <summary>
	/// Each key held here accounts for exactly one of its pair's Users.
	/// </summary>
	readonly Dictionary<long, Pair> pairs = new Dictionary<long, Pair>();
	readonly HashSet<long> seen = new HashSet<long>();
	readonly List<long> stale = new List<long>();
	ItemMine mine;
	Func<bool> active;
	Func<Component, bool> protectedTarget;

	sealed class Pair {
		internal Collider Mine, Target;
		internal bool OriginallyIgnored, Changed;
		internal int Users;
	}

	internal void Configure(ItemMine value, Func<bool> enabled,
		Func<Component, bool> protectedCollider) {
		// Releases pairs held for a previous mine before switching.
		Clear();
		mine = value;
		active = enabled;
		protectedTarget = protectedCollider;
		Refresh();
	}

	internal void Refresh() {
		try {
			if (!isActiveAndEnabled || mine == null || active == null || protectedTarget == null
				|| !SemiFunc.IsMasterClientOrSingleplayer() || !active()) { Clear(); return; }
			var body = mine.GetComponent<Rigidbody>();
			if (body == null) { Clear(); return; }
			seen.Clear();
			foreach (var collider in mine.GetComponentsInChildren<Collider>(true)) {
				if (!Usable(collider) || collider.attachedRigidbody != body
					|| collider.GetComponentInParent<ItemMine>() != mine) continue;
				Bounds bounds = collider.bounds;
				// The box is the collider's axis-aligned world bounds grown by the margin on each
				// side. It tests all layers and ignores triggers.
				Collider[] overlaps = Physics.OverlapBox(bounds.center,
					bounds.extents + Vector3.one * ContactMargin, Quaternion.identity,
					~0, QueryTriggerInteraction.Ignore);
				foreach (var other in overlaps) {
					if (!Usable(other) || other == collider || other.attachedRigidbody == body
						|| other.GetComponentInParent<ItemMine>() == mine
						|| !protectedTarget(other)) continue;
					long key = Key(collider, other);
					// A pair reached through several overlaps is handled once per refresh.
					if (!seen.Add(key)) continue;
					if (!pairs.TryGetValue(key, out var pair)) {
						// A shared record whose colliders were destroyed is replaced, capturing
						// the current ignore state as the original.
						if (!sharedPairs.TryGetValue(key, out pair) || pair.Mine == null
							|| pair.Target == null) {
							pair = new Pair {
								Mine = collider, Target = other,
								OriginallyIgnored = Physics.GetIgnoreCollision(collider, other)
							};
							sharedPairs[key] = pair;
						}
						++pair.Users;
						pairs.Add(key, pair);
					}
					// Checked every refresh, so an ignore that was later cleared is set again.
					// Changed marks that a restore is owed.
					if (!Physics.GetIgnoreCollision(pair.Mine, pair.Target)) {
						Physics.IgnoreCollision(pair.Mine, pair.Target, true);
						pair.Changed = true;
					}
				}
			}
			stale.Clear();
			// Keys are gathered first because Release removes from pairs.
			foreach (var key in pairs.Keys) if (!seen.Contains(key)) stale.Add(key);
			foreach (var key in stale) Release(key);
		} catch { Clear(); throw; }
	}

	internal void Clear() {
		stale.Clear();
		stale.AddRange(pairs.Keys);
		foreach (var key in stale) Release(key);
		stale.Clear(); seen.Clear();
	}

	void Release(long key) {
		Pair pair = pairs[key];
		pairs.Remove(key);
		// Only the last holder restores anything; earlier releases just drop their count.
		if (--pair.Users != 0) return;
		// The shared entry is removed only if it still refers to this record and not to a
		// replacement.
		if (sharedPairs.TryGetValue(key, out var shared) && shared == pair)
			sharedPairs.Remove(key);
		if (pair.Changed && pair.Mine != null && pair.Target != null
			&& Physics.GetIgnoreCollision(pair.Mine, pair.Target) != pair.OriginallyIgnored)
			Physics.IgnoreCollision(pair.Mine, pair.Target, pair.OriginallyIgnored);
	}

	static bool Usable(Collider collider) {
		return collider != null && collider.enabled
			&& collider.gameObject.activeInHierarchy && !collider.isTrigger;
	}

	static long Key(Collider a, Collider b) {
		int first = a.GetInstanceID(), second = b.GetInstanceID();
		if (first > second) { int value = first; first = second; second = value; }
		// Ordering the ids makes the key the same for either argument order. Casting through uint
		// stops a negative id from sign-extending over the high half.
		return ((long)(uint)first << 32) | (uint)second;
	}

	void FixedUpdate() { Refresh(); }
	void OnEnable() { Refresh(); }
	void OnDisable() { Clear(); }
	void OnDestroy() { Clear(); }
}
}
