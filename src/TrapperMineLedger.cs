/*
 * Holds distinct mines. Each Register first prunes entries the caller's predicate reports gone,
 * then adds the new mine only if it exists and is not already listed.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic {
internal sealed class TrapperMineLedger<T> {
	readonly List<T> mines = new List<T>();
	internal int Count => mines.Count;
	internal bool Contains(T mine) { return mines.Contains(mine); }
	internal void Clear() { mines.Clear(); }
	internal void Register(T mine, Predicate<T> exists) {
		mines.RemoveAll(item => !exists(item));
		if (!exists(mine) || mines.Contains(mine)) return;
		mines.Add(mine);
	}
}
}
