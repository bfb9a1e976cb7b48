/*
 * Holds the fixed demon vitals, plus helpers that turn a stamina capacity into whole correction
 * steps of 10 and match weapon kind names case-insensitively.
 */
using System;

namespace GuestMedic;

internal static class DemonVitalRules
{
    internal const int Health = 1000;
    internal const int InitialHealth = Health;
    internal const int Stamina = 0;

    internal static int StaminaOverlay(int purchased, int target, float baseCapacity)
        => StaminaCorrection(baseCapacity, target) - Math.Max(0, purchased);

    internal static int StaminaCorrection(float capacity, int target = Stamina)
    {
        if (float.IsNaN(capacity) || float.IsInfinity(capacity)) return 0;
        // For example, capacity 45 toward target 0 gives -4.5, rounded to -5; a non-finite
        // capacity gives 0.
        return (int)Math.Round((target - capacity) / 10.0, MidpointRounding.AwayFromZero);
    }
    internal static int Remaining(int health) => Math.Max(0, health - 1);
    internal static bool WeaponKind(string? kind)
        => kind?.ToLowerInvariant() is "melee" or "staff" or "gun" or "grenade" or "mine" or "trap" or "launcher";
}
