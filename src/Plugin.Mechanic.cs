using BepInEx;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// An invalid observation clears the repair-start notice state, so the next valid repair start
    /// is reported again.
    /// </summary>
    private void ResetMechanicRepairNotice() => repairStartNotice.Observe(null, null, null, null, false);
}
