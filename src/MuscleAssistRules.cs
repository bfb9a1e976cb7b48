/*
 * Pads a grab to at least four grabbers: the owner counts 1 + (4 - realCount) times, so with 2
 * real grabbers the owner counts 3 times and the total matches EffectiveCount 4.
 */
namespace GuestMedic;

internal static class MuscleAssistRules
{
    internal const int MinimumGrabbers = 4;

    internal static int OwnerCopies(int realCount) =>
        1 + Math.Max(0, MinimumGrabbers - Math.Max(1, realCount));

    internal static int EffectiveCount(int realCount) =>
        Math.Max(MinimumGrabbers, realCount);
}
