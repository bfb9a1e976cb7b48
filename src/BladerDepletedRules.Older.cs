/*
 * With zero, negative or non-finite energy, every hit deals 1 damage instead of its normal value.
 */
namespace GuestMedic
{
    internal static class BladerDepletedRules
    {
        internal static bool HasEnergy(float energy)
        {
            return !float.IsNaN(energy) && !float.IsInfinity(energy) && energy>0;
        }

        internal static int Damage(float energy,int normalDamage)
        {
            if(!HasEnergy(energy)) return 1;
            return normalDamage;
        }
    }
}
