namespace GuestMedic;

public sealed partial class Plugin
{
    internal enum SoulNotice { Death, Location, PositionWarning, Bound }

    internal sealed class ShamanSpeechQueue<T>
    {
        internal sealed class Entry { }
    }
}
