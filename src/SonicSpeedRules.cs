namespace GuestMedic;

internal sealed class SonicSpeedRules
{
}
