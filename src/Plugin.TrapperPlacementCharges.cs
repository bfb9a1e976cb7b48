/*
 * Lets one selected player drop an armed copy of a mine they carry in inventory onto the floor in
 * front of them, spending one persistent charge per placement, and removes the carried mine once
 * its charges reach zero. Each tick TickTrapperSafely resets state on room or stage changes,
 * advances queued source removals, advances any pending placement through CompletePendingTrap, and
 * calls SpawnTrapperMine when TrapperRules.Step reports the gesture. SpawnTrapperMine only spawns
 * the network copy and records it in pendingTrap; positioning, settling, arming and spending the
 * charge happen over later ticks. Charges live in a name-keyed dictionary stored under
 * TrapperChargeStoreKey inside a StatsManager dictionary field reached by reflection, and Harmony
 * patches on load, reset, item removal and new item identities keep that store aligned with the
 * game's item records.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using REPOLib;
using REPOLib.Modules;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rechecks on every completion tick that the source captured at spawn is still the same
        /// registered, equipped mine of the same owner and is not queued for removal. The charge
        /// store must be the very same dictionary object, because a load or reset swaps in a new
        /// one, and it must still show a positive count. Finally the slot must be 0 to 2 and the
        /// inventory slot record must still match the owner and the name's hash. Any mismatch
        /// returns false, and CompletePendingTrap then cancels the placement.
        /// </summary>
        bool TrapperPendingSourceCurrent(PendingTrap pending)
        {
            var source = pending.Source;
            Dictionary<string, int> charges;
            if (!TrapperSourceRegistered(source, pending.SourceName) || !source.IsEquipped() ||
                source.GetOwnerPlayerAvatar() != pending.Owner ||
                TrapperSourceDepletionPending(source.gameObject) ||
                !TryGetTrapperChargeStore(out charges) ||
                !ReferenceEquals(charges, pending.ChargeStore) ||
                TrapperChargeRules.Remaining(charges, pending.SourceName) <= 0) return false;
            // The slot is read through reflection and bounded before it indexes the three-entry
            // array from BomberInventorySlots.
            int slot = (int)bladerInventorySlot.GetValue(source);
            return slot >= 0 && slot < 3 && BomberSupplyRules.Matches(
                BomberInventorySlots(StatsManager.instance)[slot],
                native.Id(pending.Owner), pending.SourceName.GetHashCode());
        }

        /// <summary>
        /// The copy is built from this prefab, and CompletePendingTrap needs all three components
        /// on it, so a prefab lacking any of them is never chosen as a source.
        /// </summary>
        static bool TrapperSpawnableMine(Item item)
        {
            return item && item.prefab != null && item.prefab.IsValid() &&
                item.prefab.Prefab && item.prefab.Prefab.GetComponent<ItemMine>() &&
                item.prefab.Prefab.GetComponent<ItemToggle>() &&
                item.prefab.Prefab.GetComponent<PhysGrabObject>();
        }

        /// <summary>
        /// Only one placement may be in flight, so this returns while pendingTrap is set. A source
        /// with zero charges is queued for removal instead of spawning. The new pending record
        /// waits until two frames after spawn and gives up eight seconds after spawn. Exceptions
        /// thrown here reach the catch in TickTrapperSafely, which blocks new attempts for two
        /// seconds.
        /// </summary>
        void SpawnTrapperMine(PlayerAvatar player)
        {
            if (pendingTrap != null || !TrapperAllowed(player) ||
                !TrapperGround(player, out var ground, out var rotation)) return;
            var source = TrapperInventoryMine(player);
            if (!source || !TryGetTrapperChargeStore(out var charges)) return;
            var attributes = source.GetComponent<ItemAttributes>();
            // The instance name read by reflection is the key of this mine's entry in the charge
            // store.
            string name = trapperInstanceName.GetValue(attributes) as string;
            int remaining = TrapperChargeRules.Remaining(charges, name);
            if (remaining <= 0)
            {
                // A used-up mine is queued and the queue is ticked at once, so removal can happen
                // in this same frame.
                QueueTrapperSourceDepletion(source, name);
                TickTrapperSourceDepletions();
                return;
            }
            // With one charge left, the placement will deplete the source, so it must be removable
            // afterwards; checking before spawning avoids creating a copy that would strand a
            // zero-charge original.
            if (remaining == 1 && !CanConsumeTrapperSource(source))
                throw new InvalidOperationException(
                    "Cannot safely consume this trap after its final placement; original and charge retained.");
            // Spawned a quarter unit above the ground point; once physics is live the copy is
            // teleported down to rest just on the floor.
            var copy = NetworkPrefabs.SpawnNetworkPrefab(attributes.item.prefab,
                ground + Vector3.up * 0.25f, rotation, 0);
            if (!copy) throw new InvalidOperationException("Native inventory mine spawn failed.");
            // Do not destroy the native source here.  It remains restorable
            // until the complete copy, arming, charge, and identity batch
            // succeeds.  Failed placements therefore cannot lose the original
            // or double-spend its persistent charge.
            pendingTrap = new PendingTrap
            {
                Object = copy,
                Owner = player,
                Ground = ground,
                Rotation = rotation,
                Frame = Time.frameCount + 2,
                Source = source,
                SourceName = name,
                ChargeStore = charges,
                Deadline = Time.timeAsDouble + 8.0
            };
        }

        /// <summary>
        /// Runs every tick from TickTrapperSafely and drives pendingTrap through a fixed order:
        /// wait the two spawn frames, revalidate, wait for identity sync, wait for live physics,
        /// teleport once, wait until settled, arm once, wait for the stock armed state, then
        /// register the copy and spend one charge. Every wait returns early and resumes next tick.
        /// Past the deadline it throws, and the catch in TickTrapperSafely cancels the pending trap
        /// and destroys the copy without spending.
        /// </summary>
        void CompletePendingTrap()
        {
            PendingTrap pending = pendingTrap;
            if (pending == null || Time.frameCount < pending.Frame) return;
            GameObject copy = pending.Object;
            // The spawned copy was destroyed elsewhere, so the placement cannot finish.
            if (!copy) { CancelPendingTrap(); return; }
            if (!TrapperAllowed(pending.Owner) || !TrapperPendingSourceCurrent(pending))
            {
                CancelPendingTrap();
                return;
            }
            // While the copy's identity is not synchronized this keeps returning and retrying;
            // only after the deadline does it throw.
            if (!EnsureTrapperIdentity(pending))
            {
                if (Time.timeAsDouble < pending.Deadline) return;
                throw new InvalidOperationException(
                    "Trapper copy identity could not be synchronized; placement cancelled without disabling the role.");
            }
            var mine = copy.GetComponent<ItemMine>();
            var toggle = copy.GetComponent<ItemToggle>();
            var phys = copy.GetComponent<PhysGrabObject>();
            if (!mine || !toggle || !phys || !phys.rb)
                throw new InvalidOperationException("Spawned stun mine is missing native components.");
            if (!pending.ArmRequested)
            {
                // The copy counts as physically live only once the reflected spawned flag is set
                // and its body is no longer kinematic.
                bool spawned = (bool)trapperPhysSpawned.GetValue(phys) && !phys.rb.isKinematic;
                if (!spawned)
                {
                    // While not yet live, the placement check is fed a sample with spawned and
                    // supported both false.
                    pending.Placement.Ready(false, false, phys.grabbed, 0f, 0f,
                        Time.fixedTimeAsDouble);
                    if (Time.timeAsDouble >= pending.Deadline)
                        throw new InvalidOperationException(
                            "Trapper mine physics initialization timed out; stock retained.");
                    return;
                }
                ConfigureTrapperMineGuard(mine).Refresh();
                // Wait until it is spawned and force it back only once,
                // before ItemMine.StateSet can run its one-shot physical checks.
                if (!pending.Positioned)
                {
                    // Takes the lowest point of all enabled solid colliders. For example, with the
                    // pivot at y 5.25, the lowest collider bottom at 5.10 and the ground at 5.00,
                    // the target y is 5.00 + (5.25 - 5.10 + 0.02) = 5.17, which puts the collider
                    // bottom at 5.02.
                    float bottom = float.PositiveInfinity;
                    foreach (var c in copy.GetComponentsInChildren<Collider>())
                        if (c.enabled && !c.isTrigger) bottom = Mathf.Min(bottom, c.bounds.min.y);
                    if (float.IsInfinity(bottom))
                        throw new InvalidOperationException("Spawned mine has no physical collider.");
                    var target = pending.Ground + Vector3.up * (
                        copy.transform.position.y - bottom + 0.02f);
                    // Teleports once and clears both velocities so the copy starts resting.
                    // Returning here lets the next tick observe the moved body before settle
                    // checks run.
                    phys.Teleport(target, pending.Rotation);
                    phys.rb.linearVelocity = Vector3.zero;
                    phys.rb.angularVelocity = Vector3.zero;
                    pending.Positioned = true;
                    return;
                }
                // Arming waits until the placement check accepts the current sample of spawned
                // state, floor support, grab state, linear and angular speed, and fixed-step time.
                if (!pending.Placement.Ready(
                        spawned,
                        TrapperMineSupported(mine),
                        phys.grabbed,
                        phys.rb.linearVelocity.magnitude,
                        phys.rb.angularVelocity.magnitude,
                        Time.fixedTimeAsDouble))
                {
                    if (Time.timeAsDouble >= pending.Deadline)
                        throw new InvalidOperationException(
                            "Trapper mine could not settle on the floor; stock retained.");
                    return;
                }
                // The source's state can change during the settle wait, so consumability for the
                // last charge is checked again right before arming.
                if (TrapperChargeRules.Remaining(pending.ChargeStore, pending.SourceName) == 1 &&
                    !CanConsumeTrapperSource(pending.Source))
                    throw new InvalidOperationException(
                        "Final source trap is no longer safely consumable; placement cancelled.");
                // Arms through the stock path: the owner becomes activator, the toggle is switched
                // on with the owner's view id, and the state is set to Armed by reflection.
                // ArmRequested makes this run only once per placement.
                trapperSetActivator.Invoke(mine, new object[] { pending.Owner });
                toggle.ToggleItem(true, pending.Owner.photonView.ViewID);
                trapperSetState.Invoke(mine, new object[] { ItemMine.States.Armed });
                pending.ArmRequested = true;
            }
            // Triggering and Triggered also count as armed, because the mine may already have been
            // set off before this check runs.
            var state = (ItemMine.States)trapperMineState.GetValue(mine);
            bool stockArmed = toggle.toggleState && (state == ItemMine.States.Armed ||
                state == ItemMine.States.Triggering || state == ItemMine.States.Triggered);
            if (!stockArmed)
            {
                if (Time.timeAsDouble >= pending.Deadline)
                    throw new InvalidOperationException(
                        "Trapper copy arming did not complete; placement cancelled without spending stock.");
                return;
            }
            // Registering the copy and recording its name below lets TrapperPlaced recognise it,
            // which blocks equipping it and keeps it out of source selection.
            trapperMines.Register(copy, item => item != null);
            RegisterTrapperLure(mine, pending.Owner);
            var attributes = copy.GetComponent<ItemAttributes>();
            string name = attributes
                ? trapperInstanceName.GetValue(attributes) as string
                : null;
            if (!string.IsNullOrEmpty(name)) trapperPlacedNames.Add(name);
            // The charge is spent only after the copy is armed and registered. A failed spend
            // throws while pendingTrap is still set, so the catch in TickTrapperSafely still
            // cancels and destroys the copy.
            if (!TrapperChargeRules.Spend(pending.ChargeStore, pending.SourceName))
                throw new InvalidOperationException("Trapper source charge reservation lost.");
            int remainingAfter = TrapperChargeRules.Remaining(pending.ChargeStore, pending.SourceName);
            // pendingTrap is cleared before source removal and the speech call, so a failure in
            // either cannot cancel a mine that is already placed.
            pendingTrap = null;
            trapperRules.Reset();
            // The placement that used the last charge also queues the carried mine for removal
            // right away.
            if (remainingAfter == 0)
            {
                QueueTrapperSourceDepletion(pending.Source, pending.SourceName);
                TickTrapperSourceDepletions();
            }
            try
            {
                // The speech carries the remaining count as invariant digits, for example "2".
                // Failures are only logged so they cannot undo the placement.
                SendRoleSpeech(pending.Owner, remainingAfter.ToString(
                    CultureInfo.InvariantCulture), "");
            }
            catch (Exception reaction)
            {
                Logger.LogWarning("Trapper charge notification: " +
                    reaction.GetBaseException().Message);
            }
            Logger.LogInfo("Trapper placed armed inventory mine for " +
                native.Name(pending.Owner) + "; mine=" + mine.name + "; view=" +
                (copy.GetComponent<PhotonView>()?.ViewID.ToString() ?? "none"));
        }

        /// <summary>
        /// Merges the bounds of all enabled solid colliders, then casts down from 0.08 above their
        /// bottom for 0.18, reaching 0.10 below it. Hits whose normal y is under 0.65 are skipped
        /// as too steep, as are the mine itself, players and enemies. Any other hit counts as
        /// support unless it belongs to a grabbed physics object. No solid collider, or no
        /// qualifying hit, returns false.
        /// </summary>
        static bool TrapperMineSupported(ItemMine mine)
        {
            bool has = false;
            Bounds bounds = new Bounds();
            foreach (var c in mine.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (!has) { bounds = c.bounds; has = true; }
                else bounds.Encapsulate(c.bounds);
            }
            if (!has) return false;
            Vector3 origin = bounds.center;
            origin.y = bounds.min.y + 0.08f;
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, 0.18f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y < 0.65f) continue;
                var hitMine = hit.collider.GetComponentInParent<ItemMine>();
                if (hitMine == mine || TrapperColliderPlayer(hit.collider) ||
                    hit.collider.GetComponentInParent<Enemy>()) continue;
                var phys = hit.collider.GetComponentInParent<PhysGrabObject>();
                if (!phys || !phys.grabbed) return true;
            }
            return false;
        }

        /// <summary>
        /// pendingTrap is cleared first, so calling this again or with nothing pending does
        /// nothing. Only the host or a single-player game with a GameManager forgets the identity
        /// and destroys the copy, and the destroy sits in finally so it still runs if forgetting
        /// throws.
        /// </summary>
        void CancelPendingTrap()
        {
            var pending = pendingTrap;
            pendingTrap = null;
            if (pending == null || !GameManager.instance ||
                !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try { ForgetPendingTrapperIdentity(pending); }
            finally
            {
                // A late spawn confirmation must not become a live copy after
                // cancelling its surrounding placement.
                if (pending.Object)
                {
                    // In multiplayer the copy is destroyed through Photon so it is removed for
                    // every client, not just locally.
                    if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(pending.Object);
                    else UnityEngine.Object.Destroy(pending.Object);
                }
            }
        }

        /// <summary>
        /// Verifies that both reflected StatsManager fields exist with the expected types before
        /// patching. Any mismatch throws, and InitializeTrapper catches it and disables the role.
        /// The patches cover start, load (prefix plus finalizer), both resets, item removal, and
        /// new item identities.
        /// </summary>
        void InitializeTrapperChargePersistence()
        {
            if (trapperChargeDictionaries == null ||
                trapperChargeDictionaries.FieldType !=
                    typeof(SortedDictionary<string, Dictionary<string, int>>) ||
                trapperChargeIgnoredDictionaries == null ||
                trapperChargeIgnoredDictionaries.FieldType != typeof(List<string>))
                throw new MissingFieldException("Trapper persistent item stats API changed.");
            PatchTrapperCharge(typeof(StatsManager), "Start", null,
                nameof(TrapperChargeStartPostfix));
            PatchTrapperCharge(typeof(StatsManager), "LoadGame",
                nameof(TrapperChargeLoadPrefix), null,
                nameof(TrapperChargeLoadFinalizer));
            PatchTrapperCharge(typeof(StatsManager), "ResetAllStats", null,
                nameof(TrapperChargeResetPostfix));
            PatchTrapperCharge(typeof(StatsManager), "RunStartStats", null,
                nameof(TrapperChargeResetPostfix));
            PatchTrapperCharge(typeof(StatsManager), "ItemRemove",
                nameof(TrapperChargeRemovePrefix), nameof(TrapperChargeRemovePostfix));
            PatchTrapperCharge(typeof(PunManager), "AddingItemLOGIC",
                nameof(TrapperChargeNewIdentityPrefix), nameof(TrapperChargeNewIdentityPostfix));
        }

        /// <summary>
        /// Resolves the target by name and throws when it is missing. Each non-null hook name
        /// becomes a HarmonyMethod on Plugin, and the transpiler slot is always null.
        /// </summary>
        void PatchTrapperCharge(Type type, string methodName, string prefix,
            string postfix, string finalizer = null)
        {
            var method = AccessTools.Method(type, methodName);
            if (method == null) throw new MissingMethodException(type.Name, methodName);
            trapperPatches.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix),
                null, finalizer == null ? null : new HarmonyMethod(typeof(Plugin), finalizer));
        }

        /// <summary>
        /// Only the host or a single-player game gets a store; there it is created if absent, so
        /// false means no StatsManager, a client, or an unreadable field.
        /// </summary>
        bool TryGetTrapperChargeStore(out Dictionary<string, int> charges)
        {
            charges = null;
            var stats = StatsManager.instance;
            if (!stats || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            charges = TrapperChargeStoreFor(stats, true);
            return charges != null;
        }

        /// <summary>
        /// The store is the inner dictionary under TrapperChargeStoreKey in the reflected
        /// SortedDictionary field and compares names ordinally. With create false, an absent store
        /// returns null instead of being added.
        /// </summary>
        static Dictionary<string, int> TrapperChargeStoreFor(StatsManager stats, bool create)
        {
            if (!stats || trapperChargeDictionaries == null) return null;
            var dictionaries = trapperChargeDictionaries.GetValue(stats)
                as SortedDictionary<string, Dictionary<string, int>>;
            if (dictionaries == null) return null;
            if (!dictionaries.TryGetValue(TrapperChargeStoreKey, out var charges) && create)
            {
                charges = new Dictionary<string, int>(StringComparer.Ordinal);
                dictionaries.Add(TrapperChargeStoreKey, charges);
            }
            return charges;
        }

        /// <summary>
        /// Makes sure the host has a store as soon as StatsManager starts.
        /// </summary>
        static void TrapperChargeStartPostfix(StatsManager __instance)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) TrapperChargeStoreFor(__instance, true);
        }

        sealed class TrapperChargeLoadState
        {
            public Dictionary<string, int> Charges;
            public Dictionary<string, int> Before;
        }

        /// <summary>
        /// Runs only when the store key is not in the ignored list and the save file exists, for
        /// example saves/abc/abc.es3 for save name abc. It puts an empty store in place before
        /// loading, so the load fills a fresh dictionary, and it keeps the previous store in the
        /// state for the finalizer.
        /// </summary>
        static void TrapperChargeLoadPrefix(StatsManager __instance, string __0,
            out TrapperChargeLoadState __state)
        {
            __state = null;
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (((trapperChargeIgnoredDictionaries.GetValue(__instance) as List<string>)
                    ?.Contains(TrapperChargeStoreKey) == true) ||
                !File.Exists(Application.persistentDataPath + "/saves/" + __0 + "/" + __0 + ".es3"))
                return;
            var before = TrapperChargeStoreFor(__instance, true);
            if (before == null) return;
            var loaded = new Dictionary<string, int>(StringComparer.Ordinal);
            var dictionaries = (SortedDictionary<string, Dictionary<string, int>>)
                trapperChargeDictionaries.GetValue(__instance);
            __state = new TrapperChargeLoadState { Charges = loaded, Before = before };
            dictionaries[TrapperChargeStoreKey] = loaded;
        }

        /// <summary>
        /// If loading threw while the fresh store is still in place, the pre-load store is put
        /// back. The exception is returned unchanged, so it still propagates to the caller.
        /// </summary>
        static Exception TrapperChargeLoadFinalizer(StatsManager __instance,
            TrapperChargeLoadState __state, Exception __exception)
        {
            if (__exception != null && __state != null && ReferenceEquals(
                    TrapperChargeStoreFor(__instance, false), __state.Charges))
                ((SortedDictionary<string, Dictionary<string, int>>)
                    trapperChargeDictionaries.GetValue(__instance))[TrapperChargeStoreKey] =
                    __state.Before;
            return __exception;
        }

        /// <summary>
        /// Both reset methods end with a new empty store. Any PendingTrap or depletion still
        /// holding the old dictionary then fails its ReferenceEquals checks and is dropped.
        /// </summary>
        static void TrapperChargeResetPostfix(StatsManager __instance)
        {
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (trapperChargeDictionaries.GetValue(__instance) is
                    SortedDictionary<string, Dictionary<string, int>> dictionaries)
                dictionaries[TrapperChargeStoreKey] =
                    new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Snapshot taken by a prefix so the matching postfix can confirm that the same manager,
        /// item dictionary and name were involved.
        /// </summary>
        sealed class TrapperChargeIdentityChange
        {
            public StatsManager Stats;
            public Dictionary<string, int> Items;
            public string Name;
            public int ItemIndex;
        }

        /// <summary>
        /// Records only non-copy names that are present before ItemRemove runs, so the postfix can
        /// tell whether this call actually removed them.
        /// </summary>
        static void TrapperChargeRemovePrefix(StatsManager __instance, string instanceName,
            out TrapperChargeIdentityChange __state)
        {
            __state = null;
            if (!__instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                string.IsNullOrEmpty(instanceName) ||
                TrapperIdentityRules.IsCopy(instanceName) ||
                !__instance.item.ContainsKey(instanceName)) return;
            __state = new TrapperChargeIdentityChange
            {
                Stats = __instance,
                Items = __instance.item,
                Name = instanceName
            };
        }

        /// <summary>
        /// When the same manager and item dictionary no longer hold the name after removal, its
        /// charge entry is dropped, so a later item with that name does not inherit the count.
        /// </summary>
        static void TrapperChargeRemovePostfix(StatsManager __instance, string instanceName,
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
        /// Records only when the name is not yet in the item dictionary; the first argument is the
        /// name and the second is the item index.
        /// </summary>
        static void TrapperChargeNewIdentityPrefix(string __0, int __1,
            out TrapperChargeIdentityChange __state)
        {
            __state = null;
            var stats = StatsManager.instance;
            if (!stats || !SemiFunc.IsMasterClientOrSingleplayer() ||
                string.IsNullOrEmpty(__0) || TrapperIdentityRules.IsCopy(__0) ||
                stats.item.ContainsKey(__0)) return;
            __state = new TrapperChargeIdentityChange
            {
                Stats = stats,
                Items = stats.item,
                Name = __0,
                ItemIndex = __1
            };
        }

        /// <summary>
        /// If the call added exactly this name with exactly this index, any charge entry already
        /// under that name is removed, so the new item starts without a leftover count.
        /// </summary>
        static void TrapperChargeNewIdentityPostfix(string __0, int __1,
            TrapperChargeIdentityChange __state)
        {
            var stats = StatsManager.instance;
            if (__state == null || !stats || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !ReferenceEquals(__state.Stats, stats) ||
                !ReferenceEquals(__state.Items, stats.item) ||
                !string.Equals(__state.Name, __0, StringComparison.Ordinal) ||
                __state.ItemIndex != __1 || !stats.item.TryGetValue(__0, out int identity) ||
                identity != __1) return;
            TrapperChargeStoreFor(stats, false)?.Remove(__0);
        }

        bool TrapperSourceDepletionPending(GameObject obj)
        {
            return obj && trapperSourceDepletions.Any(d => d.Object == obj);
        }

        /// <summary>
        /// Decides whether the carried mine can be removed after its last charge. The host must see
        /// it equipped as an unplaced, unqueued, non-copy mine whose name maps to its item's index.
        /// Names hashing to -1 or sharing a hash with another item key are refused, because slot
        /// records are matched by hash. The slot record must match, no other item may share the
        /// slot, and the local player's inventory spot must hold it. In multiplayer the view must
        /// be owned by this client with a positive id.
        /// </summary>
        bool CanConsumeTrapperSource(ItemEquippable source)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !StatsManager.instance || !PunManager.instance || !source ||
                !source.IsEquipped() || !source.GetComponent<ItemMine>() ||
                TrapperPlaced(source.gameObject) ||
                TrapperSourceDepletionPending(source.gameObject)) return false;
            var attributes = source.GetComponent<ItemAttributes>();
            string name = attributes
                ? trapperInstanceName.GetValue(attributes) as string
                : null;
            if (!attributes || !attributes.item || string.IsNullOrEmpty(name) ||
                TrapperIdentityRules.IsCopy(name)) return false;
            var stats = StatsManager.instance;
            int itemIndex = stats.GetIndexThatHoldsThisItemFromItemDictionary(
                attributes.item.name);
            if (itemIndex < 0 || !stats.item.TryGetValue(name, out int storedIndex) ||
                storedIndex != itemIndex) return false;
            int hash = name.GetHashCode();
            if (hash == -1 || stats.item.Keys.Any(other =>
                    other != name && other.GetHashCode() == hash)) return false;

            var player = source.GetOwnerPlayerAvatar();
            int nativeSlot = (int)bladerInventorySlot.GetValue(source);
            if (!player || nativeSlot < 0 || nativeSlot >= 3 ||
                !BomberSupplyRules.Matches(BomberInventorySlots(stats)[nativeSlot],
                    native.Id(player), hash) ||
                TrapperDepletionSlotHasOtherItem(source, native.Id(player), nativeSlot))
                return false;
            if (player == PlayerAvatar.instance)
            {
                var spot = Inventory.instance
                    ? Inventory.instance.GetSpotByIndex(nativeSlot)
                    : null;
                if (!spot || spot.CurrentItem != source) return false;
            }
            var view = source.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer())
                return PhotonNetwork.InRoom && view && view.ViewID > 0 && view.IsMine;
            return true;
        }

        /// <summary>
        /// Skips duplicates and acts only when the counter is exactly zero. The record captures
        /// stats manager, room, stage, store, item index, player and slot, so the tick can drop it
        /// once any of these change.
        /// </summary>
        void QueueTrapperSourceDepletion(ItemEquippable source, string instanceName)
        {
            if (source && trapperSourceDepletions.Any(d =>
                    d.Source == source && d.Name == instanceName)) return;
            if (!TryGetTrapperChargeStore(out var charges) ||
                TrapperChargeRules.Remaining(charges, instanceName) != 0) return;
            if (!CanConsumeTrapperSource(source))
            {
                Logger.LogWarning(
                    "Trapper depleted mine could not be reserved safely; its zero-use counter is retained.");
                return;
            }
            var attributes = source.GetComponent<ItemAttributes>();
            // The live instance name must still equal the name whose counter reached zero before
            // the removal is queued.
            if (string.IsNullOrEmpty(instanceName) || trapperInstanceName.GetValue(
                    attributes) as string != instanceName)
            {
                Logger.LogWarning(
                    "Trapper depleted mine identity changed; no replacement item was removed.");
                return;
            }
            var player = source.GetOwnerPlayerAvatar();
            var view = source.GetComponent<PhotonView>();
            trapperSourceDepletions.Add(new TrapperSourceDepletion
            {
                Object = source.gameObject,
                Source = source,
                View = view,
                ViewId = view ? view.ViewID : 0,
                Stats = StatsManager.instance,
                Room = native.Room,
                Stage = LevelGenerator.Instance,
                ChargeStore = charges,
                Name = instanceName,
                ItemIndex = StatsManager.instance.item[instanceName],
                PlayerId = native.Id(player),
                Slot = (int)bladerInventorySlot.GetValue(source)
            });
        }

        void ResetTrapperSourceDepletions()
        {
            trapperSourceDepletions.Clear();
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt does not skip entries. An entry is dropped when
        /// the manager, room, stage or store differs from the one it captured. An attempt that
        /// throws is retried, and its warning is logged only when the message changes.
        /// </summary>
        void TickTrapperSourceDepletions()
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            for (int i = trapperSourceDepletions.Count - 1; i >= 0; i--)
            {
                var pending = trapperSourceDepletions[i];
                if (!ReferenceEquals(pending.Stats, StatsManager.instance) || pending.Room != native.Room ||
                    pending.Stage != LevelGenerator.Instance ||
                    !TryGetTrapperChargeStore(out var stores) ||
                    !ReferenceEquals(pending.ChargeStore, stores))
                {
                    trapperSourceDepletions.RemoveAt(i);
                    continue;
                }
                if (Time.timeAsDouble < pending.RetryAt) continue;
                try
                {
                    if (CompleteTrapperSourceDepletion(pending))
                        trapperSourceDepletions.RemoveAt(i);
                }
                catch (Exception exception)
                {
                    string reason = exception.GetBaseException().Message;
                    if (pending.LastError != reason)
                        Logger.LogWarning("Trapper depleted mine cleanup will retry: " + reason);
                    pending.LastError = reason;
                }
                // The next attempt is set after every attempt, whether or not it threw; a failure
                // at time 10.0 is retried no sooner than 10.5.
                pending.RetryAt = Time.timeAsDouble + 0.5;
            }
        }

        /// <summary>
        /// Scans every ItemEquippable, inactive ones included, for another equipped item of the
        /// same player in the same slot.
        /// </summary>
        bool TrapperDepletionSlotHasOtherItem(ItemEquippable source,
            string playerId, int slot)
        {
            foreach (var item in UnityEngine.Object.FindObjectsOfType<
                ItemEquippable>(true))
            {
                if (!item || item == source || !item.IsEquipped() ||
                    (int)bladerInventorySlot.GetValue(item) != slot) continue;
                var player = item.GetOwnerPlayerAvatar();
                if (player && native.Id(player) == playerId) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the slot record only when it still matches the depleted name's hash and no other
        /// item of that player sits in the slot, so a replacement item's record is left alone.
        /// </summary>
        void ClearTrapperDepletionSlot(TrapperSourceDepletion depletion,
            string playerId, int slot)
        {
            if (string.IsNullOrEmpty(playerId) || slot < 0 || slot >= 3) return;
            if (!BomberSupplyRules.Matches(BomberInventorySlots(depletion.Stats)[slot],
                    playerId, depletion.Name.GetHashCode()) ||
                TrapperDepletionSlotHasOtherItem(depletion.Source, playerId, slot))
                return;
            depletion.Stats.PlayerInventoryUpdate(playerId, "", slot, true);
        }

        /// <summary>
        /// An object counts as placed when it is registered, is the pending copy, carries a
        /// recorded placed name, or is a mine whose instance name is a copy identity.
        /// </summary>
        private bool TrapperPlaced(GameObject? obj)
        {
            if (trapperMines.Contains(obj) || (pendingTrap is not null && pendingTrap.Object == obj)) return true;
            var attributes = obj ? obj.GetComponent<ItemAttributes>() : null;
            string? instanceName = attributes
                ? trapperInstanceName.GetValue(attributes) as string : null;
            return instanceName is not null &&
                (trapperPlacedNames.Contains(instanceName) ||
                 (obj.GetComponent<ItemMine>() &&
                  TrapperIdentityRules.IsCopy(instanceName)));
        }

        /// <summary>
        /// Validates every reflected member before patching. Any failure stores trapperError, which
        /// keeps TrapperAllowed false, and removes this Harmony instance's patches so a partial
        /// setup does not stay active while the other roles keep running.
        /// </summary>
        private void InitializeTrapper()
        {
            try
            {
                var playerFields = new[] { trapperCrouch, trapperCrawl, trapperTumble,
                    trapperGrounded, trapperSliding };
                if (playerFields.Any(f => f is null))
                    throw new MissingFieldException("Trapper player state API changed.");
                if (trapperSetState is null || trapperSetActivator is null ||
                    trapperInstanceName is null || trapperMineState is null ||
                    trapperPhysSpawned is null || bladerInventorySlot is null)
                    throw new MissingMethodException("Trapper mine API changed.");
                trapperPatches = new Harmony("Guest-Role.Trapper");
                InitializeTrapperDetectionPatches();
                InitializeTrapperInventoryPatch();
                InitializeTrapperIdentity();
                InitializeTrapperChargePersistence();
                InitializeTrapperLure();
            }
            catch (Exception error)
            {
                trapperError = error.GetBaseException().Message;
                Logger.LogError("Trapper unavailable; other roles retained: " + error);
                try { trapperPatches?.UnpatchSelf(); }
                catch (Exception unpatchError) { Logger.LogError(unpatchError); }
            }
        }

        /// <summary>
        /// Cancels the pending placement and clears carry, avatar and gesture state, so a new
        /// selection never inherits the previous player's placement.
        /// </summary>
        private void SelectTrapper(string? id)
        {
            CancelPendingTrap();
            RestoreTrapperMineCollisions();
            ResetTrapperMineCarry();
            trapperSelected = id;
            trapperAvatar = null;
            trapperRules.Reset();
        }

        private void InitializeTrapperInventoryPatch() =>
            trapperPatches.Patch(
                AccessTools.Method(typeof(ItemEquippable), "RPC_RequestEquip"),
                prefix: new HarmonyMethod(typeof(Plugin),
                    nameof(TrapperInventoryPrefix)));

        /// <summary>
        /// Returning false skips the original equip request, so placed copies and sources queued
        /// for removal cannot be equipped again. Clients, and the host without a plugin or
        /// GameManager, let the request run.
        /// </summary>
        private static bool TrapperInventoryPrefix(ItemEquippable __instance)
        {
            var plugin = Current;
            if (!plugin || !__instance || !GameManager.instance ||
                !SemiFunc.IsMasterClientOrSingleplayer())
                return true;
            var item = __instance.gameObject;
            return !plugin.TrapperPlaced(item) &&
                !plugin.TrapperSourceDepletionPending(item);
        }

        /// <summary>
        /// All conditions must hold: plugin enabled, host and map ready, mod option on, no
        /// initialization error, a selected player, game not paused, host or single player, the
        /// current room, and the player being the usable selected one.
        /// </summary>
        private bool TrapperAllowed(PlayerAvatar? p)
        {
            return enabled && hostReady && mapReady && modEnabled.Value && trapperError is null &&
                   trapperSelected is not null && Time.timeScale > 0f &&
                   SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room &&
                   p && native.Id(p) == trapperSelected && native.CanUse(p);
        }

        /// <summary>
        /// Room changes clear everything, including placed names and registered mines; stage
        /// changes cancel the pending placement but keep the placed records. Depletions are ticked
        /// before the retry gate, so removal keeps working during the two-second backoff. Any
        /// exception resets the gesture, sets the backoff and cancels the pending placement.
        /// </summary>
        private void TickTrapperSafely()
        {
            try
            {
                if (trapperRoom != session)
                {
                    SelectTrapper(null);
                    ResetTrapperSourceDepletions();
                    trapperPlacedNames.Clear();
                    trapperMines.Clear();
                    ResetTrapperSupply();
                    trapperItem = null;
                    trapperRoom = session;
                }
                if (trapperStage != (object?)LevelGenerator.Instance)
                {
                    CancelPendingTrap();
                    ResetTrapperMineCarry();
                    trapperRules.Reset();
                    ResetTrapperSupply();
                    trapperItem = null;
                    trapperStage = LevelGenerator.Instance;
                }
                TickTrapperSourceDepletions();
                if (Time.timeAsDouble < trapperRetryAt) return;
                TickTrapperSupply();
                TickTrapperLures();
                // The selected avatar is looked up by id each tick, so it is null when none is
                // selected, the host is not ready, or that player is absent.
                PlayerAvatar? p = trapperSelected is null || !hostReady ? null
                    : SemiFunc.PlayerGetList().FirstOrDefault(
                        player => player && native.Id(player) == trapperSelected);
                if (!TrapperAllowed(p))
                {
                    CancelPendingTrap();
                    trapperRules.Reset();
                    trapperAvatar = null;
                    return;
                }
                // A different avatar object for the same id restarts the gesture so no partial
                // input carries over.
                if (trapperAvatar != p)
                {
                    trapperRules.Reset();
                    trapperAvatar = p;
                }
                // Completion runs first. While a placement is pending the gesture step is fed
                // false, so a second mine cannot start mid-placement.
                CompletePendingTrap();
                Vector3 position = p!.transform.position;
                Vector3 forward = p.localCamera
                    ? p.localCamera.transform.forward : Vector3.zero;
                // The gesture counts only while grounded and not tumbling, crawling or sliding,
                // with finite position and look vectors, and for the local player only while no
                // menu is open.
                bool allowed = !(bool)trapperTumble.GetValue(p) &&
                    !(bool)trapperCrawl.GetValue(p) &&
                    !(bool)trapperSliding.GetValue(p) &&
                    (bool)trapperGrounded.GetValue(p) &&
                    Finite(position) && Finite(forward) &&
                    (!menuOpen || p != PlayerAvatar.instance);
                if (trapperRules.Step(allowed && pendingTrap is null,
                    (bool)trapperCrouch.GetValue(p),
                    TrapperRules.LookingDown(forward.y), Time.timeAsDouble))
                    SpawnTrapperMine(p);
            }
            catch (Exception error)
            {
                trapperRules.Reset();
                trapperRetryAt = Time.timeAsDouble + 2.0;
                try { CancelPendingTrap(); }
                catch (Exception cleanupError) { Logger.LogError(cleanupError); }
                Logger.LogWarning("Trapper placement failed; stock retained, retry allowed: " + error);
            }
        }

        /// <summary>
        /// Flattens the look direction to the horizontal plane. A short forward ray 0.15 above the
        /// feet fails the spot if anything except a player is within 0.3. A downward ray of length
        /// 3 then starts 0.2 above the vision point, shifted 0.3 ahead of the feet; nearest hits
        /// come first, players and enemies are skipped, and the first other hit must face up with
        /// normal y of at least 0.65 to become the ground.
        /// </summary>
        private bool TrapperGround(PlayerAvatar player, out Vector3 ground, out Quaternion rotation)
        {
            ground = default(Vector3);
            rotation = Quaternion.identity;
            if (!player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) return false;
            Vector3 forward = player.localCamera
                ? player.localCamera.transform.forward
                : player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < .0001f && player.localCamera)
            {
                // Looking straight down leaves almost no horizontal forward, so it is rebuilt from
                // the camera's right axis; right (1,0,0) crossed with up (0,1,0) gives (0,0,1).
                forward = Vector3.Cross(player.localCamera.transform.right, Vector3.up);
                forward.y = 0f;
            }
            if (forward.sqrMagnitude < .0001f)
            {
                forward = player.transform.forward;
                forward.y = 0f;
            }
            if (!Finite(forward) || forward.sqrMagnitude < .0001f) return false;
            forward.Normalize();
            rotation = Quaternion.LookRotation(forward, Vector3.up);
            Vector3 feet = player.transform.position;
            RaycastHit[] front = Physics.RaycastAll(feet + Vector3.up * .15f, forward, .3f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in front)
            {
                var avatar = h.collider.GetComponentInParent<PlayerAvatar>();
                var controller = h.collider.GetComponentInParent<PlayerController>();
                if (!avatar && !controller) return false;
            }
            Vector3 view = player.PlayerVisionTarget.VisionTransform.position + Vector3.up * .2f;
            view.x = feet.x + forward.x * .3f;
            view.z = feet.z + forward.z * .3f;
            foreach (RaycastHit h in Physics.RaycastAll(view, Vector3.down, 3f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                .OrderBy(x => x.distance))
            {
                var avatar = h.collider.GetComponentInParent<PlayerAvatar>();
                var controller = h.collider.GetComponentInParent<PlayerController>();
                var enemy = h.collider.GetComponentInParent<Enemy>();
                if (avatar || controller || enemy) continue;
                if (h.normal.y < .65f) return false;
                ground = h.point;
                return Finite(ground);
            }
            return false;
        }
        /// <summary>
        /// Gathers the player's equipped, unplaced, unqueued mines in slots 0 to 2 whose slot
        /// record matches, whose prefab can be spawned and whose identity is registered. They are
        /// passed with their slot numbers to TrapperStockRules.Leftmost, which picks the source.
        /// </summary>
        private ItemEquippable TrapperInventoryMine(PlayerAvatar player)
        {
            if (!player || !StatsManager.instance) return null;
            Dictionary<string, int>[] slots = BomberInventorySlots(StatsManager.instance);
            string owner = native.Id(player);
            List<KeyValuePair<int, ItemEquippable>> copies =
                new List<KeyValuePair<int, ItemEquippable>>();
            foreach (ItemEquippable candidate in UnityEngine.Object.FindObjectsOfType<ItemEquippable>(true))
            {
                if (!candidate || !candidate.IsEquipped() ||
                    candidate.GetOwnerPlayerAvatar() != player ||
                    TrapperPlaced(candidate.gameObject)) continue;
                int slot = (int)bladerInventorySlot.GetValue(candidate);
                if (slot < 0 || slot >= 3 || !candidate.GetComponent<ItemMine>()) continue;
                ItemAttributes attributes = candidate.GetComponent<ItemAttributes>();
                string instance = attributes
                    ? trapperInstanceName.GetValue(attributes) as string
                    : null;
                if (string.IsNullOrEmpty(instance) || TrapperSourceDepletionPending(candidate.gameObject) ||
                    !BomberSupplyRules.Matches(slots[slot], owner, instance.GetHashCode()) ||
                    !TrapperSpawnableMine(attributes.item) ||
                    !TrapperSourceRegistered(candidate, instance)) continue;
                copies.Add(new KeyValuePair<int, ItemEquippable>(slot, candidate));
            }
            return TrapperStockRules.Leftmost(copies);
        }
        /// <summary>
        /// A source is registered when its name is not a copy identity, its live instance name
        /// equals that name, and the stats item dictionary maps the name to the index of its item
        /// type.
        /// </summary>
        private bool TrapperSourceRegistered(ItemEquippable source, string name)
        {
            if (!source || !StatsManager.instance ||
                string.IsNullOrEmpty(name) || TrapperIdentityRules.IsCopy(name)) return false;
            ItemAttributes attributes = source.GetComponent<ItemAttributes>();
            int index;
            return attributes && attributes.item &&
                (trapperInstanceName.GetValue(attributes) as string) == name &&
                StatsManager.instance.item.TryGetValue(name, out index) &&
                index == StatsManager.instance.GetIndexThatHoldsThisItemFromItemDictionary(
                    attributes.item.name);
        }
    }
}
