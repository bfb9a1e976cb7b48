/*
 * Maps an ability notice to its Japanese or English speech line; any notice without a case,
 * including an undefined enum value, yields an empty string rather than null.
 */
namespace GuestMedic;

internal static class AbilitySpeechText
{
    internal static string Message(AbilityNotice notice, bool japanese)
    {
        switch (notice)
        {
            case AbilityNotice.Revived:
                return japanese ? "蘇生しました" : "Revived an ally.";
            case AbilityNotice.Repairing:
                return japanese ? "修理中" : "Repairing.";
            case AbilityNotice.RepairLimit:
                return japanese ? "修理限界" : "Repair limit reached.";
            case AbilityNotice.Full:
                return japanese ? "満腹" : "I'm stuffed";
            default:
                return "";
        }
    }
}
