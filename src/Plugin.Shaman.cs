using System;
using System.Collections.Generic;
using System.Linq;

namespace GuestMedic;

public sealed partial class Plugin
{
    internal enum SoulNotice { Death, Location, PositionWarning, Bound }

    /// <summary>
    /// Soul notices waiting to be spoken, in order. One entry per target and kind; an entry can be
    /// taken once its ready time has come.
    /// </summary>
    internal sealed class ShamanSpeechQueue<T>
    {
        internal sealed class Entry
        {
            internal SoulNotice Kind;
            internal T Target;
            internal float ReadyAt;
        }

        private readonly List<Entry> entries = new List<Entry>();
        internal int Count => entries.Count;

        /// <summary>
        /// A Bomber's death waits out the Bomber's revival delay, so a revived Bomber is dropped
        /// from the queue before it is announced.
        /// </summary>
        internal void Enqueue(T target, SoulNotice kind, float now, bool bomberDeath)
        {
            if (entries.Any(e => e.Kind == kind && EqualityComparer<T>.Default.Equals(e.Target, target))) return;
            entries.Add(new Entry { Kind = kind, Target = target, ReadyAt = now + (bomberDeath ? (float)BomberLife.ReviveDelay + 0.5f : 0f) });
        }

        internal void RemoveAll(Predicate<Entry> match) => entries.RemoveAll(match);
        internal void RemoveTarget(T target) => entries.RemoveAll(e => EqualityComparer<T>.Default.Equals(e.Target, target));
        internal void Clear() => entries.Clear();

        /// <summary>
        /// Takes the oldest entry whose ready time has come; entries still waiting keep their place.
        /// </summary>
        internal bool TryTakeReady(float now, out Entry entry)
        {
            entry = entries.FirstOrDefault(e => now >= e.ReadyAt);
            if (entry == null) return false;
            entries.Remove(entry);
            return true;
        }
    }
}
