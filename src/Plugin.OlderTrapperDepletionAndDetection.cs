/*
 * Handles trapper mines on the host: it cleans up mines whose charges have run out, and it stops
 * mines and traps from reacting to one selected player. When a mine's charge store reports zero
 * uses, QueueTrapperSourceDepletion records the mine's identity. TickTrapperSourceDepletions then
 * calls CompleteTrapperSourceDepletion every half second until the mine's slots are cleared, its
 * registry name is removed, the object is destroyed and the dictionaries are synced. An entry is
 * dropped if the StatsManager, room, level generator or charge store changes. Harmony patches on
 * mine triggers, map traps, stun and chomp-book searches and the player-range query skip the
 * protected player and objects held only by that player. A second patch set gives copied mines
 * their own instance names and handles removal of those names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Captures the depleted mine's identity at queue time. Each captured field is compared
        /// again later, so a new level or a reused object causes the entry to be abandoned instead
        /// of removing the wrong item.
        /// </summary>
        private void QueueTrapperSourceDepletion(ItemEquippable source, string instanceName)
        {
            // Prevents queueing the same source and name twice. The duplicate check only runs when
            // the source still exists.
            if (source && trapperSourceDepletions.Any(d => d.Source == source && d.Name == instanceName)) return;
            // A mine is only queued when the store reports exactly zero remaining. If the store is
            // unavailable, nothing is queued.
            if (!TryGetTrapperChargeStore(out Dictionary<string, int> store) || TrapperChargeRules.Remaining(store, instanceName) != 0) return;
            // If the source cannot be reserved, the zero-use counter is left in place and the item
            // is not removed.
            if (!CanConsumeTrapperSource(source)) { Logger.LogWarning("Trapper depleted mine could not be reserved safely; its zero-use counter is retained."); return; }
            ItemAttributes attributes = source.GetComponent<ItemAttributes>();
            // The name passed in must equal the instance name stored on the item's attributes. An
            // empty name is never queued.
            if (string.IsNullOrEmpty(instanceName) || trapperInstanceName.GetValue(attributes) as string != instanceName) { Logger.LogWarning("Trapper depleted mine identity changed; no replacement item was removed."); return; }
            PlayerAvatar owner = source.GetOwnerPlayerAvatar();
            PhotonView view = source.GetComponent<PhotonView>();
            trapperSourceDepletions.Add(new()
            {
                Object = source.gameObject, Source = source, View = view, ViewId = view ? view.ViewID : 0,
                Stats = StatsManager.instance, Room = native.Room, Stage = LevelGenerator.Instance,
                ChargeStore = store, Name = instanceName, ItemIndex = StatsManager.instance.item[instanceName],
                PlayerId = native.Id(owner), Slot = (int)bladerInventorySlot.GetValue(source)
            });
        }
        /// <summary>
        /// Only empties the queue. Objects, slots and registry entries of pending entries are left
        /// untouched.
        /// </summary>
        private void ResetTrapperSourceDepletions() => trapperSourceDepletions.Clear();
        /// <summary>
        /// Runs the cleanup step for every queued mine, only on the master client or in
        /// singleplayer.
        /// </summary>
        private void TickTrapperSourceDepletions()
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int index = trapperSourceDepletions.Count - 1; index >= 0; index--)
            {
                TrapperSourceDepletion depletion = trapperSourceDepletions[index];
                // Drops the entry if any captured context differs from the current one. For
                // example, after a level reload LevelGenerator.Instance is a new object, so the
                // old entry is discarded without acting.
                if ((object)depletion.Stats != StatsManager.instance || depletion.Room != native.Room || (object)depletion.Stage != LevelGenerator.Instance ||
                    !TryGetTrapperChargeStore(out Dictionary<string, int> store) || depletion.ChargeStore != store) { trapperSourceDepletions.RemoveAt(index); continue; }
                // Entries whose retry time has not been reached are skipped for this tick.
                if (Time.timeAsDouble < depletion.RetryAt) continue;
                // CompleteTrapperSourceDepletion returning true means finished or deliberately
                // abandoned. An exception keeps the entry, and the warning is logged only when the
                // error message differs from the previous one.
                try { if (CompleteTrapperSourceDepletion(depletion)) trapperSourceDepletions.RemoveAt(index); }
                catch (Exception exception) { string message = exception.GetBaseException().Message; if (depletion.LastError != message) Logger.LogWarning("Trapper depleted mine cleanup will retry: " + message); depletion.LastError = message; }
                // Runs after every attempt, so each entry is tried at most once per half second.
                depletion.RetryAt = Time.timeAsDouble + .5;
            }
        }
        /// <summary>
        /// Scans all ItemEquippable objects, including inactive ones. Returns true if a different
        /// equipped item owned by the same player sits in the given slot.
        /// </summary>
        private bool TrapperDepletionSlotHasOtherItem(ItemEquippable source, string playerId, int slot)
        {
            foreach (ItemEquippable item in Object.FindObjectsOfType<ItemEquippable>(true))
                if (item && item != source && item.IsEquipped() && (int)bladerInventorySlot.GetValue(item) == slot)
                {
                    PlayerAvatar player = item.GetOwnerPlayerAvatar(); if (player && native.Id(player) == playerId) return true;
                }
            return false;
        }
        private void ClearTrapperDepletionSlot(TrapperSourceDepletion depletion, string playerId, int slot)
        {
            // Only inventory slots 0 to 2 are handled. A missing player id or an out-of-range slot
            // does nothing.
            if (string.IsNullOrEmpty(playerId) || slot < 0 || slot >= 3) return;
            // Empties the slot only if its entry matches this player and the hash of the depleted
            // name, and no other item of that player now occupies it. This avoids erasing a
            // replacement item.
            if (BomberSupplyRules.Matches(BomberInventorySlots(depletion.Stats)[slot], playerId, depletion.Name.GetHashCode()) && !TrapperDepletionSlotHasOtherItem(depletion.Source, playerId, slot))
                depletion.Stats.PlayerInventoryUpdate(playerId, "", slot, true);
        }
        /// <summary>
        /// Returns true when the work is finished or abandoned, and false when more ticks are
        /// needed. Throws to force a logged retry. The order is: verify identity, clear slots,
        /// remove the registry name, release grabbers, destroy the object, then sync.
        /// </summary>
        private bool CompleteTrapperSourceDepletion(TrapperSourceDepletion depletion)
        {
            ItemEquippable source = depletion.Source; GameObject target = depletion.Object; StatsManager stats = depletion.Stats;
            // Records whether the depleted name is still in the item registry, and at which index.
            bool localRegistryOwned = stats.item.TryGetValue(depletion.Name, out int localRegistryIndex);
            // The name now points at another item index, so it belongs to something else. The
            // entry is dropped without removing anything.
            if (localRegistryOwned && localRegistryIndex != depletion.ItemIndex) { Logger.LogWarning("Trapper depleted mine registry changed; no replacement item was removed."); return true; }
            // The object is gone. If the registry still owns the name and no removal has been
            // confirmed, the entry is abandoned. Otherwise only the final sync step remains.
            if (!target || !source) { if (localRegistryOwned && !depletion.StatsRemoved) return true; depletion.StatsRemoved = true; depletion.Destroyed = true; }
            if (!depletion.Destroyed)
            {
                ItemAttributes attributes = target.GetComponent<ItemAttributes>();
                // The GameObject must still carry the same attributes name and the same
                // ItemEquippable. In multiplayer it must also keep the same PhotonView and view
                // id.
                if (!attributes || trapperInstanceName.GetValue(attributes) as string != depletion.Name || target.GetComponent<ItemEquippable>() != source ||
                    (SemiFunc.IsMultiplayer() && (target.GetComponent<PhotonView>() != depletion.View || depletion.View.ViewID != depletion.ViewId)))
                { Logger.LogWarning("Trapper depleted mine object identity changed; no replacement item was removed."); return true; }
                // Network destruction requires the host to own the view. Throwing here makes the
                // tick retry later.
                if (SemiFunc.IsMultiplayer() && (!PhotonNetwork.InRoom || !depletion.View || !depletion.View.IsMine)) throw new InvalidOperationException("The host does not control the depleted mine's network object.");
                PlayerAvatar owner = source.GetOwnerPlayerAvatar(); int slot = (int)bladerInventorySlot.GetValue(source);
                // Drops the stored supply spot when that spot now holds a different item.
                if (bomberSupplySpot.GetValue(source) is InventorySpot spot && spot && spot.CurrentItem != source) bomberSupplySpot.SetValue(source, null);
                // A confirmed removal with the name present again means the name was reused, so
                // the inventory slots must not be touched.
                bool registryGone = depletion.StatsRemoved && localRegistryOwned;
                // While still equipped, the item-state RPC is sent to all clients for the owner,
                // and then the owner's current slot is cleared.
                if (!registryGone && source.IsEquipped() && owner) { NativeRoleRpc.Send(target, "RPC_UpdateItemState", RpcTarget.All, 0, -1, owner.photonView.ViewID); ClearTrapperDepletionSlot(depletion, native.Id(owner), slot); }
                // Also clears the slot recorded at queue time, in case the mine was moved to
                // another slot since.
                if (!registryGone) ClearTrapperDepletionSlot(depletion, depletion.PlayerId, depletion.Slot);
                if (!depletion.StatsRemoved)
                {
                    // RemovalAttempted ensures ItemRemove runs once per entry unless the failure
                    // path below proves nothing changed.
                    if (localRegistryOwned && !depletion.RemovalAttempted)
                    {
                        // The base item is the text before the first '/'. For example, "A/2" gives
                        // "A". It is used to check the purchase count.
                        string baseItem = depletion.Name.Split('/')[0];
                        bool wasPurchased = stats.itemsPurchased.TryGetValue(baseItem, out int purchased);
                        bool hadBattery = stats.itemStatBattery.TryGetValue(depletion.Name, out int battery);
                        depletion.RemovalAttempted = true;
                        try { stats.ItemRemove(depletion.Name); }
                        catch
                        {
                            // Rechecks the registry after a failed removal. If the index, purchase
                            // count and battery are all unchanged, another attempt is allowed. The
                            // exception is rethrown so the tick logs it and retries.
                            depletion.StatsRemoved = !stats.item.ContainsKey(depletion.Name);
                            if (stats.item.TryGetValue(depletion.Name, out int currentIndex) && currentIndex == depletion.ItemIndex &&
                                stats.itemsPurchased.TryGetValue(baseItem, out int currentPurchased) == wasPurchased && currentPurchased == purchased &&
                                stats.itemStatBattery.TryGetValue(depletion.Name, out int currentBattery) == hadBattery && currentBattery == battery)
                                depletion.RemovalAttempted = false;
                            throw;
                        }
                    }
                    // Confirms removal from the actual dictionary state instead of trusting that
                    // ItemRemove returned normally.
                    depletion.StatsRemoved = !stats.item.ContainsKey(depletion.Name);
                    if (!depletion.StatsRemoved) throw new InvalidOperationException("Native item removal did not finish; the exhausted item remains reserved.");
                }
                PhysGrabObject physics = target.GetComponent<PhysGrabObject>();
                // Forces every current grabber to release the object by its view id with a 0.1
                // delay. A failure for one grabber is logged and does not stop the others.
                if (physics) foreach (PhysGrabber holder in physics.playerGrabbing.ToArray()) if (holder) try { holder.OverrideGrabRelease(depletion.ViewId, .1f); } catch (Exception exception) { Logger.LogWarning("Trapper depleted mine grab release: " + exception.GetBaseException().Message); }
                // A network destroy counts as done once the target reads as destroyed or
                // PhotonView.Find no longer returns the original view. In singleplayer, Destroyed
                // stays false here, and completion is picked up on a later tick when the target
                // reads as null.
                if (SemiFunc.IsMultiplayer()) { PhotonNetwork.Destroy(target); depletion.Destroyed = !target || PhotonView.Find(depletion.ViewId) != depletion.View; if (!depletion.Destroyed) throw new InvalidOperationException("The depleted mine network removal was not accepted."); }
                else Object.Destroy(target);
            }
            // Synchronizes all dictionaries exactly once after removal is confirmed.
            if (depletion.StatsRemoved && !depletion.Synced)
            { if (!PunManager.instance) throw new InvalidOperationException("Native statistics synchronization is not ready."); PunManager.instance.SyncAllDictionaries(); depletion.Synced = true; }
            // The entry finishes only when both destruction and synchronization are done.
            return depletion.Destroyed && depletion.Synced;
        }
        /// <summary>
        /// Throws before patching if any reflected field used by the patches is missing, so no
        /// partial patch set is installed.
        /// </summary>
        private void InitializeTrapperDetectionPatches()
        {
            if (trapperBookTarget == null || trapperPhysEnemy == null || trapperPhysPlayer == null || trapperHeldPhys == null) throw new MissingFieldException("Trapper book target API changed.");
            // The postfix runs at Priority.Last so it can turn a true result from other postfixes
            // back into false.
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMineTrigger), "PassesTriggerChecks"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperTriggerPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(TrapperTriggerPostfix)) { priority = Priority.Last });
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMineTrigger), "TryAcquireTarget"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperAcquirePrefix)));
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMineTrigger), "LockOnTarget"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperLockPrefix)));
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMine), "Start"), postfix: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineStartPostfix)));
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMine), "StateSet"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineActivationPrefix)));
            InitializeTrapperCarryPatches();
            trapperPatches.Patch(AccessTools.Method(typeof(TrapColliderScript), "OnTriggerEnter"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperMapTriggerPrefix)));
            // TrapperSearchHooks wraps the stun and chomp-book search methods with a prefix and
            // finalizer. TrapperSearchPostfix only filters the range query while
            // trapperSearchDepth is nonzero.
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMineStun), "FixedUpdate"), prefix: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Prefix)), finalizer: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Finalizer)));
            trapperPatches.Patch(AccessTools.Method(typeof(ChompBookTrap), "Attack"), prefix: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Prefix)), finalizer: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Finalizer)));
            trapperPatches.Patch(AccessTools.Method(typeof(ChompBookTrap), "FixedUpdate"), prefix: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Prefix)), finalizer: new HarmonyMethod(typeof(TrapperSearchHooks), nameof(TrapperSearchHooks.Finalizer)));
            trapperPatches.Patch(AccessTools.Method(typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange"), postfix: new HarmonyMethod(typeof(Plugin), nameof(TrapperSearchPostfix)));
        }
        /// <summary>
        /// Protection applies only when the mod is enabled and the host is ready, on the master
        /// client or in singleplayer, and while the session still equals the native room. The
        /// player's id must equal trapperSelected, and native.CanUse must accept the player.
        /// </summary>
        private bool TrapperDetectionIgnored(PlayerAvatar player) => enabled && hostReady && modEnabled.Value && trapperSelected != null && native != null &&
            SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && player && native.Id(player) == trapperSelected && native.CanUse(player);
        /// <summary>
        /// Resolves a collider to its player by trying parent components in order: avatar,
        /// collision, pusher, trigger, controller, then tumble. When no parent controller exists,
        /// it searches the children of a parent PlayerAccess. Returns null if none match.
        /// </summary>
        private static PlayerAvatar TrapperColliderPlayer(Component component)
        {
            if (!component) return null;
            PlayerAvatar playerAvatar = component.GetComponentInParent<PlayerAvatar>(); if (playerAvatar) return playerAvatar;
            PlayerAvatarCollision collision = component.GetComponentInParent<PlayerAvatarCollision>(); if (collision && collision.PlayerAvatar) return collision.PlayerAvatar;
            PlayerPhysPusher pusher = component.GetComponentInParent<PlayerPhysPusher>(); if (pusher && pusher.Player) return pusher.Player;
            PlayerTrigger trigger = component.GetComponentInParent<PlayerTrigger>(); if (trigger && trigger.PlayerAvatar) return trigger.PlayerAvatar;
            PlayerController controller = component.GetComponentInParent<PlayerController>(); PlayerAccess access = component.GetComponentInParent<PlayerAccess>();
            if (!controller && access) controller = access.GetComponentInChildren<PlayerController>(); if (controller && controller.playerAvatarScript) return controller.playerAvatarScript;
            PlayerTumble tumble = component.GetComponentInParent<PlayerTumble>(); return tumble ? tumble.playerAvatar : null;
        }
        /// <summary>
        /// Returning false skips the original trigger check, with its result forced to false, so
        /// the mine ignores the protected collider.
        /// </summary>
        private static bool TrapperTriggerPrefix(Collider other, ref bool __result)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.TrapperMineTargetIgnored(other)) return true;
            plugin.LogTrapperMineBlock("collider/held-object");
            __result = false; return false;
        }
        /// <summary>
        /// A held object is ignored only when it is neither an enemy nor a player phys object, is
        /// grabbed, and every grabber is actually holding this object and is protected. A single
        /// unprotected holder makes it a valid target.
        /// </summary>
        private bool TrapperHeldObjectIgnored(PhysGrabObject phys)
        {
            if (!phys || (bool)trapperPhysEnemy.GetValue(phys) || (bool)trapperPhysPlayer.GetValue(phys) || !phys.grabbed || phys.playerGrabbing == null || phys.playerGrabbing.Count == 0) return false;
            foreach (PhysGrabber grabber in phys.playerGrabbing) if (!grabber || !grabber.grabbed || trapperHeldPhys.GetValue(grabber) as PhysGrabObject != phys || !TrapperDetectionIgnored(grabber.playerAvatar)) return false;
            return true;
        }
        /// <summary>
        /// Enemy phys objects are never ignored. A collider that resolves to a player is judged by
        /// that player, and otherwise by who holds its object.
        /// </summary>
        private bool TrapperMineTargetIgnored(Component target)
        {
            if (!target) return false;
            PhysGrabObject phys = target.GetComponentInParent<PhysGrabObject>();
            if (phys && (bool)trapperPhysEnemy.GetValue(phys)) return false;
            PlayerAvatar player = TrapperColliderPlayer(target);
            return player ? TrapperDetectionIgnored(player) : TrapperHeldObjectIgnored(phys);
        }
        /// <summary>
        /// Rechecks after the original and other patches, so a true result for a protected target
        /// becomes false.
        /// </summary>
        private static void TrapperTriggerPostfix(Collider other, ref bool __result)
        {
            if (__result && Current && Current.TrapperMineTargetIgnored(other)) __result = false;
        }
        /// <summary>
        /// Skips target acquisition entirely for protected colliders.
        /// </summary>
        private static bool TrapperAcquirePrefix(Collider __0) => !Current || !Current.TrapperMineTargetIgnored(__0);
        /// <summary>
        /// Parameters are taken by position. The player comes from the avatar argument first, then
        /// the controller, then the phys object's colliders. Enemy phys objects always proceed.
        /// </summary>
        private static bool TrapperLockPrefix(PhysGrabObject __1, PlayerAvatar __2, PlayerController __3)
        {
            Plugin plugin = Current; if (!plugin || __1 && (bool)trapperPhysEnemy.GetValue(__1)) return true;
            PlayerAvatar player = __2 ? __2 : __3 ? __3.playerAvatarScript : TrapperColliderPlayer(__1);
            bool ignored = player ? plugin.TrapperDetectionIgnored(player) : plugin.TrapperHeldObjectIgnored(__1);
            if (ignored) plugin.LogTrapperMineBlock("final-target");
            return !ignored;
        }
        /// <summary>
        /// Rate-limits block messages to one per five seconds of unscaled time.
        /// </summary>
        private void LogTrapperMineBlock(string route)
        {
            if (Time.unscaledTimeAsDouble < trapperNextBlockLog) return;
            trapperNextBlockLog = Time.unscaledTimeAsDouble + 5;
            Logger.LogInfo("[Trapper detection] Ignored protected " + route + " target.");
        }
        /// <summary>
        /// Only logs diagnostics and never changes the state change. It logs when an idle mine
        /// moves to Throw or Triggered within 8 units of the selected player.
        /// </summary>
        private static void TrapperMineActivationPrefix(ItemMine __instance, ItemMine.States __0)
        {
            Plugin plugin = Current;
            if (!plugin || !__instance || plugin.trapperSelected == null || !plugin.hostReady || !SemiFunc.IsMasterClientOrSingleplayer() || (__0 != ItemMine.States.Throw && __0 != ItemMine.States.Triggered)) return;
            try
            {
                if ((ItemMine.States)trapperMineState.GetValue(__instance) != ItemMine.States.Idle) return;
                PlayerAvatar selected = SemiFunc.PlayerGetList().FirstOrDefault(a => a && plugin.native.Id(a) == plugin.trapperSelected);
                if (!selected || Vector3.Distance(selected.transform.position, __instance.transform.position) > 8) return;
                PhysGrabObject mineObject = __instance.GetComponent<PhysGrabObject>();
                string origin = "motion-or-other";
                // If several trigger flags are set, the last one in this list becomes the reported
                // origin.
                foreach (string name in new[] { "wasTriggeredByPlayer", "wasTriggeredByEnemy", "wasTriggeredByRigidBody" })
                    if (AccessTools.Field(typeof(ItemMine), name)?.GetValue(__instance) is bool flag && flag) origin = name;
                PlayerAvatar triggeredPlayer = AccessTools.Field(typeof(ItemMine), "triggeredPlayerAvatar")?.GetValue(__instance) as PlayerAvatar;
                PhysGrabObject triggeredObject = AccessTools.Field(typeof(ItemMine), "triggeredPhysGrabObject")?.GetValue(__instance) as PhysGrabObject;
                plugin.Logger.LogInfo("[Trapper detection] Nearby mine activated: origin=" + origin + ", mine=" + __instance.name + ", view=" + (__instance.GetComponent<PhotonView>()?.ViewID.ToString() ?? "none") + ", abilityCopy=" + plugin.TrapperPlaced(__instance.gameObject) + ", protectedPlayer=" + plugin.TrapperDetectionIgnored(triggeredPlayer) + ", protectedHeldObject=" + plugin.TrapperHeldObjectIgnored(triggeredObject) + ", mineHeldByTrapper=" + plugin.TrapperHeldObjectIgnored(mineObject) + ", mineHolderCount=" + (mineObject && mineObject.playerGrabbing != null ? mineObject.playerGrabbing.Count.ToString() : "0") + ", target=" + (triggeredObject ? triggeredObject.name : "none") + ", speed=" + (mineObject && mineObject.rb ? mineObject.rb.linearVelocity.magnitude.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "unknown"));
            }
            catch (Exception exception) { plugin.Logger.LogDebug("Trapper activation diagnostic unavailable: " + exception.GetBaseException().Message); }
        }
        /// <summary>
        /// Map traps skip OnTriggerEnter for a protected player. A collider without a player is
        /// never protected.
        /// </summary>
        private static bool TrapperMapTriggerPrefix(Collider other) => !Current || !Current.TrapperDetectionIgnored(TrapperColliderPlayer(other));
        /// <summary>
        /// Removes protected players from the range query result, but only inside a wrapped search.
        /// </summary>
        private static void TrapperSearchPostfix(ref List<PlayerAvatar> __result)
        {
            Plugin plugin = Current; if (!plugin || plugin.trapperSearchDepth == 0 || __result == null) return;
            __result = __result.Where(player => !plugin.TrapperDetectionIgnored(player)).ToList();
        }
        /// <summary>
        /// Throws before patching if the taken-names field is missing. The fetch-name prefix runs
        /// first so it can take over naming for the pending trap.
        /// </summary>
        private void InitializeTrapperIdentity()
        {
            if (bladerTakenNames == null) throw new MissingFieldException("Trapper item registry API changed.");
            trapperPatches.Patch(AccessTools.Method(typeof(StatsManager), "ItemFetchName"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperFetchNamePrefix)) { priority = Priority.First });
            trapperPatches.Patch(AccessTools.Method(typeof(StatsManager), "ItemRemove"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperRemovePrefix)));
        }
        /// <summary>
        /// For the pending trap object, the native ItemFetchName is always skipped. Its identity
        /// comes from EnsureTrapperIdentity, and failures are only logged.
        /// </summary>
        private static bool TrapperFetchNamePrefix(StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
        {
            Plugin plugin = Current; if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !itemAttributes || plugin.pendingTrap == null || plugin.pendingTrap.Object != itemAttributes.gameObject) return true;
            try { plugin.EnsureTrapperIdentity(plugin.pendingTrap); }
            catch (Exception exception) { plugin.Logger.LogWarning("Trapper copy identity will retry: " + exception.GetBaseException().Message); }
            return false;
        }
        /// <summary>
        /// Returns true once the object's stored name equals pending.Name and the registry maps
        /// that name to the item's index. Returns false while prerequisites are missing, the object
        /// already has another name, or the retry delay has not passed.
        /// </summary>
        private bool EnsureTrapperIdentity(PendingTrap pending)
        {
            if (pending == null || !pending.Object || !StatsManager.instance || !PunManager.instance) return false;
            ItemAttributes attributes = pending.Object.GetComponent<ItemAttributes>(); PhotonView view = pending.Object.GetComponent<PhotonView>();
            if (!attributes || !attributes.item || !view || (SemiFunc.IsMultiplayer() && view.ViewID <= 0)) return false;
            StatsManager stats = StatsManager.instance;
            string storedName = trapperInstanceName.GetValue(attributes) as string; string itemName = attributes.item.name;
            // A missing item type index cannot be fixed by retrying, so it throws.
            int itemIndex = stats.GetIndexThatHoldsThisItemFromItemDictionary(itemName); if (itemIndex < 0) throw new InvalidOperationException("Trapper mine item index missing.");
            if (pending.Name != null && storedName == pending.Name && stats.item.TryGetValue(pending.Name, out int publishedIndex) && publishedIndex == itemIndex) return true;
            // An object that already carries a different name keeps it and is never renamed.
            if (!string.IsNullOrEmpty(storedName) && storedName != pending.Name) return false;
            // Publishing attempts are spaced at least half a second apart.
            if (Time.timeAsDouble < pending.IdentityRetryAt) return false; pending.IdentityRetryAt = Time.timeAsDouble + .5;
            // The copy name is allocated once and reused on every retry, so repeated attempts
            // cannot create several names.
            if (pending.Name == null) pending.Name = TrapperIdentityRules.Allocate(itemName, stats.item);
            // An unpublished name is added with the view id. An existing name with the same index
            // is only reapplied to the object. Any other index throws.
            if (!stats.item.TryGetValue(pending.Name, out publishedIndex)) PunManager.instance.AddingItem(pending.Name, itemIndex, view.ViewID, attributes);
            else if (publishedIndex == itemIndex) PunManager.instance.SetItemName(pending.Name, attributes, view.ViewID);
            else throw new InvalidOperationException("Trapper private identity has an unexpected item index.");
            // Confirms the outcome by reading both the object's stored name and the registry.
            return trapperInstanceName.GetValue(attributes) as string == pending.Name && stats.item.TryGetValue(pending.Name, out publishedIndex) && publishedIndex == itemIndex;
        }
        private void ForgetPendingTrapperIdentity(PendingTrap pending)
        {
            // Only copy names are cleaned up. Other names and a missing StatsManager are left
            // alone.
            if (pending == null || !TrapperIdentityRules.IsCopy(pending.Name) || !StatsManager.instance) return;
            StatsManager stats = StatsManager.instance;
            BladerPersistenceRules.Remove(stats.item, stats.itemStatBattery, (List<string>)bladerTakenNames.GetValue(stats), pending.Name);
        }
        /// <summary>
        /// For copy names on the host, this cleanup replaces the native ItemRemove. That includes
        /// the ItemRemove call made while completing a depletion.
        /// </summary>
        private static bool TrapperRemovePrefix(StatsManager __instance, string instanceName)
        {
            if (!Current || !SemiFunc.IsMasterClientOrSingleplayer() || !TrapperIdentityRules.IsCopy(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
    }
}
