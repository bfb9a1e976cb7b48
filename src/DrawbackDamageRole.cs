namespace GuestMedic;

internal enum DrawbackDamageRole
{
    None, Medic, Brawler, Trapper, Blader, Muscle, Magnet
}
