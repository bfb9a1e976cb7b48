namespace GuestMedic;

/// <summary>
/// How an attack reached its target. Direct comes first, so an unset kind counts as Direct.
/// </summary>
internal enum DrawbackAttackKind
{
    Direct, Melee, Firearm, Staff, Explosive, Strike, SpecialPhysical
}
