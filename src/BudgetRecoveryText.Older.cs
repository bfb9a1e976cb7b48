/*
 * Picks the repair or healing availability message. It is in Japanese for the locale "ja" or any
 * "ja-" locale, ignoring case, and in English otherwise, including for null.
 */
namespace GuestMedic;

using System;

internal static class BudgetRecoveryText
{
    internal static bool IsJapanese(string locale) =>
        string.Equals(locale, "ja", StringComparison.OrdinalIgnoreCase)
        || (locale != null
            && locale.StartsWith("ja-", StringComparison.OrdinalIgnoreCase));

    internal static string Message(bool repair, string locale) => IsJapanese(locale)
        ? repair ? "修理使用可能" : "回復使用可能"
        : repair ? "Repair available" : "Healing available";
}
