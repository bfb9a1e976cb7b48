namespace GuestMedic;

internal sealed class ShamanRules
{
}
