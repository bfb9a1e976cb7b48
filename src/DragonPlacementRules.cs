/*
 * Geometry helpers for placing the dragon's breath carrier. CarrierPose aligns a carrier so its
 * emitter sits at a given point and facing. The two view helpers pull a point back along the aim
 * axis relative to the camera. OutsideBody pushes a mount point along the mouth's forward
 * direction until it clears the listed body boxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic;

// Keeps the claw-hit shape locked while adding a small thickness margin.
internal static class DragonPlacementRules
{
    internal const float Clearance = 0.15f;
    internal const float CameraAdjustmentLimit = Clearance;

    internal static void CarrierPose(Vector3 emitter, Quaternion facing, Vector3 offset,
        Quaternion relative, out Vector3 position, out Quaternion rotation)
    {
        // The rotation is chosen so that rotation * relative equals facing, and the offset point
        // then lands exactly on emitter.
        rotation = facing * Quaternion.Inverse(relative);
        position = emitter - rotation * offset;
    }

    internal static Vector3 BehindView(Vector3 origin, Vector3 camera, Vector3 aim,
        float margin)
    {
        aim = aim.normalized; float along = Vector3.Dot(origin - camera, aim);
        // Moves origin back until it sits margin behind the camera plane across aim; a point
        // already that far back is unchanged.
        return origin - aim * Mathf.Max(0f, along + margin);
    }

    // Used when the nearest terrain/hazard hit is already behind the live
    // body center (for example, the enemy sits against a wall). Pull the clamp
    // back by at most Clearance.
    internal static Vector3 NearBodyBehindView(Vector3 origin, Vector3 camera,
        Vector3 aim, float margin)
    {
        aim = aim.normalized;
        float along = Vector3.Dot(origin - camera, aim) + margin;
        if (float.IsNaN(along) || float.IsInfinity(along)) return origin;
        // Same pull-back as BehindView, but the step is capped at Clearance and a non-finite
        // result keeps origin.
        return origin - aim * Mathf.Min(Clearance, Mathf.Max(0f, along));
    }

    internal static Vector3 OutsideBody(Vector3 mouth, Vector3 forward,
        IList<Bounds> bodies, float carrierRadius)
    {
        forward = forward.normalized;
        if (forward.sqrMagnitude < 0.5f || float.IsNaN(carrierRadius) || float.IsInfinity(carrierRadius))
            throw new ArgumentException("Invalid Dragon mount geometry.");
        float progress = 0.02f;
        Vector3 mount = mouth + forward * progress;
        for (int pass = 0; pass <= bodies.Count; pass++)
        {
            bool advanced = false;
            foreach (Bounds body in bodies)
            {
                // Each box grows by the carrier radius, with a negative radius treated as 0, plus
                // Clearance.
                Vector3 margin = Vector3.one * (Mathf.Max(0f, carrierRadius) + Clearance);
                Vector3 min = body.min - margin, max = body.max + margin;
                if (mount.x < min.x || mount.x > max.x || mount.y < min.y ||
                    mount.y > max.y || mount.z < min.z || mount.z > max.z) continue;
                float exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    float component = forward[axis];
                    // Never rely on a divide-by-epsilon; exact convergence
                    // would throw or choose NaN without a trace.
                    if (component > 1e-6f) exit = Mathf.Min(exit, (max[axis] - mount[axis]) / component);
                    else if (component < -1e-6f) exit = Mathf.Min(exit, (min[axis] - mount[axis]) / component);
                }
                // The mount jumps to where the ray leaves the inflated box, plus 0.01; with
                // forward +x, mouth x 0, radius 0.1 and box max x 1, exit is 1.25 - 0.02 and
                // progress becomes 1.26.
                progress += exit + 0.01f;
                mount = mouth + forward * progress;
                advanced = true;
            }
            if (!advanced) break;
        }
        return mount;
    }
}
