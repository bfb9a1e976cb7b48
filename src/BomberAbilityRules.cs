/*
 * Stateless formulas for Bomber damage, revival health and countdown text.
 */
using System;

namespace GuestMedic;

/// <summary>Pure Bomber tuning formulas shared with native game values and tests.</summary>
internal static class BomberAbilityRules
{
    internal static int Damage(int health)
    {
        if (health <= 30) return 100;
        if (health <= 50) return 160;
        // Above 50 health, damage grows by 3 per point: health 60 gives 160 + 30 = 190. The sum is
        // computed as a long and clamped to int.MaxValue.
        return (int)Math.Min(int.MaxValue, 160L + (health - 50L) * 3L);
    }

    internal static int Damage(int health, int maximum)
    {
        long damage = Damage(health);
        // At or above a positive maximum, 100 is added: health 100 of 100 gives 310 + 100 = 410.
        if (maximum > 0 && health >= maximum) damage += 100;
        return (int)Math.Min(int.MaxValue, damage);
    }

    /// <summary>
    /// Number 1 gives 100%, 2 gives 90% and 9 gives 20%. Ten or more gives 1%, and zero or below
    /// gives 100%.
    /// </summary>
    internal static int RevivalPercent(int number) =>
        number < 10 ? 100 - Math.Max(0, number - 1) * 10 : 1;

    /// <summary>
    /// The result is never below 1: maximum 100 at 1% gives 1, and a non-positive maximum is
    /// treated as 1.
    /// </summary>
    internal static int RevivalHealth(int maximum, int number) =>
        (int)Math.Max(1L, (long)Math.Max(1, maximum) * RevivalPercent(number) / 100L);

    internal static string Countdown(int value, bool japanese) => value == 3
        ? (japanese ? "自爆まで3" : "Self-destruct in 3") : value.ToString();
}
