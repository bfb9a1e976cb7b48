namespace GuestMedic;

/// <summary>
/// The King's command lines. None means no notice is due.
/// </summary>
internal enum KingCommandNotice
{
    None, Bow, Insolent
}
