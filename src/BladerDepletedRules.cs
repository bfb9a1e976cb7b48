/*
 * Only a finite, positive energy counts as charged, so NaN and infinity never do. Without energy
 * the sword deals 1 damage instead of its normal damage.
 */
namespace GuestMedic;

/// <summary>Finite-energy policy for the Blader sword.</summary>
internal static class BladerDepletedRules
{
    internal static bool HasEnergy(float energy) => !float.IsNaN(energy) && !float.IsInfinity(energy) && energy > 0f;
    internal static int Damage(float energy, int normalDamage) => HasEnergy(energy) ? normalDamage : 1;
}
