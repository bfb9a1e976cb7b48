/*
 * Runs a host-side role in which one selected player gets a dedicated stock sword plus a second,
 * shrunken copy that trails it as a paired blade. TickBladerSafely is the per-tick driver. It
 * resets state on session or level change and finds the owner by id. It then spawns and finishes
 * the primary, spawns and finishes the secondary, handles stowing, and keeps the batteries in
 * step. LateUpdate then poses the secondary, either toward its stow point or along a blended
 * follow pose built from the primary's transform and the owner's movement. Exceptions in either
 * path go to FailBlader, whose recorded error keeps BladerActive false while it is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolves the method by name and attaches the static Plugin method named by prefix
        /// through bladerPatches. An unknown target throws MissingMethodException instead of
        /// silently leaving the method unpatched.
        /// </summary>
        private void PatchBlader(Type type, string target, string prefix)
        {
            MethodInfo method = AccessTools.Method(type, target);
            if (method == null) throw new MissingMethodException(type.Name, target);
            bladerPatches.Patch(method, new HarmonyMethod(typeof(Plugin), prefix));
        }
        /// <summary>
        /// Reselecting the current id returns early so existing swords survive; a different id
        /// first tears down swords and transport state. Zeroing bladerRetryAt lets the next tick
        /// spawn at once.
        /// </summary>
        private void SelectBlader(string id)
        {
            if (bladerSelected == id) return;
            CleanupBlader();
            ClearBladerTransport();
            bladerSelected = id;
            bladerRetryAt = 0f;
        }

        /// <summary>
        /// Every condition must hold. The room and stage comparisons go false as soon as session or
        /// LevelGenerator.Instance differs from what the tick last stamped.
        /// </summary>
        private bool BladerActive => enabled && hostReady && BladerSceneReady && modEnabled.Value && bladerError == null && bladerSelected != null && bladerRoom == session && bladerStage == LevelGenerator.Instance;
        /// <summary>
        /// A destroyed or null obj is false through Unity's object bool, so only live sword objects
        /// match.
        /// </summary>
        private bool IsBladerSword(GameObject obj) => obj && ((bladerPrimary != null && bladerPrimary.Object == obj) || (bladerSecondary != null && bladerSecondary.Object == obj));

        /// <summary>
        /// Harmony prefix that overwrites the injected private cachedItemName, but only for the two
        /// Blader swords. A locale code of "ja" or one starting with "ja-", such as "ja-JP", picks
        /// the Japanese name; anything else, including no selected locale, gets "DoubleSword".
        /// </summary>
        private static void BladerNamePrefix(ItemAttributes __instance, ref string ___cachedItemName)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.enabled || !plugin.IsBladerSword(__instance.gameObject)) return;
            var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
            string code = locale ? locale.Identifier.Code : null;
            bool japanese = string.Equals(code, "ja", StringComparison.OrdinalIgnoreCase) || (code != null && code.StartsWith("ja-", StringComparison.OrdinalIgnoreCase));
            ___cachedItemName = japanese ? "双剣" : "DoubleSword";
        }

        private void TickBladerSafely()
        {
            try
            {
                // Called before any of the resets below, so it still sees the swords from the
                // previous tick.
                RememberBladerEnergy();
                // A new session drops everything, including the selected player, and stamps the
                // new session so this branch runs once.
                if (bladerRoom != session) { CleanupBlader(); bladerCarry.Clear(); ClearBladerTransport(); bladerSelected = null; bladerRoom = session; bladerItem = null; }
                // A new level clears the swords and the cached prefab but keeps the selection, and
                // allows an immediate respawn.
                if (bladerStage != LevelGenerator.Instance)
                {
                    CleanupBlader();
                    bladerLeavingStage = false;
                    bladerStage = LevelGenerator.Instance;
                    bladerItem = null;
                    bladerRetryAt = 0f;
                }
                // While inactive, only recall and the secondary are cleared. The primary survives,
                // for example while the scene is not ready, unless the host is not ready, the mod
                // is off or no one is selected.
                if (!BladerActive) { bladerRecall.Reset(); DestroyBladerSecondary(); if (!hostReady || !modEnabled.Value || bladerSelected == null) CleanupBlader(); return; }
                // The owner is found by matching native ids against the selection; if no such
                // player is present, the swords are cleaned up.
                PlayerAvatar owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == bladerSelected);
                if (!owner) { CleanupBlader(); return; }
                // A different avatar with the same id gets fresh swords rather than inheriting the
                // old ones.
                if (bladerOwner && bladerOwner != owner) CleanupBlader();
                bladerOwner = owner;
                bool expressions = native.ExpressionActive(owner, RoleKind.Tricker);
                // The expression-allowed flag feeds recall. Recall also needs the owner able to
                // act, the game unpaused, and, when the owner is the local player, no open menu.
                bladerExpressionAllowed = bladerExpression.Observe(BladerHoldingBoombox(owner), expressions, Time.timeAsDouble);
                bladerRecall.Observe(expressions, bladerExpressionAllowed && native.CanUse(owner) && Time.timeScale > 0f && !(menuOpen && owner == PlayerAvatar.instance), Time.timeAsDouble);
                // Pausing or losing the ability to act removes only the secondary; the primary
                // stays.
                if (!native.CanUse(owner) || Time.timeScale <= 0f) { DestroyBladerSecondary(); return; }
                if (bladerPrimary == null || !bladerPrimary.Object)
                {
                    // A failed primary spawn is retried at most every 3 seconds of unscaled time.
                    // On success, SpawnBladerPrimary zeroes bladerRetryAt, so the secondary can
                    // follow on the same tick.
                    if (Time.unscaledTime < bladerRetryAt) return;
                    bladerRetryAt = Time.unscaledTime + 3f;
                    SpawnBladerPrimary(owner);
                }
                // Still null when the stock prefab could not be found.
                if (bladerPrimary == null) return;
                CompleteBladerItem(bladerPrimary, false);
                if (!bladerPrimary.Ready) return;
                RejectBladerHolders(bladerPrimary, true);
                TickBladerRecall();
                SyncBladerDepleted();
                bool heldByOwner = BladerHeldByOwner();
                // While the secondary is stowing, all further secondary handling is skipped for
                // this tick.
                if (TickBladerStorage()) return;
                if (bladerSecondary == null || !bladerSecondary.Object)
                {
                    // Secondary spawns are retried every 0.2 seconds at the parking position read
                    // from AssetManager by reflection.
                    if (Time.unscaledTime < bladerRetryAt) return;
                    bladerRetryAt = Time.unscaledTime + 0.2f;
                    bladerSecondary = SpawnBladerItem((Vector3)bomberParking.GetValue(AssetManager.instance), Quaternion.identity, true);
                }
                if (bladerSecondary != null)
                {
                    CompleteBladerItem(bladerSecondary, true);
                    RejectBladerHolders(bladerSecondary, false);
                    ConfigureBladerSecondaryPhysics();
                    // Until presented, the deactivate override is renewed each tick so the hidden
                    // copy stays inactive.
                    if (bladerSecondary.Ready && !bladerSecondary.Presented) bladerSecondary.Phys.OverrideDeactivate(0.2f);
                    // Presentation starts once the owner holds the primary. After it has started,
                    // it continues while the primary is not stored. The appearance is created
                    // once, carrying the secondary's warm-up time.
                    if (bladerSecondary.Ready && (heldByOwner || (bladerSecondary.Appearance != null && !BladerPrimaryStored()))) { if (bladerSecondary.Appearance == null) bladerSecondary.Appearance = new BladerAppearance(Time.timeAsDouble, bladerSecondary.WarmUntil); BeginBladerAppearance(); }
                }
                // SyncBladerDepleted runs again after the battery copy, so both swords end the
                // tick with matching depleted state.
                SyncBladerBattery();
                SyncBladerDepleted();
            }
            catch (Exception error) { FailBlader(error); }
        }
        /// <summary>
        /// Keeps only the base exception's message as the error, which makes BladerActive false,
        /// and logs the full exception. Other roles keep running.
        /// </summary>
        private void FailBlader(Exception e)
        {
            bladerError = e.GetBaseException().Message;
            CleanupBlader();
            Logger.LogError("Blader stopped; other roles retained: " + e);
        }

        /// <summary>
        /// Finds the stock melee sword prefab by name among REPOLib items and caches it in
        /// bladerItem until a session or level change clears it. Returns null if no such prefab
        /// exists, and throws if the spawn itself fails. The primary becomes eligible 0.35 seconds
        /// after spawning, the secondary immediately, and both also wait two frames.
        /// </summary>
        private BladeItem SpawnBladerItem(Vector3 position, Quaternion rotation, bool secondary = false)
        {
            if (!bladerItem)
                bladerItem = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.name == "Item Melee Sword" && i.prefab.Prefab.GetComponent<ItemMelee>());
            if (!bladerItem) return null;
            // The secondary passes three 0.01 values as instantiation data; in single-player the
            // same 0.01 scale is applied locally instead.
            GameObject o = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(bladerItem.prefab, position, rotation, 0, secondary ? new object[] { 0.01f, 0.01f, 0.01f } : null);
            if (!o) throw new InvalidOperationException("Blader sword spawn failed.");
            if (secondary && !SemiFunc.IsMultiplayer()) o.transform.localScale = Vector3.one * 0.01f;
            return new BladeItem
            {
                Object = o,
                Phys = o.GetComponent<PhysGrabObject>(),
                Melee = o.GetComponent<ItemMelee>(),
                Battery = o.GetComponent<ItemBattery>(),
                Hit = o.GetComponentInChildren<HurtCollider>(true),
                Colliders = o.GetComponentsInChildren<Collider>(true),
                ReadyAt = secondary ? Time.time : Time.time + .35f,
                ReadyFrame = Time.frameCount + 2
            };
        }

        /// <summary>
        /// Places the primary 0.5 m ahead of the owner on the horizontal plane and 0.45 m up,
        /// facing that way. A flattened camera forward shorter than 0.1, for example when looking
        /// almost straight down, falls back to the body's forward.
        /// </summary>
        private void SpawnBladerPrimary(PlayerAvatar owner)
        {
            Vector3 forward = owner.localCamera ? owner.localCamera.transform.forward : owner.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < .01f) forward = owner.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 pos = owner.transform.position + Vector3.up * .45f + forward * .5f;
            // A newly spawned primary starts with its energy seal cleared.
            bladerEnergySealed = false;
            bladerPrimary = SpawnBladerItem(pos, Quaternion.LookRotation(forward, Vector3.up), false);
            if (bladerPrimary == null) return;
            bladerRetryAt = 0f;
            Logger.LogInfo("Blader dedicated sword spawned for " + native.Name(owner));
        }

        /// <summary>
        /// Called every tick until the item is Ready, and returns early until both the time and
        /// frame thresholds pass. The primary also waits until its ItemAttributes instance name,
        /// read through trapperInstanceName, is non-empty. Missing components throw, which lands in
        /// FailBlader.
        /// </summary>
        private void CompleteBladerItem(BladeItem item, bool secondary)
        {
            if (item.Ready || !item.Object || Time.time < item.ReadyAt || Time.frameCount < item.ReadyFrame) return;
            if (!item.Phys || !item.Melee || !item.Battery || !item.Hit) throw new InvalidOperationException("Incomplete stock sword prefab.");
            if (!secondary)
            {
                var attrs = item.Object.GetComponent<ItemAttributes>();
                if (!attrs || string.IsNullOrEmpty(trapperInstanceName.GetValue(attrs) as string)) return;
            }
            item.Box = item.Hit.GetComponent<BoxCollider>();
            item.Sphere = item.Hit.GetComponent<SphereCollider>();
            // The hitbox must be a box or sphere collider.
            if (!item.Box && !item.Sphere) throw new InvalidOperationException("Unsupported stock sword hitbox.");
            item.Melee.usesBatteryLogic = !secondary;
            // Both swords take enemy damage from the config; the original grab point and
            // impact-hurt flag are recorded alongside.
            item.Hit.enemyDamage = item.OriginalEnemyDamage = bladerDamage.Value;
            item.OriginalForceGrabPoint = (Transform)bladerMeleeGrabPoint.GetValue(item.Melee);
            item.Impact = item.Object.GetComponent<PhysGrabObjectImpactDetector>();
            item.OriginalImpactHurt = item.Impact && item.Impact.canHurtLogic;
            // Only the primary uses battery logic. It gets its energy restored and half the stock
            // drain per enemy hit and per impact.
            if (!secondary)
            {
                RestoreBladerEnergy(item.Battery);
                item.EnemyEnergyCost = BladerEnergyRules.HalfCost(item.Melee.durabilityDrainOnEnemiesAndPVP);
                item.Melee.durabilityDrainOnEnemiesAndPVP = item.EnemyEnergyCost;
                bladerImpactDrain.SetValue(item.Melee, BladerEnergyRules.HalfCost((float)bladerImpactDrain.GetValue(item.Melee)));
            }
            item.Ready = true;
            if (secondary)
            {
                // The secondary is set to state 1 for everyone, including late joiners, has its
                // particles cleared and gets a 0.6 second warm-up. Its melee logic and hitbox
                // start off.
                NativeRoleRpc.Send(item.Object, "StateSetRPC", RpcTarget.AllBuffered, new object[] { 1 });
                foreach (var particle in item.Object.GetComponentsInChildren<ParticleSystem>(true))
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                item.WarmUntil = Time.timeAsDouble + 0.6;
                item.Melee.enabled = false;
                item.Hit.gameObject.SetActive(false);
                // Body colliders are the solid grab colliders outside the hitbox, excluding
                // unequip colliders. Physics depends on at least one existing.
                item.BodyColliders = item.Colliders.Where(c => c && !c.isTrigger && c.GetComponent<PhysGrabObjectCollider>() && !c.transform.IsChildOf(item.Hit.transform) && (!c.GetComponent<PhysGrabObjectBoxCollider>() || !c.GetComponent<PhysGrabObjectBoxCollider>().unEquipCollider)).ToArray();
                if (item.BodyColliders.Length == 0) throw new InvalidOperationException("No stock sword body colliders found.");
                // Relies on bladerPrimary and bladerOwner being set, which holds because the tick
                // finishes the secondary only after the primary is Ready.
                var physicalObstacles = new List<Collider>(bladerPrimary.Colliders);
                physicalObstacles.AddRange(bladerOwner.GetComponentsInChildren<Collider>(true));
                var retainedTumble = birdTumble.GetValue(bladerOwner) as PlayerTumble;
                if (retainedTumble) physicalObstacles.AddRange(retainedTumble.GetComponentsInChildren<Collider>(true));
                if (bladerOwner == PlayerAvatar.instance && PlayerController.instance) physicalObstacles.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                item.IgnoredColliders = physicalObstacles.Where(c => c).Distinct().ToArray();
                // Each sword's hurt collider ignores the other sword, so the pair cannot damage
                // each other.
                if (!bladerPrimary.Hit.ignoreObjects.Contains(item.Phys)) bladerPrimary.Hit.ignoreObjects.Add(item.Phys);
                if (!item.Hit.ignoreObjects.Contains(bladerPrimary.Phys)) item.Hit.ignoreObjects.Add(bladerPrimary.Phys);
                var detector = item.Object.GetComponent<PhysGrabObjectImpactDetector>();
                if (detector) detector.canHurtLogic = false;
                item.Phys.PhysRidingDisabledSet(true);
                ConfigureBladerSecondaryPhysics();
                CreateBladerDamageSource(item.Hit);
            }
            else if (!RestoreBladerTransport(item) && bladerOwner && bladerOwner.physGrabber && !bladerOwner.physGrabber.grabbed)
                SendBladerRpc(item.Object, "RPC_UpdateItemState", 3, -1, bladerOwner.photonView.ViewID);
        }

        private bool BladerHasEnergy() => bladerPrimary?.Battery && BladerDepletedRules.HasEnergy(bladerPrimary.Battery.batteryLife);

        private void SyncBladerBattery()
        {
            if (!bladerPrimary?.Battery) return;
            // Mirrors the primary's charge onto the ready secondary, clamped at zero, so a value
            // of -2 becomes 0.
            if (bladerSecondary?.Battery && bladerSecondary.Ready) bladerSecondary.Battery.batteryLife = Mathf.Max(0f, bladerPrimary.Battery.batteryLife);
        }

        /// <summary>
        /// True only when the owner's grabber is among the primary's grabbers and the primary is
        /// active in the hierarchy.
        /// </summary>
        private bool BladerHeldByOwner() => bladerPrimary != null && bladerPrimary.Ready && bladerPrimary.Phys && bladerOwner && bladerOwner.physGrabber && bladerPrimary.Phys.playerGrabbing.Contains(bladerOwner.physGrabber) && bladerPrimary.Object.activeInHierarchy;

        private bool BladerPrimaryStored()
        {
            if (!bladerPrimary?.Object) return false;
            var equippable = bladerPrimary.Object.GetComponent<ItemEquippable>();
            return equippable && equippable.IsEquipped();
        }

        /// <summary>
        /// Returns true while a stow is in progress, which makes the tick skip the secondary. A
        /// stow starts when the primary is equipped after presentation began. A secondary that was
        /// never presented is destroyed at once; otherwise it goes kinematic without collisions for
        /// 0.4 seconds, follow history is cleared, and it is destroyed 0.3 seconds after stowing
        /// began.
        /// </summary>
        private bool TickBladerStorage()
        {
            BladeItem secondary = bladerSecondary;
            if (secondary == null || !secondary.Object) return false;
            if (!double.IsNaN(secondary.StowingAt))
            {
                if (Time.timeAsDouble - secondary.StowingAt >= .3) DestroyBladerSecondary();
                return true;
            }
            if (!BladerPrimaryStored() || secondary.Appearance == null) return false;
            if (!secondary.Presented) { DestroyBladerSecondary(); return true; }
            SetBladerWind(false);
            secondary.StowingAt = Time.timeAsDouble;
            secondary.StowPositionSentAt = double.NegativeInfinity;
            secondary.StowOrigin = secondary.Object.transform.position;
            secondary.PhysicalFollowing = false;
            bladerHistory.Clear(); bladerHasLast = false; bladerHasFollowTarget = false;
            secondary.Phys.OverrideKinematic(.4f);
            secondary.Phys.rb.detectCollisions = false;
            SendBladerRpc(secondary.Object, "RPC_UpdateItemState", 2, -1, bladerOwner.photonView.ViewID);
            return true;
        }

        private void MoveBladerStorage()
        {
            BladeItem secondary = bladerSecondary;
            if (secondary == null || !secondary.Object || !bladerOwner) return;
            // Slides the secondary from its stow origin to 0.7 m above the owner over 0.1 seconds;
            // at 0.05 seconds the fraction is 0.5, putting it halfway.
            float fraction = Mathf.Clamp01((float)((Time.timeAsDouble - secondary.StowingAt) / .1));
            Vector3 destination = bladerOwner.transform.position + Vector3.up * .7f;
            Vector3 position = Vector3.Lerp(secondary.StowOrigin, destination, fraction);
            // Positions are broadcast at most every 0.02 seconds and only during the first 0.15
            // seconds of the stow.
            if (Time.timeAsDouble - secondary.StowPositionSentAt >= .02 && Time.timeAsDouble - secondary.StowingAt <= .15)
            {
                secondary.StowPositionSentAt = Time.timeAsDouble;
                SendBladerRpc(secondary.Object, "SetPositionRPC", position, secondary.Object.transform.rotation);
                SetBladerFollowerPose(position, secondary.Object.transform.rotation);
            }
        }

        /// <summary>
        /// Releases grabbers from a snapshot of the list. For the primary the owner is exempt
        /// unless no owner is known; for the secondary every grabber is released, the owner
        /// included.
        /// </summary>
        private void RejectBladerHolders(BladeItem item, bool primary)
        {
            if (!item.Phys) return;
            foreach (var grabber in item.Phys.playerGrabbing.ToArray())
            {
                if (grabber && (!primary || !bladerOwner || grabber.playerAvatar != bladerOwner))
                    grabber.OverrideGrabRelease(item.Object.GetComponent<Photon.Pun.PhotonView>().ViewID, .5f);
            }
        }

        /// <summary>
        /// Does nothing while stowing. Once presented and able to attack, the secondary becomes a
        /// continuous-collision dynamic body with only its body colliders on. It ignores the
        /// primary, owner, tumble and local controller colliders, and falls under gravity only
        /// while the owner is not holding the primary. Otherwise it stays kinematic with no
        /// gravity, no collisions and all colliders off.
        /// </summary>
        private void ConfigureBladerSecondaryPhysics()
        {
            BladeItem secondary = bladerSecondary;
            if (secondary == null || !secondary.Object || !secondary.Phys) return;
            if (!double.IsNaN(secondary.StowingAt)) return;
            if (secondary.Presented && secondary.Appearance.CanAttack(Time.timeAsDouble))
            {
                secondary.PhysicalFollowing = true;
                secondary.Phys.rb.isKinematic = false;
                secondary.Phys.rb.useGravity = !BladerHeldByOwner();
                secondary.Phys.rb.detectCollisions = true;
                secondary.Phys.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                secondary.Hit.gameObject.SetActive(false);
                foreach (var collider in secondary.Colliders)
                    if (collider) collider.enabled = Array.IndexOf(secondary.BodyColliders, collider) >= 0;
                foreach (var collider in secondary.BodyColliders)
                    foreach (var ignored in secondary.IgnoredColliders)
                        if (collider && ignored && collider != ignored) Physics.IgnoreCollision(collider, ignored, true);
            }
            else
            {
                secondary.Phys.OverrideKinematic(.2f);
                if (secondary.Phys.rb) { secondary.Phys.rb.useGravity = false; secondary.Phys.rb.detectCollisions = false; }
                foreach (var collider in secondary.Colliders) if (collider) collider.enabled = false;
            }
        }

        /// <summary>
        /// Runs only when Appearance.TryStart accepts. It snaps the secondary to the primary's pose
        /// both over the network and locally, marks it presented and applies the physics mode. It
        /// then sends a buffered state 3 carrying the local player's view id.
        /// </summary>
        private void BeginBladerAppearance()
        {
            BladeItem secondary = bladerSecondary;
            if (secondary == null || !secondary.Object || secondary.Appearance == null || !PlayerAvatar.instance) return;
            if (!secondary.Appearance.TryStart(Time.timeAsDouble, secondary.Ready)) return;
            secondary.Phys.OverrideDeactivateReset();
            Transform pose = bladerPrimary.Object.transform;
            SendBladerRpc(secondary.Object, "SetPositionRPC", pose.position, pose.rotation);
            SetBladerFollowerPose(pose.position, pose.rotation);
            secondary.Presented = true;
            ConfigureBladerSecondaryPhysics();
            NativeRoleRpc.Send(secondary.Object, "RPC_UpdateItemState", RpcTarget.AllBuffered, 3, -1, PlayerAvatar.instance.photonView.ViewID);
        }

        private void LateUpdate()
        {
            // Runs the eater carrier first. Stowing then takes priority over following, and
            // following needs an active role, a presented secondary and a primary that exists and
            // is not stored.
            EaterSafely(MoveEaterCarrier);
            try
            {
                if (bladerSecondary != null && !double.IsNaN(bladerSecondary.StowingAt)) { MoveBladerStorage(); return; }
                if (!BladerActive || bladerSecondary == null || !bladerSecondary.Presented || !bladerSecondary.Object || (!bladerPrimary?.Object || BladerPrimaryStored())) return;
                ConfigureBladerSecondaryPhysics();
                // Once the secondary is physically following, physics moves it and no pose is
                // forced.
                if (bladerSecondary.PhysicalFollowing) return;
                // Blends from the primary's pose toward the destination. The destination is the
                // stored follow target if one exists, otherwise bladerOffset below the primary
                // plus the lateral offset, in both cases plus the forward offset. A blend of 0.5
                // puts the secondary halfway between them.
                float fraction = bladerSecondary.Appearance.Blend(Time.timeAsDouble);
                Transform target = bladerPrimary.Object.transform;
                Vector3 defaultPosition = target.position - Vector3.up * bladerOffset.Value + bladerLateralOffset;
                Vector3 destination = bladerHasFollowTarget ? bladerFollowTarget.Position : defaultPosition;
                destination += BladerForwardOffset();
                Quaternion destinationRotation = bladerHasFollowTarget ? bladerFollowTarget.Rotation : target.rotation;
                SetBladerFollowerPose(Vector3.Lerp(target.position, destination, fraction), Quaternion.Slerp(target.rotation, destinationRotation, fraction));
            }
            catch (Exception e) { FailBlader(e); }
        }

        /// <summary>
        /// Writes both the rigidbody and the transform so physics and rendering agree on the new
        /// pose.
        /// </summary>
        private void SetBladerFollowerPose(Vector3 position, Quaternion rotation)
        {
            BladeItem secondary = bladerSecondary;
            if (secondary == null || !secondary.Object || !secondary.Phys || !secondary.Phys.rb) return;
            secondary.Phys.rb.position = position;
            secondary.Phys.rb.rotation = rotation;
            secondary.Object.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Flattens the camera's right vector and turns it into a yaw in degrees: right (1,0,0)
        /// gives 0 and (0,0,-1) gives 90. The sway sampler turns that yaw, fixed time and the
        /// side-offset config into a distance along right. A missing camera or a degenerate vector
        /// returns the stored lateral offset instead.
        /// </summary>
        private Vector3 BladerLateralSway()
        {
            PlayerLocalCamera cameraController = bladerOwner.localCamera;
            if (!cameraController) return bladerLateralOffset;
            Vector3 right = cameraController.transform.right;
            right.y = 0f;
            if (!Finite(right) || right.sqrMagnitude < .0001f) return bladerLateralOffset;
            right.Normalize();

            double yaw = Math.Atan2(-right.z, right.x) * (180.0 / Math.PI);
            float fraction = (float)bladerSway.Sample(yaw, Time.fixedTimeAsDouble, bladerSideOffset.Value);
            return right * fraction;
        }

        /// <summary>
        /// Pushes the secondary ahead of the owner: 0.3 m while moving forward (input z above 0.1),
        /// 0.6 m while sprinting, otherwise 0. SmoothDamp eases there with 0.3 s smoothing and 1.2
        /// m/s top speed. The step is capped at 0.05 s, so a long gap cannot jump, and the first
        /// sample after a reset moves nothing.
        /// </summary>
        private Vector3 BladerForwardOffset()
        {
            if (!bladerOwner) { ResetBladerForwardOffset(); return Vector3.zero; }
            Vector3 movement = (Vector3)birdInput.GetValue(bladerOwner);
            float target = Finite(movement) && movement.z > .1f ? ((bool)bladerSprinting.GetValue(bladerOwner) ? .6f : .3f) : 0f;
            double now = Time.timeAsDouble;
            float delta = double.IsNaN(bladerForwardSampleAt) ? 0f : Mathf.Clamp((float)(now - bladerForwardSampleAt), 0f, .05f);
            bladerForwardSampleAt = now;
            if (delta > 0f) bladerForwardDistance = Mathf.SmoothDamp(bladerForwardDistance, target, ref bladerForwardVelocity, .3f, 1.2f, delta);
            PlayerLocalCamera cameraController = bladerOwner.localCamera;
            // Crossing camera right (1,0,0) with up gives (0,0,1), the horizontal look direction
            // even when the camera pitches.
            Vector3 forward = cameraController ? Vector3.Cross(cameraController.transform.right, Vector3.up)
                : bladerOwner.transform.forward;
            forward.y = 0f;
            if (!Finite(forward) || forward.sqrMagnitude <= .0001f) return Vector3.zero;
            return forward.normalized * bladerForwardDistance;
        }

        /// <summary>
        /// Zero distance and velocity, with NaN as the sample time so the next call treats its
        /// delta as 0.
        /// </summary>
        private void ResetBladerForwardOffset()
        {
            bladerForwardDistance = bladerForwardVelocity = 0f;
            bladerForwardSampleAt = double.NaN;
        }
    }
}
