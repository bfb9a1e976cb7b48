/*
 * Adds the Muscle role's Harmony hooks: its tumble RPCs, grip on enemies, stuns for the duck and
 * Elsa, instant kills on ticks, blocked inventory items and queued speech lines. Tumble RPCs from
 * the Muscle player go through MusclePacket, which checks the sender and asks muscleOvercharge
 * whether each packet should be absorbed. Enemy grabs are decided by MuscleHoldsEnemy and
 * MuscleGripOwner. Release, shake and grab-time code then either lets the original run or replaces
 * it so the Muscle keeps its grip. Each Initialize method checks its reflected members and throws
 * before patching if any are missing, and most hooks send exceptions to FailMuscle so the original
 * game method still runs. State is shared across calls: the speech queue, one tracked Elsa hold,
 * release notices, a static maintenance list, and per-object tables of killed, attached and linked
 * ticks.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    [BepInPlugin("Guest-Role", "Guest-Role", "2.13.65")]
    [BepInIncompatibility("local.bei.guesthealthpackgrant")]
    [BepInDependency("REPOLib", "4.2.0")]
    [BepInDependency(
        "REPOJP.RoleShuffle",
        BepInDependency.DependencyFlags.SoftDependency
    )]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Caps the queue at 8 entries and drops a kind that is already waiting, so a burst of the
        /// same trigger before the next send becomes a single line.
        /// </summary>
        private void QueueMuscleSpeech(int kind)
        {
            if (muscleSpeechQueue.Count < 8 && !muscleSpeechQueue.Contains(kind))
                muscleSpeechQueue.Enqueue(kind);
        }

        /// <summary>
        /// Sends at most one queued line per call. It does nothing while a role announcement for
        /// the selected Muscle is pending, or while the player's TTS voice is missing or reports
        /// that it is speaking.
        /// </summary>
        private void SendMuscleSpeech(PlayerAvatar player)
        {
            if (
                muscleSpeechQueue.Count == 0
                || roleAnnouncements.Any(a => a.Id == muscleSelected)
            )
                return;
            PlayerVoiceChat voice =
                roleVoiceChat.GetValue(player) as PlayerVoiceChat;
            if (
                !voice
                || !voice.ttsVoice
                || agentSpeaking == null
                || (bool)agentSpeaking.GetValue(voice.ttsVoice)
            )
                return;
            // The line is dequeued only after every gate has passed, so a blocked attempt keeps it
            // for a later call.
            int kind = muscleSpeechQueue.Dequeue();
            string code = SemiFunc.LocaleGetCode();
            // Random.Range with int bounds returns 0, 1 or 2, which picks one of three wordings;
            // the language tag follows the same locale code used for the text.
            player.ChatMessageSend(
                MuscleSpeech.Text(kind, UnityEngine.Random.Range(0, 3), code),
                MuscleSpeech.Japanese(code) ? "ja-JP" : "en-US"
            );
        }

        /// <summary>
        /// Returns true when a tumble packet from the Muscle player should be absorbed. The player
        /// must be the Muscle and usable, and in multiplayer the packet must come from the owner of
        /// that player's PhotonView. The final answer comes from muscleOvercharge.Take, which gets
        /// this packet's bit, the local unscaled time and the sender's server time (offline, the
        /// local time is used twice).
        /// </summary>
        private bool MusclePacket(
            PlayerTumble tumble,
            PhotonMessageInfo info,
            int bit
        )
        {
            PlayerAvatar player =
                tumble
                    ? muscleTumblePlayer.GetValue(tumble) as PlayerAvatar
                    : null;
            if (!IsMuscle(player) || !native.CanUse(player))
                return false;
            if (SemiFunc.IsMultiplayer())
            {
                // A client that sends an RPC for another player's tumble fails this check, so only
                // the owning client's packets can count toward the overcharge.
                if (
                    info.Sender == null
                    || !player.photonView
                    || info.Sender != player.photonView.Owner
                )
                    return false;
            }
            // Each caller passes its own bit (1 << 0 up to 1 << 4), so Take can tell the five
            // tumble packets apart.
            return muscleOvercharge.Take(
                bit,
                Time.unscaledTimeAsDouble,
                SemiFunc.IsMultiplayer()
                    ? info.SentServerTime
                    : Time.unscaledTimeAsDouble
            );
        }

        /// <summary>
        /// Harmony hands __state from this prefix to MuscleOverchargePostfix for the same call. It
        /// is set true only after Begin is called for a usable Muscle player whose RPC passed the
        /// owner check in multiplayer, so the postfix acts only on overcharges that started here.
        /// </summary>
        private static void MuscleOverchargePrefix(
            PhysGrabber __instance,
            PhotonMessageInfo __0,
            out bool __state
        )
        {
            __state = false;
            Plugin p = Current;
            if (
                !p
                || !p.IsMuscle(__instance.playerAvatar)
                || !p.native.CanUse(__instance.playerAvatar)
                || (
                    SemiFunc.IsMultiplayer()
                    && !SemiFunc.OwnerOnlyRPC(
                        __0,
                        __instance.GetComponent<PhotonView>()
                    )
                )
            )
                return;
            // Begin gets both the local time and the sender's time, matching the pair later given
            // to Take in MusclePacket.
            p.muscleOvercharge.Begin(
                Time.unscaledTimeAsDouble,
                SemiFunc.IsMultiplayer()
                    ? __0.SentServerTime
                    : Time.unscaledTimeAsDouble
            );
            __state = true;
        }

        /// <summary>
        /// Runs after the original only when the prefix began an overcharge. It clears the owner's
        /// tumble and, when muscleOverchargeSpeech.Next() allows, queues speech kind 3; exceptions
        /// go to FailMuscle instead of into the game's grab code.
        /// </summary>
        private static void MuscleOverchargePostfix(
            PhysGrabber __instance,
            bool __state
        )
        {
            Plugin p = Current;
            if (!p || !__state)
                return;
            try
            {
                PlayerAvatar owner = __instance.playerAvatar;
                PlayerTumble tumble =
                    owner
                        ? muscleAvatarTumble.GetValue(owner)
                            as PlayerTumble
                        : null;
                if (tumble)
                {
                    tumble.TumbleSet(false, false, true);
                    if (p.muscleOverchargeSpeech.Next())
                        p.QueueMuscleSpeech(3);
                }
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// A bool prefix whose false return skips the original. Only a request with __0 true and
        /// __1 false that MusclePacket accepts as bit 0 is swallowed; the tumble is switched off
        /// instead. Every other request runs normally.
        /// </summary>
        private static bool MuscleTumbleRequestPrefix(
            PlayerTumble __instance,
            bool __0,
            bool __1,
            PhotonMessageInfo __3
        )
        {
            Plugin p = Current;
            if (
                !p
                || !__0
                || __1
                || !p.MusclePacket(__instance, __3, 1 << 0)
            )
                return true;
            __instance.TumbleSet(false, false, true);
            return false;
        }

        /// <summary>
        /// Matches only a force at distance 3.5 (within 0.05) from 17.5 straight up. For example,
        /// (0, 21, 0) minus (0, 17.5, 0) has magnitude 3.5, so it reaches MusclePacket as bit 1,
        /// and acceptance skips the force. Because || short-circuits, Take is never consulted for
        /// other vectors.
        /// </summary>
        private static bool MuscleTumbleForcePrefix(
            PlayerTumble __instance,
            Vector3 __0,
            PhotonMessageInfo __1
        )
        {
            Plugin p = Current;
            return
                !p
                || Mathf.Abs(
                    (__0 - Vector3.up * 17.5f).magnitude - 3.5f
                ) > 0.05f
                || !p.MusclePacket(__instance, __1, 1 << 1);
        }

        /// <summary>
        /// Matches only a torque of magnitude 45 (within 0.05); an accepted bit 2 packet returns
        /// false and skips the original.
        /// </summary>
        private static bool MuscleTumbleTorquePrefix(
            PlayerTumble __instance,
            Vector3 __0,
            PhotonMessageInfo __1
        )
        {
            Plugin p = Current;
            return
                !p
                || Mathf.Abs(__0.magnitude - 45f) > 0.05f
                || !p.MusclePacket(__instance, __1, 1 << 2);
        }

        /// <summary>
        /// Matches only a time of 2.2 (within 0.001) and reports it as bit 3.
        /// </summary>
        private static bool MuscleTumbleTimePrefix(
            PlayerTumble __instance,
            float __0,
            PhotonMessageInfo __1
        )
        {
            Plugin p = Current;
            return
                !p
                || Mathf.Abs(__0 - 2.2f) > 0.001f
                || !p.MusclePacket(__instance, __1, 1 << 3);
        }

        /// <summary>
        /// Matches only when the int argument is 20 and the float is 3 (within 0.001), reported as
        /// bit 4; any mismatch runs the original.
        /// </summary>
        private static bool MuscleImpactHurtPrefix(
            PlayerTumble __instance,
            float __0,
            int __1,
            PhotonMessageInfo __2
        )
        {
            Plugin p = Current;
            return
                !p
                || __1 != 20
                || Mathf.Abs(__0 - 3f) > 0.001f
                || !p.MusclePacket(__instance, __2, 1 << 4);
        }

        /// <summary>
        /// Checks every reflected member that RefreshMuscleDuckStun reads before any duck patch is
        /// applied, so a changed game API stops setup with MissingFieldException rather than
        /// failing inside Update.
        /// </summary>
        private void InitializeMuscleDuck()
        {
            if (
                muscleDuckStunTimer == null
                || muscleElsaStun == null
                || muscleElsaTeleport == null
            )
                throw new System.MissingFieldException(
                    "Muscle Apex Predator stun API changed."
                );
            MusclePatch(
                typeof(EnemyDuck),
                "Update",
                "MuscleDuckUpdatePrefix",
                null
            );
            MusclePatch(
                typeof(EnemyDuck),
                "OnGrabbed",
                "MuscleDuckGrabPrefix",
                null
            );
        }

        /// <summary>
        /// Stuns a duck that the Muscle is gripping and returns whether the stun took hold. It
        /// needs authority, phase 0, an active duck, a teleport value that isn't positive, a Muscle
        /// grip, and health above 0 that is neither dead nor dying. Because the Update prefix calls
        /// it every frame, the 2-second stun is renewed for as long as the grip lasts.
        /// </summary>
        private bool RefreshMuscleDuckStun(EnemyDuck duck)
        {
            if (
                !MuscleAuthority
                || muscleRules.Phase != 0
                || !duck
                || !duck.gameObject.activeInHierarchy
            )
                return false;
            Enemy enemy = duck.GetComponent<Enemy>();
            if (
                !enemy
                || (float)muscleElsaTeleport.GetValue(enemy) > 0f
            )
                return false;
            EnemyRigidbody body =
                muscleEnemyBody.GetValue(enemy) as EnemyRigidbody;
            PhysGrabObject obj;
            if (!body || !MuscleHoldsEnemy(body, out obj))
                return false;
            EnemyHealth health =
                bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
            if (
                !health
                || (int)bomberHealth.GetValue(health) <= 0
                || (bool)bomberDead.GetValue(health)
                || (bool)bomberDying.GetValue(health)
            )
                return false;
            EnemyStateStunned stun =
                muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
            if (!stun)
                return false;
            stun.Set(2f);
            // Reading the timer back confirms that Set actually raised it to at least 2; the grab
            // prefix depends on this result.
            return (float)muscleDuckStunTimer.GetValue(stun) >= 2f;
        }

        private static void MuscleDuckUpdatePrefix(EnemyDuck __instance)
        {
            Plugin p = Current;
            if (!p)
                return;
            try
            {
                p.RefreshMuscleDuckStun(__instance);
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// Skips the duck's own OnGrabbed only when the stun was just applied; on any failure or
        /// exception the original runs.
        /// </summary>
        private static bool MuscleDuckGrabPrefix(EnemyDuck __instance)
        {
            Plugin p = Current;
            if (!p)
                return true;
            try
            {
                return !p.RefreshMuscleDuckStun(__instance);
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// Also checks onGrabbedTimer and onGrabbedTimerMax, because MuscleElsaPetPrefix takes them
        /// as injected ___ parameters and Harmony can't bind them if they are gone. The three
        /// PhysGrabObject hooks cover every grab-end path so the tracked hold is dropped however
        /// the grip ends.
        /// </summary>
        private void InitializeMuscleElsa()
        {
            if (
                muscleBodyEnemy == null
                || muscleElsaStun == null
                || muscleElsaTeleport == null
                || muscleElsaIsBig == null
                || AccessTools.Field(typeof(EnemyElsa), "onGrabbedTimer")
                    == null
                || AccessTools.Field(
                    typeof(EnemyElsa),
                    "onGrabbedTimerMax"
                ) == null
            )
                throw new System.MissingFieldException(
                    "Muscle Elsa grab API changed."
                );
            MusclePatch(typeof(EnemyElsa), "Update", "MuscleElsaUpdatePrefix", null);
            MusclePatch(
                typeof(EnemyElsa),
                "OnGrabbed",
                "MuscleElsaPetPrefix",
                null
            );
            MusclePatch(
                typeof(PhysGrabObject),
                "GrabEnded",
                null,
                "MuscleElsaUnlinkPostfix"
            );
            MusclePatch(
                typeof(PhysGrabObject),
                "GrabEndedRPC",
                null,
                "MuscleElsaUnlinkPostfix"
            );
            MusclePatch(
                typeof(PhysGrabObject),
                "GrabPlayerRemoveRPC",
                null,
                "MuscleElsaUnlinkPostfix"
            );
        }

        /// <summary>
        /// Clears the single tracked Elsa hold; only one Elsa, object and holder are tracked at any
        /// time.
        /// </summary>
        private void ResetMuscleElsa()
        {
            muscleHeldElsa = null;
            muscleElsaObject = null;
            muscleElsaHolder = null;
            muscleElsaHold = null;
        }

        /// <summary>
        /// Finds the first grabber that holds this Elsa with a Muscle grip and keeps one
        /// MuscleElsaHold per Elsa, object and holder. The hold is stepped with scaled game time
        /// and the Elsa's size, and a 2-second stun is applied while it reports Stun. It returns
        /// null when no Muscle holds this Elsa.
        /// </summary>
        private MuscleElsaHold UpdateMuscleElsa(EnemyElsa elsa)
        {
            Enemy enemy =
                elsa
                    ? elsa.GetComponent<Enemy>()
                    : null;
            EnemyRigidbody body =
                enemy
                    ? muscleEnemyBody.GetValue(enemy) as EnemyRigidbody
                    : null;
            PhysGrabObject obj = null;
            PhysGrabber holder = null;
            if (
                muscleRules.Phase == 0
                && enemy
                && body
                && elsa.gameObject.activeInHierarchy
                && (float)muscleElsaTeleport.GetValue(enemy) <= 0f
                && MuscleHoldsEnemy(body, out obj)
            )
            {
                // obj can't be null here, because MuscleHoldsEnemy returns true only after finding
                // a PhysGrabObject with a non-null playerGrabbing list.
                foreach (PhysGrabber candidate in obj.playerGrabbing)
                {
                    if (MuscleGripOwner(candidate, obj))
                    {
                        holder = candidate;
                        break;
                    }
                }
            }
            if (!holder)
            {
                // Tracking is cleared only if it belonged to this Elsa, so an update for an unheld
                // Elsa doesn't drop another one's hold.
                if (muscleHeldElsa == elsa)
                    ResetMuscleElsa();
                return null;
            }
            // Any change of Elsa, object or holder starts a fresh hold, so its timing never
            // carries over from an earlier grip.
            if (
                muscleHeldElsa != elsa
                || muscleElsaObject != obj
                || muscleElsaHolder != holder
                || muscleElsaHold == null
            )
            {
                muscleHeldElsa = elsa;
                muscleElsaObject = obj;
                muscleElsaHolder = holder;
                muscleElsaHold = new MuscleElsaHold(
                    Time.timeAsDouble
                );
            }
            // IsBig is a reflected method, invoked with no arguments and unboxed to bool.
            muscleElsaHold.Step(
                Time.timeAsDouble,
                (bool)muscleElsaIsBig.Invoke(elsa, null)
            );
            if (muscleElsaHold.Stun)
            {
                EnemyStateStunned stun =
                    muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
                if (stun)
                    stun.Set(2f);
            }
            return muscleElsaHold;
        }

        private static void MuscleElsaUpdatePrefix(EnemyElsa __instance)
        {
            Plugin p = Current;
            if (!p)
                return;
            try
            {
                p.UpdateMuscleElsa(__instance);
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// With no tracked hold the original runs unchanged. When TakePet refuses, the original is
        /// skipped. When it allows the pet, the grab timer is first set to its max through the ref
        /// parameter, then the original runs.
        /// </summary>
        private static bool MuscleElsaPetPrefix(
            EnemyElsa __instance,
            ref float ___onGrabbedTimer,
            float ___onGrabbedTimerMax
        )
        {
            Plugin p = Current;
            if (!p)
                return true;
            try
            {
                MuscleElsaHold hold =
                    p.UpdateMuscleElsa(__instance);
                if (hold == null)
                    return true;
                if (!hold.TakePet())
                    return false;
                ___onGrabbedTimer = ___onGrabbedTimerMax;
                return true;
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// Runs after GrabEnded, GrabEndedRPC and GrabPlayerRemoveRPC, but only for the tracked
        /// object. Tracking survives only if the tracked holder is still in playerGrabbing and
        /// still passes MuscleGripOwner, so another player letting go doesn't end the Muscle's
        /// hold.
        /// </summary>
        private static void MuscleElsaUnlinkPostfix(
            PhysGrabObject __instance
        )
        {
            Plugin p = Current;
            if (!p || p.muscleElsaObject != __instance)
                return;
            try
            {
                if (
                    !p.muscleElsaHolder
                    || __instance.playerGrabbing == null
                    || !__instance.playerGrabbing.Contains(p.muscleElsaHolder)
                    || !p.MuscleGripOwner(
                        p.muscleElsaHolder,
                        __instance
                    )
                )
                    p.ResetMuscleElsa();
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// Gives the grab time that MuscleEffectiveGrabTime returns while the Muscle holds this
        /// body. A duck gets 0 in phase 0 and positive infinity otherwise. An Elsa gets 0 only
        /// while its hold reports Stun and positive infinity otherwise. Any other enemy, or a body
        /// with no Enemy, gets 0.
        /// </summary>
        private float MuscleElsaDelay(EnemyRigidbody body)
        {
            Enemy enemy =
                muscleBodyEnemy.GetValue(body) as Enemy;
            if (enemy && enemy.GetComponent<EnemyDuck>())
                return
                    muscleRules.Phase == 0
                        ? 0f
                        : float.PositiveInfinity;
            EnemyElsa elsa =
                enemy
                    ? enemy.GetComponent<EnemyElsa>()
                    : null;
            if (!elsa)
                return 0f;
            MuscleElsaHold hold =
                UpdateMuscleElsa(elsa);
            return
                hold == null || !hold.Stun
                    ? float.PositiveInfinity
                    : 0f;
        }

        /// <summary>
        /// Checks the reflected release timer, shake flag, body field and EnemyParent.Enemy before
        /// patching. The Despawn prefix binds ___Enemy by name, so that field must exist.
        /// </summary>
        private void InitializeMuscleGrip()
        {
            if (
                muscleReleaseTimer == null
                || muscleHasShake == null
                || muscleEnemyBody == null
                || AccessTools.Field(
                    typeof(EnemyParent),
                    "Enemy"
                ) == null
            )
                throw new System.MissingFieldException(
                    "Muscle enemy grab API changed."
                );
            MusclePatch(
                typeof(EnemyRigidbody),
                "GrabReleaseShake",
                "MuscleShakePrefix",
                null
            );
            MusclePatch(
                typeof(EnemyRigidbody),
                "GrabRelease",
                "MuscleEnemyReleasePrefix",
                null
            );
            MusclePatch(
                typeof(EnemyRigidbody),
                "GrabReleaseRequestTick",
                "MuscleReleaseTickPrefix",
                null
            );
            MuscleMaintenancePatch(
                typeof(EnemyRigidbody),
                "Teleport",
                "MuscleTeleportPrefix"
            );
            MuscleMaintenancePatch(
                typeof(EnemyParent),
                "Despawn",
                "MuscleDespawnPrefix"
            );
        }

        /// <summary>
        /// Puts a prefix and the shared MuscleMaintenanceFinalizer on one method. A Harmony
        /// finalizer runs even when the original throws, so the entry pushed by
        /// BeginMuscleMaintenance is always removed again.
        /// </summary>
        private void MuscleMaintenancePatch(
            Type type,
            string method,
            string prefix
        )
        {
            musclePatches.Patch(
                AccessTools.Method(type, method)
                    ?? throw new MissingMethodException(
                        type.Name,
                        method
                    ),
                prefix: new HarmonyMethod(
                    typeof(Plugin),
                    prefix
                ),
                finalizer: new HarmonyMethod(
                    typeof(Plugin),
                    "MuscleMaintenanceFinalizer"
                )
            );
        }

        /// <summary>
        /// Forgets release throttling and the tracked Elsa together.
        /// </summary>
        private void ResetMuscleGrip()
        {
            muscleReleaseNotices.Clear();
            ResetMuscleElsa();
        }

        /// <summary>
        /// True when some grabber of this body has a Muscle grip on it. It first needs authority, a
        /// selected Muscle, and an active body that isn't in a Teleport or Despawn call. obj may be
        /// set even when the result is false, so callers use it only after a true result.
        /// </summary>
        private bool MuscleHoldsEnemy(
            EnemyRigidbody body,
            out PhysGrabObject obj
        )
        {
            obj = null;
            if (
                !MuscleAuthority
                || string.IsNullOrEmpty(muscleSelected)
                || !body
                || !body.gameObject.activeInHierarchy
                || (
                    muscleMaintenance != null
                    && muscleMaintenance.Contains(body)
                )
            )
                return false;
            obj = body.GetComponent<PhysGrabObject>();
            if (!obj || obj.playerGrabbing == null)
                return false;
            foreach (PhysGrabber grabber in obj.playerGrabbing)
            {
                if (MuscleGripOwner(grabber, obj))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Requires an active grab by a usable Muscle player whose held object, read through
        /// burgerHeld, is this exact object. A grabber listed in playerGrabbing but holding
        /// something else doesn't count.
        /// </summary>
        private bool MuscleGripOwner(
            PhysGrabber grabber,
            PhysGrabObject obj
        )
        {
            return
                grabber
                && grabber.grabbed
                && IsMuscle(grabber.playerAvatar)
                && native.CanUse(grabber.playerAvatar)
                && (
                    burgerHeld.GetValue(grabber)
                        as PhysGrabObject
                ) == obj;
        }

        /// <summary>
        /// Forces every non-Muscle grabber off the object for the given duration, using the
        /// PhotonView's ViewID, and throws if the view is missing. The loop walks an array copy
        /// because a release can change playerGrabbing while it runs.
        /// </summary>
        private void ReleaseOtherEnemyHolders(
            PhysGrabObject obj,
            float duration
        )
        {
            PhotonView view =
                obj.GetComponent<PhotonView>();
            if (!view)
                throw new UnityEngine.MissingComponentException(
                    "Enemy grab PhotonView missing."
                );
            foreach (
                PhysGrabber grabber
                    in obj.playerGrabbing.ToArray()
            )
            {
                if (
                    !grabber
                    || MuscleGripOwner(grabber, obj)
                )
                    continue;
                // Each grabber is sent at most one release per object every 0.25 s. A notice at t
                // = 10.0 lasts until 10.25, so a call at 10.1 skips that grabber and a call at
                // 10.3 sends again.
                double now = Time.unscaledTimeAsDouble;
                if (
                    muscleReleaseNotices.TryGetValue(
                        grabber,
                        out MuscleReleaseNotice notice
                    )
                    && notice.Object == obj
                    && now < notice.Until
                )
                    continue;
                // In multiplayer the release goes through OverrideGrabRelease; in single player
                // the grabber's ReleaseObject is called directly.
                if (SemiFunc.IsMultiplayer())
                    grabber.OverrideGrabRelease(
                        view.ViewID,
                        duration
                    );
                else
                    grabber.ReleaseObject(
                        view.ViewID,
                        duration
                    );
                muscleReleaseNotices[grabber] =
                    new MuscleReleaseNotice
                    {
                        Object = obj,
                        Until = now + 0.25,
                    };
            }
        }

        /// <summary>
        /// When the Muscle holds the enemy, the enemy's own release is replaced: only the other
        /// holders are released, for __1 seconds, and the Muscle keeps its grip.
        /// </summary>
        private static bool MuscleEnemyReleasePrefix(
            EnemyRigidbody __instance,
            float __1
        )
        {
            Plugin p = Current;
            if (!p)
                return true;
            try
            {
                PhysGrabObject obj;
                if (!p.MuscleHoldsEnemy(
                    __instance,
                    out obj
                ))
                    return true;
                p.ReleaseOtherEnemyHolders(obj, __1);
                return false;
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// While the Muscle holds the enemy, the original shake is always skipped. The other
        /// holders are released for 0.1 s only when the shake flag is set and the release timer is
        /// below 0.
        /// </summary>
        private static bool MuscleShakePrefix(
            EnemyRigidbody __instance
        )
        {
            Plugin p = Current;
            if (!p)
                return true;
            try
            {
                PhysGrabObject obj;
                if (!p.MuscleHoldsEnemy(
                    __instance,
                    out obj
                ))
                    return true;
                if (
                    (bool)muscleHasShake.GetValue(__instance)
                    && (
                        float
                        )muscleReleaseTimer.GetValue(__instance)
                            < 0f
                )
                    p.ReleaseOtherEnemyHolders(
                        obj,
                        0.1f
                    );
                return false;
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// When the release timer is at 0 or above and the Muscle holds the body, the pending
        /// release hits only the other holders. The timer is then set to -1 and the original tick
        /// is skipped.
        /// </summary>
        private static bool MuscleReleaseTickPrefix(
            EnemyRigidbody __instance
        )
        {
            Plugin p = Current;
            if (!p)
                return true;
            try
            {
                PhysGrabObject obj;
                if (
                    (
                        float
                        )muscleReleaseTimer.GetValue(__instance)
                            < 0f
                    || !p.MuscleHoldsEnemy(
                        __instance,
                        out obj
                    )
                )
                    return true;
                p.ReleaseOtherEnemyHolders(
                    obj,
                    0.1f
                );
                muscleReleaseTimer.SetValue(
                    __instance,
                    -1f
                );
                return false;
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// state is the list length before the push, so the finalizer can truncate back to it. With
        /// one entry, Teleport records 1 and adds a second; its finalizer removes range (1, 1),
        /// leaving one. Entries pushed by nested calls are removed with it.
        /// </summary>
        private static void BeginMuscleMaintenance(
            EnemyRigidbody body,
            out int state
        )
        {
            if (muscleMaintenance == null)
                muscleMaintenance =
                    new List<EnemyRigidbody>();
            state = muscleMaintenance.Count;
            muscleMaintenance.Add(body);
        }

        private static void MuscleTeleportPrefix(
            EnemyRigidbody __instance,
            out int __state
        )
        {
            BeginMuscleMaintenance(__instance, out __state);
        }

        /// <summary>
        /// A null Enemy pushes null, which keeps the push and the finalizer's pop paired.
        /// </summary>
        private static void MuscleDespawnPrefix(
            Enemy ___Enemy,
            out int __state
        )
        {
            BeginMuscleMaintenance(
                ___Enemy
                    ? muscleEnemyBody.GetValue(___Enemy)
                        as EnemyRigidbody
                    : null,
                out __state
            );
        }

        /// <summary>
        /// Returns the original exception unchanged, so Harmony still rethrows it; the bounds check
        /// ignores a state that is out of range.
        /// </summary>
        private static Exception MuscleMaintenanceFinalizer(
            Exception __exception,
            int __state
        )
        {
            if (
                muscleMaintenance != null
                && __state >= 0
                && __state < muscleMaintenance.Count
            )
                muscleMaintenance.RemoveRange(
                    __state,
                    muscleMaintenance.Count - __state
                );
            return __exception;
        }

        /// <summary>
        /// The transpiler swaps one ldfld of this field for a static call that takes the body and
        /// returns a float. The field must therefore exist and be a float for the evaluation stack
        /// to stay the same shape.
        /// </summary>
        private void InitializeMuscleInstantGrab()
        {
            if (
                muscleGrabTimeNeeded == null
                || muscleGrabTimeNeeded.FieldType
                    != typeof(float)
            )
                throw new System.MissingFieldException(
                    "Muscle grab timing API changed."
                );
            musclePatches.Patch(
                AccessTools.Method(
                    typeof(EnemyRigidbody),
                    "FixedUpdate"
                ) ?? throw new MissingMethodException(
                    "EnemyRigidbody",
                    "FixedUpdate"
                ),
                transpiler: new HarmonyMethod(
                    typeof(Plugin),
                    "MuscleInstantGrabTranspiler"
                )
            );
        }

        /// <summary>
        /// Refuses to patch unless exactly one load of the grab-time field exists in FixedUpdate.
        /// The throw makes the Harmony patch fail rather than rewriting the wrong read.
        /// </summary>
        private static IEnumerable<CodeInstruction>
            MuscleInstantGrabTranspiler(
                IEnumerable<CodeInstruction> instructions
            )
        {
            List<CodeInstruction> code =
                instructions.ToList();
            List<CodeInstruction> loads =
                code.Where(i =>
                    i.opcode == OpCodes.Ldfld
                    && Equals(
                        i.operand,
                        muscleGrabTimeNeeded
                    )
                ).ToList();
            if (loads.Count != 1)
                throw new System.InvalidOperationException(
                    "Enemy grab timer pattern changed; refusing an ambiguous patch."
                );
            // Changing the instruction in place keeps any labels and exception blocks attached to
            // it. The body reference that ldfld would consume becomes the call's argument.
            loads[0].opcode = OpCodes.Call;
            loads[0].operand =
                AccessTools.Method(
                    typeof(Plugin),
                    "MuscleEffectiveGrabTime"
                );
            return code;
        }

        /// <summary>
        /// Stands in for every read of the grab-time field in FixedUpdate. The field's real value
        /// is returned unless the Muscle holds the body, in which case MuscleElsaDelay decides; an
        /// exception falls back to the real value.
        /// </summary>
        private static float MuscleEffectiveGrabTime(
            EnemyRigidbody body
        )
        {
            float fallback =
                (float)muscleGrabTimeNeeded
                    .GetValue(body);
            Plugin p = Current;
            if (!p)
                return fallback;
            try
            {
                PhysGrabObject obj;
                return
                    p.MuscleHoldsEnemy(
                        body,
                        out obj
                    )
                        ? p.MuscleElsaDelay(body)
                        : fallback;
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return fallback;
            }
        }

        private static bool MuscleCanCarryForbiddenHere()
        {
            return RunManager.instance
                && (
                    SemiFunc.RunIsShop()
                    || SemiFunc.RunIsLobby()
                );
        }

        /// <summary>
        /// On authority only, blocks the inventory action just when the player (looked up by Photon
        /// ID __1 in multiplayer, otherwise the local avatar) is the Muscle and MuscleForbidden
        /// rejects the item's PhysGrabObject.
        /// </summary>
        private static bool MuscleInventoryPrefix(
            ItemEquippable __instance,
            int __1
        )
        {
            Plugin p = Current;
            if (!p || !p.MuscleAuthority || !__instance)
                return true;
            try
            {
                PlayerAvatar player =
                    SemiFunc.IsMultiplayer()
                        ? SemiFunc
                            .PlayerAvatarGetFromPhotonID(__1)
                        : PlayerAvatar.instance;
                return
                    !p.IsMuscle(player)
                    || !MuscleForbidden(
                        __instance.GetComponent<PhysGrabObject>()
                    );
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
                return true;
            }
        }

        /// <summary>
        /// Enum.Parse throws if the tick state enum lacks Bite, TumbleEnd or RideVehicle, so the
        /// string comparisons in TryMuscleTickGrab can't silently stop matching. The two grab
        /// postfixes split multiplayer and single-player detection.
        /// </summary>
        private void InitializeMuscleTick()
        {
            if (
                muscleTickState == null
                || muscleTickDeath == null
                || bomberEnemyHealth == null
                || bomberHealth == null
                || bomberDead == null
                || bomberDying == null
            )
                throw new System.MissingMemberException(
                    "Muscle Tick API changed."
                );
            foreach (string state in new[]
            {
                "Bite",
                "TumbleEnd",
                "RideVehicle",
            })
                Enum.Parse(
                    muscleTickState.FieldType,
                    state
                );
            MusclePatch(
                typeof(PhysGrabObject),
                "GrabLinkRPC",
                null,
                "MuscleTickLinkPostfix"
            );
            MusclePatch(
                typeof(PhysGrabObject),
                "GrabStarted",
                null,
                "MuscleTickSoloPostfix"
            );
            MusclePatch(
                typeof(EnemyTick),
                "Update",
                "MuscleKilledTickUpdatePrefix",
                null
            );
            MusclePatch(
                typeof(EnemyTick),
                "UpdateStateRPC",
                null,
                "MuscleTickStatePostfix"
            );
            MusclePatch(
                typeof(EnemyTick),
                "OnEnable",
                null,
                "MuscleTickEnablePostfix"
            );
        }

        /// <summary>
        /// Kills a tick the moment the Muscle grips it: health is set to 0 and the reflected death
        /// method is invoked with Vector3.zero. Ticks under maintenance, inactive, already killed,
        /// attached, in Bite, TumbleEnd or RideVehicle, or already dead or dying are left alone.
        /// </summary>
        private void TryMuscleTickGrab(
            PhysGrabObject obj,
            PhysGrabber grabber
        )
        {
            if (
                !obj
                || !obj.gameObject.activeInHierarchy
                || !MuscleGripOwner(grabber, obj)
            )
                return;
            EnemyRigidbody body =
                obj.GetComponent<EnemyRigidbody>();
            if (
                !body
                || (
                    muscleMaintenance != null
                    && muscleMaintenance.Contains(body)
                )
            )
                return;
            Enemy enemy =
                muscleBodyEnemy.GetValue(body)
                    as Enemy;
            EnemyTick tick =
                enemy
                    ? enemy.GetComponent<EnemyTick>()
                    : null;
            if (
                !tick
                || !tick.gameObject.activeInHierarchy
                || muscleKilledTicks.TryGetValue(
                    tick,
                    out object _
                )
                || muscleAttachedTicks.TryGetValue(
                    tick,
                    out object _
                )
            )
                return;
            string state =
                muscleTickState.GetValue(tick).ToString();
            if (
                state == "Bite"
                || state == "TumbleEnd"
                || state == "RideVehicle"
            )
                return;
            EnemyHealth health =
                bomberEnemyHealth.GetValue(enemy)
                    as EnemyHealth;
            if (
                !health
                || (int)bomberHealth.GetValue(health)
                    <= 0
                || (bool)bomberDead.GetValue(health)
                || (bool)bomberDying.GetValue(health)
            )
                return;
            // The tick is marked before death runs, so a second grab event can't kill it twice,
            // and MuscleKilledTickUpdatePrefix stops its Update from then on.
            muscleKilledTicks.Add(
                tick,
                new object()
            );
            bomberHealth.SetValue(health, 0);
            muscleTickDeath.Invoke(
                health,
                new object[] { Vector3.zero }
            );
        }

        /// <summary>
        /// For multiplayer authority only, handles a grab-link RPC carrying the grabber's view ID
        /// (__0) and a positive revision (__5). The RPC must come from the grabber view's owner.
        /// Repeats with the same object and revision for this grabber are ignored, so each link is
        /// tried once.
        /// </summary>
        private static void MuscleTickLinkPostfix(
            PhysGrabObject __instance,
            int __0,
            int __5,
            PhotonMessageInfo __6
        )
        {
            Plugin p = Current;
            if (
                !p
                || !p.MuscleAuthority
                || !SemiFunc.IsMultiplayer()
                || !__instance
                || __5 <= 0
            )
                return;
            try
            {
                PhotonView view =
                    PhotonView.Find(__0);
                PhysGrabber grabber =
                    view
                        ? view.GetComponent<PhysGrabber>()
                        : null;
                if (
                    !grabber
                    || !SemiFunc.OwnerOnlyRPC(
                        __6,
                        view
                    )
                    || !p.MuscleGripOwner(
                        grabber,
                        __instance
                    )
                )
                    return;
                Plugin.MuscleTickLink link =
                    p.muscleTickLinks.GetValue(
                        grabber,
                        _ =>
                            new Plugin.MuscleTickLink()
                    );
                if (
                    link.Object == __instance
                    && link.Revision == __5
                )
                    return;
                link.Object = __instance;
                link.Revision = __5;
                p.TryMuscleTickGrab(
                    __instance,
                    grabber
                );
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// The single-player path: the grab start itself tells which grabber to check.
        /// </summary>
        private static void MuscleTickSoloPostfix(
            PhysGrabObject __instance,
            PhysGrabber __0
        )
        {
            Plugin p = Current;
            if (
                !p
                || !p.MuscleAuthority
                || SemiFunc.IsMultiplayer()
            )
                return;
            try
            {
                p.TryMuscleTickGrab(
                    __instance,
                    __0
                );
            }
            catch (Exception exception)
            {
                p.FailMuscle(exception);
            }
        }

        /// <summary>
        /// Records a Bite attachment on every frame, then skips the tick's Update once it is marked
        /// killed. Without authority everything runs normally.
        /// </summary>
        private static bool MuscleKilledTickUpdatePrefix(
            EnemyTick __instance
        )
        {
            Plugin p = Current;
            if (p && p.MuscleAuthority)
                p.RecordMuscleTickAttachment(__instance);
            return
                !p
                || !p.MuscleAuthority
                || !p.muscleKilledTicks.TryGetValue(
                    __instance,
                    out object _
                );
        }

        /// <summary>
        /// Clears both marks when the tick is enabled, so a tick object that is enabled again is
        /// treated as new.
        /// </summary>
        private static void MuscleTickEnablePostfix(
            EnemyTick __instance
        )
        {
            Plugin p = Current;
            if (p)
            {
                p.muscleKilledTicks
                    .Remove(__instance);
                p.muscleAttachedTicks
                    .Remove(__instance);
            }
        }

        /// <summary>
        /// Marks a tick as attached once its state reads Bite. GetValue with a factory adds an
        /// entry only when none exists. The mark stays until OnEnable clears it, so later Muscle
        /// grips leave that tick alive.
        /// </summary>
        private void RecordMuscleTickAttachment(EnemyTick tick)
        {
            if (
                muscleTickState.GetValue(tick).ToString()
                == "Bite"
            )
                muscleAttachedTicks.GetValue(
                    tick,
                    _ => new object()
                );
        }

        private static void MuscleTickStatePostfix(
            EnemyTick __instance
        )
        {
            Plugin p = Current;
            if (p && p.MuscleAuthority)
                p.RecordMuscleTickAttachment(__instance);
        }

        /// <summary>
        /// Holds only when every condition is met together: no negotiator error, the component
        /// enabled, the host ready, the mod setting on, native set, a GameManager present, and this
        /// client being master or in single player.
        /// </summary>
        private bool NegotiatorAuthority
        {
            get
            {
                return
                    negotiatorError == null
                    && enabled
                    && hostReady
                    && modEnabled.Value
                    && native != null
                    && GameManager.instance
                    && SemiFunc.IsMasterClientOrSingleplayer();
            }
        }
    }
}
