/*
 * Adds host-side gun behaviour for the Gunslinger role and sets up the Influencer role. While the
 * owner rotates the held revolver, the grip point is nudged toward the muzzle. Harmony hooks on
 * the gun and battery track each shot so rapid shots deal scaled bullet damage. A dropped gun can
 * be recalled in front of its owner, and the gun can be recharged from the truck station while the
 * station's fractional charge is kept in run stats. Shot state goes from the ShootRPC prefix,
 * through the shared current-shot field, to the ShootBullet prefix and the rewritten bullet
 * activation, and the finalizer then pops it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        #region Gunslinger
        /// <summary>
        /// Records one grip shift, so it can be undone only while the grabber still holds the same
        /// object, transform and revision and its local point still equals Shifted.
        /// </summary>
        sealed class GunslingerGripLease
        {
            public PhysGrabber Grabber;
            public PhysGrabObject Object;
            public Transform Transform;
            /// <summary>
            /// Grabber revision read when the lease was made; any change marks the lease stale and
            /// blocks restoring.
            /// </summary>
            public int Revision;
            public Vector3 Original;
            /// <summary>
            /// Local grip point written by the lease; a mismatch means other code has moved the
            /// point since.
            /// </summary>
            public Vector3 Shifted;
        }

        /// <summary>
        /// Per-ShootRPC state, created by the prefix and read by the ShootBullet prefix and by
        /// bullet activation through the plugin's current-shot field.
        /// </summary>
        sealed class GunslingerRapidShot
        {
            public Plugin Plugin;
            /// <summary>
            /// Shot that was current before this one, restored by the finalizer so nested ShootRPC
            /// calls unwind correctly.
            /// </summary>
            public GunslingerRapidShot Previous;
            public ItemGun Gun;
            public ItemBattery Battery;
            public GunslingerRapidRules Ledger;
            /// <summary>
            /// Battery life sampled before firing; the ledger compares it with the value after
            /// ShootBullet.
            /// </summary>
            public float Before;
            public double At;
            /// <summary>
            /// Selected Gunslinger id when the role holds this gun, otherwise null for a battery
            /// that is tracked but not held.
            /// </summary>
            public string Owner;
            /// <summary>
            /// Set on the first ShootBullet for this gun, so the ledger counts the shot only once.
            /// </summary>
            public bool Fired;
            /// <summary>
            /// Ledger verdict for this shot; when true, the bullet's enemy damage is scaled.
            /// </summary>
            public bool Rapid;
        }

        void UpdateGunslingerGrip()
        {
            RefreshGunslingerHeldGun();
            // Any grip shift is undone when the gun isn't held, the grabber isn't rotating, the
            // game is paused, or the local owner has a menu open.
            if (!GunslingerHeld() || !gunslingerOwner.physGrabber.isRotating || Time.timeScale <= 0f ||
                (menuOpen && NativeContext.IsLocal(gunslingerOwner)))
            {
                RestoreGunslingerGrip();
                return;
            }

            PhysGrabber grabber = gunslingerOwner.physGrabber;
            Transform gripTransform = gunslingerGripTransform.GetValue(grabber) as Transform;
            Transform originalPoint = gunslingerGripPoint.GetValue(grabber) as Transform;
            // Stops if a grip override transform is already set, so another system's override is
            // left alone.
            if (!gripTransform || !originalPoint || !gunslingerGun.Muzzle || gunslingerGripOverride.GetValue(grabber) as Transform)
            {
                RestoreGunslingerGrip();
                return;
            }

            int revision = (int)gunslingerGripRevision.GetValue(grabber);
            Vector3 current = (Vector3)gunslingerGripLocal.GetValue(grabber);
            GunslingerGripLease lease = gunslingerGrip;
            // The lease is rebuilt when anything it captured has changed, including the local
            // point no longer equal to the shift it wrote.
            bool stale = lease == null || lease.Grabber != grabber || lease.Object != gunslingerGun.Phys ||
                         lease.Transform != gripTransform || lease.Revision != revision ||
                         !current.Equals(lease.Shifted);
            if (stale)
            {
                RestoreGunslingerGrip();
                // Read after RestoreGunslingerGrip, so the base point is the unshifted one
                // whenever the old lease could be undone.
                Vector3 original = (Vector3)gunslingerGripLocal.GetValue(grabber);
                Vector3 gripWorld = gripTransform.TransformPoint(original);
                Vector3 recoil = gunslingerGun.Muzzle.position - gripWorld;
                // A muzzle within 0.001 units of the grip gives no usable direction, so nothing is
                // shifted.
                if (!Finite(original) || !Finite(gripWorld) || !Finite(recoil) || recoil.sqrMagnitude < 0.000001f)
                {
                    return;
                }
                // Moves the grip toward the muzzle by at most 0.1 units: a muzzle 0.3 away gives a
                // 0.1 shift, one 0.05 away gives 0.05, which lands on the muzzle.
                Vector3 shifted = gripTransform.InverseTransformPoint(
                    gripWorld + recoil.normalized * Mathf.Min(0.1f, recoil.magnitude));
                if (!Finite(shifted)) return;
                lease = new GunslingerGripLease
                {
                    Grabber = grabber,
                    Object = gunslingerGun.Phys,
                    Transform = gripTransform,
                    Revision = revision,
                    Original = original,
                    Shifted = shifted
                };
                gunslingerGrip = lease;
            }

            // Written every frame while rotating, both the stored local point and the world point,
            // so the grabber keeps pulling from the shifted spot.
            gunslingerGripLocal.SetValue(grabber, lease.Shifted);
            originalPoint.position = gripTransform.TransformPoint(lease.Shifted);
        }

        void RestoreGunslingerGrip()
        {
            GunslingerGripLease lease = gunslingerGrip;
            // Cleared before any check, so a second call does nothing and a lease that no longer
            // matches is simply dropped.
            gunslingerGrip = null;
            if (lease == null || !lease.Grabber || !lease.Transform ||
                gunslingerGrabbedObject.GetValue(lease.Grabber) as PhysGrabObject != lease.Object ||
                gunslingerGripTransform.GetValue(lease.Grabber) as Transform != lease.Transform ||
                (int)gunslingerGripRevision.GetValue(lease.Grabber) != lease.Revision ||
                !((Vector3)gunslingerGripLocal.GetValue(lease.Grabber)).Equals(lease.Shifted))
            {
                return;
            }
            gunslingerGripLocal.SetValue(lease.Grabber, lease.Original);
            // World point is moved back only while still grabbing with no override transform set;
            // otherwise only the stored local value is restored.
            if (gunslingerGripPoint.GetValue(lease.Grabber) is Transform point && point &&
                lease.Grabber.grabbed && !(gunslingerGripOverride.GetValue(lease.Grabber) as Transform))
            {
                point.position = lease.Transform.TransformPoint(lease.Original);
            }
        }

        void InitializeGunslingerRapid()
        {
            // ShootRPC gets a prefix and a finalizer, so the current-shot field is popped even
            // when the shot throws.
            gunslingerPatches.Patch(
                AccessTools.Method(typeof(ItemGun), "ShootRPC"),
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerRapidBegin)), null, null,
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerRapidEnd)));
            // Runs first among ShootBullet prefixes, so the battery life compared against Before
            // is read before any other prefix runs.
            gunslingerPatches.Patch(
                AccessTools.Method(typeof(ItemGun), "ShootBullet"),
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerRapidFired)) { priority = Priority.First });
            gunslingerPatches.Patch(
                AccessTools.Method(typeof(ItemGun), "ShootBulletRPC"), null, null,
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerRapidBulletTranspiler)));
            // Postfixes on ReceiveCharge and Update keep each tracked ledger in step with battery
            // changes made outside shots.
            foreach (string name in new[] { "ReceiveCharge", "Update" })
            {
                gunslingerPatches.Patch(AccessTools.Method(typeof(ItemBattery), name), null,
                    new HarmonyMethod(typeof(Plugin), nameof(GunslingerRapidBatteryObserved)));
            }
        }

        static void GunslingerRapidBegin(ItemGun __instance, out GunslingerRapidShot __state)
        {
            __state = null;
            Plugin plugin = Current;
            // Only the authority tracks shots, and only for guns that have a revolver component.
            if (!plugin || !plugin.GunslingerAuthority || !__instance.GetComponent<ItemGunRevolver>()) return;
            plugin.RefreshGunslingerHeldGun();
            ItemBattery battery = __instance.GetComponent<ItemBattery>();
            if (!battery) return;
            bool gunslinger = plugin.GunslingerHeld() && plugin.IsGunslingerGun(__instance);
            // A gun not held by the Gunslinger is still tracked if its battery already has a
            // ledger, so credit earned earlier keeps being updated.
            if (!gunslinger && !plugin.gunslingerRapid.TryGetValue(battery, out _)) return;
            // Ledgers are kept in a ConditionalWeakTable keyed by battery, so a ledger lives no
            // longer than its battery.
            var ledger = plugin.gunslingerRapid.GetValue(battery, _ => new GunslingerRapidRules());
            ledger.Observe(battery.batteryLife);
            __state = new GunslingerRapidShot
            {
                Plugin = plugin,
                Previous = plugin.gunslingerRapidShot,
                Gun = __instance,
                Battery = battery,
                Ledger = ledger,
                Before = battery.batteryLife,
                At = Time.timeAsDouble,
                Owner = gunslinger ? plugin.gunslingerSelected : null
            };
            // Pushed as the current shot; Previous holds the one it replaces.
            plugin.gunslingerRapidShot = __state;
        }

        static void GunslingerRapidFired(ItemGun __instance)
        {
            GunslingerRapidShot shot = Current ? Current.gunslingerRapidShot : null;
            if (shot == null || shot.Gun != __instance || shot.Fired) return;
            shot.Fired = true;
            // Shot receives the time, owner and battery life from before and after the shot; its
            // result decides whether this bullet is scaled.
            shot.Rapid = shot.Ledger.Shot(shot.At, shot.Owner, shot.Before, shot.Battery.batteryLife);
        }

        static Exception GunslingerRapidEnd(GunslingerRapidShot __state, Exception __exception)
        {
            if (__state != null)
            {
                // Re-observes battery life after the RPC has finished.
                __state.Ledger.Observe(__state.Battery.batteryLife);
                __state.Plugin.gunslingerRapidShot = __state.Previous;
            }
            // Returns the caught exception unchanged, so Harmony rethrows it and callers see the
            // original failure.
            return __exception;
        }

        static IEnumerable<CodeInstruction> GunslingerRapidBulletTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> sequence = instructions.ToList();
            MethodInfo activate = AccessTools.Method(typeof(ItemGunBullet), nameof(ItemGunBullet.ActivateAll));
            // Exactly one ActivateAll call is required; any other count throws while patching
            // instead of rewriting the wrong place.
            CodeInstruction[] matches = sequence.Where(i => i.Calls(activate)).ToArray();
            if (matches.Length != 1) throw new InvalidOperationException("Human Gun bullet activation layout changed.");
            foreach (CodeInstruction instruction in sequence)
            {
                if (instruction != matches[0])
                {
                    yield return instruction;
                    continue;
                }
                // Replaces the call with ldarg_0 (the ItemGun) followed by a static call, so the
                // bullet already on the stack and the gun become its two arguments; copying the
                // original instruction keeps its labels and blocks, so jumps to the old call still
                // land here.
                CodeInstruction receiver = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                yield return receiver;
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(Plugin), nameof(GunslingerRapidActivateBullet)));
            }
        }

        static void GunslingerRapidActivateBullet(ItemGunBullet bullet, ItemGun gun)
        {
            GunslingerRapidShot shot = Current ? Current.gunslingerRapidShot : null;
            // Scales damage only when the current shot is for this gun, has fired, and the ledger
            // ruled it rapid.
            if (shot != null && shot.Gun == gun && shot.Fired && shot.Rapid)
            {
                foreach (HurtCollider collider in bullet.GetComponentsInChildren<HurtCollider>(true))
                {
                    collider.enemyDamage = GunslingerRapidRules.Damage(collider.enemyDamage);
                }
            }
            // Always calls the original activation, so bullets that aren't scaled behave as
            // before.
            bullet.ActivateAll();
        }

        static void GunslingerRapidBatteryObserved(ItemBattery __instance)
        {
            Plugin plugin = Current;
            // Creates no ledger here; only batteries already in the table are observed.
            if (plugin && plugin.GunslingerAuthority && plugin.gunslingerRapid.TryGetValue(
                    __instance, out GunslingerRapidRules ledger))
            {
                ledger.Observe(__instance.batteryLife);
            }
        }

        float GunslingerRapidCredit(ItemBattery battery)
        {
            // Batteries with no ledger give zero credit; otherwise the ledger is refreshed before
            // its credit is read.
            if (!gunslingerRapid.TryGetValue(battery, out GunslingerRapidRules ledger)) return 0f;
            ledger.Observe(battery.batteryLife);
            return ledger.Credit;
        }

        void ResetGunslingerRapid()
        {
            // Replacing the table drops every ledger at once.
            gunslingerRapid = new ConditionalWeakTable<ItemBattery, GunslingerRapidRules>();
            gunslingerRapidCarry.Clear();
            gunslingerRapidShot = null;
        }

        void ResetGunslingerRecall()
        {
            gunslingerRecall.Reset();
            gunslingerExpression.Reset();
        }

        void ObserveGunslingerRecall(PlayerAvatar owner)
        {
            bool current = native.ExpressionActive(owner, 4);
            // Expression state is filtered with whether the owner holds a boombox and the current
            // time before it counts.
            bool accept = gunslingerExpression.Observe(
                BladerHoldingBoombox(owner), current, Time.timeAsDouble);
            // A recall input counts as locked only if accepted, the owner can use the role, the
            // game isn't paused, and the local owner has no menu open.
            bool locked = accept && native.CanUse(owner) && Time.timeScale > 0f &&
                          (!menuOpen || !NativeContext.IsLocal(owner));
            gunslingerRecall.Observe(current, locked, Time.timeAsDouble);
        }

        void TickGunslingerRecall()
        {
            KataItem source = gunslingerLastGun;
            // The recall is available only to the authority while the last gun is ready,
            // presented, has its equip and physics parts, and is neither equipping nor
            // unequipping.
            bool available = GunslingerAuthority && !gunslingerLeaving && gunslingerOwner &&
                source != null && source.Object && source.Ready && source.Presented && source.Equip && source.Phys &&
                !(bool)bladerEquipping.GetValue(source.Equip) && !(bool)bladerUnequipping.GetValue(source.Equip);
            bool carried = source != null && MedicEquipmentHeldByOwner(gunslingerOwner, source.Phys);
            // Take decides from availability, whether the owner already carries the gun, and the
            // time; nothing else runs unless it allows a recall.
            if (!gunslingerRecall.Take(available, carried, Time.timeAsDouble)) return;

            // A gun equipped by another player is never taken.
            if (source.Equip.IsEquipped() && source.Equip.GetOwnerPlayerAvatar() != gunslingerOwner) return;
            // Aborts while any other grabber is actively holding this gun.
            if (source.Phys.playerGrabbing.Any(g => g && g != gunslingerOwner.physGrabber && g.grabbed &&
                    gunslingerGrabbedObject.GetValue(g) as PhysGrabObject == source.Phys))
            {
                return;
            }
            if (source.Equip.IsEquipped())
            {
                // An equipped gun is only asked to unequip here; the teleport is left for a later
                // tick.
                source.Equip.RequestUnequip();
                return;
            }

            PlayerAvatar owner = gunslingerOwner;
            Transform vision = owner.PlayerVisionTarget ? owner.PlayerVisionTarget.VisionTransform : null;
            // Falls back to one unit above the avatar when there is no vision transform, and to
            // the body's forward when there is no local camera.
            Vector3 origin = vision ? vision.position : owner.transform.position + Vector3.up;
            Vector3 direction = owner.localCamera ? owner.localCamera.transform.forward : owner.transform.forward;
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            float distance = 0.8f;
            // Walls shorten the drop distance to the hit distance minus 0.2, but not below 0.15; a
            // hit at 0.5 gives 0.3, one at 0.25 gives 0.15. Players, controllers and the gun
            // itself are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance,
                         SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider.GetComponentInParent<PlayerAvatar>() &&
                    !hit.collider.GetComponentInParent<PlayerController>() &&
                    hit.collider.GetComponentInParent<PhysGrabObject>() != source.Phys)
                {
                    distance = Mathf.Min(distance, Mathf.Max(0.15f, hit.distance - 0.2f));
                }
            }

            // Spin and held pose are cleared before the teleport.
            gunslingerSpin.Reset();
            gunslingerHasPose = false;
            source.Phys.OverrideDeactivateReset();
            // Velocities are reset only on a non-kinematic body, so the gun arrives at rest.
            if (source.Phys.rb && !source.Phys.rb.isKinematic)
            {
                source.Phys.rb.linearVelocity = Vector3.zero;
                source.Phys.rb.angularVelocity = Vector3.zero;
            }
            // A direction within about 11 degrees of vertical uses world forward as the up hint,
            // which keeps LookRotation from degenerating.
            Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            source.Phys.Teleport(origin + direction * distance, Quaternion.LookRotation(direction, up));
            NativeRoleRpc.Send(source.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, owner.photonView.ViewID);
            Logger.LogInfo("Gunslinger ordinary Human Gun recalled; battery retained for " + native.Name(owner));
        }
        #region Gunslinger Recharge

        /// <summary>
        /// Host-side only, while enabled and ready and in the same room session that the native
        /// layer reports.
        /// </summary>
        bool GunslingerTruckAuthority =>
            base.enabled && hostReady && modEnabled.Value && native != null && GameManager.instance &&
            SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

        void InitializeGunslingerRecharge()
        {
            // Each private ChargingStation field is resolved with its expected type, so a changed
            // field fails at startup.
            gunslingerTruckCharge = GunslingerField(typeof(ChargingStation), "chargeFloat", typeof(float));
            gunslingerTruckTotal = GunslingerField(typeof(ChargingStation), "chargeTotal", typeof(int));
            gunslingerTruckCost = GunslingerField(typeof(ChargingStation), "batteryChargeCost", typeof(float));
            gunslingerTruckSegments = GunslingerField(typeof(ChargingStation), "chargeSegments", typeof(int));
            gunslingerTruckSegment = GunslingerField(typeof(ChargingStation), "chargeSegmentCurrent", typeof(int));
            gunslingerTruckLastSegment = GunslingerField(typeof(ChargingStation), "lastSentSegment", typeof(int));
            gunslingerTruckCrystals = GunslingerField(typeof(ChargingStation), "crystals", typeof(List<Transform>));
            gunslingerTruckCrystalsUpdate = AccessTools.Method(
                typeof(ChargingStation), "CrystalsItShouldHave")
                ?? throw new MissingMethodException("ChargingStation.CrystalsItShouldHave");
            foreach (string[] binding in new[]
                     {
                         new[] { "Start", nameof(GunslingerTruckStartPostfix) },
                         new[] { "ChargeItems", nameof(GunslingerTruckChargePostfix) }
                     })
            {
                gunslingerPatches.Patch(
                    AccessTools.Method(typeof(ChargingStation), binding[0]), null,
                    new HarmonyMethod(typeof(Plugin), binding[1]));
            }
            // Adds the same restore as a prefix on ChargeItems, so the saved fraction is restored
            // before the station charges.
            gunslingerPatches.Patch(
                AccessTools.Method(typeof(ChargingStation), "ChargeItems"),
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerTruckStartPostfix)));
        }

        bool TryGunslingerRecharge()
        {
            // gunslingerReloading blocks re-entry while a recharge is running; the shop and an
            // upgrade restart block it too.
            if (gunslingerReloading || !GunslingerHeld() || !StatsManager.instance ||
                SemiFunc.RunIsShop() || !RunManager.instance ||
                (bool)agentUpgradeRestarting.GetValue(RunManager.instance)) return false;
            ChargingStation station = ChargingStation.instance;
            ItemBattery battery = gunslingerGun.Battery;
            if (!station || !battery || battery.isUnchargable) return false;
            // Restores the saved fraction first, so the quote reads the real station charge.
            RestoreGunslingerTruckFraction(station);

            float truckFraction = (float)gunslingerTruckCharge.GetValue(station);
            float truckCost = (float)gunslingerTruckCost.GetValue(station);
            float rapidCredit = GunslingerRapidCredit(battery);
            // Quote gives the battery charge to add and the station fraction to take up front; no
            // recharge happens if it fails.
            if (!GunslingerRechargeRules.Quote(battery.batteryLife, truckCost, truckFraction,
                    rapidCredit, out float charge, out float spent)) return false;
            gunslingerReloading = true;
            try
            {
                // The full quoted fraction is debited and saved before the battery is charged.
                gunslingerTruckCharge.SetValue(station, truckFraction - spent);
                SaveGunslingerTruckCharge(station);
                float accepted = battery.ReceiveCharge(charge);
                // Rejects a non-finite, negative, or over-quote result, allowing 0.001 of slack;
                // the finally block still clears the guard.
                if (!GunslingerRechargeRules.Finite(accepted) || accepted < 0f || accepted > charge + 0.001f)
                    throw new InvalidOperationException("Native Human Gun recharge returned an invalid amount.");
                float rapidPaid = GunslingerRapidRules.PaidEnergy(
                    Mathf.Min(accepted, charge), rapidCredit);
                // The final station cost is the rapid-paid energy times the station's battery cost
                // times 0.75.
                float native = rapidPaid * truckCost * 0.75f;
                GunslingerRapidCredit(battery);
                float latest = (float)gunslingerTruckCharge.GetValue(station);
                // Refunds the upfront debit and charges the computed cost against the latest
                // fraction: 0.5 start, 0.2 spent and a cost of 0.15 ends at 0.35. The result is
                // clamped to 0..1.
                gunslingerTruckCharge.SetValue(station, Mathf.Clamp01(latest + spent - native));
                SaveGunslingerTruckCharge(station);
                if (accepted > 0f)
                {
                    // Battery, chambers and HUD are synced only when some charge was accepted.
                    SetGunKataBattery(battery, battery.batteryLife);
                    if (battery.batteryLife >= 99.999f)
                    {
                        gunslingerLoaded.SetValue(gunslingerRevolver, 63);
                        gunslingerPreviousRounds.SetValue(gunslingerRevolver, 6);
                    }
                    SyncGunslingerChambers();
                }
                // Segment display and crystals are synced even when nothing was accepted, since
                // the fraction was rewritten.
                SyncGunslingerTruckCharge(station);
                return accepted > 0f;
            }
            finally
            {
                gunslingerReloading = false;
            }
        }

        void SaveGunslingerTruckCharge(ChargingStation station)
        {
            if (!station || !StatsManager.instance) return;
            float fraction = (float)gunslingerTruckCharge.GetValue(station);
            // Non-finite or out-of-range fractions are never saved.
            if (!GunslingerRechargeRules.Finite(fraction) || fraction < 0f || fraction > 1f) return;
            // Stores the fraction as an integer ceiling, written to the station and to both
            // run-stat keys, plus a residual, so RestoreFraction can rebuild the exact value
            // later.
            int ceiling = GunslingerRechargeRules.SavedCeiling(fraction);
            gunslingerTruckTotal.SetValue(station, ceiling);
            var stats = StatsManager.instance.runStats;
            stats["chargingStationChargeTotal"] = ceiling;
            stats[GunslingerChargeBaseKey] = ceiling;
            stats[GunslingerChargeResidualKey] =
                GunslingerRechargeRules.ResidualMicros(fraction, ceiling);
        }

        static void GunslingerTruckChargePostfix(ChargingStation __instance)
        {
            Plugin plugin = Current;
            // Saves only after the plugin has saved once, shown by the residual key being present.
            if (!plugin || !plugin.GunslingerTruckAuthority || !StatsManager.instance ||
                !StatsManager.instance.runStats.ContainsKey(GunslingerChargeResidualKey)) return;
            plugin.SaveGunslingerTruckCharge(__instance);
        }

        static void GunslingerTruckStartPostfix(ChargingStation __instance)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.GunslingerTruckAuthority || !StatsManager.instance ||
                SemiFunc.RunIsShop()) return;
            plugin.RestoreGunslingerTruckFraction(__instance);
        }

        void RestoreGunslingerTruckFraction(ChargingStation station)
        {
            // Runs once per station instance and skips stations with no battery cost.
            if (gunslingerTruckRestored == station || !station || !GunslingerTruckAuthority ||
                !StatsManager.instance || SemiFunc.RunIsShop() ||
                (float)gunslingerTruckCost.GetValue(station) <= 0f) return;
            // Marked before the stats lookup, so a station with no saved keys isn't retried.
            gunslingerTruckRestored = station;
            var stats = StatsManager.instance.runStats;
            if (!stats.TryGetValue(GunslingerChargeBaseKey, out int basis) ||
                !stats.TryGetValue(GunslingerChargeResidualKey, out int residual)) return;
            int available = (int)gunslingerTruckTotal.GetValue(station);
            // Rebuilds the fraction from the saved base and residual and the station's current
            // total, then saves it and syncs the display.
            gunslingerTruckCharge.SetValue(
                station, GunslingerRechargeRules.RestoreFraction(basis, residual, available));
            SaveGunslingerTruckCharge(station);
            SyncGunslingerTruckCharge(station);
        }

        void SyncGunslingerTruckCharge(ChargingStation station)
        {
            float fraction = (float)gunslingerTruckCharge.GetValue(station);
            int segments = (int)gunslingerTruckSegments.GetValue(station);
            // Segments needed for the fraction, capped at 255 to fit the byte RPC: 0.42 with 10
            // segments gives 5.
            int requested = Mathf.Clamp(Mathf.CeilToInt(fraction * segments), 0, Math.Min(segments, 255));
            gunslingerTruckSegment.SetValue(station, requested);
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView network = station.GetComponent<PhotonView>();
                if (!network || !PhotonNetwork.InRoom) throw new InvalidOperationException("Truck charging station view is not ready.");
                // Removes earlier buffered segment RPCs before sending a buffered one, so late
                // joiners get only the latest value.
                PhotonNetwork.RemoveBufferedRPCs(network.ViewID, "ChargingStationSegmentChangedRPC", null);
                NativeRoleRpc.Send(station.gameObject, "ChargingStationSegmentChangedRPC", RpcTarget.AllBuffered, (byte)requested);
            }
            // Records the segment as already sent, matching what was just broadcast.
            gunslingerTruckLastSegment.SetValue(station, requested);
            List<Transform> crystals = (List<Transform>)gunslingerTruckCrystals.GetValue(station);
            // Calls the crystal update until the crystal count stops changing, at most as many
            // times as there were crystals at the start; an empty list is never updated.
            for (int pass = crystals.Count; pass > 0; pass--)
            {
                int before = crystals.Count;
                gunslingerTruckCrystalsUpdate.Invoke(station, null);
                if (crystals.Count == before) break;
            }
        }
        #endregion

        #endregion

        #region Influencer
        /// <summary>
        /// Also false once initialization has recorded an error, which disables every Influencer
        /// path gated on it.
        /// </summary>
        bool InfluencerAuthority => base.enabled && hostReady && modEnabled.Value && native != null &&
            influencerError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() &&
            session == native.Room;

        void InitializeInfluencer()
        {
            try
            {
                // Required walkie-talkie fields are checked before any patch is applied.
                foreach (string name in new[] { "inThisWalkie", "cameraPosition", "disabled", "otherWalkie" })
                    RequiredField(typeof(ItemWalkieTalkie), name);
                influencerPatches = new Harmony("Guest-Role.influencer");
                InitializeInfluencerEquipment();
                InitializeInfluencerAI();
                InitializeInfluencerPriority();
                InitializeInfluencerDamage();
                InitializeInfluencerStamina();
                InitializeInfluencerFollow();
            }
            catch (Exception ex)
            {
                // Keeps the base exception's message and removes any patches the failed steps had
                // already applied.
                influencerError = ex.GetBaseException().Message;
                influencerPatches?.UnpatchSelf();
                Logger.LogError("Influencer initialization failed: " + ex);
            }
        }

        void SelectInfluencer(string id)
        {
            // Reselecting the same id keeps the current state.
            if (influencerSelected == id) return;
            // Connection, stamina and equipment are torn down before the owner is cleared and the
            // new id is stored.
            ClearInfluencerConnection();
            ResetInfluencerStamina();
            CleanupInfluencerEquipment();
            influencerOwner = null;
            influencerSelected = id;
        }
        #endregion
    }
}
