using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Photon.Realtime;

namespace GuestMedic {
    public sealed partial class Plugin : BaseUnityPlugin {
        private void TryMuscleGnomeGrab(PhysGrabObject obj, PhysGrabber grabber) {
            if (!MuscleAuthority || muscleRules.Phase != MusclePhase.Active || !obj || !obj.gameObject.activeInHierarchy || !MuscleGripOwner(grabber, obj)) return;
            EnemyRigidbody rigidbody = obj.GetComponent<EnemyRigidbody>();
            if (!rigidbody || muscleMaintenance != null && muscleMaintenance.Contains(rigidbody)) return;
            Enemy body = muscleBodyEnemy.GetValue(rigidbody) as Enemy;
            EnemyGnome gnome = body ? body.GetComponent<EnemyGnome>() : null;
            if (!gnome || !gnome.gameObject.activeInHierarchy || muscleKilledGnomes.TryGetValue(gnome, out _)) return;
            EnemyHealth health = bomberEnemyHealth.GetValue(body) as EnemyHealth;
            if (!health || (int)bomberHealth.GetValue(health) <= 0 || (bool)bomberDead.GetValue(health) || (bool)bomberDying.GetValue(health)) return;
            // The gnome is marked before death is invoked, so a re-entrant grab cannot kill it
            // twice.
            muscleKilledGnomes.Add(gnome, new object());
            bomberHealth.SetValue(health, 0);
            muscleTickDeath.Invoke(health, new object[] { Vector3.zero });
        }

        private static void MuscleGnomeLinkPostfix(PhysGrabObject __instance, int __0, int __5, PhotonMessageInfo __6) {
            Plugin plugin = Current;
            // Link RPCs with a revision of zero or below are ignored.
            if (!plugin || !plugin.MuscleAuthority || !SemiFunc.IsMultiplayer() || !__instance || __5 <= 0) return;
            try {
                PhotonView view = PhotonView.Find(__0);
                PhysGrabber grabber = view ? view.GetComponent<PhysGrabber>() : null;
                // Only RPCs sent by the grabber view's owner count, and only for a strongman who
                // really holds this object.
                if (!grabber || !SemiFunc.OwnerOnlyRPC(__6, view) || !plugin.MuscleGripOwner(grabber, __instance)) return;
                MuscleGnomeLink link = plugin.muscleGnomeLinks.GetValue(grabber, _ => new MuscleGnomeLink());
                // A link RPC with the same object and revision has already been handled, so a
                // repeat is ignored.
                if (link.Object == __instance && link.Revision == __5) return;
                link.Object = __instance; link.Revision = __5;
                plugin.TryMuscleGnomeGrab(__instance, grabber);
            } catch (Exception exception) { plugin.FailMuscle(exception); }
        }

        private static void MuscleGnomeSoloPostfix(PhysGrabObject __instance, PhysGrabber __0) {
            Plugin plugin = Current;
            // This covers solo play only. In multiplayer the link RPC postfix does the same work.
            if (!plugin || !plugin.MuscleAuthority || SemiFunc.IsMultiplayer()) return;
            try { plugin.TryMuscleGnomeGrab(__instance, __0); } catch (Exception exception) { plugin.FailMuscle(exception); }
        }

        private static void MuscleGnomeSpawnPostfix(EnemyGnome __instance) {
            Plugin plugin = Current;
            // Clearing the mark on spawn lets a reused gnome instance be killed again.
            if (plugin) plugin.muscleKilledGnomes.Remove(__instance);
        }

        private void InitializeMuscleGrip() {
            // Setup fails at once when a required field is missing, instead of patching against a
            // changed API.
            if (muscleReleaseTimer == null || muscleHasShake == null || muscleEnemyBody == null || AccessTools.Field(typeof(EnemyParent), "Enemy") == null) {
                throw new MissingFieldException("Muscle enemy grab API changed.");
            }
            MusclePatch(typeof(EnemyRigidbody), "GrabReleaseShake", nameof(MuscleShakePrefix));
            MusclePatch(typeof(EnemyRigidbody), "GrabRelease", nameof(MuscleEnemyReleasePrefix));
            MusclePatch(typeof(EnemyRigidbody), "GrabReleaseRequestTick", nameof(MuscleReleaseTickPrefix));
            MuscleMaintenancePatch(typeof(EnemyRigidbody), "Teleport", nameof(MuscleTeleportPrefix));
            MuscleMaintenancePatch(typeof(EnemyParent), "Despawn", nameof(MuscleDespawnPrefix));
        }

        private void MuscleMaintenancePatch(System.Type type, string method, string prefix) {
            // Each maintenance prefix is paired with the finalizer that undoes its push.
            musclePatches.Patch(AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method), prefix: new HarmonyMethod(typeof(Plugin), prefix), finalizer: new HarmonyMethod(typeof(Plugin), nameof(MuscleMaintenanceFinalizer)));
        }

        private void ResetMuscleGrip() {
            ResetMuscleOverchargeAssist();
            muscleReleaseNotices.Clear();
            ResetMuscleElsa();
        }

        private bool MuscleHoldsEnemy(EnemyRigidbody body, out PhysGrabObject obj) {
            obj = null;
            // Enemies being teleported or despawned are treated as not held, so the hold patches
            // leave them to the original code.
            if (!MuscleAuthority || string.IsNullOrEmpty(muscleSelected) || !body || !body.gameObject.activeInHierarchy || muscleMaintenance != null && muscleMaintenance.Contains(body)) return false;
            obj = body.GetComponent<PhysGrabObject>();
            if (!obj || obj.playerGrabbing == null) return false;
            foreach (PhysGrabber grabber in obj.playerGrabbing) if (MuscleGripOwner(grabber, obj)) return true;
            return false;
        }

        private bool MuscleGripOwner(PhysGrabber grabber, PhysGrabObject obj) {
            // A grip counts only while the grabber is still grabbing this exact object and the
            // strongman role can be used.
            return grabber && grabber.grabbed && IsMuscle(grabber.playerAvatar) && native.CanUse(grabber.playerAvatar) && burgerHeld.GetValue(grabber) as PhysGrabObject == obj;
        }

        private void ReleaseOtherEnemyHolders(PhysGrabObject obj, float duration) {
            PhotonView view = obj.GetComponent<PhotonView>();
            if (!view) throw new MissingComponentException("Enemy grab PhotonView missing.");
            // The list is copied because forcing a release can change playerGrabbing while the
            // loop runs.
            foreach (PhysGrabber grabber in obj.playerGrabbing.ToArray()) {
                if (!grabber || MuscleGripOwner(grabber, obj)) continue;
                double now = Time.unscaledTimeAsDouble;
                // Each grabber is re-sent a release for the same object at most once per 0.25 s,
                // rather than every call.
                if (muscleReleaseNotices.TryGetValue(grabber, out MuscleReleaseNotice notice) && notice.Object == obj && now < notice.Until) continue;
                // In multiplayer the release goes through OverrideGrabRelease. Solo play releases
                // directly.
                if (SemiFunc.IsMultiplayer()) grabber.OverrideGrabRelease(view.ViewID, duration);
                else grabber.ReleaseObject(view.ViewID, duration);
                muscleReleaseNotices[grabber] = new MuscleReleaseNotice { Object = obj, Until = now + 0.25 };
            }
        }

        private static bool MuscleEnemyReleasePrefix(EnemyRigidbody __instance, float __1) {
            Plugin plugin = Current; if (!plugin) return true;
            try {
                if (!plugin.MuscleHoldsEnemy(__instance, out PhysGrabObject obj)) return true;
                // The original release is skipped, so the strongman keeps the enemy while everyone
                // else is made to let go.
                plugin.ReleaseOtherEnemyHolders(obj, __1); return false;
            }
            catch (Exception exception) { plugin.FailMuscle(exception); return true; }
        }

        private static bool MuscleShakePrefix(EnemyRigidbody __instance) {
            Plugin plugin = Current; if (!plugin) return true;
            try {
                if (!plugin.MuscleHoldsEnemy(__instance, out PhysGrabObject obj)) return true;
                // The release is forced only while a shake is pending and its timer has run out.
                // The original shake is skipped either way.
                if ((bool)muscleHasShake.GetValue(__instance) && (float)muscleReleaseTimer.GetValue(__instance) < 0f) plugin.ReleaseOtherEnemyHolders(obj, 0.1f);
                return false;
            } catch (Exception exception) { plugin.FailMuscle(exception); return true; }
        }

        private static bool MuscleReleaseTickPrefix(EnemyRigidbody __instance) {
            Plugin plugin = Current; if (!plugin) return true;
            try {
                if ((float)muscleReleaseTimer.GetValue(__instance) < 0f || !plugin.MuscleHoldsEnemy(__instance, out PhysGrabObject obj)) return true;
                // Setting the timer to -1 stops this request from firing again on the next tick.
                plugin.ReleaseOtherEnemyHolders(obj, 0.1f); muscleReleaseTimer.SetValue(__instance, -1f); return false;
            } catch (Exception exception) { plugin.FailMuscle(exception); return true; }
        }

        private static void BeginMuscleMaintenance(EnemyRigidbody body, out int state) {
            // The state records the list length before the push. A nested maintenance call, such
            // as a teleport during a despawn, gets its own restore point.
            muscleMaintenance ??= new List<EnemyRigidbody>(); state = muscleMaintenance.Count; muscleMaintenance.Add(body);
        }
        private static void MuscleTeleportPrefix(EnemyRigidbody __instance, out int __state) => BeginMuscleMaintenance(__instance, out __state);
        /// <summary>
        /// A despawn with no Enemy pushes null, which still keeps the push and the trim balanced.
        /// </summary>
        private static void MuscleDespawnPrefix(Enemy ___Enemy, out int __state) => BeginMuscleMaintenance(___Enemy ? muscleEnemyBody.GetValue(___Enemy) as EnemyRigidbody : null, out __state);
        private static Exception MuscleMaintenanceFinalizer(Exception __exception, int __state) {
            // The list is cut back to the length it had at entry, even when the patched method
            // threw. The bounds check covers a list already trimmed by an outer call.
            if (muscleMaintenance != null && __state >= 0 && __state < muscleMaintenance.Count) muscleMaintenance.RemoveRange(__state, muscleMaintenance.Count - __state);
            // The original exception is returned unchanged, so the finalizer never swallows it.
            return __exception;
        }

        private void InitializeMuscleInstantGrab() {
            if (muscleGrabTimeNeeded == null || muscleGrabTimeNeeded.FieldType != typeof(float)) {
                throw new MissingFieldException("Muscle grab timing API changed.");
            }
            musclePatches.Patch(AccessTools.Method(typeof(EnemyRigidbody), "FixedUpdate") ?? throw new MissingMethodException("EnemyRigidbody", "FixedUpdate"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(MuscleInstantGrabTranspiler)));
        }

        private static IEnumerable<CodeInstruction> MuscleInstantGrabTranspiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            // The patch only goes ahead when the grab-time field is read exactly once. With zero
            // or several reads, there is no way to tell which one to redirect, so it throws
            // instead of guessing.
            List<CodeInstruction> loads = code.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, muscleGrabTimeNeeded)).ToList();
            if (loads.Count != 1) throw new InvalidOperationException("Enemy grab timer pattern changed; refusing an ambiguous patch.");
            // The ldfld becomes a static call on the same instance that is already on the stack.
            // The call consumes it exactly as the field load did, so the stack shape stays the
            // same.
            loads[0].opcode = OpCodes.Call; loads[0].operand = AccessTools.Method(typeof(Plugin), nameof(MuscleEffectiveGrabTime));
            return code;
        }

        private static float MuscleEffectiveGrabTime(EnemyRigidbody body) {
            float original = (float)muscleGrabTimeNeeded.GetValue(body);
            Plugin plugin = Current;
            if (!plugin) return original;
            // On error the unmodified grab time is used.
            try { return plugin.MuscleHoldsEnemy(body, out _) ? plugin.MuscleElsaDelay(body) : original; }
            catch (Exception exception) { plugin.FailMuscle(exception); return original; }
        }

        private static bool MuscleCanCarryForbiddenHere() => RunManager.instance && (SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
        private static bool MuscleInventoryPrefix(ItemEquippable __instance, int __1) {
            Plugin plugin = Current; if (!plugin || !plugin.MuscleAuthority || !__instance) return true;
            try {
                PlayerAvatar player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
                // Returning false blocks the pickup only for the strongman with a forbidden item.
                // Everyone else passes through.
                return !plugin.IsMuscle(player) || !MuscleForbidden(__instance.GetComponent<PhysGrabObject>());
            } catch (Exception exception) { plugin.FailMuscle(exception); return true; }
        }
        private void InitializeMuscleMeleeKnockback() {
            musclePatches.Patch(AccessTools.Method(typeof(ItemMelee), "ActivateHitbox"), prefix: new HarmonyMethod(typeof(MuscleMeleeHooks), "Swing"));
            musclePatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(MuscleMeleeHooks), "Prefix"), postfix: new HarmonyMethod(typeof(MuscleMeleeHooks), "Postfix"));
        }


        private void InitializeMuscleOverchargeAssist() {
            if (muscleRecipientRpc == null) throw new MissingMethodException("PhotonView recipient RPC unavailable.");
            foreach (string rpc in new[] { "GrabPlayerAddRPC", "GrabPlayerRemoveRPC" }) {
                var method = AccessTools.Method(typeof(PhysGrabObject), rpc);
                if (method == null || !method.GetCustomAttributes(typeof(PunRPC), true).Any()) throw new MissingMethodException("Native grab-list RPC changed: " + rpc);
            }
            MusclePatch(typeof(PhysGrabObject), "GrabEndedRPC", nameof(MuscleAssistEndPrefix));
            musclePatches.Patch(AccessTools.Method(typeof(SemiFunc), "EnemyOvercharge"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(MuscleAssistCountTranspiler)));
            Logger.LogInfo("[Muscle overcharge assist] READY v2.13.244; target=Muscle only; minimum_grabbers=4; guest delivery is not acknowledged by vanilla.");
        }

        private static IEnumerable<CodeInstruction> MuscleAssistCountTranspiler(IEnumerable<CodeInstruction> input) {
            var code = input.ToList();
            var count = AccessTools.PropertyGetter(typeof(List<PhysGrabber>), nameof(List<PhysGrabber>.Count));
            // Exactly one Count read is required. Otherwise the extra count could land on the
            // wrong comparison.
            if (code.Count(i => Equals(i.operand, count)) != 1) throw new InvalidOperationException("EnemyOvercharge count predicate changed.");
            foreach (var i in code) {
                yield return i;
                if (Equals(i.operand, count)) {
                    // Right after the list Count, this pushes the patched method's first argument.
                    // MuscleAssistLocalCount then takes the count and that argument and leaves the
                    // adjusted count for the original comparison.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(MuscleAssistLocalCount)));
                }
            }
        }
        private bool MuscleAssistAllowed => !muscleAssistFaulted && MuscleAuthority && SemiFunc.RunIsLevel() && SemiFunc.MoonLevel() >= 2 && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
        private static int MuscleAssistLocalCount(int actual, PhysGrabObject obj) {
            var plugin = Current; var grabber = PhysGrabber.instance;
            // The count is raised only for the local player's own strongman grip on an enemy.
            // Every other caller gets the real count back.
            return plugin && plugin.MuscleAssistAllowed && obj && obj.GetComponent<EnemyRigidbody>() && plugin.MuscleGripOwner(grabber, obj) ? MuscleAssistRules.EffectiveCount(actual) : actual;
        }
        private void TickMuscleOverchargeAssist() {
            try {
                PlayerAvatar avatar = muscleAvatar;
                PhysGrabber grabber = avatar ? avatar.physGrabber : null;
                PhysGrabObject obj = grabber ? burgerHeld.GetValue(grabber) as PhysGrabObject : null;
                bool valid = MuscleAssistAllowed && avatar && native.CanUse(avatar) && obj && obj.gameObject.activeInHierarchy && obj.GetComponent<EnemyRigidbody>() && MuscleGripOwner(grabber, obj) && obj.playerGrabbing != null && obj.playerGrabbing.Contains(grabber);
                if (!valid) { ClearMuscleOverchargeAssist("grip/role/stage ended"); return; }
                // A changed object, grabber or room drops the old copies before the new binding is
                // made below.
                if (muscleAssist != null && (muscleAssist.Object != obj || muscleAssist.Grabber != grabber || muscleAssist.Room != native.Room)) ClearMuscleOverchargeAssist("target changed");
                if (Time.unscaledTimeAsDouble < muscleAssistScanAt) return;
                // The grab list is rescanned at most every 0.1 s.
                muscleAssistScanAt = Time.unscaledTimeAsDouble + 0.1;
                // Each grabber counts once. The count is never below 1, even while the strongman's
                // own entry is missing.
                int real = Math.Max(1, obj.playerGrabbing.Where(g => g && g.grabbed && burgerHeld.GetValue(g) as PhysGrabObject == obj).Distinct().Count());
                bool local = grabber == PhysGrabber.instance;
                if (muscleAssist == null) {
                    PhotonView gv = grabber.GetComponent<PhotonView>(), ov = obj.GetComponent<PhotonView>();
                    Player recipient = gv ? gv.Owner : null;
                    // A remote binding needs valid views and an active recipient in a room. When
                    // they are missing, nothing is bound and the next scan tries again.
                    if (!local && (!PhotonNetwork.InRoom || !gv || !ov || gv.ViewID <= 0 || ov.ViewID <= 0 || recipient == null || recipient.IsInactive)) return;
                    muscleAssist = new MuscleAssistBinding { Object = obj, Grabber = grabber, ObjectView = ov, Recipient = recipient, GrabberView = gv ? gv.ViewID : 0, Room = native.Room, Local = local, RealCount = -1 };
                }
                MuscleAssistBinding b = muscleAssist;
                // RPCs go out only when the real count changes. A steady grip only logs, at most
                // every 15 s.
                if (b.RealCount != real) {
                    int remote = MuscleAssistRules.OwnerCopies(real);
                    if (!b.Local) MuscleAssistRebase(b, remote);
                    b.Copies = remote; b.RealCount = real;
                    LogMuscleAssist(b, "APPLY", "real=" + real + " effective=" + MuscleAssistRules.EffectiveCount(real) + " extra=" + (remote - 1) + " target_only=true");
                    b.NextLog = Time.unscaledTimeAsDouble + 15.0;
                } else if (Time.unscaledTimeAsDouble >= b.NextLog) {
                    LogMuscleAssist(b, "ACTIVE", "real=" + real + " effective=" + MuscleAssistRules.EffectiveCount(real) + " guest_value_unverified=" + (!b.Local));
                    b.NextLog = Time.unscaledTimeAsDouble + 15.0;
                }
            } catch (Exception exception) {
                // Any error turns the assist off until ResetMuscleOverchargeAssist clears the
                // flag.
                muscleAssistFaulted = true;
                ClearMuscleOverchargeAssist("assist error");
                Logger.LogWarning("[Muscle overcharge assist] DISABLED until next role/stage reset: " + exception.GetBaseException().Message);
            }
        }
        private void MuscleAssistRebase(MuscleAssistBinding b, int desiredCopies) {
            // Four removals are always sent, whatever the wanted count. The adds that follow then
            // set the recipient's entries from a known base.
            for (int i = 0; i < 4; i++) MuscleAssistSend(b, "GrabPlayerRemoveRPC");
            for (int i = 0; i < desiredCopies; i++) MuscleAssistSend(b, "GrabPlayerAddRPC");
        }
        private static void MuscleAssistSend(MuscleAssistBinding b, string name) => muscleRecipientRpc.Invoke(b.ObjectView, new object[] { name, b.Recipient, new object[] { b.GrabberView } });
        private void ClearMuscleOverchargeAssist(string reason, bool releasing = false) {
            MuscleAssistBinding b = muscleAssist; if (b == null) return; muscleAssist = null;
            try {
                bool canSend = !b.Local && b.Object && b.ObjectView && b.Grabber && b.Recipient != null && !b.Recipient.IsInactive && native != null && b.Room == native.Room && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer();
                bool restore = !releasing && b.Grabber && b.Grabber.grabbed && burgerHeld.GetValue(b.Grabber) as PhysGrabObject == b.Object && b.Object && b.Object.playerGrabbing != null && b.Object.playerGrabbing.Contains(b.Grabber);
                // The binding leaves one entry when the grabber still really holds the enemy, and
                // none otherwise.
                if (canSend) MuscleAssistRebase(b, restore ? 1 : 0);
                LogMuscleAssist(b, "CLEAR", reason + " restore_real_entry=" + restore + " rpc_sent=" + canSend);
            } catch (Exception exception) { Logger.LogWarning("[Muscle overcharge assist] CLEANUP FAILED: " + exception.GetBaseException().Message); }
        }
        private void ResetMuscleOverchargeAssist() { ClearMuscleOverchargeAssist("role/stage reset"); muscleAssistScanAt = 0; muscleAssistFaulted = false; }
        private static void MuscleAssistEndPrefix(PhysGrabObject __instance, int __0, PhotonMessageInfo __1) {
            Plugin plugin = Current; MuscleAssistBinding b = plugin ? plugin.muscleAssist : null;
            if (b == null || b.Object != __instance || b.GrabberView != __0 || !b.Grabber) return;
            PhotonView view = b.Grabber.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && (!view || !SemiFunc.OwnerOnlyRPC(__1, view))) return;
            // The native release has already removed the real entry, so releasing=true stops a
            // copy from being restored.
            plugin.ClearMuscleOverchargeAssist("native release received", true);
        }
        private void LogMuscleAssist(MuscleAssistBinding b, string kind, string detail) {
            Logger.LogInfo("[Muscle overcharge assist] " + kind + " actor=" + (b.Recipient == null ? "local" : b.Recipient.ActorNumber.ToString()) + " grabber=" + b.GrabberView + " enemy=" + (b.ObjectView ? b.ObjectView.ViewID : 0) + " mode=" + (b.Local ? "local count" : "owner RPC") + " " + detail);
        }

        private void InitializeMuscleTick() {
            if (muscleTickState == null || muscleTickDeath == null || bomberEnemyHealth == null || bomberHealth == null || bomberDead == null || bomberDying == null) throw new MissingMemberException("Muscle Tick API changed.");
            // Enum.Parse throws when a state name no longer exists. This makes the setup fail
            // early instead of silently never matching.
            foreach (string state in new[] { "Bite", "TumbleEnd", "RideVehicle" }) Enum.Parse(muscleTickState.FieldType, state);
            MusclePatch(typeof(PhysGrabObject), "GrabLinkRPC", null, nameof(MuscleTickLinkPostfix));
            MusclePatch(typeof(PhysGrabObject), "GrabStarted", null, nameof(MuscleTickSoloPostfix));
            MusclePatch(typeof(EnemyTick), "Update", nameof(MuscleKilledTickUpdatePrefix));
            MusclePatch(typeof(EnemyTick), "UpdateStateRPC", null, nameof(MuscleTickStatePostfix));
            MusclePatch(typeof(EnemyTick), "OnEnable", null, nameof(MuscleTickEnablePostfix));
        }

        private void TryMuscleTickGrab(PhysGrabObject obj, PhysGrabber grabber) {
            if (!obj || !obj.gameObject.activeInHierarchy || !MuscleGripOwner(grabber, obj)) return;
            EnemyRigidbody rigidbody = obj.GetComponent<EnemyRigidbody>();
            if (!rigidbody || muscleMaintenance != null && muscleMaintenance.Contains(rigidbody)) return;
            Enemy body = muscleBodyEnemy.GetValue(rigidbody) as Enemy;
            EnemyTick tick = body ? body.GetComponent<EnemyTick>() : null;
            if (!tick || !tick.gameObject.activeInHierarchy || muscleKilledTicks.TryGetValue(tick, out _) || muscleAttachedTicks.TryGetValue(tick, out _)) return;
            string state = muscleTickState.GetValue(tick).ToString();
            // Ticks that are biting, ending a tumble or riding are left alone.
            if (state == "Bite" || state == "TumbleEnd" || state == "RideVehicle") return;
            EnemyHealth health = bomberEnemyHealth.GetValue(body) as EnemyHealth;
            if (!health || (int)bomberHealth.GetValue(health) <= 0 || (bool)bomberDead.GetValue(health) || (bool)bomberDying.GetValue(health)) return;
            // The tick is marked before its health is zeroed, so repeated grab events only kill it
            // once.
            muscleKilledTicks.Add(tick, new object());
            bomberHealth.SetValue(health, 0);
            muscleTickDeath.Invoke(health, new object[] { Vector3.zero });
        }
    }
}
