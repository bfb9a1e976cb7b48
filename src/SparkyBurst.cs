namespace GuestMedic;

/// <summary>
/// One Bolt Zap burst: started by a toggle with energy left, ended after Shots fired shots or by Stop.
/// </summary>
internal sealed class SparkyBurst
{
    internal const int Shots = 5;
    private int fired;
    internal bool Active { get; private set; }

    /// <summary>
    /// A running burst is not restarted, and a gun without energy does not start one.
    /// </summary>
    internal void Start(bool energy)
    {
        if (Active || !energy) return;
        Active = true;
        fired = 0;
    }

    internal void Stop()
    {
        Active = false;
        fired = 0;
    }

    /// <summary>
    /// Only a shot that really fired counts toward the burst.
    /// </summary>
    internal void ShotAccepted(bool shot)
    {
        if (Active && shot && ++fired >= Shots) Stop();
    }
}
