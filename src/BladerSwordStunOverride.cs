/*
 * The constructor saves the hurt collider's stun settings. It then rewrites or disables stun
 * depending on where the target falls in the EnemyType order. Restore writes the saved values
 * back, so it must receive the same collider.
 */
namespace GuestMedic;

/// <summary>Scopes sword stun to eligible named enemies and restores native hurt-collider state.</summary>
internal sealed class BladerSwordStunOverride
{
    private readonly bool enabled;
    private readonly float duration;
    private readonly EnemyType type;

    internal BladerSwordStunOverride(HurtCollider collider, EnemyType target, bool doubleSword = false)
    {
        enabled = collider.enemyStun;
        duration = collider.enemyStunTime;
        type = collider.enemyStunType;
        var ceiling = doubleSword ? EnemyType.Hidden : EnemyType.Custom;
        // With the double sword, any target ordered after Hidden loses stun entirely instead of
        // keeping the native setting.
        if (doubleSword && target > EnemyType.Hidden)
        {
            collider.enemyStun = false;
            return;
        }
        // Targets from Tick through the ceiling get a 1 s stun of the ceiling's type. Any other
        // target keeps the collider's original settings.
        if (target >= EnemyType.Tick && target <= ceiling)
        {
            collider.enemyStun = true;
            collider.enemyStunTime = 1f;
            collider.enemyStunType = ceiling;
        }
    }

    internal void Restore(HurtCollider collider)
    {
        collider.enemyStun = enabled;
        collider.enemyStunTime = duration;
        collider.enemyStunType = type;
    }
}
