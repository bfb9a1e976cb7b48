namespace GuestMedic;

internal static class SparkyChargeRules
{
    /// <summary>
    /// A finite energy from 0 to 100, full included.
    /// </summary>
    internal static bool Valid(float energy) => !float.IsNaN(energy) && !float.IsInfinity(energy) && energy >= 0f && energy <= 100f;

    /// <summary>
    /// Energy lost between two valid readings; a gain or an invalid reading counts as nothing spent.
    /// </summary>
    internal static float Spent(float before, float after) => Valid(before) && Valid(after) && after < before ? before - after : 0f;
}
