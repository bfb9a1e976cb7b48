/*
 * Records which voice objects start speaking while Send is dispatching them. Send makes the voice
 * the dispatch target only for the length of its callback, then restores the previous target, so
 * nested sends unwind in order. Started, reported when a voice begins, marks the voice as forced
 * only if it is the current target. IsForced reads that mark later.
 */
using System;
using System.Runtime.CompilerServices;

namespace GuestMedic
{
    internal sealed class ForcedSpeechState<T> where T : class
    {
        T dispatch;
        ConditionalWeakTable<T, Mark> forced = new ConditionalWeakTable<T, Mark>();

        internal void Send(T voice, Action send)
        {
            T previous = dispatch;
            dispatch = voice;
            // The finally block restores the outer target even when the callback throws, so a
            // failed send cannot leave a voice marked as dispatching.
            try { send(); } finally { dispatch = previous; }
        }

        internal void Started(T voice)
        {
            if (voice == null) return;
            // Any earlier mark is dropped first. A voice that starts again outside a Send call
            // therefore stops counting as forced.
            forced.Remove(voice);
            if (System.Object.ReferenceEquals(voice, dispatch)) forced.Add(voice, new Mark());
        }

        internal bool IsDispatching { get { return dispatch != null; } }
        internal bool IsForced(T voice) { Mark mark; return voice != null && forced.TryGetValue(voice, out mark); }
        internal void Clear() { dispatch = null; forced = new ConditionalWeakTable<T, Mark>(); }

        sealed class Mark { }
    }
}
