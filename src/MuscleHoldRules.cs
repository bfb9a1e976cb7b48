/*
 * Stateless filters deciding what a held object counts as for muscle strength. They pick out
 * enemies whose required force exceeds 2.8 times the maximum, valuables of volume 3 to 6, and
 * exempt carts, weapons and traps by item type or component type name.
 */
namespace GuestMedic;

internal static class MuscleHoldRules
{
    internal static bool CountsEnemyRequiredStrength(float requiredForce, float forceMax)
    {
        if (float.IsNaN(requiredForce) || float.IsInfinity(requiredForce) ||
            requiredForce <= 0f || float.IsNaN(forceMax) || float.IsInfinity(forceMax) ||
            forceMax <= 0f)
            return false;
        // Compare in double arithmetic so the threshold stays at 2.8x despite float rounding.
        double threshold = forceMax * 2.8;
        // A tolerance of at least 1e-6, or 1e-6 relative, keeps values sitting at the threshold
        // from counting. With forceMax 10, 28 does not count while 28.1 does. Non-finite or
        // non-positive inputs never count.
        return requiredForce > threshold + Math.Max(1e-6, Math.Abs(threshold) * 1e-6);
    }

    internal static bool CountsValuableVolume(int volume) =>
        volume is 3 or 4 or 5 or 6;

    /// <summary>
    /// The match ignores case; a null type falls to default and is not exempt.
    /// </summary>
    internal static bool ExemptItemType(string type)
    {
        switch (type?.ToLowerInvariant())
        {
            case "cart":
            case "mine":
            case "trap":
            case "pocket_cart":
            case "melee":
            case "staff":
            case "gun":
            case "grenade":
            case "launcher":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Uses ordinal prefix matches and also exempts every name MuscleWeaponRules forbids.
    /// </summary>
    internal static bool ExemptComponent(string type) =>
        type != null && (type == "PhysGrabCart" || type.StartsWith("ItemCart", StringComparison.Ordinal) ||
            type.StartsWith("ItemMelee", StringComparison.Ordinal) || MuscleWeaponRules.ForbiddenComponent(type));
}
