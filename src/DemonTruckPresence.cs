/*
 * Decides on each call whether the player stands in the truck by querying physics for room volumes
 * around the player, reaching private members of RoomVolumeCheck through reflection. A missing
 * member, an unready mask or an exception returns the caller's cached flag, and source names which
 * path produced the answer.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic;

// Reads the game's live truck capsule first and falls back to the cached flag.
internal static class DemonTruckPresence
{
    internal static bool Read(RoomVolumeCheck? check, bool cached, out string source)
    {
        source = "cached"; if (!check) { source = "no-room-check"; return cached; }
        try
        {
            MethodInfo? capsule = AccessTools.Method(typeof(RoomVolumeCheck), "TryGetPlayerCapsule");
            if (capsule == null) { source = "cached:missing-capsule-method"; return cached; }
            object[] args = { Vector3.zero, Vector3.zero, 0f };
            Collider[] overlaps;
            int mask = (LayerMask)AccessTools.Field(typeof(RoomVolumeCheck), "Mask").GetValue(check);
            if (mask == 0) { source = "cached:room-mask-not-ready"; return cached; }
            // MethodInfo.Invoke writes the out parameters back into args, which supplies the
            // capsule's two end points and its radius.
            if ((bool)capsule.Invoke(check, args))
            {
                source = "live-capsule";
                overlaps = Physics.OverlapCapsule((Vector3)args[0], (Vector3)args[1], (float)args[2], mask, QueryTriggerInteraction.Collide);
            }
            else
            {
                // Without a capsule, the room check's own box is used, falling back to the
                // transform's scale when no size was recorded.
                Vector3 size = (Vector3)AccessTools.Field(typeof(RoomVolumeCheck), "currentSize").GetValue(check);
                if (size == Vector3.zero) size = check.transform.localScale;
                Vector3 offset = (Vector3)AccessTools.Field(typeof(RoomVolumeCheck), "CheckPosition").GetValue(check);
                source = "live-box";
                overlaps = Physics.OverlapBox(check.transform.position + check.transform.rotation * offset,
                    size / 2f, check.transform.rotation, mask, QueryTriggerInteraction.Collide);
            }
            foreach (Collider collider in overlaps)
            {
                if (!collider) continue;
                RoomVolume? volume = collider.GetComponent<RoomVolume>();
                if (!volume) volume = collider.GetComponentInParent<RoomVolume>();
                if (volume && volume.Truck) return true;
            }
            // A successful live query that finds no truck volume returns false rather than the
            // cached value.
            return false;
        }
        catch (Exception exception) { source = "cached:" + exception.GetBaseException().GetType().Name; return cached; }
    }
}
