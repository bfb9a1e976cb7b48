/*
 * Detects a crouch-and-look-down gesture held for half a second, with Step called every update.
 * Looking down while standing, then crouching while still looking down, starts a 0.5-second hold.
 * The hold fires once if the view stays down, and standing up or looking away cancels it.
 * Disallowed input, or a non-finite or backwards time, restarts tracking without firing.
 */
namespace GuestMedic {
internal sealed class TrapperRules {
	internal const double HoldSeconds = 0.5;
	internal const float ForwardDistance = 0.3f;
	internal static bool LookingDown(double forwardY) {
		return Finite(forwardY) && forwardY <= -0.9396926;
	}

	bool initialized, previousCrouch, standingReady, holding;
	double readyAt, lastTime;

	internal void Reset() { initialized = standingReady = holding = false; }
	internal bool Step(bool allowed, bool crouched, bool lookingDown, double now) {
		if (!allowed || !Finite(now)) { Reset(); return false; }
		if (!initialized || now < lastTime) {
			Reset(); initialized = true;
			previousCrouch = crouched; lastTime = now;
			// The first sample only records state and never fires.
			standingReady = !crouched && lookingDown;
			return false;
		}
		lastTime = now;
		bool entered = crouched && !previousCrouch;
		previousCrouch = crouched;
		if (!crouched) { holding = false; standingReady = lookingDown; return false; }
		if (entered) {
			holding = standingReady && lookingDown;
			standingReady = false;
			readyAt = now + HoldSeconds;
		}
		if (!lookingDown) holding = false;
		if (!holding || now < readyAt) return false;
		holding = false;
		return true;
	}
	static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
}
}
