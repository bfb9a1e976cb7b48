/*
 * Adds role abilities on top of the game through Harmony patches and per-frame ticks: firearm
 * battery drain for two roles, a speed check based on carried and half-drawn items, spoken
 * announcements from a held tracker, and a temporary hold on one selected player's purchased
 * upgrade levels. The battery prefix reads the top of agentEnergyScopes and keeps a per-battery
 * AgentEnergyRules object in agentEnergyDebts. A postfix on the equip-state RPC fills
 * agentPendingDraws, and AgentInventoryAllowsSpeed prunes and counts those entries. The upgrade
 * hold is host-only: TickAgentUpgradeSuspension snapshots ledgers after a 0.5 s settle delay and
 * reconciles them, and RestoreAgentUpgradeLedgers returns every hidden level when eligibility or
 * identity changes.
 */
using Photon.Pun;
using Photon.Realtime;
using REPOLib;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic {
public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// The reflected fields are checked before any patch is applied, so a missing field throws with
    /// nothing patched. All four weapon methods share one prefix/finalizer pair, while the battery
    /// method gets a separate prefix that rewrites its bar count.
    /// </summary>
    private void InitializeAgentEnergyPatches() {
        if (agentEnergyBars == null || meleeSpecialistLastHolder == null) throw new MissingFieldException("Scout firearm energy API changed.");
        assassinPatches.Patch(AccessTools.Method(typeof(ItemGun), "ShootRPC"), prefix: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Finalizer)));
        assassinPatches.Patch(AccessTools.Method(typeof(ItemGun), "StateShooting"), prefix: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Finalizer)));
        assassinPatches.Patch(AccessTools.Method(typeof(ItemCartCannon), "ShootLogic"), prefix: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Finalizer)));
        assassinPatches.Patch(AccessTools.Method(typeof(ItemCartLaser), "StateGoingBack"), prefix: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), nameof(AgentEnergyHooks.Finalizer)));
        assassinPatches.Patch(AccessTools.Method(typeof(ItemBattery), "RemoveFullBar"), prefix: new HarmonyMethod(typeof(Plugin), nameof(AgentEnergyBarsPrefix)));
    }
    /// <summary>
    /// Only changes the _bars argument passed into RemoveFullBar. It does so only when a scope is
    /// active, the scope is reduced, the scope targets this exact battery, its player is an
    /// assassin or gun-kata role, the run is not in the shop, and the battery still has bars. The
    /// per-battery AgentEnergyRules is created on first use and kept for later calls. SpendBars
    /// turns the requested bars and the scope's percent into the bars actually removed.
    /// </summary>
    private static void AgentEnergyBarsPrefix(ItemBattery __instance, ref int _bars) {
        var plugin = Current; if (!plugin || _bars <= 0 || plugin.agentEnergyScopes.Count == 0) return;
        var scope = plugin.agentEnergyScopes.Peek();
        if (!scope.Reduced || scope.Battery != __instance || ((!plugin.IsAssassin(scope.Player) && !plugin.IsGunKata(scope.Player)) || SemiFunc.RunIsShop() || (int)agentEnergyBars.GetValue(__instance) <= 0)) return;
        _bars = plugin.agentEnergyDebts.GetValue(__instance, _ => new AgentEnergyRules()).SpendBars(_bars, scope.Percent);
    }

    /// <summary>
    /// Confirms that each reflected field exists with the exact type that later casts assume
    /// (PhysGrabObject, string, ItemState, bool, bool) and that the state RPC was found. Any
    /// mismatch throws before those casts can fail at runtime.
    /// </summary>
    private static void InitializeAgentInventory() {
        if (agentInventoryHeld == null || agentInventoryHeld.FieldType != typeof(PhysGrabObject)
            || agentInventoryInstanceName == null || agentInventoryInstanceName.FieldType != typeof(string)
            || agentInventoryState == null || agentInventoryState.FieldType != typeof(ItemEquippable.ItemState)
            || agentInventoryUnequipping == null || agentInventoryUnequipping.FieldType != typeof(bool)
            || agentInventoryForcedUnequip == null || agentInventoryForcedUnequip.FieldType != typeof(bool)
            || agentInventoryStateRpc == null)
            throw new MissingFieldException("Scout carried-item API changed.");
    }
    /// <summary>
    /// The state postfix is always installed. The noise prefix is added only when the external
    /// SuppressPlayerInvestigations method resolves by name, so the mod still works when that
    /// method is absent.
    /// </summary>
    private void InitializeAgentInventoryCompatibility() {
        assassinPatches.Patch(agentInventoryStateRpc, postfix: new HarmonyMethod(typeof(Plugin), nameof(AgentInventoryStatePostfix)));
        var ninja = AccessTools.Method("REPOJP.StageRoles.UtilityRoleRuntime:SuppressPlayerInvestigations");
        if (ninja != null) assassinPatches.Patch(ninja, prefix: new HarmonyMethod(typeof(Plugin), nameof(AgentNinjaNoisePrefix)));
    }
    /// <summary>
    /// A false return skips the original method. The investigation suppression is therefore
    /// bypassed only when the plugin instance exists and the player is in snake stealth.
    /// </summary>
    private static bool AgentNinjaNoisePrefix(PlayerAvatar player) => !(bool)Current || !Current.IsSnakeStealth(player);
    /// <summary>
    /// Records a pending draw only for state 3 while the item is really Unequipping and not
    /// force-unequipped, and only for an owner with an agent role. Any other state update drops the
    /// item's entry, so an entry does not outlive the draw it describes.
    /// </summary>
    private static void AgentInventoryStatePostfix(ItemEquippable __instance, int state) {
        var plugin = Current; if (!plugin || !(bool)__instance) return;
        if (state != 3 || (ItemEquippable.ItemState)agentInventoryState.GetValue(__instance) != ItemEquippable.ItemState.Unequipping || (bool)agentInventoryForcedUnequip.GetValue(__instance)) {
            plugin.agentPendingDraws.Remove(__instance); return;
        }
        var player = __instance.GetOwnerPlayerAvatar();
        if (player && plugin.HasAgentRole(player)) plugin.agentPendingDraws[__instance] = new AgentPendingDraw { Owner = player, Room = plugin.native.Room };
    }
    /// <summary>
    /// Counts this player's still-live pending draws and prunes dead entries for every owner. Dead
    /// entries go into the agentFinishedDraws scratch list and are removed afterwards, because the
    /// dictionary cannot change while it is being enumerated.
    /// </summary>
    private int AgentPendingDrawCount(PlayerAvatar player, ItemEquippable held) {
        var count = 0; agentFinishedDraws.Clear();
        foreach (var pair in agentPendingDraws) {
            var item = pair.Key; var owner = pair.Value.Owner;
            // An entry stays valid only while the item is active, the room is unchanged, the owner
            // still has an agent role and still owns the item, and the item is neither equipped
            // nor force-unequipped.
            var valid = item && owner && item.gameObject.activeInHierarchy && pair.Value.Room == native.Room && HasAgentRole(owner) && item.GetOwnerPlayerAvatar() == owner && !item.IsEquipped() && !(bool)agentInventoryForcedUnequip.GetValue(item);
            var item2 = valid ? item.GetComponent<PhysGrabObject>() : null;
            var gripped = item2 && owner.physGrabber && item2.playerGrabbing != null && item2.playerGrabbing.Contains(owner.physGrabber);
            var drawing = valid && ((ItemEquippable.ItemState)agentInventoryState.GetValue(item) == ItemEquippable.ItemState.Unequipping || (bool)agentInventoryUnequipping.GetValue(item));
            // An entry is finished when it is invalid, when it is neither mid-draw nor gripped by
            // its owner, or when it is the item currently held, which the carried count already
            // covers. Valid entries that belong to other owners are kept but not counted.
            if (!valid || (!drawing && !gripped) || item == held) agentFinishedDraws.Add(item);
            else if (owner == player) count++;
        }
        foreach (var item in agentFinishedDraws) agentPendingDraws.Remove(item);
        return count;
    }
    /// <summary>
    /// Returns false without a player or StatsManager. The grabbed object is read through a
    /// reflected field and discarded if it is inactive or not held by this grabber. Its equippable
    /// component, instance-name hash and equipped state feed AgentInventoryRules.CarriedCount
    /// together with the three inventory spots.
    /// </summary>
    private bool AgentInventoryAllowsSpeed(PlayerAvatar player) {
        var stats = StatsManager.instance; if (!player || !stats) return false;
        var grabber = player.physGrabber;
        var item = grabber && grabber.grabbed ? agentInventoryHeld.GetValue(grabber) as PhysGrabObject : null;
        if (item && (!item.gameObject.activeInHierarchy || item.playerGrabbing == null || !item.playerGrabbing.Contains(grabber))) item = null;
        var component = item ? item.GetComponent<ItemEquippable>() : null;
        var attributes = component ? item.GetComponent<ItemAttributes>() : null;
        var instance = attributes ? agentInventoryInstanceName.GetValue(attributes) as string : null;
        int? instanceHash = string.IsNullOrEmpty(instance) ? (int?)null : instance.GetHashCode();
        var equipped = component && component.IsEquipped() && component.GetOwnerPlayerAvatar() == player;
        var carried = AgentInventoryRules.CarriedCount(native.Id(player), stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3, component, instanceHash, equipped);
        var pending = AgentPendingDrawCount(player, component);
        // A negative carried count is passed through unchanged, with pending draws ignored.
        // Otherwise pending draws are added: carried 1 plus pending 1 gives SpeedAllowed(2).
        return AgentInventoryRules.SpeedAllowed(carried < 0 ? carried : carried + pending);
    }
    /// <summary>
    /// Once agentRadarFailed is set, this method returns at once and nothing here clears the flag.
    /// Outside the Main state the radar is fully reset, while failed per-frame conditions only
    /// clear its current target.
    /// </summary>
    private void TickAgentRadarSafely(PlayerAvatar player) {
        if (agentRadarFailed) return;
        if (!GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) { agentRadar.Reset(); return; }
        try {
            if (!player || scoutTrackerValuables || scoutTrackerModeNotice != null || Time.timeAsDouble < scoutTrackerEnemyNoticeAt || !scoutTrackerHold.Ready || !ScoutTrackerHeld(player)) { agentRadar.ClearTarget(); return; }
            var item = scoutTrackerItem;
            var tracker = item.Object.GetComponent<ItemTracker>();
            var toggle = item.Object.GetComponent<ItemToggle>();
            var target = scoutTrackerPhysTarget.GetValue(tracker) as PhysGrabObject;
            var targetTransform = scoutTrackerTarget.GetValue(tracker) as Transform;
            var nozzle = scoutTrackerNozzle.GetValue(tracker) as Transform;
            var origin = nozzle ? nozzle.position : tracker.transform.position;
            // Announcement requires the tracker to be on, powered and locked onto the same
            // PhysGrabObject whose PhotonView instance ID matches scoutTrackerTargetId. The origin
            // must be finite and within range, and the detected enemy must still be alive.
            var aligned = toggle && toggle.toggleState && item.Battery.batteryLife > 0 && (bool)scoutTrackerHasTarget.GetValue(tracker) && target && targetTransform == target.transform && target.GetComponent<PhotonView>()?.GetInstanceID() == scoutTrackerTargetId && target.gameObject.activeInHierarchy && Finite(origin) && ScoutTrackerRules.InRange((target.midPoint - origin).sqrMagnitude) && ScoutEnemyAlive(scoutTrackerDetectedEnemy, scoutTrackerDetectedParent);
            if (!aligned) { agentRadar.ClearTarget(); return; }
            if (roleVoiceChat == null || agentSpeaking == null) throw new MissingFieldException("Scout tracker speech API changed.");
            var voice = roleVoiceChat.GetValue(player) as PlayerVoiceChat;
            // Speech is allowed only while the avatar's TTS voice is not already speaking and no
            // role announcement is queued for the selected player. Observe decides from the enemy
            // ID and the time whether to announce now.
            var speakingAllowed = voice && voice.ttsVoice && !(bool)agentSpeaking.GetValue(voice.ttsVoice) && !roleAnnouncements.Any(a => a.Id == assassinSelected);
            if (agentRadar.Observe(scoutTrackerDetectedEnemy.GetInstanceID(), Time.timeAsDouble, speakingAllowed)) AgentSpeech.Send(player, "Tracked enemy", AgentEnemyName.Resolve(scoutTrackerDetectedParent));
        }
        catch (Exception ex) { agentRadarFailed = true; Logger.LogWarning("Scout tracker speech stopped; role abilities retained: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Patches only the sprint-speed purchase, because the name array holds one entry, plus
    /// RestartScene. On any failure the partial patches are undone and agentUpgradesReady stays
    /// false, so the tick does nothing.
    /// </summary>
    private void InitializeAgentUpgradeSuspension() {
        try {
            if (agentUpgradeRestarting == null || agentUpgradeRestarting.FieldType != typeof(bool)) throw new MissingFieldException("RunManager.restarting");
            agentUpgradePatches = new Harmony("Guest-Role.AgentUpgradeSuspension");
            foreach (var name in new[] { nameof(PunManager.UpgradePlayerSprintSpeed) })
                agentUpgradePatches.Patch(AccessTools.Method(typeof(PunManager), name), postfix: new HarmonyMethod(typeof(Plugin), nameof(AgentUpgradePurchasedPostfix)));
            agentUpgradePatches.Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)), prefix: new HarmonyMethod(typeof(Plugin), nameof(AgentUpgradeScenePrefix)));
            agentUpgradesReady = true;
        } catch (Exception ex) {
            agentUpgradePatches?.UnpatchSelf();
            Logger.LogError("Scout upgrade suspension unavailable; other roles retained: " + ex);
        }
    }
    /// <summary>
    /// Upgrade edits happen only on the master client or in singleplayer, with a room present.
    /// </summary>
    private bool AgentUpgradeAuthority => native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null;
    /// <summary>
    /// Maps a supported upgrade name to the live stats dictionary that the ledger tracks. Any other
    /// name throws.
    /// </summary>
    private static Dictionary<string, int> AgentUpgradeValues(StatsManager stats, string upgrade) =>
        upgrade switch { "Strength" => stats.playerUpgradeStrength, "Range" => stats.playerUpgradeRange, "Throw" => stats.playerUpgradeThrow, "Speed" => stats.playerUpgradeSpeed,
            _ => throw new ArgumentException("Unsupported Scout suspended upgrade.", nameof(upgrade)) };
    /// <summary>
    /// Ledgers count as current only while StatsManager.instance is the snapshotted instance and
    /// each ledger still holds the exact dictionary object for its upgrade. Replacing either makes
    /// this false, and restoration then falls back to dictionary-only mode.
    /// </summary>
    private bool AgentUpgradeLedgerCurrent => agentUpgradeLedgers.Count > 0 && agentUpgradeStats && ReferenceEquals(agentUpgradeStats, StatsManager.instance)
        && agentUpgradeLedgers.All(l => ReferenceEquals(l.Values, AgentUpgradeValues(agentUpgradeStats, l.Upgrade)));
    /// <summary>
    /// Each tick checks eligibility, picks the selected player's avatar, waits 0.5 s after the
    /// avatar or level changes, snapshots ledgers once, then reconciles every ledger. Any exception
    /// disables the feature through FailAgentUpgradeSuspension.
    /// </summary>
    private void TickAgentUpgradeSuspension() {
        if (!agentUpgradesReady) return;
        try {
            var eligible = AgentUpgradeAuthority && enabled && hostReady && modEnabled.Value && assassinError == null && assassinSelected != null
                && StatsManager.instance && PunManager.instance && RunManager.instance
                && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel()
                && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
            var candidate = eligible ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == assassinSelected) : null;
            eligible = eligible && candidate && native.CanUse(candidate) && candidate.physGrabber;
            // Hidden levels are returned whenever eligibility is lost or the room, player ID,
            // avatar, level or ledger dictionaries differ from the snapshot. When still eligible,
            // the flow continues and a fresh snapshot is taken after the delay.
            if (!eligible || (agentUpgradeLedgers.Count > 0 && (!AgentUpgradeLedgerCurrent || agentUpgradeRoom != native.Room || agentUpgradePlayer != assassinSelected || agentUpgradeAvatar != candidate || agentUpgradeStage != LevelGenerator.Instance))) {
                RestoreAgentUpgradeLedgers(); agentUpgradeReadyAvatar = null;
                if (!eligible) return;
            }
            if (agentUpgradeReadyAvatar != candidate || agentUpgradeStage != LevelGenerator.Instance) {
                agentUpgradeReadyAvatar = candidate; agentUpgradeStage = LevelGenerator.Instance; agentUpgradeReadyAt = Time.timeAsDouble + 0.5;
            }
            if (Time.timeAsDouble < agentUpgradeReadyAt) return;
            if (agentUpgradeLedgers.Count == 0) {
                agentUpgradeStats = StatsManager.instance; agentUpgradeRoom = native.Room; agentUpgradeAvatar = candidate; agentUpgradePlayer = native.Id(candidate);
                foreach (var upgrade in agentSuspendedUpgradeNames)
                    agentUpgradeLedgers.Add(new AgentUpgradeLedger(agentUpgradePlayer, upgrade, AgentUpgradeValues(agentUpgradeStats, upgrade)));
            }
            // Every ledger is reconciled with 1 as the levels argument, and
            // UpgradePenaltyRules.Delta then decides how many levels to add or remove.
            foreach (var ledger in agentUpgradeLedgers) ReconcileAgentUpgrade(ledger, 1);
        } catch (Exception ex) { FailAgentUpgradeSuspension(ex); }
    }
    /// <summary>
    /// Goes through the game's own upgrade calls so dependent state updates too. An unknown upgrade
    /// name silently does nothing.
    /// </summary>
    private static void ApplyAgentUpgradeNative(AgentUpgradeLedger ledger, int delta) {
        switch (ledger.Upgrade) {
            case "Strength": PunManager.instance.UpgradePlayerGrabStrength(ledger.Player, delta); break;
            case "Range": PunManager.instance.UpgradePlayerGrabRange(ledger.Player, delta); break;
            case "Throw": PunManager.instance.UpgradePlayerThrowStrength(ledger.Player, delta); break;
            case "Speed": PunManager.instance.UpgradePlayerSprintSpeed(ledger.Player, delta); break;
        }
    }
    /// <summary>
    /// Does nothing in singleplayer or for a zero delta. Otherwise it sends other clients the
    /// relative delta and then the ledger's absolute current value, so they end up matching even if
    /// the delta was applied differently. It throws when the PunManager view has no valid ID.
    /// </summary>
    private void SendAgentUpgradeDelta(AgentUpgradeLedger ledger, int delta) {
        if (!SemiFunc.IsMultiplayer() || delta == 0) return;
        var photon = PunManager.instance.GetComponent<PhotonView>();
        if (!photon || photon.ViewID <= 0) throw new InvalidOperationException("Scout upgrade sync view is unavailable.");
        photon.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, ledger.Player, ledger.Upgrade, delta);
        photon.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
    }
    /// <summary>
    /// agentUpgradeWriting stays set during the native call so the purchase postfix ignores this
    /// change, and the previous value is restored for nested calls. The change is recorded and
    /// synced even if the native call throws, and the exception is rethrown afterwards. Example:
    /// delta -2 and RecordRemoved returning 2 sends -2.
    /// </summary>
    private void ReconcileAgentUpgrade(AgentUpgradeLedger ledger, int levels) {
        var expected = ledger.Current; var delta = UpgradePenaltyRules.Delta(expected, ledger.Hidden, levels); if (delta == 0) return;
        Exception failure = null; var wasWriting = agentUpgradeWriting; agentUpgradeWriting = true;
        try { ApplyAgentUpgradeNative(ledger, delta); } catch (Exception ex) { failure = ex; } finally { agentUpgradeWriting = wasWriting; }
        var recorded = delta < 0 ? -ledger.RecordRemoved(expected) : ledger.RecordRestored(expected);
        if (recorded != 0) SendAgentUpgradeDelta(ledger, recorded);
        if (failure != null) throw failure;
    }
    /// <summary>
    /// Without authority, each ledger only rewrites its dictionary locally. With authority, hidden
    /// levels are re-applied through the game, recorded and synced, and any level still hidden
    /// falls back to the dictionary. Every ledger is processed and the snapshot cleared before the
    /// first error is rethrown.
    /// </summary>
    private void RestoreAgentUpgradeLedgers() {
        if (agentUpgradeLedgers.Count == 0) return;
        var authority = AgentUpgradeLedgerCurrent && AgentUpgradeAuthority && agentUpgradeRoom == native.Room && PunManager.instance;
        Exception failure = null;
        foreach (var ledger in agentUpgradeLedgers) {
            if (ledger.Hidden == 0) continue;
            if (!authority) { ledger.RestoreDictionaryOnly(); continue; }
            var expected = ledger.Current; var levels = ledger.Hidden;
            var wasWriting = agentUpgradeWriting; agentUpgradeWriting = true;
            try { ApplyAgentUpgradeNative(ledger, levels); } catch (Exception ex) { failure ??= ex; } finally { agentUpgradeWriting = wasWriting; }
            var recorded = ledger.RecordRestored(expected);
            if (recorded > 0) try { SendAgentUpgradeDelta(ledger, recorded); } catch (Exception ex) { failure ??= ex; }
            if (ledger.Hidden > 0) ledger.RestoreDictionaryOnly();
        }
        agentUpgradeLedgers.Clear(); agentUpgradeStats = null; agentUpgradeRoom = null; agentUpgradeAvatar = null; agentUpgradePlayer = null;
        if (failure != null) throw failure;
    }
    /// <summary>
    /// Restoration errors are only logged here, so stopping always finishes. Dispose also unpatches
    /// and clears the ready flag for good.
    /// </summary>
    private void StopAgentUpgradeSuspension(bool dispose = false) {
        try { RestoreAgentUpgradeLedgers(); } catch (Exception ex) { Logger.LogError("Scout upgrade restoration: " + ex); }
        agentUpgradeReadyAvatar = null; agentUpgradeStage = null;
        if (dispose) { agentUpgradesReady = false; agentUpgradePatches?.UnpatchSelf(); }
    }
    private void FailAgentUpgradeSuspension(Exception error) { StopAgentUpgradeSuspension(true); Logger.LogError("Scout upgrade suspension stopped; purchased counters preserved: " + error); }
    /// <summary>
    /// Only a matching, current snapshot with at least one hidden level changes the save.
    /// </summary>
    private bool AgentUpgradeSaveActive(StatsManager stats) => AgentUpgradeLedgerCurrent && ReferenceEquals(stats, agentUpgradeStats) && agentUpgradeLedgers.Any(l => l.Hidden > 0);
    /// <summary>
    /// Replaces each tracked stat dictionary in the save copy with the ledger's ForSave values, so
    /// hidden levels are not lost on save.
    /// </summary>
    private void AddAgentUpgradeSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy) { if (!AgentUpgradeSaveActive(stats)) return; foreach (var ledger in agentUpgradeLedgers) copy[ledger.Stat] = ledger.ForSave(); }
    /// <summary>
    /// Reacts only to purchases by the tracked player on the host while a current snapshot exists,
    /// and not to the mod's own writes. A new sprint purchase is reconciled at once, so it is
    /// hidden too.
    /// </summary>
    private static void AgentUpgradePurchasedPostfix(string _steamID, MethodBase __originalMethod) { var plugin = Current; if (!plugin || !plugin.agentUpgradesReady || plugin.agentUpgradeWriting || !plugin.AgentUpgradeLedgerCurrent || _steamID != plugin.agentUpgradePlayer || !plugin.AgentUpgradeAuthority || plugin.agentUpgradeRoom != plugin.native.Room) return;
        // First throws if no Speed ledger exists, and that failure disables the feature like any
        // other error.
        try { if (__originalMethod.Name != nameof(PunManager.UpgradePlayerSprintSpeed)) return; var ledger = plugin.agentUpgradeLedgers.First(l => l.Upgrade == "Speed"); plugin.ReconcileAgentUpgrade(ledger, 1); }
        catch (Exception ex) { plugin.FailAgentUpgradeSuspension(ex); } }
    /// <summary>
    /// Before a scene restart the host returns restricted and Scout upgrades without unpatching, so
    /// suspension can resume in the next level.
    /// </summary>
    private static void AgentUpgradeScenePrefix() { var plugin = Current; if (plugin && plugin.AgentUpgradeAuthority) { plugin.StopRestrictedUpgradeSuspension(); if (plugin.agentUpgradesReady) plugin.StopAgentUpgradeSuspension(); } }

    /// <summary>
    /// True during a generated level in the Main or Outro state while no restart is running. It is
    /// false if the restart field was not found.
    /// </summary>
    private bool AngryModeGameplay => enabled && hostReady && modEnabled.Value && RunManager.instance && SemiFunc.RunIsLevel() && agentUpgradeRestarting != null
        && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && GameDirector.instance && (GameDirector.instance.currentState == GameDirector.gameState.Main || GameDirector.instance.currentState == GameDirector.gameState.Outro);
    private bool TankModeActive(PlayerAvatar player) => !angryModesFailed && enabled && hostReady && modEnabled.Value && tankError == null && IsTank(player) && tankMode.IsActive(native.Id(player), Time.timeAsDouble);
    /// <summary>
    /// The Angry index is cached per avatar, including -1 when the expression is missing, so the
    /// warning is logged once per avatar and lookups are not repeated. The expression then counts
    /// as active only when the index is valid.
    /// </summary>
    private bool AngryExpression(PlayerAvatar player) {
        if (!player || !player.playerExpression || player.playerExpression.expressions == null) return false;
        if (!angryExpressionIndices.TryGetValue(player, out var index)) {
            index = player.playerExpression.expressions.FindIndex(e => e != null && string.Equals(e.expressionName, "Angry", StringComparison.OrdinalIgnoreCase));
            angryExpressionIndices[player] = index;
            if (index < 0) Logger.LogWarning("Angry expression is unavailable for " + PlayerLabel(player) + "; mode activation disabled for this avatar. Expressions: " + string.Join(", ", player.playerExpression.expressions.Select(e => e?.expressionName ?? "null")));
        }
        return index >= 0 && native.ExpressionActive(player, index);
    }
}
}
