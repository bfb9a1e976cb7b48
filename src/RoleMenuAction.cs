namespace GuestMedic;

/// <summary>
/// What one frame of the host menu key asks for: nothing, a tap that opens or closes the panel, or a
/// long hold that randomizes roles.
/// </summary>
internal enum RoleMenuAction
{
    None, Tap, Randomize
}
