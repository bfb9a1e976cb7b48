/*
 * Adds three role features to the plugin: an Engineer that suppresses harmful effects, an Assassin
 * that is given a blade, and a Mechanic that repairs held valuables. Each feature has its own
 * error field, and these isolated failures each leave the Medic working. Engineer hooks are
 * Harmony prefixes that all pass through RunEngineer, which disables the feature after its first
 * exception. The Assassin runs on TickGunKataSafely, which resets on room or level changes, spawns
 * the stock sword at a parking spot, waits until it is ready, and then presents it. The Mechanic
 * runs on TickMechanic, which builds a hold on a valuable through repairRules and applies the
 * repair once enough power has built up.
 */
using BepInEx;
using BepInEx.Configuration;
using GuestMedic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// If any patch fails, every hook this Harmony instance already applied is removed and the
    /// error is recorded. Partial patching therefore never leaves some Engineer hooks live.
    /// </summary>
    void InitializeEngineer()
    {
        try {
            // The bridge delegate treats a player as a bridge engineer only when roleBridge
            // exists, so it returns false if InitializeRepair did not create it.
            engineer = new NativeEngineer(() => EngineerActive, IsEngineer, p => roleBridge != null && roleBridge.NativeEngineer(p));
            engineerPatches = new Harmony("Guest-Role.Engineer");
            var suppress = new HarmonyMethod(typeof(Plugin), nameof(EngineerEffectPrefix));
            foreach (var method in NativeEngineer.EffectMethods())
                engineerPatches.Patch(method, prefix: suppress);
            // Catalog entries are resolved by type name inside the game assembly, and an entry
            // whose type or method does not resolve is skipped instead of aborting the setup.
            foreach (var state in EngineerCatalog.HarmfulStates) {
                var method = AccessTools.Method(typeof(Trap).Assembly.GetType(state.Type), state.Method);
                if (method != null) engineerPatches.Patch(method, prefix: new(typeof(Plugin), nameof(EngineerStatePrefix)));
            }
            engineerPatches.Patch(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt)), prefix: new(typeof(Plugin), nameof(EngineerHurtPlayerPrefix)));
            engineerPatches.Patch(AccessTools.Method(typeof(HurtCollider), "PhysObjectHurt"), prefix: new(typeof(Plugin), nameof(EngineerHurtObjectPrefix)));
            InitializeEngineerValuableProtection();
            // Priority Last together with the RoleShuffle ordering makes this prefix run after
            // that mod's prefix. Returning false here skips GrabStartedRPC itself.
            engineerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStartedRPC)), prefix: new HarmonyMethod(typeof(Plugin), nameof(EngineerGrabStartPrefix)) { priority = Priority.Last, after = new[] { "REPOJP.RoleShuffle" } });
            engineerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEndedRPC)), prefix: new(typeof(Plugin), nameof(EngineerGrabEndPrefix)));
            engineerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded)), prefix: new(typeof(Plugin), nameof(EngineerSoloGrabEndPrefix)));
        } catch (Exception err) {
            // With engineer null, RunEngineer returns false, so every prefix below lets the
            // original method run.
            engineerPatches?.UnpatchSelf();
            engineer = null;
            engineerError = err.GetBaseException().Message;
            Logger.LogError("Engineer addition unavailable; existing Medic and repair remain active: " + err);
        }
    }
    /// <summary>
    /// Returns true, which runs the original, when there is no plugin or RunEngineer fails; only a
    /// successful Suppress that returns true skips the effect.
    /// </summary>
    static bool EngineerEffectPrefix(Component __instance) => !Current || !Current.RunEngineer(e => e.Suppress(__instance));
    /// <summary>
    /// __0 is the state argument, converted to an int. A state that is not harmful always runs, and
    /// a harmful one falls through to the same suppression check as the effect methods.
    /// </summary>
    static bool EngineerStatePrefix(Component __instance, object __0, MethodBase __originalMethod) =>
        !EngineerCatalog.IsHarmfulState(__originalMethod.DeclaringType.Name, __originalMethod.Name, Convert.ToInt32(__0))
        || EngineerEffectPrefix(__instance);
    static bool EngineerHurtPlayerPrefix(HurtCollider __instance) => !Current || !Current.RunEngineer(e => e.ProtectsHeldValuable(__instance));
    /// <summary>
    /// PhysObjectHurt returns a bool, so when the hurt is blocked, __result is forced to false to
    /// report that nothing was hurt.
    /// </summary>
    static bool EngineerHurtObjectPrefix(HurtCollider __instance, ref bool __result)
    {
        if (EngineerHurtPlayerPrefix(__instance)) return true;
        __result = false;
        return false;
    }
    static bool EngineerGrabStartPrefix(PhysGrabObject __instance, int playerPhotonID, PhotonMessageInfo _info) =>
        !Current || !Current.RunEngineer(e => e.Register(__instance, playerPhotonID, _info));
    /// <summary>
    /// Returns void, so the original GrabEndedRPC always runs; the lambda returns true only to fit
    /// RunEngineer's Func signature.
    /// </summary>
    static void EngineerGrabEndPrefix(PhysGrabObject __instance, int playerPhotonID, PhotonMessageInfo _info)
    {
        if (Current) Current.RunEngineer(e => { e.Release(__instance, playerPhotonID, _info); return true; });
    }
    /// <summary>
    /// Runs only in single-player; in multiplayer, releases are recorded only by the GrabEndedRPC
    /// prefix.
    /// </summary>
    static void EngineerSoloGrabEndPrefix(PhysGrabObject __instance, PhysGrabber __0)
    {
        if (Current && !SemiFunc.IsMultiplayer()) Current.RunEngineer(e => { e.RecordProtectionRelease(__instance, __0); return true; });
    }
    /// <summary>
    /// Once engineerError is set, every later call returns false at the first check. Nothing in
    /// this code clears it, so a single exception disables Engineer behaviour until the plugin is
    /// reloaded. RestoreAll is attempted so that effects suppressed so far are undone, and any
    /// error during that cleanup is logged and not rethrown.
    /// </summary>
    bool RunEngineer(Func<NativeEngineer, bool> action)
    {
        if (engineer == null || engineerError != null) return false;
        try { return action(engineer); }
        catch (Exception err) {
            engineerError = err.GetBaseException().Message;
            Logger.LogError("Engineer addition stopped; Medic and repair retained: " + err);
            try { engineer.RestoreAll(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
            return false;
        }
    }
    /// <summary>
    /// The break-force field must exist and be a float, otherwise this throws and
    /// InitializeEngineer unpatches everything. The prefix runs Last after Magnet, and the
    /// finalizer runs First before Magnet's, so this pair nests inside Magnet's hooks on
    /// OnCollisionStay.
    /// </summary>
    void InitializeEngineerValuableProtection()
    {
        if (engineerBreakForce == null || engineerBreakForce.FieldType != typeof(float))
            throw new MissingFieldException("Engineer native valuable fragility API changed.");
        engineerPatches.Patch(
            AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
            prefix: new(typeof(EngineerValuableCollisionHooks), nameof(EngineerValuableCollisionHooks.Prefix))
            { priority = Priority.Last, after = new[] { "Guest-Role.Magnet" } },
            finalizer: new(typeof(EngineerValuableCollisionHooks), nameof(EngineerValuableCollisionHooks.Finalizer))
            { priority = Priority.First, before = new[] { "Guest-Role.Magnet" } });
    }
    /// <summary>
    /// The voice is read by reflection and may be null. forcedRoleSpeech receives it along with a
    /// callback that sends the chat message, and the TTSVoice hook below reports when that voice
    /// starts speaking.
    /// </summary>
    internal static void SendRoleSpeech(PlayerAvatar player, string message, string locale = "")
    {
        var voice = roleVoiceChat.GetValue(player) as PlayerVoiceChat;
        forcedRoleSpeech.Send(voice ? voice.ttsVoice : null, () => player.ChatMessageSend(message, locale));
    }
    static void RoleSpeechStarted(TTSVoice __instance) => forcedRoleSpeech.Started(__instance);
    /// <summary>
    /// Assassin logic runs only on the host or in single-player, with the mod enabled, no recorded
    /// Assassin error, and the native room matching the current session.
    /// </summary>
    bool GunKataAuthority => enabled && hostReady && modEnabled.Value && native != null && gunKataError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
    bool IsGunKata(PlayerAvatar player) => GunKataAuthority && player && gunKataSelected != null && native.Id(player) == gunKataSelected;
    /// <summary>
    /// GunKataPatch throws when a method is missing, so one absent hook cancels the whole set.
    /// FailGunKata then sets gunKataError, which makes GunKataAuthority false.
    /// </summary>
    void InitializeGunKata()
    {
        try {
            gunKataPatches = new("Guest-Role.GunKata");
            InitializeAssassinBladeCombat();
            InitializeAssassinMuseum();
            GunKataPatch(typeof(ItemMelee), "GrabVerticalPositionOverride", nameof(AssassinBladeGripPrefix));
            gunKataPatches.Patch(
                AccessTools.Method(typeof(PhysGrabObject), "PhysicsGrabbingManipulation"),
                transpiler: new(typeof(Plugin), nameof(AssassinBladePullPointTranspiler)));
            gunKataPatches.Patch(
                AccessTools.Method(typeof(ItemMelee), "FixedUpdate"),
                postfix: new(typeof(Plugin), nameof(AssassinFollowFixedPostfix)));
            GunKataPatch(typeof(ItemEquippable), "RPC_RequestEquip", nameof(GunKataEquipPrefix));
            GunKataPatch(typeof(ItemEquippable), "ForceGrab", nameof(GunKataForceGrabPrefix));
            GunKataPatch(typeof(StatsManager), "ItemFetchName", nameof(GunKataFetchNamePrefix));
            GunKataPatch(typeof(StatsManager), "ItemRemove", nameof(GunKataRemovePrefix));
            // Level change, scene switch and scene restart share the exit prefix, while progress
            // reset, loading a save and stat reset share the new-run prefix.
            GunKataPatch(typeof(RunManager), "ChangeLevel", nameof(GunKataExitPrefix));
            GunKataPatch(typeof(SemiFunc), "OnSceneSwitch", nameof(GunKataExitPrefix));
            GunKataPatch(typeof(RunManager), "ResetProgress", nameof(GunKataNewRunPrefix));
            GunKataPatch(typeof(StatsManager), "LoadGame", nameof(GunKataNewRunPrefix));
            GunKataPatch(typeof(StatsManager), "ResetAllStats", nameof(GunKataNewRunPrefix));
            gunKataPatches.Patch(
                AccessTools.Method(typeof(ItemBattery), "BatteryInit"),
                postfix: new(typeof(Plugin), nameof(GunKataBatteryInitPostfix)));
            GunKataPatch(typeof(RunManager), "RestartScene", nameof(GunKataExitPrefix));
        } catch (Exception error) { gunKataPatches?.UnpatchSelf(); FailGunKata(error); }
    }
    /// <summary>
    /// Melee is assigned only on the sword path of ReadyGunKataItem, so this follows only a readied
    /// Assassin blade. An exception here stops the whole Assassin feature.
    /// </summary>
    static void AssassinFollowFixedPostfix(ItemMelee __instance)
    {
        var plugin = Current;
        if (!plugin || plugin.gunKataGun?.Melee != __instance || !plugin.assassinBladeFollowing) return;
        try { plugin.TickAssassinBladeFollow(); } catch (Exception error) { plugin.FailGunKata(error); }
    }
    void GunKataPatch(Type type, string method, string prefix)
    {
        var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
        gunKataPatches.Patch(original, prefix: new(typeof(Plugin), prefix));
    }
    /// <summary>
    /// Choosing the same player again is a no-op. Otherwise the previous owner's items are
    /// destroyed and the spawn retry and transport state start fresh.
    /// </summary>
    void SelectGunKata(string id)
    {
        if (gunKataSelected == id) return;
        CleanupGunKata(); ResetGunKataCombo();
        gunKataSelected = id; gunKataRetryAt = 0; gunKataTransportSlot = -1;
        gunKataTransportOwner = null;
    }
    /// <summary>
    /// Only the first error's message is kept and logged, but cleanup runs on every call.
    /// </summary>
    void FailGunKata(Exception e)
    {
        if (gunKataError == null) { gunKataError = e.GetBaseException().Message; Logger.LogError("Assassin stopped: " + e); }
        CleanupGunKata();
    }
    /// <summary>
    /// The order matters. A room change also forgets remembered battery energy and names, while a
    /// level change keeps them but clears the leaving flag and the retry timer. Energy is
    /// remembered before any cleanup can destroy the gun.
    /// </summary>
    void TickGunKataSafely()
    {
        try {
            if (gunKataRoom != session) {
                CleanupGunKata(); gunKataEnergy.Clear(); gunKataNames.Clear(); ResetGunKataCombo(); gunKataRoom = session;
                gunKataStage = null; gunKataTransportSlot = -1; gunKataTransportOwner = null;
            }
            if (gunKataStage != LevelGenerator.Instance) {
                CleanupGunKata(); ResetGunKataCombo(); gunKataStage = LevelGenerator.Instance;
                gunKataLeaving = false; gunKataRetryAt = 0;
            }
            RememberGunKataEnergy();
            if (!GunKataAuthority || gunKataSelected == null) { CleanupGunKata(); return; }
            if (!GameDirector.instance) return;
            var owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == gunKataSelected);
            // A missing owner always loses its items, but the selection is cleared only when
            // RoleOwnerDisconnected confirms the owner has left.
            if (!owner) {
                CleanupGunKata(); ResetGunKataCombo();
                if (RoleOwnerDisconnected(gunKataSelected)) SelectGunKata(null);
                return;
            }
            if (gunKataOwner && gunKataOwner != owner) CleanupGunKata();
            gunKataOwner = owner;
            // Unlike the branches above, these pause conditions return without cleanup, so the
            // items survive loading and pauses.
            if (gunKataLeaving || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !RunManager.instance || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) || Time.timeScale <= 0) return;
            TickAssassinHealth(owner);
            TickAssassinClimb(owner);
            TickAssassinThrow();
            TickAssassinBladeExpiry();
            // A player who cannot currently use the role keeps the blade, but recall, vision rules
            // and combo are reset and presentation is resynced.
            if (!native.CanUse(owner))
            { ResetSnakeRecall(); snakeVisionRules.Reset(); ResetGunKataCombo(); SyncGunKataSwordPresentation(); return; }
            ObserveSnakeRecall(owner);
            if (gunKataGun == null || !gunKataGun.Object) {
                if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
                // Spawning is limited to level, lobby or shop, and is rate-limited: a spawn at
                // t=10 sets gunKataRetryAt to 12, and it also needs snakeRecall.Take to succeed.
                if (Time.timeAsDouble < gunKataRetryAt || !snakeRecall.Take(true, false, Time.timeAsDouble)) return;
                RememberGunKataEnergy();
                DestroyGunKataItem(ref gunKataGun, "Assassin"); gunKataOwner = owner;
                gunKataRetryAt = Time.timeAsDouble + 2;
                LoadGunKataPrefabs(); gunKataGun = SpawnGunKataItem(gunKataSwordPrefab, true);
            }
            // Returns here on each tick until ReadyGunKataItem accepts the item; presentation
            // happens once, guarded by the Presented flag.
            if (!ReadyGunKataItem(gunKataGun, true)) return;
            if (!gunKataGun.Presented) { gunKataGun.Presented = true; PresentAssassinBlade(); }
            TickAssassinThrow();
            TickSnakeRecall();
            SyncGunKataSwordPresentation();
        } catch (Exception e) { FailGunKata(e); }
    }
    /// <summary>
    /// Equipping and unequipping states are read by reflection; an item in either state, or already
    /// equipped, is not considered to be in the world.
    /// </summary>
    bool GunKataWorldReady() => GunKataAuthority && !gunKataLeaving && gunKataOwner &&
        gunKataGun != null && gunKataGun.Object && gunKataGun.Ready && gunKataGun.Presented &&
        gunKataGun.Equip && !gunKataGun.Equip.IsEquipped() &&
        !(bool)bladerEquipping.GetValue(gunKataGun.Equip) &&
        !(bool)bladerUnequipping.GetValue(gunKataGun.Equip);
    bool GunKataVisible() => gunKataPresentation.Visible(GunKataWorldReady(), Time.frameCount);
    /// <summary>
    /// Works on gunKataSword, separate from gunKataGun. While hidden, colliders are disabled and
    /// the physics object is deactivated for 0.2 seconds on every tick. On becoming visible, the
    /// pose history is cleared and the sword is teleported to the current pose so it does not move
    /// from a stale position.
    /// </summary>
    void SyncGunKataSwordPresentation()
    {
        var sword = gunKataSword;
        if (sword == null || !sword.Object || !sword.Ready) return;
        if (!GunKataHeld()) gunKataRange.Reset();
        if (!GunKataVisible()) {
            if (sword.Presented) {
                sword.Presented = false; gunKataHasLast = false;
                gunKataPoseHistory.Clear(); gunKataContacts.Reset();
            }
            foreach (var c in sword.Colliders) if (c) c.enabled = false;
            sword.Phys.OverrideDeactivate(.2f); return;
        }
        if (!sword.Presented) {
            sword.Phys.OverrideDeactivateReset(); gunKataPoseHistory.Clear(); gunKataHasLast = false;
            var pose = CurrentGunKataPose(); sword.Phys.Teleport(pose.Position, pose.Rotation);
            sword.Presented = true;
        }
        ConfigureGunKataSword();
    }
    /// <summary>
    /// The prefab is cached after the first lookup by name. If it is not found, this throws rather
    /// than spawning any other item.
    /// </summary>
    void LoadGunKataPrefabs()
    {
        if (!gunKataSwordPrefab) gunKataSwordPrefab = Items.AllItems.FirstOrDefault(i => i && (object)i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.name == "Item Melee Sword");
        if (!gunKataSwordPrefab) throw new InvalidOperationException("Stock Item Melee Sword prefab not found; no substitute spawned.");
    }
    /// <summary>
    /// Items spawn at the parking position read from AssetManager by reflection. The sword passes
    /// three 0.4 values as spawn data, and in single-player the 0.4 scale is also set directly on
    /// the transform. An item spawned at frame 100 has ReadyFrame 102.
    /// </summary>
    KataItem SpawnGunKataItem(Item prefab, bool sword)
    {
        var park = (Vector3)bomberParking.GetValue(AssetManager.instance);
        var target = NetworkPrefabs.SpawnNetworkPrefab(prefab.prefab, park, Quaternion.identity, 0, sword ? new object[] { .4f, .4f, .4f } : null);
        if (!target) throw new InvalidOperationException("Assassin native spawn failed.");
        if (sword && !SemiFunc.IsMultiplayer()) target.transform.localScale = Vector3.one * .4f;
        var item = new KataItem { Object=target, Phys=target.GetComponent<PhysGrabObject>(), Equip=target.GetComponent<ItemEquippable>(), Battery=target.GetComponent<ItemBattery>(), Owner=gunKataSelected, ReadyAt=Time.timeAsDouble, ReadyFrame=Time.frameCount+2 };
        if (!item.Phys || !item.Equip || !item.Battery) throw new MissingComponentException("Assassin native item components missing.");
        return item;
    }
    /// <summary>
    /// Readiness needs the time and frame delay to pass and Name to have been set elsewhere. The
    /// sword path records the hurt collider's enemyDamage as the base damage, switches to
    /// continuous dynamic collision, and attaches a contact relay bound to the impact detector.
    /// Both paths restore the remembered battery.
    /// </summary>
    bool ReadyGunKataItem(KataItem item, bool sword)
    {
        if (item.Ready) return true;
        if (Time.timeAsDouble < item.ReadyAt || Time.frameCount < item.ReadyFrame || item.Name == null) return false;
        item.Ready = true;
        if (!sword) { item.Muzzle = AccessTools.Field(typeof(ItemGun), "gunMuzzle").GetValue(item.Object.GetComponent<ItemGun>()) as Transform; if (!item.Muzzle) throw new MissingComponentException("Snake gun muzzle missing."); RestoreGunKataEnergy(item); return true; }
        item.Melee = item.Object.GetComponent<ItemMelee>();
        item.Hit = item.Object.GetComponentInChildren<HurtCollider>(true);
        if (!item.Melee || !item.Hit) throw new MissingComponentException("Assassin sword damage profile missing.");
        assassinBladeBaseDamage = item.Hit.enemyDamage;
        item.Phys.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        item.Object.AddComponent<AssassinBladeContactRelay>().Impact =
            item.Object.GetComponent<PhysGrabObjectImpactDetector>();
        RestoreGunKataEnergy(item); return true;
    }
    /// <summary>
    /// Beyond the world checks, this requires the owner's grabber to be actively grabbing this
    /// exact object.
    /// </summary>
    bool GunKataHeld() => GunKataAuthority && !gunKataLeaving && gunKataOwner && native.CanUse(gunKataOwner) && gunKataGun != null && gunKataGun.Ready &&
        gunKataGun.Object && gunKataGun.Equip && !gunKataGun.Equip.IsEquipped() &&
        !(bool)bladerEquipping.GetValue(gunKataGun.Equip) && !(bool)bladerUnequipping.GetValue(gunKataGun.Equip) &&
        gunKataOwner.physGrabber && gunKataOwner.physGrabber.grabbed && gunKataGun.Phys.playerGrabbing.Contains(gunKataOwner.physGrabber);
    /// <summary>
    /// Runs on every visible tick. It keeps the sword kinematic and gravity-free, enables only
    /// colliders listed in Bodies, and makes each body ignore every collider in Ignored.
    /// </summary>
    void ConfigureGunKataSword()
    {
        var sword = gunKataSword;
        sword.Phys.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        sword.Phys.rb.isKinematic = true; sword.Phys.rb.useGravity = false;
        sword.Phys.rb.detectCollisions = true; sword.Phys.rb.interpolation = RigidbodyInterpolation.None;
        foreach (var c in sword.Colliders) if (c) c.enabled = sword.Bodies.Contains(c);
        foreach (var body in sword.Bodies) foreach (var ignored in sword.Ignored) if (body && ignored && body != ignored) Physics.IgnoreCollision(body, ignored, true);
    }
    /// <summary>
    /// Maps a component to the gun or sword record by comparing GameObjects, and returns null for
    /// anything else or a destroyed component.
    /// </summary>
    KataItem GunKataItem(Component c) => !c ? null : c.gameObject == gunKataGun?.Object ? gunKataGun : c.gameObject == gunKataSword?.Object ? gunKataSword : null;
    /// <summary>
    /// Energy is keyed by the item's Owner id, so a respawned item for the same player gets its
    /// charge back.
    /// </summary>
    void RememberGunKataEnergy()
    {
        if (gunKataGun?.Ready == true && gunKataGun.Battery) gunKataEnergy.Remember(gunKataGun.Owner, gunKataGun.Battery.batteryLife);
    }
    void RestoreGunKataEnergy(KataItem item)
    {
        if (item.Battery && gunKataEnergy.TryGet(item.Owner, out var energy)) SetGunKataBattery(item.Battery, energy);
    }
    /// <summary>
    /// Stored life is clamped to 0–100, and bars are computed from the raw energy. With 5 bars,
    /// energy 45 gives 45/20=2.25, which becomes 2 bars; energy 5 gives 0.25, which rounds to 0 and
    /// is raised to 1; energy 0 gives 0 bars.
    /// </summary>
    static void SetGunKataBattery(ItemBattery battery, float energy)
    {
        battery.batteryLife = Mathf.Clamp(energy, 0, 100);
        var bars = energy > 0 ? Mathf.Clamp(Mathf.RoundToInt(energy / (100 / (float)battery.batteryBars)), 1, battery.batteryBars) : 0;
        medicEquipmentBatterySync.Invoke(battery, new object[] { bars, false, false });
    }
    /// <summary>
    /// Wraps the BatteryInit coroutine only for the gun. The extra null check is needed because
    /// GunKataItem returns null for unrelated batteries, which would otherwise equal a null
    /// gunKataGun.
    /// </summary>
    static void GunKataBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result)
    {
        if (Current && Current.GunKataItem(__instance) == Current.gunKataGun && Current.gunKataGun != null)
            __result = FinishGunKataBattery(__instance, __result);
    }
    /// <summary>
    /// Also destroys the separate damage-source object and resets the contact, hit, energy,
    /// presentation and range trackers tied to the sword.
    /// </summary>
    void DestroyGunKataSword()
    {
        DestroyGunKataItem(ref gunKataSword, "Assassin");
        if (gunKataDamageSource) UnityEngine.Object.Destroy(gunKataDamageSource.gameObject);
        gunKataDamageSource = null; gunKataContacts.Reset(); gunKataSwordHits.Reset(); gunKataSwordEnergy.Reset();
        gunKataHasLast = false; gunKataPoseHistory.Clear(); gunKataPresentation.Reset(); gunKataRange.Reset();
    }
    /// <summary>
    /// Energy is remembered before the gun is destroyed so its charge survives a respawn.
    /// </summary>
    void CleanupGunKata()
    {
        StopAssassinHealth(); StopAssassinClimb(); ResetAssassinBladeState(); ResetSnakeRecall(); snakeVisionRules.Reset();
        RememberGunKataEnergy();
        DestroyGunKataSword(); DestroyGunKataItem(ref gunKataGun, "Assassin"); gunKataOwner = null;
    }

    internal RoleShuffleBridge RepairBridge => roleBridge;

    /// <summary>
    /// If either constructor throws, repairError is set and roleBridge may stay null; TickMechanic
    /// checks repairError before it uses the bridge.
    /// </summary>
    private void InitializeRepair()
    {
        try { repair = new NativeRepair(); roleBridge = new RoleShuffleBridge(); }
        catch (Exception e)
        {
            repairError = e.GetBaseException().Message;
            Logger.LogError("Mechanic grant disabled; Medic remains available: " + e);
        }
    }

    /// <summary>
    /// Nothing in this code clears repairError, so after one exception the Mechanic stays off. The
    /// hold is reset so a partial charge cannot carry into any later state.
    /// </summary>
    private void TickMechanicSafely()
    {
        try { TickMechanic(); }
        catch (Exception e)
        {
            repairError = e.GetBaseException().Message;
            repairRules.ResetHold();
            SetNotice("Mechanic stopped after an error; Medic is still available. See LogOutput.log.");
            Logger.LogError("Mechanic stopped without retrying an uncertain repair: " + e);
        }
    }

    /// <summary>
    /// Any failed precondition resets the hold, so charging must be continuous. When the
    /// RoleShuffle bridge reports its own mechanic use, that raise is counted against the budget
    /// instead of repairing here. The valuable must be network-ready and its center point finite.
    /// </summary>
    private void TickMechanic()
    {
        if (repairError != null || !mapReady || !modEnabled.Value || Time.timeScale <= 0f || repairRules.Selected == null) { repairRules.ResetHold(); return; }
        PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == repairRules.Selected);
        if (!native.CanUse(player)) { repairRules.ResetHold(); return; }
        mechanicName = PlayerLabel(player);
        if (roleBridge.NativeMechanic(player, out double bridgeRaise)) { repairRules.ObserveExternalUsage(bridgeRaise); repairRules.ResetHold(); return; }
        PhysGrabObject active = repair.DirectHeld(player);
        ValuableObject value = repair.Valuable(active, out PhysGrabObjectImpactDetector detector);
        if (!value || !repair.NetworkReady(detector) || !Finite(active.centerPoint)) { repairRules.ResetHold(); return; }

        float original = repair.Original(value), current = repair.Current(value);
        double now = Time.timeAsDouble;
        // Tick returns the accumulated power, and anything below 1 means the hold is still
        // charging.
        float power = repairRules.Tick(native.Id(player), player, value, original, current, now, native.ExpressionActive(player, RepairExpressionIndex));
        if (power < 1f) return;
        // Complete runs in finally, so the budget is updated with the before and after values even
        // if Apply throws; the exception then reaches TickMechanicSafely.
        try { repair.Apply(detector, power, active.centerPoint); }
        finally { repairRules.Complete(original, current, repair.Current(value)); }
        // A small tolerance treats floating-point leftovers as an empty budget.
        if (repairRules.Remaining <= 0.000001) SetNotice("Mechanic repair exhausted: 50% used; replenishes in 10 minutes.");
    }

    /// <summary>
    /// Players who are not the selected Mechanic, or any player while the mod is inactive, keep
    /// unrestricted native repair.
    /// </summary>
    internal bool AllowNativeMechanicRepair(PlayerAvatar player)
    {
        if (!enabled || !hostReady || !modEnabled.Value || !player || repairRules.Selected == null || native.Id(player) != repairRules.Selected) return true;
        // The chosen mechanic may repair natively only while making the repair expression, unpaused and outside
        // the menu.
        return repairError == null && mapReady && !menuOpen && Time.timeScale > 0f && native.CanUse(player) && native.ExpressionActive(player, RepairExpressionIndex);
    }

    /// <summary>
    /// AssignedRoleOwners is indexed in PanelRoles order. Each role this player owns that has a
    /// name adds a space and the bracketed name, so two named roles give two bracketed entries and
    /// none gives an empty string.
    /// </summary>
    private string GrantedRoles(PlayerAvatar player)
    {
        string id = native.Id(player);
        // Every role the panel lists, in PanelRoles order (the retired slot has no name).
        return string.Concat(AssignedRoleOwners().Select((owner, role) => id == owner && PanelRoles[role] != null ? " [" + PanelRoles[role] + "]" : ""));
    }
}
