/*
 * Runs two role systems on the host: a timed angry-expression mode for the tank, and the scout
 * role with stealth patches and a blade that can be swung, thrown and recalled.
 * TickAngryModesSafely drops tank state whenever the room or level changes, feeds readiness flags
 * to tankMode and voices any queued notice through text-to-speech. InitializeAssassin and
 * InitializeAssassinBladeCombat install Harmony patches that read shared plugin state through
 * Current. For a blade hit, the HurtCollider prefix pushes an AssassinBladeHit onto
 * assassinBladeHits. The EnemyHealth.Hurt prefix reads the top entry to rescale damage, and the
 * postfix stuns the enemy, drains the battery and grants per-frame impact credits that
 * AssassinImpactCostPrefix spends.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Once angryModesFailed is set this returns at once, so after one exception the mode stays
        /// off. Any exception stops tankMode and clears invincibility; other roles keep running.
        /// </summary>
        private void TickAngryModesSafely()
        {
            if (angryModesFailed) { return; }
            try
            {
                // A new session discards the cached level, the expression indices and
                // invincibility, so nothing carries over from the previous room.
                if (angryModeRoom != session)
                {
                    angryModeRoom = session;
                    angryModeStage = null;
                    angryExpressionIndices.Clear();
                    ClearTankInvincibility();
                }
                // A new LevelGenerator instance during gameplay counts as a new level and gets the
                // same reset, except that the session is kept.
                if (AngryModeGameplay && angryModeStage != LevelGenerator.Instance)
                {
                    angryModeStage = LevelGenerator.Instance;
                    angryExpressionIndices.Clear();
                    ClearTankInvincibility();
                }
                // Context must be given the current session and stage before Tick, which works
                // against them.
                tankMode.Context(session, angryModeStage);
                bool assassinEnabled = enabled && hostReady && modEnabled.Value;
                PlayerAvatar owner = assassinEnabled ? CurrentTank() : null;
                // running is false while the game is paused (timeScale 0). The tick and
                // invincibility update below still run, but no notice is sent.
                bool running = AngryModeGameplay && Time.timeScale > 0f;
                double angryNow = Time.timeAsDouble;
                // The second argument says whether the mode may apply at all: role enabled, a tank
                // exists, no tankError. The third says whether it can fire now: running, owner
                // usable, and the reflected health-ready flag true. A true result activates the
                // selected rule at the same timestamp.
                if (tankMode.Tick(tankRules.Selected,
                        assassinEnabled && owner && tankError == null,
                        running && tankError == null &&
                            native.CanUse(owner) &&
                            (bool)healthReady.GetValue(owner.playerHealth),
                        AngryExpression(owner),
                        angryNow))
                {
                    tankMode.Activate(tankRules.Selected, angryNow);
                }
                TickTankInvincibility();
                // Notices are only voiced while running, so queued messages wait through a pause.
                if (!running) { return; }
                SendModeNotice(tankMode, true);
            }
            catch (Exception ex)
            {
                // Latched before cleanup, so a second failure inside StopAngryModes cannot cause a
                // retry next frame.
                angryModesFailed = true;
                StopAngryModes();
                Logger.LogError("Angry-expression modes stopped; other role abilities retained: " + ex);
            }
        }

        /// <summary>
        /// Peeks the queued message without removing it and returns early if the target player is
        /// unusable, already has a role announcement pending, lacks a TTS voice, or is speaking. If
        /// agentSpeaking could not be resolved, it also returns early. Reserve is called only after
        /// every check passes and before speaking, so a speech exception is just logged and does
        /// not undo the reservation.
        /// </summary>
        private void SendModeNotice(TimedRoleModeRules mode, bool isTank)
        {
            var message = mode.Peek();
            if (message == null) { return; }
            PlayerAvatar to = SemiFunc.PlayerGetList().FirstOrDefault(p =>
                p && native.Id(p) == message.Player);
            if (!native.CanUse(to) || roleAnnouncements.Any(a => a.Id == message.Player)) { return; }
            PlayerVoiceChat voice = roleVoiceChat?.GetValue(to) as PlayerVoiceChat;
            // The speaking check reads a reflected field, so a message is deferred rather than
            // talking over current speech.
            if (!voice || !voice.ttsVoice || agentSpeaking == null ||
                (bool)agentSpeaking.GetValue(voice.ttsVoice)) { return; }
            string code = SemiFunc.LocaleGetCode();
            string text = TimedRoleModeText.Message(isTank, message.Kind, code);
            mode.Reserve();
            try
            {
                // A Japanese locale requests the "ja-JP" voice; other locales pass null.
                SendRoleSpeech(to, text,
                    BudgetRecoveryText.IsJapanese(code) ? "ja-JP" : null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Mode notification failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Cancels the tank mode with false and clears invincibility; called when the angry modes
        /// fail.
        /// </summary>
        private void StopAngryModes()
        {
            tankMode.Cancel(false);
            ClearTankInvincibility();
        }

        /// <summary>
        /// True only on the master client or in singleplayer, in the current native room, for the
        /// player whose native id equals assassinSelected. Any recorded assassinError or missing
        /// selection makes it false.
        /// </summary>
        private bool HasAgentRole(PlayerAvatar player)
        {
            return enabled && hostReady && mapReady && modEnabled.Value &&
                assassinError == null && assassinSelected != null && GameManager.instance &&
                SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room &&
                player && native.Id(player) == assassinSelected && native.CanUse(player);
        }
        /// <summary>
        /// Same test as HasAgentRole.
        /// </summary>
        private bool IsAssassin(PlayerAvatar player) { return HasAgentRole(player); }

        /// <summary>
        /// Checks that every reflected field the patches need exists before patching anything. Any
        /// failure stores assassinError, which keeps HasAgentRole false, and unpatches everything
        /// under the "Guest-Role.Assassin" id.
        /// </summary>
        private void InitializeAssassin()
        {
            try
            {
                foreach (FieldInfo field in new FieldInfo[] {
                    assassinVoiceOwner, assassinAvatarNoise, assassinVoiceNoise,
                    assassinCrawl, assassinCrouch, assassinTumble
                }) {
                    // The first missing field throws, so no patches are applied when the game API
                    // differs.
                    if (field == null) { throw new MissingFieldException("Scout game API changed."); }
                }
                InitializeAgentInventory();
                InitializeAssassinDamageFields();
                // All later patches in this method share this Harmony id, which lets UnpatchSelf
                // in the catch remove them together.
                assassinPatches = new Harmony("Guest-Role.Assassin");
                InitializeAgentInventoryCompatibility();
                assassinPatches.Patch(AccessTools.Method(typeof(EnemyVision), "VisionTrigger"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(AssassinVisionPrefix)));
                InitializeAssassinDamagePatches();
                InitializeAgentEnergyPatches();
                InitializeScoutTracker();
                // Footsteps and landing share one prefix/finalizer pair, which saves and restores
                // the avatar noise value around each call.
                foreach (string name in new string[] { "Footstep", "LandRPC" })
                {
                    assassinPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), name),
                        prefix: new HarmonyMethod(typeof(AssassinMovementHooks), nameof(AssassinMovementHooks.Prefix)),
                        finalizer: new HarmonyMethod(typeof(AssassinMovementHooks), nameof(AssassinMovementHooks.Finalizer)));
                }
                assassinPatches.Patch(AccessTools.Method(typeof(PlayerVoiceChat), "Update"),
                    prefix: new HarmonyMethod(typeof(AssassinVoiceHooks), nameof(AssassinVoiceHooks.Prefix)),
                    finalizer: new HarmonyMethod(typeof(AssassinVoiceHooks), nameof(AssassinVoiceHooks.Finalizer)));
            }
            catch (Exception ex)
            {
                assassinError = ex.GetBaseException().Message;
                Logger.LogError("Scout unavailable; other roles retained: " + ex);
                // If cleanup itself fails, the error is only logged; assassinError is already set,
                // so the role stays off.
                try { assassinPatches?.UnpatchSelf(); }
                catch (Exception cleanup)
                { Logger.LogError("Scout patch cleanup failed; role remains disabled: " + cleanup); }
            }
        }

        /// <summary>
        /// Choosing a different id, including null, tears down the scout tracker and forgets its
        /// transport owner and slot. Re-selecting the same id keeps the tracker but still resets
        /// hold, radar and the cached avatar.
        /// </summary>
        private void SelectAssassin(string id)
        {
            if (assassinSelected != id)
            {
                CleanupScoutTracker();
                scoutTrackerTransportOwner = null;
                scoutTrackerTransportSlot = -1;
            }
            // Recording the session here lets TickAssassinSafely detect a later room change.
            assassinSelected = id; assassinAvatar = null; assassinRoom = session;
            scoutTrackerHold.Reset();
            agentRadar.Reset();
            agentRadarFailed = false;
        }

        /// <summary>
        /// Per-frame scout update. A room change clears the selection, a new level resets the
        /// radar, and the radar only ticks while HasAgentRole holds. A change of avatar object also
        /// resets the radar. An exception stores assassinError and clears the selection, so the
        /// role stays off while that error is set.
        /// </summary>
        private void TickAssassinSafely()
        {
            try
            {
                if (assassinRoom != session) { SelectAssassin(null); assassinRoom = session; }
                if (assassinStage != LevelGenerator.Instance)
                {
                    agentRadar.Reset();
                    assassinStage = LevelGenerator.Instance;
                }
                if (!hostReady || !modEnabled.Value || assassinSelected == null)
                {
                    agentRadar.Reset();
                    return;
                }
                // The player is found by native id on every tick instead of being cached, so a
                // respawned avatar is picked up.
                PlayerAvatar player = assassinSelected == null ? null :
                    SemiFunc.PlayerGetList().FirstOrDefault(p => p &&
                        native.Id(p) == assassinSelected);
                if (!HasAgentRole(player))
                {
                    agentRadar.Reset();
                    assassinAvatar = null;
                    return;
                }
                // A different avatar object for the same id restarts radar state so stale readings
                // are not reused.
                if (assassinAvatar != player)
                {
                    assassinAvatar = player;
                    agentRadar.Reset();
                }
                TickAgentRadarSafely(player);
            }
            catch (Exception ex)
            {
                assassinError = ex.GetBaseException().Message; SelectAssassin(null);
                Logger.LogError("Scout stopped: " + ex);
            }
        }

        /// <summary>
        /// Prefix on EnemyVision.VisionTrigger; returning true lets the original run. The threshold
        /// is the normal vision count when near, the crawl count when crawling, the crouch count
        /// when crouching or tumbling, and otherwise the normal count.
        /// </summary>
        private static bool AssassinVisionPrefix(EnemyVision __instance, int playerID, PlayerAvatar player, bool playerNear)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.IsSnakeStealth(player)) { return true; }
            int threshold = playerNear ? __instance.VisionsToTrigger :
                (bool)assassinCrawl.GetValue(player) ? __instance.VisionsToTriggerCrawl :
                ((bool)assassinCrouch.GetValue(player) || (bool)assassinTumble.GetValue(player)) ?
                __instance.VisionsToTriggerCrouch : __instance.VisionsToTrigger;
            // Packs the enemy-vision instance id into the high 32 bits and the player id into the
            // low 32 bits. Casting through uint stops a negative id from sign-extending. Example:
            // instance 3, player 7 gives 3·2^32 + 7 = 12884901895.
            long key = ((long)(uint)__instance.GetInstanceID() << 32) | (uint)playerID;
            // gained is true only when not near and the existing trigger count for this player is
            // at or below the threshold.
            bool gained = !playerNear && __instance.VisionsTriggered.TryGetValue(playerID, out int count) &&
                count <= threshold;
            // When Delay returns true, the trigger is suppressed: the player's VisionTriggered
            // flag is cleared and the original is skipped.
            if (!plugin.snakeVisionRules.Delay(key, threshold, Time.timeAsDouble, gained)) { return true; }
            if (__instance.VisionTriggered.ContainsKey(playerID)) { __instance.VisionTriggered[playerID] = false; }
            return false;
        }

        /// <summary>
        /// For a stealthed scout, saves the avatar noise field in __state and disables enemy
        /// investigation for at least 1 before the original runs.
        /// </summary>
        private static void AssassinMovementPrefix(PlayerAvatar __instance, out float? __state)
        {
            __state = null;
            Plugin plugin = Current;
            if (!plugin || !plugin.IsSnakeStealth(__instance)) { return; }
            __state = (float)assassinAvatarNoise.GetValue(__instance);
            __instance.OverrideDisableEnemyInvestigate(Mathf.Max(1f, __state.Value));
        }

        /// <summary>
        /// Restores the saved noise even if the original threw, then returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        private static Exception AssassinMovementFinalizer(PlayerAvatar __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue && __instance) { assassinAvatarNoise.SetValue(__instance, __state.Value); }
            return __exception;
        }

        /// <summary>
        /// Same as the movement prefix, but for voice noise; the owning avatar comes from a
        /// reflected field.
        /// </summary>
        private static void AssassinVoicePrefix(PlayerVoiceChat __instance, out float? __state)
        {
            __state = null;
            Plugin plugin = Current;
            if (!plugin || !plugin.IsSnakeStealth(assassinVoiceOwner.GetValue(__instance) as PlayerAvatar)) { return; }
            __state = (float)assassinVoiceNoise.GetValue(__instance);
            __instance.OverrideDisableEnemyInvestigate(Mathf.Max(1f, __state.Value));
        }

        /// <summary>
        /// Restores the saved voice noise reduced by this frame's deltaTime when it is
        /// non-negative. Example: 0.5 with deltaTime 0.02 becomes 0.48. Negative values are written
        /// back unchanged.
        /// </summary>
        private static Exception AssassinVoiceFinalizer(PlayerVoiceChat __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue && __instance)
            {
                assassinVoiceNoise.SetValue(__instance,
                    __state.Value >= 0f ? __state.Value - Time.deltaTime : __state.Value);
            }
            return __exception;
        }

        /// <summary>
        /// Throws before patching if the reflected enemy-target fields are missing. The Hurt prefix
        /// uses Priority.Last so it sees damage already changed by other prefixes; the collision
        /// prefix uses Priority.First so it can skip later ones.
        /// </summary>
        private void InitializeAssassinBladeCombat()
        {
            if (assassinTargetSpawned == null || assassinTargetEnemy == null || assassinTargetParent == null)
            { throw new MissingFieldException("Assassin target API changed."); }
            gunKataPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                prefix: new HarmonyMethod(typeof(AssassinBladeHitHooks), nameof(AssassinBladeHitHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(AssassinBladeHitHooks), nameof(AssassinBladeHitHooks.Finalizer)));
            gunKataPatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"),
                prefix: new HarmonyMethod(typeof(AssassinBladeHealthHooks), nameof(AssassinBladeHealthHooks.Prefix)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(AssassinBladeHealthHooks), nameof(AssassinBladeHealthHooks.Postfix)));
            GunKataPatch(typeof(ItemMelee), "EnemySwingHit", nameof(AssassinEnemyCostPrefix));
            gunKataPatches.Patch(AccessTools.Method(typeof(ItemMelee), "SwingHitRPC"),
                prefix: new HarmonyMethod(typeof(AssassinBladeImpactHooks), nameof(AssassinBladeImpactHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(AssassinBladeImpactHooks), nameof(AssassinBladeImpactHooks.Finalizer)));
            gunKataPatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(AssassinBladeCollisionPrefix)) { priority = Priority.First });
        }

        /// <summary>
        /// A hit counts as the blade only when its collider sits under the same ItemMelee as the
        /// ready kata item, and only under gun-kata authority.
        /// </summary>
        private bool IsAssassinBlade(HurtCollider hit)
        {
            return GunKataAuthority && hit && gunKataGun != null && gunKataGun.Ready &&
                gunKataGun.Object && hit.GetComponentInParent<ItemMelee>() == gunKataGun.Melee;
        }

        /// <summary>
        /// Clears follow, throw, impact-credit and hit tracking, including the capture stack.
        /// </summary>
        private void ResetAssassinBladeState()
        {
            assassinBladeFollowing = false;
            assassinBladeImpactCredits = 0;
            assassinBladeImpactFrame = -1;
            assassinBladeFlight.Reset();
            assassinBladeThrown = assassinBladeWasHeld = false;
            assassinBladeHitUntil.Clear();
            assassinBladeThrowHits.Clear();
            assassinBladeHits.Clear();
        }

        /// <summary>
        /// Updates throw state from whether the owner holds the blade. Holding it ends following
        /// and the throw, clears the per-throw hit set and restores gravity. When the flight
        /// tracker reports a recall and the owner is usable, the blade is launched.
        /// </summary>
        private void TickAssassinThrow()
        {
            KataItem item = gunKataGun;
            if (item == null || !item.Ready || !item.Phys || !item.Phys.rb) { return; }
            bool heldNow = MedicEquipmentHeldByOwner(gunKataOwner, item.Phys);
            bool recalled = assassinBladeFlight.Observe(heldNow, Time.timeAsDouble);
            if (heldNow)
            {
                assassinBladeFollowing = false;
                assassinBladeThrown = false;
                assassinBladeThrowHits.Clear();
                item.Phys.rb.useGravity = true;
            }
            if (recalled && gunKataOwner && native.CanUse(gunKataOwner)) { LaunchAssassinBlade(); }
            assassinBladeWasHeld = heldNow;
        }

        /// <summary>
        /// Returns null to refuse a hit. The enemy must be alive and the owner usable; the same
        /// enemy cannot be hit again within 0.2 s; and a thrown blade hits each enemy only once per
        /// throw. Example: a hit at t=10.0 blocks that enemy until 10.2. Energized means the
        /// battery has any charge left.
        /// </summary>
        private AssassinBladeHit BeginAssassinBladeHit(Enemy enemy, bool thrown)
        {
            if (!enemy || !AssassinTargetAlive(enemy) || !gunKataOwner || !native.CanUse(gunKataOwner)) { return null; }
            if (assassinBladeHitUntil.TryGetValue(enemy, out double until) && until > Time.timeAsDouble) { return null; }
            if (thrown && !assassinBladeThrowHits.Add(enemy)) { return null; }
            assassinBladeHitUntil[enemy] = Time.timeAsDouble + 0.2;
            return new AssassinBladeHit {
                Enemy = enemy, Blade = true, Thrown = thrown,
                Veteran = AssassinVeteran(enemy), Backstab = AssassinBladeBackstab(enemy, thrown),
                Energized = gunKataGun != null && gunKataGun.Battery &&
                    gunKataGun.Battery.batteryLife > 0f
            };
        }

        /// <summary>
        /// Blade hits refresh throw state first. A blade that is neither held nor thrown skips the
        /// original, so it deals no contact damage. Other colliders push an empty AssassinBladeHit
        /// with Blade false, so a nested Hurt never uses an outer blade capture and the finalizer's
        /// pop stays balanced.
        /// </summary>
        private static bool AssassinBladeHitPrefix(HurtCollider __instance, Enemy __0, out AssassinBladeHit __state)
        {
            __state = null; Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority) { return true; }
            if (plugin.IsAssassinBlade(__instance))
            {
                plugin.TickAssassinThrow();
                if (!plugin.GunKataHeld() && !plugin.assassinBladeThrown) { return false; }
                __state = plugin.BeginAssassinBladeHit(__0, plugin.assassinBladeThrown);
                if (__state == null) { return false; }
                // Marks the hit as coming through the normal melee path, which later grants an
                // impact credit.
                __state.NativeEvents = true;
            }
            else { __state = new AssassinBladeHit(); }
            plugin.assassinBladeHits.Push(__state);
            return true;
        }

        /// <summary>
        /// Pops only if the top entry is this call's capture. Any mismatch clears the whole stack
        /// so later hits start from a consistent state.
        /// </summary>
        private static Exception AssassinBladeHitFinalizer(AssassinBladeHit __state, Exception __exception)
        {
            if (__state != null && Current)
            {
                Stack<AssassinBladeHit> stack = Current.assassinBladeHits;
                if (stack.Count > 0 && ReferenceEquals(stack.Peek(), __state)) { stack.Pop(); }
                else { stack.Clear(); }
            }
            return __exception;
        }

        /// <summary>
        /// Uses only the top capture, and only if it is a blade hit whose reflected enemy owner
        /// matches this EnemyHealth. A second Hurt for an already consumed capture is skipped.
        /// Otherwise the health before the hit is recorded and the damage is replaced by
        /// AssassinBladeRules.Damage.
        /// </summary>
        private static bool AssassinBladeDamagePrefix(EnemyHealth __instance, ref int _damage, out AssassinBladeHit __state)
        {
            __state = null; Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority || _damage <= 0 || plugin.assassinBladeHits.Count == 0) { return true; }
            AssassinBladeHit capture = plugin.assassinBladeHits.Peek();
            if (!capture.Blade || !capture.Enemy ||
                !ReferenceEquals(assassinEnemyHealthOwner.GetValue(__instance) as Enemy, capture.Enemy)) { return true; }
            if (capture.Consumed) { return false; }
            capture.Consumed = true;
            capture.Before = (int)bomberHealth.GetValue(__instance);
            __state = capture;
            _damage = AssassinBladeRules.Damage(_damage, capture.Thrown,
                capture.Veteran, capture.Backstab, capture.Energized);
            return true;
        }

        /// <summary>
        /// Acts only if health actually dropped. A live enemy with an active stun state is stunned
        /// for 3. The battery is drained by EnergyCost of the melee's enemy drain plus, during a
        /// level, the stock drain field, and the energy is remembered.
        /// </summary>
        private static void AssassinBladeDamagePostfix(EnemyHealth __instance, AssassinBladeHit __state)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority || !__instance) { return; }
            int after = (int)bomberHealth.GetValue(__instance);
            if (__state != null && after < __state.Before)
            {
                if (plugin.AssassinTargetAlive(__state.Enemy))
                {
                    EnemyStateStunned stunned = __state.Enemy.GetComponent<EnemyStateStunned>();
                    if (stunned && stunned.isActiveAndEnabled) { stunned.Set(3f); }
                }
                KataItem item = plugin.gunKataGun;
                if (item != null && item.Battery && item.Melee)
                {
                    float drain = AssassinBladeRules.EnergyCost(
                        item.Melee.durabilityDrainOnEnemiesAndPVP +
                        (SemiFunc.RunIsLevel() ? (float)assassinStockDrain.GetValue(item.Melee) : 0f),
                        __state.Backstab, __state.Energized);
                    SetGunKataBattery(item.Battery, item.Battery.batteryLife - drain);
                    plugin.RememberGunKataEnergy();
                    if (__state.NativeEvents)
                    {
                        // Credits count only within one frame: the first credited hit in a new
                        // frame resets the count to zero before adding one.
                        if (plugin.assassinBladeImpactFrame != Time.frameCount) { plugin.assassinBladeImpactCredits = 0; }
                        plugin.assassinBladeImpactFrame = Time.frameCount;
                        ++plugin.assassinBladeImpactCredits;
                    }
                }
            }
        }

        /// <summary>
        /// Returning false skips EnemySwingHit only for the kata blade's melee under authority;
        /// every other weapon runs normally.
        /// </summary>
        private static bool AssassinEnemyCostPrefix(ItemMelee __instance)
        {
            Plugin plugin = Current;
            return !plugin || !plugin.GunKataAuthority ||
                !ReferenceEquals(plugin.gunKataGun?.Melee, __instance);
        }

        /// <summary>
        /// When called with a true first argument in the same frame as credited blade hits, spends
        /// one credit and zeroes the stock drain for this call. Example: two credited hits in a
        /// frame let two such calls skip stock drain, and a third pays it.
        /// </summary>
        private static void AssassinImpactCostPrefix(ItemMelee __instance, bool __0, out float? __state)
        {
            __state = null; Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority || !__0 ||
                !ReferenceEquals(plugin.gunKataGun?.Melee, __instance) ||
                plugin.assassinBladeImpactFrame != Time.frameCount ||
                plugin.assassinBladeImpactCredits <= 0) { return; }
            --plugin.assassinBladeImpactCredits;
            __state = (float)assassinStockDrain.GetValue(__instance);
            assassinStockDrain.SetValue(__instance, 0f);
        }

        /// <summary>
        /// Puts back the stock drain value saved by the prefix, even on exception.
        /// </summary>
        private static Exception AssassinImpactCostFinalizer(ItemMelee __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue && __instance) { assassinStockDrain.SetValue(__instance, __state.Value); }
            return __exception;
        }

        /// <summary>
        /// Runs only for the kata item's own impact detector. The enemy is taken from the
        /// collider's parents, or from the reflected "enemy" field of an EnemyRigidbody. Any enemy
        /// contact returns false, so the original collision handling never runs against enemies.
        /// Damage is dealt only while the blade is thrown and charged.
        /// </summary>
        private static bool AssassinBladeCollisionPrefix(PhysGrabObjectImpactDetector __instance, Collision __0)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority || plugin.gunKataGun == null || !plugin.gunKataGun.Ready ||
                plugin.gunKataGun.Object != __instance.gameObject || __0 == null || !__0.collider) { return true; }
            Enemy enemy = __0.collider.GetComponentInParent<Enemy>();
            if (!enemy)
            {
                EnemyRigidbody body = __0.collider.GetComponentInParent<EnemyRigidbody>();
                if (body) { enemy = AccessTools.Field(typeof(EnemyRigidbody), "enemy").GetValue(body) as Enemy; }
            }
            if (!enemy) { return true; }
            plugin.TickAssassinThrow();
            if (!plugin.assassinBladeThrown || plugin.gunKataGun.Battery.batteryLife <= 0f) { return false; }
            AssassinBladeHit capture = plugin.BeginAssassinBladeHit(enemy, true);
            if (capture == null) { return false; }
            plugin.assassinBladeHits.Push(capture);
            try
            {
                EnemyHealth health = enemy.GetComponent<EnemyHealth>();
                if (!health) { return false; }
                // Hurt runs with the capture on top of the stack, so the damage prefix and postfix
                // apply blade rules to it. The hit direction comes from the relative velocity.
                health.Hurt(plugin.assassinBladeBaseDamage, __0.relativeVelocity.normalized);
            }
            finally
            {
                // Same pop-or-clear rule as AssassinBladeHitFinalizer, done in finally so a
                // throwing Hurt cannot leave the capture behind.
                if (plugin.assassinBladeHits.Count > 0 && ReferenceEquals(plugin.assassinBladeHits.Peek(), capture)) { plugin.assassinBladeHits.Pop(); }
                else { plugin.assassinBladeHits.Clear(); }
            }
            return false;
        }

        internal static void AssassinBladeCollisionEnter(PhysGrabObjectImpactDetector impact, Collision collision)
        {
            // Any exception from the collision path disables gun kata rather than escaping into
            // physics callbacks.
            try { if (impact) { AssassinBladeCollisionPrefix(impact, collision); } }
            catch (Exception ex) { if (Current) { Current.FailGunKata(ex); } }
        }

        private void PresentAssassinBlade() { RecallAssassinBladeToHand(); }

        /// <summary>
        /// Uses the local camera's forward when available, else the body's forward, and zero
        /// without an owner.
        /// </summary>
        private Vector3 AssassinBladeViewDirection()
        {
            PlayerAvatar player = gunKataOwner;
            if (!player) { return Vector3.zero; }
            return player.localCamera ? player.localCamera.transform.forward : player.transform.forward;
        }

        /// <summary>
        /// Does nothing unless an anchor can be computed. Otherwise it clears flight and throw
        /// state, starts following, zeroes velocity on a non-kinematic body and teleports the blade
        /// to the anchor.
        /// </summary>
        private void RecallAssassinBladeToHand()
        {
            KataItem item = gunKataGun;
            PlayerAvatar player = gunKataOwner;
            if (item == null || !item.Object || !player || !item.Phys) { return; }
            Vector3 position;
            Quaternion rotation;
            if (!TryAssassinBladeAnchor(out position, out rotation)) { return; }
            assassinBladeFlight.Reset();
            assassinBladeFollowing = true;
            assassinBladeThrown = assassinBladeWasHeld = false;
            assassinBladeThrowHits.Clear();
            item.Phys.OverrideDeactivateReset();
            if (item.Phys.rb && !item.Phys.rb.isKinematic)
            {
                item.Phys.rb.useGravity = true;
                item.Phys.rb.linearVelocity = Vector3.zero;
                item.Phys.rb.angularVelocity = Vector3.zero;
            }
            item.Phys.Teleport(position, rotation);
        }

        /// <summary>
        /// The start point is the camera override transform, else the vision target, else one unit
        /// above the player. Near-vertical directions (|dot| &gt; 0.98) switch the up hint to
        /// forward so LookRotation stays well defined.
        /// </summary>
        private bool TryAssassinBladeAnchor(out Vector3 position, out Quaternion rotation)
        {
            PlayerAvatar player = gunKataOwner;
            KataItem item = gunKataGun;
            position = Vector3.zero; rotation = Quaternion.identity;
            if (!player || item == null || !item.Phys) { return false; }
            Transform cameraTransform = player.localCamera ? player.localCamera.GetOverrideTransform() : null;
            Transform vision = player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : null;
            Vector3 start = cameraTransform ? cameraTransform.position :
                vision ? vision.position : player.transform.position + Vector3.up;
            Vector3 direction = cameraTransform ? cameraTransform.forward : AssassinBladeViewDirection();
            if (!Finite(start) || !Finite(direction) || direction.sqrMagnitude < 0.01f) { return false; }
            direction.Normalize();
            Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ?
                Vector3.forward : Vector3.up;
            Quaternion lookRotation = Quaternion.LookRotation(direction, up);
            start += lookRotation * Vector3.up * 0.05f;
            float distance = 0.8f;
            // Casts up to 0.8 ahead, ignoring players and the blade itself. The blade stops 0.2
            // short of a hit but never nearer than 0.15. Example: a wall at 0.5 gives 0.3, and a
            // wall at 0.25 gives 0.15.
            foreach (RaycastHit hit in Physics.RaycastAll(start, direction, distance,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<PlayerAvatar>() ||
                    hit.collider.GetComponentInParent<PlayerController>() ||
                    hit.collider.GetComponentInParent<PhysGrabObject>() == item.Phys) { continue; }
                distance = Mathf.Min(distance, Mathf.Max(0.15f, hit.distance - 0.2f));
            }
            position = start + direction * distance;
            // Tilts the blade 45 degrees about its local x axis relative to the view.
            rotation = lookRotation * Quaternion.Euler(45f, 0f, 0f);
            return true;
        }

        /// <summary>
        /// Keeps a presented blade hovering at the anchor. Invalid state, holding or throwing ends
        /// following; a failed anchor or a kinematic body only skips this frame.
        /// </summary>
        private void TickAssassinBladeFollow()
        {
            if (!assassinBladeFollowing) { return; }
            KataItem item = gunKataGun;
            if (!GunKataAuthority || !gunKataOwner || !native.CanUse(gunKataOwner) || item == null ||
                !item.Ready || !item.Presented || !item.Phys || !item.Phys.rb)
            { assassinBladeFollowing = false; return; }
            if (MedicEquipmentHeldByOwner(gunKataOwner, item.Phys) || assassinBladeThrown)
            { assassinBladeFollowing = false; return; }
            Vector3 desired;
            Quaternion rotation;
            if (!TryAssassinBladeAnchor(out desired, out rotation)) { return; }
            Rigidbody body = item.Phys.rb;
            if (body.isKinematic) { return; }
            item.Phys.OverrideDeactivateReset();
            body.useGravity = true;
            // The speed is twelve times the offset, capped at 15. Example: 0.5 away gives 6, and 2
            // away gives 24, clamped to 15.
            body.linearVelocity = Vector3.ClampMagnitude((desired - body.position) * 12f, 15f);
            body.angularVelocity = Vector3.zero;
            body.MoveRotation(rotation);
            body.WakeUp();
        }
    }
}
