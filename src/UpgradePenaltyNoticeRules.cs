namespace GuestMedic;

/// <summary>
/// The spoken notice after an upgrade item was swallowed by a role's hidden levels.
/// </summary>
internal static class UpgradePenaltyNoticeRules
{
    /// <summary>
    /// Totals count visible and hidden levels together. A use counts only when it raised the total
    /// and the total is still within the hidden limit. The result is how many further uses will be
    /// swallowed, plus this one when countCurrent is set. Limit 2, totals 0 then 1 give 1.
    /// </summary>
    internal static int Remaining(long before, long after, int limit, bool countCurrent)
    {
        if (before < 0 || after <= before || limit <= 0 || after > limit) return 0;
        return (int)(limit - after) + (countCurrent ? 1 : 0);
    }

    internal static string Text(int remaining, bool japanese)
    {
        if (remaining <= 0) return "";
        if (japanese) return "このアップグレードは役職の短所で無効になった。あと" + remaining + "回は無効になる";
        return remaining == 1
            ? "My role absorbed this upgrade. The next one will be absorbed too."
            : "My role absorbed this upgrade. The next " + remaining + " will be absorbed too.";
    }
}
