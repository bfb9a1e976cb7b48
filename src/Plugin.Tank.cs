/*
 * Runs a host-side Tank role: when a non-Tank player near the selected Tank takes confirmed enemy
 * damage, the damage is charged to the Tank's health and the victim's previous health is written
 * back, or a revival is queued if the victim died. Harmony patches on HurtCollider.PlayerHurt,
 * PlayerHealth.Hurt and PlayerHealth.UpdateHealthRPC build a TankDamageContext before each health
 * change and pass it to ObserveTankDamage afterwards, with hits recorded in tankRules used to
 * confirm damage that arrives without a known enemy. TickTank resets per-session and per-map
 * state, grants and withdraws a temporary Health upgrade for the Tank, and finishes pending
 * revivals. Any exception caught by TankSafely sets tankError, which switches the role off and
 * restores the Tank's normal maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// True only while angry modes have not failed, AngryModeGameplay holds and tankMode
        /// reports the selected player's mode as active at the current time; it lets TankActive
        /// hold outside the Main game state.
        /// </summary>
        private bool TankModeDamageGate => !angryModesFailed && AngryModeGameplay &&
            tankMode.IsActive(tankRules.Selected, Time.timeAsDouble);
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the last clause reads (mapReady and state
        /// Main) or the mode gate, so every earlier requirement still applies in both cases.
        /// </summary>
        private bool TankActive => TankAuthority && modEnabled.Value && tankError == null &&
            RunManager.instance && SemiFunc.RunIsLevel() && GameDirector.instance &&
            (mapReady && GameDirector.instance.currentState == GameDirector.gameState.Main || TankModeDamageGate);
        /// <summary>
        /// Looser than TankActive: it does not need a RunManager, a level or a ready map, and
        /// AngryModeGameplay alone is enough, so resistance and damage observation can run where
        /// cover is off.
        /// </summary>
        private bool TankResistanceActive => TankAuthority && modEnabled.Value && tankError == null &&
            GameDirector.instance && (GameDirector.instance.currentState == GameDirector.gameState.Main ||
            TankModeDamageGate || AngryModeGameplay);
        /// <summary>
        /// False when no Tank is selected, so a null id from native.Id never matches.
        /// </summary>
        private bool IsTank(PlayerAvatar player) => player &&
            tankRules.Selected != null && native.Id(player) == tankRules.Selected;

        private void InitializeTank()
        {
            try
            {
                // The setting is bound before the member checks, so it exists even when the Tank
                // role fails to start.
                tankLogging = Config.Bind("Diagnostics", "TankLogging", false,
                    "Log Tank damage observations and cover decisions (rate-limited). F8 also shows the latest result.");
                // Every reflected game member is checked before any patch is applied, so a changed
                // game API aborts with nothing patched.
                if (headTimer == null || healthReady == null || detectionOnly == null ||
                    ignoreLocal == null || tankRpc == null)
                    throw new MissingMemberException("Tank game API changed.");
                // All Tank patches share this Harmony id, so UnpatchSelf in the catch block
                // removes exactly these patches and nothing else.
                tankPatches = new Harmony("Guest-Role.Tank");
                // The finalizer runs even when PlayerHurt throws, so each tankHitScope frame
                // entered in the prefix is always exited.
                PatchTank(
                    typeof(HurtCollider),
                    "PlayerHurt",
                    nameof(TankHitPrefix),
                    null,
                    nameof(TankHitFinalizer));
                // TankContextFinalizer removes the context from tankContexts after the postfix or
                // after an exception, keeping the list limited to calls still on the stack.
                PatchTank(typeof(PlayerHealth), "Hurt", nameof(TankHurtPrefix),
                    nameof(TankHurtPostfix), nameof(TankContextFinalizer));
                PatchTank(typeof(PlayerHealth), "UpdateHealthRPC", nameof(TankHealthPrefix),
                    nameof(TankHealthPostfix), nameof(TankContextFinalizer));
                InitializeTankReviveHealth();
                InitializeTankInvincibility();
                // The RoleShuffle hook is optional: if that assembly, type or method is absent, no
                // patch is added and no error is raised.
                var shuffle = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "RoleShuffle")
                    ?.GetType("REPOJP.StageRoles.EventRoleRuntime");
                var original = shuffle == null ? null : AccessTools.Method(shuffle, "ApplyBodyguardTransfer");
                if (original != null) tankPatches.Patch(original,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(TankOriginalBodyguardPrefix)));
            }
            catch (Exception e)
            {
                // The null-conditional covers a throw from the member check before the Harmony
                // instance was created.
                tankPatches?.UnpatchSelf();
                tankError = e.GetBaseException().Message;
                Logger.LogError("Tank unavailable; Medic and Mechanic retained: " + e);
            }
        }

        /// <summary>
        /// Once tankError is set, every wrapped action is skipped; a failure inside an action
        /// leaves the role stopped rather than retrying a half-applied transfer.
        /// </summary>
        private void TankSafely(Action action)
        {
            if (tankError != null) return;
            try { action(); }
            catch (Exception e)
            {
                tankError = e.GetBaseException().Message;
                // Recorded hits are dropped so none of them can later confirm a transfer.
                tankRules.ClearHits();
                Logger.LogError("Tank stopped after an error; no uncertain transfer is retried: " + e);
                // Restoring the maximum runs in its own try, so a cleanup failure is only logged
                // and cannot escape into the patched game method.
                try { RestoreTankMaximum(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
            }
        }

        /// <summary>
        /// Linear search of the current player list; returns null when the selected Tank has left
        /// or has no avatar.
        /// </summary>
        private PlayerAvatar CurrentTank() => SemiFunc.PlayerGetList().FirstOrDefault(p =>
            p && native.Id(p) == tankRules.Selected);

        private void TankDiagnostic(string result, PlayerAvatar victim, int before, int after)
        {
            // tankLastResult always records the latest result for the F8 display; only the log
            // line is rate-limited.
            if (tankRules.Selected == null || !GameDirector.instance) return;
            var tank = CurrentTank();
            // Distance is reported as "unknown" when either the Tank or the victim is missing,
            // e.g. a gap of 3.456 units shows as "3.46m".
            var distance = tank && victim ? Vector3.Distance(tank.transform.position, victim.transform.position)
                .ToString("0.00") + "m" : "unknown";
            tankLastResult = result + " | " + (victim ? PlayerLabel(victim) : "unknown") + " " +
                before + "->" + after + " | Tank HP=" + native.Health(tank) + " | distance=" + distance;
            // At most one log line per 0.5 seconds of unscaled time, so pausing or time scaling
            // does not change the rate.
            if (tankLogging != null && tankLogging.Value && Time.unscaledTime >= nextTankDiagnostic)
            {
                nextTankDiagnostic = Time.unscaledTime + 0.5f;
                Logger.LogInfo("[Tank] " + tankLastResult + " | tank=" + (tank ? PlayerLabel(tank) : "missing") +
                    " | active=" + TankActive + " | living=" + native.CanUse(tank));
            }
        }

        /// <summary>
        /// Returns the Tank only if it can cover this victim right now, otherwise null; callers
        /// treat null as "no cover".
        /// </summary>
        private PlayerAvatar CoveringTank(PlayerAvatar victim)
        {
            if (!TankActive || !victim || tankRules.Selected == null) return null;
            var tank = CurrentTank();
            // Cover needs a usable Tank that is not the victim, enough Tank health for
            // CoverAvailable, finite positions for both players, and a squared distance accepted
            // by TankRules.InRange, which avoids a square root.
            if (!tank || tank == victim || !native.CanUse(tank) ||
                !TankInvincibilityRules.CoverAvailable(native.Health(tank), TankModeActive(tank)) ||
                !Finite(tank.transform.position) || !Finite(victim.transform.position) ||
                !TankRules.InRange((tank.transform.position - victim.transform.position).sqrMagnitude))
                return null;
            return tank;
        }

        private void TickTank()
        {
            // Vulnerability ticks every frame, before any of the authority checks below can return
            // early.
            TickRoleVulnerability();
            // A new session discards all per-room state, including the previous Tank's health
            // bonus, before anything else runs this tick.
            if (tankRoom != session)
            {
                tankRoom = session;
                tankStage = null;
                tankName = "None";
                tankRevivals.Clear();
                tankWrites.Clear();
                tankRules.SetSession(session);
                tankHitScope.Clear();
                RestoreTankMaximum();
            }
            // A new LevelGenerator instance means a new map; revivals pending from the previous
            // map are dropped, and tankRules is told which map is current.
            if (mapReady && tankStage != LevelGenerator.Instance)
            {
                tankStage = LevelGenerator.Instance;
                tankRules.SetMap(tankStage);
                tankRevivals.Clear();
            }
            // Without authority or a GameDirector, no hits are kept, so stale records cannot match
            // once authority returns.
            if (!TankAuthority || !GameDirector.instance)
            {
                tankRules.ClearHits();
                return;
            }
            var tank = tankRules.Selected == null ? null : CurrentTank();
            TickTankHealthUpgrade(tank);
            // Hits are cleared whenever cover is inactive, so a hit recorded before cover switched
            // off never confirms damage afterwards.
            if (!TankActive) tankRules.ClearHits();
            if (mapReady) FinishTankRevivals();
        }

        /// <summary>
        /// Host-only write of a player's current and maximum health, mirrored into StatsManager and
        /// sent to other clients.
        /// </summary>
        private void SetTankHealth(PlayerAvatar player, int hp, int maximum, bool effect = false)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() || !player ||
                !player.playerHealth) throw new InvalidOperationException("Tank health changes require the room host.");

            // Prefers the PhotonView on the health component and falls back to the avatar's view;
            // a missing or unassigned view fails only in multiplayer.
            var view = player.playerHealth.GetComponent<PhotonView>() ?? player.photonView;
            if (SemiFunc.IsMultiplayer() && (!view || view.ViewID <= 0))
                throw new InvalidOperationException("Tank health view is not ready.");
            // Clamps into 0..maximum, e.g. hp -5 with maximum 100 becomes 0 and hp 130 becomes
            // 100.
            hp = Math.Max(0, Math.Min(maximum, hp));
            int old = native.Health(player);
            // tankWriting tells the Harmony prefixes to ignore health changes caused by this
            // write; the previous value is restored in finally so nested calls keep the outer
            // flag.
            bool writes = tankWriting;
            tankWriting = true;
            try
            {
                native.SetHealthFields(player, hp, maximum);
                StatsManager.instance.SetPlayerHealth(native.Id(player), hp, false);
                if (SemiFunc.IsMultiplayer())
                {
                    // The server timestamp of this write lets TankHealthPrefix drop an owner
                    // report that was sent before it, so a stale owner value cannot undo the
                    // correction.
                    tankWrites[player] = PhotonNetwork.ServerTimestamp;
                    // tankRpc is invoked by reflection with the RPC name, the target and the
                    // argument array for UpdateHealthRPC.
                    tankRpc.Invoke(view, new object[] { "UpdateHealthRPC", RpcTarget.Others, new object[] { hp, maximum, effect, false } });
                }
                // The red flash is shown only for requested effects that actually lowered health.
                if (effect && hp < old) player.playerHealth.SetMaterialRed();
            }
            finally { tankWriting = writes; }
        }

        /// <summary>
        /// Opens a hit-scope frame for local victims only, carrying the hurting collider's
        /// enemyHost, so TankHurtPrefix can learn which enemy caused a Hurt call made inside
        /// PlayerHurt.
        /// </summary>
        private static void TankHitPrefix(HurtCollider __instance, PlayerAvatar __0, out TankHitScope.Frame __state)
        {
            __state = null;
            if (!Current) return;
            if (Current.TankActive && __0 && NativeContext.IsLocal(__0))
                __state = Current.tankHitScope.Enter(__0, __instance.enemyHost, __instance.enemyHost);
            // Contact and hit recording runs for every victim, local or not, and inside TankSafely
            // so a failure stops the role instead of breaking PlayerHurt.
            Current.TankSafely(() =>
            {
                Current.RecordTankModeContact(__instance, __0);
                Current.RecordTankHit(__instance, __0);
            });
        }

        private static void TankHitFinalizer(TankHitScope.Frame __state)
        {
            if (Current) Current.tankHitScope.Exit(__state);
        }

        private void RecordTankHit(HurtCollider collider, PlayerAvatar victim)
        {
            // Skipped while the host is writing health, and for colliders that would not hurt this
            // victim: detection-only colliders, ignored players, and local players when the
            // collider ignores the local player.
            if (!TankActive || tankWriting || !victim || !native.CanUse(victim) ||
                (bool)detectionOnly.GetValue(collider) || collider.ignorePlayers.Contains(victim) ||
                NativeContext.IsLocal(victim) && (bool)ignoreLocal.GetValue(collider)) return;
            // A killing collider counts as damage equal to the victim's whole current health, e.g.
            // 70 HP records an incoming 70.
            var incoming = collider.playerKill ? native.Health(victim) : collider.playerDamage;
            tankRules.Record(native.Id(victim), collider.GetInstanceID(), native.Health(victim),
                incoming, collider.enemyHost, Time.timeAsDouble);
        }

        private static void TankHurtPrefix(PlayerHealth __instance, ref int damage, int enemyIndex,
            bool hurtByHeal, out TankDamageContext __state)
        {
            __state = null;
            // Only local victims are handled here; remote damage arrives through UpdateHealthRPC
            // and is confirmed later against recorded hits.
            if (!Current || !Current.TankResistanceActive || Current.tankWriting) return;
            var victim = __instance.GetComponent<PlayerAvatar>();
            if (!victim || !NativeContext.IsLocal(victim)) return;
            // If PlayerHurt is still on the stack, its frame supplies the enemy; otherwise a
            // non-negative enemyIndex is looked up, and any other index leaves Enemy false.
            var source = Current.tankHitScope.Find(victim);
            __state = new TankDamageContext
            {
                Victim = victim,
                Before = Current.native.Health(victim),
                Local = true,
                Incoming = damage,
                Enemy = source != null ? source.Enemy :
                    enemyIndex >= 0 && SemiFunc.EnemyGetFromIndex(enemyIndex),
                Ignore = hurtByHeal,
                HealingCost = hurtByHeal,
                Uninitialized = !(bool)healthReady.GetValue(__instance)
            };
            Current.tankContexts.Add(__state);
        }

        /// <summary>
        /// Incoming is replaced with the damage value as it stands after the call, which can differ
        /// from the value captured in the prefix because damage is passed by ref.
        /// </summary>
        private static void TankHurtPostfix(int damage, TankDamageContext __state)
        {
            if (Current && __state != null) Current.TankSafely(() =>
            {
                __state.Incoming = damage;
                Current.ObserveTankDamage(__state, Current.native.Health(__state.Victim));
            });
        }

        /// <summary>
        /// Returning false skips the game's UpdateHealthRPC; that only happens for an owner report
        /// older than the host's last write for that player.
        /// </summary>
        private static bool TankHealthPrefix(PlayerHealth __instance, ref int healthNew, ref int healthMax,
            bool effect, bool hurtByHeal, PhotonMessageInfo _info, out TankDamageContext __state)
        {
            __state = null;
            if (!Current || !Current.TankAuthority || Current.tankWriting) return true;
            var victim = __instance.GetComponent<PlayerAvatar>();
            var view = __instance.GetComponent<PhotonView>();
            // Only RPCs accepted by OwnerOnlyRPC for this view are inspected; anything else runs
            // unchanged.
            if (!victim || !view || !SemiFunc.OwnerOnlyRPC(_info, view)) return true;
            if (Current.tankWrites.TryGetValue(victim, out var reported) &&
                TankRules.OlderReport(_info.SentServerTimestamp, reported))
                return false;
            if (!Current.TankResistanceActive) return true;
            __state = new TankDamageContext
            {
                Victim = victim,
                Before = Current.native.Health(victim),
                Ignore = hurtByHeal || !effect,
                HealingCost = hurtByHeal,
                Uninitialized = !(bool)healthReady.GetValue(__instance)
            };
            Current.tankContexts.Add(__state);
            return true;
        }

        private static void TankHealthPostfix(int healthNew, TankDamageContext __state)
        {
            if (Current && __state != null) Current.TankSafely(() =>
                Current.ObserveTankDamage(__state, healthNew));
        }

        private static void TankContextFinalizer(TankDamageContext __state)
        {
            if (Current && __state != null) Current.tankContexts.Remove(__state);
        }

        private void ObserveTankDamage(TankDamageContext context, int after)
        {
            // The other observers run first and may set Handled, which then stops Tank cover
            // below.
            ObserveDemonDamage(context, after);
            ObserveTankModeDamage(context, after);
            ObserveTankDirectDamage(context, after);
            // Only a drop from positive health counts, and the Tank's own damage is never covered
            // by itself.
            if (context.Handled || context.Ignore || after >= context.Before || context.Before <= 0) return;
            if (IsTank(context.Victim)) return;
            int incoming;
            // For local damage with a known enemy, the health delta is used while the victim
            // survives and the raw damage once health hits zero, e.g. 50 -> 20 gives 30, while 50
            // -> 0 with damage 80 gives 80.
            if (context.Local && context.Enemy)
                incoming = after > 0 ? context.Before - after : context.Incoming;
            else if (!tankRules.Match(native.Id(context.Victim), context.Before, after, Time.timeAsDouble, out incoming))
            {
                // Any other damage must match a recorded hit in tankRules; unmatched damage gets
                // only the role vulnerability adjustment.
                TankDiagnostic("Enemy damage not confirmed (" + (context.Local ? "local" : "remote") + ")",
                    context.Victim, context.Before, after);
                ApplyRoleVulnerability(context, after);
                return;
            }
            if (!TransferTankDamage(context, after, incoming))
                ApplyRoleVulnerability(context, after);
        }

        private bool TransferTankDamage(TankDamageContext context, int after, int incoming)
        {
            // An already handled context counts as covered, so the RoleShuffle prefix and
            // ObserveTankDamage cannot charge the Tank twice.
            if (context.Handled) return true;
            var tank = CoveringTank(context.Victim);
            if (!tank || context.Before <= 0 || after >= context.Before || incoming <= 0)
            {
                TankDiagnostic("Cover unavailable: check Tank HP/life/range/stage", context.Victim, context.Before, after);
                return false;
            }
            bool covering = TankModeActive(tank);
            int tankHealth = native.Health(tank);
            // With the Tank's mode active a zero cost still counts as cover; without it, a zero
            // cost leaves the damage alone.
            int cost = TankInvincibilityRules.CoverCost(incoming, tankHealth, covering);
            if (cost <= 0 && !covering) return false;
            // Handled is set before any health write, so if a write throws the transfer is not
            // attempted again.
            context.Handled = true;
            if (cost > 0) SetTankHealth(tank, tankHealth - cost, native.MaxHealth(tank), true);
            // The victim gets back its health from before the hit, capped by its maximum, e.g.
            // Before 120 with maximum 100 restores 100.
            int restored = Math.Min(context.Before, native.MaxHealth(context.Victim));
            // A dead victim cannot receive health, so its restore value waits in tankRevivals with
            // a six-second deadline.
            if (after <= 0 || native.IsDead(context.Victim))
                tankRevivals[context.Victim] = new TankRevival { Health = restored, Deadline = Time.time + 6f };
            else SetTankHealth(context.Victim, restored, native.MaxHealth(context.Victim), false);
            TankDiagnostic("Covered: Tank cost " + cost + (after <= 0 ? ", revival pending" : ""),
                context.Victim, context.Before, after);
            return true;
        }

        /// <summary>
        /// Returning false skips RoleShuffle's own bodyguard transfer when this plugin has covered
        /// the damage, so the hit is not transferred twice.
        /// </summary>
        private static bool TankOriginalBodyguardPrefix(PlayerAvatar victim, int previousHealth,
            int currentHealth, int incomingDamage)
        {
            if (!Current || !Current.TankActive) return true;
            bool handled = false;
            Current.TankSafely(() =>
            {
                // The most recent live context with the same victim and starting health is taken,
                // matching the innermost Hurt or UpdateHealthRPC call still running.
                var context = Current.tankContexts.LastOrDefault(
                    c => c.Victim == victim && c.Before == previousHealth);
                if (context != null && !context.Ignore)
                {
                    handled = context.Handled || Current.TransferTankDamage(
                        context, currentHealth, incomingDamage);
                }
            });
            return !handled;
        }
        private bool TankRevivalPending(PlayerAvatar player) => player &&
            (tankRevivals.ContainsKey(player) || tankModeRevivals.ContainsKey(player));

        private void FinishTankRevivals()
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach (var item in tankRevivals.ToArray())
            {
                var player = item.Key;
                var record = item.Value;
                // Destroyed players and revivals past their deadline are dropped; only the timeout
                // is logged.
                if (!player || Time.time > record.Deadline)
                {
                    if (player) Logger.LogWarning("Tank corrective revival timed out: " + native.Name(player));
                    tankRevivals.Remove(player);
                    continue;
                }
                // Once the player is usable again, the recorded health is written, capped by the
                // current maximum.
                if (native.CanUse(player))
                {
                    tankRevivals.Remove(player);
                    SetTankHealth(player, Math.Min(record.Health, native.MaxHealth(player)),
                        native.MaxHealth(player), false);
                    continue;
                }
                // A revive is requested at most once per record, and only for a dead player.
                if (record.Requested || !native.IsDead(player)) continue;
                var head = native.Head(player);
                // The revive waits until the death head is set up and triggered, its timer has run
                // out, and it carries a PhysGrabObject.
                if (!head || !(bool)AccessTools.Field(typeof(PlayerDeathHead), "setup").GetValue(head) ||
                    !(bool)AccessTools.Field(typeof(PlayerDeathHead), "triggered").GetValue(head) ||
                    (float)headTimer.GetValue(head) > 0 || !head.GetComponent<PhysGrabObject>()) continue;
                record.Requested = true;
                ReviveForTankCorrection(player);
            }
        }

        private void ObserveTankDirectDamage(TankDamageContext context, int after)
        {
            // Reduces damage the Tank itself takes, but not while its mode is active, during host
            // writes, or for uninitialized or initial-health updates.
            if (context == null || context.Handled || context.Ignore || context.Uninitialized ||
                context.InitialHealth || !TankResistanceActive || !IsTank(context.Victim) ||
                TankModeActive(context.Victim) || tankWriting || context.Before <= 0 || after >= context.Before) return;
            // A lethal hit is handed to QueueTankDirectRevival, and the context counts as handled
            // only if a revival was actually queued.
            if (after <= 0 || native.IsDead(context.Victim))
            {
                QueueTankDirectRevival(context.Victim, context.Before,
                    context.Local ? context.Incoming : 0);
                context.Handled = tankModeRevivals.ContainsKey(context.Victim);
                return;
            }
            // Here health holds the amount lost, not a health value; the direct-damage record is
            // forgotten because the survivable hit is fully known.
            int health = context.Before - after;
            tankDirectDamage.Forget(native.Id(context.Victim));
            // Damage from a death pit is left unreduced.
            if (tankModeDamage.Pit(native.Id(context.Victim), Time.timeAsDouble)) return;
            var corrected = Math.Min(native.MaxHealth(context.Victim),
                TankDirectRules.Remaining(context.Before, health));
            context.Handled = true;
            // Health is written only when the reduced result is higher than what the game left, so
            // a correction never lowers health.
            if (corrected > after) SetTankHealth(context.Victim, corrected, native.MaxHealth(context.Victim), false);
            TankDiagnostic("Direct hit: 15% reduction", context.Victim, context.Before, corrected);
        }

        private void QueueTankDirectRevival(PlayerAvatar player, int before, int localRaw)
        {
            // Nothing is queued for a pit death, a player already waiting for a revival, or while
            // the Tank's mode is active.
            if (!TankResistanceActive || !IsTank(player) || TankModeActive(player) || before <= 0 ||
                tankModeRevivals.ContainsKey(player) || TankModePit(player)) return;
            int raw = localRaw;
            // Local hits supply the raw damage directly; otherwise a lethal contact recorded by
            // RecordTankModeContact must be consumed, or no revival is queued.
            if (raw <= 0 && !tankDirectDamage.ConsumeLethal(native.Id(player), before, Time.timeAsDouble, out raw)) return;
            tankDirectDamage.Forget(native.Id(player));
            // A lethal hit is reduced only after HP reaches zero. Survivable
            // hits are corrected from the observed health delta above.
            if (raw < before) return;
            // A reduced hit that still leaves nothing keeps the Tank dead.
            var health = TankDirectRules.Remaining(before, raw);
            if (health <= 0) return;
            tankModeRevivals[player] = new TankModeRevival
            {
                Health = health,
                StartedAt = Time.timeAsDouble,
                Deadline = Time.timeAsDouble + 6
            };
        }

        /// <summary>
        /// The bonus counts as saved only while it lives in the same dictionary instance
        /// StatsManager currently uses; a replaced dictionary means the bonus is gone from the live
        /// stats.
        /// </summary>
        private bool TankHealthSaveActive(StatsManager stats) => tankHealthBonus != null && stats &&
            ReferenceEquals(tankHealthBonus.Values, stats.playerUpgradeHealth);

        private void TickTankHealthUpgrade(PlayerAvatar tank, bool preparingRevival = false)
        {
            // The bonus is withdrawn when the mod is off, the selected Tank changed, or
            // StatsManager now holds a different dictionary.
            if (tankHealthBonus != null &&
                (!modEnabled.Value || tankRules.Selected != tankHealthBonus.Player ||
                StatsManager.instance && !TankHealthSaveActive(StatsManager.instance)))
                RestoreTankMaximum();
            // preparingRevival lets a Tank that is not yet usable receive the upgrade; the health
            // component and the upgrade recipient must both be ready.
            if (!modEnabled.Value || !tank || !preparingRevival && !native.CanUse(tank) ||
                !StatsManager.instance || !PunManager.instance ||
                !tank.playerHealth || !(bool)healthReady.GetValue(tank.playerHealth) ||
                !(bool)upgradeRecipientSpawned.GetValue(tank)) return;

            tankName = PlayerLabel(tank);
            bool newUpgrade = tankHealthBonus == null;
            if (newUpgrade)
            {
                var values = StatsManager.instance.playerUpgradeHealth;
                var steamId = native.Id(tank);
                values.TryGetValue(steamId, out var old);
                // Ten upgrade levels are added once per bonus, with a negative stored value
                // treated as zero, e.g. 2 becomes 12 and -3 becomes 10; checked arithmetic throws
                // on overflow.
                var current = checked(Math.Max(0, old) + 10);
                values[steamId] = current;
                tankHealthBonus = new BirdBonus(steamId, values, 10);
                tankHealthRoom = native.Room;
            }

            // A new bonus or a new avatar object for the same Tank resends the stat and rewrites
            // health, since the new avatar has not yet seen the raised maximum.
            if (newUpgrade || tankHealthAvatar != tank)
            {
                tankHealthAvatar = tank;
                SyncTankHealthUpgrade(tankHealthBonus);
                var maximum = TankHealthUpgradeRules.Maximum(tankHealthBonus.Current);
                var refill = tankRules.InitializeHealth(tankHealthBonus.Player);
                // A revival in preparation starts at 0 HP; otherwise health is refilled when
                // tankRules reports first initialization, or else kept but capped by the new
                // maximum.
                var syncedHealth = preparingRevival ? 0 :
                    refill ? maximum : Math.Min(native.Health(tank), maximum);
                SetTankHealth(tank, syncedHealth, maximum, false);
            }
        }

        private void SyncTankHealthUpgrade(BirdBonus bonus)
        {
            // Singleplayer has no peers, so the stat change stays local.
            if (!SemiFunc.IsMultiplayer()) return;
            var view = PunManager.instance.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0)
                throw new InvalidOperationException("Tank Health-upgrade sync view unavailable.");
            view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeHealth",
                bonus.Player, bonus.Current);
        }

        private void RestoreTankMaximum()
        {
            // The field is cleared in finally, so even a failed withdrawal cannot apply the same
            // bonus removal twice.
            var bonus = tankHealthBonus;
            if (bonus == null) return;
            // Other clients and the avatar are updated only when this host still owns the room the
            // bonus was granted in and the bonus dictionary is still live.
            bool hostSyncAvailable = TankHealthSaveActive(StatsManager.instance) &&
                native != null && GameManager.instance &&
                SemiFunc.IsMasterClientOrSingleplayer() &&
                tankHealthRoom == native.Room && PunManager.instance;
            try
            {
                if (hostSyncAvailable) WithdrawKingForRoleUpgrade(bonus.Player, "Health");
            }
            finally
            {
                tankHealthBonus = null;
                int without = bonus.WithoutBonus;
                // The local dictionary always returns to the value without the bonus, even when
                // host sync is unavailable.
                bonus.Values[bonus.Player] = without;
                var recipient = tankHealthAvatar;
                tankHealthAvatar = null;
                tankHealthRoom = null;
                if (hostSyncAvailable)
                {
                    SyncTankHealthUpgrade(bonus);
                    if (recipient && recipient.playerHealth &&
                        (bool)healthReady.GetValue(recipient.playerHealth))
                    {
                        // Current health is capped by the restored maximum, e.g. 110 of 110 drops
                        // to 100 when the maximum returns to 100.
                        var restoredMaximum = TankHealthUpgradeRules.Maximum(without);
                        SetTankHealth(recipient, Math.Min(native.Health(recipient), restoredMaximum),
                            restoredMaximum, false);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the bonus from a save copy so the temporary levels are not written to disk; it
        /// needs tankHealthBonus set and a "playerUpgradeHealth" entry in the copy.
        /// </summary>
        private void AddTankHealthSaveValues(
            SortedDictionary<string, Dictionary<string, int>> copy)
        {
            // The inner dictionary is copied first so the live stats keep their bonus.
            var values = new Dictionary<string, int>(copy["playerUpgradeHealth"]);
            values.TryGetValue(tankHealthBonus.Player, out var existing);
            // Floored at zero, e.g. 12 stored with a 10 bonus saves 2, and 4 stored saves 0.
            values[tankHealthBonus.Player] = Math.Max(0, existing - tankHealthBonus.Amount);
            copy["playerUpgradeHealth"] = values;
        }

        private void InitializeTankInvincibility()
        {
            // As in InitializeTank, the reflected members are checked before these patches are
            // applied, and a throw here unpatches everything.
            if (tankModeCollider == null || tankModeHeadPosition == null ||
                tankModeHeadTriggered == null || tankModeWipeDisabled == null ||
                birdTumble == null || birdTumbling == null || birdFallTimer == null)
                throw new MissingMemberException("Tank corrective mode native API changed.");
            tankPatches.Patch(AccessTools.Method(typeof(PlayerHealth), "HurtOtherRPC"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeHurtOtherPrefix)));
            tankPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeDeathPrefix)));
            tankPatches.Patch(AccessTools.Method(typeof(RunManager), "Update"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeRunPrefix)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(TankModeRunFinalizer)));
        }

        private void ClearTankInvincibility()
        {
            // The pit scan time is reset to zero so the next TankModeNearPit call rescans
            // immediately.
            tankModeDamage.Clear(); tankModeRevivals.Clear(); tankDirectDamage.Clear();
            tankModePits = Array.Empty<HurtCollider>(); tankModeNextPitScan = 0;
        }

        private void RecordTankModeContact(HurtCollider collider, PlayerAvatar player)
        {
            // Contacts are recorded only for the Tank, and outside resistance only while a revival
            // is pending; the collider ignore rules match RecordTankHit.
            if (!TankAuthority || !collider || !player || !IsTank(player) ||
                (!TankResistanceActive && !tankModeRevivals.ContainsKey(player)) ||
                (bool)detectionOnly.GetValue(collider) || collider.ignorePlayers.Contains(player) ||
                NativeContext.IsLocal(player) && (bool)ignoreLocal.GetValue(collider)) return;
            var before = native.Health(player);
            tankModeDamage.Record(native.Id(player), collider.deathPit, before,
                collider.playerKill ? before : collider.playerDamage, Time.timeAsDouble);
            // Non-pit contacts also feed the direct-damage record used to size a lethal direct
            // hit, except while the host is writing health.
            if (!collider.deathPit && !tankWriting)
                tankDirectDamage.Record(native.Id(player), before,
                    collider.playerKill ? before : collider.playerDamage, Time.timeAsDouble);
            // A pit contact during a pending revival marks that revival as a pit death.
            if (collider.deathPit && tankModeRevivals.TryGetValue(player, out var record))
                record.Pit = true;
        }

        private bool TankModeNearPit(PlayerAvatar player)
        {
            // A missing player is treated as near a pit.
            if (!player) return true;
            double now = Time.timeAsDouble;
            // Death-pit colliders are rescanned at most once per second, and the cached array is
            // reused between scans.
            if (now >= tankModeNextPitScan)
            {
                tankModeNextPitScan = now + 1;
                tankModePits = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None)
                    .Where(h => h && h.deathPit).ToArray();
            }
            var head = native.Head(player);
            var playerPosition = player.transform.position;
            // Three positions are tested: the body, the death head once the player is dead and the
            // head has triggered, and the tumble object while tumbling.
            var headPosition = head && native.IsDead(player) && (bool)tankModeHeadTriggered.GetValue(head)
                ? (Vector3)tankModeHeadPosition.GetValue(head) : playerPosition;
            var tumble = (bool)birdTumbling.GetValue(player)
                ? birdTumble.GetValue(player) as PlayerTumble : null;
            var tumblePosition = tumble ? tumble.transform.position : playerPosition;
            foreach (var hurt in tankModePits)
            {
                if (!hurt || !hurt.isActiveAndEnabled) continue;
                var collider = tankModeCollider.GetValue(hurt) as Collider;
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                var bounds = collider.bounds;
                // Expand grows the box size by 1.5 on each axis, adding 0.75 on every side, so
                // positions just outside a pit still count.
                bounds.Expand(1.5f);
                if (bounds.Contains(playerPosition) || bounds.Contains(headPosition) ||
                    bounds.Contains(tumblePosition)) return true;
            }
            return false;
        }

        /// <summary>
        /// A recent pit contact or current nearness to an active pit both count as a pit.
        /// </summary>
        private bool TankModePit(PlayerAvatar player) => tankModeDamage.Pit(native.Id(player), Time.timeAsDouble) ||
            TankModeNearPit(player);
    }
}
