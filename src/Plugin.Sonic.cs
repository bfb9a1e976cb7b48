/*
 * Runs a host-side speed role. While the game is in its main state, the selected player gets
 * sprint-speed upgrade levels, recorded in sonicSpeed so exactly those levels can be taken back.
 * TickSonicSafely handles session and stage changes, the selection, the speed grant, Speed mode
 * via sonicMode, and roll detection. A tumble that moves fast enough soon after it starts attaches
 * a contact sensor that hurts enemies it touches. SonicFixedSafely sweeps the sprinting body in
 * Speed mode and hurts enemies along its path. Either loop stops for good once sonicError is set,
 * and the save copy drops the granted levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// True only for the host or single player, in the current session's room, with no Sonic error
    /// recorded.
    /// </summary>
    bool SonicAuthority => enabled && hostReady && modEnabled.Value && native != null && sonicError == null
        && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

    void InitializeSonic()
    {
        try
        {
            // Any native member that reflection could not resolve disables Sonic before patching
            // starts.
            if (new[] { batterySprint, batteryPlayerCollider, muscleAvatarTumble, birdTumble, birdTumbling, birdVelocity,
                    bladerEnemyBody, agentEnemyHealth, agentEnemyDead, agentEnemyDying, agentEnemySpawned }.Any(f => f == null))
                throw new MissingMemberException("Sonic native API changed.");
            sonicPatches = new Harmony("Guest-Role.Sonic");
            // Leaving a level or switching scenes stops Sonic's hits until the next stage.
            foreach (var method in new[] { AccessTools.Method(typeof(RunManager), nameof(RunManager.ChangeLevel)),
                         AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)),
                         AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch)) })
                sonicPatches.Patch(method ?? throw new MissingMethodException("Sonic exit hook missing."),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(SonicExitPrefix)));
        }
        catch (Exception e)
        {
            // On failure the Sonic patches are undone, and sonicError makes both Sonic loops
            // return immediately.
            sonicPatches?.UnpatchSelf();
            sonicError = e.GetBaseException().Message;
            Logger.LogError("Sonic unavailable; other roles retained: " + e);
        }
    }

    static void SonicExitPrefix()
    {
        var p = Current;
        if (!p) return;
        // sonicLeaving keeps SonicCombatReady false until TickSonic sees a new LevelGenerator
        // instance.
        p.sonicLeaving = true;
        p.StopSonicCombat();
    }

    /// <summary>
    /// Selecting the same player again keeps the speed bonus and the fatigue.
    /// </summary>
    void SelectSonic(string id)
    {
        // Otherwise combat stops and the speed bonus is released before the new id is stored. A
        // release failure is only logged, so it never blocks the switch.
        if (sonicSelected == id) return;
        StopSonicCombat();
        try { ReleaseSonicSpeed(); } catch (Exception e) { Logger.LogError("Sonic speed restoration: " + e); }
        sonicMode.Reset();
        sonicPlayer = null;
        sonicSelected = id;
    }

    void TickSonicSafely()
    {
        if (sonicError != null) return;
        try { TickSonic(); }
        catch (Exception e) { FailSonic(e); }
    }

    void SonicFixedSafely()
    {
        if (sonicError != null) return;
        try { TickSonicSprint(); }
        catch (Exception e) { FailSonic(e); }
    }

    void FailSonic(Exception e)
    {
        // Damage already dealt is not retried; the speed bonus is handed back.
        sonicError = e.GetBaseException().Message;
        StopSonicCombat();
        // The release is wrapped so that its own failure cannot hide the original error.
        try { ReleaseSonicSpeed(); } catch (Exception release) { Logger.LogError(release); }
        Logger.LogError("Sonic stopped: " + e);
    }

    void TickSonic()
    {
        if (!ReferenceEquals(sonicRoom, session)) { SelectSonic(null); sonicRoom = session; }
        // This is the only place sonicLeaving is cleared.
        if (!ReferenceEquals(sonicStage, LevelGenerator.Instance)) { StopSonicCombat(); sonicStage = LevelGenerator.Instance; sonicLeaving = false; }
        if (!SonicAuthority || sonicSelected == null) { StopSonicCombat(); ReleaseSonicSpeed(); return; }
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == sonicSelected);
        if (!player)
        {
            StopSonicCombat();
            // A missing player keeps the selection unless they have disconnected.
            if (RoleOwnerDisconnected(sonicSelected)) SelectSonic(null);
            return;
        }
        // A new avatar instance for the same id resets combat state.
        if (sonicPlayer != player) { StopSonicCombat(); sonicPlayer = player; }
        // Speed is granted only in the main game state. GrantSonicSpeed returns early when the
        // bonus already exists for this table and player.
        if (StatsManager.instance && PunManager.instance && GameDirector.instance
            && GameDirector.instance.currentState == GameDirector.gameState.Main && native.CanUse(player))
            GrantSonicSpeed();
        double now = Time.timeAsDouble;
        // The local host cannot engage while their menu is open.
        bool allowed = SonicCombatReady(player) && !(menuOpen && NativeContext.IsLocal(player));
        // Fatigue is Capacity minus Remaining, rounded to one decimal.
        if (sonicMode.Step(AngryExpression(player), allowed, now))
            Logger.LogInfo("Sonic Speed mode " + (sonicMode.Active ? "started" : "ended") + " for " + native.Name(player)
                + "; fatigue " + Math.Round(SonicSpeedRules.Capacity - sonicMode.Remaining, 1) + "s");
        if (!SonicCombatReady(player)) { SyncSonicSensor(null); sonicRolling = sonicWasTumbling = false; return; }
        TickSonicRoll(player, now);
    }

    bool SonicCombatReady(PlayerAvatar player) => SonicAuthority && !sonicLeaving && mapReady && player
        && player == sonicPlayer && native.CanUse(player) && Time.timeScale > 0f;

    /// <summary>
    /// A tumble that is moving within 0.5 s of its start becomes a spin; the spin lasts until the
    /// tumble ends and hits what the tumble body touches.
    /// </summary>
    void TickSonicRoll(PlayerAvatar player, double now)
    {
        var tumble = birdTumble.GetValue(player) as PlayerTumble;
        var body = tumble ? tumble.GetComponent<PhysGrabObject>() : null;
        if (!(bool)birdTumbling.GetValue(player) || !body || !body.rb)
        {
            sonicRolling = sonicWasTumbling = false;
            sonicRollPendingUntil = 0;
            SyncSonicSensor(null);
            return;
        }
        // The spin window opens on the first tick of a tumble.
        if (!sonicWasTumbling) sonicRollPendingUntil = now + SonicContactRules.RollWindowSeconds;
        sonicWasTumbling = true;
        if (!sonicRolling && now <= sonicRollPendingUntil)
        {
            Vector3 own = (Vector3)birdVelocity.GetValue(player), rolled = body.rb.linearVelocity;
            // Takes the larger horizontal speed of the avatar and the tumble body. Own (3,5,4)
            // gives 5 and rolled (1,0,0) gives 1, so speed is 5.
            float speed = Mathf.Max(new Vector3(own.x, 0f, own.z).magnitude, new Vector3(rolled.x, 0f, rolled.z).magnitude);
            // Once set, sonicRolling stays true until the tumble ends, and it does not need Speed
            // mode.
            if (Finite(own) && Finite(rolled) && speed >= SonicContactRules.MovingSpeed) sonicRolling = true;
        }
        SyncSonicSensor(sonicRolling ? tumble : null);
    }

    void SyncSonicSensor(PlayerTumble tumble)
    {
        // The sensor is rebuilt only when the tumble changes. The callback is cleared first because
        // Destroy takes effect later in the frame.
        if (tumble && sonicContactSensor && sonicTumble == tumble) return;
        if (sonicContactSensor)
        {
            sonicContactSensor.Contact = null;
            UnityEngine.Object.Destroy(sonicContactSensor);
        }
        sonicContactSensor = null;
        sonicTumble = tumble;
        var body = tumble ? tumble.GetComponent<PhysGrabObject>() : null;
        if (!body || !body.rb) return;
        // The sensor sits on the tumble rigidbody's object and reports each contact to SonicTouch.
        sonicContactSensor = body.rb.gameObject.AddComponent<ZombieHeadContact>();
        sonicContactSensor.Contact = SonicTouch;
    }

    void SonicTouch(long pair, Collider other, bool touching)
    {
        try
        {
            // A contact ending is always recorded, even when not rolling, so sonicContacts can
            // track pairs.
            if (!touching) { sonicContacts.Exit(pair); return; }
            if (!sonicRolling || !SonicCombatReady(sonicPlayer)) return;
            EnemyHealth health = ZombieEnemy(other);
            // sonicContacts.Contact decides, per contact pair and enemy, whether this touch counts
            // as a new hit.
            if (!health || !sonicContacts.Contact(pair, health.GetInstanceID(), Time.fixedTimeAsDouble)) return;
            // Knockback points from the spin's centre toward the enemy.
            Vector3 direction = sonicTumble ? health.transform.position - sonicTumble.transform.position : Vector3.zero;
            HurtSonicTarget(health, direction);
        }
        catch (Exception e) { FailSonic(e); }
    }

    /// <summary>
    /// In Speed mode a sprint sweeps the body's path since the last physics step, plus an overlap
    /// at the body, and hits every living enemy found.
    /// </summary>
    void TickSonicSprint()
    {
        var player = sonicPlayer;
        bool sprinting = sonicMode.Active && SonicCombatReady(player) && (bool)batterySprint.GetValue(player)
            && !(bool)birdTumbling.GetValue(player);
        // Any gap in sprinting clears the sample, so the next sprint starts with an overlap only
        // and no sweep.
        if (!sprinting) { sonicSprintSample = false; return; }
        Vector3 center = BatteryBodyCenter(player);
        if (!Finite(center)) { sonicSprintSample = false; return; }
        var found = new HashSet<EnemyHealth>();
        // The non-alloc queries fill only the size of their buffers, and any extra colliders are
        // ignored.
        int count = Physics.OverlapSphereNonAlloc(center, 0.6f, sonicOverlaps, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) { var h = ZombieEnemy(sonicOverlaps[i]); if (h) found.Add(h); }
        // The sweep covers the move since the last sample. From (0,0,0) to (0,0,1.2), it casts 1.2
        // units forward.
        Vector3 path = center - sonicPreviousCenter;
        if (sonicSprintSample && Finite(path) && path.sqrMagnitude > 0.0001f)
        {
            int hits = Physics.SphereCastNonAlloc(sonicPreviousCenter, 0.6f, path.normalized, sonicSweep, path.magnitude, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++) { var h = ZombieEnemy(sonicSweep[i].collider); if (h) found.Add(h); }
        }
        sonicPreviousCenter = center;
        sonicSprintSample = true;
        foreach (var health in found)
            if (sonicContacts.Hit(health.GetInstanceID(), Time.fixedTimeAsDouble)) HurtSonicTarget(health, path);
    }

    void HurtSonicTarget(EnemyHealth health, Vector3 direction)
    {
        if (!ZombieEnemyAlive(health)) return;
        // Only horizontal knockback is applied.
        direction.y = 0f;
        health.Hurt(KingEnemyDamage(sonicPlayer, SonicContactRules.Damage),
            Finite(direction) && direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero);
    }

    void StopSonicCombat()
    {
        SyncSonicSensor(null);
        sonicContacts.Reset();
        sonicMode.Stop();
        sonicRolling = sonicWasTumbling = sonicSprintSample = false;
        sonicRollPendingUntil = 0;
    }

    /// <summary>
    /// Granted once per upgrade table; the bonus records only the levels that actually landed.
    /// </summary>
    void GrantSonicSpeed()
    {
        var values = StatsManager.instance.playerUpgradeSpeed;
        // The bonus is released first if the stat table was replaced or the selected player
        // changed.
        if (sonicSpeed != null && (!ReferenceEquals(sonicSpeed.Values, values) || sonicSpeed.Player != sonicSelected)) ReleaseSonicSpeed();
        if (sonicSpeed != null) return;
        WithdrawKingForRoleUpgrade(sonicSelected, "Speed");
        // Computing the levels gained in finally records them even if the upgrade call throws.
        // They are clamped at zero, so a lower result grants nothing.
        int before = new BirdBonus(sonicSelected, values, 0).Current;
        // The writing flag keeps the sprint-speed purchase hooks from counting this as a purchase.
        bool wasWriting = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try { PunManager.instance.UpgradePlayerSprintSpeed(sonicSelected, SonicSpeedRules.SpeedLevels); }
        finally
        {
            agentUpgradeWriting = wasWriting;
            var landed = new BirdBonus(sonicSelected, values, 0);
            sonicSpeed = new BirdBonus(sonicSelected, values, Math.Max(0, landed.Current - before));
        }
        SendSonicSpeed(sonicSpeed, sonicSpeed.Amount);
    }

    void ReleaseSonicSpeed()
    {
        var bonus = sonicSpeed;
        if (bonus == null) return;
        WithdrawKingForRoleUpgrade(bonus.Player, "Speed");
        // Cleared before any native call, so a failure never restores the same bonus twice.
        sonicSpeed = null;
        int restored = bonus.WithoutBonus;
        bool wasWriting = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try
        {
            // The native downgrade runs only on the host, against the same table, in the same
            // room. Otherwise only the local dictionary is reset in finally.
            if (StatsManager.instance && ReferenceEquals(bonus.Values, StatsManager.instance.playerUpgradeSpeed)
                && GameManager.instance && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                && native != null && ReferenceEquals(sonicRoom, native.Room))
            {
                // The delta is normally negative. With restored 2 and current 5, the call applies
                // -3.
                int delta = restored - bonus.Current;
                PunManager.instance.UpgradePlayerSprintSpeed(bonus.Player, delta);
                SendSonicSpeed(bonus, delta);
            }
        }
        finally
        {
            agentUpgradeWriting = wasWriting;
            // The level is written directly as a fallback, but only when the player already has an
            // entry.
            if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = restored;
        }
    }

    void SendSonicSpeed(BirdBonus bonus, int delta)
    {
        // Single player and a zero delta send nothing.
        if (!SemiFunc.IsMultiplayer() || delta == 0) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view || view.ViewID <= 0) throw new InvalidOperationException("Sonic upgrade sync view unavailable.");
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, "Speed", delta);
        // Other clients receive both the relative command and the absolute level, so they agree
        // with the host.
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeSpeed", bonus.Player, bonus.Current);
    }

    /// <summary>
    /// The save copy loses Sonic's levels from whatever the earlier filters left for that player.
    /// </summary>
    void AddSonicSaveValues(SortedDictionary<string, Dictionary<string, int>> copy)
    {
        var bonus = sonicSpeed;
        if (bonus == null || !copy.TryGetValue("playerUpgradeSpeed", out var speed) || !speed.TryGetValue(bonus.Player, out int level)) return;
        // A new dictionary replaces the copy's entry, so the inner dictionary the copy already
        // held is never changed.
        var values = new Dictionary<string, int>(speed);
        // A level of 7 with a bonus of 3 saves as 4. A bonus larger than the level saves as 0.
        values[bonus.Player] = Math.Max(0, level - bonus.Amount);
        copy["playerUpgradeSpeed"] = values;
    }
}
