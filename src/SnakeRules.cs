namespace GuestMedic;

/// <summary>Firearm energy and tranquilliser rules shared by the Scout and the old Snake kata.</summary>
internal static class SnakeRules
{
    /// <summary>
    /// The Scout's firearms use 75% energy, except a Human Gun (revolver). The Snake's own gun or
    /// a tranquilliser in the Snake's hands use the dedicated kata share. Everything else is 100.
    /// </summary>
    internal static int EnergyPercent(bool scout, bool snake, bool snakeGun, bool tranq, bool revolver)
    {
        if (snake && (snakeGun || tranq)) return GunKataRules.EnergyPercent(true);
        return scout && !revolver ? 75 : 100;
    }

    /// <summary>
    /// A tranquilliser shot stuns or freezes twice as long. Zero, negative and non-finite times are
    /// returned unchanged.
    /// </summary>
    internal static float TranqDuration(float seconds) =>
        seconds > 0f && !float.IsInfinity(seconds) ? seconds * 2f : seconds;
}
