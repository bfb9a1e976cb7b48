/*
 * Tank mode turns damage against the tank into either an immediate health restore or a queued
 * revival, and the trader keeps one equipment item, its carrier and its deliveries tied to a
 * selected player. Hurt and death RPC prefixes record damage and queue revivals.
 * TickTankInvincibility later settles each revival, by reviving the player or by restoring health
 * once they can act again. Trader work runs from TickTraderSafely, gated by TraderAuthority and
 * TraderCanTrade; grab postfixes raise requests that the tick consumes, and exceptions go to
 * FailTrader.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GuestMedic {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Ignores contexts that are already handled, healing costs, uninitialized or
        /// initial-health writes, and hits that did not lower health from a positive value.
        /// </summary>
        void ObserveTankModeDamage(TankDamageContext context, int after) {
            if (context == null || context.Handled || context.HealingCost || context.Uninitialized ||
                context.InitialHealth || !TankModeActive(context.Victim) || context.Before <= 0 || after >= context.Before ||
                tankModeDamage.Pit(native.Id(context.Victim), Time.timeAsDouble)) return;
            if (after <= 0 || native.IsDead(context.Victim)) {
                QueueTankModeRevival(context.Victim, context.Before, context.Local && context.Incoming > 0, context.Enemy);
                // Handled becomes true only if the queue accepted the revival, so a rejected one
                // leaves the context unhandled.
                context.Handled = tankModeRevivals.ContainsKey(context.Victim);
            } else {
                context.Handled = true;
                SetTankHealth(context.Victim, TankInvincibilityRules.RestoredHealth(context.Before, native.MaxHealth(context.Victim)),
                    native.MaxHealth(context.Victim), false);
            }
        }

        /// <summary>
        /// Allows at most one pending revival per player, and only once the damage tracker confirms
        /// the hit was lethal. The entry keeps the pre-hit health and expires six seconds after it
        /// was queued.
        /// </summary>
        void QueueTankModeRevival(PlayerAvatar player, int before, bool localKnownDamage, bool enemyKnown) {
            if (!TankModeActive(player) || tankModeRevivals.ContainsKey(player) || TankModePit(player) ||
                !tankModeDamage.ConfirmedLethal(native.Id(player), before, localKnownDamage, enemyKnown, Time.timeAsDouble)) return;
            tankModeRevivals[player] = new TankModeRevival {
                Health = before, StartedAt = Time.timeAsDouble, Deadline = Time.timeAsDouble + 6.0
            };
        }

        /// <summary>
        /// As a prefix this reads health before the hit applies. Only RPCs that pass the
        /// master/owner check count. A zero hurt position is accepted, but one 2 units or more from
        /// the player is ignored.
        /// </summary>
        static void TankModeHurtOtherPrefix(PlayerHealth __instance, int damage, Vector3 hurtPosition, bool hurtByHeal,
            PhotonMessageInfo _info) {
            var plugin = Current;
            if (!plugin || !plugin.TankAuthority || !(__instance) || damage <= 0 || hurtByHeal) return;
            var player = __instance.GetComponent<PlayerAvatar>();
            var view = __instance.GetComponent<PhotonView>();
            if (!player || !view || !plugin.IsTank(player) || !plugin.TankResistanceActive || !SemiFunc.MasterAndOwnerOnlyRPC(_info, view) ||
                hurtPosition != Vector3.zero && Vector3.Distance(player.transform.position, hurtPosition) >= 2f) return;
            plugin.tankModeDamage.Record(plugin.native.Id(player), false, plugin.native.Health(player), damage, Time.timeAsDouble);
            // Health changes made while tankWriting is set are kept out of the direct-damage
            // tracker.
            if (!plugin.tankWriting) plugin.tankDirectDamage.Record(plugin.native.Id(player), plugin.native.Health(player), damage, Time.timeAsDouble);
        }

        /// <summary>
        /// Uses the newest initialized context for this victim. A healing cost cancels the revival,
        /// and a local context supplies the pre-hit health and incoming damage; otherwise current
        /// health is used.
        /// </summary>
        static void TankModeDeathPrefix(PlayerAvatar __instance, int enemyIndex, PhotonMessageInfo _info) {
            var plugin = Current;
            if (!plugin || !plugin.TankAuthority || !__instance || plugin.native.IsDead(__instance) ||
                !SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView) || !plugin.IsTank(__instance)) return;
            plugin.TankSafely(() => {
                var context = plugin.tankContexts.LastOrDefault(c => c.Victim == __instance && !c.Uninitialized);
                if (context != null && context.HealingCost) return;
                int before = context != null && context.Local ? context.Before : plugin.native.Health(__instance);
                // The enemy counts as known only when the index is non-negative and resolves to an
                // enemy. Outside tank mode, a direct revival is queued unless the context says
                // Ignore.
                if (plugin.TankModeActive(__instance)) {
                    plugin.QueueTankModeRevival(__instance, before, context != null && context.Local && context.Incoming > 0,
                        enemyIndex >= 0 && SemiFunc.EnemyGetFromIndex(enemyIndex));
                    return;
                }
                if (context == null || !context.Ignore) plugin.QueueTankDirectRevival(__instance, before, context != null && context.Local ? context.Incoming : 0);
            });
        }

        void TickTankInvincibility() {
            // Losing authority or disabling the mod clears all invincibility state.
            if (!TankAuthority || !modEnabled.Value) {
                ClearTankInvincibility();
                return;
            }
            var holder = CurrentTank();
            // Keeps the holder's fall-damage reset at 0.25 or more; for example, a timer of 0.1
            // becomes 0.25.
            if (holder && TankModeActive(holder) && native.CanUse(holder)) holder.FallDamageResetSet(Mathf.Max(0.25f, (float)birdFallTimer.GetValue(holder)));
            // Iterates over a copy so entries can be removed inside the loop.
            foreach (var pair in tankModeRevivals.ToArray()) {
                var player = pair.Key; var revival = pair.Value;
                if (!player || !IsTank(player) || Time.timeAsDouble > revival.Deadline) tankModeRevivals.Remove(player);
                else {
                    // A pit ends an entry only before a revive has been requested.
                    if (!revival.Requested && (revival.Pit || TankModePit(player))) { tankModeRevivals.Remove(player); continue; }
                    // A usable player means the revive has taken effect, so the saved pre-hit
                    // health goes through RestoredHealth against max health.
                    if (native.CanUse(player)) {
                        tankModeRevivals.Remove(player);
                        SetTankHealth(player, TankInvincibilityRules.RestoredHealth(revival.Health, native.MaxHealth(player)), native.MaxHealth(player), false);
                    } else if (!revival.Requested && native.IsDead(player) && Time.timeScale > 0f && Time.timeAsDouble >= revival.StartedAt + 0.5 && native.CanAutoRevive(player)) {
                        var head = native.Head(player);
                        if (head && (float)headTimer.GetValue(head) <= 0f) {
                            revival.Requested = true;
                            ReviveForTankCorrection(player);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while any dead player still awaits revival before its deadline and is not marked
        /// Pit.
        /// </summary>
        bool TankModeAwaitingRevival() => TankAuthority && modEnabled.Value && tankModeRevivals.Any(p =>
            p.Key && !p.Value.Pit && Time.timeAsDouble <= p.Value.Deadline && native.IsDead(p.Key));
        /// <summary>
        /// Sets the wipe-disabled field only if it was off, and records in __state that this prefix
        /// changed it.
        /// </summary>
        static void TankModeRunPrefix(RunManager __instance, out bool __state) {
            __state = false;
            if (!Current || !Current.TankModeAwaitingRevival() || (bool)tankModeWipeDisabled.GetValue(__instance)) return;
            tankModeWipeDisabled.SetValue(__instance, true);
            __state = true;
        }
        /// <summary>
        /// Runs even when the original throws. It clears the field only if the prefix set it, and
        /// returns the exception unchanged so it still propagates.
        /// </summary>
        static Exception TankModeRunFinalizer(RunManager __instance, bool __state, Exception __exception) {
            if (__state && __instance) tankModeWipeDisabled.SetValue(__instance, false);
            return __exception;
        }

        void InitializeTankReviveHealth() {
            var owner = typeof(TankReviveHealthHooks);
            tankPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "Revive"), prefix: new(owner, nameof(TankReviveHealthHooks.Prepare)));
            tankPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "ReviveRPC"),
                prefix: new(owner, nameof(TankReviveHealthHooks.Before)), postfix: new(owner, nameof(TankReviveHealthHooks.After)));
        }

        /// <summary>
        /// While the revive runs, IsTankRevivalCandidate rejects this player. Restoring the
        /// previous value in finally keeps nesting and exceptions from leaving it set.
        /// </summary>
        void ReviveForTankCorrection(PlayerAvatar player) {
            var saved = tankCorrectiveRevive;
            tankCorrectiveRevive = player;
            try { player.Revive(false); } finally { tankCorrectiveRevive = saved; }
        }

        bool IsTankRevivalCandidate(PlayerAvatar player) => native != null && TankAuthority && modEnabled.Value &&
            tankError == null && player && player.playerHealth && IsTank(player) && native.IsDead(player) &&
            player != tankCorrectiveRevive;

        /// <summary>
        /// Requires master client or single player, the mod enabled, no trader error and a matching
        /// room. Once FailTrader sets traderError, this stays false.
        /// </summary>
        bool TraderAuthority => base.enabled && hostReady && modEnabled.Value && native != null && traderError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
        bool IsTrader(PlayerAvatar p) => TraderAuthority && p && traderSelected != null && native.Id(p) == traderSelected;
        /// <summary>
        /// Returns the trader item only for a component on that item's own game object.
        /// </summary>
        KataItem TraderEquipment(Component c) => !c || traderItem == null || traderItem.Object != c.gameObject ? null : traderItem;
        /// <summary>
        /// Needs the selected trader able to act, a generated level in main state, unpaused time, a
        /// level, shop or lobby run, and a presented item not equipped, mid-swap or dead.
        /// </summary>
        bool TraderCanTrade {
            get {
                return TraderAuthority && !traderLeaving && IsTrader(traderOwner) && native.CanUse(traderOwner) &&
                    LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance &&
                    GameDirector.instance.currentState == GameDirector.gameState.Main && Time.timeScale > 0 &&
                    ((SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby())) && traderItem != null &&
                    traderItem.Ready && traderItem.Presented && traderItem.Object && traderItem.Equip &&
                    !traderItem.Equip.IsEquipped() && !(bool)bladerEquipping.GetValue(traderItem.Equip) &&
                    !(bool)bladerUnequipping.GetValue(traderItem.Equip) && !FieldValue<bool>(traderItem.Phys, "dead");
            }
        }

        /// <summary>
        /// Checks the needed private members before any patch, so a missing one throws early. A
        /// failure then sets traderError and removes this instance's patches.
        /// </summary>
        void InitializeTrader() {
            try {
                foreach (var f in new[] { "colliderPivot", "extensionIndex", "animate", "flickering", "justGrabbed",
                    "staticPosition", "staticRotation", "staticLerp", "staticResetTimer" }) RequiredField(typeof(ItemLadder), f);
                foreach (var f in new[] { "dollarValueCurrent" }) RequiredField(typeof(ValuableObject), f);
                foreach (var m in new[] { "StartAbsorb", "UpdateValue", "OnObjectsFound", "ExtractionPointCheck", "TriggerExtracting" }) RequiredMethod(typeof(ItemValuableBox), m);
                traderPatches = new HarmonyLib.Harmony("Guest-Role.trader");
                TraderPatch(typeof(ItemLadder), "FixedUpdate", prefix: nameof(TraderLadderFixedPrefix));
                TraderPatch(typeof(StatsManager), nameof(StatsManager.ItemFetchName), prefix: nameof(TraderFetchNamePrefix));
                TraderPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove), prefix: nameof(TraderRemovePrefix));
                TraderPatch(typeof(StatsManager), nameof(StatsManager.ItemFetchName), prefix: nameof(TraderRewardFetchPrefix));
                TraderPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove), prefix: nameof(TraderRewardRemovePrefix));
                TraderPatch(typeof(ItemEquippable), "RPC_RequestEquip", prefix: nameof(TraderEquipPrefix));
                TraderPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryInit), postfix: nameof(TraderBatteryInitPostfix));
                TraderPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabLinkRPC), postfix: nameof(TraderGrabPostfix));
                TraderPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEndedRPC), postfix: nameof(TraderReleasePostfix));
                TraderPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted), postfix: nameof(TraderSoloGrabPostfix));
                TraderPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded), postfix: nameof(TraderSoloReleasePostfix));
                foreach (var m in new[] { nameof(RunManager.ChangeLevel), nameof(RunManager.RestartScene) }) TraderPatch(typeof(RunManager), m, prefix: nameof(TraderExitPrefix));
                TraderPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch), prefix: nameof(TraderExitPrefix));
                TraderPatch(typeof(RunManager), nameof(RunManager.ResetProgress), prefix: nameof(TraderNewRunPrefix));
                foreach (var m in new[] { nameof(StatsManager.LoadGame), nameof(StatsManager.ResetAllStats) }) TraderPatch(typeof(StatsManager), m, prefix: nameof(TraderNewRunPrefix));
                foreach (var m in new[] { nameof(ItemValuableBox.UpdateValue), nameof(ItemValuableBox.OnObjectsFound), nameof(ItemValuableBox.ExtractionPointCheck), nameof(ItemValuableBox.TriggerExtracting) }) TraderPatch(typeof(ItemValuableBox), m, prefix: nameof(TraderCarrierPrefix));
            } catch (Exception e) {
                traderError = e.GetBaseException().Message;
                traderPatches?.UnpatchSelf();
                Logger.LogError("Trader initialization failed: " + e);
            }
        }

        /// <summary>
        /// A missing method throws instead of reaching Patch as null, which lets InitializeTrader's
        /// catch handle it.
        /// </summary>
        void TraderPatch(Type t, string method, string prefix = null, string postfix = null) {
            traderPatches.Patch(AccessTools.Method(t, method) ?? throw new MissingMethodException(t.Name, method),
                prefix == null ? null : new(typeof(Plugin), prefix), postfix == null ? null : new(typeof(Plugin), postfix));
        }

        /// <summary>
        /// Reselecting the same id does nothing, except that a repeated null still cleans up. A new
        /// id discards the old trader's pity, energy and transport slot first.
        /// </summary>
        void SelectTrader(string id) {
            if (traderSelected == id) {
                if (id == null) CleanupTrader();
                return;
            }
            CleanupTrader();
            traderHealthPity.Reset();
            traderEnergy.Clear();
            traderTransportOwner = null;
            traderTransportSlot = -1;
            traderSelected = id;
        }

        /// <summary>
        /// Only the first error is kept and logged; cleanup runs on every call.
        /// </summary>
        void FailTrader(Exception e) {
            if (traderError == null) {
                traderError = e.GetBaseException().Message;
                Logger.LogError("Trader stopped: " + e);
            }
            CleanupTrader();
        }

        /// <summary>
        /// A room change wipes room-scoped state, and a new level generator resets traderLeaving.
        /// Energy is remembered before any cleanup can destroy the item. Each early exit drops
        /// pending grabs and requests, so a stale grab never starts an exchange later.
        /// </summary>
        void TickTraderSafely() {
            try {
                ValidateTraderBridgeSupport();
                if (traderRoom != session) {
                    CleanupTrader();
                    traderRoom = session;
                    traderStage = null;
                    traderHealthPity.Reset();
                    traderRecoveryCredit.Clear();
                    traderEnergy.Clear();
                    traderNames.Clear();
                    traderTransportOwner = null;
                    traderTransportSlot = -1;
                }
                if (traderStage != LevelGenerator.Instance) {
                    CleanupTrader();
                    traderStage = LevelGenerator.Instance;
                    traderLeaving = false;
                }
                RememberTraderEnergy();
                if (!TraderAuthority || traderSelected == null) {
                    CleanupTrader();
                    return;
                }
                if (!GameDirector.instance) return;
                var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == traderSelected);
                if (!player) {
                    traderGrabs.Reset();
                    traderRequested = false;
                    // A missing player who has not disconnected stays selected.
                    if (RoleOwnerDisconnected(traderSelected)) SelectTrader(null);
                    return;
                }
                // Recreate everything for a different player rather than adopting stale state.
                if (traderOwner && traderOwner != player) CleanupTrader();
                traderOwner = player;
                if (traderLeaving || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated ||
                    !RunManager.instance || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) ||
                    Time.timeScale <= 0f || !native.CanUse(player)) {
                    traderGrabs.Reset();
                    traderRequested = false;
                    return;
                }
                // Supply, carrier and delivery run before the trade gate, so they continue when
                // trading is unavailable.
                SupplyTrader(player);
                TickTraderCarrier();
                TickTraderDelivery();
                if (!TraderCanTrade) {
                    traderGrabs.Reset();
                    traderRequested = false;
                    return;
                }
                TickTraderOrbNotices();
                if (traderRequested) {
                    // Cleared before the exchange, so a throw cannot repeat the request.
                    traderRequested = false;
                    TryTraderExchange();
                }
            } catch (Exception e) { FailTrader(e); }
        }

        /// <summary>
        /// Non-immediate lines are limited to one per second. An immediate line skips that limit
        /// but still delays the next one. Returns false when skipped or when sending fails.
        /// </summary>
        bool TraderSay(string text, bool immediate = false) {
            if (!traderOwner || (!immediate && Time.timeAsDouble < traderNoticeAt)) return false;
            traderNoticeAt = Time.timeAsDouble + 1.0;
            try {
                SendRoleSpeech(traderOwner, text, ExplanationJapanese ? "ja-JP" : "en-US");
                return true;
            } catch (Exception e) {
                Logger.LogWarning("Trader speech: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Energy is remembered before the item is destroyed, so its battery level can carry over
        /// to the next spawn.
        /// </summary>
        void CleanupTrader() {
            StopTraderBridgeSupport();
            traderRequested = false;
            traderGrabs.Reset();
            traderOrbNotices.Reset();
            traderOrbScanAt = 0d;
            RememberTraderEnergy();
            FinishTraderDeliveryOnCleanup();
            DestroyTraderCarrier();
            DestroyGunKataItem(ref traderItem, "Trader");
            traderOwner = null; traderHandAt = traderNoticeAt = 0d; traderSoloRevision = 0;
        }

        static void TraderExitPrefix() {
            var p = Current; if (!p) return;
            // An equipped item's inventory slot and the selected id are saved across the
            // transition. traderLeaving stays set until a new level generator appears.
            if (p.traderItem?.Equip && p.traderItem.Equip.IsEquipped()) {
                p.traderTransportSlot = (int)bladerInventorySlot.GetValue(p.traderItem.Equip);
                p.traderTransportOwner = p.traderSelected;
            }
            p.traderLeaving = true; p.CleanupTrader();
        }
        /// <summary>
        /// Does the exit work, then clears run-level memory, including the saved transport slot.
        /// </summary>
        static void TraderNewRunPrefix() {
            var p = Current; if (!p) return;
            TraderExitPrefix(); p.traderHealthPity.Reset(); p.traderEnergy.Clear(); p.traderNames.Clear();
            p.traderRecoveryCredit.Clear();
            p.traderTransportOwner = null; p.traderTransportSlot = -1;
        }

        static void TraderGrabPostfix(PhysGrabObject __instance, int __0, int __1, Vector3 __2, int __5,
            PhotonMessageInfo __6) {
            // The grabber comes from the view id in __0. The grab counts only from that view's
            // owner, when they are the trader, hold this object, and their grab revision equals
            // __5.
            var p = Current; if (!p || !p.TraderCanTrade || p.traderItem.Phys != __instance || !SemiFunc.IsMultiplayer()) return;
            try {
                var view = PhotonView.Find(__0); var grabber = view ? view.GetComponent<PhysGrabber>() : null;
                if (!grabber || !SemiFunc.OwnerOnlyRPC(__6, view) || !p.IsTrader(grabber.playerAvatar) || !grabber.grabbed ||
                    grabber.grabbedObjectTransform != __instance.transform || FieldValue<int>(grabber, "grabRevision") != __5) return;
                p.TraderBridgeGrab(__5);
            } catch (Exception e) { p.FailTrader(e); }
        }
        static void TraderReleasePostfix(PhysGrabObject __instance, int __0, PhotonMessageInfo __1) {
            // Checks TraderAuthority rather than TraderCanTrade, so a release still clears the
            // grab after trading becomes unavailable.
            var p = Current; if (!p || p.traderItem?.Phys != __instance || !p.TraderAuthority || !SemiFunc.IsMultiplayer()) return;
            var view = PhotonView.Find(__0); var grabber = view ? view.GetComponent<PhysGrabber>() : null;
            if (grabber && p.IsTrader(grabber.playerAvatar) && SemiFunc.OwnerOnlyRPC(__1, view)) {
                p.traderGrabs.Release();
                p.StopTraderBridgeSupport();
            }
        }
        static void TraderSoloGrabPostfix(PhysGrabObject __instance, PhysGrabber __0) {
            var p = Current; if (!p || SemiFunc.IsMultiplayer() || !p.TraderCanTrade || p.traderItem.Phys != __instance ||
                !__0 || !p.IsTrader(__0.playerAvatar)) return;
            // Single player has no RPC revision, so a local counter supplies one per grab.
            try { p.TraderBridgeGrab(++p.traderSoloRevision); } catch (Exception e) { p.FailTrader(e); }
        }
        static void TraderSoloReleasePostfix(PhysGrabObject __instance, PhysGrabber __0) {
            var p = Current; if (!p || SemiFunc.IsMultiplayer()) return;
            if (p.traderItem?.Phys == __instance && __0 && p.IsTrader(__0.playerAvatar)) {
                p.traderGrabs.Release();
                p.StopTraderBridgeSupport();
            }
        }
        void TraderBridgeGrab(int revision) {
            MaintainTraderBridgeSupport();
            // An orb is offered only with no pending delivery and some goods. A true result raises
            // a request for the next tick.
            bool offerOrb = traderDelivery.Count == 0 && TraderGoods().Count > 0;
            if (traderGrabs.Grab(revision, Time.timeAsDouble, true, offerOrb)) traderRequested = true;
        }

        void RememberTraderEnergy() {
            var item = traderItem;
            // Stores battery life under the owner so RestoreTraderEnergy can reapply it to a new
            // item.
            if (item != null && item.Ready && item.Battery) traderEnergy.Remember(item.Owner, item.Battery.batteryLife);
        }
        void RestoreTraderEnergy(KataItem item) {
            if (!item.Object || !item.Battery || !traderEnergy.TryGet(item.Owner, out float value)) return;
            SetGunKataBattery(item.Battery, value);
        }
        static void TraderBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result) {
            // Only the trader item's battery init enumerator is wrapped.
            if (Current && Current.TraderEquipment(__instance) != null) __result = FinishTraderBattery(__instance, __result);
        }
        static bool TraderFetchNamePrefix(ItemAttributes itemAttributes, int photonViewID) {
            var p = Current;
            // On the host, the carrier and the trader item each get one unique name, reused
            // afterwards. The name is added to traderNames so TraderRemovePrefix can intercept its
            // removal. Returning false skips the original lookup, even after a naming failure.
            if (p && itemAttributes && p.traderCarrier && itemAttributes.gameObject == p.traderCarrier && SemiFunc.IsMasterClientOrSingleplayer()) {
                if (p.traderCarrierName == null) { p.traderCarrierName = "GuestRoleTraderCarrier-" + Guid.NewGuid().ToString("N") + "/1"; p.traderNames.Add(p.traderCarrierName); }
                PunManager.instance.SetItemName(p.traderCarrierName, itemAttributes, photonViewID);
                return false;
            }
            var e = p ? p.TraderEquipment(itemAttributes) : null;
            if (e == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            try {
                if (e.Name == null) { e.Name = "GuestRoleTrader-" + Guid.NewGuid().ToString("N") + "/1"; p.traderNames.Add(e.Name); }
                PunManager.instance.SetItemName(e.Name, itemAttributes, photonViewID);
            } catch (Exception x) { p.FailTrader(x); }
            return false;
        }
        static bool TraderRemovePrefix(StatsManager __instance, string instanceName) {
            // Names this plugin issued are removed through BladerPersistenceRules and skip the
            // original; other names pass through.
            var p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || !p.traderNames.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
        static bool TraderEquipPrefix(ItemEquippable __instance, int __1) {
            var p = Current; if (!p || p.TraderEquipment(__instance) == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            // The requester is the avatar for photon id __1 in multiplayer, or the local avatar
            // otherwise. A false result blocks anyone but the trader from equipping.
            var player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            return p.IsTrader(player);
        }
    }
}
