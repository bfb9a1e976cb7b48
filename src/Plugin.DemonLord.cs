/*
 * Runs the demon role while it is in a level: orb absorption raises progress and refreshes health,
 * stamina, jump, tumble and ascension at once, and decay, speech and vitals are advanced from tick
 * methods. Health and stamina are replaced with progress-driven values, and RestoreDemonVitals
 * undoes them when the avatar, session or level changes. Harmony patches keep a protected demon
 * from being knocked into a tumble, report real revives to the speech queue, and rewrite the void
 * attack so it neither pulls nor tumbles its own caster. Void casts are tracked in demonShots and
 * demonVoids, keyed by Unity objects, and these maps drive the twice-per-second damage to enemies
 * in range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic {
public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Free is read before Absorb so the step into the free state can be seen. Absorb gets the
    /// current time, the stage clock's elapsed time, and a picker that returns an index from 0 up
    /// to count minus one. The ticks then run at once, so the new progress shows this frame and
    /// does not wait for the next update.
    /// </summary>
    private void OnDemonOrbAbsorbed(PlayerAvatar owner) {
        bool wasFree = demonProgress.Free;
        demonProgress.Absorb(Time.timeAsDouble, demonStageClock.Elapsed(Time.timeAsDouble), count => UnityEngine.Random.Range(0, count));
        demonVitalMaximum = demonProgress.MaximumHealth;
        // Health refills to the new maximum only on the absorb that frees the demon. For example,
        // with a new maximum of 300, a demon that was already free or is still not free keeps its
        // current health.
        SetTankHealth(owner, !wasFree && demonProgress.Free ? demonVitalMaximum : native.Health(owner), demonVitalMaximum, false);
        TickDemonVitals(owner);
        TickDemonJump(owner);
        TickDemonTumble(owner);
        TickDemonAscension(owner);
        if (demonProgress.Free) {
            demonDecay.Reset();
            // Once free, decay and both the laser and the hold cost timestamps are cleared.
            demonLaserCostAt = demonHoldCostAt = 0d;
        }
        // Any milestone line is queued after the vitals have been updated.
        if (demonProgress.Milestone(out DemonSpeechRules.Line line)) demonSpeech.Queue(line);
    }

    /// <summary>
    /// In the free state no health is checked; otherwise the check goes to RequireAbilityHealth
    /// with its flag set to true.
    /// </summary>
    private bool RequireDemonAbilityHealth(PlayerAvatar owner, int cost) =>
        demonProgress.Free || RequireAbilityHealth(owner, cost, true);

    private void InitializeDemonSpeech() {
        // The prefix and postfix on ReviveRPC share a state flag, so only a revive that was seen
        // going from dead to alive reaches the speech rules.
        demonPatches.Patch(RequiredMethod(typeof(PlayerAvatar), "ReviveRPC"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonSpeechReviveBefore)),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(DemonSpeechReviveAfter)));
    }

    private void TickDemonSpeech(PlayerAvatar owner) {
        // A dead demon resets the speech world state and speaks nothing until it can act again.
        if (!DemonAuthority || demonLeaving || !mapReady || !owner) return;
        if (native.IsDead(owner)) { demonSpeech.WorldReset(); return; }
        if (!native.CanUse(owner)) return;
        demonSpeech.Health(native.Health(owner));
        PlayerVoiceChat voice = roleVoiceChat.GetValue(owner) as PlayerVoiceChat;
        if (!voice || !voice.ttsVoice) return;
        // If the speaking member was not found, the voice is treated as silent.
        bool speaking = agentSpeaking != null && (bool)agentSpeaking.GetValue(voice.ttsVoice);
        if (!demonSpeech.TryNext(Time.timeAsDouble, speaking, out DemonSpeechRules.Line line)) return;
        bool japanese = ExplanationJapanese;
        // The locale sent with the text follows the same language choice as the text.
        SendRoleSpeech(owner, DemonSpeechRules.Text(line, japanese), japanese ? "ja-JP" : "en-US");
    }

    private static void DemonSpeechReviveBefore(PlayerAvatar __instance, PhotonMessageInfo __1, out bool __state) {
        Plugin plugin = Current;
        // __1 is the RPC's PhotonMessageInfo. The flag is true only for the demon while it is
        // still dead and the RPC passes the master-only check.
        __state = plugin && plugin.DemonAuthority && plugin.IsDemon(__instance) && plugin.native.IsDead(__instance) && SemiFunc.MasterOnlyRPC(__1);
    }

    private static void DemonSpeechReviveAfter(PlayerAvatar __instance, bool __state) {
        Plugin plugin = Current;
        // Conditions are checked again after the original runs, so Revived fires only if the demon
        // is now alive.
        if (__state && plugin && plugin.DemonAuthority && plugin.IsDemon(__instance) && !plugin.native.IsDead(__instance))
            plugin.demonSpeech.Revived(Time.timeAsDouble);
    }

    private void InitializeDemonTumble() {
        // Priority 800 is above Harmony's normal 400, so these prefixes run before normal-priority
        // prefixes on the same methods.
        demonPatches.Patch(RequiredMethod(typeof(PlayerTumble), "TumbleSet"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonTumbleSetBefore)) { priority = 800 });
        foreach (string method in new[] { "TumbleOverrideTimeRPC", "TumbleStunTimeRPC" })
            demonPatches.Patch(RequiredMethod(typeof(PlayerTumble), method),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonTumbleTimerBefore)) { priority = 800 });
    }

    private bool DemonTumbleProtected(PlayerTumble tumble) {
        // Protection needs authority and the unlocked Knockback progress, and it applies only to
        // the tumble of a usable demon.
        if (!DemonAuthority || !demonProgress.Knockback || !tumble) return false;
        PlayerAvatar player = muscleTumblePlayer.GetValue(tumble) as PlayerAvatar;
        return IsDemon(player) && native.CanUse(player);
    }

    private void TickDemonTumble(PlayerAvatar owner) {
        if (!IsDemon(owner)) return;
        PlayerTumble tumble = birdTumble.GetValue(owner) as PlayerTumble;
        // Tumbles that the player started with their own input are left alone; only forced tumbles
        // are ended here.
        if (!DemonTumbleProtected(tumble) || !FieldValue<bool>(tumble, "isTumbling") || FieldValue<bool>(tumble, "isPlayerInputTriggered")) return;
        tumble.TumbleOverrideTime(0f);
        // The first argument is false, so DemonTumbleSetBefore lets this call through to end the
        // tumble.
        tumble.TumbleSet(false, false, true);
    }

    private static bool DemonTumbleSetBefore(PlayerTumble __instance, bool __0, bool __1) {
        Plugin plugin = Current;
        // Returning false skips the original. Only TumbleSet(true, false, …) on a protected tumble
        // is blocked, while calls that end a tumble or pass true as the second argument still run.
        return !plugin || !__0 || __1 || !plugin.DemonTumbleProtected(__instance);
    }

    private static bool DemonTumbleTimerBefore(PlayerTumble __instance, float __0) {
        Plugin plugin = Current;
        // Timer RPCs with a positive duration are dropped for a protected demon, while zero or
        // negative durations still pass.
        return !plugin || __0 <= 0f || !plugin.DemonTumbleProtected(__instance);
    }

    /// <summary>
    /// True whenever there is no owner or run, or the run is not a combat level, which includes the
    /// shop and the lobby.
    /// </summary>
    private bool DemonSafe(PlayerAvatar owner) =>
        !owner || !RunManager.instance || !SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();

    /// <summary>
    /// Adds authority, an unpaused time scale, a finished map and the demon check to the level
    /// conditions.
    /// </summary>
    private bool DemonStageActive(PlayerAvatar owner) =>
        DemonAuthority && !demonLeaving && mapReady && Time.timeScale > 0f && IsDemon(owner)
            && RunManager.instance && SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby();

    private bool DemonCombat(PlayerAvatar owner) => DemonStageActive(owner) && !DemonSafe(owner);

    private void TickDemonVitals(PlayerAvatar owner) {
        if (!DemonAuthority || !owner || !StatsManager.instance || !PunManager.instance || !mapReady) return;
        // A new avatar, session or level generator first restores the old avatar's vitals, then
        // rebinds and waits half a second before touching health again.
        if (demonVitalAvatar != owner || demonVitalRoom != session || demonVitalStage != (object)LevelGenerator.Instance) {
            RestoreDemonVitals();
            demonVitalAvatar = owner;
            demonVitalRoom = session;
            demonVitalStage = LevelGenerator.Instance;
            demonVitalReadyAt = Time.timeAsDouble + 0.5;
            demonHealthInitialized = false;
            demonVitalMaximum = demonProgress.MaximumHealth;
        }
        // Nothing below runs until the native health component reports ready and the delay has
        // passed.
        if (!owner.playerHealth || !(bool)healthReady.GetValue(owner.playerHealth) || Time.timeAsDouble < demonVitalReadyAt) return;
        demonVitalMaximum = demonProgress.MaximumHealth;
        // The native maximum and the purchased health upgrade are recorded before the CanUse
        // check, so they are read again on every tick until the demon can act. RestoreDemonVitals
        // later rebuilds the maximum from them.
        if (!demonHealthInitialized) {
            demonOriginalMaximum = native.MaxHealth(owner);
            demonOriginalHealthUpgrade = StatsManager.instance.GetPlayerMaxHealth(native.Id(owner));
            if (!native.CanUse(owner)) return;
            SetTankHealth(owner, 1000, demonVitalMaximum, false);
            demonHealthInitialized = true;
        } else if (native.MaxHealth(owner) != demonVitalMaximum) {
            SetTankHealth(owner, Math.Min(native.Health(owner), demonVitalMaximum), demonVitalMaximum, false);
        }
        // If the player id is missing from the stamina table, levels stays zero.
        StatsManager.instance.playerUpgradeStamina.TryGetValue(native.Id(owner), out int levels);
        TickDemonStamina(owner, levels);
    }

    private static void DemonControllerAwakeBefore(PlayerController __instance) {
        Plugin plugin = Current;
        if (!plugin || !__instance) return;
        // The controller's EnergyStart becomes the base stamina, and the one-time warning is armed
        // again.
        plugin.demonBaseStamina = FieldValue<float>(__instance, "EnergyStart");
        plugin.demonStaminaBaseWarning = false;
    }

    private void TickDemonStamina(PlayerAvatar owner, int levels) {
        // A NaN, infinite or negative base sends nothing and logs a single warning until a valid
        // base is read.
        if (float.IsNaN(demonBaseStamina) || float.IsInfinity(demonBaseStamina) || demonBaseStamina < 0f) {
            if (!demonStaminaBaseWarning) {
                Logger.LogWarning("DemonLord stamina waiting for native controller base; no guessed subtraction sent.");
                demonStaminaBaseWarning = true;
            }
            return;
        }
        bool first = !demonStaminaInitialized;
        // Only the change from the last sent overlay goes over the network. For example, 0 before
        // and 3 now sends +3, and a later tick that again computes 3 sends nothing.
        int overlay = DemonVitalRules.StaminaOverlay(levels, demonProgress.MaximumStamina, demonBaseStamina) + demonStaminaCorrection;
        int delta = overlay - demonStaminaOverlay;
        if (delta != 0) {
            demonStaminaOverlay = overlay;
            SendDemonStamina(owner, delta, levels);
        }
        // On the local player, any gap between EnergyStart and the target maximum is added both to
        // the correction and to the recorded overlay. That keeps the next tick's delta from
        // sending the same amount a second time.
        if (NativeContext.IsLocal(owner) && PlayerController.instance) {
            PlayerController controller = PlayerController.instance;
            float start = FieldValue<float>(controller, "EnergyStart");
            float current = FieldValue<float>(controller, "EnergyCurrent");
            int correction = DemonVitalRules.StaminaCorrection(start, demonProgress.MaximumStamina);
            if (correction != 0) {
                demonStaminaCorrection += correction;
                demonStaminaOverlay += correction;
                SendDemonStamina(owner, correction, levels);
                RequiredField(typeof(PlayerController), "EnergyCurrent").SetValue(controller,
                    first ? demonProgress.MaximumStamina : Mathf.Clamp(current, 0f, demonProgress.MaximumStamina));
            }
        }
        demonStaminaInitialized = true;
    }

    private void ApplyDemonRevivalHealth(PlayerAvatar owner) {
        demonVitalMaximum = demonProgress.MaximumHealth;
        // Revival health comes from demonLife and is limited to the current maximum.
        SetTankHealth(owner, Math.Min(demonLife.Health, demonVitalMaximum), demonVitalMaximum, false);
    }

    private void SendDemonStamina(PlayerAvatar owner, int delta, int purchased) {
        if (delta == 0 || !owner || !PunManager.instance) return;
        string id = native.Id(owner);
        // The delta is applied locally through PunManager first. Other clients are only updated in
        // multiplayer.
        RequiredMethod(typeof(PunManager), "UpdateEnergyRightAway").Invoke(PunManager.instance, new object[] { id, delta });
        if (!SemiFunc.IsMultiplayer()) return;
        PhotonView view = PunManager.instance.GetComponent<PhotonView>();
        // The three RPCs run in order: raise the stamina count to at least the size of a negative
        // delta, apply the delta, then put back the purchased count. For example, with 2 purchased
        // and a delta of -5, the count goes to 5, the delta of -5 is applied, and the count
        // returns to 2.
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeStamina", id, Math.Max(purchased, Math.Max(0, -delta)));
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, id, "Stamina", delta);
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeStamina", id, purchased);
    }

    private void RestoreDemonVitals() {
        PlayerAvatar avatar = demonVitalAvatar;
        int overlay = demonStaminaOverlay;
        // The avatar and overlay are copied first because the fields are cleared even when the
        // restore conditions fail.
        bool restore = avatar && native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
            && demonVitalRoom == native.Room && demonVitalStage == (object)LevelGenerator.Instance
            && StatsManager.instance && PunManager.instance;
        demonVitalAvatar = null;
        demonStaminaOverlay = 0;
        demonStaminaCorrection = 0;
        demonStaminaInitialized = false;
        if (restore) {
            StatsManager.instance.playerUpgradeStamina.TryGetValue(native.Id(avatar), out int purchased);
            // Sending the negated overlay removes all the stamina this role added.
            SendDemonStamina(avatar, -overlay, purchased);
            if (demonHealthInitialized && avatar.playerHealth) {
                // The maximum is rebuilt as the original maximum plus health upgrades bought since
                // the snapshot, and never less than 1. For example, an original of 100 with the
                // upgrade going from 20 to 40 gives 120.
                int maximum = Math.Max(1, demonOriginalMaximum + StatsManager.instance.GetPlayerMaxHealth(native.Id(avatar)) - demonOriginalHealthUpgrade);
                SetTankHealth(avatar, Math.Min(native.Health(avatar), maximum), maximum, false);
            }
        }
        demonHealthInitialized = false;
    }

    private void TickDemonDecay(PlayerAvatar owner) {
        // Decay does not run at all in the free state.
        if (demonProgress.Free) { demonDecay.Reset(); return; }
        bool active = DemonStageActive(owner) && demonHealthInitialized && native.CanUse(owner);
        if (!demonDecay.Step(Time.timeAsDouble, Time.deltaTime, active)) return;
        if (demonLife.Invincible(Time.timeAsDouble)) return;
        int remaining = DemonVitalRules.Remaining(native.Health(owner));
        // When decay leaves zero health, the player dies with a killer value of -1 instead of
        // having health set to zero.
        if (remaining == 0) { owner.PlayerDeath(-1); return; }
        SetTankHealth(owner, remaining, demonVitalMaximum, false);
    }

    private void DemonStrike(EnemyHealth health, PlayerAvatar owner, int damage) {
        // The pushed attack ties the hit to the owner and the target enemy while Hurt runs. The
        // finally block ends it even if Hurt throws.
        var attack = new RoleFeeAttack { Plugin = this, Owner = owner, Target = assassinEnemyHealthOwner.GetValue(health) as Enemy };
        roleFeeAttacks.Push(attack);
        try {
            health.Hurt(damage, Vector3.zero);
        } finally {
            EndRoleFeeAttack(attack, null);
        }
    }

    private void InitializeDemonVoid() {
        InitializeDemonTumble();
        // The two fields read by name in the void patches are looked up before any patch is
        // applied.
        RequiredField(typeof(SlowWalkerAttack), "playerTumbles");
        RequiredField(typeof(SlowWalkerAttack), "enemiesInRange");
        // The transpiler reroutes the tumble calls, and the postfix strips the owner from the
        // pulled players.
        demonPatches.Patch(RequiredMethod(typeof(SlowWalkerAttack), "SuckInListPlayerUpdate"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(DemonVoidPlayersAfter)),
            transpiler: new HarmonyMethod(typeof(Plugin), nameof(DemonVoidTumbleTranspiler)));
        demonPatches.Patch(RequiredMethod(typeof(SlowWalkerAttack), "StateImplosion"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonVoidPhysicsBefore)),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(DemonVoidPhysicsAfter)));
    }

    private void CastDemonVoid(PlayerAvatar owner) {
        // Unlock, assets, muzzle and health are all checked before anything spawns, and health is
        // only paid once the spawn has succeeded.
        if (!demonProgress.Void) { DemonPowerLocked(); return; }
        LoadMageProjectiles();
        if (mageProjectiles[2] == null || !mageProjectiles[2].IsValid() || mageVoidImpact == null || !mageVoidImpact.IsValid()) return;
        if (!TryDemonVoidMuzzle(owner, mageProjectiles[2], out Vector3 position, out Vector3 direction, out bool direct)) return;
        if (!RequireDemonAbilityHealth(owner, 10)) return;
        GameObject spawned = null;
        try {
            // A direct cast spawns the impact at once and registers it. Otherwise a projectile is
            // spawned whose impact prefab is registered later through RegisterDemonImpact.
            if (direct) {
                spawned = NetworkPrefabs.SpawnNetworkPrefab(mageVoidImpact, position, Quaternion.identity);
                if (!spawned) throw new InvalidOperationException("DemonLord Void impact unavailable.");
                RegisterDemonVoidObject(spawned, owner);
                PayDemonAbilityHealth(owner, 10);
                demonSpeech.Use(DemonSpeechRules.Line.Void);
                SemiFunc.PlayerShopKeeperShotGunHost(owner);
                return;
            }
            spawned = NetworkPrefabs.SpawnNetworkPrefab(mageProjectiles[2], position, Quaternion.LookRotation(direction));
            SlowProjectile shot = spawned ? spawned.GetComponent<SlowProjectile>() : null;
            if (!shot) throw new InvalidOperationException("DemonLord Void projectile unavailable.");
            demonShots.Add(shot, owner);
            shot.prefabToInstantiateOnHit = mageVoidImpact;
            mageProjectilePlayer.SetValue(shot, owner);
            shot.SetSpawner(owner.gameObject);
            // The projectile and each of its hurt colliders, including inactive ones, are
            // attributed to the owner.
            foreach (HurtCollider hurt in spawned.GetComponentsInChildren<HurtCollider>(true))
                mageHurtPlayer.SetValue(hurt, owner);
            shot.Launch(direction);
            PayDemonAbilityHealth(owner, 10);
            demonSpeech.Use(DemonSpeechRules.Line.Void);
            SemiFunc.PlayerShopKeeperShotGunHost(owner);
        } catch {
            // On any failure the spawned object is destroyed and the exception is rethrown.
            if (spawned) DemonDestroy(spawned);
            throw;
        }
    }

    private void RegisterDemonImpact(GameObject effect, SlowProjectile shot) {
        // The impact belongs to the owner of the tracked shot that produced it; untracked shots
        // are ignored.
        if (!DemonAuthority || !shot || !demonShots.TryGetValue(shot, out PlayerAvatar owner)) return;
        RegisterDemonVoidObject(effect, owner);
    }

    private void RegisterDemonVoidObject(GameObject effect, PlayerAvatar owner) {
        // Only attacks without an enemy that start on their own, and are not yet tracked, are
        // registered, each with a fresh state.
        foreach (SlowWalkerAttack attack in effect.GetComponentsInChildren<SlowWalkerAttack>(true))
            if (!attack.enemy && attack.autoStart && !demonVoids.ContainsKey(attack))
                demonVoids.Add(attack, new DemonVoidState { Owner = owner });
    }

    private static bool DemonVoidIgnores(SlowWalkerAttack attack, PlayerTumble tumble) {
        Plugin plugin = Current;
        // True only when the attack is a tracked demon void and the tumble belongs to that void's
        // owner.
        return plugin && plugin.DemonAuthority && attack && tumble
            && plugin.demonVoids.TryGetValue(attack, out DemonVoidState state) && state.Owner
            && (muscleTumblePlayer.GetValue(tumble) as PlayerAvatar) == state.Owner;
    }

    private static void DemonVoidTumbleRequest(PlayerTumble tumble, bool value, bool disable, SlowWalkerAttack attack) {
        // These wrappers take the original call's arguments with the attack appended, and they
        // skip the call for the owner.
        if (!DemonVoidIgnores(attack, tumble)) tumble.TumbleRequest(value, disable);
    }

    private static void DemonVoidTumbleTime(PlayerTumble tumble, float duration, SlowWalkerAttack attack) {
        if (!DemonVoidIgnores(attack, tumble)) tumble.TumbleOverrideTime(duration);
    }

    private static void DemonVoidEnemyHurt(PlayerTumble tumble, float duration, SlowWalkerAttack attack) {
        if (!DemonVoidIgnores(attack, tumble)) tumble.OverrideEnemyHurt(duration);
    }

    private static IEnumerable<CodeInstruction> DemonVoidTumbleTranspiler(IEnumerable<CodeInstruction> instructions) {
        int count = 0;
        foreach (CodeInstruction instruction in instructions) {
            // Every call to one of the three tumble methods is replaced.
            string name = instruction.Calls(RequiredMethod(typeof(PlayerTumble), "TumbleRequest")) ? nameof(DemonVoidTumbleRequest)
                : instruction.Calls(RequiredMethod(typeof(PlayerTumble), "TumbleOverrideTime")) ? nameof(DemonVoidTumbleTime)
                : instruction.Calls(RequiredMethod(typeof(PlayerTumble), "OverrideEnemyHurt")) ? nameof(DemonVoidEnemyHurt)
                : null;
            if (name != null) {
                // The call instruction itself becomes ldarg.0, so its labels stay in place. It
                // pushes the SlowWalkerAttack after the original arguments, which matches the
                // wrapper's last parameter.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), name));
                count++;
            } else {
                yield return instruction;
            }
        }
        // The patch fails unless exactly five calls were rerouted.
        if (count != 5) throw new InvalidOperationException("Void tumble authority layout changed.");
    }

    private static void DemonVoidPlayersAfter(SlowWalkerAttack __instance) {
        Plugin plugin = Current;
        if (!plugin || !plugin.DemonAuthority || !plugin.demonVoids.TryGetValue(__instance, out DemonVoidState state)) return;
        // After the list update, the owner's tumbles are removed from playerTumbles, so a missing
        // list skips the step.
        FieldValue<List<PlayerTumble>>(__instance, "playerTumbles")?.RemoveAll(t => t && (muscleTumblePlayer.GetValue(t) as PlayerAvatar) == state.Owner);
    }

    private static void DemonVoidPhysicsBefore(SlowWalkerAttack __instance, bool ___stateFixed) {
        Plugin plugin = Current;
        // ___stateFixed is the attack's own field, injected by Harmony. Removal happens only in
        // the fixed state and before the implosion runs.
        if (!plugin || !plugin.DemonAuthority || !___stateFixed || !plugin.demonVoids.TryGetValue(__instance, out DemonVoidState state)) return;
        FieldValue<List<PlayerTumble>>(__instance, "playerTumbles")?.RemoveAll(t => t && (muscleTumblePlayer.GetValue(t) as PlayerAvatar) == state.Owner);
    }

    private static void DemonVoidPhysicsAfter(SlowWalkerAttack __instance, bool ___stateFixed) {
        Plugin plugin = Current;
        // This step is gated by DemonReady, not by DemonAuthority.
        if (!plugin || !plugin.DemonReady || !___stateFixed || !plugin.demonVoids.TryGetValue(__instance, out DemonVoidState state)) return;
        double now = Time.timeAsDouble;
        List<Enemy> inRange = FieldValue<List<Enemy>>(__instance, "enemiesInRange");
        if (inRange == null) return;
        var alive = new HashSet<Enemy>(inRange.Where(e => e && plugin.MagnetEnemyAlive(e)));
        foreach (Enemy enemy in state.Next.Keys.ToArray())
            if (!alive.Contains(enemy)) state.Next.Remove(enemy);
        foreach (Enemy enemy in alive) {
            if (!state.Next.TryGetValue(enemy, out double next)) {
                // An enemy's first hit is due half a second after it is first seen. For example,
                // seen at 10.0, it is hit at or after 10.5, then every 0.5 seconds or more.
                state.Next[enemy] = now + 0.5;
            } else if (now >= next) {
                state.Next[enemy] = now + 0.5;
                EnemyHealth health = bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
                // Each due hit deals 40 damage, attributed to the void's owner.
                if (health) plugin.DemonStrike(health, state.Owner, 40);
            }
        }
    }

    private void CleanupDemonVoidReferences() {
        // Keys whose Unity objects were destroyed compare as null and are removed. The keys are
        // copied to an array first so the map can change during the loop.
        foreach (SlowProjectile shot in demonShots.Keys.Where(s => !s).ToArray()) demonShots.Remove(shot);
        foreach (SlowWalkerAttack attack in demonVoids.Keys.Where(s => !s).ToArray()) demonVoids.Remove(attack);
    }

    private static void DemonDestroy(GameObject obj) {
        if (!obj) return;
        if (SemiFunc.IsMultiplayer()) {
            PhotonView view = obj.GetComponent<PhotonView>();
            // In multiplayer, only an owned view or the master client destroys the object over the
            // network; otherwise nothing happens.
            if (view && (view.IsMine || PhotonNetwork.IsMasterClient)) {
                PhotonNetwork.Destroy(obj);
                return;
            }
        } else {
            UnityEngine.Object.Destroy(obj);
        }
    }

    private void ClearDemonVoid() {
        // Live shots and void objects are destroyed before both maps are emptied.
        foreach (SlowProjectile shot in demonShots.Keys.ToArray())
            if (shot) DemonDestroy(shot.gameObject);
        foreach (SlowWalkerAttack attack in demonVoids.Keys.ToArray())
            if (attack) DemonDestroy(attack.gameObject);
        demonShots.Clear();
        demonVoids.Clear();
    }
}
}
