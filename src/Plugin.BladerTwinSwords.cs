/*
 * Runs a two-sword melee role for one selected player: a dedicated primary sword the player
 * wields, plus a tiny second copy that appears beside it, trails it with a delay and replays its
 * swings. TickBladerSafely resets state on session or level changes, finds the owner, spawns both
 * swords on retry timers and finishes their setup once they are ready. FixedUpdate records the
 * primary's pose into bladerHistory and drives the copy physically toward a delayed sample.
 * LateUpdate poses the copy kinematically during its appearance blend and while it is being
 * stowed. Any exception goes to FailBlader, which tears down only this role.
 */
using Photon.Pun;
using REPOLib.Modules;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace GuestMedic;
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The session and level checks come before the owner lookup, so references left from a
    /// previous room or stage never reach the spawn code. Every exception here ends in FailBlader
    /// instead of escaping into the caller.
    /// </summary>
    private void TickBladerSafely()
    {
        try
        {
            RememberBladerEnergy();
            // A new session also drops bladerSelected, so the role has to be chosen again. A level
            // change, handled next, keeps the selection.
            if (bladerRoom != session) { CleanupBlader(); bladerCarry.Clear(); ClearBladerTransport(); bladerSelected = null; bladerRoom = session; bladerItem = null; }
            // A level change clears the cached prefab and the retry time, so the primary can
            // respawn on the first tick of the new stage.
            if (bladerStage != LevelGenerator.Instance) { CleanupBlader(); bladerLeavingStage = false; bladerStage = LevelGenerator.Instance; bladerItem = null; bladerRetryAt = 0; }
            // While the role is inactive, only the copy is destroyed. A full cleanup that also
            // removes the primary happens only when the host is not ready, the mod is off or no
            // player is selected.
            if (!BladerActive)
            {
                bladerRecall.Reset();
                DestroyBladerSecondary();
                if (!hostReady || !modEnabled.Value || bladerSelected == null) CleanupBlader();
                return;
            }
            var owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == bladerSelected);
            if (!owner) { CleanupBlader(); return; }
            // If the selected id now resolves to a different avatar, the old owner's swords are
            // removed before ownership moves.
            if (bladerOwner && bladerOwner != owner) CleanupBlader();
            bladerOwner = owner;
            bool wind = native.ExpressionActive(owner, 4);
            // The state of expression 4 feeds both the expression gate and the recall observer,
            // each with the same timestamp.
            bladerExpressionAllowed = bladerExpression.Observe(BladerHoldingBoombox(owner), wind, Time.timeAsDouble);
            // Recall input counts only when the expression gate allows it, the owner can act and
            // the game is not paused. For the local player, the menu must also be closed.
            bladerRecall.Observe(wind,
                bladerExpressionAllowed && native.CanUse(owner) && Time.timeScale > 0f &&
                (!menuOpen || owner != PlayerAvatar.instance), Time.timeAsDouble);
            // Pausing or an owner who cannot act removes only the copy. The primary stays in the
            // world.
            if (!native.CanUse(owner) || Time.timeScale <= 0)
            {
                DestroyBladerSecondary();
                return;
            }
            if (bladerPrimary == null || !bladerPrimary.Object)
            {
                // Primary spawns are throttled to one attempt every 3 seconds of unscaled time.
                // SpawnBladerPrimary sets the timer back to 0 on success, so a later loss of the
                // sword respawns it at once. For example, if an attempt at t=10 returns nothing,
                // the next attempt waits until t=13.
                if (Time.unscaledTime < bladerRetryAt) return;
                bladerRetryAt = Time.unscaledTime + 3f;
                SpawnBladerPrimary(owner);
            }
            if (bladerPrimary == null) return;
            // Nothing below this line runs on a half-configured sword. CompleteBladerItem does
            // nothing once Ready is set and otherwise waits out its time and frame delays.
            CompleteBladerItem(bladerPrimary, false);
            if (!bladerPrimary.Ready) return;
            TickBladerRecall();
            SyncBladerDepleted();
            bool held = BladerHeldByOwner();
            // While the copy is being stowed or removed, storage handling owns the rest of the
            // tick.
            if (TickBladerStorage()) return;
            // The copy shares bladerRetryAt with the primary but retries every 0.2 s. It spawns at
            // the parking position read by reflection from AssetManager.
            if (bladerSecondary == null || !bladerSecondary.Object)
            {
                if (Time.unscaledTime < bladerRetryAt) return;
                bladerRetryAt = Time.unscaledTime + .2f;
                bladerSecondary = SpawnBladerItem((Vector3)bomberParking.GetValue(AssetManager.instance), Quaternion.identity, true);
            }
            if (bladerSecondary != null)
            {
                CompleteBladerItem(bladerSecondary, true);
                ConfigureBladerSecondaryPhysics();
                // Until the copy is presented, its deactivation override is renewed in 0.2 s
                // windows on every tick.
                if (bladerSecondary.Ready && !bladerSecondary.Presented) bladerSecondary.Phys.OverrideDeactivate(.2f);
                // The appearance starts when the owner holds the primary. It also continues while
                // an appearance already exists and the primary is not equipped into inventory. The
                // appearance object is created only once, from the copy's WarmUntil.
                if (bladerSecondary.Ready && (held || bladerSecondary.Appearance != null && !BladerPrimaryStored()))
                {
                    if (bladerSecondary.Appearance == null) bladerSecondary.Appearance = new BladerAppearance(Time.timeAsDouble, bladerSecondary.WarmUntil);
                    BeginBladerAppearance();
                }
            }
            // The battery is copied after the appearance work so that the second depletion sync
            // sees the current charge.
            SyncBladerBattery();
            SyncBladerDepleted();
        }
        catch (Exception ex) { FailBlader(ex); }
    }

    /// <summary>
    /// Only the innermost exception message is kept in bladerError. The full exception goes to the
    /// log.
    /// </summary>
    private void FailBlader(Exception e) { bladerError = e.GetBaseException().Message; CleanupBlader(); Logger.LogError("Blader stopped; other roles retained: " + e); }

    /// <summary>
    /// The prefab is looked up once and cached in bladerItem. It must be named "Item Melee Sword"
    /// and carry ItemMelee. A missing prefab returns null, while a failed network spawn throws. The
    /// copy passes three 0.01 values as instantiation data; in single player the same 0.01 scale is
    /// set on the transform directly.
    /// </summary>
    private BladeItem SpawnBladerItem(Vector3 position, Quaternion rotation, bool secondary = false)
    {
        if (!bladerItem) bladerItem = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.name == "Item Melee Sword" && i.prefab.Prefab.GetComponent<ItemMelee>());
        if (!bladerItem) return null;
        var spawned = NetworkPrefabs.SpawnNetworkPrefab(bladerItem.prefab, position, rotation, 0, secondary ? new object[] { .01f, .01f, .01f } : null);
        if (!spawned) throw new InvalidOperationException("Blader sword spawn failed.");
        if (secondary && !SemiFunc.IsMultiplayer()) spawned.transform.localScale = Vector3.one * .01f;
        // The primary waits 0.35 s before CompleteBladerItem will configure it, and the copy waits
        // no time. Both wait two frames.
        return new BladeItem { Object = spawned, Phys = spawned.GetComponent<PhysGrabObject>(), Melee = spawned.GetComponent<ItemMelee>(), Battery = spawned.GetComponent<ItemBattery>(), Hit = spawned.GetComponentInChildren<HurtCollider>(true), Colliders = spawned.GetComponentsInChildren<Collider>(true), ReadyAt = secondary ? Time.time : Time.time + .35f, ReadyFrame = Time.frameCount + 2 };
    }
    /// <summary>
    /// The sword spawns 0.45 up and 0.5 ahead along the flattened look direction. If the camera
    /// points nearly straight up or down, the flattened vector is too short, with sqrMagnitude
    /// under 0.01, so the body forward is used instead. For example, a look of (0, 0.995, 0.0998)
    /// flattens to a sqrMagnitude of about 0.00996.
    /// </summary>
    private void SpawnBladerPrimary(PlayerAvatar owner)
    {
        var lookDirection = owner.localCamera ? owner.localCamera.transform.forward : owner.transform.forward;
        lookDirection.y = 0;
        if (lookDirection.sqrMagnitude < .01f) lookDirection = owner.transform.forward;
        lookDirection.y = 0;
        lookDirection.Normalize();
        var position = owner.transform.position + Vector3.up * .45f + lookDirection * .5f;
        bladerEnergySealed = false;
        bladerPrimary = SpawnBladerItem(position, Quaternion.LookRotation(lookDirection, Vector3.up));
        if (bladerPrimary == null) return;
        bladerRetryAt = 0;
        Logger.LogInfo("Blader dedicated sword spawned for " + native.Name(owner));
    }
    /// <summary>
    /// Setup runs once per item and only after ReadyAt and ReadyFrame. The primary also waits until
    /// its ItemAttributes holds a non-empty instance name, read by reflection. Missing physics,
    /// melee, battery or hitbox components throw, which ends the role.
    /// </summary>
    private void CompleteBladerItem(BladeItem item, bool secondary)
    {
        if (item.Ready || !item.Object || Time.time < item.ReadyAt || Time.frameCount < item.ReadyFrame) return;
        if (!item.Phys || !item.Melee || !item.Battery || !item.Hit) throw new InvalidOperationException("Incomplete stock sword prefab.");
        if (!secondary)
        {
            var attributes = item.Object.GetComponent<ItemAttributes>();
            if (!attributes || string.IsNullOrEmpty(trapperInstanceName.GetValue(attributes) as string)) return;
        }
        item.Box = item.Hit.GetComponent<BoxCollider>();
        item.Sphere = item.Hit.GetComponent<SphereCollider>();
        // The hitbox must be a box or a sphere, because FixedUpdate builds the pose's half extents
        // from one of these two shapes.
        if (!item.Box && !item.Sphere) throw new InvalidOperationException("Unsupported stock sword hitbox.");
        // Only the primary uses the sword's own battery logic. The copy's charge is mirrored from
        // the primary in SyncBladerBattery.
        item.Melee.usesBatteryLogic = !secondary;
        // The adjusted damage is also kept in OriginalEnemyDamage, next to the original grab point
        // and impact-hurt flag read below.
        item.Hit.enemyDamage = item.OriginalEnemyDamage = BladerCombatRules.DedicatedDamage(item.Hit.enemyDamage);
        item.OriginalForceGrabPoint = (Transform)bladerMeleeGrabPoint.GetValue(item.Melee);
        item.Impact = item.Object.GetComponent<PhysGrabObjectImpactDetector>();
        item.OriginalImpactHurt = item.Impact && item.Impact.canHurtLogic;
        if (!secondary)
        {
            RestoreBladerEnergy(item.Battery);
            // Both the enemy/PVP drain and the impact drain, read and written by reflection, pass
            // through BladerEnergyRules.HalfCost. The enemy cost is also stored on the item.
            item.EnemyEnergyCost = BladerEnergyRules.HalfCost(item.Melee.durabilityDrainOnEnemiesAndPVP);
            item.Melee.durabilityDrainOnEnemiesAndPVP = item.EnemyEnergyCost;
            bladerImpactDrain.SetValue(item.Melee, BladerEnergyRules.HalfCost((float)bladerImpactDrain.GetValue(item.Melee)));
        }
        item.Ready = true;
        // The copy is configured after its Ready flag is set. This branch reads
        // bladerPrimary.Colliders and bladerOwner, so the primary must already be complete, which
        // the tick order guarantees.
        if (secondary)
        {
            NativeRoleRpc.Send(item.Object, "StateSetRPC", RpcTarget.AllBuffered, 1);
            foreach (var effect in item.Object.GetComponentsInChildren<ParticleSystem>(true)) effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            item.WarmUntil = Time.timeAsDouble + .6;
            item.Melee.enabled = false;
            item.Hit.gameObject.SetActive(false);
            // The copy's body colliders are non-trigger grab colliders outside the hitbox,
            // excluding unequip colliders. At least one is required.
            item.BodyColliders = item.Colliders
                .Where(c => c && !c.isTrigger && c.GetComponent<PhysGrabObjectCollider>() && !c.transform.IsChildOf(item.Hit.transform)
                    && (!c.GetComponent<PhysGrabObjectBoxCollider>() || !c.GetComponent<PhysGrabObjectBoxCollider>().unEquipCollider))
                .ToArray();
            if (item.BodyColliders.Length == 0) throw new InvalidOperationException("No stock sword body colliders found.");
            var ignored = new List<Collider>(bladerPrimary.Colliders);
            // The copy ignores collisions with the primary, the owner, the owner's tumble body
            // and, for the local player, the controller. Otherwise the trailing sword would push
            // against them.
            ignored.AddRange(bladerOwner.GetComponentsInChildren<Collider>(true));
            if (birdTumble.GetValue(bladerOwner) is PlayerTumble tumble && tumble) ignored.AddRange(tumble.GetComponentsInChildren<Collider>(true));
            if (bladerOwner == PlayerAvatar.instance && PlayerController.instance) ignored.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            item.IgnoredColliders = ignored.Where(c => c).Distinct().ToArray();
            // Each sword's hurt collider ignores the other's grab object, so the two blades never
            // damage each other.
            if (!bladerPrimary.Hit.ignoreObjects.Contains(item.Phys)) bladerPrimary.Hit.ignoreObjects.Add(item.Phys);
            if (!item.Hit.ignoreObjects.Contains(bladerPrimary.Phys)) item.Hit.ignoreObjects.Add(bladerPrimary.Phys);
            var detector = item.Object.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector) detector.canHurtLogic = false;
            item.Phys.PhysRidingDisabledSet(true);
            ConfigureBladerSecondaryPhysics();
            CreateBladerDamageSource(item.Hit);
            return;
        }
        // If no saved transport state is restored and the owner is not grabbing anything, the
        // owner's view id is sent with state 3.
        if (!RestoreBladerTransport(item) && bladerOwner && bladerOwner.physGrabber && !bladerOwner.physGrabber.grabbed)
            SendBladerRpc(item.Object, "RPC_UpdateItemState", 3, -1, bladerOwner.photonView.ViewID);
    }
    /// <summary>
    /// The primary's battery life, checked through BladerDepletedRules, decides whether wind
    /// effects may play.
    /// </summary>
    private bool BladerHasEnergy()
        => bladerPrimary?.Battery is { } battery && battery && BladerDepletedRules.HasEnergy(battery.batteryLife);

    private void SyncBladerBattery()
    {
        // The copy receives the primary's battery life, clamped at 0. This happens only once both
        // batteries exist and the copy is ready.
        if (bladerPrimary?.Battery is not { } source || !source || bladerSecondary?.Battery is not { } copy || !copy || !bladerSecondary.Ready) return;
        copy.batteryLife = Mathf.Max(0, source.batteryLife);
    }
    /// <summary>
    /// The owner's grabber must be among those grabbing the primary, and the primary must be active
    /// in the hierarchy.
    /// </summary>
    private bool BladerHeldByOwner() => bladerPrimary != null && bladerPrimary.Ready && bladerPrimary.Phys && bladerOwner && bladerOwner.physGrabber && bladerPrimary.Phys.playerGrabbing.Contains(bladerOwner.physGrabber) && bladerPrimary.Object.activeInHierarchy;

    /// <summary>
    /// The primary counts as stored when its ItemEquippable reports that it is equipped into
    /// inventory.
    /// </summary>
    private bool BladerPrimaryStored()
    {
        if (!bladerPrimary?.Object) return false;
        var equippable = bladerPrimary.Object.GetComponent<ItemEquippable>();
        return equippable && equippable.IsEquipped();
    }
    /// <summary>
    /// Returns true when storage handling takes over the tick. A stow already under way destroys
    /// the copy 0.3 s after it began. An equipped primary with an appearance that was never
    /// presented removes the copy at once. Otherwise the stow starts: wind stops, the follow
    /// history is cleared, the copy turns kinematic with collisions off, and state 2 is sent.
    /// </summary>
    private bool TickBladerStorage()
    {
        var item = bladerSecondary;
        if (item == null || !item.Object) return false;
        if (!double.IsNaN(item.StowingAt))
        {
            if (Time.timeAsDouble - item.StowingAt >= .3) DestroyBladerSecondary();
            return true;
        }
        if (!BladerPrimaryStored() || item.Appearance == null) return false;
        if (!item.Presented)
        {
            DestroyBladerSecondary();
            return true;
        }
        SetBladerWind(false);
        item.StowingAt = Time.timeAsDouble;
        item.StowPositionSentAt = double.NegativeInfinity;
        item.StowOrigin = item.Object.transform.position;
        item.PhysicalFollowing = false;
        bladerHistory.Clear();
        bladerHasLast = bladerHasFollowTarget = false;
        item.Phys.OverrideKinematic(.4f);
        item.Phys.rb.detectCollisions = false;
        SendBladerRpc(item.Object, "RPC_UpdateItemState", 2, -1, bladerOwner.photonView.ViewID);
        return true;
    }
    /// <summary>
    /// The copy moves from StowOrigin toward a point above the owner over 0.1 s. Network positions
    /// are sent at most every 0.02 s and only during the first 0.15 s. For example, 0.05 s in,
    /// progress is 0.5 and the copy sits halfway. The pose is set locally only when a position is
    /// sent.
    /// </summary>
    private void MoveBladerStorage()
    {
        var item = bladerSecondary;
        if (item == null || !item.Object || !bladerOwner) return;
        float progress = Mathf.Clamp01((float)((Time.timeAsDouble - item.StowingAt) / .1));
        var target = bladerOwner.transform.position + Vector3.up * GunKataForwardTravel;
        var position = Vector3.Lerp(item.StowOrigin, target, progress);
        if (Time.timeAsDouble - item.StowPositionSentAt >= .02 && Time.timeAsDouble - item.StowingAt <= .15)
        {
            item.StowPositionSentAt = Time.timeAsDouble;
            SendBladerRpc(item.Object, "SetPositionRPC", position, item.Object.transform.rotation);
            SetBladerFollowerPose(position, item.Object.transform.rotation);
        }
    }
    /// <summary>
    /// Does nothing while stowing. A presented copy that may attack gets a dynamic rigidbody with
    /// continuous collision, with gravity only when the primary is not held. Only its body
    /// colliders are enabled, and they ignore the owner set. Otherwise it stays kinematic for
    /// renewed 0.2 s windows with all colliders off. Presented is only set after Appearance exists,
    /// so reading Appearance here is safe.
    /// </summary>
    private void ConfigureBladerSecondaryPhysics()
    {
        var item = bladerSecondary;
        if (item == null || !item.Object || !item.Phys) return;
        if (!double.IsNaN(item.StowingAt)) return;
        if (item.Presented && item.Appearance.CanAttack(Time.timeAsDouble))
        {
            item.PhysicalFollowing = true;
            item.Phys.rb.isKinematic = false;
            item.Phys.rb.useGravity = !BladerHeldByOwner();
            item.Phys.rb.detectCollisions = true;
            item.Phys.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            item.Hit.gameObject.SetActive(false);
            foreach (var collider in item.Colliders)
                if (collider) collider.enabled = Array.IndexOf(item.BodyColliders, collider) >= 0;
            foreach (var body in item.BodyColliders)
                foreach (var other in item.IgnoredColliders)
                    if (body && other && body != other) Physics.IgnoreCollision(body, other, true);
            return;
        }
        item.Phys.OverrideKinematic(.2f);
        if (item.Phys.rb)
        {
            item.Phys.rb.useGravity = false;
            item.Phys.rb.detectCollisions = false;
        }
        foreach (var collider in item.Colliders) if (collider) collider.enabled = false;
    }

    /// <summary>
    /// Once the appearance agrees to start, the copy is snapped to the primary's pose both over the
    /// network and locally. It is then marked presented before its physics is reconfigured.
    /// </summary>
    private void BeginBladerAppearance()
    {
        var item = bladerSecondary;
        if (item == null || !item.Object || item.Appearance == null || !PlayerAvatar.instance) return;
        if (!item.Appearance.TryStart(Time.timeAsDouble, item.Ready)) return;
        item.Phys.OverrideDeactivateReset();
        var primaryTransform = bladerPrimary.Object.transform;
        SendBladerRpc(item.Object, "SetPositionRPC", primaryTransform.position, primaryTransform.rotation);
        SetBladerFollowerPose(primaryTransform.position, primaryTransform.rotation);
        item.Presented = true;
        ConfigureBladerSecondaryPhysics();
        // Sent buffered with the owner's view id so players who join later bind the copy to the
        // owner.
        NativeRoleRpc.Send(item.Object, "RPC_UpdateItemState", RpcTarget.AllBuffered,
            3, -1, bladerOwner.photonView.ViewID);
    }

    /// <summary>
    /// The other roles run first, each behind its own guard. A stowing copy takes priority.
    /// Otherwise the copy is posed kinematically only while it is not yet following physically,
    /// blending from the primary's pose toward the delayed follow target, or toward a fixed offset
    /// below the primary when no target exists yet.
    /// </summary>
    private void LateUpdate()
    {
        TickDedicatedItemUseSync();
        TickDedicatedItemGrabsSafely();
        TickGunslingerSpinSafely();
        EaterSafely(MoveEaterCarrier);
        TickGunKataVisualSafely();
        TickMagnetWeaponsSafely();
        try
        {
            if (bladerSecondary is { StowingAt: var stowing } && !double.IsNaN(stowing))
            {
                MoveBladerStorage();
                return;
            }
            if (!BladerActive || bladerSecondary is not { Presented: true } || !bladerSecondary.Object || !bladerPrimary?.Object || BladerPrimaryStored()) return;
            ConfigureBladerSecondaryPhysics();
            if (bladerSecondary.PhysicalFollowing) return;
            float blend = bladerSecondary.Appearance.Blend(Time.timeAsDouble);
            var primaryTransform = bladerPrimary.Object.transform;
            var target = bladerHasFollowTarget
                ? bladerFollowTarget.Position
                : primaryTransform.position - Vector3.up * bladerOffset.Value + bladerLateralOffset;
            target += BladerForwardOffset();
            var rotation = bladerHasFollowTarget ? bladerFollowTarget.Rotation : primaryTransform.rotation;
            // At blend 0 the copy sits exactly on the primary. At blend 1 it sits fully on the
            // target.
            SetBladerFollowerPose(
                Vector3.Lerp(primaryTransform.position, target, blend),
                Quaternion.Slerp(primaryTransform.rotation, rotation, blend));
        }
        catch (Exception e) { FailBlader(e); }
    }
    /// <summary>
    /// The rigidbody and the transform are both written so that physics and rendering agree within
    /// the same frame.
    /// </summary>
    private void SetBladerFollowerPose(Vector3 position, Quaternion rotation)
    {
        var item = bladerSecondary;
        if (item == null || !item.Object || !item.Phys || !item.Phys.rb) return;
        item.Phys.rb.position = position;
        item.Phys.rb.rotation = rotation;
        item.Object.transform.SetPositionAndRotation(position, rotation);
    }
    /// <summary>
    /// Turns the flattened camera right vector into a bearing in degrees, so that (1,0,0) gives 0
    /// and (0,0,-1) gives 90. bladerSway samples that bearing against fixed time and the configured
    /// side offset. The previous lateral offset is kept when no camera or no usable direction
    /// exists.
    /// </summary>
    private Vector3 BladerLateralSway()
    {
        var camera = bladerOwner.localCamera;
        if (!camera) return bladerLateralOffset;
        var rawRight = camera.transform.right;
        rawRight.y = 0;
        if (!Finite(rawRight) || rawRight.sqrMagnitude < .0001f) return bladerLateralOffset;
        var right = rawRight.normalized;
        double bearingDegrees = Math.Atan2(-right.z, right.x) * (180 / Math.PI);
        float sideOutput = (float)bladerSway.Sample(bearingDegrees, Time.fixedTimeAsDouble, bladerSideOffset.Value);
        return right * sideOutput;
    }

    /// <summary>
    /// Targets a forward lead of 0.6 when sprinting with forward input above 0.1, 0.3 when walking
    /// forward, and 0 otherwise. It eases toward the target with SmoothDamp, using a 0.3 s smooth
    /// time and a 1.2 maximum speed. Steps are capped at 0.05 s, and the first sample after a reset
    /// does not move. Crossing camera right with up gives a horizontal forward, even when the
    /// camera is pitched.
    /// </summary>
    private Vector3 BladerForwardOffset()
    {
        if (!bladerOwner)
        {
            ResetBladerForwardOffset();
            return Vector3.zero;
        }

        var input = (Vector3)birdInput.GetValue(bladerOwner);
        float target = Finite(input) && input.z > .1f ? (bool)bladerSprinting.GetValue(bladerOwner) ? .6f : .3f : 0f;
        var now = Time.timeAsDouble;
        float deltaTime = double.IsNaN(bladerForwardSampleAt) ? 0f
            : Mathf.Clamp((float)(now - bladerForwardSampleAt), 0f, .05f);
        bladerForwardSampleAt = now;
        // SmoothDamp is critically damped and stays stable under a variable frame time.
        if (deltaTime > 0f)
            bladerForwardDistance = Mathf.SmoothDamp(bladerForwardDistance, target, ref bladerForwardVelocity, .3f, 1.2f, deltaTime);

        var camera = bladerOwner.localCamera;
        var forward = camera ? Vector3.Cross(camera.transform.right, Vector3.up) : bladerOwner.transform.forward;
        forward.y = 0;
        if (!Finite(forward) || forward.sqrMagnitude <= .0001f) return Vector3.zero;
        return forward.normalized * bladerForwardDistance;
    }

    /// <summary>
    /// NaN marks the absence of a previous sample, so the next call takes a zero-length step.
    /// </summary>
    private void ResetBladerForwardOffset()
    {
        bladerForwardDistance = bladerForwardVelocity = 0f;
        bladerForwardSampleAt = double.NaN;
    }
    /// <summary>
    /// The copy follows only while the owner can act and holds the primary, and the copy is ready,
    /// presented and not stowing. Otherwise the history and forward easing reset and wind stops.
    /// The pattern StowingAt: double.NaN matches NaN values, because C# constant patterns compare
    /// NaN by identity.
    /// </summary>
    private void FixedUpdate()
    {
        DemonFixedSafely();
        SonicFixedSafely();
        TickMagnetPhysicsSafely();
        TickGunKataPhysicsSafely();
        try
        {
            SyncBladerContactSensors();
            if (BladerActive) SyncBladerDepleted();
            if (!BladerActive || !bladerOwner || !native.CanUse(bladerOwner) || !BladerHeldByOwner()
                || bladerSecondary is not { StowingAt: double.NaN, Ready: true, Presented: true } || !bladerSecondary.Object || Time.timeScale <= 0)
            {
                bladerHistory.Clear();
                bladerHasLast = bladerHasFollowTarget = false;
                bladerHasCapturedPosition = false;
                ResetBladerForwardOffset();
                SetBladerWind(false);
                if (BladerActive && bladerSecondary?.Presented == true) ConfigureBladerSecondaryPhysics();
                return;
            }
            ConfigureBladerSecondaryPhysics();
            var primaryItem = bladerPrimary;
            bladerLateralOffset = BladerLateralSway();
            var leadOffset = Vector3.down * bladerOffset.Value + bladerLateralOffset;
            var hitbox = primaryItem.Hit.transform.lossyScale;
            // Half extents come from the box size times the hitbox's lossy scale, or from the
            // sphere radius times the largest absolute scale axis. For example, a box of size
            // (0.2, 1, 0.1) at scale (1, 2, 1) gives (0.1, 1, 0.05). A sphere of radius 0.3 at
            // scale (1, -2, 1) gives 0.6 on each axis.
            var half = primaryItem.Box ? Vector3.Scale(primaryItem.Box.size * .5f, hitbox)
                : Vector3.one * primaryItem.Sphere.radius * Mathf.Max(new[] { Mathf.Abs(hitbox.x), Mathf.Abs(hitbox.y), Mathf.Abs(hitbox.z) });
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            var localCenter = primaryItem.Hit.transform.TransformPoint(primaryItem.Box ? primaryItem.Box.center : primaryItem.Sphere.center) + leadOffset;
            var pose = new BladePose
            {
                Position = primaryItem.Object.transform.position + leadOffset,
                Rotation = primaryItem.Object.transform.rotation,
                Center = localCenter,
                HalfSize = half,
                HitRotation = primaryItem.Hit.transform.rotation,
                Wind = primaryItem.Melee.particleSystemSwing && primaryItem.Melee.particleSystemSwing.isEmitting,
                Swing = bladerSecondary.Appearance.CanAttack(Time.timeAsDouble)
                    && primaryItem.Hit.gameObject.activeInHierarchy && primaryItem.Melee.IsSwinging() ? bladerSwing : 0L,
            };
            if (!Finite(pose.Position) || !Finite(pose.Center))
            {
                SetBladerWind(false);
                return;
            }
            // A jump of more than 3 units between samples is treated as a teleport. The history is
            // dropped and this sample carries no swing or wind, so the copy does not replay a path
            // across the gap.
            if (bladerHasCapturedPosition && Vector3.Distance(bladerLastCapturedPosition, pose.Position) > 3f)
            {
                bladerHistory.Clear();
                bladerHasLast = false;
                bladerHasFollowTarget = false;
                pose.Swing = 0;
                pose.Wind = false;
                SetBladerWind(false);
            }
            bladerLastCapturedPosition = pose.Position;
            bladerHasCapturedPosition = true;
            bladerHistory.Add(Time.timeAsDouble, pose);
            // Every sample old enough to pass the bladerDelay cutoff overwrites the follow target,
            // so the last one taken is the one chased.
            while (bladerHistory.Take(Time.timeAsDouble - bladerDelay.Value, out var next))
            {
                bladerFollowTarget = next;
                bladerHasFollowTarget = true;
            }
            // Without a delayed target, or while the appearance still poses the copy
            // kinematically, no force is applied and no attack is replayed.
            if (!bladerHasFollowTarget || !bladerSecondary.PhysicalFollowing)
            {
                SetBladerWind(false);
                return;
            }
            var pursued = bladerFollowTarget;
            // The smoothed forward lead shifts both the pose and the hitbox center, so replayed
            // hits stay aligned with the displaced blade.
            var fullForwardOffset = BladerForwardOffset();
            pursued.Position += fullForwardOffset;
            pursued.Center += fullForwardOffset;
            DriveBladerFollower(pursued);
            // Wind and the replayed attack use the copy's actual pose after driving, not the pose
            // it chased. That actual pose is kept as bladerLast.
            var actual = BladerActualPose(pursued);
            SetBladerWind(actual.Wind);
            ReplayBladerAttack(actual);
            bladerLast = actual;
            bladerHasLast = true;
        }
        catch (Exception e) { FailBlader(e); }
    }

    private void SetBladerWind(bool emitting)
    {
        var item = bladerSecondary;
        if (item == null || !item.Melee || !item.Melee.particleSystemSwing) return;
        var wind = item.Melee.particleSystemSwing;
        // Wind plays only while the copy follows physically, the owner holds the primary and the
        // primary has energy.
        emitting = emitting && item.PhysicalFollowing && BladerHeldByOwner() && BladerHasEnergy();
        SyncBladerWindState(item, emitting);
        if (emitting && !wind.isEmitting) wind.Play(true);
        else if (!emitting && wind.isEmitting) wind.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    /// <summary>
    /// Sends the state only when it changes: 2 for wind on and 1 for off, to other clients. Only
    /// the master client in a room sends it. RemoteWind is updated either way, so a non-master
    /// records the change without sending it.
    /// </summary>
    private void SyncBladerWindState(BladeItem item, bool emitting)
    {
        if (item.RemoteWind == emitting) return;
        if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
        {
            var photon = item.Object.GetComponent<PhotonView>();
            if (!photon) return;
            bomberRpc.Invoke(photon, ["StateSetRPC", RpcTarget.Others, new object[] { emitting ? 2 : 1 }]);
        }
        item.RemoteWind = emitting;
    }

    /// <summary>
    /// The copy's rigidbody is pushed toward the target's position and rotation by the shared role
    /// follower logic.
    /// </summary>
    private void DriveBladerFollower(BladePose target)
        => DriveRoleFollower(bladerSecondary.Phys.rb, target.Position, target.Rotation);
}
