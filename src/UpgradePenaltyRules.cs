namespace GuestMedic;

/// <summary>
/// How far to move a player's visible upgrade count so that a role hides exactly its levels.
/// </summary>
internal static class UpgradePenaltyRules
{
    /// <summary>
    /// Negative removes levels, positive gives hidden ones back. Only levels the player has can be
    /// hidden: with 1 visible, none hidden and 2 to hide, the delta is -1, and a later purchase gives
    /// -1 again. Hiding more than the target gives the surplus back.
    /// </summary>
    internal static int Delta(int current, int hidden, int levels)
    {
        current = System.Math.Max(0, current);
        hidden = System.Math.Max(0, hidden);
        levels = System.Math.Max(0, levels);
        if (hidden > levels) return hidden - levels;
        return -System.Math.Min(current, levels - hidden);
    }
}
