/*
 * Runs on the host or in singleplayer. While a jet burst is active, it steers a tumbling player
 * along their camera view and turns that player's hits on enemies into stun and damage. It also
 * brings a leaf-blower item back in front of its owner and temporarily hides one grab-strength
 * upgrade from a selected player, restoring it afterwards. It strengthens the blower's wind and
 * replays its hits on remote players, and it sets up the King upgrade patches. Static
 * Harmony-style methods reach the shared per-plugin state, such as the jet fields, ledgers and
 * error strings, through Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Uses Harmony's __instance convention on PlayerTumble and acts only on the tumble tracked
        /// in jetTumble. Checks run in a fixed order: authority, owner expression, tumble state,
        /// camera, burst timing and breath. Only when all of them pass does it disable gravity,
        /// pull velocity toward the view and turn the body to match the camera.
        /// </summary>
        private static void JetTumbleFixedAfter(PlayerTumble __instance)
        {
            Plugin plugin = Current;
            if (!plugin || plugin.native == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                if (!plugin.DragonAuthority) return;
                if (__instance != plugin.jetTumble || !plugin.jetBody || !plugin.jetBody.rb) return;
                // Records the body's velocity before this step's steering, so collision handlers
                // can use a pre-impact velocity in their closing-speed maths.
                if (plugin.jetContact) plugin.jetContact.BeforeCollision = plugin.jetBody.rb.linearVelocity;
                PlayerAvatar owner = plugin.dragonOwner;
                // When the owner loses the angry expression, the burst is denied outright as well
                // as breath being stopped. The other failed checks below only stop breath.
                if (owner && !plugin.AngryExpression(owner)) { plugin.jetBurst.Deny(); plugin.StopDragonBreath(); return; }
                // Blocks flight while grabbed, stunned, or when the tumble override timer is above
                // 0.21 s. Each blocked case stops breath rather than just skipping the step.
                if (!owner || !plugin.mapReady || Time.timeScale <= 0f || !plugin.native.CanUse(owner) || !FieldValue<bool>(owner, "isTumbling") || plugin.jetBody.playerGrabbing.Count > 0 || FieldValue<float>(__instance, "tumbleStunTimer") > 0f || FieldValue<float>(__instance, "tumbleOverrideTimer") > 0.21f) { plugin.StopDragonBreath(); return; }
                Transform camera = owner.localCamera ? owner.localCamera.GetOverrideTransform() : null;
                if (!camera || !Finite(camera.forward)) { plugin.StopDragonBreath(); return; }
                // A burst that has not started leaves breath untouched. A burst that has run out
                // of time stops only the exhaust.
                if (!plugin.jetBurst.Started) { return; }
                if (!plugin.jetBurst.Active(Time.timeAsDouble)) { plugin.StopDragonExhaust(); return; }
                if (!plugin.dragonBreath.Breathing) return;
                Rigidbody rb = plugin.jetBody.rb;
                if (rb.isKinematic) return;
                // These overrides last 0.1 s and are renewed every fixed step, so gravity comes
                // back by itself shortly after steering stops.
                plugin.jetBody.OverrideZeroGravity(0.1f);
                __instance.DisableCustomGravity(0.1f);
                rb.useGravity = false;
                // Velocity changes by at most 80 × fixedDeltaTime per step. At a 0.02 s step that
                // is 1.6 m/s, so going from rest to the 15 m/s target takes 10 steps (9 × 1.6 =
                // 14.4 is still short).
                rb.linearVelocity = Vector3.MoveTowards(rb.linearVelocity, camera.forward.normalized * 15f, 80f * Time.fixedDeltaTime);
                // Keeps the second rigidbody moving with the jet body so the two do not separate.
                if (plugin.dragonPhys && plugin.dragonPhys.rb && !plugin.dragonPhys.rb.isKinematic) plugin.dragonPhys.rb.linearVelocity = rb.linearVelocity;
                __instance.OverrideDisableLookAtCamera(0.1f);
                // Builds a corrective torque with strength 20 toward a rotation that faces the
                // camera forward, using the camera up as up, and applies it as an impulse.
                Vector3 torque = SemiFunc.PhysFollowRotation(rb.transform, Quaternion.LookRotation(camera.forward, camera.up), rb, 20f);
                rb.AddTorque(torque, ForceMode.Impulse);
                if (plugin.jetContact) plugin.jetContact.BeforeCollision = rb.linearVelocity;
            }
            catch (Exception ex) { plugin.dragonError = ex.GetBaseException().Message; plugin.Logger.LogError("Jet flight stopped: " + ex); plugin.StopDragonBreath(); }
        }

        /// <summary>
        /// Clears the flight references. JetCollision rejects any sensor other than jetContact, so
        /// nulling it also cuts off further impact handling from a sensor that is being destroyed.
        /// </summary>
        private void StopJetFlight()
        {
            jetTumble = null; jetBody = null;
            if (jetContact) { jetContact.enabled = false; UnityEngine.Object.Destroy(jetContact); }
            jetContact = null;
        }

        /// <summary>
        /// Turns a physical collision reported by the jet sensor into an impact. It needs a live
        /// enemy that has an EnemyHealth and a finite recorded pre-collision velocity.
        /// </summary>
        internal void JetCollision(JetFlightContact sensor, Collision collision)
        {
            try
            {
                // Rejects trigger colliders and a null collision, and repeats the flight
                // preconditions, because collisions can arrive after the owner has stopped
                // tumbling or changed expression.
                if (!DragonAuthority || sensor != jetContact || !jetBurst.Started || !dragonOwner || !AngryExpression(dragonOwner) || !FieldValue<bool>(dragonOwner, "isTumbling") || !native.CanUse(dragonOwner) || collision == null || !collision.collider || collision.collider.isTrigger) return;
                Enemy enemy = DemonAuraColliderEnemy(collision.collider);
                if (!enemy || !MagnetEnemyAlive(enemy)) return;
                if (!(bomberEnemyHealth.GetValue(enemy) as EnemyHealth) || !Finite(sensor.BeforeCollision)) return;
                float closing = 0f;
                // Contact points are measured from the body's centre of mass, so the geometry sees
                // each contact's offset from the flying body.
                Vector3 cell = sensor.Body.rb.worldCenterOfMass;
                for (int i = 0; i < collision.contactCount; i++)
                {
                    ContactPoint contact = collision.GetContact(i);
                    // Keeps the largest closing speed over all contact points. A glancing contact
                    // therefore cannot lower the result taken from a head-on one.
                    closing = Mathf.Max(closing, JetImpactGeometry.Closing(sensor.BeforeCollision, collision.relativeVelocity, contact.normal, contact.point - cell));
                }
                JetApplyImpact(sensor, enemy, closing, "collision");
            }
            catch (Exception ex) { dragonError = ex.GetBaseException().Message; Logger.LogError("Jet collision stopped: " + ex); StopDragonBreath(); }
        }

        /// <summary>
        /// Shared by the collision route and the native tumble-hit route. It returns false without
        /// any effect when the enemy is dead, has no health, or the sensor's hit record suppresses
        /// a repeat touch at this fixed time.
        /// </summary>
        private bool JetApplyImpact(JetFlightContact sensor, Enemy enemy, float closing, string route)
        {
            if (!sensor || !enemy || !MagnetEnemyAlive(enemy)) return false;
            EnemyHealth health = bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
            if (!health) return false;
            // The native route uses a separate TouchNative check, so the two routes keep their own
            // repeat rules for the same enemy instance ID.
            if (!(route == "native tumble"
                ? sensor.Hits.TouchNative(enemy.GetInstanceID(), Time.fixedTimeAsDouble, closing)
                : sensor.Hits.Touch(enemy.GetInstanceID(), Time.fixedTimeAsDouble, closing))) return false;
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            // Stun depends on the pre-collision speed, the closing speed and the enemy's name from
            // EnemyParent. Damage depends only on the closing speed.
            float stun = JetFlightRules.Stun(sensor.BeforeCollision.magnitude, closing, parent ? parent.enemyName : null);
            if (stun > 0f) ApplyDragonStun(enemy, stun);
            int damage = JetFlightRules.Damage(closing);
            // Health is read before the strike for the log. The log checks again afterwards
            // because the health component can be gone once the strike lands.
            int before = (int)bomberHealth.GetValue(health); PlayerAvatar owner = dragonOwner;
            DemonStrike(health, owner, damage);
            Logger.LogInfo("Jet impact: route=" + route + "; enemy=" + (parent ? parent.enemyName : enemy.name) + "; speed=" + closing.ToString("F2") + "; damage=" + damage + "; stun=" + stun + "; hp=" + before + "->" + (health ? ((int)bomberHealth.GetValue(health)).ToString() : "destroyed"));
            return true;
        }

        /// <summary>
        /// Acts as a prefix on HurtCollider's enemy hit. Returning true lets the original run,
        /// which happens for every collider except the tracked tumble's hurtCollider during an
        /// angry burst. For that collider the original is always skipped, and __result reports
        /// whether JetApplyImpact landed.
        /// </summary>
        private static bool JetNativeTumbleHitBefore(HurtCollider __instance, Enemy __0, ref bool __result)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.DragonAuthority || !plugin.jetBurst.Started || !plugin.dragonOwner || !plugin.AngryExpression(plugin.dragonOwner) || !plugin.jetTumble || __instance != plugin.jetTumble.hurtCollider) return true;
            // Set to false before the try block, so an exception or failed precondition reports no
            // hit.
            __result = false;
            try
            {
                JetFlightContact contact = plugin.jetContact;
                if (!contact || !contact.enabled || !contact.Body || !contact.Body.rb || !plugin.dragonOwner || !FieldValue<bool>(plugin.dragonOwner, "isTumbling") || !plugin.native.CanUse(plugin.dragonOwner) || !FieldValue<bool>(__instance, "enemyLogic") || !__0) return false;
                // Aims at the enemy's CenterTransform when there is one, otherwise at its root
                // transform.
                Vector3 enemy = __0.CenterTransform ? __0.CenterTransform.position : __0.transform.position;
                // The closing speed here comes from the recorded velocity and the direction to the
                // enemy, because this route has no contact points.
                float closing = JetImpactGeometry.NativeClosing(contact.BeforeCollision, enemy - contact.Body.rb.worldCenterOfMass);
                __result = plugin.JetApplyImpact(contact, __0, closing, "native tumble");
            }
            catch (Exception ex) { plugin.dragonError = ex.GetBaseException().Message; plugin.Logger.LogError("Jet native impact stopped: " + ex); plugin.StopDragonBreath(); }
            return false;
        }

        /// <summary>
        /// Clears both the expression tracker and the recall tracker so that an earlier observation
        /// cannot trigger a recall.
        /// </summary>
        private void ResetJetRecall()
        {
            jetBlowerRecall.Reset();
            jetBlowerExpression.Reset();
        }

        private void ObserveJetRecall(PlayerAvatar owner)
        {
            // Expression index 4 is read as the owner's angry state.
            bool angry = native.ExpressionActive(owner, 4);
            bool carrying = BladerHoldingBoombox(owner);
            // An open menu blocks recall only when the owner is the local player. Remote owners
            // are not affected by the host's menu.
            bool usable = native.CanUse(owner) && Time.timeScale > 0f && (!menuOpen || !NativeContext.IsLocal(owner));
            // The expression tracker sees whether a boombox is carried and whether the owner is
            // angry. Its result counts only while the owner is usable and the game is not paused.
            bool current = jetBlowerExpression.Observe(carrying, angry, Time.timeAsDouble) && usable;
            jetBlowerRecall.Observe(angry, current, Time.timeAsDouble);
        }

        /// <summary>
        /// Moves the last blower item to a spot just in front of the owner's eyes. This happens
        /// only when the recall tracker grants a take and the item is fully presented, has not been
        /// picked up by anyone else and is not mid equip or unequip.
        /// </summary>
        private void TickJetRecall()
        {
            KataItem gun = jetBlowerLastGun;
            bool ready = DragonAuthority && !jetBlowerLeaving && dragonOwner && gun != null && gun.Object && gun.Ready && gun.Presented && gun.Equip && gun.Phys
                && !(bool)bladerEquipping.GetValue(gun.Equip) && !(bool)bladerUnequipping.GetValue(gun.Equip);
            bool held = gun != null && MedicEquipmentHeldByOwner(dragonOwner, gun.Phys);
            if (!jetBlowerRecall.Take(ready, held, Time.timeAsDouble)) return;
            // An item equipped by a different player is left alone.
            if (gun.Equip.IsEquipped() && gun.Equip.GetOwnerPlayerAvatar() != dragonOwner) return;
            if (Enumerable.Any(gun.Phys.playerGrabbing,
                g => g && g != dragonOwner.physGrabber && g.grabbed && gunslingerGrabbedObject.GetValue(g) as PhysGrabObject == gun.Phys)) return;
            // An item equipped by the owner is only asked to unequip. This tick ends without
            // moving it.
            if (gun.Equip.IsEquipped()) { gun.Equip.RequestUnequip(); return; }
            PlayerAvatar owner = dragonOwner;
            Transform head = owner.PlayerVisionTarget ? owner.PlayerVisionTarget.VisionTransform : null;
            // Falls back to one metre above the avatar root when there is no vision transform.
            Vector3 eye = head ? head.position : owner.transform.position + Vector3.up;
            Vector3 direction = owner.localCamera ? owner.localCamera.transform.forward : owner.transform.forward;
            if (!Finite(eye) || !Finite(direction) || direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            const float desired = 0.8f;
            // Starts at 0.8 m and is cut back to 0.2 m short of any blocking hit, with a floor of
            // 0.15 m. A hit at 0.5 m gives 0.3 m, and a hit at 0.25 m gives 0.15 m. Players,
            // player controllers and the item itself never shorten the distance.
            float distance = desired;
            foreach (RaycastHit hit in Physics.RaycastAll(eye, direction, desired, (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider.GetComponentInParent<PlayerAvatar>() && !hit.collider.GetComponentInParent<PlayerController>() && hit.collider.GetComponentInParent<PhysGrabObject>() != gun.Phys) distance = Mathf.Min(distance, Mathf.Max(0.15f, hit.distance - 0.2f));
            }
            gun.Phys.OverrideDeactivateReset();
            // Clears leftover motion so the item does not drift after the teleport.
            if (gun.Phys.rb && !gun.Phys.rb.isKinematic) { gun.Phys.rb.linearVelocity = Vector3.zero; gun.Phys.rb.angularVelocity = Vector3.zero; }
            // When the view is nearly vertical, world forward replaces world up as the rotation's
            // up hint, because LookRotation cannot use an up vector parallel to the direction.
            Vector3 fallback = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            gun.Phys.Teleport(eye + direction * distance, Quaternion.LookRotation(direction, fallback));
            // Broadcasts the new item state and the owner's view ID to all clients.
            NativeRoleRpc.Send(gun.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, owner.photonView.ViewID);
            Logger.LogInfo("Jet blower recalled; battery retained for " + native.Name(owner));
        }

        /// <summary>
        /// The ledger stays valid only while the same StatsManager instance exists and its strength
        /// dictionary is still the same object the ledger captured.
        /// </summary>
        private bool JetStrengthLedgerCurrent
        {
            get { return jetStrength != null && (bool)StatsManager.instance && StatsManager.instance == jetStrengthStats && jetStrength.Values == jetStrengthStats.playerUpgradeStrength; }
        }

        /// <summary>
        /// Checks the reflected fields and the PunManager strength method before patching. A
        /// missing member throws, and FailJetStrength turns that into a full shutdown.
        /// </summary>
        private void InitializeJetStrength()
        {
            if (dragonError != null) return;
            try
            {
                if (agentUpgradeRestarting == null || upgradeRecipientSpawned == null || AccessTools.Method(typeof(PunManager), "UpgradePlayerGrabStrength", new[] { typeof(string), typeof(int) }) == null)
                    throw new MissingMemberException("Jet strength API changed.");
                jetStrengthPatches = new Harmony("Guest-Role.JetStrength");
                // The prefix on RunManager.RestartScene stops the ledger before a scene restart.
                jetStrengthPatches.Patch(AccessTools.Method(typeof(RunManager), "RestartScene"), prefix: new HarmonyMethod(typeof(Plugin), "JetStrengthScenePrefix"));
                jetStrengthReady = true;
            }
            catch (Exception ex) { FailJetStrength(ex); }
        }

        private void TickJetStrength()
        {
            if (!jetStrengthReady) return;
            try
            {
                // Runs only in an active run: host authority, a room and a selected player, no
                // restart in progress, not a menu level, a finished level, and the Main or Credits
                // game state.
                bool should = DragonAuthority && dragonError == null && native.Room != null && dragonSelected != null && StatsManager.instance && PunManager.instance && RunManager.instance
                    && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel() && GameDirector.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                    && (GameDirector.instance.currentState == GameDirector.gameState.Main || GameDirector.instance.currentState == GameDirector.gameState.Credits);
                PlayerAvatar blader = should ? Enumerable.FirstOrDefault(SemiFunc.PlayerGetList(), p => p && native.Id(p) == dragonSelected && (bool)upgradeRecipientSpawned.GetValue(p)) : null;
                should = should && blader;
                // Any change of room, player, avatar, stats instance or level generator ends the
                // current ledger, which restores hidden points before a new one may start.
                if (!should || (jetStrength != null && (!JetStrengthLedgerCurrent || jetStrengthRoom != native.Room || jetStrength.Player != dragonSelected
                    || jetStrengthAvatar != blader || !ReferenceEquals(jetStrengthStage, LevelGenerator.Instance))))
                {
                    StopJetStrength();
                    if (!should) return;
                }
                if (jetStrengthAvatar != blader || !ReferenceEquals(jetStrengthStage, LevelGenerator.Instance))
                {
                    jetStrengthAvatar = blader;
                    jetStrengthStage = LevelGenerator.Instance;
                    // Waits half a second after a new avatar or level before touching upgrades.
                    jetStrengthReadyAt = Time.timeAsDouble + 0.5;
                }
                if (Time.timeAsDouble < jetStrengthReadyAt) return;
                if (jetStrength == null)
                {
                    jetStrengthStats = StatsManager.instance;
                    jetStrengthRoom = native.Room;
                    jetStrength = new AgentUpgradeLedger(dragonSelected, "Strength", jetStrengthStats.playerUpgradeStrength);
                }
                // Removes one point only while the ledger shows none hidden and the player still
                // has strength above zero.
                if (jetStrength.Hidden == 0 && jetStrength.Current > 0) ChangeJetStrength(-1);
            }
            catch (Exception ex) { FailJetStrength(ex); }
        }

        /// <summary>
        /// The game's upgrade call may throw, but the ledger still records the change and clients
        /// are still synced before that exception is rethrown. This keeps the ledger and other
        /// players consistent with whatever the call managed to apply.
        /// </summary>
        private void ChangeJetStrength(int delta)
        {
            AgentUpgradeLedger ledger = jetStrength;
            int before = ledger.Current;
            Exception failure = null;
            try { PunManager.instance.UpgradePlayerGrabStrength(ledger.Player, delta); }
            catch (Exception ex) { failure = ex; }
            // The save delta is negative when points are removed and positive when they are
            // restored. Both values come from the ledger's bookkeeping, not from the requested
            // delta.
            int saveDelta = delta < 0 ? -ledger.RecordRemoved(before) : ledger.RecordRestored(before);
            if (saveDelta != 0 && SemiFunc.IsMultiplayer())
            {
                PhotonView view = PunManager.instance.GetComponent<PhotonView>();
                if (!view || view.ViewID <= 0) throw new InvalidOperationException("Jet strength sync view unavailable.");
                // Sends the saved-upgrade change and the resulting current stat to the other
                // clients. Both RPCs need a valid PunManager view, otherwise an exception is
                // thrown.
                view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, ledger.Player, "Strength", saveDelta);
                view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
            }
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Hidden points are given back only when the ledger is still current and the same room is
        /// still hosted here. The finally block always restores the ledger's dictionary and clears
        /// every tracking field, even if that restoration fails.
        /// </summary>
        private void StopJetStrength(bool dispose = false)
        {
            AgentUpgradeLedger ledger = jetStrength;
            try
            {
                if (ledger != null && ledger.Hidden > 0 && JetStrengthLedgerCurrent && native != null && GameManager.instance
                    && SemiFunc.IsMasterClientOrSingleplayer() && jetStrengthRoom == native.Room && PunManager.instance) ChangeJetStrength(ledger.Hidden);
            }
            catch (Exception ex) { Logger.LogError("Jet strength restoration: " + ex); }
            finally { ledger?.RestoreDictionaryOnly(); jetStrength = null; jetStrengthStats = null; jetStrengthRoom = null; jetStrengthStage = null; jetStrengthAvatar = null; }
            // dispose also switches the feature off and removes its RestartScene patch.
            if (dispose) { jetStrengthReady = false; jetStrengthPatches?.UnpatchSelf(); }
        }

        /// <summary>
        /// True only while this ledger hides points in the stats instance being saved.
        /// </summary>
        private bool JetStrengthSaveActive(StatsManager stats) { return JetStrengthLedgerCurrent && stats == jetStrengthStats && jetStrength.Hidden > 0; }

        private void AddJetStrengthSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
        {
            // Replaces the strength entry in the save copy with the ledger's ForSave version of
            // it.
            if (JetStrengthSaveActive(stats)) copy["playerUpgradeStrength"] = jetStrength.ForSave(copy["playerUpgradeStrength"]);
        }

        private void FailJetStrength(Exception e) { StopJetStrength(true); FailJetBlower(e); }
        private static void JetStrengthScenePrefix() { Plugin plugin = Current; if (plugin && plugin.jetStrengthReady) plugin.StopJetStrength(); }

        private void InitializeJetWindPressure()
        {
            // Both patches go through the shared dragon Harmony instance, and RequiredMethod is
            // used to look up each target.
            dragonPatches.Patch(RequiredMethod(typeof(HurtCollider), "HitForceGet"), postfix: new HarmonyMethod(typeof(Plugin), "JetWindForceAfter"));
            dragonPatches.Patch(RequiredMethod(typeof(HurtCollider), "PlayerHurt"), prefix: new HarmonyMethod(typeof(Plugin), "JetWindRemoteBefore"));
        }

        /// <summary>
        /// The hurt collider must belong to the supplied blower, that blower must be blowing, and
        /// the item must be ready and not leaving.
        /// </summary>
        private bool IsDedicatedJetWind(HurtCollider hurt)
        {
            if (!DragonAuthority || jetBlowerLeaving || !hurt || jetBlowerSupply == null || !jetBlowerSupply.Object || !jetBlowerSupply.Ready) return false;
            ItemLeafBlower blower = jetBlowerSupply.Object.GetComponent<ItemLeafBlower>();
            return blower && FieldValue<bool>(blower, "blowing") && FieldValue<HurtCollider>(blower, "hurtCollider") == hurt;
        }

        private static void JetWindForceAfter(HurtCollider __instance, ref Vector3 __result)
        {
            // Wind from the dedicated blower pushes three times harder.
            if (Current && Current.IsDedicatedJetWind(__instance)) __result *= 3f;
        }

        private static void JetWindRemoteBefore(HurtCollider __instance, PlayerAvatar __0)
        {
            Plugin plugin = Current;
            // Singleplayer retains its native PlayerHurt body unchanged.  In multiplayer, the local
            // owner remains autonomous, while the host reproduces the same native hit for a remote
            // target instead of merely applying an unreplicated body force to its proxy.
            if (!plugin || !plugin.IsDedicatedJetWind(__instance) || !SemiFunc.IsMultiplayer() || !__0
                || NativeContext.IsLocal(__0) || !plugin.native.CanUse(__0)
                || !__0.PlayerVisionTarget || !__0.PlayerVisionTarget.VisionTransform || FieldValue<bool>(__instance, "detectionOnly")) return;
            try
            {
                // Respects the collider's own ignore list before doing anything.
                List<PlayerAvatar> ignored = FieldValue<List<PlayerAvatar>>(__instance, "ignorePlayers");
                if (ignored != null && ignored.Contains(__0)) return;
                MethodInfo canHit = RequiredMethod(typeof(HurtCollider), "CanHit");
                Vector3 head = __0.PlayerVisionTarget.VisionTransform.position;
                // Calls the private CanHit through reflection with the collider's cooldown and
                // raycast settings. The fifth argument is that enum type's zero value.
                if (!(bool)canHit.Invoke(__instance, new object[] { __0.gameObject, FieldValue<float>(__instance, "playerDamageCooldown"),
                        FieldValue<bool>(__instance, "playerRayCast"), head, Enum.ToObject(canHit.GetParameters()[4].ParameterType, 0) })) return;
                Collider collider = FieldValue<Collider>(__instance, "Collider");
                if (!collider) return;
                // Aims from the collider's centre to the target's head, clamped within hitSpread
                // of the collider's forward direction.
                Vector3 direction = SemiFunc.ClampDirection((head - collider.bounds.center).normalized,
                    __instance.transform.forward, FieldValue<float>(__instance, "hitSpread"));
                PlayerTumble tumble = FieldValue<PlayerTumble>(__0, "tumble");
                bool tumbling = tumble && FieldValue<bool>(tumble, "isTumbling");
                // If the hurt collider has any tumble or stun time, a tumble is requested, and the
                // tumble force setting is used instead of the hit force.
                if (tumble && (FieldValue<float>(__instance, "playerTumbleTime") > 0f || FieldValue<float>(__instance, "playerStunTime") > 0f)) { tumble.TumbleRequest(true, false); tumbling = true; }
                float speed = FieldValue<float>(__instance, tumbling ? "playerTumbleForce" : "playerHitForce");
                if (speed <= 0f) return;
                // HitForceGet is invoked through reflection, so it runs the patched method
                // including the threefold postfix. The net force is therefore about 3 × 0.6666667
                // ≈ 2 times the base value.
                Vector3 force = (Vector3)RequiredMethod(typeof(HurtCollider), "HitForceGet").Invoke(__instance, new object[] { direction, speed }) * 0.6666667f;
                if (tumbling) tumble.TumbleForce(force); else __0.ForceImpulse(force);
            }
            catch (Exception ex)
            {
                // Any failure here disables the blower feature through FailJetBlower instead of
                // being ignored.
                plugin.FailJetBlower(ex);
            }
        }

        /// <summary>
        /// True only with no King error, the plugin enabled, the host ready, the mod toggle on, a
        /// GameManager present, master or singleplayer, and the session matching the current room.
        /// </summary>
        private bool KingAuthority { get { return kingError == null && base.enabled && hostReady && modEnabled.Value && native != null && (bool)GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && session != null; } }

        private void InitializeKing()
        {
            try
            {
                // King depends on the upgrade, damage and health hooks, and on all five PunManager
                // upgrade methods with a (string, int) signature.
                if (!agentUpgradesReady || drawbackDamageFailed || healthReady == null || upgradeRecipientSpawned == null)
                    throw new MissingMemberException("King requires native upgrade/damage/health APIs.");
                foreach (string name in new[] { "UpgradePlayerGrabStrength", "UpgradePlayerEnergy", "UpgradePlayerCrouchRest", "UpgradePlayerGrabRange", "UpgradePlayerExtraJump" })
                    if (AccessTools.Method(typeof(PunManager), name, new[] { typeof(string), typeof(int) }) == null) throw new MissingMethodException("PunManager." + name);
                kingPatches = new Harmony("Guest-Role.King");
                // Priority.First makes the King prefix run before other RestartScene prefixes.
                kingPatches.Patch(AccessTools.Method(typeof(RunManager), "RestartScene"),
                    prefix: new HarmonyMethod(typeof(Plugin), "KingScenePrefix") { priority = Priority.First });
            }
            catch (Exception e) { FailKing(e); }
        }

        private void SelectKing(string id)
        {
            // Selecting the same id again changes nothing. A new id first stops the old upgrades
            // and clears notices.
            if (kingSelected == id) return;
            StopKingUpgrades(false);
            kingCommand.ClearNotices();
            kingSelected = id;
            kingRoom = session;
        }
        private void FailKing(Exception e) { kingError = e.GetBaseException().Message; StopKingUpgrades(false); Logger.LogError("King stopped; temporary changes restored: " + e); }
        /// <summary>
        /// Marks King as leaving before stopping upgrades ahead of the scene restart.
        /// </summary>
        private static void KingScenePrefix() { Plugin plugin = Current; if (!plugin) return; plugin.kingLeaving = true; plugin.StopKingUpgrades(true); }
        /// <summary>
        /// An entry is current only for the live StatsManager and the exact dictionary object
        /// KingValues returns for its kind.
        /// </summary>
        private bool KingEntryCurrent(KingUpgrade e) { return e.Stats && e.Stats == StatsManager.instance && e.Values == KingValues(e.Stats, e.Kind); }

    }
}
