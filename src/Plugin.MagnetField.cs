/*
 * Runs a host-side field ability for one selected player. The per-frame tick resolves that player,
 * turns the field on from expression 3 or the MagnetCrazy check, charges and restores health,
 * refreshes the aimed target and expires stuns. The physics tick then moves other players' tumble
 * bodies, grab objects and live enemies relative to a center above the owner. Harmony prefixes
 * reset state on level exits and new runs, and postfixes re-apply pushes, hold stuns, protect
 * valuables and deal wall-crush damage. The tick sets magnetOwner and magnetField.Mode, and the
 * physics step fills magnetPushedEnemies, so both must run before the hooks read that shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clears all per-activation state but keeps magnetSelected, magnetRoom, magnetStage,
        /// magnetLeaving and magnetError, so the chosen player and any recorded failure survive the
        /// reset.
        /// </summary>
        private void ResetMagnetField()
        {
            magnetHealthDenied = false;
            magnetWeaponNoticeAt = 0;
            magnetDamage.Reset();
            magnetRecovery.Reset();
            magnetField.Reset();
            magnetOwner = null;
            magnetContacts.Clear();
            magnetContactEnemies.Clear();
            magnetTumbleRefresh.Clear();
            magnetPushedEnemies.Clear();
            magnetObjects.Clear();
            magnetStunned.Clear();
            magnetWallCrush.Clear();
            magnetTargetPlayer = null;
            magnetTargetObject = null;
            magnetAimRefresh.Reset();
        }

        /// <summary>
        /// Second activation source beside expression 3; Observe receives it as its third flag.
        /// </summary>
        private bool MagnetCrazy(PlayerAvatar player) => RoleWideEyes(player) == true;
        /// <summary>
        /// Shared gate for the tick, the physics step and every hook. It requires host or
        /// singleplayer, a ready host and map, no recorded error, no pending level exit, and an
        /// unpaused game, since timeScale 0 stops the field.
        /// </summary>
        private bool MagnetFieldAllowed => enabled && hostReady && mapReady && modEnabled.Value
            && magnetError == null && !magnetLeaving && Time.timeScale > 0 &&
            SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// TickMagnetLifecycle runs before the gate, so session and level changes still reset state
        /// while the field is disallowed. Any exception below ends in FailMagnet.
        /// </summary>
        private void TickMagnetSafely()
        {
            try
            {
                TickMagnetLifecycle();
                if (!MagnetFieldAllowed) return;
                // The selected id is looked up in the live player list every tick rather than
                // caching an avatar, so a player who left resolves to null and resets the field.
                var target = magnetSelected == null ? null :
                    SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == magnetSelected);
                if (!target || !native.CanUse(target)) { ResetMagnetField(); return; }
                // A non-finite position, or the local owner having the menu open, makes the state
                // invalid. Observe then sees false and magnetOwner becomes null, which stops the
                // physics step.
                bool validState = Finite(target.transform.position) &&
                    (!menuOpen || !NativeContext.IsLocal(target));
                bool magnet = validState && native.ExpressionActive(target, 3);
                bool crazy = validState && MagnetCrazy(target);
                bool wanted = magnet || crazy;
                bool allowed = !wanted || RequireAbilityHealth(target, 2,
                    !magnetHealthDenied);
                magnetHealthDenied = wanted && !allowed;
                // The mode is snapshotted so that any switch, including one non-zero mode to
                // another, drops contact, push, crush and aim state from the old mode. Observe's
                // own result drives only the speech.
                int before = magnetField.Mode;
                bool changed = magnetField.Observe(validState && allowed, magnet, crazy);
                magnetOwner = validState ? target : null;
                if (before != magnetField.Mode)
                {
                    magnetContacts.Clear(); magnetContactEnemies.Clear(); magnetPushedEnemies.Clear();
                    magnetTumbleRefresh.Clear(); magnetWallCrush.Clear();
                    magnetTargetPlayer = null; magnetTargetObject = null; magnetAimRefresh.Reset();
                }
                // Paying the cost can leave the owner unusable, so CanUse is checked again before
                // anything else touches the owner.
                if (magnetDamage.ShouldDamage(magnetField.Mode, Time.timeAsDouble))
                {
                    ApplyMagnetAbilityCost(target);
                    if (!native.CanUse(target)) { ResetMagnetField(); return; }
                }
                TickMagnetRecovery(target);
                // The aim target is recomputed only when magnetAimRefresh allows it. Between
                // refreshes, the checks below drop a player who became unusable or left the list,
                // and an object that no longer passes MagnetTargetObjectValid.
                if (magnetAimRefresh.ShouldRefresh(magnetField.Mode, Time.timeAsDouble))
                    MagnetSelectAimedTarget(target);
                if (magnetTargetPlayer && (!native.CanUse(magnetTargetPlayer) ||
                        !SemiFunc.PlayerGetList().Contains(magnetTargetPlayer)))
                    magnetTargetPlayer = null;
                if (magnetTargetObject && !MagnetTargetObjectValid(magnetTargetObject))
                    magnetTargetObject = null;
                // Keys are copied because entries are removed inside the loop. Destroyed enemies
                // and stuns whose end time has passed are removed, which ends the hold in
                // MagnetEnemyStunPrefix.
                foreach (var enemy in magnetStunned.Keys.ToArray())
                    if (!enemy || Time.timeAsDouble >= magnetStunned[enemy])
                        magnetStunned.Remove(enemy);
                if (changed)
                {
                    // A speech failure is only logged and does not reach FailMagnet, so the field
                    // keeps running. The language tag follows ExplanationJapanese.
                    bool japanese = ExplanationJapanese;
                    try { SendRoleSpeech(target, MagnetRules.Speech(magnetField.Mode, japanese),
                        japanese ? "ja-JP" : "en-US"); }
                    catch (Exception e) { Logger.LogWarning("Magnet activation speech failed: " +
                        e.Message); }
                }
            }
            catch (Exception e) { FailMagnet(e); }
        }

        /// <summary>
        /// Runs only while a field is active with a usable owner. The wall-crush record is cleared
        /// whenever the step is skipped.
        /// </summary>
        private void TickMagnetPhysicsSafely()
        {
            if (!MagnetFieldAllowed || magnetField.Mode == 0 || !magnetOwner ||
                    !native.CanUse(magnetOwner))
            { magnetWallCrush.Clear(); return; }
            // The step also stops when the owner's health cannot pay 2, the same amount the tick
            // charges.
            if (!AbilityHealthNoticeRules.CanPay(native.Health(magnetOwner), 2))
            {
                magnetWallCrush.Clear();
                return;
            }
            try { MagnetFieldPhysics(); }
            catch (Exception e) { FailMagnet(e); }
        }

        private Vector3 MagnetCenter => magnetOwner.transform.position + Vector3.up * 0.3f;
        private void MagnetFieldPhysics()
        {
            // The step moves players, then grab objects, then expires enemy contacts.
            // magnetPushedEnemies is rebuilt here every step, and the EnemyRigidbody postfixes
            // read it.
            var center = MagnetCenter;
            int mode = magnetField.Mode;
            float radius = MagnetRules.Radius(mode);
            double now = Time.timeAsDouble;
            magnetPushedEnemies.Clear();
            // Expiry uses fixed time, matching the Observe call in the wall-crush postfix.
            magnetWallCrush.Expire(Time.fixedTimeAsDouble);
            // Each other usable player is forced into tumble so their tumble body can be moved. A
            // spinning player is measured from the body center, and the aimed player is flagged so
            // PlayerInField can treat them differently.
            foreach (var player in SemiFunc.PlayerGetList())
                if (player && player != magnetOwner && native.CanUse(player))
                {
                    var tumble = muscleAvatarTumble.GetValue(player) as PlayerTumble;
                    var body = tumble ? tumble.GetComponent<PhysGrabObject>() : null;
                    if (!body || !body.rb) continue;
                    bool spinning = (bool)birdTumbling.GetValue(player);
                    var point = spinning ? body.centerPoint : player.transform.position + Vector3.up * 0.3f;
                    if (!MagnetRules.PlayerInField(mode, Vector3.Distance(center, point), player == magnetTargetPlayer)) continue;
                    if (!spinning) tumble.TumbleSet(true, false, false);
                    // The 0.4 s override is renewed every 0.2 s, so coverage overlaps. For
                    // example, a renewal at 10.0 lasts until 10.4, and the next one comes at 10.2.
                    if (!magnetTumbleRefresh.TryGetValue(tumble, out var until) || now >= until)
                    {
                        tumble.TumbleOverrideTime(0.4f);
                        magnetTumbleRefresh[tumble] = now + 0.2;
                    }
                    MagnetMoveBody(body, center, mode);
                }
            // magnetObjects deduplicates because several colliders share one parent
            // PhysGrabObject; Add returns false on repeats. Trigger colliders are included in the
            // sphere query.
            magnetObjects.Clear();
            foreach (var hit in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide))
                MagnetProcessObject(hit.GetComponentInParent<PhysGrabObject>(), center, mode, now);
            // In mode 1 the aimed object is processed even outside the sphere. If it was already
            // hit, the dedupe set stops a second push.
            if (mode == 1 && magnetTargetObject)
                MagnetProcessObject(magnetTargetObject, center, mode, now);
            // An enemy that is destroyed, has no body (infinite distance) or is farther than 4.4
            // has that distance reported to magnetContacts and is then dropped from the contact
            // set.
            foreach (var enemy in magnetContactEnemies.ToArray())
            {
                var body = enemy ? muscleEnemyBody.GetValue(enemy) as EnemyRigidbody : null;
                var grab = body ? body.GetComponent<PhysGrabObject>() : null;
                var distance = grab ? Vector3.Distance(center, grab.centerPoint) : float.PositiveInfinity;
                if (distance > 4.4f)
                {
                    magnetContacts.Observe(enemy, distance);
                    magnetContactEnemies.Remove(enemy);
                }
            }
        }

        /// <summary>
        /// targeted is computed before the checks. The method skips invalid, inactive or repeated
        /// objects, player tumble bodies (moved by the player loop), the owner's own death head,
        /// and equipped items not in Idle state.
        /// </summary>
        private void MagnetProcessObject(PhysGrabObject phys, Vector3 center, int mode, double now)
        {
            bool targeted = mode == 1 && phys && phys == magnetTargetObject;
            if (!phys || !phys.rb || !phys.gameObject.activeInHierarchy || !magnetObjects.Add(phys)) return;
            if (phys.GetComponent<PlayerTumble>()) return;
            var head = phys.GetComponent<PlayerDeathHead>();
            if (head && head.playerAvatar == magnetOwner) return;
            var equippable = phys.GetComponent<ItemEquippable>();
            if (equippable && (ItemEquippable.ItemState)magnetItemState.GetValue(equippable) != ItemEquippable.ItemState.Idle) return;
            var body = phys.GetComponent<EnemyRigidbody>();
            if (body)
            {
                var enemy = bladerEnemyBody.GetValue(body) as Enemy;
                if (!MagnetEnemyAlive(enemy)) return;
                float enemyDistance = Vector3.Distance(center, phys.centerPoint);
                if (!MagnetRules.ObjectInField(mode, enemyDistance, targeted)) return;
                // In mode 2 an enemy becomes a contact and gets a 2 s stun when
                // magnetContacts.Observe returns true. Other modes reapply a short 0.15 s stun
                // every step.
                if (mode == 2)
                {
                    magnetContactEnemies.Add(enemy);
                    if (magnetContacts.Observe(enemy, enemyDistance))
                        MagnetStunEnemy(enemy, now, 2f);
                }
                else MagnetStunEnemy(enemy, now, 0.15f);
                // The body is registered for the postfixes, and its follow position and rotation
                // are disabled briefly so its own steering does not cancel the push.
                magnetPushedEnemies[body] = phys;
                body.DisableFollowPosition(0.2f, 1f);
                body.DisableFollowRotation(0.2f, 1f);
                MagnetMoveBody(phys, center, mode);
                return;
            }
            if (MagnetRules.ObjectInField(mode, Vector3.Distance(center, phys.centerPoint), targeted))
                MagnetMoveBody(phys, center, mode);
        }

        /// <summary>
        /// An enemy counts as alive only if it exists and is active, its muscleElsaTeleport value
        /// is not positive, its health is above 0, and the bomberDead and bomberDying flags are
        /// both false.
        /// </summary>
        private bool MagnetEnemyAlive(Enemy enemy)
        {
            if (!enemy || !enemy.gameObject.activeInHierarchy || (float)muscleElsaTeleport.GetValue(enemy) > 0)
                return false;
            var health = bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
            return health && (int)bomberHealth.GetValue(health) > 0 && !(bool)bomberDead.GetValue(health) &&
                !(bool)bomberDying.GetValue(health);
        }

        /// <summary>
        /// Without a stunned-state component, a refresh is skipped while at least half the duration
        /// remains. For example, with duration 0.15 and 0.1 left, 0.1 ≥ 0.075, so Freeze is not
        /// called every step. A stun component's timer is only ever raised, never shortened.
        /// </summary>
        private void MagnetStunEnemy(Enemy enemy, double now, float duration)
        {
            var stun = muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
            magnetStunned.TryGetValue(enemy, out double until);
            if (!stun && until - now >= duration * 0.5f) return;
            magnetStunned[enemy] = MagnetRules.ExtendStun(until, now, duration);
            if (stun) muscleDuckStunTimer.SetValue(stun, Mathf.Max(duration, (float)muscleDuckStunTimer.GetValue(stun)));
            else enemy.Freeze(duration);
        }

        /// <summary>
        /// While the enemy has an unexpired entry in magnetStunned, this prefix saves
        /// magnetStunDisabled in __state, zeroes it for the call, and raises the stun timer to the
        /// remaining time. A __state of -1 means nothing was changed.
        /// </summary>
        private static void MagnetEnemyStunPrefix(EnemyStateStunned __instance, out float __state)
        {
            __state = -1f;
            var plugin = Current;
            if (!plugin || !plugin.enabled || !plugin.hostReady || !plugin.modEnabled.Value ||
                    !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var enemy = magnetStateEnemy.GetValue(__instance) as Enemy;
            if (!enemy || !plugin.magnetStunned.TryGetValue(enemy, out double until) || until <= Time.timeAsDouble) return;
            __state = (float)magnetStunDisabled.GetValue(__instance);
            magnetStunDisabled.SetValue(__instance, 0f);
            muscleDuckStunTimer.SetValue(__instance, Mathf.Max((float)(until - Time.timeAsDouble), (float)muscleDuckStunTimer.GetValue(__instance)));
        }
        /// <summary>
        /// Restores the saved value minus this frame's deltaTime, clamped at 0, so that countdown
        /// still advances during the suppressed frame.
        /// </summary>
        private static void MagnetEnemyStunPostfix(EnemyStateStunned __instance, float __state)
        { if (__state >= 0) magnetStunDisabled.SetValue(__instance, Mathf.Max(0f, __state - Time.deltaTime)); }

        /// <summary>
        /// Re-applies the push after the enemy body's own physics, only for bodies registered in
        /// this step that are still in range.
        /// </summary>
        private static void MagnetEnemyPhysicsPostfix(EnemyRigidbody __instance)
        {
            var plugin = Current;
            if (!plugin || !plugin.MagnetFieldAllowed || plugin.magnetField.Mode == 0 ||
                    !plugin.magnetOwner || !plugin.native.CanUse(plugin.magnetOwner)) return;
            try
            {
                if (plugin.magnetPushedEnemies.TryGetValue(__instance, out var phys) && phys &&
                        MagnetRules.ObjectInField(plugin.magnetField.Mode,
                        Vector3.Distance(plugin.MagnetCenter, phys.centerPoint), phys == plugin.magnetTargetObject))
                    plugin.MagnetMoveBody(phys, plugin.MagnetCenter, plugin.magnetField.Mode);
            }
            catch (Exception e) { plugin.FailMagnet(e); }
        }

        /// <summary>
        /// Steers by velocity change toward RadialSpeed along the line from the center. At distance
        /// 0.02 or less, the owner's forward replaces the direction to avoid dividing by zero. Each
        /// call changes velocity by at most 120 × fixedDeltaTime, which is 2.4 per call at a 0.02 s
        /// step.
        /// </summary>
        private void MagnetMoveBody(PhysGrabObject phys, Vector3 center, int mode)
        {
            if (!phys || !phys.rb || !Finite(phys.centerPoint)) return;
            var offset = phys.centerPoint - center;
            float distance = offset.magnitude;
            var direction = distance > 0.02f ? offset / distance : magnetOwner.transform.forward;
            float speed = MagnetRules.RadialSpeed(mode, distance);
            // Deactivation reset is overridden even for kinematic bodies; only the force is
            // skipped for them.
            phys.OverrideDeactivateReset();
            if (phys.rb.isKinematic) return;
            var desired = direction * speed;
            // In mode 1, a body within 0.85 of the center gets a desired velocity of zero, so it
            // is braked to rest there.
            if (mode == 1 && distance < 0.85f) desired = Vector3.zero;
            var velocity = phys.rb.linearVelocity;
            if (!Finite(velocity)) return;
            phys.rb.AddForce(Vector3.ClampMagnitude(desired - velocity, 120f * Time.fixedDeltaTime), ForceMode.VelocityChange);
            phys.OverrideZeroGravity(0.1f);
            var tumble = phys.GetComponent<PlayerTumble>();
            if (tumble) tumble.DisableCustomGravity(0.1f);
        }

        /// <summary>
        /// All lifecycle prefixes share one Harmony id. A missing target method throws
        /// MissingMethodException from MagnetLifecyclePatch and aborts initialization.
        /// </summary>
        private void InitializeMagnetLifecycle()
        {
            magnetPatches = new Harmony("Guest-Role.Magnet");
            MagnetLifecyclePatch(typeof(RunManager), nameof(RunManager.ChangeLevel), nameof(MagnetChangeLevelPrefix));
            MagnetLifecyclePatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch), nameof(MagnetExitPrefix));
            // ResetProgress, LoadGame and ResetAllStats count as a new run, which also clears the
            // selection.
            MagnetLifecyclePatch(typeof(RunManager), nameof(RunManager.ResetProgress), nameof(MagnetNewRunPrefix));
            MagnetLifecyclePatch(typeof(StatsManager), nameof(StatsManager.LoadGame), nameof(MagnetNewRunPrefix));
            MagnetLifecyclePatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats), nameof(MagnetNewRunPrefix));
        }
        private void MagnetLifecyclePatch(Type type, string method, string prefix)
        {
            var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
            magnetPatches.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), prefix));
        }
        /// <summary>
        /// Only the first error is recorded, logged and shown as a notice. While magnetError is
        /// set, MagnetFieldAllowed and MagnetWeaponAuthority stay false, and every later failure
        /// only resets state.
        /// </summary>
        private void FailMagnet(Exception error)
        {
            if (magnetError == null)
            {
                magnetError = error.GetBaseException().Message;
                Logger.LogError("Magnet stopped; other roles retained: " + error);
                SetNotice("Magnet unavailable: " + magnetError);
            }
            ResetMagnetField();
        }
        /// <summary>
        /// Re-selecting the same id does nothing. Storing the session in magnetRoom stops
        /// TickMagnetLifecycle from clearing the new selection on its next run.
        /// </summary>
        private void SelectMagnet(string id)
        {
            if (magnetSelected == id) return;
            magnetSelected = id;
            magnetRoom = session;
            ResetMagnetField();
        }
        /// <summary>
        /// A new session drops the selection and the stage. A new LevelGenerator instance is the
        /// only place magnetLeaving, set by the exit prefixes, goes back to false.
        /// </summary>
        private void TickMagnetLifecycle()
        {
            if (magnetRoom != session)
            {
                magnetRoom = session;
                magnetStage = null;
                magnetSelected = null;
                ResetMagnetField();
            }
            if (magnetStage != LevelGenerator.Instance)
            {
                magnetStage = LevelGenerator.Instance;
                magnetLeaving = false;
                ResetMagnetField();
            }
            if (!hostReady || !modEnabled.Value || magnetError != null)
            {
                ResetMagnetField();
                return;
            }
            if (magnetSelected != null && RoleOwnerDisconnected(magnetSelected)) SelectMagnet(null);
        }
        /// <summary>
        /// Harmony injects the private restarting field, and only a non-restarting level change
        /// counts as an exit.
        /// </summary>
        private static void MagnetChangeLevelPrefix(bool ___restarting)
        { if (!___restarting) MagnetExitPrefix(); }
        private static void MagnetExitPrefix()
        {
            var plugin = Current;
            if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            plugin.magnetLeaving = true;
            plugin.ResetMagnetField();
        }
        private static void MagnetNewRunPrefix()
        {
            MagnetExitPrefix();
            var plugin = Current;
            if (plugin && SemiFunc.IsMasterClientOrSingleplayer()) plugin.SelectMagnet(null);
        }

        /// <summary>
        /// Checks that the reflected health fields exist with the expected types before
        /// ApplyMagnetAbilityCost casts them, and throws otherwise.
        /// </summary>
        private void InitializeMagnetRecovery()
        {
            if (healthReady == null || magnetInvincibleTimer == null ||
                    magnetInvincibleTimer.FieldType != typeof(float) || magnetGodMode == null ||
                    magnetGodMode.FieldType != typeof(bool))
                throw new MissingMemberException("Magnet recovery native health API changed.");
        }
        /// <summary>
        /// The cost applies only in the Main game state, when health is ready and the owner is
        /// neither invincible nor in god mode. At health 2 or below, nothing is charged.
        /// </summary>
        private void ApplyMagnetAbilityCost(PlayerAvatar owner)
        {
            if (!owner || !owner.playerHealth || !native.CanUse(owner) || !(bool)healthReady.GetValue(owner.playerHealth) ||
                    !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
                    (float)magnetInvincibleTimer.GetValue(owner.playerHealth) > 0 ||
                    (bool)magnetGodMode.GetValue(owner.playerHealth)) return;
            int before = native.Health(owner);
            if (before <= 2) return;
            SetTankHealth(owner, before - 2, native.MaxHealth(owner), false);
            // The actual loss is recorded, clamped to 0..2. For example, 10 to 8 records 2, and a
            // smaller real drop records less; magnetRecovery uses this to restore health later.
            if (native.CanUse(owner))
                magnetRecovery.RecordLoss(Math.Max(0, Math.Min(2,
                    before - native.Health(owner))));
        }
        /// <summary>
        /// magnetRecovery.Tick returns the amount to heal from activity, time, current and max
        /// health, and it is restored without a notice.
        /// </summary>
        private void TickMagnetRecovery(PlayerAvatar owner)
        {
            int heal = magnetRecovery.Tick(magnetField.Mode != 0,
                Time.timeAsDouble, native.Health(owner), native.MaxHealth(owner));
            RestoreAbilityHealthQuietly(owner, heal);
        }

        /// <summary>
        /// Targets are cleared first, so a ray that finds nothing leaves none. A local owner aims
        /// with the CameraNoise transform; other owners use their localCamera.
        /// </summary>
        private void MagnetSelectAimedTarget(PlayerAvatar owner)
        {
            magnetTargetPlayer = null; magnetTargetObject = null;
            if (!owner || !owner.localCamera) return;
            Transform view = NativeContext.IsLocal(owner) && CameraNoise.Instance ?
                CameraNoise.Instance.transform : owner.localCamera.transform;
            var origin = view.position;
            var direction = view.forward;
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.01f) return;
            // Hits are walked nearest first, and the first decisive hit ends the search. Owner
            // colliders and non-player triggers are passed through.
            foreach (var hit in Physics.RaycastAll(origin, direction.normalized, float.PositiveInfinity,
                    ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var collider = hit.collider;
                if (!collider) continue;
                var player = MagnetColliderPlayer(collider);
                if (player == owner) continue;
                if (player)
                {
                    // A player's trigger collider counts only if it is the collider read via
                    // magnetPlayerCollider. Hitting an unusable player still ends the search with
                    // no target.
                    if (collider.isTrigger && collider !=
                            (magnetPlayerCollider.GetValue(player) as Collider)) continue;
                    if (native.CanUse(player)) magnetTargetPlayer = player;
                    return;
                }
                if (!collider.isTrigger)
                {
                    var phys = collider.GetComponentInParent<PhysGrabObject>();
                    if (!phys)
                    {
                        var enemy = collider.GetComponentInParent<Enemy>();
                        var body = enemy ? muscleEnemyBody.GetValue(enemy) as EnemyRigidbody : null;
                        if (body) phys = body.GetComponent<PhysGrabObject>();
                    }
                    // An object the owner is grabbing is passed through, so the ray continues past
                    // the held item.
                    if (phys && owner.physGrabber && phys.playerGrabbing.Contains(owner.physGrabber)) continue;
                    if (phys && MagnetTargetObjectValid(phys)) magnetTargetObject = phys;
                    return;
                }
            }
        }

        /// <summary>
        /// Applies MagnetProcessObject's exclusions without range or dedupe, and enemy bodies must
        /// pass MagnetEnemyAlive.
        /// </summary>
        private bool MagnetTargetObjectValid(PhysGrabObject phys)
        {
            if (!phys || !phys.rb || !phys.gameObject.activeInHierarchy ||
                    phys.GetComponent<PlayerTumble>()) return false;
            var head = phys.GetComponent<PlayerDeathHead>();
            if (head && head.playerAvatar == magnetOwner) return false;
            var equippable = phys.GetComponent<ItemEquippable>();
            if (equippable && (ItemEquippable.ItemState)magnetItemState.GetValue(equippable) !=
                    ItemEquippable.ItemState.Idle) return false;
            var body = phys.GetComponent<EnemyRigidbody>();
            return !body || MagnetEnemyAlive(bladerEnemyBody.GetValue(body) as Enemy);
        }
        /// <summary>
        /// Tries a PlayerAvatar parent first, then the player of a parent PlayerTumble, then maps a
        /// PlayerController parent to PlayerAvatar.instance.
        /// </summary>
        private static PlayerAvatar MagnetColliderPlayer(Collider collider)
        {
            var avatar = collider.GetComponentInParent<PlayerAvatar>();
            if (avatar) return avatar;
            var tumble = collider.GetComponentInParent<PlayerTumble>();
            if (tumble) return muscleTumblePlayer.GetValue(tumble) as PlayerAvatar;
            return collider.GetComponentInParent<PlayerController>() ? PlayerAvatar.instance : null;
        }

        /// <summary>
        /// Fails initialization if the fragility field is missing or not a float. It then hooks the
        /// impact detector's collision handling with a prefix and a finalizer.
        /// </summary>
        private void InitializeMagnetValuableProtection()
        {
            if (magnetBreakForce == null || magnetBreakForce.FieldType != typeof(float))
                throw new MissingFieldException("Magnet native valuable fragility API changed.");
            magnetPatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
                prefix: new HarmonyMethod(typeof(MagnetValuableCollisionHooks), nameof(MagnetValuableCollisionHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(MagnetValuableCollisionHooks), nameof(MagnetValuableCollisionHooks.Finalizer)));
        }
        /// <summary>
        /// A valuable is considered for protection only while a field is active and it has an
        /// active rigidbody. It counts as movable unless equipped in a non-Idle state, and
        /// ProtectValuable makes the final decision from mode, distance and aim.
        /// </summary>
        private bool MagnetProtectsValuable(PhysGrabObjectImpactDetector detector)
        {
            if (!MagnetFieldAllowed || magnetField.Mode == 0 ||
                    !magnetOwner || !native.CanUse(magnetOwner)) return false;
            var phys = detector.GetComponent<PhysGrabObject>();
            var valuable = detector.GetComponent<ValuableObject>();
            if (!phys || !phys.rb || !phys.gameObject.activeInHierarchy || !valuable) return false;
            var equippable = phys.GetComponent<ItemEquippable>();
            bool movable = !equippable || (ItemEquippable.ItemState)magnetItemState.GetValue(equippable) == ItemEquippable.ItemState.Idle;
            return MagnetRules.ProtectValuable(magnetField.Mode, true, movable,
                Vector3.Distance(MagnetCenter, phys.centerPoint), phys == magnetTargetObject);
        }

        private void InitializeMagnetWallCrush()
        {
            magnetPatches.Patch(AccessTools.Method(typeof(EnemyRigidbody), "OnCollisionStay"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(MagnetWallCollisionPostfix)));
        }
        /// <summary>
        /// Wall crush runs only in mode 2 and only while the owner can pay 2. It applies to a
        /// pushed, live, dynamic enemy that is in range and more than 0.02 from the center (0.0004
        /// squared).
        /// </summary>
        private static void MagnetWallCollisionPostfix(EnemyRigidbody __instance, Collision __0)
        {
            var plugin = Current;
            if (!plugin || !plugin.MagnetFieldAllowed || plugin.magnetField.Mode != 2
                    || !plugin.magnetOwner || !plugin.native.CanUse(plugin.magnetOwner) ||
                    __0 == null || !AbilityHealthNoticeRules.CanPay(
                    plugin.native.Health(plugin.magnetOwner), 2)) return;
            try
            {
                if (!plugin.magnetPushedEnemies.TryGetValue(__instance, out var phys) || !phys ||
                    !phys.rb || phys.rb.isKinematic || !phys.gameObject.activeInHierarchy) return;
                var enemy = bladerEnemyBody.GetValue(__instance) as Enemy;
                if (!plugin.MagnetEnemyAlive(enemy)) return;
                var offset = phys.centerPoint - plugin.MagnetCenter;
                if (!Finite(offset) || offset.sqrMagnitude < 0.0004f ||
                        !MagnetRules.ObjectInField(2, offset.magnitude, false)) return;
                var outward = offset.normalized;
                var velocity = phys.rb.linearVelocity;
                if (!Finite(velocity)) return;
                bool pinned = false;
                for (int i = 0; i < __0.contactCount; i++)
                {
                    var contact = __0.GetContact(i);
                    var other = contact.otherCollider;
                    // Only static, non-trigger geometry counts as a wall: contacts with other
                    // rigidbodies, grab objects, players or enemies are ignored.
                    if (!other || other.isTrigger || other.attachedRigidbody ||
                            other.GetComponentInParent<PhysGrabObject>() ||
                            other.GetComponentInParent<PlayerAvatar>() ||
                            other.GetComponentInParent<Enemy>()) continue;
                    // Pinned receives how far the contact normal opposes the outward push, the
                    // normal's height, the outward speed and the contact separation.
                    if (MagnetWallCrushRules<Enemy>.Pinned(-Vector3.Dot(outward, contact.normal),
                            contact.normal.y, Vector3.Dot(velocity, outward), contact.separation))
                    { pinned = true; break; }
                }
                // magnetWallCrush.Observe gates each enemy by fixed time. A passing hit deals 10
                // damage along the outward direction, then a 2 s stun if the enemy survives.
                if (!pinned || !plugin.magnetWallCrush.Observe(enemy, Time.fixedTimeAsDouble)) return;
                (bomberEnemyHealth.GetValue(enemy) as EnemyHealth).Hurt(10, outward);
                if (plugin.MagnetEnemyAlive(enemy))
                    plugin.MagnetStunEnemy(enemy, Time.timeAsDouble, 2f);
            }
            catch (Exception e) { plugin.FailMagnet(e); }
        }

        /// <summary>
        /// Same authority as MagnetFieldAllowed without the map and pause checks. MagnetWeaponOwner
        /// additionally requires that the player is the selected, usable owner.
        /// </summary>
        private bool MagnetWeaponAuthority => enabled && hostReady && modEnabled.Value &&
            magnetError == null && !magnetLeaving && SemiFunc.IsMasterClientOrSingleplayer();
        private bool MagnetWeaponOwner(PlayerAvatar player) =>
            MagnetWeaponAuthority && player && magnetSelected != null &&
            native.Id(player) == magnetSelected && native.CanUse(player);
    }
}
