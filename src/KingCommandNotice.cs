namespace GuestMedic;

internal enum KingCommandNotice
{
    None, Bow, Insolent
}
