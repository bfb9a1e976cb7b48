namespace GuestMedic;

internal sealed class SessionRules
{
}
