/*
 * Runs, on the master client or in single player, a timed "copy" ability for one selected player,
 * plus hooks that credit melee-specialist hits and explosions. TickMimicSafely drives the copy
 * each frame. When the selected player shows the Victory expression while grabbing an ally's
 * health socket or a tumbling ally, BeginMimic gives the player that ally's upgrade levels, health
 * and weapons, and records the change per kind in mimicUpgrades. EndMimic and the save filter use
 * those deltas to undo only what the copy added. A separate Health-upgrade ledger hides levels
 * from the selected player, and a transpiler on PlayerHealthGrab.Update drops copying players from
 * health-sharing donor lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin
{
    /// <summary>
    /// Runs even when the hit threw. It restores the collider's damage and stun, then drops the
    /// in-flight record. A combo step is committed only if the hit finished cleanly and the health
    /// read through comboHealth fell below BeforeHealth. For example, 100 falling to 80 commits,
    /// while 100 staying 100 does not. Returning __exception unchanged lets any error propagate.
    /// </summary>
    private static Exception MeleeSpecialistHitFinalizer(HurtCollider __instance, MeleeSpecialistHitState __state,
        Exception __exception)
    {
        // With no state, the prefix recorded nothing, so there is nothing to undo.
        if (__state is not { } state) return __exception;
        // The collider may have been destroyed during the hit. The record is still removed below.
        if (__instance)
        {
            __instance.enemyDamage = state.Original;
            state.Stun?.Restore(__instance);
        }
        state.Owner.meleeSpecialistHits.Remove(__instance);
        if (object.ReferenceEquals(__exception, null) && state.Health
            && (int)comboHealth.GetValue(state.Health) < state.BeforeHealth)
        {
            // A hit landed through a tumbling melee specialist extends the tumble chain instead of
            // the attack combo.
            if (state.TumblePlayer && state.Owner.IsMeleeSpecialist(state.TumblePlayer))
                state.Owner.brawlerTumbleChain.Commit(state.HitTime);
            else if (state.Attack != null)
                state.Owner.meleeCombo.Commit(state.Attack, state.Step, state.HitTime);
        }
        return __exception;
    }
    /// <summary>
    /// Returning false skips the game's self-damage. That happens only for a melee specialist's
    /// tumble while the chain reports PreventSelfDamage at the current time.
    /// </summary>
    private static bool BrawlerTumbleSelfDamagePrefix(PlayerTumble __instance)
    {
        Plugin brawler = Current;
        return !brawler || !__instance || !brawler.IsMeleeSpecialist(__instance.playerAvatar)
            || !brawler.brawlerTumbleChain.PreventSelfDamage(Time.timeAsDouble);
    }
    /// <summary>
    /// Attaches the window lazily, so all hits from one collider share a single Attack until
    /// BrawlerHitboxEnabled replaces it.
    /// </summary>
    private static BrawlerAttack AttackFor(HurtCollider collider)
        => (collider.GetComponent<BrawlerAttackWindow>() ?? collider.gameObject.AddComponent<BrawlerAttackWindow>()).Attack;
    private static void BrawlerHitboxEnabled(HurtCollider __instance)
    {
        BrawlerAttackWindow window = __instance.GetComponent<BrawlerAttackWindow>();
        // A fresh Attack on enable keeps a new swing's hits from counting as the previous swing's.
        if (window) window.Attack = new();
    }
    /// <summary>
    /// Pushes the user and the attack onto two parallel stacks, so an explosion spawned during the
    /// original call can be attributed. __state tells the finalizer to pop both, which keeps the
    /// stacks equal in length.
    /// </summary>
    private static void MeleeSpecialistExplosionPrefix(ItemMeleeInflatableHammer __instance, out bool __state)
    {
        __state = false;
        Plugin brawler = Current;
        if (!brawler || !brawler.MeleeSpecialistAuthority || !brawler.mapReady) return;
        brawler.meleeSpecialistExplosions.Push(brawler.MeleeSpecialistMeleeUser(__instance));
        HurtCollider collider = __instance.GetComponentInChildren<HurtCollider>(true);
        brawler.meleeSpecialistExplosionAttacks.Push(collider ? AttackFor(collider) : new());
        __state = true;
    }
    /// <summary>
    /// Pops only when the prefix pushed, even if the original threw. The Count check avoids popping
    /// an empty stack.
    /// </summary>
    private static Exception MeleeSpecialistExplosionFinalizer(bool __state, Exception __exception)
    {
        if (__state && Current && Current.meleeSpecialistExplosions.Count > 0)
        {
            Current.meleeSpecialistExplosions.Pop();
            Current.meleeSpecialistExplosionAttacks.Pop();
        }
        return __exception;
    }
    /// <summary>
    /// Peeks rather than pops, because the finalizer owns the pop. Explosions spawned outside a
    /// prefix/finalizer window find empty stacks and stay untagged. Sources that are neither melee
    /// specialist nor assassin are also left untagged.
    /// </summary>
    private static void MeleeSpecialistExplosionSpawned(ParticlePrefabExplosion __result)
    {
        Plugin brawler = Current;
        if (!brawler || !__result || brawler.meleeSpecialistExplosions.Count == 0 || !__result.HurtCollider) return;
        PlayerAvatar source = brawler.meleeSpecialistExplosions.Peek();
        if (!brawler.IsMeleeSpecialist(source) && !brawler.IsAssassin(source)) return;
        MeleeSpecialistWeaponSource taggedSource = __result.HurtCollider.GetComponent<MeleeSpecialistWeaponSource>()
            ?? __result.HurtCollider.gameObject.AddComponent<MeleeSpecialistWeaponSource>();
        taggedSource.Player = source;
        taggedSource.Attack = brawler.meleeSpecialistExplosionAttacks.Peek();
    }

    /// <summary>
    /// EndMimic clears both mimicOwner and mimicUpgrades, which ends this state.
    /// </summary>
    private bool MimicCopyActive(PlayerAvatar p)
        => p && p == mimicOwner && mimicUpgrades.Count > 0;

    /// <summary>
    /// Returns the live StatsManager dictionary, for example "Health" becomes playerUpgradeHealth,
    /// so writes change game stats directly.
    /// </summary>
    private Dictionary<string, int> MimicValues(string kind)
        => (Dictionary<string, int>)AccessTools.Field(typeof(StatsManager), "playerUpgrade" + kind).GetValue(StatsManager.instance);

    /// <summary>
    /// Missing ids read as 0, and negative levels clamp to 0.
    /// </summary>
    private static int MimicLevel(Dictionary<string, int> values, string id)
        => values.TryGetValue(id, out int n) ? Math.Max(0, n) : 0;

    private void InitializeMimic()
    {
        try
        {
            // Zip pairs each kind with its PunManager method, and entries beyond the shorter array
            // are ignored. Any missing member throws before patching starts.
            foreach ((string kind, string method) in mimicKinds.Zip(mimicMethods))
                if (AccessTools.Field(typeof(StatsManager), "playerUpgrade" + kind) == null
                    || AccessTools.Method(typeof(PunManager), method, new[] { typeof(string), typeof(int) }) == null)
                    throw new MissingMemberException("Mimic upgrade API: " + kind);
            if (AccessTools.Field(typeof(PlayerAvatar), "healthGrab") == null)
                throw new MissingFieldException("Mimic health-sharing target API changed.");
            mimicPatches = new("Guest-Role.Mimic");
            // Scene changes, restarts, loads and stat resets end the copy first. Priority 800 puts
            // this prefix ahead of lower-priority prefixes.
            foreach (string name in new[] { "ChangeLevel", "RestartScene", "ResetProgress" })
                mimicPatches.Patch(AccessTools.Method(typeof(RunManager), name), prefix: new(typeof(Plugin), nameof(MimicExitPrefix)) { priority = 800 });
            mimicPatches.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch)), prefix: new(typeof(Plugin), nameof(MimicExitPrefix)) { priority = 800 });
            foreach (string name in new[] { "LoadGame", "ResetAllStats" })
                mimicPatches.Patch(AccessTools.Method(typeof(StatsManager), name), prefix: new(typeof(Plugin), nameof(MimicExitPrefix)) { priority = 800 });
            InitializeMimicHealthSharing();
            InitializeMimicItems();
        }
        catch (Exception e)
        {
            // A non-null mimicError makes TickMimicSafely undo everything and skip copy work.
            mimicError = e.GetBaseException().Message;
            mimicPatches?.UnpatchSelf();
            Logger.LogError("Mimic unavailable: " + e);
        }
    }

    private void SelectMimic(string id)
    {
        // Re-selecting the same id does nothing, so an active copy survives. A new id first undoes
        // the previous copy and hidden health.
        if (mimicSelected == id) return;
        EndMimic(false);
        StopMimicHealth();
        mimicSelected = id;
        mimicRoom = session;
        mimicLatched = false;
    }
    private static void MimicExitPrefix()
    {
        Plugin instance = Current;
        // Only the master client or single player acts. mimicLeaving blocks copying and health
        // hiding until a new LevelGenerator appears.
        if (!instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        instance.mimicLeaving = true;
        instance.EndMimic(false);
        instance.StopMimicHealth();
    }
    /// <summary>
    /// Order matters. A session change clears the selection, a level change resets names and the
    /// leaving flag, and an inactive plugin undoes everything. Only then come expiry, the crouch
    /// gesture and starting a copy. mimicLatched requires the grab condition to lapse before
    /// another copy can begin, so one continuous grab triggers one copy.
    /// </summary>
    private void TickMimicSafely()
    {
        try
        {
            if (mimicRoom != session)
            {
                EndMimic(false);
                StopMimicHealth();
                mimicSelected = null;
                mimicRoom = session;
                mimicStage = null;
            }
            // Compares by reference, so a destroyed generator still counts as a change.
            if (mimicStage != (object)LevelGenerator.Instance)
            {
                EndMimic(false);
                StopMimicHealth();
                mimicNames.Reset();
                mimicStage = LevelGenerator.Instance;
                mimicLeaving = false;
                mimicLatched = false;
            }
            if (!enabled || !hostReady || !modEnabled.Value || mimicError != null || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                EndMimic(false);
                StopMimicHealth();
                return;
            }
            // Returning stashed items still runs when the readiness checks below return early.
            TickMimicOriginalItems();
            if (mimicLeaving || !mapReady || !StatsManager.instance || !PunManager.instance || Time.timeScale <= 0f)
                return;
            PlayerAvatar p = mimicSelected == null ? null : SemiFunc.PlayerGetList().FirstOrDefault(a => a && native.Id(a) == mimicSelected);
            TickMimicHealth(p);
            // A missing or unusable player ends silently and unlatches.
            if (!p || !native.CanUse(p)) { EndMimic(false); mimicLatched = false; return; }
            // Expiry sets the latch, so a grab that is still held does not restart the copy at
            // once.
            if (MimicCopyActive(p) && mimicDuration.Expired(Time.timeAsDouble)) { EndMimic(true); mimicLatched = true; return; }
            TickMimicItems(p);
            bool crouch = (bool)trapperCrouch.GetValue(p);
            if (MimicCopyActive(p) && mimicGesture.Observe(crouch, Time.timeAsDouble))
            {
                EndMimic(true); mimicLatched = true; return;
            }
            PlayerAvatar ally = MimicCopyTarget(p);
            // Having no valid target clears the latch, which allows the next grab to begin a copy.
            if (!ally || ally == p || !native.CanUse(ally)) { mimicLatched = false; return; }
            if (mimicLatched) return;
            mimicLatched = true;
            BeginMimic(p, ally);
        }
        catch (Exception e)
        {
            mimicError = e.GetBaseException().Message;
            Logger.LogError("Mimic stopped: " + e);
            try { EndMimic(false); StopMimicHealth(); }
            catch (Exception cleanup) { Logger.LogError(cleanup); }
        }
    }
    private void BeginMimic(PlayerAvatar p, PlayerAvatar ally)
    {
        // A running copy is never replaced. It must end first.
        if (mimicUpgrades.Count > 0) return;
        // The ally's weapons, levels and health are captured before EndMimic and the owner's own
        // changes can alter them.
        List<MimicWeapon> weapons = SnapshotMimicWeapons(ally);
        int[] target = mimicKinds.Select(k => MimicCopiedLevel(k, native.Id(ally))).ToArray();
        int hp = native.Health(ally), max = native.MaxHealth(ally);
        EndMimic(false);
        // Stashed originals from an earlier copy would be overwritten, so this throws.
        // TickMimicSafely catches it and disables the feature.
        if (mimicOriginals.Count > 0)
            throw new InvalidOperationException("Original inventory return is still pending.");
        mimicShareAttempts.StartCopy(Time.timeAsDouble);
        StopMimicHealth();
        int oldHp = native.Health(p);
        foreach (string upgrade in KingRules.Upgrades)
            WithdrawKingForRoleUpgrade(native.Id(p), upgrade);
        mimicOwner = p;
        mimicOriginalHP = oldHp;
        mimicOriginalMax = native.MaxHealth(p);
        mimicCopiedMax = max;
        for (int i = 0; i < mimicKinds.Length; i++)
        {
            Dictionary<string, int> values = MimicValues(mimicKinds[i]);
            MimicUpgrade entry = new() { Kind = mimicKinds[i], Player = native.Id(p), Values = values };
            mimicUpgrades.Add(entry);
            // Delta is set in finally, so a partly failed write still records the real change. For
            // example, going from 2 to a target of 5 records 3.
            int before = MimicLevel(values, entry.Player);
            try { SetMimicUpgrade(entry, target[i]); }
            finally { entry.Delta = MimicLevel(values, entry.Player) - before; }
        }
        SetTankHealth(p, hp, max);
        mimicHPSet = true;
        // immediate skips the half-second delay in TickMimicHealth.
        TickMimicHealth(p, true);
        StopMimicHealthSharing(p);
        StashMimicOriginals(p);
        SpawnMimicWeapons(p, weapons);
        mimicDuration.Start(Time.timeAsDouble);
        // Seeds the gesture with the current crouch, so a crouch already held is not counted.
        mimicGesture.Reset((bool)trapperCrouch.GetValue(p));
        MimicSay(p, "コピー", "Copy");
    }
    /// <summary>
    /// Health is written straight to the dictionary. Other kinds go through the paired PunManager
    /// method with a signed step, for example 2 to 5 passes +3. agentUpgradeWriting is raised
    /// during the write and restored to its prior value even on error. Other clients get the step
    /// RPC for non-Health kinds and always the final value.
    /// </summary>
    private void SetMimicUpgrade(MimicUpgrade entry, int target)
    {
        int before = MimicLevel(entry.Values, entry.Player), direction = target - before;
        if (direction == 0) return;
        bool oldFlag = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try
        {
            if (entry.Kind == "Health") entry.Values[entry.Player] = target;
            else AccessTools.Method(typeof(PunManager), mimicMethods[Array.IndexOf(mimicKinds, entry.Kind)], new[] { typeof(string), typeof(int) }).Invoke(PunManager.instance, new object[] { entry.Player, direction });
        }
        finally { agentUpgradeWriting = oldFlag; }
        if (SemiFunc.IsMultiplayer())
        {
            PhotonView v = PunManager.instance.GetComponent<PhotonView>();
            if (entry.Kind != "Health")
                v.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, entry.Player, entry.Kind, direction);
            v.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgrade" + entry.Kind, entry.Player, MimicLevel(entry.Values, entry.Player));
        }
    }
    /// <summary>
    /// Each kind is restored with MimicRules.Restore from its current level and Delta. Max-health
    /// gains made during the copy carry over. For example, original max 100, copied max 120 and
    /// current max 140 give maxDelta 20, so max becomes 120 and HP becomes min(original HP, 120).
    /// Dead players stay at 0.
    /// </summary>
    private void EndMimic(bool speak)
    {
        mimicDuration.Clear();
        mimicShareAttempts.Reset();
        CleanupMimicItems();
        PlayerAvatar p = mimicOwner;
        if (mimicUpgrades.Count > 0) StopMimicHealth();
        // Writes go through PunManager only on the master client in the same session. Otherwise
        // only the stored dictionary is corrected.
        bool live = p && StatsManager.instance && PunManager.instance && native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && mimicRoom == session;
        int maxDelta = live && mimicHPSet ? native.MaxHealth(p) - mimicCopiedMax : 0;
        foreach (MimicUpgrade entry in mimicUpgrades)
        {
            int desired = MimicRules.Restore(MimicLevel(entry.Values, entry.Player), entry.Delta);
            int before = MimicLevel(entry.Values, entry.Player);
            try
            {
                // If StatsManager now holds a different dictionary, only the recorded one is
                // written.
                if (live && entry.Values == MimicValues(entry.Kind)) SetMimicUpgrade(entry, desired);
                else entry.Values[entry.Player] = desired;
            }
            finally { entry.Delta -= before - MimicLevel(entry.Values, entry.Player); }
        }
        bool restored = live && mimicUpgrades.Count > 0;
        bool dead = live && (native.IsDead(p) || native.Health(p) <= 0);
        if (restored)
        {
            int max = Math.Max(1, mimicOriginalMax + maxDelta);
            SetTankHealth(p, dead ? 0 : Math.Min(mimicOriginalHP, max), max);
        }
        mimicUpgrades.Clear();
        mimicOwner = null;
        mimicHPSet = false;
        // TickMimicHealth and TickKingSafely can change max health again, so health is reapplied
        // against the new max. This is skipped while leaving a scene.
        if (restored && !mimicLeaving)
        {
            TickMimicHealth(p, true);
            TickKingSafely();
            int max = native.MaxHealth(p);
            SetTankHealth(p, dead ? 0 : Math.Min(mimicOriginalHP, max), max);
        }
        RestoreMimicOriginals();
        if (speak && p) MimicSay(p, "コピー終了", "Copy ended");
    }
    private void MimicSay(PlayerAvatar p, string ja, string en)
        => SendRoleSpeech(p, ExplanationJapanese ? ja : en, ExplanationJapanese ? "ja-JP" : "en-US");
    /// <summary>
    /// Edits copies of the saved dictionaries, so live stats stay untouched. A save made mid-copy
    /// stores restored levels and the owner's pre-copy HP.
    /// </summary>
    private void AddMimicSaveValues(SortedDictionary<string, Dictionary<string, int>> copy)
    {
        mimicNames.FilterSave(copy);
        AddMimicOriginalSaveValues(copy);
        foreach (MimicUpgrade entry in mimicUpgrades)
        {
            string saveKey = "playerUpgrade" + entry.Kind;
            if (copy.TryGetValue(saveKey, out Dictionary<string, int> values))
            {
                Dictionary<string, int> fixed_ = new(values);
                fixed_[entry.Player] = MimicRules.Restore(MimicLevel(values, entry.Player), entry.Delta);
                copy[saveKey] = fixed_;
            }
        }
        if (mimicOwner && copy.TryGetValue("playerHealth", out Dictionary<string, int> health))
        {
            Dictionary<string, int> fixed_ = new(health);
            fixed_[native.Id(mimicOwner)] = mimicOriginalHP;
            copy["playerHealth"] = fixed_;
        }
    }

    /// <summary>
    /// Requires the Victory expression and no active copy. Returns the ally whose health socket
    /// this grabber holds, otherwise the owner of a held tumble object.
    /// </summary>
    private PlayerAvatar MimicCopyTarget(PlayerAvatar player)
    {
        if (!player || MimicCopyActive(player) || !player.physGrabber || !player.physGrabber.grabbed
            || !native.ExpressionActive(player, RoleExpression.Victory))
            return null;
        PhysGrabber grabber = player.physGrabber;
        foreach (PlayerAvatar ally in SemiFunc.PlayerGetList())
        {
            if (!ally || ally == player) continue;
            PlayerHealthGrab health = FieldValue<PlayerHealthGrab>(ally, "healthGrab");
            StaticGrabObject socket = health ? health.GetComponent<StaticGrabObject>() : null;
            if (socket && socket.playerGrabbing.Contains(grabber)) return ally;
        }
        PhysGrabObject tumbler = burgerHeld.GetValue(grabber) as PhysGrabObject;
        PlayerTumble tumble = tumbler ? tumbler.GetComponent<PlayerTumble>() : null;
        return tumble ? tumble.playerAvatar : null;
    }
    private int MimicCopiedLevel(string kind, string id)
    {
        int scripted = Math.Max(0, MimicLevel(MimicValues(kind), id));
        // Only Strength for the muscle-selected player in this session is adjusted. The scripted
        // level is combined with the current ledger amount.
        if (kind != "Strength" || id != muscleSelected || muscleRoom != session) return scripted;
        int bird = MuscleLedgerCurrent && muscleStrength.Player == id ? muscleStrength.Amount : 0;
        return MimicRules.CopyMuscleStrength(scripted, bird);
    }
    /// <summary>
    /// Reference comparisons tie the ledger to one StatsManager and one dictionary instance. A
    /// reload invalidates it.
    /// </summary>
    private bool MimicHealthCurrent => mimicHealth != null && mimicHealthStats && (object)mimicHealthStats == (object)StatsManager.instance
        && (object)mimicHealth.Values == (object)mimicHealthStats.playerUpgradeHealth;
    private void TickMimicHealth(PlayerAvatar player, bool immediate = false)
    {
        bool active = enabled && hostReady && modEnabled.Value && mimicSelected != null && mimicError == null && GameManager.instance
            && SemiFunc.IsMasterClientOrSingleplayer() && !mimicLeaving && player && StatsManager.instance && PunManager.instance
            && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel()
            && LevelGenerator.Instance && LevelGenerator.Instance.Generated && player.playerHealth
            && healthReady.GetValue(player.playerHealth) is true && upgradeRecipientSpawned.GetValue(player) is true;
        // && binds tighter than ||, so this stops when inactive or when an existing ledger is
        // stale for avatar, room, stage or stats.
        if (!active || mimicHealth != null && (!MimicHealthCurrent || mimicHealthAvatar != player
            || mimicHealthRoom != native.Room || mimicHealthStage != LevelGenerator.Instance))
        {
            StopMimicHealth();
            if (!active) return;
        }
        if (mimicHealthAvatar != player || mimicHealthStage != LevelGenerator.Instance)
        {
            mimicHealthAvatar = player;
            mimicHealthStage = LevelGenerator.Instance;
            // Waits 0.5 s after an avatar or stage change before hiding levels.
            mimicHealthReadyAt = Time.timeAsDouble + 0.5;
        }
        if (!immediate && Time.timeAsDouble < mimicHealthReadyAt) return;
        if (mimicHealth == null)
        {
            mimicHealthStats = StatsManager.instance;
            mimicHealthRoom = native.Room;
            mimicHealth = new(mimicSelected, "Health", mimicHealthStats.playerUpgradeHealth);
        }
        // Hides only the levels MageRules.LevelsToHide reports beyond those already hidden.
        int remove = MageRules.LevelsToHide(mimicHealth.Current, mimicHealth.Hidden);
        if (remove > 0) ChangeMimicHealth(-remove);
    }
    /// <summary>
    /// Each applied level changes max health by 20. For example, hiding 2 levels at max 140 gives
    /// 100, with HP clamped to 100. If nothing was recorded (applied is 0), it skips sync and
    /// health. In multiplayer, a missing sync view throws.
    /// </summary>
    private void ChangeMimicHealth(int delta)
    {
        AgentUpgradeLedger ledger = mimicHealth;
        if (ledger == null || delta == 0) return;
        int oldValue = ledger.Current, wanted = Math.Max(0, oldValue + delta);
        ledger.Values[ledger.Player] = wanted;
        int applied = delta < 0 ? -ledger.RecordRemoved(oldValue) : ledger.RecordRestored(oldValue);
        if (applied == 0) return;
        if (SemiFunc.IsMultiplayer())
        {
            PhotonView v = PunManager.instance.GetComponent<PhotonView>();
            if (!v || v.ViewID <= 0) throw new InvalidOperationException("Mimic upgrade sync view unavailable.");
            v.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
        }
        if (mimicHealthAvatar && mimicHealthAvatar.playerHealth)
        {
            int max = Math.Max(1, native.MaxHealth(mimicHealthAvatar) + applied * 20);
            SetTankHealth(mimicHealthAvatar, Math.Min(native.Health(mimicHealthAvatar), max), max);
        }
    }
    private void StopMimicHealth()
    {
        AgentUpgradeLedger ledger = mimicHealth;
        try
        {
            // Hidden levels are given back through sync only while the ledger matches live stats
            // in the same room. Failures are logged.
            if (ledger != null && ledger.Hidden > 0 && MimicHealthCurrent && native != null && GameManager.instance
                && SemiFunc.IsMasterClientOrSingleplayer() && mimicHealthRoom == native.Room && PunManager.instance)
                ChangeMimicHealth(ledger.Hidden);
        }
        catch (Exception e) { Logger.LogError("Mimic Health-upgrade restoration: " + e); }
        finally
        {
            // The ledger is always reset and all health state cleared, even after a failed
            // restore.
            ledger?.RestoreDictionaryOnly();
            mimicHealth = null; mimicHealthStats = null; mimicHealthAvatar = null; mimicHealthRoom = mimicHealthStage = null;
        }
    }
    private bool MimicHealthSaveActive(StatsManager stats)
        => MimicHealthCurrent && stats == mimicHealthStats && mimicHealth.Hidden > 0;
    private void InitializeMimicHealthSharing()
    {
        // RejectMimicHealthShare reads grabRevision, so its absence aborts setup.
        _ = AccessTools.Field(typeof(PhysGrabber), "grabRevision") ?? throw new MissingFieldException("Mimic health-sharing grab revision API changed.");
        mimicPatches.Patch(AccessTools.Method(typeof(PlayerHealthGrab), "Update") ?? throw new MissingMethodException(nameof(PlayerHealthGrab), "Update"),
            transpiler: new(typeof(Plugin), nameof(MimicHealthShareTranspiler)));
    }
    /// <summary>
    /// Each of the two playerGrabbing loads becomes a static call taking the same socket reference,
    /// so the stack shape is unchanged and Update sees a filtered list. Any other count throws
    /// rather than guess.
    /// </summary>
    private static IEnumerable<HarmonyLib.CodeInstruction> MimicHealthShareTranspiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        List<HarmonyLib.CodeInstruction> list = instructions.ToList();
        var field = AccessTools.Field(typeof(StaticGrabObject), "playerGrabbing");
        var donors = list.Where(i => i.opcode == System.Reflection.Emit.OpCodes.Ldfld && object.Equals(i.operand, field)).ToArray();
        if (donors.Length != 2) throw new InvalidOperationException("Health-sharing donor-list layout changed; refusing an ambiguous patch.");
        foreach (HarmonyLib.CodeInstruction donor in donors)
        {
            donor.opcode = System.Reflection.Emit.OpCodes.Call;
            donor.operand = AccessTools.Method(typeof(Plugin), nameof(MimicHealthShareDonors));
        }
        return list;
    }
    /// <summary>
    /// Returns the original list when the plugin is inactive. Otherwise DemonHealthDonors runs
    /// first. Copying grabbers are removed from a new list and rejected, while
    /// socket.playerGrabbing itself is not modified.
    /// </summary>
    private static List<PhysGrabber> MimicHealthShareDonors(StaticGrabObject socket)
    {
        List<PhysGrabber> donors = socket.playerGrabbing;
        Plugin p = Current;
        if (!p || !p.enabled || !p.hostReady || !p.modEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer())
            return donors;
        donors = p.DemonHealthDonors(donors);
        if (donors.Count == 0 || !p.MimicCopyActive(p.mimicOwner)) return donors;
        PhysGrabber[] copying = donors.Where(g => g && p.MimicCopyActive(g.playerAvatar)).ToArray();
        if (copying.Length == 0) return donors;
        List<PhysGrabber> fixedDonors = new(donors);
        foreach (PhysGrabber grabber in copying) fixedDonors.RemoveAll(g => g == grabber);
        foreach (PhysGrabber grabber in copying) p.RejectMimicHealthShare(grabber, socket);
        return fixedDonors;
    }
    private void StopMimicHealthSharing(PlayerAvatar player)
    {
        // Called at copy start to drop any health-share grab the owner already holds.
        if (!player || !player.physGrabber) return;
        foreach (PlayerAvatar ally in SemiFunc.PlayerGetList())
        {
            if (!ally || ally == player) continue;
            PlayerHealthGrab health = FieldValue<PlayerHealthGrab>(ally, "healthGrab");
            StaticGrabObject socket = health ? health.GetComponent<StaticGrabObject>() : null;
            if (socket && socket.playerGrabbing.Contains(player.physGrabber))
                RejectMimicHealthShare(player.physGrabber, socket);
        }
    }
    private void RejectMimicHealthShare(PhysGrabber grabber, StaticGrabObject socket)
    {
        // Observe returns bit flags keyed on socket id and grab revision. Bit 1 forces a 0.15 s
        // release, and bit 2 speaks a notice. Each action has its own try, so a failure is only
        // logged.
        int flags = mimicShareAttempts.Observe(socket.GetInstanceID(), FieldValue<int>(grabber, "grabRevision"), Time.timeAsDouble, true);
        if ((flags & 1) != 0) try
        {
            PhotonView view = socket.GetComponent<PhotonView>();
            if (view) grabber.OverrideGrabRelease(view.ViewID, 0.15f);
        }
        catch (Exception e) { Logger.LogWarning("Mimic health-share release: " + e.GetBaseException().Message); }
        if ((flags & 2) != 0) try { MimicSay(grabber.playerAvatar, "コピー中は体力を与えられない", "Cannot share health while copying."); }
        catch (Exception e) { Logger.LogWarning("Mimic health-share notice: " + e.GetBaseException().Message); }
    }
}
