using System;
using UnityEngine;

namespace GuestMedic;

/// <summary>Reports every collider that touches the orb it sits on; the owner sets Touch.</summary>
internal sealed class ShamanOrbContact : MonoBehaviour
{
    internal Action<Collider> Touch;

    private void OnCollisionEnter(Collision collision) => Report(collision);

    private void OnCollisionStay(Collision collision) => Report(collision);

    private void Report(Collision collision)
    {
        if (collision != null && collision.collider) Touch?.Invoke(collision.collider);
    }
}
