/*
 * Drives a second, physics-driven sword that trails the blader's held melee sword and replays its
 * attacks against enemies, and guards both swords through Harmony prefixes. Each FixedUpdate
 * records the held sword's pose and hit volume in a time-keyed history and takes the sample older
 * than the configured delay as the follow target. It then pushes the follower's rigidbody toward
 * that target and sweeps the follower's actual hit volume for enemies. The swing prefix counts
 * swings in bladerSwing, and that counter keeps damage to one hit per swing per enemy. Contact
 * sensors feed bladerCombat, which later reduces damage the blader takes from enemies it recently
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs on the physics tick so forces and overlap sweeps stay in step with the rigidbody; any
    /// exception is handed to FailBlader.
    /// </summary>
    void FixedUpdate()
    {
        try
        {
            // Sensors are synced before the gate below, so they are also removed when the blader
            // stops qualifying.
            SyncBladerContactSensors();
            if (BladerActive) SyncBladerDepleted();
            // Driving needs all of these: the owner can use the role and holds the sword, and the
            // follower exists, has StowingAt as NaN, is ready, presented and has an object. Time
            // must also not be paused.
            if (!BladerActive || !bladerOwner || !native.CanUse(bladerOwner) || !BladerHeldByOwner() ||
                bladerSecondary == null || !double.IsNaN(bladerSecondary.StowingAt) ||
                !bladerSecondary.Ready || !bladerSecondary.Presented || !bladerSecondary.Object || Time.timeScale <= 0f)
            {
                // Failing the gate drops all history, so when following resumes the follower
                // neither chases stale poses nor interpolates a sweep across the gap.
                bladerHistory.Clear(); bladerHasLast = false; bladerHasFollowTarget = false; bladerHasCapturedPosition = false;
                ResetBladerForwardOffset(); SetBladerWind(false);
                // A presented follower still gets its physics configured while it is not being
                // driven.
                if (BladerActive && bladerSecondary?.Presented == true) ConfigureBladerSecondaryPhysics();
                return;
            }
            ConfigureBladerSecondaryPhysics();
            var primary = bladerPrimary; bladerLateralOffset = BladerLateralSway();
            // The follower trails below the held sword by the configured offset, plus a sideways
            // sway.
            var offset = Vector3.down * bladerOffset.Value + bladerLateralOffset;
            var scale = primary.Hit.transform.lossyScale;
            // Half extents of the primary's hit volume in world units. A box is scaled per axis
            // and a sphere by its largest absolute axis scale, so a radius 0.5 sphere under scale
            // (1, 2, -3) gives 1.5 on every axis.
            var halfSize = primary.Box
                ? Vector3.Scale(primary.Box.size * 0.5f, scale)
                : Vector3.one * primary.Sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            // Absolute values, because a negative lossyScale component would otherwise hand
            // OverlapBox a negative half extent.
            halfSize = new(Mathf.Abs(halfSize.x), Mathf.Abs(halfSize.y), Mathf.Abs(halfSize.z));
            // The hit volume's world center is shifted by the same offset as the sword, so the
            // sweep follows the follower rather than the held sword.
            var center = primary.Hit.transform.TransformPoint(primary.Box ? primary.Box.center : primary.Sphere.center) + offset;
            // Swing holds the current swing counter only while the primary can attack, its hit
            // object is active and it is mid-swing; zero marks a pose that deals no damage.
            var pose = new BladePose {
                Position = primary.Object.transform.position + offset,
                Rotation = primary.Object.transform.rotation,
                Center = center,
                HalfSize = halfSize,
                HitRotation = primary.Hit.transform.rotation,
                Wind = primary.Melee.particleSystemSwing && primary.Melee.particleSystemSwing.isEmitting,
                Swing = bladerSecondary.Appearance.CanAttack(Time.timeAsDouble) && primary.Hit.gameObject.activeInHierarchy && primary.Melee.IsSwinging() ? bladerSwing : 0
            };
            // Non-finite poses are neither recorded nor followed.
            if (!Finite(pose.Position) || !Finite(pose.Center)) { SetBladerWind(false); return; }
            // A jump of more than 3 units between ticks, such as a teleport, discards history and
            // disarms this pose so no damage sweep spans the jump.
            if (bladerHasCapturedPosition && Vector3.Distance(bladerLastCapturedPosition, pose.Position) > 3f)
            {
                bladerHistory.Clear(); bladerHasLast = false; bladerHasFollowTarget = false;
                pose.Swing = 0; pose.Wind = false; SetBladerWind(false);
            }
            bladerLastCapturedPosition = pose.Position; bladerHasCapturedPosition = true;
            bladerHistory.Add(Time.timeAsDouble, pose);
            // Every sample older than now minus the delay is taken and the last one taken becomes
            // the target, so with a 0.2 second delay the follower chases where the sword was 0.2
            // seconds ago.
            while (bladerHistory.Take(Time.timeAsDouble - bladerDelay.Value, out var delayed))
            {
                bladerFollowTarget = delayed; bladerHasFollowTarget = true;
            }
            // Until a sample is old enough, such as just after a reset, nothing is driven and no
            // attack is replayed.
            if (!bladerHasFollowTarget || !bladerSecondary.PhysicalFollowing) { SetBladerWind(false); return; }

            var target = bladerFollowTarget;
            // The hilt offset goes onto both Position and Center so their relative offset, which
            // BladerActualPose relies on, stays the same.
            var hiltOffset = BladerForwardOffset(); target.Position += hiltOffset; target.Center += hiltOffset;
            DriveBladerFollower(target);
            // Wind and damage use where the rigidbody actually is, not where it was told to go, so
            // a follower held back by geometry does not hit past it.
            var actual = BladerActualPose(target);
            SetBladerWind(actual.Wind);
            // bladerLast keeps this actual pose so the next tick's sweep starts from it.
            ReplayBladerAttack(actual); bladerLast = actual; bladerHasLast = true;
        }
        catch (Exception e) { FailBlader(e); }
    }

    /// <summary>
    /// Particles show only while the follower is physically following, held by its owner and energy
    /// remains, whatever the caller asks.
    /// </summary>
    void SetBladerWind(bool emitting)
    {
        var source = bladerSecondary;
        if (source is null || !source.Melee || !source.Melee.particleSystemSwing) return;
        var particles = source.Melee.particleSystemSwing;
        emitting &= source.PhysicalFollowing && BladerHeldByOwner() && BladerHasEnergy();
        SyncBladerWindState(source, emitting);
        if (emitting && !particles.isEmitting) particles.Play(true);
        else if (!emitting && particles.isEmitting) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    void SyncBladerWindState(BladeItem item, bool emitting)
    {
        // Acts only on a change. As master in a room it sends StateSetRPC with 2 for on and 1 for
        // off to other clients, and without a PhotonView it returns before recording, so the next
        // call tries again. Otherwise only the local record changes.
        if (item.RemoteWind == emitting) return;
        if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
        {
            var view = item.Object.GetComponent<PhotonView>();
            if (!view) return;
            bomberRpc.Invoke(view, new object[] { "StateSetRPC", RpcTarget.Others, new object[] { emitting ? 2 : 1 } });
        }
        item.RemoteWind = emitting;
    }

    void DriveBladerFollower(BladePose target)
    {
        var rb = bladerSecondary.Phys.rb;
        // Two-stage controller: the desired velocity is 18 times the position error capped at 12,
        // and the acceleration is 15 times the velocity gap capped at 80. A follower at rest 0.5
        // units away wants 9 units per second and gets 80 rather than 135.
        var velocity = Vector3.ClampMagnitude((target.Position - rb.position) * 18f, 12f);
        rb.AddForce(Vector3.ClampMagnitude((velocity - rb.velocity) * 15f, 80f), ForceMode.Acceleration);
        var delta = target.Rotation * Quaternion.Inverse(rb.rotation);
        delta.ToAngleAxis(out var angle, out var axis);
        // ToAngleAxis gives 0 to 360 degrees; wrapping above 180 takes the short way round, so 350
        // becomes -10.
        if (angle > 180f) angle -= 360f;
        var angular = Vector3.zero;
        // With a non-finite axis or a tiny angle the target spin stays zero, so the torque only
        // damps the current rotation.
        if (Finite(axis) && Mathf.Abs(angle) > 0.01f)
            angular = Vector3.ClampMagnitude(axis.normalized * angle * Mathf.Deg2Rad * 18f, 12f);
        rb.AddTorque(Vector3.ClampMagnitude((angular - rb.angularVelocity) * 12f, 80f), ForceMode.Acceleration);
    }

    /// <summary>
    /// Moves the target pose onto the rigidbody. The correction is the rotation from the target to
    /// the actual rotation, and the hit center is carried along by rotating its offset from
    /// Position. Swing, Wind and HalfSize are kept from the target.
    /// </summary>
    BladePose BladerActualPose(BladePose target)
    {
        var rb = bladerSecondary.Phys.rb;
        var correction = rb.rotation * Quaternion.Inverse(target.Rotation);
        target.Center = rb.position + correction * (target.Center - target.Position);
        target.HitRotation = correction * target.HitRotation;
        target.Position = rb.position; target.Rotation = rb.rotation;
        return target;
    }

    /// <summary>
    /// Builds an inactive HurtCollider with its collider disabled, used only as a damage carrier
    /// that ReplayBladerAttack positions and invokes by reflection for each hit. It hits enemies
    /// only, copies stun, freeze and impact settings from the given collider, and starts with zero
    /// hit force and torque, which are set per hit.
    /// </summary>
    void CreateBladerDamageSource(HurtCollider original)
    {
        var host = new GameObject("Guest-Role.Blader.HostDamage");
        host.SetActive(false);
        var box = host.AddComponent<BoxCollider>(); box.enabled = false;
        bladerDamageSource = host.AddComponent<HurtCollider>();
        bladerDamageSource.enabled = false;
        bladerDamageSource.playerLogic = false;
        bladerDamageSource.physLogic = false;
        bladerDamageSource.enemyLogic = true;
        bladerDamageSource.enemyKill = false;
        bladerDamageSource.deathPit = false;
        bladerDamageSource.enemyStun = original.enemyStun;
        bladerDamageSource.enemyStunTime = original.enemyStunTime;
        bladerDamageSource.enemyStunType = original.enemyStunType;
        bladerDamageSource.enemyFreezeTime = original.enemyFreezeTime;
        bladerDamageSource.enemyImpact = original.enemyImpact;
        bladerDamageSource.enemyHitForce = 0f;
        bladerDamageSource.enemyHitTorque = 0f;
        // Stores the owner in a field on the damage source that is reached by reflection.
        assassinDamageOverride.SetValue(bladerDamageSource, bladerOwner);
    }

    void ReplayBladerAttack(BladePose pose)
    {
        if (!bladerDamageSource || bladerPrimary?.Battery == null) return;
        // Keyed by instance id, each enemy counts once per tick and keeps the last sample that
        // touched it.
        var hits = new Dictionary<int, (Enemy Enemy, Vector3 Center, Quaternion Rotation)>();
        // Interpolation happens only within one swing: a new swing id or no previous pose samples
        // just the current pose, so a sweep never spans two swings.
        var interpolate = bladerHasLast && bladerLast.Swing == pose.Swing;
        // One sample per 0.1 units moved or 10 degrees turned, between 1 and 16. A 0.35 unit move
        // with a 25 degree turn gives max(3.5, 2.5), rounded up to 4 samples.
        var pieces = interpolate
            ? Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(Vector3.Distance(bladerLast.Center, pose.Center) / 0.1f,
                Quaternion.Angle(bladerLast.HitRotation, pose.HitRotation) / 10f)), 1, 16)
            : 1;
        // Starting at 1 skips the previous pose, which was sampled on the last tick, and ends
        // exactly at the current pose.
        for (var piece = 1; piece <= pieces; piece++)
        {
            var t = (float)piece / pieces;
            var center = interpolate ? Vector3.Lerp(bladerLast.Center, pose.Center, t) : pose.Center;
            var rotation = interpolate ? Quaternion.Slerp(bladerLast.HitRotation, pose.HitRotation, t) : pose.HitRotation;
            // All layers, triggers included; colliders that resolve to no enemy are dropped by
            // BladerEnemyFor.
            foreach (var collider in Physics.OverlapBox(center, pose.HalfSize, rotation, ~0,
                QueryTriggerInteraction.Collide))
            {
                var enemy = BladerEnemyFor(collider);
                if (enemy && enemy.gameObject.activeInHierarchy)
                    hits[enemy.GetInstanceID()] = (enemy, center, rotation);
            }
        }
        // Contacts are observed on every tick, even outside swings, before the swing check
        // returns.
        bladerContacts.Observe(hits.Keys, Time.timeAsDouble);
        if (pose.Swing <= 0) return;
        foreach (var pair in hits)
        {
            var enemy = pair.Value.Enemy;
            // Skips enemies that are dead, dying or at zero health, or have their line from the
            // owner's eye blocked. Also skips enemies still blocked after an earlier landed hit,
            // or refused by TryHit for this swing id and time.
            if (bomberEnemyHealth.GetValue(enemy) is not EnemyHealth health || !health || (bool)bomberDead.GetValue(health) ||
                (bool)bomberDying.GetValue(health) || (int)bomberHealth.GetValue(health) <= 0 ||
                BladerObstructed(pair.Value.Center, enemy) || bladerContacts.IsBlocked(pair.Key) ||
                !bladerHits.TryHit(pose.Swing, pair.Key, Time.timeAsDouble, 0.5)) continue;
            // The carrier is moved to the sample that touched this enemy, so the hurt logic sees
            // that position and rotation.
            bladerDamageSource.transform.SetPositionAndRotation(pair.Value.Center, pair.Value.Rotation);
            bladerDamageSource.enemyDamage = BladerDepletedRules.Damage(
                bladerPrimary.Battery.batteryLife, bladerDamage.Value);
            // Knockback points from the hit center to the enemy; when the enemy's origin sits on
            // the center, the normalized vector is zero and the sword's forward is used.
            var direction = (enemy.transform.position - pair.Value.Center).normalized;
            if (direction.sqrMagnitude < 0.01f) direction = pair.Value.Rotation * Vector3.forward;
            bladerForce.SetValue(bladerDamageSource, direction * bladerPrimary.Hit.enemyHitForce);
            bladerTorque.SetValue(bladerDamageSource, Vector3.up * bladerPrimary.Hit.enemyHitTorque);
            // Only a landed hit blocks further contact, costs energy and sends SwingHitRPC to all
            // clients.
            if ((bool)bladerEnemyHit.Invoke(bladerDamageSource, new object[] { enemy }))
            {
                bladerContacts.Block(pair.Key, Time.timeAsDouble);
                if (BladerHasEnergy() && bladerEnergy.TrySecondaryCost(Time.timeAsDouble,
                    bladerPrimary.EnemyEnergyCost, out var drain))
                {
                    // Battery life is clamped so the drain cannot take it below zero.
                    bladerPrimary.Battery.batteryLife =
                        Mathf.Max(0f, bladerPrimary.Battery.batteryLife - drain);
                    bladerPrimary.Battery.TriggerSmallBatteryDeduction(0.4f);
                }
                SendBladerRpc(bladerSecondary.Object, "SwingHitRPC", false);
            }
        }
    }

    /// <summary>
    /// Counts as obstructed beyond 5 units from the owner's eye, or when any vision-blocking,
    /// non-trigger collider on the way belongs to something other than the target. Players and
    /// blader swords are ignored, and since any other hit returns at once, RaycastAll's unordered
    /// results need no sorting.
    /// </summary>
    bool BladerObstructed(Vector3 center, Enemy target)
    {
        // Without a vision transform the eye is taken as one unit above the owner's origin.
        var eye = bladerOwner.PlayerVisionTarget && bladerOwner.PlayerVisionTarget.VisionTransform
            ? bladerOwner.PlayerVisionTarget.VisionTransform.position
            : bladerOwner.transform.position + Vector3.up;
        var ray = center - eye;
        if (ray.magnitude > 5f) return true;
        foreach (var hit in Physics.RaycastAll(eye, ray.normalized, ray.magnitude,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerAvatar>() ||
                hit.collider.GetComponentInParent<PlayerController>()) continue;
            var blockingSword = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (blockingSword && IsBladerSword(blockingSword.gameObject)) continue;
            if (BladerEnemyFor(hit.collider) != target) return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves a collider to its enemy through a parent Enemy, or through a parent
    /// EnemyRigidbody's enemy field; null when neither exists.
    /// </summary>
    static Enemy BladerEnemyFor(Collider collider)
    {
        var enemy = collider.GetComponentInParent<Enemy>();
        if (enemy) return enemy;
        var body = collider.GetComponentInParent<EnemyRigidbody>();
        return body ? bladerEnemyBody.GetValue(body) as Enemy : null;
    }

    static void SendBladerRpc(GameObject obj, string name, params object[] args) =>
        NativeRoleRpc.Send(obj, name, RpcTarget.All, args);

    void DestroyBladerItem(ref BladeItem item)
    {
        // The caller's reference is cleared first, so it ends up null even if cleanup throws.
        var source = item; item = null; if (source is null) return; ForgetBladerSavedItem(source);
        if (!source.Object) return;
        try
        {
            var equip = source.Object.GetComponent<ItemEquippable>();
            if (equip && equip.IsEquipped())
            {
                var owner = equip.GetOwnerPlayerAvatar();
                int slot = (int)bladerInventorySlot.GetValue(equip);
                // The inventory entry and item state are cleared only for a known owner and a
                // non-negative slot.
                if (owner && slot >= 0)
                {
                    if (StatsManager.instance)
                        StatsManager.instance.PlayerInventoryUpdate(native.Id(owner), "", slot, true);
                    SendBladerRpc(source.Object, "RPC_UpdateItemState", 0, -1, owner.photonView.ViewID);
                }
            }
            // Iterating a copy keeps the loop valid if a release changes the grabber list.
            if (source.Phys)
                foreach (var grabber in source.Phys.playerGrabbing.ToArray())
                    if (grabber)
                        grabber.OverrideGrabRelease(source.Object.GetComponent<PhotonView>().ViewID, 0.1f);
        }
        catch (Exception e) { Logger.LogWarning("Blader slot/grab cleanup: " + e.Message); }
        // Separate try block, so a failure in slot or grab cleanup still lets the object be
        // destroyed.
        try
        {
            // As master in a room the networked object is destroyed for every client; otherwise
            // only locally.
            if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient()) PhotonNetwork.Destroy(source.Object);
            else Destroy(source.Object);
        }
        catch (Exception e) { Logger.LogWarning("Blader object cleanup: " + e.Message); }
    }

    void DestroyBladerSecondary()
    {
        // The follower is taken off the primary's ignore list while both references still exist,
        // before it is destroyed.
        if (bladerPrimary?.Hit && bladerSecondary?.Phys) bladerPrimary.Hit.ignoreObjects.Remove(bladerSecondary.Phys);
        DestroyBladerItem(ref bladerSecondary);
        if (bladerDamageSource) Destroy(bladerDamageSource.gameObject);
        bladerDamageSource = null;
        bladerHistory.Clear(); bladerHits.Reset(); bladerHasLast = false; bladerContacts.Reset();
        bladerHasFollowTarget = false; bladerHasCapturedPosition = false;
        bladerSway.Reset(); bladerLateralOffset = Vector3.zero; ResetBladerForwardOffset(); bladerRetryAt = 0f;
    }

    void CleanupBlader()
    {
        // Energy is remembered before bladerEnergy is reset, and the follower is destroyed before
        // the primary because its teardown reads the primary's hit collider.
        RememberBladerEnergy();
        bladerForceScope.Clear();
        ClearBladerContactSensors();
        bladerCombat.Clear();
        bladerIncoming.ClearHits();
        bladerRecall.Reset();
        bladerExpression.Reset();
        bladerExpressionAllowed = false;
        bladerEnergy.Reset();
        DestroyBladerSecondary(); DestroyBladerItem(ref bladerPrimary); bladerOwner = null; bladerSwing = 0;
    }

    /// <summary>
    /// Harmony prefix on grabbing; returning true runs the original. For blader swords it allows
    /// only the primary, grabbed by the selected blader player, so the follower is never grabbable.
    /// __0 is resolved as a PhotonView id in multiplayer, and a refused grabber is forced to
    /// release.
    /// </summary>
    static bool BladerGrabPrefix(PhysGrabObject __instance, int __0)
    {
        var plugin = Current; if (!plugin || !plugin.hostReady || !plugin.IsBladerSword(__instance.gameObject)) return true;
        PhotonView view = SemiFunc.IsMultiplayer() ? PhotonView.Find(__0) : null;
        PhysGrabber player = SemiFunc.IsMultiplayer() ? view ? view.GetComponent<PhysGrabber>() : null : PhysGrabber.instance;
        bool allowed = plugin.BladerActive && plugin.bladerPrimary != null && plugin.bladerPrimary.Phys == __instance &&
            player && player.playerAvatar && plugin.native.Id(player.playerAvatar) == plugin.bladerSelected;
        if (!allowed && player) player.OverrideGrabRelease(__instance.GetComponent<PhotonView>().ViewID, 0.5f);
        return allowed;
    }

    /// <summary>
    /// Same rule for equipping: only the selected player may equip the primary, with __1 resolved
    /// as that player's Photon id in multiplayer.
    /// </summary>
    static bool BladerInventoryPrefix(ItemEquippable __instance, int __1)
    {
        var plugin = Current; if (!plugin || !plugin.hostReady || !plugin.IsBladerSword(__instance.gameObject)) return true;
        PlayerAvatar player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
        return plugin.BladerActive && plugin.bladerPrimary != null && plugin.bladerPrimary.Object == __instance.gameObject &&
            player && plugin.native.Id(player) == plugin.bladerSelected;
    }

    static bool BladerForceGrabPrefix(ItemEquippable __instance)
    {
        // Skips the original whenever the item is the follower.
        var plugin = Current; return !plugin || plugin.bladerSecondary == null || plugin.bladerSecondary.Object != __instance.gameObject;
    }

    bool IsBladerSwordPair(GameObject source, GameObject target)
    {
        if (!source || !target || !bladerPrimary?.Object || !bladerSecondary?.Object) return false;
        // True when the two objects are the primary and the follower, in either order.
        return source == bladerPrimary.Object && target == bladerSecondary.Object ||
            source == bladerSecondary.Object && target == bladerPrimary.Object;
    }

    /// <summary>
    /// Keeps each sword's hurt collider from hitting the other sword by forcing a false result and
    /// skipping the original.
    /// </summary>
    static bool BladerCanHitPrefix(HurtCollider __instance, GameObject __0, ref bool __result)
    {
        var plugin = Current;
        if (!plugin || !__0) return true;
        GameObject source = ReferenceEquals(__instance, plugin.bladerPrimary?.Hit) ? plugin.bladerPrimary.Object :
            ReferenceEquals(__instance, plugin.bladerSecondary?.Hit) ? plugin.bladerSecondary.Object : null;
        if (!plugin.IsBladerSwordPair(source, __0)) return true;
        __result = false;
        return false;
    }

    static bool BladerDinkPrefix(ItemMelee __instance, int __0)
    {
        var plugin = Current;
        if (!plugin || !plugin.IsBladerSword(__instance.gameObject)) return true;
        var target = PhotonView.Find(__0);
        // Skips the clash between the paired swords; a target id with no view lets the original
        // run.
        return !target || !plugin.IsBladerSwordPair(__instance.gameObject, target.gameObject);
    }

    /// <summary>
    /// bladerSwing rises once when the primary starts a new swing (hit timer at or below zero,
    /// new-swing flag set), never for logic-only swings. The counter is each pose's swing id, which
    /// separates interpolation and TryHit per swing; the original always runs.
    /// </summary>
    static bool BladerSwingPrefix(ItemMelee __instance)
    {
        var plugin = Current;
        if (plugin && plugin.BladerActive && plugin.bladerPrimary?.Melee == __instance) plugin.SyncBladerDepleted();
        if (plugin && plugin.BladerActive && plugin.bladerPrimary != null && plugin.bladerPrimary.Melee == __instance &&
            !__instance.swingLogicOnly && (float)bladerHitTimer.GetValue(__instance) <= 0f && (bool)bladerNewSwing.GetValue(__instance))
            plugin.bladerSwing++;
        return true;
    }

    /// <summary>
    /// The held sensor watches whatever approved sword the owner holds. The follower sensor exists
    /// only while that sword is the primary and the follower is ready, presented and following.
    /// </summary>
    void SyncBladerContactSensors()
    {
        bool combatAllowed = BladerActive && bladerOwner && native.CanUse(bladerOwner) && Time.timeScale > 0f;
        var owner = combatAllowed ? BladerHeldSword(bladerOwner) : null;
        SyncBladerContactSensor(ref bladerHeldContact, owner);
        var follower = owner && bladerPrimary != null && owner == bladerPrimary.Phys &&
            bladerSecondary != null && bladerSecondary.Ready && bladerSecondary.Presented && bladerSecondary.PhysicalFollowing
            ? bladerSecondary.Phys : null;
        SyncBladerContactSensor(ref bladerFollowContact, follower);
    }

    void SyncBladerContactSensor(ref BladerSwordContact sensor, PhysGrabObject sword)
    {
        // Keeps a sensor that already watches this sword; otherwise the old one is unhooked and
        // destroyed and a new one added, and a null sword leaves none.
        if (sensor && sensor.Sword == sword) return;
        if (sensor)
        {
            // The callback is cleared first because Destroy takes effect only at the end of the
            // frame, and the old sensor could report until then.
            sensor.Contact = null; Destroy(sensor);
        }
        sensor = null;
        if (!sword) return;
        sensor = sword.gameObject.AddComponent<BladerSwordContact>();
        sensor.Sword = sword;
        sensor.Contact = RecordBladerSwordContact;
    }

    void RecordBladerSwordContact(PhysGrabObject sword, Collider other)
    {
        // The gate is rechecked on each contact because sensors persist until the next sync. Only
        // contacts from the held sword or the current follower with a living enemy are recorded.
        if (!BladerActive || !bladerOwner || !native.CanUse(bladerOwner) || !other || Time.timeScale <= 0f) return;
        var owner = BladerHeldSword(bladerOwner);
        if (!owner) return;
        bool follower = bladerPrimary != null && owner == bladerPrimary.Phys && bladerSecondary != null &&
            sword == bladerSecondary.Phys && bladerSecondary.Ready && bladerSecondary.Presented && bladerSecondary.PhysicalFollowing;
        if (sword != owner && !follower) return;
        var enemy = BladerEnemyFor(other);
        if (!enemy || comboEnemyHealth.GetValue(enemy) is not EnemyHealth health || !health ||
            (int)comboHealth.GetValue(health) <= 0) return;
        bladerCombat.Contact(enemy.GetInstanceID(), Time.timeAsDouble);
    }

    void ClearBladerContactSensors()
    {
        SyncBladerContactSensor(ref bladerHeldContact, null);
        SyncBladerContactSensor(ref bladerFollowContact, null);
    }

    void InitializeBladerCombat()
    {
        InitializeBladerKnockback();
        PatchBlader(typeof(PlayerHealth), "HurtOther", nameof(BladerRemoteHurtPrefix));
        bladerPatches.Patch(
            AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
            new HarmonyMethod(typeof(BladerCombatHooks), "Prefix"), finalizer:
            new HarmonyMethod(typeof(BladerCombatHooks), "Finalizer"));
    }

    bool IsBladerPlayer(PlayerAvatar player) =>
        BladerActive && player && native.Id(player) == bladerSelected;

    /// <summary>
    /// Returns the blader's held object only if it is a melee item grabbed by that player's own
    /// grabber and its item prefab is named "Item Melee Sword"; otherwise null.
    /// </summary>
    PhysGrabObject BladerHeldSword(PlayerAvatar player)
    {
        if (!IsBladerPlayer(player) || !player.physGrabber || !player.physGrabber.grabbed) return null;
        if (burgerHeld.GetValue(player.physGrabber) is not PhysGrabObject held || !held ||
            !held.GetComponent<ItemMelee>() || !held.playerGrabbing.Contains(player.physGrabber)) return null;
        var attributes = held.GetComponent<ItemAttributes>();
        var item = attributes ? attributes.item : null;
        if (!item || item.prefab is null || !item.prefab.IsValid() || !item.prefab.Prefab ||
            item.prefab.Prefab.name != "Item Melee Sword") return null;
        return held;
    }

    /// <summary>
    /// Protection needs both a held sword and a recent recorded contact with that enemy.
    /// </summary>
    bool BladerProtected(PlayerAvatar victim, Enemy enemy) =>
        enemy && BladerHeldSword(victim) && bladerCombat.Protected(enemy.GetInstanceID(), Time.timeAsDouble);

    /// <summary>
    /// Reduces damage dealt to other clients' blader avatars by an enemy they are protected from;
    /// heals, hits without an enemy index and the local player are left unchanged.
    /// </summary>
    static void BladerRemoteHurtPrefix(PlayerHealth __instance, ref int damage, int enemyIndex, bool hurtByHeal)
    {
        var plugin = Current;
        if (!plugin || !plugin.BladerActive || damage <= 0 || enemyIndex < 0 || hurtByHeal) return;
        var player = __instance.GetComponent<PlayerAvatar>();
        if (!player || NativeContext.IsLocal(player)) return;
        Enemy enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
        if (plugin.BladerProtected(player, enemy)) damage = BladerCombatRules.Reduced(damage);
    }

    /// <summary>
    /// Records each hit on a non-local blader together with session, map, health, damage and
    /// whether protection applied, so the later remote health change can be matched.
    /// </summary>
    void RecordBladerIncoming(HurtCollider collider, PlayerAvatar victim, int damage)
    {
        if (!IsBladerPlayer(victim) || NativeContext.IsLocal(victim)) return;
        bladerIncoming.SetSession(session); bladerIncoming.SetMap(LevelGenerator.Instance);
        bladerIncoming.Select(bladerSelected);
        bladerIncoming.Record(native.Id(victim), collider.GetInstanceID(), native.Health(victim),
            damage, BladerProtected(victim, collider.enemyHost), Time.timeAsDouble);
    }

    /// <summary>
    /// Returns -1 when this does not apply or no recorded hit matches; otherwise returns the
    /// reduced damage. With before 100, after 60 and a reduced value of 20, restored is 80, which
    /// becomes the health, and if restored is not above after nothing changes. A dead victim or one
    /// at zero gets a revival entry with a 6 second deadline instead.
    /// </summary>
    int ApplyBladerRemoteResistance(TankDamageContext context, ref int after)
    {
        if (context.Local || !IsBladerPlayer(context.Victim) || tankWriting) return -1;
        if (!bladerIncoming.Match(
            native.Id(context.Victim), context.Before, after, Time.timeAsDouble, out var reported))
            return -1;
        var reduced = BladerCombatRules.Reduced(reported);
        var restored = Math.Max(0, context.Before - reduced);
        if (restored <= after || restored <= 0) return reduced;
        if (native.IsDead(context.Victim) || after == 0)
            tankRevivals[context.Victim] = new() {
                Health = restored, Deadline = Time.time + 6f
            };
        else { SetTankHealth(context.Victim, restored, native.MaxHealth(context.Victim), false); after = restored; }
        return reduced;
    }
}
