/*
 * Adjusts damage for a designated tank player, through Harmony hooks on player health updates,
 * hurt and death RPCs and the run manager's Update, acting only while this client holds tank
 * authority. The health prefix records each update's pre-hit health in a TankDamageContext and
 * keeps it in tankContexts; the postfix hands the resulting health to ObserveTankDamage, and the
 * finalizer removes the context. ObserveTankDamage either reduces the hit on the tank itself
 * (tank-mode or direct path) or moves a covered victim's loss onto the tank. Lethal hits are not
 * undone in place: they are queued in tankRevivals or tankModeRevivals with a six-second deadline,
 * and per-tick methods revive the player and then restore the recorded health. Hit records in
 * tankModeDamage and tankDirectDamage confirm damage amounts, and pit contact or nearness cancels
 * revivals, while a pending tank-mode revival keeps the run manager's wipe-disabled flag forced on
 * during Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
#nullable enable

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Harmony prefix on a PlayerHealth health update. Returning false skips the original update
    /// entirely. Whatever it puts in __state reaches the postfix and the finalizer.
    /// </summary>
    private static bool TankHealthPrefix(
        PlayerHealth __instance, ref int healthNew, ref int healthMax,
        bool effect, bool hurtByHeal, PhotonMessageInfo _info, out TankDamageContext? __state)
    {
        // __state is an out parameter, so it must be set on every path. Null tells the postfix and
        // finalizer there is nothing to do.
        __state = null;
        // While tankWriting is set the update passes through untouched, so the plugin's own health
        // writes are not observed again as damage.
        if (!Current || !Current.TankAuthority || Current.tankWriting)
            return true;
        var player = __instance.GetComponent<PlayerAvatar>();
        var view = __instance.GetComponent<PhotonView>();
        // Only RPCs that pass the owner check are examined; any other update runs the original
        // unchanged.
        if (!player || !view || !SemiFunc.OwnerOnlyRPC(_info, view))
            return true;
        // A remote tank whose health is not yet ready is receiving its stage-entry values. The
        // StatsManager figures are passed to TankRules.RestoreInitialHealth to work out the health
        // to keep.
        if (Current.modEnabled.Value && Current.tankError is null &&
            Current.IsTank(player) && !NativeContext.IsLocal(player) && !hurtByHeal &&
            StatsManager.instance && !(bool)healthReady.GetValue(__instance))
        {
            int upgrades = StatsManager.instance.GetPlayerMaxHealth(Current.native.Id(player));
            int maximum = StatsManager.instance.GetPlayerHealth(Current.native.Id(player));
            int restored = TankRules.RestoreInitialHealth(true, maximum,
                healthNew, healthMax, upgrades);
            // The update is rewritten only when the restored value is above the incoming one. This
            // context is never added to tankContexts, so the finalizer's Remove finds nothing for
            // it.
            if (restored > healthNew)
            {
                __state = new TankDamageContext {
                    Victim = player, InitialHealth = true, NativeMaximum = healthMax,
                    RestoredMaximum = TankRules.Maximum(upgrades), Upgrades = upgrades };
                healthNew = restored;
                healthMax = __state.RestoredMaximum;
                return true;
            }
        }
        // If the plugin has written this player's health and the RPC's server timestamp is older
        // than that write, the update is dropped. This keeps a stale report from overwriting the
        // corrected value.
        if (Current.tankWrites.TryGetValue(player, out int sequence) &&
            TankRules.OlderReport(_info.SentServerTimestamp, sequence))
            return false;
        if (!Current.TankResistanceActive)
            return true;
        // Before is read before the original applies healthNew, so the postfix can compare old and
        // new health. Heals and no-effect updates are marked Ignore so they are never treated as
        // damage.
        __state = new TankDamageContext {
            Victim = player,
            Before = Current.native.Health(player),
            Ignore = hurtByHeal || !effect,
            Uninitialized = !(bool)healthReady.GetValue(__instance) };
        // Listing the context lets hooks that fire while the original runs, such as the bodyguard
        // and death prefixes, find it by victim.
        Current.tankContexts.Add(__state);
        return true;
    }

    private static void TankHealthPostfix(int healthNew, TankDamageContext? __state)
    {
        if (Current && __state is not null)
            Current.TankSafely(() =>
            {
                // Initial-health contexts only record the stage-entry maximum values and rewrite
                // health. They skip damage observation entirely.
                if (__state.InitialHealth)
                {
                    Current.maxAvatar = __state.Victim;
                    Current.maxRoom = Current.session;
                    Current.maxOriginal = __state.NativeMaximum;
                    Current.maxUpgrade = __state.Upgrades;
                    Current.maxApplied = __state.RestoredMaximum;
                    Current.SetTankHealth(__state.Victim, healthNew,
                        __state.RestoredMaximum, false);
                    if (Current.tankLogging.Value)
                        Current.Logger.LogInfo("[Tank] Preserved stage-entry HP: " +
                            healthNew + "/" + __state.RestoredMaximum);
                    return;
                }
                Current.ObserveTankDamage(__state, healthNew);
            });
    }

    /// <summary>
    /// Harmony runs a finalizer even when the original throws, so the context always leaves the
    /// list. Because it returns void, it leaves any exception as it was.
    /// </summary>
    private static void TankContextFinalizer(TankDamageContext? __state)
    {
        if (Current && __state is not null) Current.tankContexts.Remove(__state);
    }

    /// <summary>
    /// The tank-mode check and the direct check run first and may mark the context Handled. Only
    /// unhandled, non-ignored real losses continue to the cover logic.
    /// </summary>
    private void ObserveTankDamage(TankDamageContext context, int after)
    {
        ObserveTankModeDamage(context, after);
        ObserveTankDirectDamage(context, after);
        if (context.Handled || context.Ignore || after >= context.Before ||
            context.Before <= 0)
            return;
        // A non-negative return from ApplyBladerRemoteResistance is taken as the incoming damage;
        // that call may also change after.
        int actualRemote = ApplyBladerRemoteResistance(context, ref after);
        // A tank is never covered by itself.
        if (IsTank(context.Victim)) return;
        int incoming;
        // For a local enemy hit, a lethal result uses context.Incoming, because the health
        // difference is capped by the remaining health. Example: Before 40, after 0, Incoming 75
        // gives incoming 75. Other hits must be matched by tankRules against recorded hits; if no
        // match is found, role vulnerability applies instead of cover.
        if (actualRemote >= 0) incoming = actualRemote;
        else if (context.Local && context.Enemy)
            incoming = after > 0 ? context.Before - after : context.Incoming;
        else if (!tankRules.Match(native.Id(context.Victim), context.Before,
            after, Time.timeAsDouble, out incoming))
        {
            TankDiagnostic("Enemy damage not confirmed (" +
                (context.Local ? "local" : "remote") + ")",
                context.Victim, context.Before, after);
            ApplyRoleVulnerability(context, after);
            return;
        }
        if (!TransferTankDamage(context, after, incoming))
            ApplyRoleVulnerability(context, after);
    }

    /// <summary>
    /// Returns true when the hit counts as covered. The cost comes from CoverCost based on incoming
    /// damage, the tank's health and whether its mode is active. A zero cost with the mode inactive
    /// means no cover.
    /// </summary>
    private bool TransferTankDamage(TankDamageContext context, int after, int incoming)
    {
        // The bodyguard prefix and ObserveTankDamage can both reach this method for the same
        // context. Returning early stops the tank being charged twice.
        if (context.Handled) return true;
        PlayerAvatar? tank = CoveringTank(context.Victim);
        if (!tank || context.Before <= 0 || after >= context.Before || incoming <= 0)
        {
            TankDiagnostic("Cover unavailable: check Tank HP/life/range/stage",
                context.Victim, context.Before, after);
            return false;
        }
        bool tankIsActive = TankModeActive(tank);
        int tankBefore = native.Health(tank);
        int invincibilityCost = TankInvincibilityRules.CoverCost(
            incoming, tankBefore, tankIsActive);
        if (invincibilityCost <= 0 && !tankIsActive) return false;
        // Handled is set before any health write, so a re-entrant hook sees this context as
        // finished.
        context.Handled = true;
        if (invincibilityCost > 0)
            SetTankHealth(tank, tankBefore - invincibilityCost,
                native.MaxHealth(tank), true);
        // The victim returns to its pre-hit health, capped at its current maximum. Example: Before
        // 80, max 100, after 30 restores 80.
        int restored = Math.Min(context.Before, native.MaxHealth(context.Victim));
        // Health cannot be written onto a dead player, so a lethal hit is queued as a revival with
        // a six-second deadline instead.
        if (after <= 0 || native.IsDead(context.Victim))
            tankRevivals[context.Victim] = new TankRevival
            { Health = restored, Deadline = Time.time + 6f };
        else SetTankHealth(context.Victim, restored,
            native.MaxHealth(context.Victim), false);
        TankDiagnostic("Covered: Tank cost " + invincibilityCost +
            (after <= 0 ? ", revival pending" : ""),
            context.Victim, context.Before, after);
        return true;
    }

    /// <summary>
    /// Finds the most recent context matching victim and previousHealth. When the transfer handles
    /// the hit, it returns false so the original bodyguard logic is skipped.
    /// </summary>
    private static bool TankOriginalBodyguardPrefix(
        PlayerAvatar victim, int previousHealth, int currentHealth, int incomingDamage)
    {
        if (!Current || !Current.TankActive) return true;
        bool handled = false;
        Current.TankSafely(() =>
        {
            TankDamageContext? context = Current.tankContexts.LastOrDefault(c =>
                c.Victim == victim && c.Before == previousHealth);
            if (context is not null && !context.Ignore)
                handled = context.Handled ||
                    Current.TransferTankDamage(context, currentHealth, incomingDamage);
        });
        return !handled;
    }

    private bool TankRevivalPending(PlayerAvatar player) =>
        player && (tankRevivals.ContainsKey(player) || tankModeRevivals.ContainsKey(player));

    /// <summary>
    /// Iterates over a copy because entries are removed inside the loop. Entries whose avatar is
    /// destroyed or whose deadline has passed are dropped with a warning.
    /// </summary>
    private void FinishTankRevivals()
    {
        foreach (var pair in tankRevivals.ToArray())
        {
            PlayerAvatar player = pair.Key;
            TankRevival revival = pair.Value;
            if (!player || Time.time > revival.Deadline)
            {
                if (player) Logger.LogWarning("Tank corrective revival timed out: " + native.Name(player));
                tankRevivals.Remove(player);
                continue;
            }
            // Once the player is usable again, the stored health, capped at the current maximum,
            // is written and the entry is finished.
            if (native.CanUse(player))
            {
                tankRevivals.Remove(player);
                SetTankHealth(player, Math.Min(revival.Health, native.MaxHealth(player)),
                    native.MaxHealth(player), false); continue;
            }
            // Revive is requested only once, and only for a dead player. The player's death head
            // must also be set up and triggered, have its timer elapsed and carry a
            // PhysGrabObject.
            if (revival.Requested || !native.IsDead(player)) continue;
            PlayerDeathHead head = native.Head(player);
            if (!head ||
                !(bool)AccessTools.Field(typeof(PlayerDeathHead), "setup").GetValue(head) ||
                !(bool)AccessTools.Field(typeof(PlayerDeathHead), "triggered").GetValue(head) ||
                (float)headTimer.GetValue(head) > 0f ||
                !head.GetComponent<PhysGrabObject>()) continue;
            revival.Requested = true;
            player.Revive(false);
        }
    }

    /// <summary>
    /// Handles the tank's own damage when its mode is inactive. A non-lethal hit is partly given
    /// back through TankDirectRules.Remaining, and a lethal hit is queued for revival.
    /// </summary>
    private void ObserveTankDirectDamage(
        TankDamageContext? context, int after)
    {
        if (context is null || context.Handled || context.Ignore ||
            context.Uninitialized || context.InitialHealth || !TankResistanceActive ||
            !IsTank(context.Victim) || TankModeActive(context.Victim) || tankWriting ||
            context.Before <= 0 || after >= context.Before) return;
        if (after <= 0 || native.IsDead(context.Victim))
        {
            QueueTankDirectRevival(context.Victim, context.Before,
                context.Local ? context.Incoming : 0);
            // The context counts as handled only if a revival was actually queued. Otherwise the
            // later cover logic still sees it.
            context.Handled = tankModeRevivals.ContainsKey(context.Victim);
            return;
        }
        int raw = context.Before - after;
        // The recorded direct hit is forgotten so it is not matched again, even when a recent pit
        // hit then stops the reduction.
        tankDirectDamage.Forget(native.Id(context.Victim));
        if (tankModeDamage.Pit(native.Id(context.Victim), Time.timeAsDouble)) return;
        // Example: Before 60 and after 20 give raw 40. The health returned by Remaining is capped
        // at the maximum and written only if it exceeds after, so this path never lowers health.
        int restored = Math.Min(native.MaxHealth(context.Victim),
            TankDirectRules.Remaining(context.Before, raw));
        context.Handled = true;
        if (restored > after)
            SetTankHealth(context.Victim, restored, native.MaxHealth(context.Victim), false);
        TankDiagnostic("Direct hit: 15% reduction", context.Victim,
            context.Before, restored);
    }

    /// <summary>
    /// The raw damage comes from the local incoming amount, or else from a consumed recorded lethal
    /// hit.
    /// </summary>
    private void QueueTankDirectRevival(PlayerAvatar? player, int before, int localRaw)
    {
        if (!TankResistanceActive || !IsTank(player) || TankModeActive(player) ||
            before <= 0 || tankModeRevivals.ContainsKey(player) ||
            TankModePit(player)) return;
        int raw = localRaw;
        if (raw <= 0 && !tankDirectDamage.ConsumeLethal(
            native.Id(player), before, Time.timeAsDouble, out raw)) return;
        tankDirectDamage.Forget(native.Id(player));
        // Recorded damage below the pre-hit health could not have killed, so nothing is queued for
        // it. A non-positive reduced result means the hit stays lethal.
        if (raw < before) return;
        int restored = TankDirectRules.Remaining(before, raw);
        if (restored <= 0) return;
        tankModeRevivals[player] = new TankModeRevival {
            Health = restored, StartedAt = Time.timeAsDouble,
            Deadline = Time.timeAsDouble + 6.0 };
    }

    /// <summary>
    /// Every reflected member is checked before any patch is installed, so a missing member throws
    /// without leaving partial patches.
    /// </summary>
    private void InitializeTankInvincibility()
    {
        if (tankModeCollider is null || tankModeHeadPosition is null ||
            tankModeHeadTriggered is null || tankModeWipeDisabled is null ||
            birdTumble is null || birdTumbling is null || birdFallTimer is null)
            throw new MissingMemberException("Tank corrective mode native API changed.");
        tankPatches.Patch(AccessTools.Method(typeof(PlayerHealth), "HurtOtherRPC"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeHurtOtherPrefix)));
        tankPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeDeathPrefix)));
        tankPatches.Patch(AccessTools.Method(typeof(RunManager), "Update"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(TankModeRunPrefix)),
            finalizer: new HarmonyMethod(typeof(Plugin), nameof(TankModeRunFinalizer)));
    }

    /// <summary>
    /// Clears all hit records and the pit cache. Setting tankModeNextPitScan to zero forces a fresh
    /// pit scan on the next query.
    /// </summary>
    private void ClearTankInvincibility()
    {
        tankModeDamage.Clear();
        tankModeRevivals.Clear();
        tankDirectDamage.Clear();
        tankModePits = Array.Empty<HurtCollider>();
        tankModeNextPitScan = 0.0;
    }

    /// <summary>
    /// Records a HurtCollider contact against the tank. Detection-only colliders, colliders that
    /// ignore this player, and local-ignoring colliders touching the local player are skipped.
    /// </summary>
    private void RecordTankModeContact(HurtCollider? collider, PlayerAvatar? player)
    {
        if (!TankAuthority || !collider || !player || !IsTank(player) ||
            ((!TankResistanceActive && !tankModeRevivals.ContainsKey(player)) ||
             (bool)detectionOnly.GetValue(collider) || collider.ignorePlayers.Contains(player) ||
             (NativeContext.IsLocal(player) && (bool)ignoreLocal.GetValue(collider)))) return;
        int health = native.Health(player);
        // A playerKill collider is recorded as damage equal to the current health, which makes the
        // hit lethal.
        tankModeDamage.Record(native.Id(player), collider.deathPit, health,
            collider.playerKill ? health : collider.playerDamage, Time.timeAsDouble);
        if (!collider.deathPit && !tankWriting)
            tankDirectDamage.Record(native.Id(player), health,
                collider.playerKill ? health : collider.playerDamage, Time.timeAsDouble);
        // A pit contact marks any pending revival, so the tick cancels it before Revive is
        // requested.
        if (collider.deathPit && tankModeRevivals.TryGetValue(player, out TankModeRevival? revival))
            revival.Pit = true;
    }

    /// <summary>
    /// A missing player counts as near a pit, so callers refuse or cancel the revival.
    /// </summary>
    private bool TankModeNearPit(PlayerAvatar? player)
    {
        if (!player) return true;
        double now = Time.timeAsDouble;
        // The scene is searched for death-pit colliders at most once per second, and the cached
        // list is reused in between.
        if (now >= tankModeNextPitScan)
        {
            tankModeNextPitScan = now + 1.0;
            tankModePits = UnityEngine.Object.FindObjectsByType<HurtCollider>(
                    FindObjectsSortMode.None).Where(
                    h => h && h.deathPit).ToArray();
        }
        PlayerDeathHead? head = native.Head(player);
        Vector3 actor = player.transform.position;
        // Three positions are tested: the avatar, the death-head position once dead and triggered,
        // and the tumble object while tumbling.
        Vector3 corpse = head && native.IsDead(player) &&
            (bool)tankModeHeadTriggered.GetValue(head)
            ? (Vector3)tankModeHeadPosition.GetValue(head) : actor;
        var tumble = (bool)birdTumbling.GetValue(player)
            ? birdTumble.GetValue(player) as PlayerTumble : null;
        Vector3 bird = tumble ? tumble.transform.position : actor;
        foreach (HurtCollider pit in tankModePits)
        {
            if (!pit || !pit.isActiveAndEnabled ||
                tankModeCollider.GetValue(pit) is not Collider pitCollider || !pitCollider ||
                !pitCollider.enabled || !pitCollider.gameObject.activeInHierarchy) continue;
            Bounds bounds = pitCollider.bounds;
            // Expand grows the bounds' size by 1.5 on each axis, which is 0.75 on every side.
            bounds.Expand(1.5f);
            if (bounds.Contains(actor) || bounds.Contains(corpse) ||
                bounds.Contains(bird)) return true;
        }
        return false;
    }

    private bool TankModePit(PlayerAvatar player) =>
        tankModeDamage.Pit(native.Id(player), Time.timeAsDouble) ||
        TankModeNearPit(player);

    /// <summary>
    /// Handles the tank's own damage while its mode is active. A non-lethal hit is restored through
    /// RestoredHealth. A lethal one is queued only when ConfirmedLethal agrees, and nothing happens
    /// after a recent pit hit.
    /// </summary>
    private void ObserveTankModeDamage(TankDamageContext? context, int after)
    {
        if (context is null || context.Handled || context.Uninitialized ||
            context.InitialHealth || !TankModeActive(context.Victim) ||
            context.Before <= 0 || after >= context.Before ||
            tankModeDamage.Pit(native.Id(context.Victim), Time.timeAsDouble)) return;
        if (after <= 0 || native.IsDead(context.Victim))
        {
            QueueTankModeRevival(context.Victim, context.Before,
                context.Local && context.Incoming > 0, context.Enemy);
            context.Handled = tankModeRevivals.ContainsKey(context.Victim);
            return;
        }
        context.Handled = true;
        SetTankHealth(context.Victim, TankInvincibilityRules.RestoredHealth(
            context.Before, native.MaxHealth(context.Victim)),
            native.MaxHealth(context.Victim), false);
    }

    private void QueueTankModeRevival(PlayerAvatar? player, int before,
        bool localKnownDamage, bool enemyKnown)
    {
        if (!TankModeActive(player) || tankModeRevivals.ContainsKey(player) ||
            TankModePit(player) || !tankModeDamage.ConfirmedLethal(
                native.Id(player), before, localKnownDamage, enemyKnown,
                Time.timeAsDouble)) return;
        // The pre-hit health is stored here and converted through RestoredHealth when the revival
        // completes.
        tankModeRevivals[player] = new TankModeRevival {
            Health = before, StartedAt = Time.timeAsDouble,
            Deadline = Time.timeAsDouble + 6.0 };
    }

    /// <summary>
    /// Records a hit on the tank from a master-and-owner RPC before the original runs. A zero
    /// hurtPosition skips the range check; any other position must be within 2 units of the player.
    /// </summary>
    private static void TankModeHurtOtherPrefix(
        PlayerHealth __instance, int damage, Vector3 hurtPosition,
        bool hurtByHeal, PhotonMessageInfo _info)
    {
        var plugin = Current;
        if (!plugin || !plugin.TankAuthority || !__instance || damage <= 0) return;
        var player = __instance.GetComponent<PlayerAvatar>();
        var view = __instance.GetComponent<PhotonView>();
        if (!player || !view || !plugin.IsTank(player) || !plugin.TankResistanceActive ||
            !SemiFunc.MasterAndOwnerOnlyRPC(_info, view) ||
            (hurtPosition != Vector3.zero &&
             Vector3.Distance(player.transform.position, hurtPosition) >= 2f)) return;
        plugin.tankModeDamage.Record(plugin.native.Id(player), false,
            plugin.native.Health(player), damage, Time.timeAsDouble);
        // Heals and hits arriving during the plugin's own writes are kept out of the direct-damage
        // records.
        if (!hurtByHeal && !plugin.tankWriting)
            plugin.tankDirectDamage.Record(plugin.native.Id(player),
                plugin.native.Health(player), damage, Time.timeAsDouble);
    }

    /// <summary>
    /// Runs before a death RPC for a living tank. It uses the latest initialized context to pick
    /// the health to restore: the context's Before for local hits, otherwise the current health.
    /// </summary>
    private static void TankModeDeathPrefix(
        PlayerAvatar __instance, int enemyIndex, PhotonMessageInfo _info)
    {
        var p = Current;
        if (!p || !p.TankAuthority || !__instance || p.native.IsDead(__instance) ||
            !SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView) ||
            !p.IsTank(__instance)) return;
        p.TankSafely(() =>
        {
            TankDamageContext? context = p.tankContexts.LastOrDefault(
                c => c.Victim == __instance && !c.Uninitialized);
            int restore = context?.Local == true ? context.Before :
                p.native.Health(__instance);
            // The enemy counts as known when the index is non-negative and resolves to an existing
            // enemy. The direct path is skipped for ignored contexts.
            if (p.TankModeActive(__instance))
                p.QueueTankModeRevival(__instance, restore,
                    context?.Local == true && context.Incoming > 0,
                    enemyIndex >= 0 && SemiFunc.EnemyGetFromIndex(enemyIndex));
            else if (context?.Ignore != true)
                p.QueueTankDirectRevival(__instance, restore,
                    context?.Local == true ? context.Incoming : 0);
        });
    }

    /// <summary>
    /// Losing authority or disabling the mod clears all queued state. While the mode is active, the
    /// current tank's fall-damage reset is kept at 0.25 seconds or more.
    /// </summary>
    private void TickTankInvincibility()
    {
        if (!TankAuthority || !modEnabled.Value)
        {
            ClearTankInvincibility();
            return;
        }
        PlayerAvatar? currentTank = CurrentTank();
        if (currentTank && TankModeActive(currentTank) && native.CanUse(currentTank))
            currentTank.FallDamageResetSet(Mathf.Max(0.25f,
                (float)birdFallTimer.GetValue(currentTank)));
        foreach (var pair in tankModeRevivals.ToArray())
        {
            PlayerAvatar player = pair.Key;
            TankModeRevival revival = pair.Value;
            if (!player || !IsTank(player) || Time.timeAsDouble > revival.Deadline)
            {
                tankModeRevivals.Remove(player);
                continue;
            }
            // A revival is abandoned on pit contact or nearness, but only before Revive has been
            // requested.
            if (!revival.Requested && (revival.Pit || TankModePit(player)))
            {
                tankModeRevivals.Remove(player);
                continue;
            }
            if (native.CanUse(player))
            {
                tankModeRevivals.Remove(player);
                SetTankHealth(player, TankInvincibilityRules.RestoredHealth(
                    revival.Health, native.MaxHealth(player)),
                    native.MaxHealth(player), false);
                continue;
            }
            // Revive is requested only when the game is not paused and at least 0.5 seconds have
            // passed since queuing. The player must also be able to auto-revive and the death-head
            // timer must have elapsed.
            if (revival.Requested || !native.IsDead(player) || Time.timeScale <= 0f ||
                Time.timeAsDouble < revival.StartedAt + 0.5 ||
                !native.CanAutoRevive(player)) continue;
            PlayerDeathHead head = native.Head(player);
            if (!head || (float)headTimer.GetValue(head) > 0f) continue;
            revival.Requested = true;
            player.Revive(false);
        }
    }

    /// <summary>
    /// True while any queued, non-pit, unexpired revival belongs to a dead player.
    /// </summary>
    private bool TankModeAwaitingRevival() =>
        TankAuthority && modEnabled.Value &&
        tankModeRevivals.Any(p => p.Key && !p.Value.Pit &&
            Time.timeAsDouble <= p.Value.Deadline && native.IsDead(p.Key));

    /// <summary>
    /// Forces the wipe-disabled flag on only if it was off. __state tells the finalizer to reset
    /// only a change made here.
    /// </summary>
    private static void TankModeRunPrefix(RunManager __instance, out bool __state)
    {
        __state = false;
        if (!Current || !Current.TankModeAwaitingRevival() ||
            (bool)tankModeWipeDisabled.GetValue(__instance)) return;
        tankModeWipeDisabled.SetValue(__instance, true);
        __state = true;
    }

    /// <summary>
    /// The flag is reset even when Update throws. The exception is returned unchanged, so it still
    /// propagates.
    /// </summary>
    private static Exception? TankModeRunFinalizer(
        RunManager __instance, bool __state, Exception? __exception)
    {
        if (__state && __instance)
            tankModeWipeDisabled.SetValue(__instance, false);
        return __exception;
    }

}
