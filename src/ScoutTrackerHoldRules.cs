namespace GuestMedic;

internal sealed class ScoutTrackerHoldRules
{
}
