namespace GuestMedic;

internal enum VulnerableRole
{
    None, Mechanic, Bird, Bomber, Sonic
}
