/*
 * Runs a player's DemonLord role each tick: it absorbs enemy orbs through a hidden carrier item,
 * applies and later undoes strength and speed upgrades, damages enemies in a camera cone that they
 * can be seen through, blocks weapons and health packs, and releases held targets. The Tick
 * methods work on a given owner and share the plugin's demon fields: the carrier, bonus records,
 * truck cache, toggle corrections and held targets. A carrier must exist and pass its readiness
 * delay before an orb can be absorbed. Bonuses are recorded so they can be restored and left out
 * of saves. Harmony prefixes installed by the Initialize methods find the running plugin through
 * Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Extensions;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Finds the first registered item whose prefab has both an ItemValuableBox (searched including
    /// inactive children) and a PhysGrabObject, and spawns it at EaterParking as the absorption
    /// carrier; it throws before any orb is touched if no such item exists or the spawn fails.
    /// </summary>
    void CreateDemonCarrier()
    {
        // The chosen item is cached; DestroyDemonCarrier clears it, so the next creation searches
        // the registry again.
        if (!demonCarrierItem)
            demonCarrierItem = Items.AllItems.FirstOrDefault(i =>
                i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab &&
                i.prefab.Prefab.GetComponentInChildren<ItemValuableBox>(true) &&
                i.prefab.Prefab.GetComponent<PhysGrabObject>());
        if (!demonCarrierItem) throw new InvalidOperationException(
                "Native absorption carrier missing; no orb consumed.");
        // In multiplayer the carrier is a room object created with the tiny scale factor as
        // instantiation data; in singleplayer it is spawned locally and shrunk just below.
        demonCarrier = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(demonCarrierItem.prefab.ResourcePath, EaterParking,
                Quaternion.identity, 0, new object[] { .00001f, .00001f, .00001f })
            : Items.SpawnItem(demonCarrierItem, EaterParking, Quaternion.identity);
        if (!demonCarrier)
            throw new InvalidOperationException("Demon absorption carrier spawn failed.");
        if (!SemiFunc.IsMultiplayer())
            demonCarrier.transform.localScale = Vector3.one * .00001f;
        demonBox = demonCarrier.GetComponentInChildren<ItemValuableBox>(true);
        demonCarrierPhys = demonCarrier.GetComponent<PhysGrabObject>();
        demonCarrierPhys.OverrideDeactivate(2f);
        // The box's valueLimit field is written reflectively as the float form of int.MaxValue.
        SetFieldValue(demonBox, "valueLimit", (float)int.MaxValue);
        var checker = FieldValue<PhysGrabObjectComponentInsideBoxChecker>(demonBox, "boxChecker");
        if (checker) checker.enabled = false;
        // Collisions are turned off and any vehicle behaviour on the carrier is disabled, so the
        // parked carrier stays inert.
        DisableOrbCarrierCollisions(demonCarrier);
        foreach (var vehicle in demonCarrier.GetComponentsInChildren<ItemVehicle>(true))
            vehicle.enabled = false;
        // TryDemonAbsorb refuses orbs, and the diagnostic reports the carrier not ready, until
        // Time.time passes this point 0.6 s after spawning.
        demonCarrierReady = Time.time + .6f;
    }

    void PositionDemonCarrier(PlayerAvatar owner) =>
        PositionOrbAbsorptionCarrier(owner, demonCarrier, demonCarrierPhys);

    /// <summary>
    /// The menu check only applies when the owner is the local player, so a host's open menu does
    /// not block a remote DemonLord; expression 6 must also be active.
    /// </summary>
    bool DemonOrbReady(PlayerAvatar owner) => DemonCombat(owner) && native.CanUse(owner) &&
        (!menuOpen || !NativeContext.IsLocal(owner)) && native.ExpressionActive(owner, 6);

    /// <summary>
    /// Existing shaman orbs are registered and the carrier is updated before the held object is
    /// examined, so an orb held this tick can be absorbed at once.
    /// </summary>
    void TickDemonOrbs(PlayerAvatar owner)
    {
        RegisterExistingShamanOrbs();
        TickDemonCarrier(owner);
        var grabber = owner.physGrabber;
        var held = grabber && grabber.grabbed ?
            burgerHeld.GetValue(grabber) as PhysGrabObject : null;
        if (held) TryDemonAbsorb(owner, held);
    }

    /// <summary>
    /// Trigger path for absorption: any collider under the current demonOwner's avatar counts.
    /// Exceptions go to FailDemon instead of escaping into the physics callback.
    /// </summary>
    void DemonOrbTouch(Collider other, PhysGrabObject phys)
    {
        try
        {
            if (other && demonOwner && other.GetComponentInParent<PlayerAvatar>() == demonOwner)
                TryDemonAbsorb(demonOwner, phys);
        }
        catch (Exception e) { FailDemon(e); }
    }

    void TryDemonAbsorb(PlayerAvatar owner, PhysGrabObject phys)
    {
        // Absorption needs no absorption already running, a ready owner, a live object that
        // carries an EnemyValuable, and a carrier that exists, is past its delay and reports
        // spawned.
        if (demonAbsorbing || !DemonOrbReady(owner) || !phys || !phys.GetComponentInChildren<EnemyValuable>(true)
            || FieldValue<bool>(phys, "dead") || !demonCarrier || !demonBox || Time.time < demonCarrierReady ||
            !FieldValue<bool>(demonCarrierPhys, "spawned")) return;
        // The flag and deadline are passed by ref so the shared absorption routine updates this
        // role's own fields; PositionDemonCarrier and OnDemonOrbAbsorbed supply the role-specific
        // steps.
        AbsorbRoleOrb(owner, phys, demonCarrier, demonCarrierPhys, demonBox,
            ref demonAbsorbing, ref demonAbsorbUntil, PositionDemonCarrier, OnDemonOrbAbsorbed);
    }

    /// <summary>
    /// Every field is cleared before the object is destroyed, so the role is already reset if
    /// destruction fails. A network destroy is used only by the master client while in a room;
    /// otherwise the object is destroyed locally.
    /// </summary>
    void DestroyDemonCarrier()
    {
        var obj = demonCarrier;
        demonCarrier = null;
        demonBox = null;
        demonCarrierPhys = null;
        demonCarrierItem = null;
        demonCarrierReady = demonAbsorbUntil = 0;
        demonAbsorbing = false;
        if (!obj) return;
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
            PhotonNetwork.Destroy(obj);
        else UnityEngine.Object.Destroy(obj);
    }

    void TickDemonAscension(PlayerAvatar owner)
    {
        // Runs only while the stage is active, the owner can be used and both managers exist;
        // otherwise the current bonuses are left as they are.
        if (!DemonStageActive(owner) || !native.CanUse(owner) || !StatsManager.instance || !PunManager.instance) return;
        SetDemonAscensionBonus(ref demonAscensionStrength, "Strength", demonProgress.StrengthBonus);
        SetDemonAscensionBonus(ref demonAscensionSpeed, "Speed", demonProgress.SpeedBonus);
    }

    /// <summary>
    /// Brings one stat bonus to the target amount. Example: no prior bonus, amount 3, stored value
    /// 5: previous = 0 and before = 5. The game call adds 3, so if the value reads 8 afterwards the
    /// recorded amount is max(0, 0 + 8 - 5) = 3. The record holds the change actually observed, and
    /// it is rebuilt in finally even when the call throws.
    /// </summary>
    void SetDemonAscensionBonus(ref BirdBonus bonus, string kind, int amount)
    {
        var values = KingValues(StatsManager.instance, kind);
        // A record made against a different stats dictionary or for a different selected player is
        // undone first, so the bonus is never stacked onto the wrong data.
        if (bonus != null && (!ReferenceEquals(bonus.Values, values) || bonus.Player != demonSelected))
            RestoreDemonAscensionBonus(ref bonus, kind);
        // An unchanged amount returns here, so repeated ticks make no game or network calls.
        if ((bonus?.Amount ?? 0) == amount) return;
        WithdrawKingForRoleUpgrade(demonSelected, kind);
        int previous = bonus?.Amount ?? 0, before;
        var adopted = new BirdBonus(demonSelected, values, previous);
        before = adopted.Current;
        // agentUpgradeWriting is raised for the duration of the game call and restored to its
        // previous value, which keeps nested writes correct.
        bool wasWriting = agentUpgradeWriting;
        agentUpgradeWriting = true;
        // The session is recorded so a later restore only pushes a game-side change into the same
        // room.
        demonAscensionRoom = session;
        try { ApplyDemonAscensionNative(demonSelected, kind, amount - previous); }
        finally
        {
            agentUpgradeWriting = wasWriting;
            bonus = new BirdBonus(demonSelected, values,
                Math.Max(0, previous + adopted.Current - before));
        }
        SendDemonAscensionBonus(bonus, kind, amount - previous);
    }

    /// <summary>
    /// Any kind other than "Strength" is treated as sprint speed.
    /// </summary>
    static void ApplyDemonAscensionNative(string player, string kind, int delta)
    {
        if (kind == "Strength") PunManager.instance.UpgradePlayerGrabStrength(player, delta);
        else PunManager.instance.UpgradePlayerSprintSpeed(player, delta);
    }

    void SendDemonAscensionBonus(BirdBonus bonus, string kind, int delta)
    {
        // Sync is multiplayer only and skipped for a zero delta; a missing or unassigned
        // PunManager view throws.
        if (!SemiFunc.IsMultiplayer() || delta == 0) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view || view.ViewID <= 0) throw new InvalidOperationException("DemonLord upgrade sync view unavailable.");
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, kind, delta);
        // The delta command is sent first, then the absolute stored value, so other clients end at
        // the host's number.
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgrade" + kind, bonus.Player, bonus.Current);
    }

    void RestoreDemonAscension()
    {
        // finally makes sure the speed bonus is restored even if restoring strength throws.
        try { RestoreDemonAscensionBonus(ref demonAscensionStrength, "Strength"); }
        finally { RestoreDemonAscensionBonus(ref demonAscensionSpeed, "Speed"); }
    }

    /// <summary>
    /// Removes a recorded bonus. Example: WithoutBonus 5, Current 8, so delta = -3. The slot is
    /// cleared before any game call, so a failure cannot make the same bonus restore twice.
    /// </summary>
    void RestoreDemonAscensionBonus(ref BirdBonus slot, string kind)
    {
        var bonus = slot;
        if (bonus == null) return;
        WithdrawKingForRoleUpgrade(bonus.Player, kind);
        slot = null;
        int restored = bonus.WithoutBonus;
        bool wasWriting = agentUpgradeWriting;
        agentUpgradeWriting = true;
        try
        {
            // The game-side change and its sync happen only on the master client or in
            // singleplayer, against the same stats dictionary, and in the room where the bonus was
            // applied.
            if (StatsManager.instance && ReferenceEquals(bonus.Values, KingValues(StatsManager.instance, kind)) &&
                GameManager.instance && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() &&
                native != null && ReferenceEquals(demonAscensionRoom, native.Room))
            {
                int delta = restored - bonus.Current;
                ApplyDemonAscensionNative(bonus.Player, kind, delta);
                SendDemonAscensionBonus(bonus, kind, delta);
            }
        }
        finally
        {
            agentUpgradeWriting = wasWriting;
            // The stored value is set back to the base even when the game call was skipped, as
            // long as the player still has an entry.
            if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = restored;
        }
    }

    /// <summary>
    /// True when either live bonus belongs to this StatsManager's current dictionaries, so saving
    /// must substitute base values.
    /// </summary>
    bool DemonAscensionSaveActive(StatsManager stats) =>
        demonAscensionStrength != null && ReferenceEquals(demonAscensionStrength.Values, stats.playerUpgradeStrength) ||
        demonAscensionSpeed != null && ReferenceEquals(demonAscensionSpeed.Values, stats.playerUpgradeSpeed);

    /// <summary>
    /// For each live bonus, replaces that kind's dictionary in the save copy with a new one holding
    /// the base value. The dictionary the copy held before is not modified. A missing
    /// "playerUpgrade" key in the copy throws.
    /// </summary>
    void AddDemonAscensionSaveValues(SortedDictionary<string, Dictionary<string, int>> copy)
    {
        foreach (var kind in new[] { "Strength", "Speed" })
        {
            var bonus = kind == "Strength" ? demonAscensionStrength : demonAscensionSpeed;
            if (bonus == null || !StatsManager.instance ||
                !ReferenceEquals(bonus.Values, KingValues(StatsManager.instance, kind))) continue;
            string key = "playerUpgrade" + kind;
            var values = new Dictionary<string, int>(copy[key]);
            values[bonus.Player] = bonus.WithoutBonus;
            copy[key] = values;
        }
    }

    void TickDemonAura(PlayerAvatar owner)
    {
        bool enabled = DemonCombat(owner) && demonHealthInitialized && native.CanUse(owner) &&
            EnemyDirector.instance;
        // The local owner aims with the CameraNoise transform; others use their avatar's local
        // camera override transform, or nothing.
        Transform camera = owner ? NativeContext.IsLocal(owner) && CameraNoise.Instance ?
            CameraNoise.Instance.transform : owner.localCamera ? owner.localCamera.GetOverrideTransform() : null : null;
        // demonAura.Step decides from the time whether this tick strikes; a disabled or non-finite
        // camera, or a near-zero forward vector, passes false.
        enabled = enabled && camera && Finite(camera.position) && Finite(camera.forward) &&
            camera.forward.sqrMagnitude > .01f; if (!demonAura.Step(Time.timeAsDouble, enabled)) return;
        Vector3 origin = camera.position, forward = camera.forward.normalized;
        // Several parents can resolve to one Enemy; the set makes sure each enemy is struck at
        // most once per tick.
        var hit = new HashSet<Enemy>();
        // A copy of the spawned list is iterated, so changes to the list during strikes do not
        // break the loop.
        foreach (var parent in EnemyDirector.instance.enemiesSpawned.ToArray())
        {
            if (!parent || !parent.gameObject.activeInHierarchy || !(bool)agentEnemySpawned.GetValue(parent)) continue;
            var enemy = FieldValue<Enemy>(parent, "Enemy"); if (!enemy || !hit.Add(enemy) || !MagnetEnemyAlive(enemy)) continue;
            Vector3 point = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            // The cone test takes the squared distance and the forward dot product rather than an
            // angle, with the role's current aura range.
            if (!Finite(point) || !DemonAuraRules.InCone((point - origin).sqrMagnitude,
                Vector3.Dot(forward, point - origin), demonProgress.AuraRange) ||
                !DemonAuraSight(owner, origin, point, enemy)) continue;
            var health = bomberEnemyHealth.GetValue(enemy) as EnemyHealth; if (health) DemonStrike(health, owner, demonProgress.AuraDamage);
        }
    }

    /// <summary>
    /// Casts one ray from the camera to the target through vision-obstructing layers and ignores
    /// the owner's own colliders. The target is visible when nothing else is hit before the
    /// target's own first hit, within 0.001. Example: target hit at 4 and a wall at 6 means
    /// visible; a wall at 3 means blocked. If the target itself is never hit, any obstruction short
    /// of the point blocks.
    /// </summary>
    bool DemonAuraSight(PlayerAvatar owner, Vector3 origin, Vector3 point, Enemy enemy)
    {
        var offset = point - origin; float length = offset.magnitude;
        // A target at the camera position counts as visible, which also avoids dividing by a
        // near-zero length.
        if (length <= .001f) return true; float nearest = length, obstruction = float.PositiveInfinity;
        foreach (var hit in Physics.RaycastAll(origin, offset / length, length,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider; if (!collider || MagnetColliderPlayer(collider) == owner) continue;
            if (DemonAuraColliderEnemy(collider) == enemy) nearest = Mathf.Min(nearest, hit.distance);
            else obstruction = Mathf.Min(obstruction, hit.distance);
        }
        return obstruction >= nearest - .001f;
    }

    /// <summary>
    /// Maps a hit collider to its Enemy, trying the EnemyRigidbody's reflected enemy field first,
    /// then an Enemy component, then the EnemyParent's Enemy field.
    /// </summary>
    static Enemy DemonAuraColliderEnemy(Collider collider)
    {
        var body = collider.GetComponentInParent<EnemyRigidbody>();
        if (body && bladerEnemyBody.GetValue(body) is Enemy owned && owned) return owned;
        var enemy = collider.GetComponentInParent<Enemy>(); if (enemy) return enemy;
        var parent = collider.GetComponentInParent<EnemyParent>();
        return parent ? FieldValue<Enemy>(parent, "Enemy") : null;
    }

    bool DemonInTruck(PlayerAvatar owner)
    {
        // The truck result is cached per owner per frame, so repeated checks within a frame skip
        // the reads.
        if (demonTruckCheckedOwner == owner && demonTruckCheckedFrame == Time.frameCount) return demonTruckCurrent;
        demonTruckCheckedOwner = owner; demonTruckCheckedFrame = Time.frameCount;
        var check = owner ? owner.RoomVolumeCheck : null;
        demonTruckCached = check && FieldValue<bool>(check, "inTruck");
        // The raw inTruck field is kept separately from the interpreted result and its source, so
        // the diagnostic can show both.
        return demonTruckCurrent = DemonTruckPresence.Read(check, demonTruckCached, out demonTruckSource);
    }

    void TraceDemonState()
    {
        if (demonSelected == null) return;
        double now = Time.unscaledTimeAsDouble;
        // Checks run at most once per second of unscaled time, and a line is logged only when the
        // state text changes.
        if (now < demonDiagnosticNext) return;
        try
        {
            var owner = demonOwner;
            bool player = owner && native != null && native.CanUse(owner), truck = owner && DemonInTruck(owner);
            bool stage = owner && DemonStageActive(owner), menu = owner && menuOpen && NativeContext.IsLocal(owner);
            // Reasons are checked in priority order, so the first unmet condition is reported.
            string reason = !DemonAuthority ? "authority-or-error" : !owner ? "owner-not-ready" :
                !stage ? "stage-not-active" : !player ? "player-not-ready" : DemonSafe(owner) ? "safe-zone" :
                menu ? "host-menu" : "ready";
            // Lists expressions 0 to 6, which covers the index 6 that orb absorption needs.
            string expressions = owner && native != null ? string.Join(",", Enumerable.Range(0, 7).Select(i =>
                i + ":" + native.ExpressionActive(owner, i))) : "none";
            var grabber = owner ? owner.physGrabber : null;
            var held = grabber && grabber.grabbed ? burgerHeld.GetValue(grabber) as PhysGrabObject : null;
            string state = string.Format("reason={0}; authority={1}; mapReady={2}; leaving={3}; canUse={4}; healthReady={5}; truckCached={6}; truckCurrent={7}; truckSource={8}; expressions={9}; heldOrb={10}; carrier={11}; carrierReady={12}; orbs={13}; error={14}",
                reason, DemonAuthority, mapReady, demonLeaving, player, demonHealthInitialized, demonTruckCached,
                truck, demonTruckSource, expressions, held && held.GetComponentInChildren<EnemyValuable>(true),
                (bool)demonCarrier, demonCarrier && Time.time >= demonCarrierReady && demonCarrierPhys &&
                FieldValue<bool>(demonCarrierPhys, "spawned"), demonProgress.Orbs, demonError ?? "none");
            if (state != demonDiagnosticState)
            {
                Logger.LogInfo("DemonLord state: " + (owner ? native.Name(owner) : "unresolved") + "; " + state);
                demonDiagnosticState = state;
            }
            demonDiagnosticNext = now + 1;
        }
        catch (Exception e)
        {
            // After a failure the diagnostic waits ten seconds before trying again.
            demonDiagnosticNext = now + 10;
            Logger.LogWarning("DemonLord diagnostic unavailable: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// An object counts as a weapon if its item type is a weapon kind or if any component,
    /// including inactive children, is melee or has a forbidden type name.
    /// </summary>
    static bool DemonWeapon(GameObject obj)
    {
        if (!obj) return false;
        var attributes = obj.GetComponent<ItemAttributes>() ?? obj.GetComponentInParent<ItemAttributes>();
        if (attributes && attributes.item && DemonVitalRules.WeaponKind(attributes.item.itemType.ToString())) return true;
        return obj.GetComponentsInChildren<Component>(true).Any(c =>
            c && (c is ItemMelee || MuscleWeaponRules.ForbiddenComponent(c.GetType().Name)));
    }

    bool DemonUseBlocked(ItemToggle toggle, int playerId)
    {
        if (!toggle || playerId < 0) return false;
        // In multiplayer the toggling player comes from the Photon ID; in singleplayer it is the
        // local avatar.
        var owner = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(playerId) : PlayerAvatar.instance;
        return DemonStageActive(owner) && (DemonWeapon(toggle.gameObject) || toggle.GetComponent<ItemHealthPack>());
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original toggle. The blocked toggle is queued so
    /// the next equipment tick sends its real state back to other clients.
    /// </summary>
    static bool DemonToggleBefore(ItemToggle __instance, int __1)
    {
        var mod = Current;
        if (!mod || !mod.DemonUseBlocked(__instance, __1)) return true;
        mod.demonToggleCorrections.Add(__instance);
        return false;
    }

    void TickDemonEquipment(PlayerAvatar owner)
    {
        // Queued corrections are sent only in multiplayer, but the queue is cleared in every case.
        foreach (var toggle in demonToggleCorrections.ToArray())
            if (toggle && SemiFunc.IsMultiplayer())
                NativeRoleRpc.Send(toggle.gameObject, "ToggleItemRPC", RpcTarget.Others,
                    toggle.toggleState, -1);
        demonToggleCorrections.Clear();
        if (!DemonStageActive(owner) || !native.CanUse(owner) || !owner.physGrabber) return;
        var grabber = owner.physGrabber;
        var held = burgerHeld.GetValue(grabber) as PhysGrabObject;
        // A weapon already in hand is released when the stage is active.
        if (grabber.grabbed && held && DemonWeapon(held.gameObject)) ReleaseDemonWeapon(grabber, held);
    }

    void ReleaseDemonWeapon(PhysGrabber grabber, PhysGrabObject obj)
    {
        var view = obj.GetComponent<PhotonView>();
        // In multiplayer a release needs a valid view ID; singleplayer passes -1.
        if (SemiFunc.IsMultiplayer() && (!view || view.ViewID <= 0)) return;
        grabber.OverrideGrabRelease(SemiFunc.IsMultiplayer() ? view.ViewID : -1, .5f);
    }

    static bool DemonEquipBefore(ItemEquippable __instance, int __1)
    {
        var mod = Current;
        // Equipping is judged only where the role has authority and only for weapons; equipping is
        // refused while the requesting player's stage is active.
        if (!mod || !mod.DemonAuthority || !DemonWeapon(__instance.gameObject)) return true;
        var owner = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
        return !mod.DemonStageActive(owner);
    }

    static bool DemonHealthPackBefore(ItemHealthPack __instance)
    {
        var mod = Current;
        var toggle = __instance.GetComponent<ItemToggle>();
        // A health pack is stopped only while it is toggled on by a blocked player; it is switched
        // off and this Update is skipped.
        if (!mod || !toggle || !toggle.toggleState ||
            !mod.DemonUseBlocked(toggle, FieldValue<int>(toggle, "playerTogglePhotonID"))) return true;
        toggle.ToggleItem(false, -1);
        return false;
    }

    void InitializeDemonAdditions()
    {
        RequiredMethod(typeof(PunManager), "UpdateEnergyRightAway");
        RequiredField(typeof(PlayerController), "EnergyStart");
        // Prefixes use Priority.First so they run before other prefixes on the same method.
        demonPatches.Patch(RequiredMethod(typeof(PlayerController), "Awake"),
            new HarmonyMethod(typeof(Plugin), "DemonControllerAwakeBefore") { priority = Priority.First });
        RequiredField(typeof(RoomVolumeCheck), "inTruck");
        RequiredField(typeof(ItemToggle), "playerTogglePhotonID");
        // Both the local ToggleItem and the networked ToggleItemRPC are patched, so blocking
        // covers both paths.
        foreach (var name in new[] { "ToggleItem", "ToggleItemRPC" })
            demonPatches.Patch(RequiredMethod(typeof(ItemToggle), name),
                new HarmonyMethod(typeof(Plugin), "DemonToggleBefore") { priority = Priority.First });
        demonPatches.Patch(RequiredMethod(typeof(ItemEquippable), "RPC_RequestEquip"),
            new HarmonyMethod(typeof(Plugin), "DemonEquipBefore") { priority = Priority.First });
        demonPatches.Patch(RequiredMethod(typeof(ItemHealthPack), "Update"),
            new HarmonyMethod(typeof(Plugin), "DemonHealthPackBefore") { priority = Priority.First });
    }

    void InitializeDemonHold()
    {
        // Holding adds a postfix after enemy rigidbody physics and a prefix and postfix around the
        // stunned state's Update.
        demonPatches.Patch(RequiredMethod(typeof(EnemyRigidbody), "FixedUpdate"), postfix:
            new HarmonyMethod(typeof(Plugin), "DemonEnemyPhysicsAfter"));
        demonPatches.Patch(RequiredMethod(typeof(EnemyStateStunned), "Update"),
            new HarmonyMethod(typeof(Plugin), "DemonStunBefore"),
            new HarmonyMethod(typeof(Plugin), "DemonStunAfter"));
    }

    /// <summary>
    /// Releasing a controlled enemy leaves it stunned for at least four more seconds: the recorded
    /// stun end only moves later, never earlier. An active stun timer is raised to at least 4;
    /// without a stunned state the enemy is frozen for 4 s.
    /// </summary>
    void ReleaseDemonHoldTarget(Plugin.DemonHoldTarget held)
    {
        if (!DemonAuthority || !held.Enemy || !held.Controlled) return;
        demonHoldStuns[held.Enemy] = Math.Max(demonHoldStuns.TryGetValue(held.Enemy, out double old) ? old : 0,
            Time.timeAsDouble + 4);
        if (muscleElsaStun.GetValue(held.Enemy) is EnemyStateStunned stunned && stunned)
        {
            muscleDuckStunTimer.SetValue(stunned,
                Mathf.Max(4f, (float)muscleDuckStunTimer.GetValue(stunned)));
        }
        else held.Enemy.Freeze(4f);
    }

    /// <summary>
    /// Every target is released before the list and hold state are reset, so none stay controlled.
    /// </summary>
    void ReleaseDemonHold()
    {
        foreach (var held in demonHeldTargets) ReleaseDemonHoldTarget(held);
        demonHeldTargets.Clear();
        demonHoldTrail.Reset();
        demonHoldMode = Plugin.DemonHoldMode.Unselected;
        demonHoldCostAt = 0;
        demonHoldSpeechActive = false;
    }

    bool DemonHasHeldObject(PhysGrabObject phys) =>
        phys && demonHeldTargets.Any(h => h.Phys == phys);

    /// <summary>
    /// A valuable here is a ValuableObject with no ItemEquippable or ItemAttributes, so equippable
    /// or shop items are excluded.
    /// </summary>
    bool DemonHoldValuable(PhysGrabObject phys) =>
        phys && phys.GetComponent<ValuableObject>() &&
        !phys.GetComponent<ItemEquippable>() && !phys.GetComponent<ItemAttributes>();

    /// <summary>
    /// Player targets only need to stay usable; enemies must be alive. Objects need an active
    /// rigidbody and must not be internal; a non-enemy object must also be a non-kinematic
    /// valuable.
    /// </summary>
    bool DemonHeldTargetValid(Plugin.DemonHoldTarget held)
    {
        if (held.Player) return native.CanUse(held.Player);
        if (held.Enemy && !MagnetEnemyAlive(held.Enemy)) return false;
        return held.Phys && held.Phys.rb && held.Phys.gameObject.activeInHierarchy &&
            !DemonInternalObject(held.Phys) && (held.Enemy ||
                (DemonHoldValuable(held.Phys) && !held.Phys.rb.isKinematic));
    }
}
