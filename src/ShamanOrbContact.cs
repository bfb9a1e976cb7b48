namespace GuestMedic;

internal sealed class ShamanOrbContact
{
}
