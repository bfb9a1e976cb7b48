using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private static void AddDragonBodyBox(List<Bounds> result, Collider collider)
        {
            if (!collider || collider.isTrigger) return;
            if (collider is CapsuleCollider capsule)
            {
                var s = collider.transform.lossyScale;
                float extent = 0f;
                // The radius scales by the largest absolute scale of the two axes across the
                // capsule. Example: lossyScale (1, 3, 2) with direction 1 (Y) gives 2.
                for (int axis = 0; axis < 3; axis++)
                    if (axis != capsule.direction)
                        extent = Mathf.Max(extent, Mathf.Abs(s[axis]));
                float radius = capsule.radius * extent;
                // Half length of the segment between the two hemisphere centres, along the scaled
                // capsule axis. Example: height 2, axis scale 1, radius 0.5 gives 0.5. A capsule
                // shorter than its diameter is clamped to 0 and becomes a sphere.
                float half = Mathf.Max(0f, capsule.height * Mathf.Abs(s[capsule.direction]) * .5f - radius);
                Vector3 axisOffset = Vector3.zero;
                axisOffset[capsule.direction] = 1f;
                axisOffset = collider.transform.TransformDirection(axisOffset).normalized * half;
                Vector3 center = collider.transform.TransformPoint(capsule.center);
                // Cubes of side 2r around the centre and both segment ends, merged, contain the
                // whole capsule even when rotated, because the offset is already in world space.
                var body = new Bounds(center, Vector3.one * radius * 2f);
                body.Encapsulate(new Bounds(center + axisOffset, Vector3.one * radius * 2f));
                body.Encapsulate(new Bounds(center - axisOffset, Vector3.one * radius * 2f));
                BatteryPlacementRules.AddFinite(result, body);
                return;
            }
            AddBatteryColliderBounds(result, new[] { collider });
        }

        private void RefreshDragonCarrierRadius()
        {
            if (!dragonObject || !dragonFlame) return;
            var bounds = new List<Bounds>();
            AddBatteryColliderBounds(bounds, dragonObject.GetComponentsInChildren<Collider>(true));
            float radius = .08f;
            foreach (var b in bounds)
                radius = Mathf.Max(radius, Vector3.Distance(b.center, dragonFlame.position) + b.extents.magnitude);
            foreach (var hurt in dragonHurts)
            {
                if (!hurt) continue;
                foreach (var box in hurt.GetComponentsInChildren<BoxCollider>(true))
                {
                    var s = box.transform.lossyScale;
                    // Absolute scale keeps mirrored (negative) scale from shrinking the half size.
                    var ext = Vector3.Scale(box.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) * .5f;
                    radius = Mathf.Max(radius, Vector3.Distance(box.transform.TransformPoint(box.center), dragonFlame.position) + ext.magnitude);
                }
            }
            dragonCarrierRadius = radius;
        }

        private static FieldInfo RequiredField(Type type, string name)
        {
            // A missing member throws instead of returning null.
            return AccessTools.Field(type, name) ?? throw new MissingFieldException(type.Name, name);
        }

        private static MethodInfo RequiredMethod(Type type, string name)
        {
            return AccessTools.Method(type, name) ?? throw new MissingMethodException(type.Name, name);
        }

        private static T FieldValue<T>(object obj, string name)
        {
            // The field is resolved on the runtime type of obj, so obj must not be null.
            return (T)RequiredField(obj.GetType(), name).GetValue(obj);
        }

        private static void SetFieldValue(object obj, string name, object value)
        {
            RequiredField(obj.GetType(), name).SetValue(obj, value);
        }

        private static object CallMethod(object obj, string name, params object[] args)
        {
            return RequiredMethod(obj.GetType(), name).Invoke(obj, args);
        }

        /// <summary>
        /// This is true only on the master client or in singleplayer, and only when the stage and
        /// room match those TickEater recorded. Hooks that fire after a level or room change stay
        /// inactive until the next tick catches up.
        /// </summary>
        private bool EaterActive => enabled && hostReady && modEnabled.Value && eaterError == null && eaterSelected != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel() && eaterStage == LevelGenerator.Instance && eaterRoom == session;

        private PlayerAvatar EaterPlayer()
        {
            return eaterSelected == null
                ? null
                : SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == eaterSelected);
        }

        private void InitializeEater()
        {
            try
            {
                // Every reflected member is resolved before the Harmony instance exists, so a
                // missing one throws before any patch is applied.
                foreach (var name in new[] { "StartAbsorb", "UpdateValue", "ExtractionPointCheck", "OnObjectsFound", "OnExtracted", "TriggerExtracting" })
                    RequiredMethod(typeof(ItemValuableBox), name);
                foreach (var name in new[] { "activeAbsorptions", "insidePoint", "valueLimit", "extractionValue" })
                    RequiredField(typeof(ItemValuableBox), name);
                foreach (var name in new[] { "currentState", "hurtColliders", "hurtColliderMain", "extractionArea", "roomVolume", "isShop", "tubeHit", "extractionTube", "tubeStartPosition" })
                    RequiredField(typeof(ExtractionPoint), name);
                ValidateEaterExtractionPoints();
                eaterPatches = new Harmony("Guest-Role.Eater");
                Hook(typeof(ItemValuableBox), "ExtractionPointCheck", "AllowBox", null);
                Hook(typeof(ItemValuableBox), "OnObjectsFound", "AllowBox", null);
                Hook(typeof(ItemValuableBox), "UpdateValue", "Value", null);
                Hook(typeof(ItemValuableBox), "TriggerExtracting", null, "Extract");
                Hook(typeof(ItemValuableBox), "OnExtracted", "Settled", null);
                Hook(typeof(ExtractionPoint), "StateExtracting", "Point", "PointAfter");
                Hook(typeof(ExtractionPoint), "CancelExtraction", null, "Cancel");
                Hook(typeof(PlayerAvatar), "PlayerDeathRPC", "DeathBefore", "Death");
                Hook(typeof(PlayerDeathHead), "Revive", "HeadRevive", null);
                Hook(typeof(PlayerAvatar), "Revive", "AvatarRevive", null);
                Hook(typeof(PhysGrabObject), "GrabStartedRPC", "AllowGrab", null);
                Hook(typeof(ItemEquippable), "RPC_RequestEquip", "AllowEquip", null);
                Hook(typeof(RoundDirector), "HaulCheck", "Haul", null);
            }
            catch (Exception error)
            {
                // A non-null eaterError makes EaterActive false, which turns the role off while
                // the other roles keep running.
                eaterError = error.GetBaseException().Message;
                // Hook can fail after some patches are in place, so those are removed. If the
                // failure came before the Harmony instance was created, this is null and nothing
                // is removed.
                eaterPatches?.UnpatchSelf();
                Logger.LogError("Eater unavailable: " + error);
            }
        }

        private void SelectEater(string id)
        {
            // Reselecting the same id keeps the carrier and balance untouched.
            if (eaterSelected == id) return;
            CleanupEater();
            eaterSelected = id;
            var player = id == null ? null : EaterPlayer();
            // Input is seeded with whether the new player already has expression 6 active; no
            // player seeds false.
            eaterRules.ResetInput(player && native.ExpressionActive(player, 6));
        }

        private void CleanupEater()
        {
            eaterRecovery = null;
            eaterEatingPlayer = null;
            eaterAbsorbUntil = 0f;
            DestroyEaterCarrier();
            eaterRules.ResetInput(false);
        }

        private void DestroyEaterCarrier()
        {
            if (eaterBox)
            {
                // The carrier is unlinked from the haul and zeroed before it is destroyed, so its
                // value stops counting. A failure here only warns, so destruction still happens.
                try
                {
                    CallMethod(eaterBox, "RemoveFromExtractionHaul");
                    SetEaterValue(0);
                }
                catch (Exception error)
                {
                    Logger.LogWarning("Eater carrier unlink: " + error.GetBaseException().Message);
                }
            }
            // References are cleared before Destroy, so a throw there leaves no stale carrier
            // fields.
            var carrier = eaterCarrier;
            eaterCarrier = null;
            eaterBox = null;
            eaterPhys = null;
            eaterLinked = false;
            eaterExtracting = false;
            eaterMoving = false;
            eaterLockedValue = 0;
            if (!carrier) return;
            // A networked room object must be destroyed through Photon by the master client;
            // otherwise it is destroyed locally.
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
                PhotonNetwork.Destroy(carrier);
            else
                UnityEngine.Object.Destroy(carrier);
        }

        /// <summary>
        /// Any exception disables the eater and cleans up. Cleanup errors are only logged, so the
        /// tick never throws.
        /// </summary>
        private void EaterSafely(Action action)
        {
            try { action(); }
            catch (Exception error)
            {
                eaterError = error.GetBaseException().Message;
                Logger.LogError("Eater stopped; existing roles retained: " + error);
                try { CleanupEater(); }
                catch (Exception cleanupError) { Logger.LogError(cleanupError); }
            }
        }

        private void TickEaterSafely()
        {
            EaterSafely(TickEater);
        }

        private void TickEater()
        {
            // A new session drops the selection and the cached prefab item. A new level keeps the
            // selection but resets the rules and the carrier.
            if (eaterRoom != session)
            {
                CleanupEater();
                eaterRules.Reset();
                eaterSelected = null;
                eaterRoom = session;
                eaterItem = null;
            }
            if (eaterStage != LevelGenerator.Instance)
            {
                CleanupEater();
                eaterRules.Reset();
                eaterStage = LevelGenerator.Instance;
                eaterItem = null;
            }
            if (!EaterActive)
            {
                // Cleanup runs only when there is a carrier or a recovery to clear.
                if (eaterCarrier || eaterRecovery != null) CleanupEater();
                return;
            }
            var player = EaterPlayer();
            if (!player)
            {
                CleanupEater();
                return;
            }
            TickEaterRecovery();
            bool grab = native.ExpressionActive(player, 6);
            bool pressed = eaterRules.Press(grab);
            bool available = native.CanUse(player) && !eaterExtracting && eaterRecovery == null && Time.timeScale > 0f && !(menuOpen && NativeContext.IsLocal(player));
            bool empty = player.physGrabber && !player.physGrabber.grabbed;
            if (EaterRules.ShouldReportBalance(pressed, available, empty)) SpeakEaterBalance(player);
            if (!eaterCarrier && !eaterExtracting) CreateEaterCarrier();
            // The carrier is not touched until 0.6 s after spawn and until its PhysGrabObject
            // reports spawned.
            if (!eaterCarrier || Time.time < eaterReadyAt || !FieldValue<bool>(eaterPhys, "spawned")) return;
            // The overrides last 0.5 s, so they are renewed every tick. Colliders and vehicles are
            // disabled again each tick so the hidden carrier never collides or drives.
            eaterPhys.OverrideKinematic(.5f);
            eaterPhys.OverrideIndestructible(.5f);
            foreach (var collider in eaterCarrier.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var vehicle in eaterCarrier.GetComponentsInChildren<ItemVehicle>(true))
                vehicle.enabled = false;
            var active = FieldValue<IList>(eaterBox, "activeAbsorptions");
            // Once the absorb window has passed and no absorption is active, the eating player is
            // released, and MoveEaterCarrier then parks the carrier.
            if (active.Count == 0 && eaterAbsorbUntil > 0f && Time.time >= eaterAbsorbUntil)
            {
                eaterAbsorbUntil = 0f;
                eaterEatingPlayer = null;
            }
            if (EaterRules.ShouldAbsorb(grab, available, empty, active.Count))
                EatHeldValuable(player);
            SyncEaterHaul(player);
            // Once per second the stored value is rewritten and the haul link is rebroadcast in
            // multiplayer. This is skipped during extraction so the locked value is not
            // overwritten.
            if (Time.time >= eaterHeartbeat && !eaterExtracting)
            {
                eaterHeartbeat = Time.time + 1f;
                SetEaterValue(eaterRules.Balance(eaterSelected));
                if (SemiFunc.IsMultiplayer())
                    EaterBoxRpc(eaterLinked ? "AddToExtractionHaulRPC" : "RemoveFromExtractionHaulRPC");
            }
            MoveEaterCarrier();
        }

        private Vector3 EaterParking
        {
            get
            {
                return AssetManager.instance
                    ? FieldValue<Vector3>(AssetManager.instance, "physDisabledPosition")
                    : new Vector3(0f, -1000f, 0f);
            }
        }

        private void CreateEaterCarrier()
        {
            if (!eaterItem)
                eaterItem = Items.AllItems.FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab
                    && i.prefab.Prefab.GetComponentInChildren<ItemValuableBox>(true) && i.prefab.Prefab.GetComponent<PhysGrabObject>());
            if (!eaterItem)
                throw new InvalidOperationException("Native cargo-bike storage prefab was not found; no valuables consumed.");
            eaterCarrier = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(eaterItem.prefab.ResourcePath, EaterParking, Quaternion.identity, 0, new object[] { 1e-5f, 1e-5f, 1e-5f })
                : Items.SpawnItem(eaterItem, EaterParking, Quaternion.identity);
            if (!eaterCarrier) throw new InvalidOperationException("Eater cargo carrier spawn failed.");
            // In singleplayer the carrier is shrunk to 1e-5 locally.
            if (!SemiFunc.IsMultiplayer()) eaterCarrier.transform.localScale = Vector3.one * 1e-5f;
            eaterBox = eaterCarrier.GetComponentInChildren<ItemValuableBox>(true);
            eaterPhys = eaterCarrier.GetComponent<PhysGrabObject>();
            eaterPhys.OverrideDeactivate(2f);
            // Raising the native limit to int.MaxValue keeps it from capping the stored balance,
            // which is an int.
            SetFieldValue(eaterBox, "valueLimit", (float)int.MaxValue);
            var checker = FieldValue<PhysGrabObjectComponentInsideBoxChecker>(eaterBox, "boxChecker");
            if (checker) checker.enabled = false;
            foreach (var vehicle in eaterCarrier.GetComponentsInChildren<ItemVehicle>(true))
                vehicle.enabled = false;
            foreach (var collider in eaterCarrier.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            // The first heartbeat fires exactly when the carrier becomes ready.
            eaterReadyAt = Time.time + .6f;
            eaterHeartbeat = eaterReadyAt;
            eaterLinked = false;
            Logger.LogInfo("Eater native storage carrier readying: " + eaterItem.prefab.ResourcePath);
        }

        private void SetEaterValue(int value)
        {
            if (!eaterBox) return;
            // This flag marks writes made here, so the UpdateValue hook can tell them apart from
            // native updates. Finally clears it even if the invoke throws.
            eaterValueWrite = true;
            try { CallMethod(eaterBox, "UpdateValue", (float)value); }
            finally { eaterValueWrite = false; }
        }

        private void EaterBoxRpc(string name)
        {
            var view = FieldValue<PhotonView>(eaterBox, "photonView");
            if (!view) throw new InvalidOperationException("Eater storage view is not ready.");
            // This invokes the RPC by name on the box's view for all clients, with no arguments.
            bomberRpc.Invoke(view, new object[] { name, RpcTarget.All, Array.Empty<object>() });
        }

        private void MoveEaterCarrier()
        {
            if (!EaterActive || !eaterPhys || Time.time < eaterReadyAt) return;
            var player = eaterEatingPlayer;
            // When idle, the carrier stays deactivated, renewed in 0.5 s steps.
            if (!player || eaterAbsorbUntil <= 0f)
            {
                eaterMoving = false;
                eaterPhys.OverrideDeactivate(.5f);
                return;
            }
            // The deactivate override is reset only once, when the carrier starts following.
            if (!eaterMoving)
            {
                eaterPhys.OverrideDeactivateReset();
                eaterMoving = true;
            }
            // The target is 0.25 below the camera, or 0.75 above the feet when there is no camera.
            var target = (player.localCamera ? player.localCamera.transform.position : player.transform.position + Vector3.up) + Vector3.down * .25f;
            foreach (var collider in eaterCarrier.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            eaterPhys.OverrideKinematic(.5f);
            eaterPhys.Teleport(target, Quaternion.identity);
        }

        private void EatHeldValuable(PlayerAvatar player)
        {
            var held = player.physGrabber ? player.physGrabber.grabbedObjectTransform : null;
            if (!held) return;
            var physObject = held ? held.GetComponentInParent<PhysGrabObject>() : null;
            var value = physObject ? physObject.GetComponent<ValuableObject>() : null;
            if (!value || physObject == eaterPhys || FieldValue<bool>(physObject, "dead") || !EaterRules.Fits((int)value.volumeType)) return;
            var view = physObject.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && (!view || view.ViewID <= 0)) return;
            float cost = FieldValue<float>(value, "dollarValueCurrent");
            // The value must be finite, non-negative and below int.MaxValue so the cast cannot
            // overflow. The cast truncates: 1234.9 becomes 1234.
            if (float.IsNaN(cost) || float.IsInfinity(cost) || cost < 0f || cost >= int.MaxValue) return;
            int amount = (int)cost;
            // The instance id is the claim key passed to CanCredit and Credit.
            int claimed = physObject.GetInstanceID();
            // Nothing is eaten while another player's grabber also holds the object.
            if (FieldValue<List<PhysGrabber>>(physObject, "playerGrabbing")
                    .Any(g => g && g != player.physGrabber))
                return;
            if (eaterRules.ExceedsCapacity(eaterSelected, amount))
            {
                SpeakAbility(player, AbilityNotice.Full);
                return;
            }
            if (!eaterRules.CanCredit(eaterSelected, claimed, amount))
                return;
            eaterEatingPlayer = player;
            // This opens a 0.8 s absorb window. The carrier is moved to the player and its
            // position is broadcast before StartAbsorb.
            eaterAbsorbUntil = Time.time + .8f;
            MoveEaterCarrier();
            NativeRoleRpc.Send(eaterCarrier, "SetPositionRPC", RpcTarget.All, eaterPhys.transform.position, Quaternion.identity);
            CallMethod(eaterBox, "StartAbsorb", physObject);
            // Credit is applied only after the native box accepted the absorption. The throw stops
            // the eater through EaterSafely without crediting.
            if (FieldValue<IList>(eaterBox, "activeAbsorptions").Count == 0)
                throw new InvalidOperationException("Native absorption was not accepted.");
            eaterRules.Credit(eaterSelected, claimed, amount);
            SetEaterValue(eaterRules.Balance(eaterSelected));
            SpeakEaterBalance(player);
        }

        private void SpeakEaterBalance(PlayerAvatar player)
        {
            try { SendRoleSpeech(player, EaterRules.BalanceText(eaterRules.Balance(eaterSelected)), ExplanationJapanese ? "ja-JP" : "en-US"); }
            catch (Exception error) { Logger.LogWarning("Eater balance speech failed; ability retained: " + error.GetBaseException().Message); }
        }
        private static bool EaterInside(ExtractionPoint point, PlayerAvatar player)
        {
            // Shop points never count as inside. roomVolume is preferred, with extractionArea as
            // the fallback.
            if (!point || !player || FieldValue<bool>(point, "isShop")) return false;
            var room = FieldValue<GameObject>(point, "roomVolume");
            if (!room) room = FieldValue<GameObject>(point, "extractionArea");
            if (!room) return false;
            var playerPosition = player.transform.position + Vector3.up * .1f;
            foreach (var volume in room.GetComponentsInChildren<BoxCollider>(true))
            {
                // The point is 0.1 above the feet. Vertical tolerance gets an extra 0.5: a box 4
                // tall accepts |y| up to 2.5.
                var local = volume.transform.InverseTransformPoint(playerPosition) - volume.center;
                var extent = volume.size * .5f;
                if (Mathf.Abs(local.x) <= extent.x && Mathf.Abs(local.z) <= extent.z
                    && Mathf.Abs(local.y) <= extent.y + .5f)
                    return true;
            }
            return false;
        }

        private static bool EaterDanger(ExtractionPoint point)
        {
            return point
                && ((FieldValue<GameObject>(point, "hurtColliderMain")?.activeInHierarchy ?? false)
                    || (FieldValue<GameObject>(point, "hurtColliders")?.activeInHierarchy ?? false));
        }

        private static int EaterPointState(ExtractionPoint point)
        {
            return Convert.ToInt32(RequiredField(typeof(ExtractionPoint), "currentState").GetValue(point));
        }

        private void SyncEaterHaul(PlayerAvatar player)
        {
            if (!eaterBox || Time.time < eaterReadyAt) return;
            // The box stays in the haul during extraction and after a death awaiting revival.
            // Otherwise it joins only for a usable player with a positive balance, not mid-absorb,
            // inside a point in haul state.
            bool desired = eaterExtracting || (eaterRecovery?.Died ?? false);
            if (!desired && native.CanUse(player) && eaterRules.Balance(eaterSelected) > 0 && eaterAbsorbUntil <= 0f)
                desired = EaterInsideActiveExtraction(player);
            // The native add or remove is called only on a change of link state.
            if (desired == eaterLinked) return;
            CallMethod(eaterBox, desired ? "AddToExtractionHaul" : "RemoveFromExtractionHaul");
            eaterLinked = desired;
        }
        private bool EaterRevivalPending(PlayerAvatar player) { return eaterRecovery?.Died == true && eaterRecovery.Player == player; }
        private bool EaterAwaitingRevival()
        {
            return EaterActive && eaterRecovery != null
                && eaterRecovery.Player && Time.timeAsDouble <= eaterRecovery.Deadline
                && (!eaterRecovery.Raised || eaterRecovery.Died);
        }
        private void ApplyEaterDeathLoss(PlayerAvatar player, bool wasDead)
        {
            if (!EaterActive || !player || native.Id(player) != eaterSelected || !eaterRules.ApplyDeath(eaterSelected, wasDead, native.IsDead(player))) return;
            int value = eaterRules.Balance(eaterSelected);
            // During extraction the reduced balance is locked and written to extractionValue, so
            // the loss applies to the payout in progress.
            if (eaterExtracting)
            {
                eaterLockedValue = value;
                if (eaterBox) SetFieldValue(eaterBox, "extractionValue", (float)value);
            }
            SetEaterValue(value);
            Logger.LogInfo("Eater death: remaining stored value $" + value);
        }
        private bool IsEaterExtractionDeath(PlayerAvatar player, int enemyIndex)
        {
            var recovery = eaterRecovery;
            if (!EaterActive || !player || native.Id(player) != eaterSelected || recovery == null || recovery.Player != player || !recovery.Point || Time.timeAsDouble > recovery.Deadline) return false;
            return EaterRules.CrushCandidate(enemyIndex, EaterInside(recovery.Point, player), EaterDanger(recovery.Point), Time.timeAsDouble - recovery.LastDanger);
        }

        private static void ValidateEaterExtractionPoints()
        {
            if (eaterExtractionPoints == null || eaterExtractionPoints.FieldType != typeof(List<GameObject>))
                throw new MissingFieldException("RoundDirector.extractionPointList");
        }

        private static bool EaterInsideActiveExtraction(PlayerAvatar player)
        {
            var director = RoundDirector.instance;
            if (!director || !player || !(eaterExtractionPoints.GetValue(director) is List<GameObject> points)) return false;
            for (int i = 0; i < points.Count; i++)
            {
                var go = points[i];
                if (!go || !go.activeInHierarchy) continue;
                var point = go.GetComponent<ExtractionPoint>();
                if (!point || !EaterRules.HaulState(EaterPointState(point))) continue;
                var room = FieldValue<GameObject>(point, "roomVolume");
                if (room && room.activeInHierarchy && EaterInside(point, player)) return true;
            }
            return false;
        }

        private void ObserveEaterPoint(ExtractionPoint point)
        {
            if (!EaterActive || !point || EaterPointState(point) != 6 || FieldValue<bool>(point, "isShop")) return;
            var player = EaterPlayer();
            if (!player) return;
            // Recovery starts the first time the usable player is seen inside a point in state 6.
            // It snapshots health and allows 35 s.
            if (eaterRecovery == null && native.CanUse(player) && EaterInside(point, player))
                eaterRecovery = new EaterRecovery(native.Health(player)) { Player = player, Point = point, Position = player.transform.position, Deadline = Time.timeAsDouble + 35.0 };
            var recovery = eaterRecovery;
            if (recovery == null || recovery.Point != point) return;
            if (native.CanUse(player))
            {
                // Leaving the point without a tube hit abandons recovery.
                if (!EaterInside(point, player) && !FieldValue<bool>(point, "tubeHit")) { eaterRecovery = null; SyncEaterHaul(player); return; }
                recovery.Position = player.transform.position;
            }
            if (EaterDanger(point)) recovery.LastDanger = Time.timeAsDouble;
            SyncEaterHaul(player);
        }

        private void TickEaterRecovery()
        {
            var rec = eaterRecovery;
            if (rec == null) return;
            if (!rec.Player || !rec.Point || Time.timeAsDouble > rec.Deadline)
            {
                eaterRecovery = null;
                return;
            }
            if (EaterDanger(rec.Point)) rec.LastDanger = Time.timeAsDouble;
            // The point counts as settled once it has left state 6 and no hurt collider is active.
            // SafeAt keeps the first settled moment and resets to NaN whenever it is unsettled.
            bool settled = EaterPointState(rec.Point) != 6 && !EaterDanger(rec.Point);
            if (settled && double.IsNaN(rec.SafeAt)) rec.SafeAt = Time.timeAsDouble;
            if (!settled) rec.SafeAt = double.NaN;
            // SettledAt, when set, takes precedence over SafeAt as the grace start.
            double grace = double.IsNaN(rec.SettledAt) ? rec.SafeAt : rec.SettledAt;
            rec.Raised = EaterRules.RevivalReady(grace, Time.timeAsDouble, settled);
            if (!rec.Died)
            {
                // Without a death, recovery is discarded as soon as revival would be ready.
                if (rec.Raised) eaterRecovery = null;
                return;
            }
            if (!rec.Raised || Time.timeScale <= 0f) return;
            // The head is moved 0.25 above the last recorded position before the revive.
            // ReviveSent keeps the revive from being sent twice.
            if (native.IsDead(rec.Player) && !rec.ReviveSent && native.CanAutoRevive(rec.Player))
            {
                NativeRoleRpc.Send(
                    native.Head(rec.Player).GetComponent<PhysGrabObject>().gameObject,
                    "SetPositionRPC", RpcTarget.All, rec.Position + Vector3.up * .25f, Quaternion.identity);
                rec.ReviveSent = true;
                rec.Player.Revive(false);
            }
            if (!native.IsDead(rec.Player) && native.Health(rec.Player) > 0)
            {
                // Health is restored to the snapshot, capped at the current maximum.
                int hp = Math.Min(rec.Health, native.MaxHealth(rec.Player));
                SetTankHealth(rec.Player, hp, native.MaxHealth(rec.Player), false);
                Logger.LogInfo("Eater extraction revival restored " + hp + " HP.");
                eaterRecovery = null;
            }
        }

        private bool EngineerActive
        {
            get
            {
                // Unlike the eater, this also requires the game state to be Main.
                return enabled && modEnabled != null && modEnabled.Value && GameManager.instance
                    && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null
                    && session == native.Room
                    && RunManager.instance && GameDirector.instance
                    && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                    && SemiFunc.RunIsLevel()
                    && GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
        }

        private bool IsEngineer(PlayerAvatar player)
        {
            return player && repairRules.Selected != null && native.Id(player) == repairRules.Selected && native.CanUse(player);
        }
    }
}
