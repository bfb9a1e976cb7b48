namespace GuestMedic;

internal static class ShamanImpactRules
{
    /// <summary>
    /// True only when the hit really lowered the enemy's health.
    /// </summary>
    internal static bool Damaged(int before, int after) => after < before;
}
