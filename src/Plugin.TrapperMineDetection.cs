/*
 * Host-side handling for one selected player, here called the trapper, and for the mines tied to
 * that role. Harmony patches on mine triggers, target acquisition, lock-on, map traps and player
 * range searches drop the selected player, objects held only by protected players, and every
 * player near a mine registered as a lure. Mines placed as copies get their own registry name
 * through the item-naming patch, and the native removal and reset paths clear those names again.
 * CompleteTrapperSourceDepletion is a resumable step: flags on the depletion record mark finished
 * work, so a caller can repeat it after a throw until it returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true when nothing more should be tried, either because the target's identity
        /// changed or because the object is gone and statistics are synced. It throws when a step
        /// cannot finish, so the next call resumes from the recorded flags.
        /// </summary>
        private bool CompleteTrapperSourceDepletion(Plugin.TrapperSourceDepletion depletion)
        {
            ItemEquippable source = depletion.Source;
            GameObject obj = depletion.Object;
            StatsManager stats = depletion.Stats;
            // If the name now maps to a different item index, the name belongs to another item.
            // Returning true ends retries without removing that item.
            bool exists = stats.item.TryGetValue(depletion.Name, out int current);
            if (exists && current != depletion.ItemIndex)
            {
                Logger.LogWarning("Trapper depleted mine registry changed; no replacement item was removed.");
                return true;
            }
            // When the object or its equippable is gone and the stats entry is still present but
            // was never removed here, the step gives up. Otherwise both removal and destruction
            // count as done and only the sync remains.
            if (!obj || !source)
            {
                if (exists && !depletion.StatsRemoved) return true;
                depletion.StatsRemoved = true;
                depletion.Destroyed = true;
            }
            if (!depletion.Destroyed)
            {
                ItemAttributes attributes = obj.GetComponent<ItemAttributes>();
                // The object must still carry the recorded instance name and the same equippable.
                // In multiplayer it must also have the same PhotonView and view ID. A mismatch
                // means another item took its place, so nothing is removed.
                if (!attributes || trapperInstanceName.GetValue(attributes) as string != depletion.Name ||
                    obj.GetComponent<ItemEquippable>() != source || (SemiFunc.IsMultiplayer() &&
                    (obj.GetComponent<PhotonView>() != depletion.View || depletion.View.ViewID != depletion.ViewId)))
                {
                    Logger.LogWarning("Trapper depleted mine object identity changed; no replacement item was removed.");
                    return true;
                }
                if (SemiFunc.IsMultiplayer())
                {
                    // Only the controller of the view can destroy it through
                    // PhotonNetwork.Destroy. Throwing here leaves every flag unset, so the whole
                    // step runs again on the next call.
                    if (!PhotonNetwork.InRoom || !depletion.View || !depletion.View.IsMine)
                    {
                        throw new InvalidOperationException("The host does not control the depleted mine's network object.");
                    }
                }
                PlayerAvatar owner = source.GetOwnerPlayerAvatar();
                int slot = (int)bladerInventorySlot.GetValue(source);
                InventorySpot supplySpot = bomberSupplySpot.GetValue(source) as InventorySpot;
                // A supply-spot reference is dropped once that spot holds a different item, so the
                // source no longer points at it.
                if (supplySpot && supplySpot.CurrentItem != source) bomberSupplySpot.SetValue(source, null);
                // This stays true when statistics were already removed yet the name is registered
                // again with the same index. In that case neither inventory slot is cleared again.
                bool removedMineOnly = depletion.StatsRemoved && exists;
                if (!removedMineOnly && source.IsEquipped() && owner)
                {
                    // The native item-state RPC goes to all clients with the owner's view ID. The
                    // owner's current slot is cleared only after that.
                    NativeRoleRpc.Send(obj, "RPC_UpdateItemState", RpcTarget.All,
                        0, -1, owner.photonView.ViewID);
                    ClearTrapperDepletionSlot(depletion, native.Id(owner), slot);
                }
                // The slot recorded at depletion time is cleared as well. It can differ from the
                // owner's current slot when the item moved or the owner is gone.
                if (!removedMineOnly) ClearTrapperDepletionSlot(depletion, depletion.PlayerId, depletion.Slot);
                if (!depletion.StatsRemoved)
                {
                    // RemovalAttempted keeps ItemRemove from running twice. Purchases are looked
                    // up by the text before the first '/', so a name such as "A/2" checks key "A".
                    // Together with the battery value, this snapshot lets a failure be told apart
                    // from a partial removal.
                    if (exists && !depletion.RemovalAttempted)
                    {
                        string basic = depletion.Name.Split('/')[0];
                        bool hadPurchases = stats.itemsPurchased.TryGetValue(basic, out int originalPurchases);
                        bool hadBattery = stats.itemStatBattery.TryGetValue(depletion.Name, out int originalBattery);
                        depletion.RemovalAttempted = true;
                        // For copy names, the ItemRemove prefix below takes over and skips the
                        // native removal.
                        try { stats.ItemRemove(depletion.Name); }
                        catch
                        {
                            // After a throw, the code records whether the entry is gone.
                            // RemovalAttempted is reset only when the registry, purchases and
                            // battery all match the snapshot, meaning nothing changed and a retry
                            // may call ItemRemove again. A partial change keeps the flag set, so
                            // removal is not repeated.
                            depletion.StatsRemoved = !stats.item.ContainsKey(depletion.Name);
                            if (stats.item.TryGetValue(depletion.Name, out int currentIndex) &&
                                currentIndex == depletion.ItemIndex &&
                                stats.itemsPurchased.TryGetValue(basic, out int currentPurchases) == hadPurchases &&
                                currentPurchases == originalPurchases &&
                                stats.itemStatBattery.TryGetValue(depletion.Name, out int currentBattery) == hadBattery &&
                                currentBattery == originalBattery)
                            {
                                depletion.RemovalAttempted = false;
                            }
                            throw;
                        }
                    }
                    // Success is judged only by the name's absence from the registry. If the name
                    // is still there, the step throws and the item stays reserved.
                    depletion.StatsRemoved = !stats.item.ContainsKey(depletion.Name);
                    if (!depletion.StatsRemoved) throw new InvalidOperationException("Native item removal did not finish; the exhausted item remains reserved.");
                }

                PhysGrabObject physical = obj.GetComponent<PhysGrabObject>();
                if (physical)
                {
                    // The loop walks a snapshot of the grabber list, so releases that change the
                    // list cannot break it. A failing release is logged and the remaining grabbers
                    // are still released.
                    foreach (PhysGrabber grabber in physical.playerGrabbing.ToArray())
                    {
                        if (!grabber) continue;
                        try { grabber.OverrideGrabRelease(depletion.ViewId, 0.1f); }
                        catch (Exception e) { Logger.LogWarning("Trapper depleted mine grab release: " + e.GetBaseException().Message); }
                    }
                }
                if (SemiFunc.IsMultiplayer())
                {
                    PhotonNetwork.Destroy(obj);
                    // Destruction counts as accepted when the object reference is dead or the view
                    // ID no longer resolves to the recorded view.
                    depletion.Destroyed = !obj || PhotonView.Find(depletion.ViewId) != depletion.View;
                    if (!depletion.Destroyed)
                    {
                        throw new InvalidOperationException("The depleted mine network removal was not accepted.");
                    }
                }
                else UnityEngine.Object.Destroy(obj);
            }
            // The dictionary sync runs once after statistics are removed. Synced keeps later calls
            // from syncing again.
            if (depletion.StatsRemoved && !depletion.Synced)
            {
                if (!PunManager.instance) throw new InvalidOperationException("Native statistics synchronization is not ready.");
                PunManager.instance.SyncAllDictionaries();
                depletion.Synced = true;
            }
            return depletion.Destroyed && depletion.Synced;
        }
        /// <summary>
        /// The reflected members are checked before any patch is applied, so a changed game API
        /// throws instead of leaving a partial patch set. The trigger-check postfix runs at
        /// Priority.Last and can still turn a true result from other postfixes into false. The
        /// range-search postfix filters only while trapperSearchDepth is non-zero. The
        /// prefix/finalizer pairs wrap the stun and chomp-book methods, and a Harmony finalizer
        /// runs even when the wrapped method throws.
        /// </summary>
        private void InitializeTrapperDetectionPatches()
        {
            if (trapperBookTarget == null || trapperPhysEnemy == null || trapperPhysPlayer == null || trapperHeldPhys == null)
                throw new MissingFieldException("Trapper book target API changed.");
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMineTrigger), "PassesTriggerChecks"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperTriggerPrefix"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperTriggerPostfix") { priority = Priority.Last });
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMineTrigger), "TryAcquireTarget"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperAcquirePrefix"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMineTrigger), "LockOnTarget"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperLockPrefix"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMine), "Start"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperMineStartPostfix"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMine), "StateSet"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperMineActivationPrefix"));
            InitializeTrapperCarryPatches();
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(TrapColliderScript), "OnTriggerEnter"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperMapTriggerPrefix"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ItemMineStun), "FixedUpdate"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Prefix"),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Finalizer"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ChompBookTrap), "Attack"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Prefix"),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Finalizer"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(ChompBookTrap), "FixedUpdate"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Prefix"),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(TrapperSearchHooks), "Finalizer"));
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperSearchPostfix"));
        }
        /// <summary>
        /// Each condition must hold: plugin active, host ready, config on, a player selected,
        /// running as master or singleplayer, the session matching the native room, and the player
        /// being the selected, usable one. Any false condition leaves the player exposed as normal.
        /// </summary>
        private bool TrapperDetectionIgnored(PlayerAvatar player)
        {
            return enabled && hostReady && modEnabled.Value && trapperSelected != null &&
                native != null && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room &&
                player && native.Id(player) == trapperSelected && native.CanUse(player);
        }
        /// <summary>
        /// A mine found among the lures protects every player from that mine, not just the selected
        /// one. A null mine is never protected.
        /// </summary>
        private bool TrapperMineTeamProtection(ItemMine mine)
        {
            return enabled && hostReady && modEnabled.Value && native != null && mine && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && trapperLures.ContainsKey(mine);
        }
        private bool TrapperMinePlayerIgnored(PlayerAvatar player, ItemMine mine)
        {
            return player && (TrapperMineTeamProtection(mine) || TrapperDetectionIgnored(player));
        }
        /// <summary>
        /// Player components are searched upward in a fixed order, and the first one with a linked
        /// avatar wins. PlayerAccess is a fallback that searches downward for a controller. The
        /// method returns null for colliders that belong to no player.
        /// </summary>
        internal static PlayerAvatar TrapperColliderPlayer(Component component)
        {
            if (!component) return null;
            PlayerAvatar avatar = component.GetComponentInParent<PlayerAvatar>();
            if (avatar) return avatar;
            PlayerAvatarCollision collision = component.GetComponentInParent<PlayerAvatarCollision>();
            if (collision && collision.PlayerAvatar) return collision.PlayerAvatar;
            PlayerPhysPusher push = component.GetComponentInParent<PlayerPhysPusher>();
            if (push && push.Player) return push.Player;
            PlayerTrigger trigger = component.GetComponentInParent<PlayerTrigger>();
            if (trigger && trigger.PlayerAvatar) return trigger.PlayerAvatar;
            PlayerController controller = component.GetComponentInParent<PlayerController>();
            PlayerAccess access = component.GetComponentInParent<PlayerAccess>();
            if (!controller && access) controller = access.GetComponentInChildren<PlayerController>();
            if (controller && controller.playerAvatarScript) return controller.playerAvatarScript;
            PlayerTumble tumble = component.GetComponentInParent<PlayerTumble>();
            return tumble ? tumble.playerAvatar : null;
        }
        /// <summary>
        /// Returning false skips the native check with a false result, so the collider never passes
        /// the mine's trigger test.
        /// </summary>
        private static bool TrapperTriggerPrefix(ItemMineTrigger __instance, Collider other, ref bool __result)
        {
            Plugin p = Current;
            if (!p || !p.TrapperMineTargetIgnored(other, __instance ? __instance.GetComponentInParent<ItemMine>() : null)) return true;
            p.LogTrapperMineBlock("collider/held-object");
            __result = false;
            return false;
        }
        /// <summary>
        /// A grabbed object counts as protected only when every grabber is valid, actively holds
        /// exactly this object, and is itself ignored for this mine. For example, with two grabbers
        /// where one is unprotected, the result is false. Enemy or player objects, ungrabbed
        /// objects and empty grabber lists also give false.
        /// </summary>
        private bool TrapperHeldObjectIgnored(PhysGrabObject phys, ItemMine mine = null)
        {
            if (!phys || (bool)trapperPhysEnemy.GetValue(phys) || (bool)trapperPhysPlayer.GetValue(phys) ||
                !phys.grabbed || phys.playerGrabbing == null || phys.playerGrabbing.Count == 0) return false;
            foreach (PhysGrabber grabber in phys.playerGrabbing)
            {
                if (!grabber || !grabber.grabbed || trapperHeldPhys.GetValue(grabber) as PhysGrabObject != phys ||
                    !TrapperMinePlayerIgnored(grabber.playerAvatar, mine)) return false;
            }
            return true;
        }
        /// <summary>
        /// Enemy physics objects are never ignored. A collider that resolves to a player is judged
        /// by that player. Anything else falls back to the held-object rule.
        /// </summary>
        private bool TrapperMineTargetIgnored(Component target, ItemMine mine = null)
        {
            if (!target) return false;
            PhysGrabObject phys = target.GetComponentInParent<PhysGrabObject>();
            if (phys && (bool)trapperPhysEnemy.GetValue(phys)) return false;
            PlayerAvatar colliderPlayer = TrapperColliderPlayer(target);
            if (colliderPlayer) return TrapperMinePlayerIgnored(colliderPlayer, mine);
            return TrapperHeldObjectIgnored(phys, mine);
        }
        /// <summary>
        /// Any true result is checked again, including one set by the original or by other patches,
        /// and turned into false for protected targets.
        /// </summary>
        private static void TrapperTriggerPostfix(ItemMineTrigger __instance, Collider other, ref bool __result)
        {
            if (__result && Current && Current.TrapperMineTargetIgnored(other, __instance ? __instance.GetComponentInParent<ItemMine>() : null)) __result = false;
        }
        /// <summary>
        /// __0 is the collider under consideration. Returning false skips target acquisition for
        /// protected targets.
        /// </summary>
        private static bool TrapperAcquirePrefix(ItemMineTrigger __instance, Collider __0)
        {
            return !Current || !Current.TrapperMineTargetIgnored(__0, __instance ? __instance.GetComponentInParent<ItemMine>() : null);
        }
        /// <summary>
        /// __1 to __3 are the positional physics object, avatar and controller. The player is taken
        /// from the avatar first, then the controller, then the object's hierarchy. Enemy objects
        /// always proceed.
        /// </summary>
        private static bool TrapperLockPrefix(
            ItemMineTrigger __instance, PhysGrabObject __1, PlayerAvatar __2, PlayerController __3)
        {
            Plugin p = Current;
            if (!p || __1 && (bool)trapperPhysEnemy.GetValue(__1)) return true;
            // Without a resolvable player, the decision falls back to whether the object is held
            // only by protected players.
            PlayerAvatar player = __2 ? __2 : __3 ? __3.playerAvatarScript : TrapperColliderPlayer(__1);
            ItemMine mine = __instance ? __instance.GetComponentInParent<ItemMine>() : null;
            bool ignored = player
                ? p.TrapperMinePlayerIgnored(player, mine)
                : p.TrapperHeldObjectIgnored(__1, mine);
            if (ignored) p.LogTrapperMineBlock("final-target");
            return !ignored;
        }
        /// <summary>
        /// Block messages are throttled to one per five seconds of unscaled time, so per-frame
        /// trigger checks cannot flood the log.
        /// </summary>
        private void LogTrapperMineBlock(string route)
        {
            if (Time.unscaledTimeAsDouble < trapperNextBlockLog) return;
            trapperNextBlockLog = Time.unscaledTimeAsDouble + 5d;
            Logger.LogInfo("[Trapper detection] Ignored protected " + route + " target.");
        }
        /// <summary>
        /// This prefix only logs and always lets the state change proceed. It reports armed mines
        /// within 8 units of the selected player that move to Triggering or Triggered. Reflection
        /// failures are logged at debug level.
        /// </summary>
        private static void TrapperMineActivationPrefix(ItemMine __instance, ItemMine.States __0)
        {
            Plugin p = Current;
            if (!p || !__instance || p.trapperSelected == null || !p.hostReady || !SemiFunc.IsMasterClientOrSingleplayer() ||
                __0 != ItemMine.States.Triggering && __0 != ItemMine.States.Triggered) return;
            try
            {
            // Only transitions out of Armed are reported, so repeated state sets on an already
            // triggered mine stay quiet.
            if ((ItemMine.States)trapperMineState.GetValue(__instance) != ItemMine.States.Armed) return;
            PlayerAvatar selected = SemiFunc.PlayerGetList().FirstOrDefault(a => a && p.native.Id(a) == p.trapperSelected);
            if (!selected || Vector3.Distance(selected.transform.position, __instance.transform.position) > 8f) return;

            PhysGrabObject mine = __instance.GetComponent<PhysGrabObject>();
            string origin = "motion-or-other";
            // Each set flag overwrites origin, so when several are true the last one in this list
            // is reported.
            foreach (string flag in new[] { "wasTriggeredByPlayer", "wasTriggeredByEnemy", "wasTriggeredByRigidBody" })
            {
                object value = HarmonyLib.AccessTools.Field(typeof(ItemMine), flag)?.GetValue(__instance);
                if (value is bool && (bool)value) origin = flag;
            }
            PlayerAvatar triggeredAvatar = HarmonyLib.AccessTools.Field(typeof(ItemMine), "triggeredPlayerAvatar")
                ?.GetValue(__instance) as PlayerAvatar;
            PhysGrabObject triggeredPhys = HarmonyLib.AccessTools.Field(typeof(ItemMine), "triggeredPhysGrabObject")
                ?.GetValue(__instance) as PhysGrabObject;
            p.Logger.LogInfo("[Trapper detection] Nearby mine activated: origin=" + origin + ", mine=" + __instance.name +
                ", view=" + (__instance.GetComponent<PhotonView>()?.ViewID.ToString() ?? "none") +
                ", abilityCopy=" + p.TrapperPlaced(__instance.gameObject) +
                ", protectedPlayer=" + p.TrapperDetectionIgnored(triggeredAvatar) +
                ", protectedHeldObject=" + p.TrapperHeldObjectIgnored(triggeredPhys) +
                ", mineHeldByTrapper=" + p.TrapperHeldObjectIgnored(mine) +
                ", mineHolderCount=" + (mine && mine.playerGrabbing != null ? mine.playerGrabbing.Count.ToString() : "0") +
                ", target=" + (triggeredPhys ? triggeredPhys.name : "none") +
                ", speed=" + (mine && mine.rb ? mine.rb.linearVelocity.magnitude.ToString("F2", CultureInfo.InvariantCulture) : "unknown"));
            }
            catch (Exception e) { p.Logger.LogDebug("Trapper activation diagnostic unavailable: " + e.GetBaseException().Message); }
        }
        /// <summary>
        /// Returning false skips the map trap's trigger handling for the protected player.
        /// Non-player colliders resolve to null and proceed.
        /// </summary>
        private static bool TrapperMapTriggerPrefix(Collider other)
        {
            return !Current || !Current.TrapperDetectionIgnored(TrapperColliderPlayer(other));
        }
        /// <summary>
        /// The result is replaced with a filtered copy. The innermost mine on the stack decides
        /// lure protection, and a null mine applies only the selected-player rule.
        /// </summary>
        private static void TrapperSearchPostfix(ref List<PlayerAvatar> __result)
        {
            Plugin p = Current;
            if (!p || p.trapperSearchDepth == 0 || __result == null) return;
            ItemMine mine = p.trapperSearchMines.Count > 0 ? p.trapperSearchMines.Peek() : null;
            __result = __result.Where(player => !p.TrapperMinePlayerIgnored(player, mine)).ToList();
        }
        #region Trapper stable item identity
        /// <summary>
        /// The name-fetch prefix runs at Priority.First so it can claim the pending trap before
        /// other prefixes. Cleanup runs after both end-of-scene reset and game load.
        /// </summary>
        private void InitializeTrapperIdentity()
        {
            if (bladerTakenNames == null)
                throw new MissingFieldException("Trapper item registry API changed.");
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(StatsManager), "ItemFetchName"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperFetchNamePrefix")
                { priority = Priority.First });
            trapperPatches.Patch(
                HarmonyLib.AccessTools.Method(typeof(StatsManager), "ItemRemove"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperRemovePrefix"));
            foreach (string cleanup in new[] { "StuffNeedingResetAtTheEndOfAScene", "LoadGame" })
                trapperPatches.Patch(
                    HarmonyLib.AccessTools.Method(typeof(StatsManager), cleanup),
                    postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperCopyCleanupPostfix"));
        }
        /// <summary>
        /// For any other item, copy names are first reserved in the taken-name list and the native
        /// naming runs. For the pending trap, identity is assigned here and the native method is
        /// skipped even when assignment fails. A failure is logged and the assignment is retried
        /// later.
        /// </summary>
        private static bool TrapperFetchNamePrefix(
            StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
        {
            Plugin p = Current;
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || !itemAttributes) return true;
            if (p.pendingTrap == null || p.pendingTrap.Object != itemAttributes.gameObject)
            {
                TrapperIdentityRules.ReserveCopies(
                    __instance.item, (List<string>)bladerTakenNames.GetValue(__instance));
                return true;
            }
            try { p.EnsureTrapperIdentity(p.pendingTrap); }
            catch (Exception e) { p.Logger.LogWarning("Trapper copy identity will retry: " + e.GetBaseException().Message); }
            return false;
        }
        /// <summary>
        /// Copy names are cleared from the item and battery maps, the taken-name list and the
        /// charge store. The count is logged only when something was removed.
        /// </summary>
        private static void TrapperCopyCleanupPostfix(StatsManager __instance)
        {
            if (!Current || !__instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            int removed = TrapperIdentityRules.ClearCopyRecords(
                __instance.item, __instance.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(__instance),
                TrapperChargeStoreFor(__instance, false));
            if (removed > 0) Current.Logger.LogInfo(
                "Trapper removed " + removed +
                " temporary copy identities before next-stage restoration; purchased mine counts retained.");
        }
        /// <summary>
        /// Returns true only when the object's instance name equals the pending name and the
        /// registry maps that name to the prefab's index. It returns false while managers are
        /// missing or, in multiplayer, before a view ID is assigned. A foreign name on the object
        /// also gives false.
        /// </summary>
        private bool EnsureTrapperIdentity(Plugin.PendingTrap pending)
        {
            if (pending == null || !pending.Object || !StatsManager.instance || !PunManager.instance) return false;
            ItemAttributes attributes = pending.Object.GetComponent<ItemAttributes>();
            PhotonView view = pending.Object.GetComponent<PhotonView>();
            if (!attributes || !attributes.item || !view || (SemiFunc.IsMultiplayer() && view.ViewID <= 0))
                return false;

            StatsManager stats = StatsManager.instance;
            string currentName = trapperInstanceName.GetValue(attributes) as string;
            string prefabName = attributes.item.name;
            int index = stats.GetIndexThatHoldsThisItemFromItemDictionary(prefabName);
            if (index < 0) throw new InvalidOperationException("Trapper mine item index missing.");
            if (pending.Name != null && currentName == pending.Name &&
                stats.item.TryGetValue(pending.Name, out int existing) && existing == index) return true;
            if (!string.IsNullOrEmpty(currentName) && currentName != pending.Name) return false;
            // Registration attempts are throttled to one per half second of game time, while
            // completed identities still return true above.
            if (Time.timeAsDouble < pending.IdentityRetryAt) return false;
            pending.IdentityRetryAt = Time.timeAsDouble + 0.5d;

            // The name is allocated once and kept on the pending record, so retries register the
            // same name. A new name is added with its view. An existing name with the right index
            // is only re-applied, and a wrong index throws.
            if (pending.Name == null) pending.Name = TrapperIdentityRules.Allocate(prefabName, stats.item);
            if (!stats.item.TryGetValue(pending.Name, out int registered))
            {
                PunManager.instance.AddingItem(pending.Name, index, view.ViewID, attributes);
            }
            else if (registered == index) PunManager.instance.SetItemName(pending.Name, attributes, view.ViewID);
            else throw new InvalidOperationException("Trapper private identity has an unexpected item index.");
            return trapperInstanceName.GetValue(attributes) as string == pending.Name &&
                stats.item.TryGetValue(pending.Name, out int completed) && completed == index;
        }
        /// <summary>
        /// Only copy names are removed, so a native item name held by the pending record is never
        /// touched.
        /// </summary>
        private void ForgetPendingTrapperIdentity(Plugin.PendingTrap pending)
        {
            if (pending == null || !TrapperIdentityRules.IsCopy(pending.Name) || !StatsManager.instance) return;
            StatsManager stats = StatsManager.instance;
            BladerPersistenceRules.Remove(stats.item, stats.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(stats), pending.Name);
        }
        /// <summary>
        /// Copy names are removed by the plugin's own rule and the native ItemRemove is skipped.
        /// Every other name goes through the native removal.
        /// </summary>
        private static bool TrapperRemovePrefix(StatsManager __instance, string instanceName)
        {
            if (!Current || !SemiFunc.IsMasterClientOrSingleplayer() || !TrapperIdentityRules.IsCopy(instanceName)) return true;
            BladerPersistenceRules.Remove(
                __instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
        #endregion
        #region Trapper lured investigations
        /// <summary>
        /// The activator method and four Enemy fields are checked before the chase and arrival
        /// patches and the activator postfix are installed, so a changed API throws early.
        /// </summary>
        private void InitializeTrapperLure()
        {
            System.Reflection.MethodInfo activator = HarmonyLib.AccessTools.Method(typeof(ItemMine), "SetActivatorRPC");
            if (activator == null) throw new MissingMethodException("Trapper lure activator API changed.");
            foreach (string name in new[] { "HasStateInvestigate", "StateInvestigate", "HasHealth", "Health" })
            {
                if (HarmonyLib.AccessTools.Field(typeof(Enemy), name) == null)
                    throw new MissingFieldException(typeof(Enemy).Name, name);
            }
            InitializeTrapperLureChase();
            InitializeTrapperLureArrival();
            trapperPatches.Patch(activator,
                postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), "TrapperLureActivatorPostfix"));
        }
        /// <summary>
        /// The postfix acts only on the host, for an RPC that MasterOnlyRPC accepts. __0 is the
        /// activating player's Photon ID, which is resolved to an avatar before the mine is
        /// registered as a lure.
        /// </summary>
        private static void TrapperLureActivatorPostfix(ItemMine __instance, int __0, PhotonMessageInfo __1)
        {
            Plugin p = Current;
            if (!p || !p.enabled || !p.hostReady || !p.modEnabled.Value || p.native == null ||
                !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.MasterOnlyRPC(__1)) return;
            p.RegisterTrapperLure(__instance, SemiFunc.PlayerAvatarGetFromPhotonID(__0));
        }
        #endregion
    }
}
