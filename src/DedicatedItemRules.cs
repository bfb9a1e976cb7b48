/*
 * Holds the Medic drone drain scaling and the localized denial text for each dedicated role
 * number.
 */
using System;

namespace GuestMedic;

/// <summary>Dedicated-role item tuning and guidance recognised without depending on Unity natives.</summary>
internal static class DedicatedItemRules
{
    internal static float MedicDroneDrain(float nativeRate)
    {
        // A negative or non-finite rate throws instead of being scaled. Otherwise the rate is cut
        // to three quarters: 4 becomes 3.
        if (float.IsNaN(nativeRate) || float.IsInfinity(nativeRate) || nativeRate < 0f)
            throw new ArgumentOutOfRangeException(nameof(nativeRate));
        return nativeRate * 0.75f;
    }

    /// <summary>
    /// The language test comes from RoleExplanationText.IsJapanese. Role numbers not listed yield
    /// an empty string in either language.
    /// </summary>
    internal static string DeniedText(int role, string locale) => RoleExplanationText.IsJapanese(locale)
        ? (role == 27 ? "これはインフルエンサーしか使えない"
            : role == 24 ? "これはトレーダーしか持てない"
            : role == 6 ? "これはスカウトしか持てない"
            : role == 0 ? "これはメディックしか持てない"
            : role == 9 ? "これはブレイダーしか持てない"
            : role == 17 ? "これはアサシンしか持てない"
            : role == 21 ? "これはガンスリンガーしか持てない" : "")
        : (role == 27 ? "Only the Influencer can use this."
            : role == 24 ? "Only the Trader can hold this."
            : role == 6 ? "Only the Scout can hold this."
            : role == 0 ? "Only the Medic can hold this."
            : role == 9 ? "Only the Blader can hold this."
            : role == 17 ? "Only Assassin can hold this."
            : role == 21 ? "Only the Gunslinger can hold this." : "");
}
