/*
 * A fatigue cycle for a strength bonus, plus weapon-name and speech helpers. Step moves time
 * through four phases: 0 fills HeldSeconds while holding an eligible object, 1 drains Bonus by 2
 * each second, 2 waits 30 s at zero, and 3 restores Bonus by 2 each second back to 20 and phase 0.
 * Step returns bit 1 on entering phase 1 and bit 2 on returning to phase 0. MuscleSpeech holds the
 * matching fatigue, recovery and refusal lines.
 */
namespace GuestMedic;

internal sealed class MuscleRules
{
    internal const int MaximumBonus = 20;
    const int FatigueStep = 2;
    double elapsed;
    double releasedSeconds;

    /// <summary>
    /// Phase values as the presentation hooks read them. Playing is phase 0, full strength.
    /// </summary>
    internal static class PresentationPhase
    {
        internal const int Playing = 0;
    }

    internal int Bonus { get; private set; } = MaximumBonus;
    internal int Phase { get; private set; }
    internal double HeldSeconds { get; private set; }
    /// <summary>
    /// In phase 3 this maps recovery onto the 0-30 scale, so Bonus 10 gives 15; in other phases it
    /// is HeldSeconds.
    /// </summary>
    internal double FatigueSeconds => Phase == 3 ? 30.0 * (MaximumBonus - Bonus) / MaximumBonus : HeldSeconds;

    internal void Reset()
    {
        Bonus = MaximumBonus;
        Phase = 0;
        HeldSeconds = elapsed = releasedSeconds = 0.0;
    }

    internal int Step(double dt, bool holding) => Step(dt, holding, holding);
    internal int Step(double dt, bool holding, bool eligible) => Step(dt, holding, eligible, false);

    /// <summary>
    /// Loops so that one large dt can cross several phases. From phase 1 at Bonus 20, a dt of 12
    /// spends 10 s draining to 0 and 2 s of phase 2's wait. Non-finite or non-positive dt changes
    /// nothing, and outside phase 0 holding and eligible are ignored.
    /// </summary>
    internal int Step(double dt, bool holding, bool eligible, bool heavyEnemy)
    {
        if (double.IsNaN(dt) || double.IsInfinity(dt) || dt <= 0.0) return 0;
        int transitions = 0;
        while (dt > 1e-9)
        {
            if (Phase == 0)
            {
                if (!holding)
                {
                    // The first 5 s after release are grace, and only time beyond that drains
                    // HeldSeconds one to one. HeldSeconds 20 released for 7 s in one step becomes
                    // 18.
                    double released = Math.Min(dt, Math.Max(0.0, 5.0 - releasedSeconds));
                    releasedSeconds = Math.Min(5.0, releasedSeconds + released);
                    dt -= released;
                    HeldSeconds = Math.Max(0.0, HeldSeconds - dt);
                    break;
                }
                releasedSeconds = 0.0;
                // Holding an ineligible object freezes progress without draining it.
                if (!eligible) break;
                double rate = heavyEnemy ? 1.5 : 1.0;
                double filling = Math.Min(dt, Math.Max(0.0, 30.0 - HeldSeconds) / rate);
                HeldSeconds = Math.Min(30.0, HeldSeconds + filling * rate);
                dt -= filling;
                // Heavy enemies fill 1.5 times as fast. A non-heavy fill that lands exactly on 30
                // with no time left stays in phase 0 until the next positive step.
                if (HeldSeconds < 30.0 - 1e-9 || !heavyEnemy && dt <= 1e-9) break;
                Phase = 1;
                elapsed = 0.0;
                transitions |= 1;
                continue;
            }

            double wait = Phase == 2 ? 30.0 : 1.0;
            double advanced = Math.Min(dt, wait - elapsed);
            elapsed += advanced;
            dt -= advanced;
            if (elapsed < wait - 1e-9) break;
            elapsed = 0.0;
            if (Phase == 1)
            {
                // Bonus starts at 20 and moves by 2, so it reaches exactly 0 or 20 after ten
                // one-second ticks.
                Bonus -= FatigueStep;
                if (Bonus == 0) Phase = 2;
            }
            else if (Phase == 2)
            {
                Phase = 3;
            }
            else
            {
                Bonus += FatigueStep;
                if (Bonus == MaximumBonus)
                {
                    Phase = 0;
                    HeldSeconds = releasedSeconds = 0.0;
                    transitions |= 2;
                }
            }
        }
        return transitions;
    }
}

internal static class MuscleWeaponRules
{
    internal static bool ForbiddenComponent(string type) =>
        type != null && (type == "ItemCartLaser" || type.StartsWith("ItemGun", StringComparison.Ordinal) ||
            type.StartsWith("ItemStaff", StringComparison.Ordinal) ||
            type.StartsWith("ItemGrenade", StringComparison.Ordinal) ||
            type.StartsWith("ItemMine", StringComparison.Ordinal) ||
            type.StartsWith("ItemTrap", StringComparison.Ordinal));
}

internal static class MuscleSpeech
{
    /// <summary>
    /// Matches "ja" or any tag starting "ja-", ignoring case.
    /// </summary>
    internal static bool Japanese(string locale) => locale != null &&
        (locale.Equals("ja", StringComparison.OrdinalIgnoreCase) ||
         locale.StartsWith("ja-", StringComparison.OrdinalIgnoreCase));

    internal static string Text(int kind, int choice, string locale)
    {
        bool ja = Japanese(locale);
        // Folds any integer into 0..2, so -4 gives 1. Kind 0 is fatigue, 1 is recovery, 2 is
        // weapon refusal, and any other value gives the default line.
        choice = Math.Abs(choice % 3);
        if (kind == 0)
            return ja ? new[]{"筋疲労が…","カタボってきた","疲れた"}[choice]
                      : new[]{"My muscles are getting fatigued...","I'm going catabolic...","I'm tired."}[choice];
        if (kind == 1)
            return ja ? new[]{"みなぎってきた！","パワーーー！！！","筋トレを再開する"}[choice]
                      : new[]{"I'm feeling pumped!","POWERRRR!!!","Back to training."}[choice];
        if (kind == 2) return ja ? "こんな武器は不要だ" : "I don't need weapons like this.";
        return ja ? "優れた筋肉は怯まない！" : "Mighty muscles never flinch!";
    }
}
