/*
 * Paces overcharge speech to every third event and lets each effect bit through once per received
 * overcharge window.
 */
namespace GuestMedic;

internal sealed class MuscleOverchargeSpeechCadence
{
    int cycle;

    internal void Reset() => cycle = 0;

    internal bool Next()
    {
        // After Reset this speaks on the 1st, 4th, 7th and later calls in that pattern.
        bool speak = cycle == 0;
        cycle = (cycle + 1) % 3;
        return speak;
    }
}

internal sealed class MuscleOverchargeWindow
{
    double received;
    double sent;
    int consumed;
    bool active;

    internal void Begin(double now, double sentTime)
    {
        received = now;
        sent = sentTime;
        consumed = 0;
        active = true;
    }

    internal void Reset() => active = false;

    /// <summary>
    /// A bit passes once per window, only within 2 s after the receive time and only when sentTime
    /// is within 0.2 s of the one given to Begin. For example, after Begin(10, 9.9), Take(1, 11,
    /// 10.0) is true and a second Take with bit 1 is false.
    /// </summary>
    internal bool Take(int bit, double now, double sentTime)
    {
        if (!active || now < received || now - received > 2.0 || Math.Abs(sentTime - sent) > 0.2 ||
            (consumed & bit) != 0)
            return false;
        consumed |= bit;
        return true;
    }
}
