/*
 * Tracks the orbs absorbed by one Demon and derives the health and stamina caps, five unlockable
 * abilities and a speech milestone. Absorb increments the count and then takes one of four paths.
 * It marks the first orb, or frees the Demon once it holds 10 orbs after 2100 stage seconds.
 * Otherwise it unlocks a candidate ability chosen by the caller, or counts an ordinary absorption.
 * Milestone reports the line from the latest Absorb call if that call spoke.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Per-Demon orb awakening progression, including timing and ability candidates.</summary>
internal sealed class DemonProgressRules
{
    internal enum Ability { Telekinesis, Jump, Knockback, Void, Beam }

    /// <summary>
    /// Indexed by the Ability enum value, so the enum order must match the properties below.
    /// </summary>
    private readonly bool[] unlocked = new bool[5];
    private double firstOrbAt = -1.0;
    private double jumpAt = -1.0;
    private double knockbackAt = -1.0;
    private double nextUnlockAt;
    private int ordinaryAbsorptions;
    private bool spoke;
    private DemonSpeechRules.Line lastLine;

    internal int Orbs { get; private set; }
    /// <summary>
    /// Caps grow by 20 health and 10 stamina per orb until Free, then become 10000 and 5000: 5 orbs
    /// give 1100 health and 50 stamina.
    /// </summary>
    internal int MaximumHealth => Free ? 10000 : (int)Math.Min(int.MaxValue, 1000L + 20L * Orbs);
    internal int MaximumStamina => Free ? 5000 : (int)Math.Min(int.MaxValue, 10L * Orbs);
    internal bool Knockback => unlocked[2];
    internal bool Void => unlocked[3];
    internal bool Jump => unlocked[1];
    internal bool Telekinesis => unlocked[0];
    internal bool Beam => unlocked[4];
    internal bool Free { get; private set; }
    internal int AuraDamage => 5;
    internal float AuraRange => 10f;
    internal int StrengthBonus => 0;
    internal int SpeedBonus => 0;

    internal void Reset()
    {
        Orbs = 0;
        Free = false;
        Array.Clear(unlocked, 0, unlocked.Length);
        firstOrbAt = jumpAt = knockbackAt = -1.0;
        nextUnlockAt = 0.0;
        ordinaryAbsorptions = 0;
        spoke = false;
    }

    internal List<Ability> Candidates(double now)
    {
        var candidates = new List<Ability>();
        // No candidates before the second orb, within 50 s of the first orb, or before the 50 s
        // gap after the last unlock.
        if (Orbs < 2 || firstOrbAt < 0 || now < firstOrbAt + 50 || now < nextUnlockAt) return candidates;
        if (!Telekinesis) candidates.Add(Ability.Telekinesis);
        if (!Jump) candidates.Add(Ability.Jump);
        if (!Knockback) candidates.Add(Ability.Knockback);
        // Void needs Knockback held for 100 s, and Beam needs Jump held for 100 s, so these two
        // appear only in later rounds.
        if (Knockback && now >= knockbackAt + 100 && !Void) candidates.Add(Ability.Void);
        if (Jump && now >= jumpAt + 100 && !Beam) candidates.Add(Ability.Beam);
        return candidates;
    }

    internal void Absorb(double now, double stageElapsed, Func<int, int> choose)
    {
        // Clearing spoke first makes Milestone reflect only this call.
        spoke = false;
        if (Orbs < int.MaxValue) Orbs++;
        if (Orbs == 1)
        {
            firstOrbAt = now;
            Speak(DemonSpeechRules.Line.Orb);
            return;
        }
        // Freeing takes priority over unlocking and happens only once.
        if (!Free && Orbs >= 10 && stageElapsed >= 2100)
        {
            Free = true;
            Speak(DemonSpeechRules.Line.PowerFull);
            return;
        }
        var candidates = Candidates(now);
        if (candidates.Count > 0)
        {
            int pick;
            // choose receives the candidate count and must return an index in range. Any other
            // value throws after Orbs has already been increased.
            pick = choose(candidates.Count);
            if (pick < 0 || pick >= candidates.Count) throw new ArgumentOutOfRangeException(nameof(choose));
            var ability = candidates[pick];
            unlocked[(int)ability] = true;
            // Each unlock moves the next possible unlock at least 50 s later.
            nextUnlockAt = now + 50;
            switch (ability)
            {
                case Ability.Telekinesis: Speak(DemonSpeechRules.Line.TelekinesisRestored); break;
                case Ability.Jump: jumpAt = now; Speak(DemonSpeechRules.Line.JumpRestored); break;
                case Ability.Knockback: knockbackAt = now; Speak(DemonSpeechRules.Line.ResilienceRestored); break;
                case Ability.Void: Speak(DemonSpeechRules.Line.VoidRestored); break;
                default: Speak(DemonSpeechRules.Line.DestructionRestored); break;
            }
            return;
        }
        // Every third absorption without an unlock speaks the Awakening line. The counter persists
        // across unlocks and is cleared only by Reset.
        ordinaryAbsorptions = (ordinaryAbsorptions + 1) % 3;
        if (ordinaryAbsorptions == 0) Speak(DemonSpeechRules.Line.Awakening);
    }

    private void Speak(DemonSpeechRules.Line line)
    {
        spoke = true;
        lastLine = line;
    }

    /// <summary>
    /// line holds the last spoken line even when the result is false, so check the result first.
    /// </summary>
    internal bool Milestone(out DemonSpeechRules.Line line)
    {
        line = lastLine;
        return spoke;
    }
}
