/*
 * Implements three guest roles: Assassin damage scaling, Bird movement bonuses and flight, and
 * Blader setup. For Assassin, Harmony prefixes on hurt colliders and impact detectors push an
 * AssassinDamageScope onto assassinDamageScopes, the EnemyHealth damage prefix reads the top scope
 * to rescale damage, and a finalizer pops it again. For Bird, TickBird grants temporary ExtraJump
 * and TumbleWings levels as BirdBonus records, ReleaseBird restores them, and a tumble-wings
 * FixedUpdate prefix replaces native wing logic with timed camera-directed flight. Save, load and
 * reset patches keep temporary bonuses of several roles out of saved stats. Blader binds its
 * settings and installs its patches, contained so a failure leaves other roles working.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    // -------- Assassin --------

    private bool AssassinUnaware(Enemy enemy, PlayerAvatar player)
    {
        // A missing enemy or a non-assassin player is never unaware. Otherwise the vision trigger,
        // the enemy's current target and its engagement state are passed to AssassinRules.Unaware.
        if (!enemy || !IsAssassin(player))
        {
            return false;
        }

        // The `as` cast yields null if the reflected value is not an EnemyVision, and a null
        // vision makes triggered false.
        EnemyVision vision = assassinEnemyVision.GetValue(enemy) as EnemyVision;
        // VisionTriggered is keyed by the player's Photon view id. A missing entry counts as not
        // triggered.
        bool triggered = vision && vision.VisionTriggered.TryGetValue(
            player.photonView.ViewID, out bool value) && value;
        bool targeted = assassinEnemyTarget.GetValue(enemy) == player;
        // Chasing, stunned, sniffing or unstuck states all count as engaged.
        bool engaged = enemy.CheckChase() ||
                       enemy.CurrentState == EnemyState.Stunned ||
                       enemy.CurrentState == EnemyState.Sniff ||
                       enemy.CurrentState == EnemyState.Unstuck;
        return AssassinRules.Unaware(triggered, targeted, engaged);
    }

    /// <summary>
    /// Prefix for enemy hurt colliders. `__state` tells the finalizer whether a scope was pushed,
    /// so it pops only what this prefix added.
    /// </summary>
    private static void AssassinAttackPrefix(
        HurtCollider __instance, Enemy __0, out bool __state
    )
    {
        __state = false;
        Plugin plugin = Current;
        if (!plugin || !plugin.hostReady || !plugin.modEnabled.Value)
        {
            return;
        }
        // Death pits and enemy-kill colliders are attributed to no player, so their damage is not
        // rescaled.
        PlayerAvatar player = __instance.deathPit || __instance.enemyKill
            ? null
            : plugin.AssassinAttackOwner(__instance);
        // Unaware is evaluated now, against the attacked enemy `__0`, before the hit changes that
        // enemy's state.
        plugin.assassinDamageScopes.Push(new AssassinDamageScope
        {
            Player = player,
            Target = __0,
            Unaware = plugin.AssassinUnaware(__0, player),
            Firearm = AssassinFirearmHit(__instance)
        });
        __state = true;
    }

    /// <summary>
    /// Prefix for physics impacts. The hit is attributed to the first player currently grabbing the
    /// object, or else to the object's last holder.
    /// </summary>
    private static void AssassinCollisionPrefix(
        PhysGrabObjectImpactDetector __instance, out bool __state
    )
    {
        __state = false;
        Plugin plugin = Current;
        if (!plugin || !plugin.hostReady || !plugin.modEnabled.Value)
        {
            return;
        }
        PhysGrabObject physObject = __instance.GetComponent<PhysGrabObject>();
        PlayerAvatar player = physObject && physObject.playerGrabbing.Count > 0
            ? physObject.playerGrabbing[0].playerAvatar
            : physObject
                ? meleeSpecialistLastHolder.GetValue(physObject) as PlayerAvatar
                : null;
        // Target and Unaware stay unset, so the damage prefix applies this scope to whichever
        // enemy is hurt and judges awareness at that moment.
        plugin.assassinDamageScopes.Push(new AssassinDamageScope
        {
            Player = player
        });
        __state = true;
    }

    /// <summary>
    /// Finalizer shared by both attack prefixes. It runs even if the original method throws, and it
    /// returns the exception unchanged so the exception still propagates.
    /// </summary>
    private static Exception AssassinAttackFinalizer(bool __state, Exception __exception)
    {
        if (__state && Current && Current.assassinDamageScopes.Count > 0)
        {
            Current.assassinDamageScopes.Pop();
        }
        return __exception;
    }

    /// <summary>
    /// Runs inside an attack scope: only the innermost scope on the stack is used, and only
    /// positive damage is changed.
    /// </summary>
    private static void AssassinDamagePrefix(
        EnemyHealth __instance, ref int _damage
    )
    {
        Plugin plugin = Current;
        if (!plugin || _damage <= 0 || plugin.assassinDamageScopes.Count == 0)
        {
            return;
        }
        AssassinDamageScope scope = plugin.assassinDamageScopes.Peek();
        if (!plugin.IsAssassin(scope.Player))
        {
            return;
        }
        Enemy damaged = assassinEnemyHealthOwner.GetValue(__instance) as Enemy;
        // A collider scope applies only to its own target, so splash onto other enemies keeps its
        // native damage. Collision scopes have no target and apply to any enemy.
        if (scope.Target && scope.Target != damaged)
        {
            return;
        }
        // A null Unaware (collision scopes) is computed here against the damaged enemy.
        bool unaware = scope.Unaware ??
                       plugin.AssassinUnaware(damaged, scope.Player);
        _damage = AssassinRules.Damage(_damage, scope.Firearm, unaware);
    }

    // -------- Bird (ExtraJump + TumbleWings) --------

    private void InitializeBird()
    {
        // Both settings are clamped by their acceptable ranges: wings level 1 to 100, turn rate 0
        // to 720 degrees per second.
        birdWingsLevel = Config.Bind(
            "Bird", "TumbleWingsLevel", 10,
            new ConfigDescription(
                "Minimum Wings level when granted. Native code has no fixed maximum; level 10 reaches zero-gravity flight. Later purchases are retained.",
                new AcceptableValueRange<int>(1, 100)));
        birdAirTurn = Config.Bind(
            "Bird", "AirTurnDegreesPerSecond", 180f,
            new ConfigDescription(
                "Additional horizontal air steering. Preserves vertical velocity; 0 disables. Applied to the assigned player only.",
                new AcceptableValueRange<float>(0f, 720f)));
        try
        {
            // Any unresolved reflected field disables Bird before any patch is made.
            if (new FieldInfo[] { birdStats, birdTumble, birdGrounded,
                birdTumbling, birdInput, birdVelocity, birdFallTimer }
                .Any(f => f == null))
            {
                throw new MissingMemberException("Bird game API changed.");
            }
            birdPatches = new Harmony("Guest-Role.Bird");
            InitializeBirdFlight();
        }
        catch (Exception e)
        {
            // The null-conditional is needed because the exception may occur before the Harmony
            // instance exists.
            birdPatches?.UnpatchSelf();
            birdError = e.GetBaseException().Message;
            Logger.LogError("Bird unavailable; other roles retained: " + e);
        }
    }

    /// <summary>
    /// birdError works as a latch: once it is set, every tick returns immediately.
    /// </summary>
    private void TickBirdSafely()
    {
        if (birdError != null)
        {
            return;
        }
        try
        {
            TickBird();
        }
        catch (Exception e)
        {
            birdError = e.GetBaseException().Message;
            Logger.LogError("Bird stopped: " + e);
            // A failing release is logged on its own so it cannot escape this tick.
            try
            {
                ReleaseBird();
            }
            catch (Exception releaseError)
            {
                Logger.LogError(releaseError);
            }
        }
    }

    private void TickBird()
    {
        // A session change invalidates the selection and any bonuses granted in the previous room.
        if (birdRoom != session)
        {
            ReleaseBird();
            birdSelected = null;
            birdRoom = session;
        }
        if (!hostReady || !modEnabled.Value || birdSelected == null)
        {
            ReleaseBird();
            return;
        }
        // Outside main gameplay, flight stops but granted bonuses are kept.
        if (!StatsManager.instance || !PunManager.instance ||
            !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            StopBirdFlight();
            return;
        }
        PlayerAvatar player = SemiFunc.PlayerGetList()
            .FirstOrDefault(p => p && native.Id(p) == birdSelected);
        // An unusable player or an unready map stops flight. Only an unusable player ends the
        // tick, so bonuses are still granted while the map loads.
        if (!native.CanUse(player) || !mapReady)
        {
            StopBirdFlight();
        }
        if (!native.CanUse(player))
        {
            return;
        }

        // If StatsManager has replaced its upgrade dictionaries, for example after a load, the
        // bonus records point at stale dictionaries. They are released so they can be granted
        // again below.
        if (birdJump != null &&
            (!ReferenceEquals(birdJump.Values, StatsManager.instance.playerUpgradeExtraJump) ||
             birdWings == null ||
             !ReferenceEquals(birdWings.Values, StatsManager.instance.playerUpgradeTumbleWings)))
        {
            ReleaseBird();
        }
        // Grants one extra jump, and raises Wings by the amount computed from the player's
        // original level and the configured minimum.
        if (birdJump == null)
        {
            var jumps = StatsManager.instance.playerUpgradeExtraJump;
            var wings = StatsManager.instance.playerUpgradeTumbleWings;
            wings.TryGetValue(birdSelected, out var originalWings);
            birdJump = new BirdBonus(birdSelected, jumps, 1);
            ChangeBirdUpgrade(birdJump, "ExtraJump", 1);
            birdWings = new BirdBonus(
                birdSelected, wings, BirdBonus.WingsBonus(originalWings, birdWingsLevel.Value));
            ChangeBirdUpgrade(birdWings, "TumbleWings", birdWings.Amount);
        }
        // Keeps the fall-damage reset timer at no less than 0.25 seconds, so the Bird takes no
        // fall damage while selected.
        player.FallDamageResetSet(Mathf.Max(
            0.25f, (float)birdFallTimer.GetValue(player)));
        // Air steering is throttled to one step every 0.1 seconds, which matches the 0.1 factor in
        // the per-step turn angle.
        if (Time.timeScale <= 0f || !mapReady || Time.time < birdNextTurn)
        {
            return;
        }
        birdNextTurn = Time.time + 0.1f;
        BirdAirControl(player);
    }

    private void BirdAirControl(PlayerAvatar player)
    {
        // Steering is skipped on the ground, when disabled, without input, while tumbling, or when
        // horizontal speed is below 0.2 or above 12.
        if (birdAirTurn.Value <= 0f || (bool)birdGrounded.GetValue(player))
        {
            return;
        }
        Vector3 input = (Vector3)birdInput.GetValue(player);
        if (!Finite(input) || input.sqrMagnitude < 0.01f)
        {
            return;
        }
        if ((bool)birdTumbling.GetValue(player))
        {
            return;
        }
        Vector3 horizontal = (Vector3)birdVelocity.GetValue(player);
        Vector3 movement = new Vector3(horizontal.x, 0, horizontal.z);
        if (!Finite(movement) || movement.magnitude < 0.2f ||
            movement.magnitude > 12f)
        {
            return;
        }
        Transform cameraTransform = player.localCamera
            ? player.localCamera.GetOverrideTransform()
            : player.transform;
        // Camera forward is flattened onto the horizontal plane. When looking nearly straight up
        // or down, the body's forward is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(
            cameraTransform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.1f)
        {
            forward = player.transform.forward;
        }

        // Cross(up, forward) is the camera's right, so x input strafes and z input moves forward.
        Vector3 desired = forward * input.z +
                          Vector3.Cross(Vector3.up, forward) * input.x;
        if (desired.sqrMagnitude < 0.01f)
        {
            return;
        }
        // Rotates the horizontal velocity toward the input direction at unchanged speed, by at
        // most the rate times 0.1 seconds. At 180 degrees per second and 5 m/s, the step is 18
        // degrees and the change is about 1.56, which the clamp below cuts to 1.5.
        Vector3 corrected = Vector3.RotateTowards(
            movement,
            desired.normalized * movement.magnitude,
            birdAirTurn.Value * Mathf.Deg2Rad * 0.1f,
            0f) - movement;
        // Zeroing y leaves vertical velocity untouched. Only the horizontal difference is applied
        // as an impulse.
        corrected = Vector3.ClampMagnitude(corrected, 1.5f);
        corrected.y = 0f;
        if (corrected.sqrMagnitude < 0.0001f)
        {
            return;
        }
        player.ForceImpulse(corrected);
    }

    /// <summary>
    /// Applies a signed level change through PunManager. In multiplayer it also sends other clients
    /// the same command and then the absolute current value, so they converge. It throws if the
    /// PunManager view is missing, and ReleaseBird catches that.
    /// </summary>
    private void ChangeBirdUpgrade(BirdBonus bonus, string upgrade, int delta)
    {
        if (delta == 0)
        {
            return;
        }
        if (upgrade == "ExtraJump")
        {
            PunManager.instance.UpgradePlayerExtraJump(bonus.Player, delta);
        }
        else
        {
            PunManager.instance.UpgradePlayerTumbleWings(bonus.Player, delta);
        }
        if (!SemiFunc.IsMultiplayer())
        {
            return;
        }
        PhotonView view = PunManager.instance
            .GetComponent<PhotonView>();
        if (!view)
        {
            throw new InvalidOperationException(
                "PunManager PhotonView is unavailable.");
        }
        tankRpc.Invoke(view, new object[] { "TesterUpgradeCommandRPC", RpcTarget.Others,
            new object[] { bonus.Player, upgrade, delta } });
        tankRpc.Invoke(view, new object[] { "UpdateStatRPC", RpcTarget.Others,
            new object[] { "playerUpgrade" + upgrade, bonus.Player, bonus.Current } });
    }

    /// <summary>
    /// Re-selecting the same id keeps existing bonuses. Switching ids releases the previous
    /// player's bonuses first.
    /// </summary>
    private void SelectBird(string id)
    {
        if (birdSelected == id)
        {
            return;
        }
        ReleaseBird();
        birdSelected = id;
    }

    /// <summary>
    /// The bonus fields are cleared before restoring, so a throw cannot leave stale records behind.
    /// Both upgrades are attempted; the first error is kept and rethrown afterwards.
    /// </summary>
    private void ReleaseBird()
    {
        StopBirdFlight();
        birdFlight.Reset();
        birdFlightPlayer = null;
        birdFlightStage = null;
        BirdBonus jump = birdJump, wings = birdWings;
        birdJump = birdWings = null;
        Exception releaseError = null;
        foreach ((BirdBonus bonus, string upgrade) in new[]
        {
            (jump, "ExtraJump"), (wings, "TumbleWings")
        })
        {
            if (bonus == null)
            {
                continue;
            }
            int restored = bonus.WithoutBonus;
            bool sameStats = StatsManager.instance && ReferenceEquals(
                bonus.Values, upgrade == "ExtraJump"
                    ? StatsManager.instance.playerUpgradeExtraJump
                    : StatsManager.instance.playerUpgradeTumbleWings);
            try
            {
                // A network correction is sent only when the bonus still owns the live dictionary,
                // this is the host, and the bonus was granted in the current room.
                if (sameStats && PunManager.instance &&
                    SemiFunc.IsMasterClientOrSingleplayer() &&
                    birdRoom == native.Room)
                {
                    // Sends the difference back to the unbonused level. For example, Current 3 and
                    // WithoutBonus 2 sends -1.
                    ChangeBirdUpgrade(bonus, upgrade, restored - bonus.Current);
                }
            }
            catch (Exception e)
            {
                releaseError ??= e;
            }
            finally
            {
                // Whatever happened to the network call, the local dictionary entry is reset to
                // the unbonused value if the player is still present.
                if (bonus.Values.ContainsKey(bonus.Player))
                {
                    bonus.Values[bonus.Player] = restored;
                }
            }
        }
        if (releaseError != null)
        {
            throw releaseError;
        }
    }

    /// <summary>
    /// Installs a SaveGame prefix and finalizer, plus one prefix shared by LoadGame and
    /// ResetAllStats, so temporary role bonuses are never written or carried over.
    /// </summary>
    private void InitializeRoleUpgradePersistence()
    {
        if (birdStats == null)
        {
            throw new MissingMemberException(
                "Temporary upgrade save API changed.");
        }
        roleUpgradePatches = new Harmony("Guest-Role.TemporaryUpgrades");
        roleUpgradePatches.Patch(
            original: AccessTools.Method(typeof(StatsManager), "SaveGame"),
            prefix: new HarmonyMethod(
                typeof(Plugin), nameof(BirdSavePrefix)),
            finalizer: new HarmonyMethod(
                typeof(Plugin), nameof(BirdSaveFinalizer)));
        foreach (string method in new[] { "LoadGame", "ResetAllStats" })
        {
            roleUpgradePatches.Patch(
                original: AccessTools.Method(typeof(StatsManager), method),
                prefix: new HarmonyMethod(
                    typeof(Plugin), nameof(BirdResetPrefix)));
        }
    }

    /// <summary>
    /// Checks which roles hold temporary values in this StatsManager's dictionaries. If none do,
    /// the save is left untouched.
    /// </summary>
    private static void BirdSavePrefix(
        StatsManager __instance, out BirdSaveState __state)
    {
        __state = null;
        Plugin plugin = Current;
        if (!plugin)
        {
            return;
        }
        bool bird = plugin.birdJump != null &&
            ReferenceEquals(plugin.birdJump.Values,
                __instance.playerUpgradeExtraJump);
        bool specialist = plugin.meleeSpecialistLaunch != null &&
            ReferenceEquals(plugin.meleeSpecialistLaunch.Values,
                __instance.playerUpgradeLaunch);
        bool burger = plugin.burgerBattery != null &&
            ReferenceEquals(plugin.burgerBattery.Values,
                __instance.playerUpgradeDeathHeadBattery);
        bool agent = plugin.AgentUpgradeSaveActive(__instance);
        bool negotiator = plugin.NegotiatorStaminaSaveActive(__instance);
        bool zombie = plugin.zombieBattery != null &&
            ReferenceEquals(plugin.zombieBattery.Values,
                __instance.playerUpgradeDeathHeadBattery);
        bool bomber = plugin.bomberSupplies.Names.Count > 0;
        bool brawler = plugin.BrawlerPowerSaveActive(__instance);
        bool muscle = plugin.MuscleSaveActive(__instance);
        if (!bird && !specialist && !burger && !agent && !zombie &&
            !bomber && !brawler && !muscle && !negotiator)
        {
            return;
        }
        // The copy keeps the original comparer but shares its inner dictionaries. Each role
        // therefore replaces an entry rather than editing it in place, which is why the zombie
        // case builds a new dictionary.
        var original = (SortedDictionary<string, Dictionary<string, int>>)
            birdStats.GetValue(__instance);
        var copy = new SortedDictionary<string, Dictionary<string, int>>(
            original, original.Comparer);
        if (bird)
        {
            copy["playerUpgradeExtraJump"] = plugin.birdJump.ForSave();
            if (plugin.birdWings != null)
            {
                copy["playerUpgradeTumbleWings"] =
                    plugin.birdWings.ForSave();
            }
        }
        if (burger)
        {
            copy["playerUpgradeDeathHeadBattery"] =
                plugin.burgerBattery.ForSave();
        }
        // Runs after the burger case, so the zombie correction is applied on top of any
        // burger-adjusted battery values.
        if (zombie)
        {
            var battery = new Dictionary<string, int>(
                copy["playerUpgradeDeathHeadBattery"]);
            battery[plugin.zombieBattery.Player] =
                plugin.zombieBattery.WithoutBonus;
            copy["playerUpgradeDeathHeadBattery"] = battery;
        }
        if (specialist)
        {
            copy["playerUpgradeLaunch"] =
                plugin.meleeSpecialistLaunch.ForSave();
        }
        if (agent)
        {
            plugin.AddAgentUpgradeSaveValues(__instance, copy);
        }
        if (negotiator)
        {
            copy["playerUpgradeStamina"] = plugin.negotiatorStamina.ForSave();
        }
        if (brawler)
        {
            plugin.AddBrawlerPowerSaveValues(__instance, copy);
        }
        if (muscle)
        {
            plugin.AddMuscleSaveValues(copy);
        }
        if (bomber)
        {
            plugin.bomberSupplies.FilterSave(copy);
        }
        // The swapped-in copy is what SaveGame serialises. The original is remembered so the
        // finalizer can put it back.
        __state = new BirdSaveState { Original = original, Copy = copy };
        birdStats.SetValue(__instance, copy);
    }

    /// <summary>
    /// Restores the live dictionary only if it still holds the copy, so a replacement made during
    /// SaveGame is not undone.
    /// </summary>
    private static Exception BirdSaveFinalizer(
        StatsManager __instance, BirdSaveState __state, Exception __exception)
    {
        if (__state != null &&
            ReferenceEquals(birdStats.GetValue(__instance), __state.Copy))
        {
            birdStats.SetValue(__instance, __state.Original);
        }
        return __exception;
    }

    /// <summary>
    /// Host-only cleanup before load or reset changes the stats. Some calls catch and log their
    /// errors, while the nested try/finally chain below attempts every remaining release even when
    /// an earlier one throws.
    /// </summary>
    private static void BirdResetPrefix()
    {
        Plugin plugin = Current;
        if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        plugin.StopBrawlerPower();
        plugin.SelectNegotiator(null);
        try
        {
            plugin.SelectMuscle(null);
        }
        catch (Exception e)
        {
            plugin.Logger.LogError(e);
        }
        plugin.StopAgentUpgradeSuspension(false);
        try
        {
            plugin.SelectZombie(null);
        }
        catch (Exception e)
        {
            plugin.Logger.LogError(e);
        }
        // Restore temporary bonuses before reset or load mutates the dictionaries
        try { plugin.ReleaseBird(); plugin.birdSelected = null; }
        finally
        {
            try { plugin.ReleaseMeleeSpecialist(); plugin.meleeSpecialistSelected = null; }
            finally
            {
                try { plugin.SelectBurger(null); }
                finally { try { plugin.SelectAssassin(null); } finally { plugin.SelectTrapper(null); } }
            }
        }
    }

    private void InitializeBirdFlight()
    {
        birdFlightSeconds = Config.Bind(
            "Bird", "FlightDurationSeconds", 6f,
            new ConfigDescription(
                "Flight window per takeoff. Starts on forward input while tumbling in midair; only landing refills it.",
                new AcceptableValueRange<float>(0.5f, 30f)));
        ConfigEntry<bool> flightMigration = Config.Bind(
            "Migration", "BirdFlightSixSeconds", false,
            "Migrate the previous 3.5-second flight default to 6 seconds once; preserve other custom durations.");
        // One-time migration: only an exact 3.5-second value becomes 6. The flag is set either
        // way, so a later choice of 3.5 is kept.
        if (!flightMigration.Value)
        {
            if (Mathf.Abs(birdFlightSeconds.Value - 3.5f) < 0.00001f)
            {
                birdFlightSeconds.Value = 6f;
            }
            flightMigration.Value = true;
        }

        birdFlightSpeed = Config.Bind(
            "Bird", "FlightSpeed", 4f,
            new ConfigDescription(
                "Flight speed in metres per second along the camera direction, including pitch.",
                new AcceptableValueRange<float>(1f, 15f)));
        birdFlightUpwardAngle = Config.Bind(
            "Bird", "FlightUpwardAngleDegrees", 30f,
            new ConfigDescription(
                "Aim flight this many degrees above the camera direction, capped at straight up. 0 restores exact camera-direction flight. Does not increase total speed.",
                new AcceptableValueRange<float>(0f, 30f)));
        // Flight depends on these reflected wing and tumble members, and on a bool Pink visuals
        // property.
        if (new FieldInfo[] { wingsFetched, wingsReady,
            wingsTimer, tumbleTriggered, tumbleForced }
            .Any(f => f == null))
        {
            throw new MissingMemberException(
                "Bird flight game API changed.");
        }
        if (wingsPink == null || wingsPink.PropertyType != typeof(bool))
        {
            throw new MissingMemberException(
                "PlayerAvatar.upgradeTumbleWingsVisualsPink");
        }
        // Native wing FixedUpdate gets a prefix that can skip it while the Bird flies.
        birdPatches.Patch(
            AccessTools.Method(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate"),
            new HarmonyMethod(
                typeof(Plugin), nameof(BirdWingsFixedPrefix)));
    }

    /// <summary>
    /// Returning true runs the native wing logic. This applies to clients, disabled or failed
    /// states, a stale session, or players other than the Bird.
    /// </summary>
    private static bool BirdWingsFixedPrefix(
        ItemUpgradePlayerTumbleWingsLogic __instance)
    {
        Plugin plugin = Current;
        if (!plugin || !plugin.enabled || !plugin.hostReady ||
            !plugin.modEnabled.Value || plugin.birdError != null ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            plugin.session != plugin.native.Room)
        {
            return true;
        }
        PlayerAvatar player = __instance.playerAvatar;
        if (!player || plugin.birdSelected == null ||
            plugin.native.Id(player) != plugin.birdSelected)
        {
            return true;
        }
        try
        {
            return plugin.BirdFlightFixed(__instance, player);
        }
        catch (Exception e)
        {
            plugin.birdError = e.GetBaseException().Message;
            plugin.Logger.LogError("Bird flight stopped: " + e);
            try { plugin.ReleaseBird(); } catch (Exception releaseError)
            {
                plugin.Logger.LogError(releaseError);
            }
            return true;
        }
    }

    private bool BirdFlightFixed(
        ItemUpgradePlayerTumbleWingsLogic logic, PlayerAvatar player)
    {
        // Until the wings are fetched and ready, native wing logic runs as usual.
        if (!mapReady || !native.CanUse(player) || birdJump == null ||
            !(bool)wingsFetched.GetValue(logic) ||
            !(bool)wingsReady.GetValue(logic))
        {
            StopBirdFlight();
            return true;
        }
        // A different player or a new level starts with a fresh flight state.
        if (!ReferenceEquals(birdFlightPlayer, player) ||
            !ReferenceEquals(birdFlightStage, LevelGenerator.Instance))
        {
            StopBirdFlight();
            birdFlight.Reset();
            birdFlightPlayer = player;
            birdFlightStage = LevelGenerator.Instance;
        }
        PlayerTumble tumble = birdTumble.GetValue(player) as PlayerTumble;
        PhysGrabObject physObject = tumble
            ? tumble.GetComponent<PhysGrabObject>() : null;
        if (!physObject || !physObject.rb)
        {
            StopBirdFlight();
            return true;
        }
        bool tumbling = (bool)birdTumbling.GetValue(player);
        // While tumbling, ground contact is probed within 1 unit around the tumble body, because
        // the avatar's grounded flag is used only when upright.
        bool grounded = tumbling
            ? SemiFunc.OnGroundCheck(
                tumble.transform.position, 1f, physObject)
            : (bool)birdGrounded.GetValue(player);
        Vector3 input = (Vector3)birdInput.GetValue(player);
        // Flight needs a free, non-kinematic tumble that is not being grabbed, was not forced
        // without a trigger, has no Pink wings override, and has input enabled.
        bool canFly = tumbling &&
            physObject.playerGrabbing.Count == 0 &&
            !physObject.rb.isKinematic &&
            ((bool)tumbleTriggered.GetValue(tumble) ||
             !(bool)tumbleForced.GetValue(tumble)) &&
            !(bool)wingsPink.GetValue(player) &&
            !GameDirector.instance.DisableInput;
        // Step decides from time, landing, eligibility and forward input above 0.1 whether to fly
        // now. Both outcomes return false, so native wing logic stays skipped for this player.
        if (!birdFlight.Step(Time.timeAsDouble, grounded, canFly,
            Finite(input) && input.z > 0.1f, birdFlightSeconds.Value))
        {
            StopBirdFlight();
            return false;
        }
        Transform camera = player.localCamera
            ? player.localCamera.GetOverrideTransform() : null;
        if (!camera || !Finite(camera.forward))
        {
            StopBirdFlight();
            return false;
        }
        birdFlyingLogic = logic;
        player.OverrideTumbleWings(false, 0.2f);
        // The wing timer shows the remaining fraction. For example, 3 seconds left of 6 gives 0.5.
        wingsTimer.SetValue(
            logic, (float)(birdFlight.Remaining(Time.timeAsDouble) / birdFlightSeconds.Value));
        // Zero gravity is renewed in 0.1-second windows each fixed step, so it lapses soon after
        // flight stops.
        physObject.OverrideZeroGravity(0.1f);
        physObject.rb.useGravity = false;
        tumble.DisableCustomGravity(0.1f);

        Vector3 flightDirection = camera.forward;
        float targetPitch = birdFlightUpwardAngle.Value * Mathf.Deg2Rad;
        // Tilts the camera direction toward straight up by the configured angle, capped at
        // vertical. A level camera with 30 degrees flies 30 degrees upward at the same speed.
        flightDirection = Vector3.RotateTowards(
            flightDirection.normalized, Vector3.up, targetPitch, 0f);
        Vector3 direction = flightDirection.normalized;
        // Velocity is set directly each step, replacing any momentum.
        physObject.rb.velocity = direction * birdFlightSpeed.Value;
        Quaternion target = Quaternion.LookRotation(direction, camera.up);
        // An impulse torque turns the tumble body to face the flight direction.
        Vector3 rotationForce = SemiFunc.PhysFollowRotation(
            physObject.transform, target, physObject.rb, 20f);
        physObject.rb.AddTorque(rotationForce, ForceMode.Impulse);

        return false;
    }

    /// <summary>
    /// Clearing birdFlyingLogic is all that stopping flight does here. Gravity returns when the
    /// short overrides expire.
    /// </summary>
    private void StopBirdFlight()
    {
        birdFlyingLogic = null;
    }

    // -------- Blader --------

    private void InitializeBlader()
    {
        // Binds Blader settings, checks reflected members and installs patches. Any failure
        // records bladerError and removes Blader patches, leaving other roles in place.
        try
        {
            bladerDelay = Config.Bind(
                "Blader", "FollowDelaySeconds", 0.12f,
                new ConfigDescription(
                    "Delay of the second sword (seconds).",
                    new AcceptableValueRange<float>(0.04f, 0.4f)));
            ConfigEntry<bool> delayMigration = Config.Bind(
                "Migration", "BladerDelay012Restored", false,
                "One-time restoration of the 0.2-second default to 0.12 seconds. Other custom delays are retained.");
            // One-time migration: only an exact 0.2-second delay becomes 0.12, and the flag is
            // then set for good.
            if (!delayMigration.Value)
            {
                if (Mathf.Abs(bladerDelay.Value - 0.2f) < 0.00001f)
                {
                    bladerDelay.Value = 0.12f;
                }
                delayMigration.Value = true;
            }
            bladerOffset = Config.Bind(
                "Blader", "VerticalOffsetMeters", 0.2f,
                new ConfigDescription(
                    "Second sword world-space downward offset (metres).",
                    new AcceptableValueRange<float>(0.05f, 0.6f)));
            bladerSideOffset = Config.Bind(
                "Blader", "SideOffsetMeters", 0.25f,
                new ConfigDescription(
                    "Maximum sideways offset opposite camera turning (metres); 0 disables sway.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            bladerDamage = Config.Bind(
                "Blader", "DoubleSwordEnemyDamage", 45,
                new ConfigDescription(
                    "Base enemy damage of both dedicated DoubleSword blades. Replaces SecondaryEnemyDamage; empty battery still deals 1 damage.",
                    new AcceptableValueRange<int>(1, 1000)));
            // Every listed reflected field, including ones shared with Bird, Bomber and Trapper,
            // must resolve before any patch is applied.
            if (new FieldInfo[] { bladerNewSwing, bladerHitTimer,
                bladerInventorySlot, bladerForce, bladerTorque, bladerEnemyBody,
                bladerEquipping, bladerUnequipping, bomberParking, bladerImpactDrain,
                birdTumble, birdInput, bladerSprinting, bladerIsMelee,
                bladerForceGrabPoint, bladerMeleeGrabPoint, bladerMeshHealthy,
                bladerMeshBroken, trapperInstanceName, bladerTakenNames }
                .Any(f => f == null))
            {
                throw new MissingFieldException("Blader native sword API changed.");
            }
            if (bladerEnemyHit == null || bladerResetSwing == null)
            {
                throw new MissingMethodException("Blader sword API changed.");
            }
            bladerPatches = new Harmony("Guest-Role.Blader");
            PatchBlader(typeof(PhysGrabObject), "GrabStartedRPC",
                nameof(BladerGrabPrefix));
            PatchBlader(typeof(ItemEquippable), "RPC_RequestEquip",
                nameof(BladerInventoryPrefix));
            PatchBlader(typeof(ItemEquippable), "ForceGrab",
                nameof(BladerForceGrabPrefix));
            PatchBlader(typeof(ItemMelee), "ActivateHitbox",
                nameof(BladerSwingPrefix));
            // Battery checks and melee breaking share one prefix.
            PatchBlader(typeof(ItemMelee), "BatteryCheckLogic",
                nameof(BladerBatteryCheckPrefix));
            PatchBlader(typeof(ItemMelee), "MeleeBreak",
                nameof(BladerBatteryCheckPrefix));
            PatchBlader(typeof(ItemMelee), "StateBroken",
                nameof(BladerBrokenStatePrefix));
            PatchBlader(typeof(HurtCollider), "CanHit",
                nameof(BladerCanHitPrefix));
            PatchBlader(typeof(ItemMelee), "DinkRPC", nameof(BladerDinkPrefix));
            PatchBlader(typeof(ItemAttributes), "ShowingInfo",
                nameof(BladerNamePrefix));
            PatchBlader(typeof(StatsManager), "ItemFetchName",
                nameof(BladerFetchNamePrefix));
            PatchBlader(typeof(StatsManager), "ItemRemove",
                nameof(BladerItemRemovePrefix));
            PatchBlader(typeof(RunManager), "ChangeLevel",
                nameof(BladerStageExitPrefix));
            PatchBlader(typeof(RunManager), "ResetProgress",
                nameof(BladerNewRunPrefix));
            // The battery init hook is a postfix, so it runs after native initialisation.
            bladerPatches.Patch(
                AccessTools.Method(typeof(ItemBattery), "BatteryInit"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(BladerBatteryInitPostfix)));
            // Combat setup is inside the try, so its failure also disables Blader.
            InitializeBladerCombat();
        }
        catch (Exception e)
        {
            bladerError = e.GetBaseException().Message;
            Logger.LogError("Blader unavailable; other roles retained: " + e);
            try
            {
                bladerPatches?.UnpatchSelf();
            }
            catch (Exception unpatchError)
            {
                Logger.LogError(unpatchError);
            }
        }
    }
}
