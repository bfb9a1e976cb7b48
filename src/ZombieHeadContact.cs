using System;
using UnityEngine;

namespace GuestMedic;

/// <summary>
/// Forwards a body's collisions as (pair, other collider, touching). The pair packs this
/// component's instance ID in the high 32 bits and the other collider's in the low 32.
/// </summary>
internal sealed class ZombieHeadContact : MonoBehaviour
{
    internal Action<long, Collider, bool> Contact;

    private void OnCollisionEnter(Collision collision) => Report(collision, true);

    private void OnCollisionStay(Collision collision) => Report(collision, true);

    private void OnCollisionExit(Collision collision) => Report(collision, false);

    private void Report(Collision collision, bool touching)
    {
        Collider other = collision != null ? collision.collider : null;
        if (!other) return;
        long pair = ((long)(uint)GetInstanceID() << 32) | (uint)other.GetInstanceID();
        Contact?.Invoke(pair, other, touching);
    }
}
