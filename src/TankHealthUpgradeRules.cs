namespace GuestMedic;

/// <summary>
/// Maximum health for a number of Health upgrade levels: 100 plus 20 per level, the same 20 per
/// level that the Mimic, Mage and Sparky health code uses.
/// </summary>
internal static class TankHealthUpgradeRules
{
    const int BaseHealth = 100, PerLevel = 20;

    /// <summary>
    /// Negative levels count as 0 and the result saturates at int.MaxValue.
    /// </summary>
    internal static int Maximum(int levels) =>
        (int)System.Math.Min(int.MaxValue, BaseHealth + (long)System.Math.Max(0, levels) * PerLevel);
}
