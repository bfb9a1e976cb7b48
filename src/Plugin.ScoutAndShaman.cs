/*
 * Runs host-side logic for two guest roles: pulling a scout's dedicated tracker item back in front
 * of its owner, and the shaman, who senses dead allies, speaks notices about them, lends their
 * death heads battery and absorbs enemy orbs to heal. Scout speech also gets Harmony patches:
 * PlayerVoiceChat.Update has four loudness threshold checks rewritten to go through
 * ScoutInvestigationLoudness, and TTSVoice.StartSpeakingWithHighlight gets a prefix. TickShaman is
 * the per-frame entry. It resets state when the session or level changes, then drives soul
 * sensing, battery lending, the hidden absorption carrier and the speech queue. Shaman state hangs
 * off shamanSelected and is torn down by SelectShaman, ShamanSafely and DestroyShamanCarrier. A
 * failed InitializeShaman or a thrown tick sets shamanError, which keeps ShamanReady false from
 * then on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Moves the tracker to a point just in front of the owner's view. It bails out early if
        /// another player has it equipped or is holding it. If the owner has it equipped, this call
        /// only requests an unequip, so placement can happen only on a later call where IsEquipped
        /// is false.
        /// </summary>
        private void TickScoutTrackerRecall()
        {
            Plugin.KataItem kataItem = this.scoutTrackerItem;
            // Eligibility needs authority, a live owner and a fully set-up item that is not
            // mid-equip or mid-unequip; those two states are read as bools from the reflected
            // fields bladerEquipping and bladerUnequipping on the item's Equip.
            bool flag = this.ScoutTrackerAuthority && !this.scoutTrackerLeaving && this.scoutTrackerOwner && kataItem != null && kataItem.Object && kataItem.Ready && kataItem.Presented && kataItem.Equip && kataItem.Phys && !(bool)bladerEquipping.GetValue(kataItem.Equip) && !(bool)bladerUnequipping.GetValue(kataItem.Equip);
            bool flag2 = kataItem != null && this.MedicEquipmentHeldByOwner(this.scoutTrackerOwner, kataItem.Phys);
            // Take combines eligibility, whether the owner already holds the item and the current
            // time; any false result ends this tick with nothing moved.
            if (!this.scoutTrackerRecall.Take(flag, flag2, Time.timeAsDouble))
            {
                return;
            }
            if (kataItem.Equip.IsEquipped() && kataItem.Equip.GetOwnerPlayerAvatar() != this.scoutTrackerOwner)
            {
                return;
            }
            // A grabber other than the owner's counts only if it is actively grabbing and its
            // reflected agentInventoryHeld value is this same object, so a stale grab entry does
            // not block the recall.
            if (global::System.Linq.Enumerable.Any<PhysGrabber>(kataItem.Phys.playerGrabbing, (PhysGrabber g) => g && g != this.scoutTrackerOwner.physGrabber && g.grabbed && agentInventoryHeld.GetValue(g) as PhysGrabObject == kataItem.Phys))
            {
                return;
            }
            if (kataItem.Equip.IsEquipped())
            {
                kataItem.Equip.RequestUnequip();
                return;
            }
            PlayerAvatar ptr = this.scoutTrackerOwner;
            // Falls back to the body position plus one unit up when there is no vision transform,
            // and to the body's forward when there is no local camera.
            Transform transform = ptr.PlayerVisionTarget ? ptr.PlayerVisionTarget.VisionTransform : null;
            Vector3 vector = transform ? transform.position : ptr.transform.position + Vector3.up;
            Vector3 vector2 = ptr.localCamera ? ptr.localCamera.transform.forward : ptr.transform.forward;
            // Rejects NaN or infinite vectors and a direction shorter than 0.1 (squared length
            // below 0.01), since Normalize and LookRotation would give meaningless results.
            if (!Finite(vector) || !Finite(vector2) || vector2.sqrMagnitude < 0.01f)
            {
                return;
            }
            vector2.Normalize();
            // Placement distance starts at 0.8 and is pulled in 0.2 short of the nearest
            // vision-obstructing hit, with a floor of 0.15. A hit at 0.5 gives 0.3, and a hit at
            // 0.25 gives 0.15. Hits on players, player controllers and the item itself are
            // ignored.
            float num = 0.8f;
            foreach (RaycastHit raycastHit in Physics.RaycastAll(vector, vector2, num, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (!raycastHit.collider.GetComponentInParent<PlayerAvatar>() && !raycastHit.collider.GetComponentInParent<PlayerController>() && !(raycastHit.collider.GetComponentInParent<PhysGrabObject>() == kataItem.Phys))
                {
                    num = Mathf.Min(num, Mathf.Max(0.15f, raycastHit.distance - 0.2f));
                }
            }
            this.scoutTrackerHold.Reset();
            kataItem.Phys.OverrideDeactivateReset();
            // Velocities are cleared only on a non-kinematic body, because Unity does not support
            // setting velocity on a kinematic rigidbody.
            if (kataItem.Phys.rb && !kataItem.Phys.rb.isKinematic)
            {
                kataItem.Phys.rb.linearVelocity = Vector3.zero;
                kataItem.Phys.rb.angularVelocity = Vector3.zero;
            }
            // When the view direction is within about 11 degrees of vertical (absolute dot above
            // 0.98), Vector3.forward replaces up as the LookRotation hint, since a hint parallel
            // to forward gives no usable rotation.
            Vector3 vector3 = ((Mathf.Abs(Vector3.Dot(vector2, Vector3.up)) > 0.98f) ? Vector3.forward : Vector3.up);
            kataItem.Phys.Teleport(vector + vector2 * num, Quaternion.LookRotation(vector2, vector3));
            // Broadcasts the item's new state to every client and passes the owner's view ID, so
            // all clients apply the same state change.
            NativeRoleRpc.Send(kataItem.Object, "RPC_UpdateItemState", RpcTarget.All, new object[]
            {
                3,
                -1,
                ptr.photonView.ViewID
            });
            base.Logger.LogInfo("ScoutTracker dedicated tracker recalled; battery retained for " + this.native.Name(ptr));
        }

        /// <summary>
        /// Checks that every reflected voice field resolved, then installs a prefix on
        /// TTSVoice.StartSpeakingWithHighlight and a transpiler on PlayerVoiceChat.Update. Any
        /// failure, including the transpiler's layout check, removes whatever this Harmony instance
        /// already patched and logs the error, leaving role speech unfiltered without stopping the
        /// plugin.
        /// </summary>
        private void InitializeRoleVoice()
        {
            try
            {
                foreach (FieldInfo fieldInfo in new FieldInfo[]
                {
                    scoutVoiceLoudness,
                    scoutVoiceMicrophone,
                    scoutVoiceOverride,
                    assassinVoiceOwner,
                    roleVoiceChat
                })
                {
                    if (fieldInfo == null)
                    {
                        throw new MissingFieldException("Role TTS investigation fields missing.");
                    }
                }
                // A dedicated Harmony ID lets UnpatchSelf remove only the role-voice patches.
                this.roleVoicePatches = new Harmony("Guest-Role.RoleVoice");
                this.roleVoicePatches.Patch(AccessTools.Method(typeof(TTSVoice), "StartSpeakingWithHighlight", null, null), new HarmonyMethod(typeof(Plugin), "RoleSpeechStarted", null), null, null, null, null);
                this.roleVoicePatches.Patch(AccessTools.Method(typeof(PlayerVoiceChat), "Update", null, null), null, null, new HarmonyMethod(typeof(Plugin), "ScoutVoiceTranspiler", null), null, null);
            }
            catch (Exception ex)
            {
                // roleVoicePatches is still null if a missing field threw before the Harmony
                // instance was created, hence the check.
                Harmony harmony = this.roleVoicePatches;
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
                ManualLogSource logger = base.Logger;
                string str = "Role speech enemy-noise filtering unavailable: ";
                Exception ex2 = ex;
                logger.LogError(str + ((ex2 != null) ? ex2.ToString() : null));
            }
        }

        /// <summary>
        /// Stands in for the read of the loudness field inside PlayerVoiceChat.Update. The
        /// alternative rule applies when the voice belongs to the assassin, or when the host has
        /// the mod enabled and this TTS voice is marked as forced role speech.
        /// ScoutVoiceRules.Loudness then picks the value from the three reflected floats.
        /// </summary>
        private static float ScoutInvestigationLoudness(PlayerVoiceChat voice)
        {
            bool flag2 = Current && Current.IsAssassin(assassinVoiceOwner.GetValue(voice) as PlayerAvatar);
            // The non-short-circuit | still evaluates the right side when the assassin check is
            // already true; both sides guard against a missing Current instance.
            bool active = flag2 | (Current && Current.enabled && Current.modEnabled.Value && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && forcedRoleSpeech.IsForced(voice.ttsVoice));
            return ScoutVoiceRules.Loudness(active, (float)scoutVoiceLoudness.GetValue(voice), (float)scoutVoiceMicrophone.GetValue(voice), (float)scoutVoiceOverride.GetValue(voice));
        }

        /// <summary>
        /// Finds each ldfld of the loudness field followed by a float constant of 0.05 or 0.025 and
        /// then a conditional branch, and swaps the ldfld for a call to ScoutInvestigationLoudness.
        /// The stack stays valid because ldfld pops the PlayerVoiceChat and pushes a float, and so
        /// does the static call that takes that instance and returns a float.
        /// </summary>
        private static IEnumerable<CodeInstruction> ScoutVoiceTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = instructions.ToList<CodeInstruction>();
            int num = 0;
            // The i + 2 bound keeps the three-instruction window inside the list.
            for (int i = 0; i + 2 < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Ldfld && object.Equals(list[i].operand, scoutVoiceLoudness) && list[i + 1].opcode == OpCodes.Ldc_R4)
                {
                    object operand = list[i + 1].operand;
                    if (operand is float)
                    {
                        float num2 = (float)operand;
                        // Exact float equality works here because the operands are literal
                        // constants in the IL; other thresholds are left untouched.
                        if ((num2 == 0.05f || num2 == 0.025f) && list[i + 2].opcode.FlowControl == FlowControl.Cond_Branch)
                        {
                            list[i].opcode = OpCodes.Call;
                            list[i].operand = AccessTools.Method(typeof(Plugin), "ScoutInvestigationLoudness", null, null);
                            num++;
                        }
                    }
                }
            }
            // Exactly four rewrites are expected; any other count throws so the patch fails as a
            // whole instead of half-applying.
            if (num != 4)
            {
                throw new InvalidOperationException("Role TTS investigation layout changed: " + num.ToString());
            }
            return list;
        }

        /// <summary>
        /// True only on the master client or in single player, with the plugin enabled and host
        /// setup finished.
        /// </summary>
        private bool ShamanAuthority
        {
            get
            {
                return base.enabled && this.hostReady && this.modEnabled.Value && this.native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
            }
        }

        /// <summary>
        /// Adds to authority that initialization succeeded, a shaman is chosen, the level is
        /// generated, the game is in its main state and the run is in a level or the shop.
        /// </summary>
        private bool ShamanReady
        {
            get
            {
                return this.ShamanAuthority && this.shamanError == null && this.shamanSelected != null && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop());
            }
        }

        /// <summary>
        /// Returns null when no shaman is selected or no listed player's native Id matches the
        /// selected id.
        /// </summary>
        private PlayerAvatar ShamanPlayer()
        {
            if (this.shamanSelected == null)
            {
                return null;
            }
            return global::System.Linq.Enumerable.FirstOrDefault<PlayerAvatar>(SemiFunc.PlayerGetList(), (PlayerAvatar p) => p && this.native.Id(p) == this.shamanSelected);
        }

        /// <summary>
        /// Every required method and field on ItemValuableBox and EnemyValuable is checked before
        /// the first patch, so a missing member fails before anything is patched. Any failure
        /// stores its message in shamanError, which keeps ShamanReady false, and removes the
        /// patches already applied.
        /// </summary>
        private void InitializeShaman()
        {
            try
            {
                foreach (string name in new string[]
                {
                    "StartAbsorb",
                    "UpdateAbsorptions",
                    "UpdateValue",
                    "ExtractionPointCheck",
                    "OnObjectsFound"
                })
                {
                    RequiredMethod(typeof(ItemValuableBox), name);
                }
                foreach (string name2 in new string[]
                {
                    "activeAbsorptions",
                    "storedMeshes",
                    "valueLimit",
                    "boxChecker"
                })
                {
                    RequiredField(typeof(ItemValuableBox), name2);
                }
                foreach (string name3 in new string[]
                {
                    "hasExplosion",
                    "enemyValuableExplosion",
                    "impactDetector"
                })
                {
                    RequiredField(typeof(EnemyValuable), name3);
                }
                this.shamanPatches = new Harmony("Guest-Role.Shaman");
                this.PatchShaman(typeof(EnemyValuable), "Start", null, "OrbStart");
                this.PatchShaman(typeof(PhysGrabObject), "GrabPlayerAddRPC", null, "Grab");
                this.PatchShaman(typeof(PhysGrabObjectImpactDetector), "DestroyObject", "Destroy", null);
                this.PatchShaman(typeof(PhysGrabObjectImpactDetector), "Break", "Break", null);
                // Called inside the same try, so a failure in the impact-break setup also
                // unpatches everything.
                this.InitializeShamanImpactBreak();
                this.PatchShaman(typeof(HurtCollider), "CanHit", null, "PitHit");
                this.PatchShaman(typeof(PlayerAvatar), "PlayerDeathRPC", "DeathBefore", "Death");
                this.PatchShaman(typeof(PlayerAvatar), "ReviveRPC", null, "Revived");
                this.PatchShaman(typeof(ItemValuableBox), "ExtractionPointCheck", "Carrier", null);
                this.PatchShaman(typeof(ItemValuableBox), "OnObjectsFound", "Carrier", null);
                this.PatchShaman(typeof(ItemValuableBox), "UpdateValue", "Carrier", null);
            }
            catch (Exception ex)
            {
                this.shamanError = ex.GetBaseException().Message;
                Harmony harmony = this.shamanPatches;
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
                ManualLogSource logger = base.Logger;
                string str = "Shaman unavailable: ";
                Exception ex2 = ex;
                logger.LogError(str + ((ex2 != null) ? ex2.ToString() : null));
            }
        }

        /// <summary>
        /// Does nothing if the id is unchanged. Otherwise it stops stamina, returns lent batteries,
        /// removes the carrier and clears speech, rules and detonation state tied to the previous
        /// shaman before storing the new id. Passing null deselects.
        /// </summary>
        private void SelectShaman(string id)
        {
            if (this.shamanSelected == id)
            {
                return;
            }
            this.StopShamanStamina(false);
            this.ReleaseShamanBatteries();
            this.DestroyShamanCarrier();
            this.shamanSpeech.Clear();
            this.shamanRules.Reset();
            this.shamanSelected = id;
            this.shamanNextSpeech = 0f;
            this.shamanLastHeld = null;
            this.shamanDetonation.Reset();
        }

        /// <summary>
        /// Wraps shaman work so an exception disables the role through shamanError instead of
        /// retrying each frame. Cleanup runs in its own try so a second failure is only logged;
        /// speech is cleared first because that cannot throw partway.
        /// </summary>
        private void ShamanSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                this.shamanError = ex.GetBaseException().Message;
                ManualLogSource logger = base.Logger;
                string str = "Shaman stopped without repeating uncertain actions: ";
                Exception ex2 = ex;
                logger.LogError(str + ((ex2 != null) ? ex2.ToString() : null));
                this.shamanSpeech.Clear();
                try
                {
                    this.ReleaseShamanBatteries();
                    this.DestroyShamanCarrier();
                }
                catch (Exception ex3)
                {
                    base.Logger.LogError(ex3);
                }
            }
        }

        private void TickShamanSafely()
        {
            this.ShamanSafely(delegate
            {
                this.TickShaman();
            });
        }

        /// <summary>
        /// The order matters. A new session fully deselects, a new level clears per-level state,
        /// and lost authority only releases batteries. A disconnected shaman is deselected, and a
        /// shaman who is not ready, unusable or paused gets a detonation tick with detonation
        /// disallowed. Only then do the normal per-frame steps run.
        /// </summary>
        private void TickShaman()
        {
            // session and LevelGenerator.Instance are compared by reference against stored copies
            // to detect a room or level change.
            if (this.shamanRoom != this.session)
            {
                this.SelectShaman(null);
                this.StopShamanWorld();
                this.shamanRoom = this.session;
            }
            if (this.shamanStage != LevelGenerator.Instance)
            {
                this.ReleaseShamanBatteries();
                this.DestroyShamanCarrier();
                this.StopShamanWorld();
                this.shamanRules.Reset();
                this.shamanSpeech.Clear();
                this.shamanStage = LevelGenerator.Instance;
            }
            if (!this.ShamanAuthority)
            {
                this.ReleaseShamanBatteries();
                return;
            }
            this.MaintainShamanOrbs();
            if (this.shamanSelected != null && this.RoleOwnerDisconnected(this.shamanSelected))
            {
                this.SelectShaman(null);
                return;
            }
            PlayerAvatar playerAvatar = this.ShamanPlayer();
            // A timeScale of zero or below is treated as paused.
            if (!this.ShamanReady || !playerAvatar || !this.native.CanUse(playerAvatar) || Time.timeScale <= 0f)
            {
                this.TickShamanDetonation(playerAvatar, false);
                this.ReleaseShamanBatteries();
                this.shamanSpeech.Clear();
                return;
            }
            this.RegisterExistingShamanOrbs();
            this.TickShamanSouls(playerAvatar);
            // Detonation is disallowed only while the shaman is the local player and has the menu
            // open.
            this.TickShamanDetonation(playerAvatar, !this.menuOpen || !NativeContext.IsLocal(playerAvatar));
            this.TickShamanCarrier(playerAvatar);
            PhysGrabber physGrabber = playerAvatar.physGrabber;
            // The held object comes from the grabber's reflected burgerHeld field and is read only
            // while grabbed is set.
            PhysGrabObject physGrabObject = (physGrabber && physGrabber.grabbed) ? (burgerHeld.GetValue(physGrabber) as PhysGrabObject) : null;
            if (physGrabObject)
            {
                this.ShamanGrab(playerAvatar, physGrabObject, false);
            }
            else
            {
                this.shamanLastHeld = null;
            }
            this.TickShamanSpeech(playerAvatar);
        }

        private void QueueShamanSpeech(PlayerAvatar target, Plugin.SoulNotice type, bool bomberDeath = false)
        {
            this.shamanSpeech.Enqueue(target, type, Time.unscaledTime, bomberDeath);
        }

        /// <summary>
        /// Speaks at most one queued notice per call. Non-Bound entries are first dropped when
        /// their target left, disconnected or is no longer dead. Then speech waits for the
        /// one-second gap, for the shaman to have no pending role announcement or explanation, and
        /// for the shaman's TTS voice to be silent.
        /// </summary>
        private void TickShamanSpeech(PlayerAvatar owner)
        {
            if (this.shamanSpeech.Count == 0)
            {
                return;
            }
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            this.shamanSpeech.RemoveAll((Plugin.ShamanSpeechQueue<PlayerAvatar>.Entry x) => x.Kind != Plugin.SoulNotice.Bound && (x.Target == null || !players.Contains(x.Target) || this.RoleOwnerDisconnected(this.native.Id(x.Target)) || !this.native.IsDead(x.Target)));
            if (this.shamanSpeech.Count == 0 || Time.unscaledTime < this.shamanNextSpeech)
            {
                return;
            }
            if (global::System.Linq.Enumerable.Any<Plugin.RoleAnnouncement>(this.roleAnnouncements, (Plugin.RoleAnnouncement x) => x.Id == this.shamanSelected) || global::System.Linq.Enumerable.Any<Plugin.ExplanationRequest>(this.explanationRequests, (Plugin.ExplanationRequest x) => x.Assignment.Id == this.shamanSelected))
            {
                return;
            }
            PlayerVoiceChat playerVoiceChat = ((roleVoiceChat != null) ? (roleVoiceChat.GetValue(owner) as PlayerVoiceChat) : null);
            // The reflected agentSpeaking flag on the TTS voice being true means the previous line
            // is still playing.
            if (!playerVoiceChat || !playerVoiceChat.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(playerVoiceChat.ttsVoice))
            {
                return;
            }
            Plugin.ShamanSpeechQueue<PlayerAvatar>.Entry entry;
            if (!this.shamanSpeech.TryTakeReady(Time.unscaledTime, out entry))
            {
                return;
            }
            // A Bound notice additionally needs shamanRules.Bound to allow it at this time;
            // otherwise nothing is spoken this call.
            if (entry.Kind == Plugin.SoulNotice.Bound && !this.shamanRules.Bound(Time.unscaledTime))
            {
                return;
            }
            string text = ShamanRules.Text(entry.Kind, entry.Target ? this.native.Name(entry.Target) : "", ExplanationJapanese);
            // Unscaled time keeps the one-second spacing running while the game is slowed or
            // paused.
            this.shamanNextSpeech = Time.unscaledTime + 1f;
            SendRoleSpeech(owner, text, ExplanationJapanese ? "ja-JP" : "en-US");
        }

        /// <summary>
        /// Classifies a death while the ally is still alive. A null or already dead ally, or a
        /// shaman that is not ready, gives Ignore. The bomber's intent target or an eater
        /// extraction death gives RoleAbility, and anything else gives Ordinary.
        /// </summary>
        private Plugin.ShamanDeathKind ClassifyShamanDeath(PlayerAvatar ally, int enemyIndex)
        {
            if (!this.ShamanReady || !ally || this.native.IsDead(ally))
            {
                return Plugin.ShamanDeathKind.Ignore;
            }
            if (ally == this.bomberIntentPlayer || this.IsEaterExtractionDeath(ally, enemyIndex))
            {
                return Plugin.ShamanDeathKind.RoleAbility;
            }
            return Plugin.ShamanDeathKind.Ordinary;
        }

        /// <summary>
        /// Handles the death once the ally is dead, still listed and connected, and the shaman
        /// exists, is not the ally and can act. The ally's entry in shamanRules is reset through
        /// Living, and earlier queued notices about the ally are removed. A nearby death can then
        /// be suppressed by distance; otherwise ordinary deaths queue a Death notice.
        /// </summary>
        private void ShamanDeath(PlayerAvatar ally, Plugin.ShamanDeathKind kind)
        {
            if (kind == Plugin.ShamanDeathKind.Ignore || !this.ShamanReady || !ally || !this.native.IsDead(ally) || !SemiFunc.PlayerGetList().Contains(ally) || this.RoleOwnerDisconnected(this.native.Id(ally)))
            {
                return;
            }
            PlayerAvatar playerAvatar = this.ShamanPlayer();
            if (!playerAvatar || playerAvatar == ally || !this.native.CanUse(playerAvatar))
            {
                return;
            }
            string text = this.native.Id(ally);
            this.shamanRules.Living(text);
            this.shamanSpeech.RemoveTarget(ally);
            // With a non-finite position the distance check is skipped, so suppression cannot
            // apply.
            if (Finite(playerAvatar.transform.position) && Finite(ally.transform.position))
            {
                float sqrMagnitude = (playerAvatar.transform.position - ally.transform.position).sqrMagnitude;
                if (this.shamanRules.SuppressNearbyDeath(text, sqrMagnitude))
                {
                    return;
                }
            }
            // Deaths caused by role abilities produce no spoken notice, although the rules and
            // queue were still updated above.
            if (kind == Plugin.ShamanDeathKind.RoleAbility)
            {
                return;
            }
            // The extra flag marks whether the dead ally is the selected bomber.
            this.QueueShamanSpeech(ally, Plugin.SoulNotice.Death, text == this.bomberSelected);
        }

        /// <summary>
        /// Collects display names of dead, connected players other than the owner, deduplicated by
        /// id and skipping empty ids, for ShamanRules.WanderingSouls to phrase.
        /// </summary>
        private string ShamanSoulStatus(PlayerAvatar owner, bool japanese)
        {
            List<string> list = new List<string>();
            HashSet<string> hashSet = new HashSet<string>();
            foreach (PlayerAvatar playerAvatar in SemiFunc.PlayerGetList())
            {
                if (playerAvatar && !(playerAvatar == owner) && this.native.IsDead(playerAvatar))
                {
                    string text = this.native.Id(playerAvatar);
                    if (!string.IsNullOrEmpty(text) && !this.RoleOwnerDisconnected(text) && hashSet.Add(text))
                    {
                        list.Add(this.native.Name(playerAvatar));
                    }
                }
            }
            return ShamanRules.WanderingSouls(list, japanese);
        }

        /// <summary>
        /// For each other connected player, living ones are reported to shamanRules through Living.
        /// Dead ones count only if their death head is active, belongs to them and has the
        /// reflected setup and triggered flags set. Sense then turns the squared distance into 0
        /// for nothing, 2 for PositionWarning, or any other positive value for Location. Heads that
        /// InRange accepts for the squared distance and 30 are collected as the desired battery
        /// set.
        /// </summary>
        private void TickShamanSouls(PlayerAvatar owner)
        {
            HashSet<string> hashSet = new HashSet<string>();
            foreach (PlayerAvatar playerAvatar in SemiFunc.PlayerGetList())
            {
                if (playerAvatar && !(playerAvatar == owner))
                {
                    string text = this.native.Id(playerAvatar);
                    if (!string.IsNullOrEmpty(text) && !this.RoleOwnerDisconnected(text))
                    {
                        if (!this.native.IsDead(playerAvatar))
                        {
                            this.shamanRules.Living(text);
                        }
                        else
                        {
                            PlayerDeathHead playerDeathHead = this.native.Head(playerAvatar);
                            if (playerDeathHead && playerDeathHead.gameObject.activeInHierarchy && !(playerDeathHead.playerAvatar != playerAvatar) && (bool)burgerHeadSetup.GetValue(playerDeathHead) && (bool)burgerHeadTriggered.GetValue(playerDeathHead))
                            {
                                Vector3 vector = HeadPosition(playerDeathHead);
                                if (Finite(owner.transform.position) && Finite(vector))
                                {
                                    float sqrMagnitude = (owner.transform.position - vector).sqrMagnitude;
                                    int num = this.shamanRules.Sense(text, sqrMagnitude);
                                    if (num > 0)
                                    {
                                        this.QueueShamanSpeech(playerAvatar, (num == 2) ? Plugin.SoulNotice.PositionWarning : Plugin.SoulNotice.Location, false);
                                    }
                                    if (ShamanRules.InRange(sqrMagnitude, 30f))
                                    {
                                        hashSet.Add(text);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Runs every tick, so batteries for heads that drift out of range or revive are
            // returned.
            this.ReconcileShamanBatteries(hashSet);
        }

        /// <summary>
        /// Creates the carrier on demand; creation throws if no suitable item exists, and
        /// ShamanSafely catches that. Until the 0.6-second ready time passes and the object reports
        /// spawned, nothing else is done.
        /// </summary>
        private void TickShamanCarrier(PlayerAvatar owner)
        {
            if (!this.shamanCarrier)
            {
                this.CreateShamanCarrier();
            }
            if (!this.shamanCarrier || Time.time < this.shamanCarrierReady || !FieldValue<bool>(this.shamanCarrierPhys, "spawned"))
            {
                return;
            }
            // The kinematic and indestructible overrides last 0.5 seconds and are renewed on every
            // tick, so they hold for as long as the carrier exists.
            DisableOrbCarrierCollisions(this.shamanCarrier);
            this.shamanCarrierPhys.OverrideKinematic(0.5f);
            this.shamanCarrierPhys.OverrideIndestructible(0.5f);
            // With no absorption in progress and the 0.8-second window after the last StartAbsorb
            // over, stored meshes are cleared and the carrier is parked; otherwise it follows the
            // owner.
            if (FieldValue<IList>(this.shamanBox, "activeAbsorptions").Count == 0 && Time.time >= this.shamanAbsorbUntil)
            {
                FieldValue<IList>(this.shamanBox, "storedMeshes").Clear();
                this.shamanCarrierPhys.OverrideDeactivate(0.5f);
                return;
            }
            this.PositionShamanCarrier(owner);
        }

        /// <summary>
        /// The carrier is the first registered item whose prefab has both an ItemValuableBox
        /// somewhere below it and a PhysGrabObject on its root. In multiplayer it is instantiated
        /// as a room object at EaterParking with instantiation data of three 1E-05 floats; the
        /// single-player path sets 1E-05 as the local scale directly. Its box checker and any
        /// ItemVehicle components are disabled before use.
        /// </summary>
        private void CreateShamanCarrier()
        {
            if (!this.shamanCarrierItem)
            {
                // The found item is cached, and DestroyShamanCarrier clears the cache so the next
                // creation searches again.
                this.shamanCarrierItem = REPOLib.Modules.Items.AllItems.FirstOrDefault((Item i) => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.GetComponentInChildren<ItemValuableBox>(true) && i.prefab.Prefab.GetComponent<PhysGrabObject>());
            }
            if (!this.shamanCarrierItem)
            {
                throw new InvalidOperationException("Native absorption carrier missing; no orb consumed.");
            }
            this.shamanCarrier = (SemiFunc.IsMultiplayer() ? PhotonNetwork.InstantiateRoomObject(this.shamanCarrierItem.prefab.ResourcePath, EaterParking, Quaternion.identity, 0, new object[]
            {
                1E-05f,
                1E-05f,
                1E-05f
            }) : REPOLib.Modules.Items.SpawnItem(this.shamanCarrierItem, EaterParking, Quaternion.identity));
            if (!this.shamanCarrier)
            {
                throw new InvalidOperationException("Shaman absorption carrier spawn failed.");
            }
            if (!SemiFunc.IsMultiplayer())
            {
                this.shamanCarrier.transform.localScale = Vector3.one * 1E-05f;
            }
            this.shamanBox = this.shamanCarrier.GetComponentInChildren<ItemValuableBox>(true);
            this.shamanCarrierPhys = this.shamanCarrier.GetComponent<PhysGrabObject>();
            this.shamanCarrierPhys.OverrideDeactivate(2f);
            SetFieldValue(this.shamanBox, "valueLimit", 2.1474836E+09f);
            PhysGrabObjectComponentInsideBoxChecker physGrabObjectComponentInsideBoxChecker = FieldValue<PhysGrabObjectComponentInsideBoxChecker>(this.shamanBox, "boxChecker");
            if (physGrabObjectComponentInsideBoxChecker)
            {
                physGrabObjectComponentInsideBoxChecker.enabled = false;
            }
            DisableOrbCarrierCollisions(this.shamanCarrier);
            foreach (ItemVehicle itemVehicle in this.shamanCarrier.GetComponentsInChildren<ItemVehicle>(true))
            {
                itemVehicle.enabled = false;
            }
            // A 0.6-second delay before TickShamanCarrier or TryShamanAbsorb will use the new
            // carrier.
            this.shamanCarrierReady = Time.time + 0.6f;
        }

        private void PositionShamanCarrier(PlayerAvatar owner)
        {
            PositionOrbAbsorptionCarrier(owner, this.shamanCarrier, this.shamanCarrierPhys);
        }

        /// <summary>
        /// Absorbs only if every guard passes: no absorption running, the owner is the selected
        /// usable shaman with expression 4 active, the game is not paused, the local menu is
        /// closed, and the object is a living EnemyValuable. The carrier must also be spawned and
        /// past its ready time.
        /// </summary>
        private void TryShamanAbsorb(PlayerAvatar owner, PhysGrabObject phys)
        {
            if (this.shamanAbsorbing || !this.ShamanReady || !this.native.CanUse(owner) || this.native.Id(owner) != this.shamanSelected || !this.native.ExpressionActive(owner, 4) || Time.timeScale <= 0f || this.menuOpen && NativeContext.IsLocal(owner) || !phys || !phys.GetComponentInChildren<EnemyValuable>(true) || FieldValue<bool>(phys, "dead") || !this.shamanCarrier || !this.shamanBox || Time.time < this.shamanCarrierReady || !FieldValue<bool>(this.shamanCarrierPhys, "spawned"))
            {
                return;
            }
            this.AbsorbRoleOrb(owner, phys, this.shamanCarrier, this.shamanCarrierPhys, this.shamanBox, ref this.shamanAbsorbing, ref this.shamanAbsorbUntil, new Action<PlayerAvatar>(this.PositionShamanCarrier), null);
        }

        /// <summary>
        /// Shared absorption step; the carrier, box and timing fields are passed by reference so
        /// another role can reuse it. It returns false without side effects for an orb already
        /// consumed, one without a ValuableObject or with a negative, NaN or infinite value, one
        /// held by someone else, or, in multiplayer, one without a valid view. Otherwise it returns
        /// true or throws.
        /// </summary>
        private bool AbsorbRoleOrb(PlayerAvatar owner, PhysGrabObject phys, GameObject carrier, PhysGrabObject carrierPhys, ItemValuableBox box, ref bool absorbing, ref float absorbUntil, Action<PlayerAvatar> positionCarrier, Action<PlayerAvatar> accepted = null)
        {
            int instanceID = phys.GetInstanceID();
            if (this.shamanConsumed.Contains(instanceID))
            {
                return false;
            }
            ValuableObject component = phys.GetComponent<ValuableObject>();
            if (!component)
            {
                return false;
            }
            float num = FieldValue<float>(component, "dollarValueCurrent");
            if (float.IsNaN(num) || float.IsInfinity(num) || num < 0f)
            {
                return false;
            }
            if (global::System.Linq.Enumerable.Any<PhysGrabber>(phys.playerGrabbing, (PhysGrabber g) => g && g != owner.physGrabber))
            {
                return false;
            }
            PhotonView photonView = phys.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer())
            {
                if (!photonView || photonView.ViewID <= 0)
                {
                    return false;
                }
            }
            // The heal amount is fixed from the orb's current dollar value before absorption
            // starts.
            int num2 = ShamanRules.Healing(num);
            absorbing = true;
            // The orb is marked consumed before the attempt, so even a thrown absorption is not
            // retried on the same instance.
            this.shamanConsumed.Add(instanceID);
            this.shamanDetonation.Remove(phys);
            bool flag;
            try
            {
                carrierPhys.PhysRidingDisabledSet(true);
                // TickShamanCarrier keeps the carrier active until this time.
                absorbUntil = Time.time + 0.8f;
                positionCarrier(owner);
                // The carrier's position is sent to all clients before StartAbsorb so they absorb
                // at the same spot.
                NativeRoleRpc.Send(carrier, "SetPositionRPC", RpcTarget.All, new object[]
                {
                    carrierPhys.transform.position,
                    Quaternion.identity
                });
                int count = FieldValue<IList>(box, "activeAbsorptions").Count;
                CallMethod(box, "StartAbsorb", new object[]
                {
                    phys
                });
                // The native method gives no result, so acceptance is checked by the
                // activeAbsorptions list growing; otherwise this throws and no heal is given.
                if (FieldValue<IList>(box, "activeAbsorptions").Count <= count)
                {
                    throw new InvalidOperationException("Shaman native absorption was not accepted.");
                }
                if (accepted != null)
                {
                    accepted(owner);
                }
                if (num2 > 0)
                {
                    owner.playerHealth.HealOther(num2, false);
                }
                flag = true;
            }
            finally
            {
                // The flag is cleared even on exception, so later absorptions are not blocked.
                absorbing = false;
            }
            return flag;
        }

        /// <summary>
        /// Fields are cleared before the object is destroyed, so shaman state is reset even if
        /// destruction throws. A network destroy is used only as master client in a room; otherwise
        /// the object is destroyed locally.
        /// </summary>
        private void DestroyShamanCarrier()
        {
            GameObject gameObject = this.shamanCarrier;
            this.shamanCarrier = null;
            this.shamanBox = null;
            this.shamanCarrierPhys = null;
            this.shamanCarrierItem = null;
            this.shamanCarrierReady = (this.shamanAbsorbUntil = 0f);
            this.shamanAbsorbing = false;
            if (!gameObject)
            {
                return;
            }
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
            {
                PhotonNetwork.Destroy(gameObject);
                return;
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// shamanBatteries records, per player id, how much battery this role added. A record is
        /// returned if its player is not in desired, if StatsManager is gone, or if its dictionary
        /// is no longer the current playerUpgradeDeathHeadBattery instance. The array copy is
        /// needed because releasing removes entries during the loop.
        /// </summary>
        private void ReconcileShamanBatteries(HashSet<string> desired)
        {
            StatsManager instance = StatsManager.instance;
            foreach (KeyValuePair<string, BirdBonus> keyValuePair in this.shamanBatteries.ToArray<KeyValuePair<string, BirdBonus>>())
            {
                if (!desired.Contains(keyValuePair.Key) || !instance || keyValuePair.Value.Values != instance.playerUpgradeDeathHeadBattery)
                {
                    this.ReleaseShamanBattery(keyValuePair.Key);
                }
            }
            if (!instance || !PunManager.instance)
            {
                return;
            }
            foreach (string text in desired)
            {
                if (!this.shamanBatteries.ContainsKey(text))
                {
                    // A new grant asks for 50 but records only the change actually observed,
                    // clamped to 0..50. Going from 30 to 80 records 50, going from 90 to 100
                    // records 10, and no change records nothing.
                    BirdBonus birdBonus = new BirdBonus(text, instance.playerUpgradeDeathHeadBattery, 50);
                    int current = birdBonus.Current;
                    try
                    {
                        this.ChangeZombieBattery(birdBonus, 50);
                    }
                    finally
                    {
                        int num = Math.Max(0, Math.Min(50, birdBonus.Current - current));
                        if (num > 0)
                        {
                            this.shamanBatteries[text] = new BirdBonus(text, birdBonus.Values, num);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the record first, then reverses the bonus through ChangeZombieBattery only on
        /// the host in the same room with the same dictionary. The finally block writes
        /// WithoutBonus directly when the key exists, so the value lands at its pre-bonus level
        /// even if the change was skipped or threw. For example, WithoutBonus 30 and Current 80
        /// give a change of -50.
        /// </summary>
        private void ReleaseShamanBattery(string id)
        {
            BirdBonus birdBonus;
            if (!this.shamanBatteries.TryGetValue(id, out birdBonus))
            {
                return;
            }
            this.shamanBatteries.Remove(id);
            int withoutBonus = birdBonus.WithoutBonus;
            try
            {
                if (StatsManager.instance && PunManager.instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && this.native != null && this.shamanRoom == this.native.Room && birdBonus.Values == StatsManager.instance.playerUpgradeDeathHeadBattery)
                {
                    this.ChangeZombieBattery(birdBonus, withoutBonus - birdBonus.Current);
                }
            }
            finally
            {
                if (birdBonus.Values.ContainsKey(id))
                {
                    birdBonus.Values[id] = withoutBonus;
                }
            }
        }
    }
}
