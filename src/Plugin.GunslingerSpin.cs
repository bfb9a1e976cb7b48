/*
 * Drives the Gunslinger role's gun. It picks an aim point among spawned enemies that both the
 * camera and the muzzle can see. It rewrites grab-rotation input and torque with Harmony
 * transpilers and counts spins of the held gun to trigger recharges. It also shows the out-of-ammo
 * gun in its idle pose, carries battery energy across levels, names and gates the equipment,
 * queues the role fee and keeps the grip updated. The grab, torque and grip callbacks are static
 * and reach shared instance state through Current; the grab and torque ones leave other grabbers'
 * grabs unchanged by matching gunslingerOwner's grabber and gunslingerGun. Transpilers throw
 * InvalidOperationException unless their instruction pattern matches exactly as expected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using ExitGames.Client.Photon;

namespace GuestMedic {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Each enemy supplies candidate points: its physics midpoint, its center transform, and
        /// the bounds centers of enabled, non-trigger colliders on the enemy and its physics
        /// object. A point must pass GunslingerRules.Candidate, beat the current best through
        /// GunslingerRules.Better, and then be visible from both the eye and the muzzle. Returns
        /// false with a default target when the camera, muzzle or director is missing, or when no
        /// point qualifies.
        /// </summary>
        private bool FindGunslingerTarget(out Vector3 target) {
            target = default; Transform camera = GunslingerView();
            if (!camera || !gunslingerGun.Muzzle || !EnemyDirector.instance) return false;
            Vector3 eye = camera.position, aim = camera.forward, muzzle = gunslingerGun.Muzzle.position;
            // Non-finite positions would turn every dot product and raycast below into NaN.
            if (!Finite(eye) || !Finite(aim) || !Finite(muzzle)) return false;
            // best starts at -1, the lowest possible dot of two unit vectors, and pairs with
            // bestDistance as the squared range of the chosen point.
            bool found = false; float best = -1f, bestDistance = float.PositiveInfinity;
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned) {
                if (!parent || !parent.gameObject.activeInHierarchy || gunslingerParentEnemy.GetValue(parent) as Enemy is not { } enemy || !enemy || !enemy.gameObject.activeInHierarchy) continue;
                // The reflected death flags are matched with "is true", so a null or non-bool
                // value counts as alive.
                if (gunslingerEnemyHealth.GetValue(enemy) as EnemyHealth is not { } health || !health || gunslingerEnemyDead.GetValue(health) is true || gunslingerEnemyDying.GetValue(health) is true) continue;
                EnemyRigidbody body = gunslingerEnemyBody.GetValue(enemy) as EnemyRigidbody;
                PhysGrabObject physical = body ? gunslingerBodyObject.GetValue(body) as PhysGrabObject : null;
                List<Vector3> points = new();
                if (physical) points.Add(physical.transform.TransformPoint(physical.midPointOffset));
                if (enemy.CenterTransform) points.Add(enemy.CenterTransform.position);
                // Trigger colliders are skipped because GunslingerSight's raycasts ignore triggers
                // and could never hit them.
                foreach (Collider collider in enemy.GetComponentsInChildren<Collider>()) if (collider && collider.enabled && !collider.isTrigger) points.Add(collider.bounds.center);
                if (physical) foreach (Collider collider in physical.GetComponentsInChildren<Collider>()) if (collider && collider.enabled && !collider.isTrigger) points.Add(collider.bounds.center);
                foreach (Vector3 point in points) {
                    if (!Finite(point)) continue;
                    Vector3 delta = point - eye;
                    // dot is the cosine between the aim and the point: dead ahead gives 1, and 90
                    // degrees off gives 0. The squared distance avoids a square root.
                    float squared = delta.sqrMagnitude, dot = Vector3.Dot(aim, delta.normalized);
                    // The raycast checks come last, after the cheap rule tests. The eye impact is
                    // discarded; only the muzzle impact is kept.
                    if (!GunslingerRules.Candidate(dot, squared) || !GunslingerRules.Better(dot, squared, best, bestDistance) || !GunslingerSight(eye, point, enemy, physical, out Vector3 impact) || !GunslingerSight(muzzle, point, enemy, physical, out Vector3 fire)) continue;
                    // The target is the first spot where the muzzle ray strikes the enemy's own
                    // collider, which can differ from the sampled point.
                    best = dot; bestDistance = squared; target = fire; found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Casts every hit from origin toward point, 0.02 units past it so a surface lying exactly
        /// at the point still registers. Colliders owned by the enemy or its body record the
        /// nearest hit; any other non-ignored collider counts as a blocker. The point is visible
        /// when an owned hit exists and no blocker is more than 0.001 nearer. For example, owned at
        /// 5.0 and a wall at 4.9995 is visible, but a wall at 4.9 blocks.
        /// </summary>
        private bool GunslingerSight(Vector3 origin, Vector3 point, Enemy enemy, PhysGrabObject body, out Vector3 impact) {
            impact = point; Vector3 delta = point - origin; float distance = delta.magnitude;
            // A near-zero distance would divide by zero when normalising the direction.
            if (distance <= .001f) return false;
            float candidate = float.PositiveInfinity, blocker = float.PositiveInfinity; Vector3 candidatePoint = point;
            // RaycastAll returns hits in no guaranteed order, so the nearest hits are tracked by
            // minimum instead of taking the first.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, delta / distance, distance + .02f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
                Collider collider = hit.collider; if (!collider || GunslingerIgnoreCollider(collider)) continue; Transform transform = collider.transform;
                // Because && binds tighter than ||, the body test only runs when body is non-null.
                bool owned = transform.IsChildOf(enemy.transform) || body && transform.IsChildOf(body.transform) || collider.GetComponentInParent<Enemy>() == enemy;
                if (owned && hit.distance < candidate) { candidate = hit.distance; candidatePoint = hit.point; }
                else if (!owned) blocker = Mathf.Min(blocker, hit.distance);
            }
            if (float.IsPositiveInfinity(candidate) || blocker < candidate - .001f) return false;
            impact = candidatePoint; return true;
        }
        /// <summary>
        /// Finds exactly one yaw site, where this.mouseTurningVelocity.x is negated and fed with a
        /// local and transform.up into AngleAxis. It then finds the rotation step: either the
        /// single SlerpUnclamped, with identity and fixedDeltaTime at fixed offsets before it, or,
        /// when there is none, a Slerp(identity, local, local) following one Slerp that multiplies
        /// deltaTime by 20. A call passing the value and the grabber is inserted after each site.
        /// </summary>
        private static IEnumerable<CodeInstruction> GunslingerTurningTranspiler(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.ToList();
            MethodInfo unclamped = AccessTools.Method(typeof(Quaternion), "SlerpUnclamped", new[] { typeof(Quaternion), typeof(Quaternion), typeof(float) }), slerp = AccessTools.Method(typeof(Quaternion), "Slerp", new[] { typeof(Quaternion), typeof(Quaternion), typeof(float) }),
                identity = AccessTools.PropertyGetter(typeof(Quaternion), nameof(Quaternion.identity)), fixedDelta = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime)), delta = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            FieldInfo velocity = AccessTools.Field(typeof(PhysGrabber), "mouseTurningVelocity"), x = AccessTools.Field(typeof(Vector3), nameof(Vector3.x)); MethodInfo up = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.up)), angleAxis = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.AngleAxis), new[] { typeof(float), typeof(Vector3) });
            // Range(2, Count-6) yields indexes 2 through Count-5, which keeps both index-2 and
            // index+4 inside the list.
            int[] yawSites = Enumerable.Range(2, Math.Max(0, code.Count - 6)).Where(index => code[index - 2].opcode == OpCodes.Ldarg_0 && code[index - 1].opcode == OpCodes.Ldflda && Equals(code[index - 1].operand, velocity) && code[index].opcode == OpCodes.Ldfld && Equals(code[index].operand, x)
                && code[index + 1].opcode == OpCodes.Neg && GunslingerLoadLocal(code[index + 2]) && code[index + 3].Calls(up) && code[index + 4].Calls(angleAxis)).ToArray();
            if (velocity is null || x is null || yawSites.Length != 1) throw new InvalidOperationException("Native horizontal grab rotation input changed.");
            int[] signedStep = Enumerable.Range(0, code.Count).Where(index => code[index].Calls(unclamped)).ToArray();
            int stepIndex;
            if (signedStep.Length == 1 && signedStep[0] >= 7 && code[signedStep[0] - 7].Calls(identity) && code[signedStep[0] - 5].Calls(fixedDelta)) stepIndex = signedStep[0];
            else if (signedStep.Length == 0) {
                int[] deltaMultiply = Enumerable.Range(5, Math.Max(0, code.Count - 5)).Where(index => code[index].Calls(slerp) && code[index - 5].Calls(identity) && GunslingerLoadLocal(code[index - 4]) && code[index - 3].Calls(delta)
                    && code[index - 2].opcode == OpCodes.Ldc_R4 && Equals(code[index - 2].operand, 20f) && code[index - 1].opcode == OpCodes.Mul).ToArray();
                int[] deltaInput = Enumerable.Range(3, Math.Max(0, code.Count - 3)).Where(index => code[index].Calls(slerp) && code[index - 3].Calls(identity) && GunslingerLoadLocal(code[index - 2]) && GunslingerLoadLocal(code[index - 1])).ToArray();
                if (deltaMultiply.Length != 1 || deltaInput.Length != 1 || deltaInput[0] <= deltaMultiply[0]) throw new InvalidOperationException("Native input-delta rotation smoothing changed.");
                stepIndex = deltaInput[0];
            } else throw new InvalidOperationException("Native input-delta rotation smoothing changed.");
            // The yaw input has to be read before the step is built, or the instructions no longer
            // match the expected shape.
            if (yawSites[0] >= stepIndex) throw new InvalidOperationException("Native rotation input order changed.");
            // Each inserted Ldarg_0 plus call consumes the value just pushed together with the
            // grabber and returns a value of the same type, so the stack shape downstream is
            // unchanged.
            for (int index = 0; index < code.Count; index++) { yield return code[index];
                if (index == yawSites[0]) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(GunslingerHorizontalInput))); }
                if (index == stepIndex) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(GunslingerTurnStep))); }
            }
        }
        /// <summary>
        /// Only plain local loads count; address loads such as ldloca do not match.
        /// </summary>
        private static bool GunslingerLoadLocal(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldloc || instruction.opcode == OpCodes.Ldloc_S || instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Ldloc_3;
        /// <summary>
        /// Zeroes the horizontal turn input only while the owner's grabber holds the gunslinger
        /// gun; otherwise the input passes through unchanged.
        /// </summary>
        private static float GunslingerHorizontalInput(float horizontal, PhysGrabber grabber) {
            GunslingerRefreshPrefix(); Plugin p = Current; return p && grabber && p.GunslingerHeld() && grabber == p.gunslingerOwner.physGrabber && p.gunslingerGrabbedObject.GetValue(grabber) as PhysGrabObject == p.gunslingerGun.Phys ? 0f : horizontal;
        }
        private static Quaternion GunslingerTurnStep(Quaternion step, PhysGrabber grabber) {
            GunslingerRefreshPrefix(); Plugin p = Current; if (!p || !p.GunslingerHeld() || grabber != p.gunslingerOwner.physGrabber || p.gunslingerGrabbedObject.GetValue(grabber) as PhysGrabObject != p.gunslingerGun.Phys) return step;
            // ToAngleAxis reports 0 to 360 degrees, so 350 becomes -10. The step is then scaled
            // eightfold and clamped, so 5 degrees becomes 40 and 20 degrees becomes 90.
            step.ToAngleAxis(out float degrees, out Vector3 axis); if (!Finite(axis) || degrees < .001f) return step; if (degrees > 180f) degrees -= 360f;
            return Quaternion.AngleAxis(Mathf.Clamp(degrees * 8f, -90f, 90f), axis);
        }
        /// <summary>
        /// Requires exactly one Quaternion multiply whose right operand is Inverse(argument 2).
        /// After it, the patched method's first two arguments are pushed as the PhysGrabObject and
        /// PhysGrabber for GunslingerTorqueError, which returns the error rotation in the same
        /// stack slot.
        /// </summary>
        private static IEnumerable<CodeInstruction> GunslingerTorqueTranspiler(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.ToList(); MethodInfo multiply = AccessTools.Method(typeof(Quaternion), "op_Multiply", new[] { typeof(Quaternion), typeof(Quaternion) }), inverse = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Inverse), new[] { typeof(Quaternion) });
            int[] sites = Enumerable.Range(0, code.Count).Where(index => code[index].Calls(multiply)).ToArray();
            if (sites.Length != 1 || sites[0] < 2 || !code[sites[0] - 1].Calls(inverse) || code[sites[0] - 2].opcode != OpCodes.Ldarg_2) throw new InvalidOperationException("Native grab torque rotation error changed.");
            for (int index = 0; index < code.Count; index++) { yield return code[index];
                if (index == sites[0]) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldarg_1); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(GunslingerTorqueError))); }
            }
        }
        private static Quaternion GunslingerTorqueError(Quaternion error, PhysGrabObject physical, PhysGrabber grabber) {
            // q and -q describe the same rotation, but a negative w gives an angle above 180
            // degrees, which would make the torque turn the long way round. Negating all four
            // components keeps the short path, only while rotating the held gunslinger gun.
            Plugin p = Current; return !p || !p.GunslingerHeld() || !grabber || !grabber.isRotating || grabber != p.gunslingerOwner.physGrabber || physical != p.gunslingerGun.Phys || p.gunslingerGrabbedObject.GetValue(grabber) as PhysGrabObject != physical ? error : error.w < 0f ? new Quaternion(-error.x, -error.y, -error.z, -error.w) : error;
        }
        /// <summary>
        /// Measures the gun's rotation relative to the camera, so turning the view doesn't count as
        /// spin. It diffs that against the previous tick and splits the change into signed degrees
        /// about the axis's x component and unsigned degrees off it. Those go to
        /// gunslingerSpin.Step, and a true result triggers a recharge. Any exception goes to
        /// FailGunslinger.
        /// </summary>
        private void TickGunslingerSpinSafely() { try { RefreshGunslingerHeldGun(); Transform camera = GunslingerView();
            // Clearing the pose and spin state makes the next valid tick start from a fresh
            // baseline instead of counting rotation that happened while paused or not rotating.
            if (!GunslingerHeld() || !camera || !gunslingerOwner.physGrabber.isRotating || Time.timeScale <= 0f || menuOpen && NativeContext.IsLocal(gunslingerOwner)) { gunslingerHasPose = false; gunslingerSpin.Reset(); return; }
            Quaternion relative = Quaternion.Inverse(camera.rotation) * gunslingerGun.Phys.rb.rotation;
            // The first tick only records a baseline, since there is nothing to diff against yet.
            if (!gunslingerHasPose) { gunslingerLastRelative = relative; gunslingerHasPose = true; return; }
            Quaternion change = relative * Quaternion.Inverse(gunslingerLastRelative); gunslingerLastRelative = relative;
            change.ToAngleAxis(out float angle, out Vector3 axis); if (angle > 180f) angle -= 360f; if (!Finite(axis)) return;
            // With axis (1,0,0) and 30 degrees, this gives x=30 and nonX=0. With axis (0.6,0.8,0)
            // and -10 degrees, it gives x=-6 and nonX=8.
            double xDegrees = axis.x * angle, nonXDegrees = Math.Sqrt((double)(axis.y * axis.y + axis.z * axis.z)) * Math.Abs(angle);
            if (!gunslingerSpin.Step(xDegrees, nonXDegrees, Time.timeAsDouble, true)) return;
            TryGunslingerRecharge();
        } catch (Exception exception) { FailGunslinger(exception); } }

        private void InitializeGunslingerEmptyPose() {
            // GunslingerPoseState swaps the raw value 1 for 0, so the enum must still map Idle to
            // 0 and OutOfAmmo to 1.
            if (gunslingerPoseState is null || !gunslingerPoseState.FieldType.IsEnum || Convert.ToInt32(Enum.Parse(gunslingerPoseState.FieldType, "Idle")) != 0 || Convert.ToInt32(Enum.Parse(gunslingerPoseState.FieldType, "OutOfAmmo")) != 1)
                throw new InvalidOperationException("Human Gun pose state contract changed.");
            foreach (string name in new[] { "UpdateMaster", "AimTargetUpdate" }) gunslingerPatches.Patch(AccessTools.Method(typeof(ItemGun), name), transpiler: new HarmonyMethod(typeof(Plugin), nameof(GunslingerEmptyPoseTranspiler)));
        }
        /// <summary>
        /// Stands in for the pose-state field read. OutOfAmmo (1) is reported as Idle (0) only
        /// under authority while this gun is the held gunslinger gun.
        /// </summary>
        private static int GunslingerPoseState(ItemGun gun) {
            int state = Convert.ToInt32(gunslingerPoseState.GetValue(gun)); Plugin p = Current;
            if (state != 1 || !p || !p.GunslingerAuthority) return state;
            p.RefreshGunslingerHeldGun();
            return p.GunslingerHeld() && p.IsGunslingerGun(gun) ? 0 : state;
        }
        /// <summary>
        /// Each ldfld of the state field pops the gun reference and pushes an int, as the static
        /// call replacing it does, so the stack shape stays the same. UpdateMaster must hold 2 such
        /// reads and AimTargetUpdate 1.
        /// </summary>
        private static IEnumerable<CodeInstruction> GunslingerEmptyPoseTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            List<CodeInstruction> code = instructions.ToList(); int expected = __originalMethod.Name == "UpdateMaster" ? 2 : __originalMethod.Name == "AimTargetUpdate" ? 1 : 0;
            List<CodeInstruction> sites = code.Where(item => item.opcode == OpCodes.Ldfld && Equals(item.operand, gunslingerPoseState)).ToList();
            if (expected == 0 || sites.Count != expected) throw new InvalidOperationException("Human Gun empty-pose branches changed; refusing an ambiguous patch.");
            foreach (CodeInstruction item in sites) { item.opcode = OpCodes.Call; item.operand = AccessTools.Method(typeof(Plugin), nameof(GunslingerPoseState)); }
            return code;
        }

        private KataItem GunslingerEquipment(Component component) {
            return component && gunslingerSupply != null && gunslingerSupply.Object == component.gameObject ? gunslingerSupply : null;
        }

        /// <summary>
        /// Energy and rapid credit are keyed by the item's owner, and are stored only for a ready
        /// item that has a battery.
        /// </summary>
        private void RememberGunslingerEnergy() {
            KataItem item = gunslingerSupply;
            if (item is { Ready: true } && item.Battery) {
                gunslingerEnergy.Remember(item.Owner, item.Battery.batteryLife);
                gunslingerRapidCarry[item.Owner] = GunslingerRapidCredit(item.Battery);
            }
        }

        /// <summary>
        /// The stored rapid credit defaults to 0 when none was saved, because TryGetValue leaves
        /// its out value at default. After restoring, the revolver's battery-update method is
        /// invoked through reflection.
        /// </summary>
        private void RestoreGunslingerEnergy(KataItem item) {
            if (!item.Object || !item.Battery || !gunslingerEnergy.TryGet(item.Owner, out float carried)) return;
            SetGunKataBattery(item.Battery, carried);
            gunslingerRapidCarry.TryGetValue(item.Owner, out float appliedRapid);
            gunslingerRapid.GetValue(item.Battery, _ => new GunslingerRapidRules()).Restore(carried, appliedRapid);
            ItemGunRevolver gun = item.Object.GetComponent<ItemGunRevolver>();
            gunslingerBatteryUpdate.Invoke(gun, null);
        }

        /// <summary>
        /// Only the gunslinger's equipment gets its battery init coroutine wrapped by
        /// FinishGunslingerBattery.
        /// </summary>
        private static void GunslingerBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result) {
            if (Current && Current.GunslingerEquipment(__instance) is not null) __result = FinishGunslingerBattery(__instance, __result);
        }

        /// <summary>
        /// On the host, the item gets its unique name once: a prefix, a 32-hex-digit GUID and "/1",
        /// recorded in gunslingerNames. Returning false skips the original, even when naming
        /// throws.
        /// </summary>
        private static bool GunslingerFetchNamePrefix(ItemAttributes itemAttributes, int photonViewID) {
            Plugin p = Current; KataItem item = p ? p.GunslingerEquipment(itemAttributes) : null;
            if (item is null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            try {
                if (item.Name is null) { item.Name = "GuestRoleGunslinger-" + Guid.NewGuid().ToString("N") + "/1"; p.gunslingerNames.Add(item.Name); }
                PunManager.instance.SetItemName(item.Name, itemAttributes, photonViewID);
            } catch (Exception exception) { p.FailGunslinger(exception); }
            return false;
        }

        /// <summary>
        /// For tracked gunslinger names, removal goes through BladerPersistenceRules against the
        /// item, the battery stats and the taken-names list, and the original is skipped.
        /// </summary>
        private static bool GunslingerRemovePrefix(StatsManager __instance, string instanceName) {
            Plugin p = Current;
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || !p.gunslingerNames.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }

        /// <summary>
        /// __1 is a Photon view ID. The host lets the equipment be equipped only by a Gunslinger
        /// avatar; returning false skips the original.
        /// </summary>
        private static bool GunslingerEquipPrefix(ItemEquippable __instance, int __1) {
            Plugin p = Current; if (!p || p.GunslingerEquipment(__instance) is null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            PlayerAvatar avatar = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            return p.IsGunslinger(avatar);
        }

        private void InitializeGunslingerFee() {
            // Priority.First lets the fee prefix see the level change before other prefixes run.
            gunslingerPatches.Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.ChangeLevel)),
                new HarmonyMethod(typeof(Plugin), nameof(GunslingerFeeExitPrefix)) { priority = Priority.First });
        }

        private void ResetGunslingerFee() {
            gunslingerFee.Reset();
            gunslingerFeeRoom = native?.Room;
        }

        private void GunslingerFeeContext() {
            // A different room object means a new session, so fee state from the old room is
            // dropped.
            if (!ReferenceEquals(gunslingerFeeRoom, native?.Room)) ResetGunslingerFee();
        }

        private static void GunslingerFeeExitPrefix(RunManager __instance, bool __0, bool __1, RunManager.ChangeLevelType __2) {
            Plugin p = Current; if (!p || !p.GunslingerAuthority) return;
            p.GunslingerFeeContext();
            p.QueueRoleFee(p.gunslingerFee, p.gunslingerSelected, __instance, __0, __1, __2, "Gunslinger");
        }

        private void TickGunslingerFeeSafely() {
            if (!GunslingerAuthority) return;
            GunslingerFeeContext();
            TickRoleFee(gunslingerFee, "Gunslinger");
        }

        private void InitializeGunslingerGrip() {
            // The reflected grip fields are resolved before any hook can run UpdateGunslingerGrip.
            // FixedUpdate gets the same callback as a postfix.
            gunslingerGripLocal = GunslingerField(typeof(PhysGrabber), "localGrabPosition", typeof(Vector3));
            gunslingerGripTransform = GunslingerField(typeof(PhysGrabber), "grabbedObjectTransform", typeof(Transform));
            gunslingerGripRevision = GunslingerField(typeof(PhysGrabber), "grabRevision", typeof(int));
            gunslingerGripPoint = GunslingerField(typeof(PhysGrabber), "physGrabPoint", typeof(Transform));
            gunslingerGripOverride = GunslingerField(typeof(PhysGrabber), "overrideGrabPointTransform", typeof(Transform));
            GunslingerPatch(typeof(PhysGrabber), "Update", nameof(GunslingerGripGrabberCallback));
            gunslingerPatches.Patch(AccessTools.Method(typeof(PhysGrabber), "FixedUpdate"), postfix: new HarmonyMethod(typeof(Plugin), nameof(GunslingerGripGrabberCallback)));
            GunslingerPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation", nameof(GunslingerGripPhysicsPrefix));
        }

        private static void GunslingerGripGrabberCallback(PhysGrabber __instance) {
            Plugin p = Current;
            // The null-conditional check yields null when there is no grip, which never equals the
            // instance. The callback therefore also runs for the owner's grabber when no grip
            // exists.
            if (!p || p.gunslingerGrip?.Grabber != __instance && (!p.gunslingerOwner || p.gunslingerOwner.physGrabber != __instance)) return;
            try { p.UpdateGunslingerGrip(); } catch (Exception exception) { p.FailGunslinger(exception); }
        }

        private static void GunslingerGripPhysicsPrefix(PhysGrabObject __instance) {
            Plugin p = Current;
            // This runs for the object in the active grip or the gunslinger gun's physics object;
            // failures go to FailGunslinger.
            if (!p || p.gunslingerGrip?.Object != __instance && p.gunslingerGun?.Phys != __instance) return;
            try { p.UpdateGunslingerGrip(); } catch (Exception exception) { p.FailGunslinger(exception); }
        }
    }
}
