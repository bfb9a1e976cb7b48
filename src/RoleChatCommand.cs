namespace GuestMedic;

/// <summary>
/// The chat commands: /roles, /self, /quit and /c (AbilityStatus). None is any other text.
/// </summary>
internal enum RoleChatCommand
{
    None, Roles, Self, Quit, AbilityStatus
}
