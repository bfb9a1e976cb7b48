namespace GuestMedic;

/// <summary>
/// Keys for the shop's NegotiationRules, which count points as ints. Stock is the one shop goal.
/// </summary>
internal static class NegotiatedGoal
{
    internal const int Stock = 1;
}
