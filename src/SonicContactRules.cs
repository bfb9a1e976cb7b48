namespace GuestMedic;

internal sealed class SonicContactRules
{
}
