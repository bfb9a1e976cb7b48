/*
 * Runs three DemonLord abilities for one owner: a telekinetic hold, a temporary extra-jump grant
 * and a laser beam. The hold pulls up to five players, objects or enemies toward a smoothed point
 * two units along the owner's view. The jump grant is added through the game's stat and upgrade
 * calls and taken back when conditions change. The laser spawns a tiny wizard-staff valuable, pins
 * its muzzle to the owner's spell muzzle and damages enemies on a timer. Per-tick methods gate
 * each ability on unlocked progress, health and ability cost, while the static Harmony-style hooks
 * read the shared demonHeldTargets, demonHoldStuns and laser fields to steer enemy physics, stuns
 * and the staff's own updates.
 */
namespace GuestMedic;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using Photon.Pun;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial class Plugin : BaseUnityPlugin
{
    #region ZALDEDEX DemonLord

    // ----- Finite pseudo-physical demon hold -----
    void TickDemonHold(PlayerAvatar owner)
    {
        // When telekinesis is locked, the locked notice is requested only on the first such tick
        // after demonLockedHoldHeld was cleared. The flag is cleared once the power is unlocked or
        // progress resets, and DemonPowerLocked adds its own three-second throttle.
        if (!demonProgress.Telekinesis)
        {
            if (!demonLockedHoldHeld)
            {
                demonLockedHoldHeld = true;
                DemonPowerLocked();
            }
            ReleaseDemonHold();
            return;
        }
        demonLockedHoldHeld = false;
        if (!RequireDemonAbilityHealth(owner, 2))
        {
            ReleaseDemonHold();
            return;
        }
        // The local owner aims from the CameraNoise transform. Otherwise the owner's camera
        // override transform is used, and the result is null when neither exists.
        Transform source = NativeContext.IsLocal(owner) && CameraNoise.Instance ? CameraNoise.Instance.transform : owner.localCamera ? owner.localCamera.GetOverrideTransform() : null;
        if (!source || !Finite(source.position) || !Finite(source.forward))
        {
            ReleaseDemonHold();
            return;
        }
        // Iterating backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (int i = demonHeldTargets.Count - 1; i >= 0; i--)
        {
            if (!DemonHeldTargetValid(demonHeldTargets[i]))
            {
                ReleaseDemonHoldTarget(demonHeldTargets[i]);
                demonHeldTargets.RemoveAt(i);
            }
        }
        // The cap is five targets, and AcquireDemonHoldTarget adds at most one per tick.
        if (demonHeldTargets.Count < 5)
            AcquireDemonHoldTarget(owner, source.position, source.forward);
        double now = Time.timeAsDouble;
        for (int i = demonHeldTargets.Count - 1; i >= 0; i--)
        {
            DemonHoldTarget held = demonHeldTargets[i];
            // A held player is kept tumbling: every 0.2 s a tumble is requested if it isn't
            // already running, and the override is renewed for 0.4 s so it never lapses between
            // refreshes. The player's physics object is re-read from the tumble each tick.
            if (held.Player)
            {
                var tumble = birdTumble.GetValue(held.Player) as PlayerTumble;
                if (!tumble)
                {
                    ReleaseDemonHoldTarget(held);
                    demonHeldTargets.RemoveAt(i);
                    continue;
                }
                if (now >= held.Refresh)
                {
                    held.Refresh = now + 0.2;
                    if (!(bool)birdTumbling.GetValue(held.Player))
                        tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(0.4f);
                }
                held.Phys = tumble.GetComponent<PhysGrabObject>();
            }
            PhysGrabObject phys = held.Phys;
            var equippable = phys ? phys.GetComponent<ItemEquippable>() : null;
            // Targets are dropped when their body is gone or inactive, when they are one of the
            // plugin's own objects, or when they are an equippable whose state is not Idle.
            if (!phys || !phys.rb || !phys.gameObject.activeInHierarchy || DemonInternalObject(phys) || equippable && (ItemEquippable.ItemState)magnetItemState.GetValue(equippable) != ItemEquippable.ItemState.Idle)
            {
                ReleaseDemonHoldTarget(held);
                demonHeldTargets.RemoveAt(i);
            }
        }
        // With nothing held, the cost timer and the trail are reset, so the next grab starts from
        // scratch.
        if (demonHeldTargets.Count == 0)
        {
            demonHoldCostAt = 0;
            demonHoldTrail.Reset();
            return;
        }
        // Holding costs 3 per cost step, and a failed charge releases every target.
        if (!TickDemonAbilityCost(owner, ref demonHoldCostAt, 3))
        {
            ReleaseDemonHold();
            return;
        }
        // While demonHoldSpeechActive is set, the telekinesis line is not repeated.
        if (!demonHoldSpeechActive)
        {
            demonHoldSpeechActive = true;
            demonSpeech.Use(DemonSpeechRules.Line.Telekinesis);
        }
        // The trail moves the hold point toward a spot 2 units ahead of the eye over time, and
        // MoveDemonHeld pulls targets toward demonHoldPoint.
        Vector3 point = demonHoldTrail.Step(now, source.position + source.forward * 2f);
        demonHoldPoint = point;

        // The nearest vision blocker between the eye and the point pulls the point back to 0.25
        // before the hit, clamped at the eye. Hits on the owner, on held or internal objects, and
        // on already-held players or enemies are skipped. For example, a wall at 1.5 puts the
        // point at 1.25, and a wall at 0.1 puts it at the eye.
        Vector3 delta = point - source.position;
        // Points within 0.01 units of the eye skip the ray, since a near-zero delta has no usable
        // direction.
        if (delta.sqrMagnitude > 0.0001f)
        {
            RaycastHit[] barriers = Physics.RaycastAll(
                source.position,
                delta.normalized,
                delta.magnitude,
                SemiFunc.LayerMaskGetVisionObstruct(),
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit barrier in barriers.OrderBy(hit => hit.distance))
            {
                PlayerAvatar player = MagnetColliderPlayer(barrier.collider);
                PhysGrabObject phys = barrier.collider
                    .GetComponentInParent<PhysGrabObject>();
                EnemyRigidbody enemyRigidbody = barrier.collider
                    .GetComponentInParent<EnemyRigidbody>();
                Enemy enemy = enemyRigidbody
                    ? bladerEnemyBody.GetValue(enemyRigidbody) as Enemy
                    : barrier.collider.GetComponentInParent<Enemy>();
                if (player == owner || DemonHasHeldObject(phys) || DemonInternalObject(phys))
                    continue;
                bool alreadyHeld = demonHeldTargets.Any(held =>
                    player && held.Player == player ||
                    enemy && held.Enemy == enemy);
                if (alreadyHeld)
                    continue;
                demonHoldPoint = source.position + delta.normalized *
                    Mathf.Max(0f, barrier.distance - 0.25f);
                break;
            }
        }

        // Targets become Controlled only now, so MoveDemonHeld starts moving them. Each held enemy
        // gets a 4 s window in demonHoldStuns. If it has a stunned-state component, its timer is
        // raised to at least 4; otherwise it is frozen for 4 s at most every 0.2 s.
        foreach (DemonHoldTarget held in demonHeldTargets)
        {
            held.Controlled = true;
            if (!held.Enemy)
                continue;
            demonHoldStuns[held.Enemy] = now + 4;
            if (muscleElsaStun.GetValue(held.Enemy) is EnemyStateStunned elsaStun && elsaStun)
                muscleDuckStunTimer.SetValue(elsaStun,
                    Mathf.Max(4f, (float)muscleDuckStunTimer.GetValue(elsaStun)));
            else if (now >= held.Refresh)
            {
                held.Refresh = now + 0.2;
                held.Enemy.Freeze(4f);
            }
        }
    }

    /// <summary>
    /// Single mode, set after grabbing a player, blocks any further acquisition. Players can only
    /// join while the mode is Mixed. The first object or enemy sets Objects or Enemies mode.
    /// </summary>
    void AcquireDemonHoldTarget(PlayerAvatar owner, Vector3 origin, Vector3 forward)
    {
        if (demonHoldMode == DemonHoldMode.Single || demonHeldTargets.Count >= 5)
            return;
        // The mask ~4 clears only bit 2, so every other layer is hit. The ray is unbounded and
        // includes triggers, so player trigger colliders can be tested.
        RaycastHit[] hits = Physics.RaycastAll(origin, forward, float.PositiveInfinity,
            ~4, QueryTriggerInteraction.Collide);
        // Hits are taken nearest first. The first hit that isn't skipped decides the outcome: a
        // valid target is added and the method returns, while an invalid one breaks, so nothing
        // behind it is taken.
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            Collider collider = hit.collider;
            if (!collider)
                continue;
            PlayerAvatar player = MagnetColliderPlayer(collider);
            if (player == owner)
                continue;
            if (player)
            {
                // Players already held are skipped, and so are trigger hits other than the
                // player's main collider.
                if (demonHeldTargets.Any(h => h.Player == player) ||
                    collider.isTrigger &&
                    collider != magnetPlayerCollider.GetValue(player) as Collider)
                    continue;
                // Outside Mixed mode, or for a player that native.CanUse rejects, the player stops
                // the search instead of being passed through.
                if (demonHoldMode != DemonHoldMode.Mixed || !native.CanUse(player))
                    break;
                demonHoldMode = DemonHoldMode.Single;
                demonHeldTargets.Add(new DemonHoldTarget
                {
                    Player = player,
                    JoinedAt = Time.timeAsDouble
                });
                return;
            }
            // Any other trigger collider lets the ray pass on to the next hit.
            if (collider.isTrigger)
                continue;
            PhysGrabObject phys = collider.GetComponentInParent<PhysGrabObject>();
            EnemyRigidbody enemyRigidbody = collider.GetComponentInParent<EnemyRigidbody>();
            Enemy enemy = enemyRigidbody
                ? bladerEnemyBody.GetValue(enemyRigidbody) as Enemy
                : collider.GetComponentInParent<Enemy>();
            // The enemy and its physics object are resolved from both directions. An enemy hit
            // without a grab object uses its rigidbody's object, and a grab object carrying an
            // EnemyRigidbody yields its enemy.
            if (!phys && enemy)
            {
                enemyRigidbody = muscleEnemyBody.GetValue(enemy) as EnemyRigidbody;
                if (enemyRigidbody)
                    phys = enemyRigidbody.GetComponent<PhysGrabObject>();
            }
            if (phys)
            {
                enemyRigidbody = phys.GetComponent<EnemyRigidbody>();
                if (enemyRigidbody)
                    enemy = bladerEnemyBody.GetValue(enemyRigidbody) as Enemy;
            }
            if (phys && DemonInternalObject(phys))
                continue;
            if (DemonHasHeldObject(phys) ||
                demonHeldTargets.Any(h => enemy && h.Enemy == enemy))
                continue;
            // Never grab an object the owner is already holding.
            if (phys && owner.physGrabber && phys.playerGrabbing.Contains(owner.physGrabber))
                continue;
            // The search stops at a hit with no valid object, a plain object that is kinematic or
            // that DemonHoldValuable rejects, a dead enemy, or a plain object while in Enemies
            // mode. An enemy may still join an Objects hold; the mode then switches to Enemies and
            // later plain objects are refused.
            if (!phys || !MagnetTargetObjectValid(phys) ||
                !enemy && (!DemonHoldValuable(phys) || phys.rb.isKinematic) ||
                enemy && !MagnetEnemyAlive(enemy) ||
                demonHoldMode == DemonHoldMode.Enemies && !enemy)
                break;
            demonHoldMode = enemy ? DemonHoldMode.Enemies : DemonHoldMode.Objects;
            demonHeldTargets.Add(new DemonHoldTarget
            {
                Phys = phys,
                Enemy = enemyRigidbody
                    ? bladerEnemyBody.GetValue(enemyRigidbody) as Enemy
                    : enemy,
                JoinedAt = Time.timeAsDouble
            });
            return;
        }
    }

    /// <summary>
    /// Excludes the plugin's own carrier, laser, shaman-carrier and eater objects from being held.
    /// </summary>
    bool DemonInternalObject(PhysGrabObject phys) =>
        phys && (phys == demonCarrierPhys || phys == demonLaserPhys ||
            phys == shamanCarrierPhys || phys == eaterPhys);

    /// <summary>
    /// True only when the owner is ready and usable, expression 3 is active, at least one target is
    /// held and the hold point is finite.
    /// </summary>
    bool DemonHolding => DemonReady && demonOwner &&
        native.CanUse(demonOwner) && native.ExpressionActive(demonOwner, 3) &&
        demonHeldTargets.Count > 0 && Finite(demonHoldPoint);

    /// <summary>
    /// Moves only non-enemy targets on the fixed step. Held enemies are moved from
    /// DemonEnemyPhysicsAfter, and any exception is handed to FailDemon.
    /// </summary>
    void DemonFixedSafely()
    {
        try
        {
            if (DemonHolding)
                foreach (DemonHoldTarget held in demonHeldTargets)
                {
                    if (held.Enemy) continue;
                    MoveDemonHeld(held);
                }
        }
        catch (Exception exception)
        {
            FailDemon(exception);
        }
    }

    void MoveDemonHeld(DemonHoldTarget held)
    {
        PhysGrabObject phys = held.Phys;
        // Targets wait 0.08 s after joining, and they must have been marked Controlled by
        // TickDemonHold.
        if (!held.Controlled || Time.timeAsDouble < held.JoinedAt + 0.08 ||
            !phys || !phys.rb || !Finite(phys.centerPoint))
            return;
        // The gravity overrides last 0.15 s and are renewed on each step, so they lapse soon after
        // moving stops. Kinematic bodies get the overrides but no force.
        phys.OverrideDeactivateReset();
        phys.OverrideZeroGravity(0.15f);
        var tumble = phys.GetComponent<PlayerTumble>();
        if (tumble)
            tumble.DisableCustomGravity(0.15f);
        if (phys.rb.isKinematic)
            return;

        // This is a proportional pull: the desired velocity is 12 times the offset, capped at 18.
        // An offset of 1 gives 12, and an offset of 2 gives 24, clamped to 18. The change per step
        // is capped at 120 × fixedDeltaTime, which is 2.4 at a 0.02 s step, so reaching 18 from
        // rest takes about 8 steps.
        Vector3 desired = Vector3.ClampMagnitude(
            (demonHoldPoint - phys.centerPoint) * 12f, 18f);
        Vector3 velocity = phys.rb.linearVelocity;
        if (Finite(velocity))
            phys.rb.AddForce(Vector3.ClampMagnitude(desired - velocity,
                120f * Time.fixedDeltaTime), ForceMode.VelocityChange);
    }

    /// <summary>
    /// Runs after an EnemyRigidbody method and moves the held enemy target whose physics object
    /// belongs to that rigidbody.
    /// </summary>
    static void DemonEnemyPhysicsAfter(EnemyRigidbody __instance)
    {
        var plugin = Current;
        if (!plugin || !plugin.DemonHolding)
            return;
        PhysGrabObject phys = __instance.GetComponent<PhysGrabObject>();
        DemonHoldTarget held = plugin.demonHeldTargets.FirstOrDefault(h =>
            h.Enemy && h.Phys == phys);
        if (held != null) try { plugin.MoveDemonHeld(held); }
        catch (Exception exception) { plugin.FailDemon(exception); }
    }

    /// <summary>
    /// For an enemy inside its hold-stun window, saves the stun-disabled timer in __state and
    /// zeroes it for the original call. Expired windows are removed, and __state stays -1 when
    /// nothing was saved.
    /// </summary>
    static void DemonStunBefore(EnemyStateStunned __instance, out float __state)
    {
        __state = -1;
        var plugin = Current;
        if (!plugin || !plugin.DemonAuthority)
            return;
        var enemy = magnetStateEnemy.GetValue(__instance) as Enemy;
        if (!enemy || !plugin.demonHoldStuns.TryGetValue(enemy, out var until))
            return;
        if (Time.timeAsDouble >= until)
        {
            plugin.demonHoldStuns.Remove(enemy);
            return;
        }
        __state = (float)magnetStunDisabled.GetValue(__instance);
        magnetStunDisabled.SetValue(__instance, 0f);
    }

    /// <summary>
    /// Puts the saved timer back, less the frame time, so it keeps counting down; it never goes
    /// below zero.
    /// </summary>
    static void DemonStunAfter(EnemyStateStunned __instance, float __state)
    {
        if (__state >= 0)
            magnetStunDisabled.SetValue(__instance,
                Mathf.Max(0, __state - Time.deltaTime));
    }

    // ----- Finite native extra-jump allowance -----
    void InitializeDemonJump()
    {
        // The method is also resolved here at initialization, not only when SendDemonJump first
        // runs.
        RequiredMethod(typeof(PunManager), "UpdateExtraJumpRightAway");
    }

    void TickDemonJump(PlayerAvatar owner)
    {
        if (!demonProgress.Jump || !DemonCombat(owner) || !native.CanUse(owner) ||
            !StatsManager.instance || !PunManager.instance)
        {
            RestoreDemonJump();
            return;
        }
        // The grant is applied once for each combination of owner, session and level. Any change
        // first takes back the old grant. The grant is capped so that purchased + applied cannot
        // exceed int.MaxValue; with 2 purchased, the cap is int.MaxValue − 2.
        if (demonJumpOwner != owner || demonJumpRoom != session ||
            demonJumpStage != LevelGenerator.Instance)
        {
            RestoreDemonJump();
            demonJumpOwner = owner;
            demonJumpRoom = session;
            demonJumpStage = LevelGenerator.Instance;
            StatsManager.instance.playerUpgradeExtraJump.TryGetValue(
                native.Id(owner), out int purchased);
            demonJumpApplied = Math.Min(DemonJumpAllowance,
                int.MaxValue - Math.Max(0, purchased));
            SendDemonJump(owner, demonJumpApplied, purchased);
        }
    }

    /// <summary>
    /// Applies the delta locally, then, in multiplayer, sends three RPCs to the others: the stat is
    /// set to max(purchased, −delta), the upgrade command carries the delta, and the stat is set
    /// back to purchased. For example, with 1 purchased and a delta of −3, the others see 3, then
    /// −3, then 1.
    /// </summary>
    void SendDemonJump(PlayerAvatar owner, int delta, int purchased)
    {
        if (delta == 0 || !owner || !PunManager.instance)
            return;
        string id = native.Id(owner);
        RequiredMethod(typeof(PunManager), "UpdateExtraJumpRightAway").Invoke(
            PunManager.instance, new object[] { id, delta });
        if (!SemiFunc.IsMultiplayer())
            return;
        PhotonView photon = PunManager.instance.GetComponent<PhotonView>();
        photon.RPC("UpdateStatRPC", RpcTarget.Others,
            "playerUpgradeExtraJump", id, Math.Max(purchased,
                Math.Max(0, -delta)));
        photon.RPC("TesterUpgradeCommandRPC", RpcTarget.Others,
            id, "ExtraJump", delta);
        photon.RPC("UpdateStatRPC", RpcTarget.Others,
            "playerUpgradeExtraJump", id, purchased);
    }

    void RestoreDemonJump()
    {
        PlayerAvatar owner = demonJumpOwner;
        int applied = demonJumpApplied;
        // The fields are captured and cleared before the check, so the state resets even when no
        // restore is sent. Only the master or a single player in the same room and level sends the
        // negative delta.
        bool restore = owner && native != null && GameManager.instance &&
            SemiFunc.IsMasterClientOrSingleplayer() && demonJumpRoom == native.Room &&
            demonJumpStage == LevelGenerator.Instance && StatsManager.instance &&
            PunManager.instance;
        demonJumpOwner = null;
        demonJumpApplied = 0;
        demonJumpRoom = null;
        demonJumpStage = null;
        if (!restore)
            return;
        StatsManager.instance.playerUpgradeExtraJump.TryGetValue(
            native.Id(owner), out int purchased);
        SendDemonJump(owner, -applied, purchased);
    }

    // ----- Spawned native-mounted laser valuable -----
    void InitializeDemonLaser()
    {
        // Three prefixes are installed. EnemyHurt is skipped for the laser's hurt colliders,
        // FixedUpdate is skipped for the demon staff, and Update is routed through
        // DemonLaserUpdateBefore.
        RequiredField(typeof(ValuableWizardStaff), "laserTransform");
        RequiredField(typeof(ValuableWizardStaff), "semiLaser");
        demonPatches.Patch(RequiredMethod(typeof(HurtCollider), "EnemyHurt"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonLaserEnemyBefore)));
        demonPatches.Patch(RequiredMethod(typeof(ValuableWizardStaff), "FixedUpdate"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonLaserRecoilBefore)));
        demonPatches.Patch(RequiredMethod(typeof(ValuableWizardStaff), "Update"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonLaserUpdateBefore)));
    }

    /// <summary>
    /// Returning false skips the original, which happens only with authority and a hurt collider
    /// belonging to the laser, so its enemy damage comes only from DemonStrike.
    /// </summary>
    static bool DemonLaserEnemyBefore(HurtCollider __instance)
    {
        var plugin = Current;
        return !plugin || !plugin.DemonAuthority ||
            !plugin.demonLaserHurts.Contains(__instance);
    }

    static bool DemonLaserRecoilBefore(ValuableWizardStaff __instance)
    {
        var plugin = Current;
        return !plugin || !plugin.DemonAuthority || __instance != plugin.demonLaserStaff;
    }

    /// <summary>
    /// For the demon staff, the original Update runs only when the mount sync succeeds. The laser
    /// is stopped when the owner is not ready or not showing the Angry expression.
    /// </summary>
    static bool DemonLaserUpdateBefore(ValuableWizardStaff __instance)
    {
        var plugin = Current;
        if (!plugin || !plugin.DemonAuthority || __instance != plugin.demonLaserStaff)
            return true;
        try
        {
            PlayerAvatar owner = plugin.demonOwner;
            if (!plugin.DemonReady || !owner || !plugin.native.CanUse(owner) ||
                !plugin.DemonExpression(owner, "Angry"))
            {
                plugin.StopDemonLaser();
                return false;
            }
            return plugin.SyncDemonLaserMount(owner);
        }
        catch (Exception exception)
        {
            plugin.FailDemon(exception);
            return false;
        }
    }

    /// <summary>
    /// Pins the staff so that its muzzle sits at the spell source and faces forward. The muzzle's
    /// world rotation is root × relative, so a root of LookRotation(forward) × inverse(relative)
    /// aims it along forward. The root position is then the source minus the rotated muzzle offset.
    /// Kinematic mode is renewed for 0.5 s on each call.
    /// </summary>
    bool SyncDemonLaserMount(PlayerAvatar owner)
    {
        if (!demonLaserObject || !demonLaserPhys || !demonLaserPhys.rb)
            return false;
        if (!TryRoleSpellMuzzle(owner, out Vector3 source, out Vector3 forward))
        {
            StopDemonLaser();
            return false;
        }
        var rigidbody = demonLaserPhys.rb;
        if (!rigidbody.isKinematic)
        {
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }
        demonLaserPhys.OverrideKinematic(0.5f);
        Quaternion rotation = Quaternion.LookRotation(forward) *
            Quaternion.Inverse(demonLaserMuzzleRelative);
        Vector3 position = source - rotation * demonLaserMuzzleOffset;
        demonLaserPhys.Teleport(position, rotation);
        return true;
    }

    void TickDemonLaser(PlayerAvatar owner, bool active)
    {
        if (!active)
        {
            demonLockedBeamHeld = false;
            StopDemonLaser();
            return;
        }
        if (!demonProgress.Beam)
        {
            if (!demonLockedBeamHeld)
            {
                demonLockedBeamHeld = true;
                DemonPowerLocked();
            }
            StopDemonLaser();
            return;
        }
        if (!RequireDemonAbilityHealth(owner, 2))
        {
            StopDemonLaser();
            return;
        }
        if (!TryRoleSpellMuzzle(owner, out Vector3 source, out Vector3 forward))
        {
            StopDemonLaser();
            return;
        }
        if (!demonLaserObject)
        {
            // The prefab is found lazily as the first valid valuable whose prefab carries
            // ValuableWizardStaff. If none exists, each tick returns quietly.
            if (demonLaserPrefab is null || !demonLaserPrefab.IsValid())
                demonLaserPrefab = REPOLib.Modules.Valuables.AllValuables
                    .FirstOrDefault(v => v is not null && v.IsValid() &&
                        v.Prefab && v.Prefab.GetComponent<ValuableWizardStaff>());
            if (demonLaserPrefab is null)
                return;
            // The staff spawns at the muzzle with three 5E-05 values in its spawn data, and in
            // single player that scale is set directly.
            demonLaserObject = NetworkPrefabs.SpawnNetworkPrefab(demonLaserPrefab,
                source, Quaternion.LookRotation(forward), 0,
                new object[] { 5E-05f, 5E-05f, 5E-05f });
            if (!demonLaserObject)
                throw new InvalidOperationException("DemonLord laser staff failed to spawn.");
            if (!SemiFunc.IsMultiplayer())
                demonLaserObject.transform.localScale = Vector3.one * 5E-05f;
            demonLaserPhys = demonLaserObject.GetComponent<PhysGrabObject>();
            demonLaserStaff = demonLaserObject.GetComponent<ValuableWizardStaff>();
            demonLaserMuzzle = FieldValue<Transform>(demonLaserStaff, "laserTransform");
            if (!demonLaserPhys || !demonLaserStaff || !demonLaserMuzzle)
                throw new MissingComponentException("DemonLord native laser components missing.");
            Transform root = demonLaserObject.transform;
            // Muzzle pose relative to the staff root, used by the mounted sync.
            demonLaserMuzzleRelative = Quaternion.Inverse(root.rotation) * demonLaserMuzzle.rotation;
            demonLaserMuzzleOffset = Quaternion.Inverse(root.rotation) *
                (demonLaserMuzzle.position - root.position);
            if (!SyncDemonLaserMount(owner))
                return;
            // The hurt colliders are registered so the EnemyHurt prefix suppresses their damage.
            foreach (HurtCollider hurt in demonLaserObject
                .GetComponentsInChildren<HurtCollider>(true))
                demonLaserHurts.Add(hurt);
            // The staff's value is set to zero, and it is marked as in the cart and discovered on
            // every client.
            ValuableObject valuable = demonLaserObject.GetComponent<ValuableObject>();
            if (valuable)
            {
                batteryOriginalValue.SetValue(valuable, 0f);
                batteryCurrentValue.SetValue(valuable, 0f);
                batteryValueReady.SetValue(valuable, true);
                NativeRoleRpc.Send(demonLaserObject, "DollarValueSetRPC",
                    RpcTarget.All, 0f);
                NativeRoleRpc.Send(demonLaserObject, "InCartRPC", RpcTarget.All, true);
                NativeRoleRpc.Send(demonLaserObject, "DiscoverRPC", RpcTarget.All);
            }
            // The beam waits two frames after spawning, and the first hit pulse comes 0.2 s later.
            demonLaserReadyFrame = Time.frameCount + 2;
            demonLaserSyncAt = 0;
            demonLaserHitAt = Time.timeAsDouble + 0.2;
        }
        if (!SyncDemonLaserMount(owner) || Time.frameCount < demonLaserReadyFrame)
            return;
        // The beam costs 1 per cost step, and a failed charge stops it.
        if (!TickDemonAbilityCost(owner, ref demonLaserCostAt, 1))
        {
            StopDemonLaser();
            return;
        }
        double now = Time.timeAsDouble;
        // Every GunKataFollowDelay, the 0.5 s overrides are renewed and a 0.2 s StaffLaserRPC
        // keeps the visible beam going.
        if (now >= demonLaserSyncAt)
        {
            demonLaserSyncAt = now + GunKataFollowDelay;
            demonLaserPhys.OverrideIndestructible(0.5f);
            demonLaserPhys.OverrideGrabDisable(0.5f);
            demonLaserPhys.OverrideZeroGravity(0.5f);
            NativeRoleRpc.Send(demonLaserObject, "StaffLaserRPC", RpcTarget.All, 0.2f);
            if (!demonLaserSpeechActive)
            {
                demonLaserSpeechActive = true;
                demonSpeech.Use(DemonSpeechRules.Line.Beam);
            }
        }
        if (now < demonLaserHitAt)
            return;
        // Hits pulse every 0.2 s. The 15-unit range is shortened to the first vision blocker, so a
        // wall at 6 limits the 0.1-radius capsule to 6 units. The HashSet lets each enemy be
        // stunned and struck for 100 once per pulse.
        demonLaserHitAt = now + 0.2;
        Vector3 origin = demonLaserMuzzle.position;
        Vector3 direction = demonLaserMuzzle.forward;
        float radius = 15f;
        if (Physics.Raycast(origin, direction, out RaycastHit blocker, radius,
            SemiFunc.LayerMaskGetVisionObstruct()))
            radius = blocker.distance;
        var enemies = new HashSet<Enemy>();
        foreach (Collider overlap in Physics.OverlapCapsule(origin,
            origin + direction * radius, 0.1f, ~0, QueryTriggerInteraction.Collide))
        {
            Enemy enemy = overlap.GetComponentInParent<Enemy>();
            if (!enemy && overlap.GetComponentInParent<EnemyRigidbody>() is
                EnemyRigidbody rigidbody)
                enemy = bladerEnemyBody.GetValue(rigidbody) as Enemy;
            if (enemy && enemies.Add(enemy) && MagnetEnemyAlive(enemy))
            {
                var health = bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
                ApplyDemonLaserStun(enemy);
                if (health)
                    DemonStrike(health, owner, 100);
            }
        }
    }

    /// <summary>
    /// Extends the hold-stun window to at least 1 s ahead while keeping any later end. It raises
    /// the stun timer to at least 1 and freezes the enemy for at least its current FreezeTimer,
    /// with a minimum of 1.
    /// </summary>
    void ApplyDemonLaserStun(Enemy enemy)
    {
        if (!enemy)
            return;
        if (muscleElsaStun.GetValue(enemy) is EnemyStateStunned elsaStun && elsaStun)
        {
            double until = Time.timeAsDouble + 1;
            if (demonHoldStuns.TryGetValue(enemy, out double existing))
                until = Math.Max(until, existing);
            demonHoldStuns[enemy] = until;
            float current = (float)muscleDuckStunTimer.GetValue(elsaStun);
            muscleDuckStunTimer.SetValue(elsaStun, Mathf.Max(current, 1f));
        }
        enemy.Freeze(Mathf.Max(1f,
            (float)FieldValue<float>(enemy, "FreezeTimer")));
    }

    /// <summary>
    /// References are cleared before the staff is destroyed, so the staff prefixes stop matching it
    /// at once.
    /// </summary>
    void StopDemonLaser()
    {
        demonLaserSpeechActive = false;
        demonLaserCostAt = 0;
        GameObject laser = demonLaserObject;
        demonLaserObject = null;
        demonLaserStaff = null;
        demonLaserPhys = null;
        demonLaserMuzzle = null;
        demonLaserHurts.Clear();
        if (laser)
            DemonDestroy(laser);
    }

    void ResetDemonProgress()
    {
        RestoreDemonAscension();
        demonProgress.Reset();
        demonStageAnnounced = false;
        demonLockedBeamHeld = false;
        demonLockedHoldHeld = false;
        demonLockedNoticeAt = 0;
        demonDecay.Reset();
    }

    /// <summary>
    /// The stage-start line is queued once per progress reset, after health is initialized and the
    /// owner is usable.
    /// </summary>
    void TickDemonProgress(PlayerAvatar owner)
    {
        TickDemonAscension(owner);
        if (demonStageAnnounced || !DemonStageActive(owner) ||
            !demonHealthInitialized || !native.CanUse(owner))
            return;
        demonStageAnnounced = true;
        demonSpeech.Queue(DemonSpeechRules.Line.StageStart);
    }

    /// <summary>
    /// The locked notice is spoken at most once every three seconds.
    /// </summary>
    void DemonPowerLocked()
    {
        if (Time.timeAsDouble < demonLockedNoticeAt)
            return;
        demonLockedNoticeAt = Time.timeAsDouble + 3;
        demonSpeech.Queue(DemonSpeechRules.Line.PowerLocked);
    }
    #endregion
}
