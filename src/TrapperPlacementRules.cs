/*
 * Reports placement ready only after the object has stayed still, supported and ungrabbed for 0.2
 * seconds of physics time. Any step failing these limits, or with a non-finite or backwards time,
 * restarts the quiet period. For example, quiet from 3.0 returns true from 3.2 on.
 */
namespace GuestMedic {
internal sealed class TrapperPlacementRules {
	const float MaximumLinearSpeed = 0.1f;
	const float MaximumAngularSpeed = 0.5f;
	const double RequiredQuietSeconds = 0.2;
	double quietSince = double.NaN, lastTime = double.NaN;
	internal bool Ready(bool nativeReady, bool supported, bool grabbed, float linearSpeed,
		float angularSpeed, double physicsTime) {
		if (!(nativeReady && supported && !grabbed && linearSpeed >= 0
			&& linearSpeed <= MaximumLinearSpeed && angularSpeed >= 0
			&& angularSpeed <= MaximumAngularSpeed
			&& !double.IsNaN(physicsTime) && !double.IsInfinity(physicsTime))
			|| (!double.IsNaN(lastTime) && physicsTime < lastTime)) {
			quietSince = double.NaN; lastTime = physicsTime; return false;
		}
		lastTime = physicsTime;
		if (double.IsNaN(quietSince)) quietSince = physicsTime;
		return physicsTime - quietSince >= RequiredQuietSeconds;
	}
}
}
