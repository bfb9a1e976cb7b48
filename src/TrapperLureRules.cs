/*
 * Filters which enemy states the trapper lure may redirect, and picks the nearest candidate within
 * a 5-unit radius.
 */
using System;

namespace GuestMedic;

internal static class TrapperLureRules
{
    internal const float Radius = 5f;
    internal const double Interval = 2.0;
    internal const double ScanInterval = 0.1;

    /// <summary>
    /// A state passes if it starts with a listed prefix and contains no "Attack". Prefixes such as
    /// AttackPlayer can never pass that test, so attack states are admitted only by the exact names
    /// at the end. Example: ChaseFast passes, ChaseAttack fails, AttackPlayerOver passes.
    /// </summary>
    internal static bool CanRedirectWalker(string state)
    {
        if (string.IsNullOrEmpty(state))
        {
            return false;
        }
        string[] eligible = { "Idle", "Roam", "Investigate", "Notice",
            "PlayerNotice", "GoToPlayer", "GotoPlayer", "PlayerGoTo",
            "MoveToPlayer", "Seek", "Chase", "TargetPlayer",
            "DiscoverPlayer", "Sneak", "Leave", "LookUnder", "AttackPlayer",
            "BackToNavmesh", "BackToNavMesh", "Retarget", "Search", "GoToTarget" };
        foreach (string prefix in eligible)
        {
            if (state.StartsWith(prefix, StringComparison.Ordinal)
                && state.IndexOf("Attack", StringComparison.Ordinal) < 0)
            {
                return true;
            }
        }
        return state == "AttackPlayer" || state == "AttackPlayerOver"
            || state == "AttackPlayerBackToNavMesh" || state == "GoToPlayerAngry"
            || state == "PlayerSpotted";
    }

    /// <summary>
    /// Compares squared distances against 25 and skips non-finite or negative values; the strict
    /// less-than keeps the earlier candidate on a tie.
    /// </summary>
    internal static bool Prefer(float squareDistance, float best)
        => !float.IsNaN(squareDistance) && !float.IsInfinity(squareDistance)
            && squareDistance >= 0f && squareDistance <= Radius * Radius
            && squareDistance < best;
}
