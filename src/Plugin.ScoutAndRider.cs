/*
 * Runs three host-side features of the plugin, each driven by a per-frame tick: remote supply of
 * trapper or bomber consumables, temporary suspension of Speed and Strength upgrades for selected
 * agents, and the Rider role's cart and vehicle handling. Remote supply first moves truck stock
 * into a free inventory slot, and only spawns a new item when the supply clock allows it. The
 * spawned item is kept as pending in the state object until CompleteRemoteSupply equips it.
 * Upgrade suspension keeps one ledger entry per selected player and upgrade, and restores the
 * hidden counts when a selection, room, stage or stats instance changes. Rider patches game
 * methods at start-up; any failure sets riderError, which turns RiderAuthority off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin {
    private void TickRemoteSupply(RemoteSupplyState state, string? recipient, GameObject[] objects) {
        if (recipient == null) return;
        // While a spawned item is still pending, the recipient's clock is reset each tick, so it
        // cannot count toward a second spawn.
        if (state.Pending) {
            remoteSupplyClock.Reset(state.Key(recipient));
            return;
        }
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == recipient && native.CanUse(p));
        if (!player) { remoteSupplyClock.Reset(state.Key(recipient)); return; }
        // present starts true when the recipient already stores such an item, or when that cannot
        // be told; truck is set only by the scan below.
        bool present = RemoteSupplyStoredOrUnknown(player, state.Trapper), truck = false;
        var transferable = new List<ItemEquippable>();
        foreach (var obj in objects) {
            if (!obj || !RemoteSupplyFamily(obj, state.Trapper)) continue;
            var eq = obj.GetComponent<ItemEquippable>();
            // An owner is read only when the reflected equip state is nonzero, so an item that is
            // merely lying near a player is never counted as owned.
            var owner = eq && Convert.ToInt32(remoteEquippableState.GetValue(eq)) != 0 ? eq.GetOwnerPlayerAvatar() : null;
            if (owner == player) present = true;
            var phys = obj.GetComponent<PhysGrabObject>();
            if (phys && player.physGrabber && phys.playerGrabbing.Contains(player.physGrabber)) present = true;
            // Equipped items are placed by their owner's position and loose items by their own, so
            // stock carried by someone standing in the truck still counts as truck stock.
            if ((owner ? RemoteSupplyInsideTruck(owner.transform.position) : RemoteSupplyInsideTruck(obj.transform.position))) {
                truck = true;
                if (RemoteSupplyTransferable(eq, state.Trapper)) transferable.Add(eq!);
            }
        }
        // The clock is told the recipient is without supply only when no item is owned, grabbed or
        // in the truck.
        remoteSupplyClock.Observe(state.Key(recipient), Time.timeAsDouble, !present && !truck);
        int slot = BomberSupplyFreeSlot(player);
        // Moving existing truck stock comes before generating new stock. The method returns after
        // any transfer attempt, even a failed one, so no spawn happens on the same tick.
        if (RemoteConsumableSupplyRules.CanTransfer(present, slot >= 0, transferable.Count)) {
            var source = transferable[UnityEngine.Random.Range(0, transferable.Count)];
            if (TryRemoteSupplyEquip(source, player, slot))
                Logger.LogInfo((state.Trapper ? "Trapper" : "Bomber") + " transferred truck stock to " + native!.Name(player) + ".");
            return;
        }
        if (!RemoteConsumableSupplyRules.CanGenerate(present, truck, slot >= 0, remoteSupplyClock.Ready(state.Key(recipient), Time.timeAsDouble), state.Pending)) return;
        var item = Items.AllItems.FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab &&
            i.prefab.Prefab.GetComponent<ItemEquippable>() && RemoteSupplyFamily(i.prefab.Prefab, state.Trapper) &&
            (state.Trapper ? (bool)i.prefab.Prefab.GetComponent<ItemMineStun>() : (bool)i.prefab.Prefab.GetComponent<ItemGrenadeHuman>()));
        if (!item) return;
        // The facing is flattened to the ground plane. If it was nearly vertical (horizontal
        // length under 0.1), world forward is used, so normalized never gets a zero vector.
        var forward = player.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
        var at = player.transform.position + Vector3.up * .5f + forward.normalized * .4f;
        // The clock is marked as issued before the spawn call, so an exception from the spawn
        // still leaves the cooldown running.
        remoteSupplyClock.Issued(state.Key(recipient), Time.timeAsDouble);
        var remote = NetworkPrefabs.SpawnNetworkPrefab(item.prefab, at, Quaternion.identity);
        if (!remote) throw new InvalidOperationException("Remote supply spawn returned no object.");
        // The item may be equipped only after both half a second and two frames have passed;
        // CompleteRemoteSupply checks both limits.
        state.Pending = remote; state.Recipient = recipient; state.ReadyAt = Time.timeAsDouble + .5d; state.ReadyFrame = Time.frameCount + 2;
        StatsManager.instance.ItemPurchase(item.name);
    }
    /// <summary>
    /// Sends an equip request for eq into slot, then returns whether the game state shows the item
    /// equipped by that player in that slot, matched against the saved inventory slots.
    /// </summary>
    private bool TryRemoteSupplyEquip(ItemEquippable eq, PlayerAvatar player, int slot) {
        if (!eq || !player || slot < 0) return false;
        if (!remoteSupplyManaged.Contains(eq)) remoteSupplyManaged.Add(eq);
        // remoteSupplySending names the item for the length of the RequestEquip call only; the
        // finally block clears it even if the call throws.
        remoteSupplySending = eq;
        try { eq.RequestEquip(slot, player.photonView.ViewID); } finally { remoteSupplySending = null; }
        var attributes = eq.GetComponent<ItemAttributes>();
        var name = attributes ? trapperInstanceName.GetValue(attributes) as string : null;
        return eq.IsEquipped() && eq.GetOwnerPlayerAvatar() == player && (int)bladerInventorySlot.GetValue(eq) == slot &&
            RemoteConsumableSupplyRules.Matches(BomberInventorySlots(StatsManager.instance), native!.Id(player), slot, name);
    }
    /// <summary>
    /// Reports whether the player is grabbing an item of the given family, using the grabber's
    /// reflected held object. The object must also still list this grabber, so an object that was
    /// only held earlier does not count.
    /// </summary>
    private bool RemoteSupplyHeld(PlayerAvatar player, bool trapper) {
        if (!player || !player.physGrabber || trapperHeldPhys == null) return false;
        var held = trapperHeldPhys.GetValue(player.physGrabber) as PhysGrabObject;
        return held && held.playerGrabbing.Contains(player.physGrabber) && RemoteSupplyFamily(held.gameObject, trapper);
    }
    /// <summary>
    /// Finishes a pending spawn from TickRemoteSupply. Each early return that does not call Clear
    /// leaves the item pending, and it is tried again on the next call.
    /// </summary>
    private void CompleteRemoteSupply(RemoteSupplyState state, string selected) {
        var obj = state.Pending;
        if (!obj) { state.Clear(); return; }
        // A change of recipient drops the pending item without equipping it.
        if (state.Recipient != selected) { state.Clear(); return; }
        if (Time.timeAsDouble < state.ReadyAt || Time.frameCount < state.ReadyFrame) return;
        var eq = obj.GetComponent<ItemEquippable>();
        var attributes = obj.GetComponent<ItemAttributes>();
        var phys = obj.GetComponent<PhysGrabObject>();
        if (!eq || !attributes || !phys) return;
        // If someone equipped or grabbed the item while it was pending, it counts as delivered:
        // the cooldown starts and nothing more is sent.
        if (eq.IsEquipped() || phys.playerGrabbing.Count > 0) { remoteSupplyClock.Issued(state.Key(state.Recipient!), Time.timeAsDouble); state.Clear(); return; }
        if (!RemoteSupplyTransferable(eq, state.Trapper)) return;
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native!.Id(p) == state.Recipient && native.CanUse(p));
        // Delivery waits while the recipient already stores or holds an item of this family.
        if (!player || RemoteSupplyStoredOrUnknown(player, state.Trapper) || RemoteSupplyHeld(player, state.Trapper)) return;
        int slot = BomberSupplyFreeSlot(player);
        if (slot < 0) return;
        if (TryRemoteSupplyEquip(eq, player, slot)) {
            remoteSupplyClock.Issued(state.Key(state.Recipient!), Time.timeAsDouble);
            Logger.LogInfo((state.Trapper ? "Trapper" : "Bomber") + " 300-second supply delivered to " + native!.Name(player) + ".");
            state.Clear();
        }
    }

#region Agent upgrade restriction
    /// <summary>
    /// Keeps the selected Speed and Strength agents' extra upgrades hidden while a generated level
    /// is running with host authority. Once restrictedUpgradeFailed is set, this method does
    /// nothing for the rest of the session.
    /// </summary>
    private void TickRestrictedUpgradeSuspension() {
        if (restrictedUpgradeFailed) return;
        try {
            if (!AgentUpgradeAuthority || !enabled || !hostReady || !modEnabled.Value || !StatsManager.instance ||
                !PunManager.instance || !RunManager.instance || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) ||
                SemiFunc.MenuLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) {
                StopRestrictedUpgradeSuspension();
                return;
            }
            // A new LevelGenerator instance counts as a new stage: every entry is restored and the
            // tracking restarts.
            if (restrictedUpgradeStage != LevelGenerator.Instance) {
                StopRestrictedUpgradeSuspension();
                restrictedUpgradeStage = LevelGenerator.Instance;
            }
            var players = SemiFunc.PlayerGetList();
            // ToArray takes a snapshot, so entries can be removed from restrictedUpgrades while it
            // is iterated.
            foreach (var entry in restrictedUpgrades.ToArray()) {
                // Speed entries belong to tankRules.Selected and all other entries to
                // eaterSelected; an entry whose player is no longer that selection is restored and
                // dropped.
                string? selected = entry.Ledger.Upgrade == "Speed" ? tankRules.Selected : eaterSelected;
                if (entry.Ledger.Player != selected || !entry.Avatar || !players.Contains(entry.Avatar) || !RestrictedUpgradeCurrent(entry) || entry.Room != native!.Room) {
                    RestoreRestrictedUpgrade(entry);
                    restrictedUpgrades.Remove(entry);
                }
            }
            foreach (var target in new[] { (tankRules.Selected, "Speed"), (eaterSelected, "Strength") }) {
                var id = target.Item1;
                var upgrade = target.Item2;
                if (id == null) continue;
                var player = players.FirstOrDefault(p => p && native!.Id(p) == id);
                if (!player || !player.physGrabber) continue;
                // A player who cannot use the role is skipped, unless an entry for that player
                // already exists; this keeps an existing suspension in place.
                if (!native!.CanUse(player) && !restrictedUpgrades.Any(e => e.Avatar == player)) continue;
                // The first time a player is seen, a ready time half a second ahead is stored.
                // Suspension starts only on a later tick at or after that time.
                if (!restrictedUpgradeReady.TryGetValue(player, out var ready)) {
                    restrictedUpgradeReady[player] = Time.timeAsDouble + 0.5d;
                    continue;
                }
                if (Time.timeAsDouble < ready) continue;
                var entry = restrictedUpgrades.FirstOrDefault(e => e.Ledger.Player == id && e.Ledger.Upgrade == upgrade);
                if (entry == null) {
                    entry = new RestrictedUpgrade { Avatar = player, Stats = StatsManager.instance, Room = native.Room, Stage = LevelGenerator.Instance,
                        Ledger = new AgentUpgradeLedger(id, upgrade, AgentUpgradeValues(StatsManager.instance, upgrade)) };
                    restrictedUpgrades.Add(entry);
                }
                ReconcileAgentUpgrade(entry.Ledger, 2);
            }
            // Players who have left are removed from the ready table, so a player who rejoins
            // waits the half second again.
            foreach (var player in restrictedUpgradeReady.Keys.ToArray())
                if (!player || !players.Contains(player)) restrictedUpgradeReady.Remove(player);
        } catch (Exception error) {
            // Any error restores every entry and disables the feature permanently.
            StopRestrictedUpgradeSuspension();
            restrictedUpgradeFailed = true;
            Logger.LogError("Restricted upgrade suspension stopped; original counters restored: " + error);
        }
    }
    /// <summary>
    /// An entry is current only while the same StatsManager is live and it still returns the very
    /// same values dictionary; a reloaded dictionary makes every ledger on it stale.
    /// </summary>
    private bool RestrictedUpgradeCurrent(RestrictedUpgrade entry) =>
        entry.Stats && ReferenceEquals(entry.Stats, StatsManager.instance) &&
        ReferenceEquals(entry.Ledger.Values, AgentUpgradeValues(entry.Stats, entry.Ledger.Upgrade));
    private void RestoreRestrictedUpgrade(RestrictedUpgrade entry) {
        var ledger = entry.Ledger;
        if (ledger.Hidden == 0) return;
        // When the live stats cannot be written (stale entry, no authority, other room or no
        // PunManager), only the ledger's dictionary values are put back.
        if (!RestrictedUpgradeCurrent(entry) || !AgentUpgradeAuthority || entry.Room != native!.Room || !PunManager.instance) {
            ledger.RestoreDictionaryOnly();
            return;
        }
        int before = ledger.Current;
        // The previous agentUpgradeWriting value is saved and put back, so a nested restore does
        // not clear a flag an outer caller set.
        bool old = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try { ApplyAgentUpgradeNative(ledger, ledger.Hidden); }
        finally {
            agentUpgradeWriting = old;
            // The restored amount is recorded even if the native apply threw. The delta is sent
            // only when it is positive, and the dictionary restore runs in every case.
            int restored = ledger.RecordRestored(before);
            try { if (restored > 0) SendAgentUpgradeDelta(ledger, restored); }
            finally { ledger.RestoreDictionaryOnly(); }
        }
    }
    private void StopRestrictedUpgradeSuspension() {
        // Each entry is restored inside its own try block, so one failing entry does not stop the
        // rest from being restored.
        foreach (var entry in restrictedUpgrades) {
            try { RestoreRestrictedUpgrade(entry); }
            catch (Exception error) { Logger.LogError("Restricted upgrade restoration: " + error); }
        }
        restrictedUpgrades.Clear();
        restrictedUpgradeReady.Clear();
        restrictedUpgradeStage = null;
    }
    /// <summary>
    /// True when some current entry on this stats instance is hiding at least one upgrade, meaning
    /// a save must use the purchased counts.
    /// </summary>
    private bool RestrictedUpgradeSaveActive(StatsManager stats) =>
        restrictedUpgrades.Any(e => ReferenceEquals(e.Stats, stats) && RestrictedUpgradeCurrent(e) && e.Ledger.Hidden > 0);
    private void AddRestrictedUpgradeSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy) {
        foreach (var entry in restrictedUpgrades) {
            if (!ReferenceEquals(entry.Stats, stats) || !RestrictedUpgradeCurrent(entry) || entry.Ledger.Hidden <= 0) continue;
            var ledger = entry.Ledger;
            // The stat's inner dictionary is replaced by a copy before the player's value is
            // changed, so the dictionary copy held is not modified in place. The saved value is
            // the purchased count, not the suppressed one.
            var value = new Dictionary<string, int>(copy[ledger.Stat]);
            value[ledger.Player] = ledger.Purchased;
            copy[ledger.Stat] = value;
        }
    }
#endregion

#region Rider
    /// <summary>
    /// Rider runs only on the master client or in singleplayer, in the current session, and while
    /// no rider error has been recorded.
    /// </summary>
    private bool RiderAuthority => enabled && hostReady && modEnabled.Value && native != null && riderError == null && GameManager.instance &&
        SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
    private bool RiderGameplay => RiderAuthority && mapReady && Time.timeScale > 0f && riderOwner && native!.Id(riderOwner) == riderSelected && native.CanUse(riderOwner);

    /// <summary>
    /// Checks each reflected field first, so a missing field fails before any patch is applied. Any
    /// exception records riderError and removes every patch made under this Harmony id.
    /// </summary>
    private void InitializeRider() {
        try {
            foreach (var field in new[] { "seats", "hurtColliderSmall", "hurtColliderMedium", "hurtColliderBig" })
                RequiredField(typeof(ItemVehicle), field);
            RequiredField(typeof(PhysGrabCart), "inCart");
            RequiredField(typeof(PhysGrabber), "physGrabPointPullerPosition");
            riderPatches = new HarmonyLib.Harmony("Guest-Role.rider");
            riderPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(RiderVehicleHitHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(RiderVehicleHitHooks), "Finalizer"));
            riderPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), "PhysicsGrabbingManipulation"),
                transpiler: new HarmonyMethod(typeof(Plugin), "RiderGrabTranspiler"));
            riderPatches.Patch(AccessTools.Method(typeof(PhysGrabCart), "FixedUpdate"),
                postfix: new HarmonyMethod(typeof(Plugin), "RiderCartFixedPostfix"));
            riderPatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"), prefix: new HarmonyMethod(typeof(RiderCartNativeHooks), "Prefix"), finalizer: new HarmonyMethod(typeof(RiderCartNativeHooks), "Finalizer"));
            riderPatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"), prefix: new HarmonyMethod(typeof(Plugin), "RiderCartNativeDamagePrefix"));
        } catch (Exception e) {
            riderError = e.GetBaseException().Message;
            riderPatches?.UnpatchSelf();
            Logger.LogError("Rider initialization failed: " + e);
        }
    }
    private void SelectRider(string? id) {
        // Selecting the current rider again does nothing. Any other change stops stamina, drops
        // cart contact and clears the logged carts before the new id is stored.
        if (riderSelected == id) return;
        StopRiderStamina(false);
        ClearRiderCart();
        riderLoggedCarts.Clear();
        riderOwner = null;
        riderSelected = id;
    }
    private void ClearRiderCart() {
        if (riderContact) { riderContact.enabled = false; Destroy(riderContact); }
        riderContact = null;
    }
    private void FailRider(Exception e) {
        // Only the first error is kept and logged; cleanup still runs on every call.
        if (riderError == null) { riderError = e.GetBaseException().Message; Logger.LogError("Rider stopped: " + e); }
        StopRiderStamina(false); ClearRiderCart();
    }
    private void TickRiderSafely() {
        try {
            // A session change drops the rider selection before anything else is checked.
            if (riderRoom != session) { SelectRider(null); riderRoom = session; }
            if (riderStage != LevelGenerator.Instance) {
                ClearRiderCart();
                riderLoggedVehicles.Clear();
                riderLoggedCarts.Clear();
                riderStage = LevelGenerator.Instance;
            }
            if (!RiderAuthority || riderSelected == null) { ClearRiderCart(); riderOwner = null; return; }
            riderOwner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native!.Id(p) == riderSelected);
            // The selection is cleared only when the owner is missing and RoleOwnerDisconnected
            // confirms the owner left. A player who is not found on one tick for another reason
            // keeps the role.
            if (!riderOwner && RoleOwnerDisconnected(riderSelected)) SelectRider(null);
            if (!RiderGameplay || (riderContact && !RiderInCart(riderContact.Cart))) ClearRiderCart();
            // The vehicle scan runs at most once per second, and LogRiderVehicle reports each
            // vehicle only once per stage.
            if (RiderGameplay && Time.timeAsDouble >= riderVehicleLogAt) {
                riderVehicleLogAt = Time.timeAsDouble + 1d;
                if (RequiredField(typeof(ItemVehicle), "allActiveVehicles").GetValue(null) is List<ItemVehicle> vehicles)
                    foreach (var vehicle in vehicles) if (RiderDrivesVehicle(vehicle)) LogRiderVehicle(vehicle);
            }
        } catch (Exception e) { FailRider(e); }
    }
    private bool RiderInCart(PhysGrabCart cart) {
        // Carts that are also vehicles are excluded. Kinematic, dead, equipped or mid-equip carts
        // never count as ridden.
        if (!RiderGameplay || !cart || !cart.isActiveAndEnabled || cart.GetComponent<ItemVehicle>()) return false;
        var phys = cart.GetComponent<PhysGrabObject>();
        if (!phys || !phys.rb || phys.rb.isKinematic || FieldValue<bool>(phys, "dead")) return false;
        var equip = phys.GetComponent<ItemEquippable>();
        if (equip && (equip.IsEquipped() || FieldValue<bool>(equip, "isEquipping") || FieldValue<bool>(equip, "isUnequipping"))) return false;
        var stander = FieldValue<PlayerPhysObjectStander>(riderOwner!, "physObjectStander");
        // Standing on the cart, as reported by the player's object stander, counts as riding
        // without the bounds test.
        if (stander && FieldValue<List<PhysGrabObject>>(stander, "physGrabObjects") is { } support && support.Contains(phys)) return true;

        var compartment = FieldValue<Transform>(cart, "inCart");
        var bounds = compartment ? compartment.GetComponent<BoxCollider>() : null;
        if (!bounds || !bounds.enabled) return false;
        // The test point is a quarter metre above the player's position, or the tumble body's
        // centre while tumbling.
        var point = riderOwner!.transform.position + Vector3.up * 0.25f;
        var tumble = FieldValue<PlayerTumble>(riderOwner!, "tumble");
        if (FieldValue<bool>(riderOwner!, "isTumbling") && tumble && tumble.GetComponent<PhysGrabObject>() is { } body && body) point = body.centerPoint;
        // ClosestPoint returns the point itself when it is inside the box. A squared distance
        // under 0.0001 (one centimetre) therefore means the point is inside the cart compartment.
        return Finite(point) && (bounds.ClosestPoint(point) - point).sqrMagnitude < 0.0001f;
    }
    private bool RiderDrivesVehicle(ItemVehicle vehicle) {
        if (!RiderGameplay || !vehicle || !vehicle.isActiveAndEnabled) return false;
        var attributes = vehicle.GetComponent<ItemAttributes>();
        // Any one of the object name, the item asset name or the item display name may identify a
        // Rider vehicle.
        if (!attributes || !attributes.item || (!RiderRules.VehicleName(vehicle.name) && !RiderRules.VehicleName(attributes.item.name) &&
            !RiderRules.VehicleName(attributes.item.itemName))) return false;
        if (FieldValue<ItemVehicle.VehicleSeat[]>(vehicle, "seats") is not { } seats) return false;
        // The rider must sit in a seat whose mount timer has run out and which has reached its
        // first mount, or has no first-mount transform at all.
        return seats.Any(seat => seat != null && seat.seatedPlayer == riderOwner && seat.mountFinishTimer <= 0f &&
            (seat.reachedFirstMount || !seat.firstMountTransform));
    }
    private void LogRiderVehicle(ItemVehicle vehicle) {
        // HashSet.Add returns false for an instance ID already logged this stage.
        if (!riderLoggedVehicles.Add(vehicle.GetInstanceID())) return;
        string damage = string.Join("/", new[] { "hurtColliderSmall", "hurtColliderMedium", "hurtColliderBig" }.Select(n =>
            FieldValue<HurtCollider>(vehicle, n) is { } part && part ? part.enemyDamage.ToString() : "none"));
        Logger.LogInfo("Rider vehicle baseline: " + vehicle.name + "; enemy damage small/medium/big=" + damage + "; Rider multiplier=3.");
    }
    /// <summary>
    /// Finds the sequence "GrabForceScaleGet call, Vector3 multiply, store local" that is followed
    /// by a load of the grabber and its currentGrabForce. Before the store, it loads the instance
    /// and that grabber, then calls RiderGrabForce, so the stored value is whatever RiderGrabForce
    /// leaves on the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> RiderGrabTranspiler(IEnumerable<CodeInstruction> source) {
        var code = new List<CodeInstruction>(source);
        int matched = 0;
        for (int i = 0; i < code.Count; i++) {
            if (i >= 2 && i + 2 < code.Count && code[i].opcode.Name.StartsWith("stloc") &&
                code[i - 2].operand is MethodInfo scale && scale.DeclaringType == typeof(PhysGrabObject) && scale.Name == "GrabForceScaleGet" &&
                code[i - 1].operand is MethodInfo multiply && multiply.DeclaringType == typeof(Vector3) && multiply.Name == "op_Multiply" &&
                code[i + 1].opcode.Name.StartsWith("ldloc") && code[i + 2].operand is FieldInfo field &&
                field.DeclaringType == typeof(PhysGrabber) && field.Name == "currentGrabForce") {
                var grab = new CodeInstruction(code[i + 1].opcode, code[i + 1].operand);
                // The copy keeps the store's labels and blocks, so jumps that landed on the store
                // now land on the inserted code. The store itself is rebuilt without them.
                var push = new CodeInstruction(code[i]) { opcode = OpCodes.Ldarg_0, operand = null };
                code[i] = new CodeInstruction(code[i].opcode, code[i].operand);
                yield return push;
                yield return grab;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), "RiderGrabForce"));
                matched++;
            }
            yield return code[i];
        }
        // Exactly one match is required. Harmony enumerates the transpiler during Patch, so this
        // exception reaches InitializeRider and disables Rider.
        if (matched != 1) throw new InvalidOperationException("Rider: native final grab force changed (matches=" + matched + ").");
    }
    /// <summary>
    /// Boosted grab force applies only when the rider is the grabber, is actively grabbing, has
    /// this object as the reflected held object, and is riding that object as a cart.
    /// </summary>
    private bool RiderGrabEligible(PhysGrabObject phys, PhysGrabber grab) =>
        RiderGameplay && phys && grab && grab.playerAvatar == riderOwner && grab.grabbed && phys.playerGrabbing.Contains(grab) &&
        burgerHeld.GetValue(grab) is PhysGrabObject held && held == phys && RiderInCart(phys.GetComponent<PhysGrabCart>());
#endregion
}
