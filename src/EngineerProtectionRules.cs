/*
 * Passes NaN, infinite and non-positive break forces through unchanged, scales finite positive
 * forces to seventy percent, and defines a two-second release window.
 */
namespace GuestMedic
{
    internal static class EngineerProtectionRules
    {
        internal const float ReleaseSeconds = 2f;
        internal static float BreakForce(float force)
        {
            return float.IsNaN(force) || float.IsInfinity(force) || force <= 0f ? force : force * 0.7f;
        }
    }
}
