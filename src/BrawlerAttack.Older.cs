namespace GuestMedic;

// An enemy RPC arriving twice is distinct receipts but one hit.

internal sealed class BrawlerAttack
{
    /// <summary>
    /// Epoch is the combo this hit was committed under. Step is the step it used.
    /// </summary>
    internal object Epoch;
    internal int Step;
}
