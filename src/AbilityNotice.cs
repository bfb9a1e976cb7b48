namespace GuestMedic;

/// <summary>
/// Spoken ability notices; AbilitySpeechText gives their lines.
/// </summary>
internal enum AbilityNotice
{
    Revived, Repairing, RepairLimit, Full
}
