namespace GuestMedic;

/// <summary>
/// Roles whose outgoing damage RoleDrawbackDamageRules scales. None leaves damage unchanged.
/// </summary>
internal enum DrawbackDamageRole
{
    None, Medic, Magnet, Trapper, Brawler, Blader, Muscle
}
