/*
 * Keeps a stack of active hit frames, each tying a victim to an enemy flag and an optional source.
 * Find returns the most recently entered frame for a victim by reference equality. Exit removes a
 * given frame wherever it sits, so overlapping scopes stay independent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic {
	internal sealed class TankHitScope {
		internal sealed class Frame { internal object Victim; internal bool Enemy; internal object Source; }
		readonly List<Frame> frames = new List<Frame>();
		internal Frame Enter(object victim, bool enemy, object source = null) {
			var frame = new Frame { Victim = victim, Enemy = enemy, Source = source };
			frames.Add(frame);
			return frame;
		}
		internal Frame Find(object victim) {
			for (var i = frames.Count - 1; i >= 0; --i) if (frames[i].Victim == victim) return frames[i];
			return null;
		}
		internal void Exit(Frame frame) { if (frame != null) frames.Remove(frame); }
		internal void Clear() { frames.Clear(); }
	}
}
