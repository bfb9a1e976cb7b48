namespace GuestMedic;

/// <summary>
/// Values of MuscleRules.Phase. Active is phase 0, full strength before fatigue.
/// </summary>
internal static class MusclePhase
{
    internal const int Active = 0;
}
