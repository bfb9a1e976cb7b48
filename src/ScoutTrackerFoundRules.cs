namespace GuestMedic;

internal sealed class ScoutTrackerFoundRules
{
}
