/*
 * Lets one selected player lure enemies through a paired walkie-talkie. While influencerVoice
 * reports active, enemies that become visible are taken off their own AI and walked to a
 * destination computed from the remote walkie. TickInfluencerSafely runs each frame: it resets
 * state on session or level change, checks authority, issues a dedicated walkie box, finds the
 * owner's connected walkie, and every 0.15 s scans spawned enemies to build and drive a target
 * record for each. Harmony patches on enemy update, chase, state and navigation methods call
 * InfluencerControls, so native AI is skipped and the lure is reapplied between scans. A Hurt
 * finalizer counts damaging hits, and two hits release the enemy and make it immune for 45 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void TickInfluencerSafely()
        {
            try
            {
                // A new session object drops the role selection and damage records from the
                // previous room; influencerRoom remembers the last session seen.
                if (!ReferenceEquals(influencerRoom, session)) { SelectInfluencer(null); ClearInfluencerDamage(); influencerRoom = session; }
                // A new LevelGenerator instance means a new level, so every per-level record is
                // reset once here before influencerStage is updated.
                if (!ReferenceEquals(influencerStage, LevelGenerator.Instance))
                {
                    ClearInfluencerConnection();
                    ResetInfluencerStamina();
                    CleanupInfluencerEquipment();
                    influencerTraceKeys.Clear();
                    ClearInfluencerDamage();
                    influencerStage = LevelGenerator.Instance;
                }
                // Only the authority instance with a selected player drives enemies; otherwise the
                // connection and equipment are torn down on every tick.
                if (!InfluencerAuthority || influencerSelected is null) { ClearInfluencerConnection(); CleanupInfluencerEquipment(); return; }
                influencerOwner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == influencerSelected);
                // A missing avatar alone keeps the role; it is cleared only once
                // RoleOwnerDisconnected confirms the player left.
                if (!influencerOwner && RoleOwnerDisconnected(influencerSelected)) { SelectInfluencer(null); return; }
                // Paused time, an unready map, an unusable owner or a director outside Main
                // releases all enemies and resets stamina but keeps the issued equipment.
                if (!mapReady || Time.timeScale <= 0f || !influencerOwner || !native.CanUse(influencerOwner) || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main)
                {
                    ClearInfluencerConnection();
                    ResetInfluencerStamina();
                    return;
                }
                TickInfluencerStaminaVoice();
                SupplyInfluencerEquipment();
                TickInfluencerPitReturns();
                ItemWalkieTalkie remote = null;
                // The remote is the first issued walkie that is enabled, has the owner as
                // inThisWalkie and is paired to another walkie.
                foreach (KataItem item in influencerWalkies)
                {
                    var walkie = item?.Object ? item.Object.GetComponent<ItemWalkieTalkie>() : null;
                    if (!walkie || FieldValue<bool>(walkie, "disabled") || !ReferenceEquals(FieldValue<PlayerAvatar>(walkie, "inThisWalkie"), influencerOwner) || !FieldValue<ItemWalkieTalkie>(walkie, "otherWalkie")) continue;
                    remote = walkie;
                    break;
                }
                // Switching to a different remote, or to none, releases everything captured
                // through the old one and empties the seen set.
                if (!ReferenceEquals(remote, influencerRemote)) { ClearInfluencerConnection(); influencerRemote = remote; }
                if (!remote || !SemiFunc.RunIsLevel()) { ClearInfluencerConnection(); return; }
                UpdateInfluencerVoice();
                // Evaluated once per tick so the release loop below and the scan use the same
                // answer.
                var active = influencerVoice.Active(Time.timeAsDouble);
                // Silence releases every held enemy right away, without waiting for the next scan.
                if (!active)
                    foreach (var enemy in influencerTargets.Keys.ToArray()) ReleaseInfluencer(enemy);
                // Scans are throttled: a tick at 10.00 s schedules the next scan for 10.15 s.
                // Between scans, held enemies are still driven by the patch hooks.
                if (Time.timeAsDouble < influencerScanAt) return;
                influencerScanAt = Time.timeAsDouble + 0.15;
                if (!EnemyDirector.instance) return;
                foreach (var parent in EnemyDirector.instance.enemiesSpawned.ToArray())
                {
                    var enemy = parent ? parent.GetComponentInChildren<Enemy>() : null;
                    // Dead, inactive, spawning or despawning enemies are released and dropped from
                    // the seen and immunity maps so no entry lingers.
                    if (!InfluencerEnemyAlive(enemy))
                    {
                        if (enemy)
                        {
                            ReleaseInfluencer(enemy);
                            influencerSeen.Remove(enemy);
                            influencerDamageImmunity.Remove(enemy);
                        }
                        continue;
                    }
                    if (InfluencerDamageImmune(enemy))
                    {
                        ReleaseInfluencer(enemy);
                        continue;
                    }
                    // Visibility is tested only for enemies not yet seen. Once seen, an enemy
                    // stays eligible out of sight until ClearInfluencerConnection empties
                    // influencerSeen.
                    if (!influencerSeen.Contains(enemy) && !InfluencerVisible(enemy, remote, influencerOwner)) continue;
                    // While the voice is silent, visible enemies are only remembered, so they can
                    // be lured later without a new visibility test.
                    if (!active)
                    {
                        influencerSeen.Add(enemy);
                        continue;
                    }
                    // An enemy with no reachable destination is released; the trace logs the
                    // reason once.
                    if (!TryInfluencerDestination(enemy, remote, out var destination))
                    {
                        TraceInfluencerTarget(enemy, "no reachable destination", remote);
                        ReleaseInfluencer(enemy);
                        continue;
                    }
                    if (!influencerTargets.TryGetValue(enemy, out var target))
                    {
                        target = CreateInfluencerTarget(enemy);
                        // An unsupported enemy is not added to influencerSeen, so it is rechecked
                        // each scan; the trace key stops repeated log lines.
                        if (target == null) { TraceInfluencerTarget(enemy, "no supported AI binding", remote); continue; }
                        influencerTargets.Add(enemy, target);
                        influencerSeen.Add(enemy);
                        TraceInfluencerTarget(enemy, "acquired", remote);
                    }
                    // The destination is refreshed on every scan. A stunned enemy keeps its record
                    // but is not driven until the stun ends.
                    target.Destination = destination;
                    if (!enemy.IsStunned()) DriveInfluencerTarget(enemy, target);
                }
                // This sweep catches held enemies that are no longer in enemiesSpawned but have
                // died or despawned.
                foreach (var enemy in influencerTargets.Keys.Where(e => !InfluencerEnemyAlive(e)).ToArray())
                    ReleaseInfluencer(enemy);
            }
            catch (Exception e)
            { influencerError = e.GetBaseException().Message; Logger.LogError("Influencer stopped: " + e); ClearInfluencerConnection(); CleanupInfluencerEquipment(); }
        }
        /// <summary>
        /// Logs each enemy and result pair at most once, keyed by instance id plus result text. The
        /// log is capped at 128 keys, and the keys are cleared on each new level.
        /// </summary>
        private void TraceInfluencerTarget(Enemy enemy, string result, ItemWalkieTalkie remote)
        {
            if (!enemy || influencerTraceKeys.Count >= 128) return;
            var key = enemy.GetInstanceID() + ":" + result;
            if (!influencerTraceKeys.Add(key)) return;
            var parent = enemy.GetComponentInParent<EnemyParent>();
            Logger.LogInfo("Influencer target: " + (parent ? parent.name : enemy.name) + " [" + enemy.GetInstanceID() + "] " + result + "; walkie=" + (remote ? remote.GetInstanceID().ToString() : "none"));
        }
        /// <summary>
        /// An enemy counts as alive only if it is active, is not in Spawn or Despawn, its parent's
        /// spawned flag is set, and its health check passes when HasHealth is true.
        /// </summary>
        private bool InfluencerEnemyAlive(Enemy enemy)
        {
            if (!enemy || !enemy.gameObject.activeInHierarchy || enemy.CurrentState == EnemyState.Despawn ||
                enemy.CurrentState == EnemyState.Spawn)
                return false;
            var parent = enemy.GetComponentInParent<EnemyParent>();
            return parent && (bool)agentEnemySpawned.GetValue(parent) &&
                (!FieldValue<bool>(enemy, "HasHealth") || ZombieEnemyAlive(FieldValue<EnemyHealth>(enemy, "Health")));
        }
        /// <summary>
        /// Setting influencerScanAt to 0 makes the next active tick scan at once.
        /// </summary>
        private void ClearInfluencerConnection()
        {
            influencerRemote = null; influencerSeen.Clear(); influencerScanAt = 0;
            influencerVoice.Clear();
            foreach (var enemy in influencerTargets.Keys.ToArray()) ReleaseInfluencer(enemy);
        }
        /// <summary>
        /// Needs a NavMeshAgent and either a registered controller type or an EnemyStateInvestigate
        /// component. It saves the agent's speed, acceleration and stopping distance so
        /// ReleaseInfluencer can restore them.
        /// </summary>
        private InfluencerTarget CreateInfluencerTarget(Enemy enemy)
        {
            var nav = FieldValue<EnemyNavMeshAgent>(enemy, "NavMeshAgent");
            var agent = nav ? FieldValue<NavMeshAgent>(nav, "Agent") : null;
            if (!agent) return null;
            Component controller = null;
            InfluencerController adapter = null;
            foreach (var component in enemy.GetComponents<Component>())
                if (component && influencerControllers.TryGetValue(component.GetType(), out adapter)) { controller = component; break; }
            // Enemies that only have EnemyStateInvestigate get a target with a null Adapter; only
            // their agent and CurrentState are driven.
            if (!controller && !enemy.GetComponent<EnemyStateInvestigate>()) return null;
            return new InfluencerTarget
            {
                Controller = controller, Adapter = controller ? adapter : null,
                Nav = nav, Agent = agent, Speed = agent.speed,
                Acceleration = agent.acceleration, StoppingDistance = agent.stoppingDistance
            };
        }
        /// <summary>
        /// The patches run between scans, so this repeats the tick's gates and adds target
        /// membership, liveness and immunity for the given enemy.
        /// </summary>
        private bool InfluencerLureActive(Enemy enemy) =>
            InfluencerAuthority && mapReady && Time.timeScale > 0f &&
            influencerRemote && influencerOwner && native.CanUse(influencerOwner) && influencerVoice.Active(Time.timeAsDouble) &&
            !FieldValue<bool>(influencerRemote, "disabled") && ReferenceEquals(FieldValue<PlayerAvatar>(influencerRemote, "inThisWalkie"), influencerOwner) &&
            enemy && influencerTargets.ContainsKey(enemy) && InfluencerEnemyAlive(enemy) &&
            !InfluencerDamageImmune(enemy);
        /// <summary>
        /// A stunned enemy keeps its native AI even while it is captured.
        /// </summary>
        private bool InfluencerControls(Enemy enemy) => InfluencerLureActive(enemy) && !enemy.IsStunned();
        /// <summary>
        /// Reapplies the lure each time the patched update runs. An exception releases only this
        /// enemy instead of stopping the whole feature.
        /// </summary>
        private static void InfluencerUpdateBefore(Component __instance)
        {
            var plugin = Current; var enemy = __instance.GetComponent<Enemy>();
            if (!plugin || !plugin.InfluencerControls(enemy) || !plugin.influencerTargets.TryGetValue(enemy, out var target)) return;
            try { plugin.DriveInfluencerTarget(enemy, target); }
            catch (Exception e) { plugin.Logger.LogWarning("Influencer state released: " + e.GetBaseException().Message); plugin.ReleaseInfluencer(enemy); }
        }
        /// <summary>
        /// Returning false skips the original controller method. It runs normally with no plugin,
        /// during a transition the plugin started itself, or for enemies that are not held.
        /// </summary>
        private static bool InfluencerControllerBefore(Component __instance)
        {
            var plugin = Current;
            return !plugin || plugin.influencerTransition || !__instance || !plugin.InfluencerControls(__instance.GetComponent<Enemy>());
        }
        private static bool InfluencerChaseBefore(Enemy __instance) =>
            !Current || !Current.InfluencerControls(__instance);
        /// <summary>
        /// Terminal states, judged by InfluencerRules.Terminal on the state's string form, always
        /// pass through, even for held enemies.
        /// </summary>
        private static bool InfluencerStateBefore(Component __instance, object __0)
        {
            var plugin = Current;
            return !plugin || plugin.influencerTransition || InfluencerRules.Terminal(__0?.ToString()) ||
                !plugin.InfluencerControls(__instance.GetComponent<Enemy>());
        }
        /// <summary>
        /// Runs after the native navigation update so that update cannot leave its own destination
        /// on a held enemy.
        /// </summary>
        private static void InfluencerNavAfter(EnemyNavMeshAgent __instance)
        {
            var plugin = Current; var enemy = __instance.GetComponent<Enemy>();
            if (!plugin || !plugin.InfluencerControls(enemy) || !plugin.influencerTargets.TryGetValue(enemy, out var target)) return;
            try { plugin.DriveInfluencerTarget(enemy, target); }
            catch (Exception e) { plugin.Logger.LogWarning("Influencer navigation released: " + e.GetBaseException().Message); plugin.ReleaseInfluencer(enemy); }
        }
        /// <summary>
        /// Returns early when there is no controller or the state already matches. Otherwise it
        /// calls the adapter's Transition, and if the state is still different it falls back to the
        /// state RPC.
        /// </summary>
        private void InfluencerSetState(InfluencerTarget target, object state)
        {
            if (!target.Controller || Equals(target.Adapter.State.GetValue(target.Controller), state)) return;
            // Lets the prefix patches pass the plugin's own transition calls; finally clears the
            // flag even if a call throws.
            influencerTransition = true;
            try
            {
                target.Adapter.Transition.Invoke(target.Controller, new object[] { state });
                if (!Equals(target.Adapter.State.GetValue(target.Controller), state))
                {
                    var rpc = target.Adapter.Rpc;
                    // When the RPC takes an int, the enum state is sent as its numeric value; an
                    // enum member whose value is 3 is sent as 3.
                    var arg = rpc.GetParameters()[0].ParameterType == typeof(int) ? Convert.ToInt32(state) : state;
                    // In multiplayer the RPC goes to all clients. In singleplayer it is invoked
                    // directly with a default PhotonMessageInfo as the second argument.
                    if (SemiFunc.IsMultiplayer()) target.Controller.GetComponent<PhotonView>().RPC(rpc.Name, RpcTarget.All, arg);
                    else rpc.Invoke(target.Controller, new object[] { arg, default(PhotonMessageInfo) });
                    // A bool stateImpulse field, when the controller type has one, is set so the
                    // new state is marked as just entered.
                    var impulse = AccessTools.Field(target.Adapter.Type, "stateImpulse");
                    if (impulse?.FieldType == typeof(bool)) impulse.SetValue(target.Controller, true);
                }
            }
            finally { influencerTransition = false; }
        }
        private void DriveInfluencerTarget(Enemy enemy, InfluencerTarget target)
        {
            var agent = target.Agent;
            if (!agent) return;
            // DisableTimer is zeroed and the agent re-enabled on every drive; an agent off the
            // NavMesh returns before any state changes.
            RequiredField(typeof(EnemyNavMeshAgent), "DisableTimer").SetValue(target.Nav, 0f);
            if (!agent.enabled) agent.enabled = true;
            if (!agent.isOnNavMesh) return;
            var distance = Vector3.Distance(agent.transform.position, target.Destination);
            // The arrival radius is at least 1, with 0.5 of hysteresis. With an agent radius of
            // 0.8 the radius is 1.3: the enemy arrives under 1.3 and stays arrived until 1.8.
            var radius = Mathf.Max(1f, agent.radius + 0.5f);
            target.Arrived = distance < radius + (target.Arrived ? 0.5f : 0f);
            if (target.Adapter != null)
            {
                var walk = target.Arrived ? target.Adapter.Idle : target.Adapter.Walk;
                // An Elsa whose current state name ends in "Big" is held in GoToPlayerBig instead
                // of the walk or idle state.
                if (target.Adapter.Type == typeof(EnemyElsa) && target.Adapter.State.GetValue(target.Controller).ToString().EndsWith("Big", StringComparison.Ordinal))
                    walk = Enum.Parse(target.Adapter.State.FieldType, "GoToPlayerBig");
                InfluencerSetState(target, walk);
            }
            // Forced to Investigate on each drive; ReleaseInfluencer turns Investigate back into
            // Roaming.
            enemy.CurrentState = EnemyState.Investigate;
            RequiredField(typeof(EnemyNavMeshAgent), "StopTimer").SetValue(target.Nav, 0f);
            agent.stoppingDistance = 0.1f;
            // Speed and acceleration never fall below 0.8 and 4 while lured, whatever the nav
            // defaults are.
            agent.speed = Mathf.Max(0.8f, FieldValue<float>(target.Nav, "DefaultSpeed"));
            agent.acceleration = Mathf.Max(4f, FieldValue<float>(target.Nav, "DefaultAcceleration"));
            agent.isStopped = target.Arrived;
            if (target.Arrived) { agent.velocity = Vector3.zero; return; }
            // A new path is requested only when the target moved more than 0.1 units (0.01
            // squared) or the agent has no path, so paths are not rebuilt every frame.
            if ((agent.destination - target.Destination).sqrMagnitude > 0.01f || !agent.hasPath)
                agent.SetDestination(target.Destination);
        }
        /// <summary>
        /// The record is removed first, so repeat calls do nothing; the saved agent values are then
        /// restored.
        /// </summary>
        private void ReleaseInfluencer(Enemy enemy)
        {
            if (!influencerTargets.TryGetValue(enemy, out var target)) return;
            influencerTargets.Remove(enemy);
            // A destroyed enemy only loses its record; there is nothing to restore.
            if (!enemy) return;
            var agent = target.Agent;
            if (agent)
            {
                agent.speed = target.Speed; agent.acceleration = target.Acceleration;
                agent.stoppingDistance = target.StoppingDistance;
                if (agent.enabled && agent.isOnNavMesh) { agent.isStopped = false; agent.ResetPath(); }
            }
            // Dead or stunned enemies get the agent restore but no state change.
            if (!InfluencerEnemyAlive(enemy) || enemy.IsStunned()) return;
            if (target.Adapter != null)
            {
                var idle = target.Adapter.Idle;
                if (target.Adapter.Type == typeof(EnemyElsa) && target.Adapter.State.GetValue(target.Controller).ToString().EndsWith("Big", StringComparison.Ordinal))
                    idle = Enum.Parse(target.Adapter.State.FieldType, "GoToPlayerBig");
                InfluencerSetState(target, idle);
            }
            // Only Investigate is changed back; any state the native AI has set since is kept.
            if (enemy.CurrentState == EnemyState.Investigate) enemy.CurrentState = EnemyState.Roaming;
        }
        private void InitializeInfluencerDamage()
        {
            // Both fields read by the damage hooks are looked up before Hurt is patched.
            RequiredField(typeof(EnemyHealth), "healthCurrent"); RequiredField(typeof(EnemyHealth), "enemy");
            // A finalizer is used so the hit bookkeeping runs even when Hurt throws.
            influencerPatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt", new[] { typeof(int), typeof(Vector3) }),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerDamageBefore)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(InfluencerDamageAfter)));
        }
        private void ClearInfluencerDamage()
        {
            influencerDamageImmunity.Clear();
            influencerDamageWindows.Clear();
        }
        /// <summary>
        /// Immunity expires lazily: an entry past its time is removed on the first check after it
        /// ends.
        /// </summary>
        private bool InfluencerDamageImmune(Enemy enemy)
        {
            if (!influencerDamageImmunity.TryGetValue(enemy, out var until)) return false;
            if (Time.timeAsDouble < until) return true;
            influencerDamageImmunity.Remove(enemy);
            return false;
        }
        /// <summary>
        /// Records health before Hurt only for enemies being lured now. A null __state makes the
        /// finalizer do nothing.
        /// </summary>
        private static void InfluencerDamageBefore(EnemyHealth __instance, out InfluencerDamageFrame __state)
        {
            __state = null;
            var plugin = Current;
            if (!plugin || !plugin.InfluencerAuthority || !__instance) return;
            var enemy = FieldValue<Enemy>(__instance, "enemy");
            if (!enemy || !plugin.InfluencerLureActive(enemy) || !plugin.influencerTargets.TryGetValue(enemy, out var target))
                return;
            __state = new InfluencerDamageFrame
            {
                Plugin = plugin, Enemy = enemy, Target = target,
                Health = plugin.influencerDamageWindows.Begin(__instance, FieldValue<int>(__instance, "healthCurrent"))
            };
        }
        /// <summary>
        /// Always returns the original __exception, so this hook never hides or adds an exception
        /// from Hurt.
        /// </summary>
        private static Exception InfluencerDamageAfter(EnemyHealth __instance, InfluencerDamageFrame __state, Exception __exception)
        {
            if (__state == null) return __exception;
            var plugin = __state.Plugin;
            try
            {
                // Stops unless the health window reports a positive result and the enemy is still
                // held by the same target record, so hits from an earlier capture do not count.
                if (plugin.influencerDamageWindows.End(__state.Health, __instance ? FieldValue<int>(__instance, "healthCurrent") : 0) <= 0
                    || !plugin.InfluencerAuthority || !__state.Enemy ||
                    !plugin.influencerTargets.TryGetValue(__state.Enemy, out var current) || !ReferenceEquals(current, __state.Target))
                    return __exception;
                // Hits are counted per capture, so only the second damaging hit within one capture
                // triggers the release.
                if (++current.DamageHits < 2) return __exception;
                // A release at 100 s makes the enemy immune until 145 s; scans release and skip it
                // until then.
                plugin.influencerDamageImmunity[__state.Enemy] = Time.timeAsDouble + 45;
                plugin.ReleaseInfluencer(__state.Enemy);
            }
            catch (Exception e) { plugin.Logger.LogWarning("Influencer damage release: " + e); }
            return __exception;
        }
        /// <summary>
        /// Maps a component's GameObject to the issued teleport emitter, the box, or one of the
        /// walkies; otherwise it returns null.
        /// </summary>
        private KataItem InfluencerItem(Component component)
        {
            if (!component) return null;
            if (ReferenceEquals(influencerTeleportEmitter?.Object, component.gameObject)) return influencerTeleportEmitter;
            if (ReferenceEquals(influencerBox?.Object, component.gameObject)) return influencerBox;
            return influencerWalkies.FirstOrDefault(i => i != null && ReferenceEquals(i.Object, component.gameObject));
        }
        private void InitializeInfluencerEquipment()
        {
            InitializeInfluencerPitReturn();
            influencerPatches.Patch(RequiredMethod(typeof(ItemWalkieBox), "OutOfStore"),
                new HarmonyMethod(typeof(Plugin), nameof(InfluencerBoxBefore)),
                new HarmonyMethod(typeof(Plugin), nameof(InfluencerBoxAfter)));
            influencerPatches.Patch(RequiredMethod(typeof(StatsManager), "ItemFetchName"), new HarmonyMethod(typeof(Plugin), nameof(InfluencerFetchName)));
            influencerPatches.Patch(RequiredMethod(typeof(StatsManager), "ItemRemove"), new HarmonyMethod(typeof(Plugin), nameof(InfluencerRemoveName)));
            influencerPatches.Patch(RequiredMethod(typeof(ItemWalkieTalkie), "UpdateInThisWalkiePlayer"), postfix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerConnectionAfter)));
        }
        /// <summary>
        /// When the remote walkie reports no player inside it, the master or singleplayer instance
        /// drops the connection and releases held enemies.
        /// </summary>
        private static void InfluencerConnectionAfter(ItemWalkieTalkie __instance, PlayerAvatar __0)
        {
            var plugin = Current;
            if (!plugin || __0 || !ReferenceEquals(__instance, plugin.influencerRemote) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            plugin.ClearInfluencerConnection();
        }
        /// <summary>
        /// Spawns one box per level, opens it once 0.6 s have passed, then presents the walkies one
        /// per call with 0.2 s between them.
        /// </summary>
        private void SupplyInfluencerEquipment()
        {
            if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            if (!influencerEquipmentIssued)
            {
                if (!influencerBoxPrefab)
                    influencerBoxPrefab = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i &&
                        i.prefab.IsValid() && i.prefab.Prefab.GetComponent<ItemWalkieBox>());
                // A missing box prefab throws, and the tick's catch stops the feature.
                if (!influencerBoxPrefab) throw new MissingComponentException("Native Semibot Walkies box not found.");
                influencerFloorDelivery = InfluencerNeedsFloorDelivery();
                // Marked issued before the spawn attempt, so a failed spawn is not retried.
                influencerEquipmentIssued = true;
                influencerSpawningBox = true;
                GameObject box;
                try
                {
                    // The box goes to delivery point 0 or one unit up and GunKataForwardTravel
                    // ahead of the owner.
                    box = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(influencerBoxPrefab.prefab,
                        influencerFloorDelivery ? InfluencerDeliveryPosition(0) :
                            influencerOwner.transform.position + Vector3.up + influencerOwner.transform.forward * GunKataForwardTravel, Quaternion.identity);
                }
                finally { influencerSpawningBox = false; }
                if (!box)
                {
                    // A null spawn result is tolerated only when a box item already exists and is
                    // opening; otherwise it throws.
                    if (influencerBox == null || !influencerBoxOpening) throw new InvalidOperationException("Semibot Walkies spawn failed; automatic retries disabled.");
                }
                if (influencerBox == null) influencerBox = MakeInfluencerItem(box);
                influencerEquipmentAt = Time.timeAsDouble + 0.6;
            }
            if (Time.timeAsDouble < influencerEquipmentAt) return;
            if (!influencerBoxOpening)
            {
                var packaged = influencerBox?.Object ? influencerBox.Object.GetComponent<ItemWalkieBox>() : null;
                if (!packaged) throw new InvalidOperationException("Dedicated Walkies box disappeared before pair creation; automatic retries disabled.");
                // Called again on each pass while influencerBoxOpening stays false.
                RequiredMethod(typeof(ItemWalkieBox), "OutOfStore").Invoke(packaged, null);
            }
            // Until a walkie has been presented, floor delivery is re-evaluated; because of the |=
            // it never goes back to inventory once chosen.
            if (!influencerWalkies.Any(w => w?.Presented == true)) influencerFloorDelivery |= InfluencerNeedsFloorDelivery();
            // At most one walkie is handled per call: the break follows the first one presented.
            for (var i = 0; i < influencerWalkies.Length; i++)
            {
                var walkie = influencerWalkies[i];
                if (walkie == null || !walkie.Object || walkie.Name == null || walkie.Presented || Time.timeAsDouble < walkie.ReadyAt) continue;
                // Only walkies that are not equipped and not grabbed are moved; the rest are still
                // marked presented and left where they are.
                if (walkie.Equip && !walkie.Equip.IsEquipped() && walkie.Phys &&
                    !walkie.Phys.playerGrabbing.Any(g => g && g.grabbed))
                {
                    if (influencerFloorDelivery) PlaceInfluencerWalkie(walkie, i);
                    else
                    {
                        var slot = ReserveInfluencerDeliverySlot();
                        if (slot >= 0)
                        {
                            walkie.Equip.RequestEquip(slot, influencerOwner.photonView.ViewID);
                            // The logged slot number is 1-based: reserved slot 0 is logged as 1.
                            Logger.LogInfo("Influencer inventory delivery: item=" + walkie.Name + "; slot=" + (slot + 1));
                        }
                        else PlaceInfluencerWalkie(walkie, i);
                    }
                }
                walkie.Presented = true;
                influencerEquipmentAt = Time.timeAsDouble + 0.2;
                break;
            }
        }
        /// <summary>
        /// Returns the first of three slots that is free and not already reserved, so two walkies
        /// cannot claim one slot before equipping completes. If slot 0 is occupied, slot 1 is
        /// tried; -1 means none are free.
        /// </summary>
        private int ReserveInfluencerDeliverySlot()
        {
            for (var i = 0; i < 3; i++)
            {
                if (influencerDeliverySlots.Contains(i) || !MedicEquipmentSlotFree(influencerOwner, i)) continue;
                influencerDeliverySlots.Add(i);
                return i;
            }
            return -1;
        }
        /// <summary>
        /// Floor delivery is needed when the owner is grabbing something or any of the three
        /// equipment slots is taken.
        /// </summary>
        private bool InfluencerNeedsFloorDelivery()
        {
            if (influencerOwner.physGrabber && influencerOwner.physGrabber.grabbed) return true;
            for (var i = 0; i < 3; i++)
                if (!MedicEquipmentSlotFree(influencerOwner, i)) return true;
            return false;
        }
    }
}
