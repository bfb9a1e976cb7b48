/*
 * Runs host-side logic for three role features: a Medic's healing drone item, the Medic's
 * death-head revival checks, and the MeleeSpecialist's scaled enemy damage. Most of it is Harmony
 * prefixes and postfixes on game methods. These look up the running plugin through Current and act
 * only on the master client or in singleplayer. Drone cleanup frees the inventory slot, releases
 * grabs, erases persisted inventory entries and then destroys the object. Death-pit hits are
 * stored in medicPits, which MedicHeadPitClear reads to allow or refuse a revive. Each Initialize
 * method checks the reflected game members before patching and stops only its own feature if
 * anything is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using REPOLib.Modules;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {

        /// <summary>
        /// Tears down the current drone in a fixed order: it saves the energy, clears the
        /// reference, empties the equipped slot, releases grabbers, erases stored inventory and
        /// item records, and finally destroys the object.
        /// </summary>
        void CleanupMedicEquipment()
        {
            // Energy is saved before the field is cleared, so the value can still be restored on a
            // later respawn.
            RememberMedicEquipmentEnergy();
            var drone = medicEquipmentDrone;
            if (drone == null)
                return;
            // Clearing the fields first makes a repeated call return at the null check, and it
            // makes IsMedicEquipmentObject reject the object while it is being destroyed. The name
            // stays in medicEquipmentNames, so the removal prefix still handles it.
            medicEquipmentDrone = null;
            medicRecallLogOwner = null;
            // Free the reserved slot before removing its object. Item
            // destruction asynchronously calls ItemRemove for the name.
            try
            {
                // The slot RPC is sent only when the item is actually equipped and the owner
                // avatar still exists.
                if (drone.Object && drone.Equippable &&
                    drone.Equippable.IsEquipped())
                {
                    var avatar = drone.Equippable.GetOwnerPlayerAvatar();
                    if (avatar)
                        NativeRoleRpc.Send(
                            drone.Object, "RPC_UpdateItemState",
                            RpcTarget.All, 0, -1,
                            avatar.photonView.ViewID);
                }
                if (drone.Phys)
                {
                    // This loops over a copy of playerGrabbing, so the list can change during the
                    // release calls without breaking the loop.
                    foreach (var g in drone.Phys.playerGrabbing.ToArray())
                        if (g)
                            g.OverrideGrabRelease(
                                drone.Object
                                    .GetComponent<PhotonView>().ViewID,
                                0.1f);
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged. The persistence cleanup and the object
                // destruction below still run.
                Logger.LogWarning("Medic slot/grab cleanup: " + e.Message);
            }
            if (StatsManager.instance &&
                !string.IsNullOrEmpty(drone.Name))
            {
                var sm = StatsManager.instance;
                // The three stock inventory spot maps are listed in order, so the array index n is
                // also the spot index passed to PlayerInventoryUpdate.
                var spots = new[]
                {
                    sm.playerInventorySpot1, sm.playerInventorySpot2,
                    sm.playerInventorySpot3
                };
                // Each entry whose value equals the hash of the drone's name is cleared with an
                // empty name. The matches are copied with ToArray first, so the update can change
                // the map without breaking the enumeration.
                for (var n = 0; n < spots.Length; n++)
                    foreach (var pair in spots[n]
                        .Where(x =>
                               x.Value == drone.Name.GetHashCode())
                        .ToArray())
                        sm.PlayerInventoryUpdate(
                            pair.Key, "", n, true);
                // This removes the drone's name from the item, battery and taken-name records
                // through the mod's persistence rules instead of the stock path.
                BladerPersistenceRules.Remove(
                    sm.item, sm.itemStatBattery,
                    (List<string>)bladerTakenNames.GetValue(sm),
                    drone.Name);
            }
            // The object may already be gone, for example after a scene unload. In that case only
            // the record cleanup above applies.
            if (!drone.Object) return;
            try
            {
                // In a network room the master uses the network destroy. Otherwise the object is
                // destroyed locally.
                if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
                    PhotonNetwork.Destroy(drone.Object);
                else
                    Destroy(drone.Object);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Medic object cleanup: " + e.Message);
            }
        }

        /// <summary>
        /// This is true only when the component sits on the current drone's GameObject and this
        /// client is master or singleplayer. The drone patches use it to leave every other item to
        /// the stock code.
        /// </summary>
        private static bool IsMedicEquipmentObject(Component obj)
        {
            var p = Current;
            return p && obj && p.medicEquipmentDrone != null &&
                   p.medicEquipmentDrone.Object == obj.gameObject &&
                   SemiFunc.IsMasterClientOrSingleplayer();
        }
        // Give the drone a unique mod name through the game's own
        // SetItemName instead of the stock name fetch.
        private static bool MedicEquipmentFetchNamePrefix(
            ItemAttributes itemAttributes, int photonViewID)
        {
            // Returning true lets the stock name fetch run for any other item.
            if (!IsMedicEquipmentObject(itemAttributes)) return true;
            var p = Current;
            var drone = p.medicEquipmentDrone;
            try
            {
                // The name is created once and reused on later fetches. Adding it to
                // medicEquipmentNames lets MedicEquipmentRemovePrefix recognise it even after the
                // drone field has been cleared.
                if (drone.Name == null)
                {
                    drone.Name =
                        "GuestRoleMedicEquipment-" +
                        Guid.NewGuid().ToString("N") + "/1";
                    p.medicEquipmentNames.Add(drone.Name);
                }
                PunManager.instance.SetItemName(
                    drone.Name, itemAttributes, photonViewID);
            }
            catch (Exception e) { p.FailMedicEquipment(e); }
            // False skips the stock fetch, even when naming failed and FailMedicEquipment was
            // called.
            return false;
        }
        // Mod-created names are removed through the mod's own persistence
        // rules instead of the stock removal.
        private static bool MedicEquipmentRemovePrefix(
            StatsManager __instance, string instanceName)
        {
            var p = Current;
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !p.medicEquipmentNames.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(
                __instance.item, __instance.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(__instance),
                instanceName);
            // False suppresses the stock removal, because the name's records were already handled
            // above.
            return false;
        }
        private static bool MedicEquipmentInventoryPrefix(
            ItemEquippable __instance, int spotIndex,
            int physGrabberPhotonViewID)
        {
            if (!IsMedicEquipmentObject(__instance)) return true;
            var p = Current;
            var owner = SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(
                    physGrabberPhotonViewID)
                : PlayerAvatar.instance;
            // The equip goes ahead only if the grabbing avatar exists, the plugin and its config
            // are enabled, that avatar holds the selected role, and the requested slot is free.
            // Otherwise false blocks the stock equip.
            return owner && p.enabled && p.modEnabled.Value &&
                   p.native.Id(owner) == p.rules.Selected &&
                   p.MedicEquipmentSlotFree(owner, spotIndex);
        }
        // A level change that is not a restart is a real leave: clear the
        // drone as it exits.
        private static void MedicEquipmentChangeLevelPrefix(bool ___restarting)
        {
            // A restart keeps the drone. Any other level change goes through the full exit path.
            if (!___restarting) MedicEquipmentExitPrefix();
        }
        private static void MedicEquipmentExitPrefix()
        {
            var p = Current;
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var d = p.medicEquipmentDrone;
            // Owner and slot are recorded only for a ready drone. The slot is read from the
            // equippable's reflected field when the drone is equipped, and is -1 when it is not.
            if (d != null && d.Ready && d.Equippable)
            {
                p.medicEquipmentTransportOwner = d.Owner;
                p.medicEquipmentTransportSlot =
                    d.Equippable.IsEquipped()
                        ? (int)bladerInventorySlot.GetValue(
                            d.Equippable)
                        : -1;
            }
            // The leaving flag is set before cleanup, so code that runs during the teardown can
            // tell that this is an exit.
            p.medicEquipmentLeaving = true;
            p.CleanupMedicEquipment();
            // Recall and expression tracking restart from scratch after the drone is gone.
            p.medicEquipmentRecall.Reset();
            p.medicEquipmentExpression.Reset();
        }
        // A new run carries over neither drone energy nor transport state.
        private static void MedicEquipmentNewRunPrefix()
        {
            // Runs the normal exit first, which may record transport state. That state and the
            // saved energy are then discarded.
            MedicEquipmentExitPrefix();
            var p = Current;
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            p.medicEquipmentEnergy.Clear();
            p.medicEquipmentTransportOwner = null;
            p.medicEquipmentTransportSlot = -1;
        }

        /// <summary>
        /// Reads the configured revive health and the remaining revive count each time it is
        /// accessed, so the text follows the current values.
        /// </summary>
        private string MedicEquipmentDescription =>
            $"Medic: starts with an owner-only healing drone. Native healing " +
            $"and normal charging; energy consumption 75% of normal. " +
            $"Close eyes (8 / Expression4) to recall it without refilling " +
            $"energy. Hold an allied death head for 2.5 seconds to revive at " +
            $"{ConfiguredReviveHealth} HP, {rules.RevivesRemaining}/1 stock; " +
            $"10-minute revival cooldown. Weapon enemy damage -5%.";

        /// <summary>
        /// Holding is confirmed from both sides. The owner's grabber must be grabbing, its
        /// reflected held object must be this drone, and the drone's grabber list must contain that
        /// grabber.
        /// </summary>
        bool MedicEquipmentHeldByOwner(PlayerAvatar owner, PhysGrabObject drone)
        {
            var g = owner ? owner.physGrabber : null;
            return drone && g && g.grabbed &&
                   ReferenceEquals(
                       burgerHeld.GetValue(g) as PhysGrabObject, drone) &&
                   drone.playerGrabbing.Contains(g);
        }
        /// <summary>
        /// Uses the same two-sided check as the drone test above, for a death head's
        /// PhysGrabObject.
        /// </summary>
        bool MedicHoldingHead(PlayerAvatar medic, PlayerDeathHead head)
        {
            var g = medic ? medic.physGrabber : null;
            var h = head ? head.GetComponent<PhysGrabObject>() : null;
            return g && g.grabbed && h && ReferenceEquals(
                medicHeldObject.GetValue(g) as PhysGrabObject, h) &&
                h.playerGrabbing.Contains(g);
        }
        /// <summary>
        /// A head qualifies only when the native revive check passes, the head and its player are
        /// clear of recent pit hits, and no Tank or Eater revival is pending for that player.
        /// </summary>
        bool MedicHeadEligible(PlayerAvatar medic, PlayerDeathHead head) =>
            native.CanRevive(medic, head) && MedicHeadPitClear(head) &&
            !TankRevivalPending(head.playerAvatar) &&
            !EaterRevivalPending(head.playerAvatar);
        /// <summary>
        /// Postfix for the local grab-end path. When a death head stops being grabbed by the
        /// selected-role player's grabber, revive-hold progress restarts.
        /// </summary>
        static void MedicGrabEndedPostfix(
            PhysGrabObject __instance, PhysGrabber __0)
        {
            var p = Current;
            if (!p || !p.hostReady || !__0 ||
                !__instance.GetComponent<PlayerDeathHead>()) return;
            // Takes the first listed player whose id matches the selected role.
            var medic = SemiFunc.PlayerGetList().FirstOrDefault(a =>
                a && p.native.Id(a) == p.rules.Selected);
            if (medic && ReferenceEquals(medic.physGrabber, __0))
                p.medicGrab.ResetHold();
        }
        /// <summary>
        /// RPC path. It resolves the grabber from the view id and forwards only when OwnerOnlyRPC
        /// accepts the sender for that grabber's view.
        /// </summary>
        static void MedicGrabEndedRpcPostfix(
            PhysGrabObject __instance, int __0, PhotonMessageInfo __1)
        {
            var view = PhotonView.Find(__0);
            var grabber = view ? view.GetComponent<PhysGrabber>() : null;
            if (grabber &&
                SemiFunc.OwnerOnlyRPC(__1, grabber.photonView))
                MedicGrabEndedPostfix(__instance, grabber);
        }
        // A new woken death head could otherwise inherit a hint already
        // given for an earlier head.
        static void MedicNewDeathHeadPrefix(
            PlayerDeathHead __instance, bool ___triggered)
        {
            // Before a head has been triggered, any hint remembered for it is dropped.
            var p = Current;
            if (p && !___triggered && SemiFunc.IsMasterClientOrSingleplayer())
                p.medicGrab.ForgetHint(__instance);
        }
        /// <summary>
        /// Checks the exact shapes the patches depend on before patching anything. CanHit must
        /// return bool and take five parameters, the first a GameObject. The two flag fields must
        /// be bool. PlayerHurt must take a single PlayerAvatar. Trigger must take no parameters.
        /// Any mismatch throws into FailMedicRevival.
        /// </summary>
        void InitializeMedicRevival()
        {
            try
            {
                var can = AccessTools.Method(typeof(HurtCollider), "CanHit");
                var hurt = AccessTools.Method(typeof(HurtCollider),
                    "PlayerHurt");
                if (can == null || can.ReturnType != typeof(bool) ||
                    can.GetParameters().Length != 5 ||
                    can.GetParameters()[0].ParameterType !=
                        typeof(GameObject) ||
                    AccessTools.Field(typeof(HurtCollider),
                        "detectionOnly")?.FieldType != typeof(bool) ||
                    AccessTools.Field(typeof(HurtCollider),
                        "ignoreLocalPlayer")?.FieldType !=
                        typeof(bool) ||
                    hurt == null ||
                    hurt.GetParameters().Length != 1 ||
                    hurt.GetParameters()[0].ParameterType !=
                        typeof(PlayerAvatar))
                    throw new MissingMethodException(
                        "HurtCollider.CanHit API changed");
                if (medicHeldObject == null)
                    throw new MissingFieldException(
                        "PhysGrabber.grabbedPhysGrabObject");
                if (AccessTools.Method(typeof(PlayerDeathHead), "Trigger",
                        Type.EmptyTypes) == null ||
                    AccessTools.Field(typeof(PlayerDeathHead), "triggered")
                        ?.FieldType != typeof(bool))
                    throw new MissingMemberException(
                        "PlayerDeathHead.Trigger/triggered API changed");
                medicRevivalPatches = new Harmony(
                    "Guest-Role.MedicRevival");
                medicRevivalPatches.Patch(
                    AccessTools.Method(typeof(PlayerDeathHead), "Trigger",
                        Type.EmptyTypes),
                    prefix: new HarmonyMethod(
                        typeof(Plugin), "MedicNewDeathHeadPrefix"));
                medicRevivalPatches.Patch(
                    AccessTools.Method(typeof(PhysGrabObject), "GrabEnded"),
                    postfix: new HarmonyMethod(
                        typeof(Plugin), "MedicGrabEndedPostfix"));
                medicRevivalPatches.Patch(
                    AccessTools.Method(typeof(PhysGrabObject),
                        "GrabEndedRPC"),
                    postfix: new HarmonyMethod(
                        typeof(Plugin), "MedicGrabEndedRpcPostfix"));
                // A postfix on CanHit can read __result, so only hits the game actually accepted
                // are recorded.
                medicRevivalPatches.Patch(can,
                    postfix: new HarmonyMethod(
                        typeof(Plugin), "MedicPitHitPostfix"));
                medicRevivalPatches.Patch(hurt,
                    prefix: new HarmonyMethod(
                        typeof(Plugin), "MedicPitPlayerPrefix"));
            }
            catch (Exception e) { FailMedicRevival(e); }
        }
        /// <summary>
        /// Only the first error is kept and logged. Once it is set, the pit patches stop recording
        /// and MedicHeadPitClear refuses every head, which blocks revival while other features
        /// continue.
        /// </summary>
        void FailMedicRevival(Exception e)
        {
            if (medicRevivalError != null) return;
            medicRevivalError = e.GetBaseException().Message;
            Logger.LogError("Medic revival stopped; healing and other roles " +
                            "retained: " + e);
        }
        /// <summary>
        /// Points the pit record store at the current room and level instance before it is read or
        /// written.
        /// </summary>
        void SyncMedicPitScope() =>
            medicPits.Scope(native.Room, LevelGenerator.Instance);
        /// <summary>
        /// Records the time a player is hurt by a death pit. It skips detection-only colliders,
        /// ignored players, and the local player when the collider ignores them.
        /// </summary>
        static void MedicPitPlayerPrefix(
            HurtCollider __instance, PlayerAvatar __0, bool ___detectionOnly,
            bool ___ignoreLocalPlayer)
        {
            var p = Current;
            if (!p || p.medicRevivalError != null || !p.enabled ||
                p.native == null ||
                !SemiFunc.IsMasterClientOrSingleplayer() || !__0 ||
                !__instance.deathPit || ___detectionOnly ||
                __instance.ignorePlayers.Contains(__0) ||
                (___ignoreLocalPlayer && NativeContext.IsLocal(__0)))
                return;
            try
            {
                // The scope is synced first, so the record belongs to the current room and level.
                p.SyncMedicPitScope();
                p.medicPits.Record(__0, Time.timeAsDouble);
                p.RecordDemonPit(__0, Time.timeAsDouble);
            }
            catch (Exception e) { p.FailMedicRevival(e); }
        }
        /// <summary>
        /// A hit on a death head is recorded for the head and for its owner avatar. Any other hit
        /// is recorded for the avatar above the hit object, if one exists.
        /// </summary>
        static void MedicPitHitPostfix(
            HurtCollider __instance, GameObject __0, bool __result,
            bool ___detectionOnly)
        {
            var p = Current;
            if (!p || p.medicRevivalError != null || !p.enabled ||
                p.native == null ||
                !SemiFunc.IsMasterClientOrSingleplayer() ||
                !__result || !__0 || !__instance.deathPit ||
                ___detectionOnly)
                return;
            try
            {
                p.SyncMedicPitScope();
                var head = __0.GetComponentInParent<PlayerDeathHead>();
                var player = head
                    ? head.playerAvatar
                    : __0.GetComponentInParent<PlayerAvatar>();
                var now = Time.timeAsDouble;
                if (head) p.medicPits.Record(head, now);
                if (player)
                {
                    p.medicPits.Record(player, now);
                    p.RecordDemonPit(player, now);
                }
            }
            catch (Exception e) { p.FailMedicRevival(e); }
        }
        /// <summary>
        /// Returns false on a revival error or a missing head or avatar. Otherwise the head and its
        /// avatar must both be clear at the current time.
        /// </summary>
        bool MedicHeadPitClear(PlayerDeathHead head)
        {
            if (medicRevivalError != null || !head || !head.playerAvatar)
                return false;
            SyncMedicPitScope();
            return medicPits.Clear(head, Time.timeAsDouble) &&
                   medicPits.Clear(head.playerAvatar, Time.timeAsDouble);
        }
        /// <summary>
        /// Failures here are only logged. Unlike FailMedicRevival, they do not disable revival.
        /// </summary>
        void TickMedicRevivalSafely()
        {
            try
            {
                SyncMedicPitScope();
                // A pause (timeScale at or below zero), an open menu, or an unready host or map
                // restarts the revive hold, so hold progress never carries across these states.
                if (!hostReady || !mapReady || !enabled ||
                    !modEnabled.Value || Time.timeScale <= 0f || menuOpen)
                {
                    medicGrab.ResetHold();
                    return;
                }
                rules.TickRevival(Time.timeAsDouble);
            }
            catch (Exception e) { Logger.LogWarning(
                "Medic revival availability update failed: " +
                e.GetBaseException().Message); }
        }

        /// <summary>
        /// Speaks at most one revival line per call. A ready notice takes priority over a
        /// nearby-head hint.
        /// </summary>
        void TickMedicRevivalNotice(
            PlayerAvatar medic, bool available, PlayerDeathHead[] nearby,
            double now)
        {
            try
            {
                var type = roleVoiceChat?.GetValue(medic) as PlayerVoiceChat;
                // Speech is allowed only when the notice cooldown is ready, the medic's TTS voice
                // exists and is silent, and no role announcement for the selected role is queued.
                bool inputSafe = medicGrab.NoticeReady(now) && type &&
                    type.ttsVoice &&
                    agentSpeaking != null &&
                    !(bool)agentSpeaking.GetValue(type.ttsVoice) &&
                    !roleAnnouncements.Any(a => a.Id == rules.Selected);
                bool backlog = available && rules.ReviveNoticePending;
                // Hint still runs when speech is blocked, but it may only emit when speech is
                // allowed and no ready notice is waiting.
                bool hint = medicGrab.Hint(available, nearby, now,
                    inputSafe && !backlog);
                if (!inputSafe) return;
                // The ready notice is reserved for this medic's id only when revival is available
                // and a notice is still pending.
                bool ready = backlog &&
                    rules.ReserveRevivalNotice(native.Id(medic));
                if (!ready && !hint) return;
                // The cooldown is marked before speaking, so an exception during speech does not
                // cause an immediate retry.
                medicGrab.MarkNotice(now);
                var code = SemiFunc.LocaleGetCode();
                SendRoleSpeech(
                    medic, ready
                        ? MedicRevivalText.Ready(code)
                        : MedicRevivalText.Nearby(code),
                    MedicRevivalText.VoiceLocale(code));
            }
            catch (Exception e) { Logger.LogWarning(
                "Medic revival notice: " + e.GetBaseException().Message); }
        }
        /// <summary>
        /// Authority also requires the tracked session to be the current native room, so state from
        /// an old room never applies.
        /// </summary>
        bool MeleeSpecialistAuthority =>
            enabled && hostReady && modEnabled.Value &&
            meleeSpecialistError == null &&
            GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() &&
            ReferenceEquals(session, native.Room);
        /// <summary>
        /// A player counts only while authority holds, a role has been selected, the player's id
        /// matches it, and the native check allows the player.
        /// </summary>
        bool IsMeleeSpecialist(PlayerAvatar player) =>
            MeleeSpecialistAuthority && meleeSpecialistSelected != null &&
            player && native.Id(player) == meleeSpecialistSelected &&
            native.CanUse(player);
        /// <summary>
        /// Verifies every reflected member before patching. On any failure it removes the patches
        /// this Harmony instance already applied and records the error, leaving the other roles
        /// active.
        /// </summary>
        void InitializeMeleeSpecialist()
        {
            try
            {
                if (meleeSpecialistLastHolder == null ||
                    meleeSpecialistGrabTimer == null ||
                    meleeSpecialistTumbleSetup == null ||
                    comboHealth == null || comboEnemyHealth == null ||
                    comboEnemyHasHealth == null)
                    throw new MissingMemberException(
                        "MeleeSpecialist game API changed.");
                meleeSpecialistPatches = new Harmony(
                    "Guest-Role.MeleeSpecialist");
                meleeSpecialistPatches.Patch(
                    AccessTools.Method(typeof(HurtCollider), "OnEnable"),
                    prefix: new HarmonyMethod(
                        typeof(Plugin), "BrawlerHitboxEnabled"));
                meleeSpecialistPatches.Patch(
                    AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                    prefix: new HarmonyMethod(
                        typeof(Plugin), "MeleeSpecialistHitPrefix"),
                    finalizer: new HarmonyMethod(
                        typeof(Plugin), "MeleeSpecialistHitFinalizer"));
                meleeSpecialistPatches.Patch(
                    AccessTools.Method(typeof(PlayerTumble), "HitEnemy"),
                    prefix: new HarmonyMethod(
                        typeof(Plugin), "BrawlerTumbleSelfDamagePrefix"));
                meleeSpecialistPatches.Patch(
                    AccessTools.Method(typeof(ItemMeleeInflatableHammer),
                        "ExplosionRPC"),
                    prefix: new HarmonyMethod(
                        typeof(Plugin),
                        "MeleeSpecialistExplosionPrefix"),
                    finalizer: new HarmonyMethod(
                        typeof(Plugin),
                        "MeleeSpecialistExplosionFinalizer"));
                meleeSpecialistPatches.Patch(
                    AccessTools.Method(typeof(ParticleScriptExplosion),
                        "Spawn"),
                    postfix: new HarmonyMethod(
                        typeof(Plugin),
                        "MeleeSpecialistExplosionSpawned"));
            }
            catch (Exception e)
            {
                // The Harmony instance can still be null if the member check threw first.
                meleeSpecialistPatches?.UnpatchSelf();
                meleeSpecialistError = e.GetBaseException().Message;
                Logger.LogError("MeleeSpecialist unavailable; other roles " +
                    "retained: " + e);
            }
        }
        void TickMeleeSpecialistSafely()
        {
            if (meleeSpecialistError != null) return;
            try
            {
                // A new session drops the selection and all combo state from the previous room.
                if (!ReferenceEquals(meleeSpecialistRoom, session))
                {
                    ReleaseMeleeSpecialist();
                    meleeSpecialistSelected = null;
                    meleeSpecialistRoom = session;
                }
                if (!MeleeSpecialistAuthority || meleeSpecialistSelected == null)
                {
                    ReleaseMeleeSpecialist();
                    return;
                }
                // Outside the main game state the combo state is kept untouched rather than reset.
                if (!StatsManager.instance || !PunManager.instance ||
                    !GameDirector.instance ||
                    GameDirector.instance.currentState !=
                    GameDirector.gameState.Main)
                    return;
                // Finds the player with the selected specialist id. If the native check refuses
                // that player, the melee combo restarts.
                var medic = SemiFunc.PlayerGetList().FirstOrDefault(p =>
                    p && native.Id(p) == meleeSpecialistSelected);
                if (!native.CanUse(medic)) meleeCombo.Reset();
            }
            catch (Exception e)
            {
                // Setting the error stops all later ticks. A failure in the cleanup is logged on
                // its own, so it cannot mask the first error.
                meleeSpecialistError = e.GetBaseException().Message;
                Logger.LogError("MeleeSpecialist stopped: " + e);
                try { ReleaseMeleeSpecialist(); } catch (Exception cleanup)
                { Logger.LogError(cleanup); }
            }
        }
        /// <summary>
        /// Selecting the same id again keeps the running combos. A different id clears them first.
        /// </summary>
        void SelectMeleeSpecialist(string id)
        {
            if (meleeSpecialistSelected == id) return;
            ReleaseMeleeSpecialist();
            meleeSpecialistSelected = id;
        }
        void ReleaseMeleeSpecialist()
        {
            meleeCombo.Reset();
            meleeComboStage = meleeComboAvatar = null;
            brawlerTumbleChain.Reset();
        }
        /// <summary>
        /// Credits the first current grabber of the weapon. With no grabber, it credits the last
        /// holder while the reflected grab timer is above zero. For example, a weapon released with
        /// the timer at 0.3 still counts for its last holder, and at 0 it counts for nobody.
        /// </summary>
        PlayerAvatar MeleeSpecialistMeleeUser(Component weapon)
        {
            var melee = weapon ? weapon.GetComponentInParent<ItemMelee>()
                : null;
            if (!melee || melee.swingLogicOnly) return null;
            var objectHealth = melee.GetComponent<PhysGrabObject>();
            if (!objectHealth) return null;
            if (objectHealth.playerGrabbing.Count > 0)
                return objectHealth.playerGrabbing[0]
                    ? objectHealth.playerGrabbing[0].playerAvatar
                    : null;
            return (float)meleeSpecialistGrabTimer.GetValue(objectHealth) > 0
                ? meleeSpecialistLastHolder.GetValue(objectHealth)
                    as PlayerAvatar
                : null;
        }
        /// <summary>
        /// Leaving __state null means the hit was not modified. Otherwise it carries what the
        /// finalizer receives from Harmony after EnemyHurt.
        /// </summary>
        static void MeleeSpecialistHitPrefix(
            HurtCollider __instance, Enemy __0,
            out MeleeSpecialistHitState __state)
        {
            __state = null;
            var p = Current;
            // Skips colliders already in meleeSpecialistHits, as well as death pits, enemy-kill
            // colliders and colliders without enemy logic.
            if (!p || !p.MeleeSpecialistAuthority || !p.mapReady ||
                p.meleeSpecialistHits.Contains(__instance) ||
                __instance.deathPit || __instance.enemyKill ||
                !__instance.enemyLogic)
                return;
            // Tumble branch: the collider must be the player's own tumble hurt collider, and that
            // player must be the specialist.
            var body = __instance.GetComponentInParent<PlayerTumble>();
            bool tumble = body && ReferenceEquals(
                body.hurtCollider, __instance) &&
                p.IsMeleeSpecialist(body.playerAvatar);
            int damage;
            BrawlerAttack attack = null;
            EnemyHealth health = null;
            int step = 1;
            if (tumble)
            {
                // Ignores the collider's host enemy, enemies without health, and enemies already
                // at zero health.
                if (!__0 || ReferenceEquals(__0, __instance.enemyHost) ||
                    !(bool)comboEnemyHasHealth.GetValue(__0))
                    return;
                health = comboEnemyHealth.GetValue(__0) as EnemyHealth;
                if (!health || (int)comboHealth.GetValue(health) <= 0)
                    return;
                // Previews the tumble chain step at the current time, and the damage is derived
                // from that step.
                step = p.brawlerTumbleChain.Preview(Time.timeAsDouble);
                damage = BrawlerTumbleChain.Damage(step);
            }
            else
            {
                var meleeWeapon = __instance.GetComponent<
                    MeleeSpecialistWeaponSource>();
                var player = meleeWeapon ? meleeWeapon.Player
                    : p.MeleeSpecialistMeleeUser(__instance);
                // Only weapon hits by the specialist that already deal enemy damage are scaled.
                if (!p.IsMeleeSpecialist(player) ||
                    __instance.enemyDamage <= 0)
                    return;
                if (!__0 || ReferenceEquals(__0, __instance.enemyHost) ||
                    !(bool)comboEnemyHasHealth.GetValue(__0))
                    return;
                health = comboEnemyHealth.GetValue(__0) as EnemyHealth;
                if (!health || (int)comboHealth.GetValue(health) <= 0)
                    return;
                // The combo restarts when the level instance or the attacking player changes, so
                // it never spans levels or players.
                if (!ReferenceEquals(p.meleeComboStage,
                        LevelGenerator.Instance) ||
                    !ReferenceEquals(p.meleeComboAvatar, player))
                {
                    p.meleeCombo.Reset();
                    p.meleeComboStage = LevelGenerator.Instance;
                    p.meleeComboAvatar = player;
                }
                // The attack comes from the weapon source component when it has one, and from
                // AttackFor otherwise.
                attack = meleeWeapon && meleeWeapon.Attack != null
                    ? meleeWeapon.Attack
                    : AttackFor(__instance);
                // The combo step is previewed for this attack, and the stock damage is scaled by
                // that step.
                step = p.meleeCombo.Preview(attack, Time.timeAsDouble);
                damage = MeleeSpecialistRules.MeleeDamage(
                    __instance.enemyDamage, step);
            }
            // Stores the original damage, the health before the hit and the step, so the finalizer
            // can compare and restore after EnemyHurt.
            __state = new MeleeSpecialistHitState
            {
                Owner = p, Original = __instance.enemyDamage,
                Attack = attack, Health = health,
                BeforeHealth = health
                    ? (int)comboHealth.GetValue(health)
                    : 0,
                Step = step, HitTime = Time.timeAsDouble,
                TumblePlayer = tumble ? body.playerAvatar : null
            };
            // The collider is marked before its damage is changed, so a nested call for the same
            // collider leaves the first adjustment alone.
            p.meleeSpecialistHits.Add(__instance);
            __instance.enemyDamage = damage;
            // Tumble hits also override the stun with the chain's per-step value, if role contact
            // stun is allowed for that enemy.
            if (tumble)
                __state.Stun = new BrawlerTumbleStunOverride(
                    __instance, RoleContactStunAllowed(__0),
                    BrawlerTumbleChain.Stun(step));
        }
    }
}
