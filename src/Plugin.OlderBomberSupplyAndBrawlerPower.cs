namespace GuestMedic;

using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public sealed partial class Plugin : BaseUnityPlugin
{
    private void UpdateBomberCarrier(PlayerAvatar player)
    {
        BomberDeath death = bomberDeath;
        // A pending explosion is dropped once its deadline passes, so a carrier that never becomes
        // ready cannot leave the visual pending forever.
        if (death != null && death.VisualPending && Time.unscaledTime > death.VisualDeadline)
        {
            death.VisualPending = false;
            Logger.LogWarning("Bomber guest explosion carrier timed out.");
        }
        // The carrier is only needed while the bomber can act or an explosion is still waiting to
        // be shown; otherwise no network object is spawned.
        if (!native.CanUse(player) && (death == null || !death.VisualPending)) return;
        if (!bomberCarrier)
        {
            // Spawn attempts are limited to one every 3 seconds, so a missing prefab or a failed
            // spawn does not retry every frame.
            if (Time.unscaledTime < bomberRetryAt) return;
            bomberRetryAt = Time.unscaledTime + 3;
            var prefab = BomberClownPrefab();
            if (prefab == null || !AssetManager.instance) return;
            // The carrier is spawned at the parking position and passed three 0.001 values as
            // instantiation data, so it stays out of the way until it is moved for the explosion.
            bomberCarrier = NetworkPrefabs.SpawnNetworkPrefab(prefab, (Vector3)bomberParking.GetValue(AssetManager.instance), Quaternion.identity, 0, new object[] { 0.001f, 0.001f, 0.001f });
            if (!bomberCarrier) return;
            // Every behaviour except the PhotonView and PhotonTransformView is switched off,
            // leaving only the networking needed to relay the RPCs below.
            foreach (var component in bomberCarrier.GetComponentsInChildren<MonoBehaviour>(true))
                if (component && component is not PhotonView && component.GetType().Name != "PhotonTransformView") component.enabled = false;
            foreach (var collider in bomberCarrier.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            // GetComponent may return null here, and the property sets that follow would then
            // throw.
            var body = bomberCarrier.GetComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
            // Other clients get 0.75 seconds to instantiate the carrier before any RPC is sent
            // through it.
            bomberReadyAt = Time.unscaledTime + .75f;
        }
        // The roster is the sorted, comma-joined list of player view IDs, for example "1001,2001".
        // Any join or leave resets the 0.75 second wait, so a newcomer also receives the carrier
        // before it fires.
        var roster = string.Join(",", SemiFunc.PlayerGetList().Where(p => p && p.photonView).Select(p => p.photonView.ViewID).OrderBy(i => i));
        if (roster != bomberRoster)
        {
            bomberRoster = roster;
            bomberReadyAt = Time.unscaledTime + .75f;
        }
        if (death == null || !death.VisualPending || Time.unscaledTime < bomberReadyAt) return;
        // The flag is cleared before the RPCs, so a throw below cannot make the explosion fire
        // twice.
        death.VisualPending = false;
        var view = bomberCarrier.GetComponent<PhotonView>();
        if (!BomberClownTimerValid(bomberCarrier)) throw new InvalidOperationException("Clown carrier timer event unavailable.");
        // SetPositionRPC moves the transform root, so the offset from the root to the trap centre
        // is subtracted to place the centre exactly on the death position.
        var centerOffset = bomberCarrier.GetComponent<ClownTrap>().Center.position - bomberCarrier.transform.position;
        // Both RPCs target Others only, because the local copy has its behaviours disabled.
        bomberRpc.Invoke(view, new object[] { "SetPositionRPC", RpcTarget.Others, new object[] { death.Position - centerOffset, Quaternion.identity } });
        bomberRpc.Invoke(view, new object[] { "EndTimerRPC", RpcTarget.Others, Array.Empty<object>() });
        // The carrier is single use: it is destroyed after firing, and a new one is spawned for
        // the next death.
        DestroyBomberCarrier();
    }

    private static void BomberRevivePostfix(PlayerAvatar __instance)
    {
        // If the player is alive after a revive, their pending life window is cancelled, so the
        // held wipe ends.
        var plugin = Current;
        if (plugin && plugin.bomberDeath != null && plugin.bomberDeath.Player == __instance &&
            !plugin.native.IsDead(__instance)) plugin.bomberDeath.Life.Cancel();
    }

    /// <summary>
    /// This is true only while the selected bomber is really dead and BomberLife still allows the
    /// team wipe to be held.
    /// </summary>
    private bool BomberAwaitingRevival()
    {
        var death = bomberDeath;
        if (!BomberActive || death == null || !death.Player ||
            native.Id(death.Player) != bomberSelected || !native.IsDead(death.Player)) return false;
        return BomberLife.HoldWipe(death.StartedAt, Time.timeAsDouble, death.Life.Pending,
            death.Life.Expired(Time.timeAsDouble));
    }

    private void InitializeBomberSupply()
    {
        try
        {
            // All reflected members are checked up front. A failure throws into the catch, which
            // disables only the grenade feature and keeps the death ability.
            if (bomberSupplySpot == null || trapperInstanceName == null ||
                bladerTakenNames == null || birdStats == null || bladerInventorySlot == null)
                throw new MissingMemberException("Bomber supply inventory API changed.");
            bomberSupplyPatches = new Harmony("Guest-Role.BomberSupply");
            // ChangeLevel uses its own prefix so that restarting the same level does not count as
            // leaving.
            foreach (var name in new[] { "ChangeLevel", "ResetProgress" })
                bomberSupplyPatches.Patch(AccessTools.Method(typeof(RunManager), name),
                    prefix: new HarmonyMethod(typeof(Plugin), name == "ChangeLevel"
                        ? nameof(BomberSupplyChangeLevelPrefix) : nameof(BomberSupplyExitPrefix)));
            bomberSupplyPatches.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BomberSupplyExitPrefix)));
            foreach (var name in new[] { "LoadGame", "ResetAllStats" })
                bomberSupplyPatches.Patch(AccessTools.Method(typeof(StatsManager), name),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(BomberSupplyExitPrefix)));
            bomberSupplyPatches.Patch(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ItemFetchName)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BomberSupplyFetchNamePrefix)));
            bomberSupplyPatches.Patch(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ItemRemove)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BomberSupplyRemovePrefix)));
            bomberSupplyPatches.Patch(AccessTools.Method(typeof(ItemEquippable), nameof(ItemEquippable.RPC_RequestEquip)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BomberSupplyEquipPrefix)));
        }
        catch (Exception exception)
        {
            bomberSupplyError = exception.GetBaseException().Message;
            // Patches applied before the failure are undone, so the feature is never left half
            // patched.
            bomberSupplyPatches?.UnpatchSelf();
            Logger.LogError("Bomber stage grenade unavailable; death ability retained: " + exception);
        }
    }

    private void TickBomberSupplySafely()
    {
        try
        {
            // A new room or stage clears all per-stage state, so each stage issues a fresh
            // grenade.
            if (bomberSupplyRoom != session || bomberSupplyStage != LevelGenerator.Instance)
            {
                CleanupBomberSupplies();
                bomberSupplies.Reset();
                bomberSupplyRoom = session;
                bomberSupplyStage = LevelGenerator.Instance;
                bomberSupplyLeaving = false;
                bomberSupplyPrefab = null;
            }
            if (!hostReady || !modEnabled.Value)
            {
                CleanupBomberSupplies();
                return;
            }
            // While leaving, after an error, or before the map is ready, nothing new is spawned.
            if (bomberSupplyLeaving || bomberSupplyError != null || !mapReady) return;
            foreach (var supply in bomberSupplyItems) CompleteBomberSupply(supply);
            if (!BomberActive || bomberSupplies.Issued(bomberSelected) ||
                !StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            var recipient = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == bomberSelected);
            if (!recipient || !native.CanUse(recipient) || BomberSupplyFreeSlot(recipient) < 0) return;
            if (!bomberSupplyPrefab)
                bomberSupplyPrefab = Items.AllItems.FirstOrDefault(i => i && i.itemType == SemiFunc.itemType.grenade &&
                    i.emojiIcon == SemiFunc.emojiIcon.grenade_explosive && i.prefab != null && i.prefab.IsValid() &&
                    i.prefab.Prefab && i.prefab.Prefab.GetComponent<ItemEquippable>() &&
                    i.prefab.Prefab.GetComponent<ItemGrenadeExplosive>());
            // The reservation is taken before the spawn, so a grenade is issued at most once per
            // recipient per stage.
            if (!bomberSupplyPrefab || !bomberSupplies.Reserve(bomberSelected)) return;
            // The spawn point is flattened to the horizontal facing, 0.5 up and 0.4 ahead of the
            // player.
            var forward = recipient.transform.forward; forward.y = 0; forward.Normalize();
            var obj = NetworkPrefabs.SpawnNetworkPrefab(bomberSupplyPrefab.prefab,
                recipient.transform.position + Vector3.up * .5f + forward * .4f, Quaternion.identity, 0, null);
            if (!obj) throw new InvalidOperationException("Bomber supply spawn failed.");
            bomberSupplyItems.Add(new BomberSupplyItem
            {
                Object = obj,
                Recipient = bomberSelected,
                ReadyAt = Time.time + .5f,
                ReadyFrame = Time.frameCount + 2
            });
        }
        catch (Exception exception)
        {
            bomberSupplyError = exception.GetBaseException().Message;
            Logger.LogError("Bomber stage supply stopped; death ability retained: " + exception);
            CleanupBomberSupplies();
        }
    }

    private Dictionary<string, int>[] BomberInventorySlots(StatsManager stats)
    {
        return new[] { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
    }

    private int BomberSupplyFreeSlot(PlayerAvatar player)
    {
        if (!player || !StatsManager.instance || !Inventory.instance) return -1;
        var slots = BomberInventorySlots(StatsManager.instance);
        var id = native.Id(player);
        // The loop is capped by both the three stat slots and the real number of inventory spots.
        // For the local player, the visible spot must also be empty.
        for (var i = 0; i < slots.Length && i < Inventory.instance.GetAllSpots().Count; i++)
            if (BomberSupplyRules.Free(slots[i], id) && (player != PlayerAvatar.instance ||
                !Inventory.instance.GetSpotByIndex(i).IsOccupied())) return i;
        return -1;
    }

    private void CompleteBomberSupply(BomberSupplyItem supply)
    {
        // Without a Name, which the fetch-name prefix allocates, the item is not registered yet
        // and cannot be equipped.
        if (supply.Delivered || !supply.Object || string.IsNullOrEmpty(supply.Name) ||
            Time.time < supply.ReadyAt || Time.frameCount < supply.ReadyFrame || Time.time < supply.RetryAt) return;
        var equippable = supply.Object.GetComponent<ItemEquippable>();
        if (!equippable) throw new MissingComponentException("Bomber supply is not equippable.");
        var grab = supply.Object.GetComponent<PhysGrabObject>();
        // An item the player already equipped or is holding counts as delivered, so it is not
        // forced into a slot.
        if (equippable.IsEquipped() || (grab && grab.playerGrabbing.Count > 0)) { supply.Delivered = true; return; }
        var recipient = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == supply.Recipient);
        if (!recipient || !native.CanUse(recipient)) return;
        var slot = BomberSupplyFreeSlot(recipient);
        if (slot < 0) return;
        // A retry is set before the request, so a request that does not complete at once is
        // repeated at most once per second.
        supply.RetryAt = Time.time + 1;
        equippable.RequestEquip(slot, recipient.photonView.ViewID);
        if (equippable.IsEquipped()) supply.Delivered = true;
    }

    private BomberSupplyItem BomberSupplyFor(GameObject obj)
    {
        return bomberSupplyItems.FirstOrDefault(s => s.Object && s.Object.gameObject == obj);
    }

    private static bool BomberSupplyFetchNamePrefix(StatsManager __instance, string itemName,
        ItemAttributes itemAttributes, int photonViewID)
    {
        var plugin = Current;
        // Only the host handles this. Other items pass through to the game's own method.
        if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !itemAttributes) return true;
        var supply = plugin.BomberSupplyFor(itemAttributes.gameObject);
        if (supply == null) return true;
        try
        {
            // The allocated name is kept, so a repeated fetch reuses the same instance name rather
            // than creating another.
            if (string.IsNullOrEmpty(supply.Name))
                supply.Name = plugin.bomberSupplies.AllocateName(itemName, __instance.item);
            var slotIndex = __instance.GetIndexThatHoldsThisItemFromItemDictionary(itemName);
            if (slotIndex < 0) throw new InvalidOperationException("Native grenade item index unavailable.");
            PunManager.instance.AddingItem(supply.Name, slotIndex, photonViewID, itemAttributes);
        }
        catch (Exception exception)
        {
            plugin.bomberSupplyError = exception.GetBaseException().Message;
            plugin.Logger.LogError("Bomber supply initialization failed: " + exception);
            plugin.CleanupBomberSupplies();
        }
        // The game's method is always skipped for a supply item, even after an error, so the
        // grenade is never stored as a normal item.
        return false;
    }

    private static bool BomberSupplyRemovePrefix(StatsManager __instance, string instanceName)
    {
        var plugin = Current;
        if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !plugin.bomberSupplies.Names.Contains(instanceName))
            return true;
        // Supply names are removed with the blader persistence rules instead of the game's own
        // removal.
        BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery,
            (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
        return false;
    }
    private static bool BomberSupplyEquipPrefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID)
    {
        var plugin = Current;
        // Only slots 0 to 2 map to the three stat dictionaries indexed below.
        if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !StatsManager.instance || spotIndex < 0 ||
            spotIndex > 2) return true;
        var grabber = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID)
            : PlayerAvatar.instance;
        if (!grabber) return true;
        var slots = plugin.BomberInventorySlots(StatsManager.instance);
        var owner = plugin.native.Id(grabber);
        var supply = plugin.BomberSupplyFor(__instance.gameObject);
        // An undelivered supply may only go into a slot that is free for its grabber, and never
        // while the stage is being left.
        if (supply != null && !supply.Delivered)
            return !plugin.bomberSupplyLeaving && BomberSupplyRules.Free(slots[spotIndex], owner) &&
                (grabber != PlayerAvatar.instance || !Inventory.instance.GetSpotByIndex(spotIndex).IsOccupied());
        // Any other item is refused a slot that already records an equipped supply grenade's name
        // hash.
        foreach (var active in plugin.bomberSupplyItems)
            if (active.Object && active.Object.gameObject != __instance.gameObject && !string.IsNullOrEmpty(active.Name) &&
                active.Object.GetComponent<ItemEquippable>().IsEquipped() &&
                BomberSupplyRules.Matches(slots[spotIndex], owner, active.Name.GetHashCode())) return false;
        return true;
    }

    private static void BomberSupplyChangeLevelPrefix(bool ___restarting)
    {
        // A restart of the same level is not treated as leaving.
        if (!___restarting) BomberSupplyExitPrefix();
    }

    private static void BomberSupplyExitPrefix()
    {
        var plugin = Current;
        if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        plugin.bomberSupplyLeaving = true;
        plugin.CleanupBomberSupplies();
    }

    private void ForgetBomberSupplySlots(BomberSupplyItem supply)
    {
        if (!StatsManager.instance || string.IsNullOrEmpty(supply.Name)) return;
        var stats = StatsManager.instance;
        var slots = BomberInventorySlots(stats);
        var hash = supply.Name.GetHashCode();
        // Entries are copied with ToArray because PlayerInventoryUpdate changes the dictionary
        // during the loop.
        for (var i = 0; i < slots.Length; i++)
            foreach (var entry in slots[i].ToArray())
                if (BomberSupplyRules.Matches(slots[i], entry.Key, hash))
                    stats.PlayerInventoryUpdate(entry.Key, "", i, true);
    }

    private void CleanupBomberSupplies()
    {
        foreach (var supply in bomberSupplyItems)
        {
            try
            {
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    var obj = supply.Object;
                    if (obj)
                    {
                        var equippable = obj.GetComponent<ItemEquippable>();
                        var owner = equippable ? equippable.GetOwnerPlayerAvatar() : null;
                        var reference = equippable ? bomberSupplySpot.GetValue(equippable) as InventorySpot : null;
                        // A stale spot reference that no longer holds this item is cleared before
                        // the unequip.
                        if (reference && reference.CurrentItem != equippable) bomberSupplySpot.SetValue(equippable, null);
                        var slot = equippable ? (int)bladerInventorySlot.GetValue(equippable) : -1;
                        if (equippable && owner && equippable.IsEquipped() && StatsManager.instance &&
                            !string.IsNullOrEmpty(supply.Name) && slot >= 0 && slot < 3 &&
                            BomberSupplyRules.Matches(BomberInventorySlots(StatsManager.instance)[slot], native.Id(owner),
                                supply.Name.GetHashCode()))
                            NativeRoleRpc.Send(obj, "RPC_UpdateItemState", RpcTarget.All, new object[] { 0, -1, owner.photonView.ViewID });
                        var grab = obj.GetComponent<PhysGrabObject>();
                        if (grab) foreach (var grabber in grab.playerGrabbing.ToArray())
                            if (grabber) grabber.OverrideGrabRelease(grab.GetComponent<PhotonView>().ViewID, .1f);
                    }
                }
            }
            catch (Exception exception) { Logger.LogWarning("Bomber supply inventory cleanup: " + exception.Message); }
            finally
            {
                try { if (SemiFunc.IsMasterClientOrSingleplayer()) ForgetBomberSupplySlots(supply); }
                catch (Exception exception) { Logger.LogWarning("Bomber supply slot cleanup: " + exception.Message); }
                try
                {
                    if (supply.Object && SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        // Networked objects are destroyed only while in a room. In single player
                        // the object is destroyed locally.
                        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom) PhotonNetwork.Destroy(supply.Object);
                        else if (!SemiFunc.IsMultiplayer()) UnityEngine.Object.Destroy(supply.Object);
                    }
                }
                catch (Exception exception) { Logger.LogWarning("Bomber supply removal: " + exception.Message); }
            }
        }
        // Every allocated name is purged, including names whose objects are already gone.
        if (StatsManager.instance && SemiFunc.IsMasterClientOrSingleplayer())
            foreach (var name in bomberSupplies.Names)
                BladerPersistenceRules.Remove(StatsManager.instance.item, StatsManager.instance.itemStatBattery,
                    (List<string>)bladerTakenNames.GetValue(StatsManager.instance), name);
        bomberSupplyItems.Clear();
    }
    private void InitializeBrawlerPower()
    {
        try
        {
            if (agentUpgradeRestarting == null) throw new MissingFieldException("RunManager.restarting");
            var scene = AccessTools.Method(typeof(RunManager), "RestartScene");
            if (scene == null) throw new MissingMethodException("RunManager.RestartScene");
            brawlerPowerPatches = new Harmony("Guest-Role.BrawlerPower");
            brawlerPowerPatches.Patch(scene, prefix: new HarmonyMethod(typeof(Plugin),
                nameof(BrawlerPowerScenePrefix)));
            brawlerPowerAvailable = true;
        }
        catch (Exception exception)
        {
            brawlerPowerPatches?.UnpatchSelf();
            brawlerPowerAvailable = false;
            Logger.LogError("Brawler power mode unavailable; other abilities retained: " + exception);
        }
    }

    private bool BrawlerPowerUsable(PlayerAvatar player)
    {
        return brawlerPowerAvailable && native != null && enabled && hostReady && modEnabled.Value &&
            GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session != null &&
            session == native.Room && meleeSpecialistError == null && !string.IsNullOrEmpty(meleeSpecialistSelected) &&
            player && native.Id(player) == meleeSpecialistSelected && native.CanUse(player) &&
            player.physGrabber && StatsManager.instance && PunManager.instance && RunManager.instance &&
            !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && SemiFunc.RunIsLevel() &&
            GameDirector.instance is { currentState: GameDirector.gameState.Main or GameDirector.gameState.Outro } &&
            LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    }

    private bool BrawlerPowerReady(PlayerAvatar player)
    {
        if (!BrawlerPowerUsable(player)) return false;
        // Any change of avatar, room, stage or stats manager restarts a 0.5 second settle delay.
        if (player != brawlerPowerReadyAvatar || brawlerPowerReadyRoom != session ||
            brawlerPowerReadyStage != LevelGenerator.Instance || brawlerPowerReadyStats != StatsManager.instance)
        {
            brawlerPowerReadyAvatar = player;
            brawlerPowerReadyRoom = session;
            brawlerPowerReadyStage = LevelGenerator.Instance;
            brawlerPowerReadyStats = StatsManager.instance;
            brawlerPowerReadyAt = Time.timeAsDouble + .5;
        }
        // Readiness is false while the game is paused, when timeScale is 0.
        return Time.timeScale > 0 && Time.timeAsDouble >= brawlerPowerReadyAt;
    }

    private bool BrawlerPowerLedgerCurrent => brawlerPowerStrength != null && brawlerPowerStats &&
        brawlerPowerStats == StatsManager.instance && brawlerPowerStrength.Values == brawlerPowerStats.playerUpgradeStrength;

    private void TickBrawlerPower()
    {
        var player = native != null && !string.IsNullOrEmpty(meleeSpecialistSelected)
            ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == meleeSpecialistSelected)
            : null;
        var usable = BrawlerPowerUsable(player);
        // Power mode stops once the player is unusable, the strength ledger is stale, or the
        // player, room or stage changes.
        if (brawlerPowerStrength != null && (!usable || !BrawlerPowerLedgerCurrent || brawlerPowerAvatar != player ||
            brawlerPowerRoom != session || brawlerPowerStage != LevelGenerator.Instance))
            StopBrawlerPower();
        if (!usable)
        {
            // Readiness is reset, so the next usable moment starts a fresh settle delay.
            brawlerPowerReadyAvatar = null;
            brawlerPowerReadyRoom = brawlerPowerReadyStage = null;
            brawlerPowerReadyStats = null;
            return;
        }
        BrawlerPowerReady(player);
    }
}
