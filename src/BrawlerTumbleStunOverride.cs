/*
 * The constructor saves a hurt collider's stun settings and forces a Custom-type stun, enabled
 * only when allowed, for the given duration (2 s by default). Restore puts the saved values back
 * and expects the same collider.
 */
namespace GuestMedic;

/// <summary>Temporarily forces native Cannonball stun, then restores the nested collider's state.</summary>
internal sealed class BrawlerTumbleStunOverride
{
    internal const float Duration = 2.0f;
    private readonly bool originalEnabled;
    private readonly float originalTime;
    private readonly EnemyType originalType;

    internal BrawlerTumbleStunOverride(HurtCollider collider, bool allowed = true,
        float duration = Duration)
    {
        originalEnabled = collider.enemyStun;
        originalTime = collider.enemyStunTime;
        originalType = collider.enemyStunType;
        // Passing allowed as false turns stun off on the collider until Restore, instead of
        // leaving the original setting.
        collider.enemyStun = allowed;
        collider.enemyStunTime = duration;
        collider.enemyStunType = EnemyType.Custom;
    }

    internal void Restore(HurtCollider collider)
    {
        collider.enemyStun = originalEnabled;
        collider.enemyStunTime = originalTime;
        collider.enemyStunType = originalType;
    }
}
