/*
 * Scales energy costs by a percentage, carrying the remainder of whole-bar spends between calls.
 */
namespace GuestMedic;

internal sealed class AgentEnergyRules
{
    int percentDebt;

    internal int SpendBars(int vanillaBars, int percent = 75)
    {
        if (vanillaBars <= 0)
            return vanillaBars;
        // At 75%, spending 3 bars gives 225, so 2 bars and debt 25; the next 3 bars give 250, so 2
        // bars and debt 50; the fourth reaches 300 and spends 3.
        long scaled = (long)vanillaBars * percent + percentDebt;
        percentDebt = (int)(scaled % 100L);
        return (int)(scaled / 100L);
    }

    internal static float SpendAmount(float vanillaAmount, int percent = 75)
    {
        if (!(vanillaAmount > 0f))
            return vanillaAmount;
        return vanillaAmount * (percent / 100f);
    }
}
