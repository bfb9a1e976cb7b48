/*
 * Holds one Rigidbody level while it is supported: Begin freezes vertical position and X and Z
 * rotation, recording only the constraint bits it added, and End removes just those, so
 * constraints the body already had survive. Switching bodies ends the old one first.
 */
using UnityEngine;

namespace GuestMedic;

internal sealed class TraderBridgeSupport
{
    private const RigidbodyConstraints Mask = RigidbodyConstraints.FreezePositionY
        | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
    private Rigidbody body;
    private RigidbodyConstraints added;

    internal bool Active => body;

    internal void Begin(Rigidbody value)
    {
        if (body != value)
        {
            End();
        }
        if (!value)
        {
            return;
        }
        // added is computed only when the body is taken; later Begin calls on it re-apply the mask
        // and zero vertical velocity and X/Z spin again.
        if (!body)
        {
            body = value;
            added = Mask & ~body.constraints;
        }
        body.constraints |= Mask;
        var velocity = body.linearVelocity;
        velocity.y = 0;
        body.linearVelocity = velocity;
        var spin = body.angularVelocity;
        spin.x = spin.z = 0;
        body.angularVelocity = spin;
    }

    internal void End()
    {
        if (body)
        {
            body.constraints &= ~added;
        }
        body = null;
        added = 0;
    }
}
