namespace GuestMedic;

internal enum RoleMenuAction
{
    None, Tap, Randomize
}
