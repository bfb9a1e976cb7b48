namespace GuestMedic;

/// <summary>
/// Expression slots of the game's face states. TongueOut is slot 4, the slot that TryShamanAbsorb
/// requires, so touching an orb with it active absorbs the orb.
/// </summary>
internal static class NativeState
{
    internal const int TongueOut = 4;
}
