/*
 * Runs two guest roles on the shared plugin class. The battery role's selected player has some
 * Health upgrade levels hidden while assigned, charges carried stun batons by walking, and uses a
 * gun and equipment managed elsewhere in the class. The bird role's player gets bonus ExtraJump
 * and TumbleWings levels and extra horizontal air steering. Each frame the battery tick resets
 * per-session and per-level state, drops every effect when this client lacks authority, and then
 * runs equipment, health, movement and gun updates for the resolved owner. Upgrade changes are
 * mirrored to other clients by RPC and undone by the matching stop or release method.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using REPOLib.Modules;
using Photon.Pun;
using Random = UnityEngine.Random;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Per-frame battery entry point. It resets state first, then checks authority, then resolves
    /// the owner; any exception from these steps or the ticks goes to FailBattery.
    /// </summary>
    private void TickBatterySafely()
    {
        try
        {
            // A new session drops the selection and per-session caches. Nulling batteryStage makes
            // the level-change block below also run in this same frame.
            if (batteryRoom != session)
            {
                SelectBattery(null);
                sparkyProdEnergy.Clear();
                sparkyProdNames.Clear();
                batteryMovement.Reset();
                batteryRoom = session;
                batteryStage = null;
            }
            // A new LevelGenerator means a new level, so the gun, hidden health, equipment and
            // cached charge targets from the previous level are all dropped.
            if (batteryStage != LevelGenerator.Instance)
            {
                ReleaseSparkyGun();
                StopBatteryHealth();
                CleanupSparkyEquipment();
                batteryMovement.Reset();
                batteryStage = LevelGenerator.Instance;
                batteryLeaving = false;
                batteryOwner = null;
                ResetBatteryTargets();
            }
            // A client without authority must hold no battery effects, so they are cleared every
            // frame rather than once.
            if (!BatteryAuthority)
            {
                CleanupSparkyEquipment();
                ReleaseSparkyGun();
                StopBatteryHealth();
                return;
            }
            if (!GameDirector.instance) return;
            // The owner is looked up by id each frame; a null selection gives a null owner without
            // searching.
            PlayerAvatar owner = batterySelected == null ? null : SemiFunc.PlayerGetList().FirstOrDefault(p =>
                p && native.Id(p) == batterySelected);
            // A missing owner drops effects but keeps the role unless RoleOwnerDisconnected
            // reports the selected id as gone, so a briefly absent player stays assigned.
            if (!owner)
            {
                ReleaseSparkyGun();
                StopBatteryHealth();
                batteryOwner = null;
                if (RoleOwnerDisconnected(batterySelected)) SelectBattery(null);
                return;
            }
            batteryOwner = owner;
            // Equipment runs before health, movement and the gun, all with the same owner resolved
            // this frame.
            TickSparkyEquipment(owner);
            TickBatteryHealth(owner);
            TickBatteryMovement(owner);
            RefreshSparkyGun();
        }
        catch (Exception exception)
        {
            FailBattery(exception);
        }
    }

    /// <summary>
    /// Prefers the tumble object's physics center while tumbling, then the player collider's center
    /// in world space, then BatteryFallbackCenter. Any non-finite candidate falls through to the
    /// next source.
    /// </summary>
    private static Vector3 BatteryBodyCenter(PlayerAvatar owner)
    {
        var tumble = muscleAvatarTumble?.GetValue(owner) as PlayerTumble;
        if (tumble && birdTumbling != null && (bool)birdTumbling.GetValue(owner))
        {
            var phys = tumble.GetComponent<PhysGrabObject>();
            if (phys && Finite(phys.centerPoint)) return phys.centerPoint;
        }
        var collider = batteryPlayerCollider.GetValue(owner) as Collider;
        if (collider)
        {
            Vector3 point;
            switch (collider)
            {
                // Primitive colliders transform their local center, which does not depend on the
                // collider being enabled. Other types read world bounds, and only while the
                // collider is enabled and active.
                case CapsuleCollider capsule:
                    point = capsule.transform.TransformPoint(capsule.center);
                    break;
                case BoxCollider box:
                    point = box.transform.TransformPoint(box.center);
                    break;
                case SphereCollider sphere:
                    point = sphere.transform.TransformPoint(sphere.center);
                    break;
                default:
                    point = collider.enabled && collider.gameObject.activeInHierarchy
                        ? collider.bounds.center : BatteryFallbackCenter(owner);
                    break;
            }
            if (Finite(point)) return point;
        }
        return BatteryFallbackCenter(owner);
    }

    /// <summary>
    /// Uses the flat body-top transform when it exists and is finite; otherwise one unit above the
    /// avatar root.
    /// </summary>
    private static Vector3 BatteryFallbackCenter(PlayerAvatar owner)
    {
        var visuals = owner.playerAvatarVisuals;
        if (visuals && visuals.bodyTopFlatTransform && Finite(visuals.bodyTopFlatTransform.position))
            return visuals.bodyTopFlatTransform.position;
        return owner.transform.position + Vector3.up;
    }

    /// <summary>
    /// True only while a ledger exists and both the cached StatsManager and its Health dictionary
    /// are still the live instances. A replaced manager or dictionary makes the ledger stale.
    /// </summary>
    private bool BatteryHealthCurrent => batteryHealth != null && batteryHealthStats
        && ReferenceEquals(batteryHealthStats, StatsManager.instance)
        && ReferenceEquals(batteryHealth.Values, batteryHealthStats.playerUpgradeHealth);

    /// <summary>
    /// Hides Health levels on the battery owner through a ledger that is created lazily and rebuilt
    /// whenever the context changes.
    /// </summary>
    private void TickBatteryHealth(PlayerAvatar player)
    {
        bool valid = BatteryAuthority && !batteryLeaving && player
            && StatsManager.instance && PunManager.instance && RunManager.instance
            && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance)
            && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated
            && player.playerHealth && (bool)healthReady.GetValue(player.playerHealth)
            && (bool)upgradeRecipientSpawned.GetValue(player);
        // Any invalid condition, or a ledger tied to another avatar, room, stage or stats
        // dictionary, restores hidden levels first. If conditions are still valid, the code goes
        // on to rebuild.
        if (!valid || (batteryHealth != null && (!BatteryHealthCurrent || batteryHealthAvatar != player
                || batteryHealthRoom != native.Room
                || batteryHealthStage != LevelGenerator.Instance)))
        {
            StopBatteryHealth();
            if (!valid) return;
        }
        // A new avatar or level restarts a half-second delay. For example, an assignment at time
        // 10.0 creates the ledger no earlier than 10.5.
        if (batteryHealthAvatar != player || batteryHealthStage != LevelGenerator.Instance)
        {
            batteryHealthAvatar = player;
            batteryHealthStage = LevelGenerator.Instance;
            batteryHealthReadyAt = Time.timeAsDouble + 0.5d;
        }
        if (Time.timeAsDouble < batteryHealthReadyAt) return;
        // The ledger captures the StatsManager and room it was built against; BatteryHealthCurrent
        // and the room check compare later frames to these.
        if (batteryHealth == null)
        {
            batteryHealthStats = StatsManager.instance;
            batteryHealthRoom = native.Room;
            batteryHealth = new AgentUpgradeLedger(batterySelected, "Health",
                batteryHealthStats.playerUpgradeHealth);
        }
        // LevelsToHide weighs current against already-hidden levels, and any positive result is
        // removed in a single change.
        int hidden = BatteryMovementRules.LevelsToHide(batteryHealth.Current, batteryHealth.Hidden);
        if (hidden > 0) ChangeBatteryHealth(-hidden);
    }

    /// <summary>
    /// Writes the new level into the shared dictionary, lets the ledger record how many levels
    /// changed, then syncs the stat and rescales the avatar's health.
    /// </summary>
    private void ChangeBatteryHealth(int delta)
    {
        AgentUpgradeLedger ledger = batteryHealth;
        if (ledger == null || delta == 0) return;
        int value = ledger.Current;
        // Clamped at zero. For example, value 2 with delta -5 stores 0, and the ledger records
        // from the old value 2.
        int desired = Math.Max(0, value + delta);
        ledger.Values[ledger.Player] = desired;
        // Removals are negated, so served is negative when levels are hidden. Zero means nothing
        // is synced and health is untouched.
        int served = delta < 0 ? -ledger.RecordRemoved(value)
            : ledger.RecordRestored(value);
        if (served == 0) return;
        // Other clients receive the new stat value through PunManager's view. A missing view
        // throws, which reaches the caller's catch.
        if (SemiFunc.IsMultiplayer())
        {
            var view = PunManager.instance.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0)
                throw new InvalidOperationException("Battery upgrade sync view unavailable.");
            view.RPC("UpdateStatRPC", RpcTarget.Others,
                ledger.Stat, ledger.Player, ledger.Current);
        }
        if (batteryHealthAvatar && batteryHealthAvatar.playerHealth)
        {
            // Each served level moves max health by 20, floored at 1, and current health is capped
            // at the new maximum. For example, max 140 with served -2 gives 100, and health 130
            // becomes 100.
            int maximum = Math.Max(1,
                native.MaxHealth(batteryHealthAvatar) + served * 20);
            SetTankHealth(batteryHealthAvatar,
                Math.Min(native.Health(batteryHealthAvatar), maximum),
                maximum, false);
        }
    }

    /// <summary>
    /// Gives hidden levels back only when the ledger, stats, room and host role still match. The
    /// finally block always clears state, even when restoration is skipped or throws.
    /// </summary>
    private void StopBatteryHealth()
    {
        AgentUpgradeLedger ledger = batteryHealth;
        try
        {
            if (ledger != null && ledger.Hidden > 0 && BatteryHealthCurrent
                && native != null && GameManager.instance
                && SemiFunc.IsMasterClientOrSingleplayer()
                && batteryHealthRoom == native.Room && PunManager.instance)
                ChangeBatteryHealth(ledger.Hidden);
        }
        catch (Exception exception)
        {
            Logger.LogError(
                "Battery Health-upgrade restoration: " + exception);
        }
        finally
        {
            ledger?.RestoreDictionaryOnly();
            batteryHealth = null;
            batteryHealthStats = null;
            batteryHealthAvatar = null;
            // The chained assignment clears both the room and the stage references.
            batteryHealthRoom = batteryHealthStage = null;
        }
    }

    /// <summary>
    /// Reports whether the given StatsManager is the one this ledger tracks and currently has
    /// Health levels hidden from it.
    /// </summary>
    private bool BatteryHealthSaveActive(StatsManager stats)
        => BatteryHealthCurrent && ReferenceEquals(stats, batteryHealthStats)
            && batteryHealth.Hidden > 0;

    /// <summary>
    /// Gates walking charge. The open menu blocks charging only when the owner is the local player.
    /// </summary>
    private bool BatteryExerciseAllowed(PlayerAvatar owner) => BatteryAuthority && !batteryLeaving
        && Time.timeScale > 0f && owner && native.Id(owner) == batterySelected && native.CanUse(owner)
        && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance)
        && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
        && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && (bool)upgradeRecipientSpawned.GetValue(owner) && (!menuOpen || !NativeContext.IsLocal(owner));


    /// <summary>
    /// A scan time of zero forces the next BatteryCarriedChargeTargets call to rescan the
    /// inventory.
    /// </summary>
    private void ResetBatteryTargets()
    {
        batteryInventoryCache.Clear();
        batteryChargeTargets.Clear();
        batteryInventoryOwner = null;
        batteryInventoryScanAt = 0f;
    }

    /// <summary>
    /// Returns the battery only when the object is a live, spawned, chargeable item. allowFull
    /// switches from the CanCharge rule to SparkyChargeRules.Valid.
    /// </summary>
    private ItemBattery BatteryChargeable(PhysGrabObject phys, bool allowFull = false)
    {
        if (!phys || !phys.gameObject.scene.IsValid()
            || FieldValue<bool>(phys, "dead") || !FieldValue<bool>(phys, "spawned")) return null;
        var battery = phys.GetComponent<ItemBattery>();
        var attributes = phys.GetComponent<ItemAttributes>();
        // The battery's own itemAttributes field must point to the same component found on the
        // object. Mimic objects and their originals are rejected.
        if (!battery || !attributes || !ReferenceEquals(FieldValue<ItemAttributes>(battery, "itemAttributes"), attributes)
            || battery.isUnchargable
            || !(allowFull ? SparkyChargeRules.Valid(battery.batteryLife)
                : BatteryMovementRules.CanCharge(battery.batteryLife))
            || battery.batteryBars <= 0
            || MimicFor(phys.gameObject) != null
            || MimicOriginalFor(phys.gameObject) != null) return null;
        // An item held by a dedicated user is accepted only when that use is local and belongs to
        // the selected battery player.
        var toggle = phys.GetComponent<ItemToggle>();
        if (toggle && DedicatedItemUseOwner(toggle,
            out var itemOwner, out var local, out _) && (!local || itemOwner != batterySelected)) return null;
        var view = phys.GetComponent<PhotonView>();
        // In multiplayer, charging needs a networked view with an assigned id.
        if (SemiFunc.IsMultiplayer() && (!view || view.ViewID <= 0)) return null;
        return battery;
    }

    /// <summary>
    /// The grabbed object must agree with the grabber's transform and grab list. Equipped items, or
    /// items mid-equip or mid-unequip, are left to the stored path.
    /// </summary>
    private ItemBattery BatteryHeldChargeTarget(PlayerAvatar owner, bool allowFull = false)
    {
        var grabber = owner ? owner.physGrabber : null;
        if (!grabber || !grabber.grabbed) return null;
        var phys = FieldValue<PhysGrabObject>(grabber, "grabbedPhysGrabObject");
        if (!phys || !phys.gameObject.activeInHierarchy
            || !ReferenceEquals(grabber.grabbedObjectTransform, phys.transform)
            || phys.playerGrabbing == null || !phys.playerGrabbing.Contains(grabber)
            || FieldValue<bool>(phys, "dead") || !FieldValue<bool>(phys, "spawned")) return null;
        var equip = phys.GetComponent<ItemEquippable>();
        if (equip && (equip.IsEquipped()
            || (bool)bladerEquipping.GetValue(equip) || (bool)bladerUnequipping.GetValue(equip))) return null;
        return BatteryChargeable(phys, allowFull);
    }

    /// <summary>
    /// Accepts only items equipped by this owner and not changing state, whose inventory slot entry
    /// matches the owner id and the hash of the item's instance name.
    /// </summary>
    private ItemBattery BatteryStoredChargeTarget(ItemEquippable equip, PlayerAvatar owner,
        bool allowFull = false)
    {
        if (!equip || !owner || !StatsManager.instance
            || !equip.gameObject.scene.IsValid()
            || !equip.IsEquipped() || !ReferenceEquals(equip.GetOwnerPlayerAvatar(), owner)
            || (bool)bladerEquipping.GetValue(equip) || (bool)bladerUnequipping.GetValue(equip)) return null;
        var attributes = equip.GetComponent<ItemAttributes>();
        string name = attributes ? agentInventoryInstanceName.GetValue(attributes) as string : null;
        int slot = (int)bladerInventorySlot.GetValue(equip);
        var slots = BomberInventorySlots(StatsManager.instance);
        // The slot index is range-checked before the slots array is indexed.
        if (slot < 0 || slot >= slots.Length || string.IsNullOrEmpty(name)
            || !BomberSupplyRules.Matches(slots[slot], native.Id(owner), name.GetHashCode()))
            return null;
        return BatteryChargeable(equip.GetComponent<PhysGrabObject>(), allowFull);
    }

    /// <summary>
    /// Equipped items are rescanned at most every 0.25 seconds or whenever the owner changes.
    /// Resources.FindObjectsOfTypeAll also returns non-scene objects, which the scene check skips.
    /// </summary>
    private System.Collections.Generic.HashSet<ItemBattery> BatteryCarriedChargeTargets(
        PlayerAvatar owner)
    {
        if (!ReferenceEquals(batteryInventoryOwner, owner) || Time.time >= batteryInventoryScanAt)
        {
            batteryInventoryOwner = owner;
            batteryInventoryScanAt = Time.time + 0.25f;
            batteryInventoryCache.Clear();
            foreach (var equip in Resources.FindObjectsOfTypeAll<ItemEquippable>())
                if (equip && equip.gameObject.scene.IsValid() && equip.IsEquipped()
                    && ReferenceEquals(equip.GetOwnerPlayerAvatar(), owner)) batteryInventoryCache.Add(equip);
        }
        // The returned set is a shared field rebuilt on every call, so callers may prune it. Being
        // a set, it holds a battery once even when it is found both held and stored.
        batteryChargeTargets.Clear();
        ItemBattery held = BatteryHeldChargeTarget(owner);
        if (held) batteryChargeTargets.Add(held);
        foreach (var equip in batteryInventoryCache)
        {
            ItemBattery stored = BatteryStoredChargeTarget(equip, owner);
            if (stored) batteryChargeTargets.Add(stored);
        }
        return batteryChargeTargets;
    }

    /// <summary>
    /// True when the battery also carries an orb-battery or drone-battery component.
    /// </summary>
    private static bool BatteryRechargeItem(ItemBattery battery) => battery
        && (battery.GetComponent<ItemOrbBattery>() || battery.GetComponent<ItemDroneBattery>());

    /// <summary>
    /// Charges only carried stun batons. The movement tracker turns walking time into charge units,
    /// and each unit adds 2 to every target.
    /// </summary>
    private void TickBatteryMovement(PlayerAvatar owner)
    {
        if (!BatteryExerciseAllowed(owner)) return;
        var targets = BatteryCarriedChargeTargets(owner);
        targets.RemoveWhere(battery => !battery.GetComponent<ItemStunBaton>());
        if (targets.Count == 0) return;
        Vector3 input = (Vector3)birdInput.GetValue(owner);
        Vector3 velocity = (Vector3)birdVelocity.GetValue(owner);
        // Horizontal input and velocity are passed as squared magnitudes. Non-finite values count
        // as not walking.
        bool walking = Finite(input) && Finite(velocity)
            && BatteryMovementRules.Walking((bool)birdGrounded.GetValue(owner),
                (bool)birdTumbling.GetValue(owner),
                input.x * input.x + input.z * input.z,
                velocity.x * velocity.x + velocity.z * velocity.z);
        int charge = batteryMovement.Advance(Time.deltaTime, walking,
            (bool)batterySprint.GetValue(owner), true);
        if (charge == 0) return;
        foreach (var battery in targets) ChargeSparkyItem(battery, charge * 2f);
    }

    /// <summary>
    /// Mirrors the checks in TickBatteryMovement to produce a status line in Japanese or English,
    /// then defers to the tracker's own status.
    /// </summary>
    private string BatteryMovementStatus(PlayerAvatar owner, bool japanese)
    {
        if (!BatteryExerciseAllowed(owner))
            return japanese ? "現在は充電できません" : "Charging is currently unavailable";
        var targets = BatteryCarriedChargeTargets(owner);
        targets.RemoveWhere(battery => !battery.GetComponent<ItemStunBaton>());
        if (targets.Count == 0)
            return japanese ? "充電可能なスタンガンを所持してください" : "Carry a Prodzap that needs charging";
        return batteryMovement.Status(japanese);
    }

    /// <summary>
    /// Returns the flashlight's client follow transform, or null when it is missing or its position
    /// is not finite.
    /// </summary>
    private static Transform BatteryHandOrigin(PlayerAvatar owner)
    {
        var controller = owner ? owner.flashlightController : null;
        var transform = controller ? controller.FollowTransformClient : null;
        return transform && Finite(transform.position) ? transform : null;
    }

    /// <summary>
    /// Collects child colliders including inactive ones, the root player collider, and the tumble
    /// object's colliders while tumbling.
    /// </summary>
    private static void AddBatteryPlayerBounds(List<Bounds> result, PlayerAvatar player)
    {
        AddBatteryColliderBounds(result, player.GetComponentsInChildren<Collider>(true));
        if (batteryPlayerCollider.GetValue(player) is Collider root && root)
            AddBatteryColliderBounds(result, new[] { root });
        if (muscleAvatarTumble?.GetValue(player) is PlayerTumble tumble && tumble
            && birdTumbling != null && (bool)birdTumbling.GetValue(player))
            AddBatteryColliderBounds(result, tumble.GetComponentsInChildren<Collider>(true));
    }

    /// <summary>
    /// Converts each non-trigger collider into a world-space box: transformed corners for boxes, a
    /// scale-padded cube for spheres and capsules, and native bounds for other types.
    /// </summary>
    private static void AddBatteryColliderBounds(List<Bounds> result, Collider[] colliders)
    {
        foreach (var collider in colliders)
        {
            if (!collider || collider.isTrigger) continue;
            Bounds bounds;
            if (collider is BoxCollider box)
                bounds = new Bounds(box.center, box.size);
            else if (collider is SphereCollider or CapsuleCollider)
            {
                Vector3 scale = collider.transform.lossyScale;
                float maximumScale = Mathf.Max(Mathf.Abs(scale.x),
                    Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                Vector3 center;
                float radius;
                if (collider is SphereCollider sphere)
                {
                    center = sphere.center;
                    radius = sphere.radius;
                }
                else
                {
                    var capsule = (CapsuleCollider)collider;
                    center = capsule.center;
                    // Using the larger of radius and half height makes the cube cover the whole
                    // capsule. For example, radius 0.5 and height 2 at scale 1 give a 2-unit cube.
                    radius = Mathf.Max(capsule.radius, capsule.height * 0.5f);
                }
                bounds = new Bounds(collider.transform.TransformPoint(center),
                    Vector3.one * (2f * radius * maximumScale));
                BatteryPlacementRules.AddFinite(result, bounds);
                continue;
            }
            else
            {
                // Native bounds are read only from enabled, active colliders.
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                BatteryPlacementRules.AddFinite(result, collider.bounds);
                continue;
            }
            Vector3 min = bounds.min, max = bounds.max;
            var world = new Bounds(collider.transform.TransformPoint(min), Vector3.zero);
            // Bits 0, 1 and 2 of i choose max x, y and z. Corner 0 is the all-min seed, so the
            // loop adds the remaining seven.
            for (int i = 1; i < 8; i++)
                world.Encapsulate(collider.transform.TransformPoint(new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z)));
            BatteryPlacementRules.AddFinite(result, world);
        }
    }

    /// <summary>
    /// Binds the bird settings, then verifies every reflected member before patching. A failure
    /// unpatches, records birdError and disables only the bird role.
    /// </summary>
    private void InitializeBird()
    {
        birdWingsLevel = base.Config.Bind(
            "Bird", "TumbleWingsLevel", 56,
            new BepInEx.Configuration.ConfigDescription(
                "Minimum Wings level when granted. Raised as needed to keep the unmodded guest gauge from expiring before FlightDurationSeconds (56 levels for 15 seconds). Later purchases are retained.",
                new BepInEx.Configuration.AcceptableValueRange<int>(
                    1, 100))); birdAirTurn = base.Config.Bind(
            "Bird", "AirTurnDegreesPerSecond", 180f, new BepInEx.Configuration.ConfigDescription(
                "Additional horizontal air steering. Preserves vertical velocity; 0 disables. Applied to the assigned player only.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 720f)));
        try
        {
            // Any missing reflected member aborts setup before anything is patched.
            if (new[] { birdStats, birdTumble, birdGrounded, birdTumbling, birdInput,
                birdVelocity, birdFallTimer }
                    .Any(f => f == null)) throw new MissingMemberException("Bird game API changed.");
            birdPatches = new Harmony("Guest-Role.Bird"); InitializeBirdFlight();
        }
        catch (Exception exception)
        {
            birdPatches?.UnpatchSelf(); birdError = exception.GetBaseException().Message;
            Logger.LogError("Bird unavailable; other roles retained: " + exception);
        }
    }

    /// <summary>
    /// Once birdError is set the bird never ticks again. A tick failure also releases the bonuses,
    /// logging any release error separately.
    /// </summary>
    private void TickBirdSafely()
    {
        if (birdError != null) return;
        try
        {
            TickBird();
            TickBirdTumbleExit();
        }
        catch (Exception exception)
        {
            birdError = exception.GetBaseException().Message;
            Logger.LogError("Bird stopped: " + exception);
            try { ReleaseBird(); } catch (Exception release) { Logger.LogError(release); }
        }
    }

    /// <summary>
    /// Applies the bird bonuses once per stats dictionary, keeps fall damage suppressed, and
    /// throttles air control.
    /// </summary>
    private void TickBird()
    {
        // A new session releases the bonuses and drops the selection.
        if (birdRoom != session)
        { ReleaseBird(); birdSelected = null; birdRoom = session; }
        if (!hostReady || !modEnabled.Value || birdSelected == null)
        { ReleaseBird(); return; }
        // Outside the Main state only flight stops, so the granted bonuses stay in place.
        if (!StatsManager.instance || !PunManager.instance || !GameDirector.instance
            || GameDirector.instance.currentState != GameDirector.gameState.Main)
        { StopBirdFlight(); return; }
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p =>
            p && native.Id(p) == birdSelected);
        // An unready map stops flight but does not return, so bonuses can still be granted while
        // the map loads.
        if (!native.CanUse(player) || !mapReady) StopBirdFlight();
        if (!native.CanUse(player)) return;
        // Replaced upgrade dictionaries make the stored bonuses stale, so they are released here
        // and re-granted just below.
        if (birdJump != null && (!ReferenceEquals(birdJump.Values, StatsManager.instance.playerUpgradeExtraJump)
            || birdWings == null || !ReferenceEquals(birdWings.Values, StatsManager.instance.playerUpgradeTumbleWings)))
            ReleaseBird();
        if (birdJump == null)
        {
            var jumps = StatsManager.instance.playerUpgradeExtraJump;
            var wings = StatsManager.instance.playerUpgradeTumbleWings;
            // A player absent from the wings dictionary counts as level 0.
            wings.TryGetValue(birdSelected, out int wingLevel);
            birdJump = new BirdBonus(birdSelected, jumps, 1); ChangeBirdUpgrade(birdJump, "ExtraJump", 1);
            // The wings bonus is sized from the current level and the levels needed for the
            // configured flight time.
            birdWings = new BirdBonus(birdSelected, wings,
                BirdBonus.WingsBonus(wingLevel, BirdFlightGaugeRules.RequiredLevels(
                    birdFlightSeconds.Value, birdWingsLevel.Value)));
            ChangeBirdUpgrade(birdWings, "TumbleWings", birdWings.Amount);
        }
        // The fall-damage reset timer is renewed every tick with at least 0.25 seconds.
        player.FallDamageResetSet(Mathf.Max(0.25f, (float)birdFallTimer.GetValue(player)));
        // Air control runs at most every 0.1 seconds; the step below assumes this interval.
        if (Time.timeScale <= 0f || !mapReady || Time.time < birdNextTurn) return;
        birdNextTurn = Time.time + 0.1f;
        BirdAirControl(player);
    }

    /// <summary>
    /// Turns horizontal airborne velocity toward the input direction by impulses, leaving vertical
    /// velocity alone.
    /// </summary>
    private void BirdAirControl(PlayerAvatar player)
    {
        if (birdAirTurn.Value <= 0f || (bool)birdGrounded.GetValue(player)) return;
        Vector3 input = (Vector3)birdInput.GetValue(player);
        if (!Finite(input) || input.sqrMagnitude < 0.01f) return;
        if ((bool)birdTumbling.GetValue(player)) return;
        Vector3 vel = (Vector3)birdVelocity.GetValue(player), horizontal = new(vel.x, 0f, vel.z);
        // Very slow or very fast horizontal motion is not steered.
        if (!Finite(horizontal) || horizontal.magnitude < .2f || horizontal.magnitude > 12f) return;
        Vector3 forward = Vector3.ProjectOnPlane(player.localCamera
            ? player.localCamera.GetOverrideTransform().forward : player.transform.forward,
            Vector3.up).normalized;
        if (forward.sqrMagnitude < .1f) forward = player.transform.forward;
        // Builds the direction from camera-forward and its right vector, weighted by input z and
        // x.
        Vector3 direction = forward * input.z + Vector3.Cross(Vector3.up, forward) * input.x;
        if (direction.sqrMagnitude < .01f) return;
        // For example, 180 degrees per second times 0.1 gives 18 degrees, about 0.314 radians per
        // tick.
        float step = birdAirTurn.Value * Mathf.Deg2Rad * .1f;
        Vector3 next = Vector3.RotateTowards(horizontal, direction.normalized * horizontal.magnitude,
            step, 0f);
        // The correction is capped at 1.5 and flattened so the impulse never changes vertical
        // motion.
        Vector3 correction = Vector3.ClampMagnitude(next - horizontal, 1.5f);
        correction.y = 0f;
        if (correction.sqrMagnitude < .0001f) return;
        player.ForceImpulse(correction);
    }

    /// <summary>
    /// Applies the change through PunManager locally. In multiplayer it then sends the command and
    /// the resulting stat value to others through tankRpc.
    /// </summary>
    private void ChangeBirdUpgrade(BirdBonus bonus, string upgrade, int delta)
    {
        if (delta == 0) return;
        if (upgrade == "ExtraJump") PunManager.instance.UpgradePlayerExtraJump(bonus.Player, delta);
        else PunManager.instance.UpgradePlayerTumbleWings(bonus.Player, delta);
        if (!SemiFunc.IsMultiplayer()) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view) throw new InvalidOperationException("PunManager PhotonView is unavailable.");
        tankRpc.Invoke(view, new object[] { "TesterUpgradeCommandRPC", RpcTarget.Others,
            new object[] { bonus.Player, upgrade, delta } });
        tankRpc.Invoke(view, new object[] { "UpdateStatRPC", RpcTarget.Others,
            new object[] { $"playerUpgrade{upgrade}", bonus.Player, bonus.Current } });
    }

    /// <summary>
    /// Reselecting the same id keeps the current bonuses; a different id releases them first.
    /// </summary>
    private void SelectBird(string id)
    {
        if (birdSelected == id) return; ReleaseBird(); birdSelected = id;
    }

    /// <summary>
    /// Stops flight and removes both bonuses. The fields are cleared before restoring, so nothing
    /// stays tracked if it throws; the first failure is rethrown after both bonuses are processed.
    /// </summary>
    private void ReleaseBird()
    {
        StopBirdFlight(); birdFlight.Reset();
        birdFlightPlayer = null; birdFlightStage = null;
        var jump = birdJump; var wings = birdWings;
        if (jump != null) WithdrawKingForRoleUpgrade(jump.Player, "ExtraJump");
        birdJump = birdWings = null;
        Exception failure = null;
        foreach (var (bonus, upgrade) in new[] { (jump, "ExtraJump"), (wings, "TumbleWings") })
        {
            if (bonus == null)
                continue;
            int desired = bonus.WithoutBonus;
            var expected = upgrade == "ExtraJump"
                ? StatsManager.instance?.playerUpgradeExtraJump
                : StatsManager.instance?.playerUpgradeTumbleWings;
            bool current = StatsManager.instance && ReferenceEquals(bonus.Values, expected);
            try
            {
                // Only the host in the same room, with the live dictionary, sends the change that
                // removes the bonus.
                if (current && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                    && birdRoom == native.Room)
                    ChangeBirdUpgrade(bonus, upgrade, desired - bonus.Current);
            }
            catch (Exception exception) { failure ??= exception; }
            finally
            {
                // The dictionary entry is set to the pre-bonus value even when syncing was skipped
                // or failed.
                if (bonus.Values.ContainsKey(bonus.Player))
                    bonus.Values[bonus.Player] = desired;
            }
        }
        if (failure != null) throw failure;
    }
}
