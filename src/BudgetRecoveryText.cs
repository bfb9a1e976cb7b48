/*
 * Chooses Japanese or English wording for the repair or healing message.
 */
using System;

namespace GuestMedic;

/// <summary>Locale-aware wording for the Medic's higher-priority recovery responses.</summary>
internal static class BudgetRecoveryText
{
    /// <summary>
    /// Matches "ja" or any "ja-" tag, ignoring case, such as ja-JP. A null locale falls back to
    /// English.
    /// </summary>
    internal static bool IsJapanese(string locale) =>
        string.Equals(locale, "ja", StringComparison.OrdinalIgnoreCase) ||
        (locale != null && locale.StartsWith("ja-", StringComparison.OrdinalIgnoreCase));

    internal static string Message(bool repair, string locale) => IsJapanese(locale)
        ? (repair ? "修理可能" : "回復使用可能")
        : (repair ? "Repair available" : "Healing available");
}
