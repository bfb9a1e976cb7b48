/*
 * Runs two player roles inside a BepInEx plugin by patching game methods with Harmony and
 * adjusting the game's per-player upgrade dictionaries. The melee specialist gets one extra
 * tumble-launch upgrade while selected. Its tumble body hits, melee swings and inflatable-hammer
 * explosions deal changed damage, tracked by a combo that only advances on hits that lower enemy
 * health. The Muscle role turns held-object time into a grab-strength bonus and drops forbidden
 * weapons it grabs. Each role records what it added as a BirdBonus so the entry can be put back,
 * and an error string that, once set, stops that role while other roles keep running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Is the local client the current single-player/master authority.</summary>
        private bool MeleeSpecialistAuthority => base.enabled && hostReady && modEnabled.Value && meleeSpecialistError == null && GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

        /// <summary>Does a player currently own the melee tumble bonus.</summary>
        private bool IsMeleeSpecialist(PlayerAvatar player) => MeleeSpecialistAuthority && meleeSpecialistSelected != null && player != null && native.Id(player) == meleeSpecialistSelected && native.CanUse(player);

        /// <summary>
        /// Checks the reflected members first so a mismatch fails before any patch is applied. The
        /// role's own Harmony id lets UnpatchSelf remove only these patches. Setting
        /// meleeSpecialistError disables the role, because MeleeSpecialistAuthority and the tick
        /// both require it to be null.
        /// </summary>
        private void InitializeMeleeSpecialist()
        {
            try
            {
                if (meleeSpecialistLastHolder == null || meleeSpecialistGrabTimer == null || meleeSpecialistTumbleSetup == null || comboHealth == null || comboEnemyHealth == null || comboEnemyHasHealth == null) throw new MissingMemberException("MeleeSpecialist game API changed.");
                meleeSpecialistPatches = new Harmony("Guest-Role.MeleeSpecialist");
                meleeSpecialistPatches.Patch(AccessTools.Method(typeof(HurtCollider), "OnEnable"), prefix: new HarmonyMethod(typeof(Plugin), nameof(BrawlerHitboxEnabled)));
                // The prefix swaps enemyDamage before EnemyHurt runs. The finalizer runs even if
                // EnemyHurt throws, so the original damage is always restored.
                meleeSpecialistPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(MeleeSpecialistHitPrefix)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(MeleeSpecialistHitFinalizer)));
                // The prefix and finalizer bracket ExplosionRPC so the Spawn postfix below can
                // find out which hammer user caused the explosion it creates.
                meleeSpecialistPatches.Patch(AccessTools.Method(typeof(ItemMeleeInflatableHammer), "ExplosionRPC"), prefix: new HarmonyMethod(typeof(Plugin), nameof(MeleeSpecialistExplosionPrefix)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(MeleeSpecialistExplosionFinalizer)));
                meleeSpecialistPatches.Patch(AccessTools.Method(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn)), postfix: new HarmonyMethod(typeof(Plugin), nameof(MeleeSpecialistExplosionSpawned)));
            }
            catch (Exception e)
            {
                meleeSpecialistPatches?.UnpatchSelf();
                meleeSpecialistError = e.GetBaseException().Message;
                Logger.LogError("MeleeSpecialist unavailable; other roles retained: " + e);
            }
        }

        private void TickMeleeSpecialistSafely()
        {
            if (meleeSpecialistError != null) return;
            try
            {
                // A new session drops the selection as well as the bonus, so a choice made in one
                // room never carries into the next.
                if (meleeSpecialistRoom != session) { ReleaseMeleeSpecialist(); meleeSpecialistSelected = null; meleeSpecialistRoom = session; }
                if (!MeleeSpecialistAuthority || meleeSpecialistSelected == null) { ReleaseMeleeSpecialist(); return; }
                // Waiting here keeps the current bonus, unlike the authority check above, which
                // removes it.
                if (!StatsManager.instance || !PunManager.instance || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
                var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == meleeSpecialistSelected);
                if (!native.CanUse(player)) { meleeCombo.Reset(); return; }
                // The bonus is only applied once the player's PlayerTumble reports, through the
                // reflected setup field, that it has been set up.
                if (!(birdTumble.GetValue(player) is PlayerTumble tumble) || !tumble || !(bool)meleeSpecialistTumbleSetup.GetValue(tumble)) return;
                // If StatsManager has swapped in a new launch dictionary, the recorded bonus
                // points at a stale ledger. It is released and then applied again to the new one
                // on this same tick.
                if (meleeSpecialistLaunch != null && !ReferenceEquals(meleeSpecialistLaunch.Values, StatsManager.instance.playerUpgradeLaunch)) ReleaseMeleeSpecialist();
                if (meleeSpecialistLaunch != null) return;
                // Applies exactly one launch level. The field stays non-null until release, so
                // this runs once per ledger.
                meleeSpecialistLaunch = new BirdBonus(meleeSpecialistSelected, StatsManager.instance.playerUpgradeLaunch, 1);
                ChangeMeleeSpecialistLaunch(meleeSpecialistLaunch, 1);
            }
            catch (Exception e)
            {
                // Any failure disables the role for good. The revert is wrapped separately so a
                // second error is logged instead of escaping the handler.
                meleeSpecialistError = e.GetBaseException().Message;
                Logger.LogError("MeleeSpecialist stopped: " + e);
                try { ReleaseMeleeSpecialist(); } catch (Exception revertError) { Logger.LogError(revertError); }
            }
        }

        /// <summary>
        /// Applies the change locally through PunManager. In multiplayer it then sends two RPCs to
        /// the other clients: the relative upgrade command and the absolute stat value. For
        /// example, delta 1 sends "Launch", 1, followed by bonus.Current as the new
        /// playerUpgradeLaunch entry.
        /// </summary>
        private void ChangeMeleeSpecialistLaunch(BirdBonus bonus, int delta)
        {
            if (delta == 0) return;
            PunManager.instance.UpgradePlayerTumbleLaunch(bonus.Player, delta);
            if (!SemiFunc.IsMultiplayer()) return;
            var view = PunManager.instance.GetComponent<PhotonView>();
            if (!view) throw new InvalidOperationException("PunManager PhotonView is unavailable.");
            tankRpc.Invoke(view, new object[] { nameof(PunManager.TesterUpgradeCommandRPC), RpcTarget.Others, new object[] { bonus.Player, "Launch", delta } });
            tankRpc.Invoke(view, new object[] { nameof(PunManager.UpdateStatRPC), RpcTarget.Others, new object[] { "playerUpgradeLaunch", bonus.Player, bonus.Current } });
        }

        private void SelectMeleeSpecialist(string id)
        {
            // Selecting the same id again is a no-op, so a repeated selection does not drop and
            // reapply the bonus.
            if (meleeSpecialistSelected == id) return;
            ReleaseMeleeSpecialist();
            meleeSpecialistSelected = id;
        }

        /// <summary>
        /// Clears the combo and its cached level and avatar, then reverts the launch bonus.
        /// </summary>
        private void ReleaseMeleeSpecialist()
        {
            meleeCombo.Reset();
            meleeComboStage = null;
            meleeComboAvatar = null;
            var bonus = meleeSpecialistLaunch;
            // The field is cleared before reverting, so an exception or a re-entry cannot revert
            // the same bonus twice.
            meleeSpecialistLaunch = null;
            if (bonus == null) return;
            int value = bonus.WithoutBonus;
            try
            {
                // Sends the revert only while this client is still the authority for the same room
                // and the ledger dictionary is unchanged. For example, if Current is 3 and
                // WithoutBonus is 2, the delta is -1.
                if (StatsManager.instance && ReferenceEquals(bonus.Values, StatsManager.instance.playerUpgradeLaunch) && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && meleeSpecialistRoom == native.Room) ChangeMeleeSpecialistLaunch(bonus, value - bonus.Current);
            }
            finally
            {
                // Runs even when the networked revert was skipped or threw, so the local
                // dictionary is always left at the value without the bonus.
                if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = value;
            }
        }

        /// <summary>
        /// Returns the player who wields the melee item that owns this component. A player actively
        /// grabbing it is used first. Otherwise the reflected last holder is used, but only while
        /// the reflected grab timer is still above zero. Swing-logic-only melee items give null.
        /// </summary>
        private PlayerAvatar MeleeSpecialistMeleeUser(Component weapon)
        {
            var melee = weapon ? weapon.GetComponentInParent<ItemMelee>() : null;
            if (!melee || melee.swingLogicOnly) return null;
            var physics = melee.GetComponent<PhysGrabObject>();
            if (!physics) return null;
            if (physics.playerGrabbing.Count > 0) return physics.playerGrabbing[0] ? physics.playerGrabbing[0].playerAvatar : null;
            return (float)meleeSpecialistGrabTimer.GetValue(physics) > 0f ? meleeSpecialistLastHolder.GetValue(physics) as PlayerAvatar : null;
        }

        /// <summary>
        /// Scales the damage of hits dealt by the melee specialist.
        /// </summary>
        private static void MeleeSpecialistHitPrefix(HurtCollider __instance, Enemy __0, out MeleeSpecialistHitState __state)
        {
            __state = null;
            Plugin current = Current;
            // Membership in meleeSpecialistHits blocks a nested EnemyHurt on the same collider
            // from scaling damage a second time. Death pits, instant-kill colliders and colliders
            // without enemyLogic are left alone.
            if (!current || !current.MeleeSpecialistAuthority || !current.mapReady || current.meleeSpecialistHits.Contains(__instance) || __instance.deathPit || __instance.enemyKill || !__instance.enemyLogic) return;
            var tumble = __instance.GetComponentInParent<PlayerTumble>();
            bool body = tumble && tumble.hurtCollider == __instance && current.IsMeleeSpecialist(tumble.playerAvatar);
            int damage; BrawlerAttack attack = null; EnemyHealth health = null; int step = 1;
            // A hit from the specialist's own tumble hurt collider uses a fixed 30 damage and no
            // combo step.
            if (body) damage = 30;
            else
            {
                var source = __instance.GetComponent<MeleeSpecialistWeaponSource>();
                // Explosion colliders carry a MeleeSpecialistWeaponSource set at spawn time. Other
                // colliders find their wielder through the melee item.
                var user = source ? source.Player : current.MeleeSpecialistMeleeUser(__instance);
                // Only enemies that have health are counted. An enemy that hosts the collider
                // itself is skipped.
                if (!current.IsMeleeSpecialist(user) || __instance.enemyDamage <= 0 || !__0 || __0 == __instance.enemyHost || !(bool)comboEnemyHasHealth.GetValue(__0)) return;
                health = comboEnemyHealth.GetValue(__0) as EnemyHealth;
                if (!health || (int)comboHealth.GetValue(health) <= 0) return;
                // The combo restarts when the level generator instance or the attacking avatar
                // changes.
                if (!ReferenceEquals(current.meleeComboStage, LevelGenerator.Instance) || !ReferenceEquals(current.meleeComboAvatar, user)) { current.meleeCombo.Reset(); current.meleeComboStage = LevelGenerator.Instance; current.meleeComboAvatar = user; }
                attack = source && source.Attack != null ? source.Attack : AttackFor(__instance);
                // Preview reads the step without advancing it. The step is only committed in the
                // finalizer once damage is confirmed.
                step = current.meleeCombo.Preview(attack, Time.timeAsDouble);
                damage = MeleeSpecialistRules.MeleeDamage(__instance.enemyDamage, step);
            }
            // Stores the original damage and the health before the hit, so the finalizer can
            // restore the damage and detect whether health actually dropped.
            __state = new MeleeSpecialistHitState { Owner = current, Original = __instance.enemyDamage, Attack = attack, Health = health, BeforeHealth = health ? (int)comboHealth.GetValue(health) : 0, Step = step, HitTime = Time.timeAsDouble };
            current.meleeSpecialistHits.Add(__instance);
            __instance.enemyDamage = damage;
            if (body) __state.Stun = new BrawlerTumbleStunOverride(__instance);
        }

        private static Exception MeleeSpecialistHitFinalizer(HurtCollider __instance, MeleeSpecialistHitState __state, Exception __exception)
        {
            if (__state != null)
            {
                if (__instance)
                {
                    __instance.enemyDamage = __state.Original;
                    __state.Stun?.Restore(__instance);
                }
                __state.Owner.meleeSpecialistHits.Remove(__instance);
                // The combo advances only when EnemyHurt completed without an exception and the
                // enemy's reflected health went down, so hits that miss or are blocked do not
                // count.
                if (__exception == null && __state.Attack != null && __state.Health && (int)comboHealth.GetValue(__state.Health) < __state.BeforeHealth) __state.Owner.meleeCombo.Commit(__state.Attack, __state.Step, __state.HitTime);
            }
            // Returning the exception passes it on unchanged, so the patch only adds cleanup.
            return __exception;
        }

        /// <summary>
        /// Adds a BrawlerAttackWindow on first use, so the same collider shares one attack object
        /// until it is enabled again.
        /// </summary>
        private static BrawlerAttack AttackFor(HurtCollider collider) => (collider.GetComponent<BrawlerAttackWindow>() ?? collider.gameObject.AddComponent<BrawlerAttackWindow>()).Attack;

        /// <summary>
        /// Starts a fresh attack when a hitbox is enabled again.
        /// </summary>
        private static void BrawlerHitboxEnabled(HurtCollider __instance)
        {
            // Only colliders that already went through AttackFor have a window. On every later
            // OnEnable, their swing counts as a new attack.
            var window = __instance.GetComponent<BrawlerAttackWindow>();
            if (window) window.Attack = new BrawlerAttack();
        }

        private static void MeleeSpecialistExplosionPrefix(ItemMeleeInflatableHammer __instance, out bool __state)
        {
            __state = false;
            Plugin current = Current;
            if (!current || !current.MeleeSpecialistAuthority || !current.mapReady) return;
            // The two stacks are pushed together and popped together, so nested ExplosionRPC calls
            // pair each user with its own attack.
            current.meleeSpecialistExplosions.Push(current.MeleeSpecialistMeleeUser(__instance));
            var collider = __instance.GetComponentInChildren<HurtCollider>(true);
            // A hammer without a child HurtCollider still pushes a fresh attack, which keeps the
            // two stacks the same depth.
            current.meleeSpecialistExplosionAttacks.Push(collider ? AttackFor(collider) : new BrawlerAttack());
            __state = true;
        }

        private static Exception MeleeSpecialistExplosionFinalizer(bool __state, Exception __exception)
        {
            // Pops only when the prefix pushed, so a call rejected by the prefix leaves the stacks
            // alone.
            if (__state && Current && Current.meleeSpecialistExplosions.Count > 0) { Current.meleeSpecialistExplosions.Pop(); Current.meleeSpecialistExplosionAttacks.Pop(); }
            return __exception;
        }

        private static void MeleeSpecialistExplosionSpawned(ParticlePrefabExplosion __result)
        {
            Plugin current = Current;
            if (!current || !__result || current.meleeSpecialistExplosions.Count == 0 || !__result.HurtCollider) return;
            PlayerAvatar player = current.meleeSpecialistExplosions.Peek();
            // Tags the explosion when the top-of-stack user is the specialist or is accepted by
            // IsAssassin. Otherwise the collider stays untagged.
            if (!current.IsMeleeSpecialist(player) && !current.IsAssassin(player)) return;
            // Reuses an existing source component, so a pooled explosion collider is relabelled
            // rather than given a second one.
            var source = __result.HurtCollider.GetComponent<MeleeSpecialistWeaponSource>() ?? __result.HurtCollider.gameObject.AddComponent<MeleeSpecialistWeaponSource>();
            source.Player = player; source.Attack = current.meleeSpecialistExplosionAttacks.Peek();
        }

        /// <summary>Is the Muscle player behavior authorized to alter the character.</summary>
        private bool MuscleAuthority => muscleError == null && base.enabled && hostReady && modEnabled.Value && GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() && native != null && muscleRoom == native.Room && !muscleTransition;

        /// <summary>Does the supplied player own the Muscle behavior.</summary>
        private bool IsMuscle(PlayerAvatar player) => MuscleAuthority && player && !string.IsNullOrEmpty(muscleSelected) && native.Id(player) == muscleSelected;

        /// <summary>Is the overall Muscle ledger still the active StatsManager.</summary>
        private bool MuscleLedgerCurrent => muscleStrength != null && muscleStats && ReferenceEquals(muscleStats, StatsManager.instance) && ReferenceEquals(muscleStrength.Values, muscleStats.playerUpgradeStrength);

        /// <summary>Prepares hooks used by the Muscle role.</summary>
        private void InitializeMuscle()
        {
            try
            {
                // Checks the reflected members before patching so a mismatch stops only Muscle.
                if (muscleTumblePlayer == null || muscleAvatarTumble == null || burgerHeld == null || muscleEnemyRequiredForce == null || muscleGrabForceMax == null) throw new MissingFieldException("Muscle player API changed.");
                musclePatches = new Harmony("Guest-Role.Muscle");
                // MusclePatch throws when a method is missing. FailMuscle then unpatches
                // everything already applied under this Harmony id, including the grip, grab, tick
                // and duck setups run later in this block.
                MusclePatch(typeof(PhysGrabber), nameof(PhysGrabber.PhysGrabOverChargeImpactRPC), "MuscleOverchargePrefix", "MuscleOverchargePostfix");
                MusclePatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequestRPC), "MuscleTumbleRequestPrefix");
                MusclePatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleForceRPC), "MuscleTumbleForcePrefix");
                MusclePatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleTorqueRPC), "MuscleTumbleTorquePrefix");
                MusclePatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleOverrideTimeRPC), "MuscleTumbleTimePrefix");
                MusclePatch(typeof(PlayerTumble), nameof(PlayerTumble.ImpactHurtSetRPC), "MuscleImpactHurtPrefix");
                MusclePatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabLinkRPC), postfix: "MuscleGrabPostfix");
                MusclePatch(typeof(ItemEquippable), nameof(ItemEquippable.RPC_RequestEquip), "MuscleInventoryPrefix");
                MusclePatch(typeof(RunManager), nameof(RunManager.RestartScene), "MuscleScenePrefix");
                InitializeMuscleGrip();
                InitializeMuscleInstantGrab();
                InitializeMuscleElsa();
                InitializeMuscleTick();
                InitializeMuscleDuck();
            }
            catch (Exception e) { FailMuscle(e); }
        }

        private void MusclePatch(Type type, string method, string prefix = null, string postfix = null)
        {
            // A null from AccessTools becomes a MissingMethodException instead of a Patch call on
            // null.
            var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
            musclePatches.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix), postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
        }

        private void SelectMuscle(string id)
        {
            // Re-selecting the same id keeps the current state. Otherwise the grip and strength
            // bonus are released before the id changes, and the counters, speech and overcharge
            // state are reset.
            if (muscleSelected == id) return;
            ResetMuscleGrip();
            ReleaseMuscleStrength();
            muscleSelected = id; muscleRules.Reset(); muscleOverchargeSpeech.Reset(); muscleSpeechQueue.Clear();
            // A half-second wait before the first bonus is applied.
            muscleOvercharge.Reset(); muscleAvatar = null; muscleReadyAt = Time.timeAsDouble + .5;
            muscleRejectAt = muscleReleaseAt = 0; muscleReleaseObject = 0; muscleRoom = session;
        }

        private void TickMuscleSafely()
        {
            if (muscleError != null) return;
            try { TickMuscle(); }
            catch (Exception e) { FailMuscle(e); }
        }

        private void FailMuscle(Exception e)
        {
            // Grip reset and unpatching come before the strength revert, so a revert failure
            // cannot leave patches running. The revert error is only logged.
            ResetMuscleGrip();
            muscleError = e.GetBaseException().Message;
            musclePatches?.UnpatchSelf();
            try { ReleaseMuscleStrength(); } catch (Exception revertFailure) { Logger.LogError(revertFailure); }
            muscleSpeechQueue.Clear(); muscleOvercharge.Reset();
            Logger.LogError("Muscle stopped; other roles retained: " + e);
        }

        private void TickMuscle()
        {
            // SelectMuscle(null) returns early when nothing was selected, so muscleRoom is
            // assigned here as well.
            if (muscleRoom != session) { SelectMuscle(null); muscleRoom = session; }
            // A new LevelGenerator means a new level. The bonus is released, the
            // restart-transition flag is cleared and all per-level counters start over.
            if (!ReferenceEquals(muscleStage, LevelGenerator.Instance))
            {
                ResetMuscleGrip(); ReleaseMuscleStrength(); muscleStage = LevelGenerator.Instance; muscleTransition = false;
                muscleRules.Reset(); muscleOverchargeSpeech.Reset(); muscleOvercharge.Reset(); muscleSpeechQueue.Clear(); muscleAvatar = null;
            }
            var player = MuscleAuthority && muscleSelected != null ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == muscleSelected) : null;
            // Because && binds tighter than ||, the state check stops the role unless the director
            // is in Main or Credits. Every failed condition removes the bonus and forgets the
            // avatar.
            if (!player || !StatsManager.instance || !PunManager.instance || !RunManager.instance || SemiFunc.MenuLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main && GameDirector.instance.currentState != GameDirector.gameState.Credits) { ReleaseMuscleStrength(); muscleAvatar = null; return; }
            // A new avatar object, or a strength ledger that StatsManager has replaced, releases
            // the bonus and starts another half-second wait.
            if (!ReferenceEquals(muscleAvatar, player) || muscleStrength != null && !MuscleLedgerCurrent)
            {
                ReleaseMuscleStrength();
                muscleAvatar = player;
                muscleReadyAt = Time.timeAsDouble + 0.5;
                muscleOvercharge.Reset();
            }
            if (Time.timeAsDouble < muscleReadyAt) return;
            // Syncs the bonus on every ready tick, even when the player cannot act and the method
            // returns on the next line.
            SetMuscleBonus(muscleRules.Bonus);
            if (!native.CanUse(player) || Time.timeScale <= 0) return;
            RejectMuscleWeapon(player);
            if (SemiFunc.RunIsLevel())
            {
                var grabber = player.physGrabber;
                bool grabbed = grabber && grabber.grabbed;
                int step = muscleRules.Step(Time.deltaTime, grabbed, MuscleCountsHeldTime(grabber));
                if ((step & 1) != 0) QueueMuscleSpeech(0);
                if ((step & 2) != 0) QueueMuscleSpeech(1);
                SetMuscleBonus(muscleRules.Bonus);
            }
            SendMuscleSpeech(player);
        }

        /// <summary>Determines whether the held object counts toward Muscle hold time.</summary>
        private static bool MuscleCountsHeldTime(PhysGrabber grabber)
        {
            // Enemies count when their reflected required GrabForce passes
            // CountsEnemyRequiredStrength against the grabber's maximum force.
            if (!grabber || !grabber.grabbed) return false;
            var target = burgerHeld.GetValue(grabber) as PhysGrabObject; if (!target) return false;
            var enemy = target.GetComponent<EnemyRigidbody>();
            if (enemy) return muscleEnemyRequiredForce.GetValue(enemy) is GrabForce required && required && MuscleHoldRules.CountsEnemyRequiredStrength(required.amount, (float)muscleGrabForceMax.GetValue(grabber));
            // Other objects must be valuables of a counted volume and must not be carts, melee
            // items, exempt item types or carry any exempt component.
            var valuable = target.GetComponent<ValuableObject>(); if (!valuable || !MuscleHoldRules.CountsValuableVolume((int)valuable.volumeType) || target.GetComponent<PhysGrabCart>() || target.GetComponent<ItemMelee>()) return false;
            var attributes = target.GetComponent<ItemAttributes>(); return (!attributes || !attributes.item || !MuscleHoldRules.ExemptItemType(attributes.item.itemType.ToString())) && !target.GetComponents<Component>().Any(c => c && MuscleHoldRules.ExemptComponent(c.GetType().Name));
        }

        /// <summary>Synchronizes this character's computed strength bonus.</summary>
        private void SetMuscleBonus(int target)
        {
            // Applies only the difference from the recorded amount. For example, a current of 2
            // and a target of 5 gives a delta of 3, and a target equal to the current does
            // nothing.
            int current = muscleStrength?.Amount ?? 0, delta = target - current;
            if (delta == 0) return;
            var values = StatsManager.instance.playerUpgradeStrength; values.TryGetValue(muscleSelected, out int before);
            // The ledger must hold at least what Muscle recorded, and adding a positive delta must
            // not overflow an int.
            if (before < current || before > int.MaxValue - Math.Max(0, delta)) throw new InvalidOperationException("Unexpected Muscle strength counter.");
            muscleStats = StatsManager.instance;
            try
            {
                PunManager.instance.UpgradePlayerGrabStrength(muscleSelected, delta);
                values.TryGetValue(muscleSelected, out int after);
                // This never adopts a third-party increment as Muscle ownership. The recorded
                // amount still allows repair after a temporary ledger disagreement.
                muscleStrength = new BirdBonus(muscleSelected, values, Math.Max(0, current + after - before));
                // When the ledger moved by anything other than delta, the throw fails the role.
                // The recorded amount still follows the observed change.
                if (after != before + delta) throw new InvalidOperationException("Muscle strength changed by another upgrade handler.");
                SendBrawlerPowerDelta(PunManager.instance.GetComponent<PhotonView>(), muscleStrength, delta);
            }
            finally { values.TryGetValue(muscleSelected, out int after); muscleStrength = new BirdBonus(muscleSelected, values, Math.Max(0, current + after - before)); }
        }

        /// <summary>
        /// Puts the values recorded by this instance back to values it created.
        /// </summary>
        private void ReleaseMuscleStrength()
        {
            var bonus = muscleStrength;
            if (bonus == null) return;
            // Computed before the fields are cleared, because MuscleLedgerCurrent reads
            // muscleStrength and muscleStats.
            bool authoritative = MuscleLedgerCurrent && PunManager.instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native != null && muscleRoom == native.Room;
            muscleStrength = null;
            muscleStats = null;
            int value = bonus.WithoutBonus;
            try
            {
                if (authoritative)
                {
                    // Sends the networked revert only while authoritative. The finally block still
                    // writes WithoutBonus into the local dictionary in every case.
                    int delta = value - bonus.Current;
                    PunManager.instance.UpgradePlayerGrabStrength(bonus.Player, delta);
                    SendBrawlerPowerDelta(PunManager.instance.GetComponent<PhotonView>(), bonus, delta);
                }
            }
            finally { if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = value; }
        }

        /// <summary>Determines whether supplied save record uses Muscle ledger.</summary>
        private bool MuscleSaveActive(StatsManager stats) => MuscleLedgerCurrent && ReferenceEquals(muscleStats, stats);

        /// <summary>Adds pending strength state for this character.</summary>
        private void AddMuscleSaveValues(SortedDictionary<string, Dictionary<string, int>> copy)
        {
            // Copies the dictionary so the live ledger keeps its bonus while the saved copy stores
            // WithoutBonus. It relies on muscleStrength being non-null and the copy having a
            // playerUpgradeStrength key.
            var values = new Dictionary<string, int>(copy["playerUpgradeStrength"]);
            values[muscleStrength.Player] = muscleStrength.WithoutBonus;
            copy["playerUpgradeStrength"] = values;
        }

        /// <summary>Responds to dungeon restarts.</summary>
        private static void MuscleScenePrefix() { var plugin = Current; if (!plugin) return; plugin.ResetMuscleGrip(); plugin.muscleTransition = true; plugin.ReleaseMuscleStrength(); plugin.muscleOvercharge.Reset(); plugin.muscleSpeechQueue.Clear(); }

        private static bool MuscleForbidden(PhysGrabObject obj)
        {
            if (!obj) return false;
            var attributes = obj.GetComponent<ItemAttributes>();
            // Objects without item attributes are never forbidden, even if they carry a forbidden
            // component.
            if (!attributes || !attributes.item) return false;
            // Item types are compared in lower case against the fixed forbidden names.
            string type = attributes.item.itemType.ToString().ToLowerInvariant();
            if (type == "gun" || type == "grenade" || type == "mine" || type == "trap" || type == "staff") return true;
            return obj.GetComponents<Component>().Any(c => c && MuscleWeaponRules.ForbiddenComponent(c.GetType().Name));
        }

        private void RejectMuscleWeapon(PlayerAvatar player)
        {
            if (!IsMuscle(player) || !native.CanUse(player) || !player.physGrabber) return;
            if (MuscleCanCarryForbiddenHere()) return;
            var grabber = player.physGrabber;
            var held = burgerHeld.GetValue(grabber) as PhysGrabObject;
            if (!grabber.grabbed || !MuscleForbidden(held)) return;
            var view = held.GetComponent<PhotonView>();
            if (!view) return;
            // Repeated ticks on the same object within 0.15 seconds do not call release again.
            if (muscleReleaseObject == view.ViewID && Time.timeAsDouble < muscleReleaseAt) return;
            muscleReleaseObject = view.ViewID;
            muscleReleaseAt = Time.timeAsDouble + 0.15;
            // Forces the grabber to drop the object, with a 0.5-second override.
            grabber.OverrideGrabRelease(view.ViewID, 0.5f);
            // The rejection line is queued at most once every three seconds.
            if (Time.timeAsDouble >= muscleRejectAt)
            {
                muscleRejectAt = Time.timeAsDouble + 3.0;
                QueueMuscleSpeech(2);
            }
        }

        private static void MuscleGrabPostfix(PhysGrabObject __instance, int __0)
        {
            Plugin current = Current;
            if (!current || !current.MuscleAuthority || !__instance) return;
            try
            {
                // In multiplayer __0 is looked up as a PhotonView to find the grabber. In single
                // player the local PhysGrabber.instance is used.
                var view = SemiFunc.IsMultiplayer() ? PhotonView.Find(__0) : null;
                var grabber = SemiFunc.IsMultiplayer() ? (view ? view.GetComponent<PhysGrabber>() : null) : PhysGrabber.instance;
                // Exceptions fail only the Muscle role instead of escaping into the grab RPC.
                if (grabber && __instance.playerGrabbing.Contains(grabber)) current.RejectMuscleWeapon(grabber.playerAvatar);
            }
            catch (Exception e) { current.FailMuscle(e); }
        }

    }
}
