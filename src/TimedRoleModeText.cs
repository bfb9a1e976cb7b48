/*
 * Builds the notice text for a tank or non-tank player in Japanese or English by locale. Started
 * gets the bare mode name with no suffix.
 */
namespace GuestMedic {
internal static class TimedRoleModeText {
	internal static string Message(bool tank, TimedRoleModeRules.NoticeKind kind, string locale) {
		if (BudgetRecoveryText.IsJapanese(locale))
			return (tank ? "無敵モード" : "パワーモード") +
				(kind == TimedRoleModeRules.NoticeKind.Ready ? "使用可能" : kind == TimedRoleModeRules.NoticeKind.Ended ? "終了" : "");
		return (tank ? "Invincible" : "Power mode") +
			(kind == TimedRoleModeRules.NoticeKind.Ready ? " available" : kind == TimedRoleModeRules.NoticeKind.Ended ? " ended" : "");
	}
}
}
