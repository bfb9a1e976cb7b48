/*
 * Gives the selected Medic a stock healing drone and lets them recall it to their face.
 * InitializeMedicEquipment hooks the game's item, battery and level methods;
 * TickMedicEquipmentSafely then runs each frame: it resets state on a new session or stage, stores
 * the drone's charge, checks authority and finds the owner, and calls SupplyMedicEquipment,
 * ObserveMedicEquipmentRecall and TickMedicEquipmentRecall in that order. The drone, its per-owner
 * energy and a remembered inventory slot are shared fields that SelectMedic and
 * CleanupMedicEquipment clear. Any exception in a tick goes to FailMedicEquipment, whose recorded
 * error turns MedicEquipmentAuthority off for good while revival keeps working.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Only the master client (or singleplayer) in the current room supplies the drone, and a
    /// recorded error disables it while revival stays.
    /// </summary>
    bool MedicEquipmentAuthority => enabled && hostReady && modEnabled.Value && native != null && medicEquipmentError == null
        && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

    /// <summary>
    /// Sets up the drone hooks, or records why the drone is unavailable; on failure the rest of the
    /// plugin keeps running.
    /// </summary>
    void InitializeMedicEquipment()
    {
        try
        {
            // The reflected fields are checked before any patch is applied, so a changed game API
            // fails without leaving the game partly patched.
            if (new[] { bladerInventorySlot, bladerTakenNames, bladerEquipping, bladerUnequipping, burgerHeld }.Any(f => f == null)
                || medicEquipmentBatterySync == null)
                throw new MissingMemberException("Medic drone native API changed.");
            medicEquipmentPatches = new Harmony("Guest-Role.MedicEquipment");
            MedicEquipmentPatch(typeof(StatsManager), nameof(StatsManager.ItemFetchName), nameof(MedicEquipmentFetchNamePrefix));
            MedicEquipmentPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove), nameof(MedicEquipmentRemovePrefix));
            MedicEquipmentPatch(typeof(ItemEquippable), "RPC_RequestEquip", nameof(MedicEquipmentInventoryPrefix));
            MedicEquipmentPatch(typeof(ItemBattery), nameof(ItemBattery.DrainContinuous), nameof(MedicEquipmentDrainPrefix), nameof(MedicEquipmentDrainPostfix));
            MedicEquipmentPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryInit), null, nameof(MedicEquipmentBatteryInitPostfix));
            // A level change that is not a restart, or a scene switch, is a leave; a new run also
            // forgets energy and transport.
            MedicEquipmentPatch(typeof(RunManager), nameof(RunManager.ChangeLevel), nameof(MedicEquipmentChangeLevelPrefix));
            MedicEquipmentPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch), nameof(MedicEquipmentExitPrefix));
            MedicEquipmentPatch(typeof(RunManager), nameof(RunManager.ResetProgress), nameof(MedicEquipmentNewRunPrefix));
            foreach (string method in new[] { nameof(StatsManager.LoadGame), nameof(StatsManager.ResetAllStats) })
                MedicEquipmentPatch(typeof(StatsManager), method, nameof(MedicEquipmentNewRunPrefix));
        }
        catch (Exception e)
        {
            // Removes whatever patches were applied before the failure; the null check covers a
            // failure that happens before the Harmony instance exists.
            medicEquipmentPatches?.UnpatchSelf();
            // A non-null error makes MedicEquipmentAuthority false, so no drone is ever supplied
            // afterwards.
            medicEquipmentError = e.GetBaseException().Message;
            Logger.LogError("Medic drone unavailable; revival retained: " + e);
        }
    }

    void MedicEquipmentPatch(Type type, string name, string prefix, string postfix = null)
    {
        // An absent method throws here, which sends the whole setup into the failure path above.
        MethodInfo method = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.Name, name);
        medicEquipmentPatches.Patch(method, prefix: prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
    }

    /// <summary>
    /// Finds the stock healing drone once: a drone item whose components include one named for
    /// healing. Throws when the game has none.
    /// </summary>
    void LoadMedicEquipmentProfile()
    {
        // The prefab is looked up once and then cached for later spawns.
        if (medicEquipmentPrefab) return;
        // Items in the removed-items resources are searched as well as the registered items, and
        // the first match wins.
        medicEquipmentPrefab = Items.AllItems.Concat(Resources.LoadAll<Item>("Items/Removed Items"))
            .FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && MedicHealingDrone(i.prefab.Prefab));
        if (!medicEquipmentPrefab) throw new InvalidOperationException("Stock healing drone prefab not found; no substitute spawned.");
    }

    /// <summary>
    /// Inactive children are included in the search, and any type name containing "Heal" in any
    /// letter case counts.
    /// </summary>
    static bool MedicHealingDrone(GameObject prefab) => prefab.GetComponent<ItemDrone>() && prefab.GetComponent<ItemBattery>()
        && prefab.GetComponent<ItemEquippable>() && prefab.GetComponent<PhysGrabObject>()
        && prefab.GetComponentsInChildren<Component>(true).Any(c => c && c.GetType().Name.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0);

    void FailMedicEquipment(Exception e)
    {
        // Only the first error is kept and logged, but cleanup is still attempted on every
        // failure, and a cleanup error is logged instead of thrown.
        if (medicEquipmentError == null) { medicEquipmentError = e.GetBaseException().Message; Logger.LogError("Medic drone stopped: " + e); }
        try { CleanupMedicEquipment(); }
        catch (Exception cleanup) { Logger.LogError(cleanup); }
    }

    /// <summary>
    /// A changed selection takes the old Medic's drone away; the same Medic keeps it.
    /// </summary>
    void SelectMedic(string id)
    {
        // An empty id becomes null, so null and "" count as the same selection and cause no
        // cleanup.
        if (string.IsNullOrEmpty(id)) id = null;
        // A deselection also counts as a change, which clears the drone, the remembered slot and
        // the recall state.
        if (rules.Selected != id)
        {
            try { CleanupMedicEquipment(); }
            catch (Exception e) { Logger.LogError("Medic drone cleanup: " + e); }
            medicEquipmentTransportOwner = null;
            medicEquipmentTransportSlot = -1;
            ResetMedicEquipmentRecall();
        }
        rules.Select(id);
    }

    void TickMedicEquipmentSafely()
    {
        try
        {
            // A new session forgets energy, names and transport of the old room's players.
            if (medicEquipmentRoom != session)
            {
                CleanupMedicEquipment();
                medicEquipmentEnergy.Clear(); medicEquipmentNames.Clear(); medicEquipmentRoom = session;
                medicEquipmentStage = null; medicEquipmentTransportOwner = null; medicEquipmentTransportSlot = -1;
            }
            // A new stage drops the old drone and clears the leave flag and the spawn timer, so
            // the next stage can spawn a drone immediately.
            if (medicEquipmentStage != LevelGenerator.Instance)
            {
                CleanupMedicEquipment(); medicEquipmentStage = LevelGenerator.Instance;
                medicEquipmentLeaving = false; medicEquipmentRetryAt = 0f;
            }
            // This runs before the authority check, so the drone's current charge is stored before
            // the cleanup below can destroy the drone.
            RememberMedicEquipmentEnergy();
            // Losing host authority or having no Medic removes the drone on every tick.
            if (!MedicEquipmentAuthority || rules.Selected == null) { CleanupMedicEquipment(); return; }
            if (!GameDirector.instance) return;
            PlayerAvatar owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == rules.Selected);
            // A missing owner who has disconnected is deselected; otherwise the selection stays
            // and the drone waits for them to appear.
            if (!owner) { ResetMedicEquipmentRecall(); if (RoleOwnerDisconnected(rules.Selected)) SelectMedic(null); return; }
            // A drone spawned for a previous Medic is removed before the new one gets theirs.
            if (medicEquipmentDrone != null && medicEquipmentDrone.Owner != rules.Selected) CleanupMedicEquipment();
            // The hand-over pauses while leaving, before the level is generated, during an upgrade
            // restart, while the game is paused (time scale zero) or while the owner cannot act.
            if (medicEquipmentLeaving || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !RunManager.instance
                || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) || Time.timeScale <= 0f || !native.CanUse(owner))
            { ResetMedicEquipmentRecall(); return; }
            // Supply runs first so that the recall steps below act on the current drone.
            SupplyMedicEquipment(owner);
            ObserveMedicEquipmentRecall(owner);
            TickMedicEquipmentRecall(owner);
        }
        catch (Exception e) { FailMedicEquipment(e); }
    }

    /// <summary>
    /// Spawns the drone (at most every 2 s), waits 0.5 s, two frames and its name, restores the
    /// carried energy once, then puts it in the remembered or first free slot, or in the hand.
    /// </summary>
    void SupplyMedicEquipment(PlayerAvatar owner)
    {
        // Drones are supplied only in a level, the lobby or the shop.
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
        if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
        if (medicEquipmentDrone == null || !medicEquipmentDrone.Object)
        {
            // Spawns are at least 2 s apart; the retry time is set before the spawn attempt.
            if (Time.time < medicEquipmentRetryAt) return;
            CleanupMedicEquipment();
            medicEquipmentRetryAt = Time.time + 2f;
            LoadMedicEquipmentProfile();
            // The drone appears 1 m above the owner and 0.6 m in front of them.
            GameObject spawned = NetworkPrefabs.SpawnNetworkPrefab(medicEquipmentPrefab.prefab,
                owner.transform.position + Vector3.up + owner.transform.forward * 0.6f, Quaternion.identity);
            if (!spawned) throw new InvalidOperationException("Medic drone spawn failed.");
            // Owner is copied from the selection, so a later change of Medic can be detected by
            // comparing the two.
            medicEquipmentDrone = new MedicDrone
            {
                Object = spawned, Phys = spawned.GetComponent<PhysGrabObject>(), Battery = spawned.GetComponent<ItemBattery>(),
                Equippable = spawned.GetComponent<ItemEquippable>(), Owner = rules.Selected,
                ReadyAt = Time.time + 0.5f, ReadyFrame = Time.frameCount + 2
            };
            if (!medicEquipmentDrone.Phys || !medicEquipmentDrone.Battery || !medicEquipmentDrone.Equippable)
                throw new MissingComponentException("Medic native drone components missing.");
        }
        MedicDrone drone = medicEquipmentDrone;
        // The hand-over waits until the drone is not yet presented, at least 0.5 s and two frames
        // have passed, and the drone has a name.
        if (drone.Presented || Time.time < drone.ReadyAt || Time.frameCount < drone.ReadyFrame || drone.Name == null) return;
        // The Ready flag makes the stored energy get restored only once per drone.
        if (!drone.Ready)
        {
            RestoreMedicEquipmentEnergy(drone);
            drone.Ready = true;
        }
        // A drone that is already equipped or grabbed by anyone counts as handed over.
        if (drone.Equippable.IsEquipped() || drone.Phys.playerGrabbing.Any(g => g && g.grabbed)) { drone.Presented = true; return; }
        // The slot recorded on leaving is used once, for the same Medic, if still free.
        int slot = medicEquipmentTransportOwner == rules.Selected && MedicEquipmentSlotFree(owner, medicEquipmentTransportSlot)
            ? medicEquipmentTransportSlot : -1;
        // The remembered slot is cleared whether or not it was used, so it is tried at most once.
        medicEquipmentTransportOwner = null;
        medicEquipmentTransportSlot = -1;
        // Searches slots 0 to 2 in order and stops at the first free one.
        for (int i = 0; slot < 0 && i < 3; i++) if (MedicEquipmentSlotFree(owner, i)) slot = i;
        if (slot >= 0)
        {
            drone.Equippable.RequestEquip(slot, owner.photonView.ViewID);
            drone.Presented = true;
            return;
        }
        // Without a grabber the drone stays unpresented, and the hand-over is retried on a later
        // tick.
        if (!owner.physGrabber) return;
        // A full hand is emptied first and the hand-over retried 0.2 s later.
        if (owner.physGrabber.grabbed)
        {
            // The held object is released through its PhotonView; one without a view is not
            // released, but the 0.2 s delay still applies.
            PhysGrabObject held = burgerHeld.GetValue(owner.physGrabber) as PhysGrabObject;
            PhotonView view = held ? held.GetComponent<PhotonView>() : null;
            if (view) owner.physGrabber.OverrideGrabRelease(view.ViewID, 0.1f);
            drone.ReadyAt = Time.time + 0.2f;
            return;
        }
        // With no free slot and an empty hand, the drone is placed in the owner's hand through the
        // item-state RPC sent to all clients.
        NativeRoleRpc.Send(drone.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, owner.photonView.ViewID);
        drone.Presented = true;
    }

    /// <summary>
    /// A slot is free for the owner when the stats record no item there and, for the local player,
    /// the visible spot is empty.
    /// </summary>
    bool MedicEquipmentSlotFree(PlayerAvatar owner, int slot)
    {
        // Slot indexes outside the range of the local inventory spots are never free.
        if (!owner || !StatsManager.instance || !Inventory.instance || slot < 0 || slot >= Inventory.instance.GetAllSpots().Count) return false;
        // The visible spots show only the local player's inventory, so remote owners are checked
        // against the stats record alone.
        return RemoteConsumableSupplyRules.SlotFree(BomberInventorySlots(StatsManager.instance), native.Id(owner), slot)
            && (owner != PlayerAvatar.instance || !Inventory.instance.GetSpotByIndex(slot).IsOccupied());
    }

    /// <summary>
    /// A drone is only remembered once it is Ready; before that it still has its spawn charge,
    /// which would overwrite the charge carried over from earlier.
    /// </summary>
    void RememberMedicEquipmentEnergy()
    {
        MedicDrone drone = medicEquipmentDrone;
        if (drone != null && drone.Ready && drone.Battery) medicEquipmentEnergy.Remember(drone.Owner, drone.Battery.batteryLife);
    }

    void RestoreMedicEquipmentEnergy(MedicDrone drone)
    {
        // With no stored energy for the owner, the drone keeps its native starting charge.
        if (!drone.Object || !drone.Battery || !medicEquipmentEnergy.TryGet(drone.Owner, out float percent)) return;
        SetGunKataBattery(drone.Battery, percent);
    }

    static void MedicEquipmentBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result)
    {
        // Only the drone's battery has its init coroutine wrapped; all other batteries keep the
        // native coroutine.
        if (IsMedicEquipmentObject(__instance)) __result = FinishMedicEquipmentBatteryInit(__instance, __result);
    }

    /// <summary>
    /// The drone spends 75% of the native drain: the prefix notes the charge and the postfix gives
    /// back a quarter of what the native drain took.
    /// </summary>
    static void MedicEquipmentDrainPrefix(ItemBattery __instance, out float __state) =>
        __state = IsMedicEquipmentObject(__instance) ? __instance.batteryLife : float.NaN;

    static void MedicEquipmentDrainPostfix(ItemBattery __instance, float __state)
    {
        // A NaN state marks a battery that is not the drone, so only the drone is adjusted.
        if (float.IsNaN(__state) || !__instance) return;
        float spent = __state - __instance.batteryLife;
        // Only a positive, finite loss is rescaled; a gain or no change is left alone. For
        // example, a drain from 80 to 76 that the rule turns into 3 leaves the battery at 77.
        if (spent > 0f && !float.IsInfinity(spent)) __instance.batteryLife = __state - DedicatedItemRules.MedicDroneDrain(spent);
    }

    void ResetMedicEquipmentRecall()
    {
        // Clears both recall trackers and the log flag, so the next close is logged and judged
        // from scratch.
        medicEquipmentRecall.Reset();
        medicEquipmentExpression.Reset();
        medicRecallLogClosed = false;
    }

    void ObserveMedicEquipmentRecall(PlayerAvatar owner)
    {
        // Expression slot 4 being active counts as the recall gesture.
        bool closed = native.ExpressionActive(owner, 4);
        // The gesture counts as an action only when the expression tracker accepts it and the
        // owner can act, the game is not paused and the local owner has no menu open.
        bool action = medicEquipmentExpression.Observe(BladerHoldingBoombox(owner), closed, Time.timeAsDouble)
            && native.CanUse(owner) && Time.timeScale > 0f && !(menuOpen && NativeContext.IsLocal(owner));
        medicEquipmentRecall.Observe(closed, action, Time.timeAsDouble);
        // Each close is logged once per Medic, including a blocked one.
        string id = native.Id(owner);
        // A log entry is written when a close begins or when the Medic changes, so a close held
        // for many ticks is logged once.
        if (closed && (!medicRecallLogClosed || medicRecallLogOwner != id))
            Logger.LogInfo("Medic drone recall requested by " + native.Name(owner) + (action ? "" : "; blocked"));
        medicRecallLogOwner = id;
        medicRecallLogClosed = closed;
    }

    /// <summary>
    /// Brings the drone 0.8 m in front of the Medic's eyes without touching its energy. An equipped
    /// drone is first unequipped; one held or equipped by someone else is left alone.
    /// </summary>
    void TickMedicEquipmentRecall(PlayerAvatar owner)
    {
        MedicDrone drone = medicEquipmentDrone;
        // Recall is blocked while an equip or unequip is in progress, or before the drone has been
        // restored and handed over.
        bool ready = MedicEquipmentAuthority && !medicEquipmentLeaving && drone != null && drone.Object && drone.Ready
            && drone.Presented && drone.Equippable && drone.Phys && !(bool)bladerEquipping.GetValue(drone.Equippable)
            && !(bool)bladerUnequipping.GetValue(drone.Equippable);
        bool held = drone != null && MedicEquipmentHeldByOwner(owner, drone.Phys);
        // The recall tracker decides whether a recall is due on this tick; when it is not, nothing
        // moves.
        if (!medicEquipmentRecall.Take(ready, held, Time.timeAsDouble)) return;
        if (drone.Equippable.IsEquipped() && drone.Equippable.GetOwnerPlayerAvatar() != owner) return;
        if (drone.Phys.playerGrabbing.Any(g => g && g != owner.physGrabber && g.grabbed && burgerHeld.GetValue(g) as PhysGrabObject == drone.Phys)) return;
        // Only the unequip is requested on this call; the drone is not moved here.
        if (drone.Equippable.IsEquipped()) { drone.Equippable.RequestUnequip(); return; }
        Transform vision = owner.PlayerVisionTarget ? owner.PlayerVisionTarget.VisionTransform : null;
        // Without a vision target, the origin falls back to 1 m above the owner, and without a
        // camera the direction falls back to the body's forward.
        Vector3 origin = vision ? vision.position : owner.transform.position + Vector3.up;
        Vector3 direction = owner.localCamera ? owner.localCamera.transform.forward : owner.transform.forward;
        // Rejects non-finite vectors and directions shorter than 0.1 before they are normalized.
        if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.01f) return;
        direction.Normalize();
        // Stops 0.2 short of an obstruction that is not a player or the drone, never nearer than 0.15.
        float distance = 0.8f;
        // For example, a wall hit at 0.5 m places the drone at 0.3 m, and a hit at 0.3 m gives
        // max(0.15, 0.1), so 0.15 m.
        foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (!hit.collider.GetComponentInParent<PlayerAvatar>() && !hit.collider.GetComponentInParent<PlayerController>()
                && hit.collider.GetComponentInParent<PhysGrabObject>() != drone.Phys)
                distance = Mathf.Min(distance, Mathf.Max(0.15f, hit.distance - 0.2f));
        drone.Phys.OverrideDeactivateReset();
        // Velocities are zeroed only on a non-kinematic body, so the drone does not keep drifting
        // after the teleport.
        if (drone.Phys.rb && !drone.Phys.rb.isKinematic)
        {
            drone.Phys.rb.linearVelocity = Vector3.zero;
            drone.Phys.rb.angularVelocity = Vector3.zero;
        }
        // When the view is almost straight up or down, the world up vector would be nearly
        // parallel to the direction, so forward is used as the up hint for LookRotation instead.
        Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
        drone.Phys.Teleport(origin + direction * distance, Quaternion.LookRotation(direction, up));
        // The same item-state RPC as the hand-over gives the drone back to the owner at its new
        // position, and its battery is left unchanged.
        NativeRoleRpc.Send(drone.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, owner.photonView.ViewID);
        Logger.LogInfo("Medic dedicated healing drone recalled; battery retained for " + native.Name(owner));
    }
}
