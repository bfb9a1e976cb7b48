namespace GuestMedic;

internal enum AbilityNotice
{
    Revived, Repairing, RepairLimit, Full
}
