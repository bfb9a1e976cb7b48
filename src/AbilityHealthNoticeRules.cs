/*
 * Checks whether a health cost can be paid and rate-limits a per-player notice, forgetting every
 * stored time whenever the session object changes.
 */
using System.Collections.Generic;

namespace GuestMedic;

internal sealed class AbilityHealthNoticeRules
{
    internal const double RepeatDelay = 5d;

    object session;
    readonly Dictionary<string, double> last = new Dictionary<string, double>();

    internal static bool CanPay(int health, int cost)
    {
        // Health must stay strictly above the cost, so 5 health cannot pay a cost of 5.
        return cost >= 0 && health > cost;
    }

    internal static string Text(bool japanese)
    {
        return japanese ? "体力不足" : "Not enough health";
    }

    internal bool Reserve(object currentSession, string player, double now)
    {
        if (session != currentSession)
        {
            session = currentSession;
            last.Clear();
        }
        if (session == null || string.IsNullOrEmpty(player) || double.IsNaN(now) || double.IsInfinity(now) || now < 0d)
            return false;
        // With a stored time of 10, a call at 14 is refused and one at 15 passes; a time earlier
        // than the stored one is allowed.
        if (last.TryGetValue(player, out double previous) && now >= previous && now - previous < RepeatDelay)
            return false;
        last[player] = now;
        return true;
    }
}
