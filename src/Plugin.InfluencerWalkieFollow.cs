/*
 * Issues a pair of walkie-talkies to a selected player and can turn either one into a floating
 * follower of a player. Harmony patches on PhysGrabObject Throw, GrabLinkRPC and GrabStarted
 * report grabs and releases into a per-object InfluencerFollower state, where a gesture tracker
 * decides whether a release means "follow". On the host or in singleplayer, the ItemWalkieTalkie
 * FixedUpdate prefix turns a pending follow into a target. It then steers the rigidbody with
 * forces and teleports, and skips the native update while following. Box-open hooks compare the
 * walkies present before and after opening to capture the two new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Picks a drop point 0.55 ahead of the owner and 0.25 to one side. With forward (0,0,1), side
    /// is (1,0,0), so index 0 gets direction (-0.25,0,0.55) on the owner's left and index 1 gets
    /// the right. A downward ray then looks for a surface to rest on.
    /// </summary>
    private Vector3 InfluencerDeliveryPosition(int index)
    {
        Vector3 start = influencerOwner.transform.position;
        Vector3 forward = Vector3.ProjectOnPlane(influencerOwner.transform.forward, Vector3.up).normalized;
        // A forward vector that is almost vertical projects to nearly zero, so world forward is
        // used instead of normalizing noise.
        if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        Vector3 direction = forward * .55f + side * (index == 0 ? -.25f : .25f);
        RaycastHit[] rays = Physics.RaycastAll(start + Vector3.up * 0.3f, direction.normalized, direction.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        // Any obstruction between the owner and the offset point, other than player colliders,
        // cancels the offset so the item drops at the owner's feet instead of beyond a wall.
        if (rays.Any(h => !h.collider.GetComponentInParent<PlayerAvatar>() && !h.collider.GetComponentInParent<PlayerController>())) direction = Vector3.zero;
        // The ray starts 1 above the point and reaches 3 down; hits are sorted nearest first so
        // the highest usable surface wins.
        foreach (RaycastHit hit in Physics.RaycastAll(start + direction + Vector3.up, Vector3.down, 3f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null || hit.collider.GetComponentInParent<PlayerController>() != null || hit.collider.GetComponentInParent<Enemy>() != null) continue;
            PhysGrabObject phys = hit.collider.GetComponentInParent<PhysGrabObject>();
            // Objects someone is holding are skipped, since they may move away from under the
            // item.
            if (phys != null && phys.playerGrabbing.Any(g => g != null && g.grabbed)) continue;
            // The surface must not be another influencer item and must have normal.y of at least
            // 0.65, so steep slopes are skipped. The result is lifted 0.2 so the item does not
            // spawn inside the floor.
            if ((phys == null || InfluencerItem(phys) == null) && hit.normal.y >= .65f) return hit.point + Vector3.up * .2f;
        }
        // If no hit qualifies, the item hangs 0.2 above the computed point.
        return start + direction + Vector3.up * .2f;
    }

    private void PlaceInfluencerWalkie(KataItem item, int index) => item.Phys.Teleport(InfluencerDeliveryPosition(index), Quaternion.identity);

    /// <summary>
    /// Marks the item Ready at once but records a ready time half a second ahead and a ready frame
    /// two frames ahead. The owner is whoever is selected at creation time.
    /// </summary>
    private KataItem MakeInfluencerItem(GameObject obj) => new KataItem { Object = obj, Phys = obj.GetComponent<PhysGrabObject>(), Equip = obj.GetComponent<ItemEquippable>(), Battery = obj.GetComponent<ItemBattery>(), Owner = influencerSelected, ReadyAt = Time.timeAsDouble + .5, ReadyFrame = Time.frameCount + 2, Ready = true };

    /// <summary>
    /// Clears pit returns and followers first so nothing keeps steering items about to be
    /// destroyed. It then detaches any player still inside a walkie and destroys both walkies and
    /// the box. Finally it resets every issuing flag and the delivery slots.
    /// </summary>
    private void CleanupInfluencerEquipment()
    {
        ClearInfluencerPitReturns();
        ClearInfluencerFollowers();
        foreach (KataItem item in influencerWalkies)
        {
            ItemWalkieTalkie walkie = item?.Object == null ? null : item.Object.GetComponent<ItemWalkieTalkie>();
            // Only the host or a singleplayer game detaches occupants. A reflection failure is
            // logged rather than thrown, so the rest of the cleanup still runs.
            if (walkie != null && FieldValue<PlayerAvatar>(walkie, "inThisWalkie") != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                try { RequiredMethod(typeof(ItemWalkieTalkie), "UpdateInThisWalkiePlayer").Invoke(walkie, new object[] { null }); }
                catch (Exception e) { Logger.LogWarning("Influencer disconnect cleanup: " + e.GetBaseException().Message); }
            }
        }
        // Both walkie slots are cleared by reference whether or not they hold an item.
        for (int i = 0; i < 2; i++) DestroyGunKataItem(ref influencerWalkies[i], "Influencer");
        DestroyGunKataItem(ref influencerBox, "Influencer");
        influencerEquipmentIssued = false; influencerBoxOpening = false; influencerSpawningBox = false; influencerEquipmentAt = 0d; influencerFloorDelivery = false;
        influencerDeliverySlots.Clear();
    }

    /// <summary>
    /// Requires authority, a selected player, a ready map, an unpaused game (timeScale above 0) and
    /// the Main game state. Every hook checks it again on entry.
    /// </summary>
    private bool InfluencerFollowReady => InfluencerAuthority && influencerSelected != null && mapReady && Time.timeScale > 0f && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
    /// <summary>
    /// Throw is a prefix so the release is seen while the grab data still exists. GrabLinkRPC
    /// covers multiplayer grabs and GrabStarted covers solo ones. The FixedUpdate prefix can
    /// suppress the native walkie update.
    /// </summary>
    private void InitializeInfluencerFollow() { InitializeInfluencerFollowImpact(); influencerPatches.Patch(RequiredMethod(typeof(PhysGrabObject), "Throw"), prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerFollowThrowBefore))); influencerPatches.Patch(RequiredMethod(typeof(PhysGrabObject), "GrabLinkRPC"), postfix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerFollowGrabRpc))); influencerPatches.Patch(RequiredMethod(typeof(PhysGrabObject), "GrabStarted"), postfix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerFollowSoloGrab))); influencerPatches.Patch(RequiredMethod(typeof(ItemWalkieTalkie), "FixedUpdate"), prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerFollowFixedBefore))); }

    /// <summary>
    /// Only walkies that are ready, presented and still alive take part in following.
    /// </summary>
    private KataItem InfluencerFollowItem(PhysGrabObject phys) => phys == null ? null : influencerWalkies.FirstOrDefault(i => i != null && i.Phys == phys && i.Object != null && i.Ready && i.Presented);
    /// <summary>
    /// Creates the follower state the first time an object is seen, so callers never get null.
    /// </summary>
    private InfluencerFollower FollowState(PhysGrabObject phys)
    {
        if (!influencerFollowers.TryGetValue(phys, out InfluencerFollower value)) influencerFollowers.Add(phys, value = new InfluencerFollower());
        return value;
    }
    private void ClearInfluencerFollowers() { influencerFollowers.Clear(); CleanupInfluencerTeleportEffect(); }
    /// <summary>
    /// Clears target, pending target, contact and timers and resets the idle and stuck trackers.
    /// The gesture is left untouched, so callers reset it separately when the whole gesture should
    /// be abandoned.
    /// </summary>
    private static void StopInfluencerFollower(InfluencerFollower state)
    {
        state.Target = null; state.Pending = null; state.InputGrabber = null; state.ContactTarget = null;
        state.PendingContact = false;
        state.ContactAt = state.ContactCheckAt = 0d;
        state.TeleportAt = state.NudgeAt = state.RecoveryLogAt = 0d;
        state.HasAnchor = false; state.Idle.Reset(); state.Stuck.Reset();
    }

    /// <summary>
    /// Starts gesture tracking for a grab. If the grabbing player is the one inside the paired
    /// walkie, any follow is stopped instead. Gesture.Begin, keyed by grabber id and revision,
    /// gates the rest; a refused begin leaves the state unchanged.
    /// </summary>
    private void ObserveInfluencerFollowGrab(PhysGrabObject phys, PhysGrabber grab, int revision)
    {
        if (!InfluencerFollowReady || InfluencerFollowItem(phys) == null || grab == null || grab.playerAvatar == null || !native.CanUse(grab.playerAvatar)) return;
        InfluencerFollower state = FollowState(phys);
        ItemWalkieTalkie walkie = phys.GetComponent<ItemWalkieTalkie>();
        ItemWalkieTalkie other = walkie == null ? null : FieldValue<ItemWalkieTalkie>(walkie, "otherWalkie");
        if (other != null && FieldValue<PlayerAvatar>(other, "inThisWalkie") == grab.playerAvatar) { StopInfluencerFollower(state); state.Gesture.Reset(); return; }
        if (!state.Gesture.Begin(grab.GetInstanceID(), revision, Time.timeAsDouble)) return;
        StopInfluencerFollower(state); state.InputGrabber = grab;
        // A second player holding the same object cancels the gesture, because tracking assumes a
        // single hand.
        if (phys.playerGrabbing.Any(g => g != null && g != grab && g.grabbed && InfluencerHeldObject(g) == phys)) { state.Gesture.Reset(); state.InputGrabber = null; return; }
        SampleInfluencerFollowMotion(phys, state, grab);
    }
    /// <summary>
    /// Feeds the gesture the heights of the pull point and the object centre, both relative to the
    /// holding player's feet. Samples are taken only from the grabber that began the gesture.
    /// </summary>
    private void SampleInfluencerFollowMotion(PhysGrabObject phys, InfluencerFollower state, PhysGrabber grab)
    {
        if (grab == null || grab.playerAvatar == null || state.InputGrabber != grab) return;
        float playerY = grab.playerAvatar.transform.position.y;
        Vector3 pullerPosition = FieldValue<Vector3>(grab, "physGrabPointPullerPosition");
        state.Gesture.Observe(grab.GetInstanceID(), pullerPosition.y - playerY, phys.centerPoint.y - playerY, Time.timeAsDouble);
    }
    /// <summary>
    /// Handles the release. If the grab start was missed, it first tries to begin with the
    /// grabber's current revision. After a final sample and contact update, the pull point's offset
    /// from the grab point decides the gesture. A recent contact with a usable player makes that
    /// player the pending target; otherwise the releasing player is.
    /// </summary>
    private void ObserveInfluencerFollowRelease(PhysGrabObject phys, PhysGrabber grab)
    {
        if (!InfluencerFollowReady || grab == null || grab.playerAvatar == null || !native.CanUse(grab.playerAvatar) || InfluencerFollowItem(phys) == null) return;
        InfluencerFollower state = FollowState(phys);
        if (state.InputGrabber != grab) ObserveInfluencerFollowGrab(phys, grab, FieldValue<int>(grab, "grabRevision"));
        if (state.InputGrabber != grab) return;
        if (phys.playerGrabbing.Any(g => g != null && g != grab && g.grabbed && InfluencerHeldObject(g) == phys)) { StopInfluencerFollower(state); state.Gesture.Reset(); return; }
        SampleInfluencerFollowMotion(phys, state, grab);
        UpdateInfluencerFollowContact(phys, state, grab, true);
        Transform point = grab.physGrabPoint;
        Vector3 local = FieldValue<Vector3>(grab, "physGrabPointPullerPosition") - (point == null ? phys.centerPoint : point.position);
        if (!state.Gesture.Release(grab.GetInstanceID(), local.y, local.magnitude, Time.timeAsDouble)) return;
        state.PendingContact = state.ContactTarget != null && native.CanUse(state.ContactTarget) && InfluencerDroneRules.RecentContact(Time.timeAsDouble - state.ContactAt);
        // The pending follow can only start 0.10 s later and expires after 10 s.
        state.Pending = state.PendingContact ? state.ContactTarget : grab.playerAvatar; state.PendingAt = Time.timeAsDouble; state.PendingReadyAt = Time.timeAsDouble + .10;
    }
    /// <summary>
    /// Harmony prefix on Throw, where __0 is the throwing grabber. Exceptions are logged so the
    /// native throw still runs.
    /// </summary>
    private static void InfluencerFollowThrowBefore(PhysGrabObject __instance, PhysGrabber __0)
    {
        Plugin plugin = Current;
        if (plugin == null || !plugin.InfluencerFollowReady || plugin.InfluencerFollowItem(__instance) == null) return;
        try { plugin.ObserveInfluencerFollowRelease(__instance, __0); }
        catch (Exception e) { plugin.Logger.LogWarning("Walkie throw follow: " + e.GetBaseException().Message); }
    }

    /// <summary>
    /// When the grabbedPhysGrabObject field is empty, falls back to the PhysGrabObject above the
    /// grabbed transform.
    /// </summary>
    private static PhysGrabObject InfluencerHeldObject(PhysGrabber grab)
    {
        if (grab == null) return null;
        PhysGrabObject value = FieldValue<PhysGrabObject>(grab, "grabbedPhysGrabObject");
        return value == null && grab.grabbedObjectTransform != null ? grab.grabbedObjectTransform.GetComponentInParent<PhysGrabObject>() : value;
    }
    /// <summary>
    /// Multiplayer grab postfix: __0 is the grabber's view id, __5 the grab revision and __6 the
    /// message info. The grab is ignored unless the view's owner sent it, the grabber still holds
    /// this object and the revision matches.
    /// </summary>
    private static void InfluencerFollowGrabRpc(PhysGrabObject __instance, int __0, int __5, PhotonMessageInfo __6)
    {
        Plugin plugin = Current;
        if (plugin == null || !plugin.InfluencerFollowReady || !SemiFunc.IsMultiplayer() || plugin.InfluencerFollowItem(__instance) == null) return;
        try
        {
            PhotonView view = PhotonView.Find(__0); PhysGrabber grab = view == null ? null : view.GetComponent<PhysGrabber>();
            if (grab == null || !SemiFunc.OwnerOnlyRPC(__6, view) || !grab.grabbed || InfluencerHeldObject(grab) != __instance || FieldValue<int>(grab, "grabRevision") != __5) return;
            plugin.ObserveInfluencerFollowGrab(__instance, grab, __5);
        }
        catch (Exception e) { plugin.Logger.LogWarning("Walkie follow grab: " + e.GetBaseException().Message); }
    }
    /// <summary>
    /// Singleplayer has no RPC revision, so a local counter is incremented on each grab to give
    /// Gesture.Begin a new revision every time.
    /// </summary>
    private static void InfluencerFollowSoloGrab(PhysGrabObject __instance, PhysGrabber __0)
    {
        Plugin plugin = Current;
        if (plugin == null || SemiFunc.IsMultiplayer() || !plugin.InfluencerFollowReady || plugin.InfluencerFollowItem(__instance) == null || __0 == null) return;
        plugin.ObserveInfluencerFollowGrab(__instance, __0, ++plugin.FollowState(__instance).SoloRevision);
    }
    /// <summary>
    /// Returning false skips the native walkie FixedUpdate, which happens only while
    /// MoveInfluencerFollower is actively moving the body. Clients always run the native code. An
    /// exception discards the state and hands control back to the native code.
    /// </summary>
    private static bool InfluencerFollowFixedBefore(ItemWalkieTalkie __instance)
    {
        Plugin plugin = Current;
        if (plugin == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        PhysGrabObject phys = FieldValue<PhysGrabObject>(__instance, "physGrabObject");
        if (phys == null || !plugin.InfluencerFollowReady || plugin.InfluencerFollowItem(phys) == null) return true;
        InfluencerFollower state = plugin.FollowState(phys);
        try { return !plugin.MoveInfluencerFollower(__instance, phys, state); }
        catch (Exception e) { StopInfluencerFollower(state); state.Gesture.Reset(); plugin.influencerFollowers.Remove(phys); plugin.Logger.LogWarning("Walkie follow released: " + e.GetBaseException().Message); return true; }
    }
    /// <summary>
    /// Returns true only when it has moved the body this step. Invalid, dead, inactive or equipped
    /// items end following. The pending target is promoted to the active target here, and while
    /// held only the gesture is updated.
    /// </summary>
    private bool MoveInfluencerFollower(ItemWalkieTalkie walkie, PhysGrabObject phys, InfluencerFollower state)
    {
        KataItem item = InfluencerFollowItem(phys);
        if (!InfluencerFollowReady || item == null || phys.rb == null || FieldValue<bool>(phys, "dead") || !phys.gameObject.activeInHierarchy || (item.Equip != null && item.Equip.IsEquipped()))
        { StopInfluencerFollower(state); state.Gesture.Reset(); return false; }
        bool grabbed = phys.playerGrabbing.Any(g => g != null && g.grabbed && InfluencerHeldObject(g) == phys);
        if (grabbed)
        {
            PhysGrabber[] grabbers = phys.playerGrabbing.Where(g => g != null && g.grabbed && InfluencerHeldObject(g) == phys).ToArray();
            // Zero or several grabbers cannot drive a single-hand gesture, so following stops.
            if (grabbers.Length != 1) { StopInfluencerFollower(state); state.Gesture.Reset(); return false; }
            PhysGrabber grab = grabbers[0];
            if (state.InputGrabber != grab) ObserveInfluencerFollowGrab(phys, grab, FieldValue<int>(grab, "grabRevision"));
            if (state.InputGrabber == grab)
            {
                SampleInfluencerFollowMotion(phys, state, grab);
                UpdateInfluencerFollowContact(phys, state, grab, false);
            }
        }
        if (state.Pending != null)
        {
            // A pending target that becomes unusable or waits more than 10 s is dropped along with
            // the gesture.
            if (!native.CanUse(state.Pending) || Time.timeAsDouble - state.PendingAt > 10d) { StopInfluencerFollower(state); state.Gesture.Reset(); return false; }
            // While the item is still held or the 0.10 s delay has not passed, the native update
            // keeps running.
            if (grabbed || Time.timeAsDouble < state.PendingReadyAt) return false;
            // A contact-based target skips the gesture check; otherwise an unfinished gesture
            // cancels the follow.
            if (!state.Gesture.Finish() && !state.PendingContact) { StopInfluencerFollower(state); return false; }
            state.InputGrabber = null; state.Target = state.Pending; state.Pending = null; state.TeleportAt = state.NudgeAt = state.RecoveryLogAt = 0d; state.HasAnchor = false; state.Idle.Reset(); state.Stuck.Reset();
            Logger.LogInfo("Walkie floating follow started for " + native.Name(state.Target));
        }
        PlayerAvatar target = state.Target;
        if (target == null) return false;
        // The target must still be usable and in the player list; grabbing the walkie again also
        // ends the follow.
        if (grabbed || !native.CanUse(target) || !SemiFunc.PlayerGetList().Contains(target)) { StopInfluencerFollower(state); state.Gesture.Reset(); return false; }
        // Keeps the object from being reset as inactive while it floats.
        phys.OverrideDeactivateReset();
        MoveInfluencerFollowerBody(walkie, phys, state, target, item);
        return true;
    }

    /// <summary>
    /// Steers toward an anchor 0.22 below the target's vision point, or 0.78 above the target's
    /// feet when it has no vision target. Anchor speed is its movement divided by the fixed step:
    /// 0.1 moved in 0.02 gives 5. The first step reports infinite speed, so the idle tracker never
    /// starts out idle.
    /// </summary>
    private void MoveInfluencerFollowerBody(ItemWalkieTalkie walkie, PhysGrabObject phys, InfluencerFollower state, PlayerAvatar target, KataItem item)
    {
        Transform visionTransform = target.PlayerVisionTarget ? target.PlayerVisionTarget.VisionTransform : null;
        Vector3 anchor = visionTransform ? visionTransform.position : target.transform.position + Vector3.up;
        anchor += Vector3.down * 0.22f; // Orbit below the player's eyes.
        if (!Finite(anchor) || !Finite(phys.centerPoint)) return;

        float speed = state.HasAnchor ? (anchor - state.LastAnchor).magnitude / Mathf.Max(0.001f, Time.fixedDeltaTime) : float.PositiveInfinity;
        state.LastAnchor = anchor; state.HasAnchor = true;
        bool idle = state.Idle.Observe(speed, Time.timeAsDouble);
        float idleScale = InfluencerDroneRules.IdleScale(idle, (anchor - phys.centerPoint).magnitude);
        Vector3 toTarget = anchor - phys.centerPoint; float distance = toTarget.magnitude;
        Vector3 point = phys.rb.position;
        bool nativelyStuck = state.Stuck.Observe(point.x, point.y, point.z, distance, Time.timeAsDouble);
        // The sphere cast runs only from 7 units out, which limits casts to cases where the
        // teleport rule can use them.
        bool pathBlocked = distance >= 7f && InfluencerDronePathBlocked(phys, target, phys.centerPoint, anchor, .2f);
        // Teleports when natively stuck, when the rules ask for it, or when closer than 0.9.
        // TeleportAt is set before the attempt, so failed attempts are also spaced 0.5 s apart.
        if ((nativelyStuck || InfluencerDroneRules.TeleportNeeded(distance, pathBlocked) || distance < .9f) && Time.timeAsDouble >= state.TeleportAt)
        {
            state.TeleportAt = Time.timeAsDouble + .5;
            if (TryTeleportInfluencerFollower(phys, target, anchor)) { Logger.LogInfo("Walkie follow teleport: target=" + native.Name(target) + " distance=" + distance.ToString("F1") + " stuck=" + nativelyStuck + " blocked=" + pathBlocked); state.Stuck.Reset(); state.RecoveryLogAt = 0d; return; }
            // The waiting warning is limited to once every 10 s.
            if (Time.timeAsDouble >= state.RecoveryLogAt) { state.RecoveryLogAt = Time.timeAsDouble + 10d; Logger.LogWarning("Walkie follow teleport waiting for a safe position: target=" + native.Name(target) + " distance=" + distance.ToString("F1") + " stuck=" + nativelyStuck + " blocked=" + pathBlocked); }
        }
        // Forces have no effect on a kinematic body, so steering stops here.
        if (phys.rb.isKinematic) return;
        // Zero gravity is renewed for 0.15 s each step, so gravity returns soon after following
        // ends.
        phys.OverrideDeactivateReset(); phys.OverrideZeroGravity(.15f);
        Vector3 velocity = phys.rb.linearVelocity;
        if (Finite(velocity))
        {
            // toTarget/distance points from the walkie toward the anchor, so -away pushes outward.
            // With velocity (0,0,2) and away (0,0,1), closing is 2 and is removed as an instant
            // velocity change. A separation acceleration then pushes the walkie outward.
            if (distance < 1.5f)
            {
                Vector3 away = distance > .001f ? toTarget / distance : target.transform.forward;
                float closing = Vector3.Dot(velocity, away);
                if (closing > 0f) phys.rb.AddForce(-away * closing, ForceMode.VelocityChange);
                phys.rb.AddForce(-away * InfluencerDroneRules.SeparationForce(distance), ForceMode.Acceleration);
            }
            else if (InfluencerDroneRules.Pursue(distance)) phys.rb.AddForce(toTarget.normalized * InfluencerDroneRules.ApproachForce(distance) * idleScale);
            else phys.rb.AddForce(-velocity * 0.9f);
        }
        // Every 0.5 s, beyond 1.8 away, an impulse across the line to the target makes the walkie
        // arc. It is 0.15 when the target is idle, else 1. If the line is parallel to the chosen
        // axis, the cross product is zero and no impulse is applied.
        if (Time.timeAsDouble >= state.NudgeAt)
        {
            state.NudgeAt = Time.timeAsDouble + .5;
            if (distance > 1.8f) { Vector3 plane = UnityEngine.Random.value < .5f ? Vector3.up : Vector3.right; Vector3 arc = Vector3.Cross(-toTarget, plane).normalized; phys.rb.AddForce(arc * (idle ? .15f : 1f), ForceMode.Impulse); }
        }
        // A player inside the walkie makes it match that player's camera; otherwise it faces the
        // target or keeps its rotation. The blend factor 10·dt gives 0.2 per step at dt 0.02,
        // clamped to 1.
        PlayerAvatar holder = FieldValue<PlayerAvatar>(walkie, "inThisWalkie");
        Quaternion rotation = holder != null && holder.localCamera != null ? holder.localCamera.transform.rotation : toTarget.sqrMagnitude > .001f ? Quaternion.LookRotation(toTarget.normalized, Vector3.up) : phys.rb.rotation;
        phys.rb.angularVelocity = Vector3.zero; phys.rb.MoveRotation(Quaternion.Slerp(phys.rb.rotation, rotation, Mathf.Clamp01(10f * Time.fixedDeltaTime)));
    }

    /// <summary>
    /// Sphere-casts from one point to another and reports a block on any hit. Hits on the walkie's
    /// own colliders and on colliders MagnetColliderPlayer maps to the target are ignored. Points
    /// less than 0.01 apart never count as blocked.
    /// </summary>
    private static bool InfluencerDronePathBlocked(PhysGrabObject phys, PlayerAvatar target, Vector3 from, Vector3 to, float radius)
    {
        Vector3 delta = to - from; float distance = delta.magnitude;
        if (distance < .01f) return false;
        RaycastHit[] hits = Physics.SphereCastAll(from, radius, delta / distance, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
            if (hit.collider && !hit.collider.transform.IsChildOf(phys.transform) && MagnetColliderPlayer(hit.collider) != target) return true;
        return false;
    }

    /// <summary>
    /// Tries 72 offsets from the anchor in the order InfluencerDroneRules.TeleportCandidate gives.
    /// A candidate needs a clear path from the anchor and no obstruction in a 0.5 cube around it.
    /// The first free one is used; returns false when none is free.
    /// </summary>
    private bool TryTeleportInfluencerFollower(PhysGrabObject phys, PlayerAvatar target, Vector3 anchor)
    {
        bool canAnimate = EnsureInfluencerTeleportEffect();
        for (int index = 0; index < 72; index++)
        {
            InfluencerDroneRules.TeleportCandidate(index, out float x, out float y, out float z);
            Vector3 centerTarget = anchor + new Vector3(x, y, z);
            if (InfluencerDronePathBlocked(phys, target, anchor, centerTarget, .2f)) continue;
            Collider[] clear = Physics.OverlapBox(centerTarget, Vector3.one * .25f, phys.rb.rotation, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            bool occupied = false;
            foreach (Collider collider in clear) if (collider && !collider.transform.IsChildOf(phys.transform)) occupied = true;
            if (occupied) continue;
            // Teleport moves the pivot, not the centre. With the pivot at (0,0,0) and the centre
            // at (0,0.1,0), the destination is centerTarget minus (0,0.1,0).
            Vector3 destination = centerTarget + (phys.transform.position - phys.centerPoint);
            phys.OverrideDeactivateReset(); phys.OverrideZeroGravity(.15f);
            // Velocities are zeroed so the body does not carry its old motion to the new spot.
            phys.rb.linearVelocity = Vector3.zero; phys.rb.angularVelocity = Vector3.zero;
            Vector3 origin = phys.centerPoint;
            phys.Teleport(destination, phys.rb.rotation);
            if (canAnimate) PlayInfluencerTeleportEffect(origin, centerTarget);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Prefix on opening a walkie box. While the box is being spawned, the first box opened is
    /// adopted as the influencer box. A repeat open during opening is blocked. Otherwise the
    /// existing walkies are saved so the postfix can tell which ones are new.
    /// </summary>
    private static bool InfluencerBoxBefore(ItemWalkieBox __instance, out HashSet<ItemWalkieTalkie> __state)
    {
        __state = null; Plugin plugin = Current;
        if (plugin == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (plugin.influencerSpawningBox && plugin.influencerBox == null) plugin.influencerBox = plugin.MakeInfluencerItem(__instance.gameObject);
        if (plugin.influencerBox?.Object != __instance.gameObject) return true;
        if (plugin.influencerBoxOpening) return false;
        plugin.influencerBoxOpening = true;
        __state = new HashSet<ItemWalkieTalkie>(UnityEngine.Object.FindObjectsOfType<ItemWalkieTalkie>());
        return true;
    }
    /// <summary>
    /// Walkies missing from the snapshot are the new ones. Anything other than two records an error
    /// and leaves the slots empty. Otherwise the two fill the slots in the order FindObjectsOfType
    /// returned them.
    /// </summary>
    private static void InfluencerBoxAfter(ItemWalkieBox __instance, HashSet<ItemWalkieTalkie> __state)
    {
        Plugin plugin = Current;
        if (plugin == null || __state == null) return;
        ItemWalkieTalkie[] created = UnityEngine.Object.FindObjectsOfType<ItemWalkieTalkie>().Where(w => !__state.Contains(w)).ToArray();
        if (created.Length != 2) { plugin.influencerError = "Native Walkies did not produce exactly two linked items."; return; }
        for (int i = 0; i < 2; i++) plugin.influencerWalkies[i] = plugin.MakeInfluencerItem(created[i].gameObject);
    }
    /// <summary>
    /// On the host, each influencer item gets a name "GuestRoleInfluencer-" plus a dashless GUID
    /// plus "/1", made once and recorded in influencerNames. The name is set through PunManager and
    /// the native naming is skipped.
    /// </summary>
    private static bool InfluencerFetchName(ItemAttributes itemAttributes, int photonViewID) { Plugin plugin = Current; KataItem item = plugin != null ? plugin.InfluencerItem(itemAttributes) : null; if (item == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true; if (item.Name == null) { item.Name = "GuestRoleInfluencer-" + Guid.NewGuid().ToString("N") + "/1"; plugin.influencerNames.Add(item.Name); } PunManager.instance.SetItemName(item.Name, itemAttributes, photonViewID); return false; }
    /// <summary>
    /// Removing a recorded influencer name goes through BladerPersistenceRules.Remove with the
    /// item, battery and taken-name lists, and the native removal is skipped.
    /// </summary>
    private static bool InfluencerRemoveName(StatsManager __instance, string instanceName) { Plugin plugin = Current; if (plugin == null || !SemiFunc.IsMasterClientOrSingleplayer() || !plugin.influencerNames.Contains(instanceName)) return true; BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName); return false; }
}
