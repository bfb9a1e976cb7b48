namespace GuestMedic;

internal sealed class ScoutTrackerNoticeRules
{
}
