namespace GuestMedic;

/// <summary>One attack's reserved combo state. Effects must report against this retained step.</summary>
internal sealed class BrawlerAttack
{
    /// <summary>
    /// Epoch matches the combo's epoch only after Commit; a combo Reset makes it stale.
    /// </summary>
    internal object Epoch = null!;
    internal int Step;
}
