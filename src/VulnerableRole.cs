namespace GuestMedic;

/// <summary>
/// Roles that take extra damage as their drawback. None takes no extra damage.
/// </summary>
internal enum VulnerableRole
{
    None, Mechanic, Bird, Bomber, Sonic
}
