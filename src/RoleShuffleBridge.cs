namespace GuestMedic;

internal sealed class RoleShuffleBridge
{
}
