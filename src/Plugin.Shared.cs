using BepInEx;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// A role's contact hit may stun only a present enemy that is neither a Beamer nor a Slow
    /// Walker, the two kinds the Zombie's contact stun leaves out as well.
    /// </summary>
    private static bool RoleContactStunAllowed(Enemy enemy) =>
        enemy && !enemy.GetComponent<EnemyBeamer>() && !enemy.GetComponent<EnemySlowWalker>();
}
