/*
 * Queues demon voice lines and releases them one at a time. Use, Queue and Health push lines into
 * a pending list of at most 16. TryNext, polled with the current time, pops the front line only
 * while the voice is idle and no sooner than 1.25 s after the last line. A revival line set by
 * Revived jumps ahead once its one-second delay passes, ignoring both the busy flag and the
 * spacing. Text maps each line to its English or Japanese wording.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic;

// Deterministic voice selection. A tracked line speaks on its first use and
// then on every third use after that.
internal sealed class DemonSpeechRules
{
    internal enum Line
    {
        Void, Beam, Telekinesis, Drain, Orb, Laugh, LowHealth, Revival, StageStart,
        PowerLocked, Awakening, VoidRestored, StrengthReturning, DestructionRestored,
        PowerFull, JumpRestored, TelekinesisRestored, MightReturning, ResilienceRestored,
        SpeedRestored, FormerPowerReturning, SightEnhanced, Good, Almost
    }
    /// <summary>
    /// Only the first five Line values, Void through Orb, have counters, and Use ignores every
    /// other line.
    /// </summary>
    private readonly int[] uses = new int[5];
    private readonly List<Line> pending = new();
    private bool low;
    private double reviveAt = -1, nextAt;
    internal void Use(Line line)
    {
        int i = (int)line;
        if (i < 0 || i >= uses.Length) return;
        if (uses[i] == 0) Queue(line);
        // The counter cycles 0, 1, 2, 0, so uses 1, 4 and 7 queue the line and the uses in between
        // stay silent.
        uses[i] = (uses[i] + 1) % 3;
    }
    internal void Queue(Line line)
    {
        // When the list is full, the newest queued entry is dropped to make room, so the list
        // never exceeds 16.
        if (pending.Count >= 16) pending.RemoveAt(pending.Count - 1);
        // Laugh goes to the front, ahead of any waiting line.
        if (line == Line.Laugh) pending.Insert(0, line);
        else pending.Add(line);
    }
    internal void Health(int hp)
    {
        if (hp <= 0) { low = false; return; }
        // LowHealth queues only on the transition below 100, and a reading of zero or less re-arms
        // it for the next life.
        if (hp < 100 && !low) Queue(Line.LowHealth);
        low = hp < 100;
    }
    internal void Revived(double now) => reviveAt = now + 1;
    internal bool TryNext(double now, bool voiceBusy, out Line line)
    {
        line = Line.Void;
        // Revival also resets nextAt, so the following queued line waits another 1.25 s.
        if (reviveAt >= 0 && now >= reviveAt) { reviveAt = -1; nextAt = now + 1.25; line = Line.Revival; return true; }
        if (voiceBusy || now < nextAt || pending.Count == 0) return false;
        line = pending[0]; pending.RemoveAt(0); nextAt = now + 1.25; return true;
    }
    internal void WorldReset()
    {
        pending.Clear();
        low = false;
        reviveAt = -1;
        nextAt = 0;
    }
    /// <summary>
    /// Reset also clears the use counters, so every tracked line speaks again on its next use.
    /// </summary>
    internal void Reset() { WorldReset(); Array.Clear(uses, 0, uses.Length); }

    internal static string Text(Line line, bool japanese) => line switch
    {
        Line.Void => japanese ? "ヴォイド" : "Void",
        Line.Beam => japanese ? "破壊光線" : "Destruction Beam",
        Line.Telekinesis => japanese ? "念力" : "Telekinesis",
        Line.Drain => japanese ? "お前の生命力を頂くぞ" : "I shall take your life force.",
        Line.Orb => japanese ? "魂を貰うぞ" : "I shall take your soul.",
        Line.Laugh => japanese ? "フハハハハ！" : "Mwahahahaha!",
        Line.LowHealth => japanese ? "存在を維持できない…" : "I cannot sustain my existence...",
        Line.Revival => japanese ? "我は死なぬ" : "I shall not die.",
        Line.StageStart => japanese ? "力を取り戻さねば…" : "I must regain my power...",
        Line.PowerLocked => japanese ? "まだ力が戻っていない" : "My power has not yet returned.",
        Line.Awakening => japanese ? "力の昂ぶりを感じる" : "I feel my power stirring.",
        Line.VoidRestored => japanese ? "ヴォイドの力を取り戻した" : "I have regained the power of the Void.",
        Line.StrengthReturning => japanese ? "力が戻ってきたぞ" : "My strength is returning.",
        Line.DestructionRestored => japanese ? "破壊の力を取り戻した" : "I have regained the power of destruction.",
        Line.JumpRestored => japanese ? "跳躍の力を取り戻した" : "I have regained the power of jumping.",
        Line.TelekinesisRestored => japanese ? "念力を取り戻した" : "I have regained telekinesis.",
        Line.MightReturning => japanese ? "膂力を取り戻した" : "I have regained my physical strength.",
        Line.ResilienceRestored => japanese ? "強靭さを取り戻した" : "I have regained my resilience.",
        Line.SpeedRestored => japanese ? "脚力を取り戻した" : "I have regained my leg strength.",
        Line.FormerPowerReturning => japanese ? "かつての力が戻ってきた" : "My former power is returning.",
        Line.PowerFull => japanese ? "フハハ！力を完全に取り戻したぞ！" : "Mwahaha! I have fully regained my power!",
        Line.SightEnhanced => japanese ? "視線の力が増した" : "The power of my gaze has grown.",
        Line.Good => japanese ? "いいぞ…" : "Good...",
        Line.Almost => japanese ? "もうすぐだ…" : "Almost there...",
        _ => throw new ArgumentOutOfRangeException(nameof(line)),
    };
}
