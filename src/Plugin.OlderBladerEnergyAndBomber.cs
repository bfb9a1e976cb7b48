/*
 * Runs two roles on the host. The first is a melee blade whose battery energy decides its broken
 * or fixed look, its damage and its hurt logic; that energy and its inventory slot are kept
 * between stages, and the blade can be recalled in front of its owner. The second is the Bomber,
 * whose death spawns a native explosion and later an automatic revival. Static Harmony prefixes
 * and postfixes reach the live plugin through Current and hand off to instance methods. Those
 * methods share the bladerPrimary and bladerSecondary items, the bladerCarry energy store, the
 * sealed and transport fields, and the bomberDeath and carrier state, which TickBomberSafely
 * clears whenever the room or stage changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Data;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using REPOLib.Modules;
using RoleShuffle;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    private void SyncBladerDepleted()
    {
        // The bladerSyncingDepleted flag blocks a nested call while a sync is already running, for
        // example one coming back through the ItemMelee prefixes below. The finally block always
        // clears it, even when an RPC send throws.
        if (bladerSyncingDepleted || !BladerActive || bladerPrimary == null || !bladerPrimary.Ready || !bladerPrimary.Battery) return;
        bladerSyncingDepleted = true;
        try
        {
            // When BladerHasEnergy reports nothing left, battery life is forced to 0 so the Damage
            // rule below and the game's battery state agree.
            bool depleted = !BladerHasEnergy();
            if (depleted) bladerPrimary.Battery.batteryLife = 0;
            SyncBladerBrokenVisual(bladerPrimary, depleted, false);
            // The secondary blade copies the primary's depleted state but is flagged as secondary,
            // so its impact hurt logic stays off.
            if (bladerSecondary != null && bladerSecondary.Ready) SyncBladerBrokenVisual(bladerSecondary, depleted, true);
        }
        finally { bladerSyncingDepleted = false; }
    }
    private void SyncBladerBrokenVisual(BladeItem item, bool depleted, bool secondary)
    {
        if (!item.Object || !item.Phys || !item.Melee || !item.Hit) return;
        // Both blades take their damage from the primary battery's life, so the primary and
        // secondary weaken together.
        item.Hit.enemyDamage = BladerDepletedRules.Damage(bladerPrimary.Battery.batteryLife, item.OriginalEnemyDamage);
        // Hurt logic is kept only when all three hold: this is the primary, it still has energy,
        // and its impact originally could hurt.
        if (item.Impact) item.Impact.canHurtLogic = !secondary && !depleted && item.OriginalImpactHurt;
        // RPCs are sent only when the cached BrokenVisual differs or the active meshes disagree
        // with it, so repeated syncs do not keep buffering new RPCs.
        if (item.BrokenVisual != depleted || BladerMeshMismatch(item, depleted))
        {
            // The swing particle system is stopped, cleared and detached from the melee component
            // while the state and break or fix RPCs are sent. The finally block reattaches it even
            // if a send throws.
            var swing = item.Melee.particleSystemSwing; if (swing) swing.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); item.Melee.particleSystemSwing = null;
            try { NativeRoleRpc.Send(item.Object, "StateSetRPC", RpcTarget.AllBuffered, depleted ? 1 : 3); NativeRoleRpc.Send(item.Object, depleted ? "MeleeBreakRPC" : "MeleeFixRPC", RpcTarget.AllBuffered); }
            finally { item.Melee.particleSystemSwing = swing; }
            // After the break or fix pair, the hit collider is turned off, a second buffered
            // StateSetRPC with 1 is sent, and the remote wind flag and cached visual state are
            // updated.
            item.Hit.gameObject.SetActive(false); NativeRoleRpc.Send(item.Object, "StateSetRPC", RpcTarget.AllBuffered, 1); item.RemoteWind = false; item.BrokenVisual = depleted;
        }
        // For the primary only, the melee flag and the original force grab point are written back
        // through reflection, and a Wind state is dropped to Idle.
        if (!secondary) { bladerIsMelee.SetValue(item.Phys, true); bladerForceGrabPoint.SetValue(item.Phys, item.OriginalForceGrabPoint); if (item.Melee.currentState == ItemMelee.State.Wind) item.Melee.StateSet(ItemMelee.State.Idle); }
    }
    private static bool BladerMeshMismatch(BladeItem item, bool depleted)
    {
        // An item with no broken mesh never counts as mismatched.
        if (!item.Melee.hasBrokenMesh) return false;
        var healthy = bladerMeshHealthy.GetValue(item.Melee) as Transform; var broken = bladerMeshBroken.GetValue(item.Melee) as Transform;
        // This is a mismatch when the healthy mesh is active while depleted (or inactive while
        // charged), or when the broken mesh's active state differs from depleted. If either
        // transform is missing, the result is false.
        return healthy && broken && (healthy.gameObject.activeSelf == depleted || broken.gameObject.activeSelf != depleted);
    }
    /// <summary>
    /// Returning false skips the original ItemMelee method only for the tracked primary blade and
    /// runs SyncBladerDepleted in its place. Every other melee item runs normally.
    /// </summary>
    private static bool BladerBatteryCheckPrefix(ItemMelee __instance)
    { var p = Current; if (!p || !p.BladerActive || p.bladerPrimary == null || !p.bladerPrimary.Ready || p.bladerPrimary.Melee != __instance) return true; p.SyncBladerDepleted(); return false; }
    private static bool BladerBrokenStatePrefix(ItemMelee __instance)
    { var p = Current; if (!p || !p.BladerActive || p.bladerPrimary == null || !p.bladerPrimary.Ready || p.bladerPrimary.Melee != __instance) return true; p.SyncBladerDepleted(); return false; }
    /// <summary>
    /// Stores the current battery life under the selected player. Once bladerEnergySealed is set,
    /// later calls do nothing, so a value saved at stage exit cannot be overwritten.
    /// </summary>
    private void RememberBladerEnergy()
    { if (!bladerEnergySealed && bladerPrimary != null && bladerPrimary.Ready && bladerPrimary.Battery) bladerCarry.Remember(bladerSelected, bladerPrimary.Battery.batteryLife); }
    /// <summary>
    /// Leaves the battery unchanged when nothing was stored for the selected player.
    /// </summary>
    private void RestoreBladerEnergy(ItemBattery battery) { if (battery && bladerCarry.TryGet(bladerSelected, out var p)) battery.batteryLife = p; }
    /// <summary>
    /// The order matters here. Energy is remembered before sealing, because Remember does nothing
    /// once sealed, and the transport slot is captured before CleanupBlader while the blade object
    /// still exists. Setting bladerLeavingStage makes BladerSceneReady false. Restarts are skipped.
    /// </summary>
    private static void BladerStageExitPrefix(RunManager __instance)
    { var p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || (bool)AccessTools.Field(typeof(RunManager), "restarting").GetValue(__instance)) return; p.RememberBladerEnergy(); p.bladerEnergySealed = true; p.CaptureBladerTransport(); p.bladerLeavingStage = true; p.CleanupBlader(); }
    /// <summary>
    /// A new run discards stored energy and the saved slot, and seals saving until something
    /// unseals it.
    /// </summary>
    private static void BladerNewRunPrefix()
    { var p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer()) return; p.bladerCarry.Clear(); p.ClearBladerTransport(); p.bladerEnergySealed = true; }
    private static void BladerBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result) => __result = FinishBladerBatteryInit(__instance, __result);
    /// <summary>
    /// Replays the original init coroutine to the end before restoring, so the saved energy is
    /// applied after every step of the native battery setup.
    /// </summary>
    private static IEnumerator FinishBladerBatteryInit(ItemBattery battery, IEnumerator original)
    { while (original.MoveNext()) yield return original.Current; var p = Current; if (p && p.BladerActive && p.bladerPrimary != null && battery == p.bladerPrimary.Battery) p.RestoreBladerEnergy(battery); }
    private void InitializeBladerKnockback()
    {
        bladerPatches.Patch(AccessTools.Method(typeof(HurtCollider), "PlayerHurt"), prefix: new HarmonyMethod(typeof(BladerKnockbackHooks), nameof(BladerKnockbackHooks.Prefix)),
            finalizer: new HarmonyMethod(typeof(BladerKnockbackHooks), nameof(BladerKnockbackHooks.Finalizer)));
        PatchBlader(typeof(PlayerController), "ForceImpulse", nameof(BladerImpulsePrefix));
        PatchBlader(typeof(PlayerTumble), "TumbleForce", nameof(BladerTumbleForcePrefix));
        PatchBlader(typeof(PlayerTumble), "TumbleTorque", nameof(BladerTumbleForcePrefix));
    }
    /// <summary>
    /// Only the local player's own controller impulse is scaled, by the force scope's multiplier
    /// for that avatar.
    /// </summary>
    private static void BladerImpulsePrefix(PlayerController __instance, ref Vector3 __0)
    { var p = Current; if (!p || !p.BladerActive || __instance != PlayerController.instance) return; __0 *= p.bladerForceScope.Multiplier(PlayerAvatar.instance); }
    /// <summary>
    /// Tumble force and tumble torque share this prefix, and both scale only for a locally
    /// controlled avatar.
    /// </summary>
    private static void BladerTumbleForcePrefix(PlayerTumble __instance, ref Vector3 __0)
    { var p = Current; if (!p || !p.BladerActive || !__instance.playerAvatar || !NativeContext.IsLocal(__instance.playerAvatar)) return; __0 *= p.bladerForceScope.Multiplier(__instance.playerAvatar); }
    private BladeItem BladerItemFor(ItemAttributes attributes)
    {
        // Matches by GameObject identity against the primary first, then the secondary. Any other
        // item returns null.
        if (!attributes) return null; if (bladerPrimary != null && bladerPrimary.Object == attributes.gameObject) return bladerPrimary;
        return bladerSecondary != null && bladerSecondary.Object == attributes.gameObject ? bladerSecondary : null;
    }
    private static bool BladerFetchNamePrefix(StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        // Clients and non-blade items run the original fetch unchanged.
        var p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer()) return true; var blade = p.BladerItemFor(itemAttributes); if (blade == null) return true;
        // On the first fetch the game registers the item and its generated instance name is
        // captured. After that the stored name is reapplied, so the blade keeps one save identity
        // across spawns. Either way, false skips the original.
        if (string.IsNullOrEmpty(blade.SavedName)) { __instance.ItemAdd(itemName, itemAttributes, photonViewID); blade.SavedName = trapperInstanceName.GetValue(itemAttributes) as string; }
        else PunManager.instance.SetItemName(blade.SavedName, itemAttributes, photonViewID);
        return false;
    }
    private static bool BladerItemRemovePrefix(StatsManager __instance, string instanceName)
    {
        var p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || string.IsNullOrEmpty(instanceName)) return true;
        // Only names currently held by the primary or secondary blade are intercepted. Other
        // removals run normally.
        if (p.bladerPrimary?.SavedName != instanceName && p.bladerSecondary?.SavedName != instanceName) return true;
        // BladerPersistenceRules removes the name from the item and battery stats and the
        // taken-names list, and the native removal is skipped.
        BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName); return false;
    }
    private void ForgetBladerSavedItem(BladeItem blade)
    {
        if (!StatsManager.instance || string.IsNullOrEmpty(blade.SavedName)) return; var stats = StatsManager.instance;
        // Clearing SavedName makes the next name fetch register the blade as a new item.
        BladerPersistenceRules.Remove(stats.item, stats.itemStatBattery, (List<string>)bladerTakenNames.GetValue(stats), blade.SavedName); blade.SavedName = null;
    }
    private static bool BladerHoldingBoombox(PlayerAvatar player)
    {
        var grabber = (bool)player ? player.physGrabber : null; if (!grabber || !grabber.grabbed) return false;
        // True only when the grabbed object holds a ValuableBoombox somewhere in its children,
        // including inactive ones.
        return burgerHeld.GetValue(grabber) is PhysGrabObject held && held && held.GetComponentInChildren<ValuableBoombox>(true);
    }
    private void TickBladerRecall()
    {
        var item = bladerPrimary; var equip = item != null && item.Object ? item.Object.GetComponent<ItemEquippable>() : null;
        // The blade is recallable only when fully set up and not partway through an equip or
        // unequip.
        bool available = item != null && item.Ready && item.Phys && item.Melee && equip && !(bool)bladerEquipping.GetValue(equip) && !(bool)bladerUnequipping.GetValue(equip);
        // bladerRecall.Take decides from availability, whether the owner already holds the blade,
        // and the current time. Nothing happens unless it returns true.
        if (!bladerRecall.Take(available, BladerHeldByOwner(), Time.timeAsDouble)) return;
        // Any secondary blade is destroyed first. If the primary is equipped, this call only
        // requests the unequip and returns without placing it.
        DestroyBladerSecondary(); if (equip.IsEquipped()) { equip.RequestUnequip(); return; }
        var visionTransform = bladerOwner.PlayerVisionTarget ? bladerOwner.PlayerVisionTarget.VisionTransform : null;
        // Without a vision transform, the origin falls back to the owner's position plus one unit
        // up.
        var origin = visionTransform ? visionTransform.position : bladerOwner.transform.position + Vector3.up;
        var direction = bladerOwner.localCamera ? bladerOwner.localCamera.transform.forward : bladerOwner.transform.forward;
        // Non-finite vectors or a direction shorter than 0.1 (squared length under 0.01) abort the
        // recall.
        if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < .01f) return; direction.Normalize();
        float distance = .8f;
        foreach (var hit in Physics.RaycastAll(origin, direction, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerAvatar>() || hit.collider.GetComponentInParent<PlayerController>()) continue;
            var body = hit.collider.GetComponentInParent<PhysGrabObject>(); if (body && IsBladerSword(body.gameObject)) continue;
            // The distance starts at 0.8 and each obstruction pulls it to the hit distance minus
            // 0.2, never below 0.15. Players and the sword itself are ignored. Example: a wall at
            // 0.5 gives 0.3, and one at 0.25 gives max(0.15, 0.05) = 0.15.
            distance = Mathf.Min(distance, Mathf.Max(.15f, hit.distance - .2f));
        }
        // When the direction is within about 11 degrees of vertical (|dot| > 0.98),
        // Vector3.forward is used as the up hint, because LookRotation is unstable with a parallel
        // up vector.
        var position = origin + direction * distance; var up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .98f ? Vector3.forward : Vector3.up;
        var rotation = Quaternion.LookRotation(direction, up);
        item.Hit.gameObject.SetActive(false); if (item.Melee.currentState != ItemMelee.State.Wind) item.Melee.StateSet(ItemMelee.State.Cooldown);
        // Velocities are zeroed only on a non-kinematic body, so the blade does not drift away
        // from its new position.
        item.Phys.OverrideDeactivateReset(); if (item.Phys.rb && !item.Phys.rb.isKinematic) { item.Phys.rb.velocity = Vector3.zero; item.Phys.rb.angularVelocity = Vector3.zero; }
        SendBladerRpc(item.Object, "SetPositionRPC", position, rotation);
        // The swing is reset through reflection before the item state RPC hands the blade to the
        // owner's view.
        bladerResetSwing.Invoke(item.Melee, null); SendBladerRpc(item.Object, "RPC_UpdateItemState", 3, -1, bladerOwner.photonView.ViewID);
        Logger.LogInfo("Blader sword recalled for " + native.Name(bladerOwner));
    }
    /// <summary>
    /// False during stage exit, before generation finishes, or outside the Main state of a level or
    /// the lobby.
    /// </summary>
    private bool BladerSceneReady => !bladerLeavingStage && RunManager.instance && GameDirector.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && GameDirector.instance.currentState == GameDirector.gameState.Main && (SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby());
    private void CaptureBladerTransport()
    {
        if (bladerPrimary == null || !bladerPrimary.Ready || !bladerPrimary.Object) return; bladerTransportOwner = bladerSelected;
        // Records the equipped inventory index, or -1 when the blade is loose.
        var equipment = bladerPrimary.Object.GetComponent<ItemEquippable>(); bladerTransportSlot = equipment && equipment.IsEquipped() ? (int)bladerInventorySlot.GetValue(equipment) : -1;
    }
    private void ClearBladerTransport() { bladerTransportOwner = null; bladerTransportSlot = -1; }
    private bool RestoreBladerTransport(BladeItem item)
    {
        // The saved slot is cleared before any check, so each capture is used at most once.
        var owner = bladerTransportOwner; int slot = bladerTransportSlot; ClearBladerTransport();
        // Restoring needs the same selected player and a slot from 0 to 2.
        if (!bladerOwner || owner != bladerSelected || slot < 0 || slot > 2 || !StatsManager.instance) return false;
        // Slot n reads playerInventorySpot(n+1), so slot 0 reads playerInventorySpot1. An existing
        // non-negative entry for the owner means the spot is taken, so nothing is sent.
        if (((Dictionary<string, int>)AccessTools.Field(typeof(StatsManager), "playerInventorySpot" + (slot + 1)).GetValue(StatsManager.instance)).TryGetValue(owner, out int current) && current >= 0) return false;
        SendBladerRpc(item.Object, "RPC_UpdateItemState", 2, slot, bladerOwner.photonView.ViewID); return true;
    }
    private void InitializeBomber()
    {
        try
        {
            // Every reflected field must resolve. A single null throws, and the catch below
            // disables the whole role.
            foreach (var field in new[] { bomberPrefab, bomberOwner, bomberRuckus, bomberParking, bomberHealth, bomberDead, bomberDying, bomberEnemyHealth, bomberWipeDisabled })
                if (field == null) throw new MissingFieldException("Bomber native explosion API changed.");
            if (bomberRpc == null || AccessTools.Method(typeof(SyncedEventTimer), "EndTimerRPC") == null) throw new MissingMethodException("Bomber native timer/Photon RPC API changed.");
            bomberPatches = new Harmony("Guest-Role.Bomber");
            bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"), new HarmonyMethod(typeof(BomberDeathHooks), "Prefix"), new HarmonyMethod(typeof(BomberDeathHooks), "Postfix"));
            bomberPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), new HarmonyMethod(typeof(BomberHitHooks), "Prefix"), new HarmonyMethod(typeof(BomberHitHooks), "Postfix"));
            // The RunManager.Update hook also gets a finalizer, passed through the positional
            // Patch overload.
            bomberPatches.Patch(AccessTools.Method(typeof(RunManager), "Update"), new HarmonyMethod(typeof(BomberRunHooks), "Prefix"), null,
                null, new HarmonyMethod(typeof(BomberRunHooks), "Finalizer"));
            bomberPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "ReviveRPC"), postfix: new HarmonyMethod(typeof(Plugin), nameof(BomberRevivePostfix)));
        }
        catch (Exception e)
        {
            // A non-null bomberError keeps BomberActive false for the rest of the session. Patches
            // already applied are undone so no half-installed hooks remain.
            bomberError = e.GetBaseException().Message; Logger.LogError("Bomber unavailable; other roles retained: " + e);
            try { bomberPatches?.UnpatchSelf(); } catch (Exception u) { Logger.LogError(u); }
        }
    }
    /// <summary>
    /// Choosing the current player again does nothing. Switching players first tears down the
    /// previous player's explosion and carrier state.
    /// </summary>
    private void SelectBomber(string id) { if (bomberSelected == id) return; CleanupBomber(); bomberSelected = id; }
    /// <summary>
    /// Runs only on the host inside a generated level, in the Main or Victory state, and only while
    /// the cached stage and room still match the live ones.
    /// </summary>
    private bool BomberActive => enabled && hostReady && modEnabled.Value && LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel()
        && GameDirector.instance && (GameDirector.instance.currentState == GameDirector.gameState.Main || GameDirector.instance.currentState == GameDirector.gameState.Victory)
        && bomberError == null && bomberSelected != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room
        && bomberStage == LevelGenerator.Instance && bomberRoom == session;
    private void CleanupBomber()
    {
        // Cancels any revival that is still pending before its state is dropped.
        bomberDeath?.Life.Cancel();
        bomberDeath = null; DestroyBomberCarrier(); bomberRetryAt = 0;
    }
    private void DestroyBomberCarrier()
    {
        // The fields are cleared before destroying the carrier, so a failing destroy never leaves
        // a stale reference behind.
        var carrier = bomberCarrier; bomberCarrier = null; bomberRoster = null; if (!carrier) return;
        // As host in a room the carrier is destroyed over Photon. Otherwise it is destroyed
        // locally.
        try { if (PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer()) PhotonNetwork.Destroy(carrier); else Destroy(carrier); }
        catch (Exception e) { Logger.LogWarning("Bomber carrier cleanup: " + e.Message); }
    }
    private PrefabRef BomberClownPrefab()
    {
        // Caches the first registered valuable that has an explosion script and a valid clown
        // timer. The cache is searched again when invalid, and the tick resets it on room or stage
        // changes.
        if (bomberClown == null || !bomberClown.IsValid())
            bomberClown = REPOLib.Modules.Valuables.AllValuables.FirstOrDefault(v => v != null && v.IsValid() && v.Prefab && v.Prefab.GetComponent<ParticleScriptExplosion>() && BomberClownTimerValid(v.Prefab));
        return bomberClown;
    }
    private static bool BomberClownTimerValid(GameObject obj)
    {
        var trap = obj.GetComponent<ClownTrap>(); var timer = obj.GetComponent<SyncedEventTimer>();
        if (!trap || !timer || timer.onTimerEnd == null) return false;
        // The timer is accepted only if one of its persistent end listeners calls TrapStop on this
        // same object's ClownTrap.
        for (int i = 0; i < timer.onTimerEnd.GetPersistentEventCount(); i++)
            if (timer.onTimerEnd.GetPersistentTarget(i) == trap && timer.onTimerEnd.GetPersistentMethodName(i) == nameof(ClownTrap.TrapStop)) return true;
        return false;
    }
    private void TickBomberSafely()
    {
        try
        {
            // A room change also drops the selected player. A stage change keeps the selection.
            if (bomberRoom != session) { CleanupBomber(); bomberSelected = null; bomberRoom = session; bomberClown = null; }
            if (bomberStage != LevelGenerator.Instance) { CleanupBomber(); bomberStage = LevelGenerator.Instance; bomberClown = null; }
            if (!BomberActive) { CleanupBomber(); return; }
            var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == bomberSelected);
            if (!player) { CleanupBomber(); return; }
            // A pending revival is dropped when the selected player changed or is no longer dead.
            if (bomberDeath != null && (bomberDeath.Player != player || !native.IsDead(player))) { bomberDeath.Life.Cancel(); bomberDeath = null; }
            UpdateBomberCarrierSafely(player);
            var death = bomberDeath; if (death == null || !death.Life.Ready(Time.timeAsDouble)) return;
            if (death.Life.Expired(Time.timeAsDouble)) { death.Life.Cancel(); return; }
            if (Time.timeScale <= 0 || !native.CanAutoRevive(player)) return;
            // Revival waits until the death is ready and not expired, time is running, and the
            // native auto-revive check passes. TryConsume then allows one dispatch.
            if (!death.Life.TryConsume(Time.timeAsDouble)) return;
            player.Revive(false);
            Logger.LogInfo("Bomber automatic revival dispatched at 1 HP: " + native.Name(player));
        }
        catch (Exception e) { Logger.LogError("Bomber update failed: " + e); CleanupBomber(); bomberRetryAt = Time.unscaledTime + 3; }
    }
    private void TriggerBomberDeath(PlayerAvatar player, Vector3 position)
    {
        try
        {
            // Only the selected, real, non-menu player at a finite position triggers the
            // explosion.
            if (!BomberActive || !player || native.Id(player) != bomberSelected || !Finite(position) || !player.playerHealth || player.playerHealth.isMenuAvatar) return;
            var clown = BomberClownPrefab(); var effect = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (clown == null || !effect) throw new InvalidOperationException("Native clown explosion resources unavailable.");
            bomberDeath?.Life.Cancel();
            // The death record gives the visual five unscaled seconds and stamps the start time
            // used by the revival checks.
            var death = new BomberDeath { Player = player, Position = position, VisualPending = true,
                VisualDeadline = Time.unscaledTime + 5, StartedAt = Time.timeAsDouble };
            bomberDeath = death;
            // A temporary holder that removes itself after one second. Its disabled script is used
            // only to call Spawn with the clown prefab's explosion preset.
            var root = new GameObject("Guest-Role.BomberExplosion"); Destroy(root, 1); root.transform.position = position;
            var script = root.AddComponent<ParticleScriptExplosion>(); script.enabled = false;
            script.explosionPreset = clown.Prefab.GetComponent<ParticleScriptExplosion>().explosionPreset;
            bomberPrefab.SetValue(script, effect); bomberOwner.SetValue(script, player); bomberRuckus.SetValue(script, true);
            // Spawn must return a hurt collider. Without one the death is left recorded but the
            // failure is logged.
            var spawned = script.Spawn(position, 1.5f, 100, 300, 1, false, false, 1, 0);
            death.Hit = spawned.HurtCollider; if (!death.Hit) throw new InvalidOperationException("Native explosion has no hurt collider.");
            UpdateBomberCarrierSafely(player);
        }
        catch (Exception e) { Logger.LogError("Bomber death explosion failed: " + e); }
    }
    private void UpdateBomberCarrierSafely(PlayerAvatar player)
    {
        // In single player the carrier is skipped entirely.
        if (!SemiFunc.IsMultiplayer()) return;
        // A carrier failure removes only the carrier, so the local explosion and revival state
        // stay in place.
        try { UpdateBomberCarrier(player); }
        catch (Exception e) { DestroyBomberCarrier(); bomberRetryAt = Time.unscaledTime + 3; Logger.LogWarning("Bomber guest carrier failed; local explosion/revival retained: " + e.GetBaseException().Message); }
    }
}
