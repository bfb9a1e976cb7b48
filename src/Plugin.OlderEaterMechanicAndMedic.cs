/*
 * Runs three host-side role features on the plugin. For the eater, a carried valuable is absorbed
 * into a tiny, collider-less cargo-box item that follows the eater, and its value is credited to a
 * per-player ledger. That box joins or leaves the extraction haul as the eater's situation
 * changes, and a death inside an extracting point can be reversed once the tube has been raised.
 * The engineer and the medic pit revival each install their own Harmony patches that reach the
 * plugin through Current. An error in either is latched in its own error string, which switches
 * off only that feature.
 */
#pragma warning disable IDE1006, IDE0060, IDE0301, IDE0305, BepInEx002, BepInEx003, CS0242, Harmony002
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Globalization;
using System.Security.Cryptography;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds a storage prefab by its shape: an ItemValuableBox in a child and a PhysGrabObject
        /// on the root. It spawns the prefab at EaterParking at 1e-5 scale, then turns off
        /// everything that would let the box act like a normal item. eaterReadyAt holds
        /// MoveEaterCarrier and SyncEaterHaul back for 0.6 s after the spawn.
        /// </summary>
        private void CreateEaterCarrier()
        {
            // The lookup result is cached, so the search runs only while eaterItem is unset, and
            // only the first matching registered item is used.
            if (!eaterItem)
                eaterItem = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.GetComponentInChildren<ItemValuableBox>(true) && i.prefab.Prefab.GetComponent<PhysGrabObject>());
            if (!eaterItem) throw new InvalidOperationException("Native cargo-bike storage prefab was not found; no valuables consumed.");
            // In multiplayer the spawn is a room object with three 1e-5 values as instantiation
            // data; single player sets localScale directly after the spawn instead.
            eaterCarrier = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(eaterItem.prefab.ResourcePath, EaterParking, Quaternion.identity, 0, new object[] { 0.00001f, 0.00001f, 0.00001f })
                : REPOLib.Modules.Items.SpawnItem(eaterItem, EaterParking, Quaternion.identity);
            if (!eaterCarrier) throw new InvalidOperationException("Eater cargo carrier spawn failed.");
            if (!SemiFunc.IsMultiplayer()) eaterCarrier.transform.localScale = Vector3.one * 0.00001f;
            eaterBox = eaterCarrier.GetComponentInChildren<ItemValuableBox>(true);
            eaterPhys = eaterCarrier.GetComponent<PhysGrabObject>();
            eaterPhys.OverrideDeactivate(2f);
            // Lifts the box's value cap to int.MaxValue so that balances written through
            // SetEaterValue are not held down by the prefab's own limit.
            SetFieldValue(eaterBox, "valueLimit", (float)int.MaxValue);
            var checker = FieldValue<PhysGrabObjectComponentInsideBoxChecker>(eaterBox, "boxChecker"); if (checker) checker.enabled = false;
            foreach (var v in eaterCarrier.GetComponentsInChildren<ItemVehicle>(true)) v.enabled = false;
            foreach (var c in eaterCarrier.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // eaterLinked starts false because the new box is not in any haul, so the next
            // SyncEaterHaul compares against the real state.
            eaterReadyAt = Time.time + 0.6f; eaterHeartbeat = eaterReadyAt; eaterLinked = false;
            Logger.LogInfo("Eater native storage carrier readying: " + eaterItem.prefab.ResourcePath);
        }

        /// <summary>
        /// Pushes a ledger balance into the box through its own UpdateValue. eaterValueWrite is
        /// true only for the span of that call, and the finally block clears it even if the call
        /// throws.
        /// </summary>
        private void SetEaterValue(int value)
        {
            if (!eaterBox) return;
            eaterValueWrite = true;
            try { CallMethod(eaterBox, "UpdateValue", (float)value); }
            finally { eaterValueWrite = false; }
        }

        /// <summary>
        /// Broadcasts a parameterless RPC named by the caller on the box's PhotonView to all
        /// clients through the bomberRpc delegate. It refuses to run until the view exists.
        /// </summary>
        private void EaterBoxRpc(string name)
        {
            var view = FieldValue<PhotonView>(eaterBox, "photonView");
            if (!view) throw new InvalidOperationException("Eater storage view is not ready.");
            bomberRpc.Invoke(view, new object[] { name, RpcTarget.All, Array.Empty<object>() });
        }

        /// <summary>
        /// Does nothing until the carrier is ready. While no eater is set or the absorb window has
        /// been cleared to zero or below, it parks the box with a short deactivation override.
        /// eaterMoving acts as an edge flag, so the deactivation reset happens once when absorbing
        /// starts rather than on every call.
        /// </summary>
        private void MoveEaterCarrier()
        {
            if (!EaterActive || !eaterPhys || Time.time < eaterReadyAt) return;
            var player = eaterEatingPlayer;
            if (!player || eaterAbsorbUntil <= 0f)
            {
                eaterMoving = false;
                eaterPhys.OverrideDeactivate(0.5f);
                return;
            }
            if (!eaterMoving)
            {
                eaterPhys.OverrideDeactivateReset();
                eaterMoving = true;
            }
            // The box is placed 0.25 m below the camera; without a camera it sits 1 − 0.25 = 0.75
            // m above the avatar's position.
            Vector3 target = (player.localCamera ? player.localCamera.transform.position : player.transform.position + Vector3.up) + Vector3.down * 0.25f;
            // Colliders are switched off again on every move so that a teleported box never pushes
            // the eater or other objects.
            foreach (var c in eaterCarrier.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            eaterPhys.OverrideKinematic(0.5f);
            eaterPhys.Teleport(target, Quaternion.identity);
        }

        /// <summary>
        /// With empty hands the eater just gets their balance in chat. Otherwise the held object
        /// must pass every check below before any credit happens.
        /// </summary>
        private void EatHeldValuable(PlayerAvatar player)
        {
            var grabbed = player.physGrabber ? player.physGrabber.grabbedObjectTransform : null;
            if (!grabbed)
            {
                player.ChatMessageSend("$" + eaterRules.Balance(eaterSelected).ToString("N0", CultureInfo.InvariantCulture), null);
                return;
            }
            var held = grabbed ? grabbed.GetComponentInParent<PhysGrabObject>() : null;
            var value = held ? held.GetComponent<ValuableObject>() : null;
            // The carrier itself, dead objects and volume types that EaterRules.Fits rejects are
            // ignored.
            if (!value || held == eaterPhys || FieldValue<bool>(held, "dead") || !EaterRules.Fits((int)value.volumeType)) return;
            var view = held.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && (!view || view.ViewID <= 0)) return;
            float raw = FieldValue<float>(value, "dollarValueCurrent");
            // The float is checked before the int cast, because NaN, infinity, negatives or values
            // at or above int.MaxValue have no valid int result; 1234.9 becomes 1234.
            if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0f || raw >= int.MaxValue) return;
            int amount = (int)raw;
            // The instance ID is the object key passed to both CanCredit and Credit for this
            // valuable.
            int id = held.GetInstanceID();
            var grabbers = FieldValue<System.Collections.Generic.List<PhysGrabber>>(held, "playerGrabbing");
            // If any other live grabber also holds the object, it is left alone.
            if (grabbers.Any(g => g && g != player.physGrabber)) return;
            // The capacity check runs before the credit check, so an over-capacity eater is always
            // told in chat.
            if (eaterRules.ExceedsCapacity(eaterSelected, amount)) { player.ChatMessageSend("I'm stuffed", null); return; }
            if (!eaterRules.CanCredit(eaterSelected, id, amount)) return;
            // The eater and a 0.8 s absorb window must be set first, or MoveEaterCarrier would
            // park the box instead of bringing it to the eater's head.
            eaterEatingPlayer = player; eaterAbsorbUntil = Time.time + 0.8f;
            MoveEaterCarrier();
            // The new position is broadcast before StartAbsorb so every client starts the absorb
            // from the same place.
            NativeRoleRpc.Send(eaterCarrier, "SetPositionRPC", RpcTarget.All, eaterPhys.transform.position, Quaternion.identity);
            CallMethod(eaterBox, "StartAbsorb", held);
            // An empty activeAbsorptions list means the box refused the object. Throwing here
            // skips the credit, so the ledger never counts a valuable that was not absorbed.
            if (FieldValue<System.Collections.IList>(eaterBox, "activeAbsorptions").Count == 0)
                throw new InvalidOperationException("Native absorption was not accepted.");
            eaterRules.Credit(eaterSelected, id, amount); SetEaterValue(eaterRules.Balance(eaterSelected));
            player.ChatMessageSend("$" + eaterRules.Balance(eaterSelected).ToString("N0", CultureInfo.InvariantCulture), null);
        }

        /// <summary>
        /// Tests the player's position, raised 0.1 m, against each BoxCollider under the point's
        /// room volume, falling back to its extraction area. InverseTransformPoint puts the point
        /// in box space, so it compares straight against half the size. Height gets 0.5 m of extra
        /// slack: a box of size y = 2 accepts |local.y| up to 1.5.
        /// </summary>
        private static bool EaterInside(ExtractionPoint point, PlayerAvatar player)
        {
            if (!point || !player || FieldValue<bool>(point, "isShop")) return false;
            var volume = FieldValue<GameObject>(point, "roomVolume");
            if (!volume) volume = FieldValue<GameObject>(point, "extractionArea");
            if (!volume) return false;
            Vector3 p = player.transform.position + Vector3.up * 0.1f;
            foreach (var box in volume.GetComponentsInChildren<BoxCollider>(true))
            {
                Vector3 local = box.transform.InverseTransformPoint(p) - box.center;
                Vector3 ext = box.size * 0.5f;
                if (Mathf.Abs(local.x) <= ext.x && Mathf.Abs(local.z) <= ext.z && Mathf.Abs(local.y) <= ext.y + 0.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// True while either hurt collider object is active in the hierarchy; a missing object
        /// counts as not dangerous.
        /// </summary>
        private static bool EaterDanger(ExtractionPoint point)
            => point && ((FieldValue<GameObject>(point, "hurtColliderMain")?.activeInHierarchy ?? false) || (FieldValue<GameObject>(point, "hurtColliders")?.activeInHierarchy ?? false));

        /// <summary>
        /// Reads the enum through reflection and turns it into an int for the State casts and
        /// EaterRules.HaulState.
        /// </summary>
        private static int EaterPointState(ExtractionPoint point)
            => Convert.ToInt32(RequiredField(typeof(ExtractionPoint), "currentState").GetValue(point));

        /// <summary>
        /// Decides whether the box belongs in the extraction haul. It always does during extraction
        /// or after a recorded death. Otherwise it does only for a usable eater with a positive
        /// balance and no absorb in progress who stands inside the active room volume of a point
        /// whose state HaulState accepts.
        /// </summary>
        private void SyncEaterHaul(PlayerAvatar player)
        {
            if (!eaterBox || Time.time < eaterReadyAt) return;
            bool wanted = eaterExtracting || eaterRecovery?.Died == true;
            if (!wanted && native.CanUse(player) && eaterRules.Balance(eaterSelected) > 0 && eaterAbsorbUntil <= 0f)
                wanted = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().Any(point => EaterRules.HaulState(EaterPointState(point)) && FieldValue<GameObject>(point, "roomVolume") && FieldValue<GameObject>(point, "roomVolume").activeInHierarchy && EaterInside(point, player));
            // Comparing against eaterLinked makes Add and Remove fire only on a change, so
            // repeated ticks do not add the box twice.
            if (wanted == eaterLinked) return;
            CallMethod(eaterBox, wanted ? "AddToExtractionHaul" : "RemoveFromExtractionHaul");
            eaterLinked = wanted;
        }

        /// <summary>
        /// Only acts on non-shop points that are Extracting.
        /// </summary>
        private void ObserveEaterPoint(ExtractionPoint point)
        {
            if (!EaterActive || !point || EaterPointState(point) != (int)ExtractionPoint.State.Extracting || FieldValue<bool>(point, "isShop")) return;
            var player = EaterPlayer();
            if (!player) return;
            // The first time the eater is seen inside, a recovery record saves their health and
            // position with a 35 s deadline. Only one record exists at a time, and the check on
            // the next line keeps it tied to that point.
            if (eaterRecovery == null && native.CanUse(player) && EaterInside(point, player))
                eaterRecovery = new EaterRecovery { Player = player, Point = point, Health = native.Health(player), Position = player.transform.position, Deadline = Time.timeAsDouble + 35d };
            var r = eaterRecovery;
            if (r == null || r.Point != point) return;
            if (native.CanUse(player))
            {
                // Leaving before the tube has hit drops the record, and the following sync can
                // then unlink the box. While the eater is usable, health and position are
                // refreshed, so after a death the last live values remain.
                if (!EaterInside(point, player) && !FieldValue<bool>(point, "tubeHit")) { eaterRecovery = null; SyncEaterHaul(player); return; }
                r.Health = native.Health(player);
                r.Position = player.transform.position;
            }
            if (EaterDanger(point)) r.LastDanger = Time.timeAsDouble;
            SyncEaterHaul(player);
        }

        /// <summary>
        /// Clears the record when its player or point is gone or the deadline passes. Raised means
        /// the point has left Extracting, is not dangerous, and its tube is within 0.05 of its
        /// starting height.
        /// </summary>
        private void TickEaterRecovery()
        {
            var r = eaterRecovery;
            if (r == null) return;
            if (!r.Player || !r.Point || Time.timeAsDouble > r.Deadline) { eaterRecovery = null; return; }
            if (EaterDanger(r.Point)) r.LastDanger = Time.timeAsDouble;
            int state = EaterPointState(r.Point);
            var tube = FieldValue<Transform>(r.Point, "extractionTube");
            Vector3 start = FieldValue<Vector3>(r.Point, "tubeStartPosition");
            r.Raised = state != (int)ExtractionPoint.State.Extracting && !EaterDanger(r.Point) && tube && Mathf.Abs(tube.localPosition.y - start.y) <= 0.05f;
            // Without a recorded death, a raised tube simply ends tracking.
            if (!r.Died) { if (r.Raised) eaterRecovery = null; return; }
            // Revival waits for the raised tube and for the game to be unpaused.
            if (!r.Raised || Time.timeScale <= 0f) return;
            // ReviveSent makes the revive happen once. The head is moved 0.25 m above the saved
            // position before Revive so that the player comes back there.
            if (native.IsDead(r.Player) && !r.ReviveSent && native.CanAutoRevive(r.Player))
            {
                NativeRoleRpc.Send(native.Head(r.Player).GetComponent<PhysGrabObject>().gameObject, "SetPositionRPC", RpcTarget.All, r.Position + Vector3.up * 0.25f, Quaternion.identity);
                r.ReviveSent = true; r.Player.Revive(false);
            }
            // After the player is alive again, the saved health is restored, capped at the
            // maximum: a saved 150 with a maximum of 100 gives 100.
            if (!native.IsDead(r.Player) && native.Health(r.Player) > 0)
            {
                int restored = Math.Min(r.Health, native.MaxHealth(r.Player));
                SetTankHealth(r.Player, restored, native.MaxHealth(r.Player), false);
                Logger.LogInfo("Eater extraction revival restored " + restored + " HP.");
                eaterRecovery = null;
            }
        }

        private bool EaterRevivalPending(PlayerAvatar player)
            => eaterRecovery?.Died == true && eaterRecovery.Player == player;

        /// <summary>
        /// True while a record with a live player is inside its deadline and either the tube has
        /// not been raised yet or a death was recorded.
        /// </summary>
        private bool EaterAwaitingRevival()
            => EaterActive && eaterRecovery != null && eaterRecovery.Player && Time.timeAsDouble <= eaterRecovery.Deadline && (!eaterRecovery.Raised || eaterRecovery.Died);

        /// <summary>
        /// Acts only for the selected eater and only when ApplyDeath reports a change to the
        /// balance. During extraction the reduced balance is also locked in and written to
        /// extractionValue, so the haul takes the new amount.
        /// </summary>
        private void ApplyEaterDeathLoss(PlayerAvatar player, bool wasDead)
        {
            if (!EaterActive || !player || native.Id(player) != eaterSelected || !eaterRules.ApplyDeath(eaterSelected, wasDead, native.IsDead(player))) return;
            int value = eaterRules.Balance(eaterSelected);
            if (eaterExtracting) { eaterLockedValue = value; if (eaterBox) SetFieldValue(eaterBox, "extractionValue", (float)value); }
            SetEaterValue(value);
            Logger.LogInfo("Eater death: remaining stored value $" + value);
        }


        /// <summary>
        /// Requires the host or single player, the session that matches the current room, a
        /// generated level and the Main game state.
        /// </summary>
        private bool EngineerActive => enabled && modEnabled != null && modEnabled.Value && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null && session == native.Room && RunManager.instance && GameDirector.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel() && GameDirector.instance.currentState == GameDirector.gameState.Main;

        private bool IsEngineer(PlayerAvatar player)
            => player && repairRules.Selected != null && native.Id(player) == repairRules.Selected && native.CanUse(player);

        /// <summary>
        /// Builds the engineer from three delegates and patches each effect method with one shared
        /// prefix. Its GrabStartedRPC prefix runs last and after the RoleShuffle patches. Any
        /// failure removes this Harmony ID's patches and records the error, which leaves the medic
        /// and repair untouched.
        /// </summary>
        private void InitializeEngineer()
        {
            try
            {
                engineer = new NativeEngineer(() => EngineerActive, IsEngineer, player => roleBridge != null && roleBridge.NativeEngineer(player));
                engineerPatches = new Harmony("Guest-Role.Engineer");
                var effect = new HarmonyMethod(typeof(Plugin), nameof(EngineerEffectPrefix));
                foreach (var method in NativeEngineer.EffectMethods())
                    engineerPatches.Patch(method, prefix: effect);
                var start = new HarmonyMethod(typeof(Plugin), nameof(EngineerGrabStartPrefix)) { priority = Priority.Last, after = new[] { "REPOJP.RoleShuffle" } };
                engineerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), "GrabStartedRPC"), prefix: start);
                engineerPatches.Patch(AccessTools.Method(typeof(PhysGrabObject), "GrabEndedRPC"), prefix: new HarmonyMethod(typeof(Plugin), nameof(EngineerGrabEndPrefix)));
            }
            catch (Exception e)
            {
                engineerPatches?.UnpatchSelf();
                engineer = null; engineerError = e.GetBaseException().Message;
                Logger.LogError("Engineer addition unavailable; existing Medic and repair remain active: " + e);
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original. The original is skipped only
        /// when an engineer is running without error and the action returns true.
        /// </summary>
        private static bool EngineerEffectPrefix(UnityEngine.Component __instance) => !Current || !Current.RunEngineer(engineer => engineer.Suppress(__instance));
        private static bool EngineerGrabStartPrefix(PhysGrabObject __instance, int playerPhotonID, PhotonMessageInfo _info) => !Current || !Current.RunEngineer(engineer => engineer.Register(__instance, playerPhotonID, _info));
        /// <summary>
        /// Release runs for its side effect, and a void prefix always lets GrabEndedRPC continue.
        /// </summary>
        private static void EngineerGrabEndPrefix(PhysGrabObject __instance, int playerPhotonID, PhotonMessageInfo _info) { if (Current) Current.RunEngineer(engineer => { engineer.Release(__instance, playerPhotonID, _info); return true; }); }

        /// <summary>
        /// The first exception latches engineerError. From then on every call returns false, so the
        /// originals run, and the code tries to restore engineer state while only logging a failure
        /// of that restore.
        /// </summary>
        private bool RunEngineer(Func<NativeEngineer, bool> action)
        {
            if (engineer == null || engineerError != null) return false;
            try { return action(engineer); }
            catch (Exception e)
            {
                engineerError = e.GetBaseException().Message;
                Logger.LogError("Engineer addition stopped; Medic and repair retained: " + e);
                try { engineer.RestoreAll(); }
                catch (Exception error) { Logger.LogError(error); }
                return false;
            }
        }


        private void InitializeMedicRevival()
        {
            try
            {
                var hit = AccessTools.Method(typeof(HurtCollider), "CanHit");
                var player = AccessTools.Method(typeof(HurtCollider), "PlayerHurt");
                // Checks the hooked signatures before patching. Harmony injects detectionOnly and
                // ignoreLocalPlayer by their triple-underscore names, and the hooks read __0, so a
                // mismatch must fail here rather than at call time.
                if (hit == null || hit.ReturnType != typeof(bool) || hit.GetParameters().Length != 5 || hit.GetParameters()[0].ParameterType != typeof(GameObject) || AccessTools.Field(typeof(HurtCollider), "detectionOnly")?.FieldType != typeof(bool) || AccessTools.Field(typeof(HurtCollider), "ignoreLocalPlayer")?.FieldType != typeof(bool) || player == null || player.GetParameters().Length != 1 || player.GetParameters()[0].ParameterType != typeof(PlayerAvatar))
                    throw new MissingMethodException("HurtCollider.CanHit API changed");
                medicRevivalPatches = new Harmony("Guest-Role.MedicRevival");
                medicRevivalPatches.Patch(hit, postfix: new HarmonyMethod(typeof(Plugin), nameof(MedicPitHitPostfix)));
                medicRevivalPatches.Patch(player, prefix: new HarmonyMethod(typeof(Plugin), nameof(MedicPitPlayerPrefix)));
            }
            catch (Exception e) { FailMedicRevival(e); }
        }

        /// <summary>
        /// Only the first error is kept and logged; later failures are silent.
        /// </summary>
        private void FailMedicRevival(Exception e)
        {
            if (medicRevivalError != null) return;
            medicRevivalError = e.GetBaseException().Message;
            Logger.LogError("Medic revival stopped; healing and other roles retained: " + e);
        }

        private void SyncMedicPitScope()
            => medicPits.Scope(native.Room, LevelGenerator.Instance);

        /// <summary>
        /// Records a death-pit hit on a player with the current time. The filters skip
        /// detection-only colliders, ignored players and an ignored local player, following the
        /// collider's own exclusions.
        /// </summary>
        private static void MedicPitPlayerPrefix(HurtCollider __instance, PlayerAvatar __0, bool ___detectionOnly, bool ___ignoreLocalPlayer)
        {
            var plugin = Current;
            if (!plugin || plugin.medicRevivalError != null || !plugin.enabled || plugin.native == null || !SemiFunc.IsMasterClientOrSingleplayer() || !__0 || !__instance.deathPit || ___detectionOnly || __instance.ignorePlayers.Contains(__0) || (___ignoreLocalPlayer && NativeContext.IsLocal(__0))) return;
            try { plugin.SyncMedicPitScope(); plugin.medicPits.Record(__0, Time.timeAsDouble); }
            catch (Exception e) { plugin.FailMedicRevival(e); }
        }

        /// <summary>
        /// Runs only after a CanHit that succeeded on a death pit. It records both a hit death head
        /// and its owning avatar so that either can later block revival.
        /// </summary>
        private static void MedicPitHitPostfix(HurtCollider __instance, GameObject __0, bool __result, bool ___detectionOnly)
        {
            var plugin = Current;
            if (!plugin || plugin.medicRevivalError != null || !plugin.enabled || plugin.native == null || !SemiFunc.IsMasterClientOrSingleplayer() || !__result || !__0 || !__instance.deathPit || ___detectionOnly) return;
            try
            {
                plugin.SyncMedicPitScope();
                var head = __0.GetComponentInParent<PlayerDeathHead>();
                var player = head ? head.playerAvatar : __0.GetComponentInParent<PlayerAvatar>();
                double now = Time.timeAsDouble;
                if (head) plugin.medicPits.Record(head, now);
                if (player) plugin.medicPits.Record(player, now);
            }
            catch (Exception e) { plugin.FailMedicRevival(e); }
        }

        /// <summary>
        /// A head counts as clear only when both the head and its owner pass Clear at the same
        /// moment.
        /// </summary>
        private bool MedicHeadPitClear(PlayerDeathHead head)
        {
            if (medicRevivalError != null || !head || !head.playerAvatar) return false;
            SyncMedicPitScope();
            return medicPits.Clear(head, Time.timeAsDouble) && medicPits.Clear(head.playerAvatar, Time.timeAsDouble);
        }

        /// <summary>
        /// The scope is synced before the readiness gate on every call. The revival notice goes out
        /// only after it has been reserved for that player id. Failures are logged as warnings and
        /// do not latch medicRevivalError.
        /// </summary>
        private void TickMedicRevivalSafely()
        {
            try
            {
                SyncMedicPitScope();
                if (!hostReady || !mapReady || !enabled || !modEnabled.Value || Time.timeScale <= 0f) return;
                rules.TickRevival(Time.timeAsDouble);
                if (medicRevivalError != null || !rules.ReviveNoticePending || rules.Selected == null) return;
                PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == rules.Selected);
                if (!native.CanUse(player)) return;
                string locale = SemiFunc.LocaleGetCode();
                if (rules.ReserveRevivalNotice(native.Id(player)))
                    player.ChatMessageSend(MedicRevivalText.Ready(locale), MedicRevivalText.VoiceLocale(locale));
            }
            catch (Exception e) { Logger.LogWarning("Medic revival availability update failed: " + e.GetBaseException().Message); }
        }
    }
}
