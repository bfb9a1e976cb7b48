namespace GuestMedic;

internal sealed class ZombieRules
{
}
