/*
 * Runs three host-side role features from per-frame ticks and Harmony hooks. While the selected
 * agent's inventory blocks its abilities, its purchased upgrades are taken away and tracked in
 * ledgers, then given back when that changes or the context ends. The tank and brawler timed modes
 * start from the avatar's Angry expression. The agent also gets stealth hooks on enemy vision,
 * noise and damage attribution. The session, `LevelGenerator.Instance` (used as a per-level
 * marker) and the static `Current` plugin are shared, and each feature turns itself off on its own
 * failure without touching the others.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs once per tick. It restores ledgers that belong to a different room, player, avatar or
    /// level, waits half a second after the avatar or level changes, and then either gives the
    /// upgrades back or removes them again. Any exception turns the feature off through
    /// FailAgentUpgradeSuspension.
    /// </summary>
    private void TickAgentUpgradeSuspension()
    {
        // Stays false until the upgrade patches are in place, and is cleared again when the
        // feature is disposed.
        if (!agentUpgradesReady) return;
        try
        {
            // Only the authority acts, and only during Main gameplay in a generated level. It also
            // waits while the run is not restarting, which is read through the reflected
            // `agentUpgradeRestarting` field.
            var active = AgentUpgradeAuthority && enabled && hostReady && modEnabled.Value &&
                         assassinError == null && assassinSelected != null && StatsManager.instance &&
                         PunManager.instance && RunManager.instance &&
                         !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel() &&
                         GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main &&
                         LevelGenerator.Instance && LevelGenerator.Instance.Generated;
            // The avatar is found by matching its native id against the selected agent id.
            var avatar = active ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == assassinSelected) : null;
            active = active && avatar && native.CanUse(avatar) && avatar.physGrabber;
            // Ledgers recorded for another context are restored before anything new is recorded.
            // When the feature is inactive, everything is restored and the tick stops.
            if (!active || (agentUpgradeLedgers.Count > 0 && (!AgentUpgradeLedgerCurrent || agentUpgradeRoom != native.Room ||
                agentUpgradePlayer != assassinSelected || agentUpgradeAvatar != avatar || agentUpgradeStage != LevelGenerator.Instance)))
            {
                RestoreAgentUpgradeLedgers();
                agentUpgradeReadyAvatar = null;
                if (!active) return;
            }
            // This settle delay restarts on an avatar or level change. For example, a change at
            // t=10.0 sets the ready time to 10.5, so no suspension happens before then.
            if (agentUpgradeReadyAvatar != avatar || agentUpgradeStage != LevelGenerator.Instance)
            {
                agentUpgradeReadyAvatar = avatar;
                agentUpgradeStage = LevelGenerator.Instance;
                agentUpgradeReadyAt = Time.timeAsDouble + .5;
            }
            if (Time.timeAsDouble < agentUpgradeReadyAt) return;
            // When the inventory allows abilities, the hidden upgrades are given back instead of
            // removed.
            if (AgentInventoryAllowsAbilities(avatar))
            {
                RestoreAgentUpgradeLedgers();
                return;
            }
            // Ledgers are created once per context from the current stat values. The identity
            // fields are recorded at the same time so the mismatch check above can detect a
            // change.
            if (agentUpgradeLedgers.Count == 0)
            {
                agentUpgradeStats = StatsManager.instance;
                agentUpgradeRoom = native.Room;
                agentUpgradeAvatar = avatar;
                agentUpgradePlayer = native.Id(avatar);
                foreach (var name in agentSuspendedUpgradeNames)
                    agentUpgradeLedgers.Add(new AgentUpgradeLedger(agentUpgradePlayer, name, AgentUpgradeValues(agentUpgradeStats, name)));
            }
            // This repeats every tick, so levels gained after the snapshot are also removed.
            // Ledgers with Current 0 return at once.
            foreach (var ledger in agentUpgradeLedgers)
                SuspendAgentUpgrade(ledger);
        }
        catch (Exception error)
        {
            FailAgentUpgradeSuspension(error);
        }
    }

    /// <summary>
    /// Maps the ledger's upgrade name to a PunManager call with a signed level delta. An unknown
    /// name does nothing.
    /// </summary>
    private static void ApplyAgentUpgradeNative(AgentUpgradeLedger ledger, int delta)
    {
        switch (ledger.Upgrade)
        {
            case "Strength":
                PunManager.instance.UpgradePlayerGrabStrength(ledger.Player, delta);
                break;
            case "Range":
                PunManager.instance.UpgradePlayerGrabRange(ledger.Player, delta);
                break;
            case "Throw":
                PunManager.instance.UpgradePlayerThrowStrength(ledger.Player, delta);
                break;
            case "Speed":
                PunManager.instance.UpgradePlayerSprintSpeed(ledger.Player, delta);
                break;
        }
    }

    /// <summary>
    /// Copies a change to other clients in multiplayer only; a delta of 0 is skipped. The command
    /// carries the delta and the second RPC carries the absolute Current value. A missing view
    /// throws, so the caller's catch turns the feature off.
    /// </summary>
    private void SendAgentUpgradeDelta(AgentUpgradeLedger ledger, int delta)
    {
        if (!SemiFunc.IsMultiplayer() || delta == 0) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view || view.ViewID <= 0)
            throw new InvalidOperationException("Agent upgrade sync view is unavailable.");
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, ledger.Player, ledger.Upgrade, delta);
        view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
    }

    /// <summary>
    /// Removes every current level. agentUpgradeWriting is set during the native call so the
    /// purchase postfix ignores this plugin's own write. The previous flag value is put back, so
    /// nested writes keep it set.
    /// </summary>
    private void SuspendAgentUpgrade(AgentUpgradeLedger ledger)
    {
        var count = ledger.Current;
        if (count == 0) return;
        Exception nativeError = null;
        var previous = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try { ApplyAgentUpgradeNative(ledger, -count); }
        catch (Exception error) { nativeError = error; }
        finally { agentUpgradeWriting = previous; }
        // The removal is recorded even when the native call threw. Only the amount the ledger
        // reports as applied is synced, and then the native error is rethrown.
        var applied = ledger.RecordRemoved(count);
        if (applied > 0) SendAgentUpgradeDelta(ledger, -applied);
        if (nativeError != null) throw nativeError;
    }

    /// <summary>
    /// Gives back hidden levels. When the context still matches, this goes through the native
    /// upgrade call plus a sync; otherwise only the ledger's dictionary is restored. The first
    /// error is kept and rethrown after every ledger has been processed and the state cleared, so
    /// one failure does not skip the others.
    /// </summary>
    private void RestoreAgentUpgradeLedgers()
    {
        if (agentUpgradeLedgers.Count == 0) return;
        // This local shadows the `native` field, which is reached below as `this.native`.
        var native = AgentUpgradeLedgerCurrent && AgentUpgradeAuthority && agentUpgradeRoom == this.native.Room &&
                     PunManager.instance;
        Exception error = null;
        foreach (var ledger in agentUpgradeLedgers)
        {
            if (ledger.Hidden == 0) continue;
            if (!native)
            {
                ledger.RestoreDictionaryOnly();
                continue;
            }
            // The value before the call lets RecordRestored tell how much actually came back.
            var before = ledger.Current;
            var delta = ledger.Hidden;
            var previous = agentUpgradeWriting;
            agentUpgradeWriting = true;
            try { ApplyAgentUpgradeNative(ledger, delta); }
            catch (Exception restoreError) { error ??= restoreError; }
            finally { agentUpgradeWriting = previous; }
            var restored = ledger.RecordRestored(before);
            if (restored > 0)
            {
                try { SendAgentUpgradeDelta(ledger, restored); }
                catch (Exception syncError) { error ??= syncError; }
            }
            // Whatever the native call did not return falls back to the dictionary-only restore.
            if (ledger.Hidden > 0) ledger.RestoreDictionaryOnly();
        }
        // Ledgers are cleared even when errors occurred, so a failed restore is not retried.
        agentUpgradeLedgers.Clear();
        agentUpgradeStats = null;
        agentUpgradeRoom = null;
        agentUpgradeAvatar = null;
        agentUpgradePlayer = null;
        if (error != null) throw error;
    }

    /// <summary>
    /// Restore errors are logged here, not thrown. With dispose, the feature is also marked not
    /// ready and its patches are removed.
    /// </summary>
    private void StopAgentUpgradeSuspension(bool dispose = false)
    {
        try { RestoreAgentUpgradeLedgers(); }
        catch (Exception error) { Logger.LogError("Agent upgrade restoration: " + error); }
        agentUpgradeReadyAvatar = null;
        agentUpgradeStage = null;
        if (!dispose) return;
        agentUpgradesReady = false;
        agentUpgradePatches?.UnpatchSelf();
    }

    /// <summary>
    /// A failure always disposes the feature, so it stays off until it is set up again.
    /// </summary>
    private void FailAgentUpgradeSuspension(Exception error)
    {
        StopAgentUpgradeSuspension(true);
        Logger.LogError("Agent upgrade suspension stopped; purchased counters preserved: " + error);
    }

    /// <summary>
    /// The save override applies only to the StatsManager that was snapshotted, and only while at
    /// least one level is hidden.
    /// </summary>
    private bool AgentUpgradeSaveActive(StatsManager stats) =>
        AgentUpgradeLedgerCurrent && stats == agentUpgradeStats && agentUpgradeLedgers.Any(l => l.Hidden > 0);

    /// <summary>
    /// Replaces each suspended stat's entry in the save copy with the ledger's ForSave values, so a
    /// save made during suspension does not use the reduced live values.
    /// </summary>
    private void AddAgentUpgradeSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
    {
        if (!AgentUpgradeSaveActive(stats)) return;
        foreach (var ledger in agentUpgradeLedgers)
            copy[ledger.Stat] = ledger.ForSave();
    }

    /// <summary>
    /// Runs after the native upgrade methods. When the tracked player gains a level during
    /// suspension, it is removed again at once. The guards skip this plugin's own writes, other
    /// players, other rooms and non-authority clients.
    /// </summary>
    private static void AgentUpgradePurchasedPostfix(string _steamID, MethodBase __originalMethod)
    {
        var plugin = Current;
        if (!plugin || !plugin.agentUpgradesReady || plugin.agentUpgradeWriting ||
            !plugin.AgentUpgradeLedgerCurrent || _steamID != plugin.agentUpgradePlayer ||
            !plugin.AgentUpgradeAuthority || plugin.agentUpgradeRoom != plugin.native.Room) return;
        try
        {
            // The patched method name picks the ledger kind, and any other name falls back to
            // Speed. First throws when no ledger of that kind exists, and the catch then turns the
            // feature off.
            var kind = __originalMethod.Name == "UpgradePlayerGrabStrength" ? "Strength" :
                       __originalMethod.Name == "UpgradePlayerGrabRange" ? "Range" :
                       __originalMethod.Name == "UpgradePlayerThrowStrength" ? "Throw" :
                       "Speed";
            var ledger = plugin.agentUpgradeLedgers.First(l => l.Upgrade == kind);
            plugin.SuspendAgentUpgrade(ledger);
        }
        catch (Exception error) { plugin.FailAgentUpgradeSuspension(error); }
    }

    /// <summary>
    /// Before a scene change, the authority gives upgrades back without disposing the feature, so
    /// suspension can start again in the next level.
    /// </summary>
    private static void AgentUpgradeScenePrefix()
    {
        var plugin = Current;
        if (plugin && plugin.agentUpgradesReady && plugin.AgentUpgradeAuthority)
            plugin.StopAgentUpgradeSuspension();
    }

    /// <summary>
    /// True only in a generated run level in the Main or Finale state, and never while the run is
    /// restarting. The null check guards the reflected field before it is read.
    /// </summary>
    private bool AngryModeGameplay =>
        enabled && hostReady && modEnabled.Value && RunManager.instance && SemiFunc.RunIsLevel() &&
        agentUpgradeRestarting != null && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) &&
        LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance &&
        (GameDirector.instance.currentState == GameDirector.gameState.Main ||
         GameDirector.instance.currentState == GameDirector.gameState.Finale);

    private bool TankModeActive(PlayerAvatar player) =>
        !angryModesFailed && enabled && hostReady && modEnabled.Value && tankError == null && IsTank(player) &&
        tankMode.IsActive(native.Id(player), Time.timeAsDouble);

    /// <summary>
    /// The Angry expression index is cached per avatar, including -1 when it is missing. The
    /// warning is therefore logged once per avatar until the cache is cleared by a room or level
    /// change.
    /// </summary>
    private bool AngryExpression(PlayerAvatar player)
    {
        if (!player || !player.playerExpression || player.playerExpression.expressions == null) return false;
        if (!angryExpressionIndices.TryGetValue(player, out var index))
        {
            index = player.playerExpression.expressions.FindIndex(e => e != null &&
                string.Equals(e.expressionName, "Angry", StringComparison.OrdinalIgnoreCase));
            angryExpressionIndices[player] = index;
            if (index < 0)
                Logger.LogWarning("Angry expression is unavailable for " + PlayerLabel(player) +
                                  "; mode activation disabled for this avatar. Expressions: " +
                                  string.Join(", ", player.playerExpression.expressions.Select(e => e?.expressionName ?? "null")));
        }
        return index >= 0 && native.ExpressionActive(player, index);
    }

    /// <summary>
    /// Updates both timed modes each tick. The room and level markers reset the expression cache
    /// and tank invincibility, then both modes get the current context. An exception sets
    /// angryModesFailed, which keeps these modes off for good while the other roles keep working.
    /// </summary>
    private void TickAngryModesSafely()
    {
        if (angryModesFailed) return;
        try
        {
            if (angryModeRoom != session)
            {
                angryModeRoom = session;
                angryModeStage = null;
                angryExpressionIndices.Clear();
                ClearTankInvincibility();
            }
            // The level marker only moves during gameplay, so it keeps the previous level while
            // the next one loads.
            if (AngryModeGameplay && angryModeStage != LevelGenerator.Instance)
            {
                angryModeStage = LevelGenerator.Instance;
                angryExpressionIndices.Clear();
                ClearTankInvincibility();
            }
            tankMode.Context(session, angryModeStage);
            brawlerMode.Context(session, angryModeStage);
            TickBrawlerPower();

            var modesEnabled = enabled && hostReady && modEnabled.Value;
            var tank = modesEnabled ? CurrentTank() : null;
            var brawler = modesEnabled
                ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == meleeSpecialistSelected)
                : null;
            // A time scale of 0 counts as paused, so activation and notices are held back.
            var gameplay = AngryModeGameplay && Time.timeScale > 0f;
            var now = Time.timeAsDouble;

            // The tank mode gets the selected id, whether it is eligible, whether it is ready
            // (health initialized, read by reflection), whether the Angry expression is showing,
            // and the time. A true result means it should activate now.
            if (tankMode.Tick(tankRules.Selected,
                modesEnabled && tank && tankError == null, gameplay && tankError == null && native.CanUse(tank) &&
                                                        (bool)healthReady.GetValue(tank.playerHealth), AngryExpression(tank), now))
                tankMode.Activate(tankRules.Selected, now);

            var brawlerPowerReady = gameplay && BrawlerPowerReady(brawler);
            if (brawlerMode.Tick(meleeSpecialistSelected,
                modesEnabled && brawler && native.CanUse(brawler) && brawlerPowerStrength != null,
                brawlerPowerReady, AngryExpression(brawler), now))
            {
                // Brawler mode is activated only when its power actually started.
                if (StartBrawlerPower(brawler)) brawlerMode.Activate(meleeSpecialistSelected, now);
            }
            // The power is stopped whenever brawler mode is not active for the selected id,
            // including when it never started.
            if (!brawlerMode.IsActive(meleeSpecialistSelected, now)) StopBrawlerPower();

            TickTankInvincibility();
            // Invincibility is updated even outside gameplay, but notices are sent only during
            // gameplay.
            if (!gameplay) return;
            SendModeNotice(tankMode, true);
            SendModeNotice(brawlerMode, false);
        }
        catch (Exception error)
        {
            angryModesFailed = true;
            StopAngryModes();
            Logger.LogError("Angry-expression modes stopped; other role abilities retained: " + error);
        }
    }

    /// <summary>
    /// Sends the front queued mode message as the player's chat or text-to-speech. It is skipped
    /// while a role announcement for that player is pending or the voice is already speaking.
    /// Reserve runs before the send attempt, and a send failure is only logged.
    /// </summary>
    private void SendModeNotice(TimedRoleModeRules mode, bool isTank)
    {
        var message = mode.Peek();
        if (message == null) return;
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == message.Player);
        if (!native.CanUse(player) || roleAnnouncements.Any(a => a.Id == message.Player)) return;
        if (!(roleVoiceChat?.GetValue(player) is PlayerVoiceChat voice) || !voice || !voice.ttsVoice ||
            agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)) return;
        var locale = SemiFunc.LocaleGetCode();
        var text = TimedRoleModeText.Message(isTank, message.Kind, locale);
        mode.Reserve();
        // Japanese locales pass "ja-JP" as the voice language; every other locale passes null.
        try { player.ChatMessageSend(text, BudgetRecoveryText.IsJapanese(locale) ? "ja-JP" : null); }
        catch (Exception error) { Logger.LogWarning("Mode notification failed: " + error.GetBaseException().Message); }
    }

    /// <summary>
    /// Cancels both modes and undoes their side effects.
    /// </summary>
    private void StopAngryModes()
    {
        tankMode.Cancel(false);
        brawlerMode.Cancel(false);
        StopBrawlerPower();
        ClearTankInvincibility();
    }

    /// <summary>
    /// Checks role ownership without the inventory check: the host or singleplayer, the current
    /// room, the selected id and a usable avatar.
    /// </summary>
    private bool HasAgentRole(PlayerAvatar player) =>
        enabled && hostReady && mapReady && modEnabled.Value && assassinError == null && assassinSelected != null &&
        GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && player &&
        native.Id(player) == assassinSelected && native.CanUse(player);

    /// <summary>
    /// Adds the inventory check on top of HasAgentRole; the stealth hooks depend on this full
    /// check.
    /// </summary>
    private bool IsAssassin(PlayerAvatar player) =>
        HasAgentRole(player) && AgentInventoryAllowsAbilities(player);

    /// <summary>
    /// Checks the reflected fields first and then installs every agent patch. Any failure stores
    /// assassinError, which makes HasAgentRole false, and removes the patches already applied.
    /// </summary>
    private void InitializeAssassin()
    {
        try
        {
            foreach (var field in new[] { assassinVoiceOwner, assassinAvatarNoise, assassinVoiceNoise, assassinCrawl,
                         assassinCrouch, assassinTumble })
            {
                if (field == null) throw new MissingFieldException("Agent game API changed.");
            }

            InitializeAgentInventory();
            InitializeAssassinDamageFields();
            assassinPatches = new Harmony("Guest-Role.Assassin");
            InitializeAgentInventoryCompatibility();
            assassinPatches.Patch(AccessTools.Method(typeof(EnemyVision), "VisionTrigger"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(AssassinVisionPrefix)));
            InitializeAssassinDamagePatches();
            InitializeAgentEnergyPatches();
            // Footsteps and landings share the movement noise hooks.
            foreach (var method in new[] { "Footstep", "LandRPC" })
            {
                assassinPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), method),
                    prefix: new HarmonyMethod(typeof(AssassinMovementHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(AssassinMovementHooks), "Finalizer"));
            }
            assassinPatches.Patch(AccessTools.Method(typeof(PlayerVoiceChat), "Update"),
                prefix: new HarmonyMethod(typeof(AssassinVoiceHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(AssassinVoiceHooks), "Finalizer"));
        }
        catch (Exception error)
        {
            assassinError = error.GetBaseException().Message;
            Logger.LogError("Agent unavailable; other roles retained: " + error);
            try { assassinPatches?.UnpatchSelf(); }
            catch (Exception cleanupError) { Logger.LogError("Agent patch cleanup failed; role remains disabled: " + cleanupError); }
        }
    }

    /// <summary>
    /// Changing the selection clears the cached avatar, the vision delays and the radar state.
    /// </summary>
    private void SelectAssassin(string id)
    {
        assassinSelected = id; assassinAvatar = null; assassinRules.Reset();
        agentRadar.Reset(); agentRadarFailed = false;
    }

    /// <summary>
    /// Resets per-room, per-level and per-avatar state before running the radar. The radar runs
    /// only when the inventory allows abilities. A failure stores assassinError and clears the
    /// selection.
    /// </summary>
    private void TickAssassinSafely()
    {
        try
        {
            if (assassinRoom != session) { SelectAssassin(null); assassinRoom = session; }
            if (assassinStage != LevelGenerator.Instance) { assassinRules.Reset(); agentRadar.Reset(); assassinStage = LevelGenerator.Instance; }
            if (!hostReady || !modEnabled.Value || assassinSelected == null)
            {
                assassinRules.Reset();
                agentRadar.Reset();
                return;
            }
            var avatar = assassinSelected == null ? null : SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == assassinSelected);
            if (!HasAgentRole(avatar))
            {
                assassinRules.Reset();
                agentRadar.Reset();
                assassinAvatar = null;
                return;
            }
            if (assassinAvatar != avatar)
            {
                assassinAvatar = avatar;
                assassinRules.Reset();
                agentRadar.Reset();
            }
            if (!AgentInventoryAllowsAbilities(avatar))
            {
                assassinRules.Reset();
                return;
            }
            TickAgentRadarSafely(avatar);
        }
        catch (Exception error)
        {
            assassinError = error.GetBaseException().Message;
            SelectAssassin(null);
            Logger.LogError("Agent stopped: " + error);
        }
    }

    /// <summary>
    /// Runs before enemy vision triggers. Returning true lets the original method run, and
    /// returning false suppresses this trigger. The needed count uses the normal threshold when the
    /// player is near, the crawl threshold when crawling, and the crouch threshold when crouching
    /// or tumbling.
    /// </summary>
    private static bool AssassinVisionPrefix(EnemyVision __instance, int playerID, PlayerAvatar player, bool playerNear)
    {
        var plugin = Current;
        if (!plugin || !plugin.IsAssassin(player)) return true;
        var needed = playerNear ? __instance.VisionsToTrigger
            : (bool)assassinCrawl.GetValue(player) ? __instance.VisionsToTriggerCrawl
            : (bool)assassinCrouch.GetValue(player) || (bool)assassinTumble.GetValue(player) ? __instance.VisionsToTriggerCrouch
            : __instance.VisionsToTrigger;
        // The key puts the vision instance id in the high 32 bits and the player id in the low 32.
        // Casting through uint stops a negative id from sign-extending over the other half. For
        // example, playerID 5 always fills only the low bits with 5.
        var key = ((long)(uint)__instance.GetInstanceID() << 32) | (uint)playerID;
        // When Delay reports the sighting should be held back, the player's trigger flag is
        // cleared as well.
        if (!plugin.assassinRules.Delay(key, needed, Time.timeAsDouble)) return true;
        if (__instance.VisionTriggered.ContainsKey(playerID)) __instance.VisionTriggered[playerID] = false;
        return false;
    }

    /// <summary>
    /// Saves the avatar's noise value and disables enemy investigation for that value raised to at
    /// least 1. The saved value in __state lets the finalizer undo changes made by the original
    /// method.
    /// </summary>
    private static void AssassinMovementPrefix(PlayerAvatar __instance, out float? __state)
    {
        __state = null;
        var plugin = Current;
        if (!plugin || !plugin.IsAssassin(__instance)) return;
        __state = (float)assassinAvatarNoise.GetValue(__instance);
        __instance.OverrideDisableEnemyInvestigate(Mathf.Max(1f, __state.Value));
    }

    /// <summary>
    /// Writes the saved noise value back. __state is null for non-agents, so nothing is changed for
    /// them. Returning __exception leaves exceptions unchanged.
    /// </summary>
    private static Exception AssassinMovementFinalizer(PlayerAvatar __instance, float? __state, Exception __exception)
    {
        if (__state.HasValue && __instance)
            assassinAvatarNoise.SetValue(__instance, __state.Value);
        return __exception;
    }

    /// <summary>
    /// The voice owner is read through reflection; it works the same way as the movement prefix.
    /// </summary>
    private static void AssassinVoicePrefix(PlayerVoiceChat __instance, out float? __state)
    {
        __state = null;
        var plugin = Current;
        if (!plugin || !plugin.IsAssassin(assassinVoiceOwner.GetValue(__instance) as PlayerAvatar)) return;
        __state = (float)assassinVoiceNoise.GetValue(__instance);
        __instance.OverrideDisableEnemyInvestigate(Mathf.Max(1f, __state.Value));
    }

    private static Exception AssassinVoiceFinalizer(PlayerVoiceChat __instance, float? __state, Exception __exception)
    {
        // The saved value is written back with this frame's time subtracted when it is
        // non-negative. For example, 0.5 with a deltaTime of 0.016 becomes 0.484, while negative
        // values are left as they are.
        if (__state.HasValue && __instance)
            assassinVoiceNoise.SetValue(__instance, __state.Value >= 0 ? __state.Value - Time.deltaTime : __state.Value);
        return __exception;
    }

    private static void InitializeAssassinDamageFields()
    {
        foreach (var field in new[] { assassinDamageOwner, assassinDamageOverride, assassinEnemyHealthOwner,
                     assassinEnemyTarget, assassinEnemyVision })
        {
            if (field == null) throw new MissingFieldException("Agent damage attribution API changed.");
        }
    }

    /// <summary>
    /// Patches hit, collision and enemy-hurt paths for damage attribution. The ninja vision postfix
    /// is added only when that external method is found.
    /// </summary>
    private void InitializeAssassinDamagePatches()
    {
        assassinPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
            prefix: new HarmonyMethod(typeof(AssassinHitHooks), "Prefix"),
            finalizer: new HarmonyMethod(typeof(AssassinHitHooks), "Finalizer"));
        assassinPatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
            prefix: new HarmonyMethod(typeof(AssassinCollisionHooks), "Prefix"),
            finalizer: new HarmonyMethod(typeof(AssassinCollisionHooks), "Finalizer"));
        assassinPatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"),
            prefix: new HarmonyMethod(typeof(Plugin), "AssassinDamagePrefix"));
        var ninjaDetection = AccessTools.Method("ZALDEDEX.StageRoles.UtilityRoleRuntime:ShouldDelayNinjaVision");
        if (ninjaDetection != null)
            assassinPatches.Patch(ninjaDetection, postfix: new HarmonyMethod(typeof(Plugin), nameof(AssassinNinjaPostfix)));
    }

    /// <summary>
    /// This uses HasAgentRole, so agent role holders are never delayed by that other vision rule,
    /// whatever their inventory state.
    /// </summary>
    private static void AssassinNinjaPostfix(PlayerAvatar player, ref bool __result)
    {
        if (Current && Current.HasAgentRole(player)) __result = false;
    }

    /// <summary>
    /// Finds the attacker in this order: a melee weapon source, the player's own tumble collider,
    /// the override field, the first player grabbing the object, the owner field, and finally the
    /// grabbed object's last holder.
    /// </summary>
    private PlayerAvatar AssassinAttackOwner(HurtCollider hit)
    {
        var source = hit.GetComponent<MeleeSpecialistWeaponSource>();
        if (source && source.Player) return source.Player;
        var tumble = hit.GetComponentInParent<PlayerTumble>();
        if (tumble && tumble.hurtCollider == hit) return tumble.playerAvatar;
        if (assassinDamageOverride.GetValue(hit) is PlayerAvatar direct && direct) return direct;
        var grabbed = hit.GetComponentInParent<PhysGrabObject>();
        if (grabbed && grabbed.playerGrabbing.Count > 0) return grabbed.playerGrabbing[0].playerAvatar;
        if (assassinDamageOwner.GetValue(hit) is PlayerAvatar owner && owner) return owner;
        return grabbed ? meleeSpecialistLastHolder.GetValue(grabbed) as PlayerAvatar : null;
    }

    /// <summary>
    /// A hit counts as firearm damage for a bullet, or for a laser that belongs to a laser gun or a
    /// laser cart.
    /// </summary>
    private static bool AssassinFirearmHit(HurtCollider hit)
    {
        if (hit.GetComponentInParent<ItemGunBullet>()) return true;
        var laser = hit.GetComponentInParent<SemiLaser>();
        if (!laser) return false;
        var gun = hit.GetComponentInParent<ItemGunLaser>();
        if (gun && gun.semiLaser == laser) return true;
        var cart = hit.GetComponentInParent<ItemCartLaser>();
        return cart && cart.semiLaser == laser;
    }
}
