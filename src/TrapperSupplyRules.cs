/*
 * Records once whether the first observed start lacked a mine, and allows a single Reserve only in
 * that case. Later observations and further reserves change nothing.
 */
namespace GuestMedic {
internal sealed class TrapperSupplyRules {
	internal bool Checked { get; private set; }
	internal bool Needed { get; private set; }
	internal bool Reserved { get; private set; }
	internal void ObserveStart(bool hasMine) {
		if (Checked) return;
		Checked = true;
		Needed = !hasMine;
	}
	internal bool Reserve() {
		if (!Checked || !Needed || Reserved) return false;
		Reserved = true;
		return true;
	}
}
}
