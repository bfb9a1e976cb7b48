namespace GuestMedic;

internal enum DrawbackAttackKind
{
    None, Direct, Explosive, Firearm, Melee, SpecialPhysical, Staff, Strike
}
