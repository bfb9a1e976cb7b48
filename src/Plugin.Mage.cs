/*
 * Runs the Mage role for the selected player and adds the Harmony patches that stretch the
 * lifetimes of that player's staff effects. A per-frame tick resets state when the room or level
 * changes and stops on clients without authority. It also keeps the selected player's Health
 * upgrade levels hidden and feeds the prepared-spell observer. Chat commands and a prepared spell
 * triggered by the player's expression both lead to one cast path. That path reserves mana, spawns
 * a vanilla projectile owned by the player, charges health and queues its recovery. The magnet
 * role's patch setup sits at the end.
 */
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GuestMedic {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Runs each frame in a fixed order: room reset, level reset, authority gate, avatar
        /// lookup, health hiding, list pruning, prepared-spell observation, then health recovery.
        /// Any exception from these steps goes to FailMage.
        /// </summary>
        void TickMageSafely() {
            try {
                // A new room drops the selection as well. Setting mageStage to null makes the
                // level block below run in the same tick.
                if (mageRoom != session) { SelectMage(null); ClearMagePrepared(); ClearMageShots(); mageCastLimit.Clear(); mageRoom = session; mageStage = null; }
                // The object cast compares by reference rather than through UnityEngine.Object
                // equality, so any new level generator instance triggers this reset.
                if (mageStage != (object)LevelGenerator.Instance) {
                    ClearMagePrepared(); StopMageHealth(); mageRecovery.Clear(); mageCastLimit.Clear();
                    mageStage = LevelGenerator.Instance; mageLeaving = false;
                }
                // Clients without authority keep the selected identity but release the prepared
                // spell, the hidden health levels and pending recovery.
                if (!MageAuthority) { ClearMagePrepared(); StopMageHealth(); mageRecovery.Clear(); return; }
                if (!GameDirector.instance) { magePrepared.Observe(false, null); return; }
                // The avatar whose native id equals mageSelected, or null when nobody is selected
                // or nobody matches.
                PlayerAvatar player = mageSelected == null ? null
                    : SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == mageSelected);
                if (mageSelected != null && !player) {
                    // A missing object only pauses the role. If its identity left the room,
                    // the next Mage may stand before reconnection.
                    ClearMagePrepared(); StopMageHealth(); mageRecovery.Clear(); ClearMageShots();
                    // The selection is kept for a player who may reconnect. It is only released
                    // once the owner has disconnected.
                    if (RoleOwnerDisconnected(mageSelected)) SelectMage(null);
                    return;
                }
                // Runs even when player is null. In that case the eligibility test fails and any
                // hidden upgrade levels are restored.
                TickMageHealth(player);
                // !p uses Unity's destroyed-object check, so despawned projectiles and void
                // attacks leave the tracking collections.
                mageShots.RemoveAll(p => !p);
                mageStaffShots.RemoveWhere(p => !p); mageStaffVoids.RemoveWhere(p => !p);
                // This can cast a spell through TryCastMage, which is why it runs after the lists
                // are pruned.
                TickMagePrepared(player);
                if (!player || !native.CanUse(player)) { ClearMagePrepared(); mageRecovery.Clear(); return; }
                // Recovery waits while the stage is being left, while the map is not ready, or
                // while time is paused at a timeScale of 0.
                if (mageLeaving || !mapReady || Time.timeScale <= 0f) return;
                // The recovery ledger works out how much health is due at this time from current
                // and max health. That amount is then applied quietly.
                int restore = mageRecovery.Tick(Time.timeAsDouble, native.Health(player),
                    native.MaxHealth(player));
                RestoreAbilityHealthQuietly(player, restore);
            } catch (Exception e) { FailMage(e); }
        }

        /// <summary>
        /// Used only in single player. In multiplayer the chat arrives through the RPC postfix
        /// below.
        /// </summary>
        static void MageLocalChatPostfix(PlayerAvatar __instance, string _message) {
            if (Current && !SemiFunc.IsMultiplayer()) Current.TryMageChat(__instance, _message);
        }
        /// <summary>
        /// Runs on every client that receives the chat RPC. Only the authority acts on it, and only
        /// when the sender owns the avatar's PhotonView.
        /// </summary>
        static void MageChatRpcPostfix(PlayerAvatar __instance, string _message, PhotonMessageInfo _info) {
            Plugin plugin = Current;
            if (!plugin || !plugin.MageAuthority || !__instance || !__instance.photonView
                || !SemiFunc.OwnerOnlyRPC(_info, __instance.photonView)) return;
            plugin.TryMageChat(__instance, _message);
        }
        /// <summary>
        /// Fills the projectile cache used by TryCastMage. Slot 0 takes the zero-gravity staff
        /// projectile, slot 1 the torque staff projectile and slot 2 the void staff projectile,
        /// plus the void hit effect. It returns early once all four are valid. Otherwise it scans
        /// every item, and a later matching item overwrites an earlier one.
        /// </summary>
        void LoadMageProjectiles() {
            if (mageProjectiles.All(p => p != null && p.IsValid()) && mageVoidImpact != null
                && mageVoidImpact.IsValid()) return;
            foreach (Item item in Items.AllItems) if (item && item.prefab != null && item.prefab.IsValid()) {
                GameObject staff = item.prefab.Prefab;
                if (!staff) continue;
                ItemStaffZeroGravity manual = staff.GetComponent<ItemStaffZeroGravity>();
                ItemStaffTorque torque = staff.GetComponent<ItemStaffTorque>();
                ItemStaffVoid vanillaVoid = staff.GetComponent<ItemStaffVoid>();
                if (manual) mageProjectiles[0] = manual.projectilePrefab;
                if (torque) mageProjectiles[1] = torque.projectilePrefab;
                if (vanillaVoid) { mageProjectiles[2] = vanillaVoid.projectilePrefab;
                    mageVoidImpact = vanillaVoid.prefabToInstantiateOnHit; }
            }
        }
        /// <summary>
        /// A set command takes precedence: it only prepares the spell for a later expression
        /// trigger. Otherwise a recognised spell word casts at once.
        /// </summary>
        void TryMageChat(PlayerAvatar player, string text) {
            if (!MageCommandAllowed(player)) return;
            int set = MageRules.SetSpell(text);
            if (set >= 0) { PrepareMageSpell(player, set); return; }
            int spell = MageRules.Spell(text);
            if (spell >= 0) TryCastMage(player, spell);
        }
        /// <summary>
        /// The checks run in this order: spell valid, caller allowed, health cost affordable, mana
        /// available. Mana is then reserved before the projectile spawns. The finally block settles
        /// the reservation and removes a spawned projectile that never became ready.
        /// </summary>
        void TryCastMage(PlayerAvatar player, int spell) {
            if (!MageRules.IsMageSpell(spell) || !MageCommandAllowed(player)) return;
            int healthCost = MageRules.HealthCost(spell);
            if (!RequireAbilityHealth(player, healthCost, true)) return;
            // A positive result refuses the cast. The value is passed into the exhaustion speech,
            // and nothing is spawned or reserved.
            int manaLeft = mageCastLimit.Remaining(mageSelected, Time.timeAsDouble,
                MageRules.ManaUnits(spell));
            if (manaLeft > 0) {
                try { SendRoleSpeech(player, MageCastLimitRules.EmptySpeech(ExplanationJapanese,
                    manaLeft), ExplanationJapanese ? "ja-JP" : "en-US"); }
                catch (Exception e) { Logger.LogWarning("Mage exhaustion speech: " + e.Message); }
                return;
            }
            GameObject bullet = null;
            bool pickupReady = false;
            MageCastLimitRules.Reservation mana = null;
            try {
                LoadMageProjectiles();
                // Spell 3 uses the star wand bullet found among valuables. Spells 0 to 2 index the
                // staff cache, and spell 2 also needs the void hit effect.
                PrefabRef prefab = spell == 3 ? LoadMageStarProjectile() : mageProjectiles[spell];
                if (prefab == null || !prefab.IsValid()
                    || spell == 2 && (mageVoidImpact == null || !mageVoidImpact.IsValid())) {
                    SetNotice("Mage: vanilla staff projectile is not ready."); return;
                }
                Vector3 spawn, aim;
                // If no muzzle position is found, the method returns before reserving, so Finish
                // receives null.
                if (!TryRoleSpellMuzzle(player, out spawn, out aim)) return;
                // A null reservation also ends the cast without spawning anything.
                mana = mageCastLimit.Reserve(mageSelected, Time.timeAsDouble,
                    MageRules.ManaUnits(spell));
                if (mana == null) { return; }
                bullet = NetworkPrefabs.SpawnNetworkPrefab(prefab, spawn,
                    Quaternion.LookRotation(aim));
                SlowProjectile shot = bullet ? bullet.GetComponent<SlowProjectile>() : null;
                // Throwing here sends control to the catch. The finally block then destroys the
                // bullet, because pickupReady is still false.
                if (!shot) throw new InvalidOperationException("Native Mage projectile failed to spawn.");
                if (spell == 2) shot.prefabToInstantiateOnHit = mageVoidImpact;
                shot.investigateRadiusOnHit = 24f;
                // Reflection sets the player on the projectile and on every hurt collider,
                // including inactive ones, so the hits count as this player's.
                mageProjectilePlayer.SetValue(shot, player);
                shot.SetSpawner(player.gameObject);
                foreach (HurtCollider h in bullet.GetComponentsInChildren<HurtCollider>(true))
                    mageHurtPlayer.SetValue(h, player);
                // Health is charged only after the projectile and its ownership are in place. A
                // failure before this point costs no health.
                SetTankHealth(player, native.Health(player) - healthCost, native.MaxHealth(player), false);
                // From here on the bullet is kept and the mana is committed, even if a later step
                // throws. The health cost is queued for gradual recovery.
                pickupReady = true; mageShots.Add(bullet);
                mageRecovery.Add(Time.timeAsDouble, healthCost);
                try {
                    SendRoleSpeech(player, MageRules.Speech(spell), "en-US");
                } catch (Exception e) { Logger.LogWarning("Mage spell speech: " + e.Message); }
                shot.Launch(aim);
                SemiFunc.PlayerShopKeeperShotGunHost(player);
            } catch (Exception e) { Logger.LogWarning("Mage cast failed; no automatic retry: " + e); }
            finally {
                // Finish gets the reservation, which may be null, together with whether the cast
                // went through, so reserved mana is either committed or released exactly once.
                mageCastLimit.Finish(mana, pickupReady);
                if (bullet && !pickupReady) {
                    if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(bullet);
                    else Destroy(bullet);
                }
            }
        }
        /// <summary>
        /// True only while the ledger still points at the current StatsManager and the very same
        /// playerUpgradeHealth dictionary instance. A reloaded stats object makes the ledger stale.
        /// </summary>
        bool MageHealthCurrent => mageHealth != null && mageHealthStats
            && mageHealthStats == StatsManager.instance
            && mageHealth.Values == mageHealthStats.playerUpgradeHealth;
        /// <summary>
        /// Hides Health upgrade levels from the selected player. The player must be fully spawned,
        /// health-ready, on a generated non-menu level and not in an upgrade restart. A stale
        /// ledger, a different avatar, room or level, or lost eligibility restores the levels
        /// first.
        /// </summary>
        void TickMageHealth(PlayerAvatar player) {
            bool eligible = MageAuthority && !mageLeaving && player && StatsManager.instance
                && PunManager.instance && RunManager.instance
                && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance)
                && !SemiFunc.MenuLevel() && LevelGenerator.Instance
                && LevelGenerator.Instance.Generated && player.playerHealth
                && (bool)healthReady.GetValue(player.playerHealth)
                && (bool)upgradeRecipientSpawned.GetValue(player);
            if (!eligible || mageHealth != null && (!MageHealthCurrent
                || mageHealthAvatar != player || mageHealthRoom != native.Room
                || mageHealthStage != LevelGenerator.Instance)) {
                StopMageHealth(); if (!eligible) return;
            }
            // A new avatar or level restarts the settle delay. For example, a level seen at t=10.0
            // creates the ledger no earlier than t=10.5.
            if (mageHealthAvatar != player || mageHealthStage != LevelGenerator.Instance) {
                mageHealthAvatar = player; mageHealthStage = LevelGenerator.Instance;
                mageHealthReadyAt = Time.timeAsDouble + .5;
            }
            if (Time.timeAsDouble < mageHealthReadyAt) return;
            if (mageHealth == null) {
                mageHealthStats = StatsManager.instance; mageHealthRoom = native.Room;
                mageHealth = new AgentUpgradeLedger(mageSelected, "Health", mageHealthStats.playerUpgradeHealth);
            }
            // LevelsToHide compares the live level count with the number already hidden. Any
            // shortfall is removed through ChangeMageHealth.
            int owed = MageRules.LevelsToHide(mageHealth.Current, mageHealth.Hidden);
            if (owed > 0) ChangeMageHealth(-owed);
        }
        // The local dictionary is written directly; the other clients receive the final
        // value through the native stat RPC.
        void ChangeMageHealth(int delta) {
            AgentUpgradeLedger u = mageHealth;
            if (u == null || delta == 0) return;
            int old = u.Current;
            int result = Math.Max(0, old + delta);
            u.Values[u.Player] = result;
            int capacity = delta < 0 ? -u.RecordRemoved(old) : u.RecordRestored(old);
            if (capacity == 0) return;
            if (SemiFunc.IsMultiplayer()) {
                PhotonView view = PunManager.instance.GetComponent<PhotonView>();
                // Throws before touching the avatar's health. The tick path sends this to
                // FailMage, and StopMageHealth logs it.
                if (!view || view.ViewID <= 0) throw new InvalidOperationException("Mage upgrade sync view unavailable.");
                view.RPC("UpdateStatRPC", RpcTarget.Others, u.Stat, u.Player, u.Current);
            }
            if (mageHealthAvatar && mageHealthAvatar.playerHealth) {
                // A removed upgrade also lowers its temporary 20-damage equivalents.
                int max = Math.Max(1, native.MaxHealth(mageHealthAvatar) + capacity * 20);
                SetTankHealth(mageHealthAvatar, Math.Min(native.Health(mageHealthAvatar), max), max, false);
            }
        }
        /// <summary>
        /// Gives the hidden levels back through the normal synced path. This happens only when the
        /// ledger is still current, this machine is host or single player, and the room is
        /// unchanged. The finally block always restores the local dictionary and clears every
        /// ledger field, so the next tick builds a fresh ledger.
        /// </summary>
        void StopMageHealth() {
            AgentUpgradeLedger u = mageHealth;
            try { if (u != null && u.Hidden > 0 && MageHealthCurrent && native != null && GameManager.instance
                && SemiFunc.IsMasterClientOrSingleplayer() && mageHealthRoom == native.Room && PunManager.instance) {
                    ChangeMageHealth(u.Hidden);
                }
            } catch (Exception e) { Logger.LogError("Mage Health-upgrade restoration: " + e); }
            finally { u?.RestoreDictionaryOnly(); mageHealth = null; mageHealthStats = null;
                mageHealthAvatar = null; mageHealthRoom = mageHealthStage = null; }
        }
        /// <summary>
        /// True only while levels are actually hidden in this same StatsManager.
        /// </summary>
        bool MageHealthSaveActive(StatsManager stats) => MageHealthCurrent && stats == mageHealthStats && mageHealth.Hidden > 0;

        /// <summary>
        /// Adds postfixes to the three expression RPCs so that expression changes reach the
        /// prepared-spell observer.
        /// </summary>
        void InitializeMagePrepared() {
            ValidateWideEyeCrystalGuard();
            magePatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerExpressionSetRPC"), null,
                new HarmonyMethod(typeof(Plugin), nameof(MageExpressionSetPostfix)));
            magePatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerExpressionStopRPC"), null,
                new HarmonyMethod(typeof(Plugin), nameof(MageExpressionStopPostfix)));
            magePatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerExpressionResetRPC"), null,
                new HarmonyMethod(typeof(Plugin), nameof(MageExpressionResetPostfix)));
        }
        /// <summary>
        /// Each expression postfix first checks that the RPC came from the avatar's owner. The
        /// reset RPC also accepts the master client. The demon role sees the change before the Mage
        /// role.
        /// </summary>
        static void MageExpressionSetPostfix(PlayerAvatar __instance, int __0, float __1, PhotonMessageInfo __2) {
            Plugin plugin = Current;
            if (!plugin || !__instance || !__instance.photonView
                || !SemiFunc.OwnerOnlyRPC(__2, __instance.photonView)) return;
            plugin.CaptureDemonExpression(__instance);
            plugin.CaptureMageExpression(__instance, "set " + __0 + "=" + __1);
        }

        static void MageExpressionStopPostfix(PlayerAvatar __instance, int __0, PhotonMessageInfo __1) {
            Plugin plugin = Current;
            if (!plugin || !__instance || !__instance.photonView
                || !SemiFunc.OwnerOnlyRPC(__1, __instance.photonView)) return;
            plugin.CaptureDemonExpression(__instance);
            plugin.CaptureMageExpression(__instance, "stop " + __0);
        }

        static void MageExpressionResetPostfix(PlayerAvatar __instance, PhotonMessageInfo __0) {
            Plugin plugin = Current;
            if (!plugin || !__instance || !__instance.photonView
                || !SemiFunc.MasterAndOwnerOnlyRPC(__0, __instance.photonView)) return;
            plugin.CaptureDemonExpression(__instance);
            plugin.CaptureMageExpression(__instance, "reset");
        }
        /// <summary>
        /// Only the owner of a prepared spell is observed. Input counts as not allowed while the
        /// local player has the menu open.
        /// </summary>
        void CaptureMageExpression(PlayerAvatar player, string change) {
            if (magePrepared.Spell < 0 || player != magePreparedOwner) return;
            try {
                bool allowed = MageCommandAllowed(player) && (!menuOpen || !NativeContext.IsLocal(player));
                // Null means the wide-eye state could not be read. It is logged as "unknown".
                bool? wide = RoleWideEyes(player);
                magePrepared.Capture(allowed, wide);
                Logger.LogInfo("Mage prepared expression: " + change + "; wide=" +
                    (wide.HasValue ? wide.Value.ToString() : "unknown") + "; allowed=" + allowed);
            }
            catch (Exception e) { Logger.LogWarning("Mage expression capture: " + e.GetBaseException().Message); }
        }
        bool MageCommandAllowed(PlayerAvatar player) => MageAuthority && !mageLeaving
            && mapReady && Time.timeScale > 0f && player && native.Id(player) == mageSelected && native.CanUse(player);
        void ClearMagePrepared() { magePrepared.Clear(); magePreparedOwner = null; }
        /// <summary>
        /// The wide-eye state at preparation time is passed to Set with the spell, so the observer
        /// starts from that state.
        /// </summary>
        void PrepareMageSpell(PlayerAvatar player, int spell) {
            magePreparedOwner = player;
            magePrepared.Set(spell, RoleWideEyes(player));
            var expressions = player.playerExpression ? player.playerExpression.expressions : null;
            Logger.LogInfo("Mage prepared " + MageRules.Speech(spell) + "; wide=" +
                RoleWideEyes(player) + "; expressions=" + (expressions == null ? "unavailable"
                : string.Join(", ", expressions.Select((expression, i) => i + ":" +
                    expression?.expressionName))));
            try { SendRoleSpeech(player, MageRules.SetSpeech(spell), "en-US"); }
            catch (Exception e) { Logger.LogWarning("Mage set speech: " + e.Message); }
        }
        /// <summary>
        /// The prepared spell is dropped if the owner changed, left or lost the role. When Observe
        /// returns a spell index, the normal cast path runs, with all of its checks.
        /// </summary>
        void TickMagePrepared(PlayerAvatar player) {
            if (magePrepared.Spell < 0) return;
            if (!player || player != magePreparedOwner || !MageAuthority || native.Id(player) != mageSelected || !native.CanUse(player)) {
                ClearMagePrepared(); return;
            }
            bool allowed = MageCommandAllowed(player) && (!menuOpen || !NativeContext.IsLocal(player));
            int spell = magePrepared.Observe(allowed, RoleWideEyes(player));
            if (spell >= 0) { Logger.LogInfo("Mage prepared cast requested: " +
                MageRules.Speech(spell)); TryCastMage(player, spell); }
        }
        /// <summary>
        /// Throws if the reflected holder field is absent. Otherwise it adds the spawn postfix,
        /// transpiles the two projectile impact methods, wraps the void implosion state and
        /// transpiles the wizard staff laser.
        /// </summary>
        void InitializeMageStaff() {
            if (mageStaffHolder == null) throw new MissingFieldException("Staff holder API changed.");
            magePatches.Patch(AccessTools.Method(typeof(SlowProjectile), nameof(SlowProjectile.SetSpawner)),
                null, new HarmonyMethod(typeof(Plugin), nameof(MageStaffSpawnPostfix)));
            foreach (string method in new[] { "DestroyLogic", "ExplosionRPC" }) {
                magePatches.Patch(AccessTools.Method(typeof(SlowProjectile), method), null, null,
                    new HarmonyMethod(typeof(Plugin), nameof(MageImpactTranspiler)));
            }
            magePatches.Patch(AccessTools.Method(typeof(SlowWalkerAttack), "StateImplosion"),
                new HarmonyMethod(typeof(Plugin), nameof(MageVoidBeginPrefix)),
                new HarmonyMethod(typeof(Plugin), nameof(MageVoidBeginPostfix)));
            magePatches.Patch(AccessTools.Method(typeof(ValuableWizardStaff), "StaffLaser"), null, null,
                new HarmonyMethod(typeof(Plugin), nameof(MageLaserTranspiler)));
        }
        /// <summary>
        /// A staff counts only if it has one of the four staff components, is being grabbed right
        /// now, and is held by the selected Mage identity.
        /// </summary>
        bool IsHeldMageStaff(GameObject obj) {
            if (!MageAuthority || !obj || mageSelected == null) return false;
            if (!obj.GetComponent<ItemStaffTorque>() && !obj.GetComponent<ItemStaffZeroGravity>()
                && !obj.GetComponent<ItemStaffVoid>() && !obj.GetComponent<ValuableWizardStaff>()) return false;
            PhysGrabObject grab = obj.GetComponent<PhysGrabObject>();
            PlayerAvatar holder = grab ? mageStaffHolder.GetValue(grab) as PlayerAvatar : null;
            return holder && grab.playerGrabbing.Count > 0 && native.Id(holder) == mageSelected;
        }
        /// <summary>
        /// HashSet.Add returns false for a projectile already recorded, so its effect times are
        /// scaled only once. Example: a 2.0 to 3.0 s area window becomes 2.6 to 3.9 s.
        /// </summary>
        static void MageStaffSpawnPostfix(SlowProjectile __instance, GameObject spawnerObject) {
            Plugin p = Current;
            if (!p || !p.IsHeldMageStaff(spawnerObject) || !p.mageStaffShots.Add(__instance)) return;
            foreach (SemiAreaOfEffect a in __instance.GetComponentsInChildren<SemiAreaOfEffect>(true)) {
                a.affectTimeMin *= 1.30f; a.affectTimeMax *= 1.30f;
                a.enemyHighestDifficultyTimeMin *= 1.30f; a.enemyHighestDifficultyTimeMax *= 1.30f;
                a.enemyLowestDifficultyTimeMin *= 1.30f; a.enemyLowestDifficultyTimeMax *= 1.30f;
            }
        }
        // The projectile instantiates its own effect before its native method creates
        // the void's damage collider or sends/owns the walker attack. Patch the same local
        // native method that owns that exact effect rather than listening to broadcasts.
        static System.Collections.Generic.IEnumerable<CodeInstruction> MageImpactTranspiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
            // After each call to Instantiate that returns a GameObject, the projectile (argument
            // 0) is pushed and RegisterMageImpact is called. That method returns the same object,
            // so the stack the native code expects does not change.
            MethodInfo register = AccessTools.Method(typeof(Plugin), nameof(RegisterMageImpact));
            foreach (CodeInstruction instruction in instructions) {
                yield return instruction;
                if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) {
                    MethodInfo method = instruction.operand as MethodInfo;
                    if (method != null && method.Name == "Instantiate" && method.ReturnType == typeof(GameObject)) {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, register);
                    }
                }
            }
        }
        /// <summary>
        /// Void attacks spawned by a Mage staff shot are recorded if they are neither enemy-owned
        /// nor manual-start. The demon role sees every effect first.
        /// </summary>
        static GameObject RegisterMageImpact(GameObject effect, SlowProjectile shot) {
            Plugin p = Current; if (p && effect) p.RegisterDemonImpact(effect, shot);
            if (p && effect && p.MageAuthority && p.mageStaffShots.Contains(shot))
                foreach (SlowWalkerAttack attack in effect.GetComponentsInChildren<SlowWalkerAttack>(true))
                    if (!attack.enemy && attack.autoStart) p.mageStaffVoids.Add(attack);
            return effect;
        }
        /// <summary>
        /// The prefix decides in __state whether to extend. It does so only on the first frame of
        /// the state, before it is fixed, and only for a recorded non-enemy void.
        /// </summary>
        static void MageVoidBeginPrefix(SlowWalkerAttack __instance, bool ___stateStart,
            bool ___stateFixed, out bool __state) {
            Plugin p = Current;
            __state = p && p.MageAuthority && ___stateStart && !___stateFixed && !__instance.enemy
                && p.mageStaffVoids.Contains(__instance);
        }
        /// <summary>
        /// Runs after the native code has set the timer. For example, 4.0 s becomes 5.2 s.
        /// </summary>
        static void MageVoidBeginPostfix(bool __state, ref float ___stateTimer) {
            if (__state) ___stateTimer *= 1.30f;
        }
        // Manual force/direction/projectile spawn remain unchanged. Only this exact local
        // lifetime assignment expires 30% later for a recognized Mage's single held staff.
        static System.Collections.Generic.IEnumerable<CodeInstruction> MageLaserTranspiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
            // Every float Random.Range result in the laser method is passed through
            // MageLaserDuration with the staff instance.
            MethodInfo range = AccessTools.Method(typeof(UnityEngine.Random), nameof(UnityEngine.Random.Range), new[] { typeof(float), typeof(float) });
            foreach (CodeInstruction instruction in instructions) {
                yield return instruction;
                if (instruction.Calls(range)) {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Plugin), nameof(MageLaserDuration)));
                }
            }
        }
        /// <summary>
        /// For example, a duration of 2.0 s becomes 2.6 s when the selected Mage holds the staff.
        /// Any other holder keeps 2.0 s.
        /// </summary>
        static float MageLaserDuration(float duration, ValuableWizardStaff staff) {
            return Current && staff && Current.IsHeldMageStaff(staff.gameObject) ? duration * 1.30f : duration;
        }
        /// <summary>
        /// Caches the first valid star wand bullet found among valuables. It returns null when no
        /// valuable has one.
        /// </summary>
        PrefabRef LoadMageStarProjectile() {
            if (mageStarProjectile != null && mageStarProjectile.IsValid()) return mageStarProjectile;
            foreach (PrefabRef prefab in Valuables.AllValuables) if (prefab != null && prefab.IsValid() && prefab.Prefab) {
                ValuableStarWand wand = prefab.Prefab.GetComponent<ValuableStarWand>();
                if (wand && wand.bulletPrefab != null && wand.bulletPrefab.IsValid()) {
                    mageStarProjectile = wand.bulletPrefab; break;
                }
            }
            return mageStarProjectile;
        }
        /// <summary>
        /// Lifecycle setup runs first. Then every reflected field is checked, and a missing one
        /// throws before any physics or stun patch. On any failure the catch removes every magnet
        /// patch already applied and reports through FailMagnet.
        /// </summary>
        void InitializeMagnet() {
            try {
                InitializeMagnetLifecycle();
                if (muscleAvatarTumble == null || muscleEnemyBody == null || muscleElsaStun == null
                    || muscleDuckStunTimer == null || magnetStateEnemy == null
                    || magnetStunDisabled == null || magnetItemState == null
                    || magnetPlayerCollider == null || muscleTumblePlayer == null)
                    throw new MissingFieldException("Magnet native player/enemy APIs changed.");
                magnetPatches.Patch(AccessTools.Method(typeof(EnemyRigidbody), "FixedUpdate"),
                    null, new HarmonyMethod(typeof(Plugin), nameof(MagnetEnemyPhysicsPostfix)));
                magnetPatches.Patch(AccessTools.Method(typeof(EnemyStateStunned), "Update"),
                    new HarmonyMethod(typeof(Plugin), nameof(MagnetEnemyStunPrefix)),
                    new HarmonyMethod(typeof(Plugin), nameof(MagnetEnemyStunPostfix)));
                InitializeMagnetInventoryNotices();
                InitializeMagnetValuableProtection();
                InitializeMagnetRecovery(); InitializeMagnetWallCrush();
            } catch (Exception e) { magnetPatches?.UnpatchSelf(); FailMagnet(e); }
        }
    }
}
