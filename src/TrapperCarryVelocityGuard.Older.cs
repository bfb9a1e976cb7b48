/*
 * Decides each step whether velocity-based ignition of a carried object should be suppressed.
 * Suppression holds while a protected holder carries it. After release it continues for up to 0.75
 * seconds while the object moves, and ends once speed has stayed at or below 0.1 for 0.1 seconds.
 * Invalid input, backwards time, disallowed protection, an external impact or a holder mismatch
 * resets everything.
 */
namespace GuestMedic {
internal sealed class TrapperCarryVelocityGuard {
	internal const float StationarySpeed = 0.1f;
	internal const double ReleaseGraceSeconds = 0.75;
	internal const double StationarySeconds = 0.1;

	bool hasProtectedCarry, hasObservedTime, settling;
	double lastObservedTime, lastProtectedHeldTime, stationarySince;

	internal bool ShouldSuppressVelocityIgnition(
		bool protectionAllowed, bool heldProtected, bool anyHolder,
		float speed, double now, bool externalImpact = false) {
		if (double.IsNaN(now) || double.IsInfinity(now) || now < 0
			|| float.IsNaN(speed) || float.IsInfinity(speed) || speed < 0
			|| (hasObservedTime && now < lastObservedTime)
			|| !protectionAllowed || externalImpact
			|| (heldProtected && !anyHolder) || (anyHolder && !heldProtected)) {
			Reset();
			return false;
		}
		hasObservedTime = true;
		lastObservedTime = now;

		if (heldProtected) {
			hasProtectedCarry = true;
			lastProtectedHeldTime = now;
			settling = false;
			return true;
		}
		if (!hasProtectedCarry) return false;
		if (now - lastProtectedHeldTime >= ReleaseGraceSeconds) {
			Reset();
			return false;
		}
		if (speed > StationarySpeed) {
			settling = false;
			return true;
		}
		// The first still step starts the timer. For example, still at 2.00 and again at 2.10 ends
		// suppression at 2.10.
		if (!settling) {
			settling = true;
			stationarySince = now;
		} else if (now - stationarySince >= StationarySeconds) {
			Reset();
			return false;
		}
		return true;
	}

	internal void Reset() {
		hasProtectedCarry = false;
		hasObservedTime = false;
		lastObservedTime = lastProtectedHeldTime = stationarySince = 0;
		settling = false;
	}
}
}
