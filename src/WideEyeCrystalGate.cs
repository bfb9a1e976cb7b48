namespace GuestMedic;

/// <summary>
/// Wide eyes are the Crazy expression. Crazy pupils (or a held energy crystal, which forces them)
/// that show up while the expression is off are the crystal's doing, and they block the expression
/// until they have been gone for 0.5 s, so a crystal never sets off a wide-eye ability.
/// </summary>
internal sealed class WideEyeCrystalGate
{
    internal const double ClearSeconds = 0.5;
    private bool blocked;
    private double seenAt = double.NegativeInfinity;

    /// <summary>
    /// Null when the game has no Crazy expression to read.
    /// </summary>
    internal bool? Read(double now, bool crystal, bool? expression)
    {
        if (expression == null) return null;
        if (crystal)
        {
            if (expression == false) blocked = true;
            seenAt = now;
        }
        else if (blocked && !(now - seenAt < ClearSeconds)) blocked = false;
        return expression.Value && !blocked;
    }
}
