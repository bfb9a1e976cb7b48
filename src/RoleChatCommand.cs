namespace GuestMedic;

internal enum RoleChatCommand
{
    None, Roles, Self, Quit, AbilityStatus
}
