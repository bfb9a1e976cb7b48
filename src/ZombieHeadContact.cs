namespace GuestMedic;

internal sealed class ZombieHeadContact
{
}
