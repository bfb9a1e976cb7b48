/*
 * Places a stun mine for a trapper player by spawning a network copy of an equipped inventory
 * mine. Over later calls it positions that copy on the ground, waits for physics to settle, arms
 * it, and spends one charge from a per-item charge store. The single `pendingTrap` field carries
 * the placement: `SpawnTrapperMine` creates it, `CompletePendingTrap` advances it one step per
 * call, and `CancelPendingTrap` destroys the copy. Charges live as an extra dictionary inside
 * StatsManager's persistent item dictionaries. Harmony patches on StatsManager and PunManager
 * create that store, restore it on a failed load, reset it, and prune entries as item identities
 * come and go.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rechecks the source mine a pending placement was spawned from. It must still be
        /// registered, equipped by the same owner and not queued for depletion. It must still be
        /// backed by the same charge dictionary with at least one charge, and sit in inventory slot
        /// 0 to 2 whose stored supply entry matches the owner id and the name hash. Any failure
        /// returns false, and `CompletePendingTrap` then cancels the placement.
        /// </summary>
        private bool TrapperPendingSourceCurrent(PendingTrap pending)
        {
            ItemEquippable source = pending.Source;
            Dictionary<string, int> charges;
            // The reference comparison catches a reset or load that swapped in a new charge
            // dictionary since spawning; spending would otherwise land in a store the placement
            // never reserved from.
            if (!TrapperSourceRegistered(source, pending.SourceName) ||
                !source.IsEquipped() || source.GetOwnerPlayerAvatar() != pending.Owner ||
                TrapperSourceDepletionPending(source.gameObject) ||
                !TryGetTrapperChargeStore(out charges) ||
                !ReferenceEquals(charges, pending.ChargeStore) ||
                TrapperChargeRules.Remaining(charges, pending.SourceName) <= 0) return false;
            // The slot is read by reflection and range-checked before indexing the three-entry
            // slot array, so an unslotted value such as -1 returns false instead of throwing.
            int slot = (int)bladerInventorySlot.GetValue(source);
            return slot >= 0 && slot < 3 && BomberSupplyRules.Matches(
                BomberInventorySlots(StatsManager.instance)[slot],
                native.Id(pending.Owner), pending.SourceName.GetHashCode());
        }
        /// <summary>
        /// True only when the item's prefab reference is valid and the prefab carries ItemMine,
        /// ItemToggle and PhysGrabObject, the three components `CompletePendingTrap` requires on
        /// the spawned copy.
        /// </summary>
        private static bool TrapperSpawnableMine(Item item)
        {
            return item && item.prefab != null && item.prefab.IsValid() &&
                item.prefab.Prefab && item.prefab.Prefab.GetComponent<ItemMine>() &&
                item.prefab.Prefab.GetComponent<ItemToggle>() &&
                item.prefab.Prefab.GetComponent<PhysGrabObject>();
        }
        /// <summary>
        /// Starts a placement; only one can be pending, so a second request while one is in flight
        /// returns at once. With no charges left, the source is queued for depletion and the queue
        /// ticked instead of spawning anything.
        /// </summary>
        private void SpawnTrapperMine(PlayerAvatar player)
        {
            Vector3 ground;
            Quaternion rotation;
            if (pendingTrap != null || !TrapperAllowed(player) ||
                !TrapperGround(player, out ground, out rotation)) return;
            ItemEquippable source = TrapperInventoryMine(player);
            Dictionary<string, int> charges;
            if (!source || !TryGetTrapperChargeStore(out charges)) return;
            ItemAttributes attributes = source.GetComponent<ItemAttributes>();
            string sourceName = trapperInstanceName.GetValue(attributes) as string;
            int remainingCharges = TrapperChargeRules.Remaining(charges, sourceName);
            if (remainingCharges <= 0)
            {
                QueueTrapperSourceDepletion(source, sourceName);
                TickTrapperSourceDepletions();
                return;
            }
            // On the last charge the source must be consumable after placement. This is checked
            // before spawning, so throwing here leaves no spawned object behind.
            if (remainingCharges == 1 && !CanConsumeTrapperSource(source))
                throw new InvalidOperationException(
                    "Cannot safely consume this trap after its final placement; original and charge retained.");
            // The copy spawns 0.25 units above the ground point; the exact resting height is set
            // later from its colliders.
            GameObject mineObject = NetworkPrefabs.SpawnNetworkPrefab(attributes.item.prefab,
                ground + Vector3.up * .25f, rotation);
            if (!mineObject)
                throw new InvalidOperationException("Native inventory mine spawn failed.");
            // Frame is two frames ahead, so `CompletePendingTrap` returns immediately until then.
            // For example, a spawn at frame 100 starts completing at frame 102. Deadline bounds
            // every later wait to eight seconds.
            pendingTrap = new PendingTrap {
                Object = mineObject, Owner = player, Ground = ground, Rotation = rotation,
                Frame = Time.frameCount + 2, Source = source, SourceName = sourceName,
                ChargeStore = charges,
                Deadline = Time.timeAsDouble + 8.0
            };
        }
        /// <summary>
        /// Advances the pending placement and is meant to be called repeatedly. Each call does at
        /// most one stage: cancel if the copy or its source is gone, wait for identity sync, wait
        /// for live physics, teleport once, wait until settled, arm, then wait for an armed state.
        /// A wait that is still unmet after Deadline throws. Only after arming does it register the
        /// mine, spend the charge and clear `pendingTrap`.
        /// </summary>
        private void CompletePendingTrap()
        {
            PendingTrap pending = pendingTrap;
            if (pending == null || Time.frameCount < pending.Frame) return;
            GameObject mineObject = pending.Object;
            if (!mineObject)
            {
                CancelPendingTrap();
                return;
            }
            if (!TrapperAllowed(pending.Owner) ||
                !TrapperPendingSourceCurrent(pending))
            {
                CancelPendingTrap();
                return;
            }
            // False here means the identity has not synchronized yet, which is normal for a few
            // calls; it only becomes an error once Deadline passes.
            if (!EnsureTrapperIdentity(pending))
            {
                if (Time.timeAsDouble >= pending.Deadline)
                    throw new InvalidOperationException(
                        "Trapper copy identity could not be synchronized; placement cancelled without disabling the role.");
                return;
            }
            ItemMine mine = mineObject.GetComponent<ItemMine>();
            ItemToggle toggle = mineObject.GetComponent<ItemToggle>();
            PhysGrabObject grab = mineObject.GetComponent<PhysGrabObject>();
            if (!mine || !toggle || !grab || !grab.rb)
                throw new InvalidOperationException("Spawned stun mine is missing native components.");

            if (!pending.ArmRequested)
            {
                // The spawned flag is read by reflection; a kinematic rigidbody means physics is
                // not yet simulating the copy.
                bool physicsReady = (bool)trapperPhysSpawned.GetValue(grab) && !grab.rb.isKinematic;
                if (!physicsReady)
                {
                    // Gives the placement tracker a not-ready sample with zero speeds at the
                    // current fixed time.
                    pending.Placement.Ready(false, false, grab.grabbed, 0f, 0f,
                        Time.fixedTimeAsDouble);
                    if (Time.timeAsDouble >= pending.Deadline)
                        throw new InvalidOperationException(
                            "Trapper mine physics initialization timed out; stock retained.");
                    return;
                }
                ConfigureTrapperMineGuard(mine).Refresh();
                if (!pending.Positioned)
                {
                    // Finds the lowest world-space bottom among enabled, non-trigger colliders;
                    // triggers are skipped because they don't rest on the floor.
                    float lowest = float.PositiveInfinity;
                    foreach (Collider c in mineObject.GetComponentsInChildren<Collider>())
                        if (c.enabled && !c.isTrigger) lowest = Mathf.Min(lowest, c.bounds.min.y);
                    if (float.IsInfinity(lowest))
                        throw new InvalidOperationException("Spawned mine has no physical collider.");
                    // The distance from pivot to collider bottom is added to the ground height
                    // plus a 0.02 gap. For example, pivot y 5.25 and lowest bottom 5.10 over
                    // ground 5.00 gives placed y 5.17, leaving the bottom 0.02 above the floor.
                    Vector3 placedPosition = pending.Ground +
                        Vector3.up * (mineObject.transform.position.y - lowest + .02f);
                    // After teleporting, velocities are zeroed and the method returns, so the
                    // support check runs on a later call once physics has moved the body.
                    grab.Teleport(placedPosition, pending.Rotation);
                    grab.rb.linearVelocity = Vector3.zero;
                    grab.rb.angularVelocity = Vector3.zero;
                    pending.Positioned = true;
                    return;
                }
                // The tracker receives physics readiness, whether a floor was found under the
                // mine, grab state, linear and angular speed, and fixed time; true means the mine
                // counts as settled.
                bool supported = pending.Placement.Ready(physicsReady,
                    TrapperMineSupported(mine), grab.grabbed,
                    grab.rb.linearVelocity.magnitude,
                    grab.rb.angularVelocity.magnitude, Time.fixedTimeAsDouble);
                if (!supported)
                {
                    if (Time.timeAsDouble >= pending.Deadline)
                        throw new InvalidOperationException(
                            "Trapper mine could not settle on the floor; stock retained.");
                    return;
                }
                // Consumability of the final source is checked again just before arming, because
                // the inventory can change during the frames spent settling.
                if (TrapperChargeRules.Remaining(pending.ChargeStore, pending.SourceName) == 1 &&
                    !CanConsumeTrapperSource(pending.Source))
                    throw new InvalidOperationException(
                        "Final source trap is no longer safely consumable; placement cancelled.");
                // Arming order: set the owner as activator, toggle on under the owner's view ID,
                // then force the Dormant state by reflection. ArmRequested keeps later calls from
                // repeating these steps.
                trapperSetActivator.Invoke(mine, new object[] { pending.Owner });
                toggle.ToggleItem(true, pending.Owner.photonView.ViewID);
                trapperSetState.Invoke(mine, new object[] { ItemMine.States.Dormant });
                pending.ArmRequested = true;
            }
            // Dormant, Active or Triggered all count as armed, so a mine that fires before this
            // check still completes. Other states, or a toggle still off, wait until Deadline.
            ItemMine.States state = (ItemMine.States)trapperMineState.GetValue(mine);
            if (!toggle.toggleState || (state != ItemMine.States.Dormant &&
                state != ItemMine.States.Active &&
                state != ItemMine.States.Triggered))
                if (Time.timeAsDouble < pending.Deadline) return;
                else throw new InvalidOperationException(
                    "Trapper copy arming did not complete; placement cancelled without spending stock.");

            // The copy's instance name is recorded in trapperPlacedNames. The charge is spent only
            // here, after arming, so every earlier failure keeps the stock.
            trapperMines.Register(mineObject, entry => entry);
            ItemAttributes itemAttributes = mineObject.GetComponent<ItemAttributes>();
            string instance = itemAttributes ? trapperInstanceName.GetValue(itemAttributes) as string : null;
            if (!string.IsNullOrEmpty(instance)) trapperPlacedNames.Add(instance);
            if (!TrapperChargeRules.Spend(pending.ChargeStore, pending.SourceName))
                throw new InvalidOperationException("Trapper source charge reservation lost.");
            int remainingCharges = TrapperChargeRules.Remaining(pending.ChargeStore,
                pending.SourceName);
            // `pendingTrap` is cleared before depletion and the chat notice, so an error in those
            // later steps cannot leave a finished placement pending.
            pendingTrap = null;
            trapperRules.Reset();
            // Spending the last charge queues the source item for depletion right away.
            if (remainingCharges == 0)
            {
                QueueTrapperSourceDepletion(pending.Source, pending.SourceName);
                TickTrapperSourceDepletions();
            }
            // The remaining count is sent as a chat message in invariant culture; a failure only
            // logs a warning, and the placement stands.
            try
            {
                pending.Owner.ChatMessageSend(
                    remainingCharges.ToString(CultureInfo.InvariantCulture), null);
            }
            catch (Exception notificationError)
            {
                Logger.LogWarning("Trapper charge notification: " +
                    notificationError.GetBaseException().Message);
            }
            // The log includes the copy's PhotonView ID, or "none" when it has no view.
            Logger.LogInfo("Trapper placed armed inventory mine for " +
                native.Name(pending.Owner) + "; mine=" + mine.name +
                "; view=" + ((mineObject.GetComponent<PhotonView>() is PhotonView v) ?
                v.ViewID.ToString() : "none"));
        }
        /// <summary>
        /// Merges the bounds of all enabled, solid colliders. It casts down from 0.08 above their
        /// bottom for 0.18, reaching 0.10 below the mine. A hit counts only on a surface with
        /// normal y of at least 0.65 that isn't the mine itself, a player, an enemy or a grabbed
        /// object. With no solid collider it returns false.
        /// </summary>
        private static bool TrapperMineSupported(ItemMine mine)
        {
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (Collider c in mine.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (!any)
                {
                    bounds = c.bounds;
                    any = true;
                }
                else bounds.Encapsulate(c.bounds);
            }
            if (!any) return false;
            Vector3 origin = bounds.center;
            origin.y = bounds.min.y + .08f;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, .18f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y < .65f) continue;
                Collider collider = hit.collider;
                if (collider.GetComponentInParent<ItemMine>() == mine) continue;
                if (TrapperColliderPlayer(collider)) continue;
                if (collider.GetComponentInParent<Enemy>()) continue;
                PhysGrabObject grab = collider.GetComponentInParent<PhysGrabObject>();
                if (grab && grab.grabbed) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// The field is cleared before any check, so even a non-master call drops the pending
        /// state. Only the master or singleplayer destroys the copy, through Photon in multiplayer
        /// so it leaves every client. The finally block still destroys it if forgetting the
        /// identity throws.
        /// </summary>
        private void CancelPendingTrap()
        {
            PendingTrap pending = pendingTrap;
            pendingTrap = null;
            if (pending == null || !GameManager.instance ||
                !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try { ForgetPendingTrapperIdentity(pending); } finally
            {
                if (pending.Object)
                {
                    if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(pending.Object);
                    else GameObject.Destroy(pending.Object);
                }
            }
        }
        /// <summary>
        /// Verifies the reflected StatsManager fields have the expected types before patching
        /// anything, throwing MissingFieldException otherwise.
        /// </summary>
        private void InitializeTrapperChargePersistence()
        {
            if (trapperChargeDictionaries == null || trapperChargeDictionaries.FieldType != typeof(
                    SortedDictionary<string, Dictionary<string, int>>) ||
                trapperChargeIgnoredDictionaries == null || trapperChargeIgnoredDictionaries.FieldType != typeof(
                    List<string>))
                throw new MissingFieldException("Trapper persistent item stats API changed.");
            PatchTrapperCharge(typeof(StatsManager), "Start", null, "TrapperChargeStartPostfix");
            PatchTrapperCharge(typeof(StatsManager), "LoadGame",
                "TrapperChargeLoadPrefix", null, "TrapperChargeLoadFinalizer");
            PatchTrapperCharge(typeof(StatsManager), "ResetAllStats", null, "TrapperChargeResetPostfix");
            PatchTrapperCharge(typeof(StatsManager), "RunStartStats", null, "TrapperChargeResetPostfix");
            PatchTrapperCharge(typeof(StatsManager), "ItemRemove",
                "TrapperChargeRemovePrefix", "TrapperChargeRemovePostfix");
            PatchTrapperCharge(typeof(PunManager), "AddingItemLOGIC",
                "TrapperChargeNewIdentityPrefix", "TrapperChargeNewIdentityPostfix");
        }
        /// <summary>
        /// Resolves the target by name and throws MissingMethodException when absent. A null hook
        /// name means no hook of that kind; no transpiler is ever passed.
        /// </summary>
        private void PatchTrapperCharge(Type type, string methodName, string prefix,
            string postfix, string finalizer = null)
        {
            MethodInfo original = AccessTools.Method(type, methodName);
            if (original == null) throw new MissingMethodException(type.Name, methodName);
            trapperPatches.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(Plugin), finalizer));
        }
        /// <summary>
        /// Returns false without a StatsManager or off the master; otherwise it creates the store
        /// if needed.
        /// </summary>
        private bool TryGetTrapperChargeStore(out Dictionary<string, int> charges)
        {
            charges = null;
            StatsManager stats = StatsManager.instance;
            if (!stats || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            charges = TrapperChargeStoreFor(stats, true);
            return charges != null;
        }
        /// <summary>
        /// The store sits under TrapperChargeStoreKey in StatsManager's dictionary of dictionaries
        /// and compares instance names ordinally. With create false, a missing store returns null
        /// instead of being added.
        /// </summary>
        private static Dictionary<string, int> TrapperChargeStoreFor(StatsManager stats, bool create)
        {
            if (!stats || trapperChargeDictionaries == null) return null;
            var dictionaries = trapperChargeDictionaries.GetValue(stats) as
                SortedDictionary<string, Dictionary<string, int>>;
            if (dictionaries == null) return null;
            Dictionary<string, int> charges;
            if (!dictionaries.TryGetValue(TrapperChargeStoreKey, out charges) && create)
            {
                charges = new Dictionary<string, int>(StringComparer.Ordinal);
                dictionaries.Add(TrapperChargeStoreKey, charges);
            }
            return charges;
        }
        private static void TrapperChargeStartPostfix(StatsManager __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            TrapperChargeStoreFor(__instance, true);
        }
        /// <summary>
        /// `__0` is the save name. If that save file exists and the store key isn't ignored, the
        /// current store is replaced with an empty dictionary before the load runs. The previous
        /// store is kept in `__state` so the finalizer can put it back.
        /// </summary>
        private static void TrapperChargeLoadPrefix(StatsManager __instance, string __0,
            out TrapperChargeLoadState __state)
        {
            __state = null;
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var ignored = trapperChargeIgnoredDictionaries.GetValue(__instance) as
                List<string>;
            if (ignored != null && ignored.Contains(TrapperChargeStoreKey)) return;
            string path = Application.persistentDataPath + "/saves/" + __0 + "/" + __0 + ".es3";
            if (!File.Exists(path)) return;
            Dictionary<string, int> currentCharges =
                TrapperChargeStoreFor(__instance, true);
            if (currentCharges == null) return;
            Dictionary<string, int> loadedCharges =
                new Dictionary<string, int>(StringComparer.Ordinal);
            var dictionaries = (SortedDictionary<string, Dictionary<string, int>>)
                trapperChargeDictionaries.GetValue(__instance);
            __state = new TrapperChargeLoadState { Charges = loadedCharges,
                Before = currentCharges };
            dictionaries[TrapperChargeStoreKey] = loadedCharges;
        }
        /// <summary>
        /// On a load exception it restores the previous store, but only if the empty one from the
        /// prefix is still installed, so a store the load itself replaced is left alone. Returning
        /// the exception lets it propagate unchanged.
        /// </summary>
        private static Exception TrapperChargeLoadFinalizer(StatsManager __instance,
            TrapperChargeLoadState __state, Exception __exception)
        {
            if (__exception != null && __state != null &&
                ReferenceEquals(TrapperChargeStoreFor(__instance, false), __state.Charges))
                ((SortedDictionary<string, Dictionary<string, int>>)
                    trapperChargeDictionaries.GetValue(__instance))[
                        TrapperChargeStoreKey] = __state.Before;
            return __exception;
        }
        /// <summary>
        /// Reset and run start both replace the store with an empty one, dropping all charges.
        /// </summary>
        private static void TrapperChargeResetPostfix(StatsManager __instance)
        {
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var dictionaries = trapperChargeDictionaries.GetValue(__instance) as
                SortedDictionary<string, Dictionary<string, int>>;
            if (dictionaries != null)
                dictionaries[TrapperChargeStoreKey] = new Dictionary<string, int>(
                    StringComparer.Ordinal);
        }
        /// <summary>
        /// Captures state only for a non-copy name that currently exists. The postfix then removes
        /// its charge entry only if the same StatsManager and item dictionary are in place, the
        /// name matches, and the item is actually gone after ItemRemove.
        /// </summary>
        private static void TrapperChargeRemovePrefix(StatsManager __instance, string instanceName,
            out TrapperChargeIdentityChange __state)
        {
            __state = null;
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                string.IsNullOrEmpty(instanceName) ||
                TrapperIdentityRules.IsCopy(instanceName) ||
                !__instance.item.ContainsKey(instanceName)) return;
            __state = new TrapperChargeIdentityChange { Stats = __instance,
                Items = __instance.item, Name = instanceName };
        }
        private static void TrapperChargeRemovePostfix(StatsManager __instance, string instanceName,
            TrapperChargeIdentityChange __state)
        {
            if (__state == null || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !ReferenceEquals(__state.Stats, __instance) ||
                !ReferenceEquals(__state.Items, __instance.item) ||
                !string.Equals(__state.Name, instanceName, StringComparison.Ordinal) ||
                __instance.item.ContainsKey(instanceName)) return;
            TrapperChargeStoreFor(__instance, false)?.Remove(instanceName);
        }
        /// <summary>
        /// `__0` is the instance name and `__1` the item index; state is captured only for a
        /// non-copy name not yet present. The postfix drops any charge left under that name once
        /// the name maps to that same index, so a reused name doesn't inherit an old count.
        /// </summary>
        private static void TrapperChargeNewIdentityPrefix(string __0, int __1,
            out TrapperChargeIdentityChange __state)
        {
            __state = null;
            StatsManager stats = StatsManager.instance;
            if (!stats || !SemiFunc.IsMasterClientOrSingleplayer() ||
                string.IsNullOrEmpty(__0) || TrapperIdentityRules.IsCopy(__0) ||
                stats.item.ContainsKey(__0)) return;
            __state = new TrapperChargeIdentityChange { Stats = stats, Items = stats.item,
                Name = __0, ItemIndex = __1 };
        }
        private static void TrapperChargeNewIdentityPostfix(string __0, int __1,
            TrapperChargeIdentityChange __state)
        {
            StatsManager stats = StatsManager.instance;
            int index;
            if (__state == null || !stats || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !ReferenceEquals(__state.Stats, stats) ||
                !ReferenceEquals(__state.Items, stats.item) ||
                !string.Equals(__state.Name, __0, StringComparison.Ordinal) ||
                __state.ItemIndex != __1 || !stats.item.TryGetValue(__0, out index) || index != __1)
                return;
            TrapperChargeStoreFor(stats, false)?.Remove(__0);
        }
        private bool TrapperSourceDepletionPending(GameObject obj)
        {
            return obj && trapperSourceDepletions.Any(d => d.Object == obj);
        }
        /// <summary>
        /// True only when the master can consume this equipped, unplaced, non-queued source. Its
        /// item index must match the stored identity, and its name hash must be unique among item
        /// keys, because supply slots are matched by hash and a shared hash would be ambiguous. A
        /// hash of -1 is rejected.
        /// </summary>
        private bool CanConsumeTrapperSource(ItemEquippable source)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !StatsManager.instance || !PunManager.instance || !source ||
                !source.IsEquipped() || !source.GetComponent<ItemMine>() ||
                TrapperPlaced(source.gameObject) || TrapperSourceDepletionPending(source.gameObject)) return false;
            ItemAttributes attributes = source.GetComponent<ItemAttributes>();
            string name = attributes ? trapperInstanceName.GetValue(attributes) as string : null;
            if (!attributes || !attributes.item || string.IsNullOrEmpty(name) ||
                TrapperIdentityRules.IsCopy(name)) return false;
            StatsManager stats = StatsManager.instance;
            int itemIndex = stats.GetIndexThatHoldsThisItemFromItemDictionary(
                attributes.item.name);
            int storedIndex;
            if (itemIndex < 0 || !stats.item.TryGetValue(name, out storedIndex) ||
                storedIndex != itemIndex) return false;
            int hash = name.GetHashCode();
            if (hash == -1 || stats.item.Keys.Any(other => other != name &&
                    other.GetHashCode() == hash)) return false;
            PlayerAvatar avatar = source.GetOwnerPlayerAvatar();
            int slot = (int)bladerInventorySlot.GetValue(source);
            if (!avatar || slot < 0 || slot >= 3 ||
                !BomberSupplyRules.Matches(BomberInventorySlots(stats)[slot],
                    native.Id(avatar), hash) ||
                TrapperDepletionSlotHasOtherItem(source, native.Id(avatar), slot)) return false;
            // For the local player the on-screen inventory spot at that slot must also hold this
            // exact item.
            if (avatar == PlayerAvatar.instance)
            {
                InventorySpot spot = Inventory.instance
                    ? Inventory.instance.GetSpotByIndex(slot) : null;
                if (!spot || spot.CurrentItem != source) return false;
            }
            // In multiplayer the source's PhotonView must have a positive ID and be owned locally
            // while in a room; singleplayer skips this.
            PhotonView view = source.GetComponent<PhotonView>();
            return !SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && view &&
                view.ViewID > 0 && view.IsMine);
        }
    }
}
