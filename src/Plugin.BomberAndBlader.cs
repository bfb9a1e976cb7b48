/*
 * Runs two guest roles on the host: a bound sword item ("Blader") and a "Bomber" player who
 * explodes on death and is auto-revived. For the sword, a Harmony prefix takes over StatsManager
 * item removal for the two blade save names, TickBladerRecall pulls the primary blade in front of
 * its owner through Photon RPCs, and the transport pair records and later re-applies its inventory
 * slot. For the Bomber, InitializeBomber checks the reflected members and installs every patch,
 * and a failure sets bomberError, which keeps BomberActive false. Each TickBomberSafely resets
 * state when the room or level changes and advances the carrier, fuse and revival.
 * TriggerBomberDeath plays the explosion locally, then UpdateBomberCarrier replays it for other
 * clients through a disabled clown prefab.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony prefix on StatsManager item removal: returning true lets the native method run,
        /// and returning false skips it.
        /// </summary>
        private static bool BladerItemRemovePrefix(StatsManager __instance, string instanceName)
        {
            Plugin plugin = Current;
            // Without a live plugin, on a non-host client or with an empty name, the removal is
            // left to the game.
            if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || string.IsNullOrEmpty(instanceName))
                return true;
            // Only names saved for the primary or secondary blade are intercepted; every other
            // item is removed by the game.
            if (plugin.bladerPrimary?.SavedName != instanceName && plugin.bladerSecondary?.SavedName != instanceName)
                return true;

            // The taken-names list is a private StatsManager field read by reflection, so a change
            // to that field breaks this cast.
            BladerPersistenceRules.Remove(
                __instance.item,
                __instance.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(__instance),
                instanceName);
            return false;
        }

        /// <summary>
        /// Removes the blade's saved entry by the same rule as the prefix, then clears SavedName so
        /// that a later native removal of that name is no longer intercepted.
        /// </summary>
        private void ForgetBladerSavedItem(BladeItem blade)
        {
            if (!StatsManager.instance || string.IsNullOrEmpty(blade.SavedName))
                return;
            StatsManager stats = StatsManager.instance;
            BladerPersistenceRules.Remove(
                stats.item,
                stats.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(stats),
                blade.SavedName);
            blade.SavedName = null;
        }

        /// <summary>
        /// True when the player's grabber is grabbing an object that has a ValuableBoombox anywhere
        /// below it, inactive children included.
        /// </summary>
        private static bool BladerHoldingBoombox(PlayerAvatar player)
        {
            PhysGrabber grabber = player ? player.physGrabber : null;
            if (!grabber || !grabber.grabbed)
                return false;
            PhysGrabObject held = burgerHeld.GetValue(grabber) as PhysGrabObject;
            return held && held.GetComponentInChildren<ValuableBoombox>(true);
        }

        /// <summary>
        /// The recall runs only when the blade is fully set up and not in the middle of equipping
        /// or unequipping, and bladerRecall.Take returns true for the current state and time.
        /// </summary>
        private void TickBladerRecall()
        {
            BladeItem blade = bladerPrimary;
            ItemEquippable equippable = blade != null && blade.Object ? blade.Object.GetComponent<ItemEquippable>() : null;
            bool stable = blade != null && blade.Ready && blade.Phys && blade.Melee &&
                equippable && !(bool)bladerEquipping.GetValue(equippable) && !(bool)bladerUnequipping.GetValue(equippable);
            if (!bladerRecall.Take(stable, BladerHeldByOwner(), Time.timeAsDouble))
                return;
            // The secondary blade is destroyed before the primary one is moved.
            DestroyBladerSecondary();
            // An equipped blade is only asked to unequip here; no placement happens in the same
            // call.
            if (equippable.IsEquipped())
            {
                equippable.RequestUnequip();
                return;
            }
            Transform vision = bladerOwner.PlayerVisionTarget ? bladerOwner.PlayerVisionTarget.VisionTransform : null;
            // With no vision target, the aim starts one metre above the avatar's root.
            Vector3 origin = vision ? vision.position : bladerOwner.transform.position + Vector3.up;
            Vector3 direction = bladerOwner.localCamera ? bladerOwner.localCamera.transform.forward : bladerOwner.transform.forward;
            // NaN or infinite vectors, or a direction shorter than 0.1, would produce an invalid
            // pose, so the recall is dropped.
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < .01f)
                return;
            direction.Normalize();
            float distance = .8f;
            // Colliders of players and of blader swords are skipped, so the owner's body and the
            // blade itself never shorten the placement.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<PlayerAvatar>() || hit.collider.GetComponentInParent<PlayerController>())
                    continue;
                PhysGrabObject physical = hit.collider.GetComponentInParent<PhysGrabObject>();
                if (physical && IsBladerSword(physical.gameObject))
                    continue;
                // Each obstruction pulls the blade back 0.2 from the hit, with a floor of 0.15. A
                // hit at 0.5 gives 0.3, and a hit at 0.25 gives max(0.15, 0.05) = 0.15. The final
                // distance always lies between 0.15 and 0.8.
                distance = Mathf.Min(distance, Mathf.Max(.15f, hit.distance - .2f));
            }
            Vector3 position = origin + direction * distance;
            // When the direction is within about 11 degrees of vertical, Vector3.up is nearly
            // parallel to it and LookRotation would be ill-defined, so forward becomes the up
            // hint.
            Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .98f ? Vector3.forward : Vector3.up;
            Quaternion rotation = Quaternion.LookRotation(direction, up);
            // The hit object is switched off and physics motion is zeroed before the teleport, so
            // the blade neither hurts anything nor drifts while it moves.
            blade.Hit.gameObject.SetActive(false);
            if (blade.Melee.currentState != ItemMelee.State.Active)
                blade.Melee.StateSet(ItemMelee.State.ActiveAuthority);
            blade.Phys.OverrideDeactivateReset();
            if (blade.Phys.rb && !blade.Phys.rb.isKinematic)
            {
                blade.Phys.rb.velocity = Vector3.zero;
                blade.Phys.rb.angularVelocity = Vector3.zero;
            }
            // Position, swing reset and item state are sent in this order. The state RPC carries
            // the owner's view ID so the blade ends up bound to that player.
            SendBladerRpc(blade.Object, "SetPositionRPC", new object[] { position, rotation });
            bladerResetSwing.Invoke(blade.Melee, null);
            SendBladerRpc(blade.Object, "RPC_UpdateItemState", new object[] { 3, -1, bladerOwner.photonView.ViewID });
            Logger.LogInfo("Blader sword recalled for " + native.Name(bladerOwner));
        }

        /// <summary>
        /// True only in a generated level or lobby during the Main game state, and false once a
        /// stage exit has been flagged.
        /// </summary>
        private bool BladerSceneReady => !bladerLeavingStage &&
            RunManager.instance && GameDirector.instance && LevelGenerator.Instance &&
            LevelGenerator.Instance.Generated && GameDirector.instance.currentState == GameDirector.gameState.Main &&
            (SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby());

        /// <summary>
        /// Records the selected owner and the equipped inventory slot, or -1 when the blade is not
        /// equipped, for RestoreBladerTransport to use later.
        /// </summary>
        private void CaptureBladerTransport()
        {
            if (bladerPrimary == null || !bladerPrimary.Ready || !bladerPrimary.Object)
                return;
            bladerTransportOwner = bladerSelected;
            ItemEquippable equippable = bladerPrimary.Object.GetComponent<ItemEquippable>();
            bladerTransportSlot = equippable && equippable.IsEquipped() ? (int)bladerInventorySlot.GetValue(equippable) : -1;
        }
        private void ClearBladerTransport() { bladerTransportOwner = null; bladerTransportSlot = -1; }
        /// <summary>
        /// The record is cleared before any check, so it is used at most once. It fails when the
        /// owner changed, the slot is outside 0..2, or StatsManager is missing.
        /// </summary>
        private bool RestoreBladerTransport(BladeItem item)
        {
            string owner = bladerTransportOwner;
            int slot = bladerTransportSlot;
            ClearBladerTransport();
            if (!bladerOwner || owner != bladerSelected || slot < 0 || slot > 2 || !StatsManager.instance)
                return false;
            // Slot n maps to the StatsManager field playerInventorySpot(n+1): slot 0 reads
            // playerInventorySpot1.
            FieldInfo spots = AccessTools.Field(typeof(StatsManager), "playerInventorySpot" + (slot + 1));
            int assigned;
            // If the owner already has a non-negative entry in that spot, the slot is treated as
            // taken and nothing is restored.
            if (((Dictionary<string, int>)spots.GetValue(StatsManager.instance)).TryGetValue(owner, out assigned) && assigned >= 0)
                return false;
            SendBladerRpc(item.Object, "RPC_UpdateItemState", new object[] { 2, slot, bladerOwner.photonView.ViewID });
            return true;
        }

        /// <summary>
        /// Every reflected field and method is checked before any patch is applied. A missing
        /// member throws into the catch, which records bomberError and unpatches anything applied
        /// so far.
        /// </summary>
        private void InitializeBomber()
        {
            try
            {
                foreach (FieldInfo f in new[] { bomberPrefab, bomberOwner, bomberRuckus, bomberParking, bomberHealth, bomberDead, bomberDying, bomberEnemyHealth, bomberWipeDisabled })
                {
                    if (f == null)
                        throw new MissingFieldException("Bomber native explosion API changed.");
                }
                if (bomberRpc == null || AccessTools.Method(typeof(SyncedEventTimer), "EndTimerRPC") == null)
                    throw new MissingMethodException("Bomber native timer/Photon RPC API changed.");
                bomberPatches = new Harmony("Guest-Role.Bomber");
                bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"),
                    prefix: new HarmonyMethod(typeof(BomberDeathHooks), "Prefix"),
                    postfix: new HarmonyMethod(typeof(BomberDeathHooks), "Postfix"));
                bomberPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                    prefix: new HarmonyMethod(typeof(BomberHitHooks), "Prefix"),
                    postfix: new HarmonyMethod(typeof(BomberHitHooks), "Postfix"));
                bomberPatches.Patch(AccessTools.Method(typeof(RunManager), "Update"),
                    prefix: new HarmonyMethod(typeof(BomberRunHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(BomberRunHooks), "Finalizer"));
                bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "ReviveRPC"),
                    postfix: new HarmonyMethod(typeof(Plugin), "BomberRevivePostfix"));
                // The fuse patches use the same Harmony instance, so a failure there is rolled
                // back together with the earlier patches.
                InitializeBomberFuse();
                bomberPatches.Patch(AccessTools.Method(typeof(PlayerHealth), "Hurt"),
                    prefix: new HarmonyMethod(typeof(BomberHealthHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(BomberHealthHooks), "Finalizer"));
            }
            catch (Exception ex)
            {
                bomberError = ex.GetBaseException().Message;
                Logger.LogError("Bomber unavailable; other roles retained: " + ex);
                try { bomberPatches?.UnpatchSelf(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
            }
        }

        /// <summary>
        /// Re-selecting the current id does nothing. A new id, null included, first clears supplies
        /// and Bomber state and resets the revival count.
        /// </summary>
        private void SelectBomber(string id)
        {
            if (bomberSelected == id)
                return;
            CleanupBomberSupplies();
            CleanupBomber();
            bomberSelected = id;
            bomberRevivalCount = 0;
        }

        /// <summary>
        /// Host or single player only, in a generated level (not the lobby) during Main or Outro,
        /// with no init error, and with the cached room and stage matching the current ones.
        /// </summary>
        private bool BomberActive
        {
            get
            {
                return base.enabled && hostReady && modEnabled.Value && !bomberLeaving && LevelGenerator.Instance &&
                    LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel() && GameDirector.instance &&
                    (GameDirector.instance.currentState == GameDirector.gameState.Main ||
                     GameDirector.instance.currentState == GameDirector.gameState.Outro) &&
                    bomberError == null && bomberSelected != null && GameManager.instance &&
                    SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room &&
                    bomberStage == (object)LevelGenerator.Instance && bomberRoom == session;
            }
        }

        /// <summary>
        /// Cancels any pending revival, resets the fuse and destroys the carrier. Clearing
        /// bomberRetryAt lets the next carrier spawn without waiting.
        /// </summary>
        private void CleanupBomber()
        {
            bomberDeath?.Life.Cancel();
            bomberDeath = null;
            bomberFuse.Reset();
            bomberFuseOwner = null;
            DestroyBomberCarrier();
            bomberRetryAt = 0;
        }

        private void DestroyBomberCarrier()
        {
            // References are cleared before destruction, so state is reset even when the destroy
            // call throws. The cleared roster also forces a fresh settle delay for the next
            // carrier.
            GameObject carrier = bomberCarrier;
            bomberCarrier = null;
            bomberRoster = null;
            if (!carrier)
                return;
            try
            {
                // In a room the host destroys over the network; otherwise only the local object is
                // destroyed.
                if (PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
                    PhotonNetwork.Destroy(carrier);
                else
                    UnityEngine.Object.Destroy(carrier);
            }
            catch (Exception ex) { Logger.LogWarning("Bomber carrier cleanup: " + ex.Message); }
        }

        private PrefabRef BomberClownPrefab()
        {
            // The cached reference is kept while valid. Otherwise the first valuable is chosen
            // whose prefab has an explosion script and passes BomberClownTimerValid.
            if (bomberClown == null || !bomberClown.IsValid())
                bomberClown = Valuables.AllValuables.FirstOrDefault(v => v != null && v.IsValid() &&
                    v.Prefab && v.Prefab.GetComponent<ParticleScriptExplosion>() && BomberClownTimerValid(v.Prefab));
            return bomberClown;
        }

        /// <summary>
        /// Requires a persistent onTimerEnd listener on this object's ClownTrap calling TrapStop.
        /// The carrier depends on that wiring, because it triggers the explosion remotely through
        /// EndTimerRPC.
        /// </summary>
        private static bool BomberClownTimerValid(GameObject obj)
        {
            ClownTrap clown = obj.GetComponent<ClownTrap>();
            SyncedEventTimer timer = obj.GetComponent<SyncedEventTimer>();
            if (!clown || !timer || timer.onTimerEnd == null)
                return false;
            for (int i = 0; i < timer.onTimerEnd.GetPersistentEventCount(); i++)
            {
                if (timer.onTimerEnd.GetPersistentTarget(i) == clown && timer.onTimerEnd.GetPersistentMethodName(i) == "TrapStop")
                    return true;
            }
            return false;
        }

        private void TickBomberSafely()
        {
            try
            {
                // A new session clears everything, including the selected Bomber and the cached
                // clown prefab.
                if (bomberRoom != session)
                {
                    CleanupBomber();
                    bomberSelected = null;
                    bomberRevivalCount = 0;
                    bomberRoom = session;
                    bomberClown = null;
                }
                // A new level keeps the selection and revival count, but drops per-level state and
                // clears the leaving flag set by BomberLeavingPrefix.
                if (bomberStage != (object)LevelGenerator.Instance)
                {
                    CleanupBomber();
                    bomberStage = LevelGenerator.Instance;
                    bomberClown = null;
                    bomberLeaving = false;
                }
                if (bomberSelected != null && RoleOwnerDisconnected(bomberSelected))
                    SelectBomber(null);
                if (!BomberActive)
                {
                    CleanupBomber();
                    return;
                }
                PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == bomberSelected);
                if (!player)
                {
                    CleanupBomber();
                    return;
                }
                // A death record is dropped once it belongs to a different avatar or its player is
                // alive again.
                if (bomberDeath != null && (bomberDeath.Player != player || !native.IsDead(player)))
                {
                    bomberDeath.Life.Cancel();
                    bomberDeath = null;
                }
                UpdateBomberCarrierSafely(player);
                TickBomberFuse(player);
                Plugin.BomberDeath death = bomberDeath;
                // Nothing happens until Life reports ready. An expired record is cancelled instead
                // of reviving, and the revival waits while the game is paused or the player cannot
                // be auto-revived.
                if (death == null || !death.Life.Ready(Time.timeAsDouble))
                    return;
                if (death.Life.Expired(Time.timeAsDouble))
                {
                    death.Life.Cancel();
                    return;
                }
                if (Time.timeScale <= 0 || !native.CanAutoRevive(player))
                    return;
                if (!death.Life.TryConsume(Time.timeAsDouble))
                    return;

                // The count is capped at 10: after three revivals this one is number 4, and after
                // ten it stays at 10.
                int revival = Mathf.Min(10, bomberRevivalCount + 1);
                int hp = BomberAbilityRules.RevivalHealth(native.MaxHealth(player), revival);
                player.Revive(false);
                // If Revive left the player dead, the count is not advanced; the death record was
                // already consumed.
                if (native.IsDead(player))
                    return;
                bomberRevivalCount = revival;
                // Heals hp - 1 on top of the revived health; an hp of 1 or less adds nothing.
                if (hp > 1)
                    player.playerHealth.HealOther(hp - 1, false);
                Logger.LogInfo("Bomber automatic revival: " + native.Name(player) + "; count=" +
                    revival + "; hp=" + hp);
            }
            catch (Exception ex)
            {
                // Any failure tears down Bomber state and blocks carrier spawns for 3 seconds of
                // unscaled time.
                Logger.LogError("Bomber update failed: " + ex);
                CleanupBomber();
                bomberRetryAt = Time.unscaledTime + 3;
            }
        }

        /// <summary>
        /// Called with the dying player's position and the health values that feed explosion
        /// damage. It does nothing unless the Bomber is active and the player is the selected,
        /// non-menu avatar.
        /// </summary>
        private void TriggerBomberDeath(PlayerAvatar player, Vector3 position, int remaining, int maximum)
        {
            try
            {
                if (!BomberActive || !player || native.Id(player) != bomberSelected || !Finite(position) || !player.playerHealth || player.playerHealth.isMenuAvatar)
                    return;
                bomberFuse.Reset();
                PrefabRef clown = BomberClownPrefab();
                GameObject explosion = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
                if (clown == null || !explosion)
                    throw new InvalidOperationException("Native clown explosion resources unavailable.");
                // A previous pending revival is cancelled and replaced by this death record.
                bomberDeath?.Life.Cancel();
                Plugin.BomberDeath capture = new Plugin.BomberDeath();
                capture.Player = player;
                capture.Position = position;
                capture.VisualPending = true;
                // The remote visual gets 5 unscaled seconds to fire before UpdateBomberCarrier
                // gives up on it.
                capture.VisualDeadline = Time.unscaledTime + 5f;
                capture.StartedAt = Time.timeAsDouble;
                bomberDeath = capture;

                // A temporary object, destroyed after one second, hosts a disabled explosion
                // script. The script borrows the clown prefab's preset and has its prefab, owner
                // and flag fields set by reflection before Spawn.
                GameObject shot = new GameObject("Guest-Role.BomberExplosion");
                UnityEngine.Object.Destroy(shot, 1f);
                shot.transform.position = position;
                ParticleScriptExplosion script = shot.AddComponent<ParticleScriptExplosion>();
                script.enabled = false;
                script.explosionPreset = clown.Prefab.GetComponent<ParticleScriptExplosion>().explosionPreset;
                bomberPrefab.SetValue(script, explosion);
                bomberOwner.SetValue(script, player);
                bomberRuckus.SetValue(script, true);
                // Damage comes from BomberAbilityRules.Damage(remaining, maximum); the other
                // arguments are passed as fixed values.
                ParticlePrefabExplosion visual = script.Spawn(
                    position, 1.5f, 100, BomberAbilityRules.Damage(remaining, maximum), 1f, false, false, 1f, 0f);
                capture.Hit = visual.HurtCollider;
                if (!capture.Hit)
                    throw new InvalidOperationException("Native explosion has no hurt collider.");
                // Updating the carrier at once lets the remote visual fire in the same frame if a
                // carrier is already settled.
                UpdateBomberCarrierSafely(player);
            }
            catch (Exception ex) { Logger.LogError("Bomber death explosion failed: " + ex); }
        }

        /// <summary>
        /// Single player needs no carrier. A carrier failure destroys it and waits 3 seconds before
        /// retrying, while the local explosion and revival go on.
        /// </summary>
        private void UpdateBomberCarrierSafely(PlayerAvatar player)
        {
            if (!SemiFunc.IsMultiplayer())
                return;
            try { UpdateBomberCarrier(player); }
            catch (Exception ex)
            {
                DestroyBomberCarrier();
                bomberRetryAt = Time.unscaledTime + 3f;
                Logger.LogWarning("Bomber guest carrier failed; local explosion/revival retained: " + ex.GetBaseException().Message);
            }
        }

        private void UpdateBomberCarrier(PlayerAvatar player)
        {
            Plugin.BomberDeath death = bomberDeath;
            // Past the deadline the pending visual is dropped with a warning, so other clients
            // never see a late explosion.
            if (death != null && death.VisualPending && Time.unscaledTime > death.VisualDeadline)
            {
                death.VisualPending = false;
                Logger.LogWarning("Bomber guest explosion carrier timed out.");
            }
            // A carrier is kept only while the player can use the role or a visual is still
            // pending.
            if (!native.CanUse(player) && (death == null || !death.VisualPending))
                return;
            if (!bomberCarrier)
            {
                // Spawn attempts are throttled to one per 3 seconds of unscaled time.
                if (Time.unscaledTime < bomberRetryAt)
                    return;
                bomberRetryAt = Time.unscaledTime + 3f;
                PrefabRef clown = BomberClownPrefab();
                if (clown == null || !AssetManager.instance)
                    return;
                // The clown prefab is network-spawned at the asset manager's parking position with
                // the instantiation data shown.
                bomberCarrier = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(clown,
                    (Vector3)bomberParking.GetValue(AssetManager.instance), Quaternion.identity, 0, new object[] { 0.001f, 0.001f, 0.001f });
                if (!bomberCarrier)
                    return;
                // All behaviours except PhotonView and PhotonTransformView are disabled, along
                // with every collider and the rigidbody's physics, so the carrier stays inert on
                // the host.
                foreach (MonoBehaviour b in bomberCarrier.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b && !(b is PhotonView) && b.GetType().Name != "PhotonTransformView")
                        b.enabled = false;
                }
                foreach (Collider c in bomberCarrier.GetComponentsInChildren<Collider>(true))
                    c.enabled = false;
                Rigidbody body = bomberCarrier.GetComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.detectCollisions = false;
                bomberReadyAt = Time.unscaledTime + .75f;
            }
            // Sorted player view IDs joined by commas, for example "1001,2001". A new join changes
            // the string and restarts the 0.75 s wait, giving newcomers time to receive the
            // carrier.
            string roster = string.Join(",", SemiFunc.PlayerGetList().Where(p => p && p.photonView).Select(p => p.photonView.ViewID).OrderBy(i => i));
            if (roster != bomberRoster)
            {
                bomberRoster = roster;
                bomberReadyAt = Time.unscaledTime + .75f;
            }
            if (death == null || !death.VisualPending || Time.unscaledTime < bomberReadyAt)
                return;
            death.VisualPending = false;
            PhotonView view = bomberCarrier.GetComponent<PhotonView>();
            if (!BomberClownTimerValid(bomberCarrier))
                throw new InvalidOperationException("Clown carrier timer event unavailable.");
            // The carrier is placed so that its ClownTrap centre lands on the death spot: if the
            // centre sits 0.5 above the root, the root goes 0.5 below the spot.
            Vector3 offset = bomberCarrier.GetComponent<ClownTrap>().Center.position - bomberCarrier.transform.position;
            // Both RPCs target others only, since the host has already played the explosion
            // locally. The carrier is destroyed after this single use.
            bomberRpc.Invoke(view, new object[] { "SetPositionRPC", RpcTarget.Others, new object[] { death.Position - offset, Quaternion.identity } });
            bomberRpc.Invoke(view, new object[] { "EndTimerRPC", RpcTarget.Others, new object[] { } });
            DestroyBomberCarrier();
        }

        /// <summary>
        /// A revival by any means cancels the pending automatic revival for that avatar.
        /// </summary>
        private static void BomberRevivePostfix(PlayerAvatar __instance)
        {
            Plugin plugin = Current;
            if (plugin && plugin.bomberDeath != null && plugin.bomberDeath.Player == __instance && !plugin.native.IsDead(__instance))
                plugin.bomberDeath.Life.Cancel();
        }

        /// <summary>
        /// True while the selected Bomber is dead with a death record and BomberLife.HoldWipe
        /// decides the wipe should be held back.
        /// </summary>
        private bool BomberAwaitingRevival()
        {
            Plugin.BomberDeath pending = bomberDeath;
            if (!BomberActive || pending == null || !pending.Player || native.Id(pending.Player) != bomberSelected ||
                !native.IsDead(pending.Player))
                return false;
            return BomberLife.HoldWipe(
                pending.StartedAt, Time.timeAsDouble, pending.Life.Pending, pending.Life.Expired(Time.timeAsDouble));
        }

        /// <summary>
        /// Adds the expression hooks that drive the fuse, plus prefixes on level change, restart,
        /// progress reset and scene switch that mark the Bomber as leaving.
        /// </summary>
        private void InitializeBomberFuse()
        {
            bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerExpressionSetRPC"),
                postfix: new HarmonyMethod(typeof(Plugin), "BomberExpressionSetPostfix"));
            bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerExpressionStopRPC"),
                postfix: new HarmonyMethod(typeof(Plugin), "BomberExpressionStopPostfix"));
            foreach (string method in new[] { "ChangeLevel", "RestartScene", "ResetProgress" })
                bomberPatches.Patch(AccessTools.Method(typeof(RunManager), method),
                    prefix: new HarmonyMethod(typeof(Plugin), "BomberLeavingPrefix"));
            bomberPatches.Patch(AccessTools.Method(typeof(SemiFunc), "OnSceneSwitch"),
                prefix: new HarmonyMethod(typeof(Plugin), "BomberLeavingPrefix"));
        }

        /// <summary>
        /// Setting bomberLeaving makes BomberActive false until TickBomberSafely sees a new level.
        /// </summary>
        private static void BomberLeavingPrefix()
        {
            Plugin plugin = Current;
            if (!plugin)
                return;
            plugin.bomberLeaving = true;
            plugin.CleanupBomber();
        }

        /// <summary>
        /// The fuse counts only while the Bomber is active, the game is unpaused, the selected
        /// player can use the role, health is initialised and the position is finite.
        /// </summary>
        private bool BomberFuseAllowed(PlayerAvatar player)
        {
            return BomberActive && Time.timeScale > 0 && native.CanUse(player) && native.Id(player) == bomberSelected &&
                player.playerHealth && (bool)healthReady.GetValue(player.playerHealth) &&
                Finite(player.transform.position);
        }

        /// <summary>
        /// Index of the first expression whose trimmed name equals "Angry", ignoring case, or -1
        /// when the list is missing or has none.
        /// </summary>
        private int BomberAngryIndex(PlayerAvatar player)
        {
            if (!player || !player.playerExpression || player.playerExpression.expressions == null)
                return -1;
            return player.playerExpression.expressions.FindIndex(e => e != null &&
                string.Equals(e.expressionName?.Trim(), "Angry", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// __0 is the expression index. The change is captured only when OwnerOnlyRPC accepts the
        /// message for the avatar's view.
        /// </summary>
        private static void BomberExpressionSetPostfix(PlayerAvatar __instance, int __0, PhotonMessageInfo __2)
        {
            Plugin plugin = Current;
            if (plugin && __instance && __instance.photonView && SemiFunc.OwnerOnlyRPC(__2, __instance.photonView))
                plugin.CaptureBomberExpression(__instance, __0);
        }

        private static void BomberExpressionStopPostfix(PlayerAvatar __instance, int __0, PhotonMessageInfo __1)
        {
            Plugin plugin = Current;
            if (plugin && __instance && __instance.photonView && SemiFunc.OwnerOnlyRPC(__1, __instance.photonView))
                plugin.CaptureBomberExpression(__instance, __0);
        }

        /// <summary>
        /// Only changes to the Angry expression of the selected Bomber feed the fuse. A change to a
        /// different avatar object first resets the fuse.
        /// </summary>
        private void CaptureBomberExpression(PlayerAvatar player, int changed)
        {
            if (native == null || native.Id(player) != bomberSelected)
                return;
            try
            {
                int angry = BomberAngryIndex(player);
                if (angry < 0 || changed != angry)
                    return;
                if (bomberFuseOwner != player)
                {
                    bomberFuse.Reset();
                    bomberFuseOwner = player;
                }
                bomberFuse.Capture(BomberFuseAllowed(player), native.ExpressionActive(player, angry), true);
            }
            catch (Exception ex) { Logger.LogWarning("Bomber expression: " + ex.GetBaseException().Message); }
        }

    }
}
