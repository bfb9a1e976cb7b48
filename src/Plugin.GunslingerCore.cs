/*
 * Runs a host-side role that gives one selected player a revolver and changes how that revolver
 * fires, alongside a timed stun for enemies. Each tick it follows room and level changes, finds
 * the selected player's avatar, spawns a revolver for them and either equips it into a free slot
 * or places it in their hand. It also tracks whether they alone hold a revolver, rewriting its
 * fire-rate fields while held and restoring them on release. Harmony prefixes redirect each shot
 * to the first real hit along the muzzle ray, or to an auto-found target when the owner gives no
 * movement input. Scene-exit and new-run prefixes save the equipped slot and clear state. An
 * exception during setup or a tick records an error, which turns the role's authority off, and
 * then cleans up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Data;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Records a stun deadline for the enemy, then either extends a stun state it already has
        /// or freezes it. Example: now = 10, duration = 2 and an existing deadline of 11 gives a
        /// deadline of 12, and a stun timer of 0.5 is raised to 2.
        /// </summary>
        private void ApplyGunKataStun(Enemy enemy, float duration)
        {
            if (!GunKataAuthority || !enemy) return;
            double now = Time.timeAsDouble;
            // The keys are copied with ToArray because removing entries while enumerating the
            // dictionary would throw; destroyed enemies and expired deadlines are dropped here.
            foreach (Enemy old in gunKataStunned.Keys.ToArray())
                if (!old || gunKataStunned[old] <= now) gunKataStunned.Remove(old);
            gunKataStunned.TryGetValue(enemy, out double current);
            // Taking the maximum means a shorter new stun never cuts short a longer one already
            // recorded.
            gunKataStunned[enemy] = Math.Max(current, now + duration);
            EnemyStateStunned stun = muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
            if (stun)
            {
                // Only raises the existing timer, so a longer stun already running is kept.
                muscleDuckStunTimer.SetValue(stun, Mathf.Max(duration, (float)muscleDuckStunTimer.GetValue(stun)));
                return;
            }
            enemy.Freeze(duration);
        }
        /// <summary>
        /// Harmony prefix on the stun state that pairs with GunKataStunFinalizer through __state. A
        /// value of -1 means nothing was changed. Otherwise it holds the saved stun-disabled value,
        /// which is zeroed for the original call while the timer is stretched to cover the time
        /// left on the recorded deadline.
        /// </summary>
        private static void GunKataStunPrefix(EnemyStateStunned __instance, out float __state)
        {
            __state = -1f;
            Plugin plugin = Current;
            if (!plugin || !plugin.GunKataAuthority) return;
            Enemy enemy = magnetStateEnemy.GetValue(__instance) as Enemy;
            if (!enemy || !plugin.gunKataStunned.TryGetValue(enemy, out double ownerUntil))
                return;
            // Expired entries are removed lazily here as well as in ApplyGunKataStun.
            if (ownerUntil <= Time.timeAsDouble)
            {
                plugin.gunKataStunned.Remove(enemy);
                return;
            }
            __state = (float)magnetStunDisabled.GetValue(__instance);
            magnetStunDisabled.SetValue(__instance, 0f);
            muscleDuckStunTimer.SetValue(__instance,
                Mathf.Max((float)(ownerUntil - Time.timeAsDouble),
                    (float)muscleDuckStunTimer.GetValue(__instance)));
        }
        /// <summary>
        /// A finalizer runs even when the original method throws; returning __exception passes any
        /// error on unchanged. Example: a saved value of 1.0 with deltaTime 0.02 writes back 0.98,
        /// unless the field already holds more, and never less than 0.
        /// </summary>
        private static Exception GunKataStunFinalizer(EnemyStateStunned __instance,
            float __state, Exception __exception)
        {
            if (__state >= 0f && __instance)
                magnetStunDisabled.SetValue(__instance,
                    Mathf.Max((float)magnetStunDisabled.GetValue(__instance),
                        Mathf.Max(0f, __state - Time.deltaTime)));
            return __exception;
        }

        /// <summary>
        /// Fails fast when a private field is missing or has a different type, so a changed game
        /// member throws inside InitializeGunslinger's try and disables the role instead of failing
        /// later during a cast.
        /// </summary>
        private static FieldInfo GunslingerField(Type type, string name, Type expected)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null || field.FieldType != expected)
                throw new MissingFieldException(type.Name, name);
            return field;
        }

        /// <summary>
        /// Every role action is gated on this. It requires the mod to be enabled and ready, the
        /// host or singleplayer, and that the session matches the native room. A recorded
        /// gunslingerError turns it off.
        /// </summary>
        private bool GunslingerAuthority => enabled && hostReady && modEnabled.Value && native != null &&
            gunslingerError == null && GameManager.instance &&
            SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

        /// <summary>
        /// Matches the avatar's native id string against the selected id; a null selection means
        /// nobody.
        /// </summary>
        private bool IsGunslinger(PlayerAvatar player) => GunslingerAuthority && player &&
            gunslingerSelected != null && native.Id(player) == gunslingerSelected;

        /// <summary>
        /// Identity is decided by the GameObject of the currently held gun, not by component type.
        /// </summary>
        private bool IsGunslingerGun(Component component) => component && gunslingerGun != null &&
            gunslingerGun.Object == component.gameObject;

        /// <summary>
        /// The sub-initializers run before the prefixes below because InitializeGunslingerCombat
        /// fills the reflected fields that later code reads.
        /// </summary>
        private void InitializeGunslinger()
        {
            try
            {
                gunslingerPatches = new Harmony("Guest-Role.Gunslinger");
                InitializeGunslingerCombat();
                InitializeGunslingerGrip();
                InitializeGunslingerFee();
                InitializeGunslingerRecharge();
                InitializeGunslingerRapid();
                InitializeGunslingerEmptyPose();
                GunslingerPatch(typeof(StatsManager), "ItemFetchName", nameof(GunslingerFetchNamePrefix));
                GunslingerPatch(typeof(StatsManager), "ItemRemove", nameof(GunslingerRemovePrefix));
                GunslingerPatch(typeof(ItemEquippable), "RPC_RequestEquip", nameof(GunslingerEquipPrefix));
                // Battery init needs a postfix, so it calls Patch directly instead of the
                // prefix-only helper.
                gunslingerPatches.Patch(AccessTools.Method(typeof(ItemBattery), nameof(ItemBattery.BatteryInit)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(GunslingerBatteryInitPostfix)));
                // Level change, restart and scene switch all route to the exit prefix; reset, load
                // and stat reset route to the new-run prefix.
                GunslingerPatch(typeof(RunManager), nameof(RunManager.ChangeLevel), nameof(GunslingerExitPrefix));
                GunslingerPatch(typeof(RunManager), nameof(RunManager.RestartScene), nameof(GunslingerExitPrefix));
                GunslingerPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch), nameof(GunslingerExitPrefix));
                GunslingerPatch(typeof(RunManager), nameof(RunManager.ResetProgress), nameof(GunslingerNewRunPrefix));
                GunslingerPatch(typeof(StatsManager), nameof(StatsManager.LoadGame), nameof(GunslingerNewRunPrefix));
                GunslingerPatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats), nameof(GunslingerNewRunPrefix));
                return;
            }
            catch (Exception e) { gunslingerPatches?.UnpatchSelf(); FailGunslinger(e); }
        }

        /// <summary>
        /// A lookup that returns null throws MissingMethodException here, so Harmony is never
        /// handed a null target.
        /// </summary>
        private void GunslingerPatch(Type type, string method, string prefix) =>
            gunslingerPatches.Patch(AccessTools.Method(type, method) ??
                throw new MissingMethodException(type.Name, method),
                prefix: new HarmonyMethod(typeof(Plugin), prefix));

        /// <summary>
        /// Re-selecting the same id does nothing. Any other id, null included, destroys the old
        /// supplied gun first, binds the selection to the current session and clears the saved slot
        /// so the new owner does not inherit it.
        /// </summary>
        private void SelectGunslinger(string id)
        {
            if (gunslingerSelected == id) return;
            CleanupGunslinger();
            gunslingerSelected = id;
            gunslingerRoom = session;
            gunslingerTransportSlot = -1;
            gunslingerTransportOwner = null;
        }

        /// <summary>
        /// Only the first error is stored and logged; later failures just clean up again.
        /// </summary>
        private void FailGunslinger(Exception e)
        {
            if (gunslingerError == null) { gunslingerError = e.GetBaseException().Message;
                Logger.LogError("Gunslinger stopped: " + e); }
            CleanupGunslinger();
        }

        private void TickGunslingerSafely()
        {
            try
            {
                // On a room change everything tied to the old room is cleared, and gunslingerStage
                // is set to null so the stage block below also runs this tick.
                if (gunslingerRoom != session)
                { SelectGunslinger(null); CleanupGunslinger(); gunslingerEnergy.Clear(); gunslingerNames.Clear();
                    ResetGunslingerRapid(); gunslingerRoom = session; gunslingerStage = null; }
                // A new LevelGenerator instance marks a new stage; the leaving flag set by the
                // exit prefix is cleared only here.
                if (gunslingerStage != LevelGenerator.Instance)
                {
                    CleanupGunslinger();
                    gunslingerStage = LevelGenerator.Instance;
                    gunslingerLeaving = false;
                }
                // Energy is recorded every tick before the authority check, so it is kept even on
                // ticks that return early.
                RememberGunslingerEnergy();
                if (!GunslingerAuthority || gunslingerSelected == null)
                {
                    CleanupGunslinger();
                    return;
                }
                // Without a GameDirector the held-gun state is released, but the selection and the
                // supplied gun are kept.
                if (!GameDirector.instance) { ReleaseGunslingerHeldGun(); return; }
                PlayerAvatar gun = SemiFunc.PlayerGetList().FirstOrDefault(p =>
                    p && native.Id(p) == gunslingerSelected);
                if (!gun)
                {
                    ReleaseGunslingerHeldGun();
                    gunslingerOwner = null;
                    // A missing avatar only clears the selection when the owner has disconnected;
                    // otherwise the role waits for them to reappear.
                    if (RoleOwnerDisconnected(gunslingerSelected)) SelectGunslinger(null);
                    return;
                }
                // If the selected id now maps to a different avatar object, the old one's gun and
                // state are cleaned up first.
                if (gunslingerOwner && gunslingerOwner != gun) CleanupGunslinger();
                gunslingerOwner = gun;
                RefreshGunslingerHeldGun();
                // The held-gun refresh above still runs on every tick. Supply and recall wait
                // until the level is generated, no restart is running, time is not paused and the
                // owner can act.
                if (gunslingerLeaving || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated ||
                    !RunManager.instance || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) ||
                    Time.timeScale <= 0f || !native.CanUse(gun)) return;
                SupplyGunslingerGun(gun);
                ObserveGunslingerRecall(gun);
                TickGunslingerRecall();
            }
            catch (Exception e) { FailGunslinger(e); }
        }

        /// <summary>
        /// Only works in a level, the lobby or the shop. Spawning happens once while the supplied
        /// gun exists; handing over is attempted each tick until the gun is marked Presented.
        /// </summary>
        private void SupplyGunslingerGun(PlayerAvatar owner)
        {
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
            if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            if (gunslingerSupply == null || !gunslingerSupply.Object)
            {
                // The prefab is cached and chosen as the first registered item whose prefab has
                // both revolver and gun components.
                if (!gunslingerPrefab) gunslingerPrefab = REPOLib.Modules.Items.AllItems.FirstOrDefault(x => x && x.prefab.IsValid() &&
                    x.prefab.Prefab.GetComponent<ItemGunRevolver>() && x.prefab.Prefab.GetComponent<ItemGun>());
                if (!gunslingerPrefab) throw new InvalidOperationException("Native Human Gun prefab not found.");
                // Spawns one unit above the owner and 0.6 units in front of them.
                GameObject spawned = NetworkPrefabs.SpawnNetworkPrefab(gunslingerPrefab.prefab,
                    owner.transform.position + Vector3.up + owner.transform.forward * 0.6f,
                    Quaternion.identity, 0);
                if (!spawned) throw new InvalidOperationException("Human Gun spawn failed.");
                gunslingerSupply = CreateGunslingerItem(spawned);
                if (gunslingerSupply == null) throw new MissingComponentException("Human Gun components missing.");
                gunslingerSupply.Ready = false;
                gunslingerSupply.Owner = gunslingerSelected;
                gunslingerSupply.Presented = false;
                // Handing over waits at least half a second and two frames after the spawn.
                gunslingerSupply.ReadyAt = Time.timeAsDouble + 0.5;
                gunslingerSupply.ReadyFrame = Time.frameCount + 2;
                gunslingerLastGun = gunslingerSupply;
            }
            KataItem gun = gunslingerSupply;
            if (gun == null || gun.Presented || !gun.Object || Time.timeAsDouble < gun.ReadyAt ||
                Time.frameCount < gun.ReadyFrame || gun.Name == null) return;
            // On the first ready tick the remembered energy is restored before the gun is marked
            // Ready, so this happens only once per spawned gun.
            if (!gun.Ready) { RestoreGunslingerEnergy(gun); gun.Ready = true; }
            // A gun that is already equipped or grabbed by anyone counts as handed over, and
            // nothing more is done.
            if (gun.Equip.IsEquipped() || gun.Phys.playerGrabbing.Any(g => g && g.grabbed))
            { gun.Presented = true; return; }
            // The slot saved at scene exit is preferred when it belongs to the same owner and is
            // still free; the saved value is cleared either way, then slots 0 to 2 are scanned.
            int openSlot = gunslingerTransportOwner == gunslingerSelected &&
                MedicEquipmentSlotFree(owner, gunslingerTransportSlot)
                ? gunslingerTransportSlot : -1;
            gunslingerTransportOwner = null;
            gunslingerTransportSlot = -1;
            for (int slot = 0; openSlot < 0 && slot < 3; slot++)
                if (MedicEquipmentSlotFree(owner, slot)) { openSlot = slot; break; }
            if (openSlot >= 0)
            { gun.Equip.RequestEquip(openSlot, owner.photonView.ViewID); gun.Presented = true; return; }
            // With no free slot the gun goes to the hand. Anything the owner is holding is
            // released first and the next try is delayed 0.2 s. With no physGrabber the gun stays
            // unpresented and is tried again next tick.
            if (owner.physGrabber)
            {
                if (Time.timeAsDouble < gunslingerHandAt) return;
                if (owner.physGrabber.grabbed)
                {
                    PhysGrabObject held = gunslingerGrabbedObject.GetValue(owner.physGrabber) as PhysGrabObject;
                    PhotonView grabbed = held ? held.GetComponent<PhotonView>() : null;
                    if (grabbed) owner.physGrabber.OverrideGrabRelease(grabbed.ViewID, 0.1f);
                    gunslingerHandAt = Time.timeAsDouble + 0.2;
                    return;
                }
                NativeRoleRpc.Send(gun.Object, nameof(ItemEquippable.RPC_UpdateItemState),
                    RpcTarget.All, 3, -1, owner.photonView.ViewID);
                gun.Presented = true;
            }
        }

        /// <summary>
        /// Returns null unless the object has the revolver, gun, grab, equippable and battery
        /// components. Ready reflects whether a muzzle was found, and Presented defaults to true;
        /// SupplyGunslingerGun overrides both for spawned guns.
        /// </summary>
        private KataItem CreateGunslingerItem(GameObject obj)
        {
            if (!obj || !obj.GetComponent<ItemGunRevolver>() || !obj.GetComponent<ItemGun>()) return null;
            KataItem gun = new KataItem { Object = obj, Phys = obj.GetComponent<PhysGrabObject>(),
                Equip = obj.GetComponent<ItemEquippable>(), Battery = obj.GetComponent<ItemBattery>() };
            if (!gun.Phys || !gun.Equip || !gun.Battery) return null;
            gun.Muzzle = gunslingerMuzzle.GetValue(obj.GetComponent<ItemGun>()) as Transform;
            gun.Ready = gun.Muzzle;
            gun.Presented = true;
            return gun;
        }

        /// <summary>
        /// Returns the owner's grabbed object only if it is a revolver that is not equipped,
        /// equipping or unequipping, and no other grabber is holding it; otherwise null.
        /// </summary>
        private PhysGrabObject GunslingerHeldObject()
        {
            if (!GunslingerAuthority || gunslingerLeaving || !IsGunslinger(gunslingerOwner) ||
                !native.CanUse(gunslingerOwner) || !gunslingerOwner.physGrabber) return null;
            PhysGrabber grabber = gunslingerOwner.physGrabber;
            if (!grabber.grabbed) return null;
            PhysGrabObject obj = gunslingerGrabbedObject.GetValue(grabber) as PhysGrabObject;
            if (!obj || !obj.playerGrabbing.Contains(grabber) ||
                !obj.GetComponent<ItemGunRevolver>()) return null;
            ItemEquippable gun = obj.GetComponent<ItemEquippable>();
            if (!gun || gun.IsEquipped() || (bool)bladerEquipping.GetValue(gun) ||
                (bool)bladerUnequipping.GetValue(gun)) return null;
            foreach (PhysGrabber hold in obj.playerGrabbing)
                if (hold && hold != grabber && hold.grabbed &&
                    gunslingerGrabbedObject.GetValue(hold) as PhysGrabObject == obj) return null;
            return obj;
        }

        /// <summary>
        /// Keeps the current wrapper while the same object is still held. Otherwise the old gun's
        /// grip and rate are restored before the new one is wrapped and its rate configured from
        /// its own current values.
        /// </summary>
        private void RefreshGunslingerHeldGun()
        {
            PhysGrabObject obj = GunslingerHeldObject();
            if (gunslingerGun != null && gunslingerGun.Phys == obj && obj) return;
            ReleaseGunslingerHeldGun();
            if (!obj) return;
            KataItem gun = CreateGunslingerItem(obj.gameObject);
            if (gun == null || !gun.Ready) return;
            gunslingerGun = gun;
            gunslingerLastGun = gun;
            gunslingerNativeGun = obj.GetComponent<ItemGun>();
            gunslingerRevolver = obj.GetComponent<ItemGunRevolver>();
            ConfigureGunslingerRate();
        }

        /// <summary>
        /// True only while the wrapped gun still exists, is Ready and is the owner's sole held
        /// revolver.
        /// </summary>
        private bool GunslingerHeld() => gunslingerGun != null && gunslingerGun.Object &&
            gunslingerGun.Ready && GunslingerHeldObject() == gunslingerGun.Phys;

        private void ReleaseGunslingerHeldGun()
        {
            // Restoring has to happen before the references are nulled, because
            // WriteGunslingerRate skips any write whose component reference is null.
            RestoreGunslingerGrip();
            RestoreGunslingerRate();
            gunslingerGun = null;
            gunslingerNativeGun = null;
            gunslingerRevolver = null;
            gunslingerSpin.Reset();
            gunslingerHasPose = false;
        }

        /// <summary>
        /// Energy is recorded before the supplied gun is destroyed.
        /// </summary>
        private void CleanupGunslinger()
        {
            ReleaseGunslingerHeldGun();
            RememberGunslingerEnergy();
            DestroyGunKataItem(ref gunslingerSupply, "Gunslinger");
            gunslingerOwner = null;
            gunslingerLastGun = null;
            gunslingerHandAt = 0;
            ResetGunslingerRecall();
        }

        /// <summary>
        /// Static because Harmony calls it. If the supplied gun is equipped, its inventory slot is
        /// saved for the same owner so the next stage equips into that slot. The leaving flag stops
        /// supply until a new stage is seen.
        /// </summary>
        private static void GunslingerExitPrefix()
        {
            Plugin plugin = Current;
            if (!plugin) return;
            if (plugin.gunslingerSupply?.Equip && plugin.gunslingerSupply.Equip.IsEquipped())
            {
                plugin.gunslingerTransportSlot = (int)bladerInventorySlot.GetValue(
                    plugin.gunslingerSupply.Equip);
                plugin.gunslingerTransportOwner = plugin.gunslingerSelected;
            }
            plugin.gunslingerLeaving = true;
            plugin.CleanupGunslinger();
        }
        /// <summary>
        /// Runs the exit logic, then clears per-run data, including the slot the exit logic just
        /// saved, so a new run does not restore it.
        /// </summary>
        private static void GunslingerNewRunPrefix()
        {
            Plugin plugin = Current;
            if (!plugin) return;
            plugin.ResetGunslingerFee();
            GunslingerExitPrefix();
            plugin.gunslingerEnergy.Clear();
            plugin.gunslingerNames.Clear();
            plugin.ResetGunslingerRapid();
            plugin.gunslingerTransportSlot = -1;
            plugin.gunslingerTransportOwner = null;
        }

        /// <summary>
        /// Resolves every private field and method the combat code uses; any missing member throws
        /// into InitializeGunslinger's catch before the patches are applied.
        /// </summary>
        private void InitializeGunslingerCombat()
        {
            gunslingerMoveInput = GunslingerField(typeof(PlayerAvatar), "InputDirectionRaw", typeof(Vector3));
            gunslingerMuzzle = GunslingerField(typeof(ItemGun), "gunMuzzle", typeof(Transform));
            gunslingerGrabbedObject = GunslingerField(typeof(PhysGrabber), "grabbedPhysGrabObject", typeof(PhysGrabObject));
            gunslingerCooldown = GunslingerField(typeof(ItemGun), "shootCooldown", typeof(float));
            gunslingerRecover = GunslingerField(typeof(ItemGunRevolver), "recoverTime", typeof(float));
            gunslingerIndex = GunslingerField(typeof(ItemGunRevolver), "indexTime", typeof(float));
            gunslingerSettle = GunslingerField(typeof(ItemGunRevolver), "settleTime", typeof(float));
            gunslingerLoaded = GunslingerField(typeof(ItemGunRevolver), "loadedChambers", typeof(int));
            gunslingerPreviousRounds = GunslingerField(typeof(ItemGunRevolver), "previousBatteryRounds", typeof(int));
            gunslingerParentEnemy = GunslingerField(typeof(EnemyParent), "Enemy", typeof(Enemy));
            gunslingerEnemyBody = GunslingerField(typeof(Enemy), "Rigidbody", typeof(EnemyRigidbody));
            gunslingerEnemyHealth = GunslingerField(typeof(Enemy), "Health", typeof(EnemyHealth));
            gunslingerBodyObject = GunslingerField(typeof(EnemyRigidbody), "physGrabObject", typeof(PhysGrabObject));
            gunslingerBodyEnemy = GunslingerField(typeof(EnemyRigidbody), "enemy", typeof(Enemy));
            gunslingerEnemyDead = GunslingerField(typeof(EnemyHealth), "dead", typeof(bool));
            gunslingerEnemyDying = GunslingerField(typeof(EnemyHealth), "deadImpulse", typeof(bool));
            gunslingerBatteryUpdate = AccessTools.Method(typeof(ItemGunRevolver), "BatteryUpdate") ??
                throw new MissingMethodException("ItemGunRevolver.BatteryUpdate");
            gunslingerSnapshot = AccessTools.Method(typeof(ItemGunRevolver), "SnapshotSend", new[] { typeof(RpcTarget) }) ??
                throw new MissingMethodException("ItemGunRevolver.SnapshotSend");
            GunslingerPatch(typeof(ItemGun), nameof(ItemGun.ShootBullet), "GunslingerShootPrefix");
            gunslingerPatches.Patch(AccessTools.Method(typeof(PhysGrabber), nameof(PhysGrabber.ObjectTurning)),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(GunslingerTurningTranspiler)));
            gunslingerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabTorqueGet)),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(GunslingerTorqueTranspiler)));
            // TriggerPull gets a prefix that refreshes the held-gun state and a postfix that sends
            // a snapshot.
            gunslingerPatches.Patch(AccessTools.Method(typeof(ItemGunRevolver), nameof(ItemGunRevolver.TriggerPull)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(GunslingerRefreshPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GunslingerTriggerPostfix)));
            GunslingerPatch(typeof(ItemGunRevolver), "Update", nameof(GunslingerRefreshPrefix));
        }

        /// <summary>
        /// The array order is cooldown, recover, index and settle, matching indices 0 to 3 in
        /// WriteGunslingerRate.
        /// </summary>
        private void ConfigureGunslingerRate() => gunslingerRate.Apply(new[] {
            (float)gunslingerCooldown.GetValue(gunslingerNativeGun),
            (float)gunslingerRecover.GetValue(gunslingerRevolver),
            (float)gunslingerIndex.GetValue(gunslingerRevolver),
            (float)gunslingerSettle.GetValue(gunslingerRevolver)}, WriteGunslingerRate);

        /// <summary>
        /// Each write is skipped when its component reference is gone, so restoring after the gun
        /// is destroyed does nothing.
        /// </summary>
        private void WriteGunslingerRate(float[] values)
        {
            if (gunslingerNativeGun)
                gunslingerCooldown.SetValue(gunslingerNativeGun, values[0]);
            if (gunslingerRevolver)
            {
                gunslingerRecover.SetValue(gunslingerRevolver, values[1]);
                gunslingerIndex.SetValue(gunslingerRevolver, values[2]);
                gunslingerSettle.SetValue(gunslingerRevolver, values[3]);
            }
        }

        private void RestoreGunslingerRate() => gunslingerRate.Restore(WriteGunslingerRate);

        /// <summary>
        /// Exceptions are caught here so a failure disables the role instead of breaking the game's
        /// own method.
        /// </summary>
        private static void GunslingerRefreshPrefix()
        {
            Plugin plugin = Current;
            if (plugin) try { plugin.RefreshGunslingerHeldGun(); }
                catch (Exception e) { plugin.FailGunslinger(e); }
        }

        /// <summary>
        /// Host or singleplayer only: runs the revolver's BatteryUpdate, then sends a snapshot.
        /// </summary>
        private void SyncGunslingerChambers()
        {
            if (!gunslingerRevolver || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            gunslingerBatteryUpdate.Invoke(gunslingerRevolver, null);
            SendGunslingerSnapshot();
        }

        /// <summary>
        /// Sends only from the master client in multiplayer, and only to the other clients.
        /// </summary>
        private void SendGunslingerSnapshot()
        {
            if (gunslingerRevolver && SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClient())
                gunslingerSnapshot.Invoke(gunslingerRevolver, new object[] { RpcTarget.Others });
        }

        /// <summary>
        /// Snapshots only for the role's own gun while it is held alone.
        /// </summary>
        private static void GunslingerTriggerPostfix(ItemGunRevolver __instance)
        {
            Plugin plugin = Current;
            if (plugin && plugin.GunslingerAuthority && plugin.IsGunslingerGun(__instance) &&
                plugin.GunslingerHeld()) try { plugin.SendGunslingerSnapshot(); }
                catch (Exception e) { plugin.FailGunslinger(e); }
        }

        /// <summary>
        /// Rewrites ShootBullet's positional arguments: __0 is the end point, and __1 and __2 are
        /// flags. A hit along the muzzle ray moves the end point to that hit, and __2 is false only
        /// for a live enemy. The auto-target path runs only when the owner gives no movement input
        /// and the camera is not already on a live enemy. On an exception, values already written
        /// stay in place and the shot goes ahead.
        /// </summary>
        private static void GunslingerShootPrefix(ItemGun __instance, ref Vector3 __0,
            ref bool __1, ref bool __2)
        {
            Plugin plugin = Current;
            if (!plugin) return;
            try
            {
                plugin.RefreshGunslingerHeldGun();
                if (!plugin.IsGunslingerGun(__instance) || !plugin.GunslingerHeld()) return;
                Vector3 origin = plugin.gunslingerGun.Muzzle.position;
                if (plugin.GunslingerFirstHit(origin, __0 - origin, out RaycastHit first))
                {
                    __0 = first.point;
                    __1 = true;
                    bool enemy = plugin.GunslingerColliderEnemy(first.collider);
                    __2 = !enemy;
                    if (enemy) return;
                }
                if (!plugin.GunslingerAimInputIdle()) return;
                Transform view = plugin.GunslingerView();
                if (view && plugin.GunslingerFirstHit(view.position, view.forward, out RaycastHit probe) &&
                    plugin.GunslingerColliderEnemy(probe.collider)) return;
                if (plugin.FindGunslingerTarget(out Vector3 point))
                {
                    __0 = point;
                    __1 = true;
                    __2 = false;
                }
            }
            catch (Exception e) { plugin.Logger.LogWarning("Gunslinger targeting skipped: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Uses the camera's override transform, or null when the owner or camera is missing.
        /// </summary>
        private Transform GunslingerView() => gunslingerOwner && gunslingerOwner.localCamera
            ? gunslingerOwner.localCamera.GetOverrideTransform() : null;

        /// <summary>
        /// The local player's live input is read directly; for remote players the avatar's
        /// InputDirectionRaw field is used. Non-finite input counts as not idle.
        /// </summary>
        private bool GunslingerAimInputIdle()
        {
            if (!gunslingerOwner) return false;
            Vector3 input = NativeContext.IsLocal(gunslingerOwner)
                ? new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY())
                : (Vector3)gunslingerMoveInput.GetValue(gunslingerOwner);
            return Finite(input) && input.x == 0f && input.z == 0f;
        }

        /// <summary>
        /// Skips colliders under the owner's avatar, under the gun, and under the local
        /// PlayerController when the owner is local.
        /// </summary>
        private bool GunslingerIgnoreCollider(Collider collider)
        {
            Transform t = collider.transform;
            return t.IsChildOf(gunslingerOwner.transform) || t.IsChildOf(gunslingerGun.Object.transform) ||
                (NativeContext.IsLocal(gunslingerOwner) && PlayerController.instance &&
                    t.IsChildOf(PlayerController.instance.transform));
        }

        /// <summary>
        /// Finds the enemy through a parent Enemy, or else through an EnemyRigidbody's enemy field.
        /// It must be active and have health that is neither dead nor in its death impulse.
        /// </summary>
        private bool GunslingerColliderEnemy(Collider collider)
        {
            if (!collider) return false;
            Enemy enemy = collider.GetComponentInParent<Enemy>();
            if (!enemy)
            {
                EnemyRigidbody body = collider.GetComponentInParent<EnemyRigidbody>();
                if (body) enemy = gunslingerBodyEnemy.GetValue(body) as Enemy;
            }
            if (!enemy || !enemy.gameObject.activeInHierarchy) return false;
            EnemyHealth health = gunslingerEnemyHealth.GetValue(enemy) as EnemyHealth;
            return health && !(bool)gunslingerEnemyDead.GetValue(health) &&
                !(bool)gunslingerEnemyDying.GetValue(health);
        }

        /// <summary>
        /// Rejects non-finite input or a near-zero direction. RaycastAll returns hits in no fixed
        /// order, so the nearest non-ignored hit is picked by hand, and triggers are ignored.
        /// Example: hits at 3 (own collider) and 7 return the one at 7; with equal distances the
        /// first one listed is kept.
        /// </summary>
        private bool GunslingerFirstHit(Vector3 origin, Vector3 direction, out RaycastHit first)
        {
            first = default;
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 1e-6f) return false;
            bool found = false;
            float nearest = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction.normalized, float.PositiveInfinity, -5,
                     QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || GunslingerIgnoreCollider(hit.collider) || hit.distance >= nearest)
                    continue;
                first = hit;
                nearest = hit.distance;
                found = true;
            }
            return found;
        }
    }
}
