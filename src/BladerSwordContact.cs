using System;
using UnityEngine;

namespace GuestMedic;

/// <summary>Fires on either side of a collider pair; the owner filtered it before attaching.</summary>
public sealed class BladerSwordContact : MonoBehaviour
{
    internal PhysGrabObject Sword = null!;
    internal Action<PhysGrabObject, Collider> Contact = null!;

    private void OnCollisionEnter(Collision collision) => Report(collision);

    private void OnCollisionStay(Collision collision) => Report(collision);

    /// <summary>
    /// Enter and Stay both report here, so one touch can report on every physics step. A destroyed
    /// sword or collider is skipped.
    /// </summary>
    private void Report(Collision collision)
    {
        if (Sword && collision != null && collision.collider)
            Contact?.Invoke(Sword, collision.collider);
    }
}
