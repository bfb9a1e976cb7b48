/*
 * Temporarily makes a HurtCollider stun enemies as VeryHeavy for Duration seconds. The constructor
 * saves the collider's previous stun flag, time and type before overwriting them, and Restore
 * writes those saved values back.
 */
namespace GuestMedic;

// Restore in the same owner to prevent cross-scenario leakage.
internal sealed class BrawlerTumbleStunOverride
{
    internal const float Duration = 2f;
    readonly bool originalEnabled;
    readonly float originalTime;
    readonly EnemyType originalType;

    /// <summary>
    /// Restore must get this same collider, because the saved values belong to it alone.
    /// </summary>
    internal BrawlerTumbleStunOverride(HurtCollider collider)
    {
        originalEnabled = collider.enemyStun;
        originalTime = collider.enemyStunTime;
        originalType = collider.enemyStunType;
        collider.enemyStun = true;
        collider.enemyStunTime = Duration;
        collider.enemyStunType = EnemyType.VeryHeavy;
    }

    internal void Restore(HurtCollider collider)
    {
        collider.enemyStun = originalEnabled;
        collider.enemyStunTime = originalTime;
        collider.enemyStunType = originalType;
    }
}
