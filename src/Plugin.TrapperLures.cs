/*
 * Turns mines armed by the player whose id is in trapperSelected into lures, and keeps such mines
 * from being set off while a protected player carries them. On the host, TickTrapperLures collects
 * the usable lure mines every 0.1 s and sends each enemy that can investigate toward the nearest
 * one, recording a target per enemy in trapperLureTargets. TrapperHasLiveLure checks a stored
 * target again each time it is asked, dropping it when any rule fails, and the vision and chase
 * prefixes skip the game's own handling while it holds. Harmony transpilers shrink the
 * investigation arrival distance of the listed enemy types, and swap the armed mine's
 * triggeredByForces check for a carry test driven by trapperMineCarries. The Initialize methods
 * throw when an expected game member or instruction pattern is not found.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using REPOLib.Modules;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stores the mine as a lure only when the acting player's id equals trapperSelected. A
        /// null player, an empty id or any other player removes an existing entry, so another
        /// player handling the mine revokes it.
        /// </summary>
        private void RegisterTrapperLure(ItemMine mine, PlayerAvatar player)
        {
            // Unity's bool conversion is false for destroyed objects, so a destroyed mine is never
            // stored.
            if (!mine) return;
            string id = player ? native.Id(player) : null;
            if (!string.IsNullOrEmpty(id) && id == trapperSelected) trapperLures[mine] = id;
            else trapperLures.Remove(mine);
        }
        /// <summary>
        /// Setting trapperLureNext to zero lets the next TickTrapperLures pass run at once instead
        /// of waiting out its 0.1 s throttle.
        /// </summary>
        private void ResetTrapperLures()
        {
            trapperLures.Clear();
            trapperLureTargets.Clear();
            trapperLureWalkers.Clear();
            trapperLureFallbackNext.Clear();
            trapperLureNext = 0.0;
        }
        /// <summary>
        /// Succeeds only for an enabled, active, armed mine that is not dead, grabbed or equipped.
        /// Its world position is then returned, but only if Finite accepts it; on every failure the
        /// point stays default.
        /// </summary>
        private bool TrapperLurePosition(ItemMine mine, out Vector3 point)
        {
            point = default(Vector3);
            // The state is read through the trapperMineState reflection field, and any state other
            // than Armed disqualifies the mine.
            if (!mine || !mine.isActiveAndEnabled || !mine.gameObject.activeInHierarchy || (ItemMine.States)trapperMineState.GetValue(mine) != ItemMine.States.Armed) return false;
            PhysGrabObject physics = mine.GetComponent<PhysGrabObject>();
            ItemEquippable equippable = mine.GetComponent<ItemEquippable>();
            // Both the grabbed flag and a non-empty playerGrabbing list count as held, so a mine
            // in either case is not a lure.
            if (!physics || FieldValue<bool>(physics, "dead") || physics.grabbed || (physics.playerGrabbing != null && physics.playerGrabbing.Count > 0) || (equippable && equippable.IsEquipped())) return false;
            point = mine.transform.position;
            return Finite(point);
        }
        private void TickTrapperLures()
        {
            // Clearing targets when authority is lost keeps old targets from being reused once
            // authority returns.
            if (!TrapperLureAuthority) { trapperLureTargets.Clear(); return; }
            if (!EnemyDirector.instance || Time.timeAsDouble < trapperLureNext) return;
            // Throttles the pass, so with a call at 10.03 s the next pass runs no earlier than
            // 10.13 s.
            trapperLureNext = Time.timeAsDouble + 0.1;
            // Keys are copied with ToArray because entries are removed while looping. Targets
            // whose lure fails the live checks are dropped here before new ones are chosen.
            foreach (Enemy key in trapperLureTargets.Keys.ToArray())
                if (!key || !TrapperHasLiveLure(key)) trapperLureTargets.Remove(key);
            foreach (Enemy key in trapperLureFallbackNext.Keys.ToArray()) if (!key) trapperLureFallbackNext.Remove(key);
            foreach (Enemy key in trapperLureWalkers.Keys.ToArray()) if (!key) trapperLureWalkers.Remove(key);
            // points and owners are parallel lists: the same index gives a lure position and the
            // mine it came from.
            var points = new List<Vector3>(); var owners = new List<ItemMine>();
            foreach (ItemMine mine in trapperLures.Keys.ToArray())
            {
                if (!mine) { trapperLures.Remove(mine); continue; }
                if (TrapperLurePosition(mine, out Vector3 point)) { points.Add(point); owners.Add(mine); }
            }
            // With no usable lure, the remaining targets stay as pruned above and no enemy is
            // redirected.
            if (points.Count == 0) return;
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned.ToArray())
            {
                // agentEnemySpawned is read by reflection, and parents not marked as spawned are
                // skipped.
                if (!parent || !parent.gameObject.activeInHierarchy || !(bool)agentEnemySpawned.GetValue(parent)) continue;
                Enemy enemy = FieldValue<Enemy>(parent, "Enemy");
                if (!enemy || !enemy.gameObject.activeInHierarchy || !FieldValue<bool>(enemy, "HasStateInvestigate")) continue;
                EnemyStateInvestigate investigation = FieldValue<EnemyStateInvestigate>(enemy, "StateInvestigate");
                if (!investigation) continue;
                if (FieldValue<bool>(enemy, "HasHealth") && !ZombieEnemyAlive(FieldValue<EnemyHealth>(enemy, "Health"))) continue;
                if (!TrapperLureEnemyReady(enemy)) continue;
                TrapperLureWalker walker = TrapperWalker(enemy);
                // An enemy whose walker currently refuses redirection is left alone.
                if (walker != null && !walker.CanRedirect) continue;
                // When the investigation's OnlyEvent flag is set, an enemy without a walker only
                // gets the throttled fallback below.
                bool continueInvestigation = !FieldValue<bool>(investigation, "OnlyEvent");
                Vector3 origin = enemy.transform.position;
                // Picks the nearest lure by squared distance, but only among points
                // TrapperLureRules.Prefer accepts, so index can stay -1 when none qualifies.
                float best = float.PositiveInfinity; int index = -1;
                for (int m = 0; m < points.Count; m++)
                {
                    float distance = (points[m] - origin).sqrMagnitude;
                    if (TrapperLureRules.Prefer(distance, best)) { best = distance; index = m; }
                }
                if (index < 0) { trapperLureTargets.Remove(enemy); continue; }
                // Fallback path: about every 2 s per enemy it calls investigation.Set on the lure
                // point, without recording a target or changing state.
                if (walker == null && !continueInvestigation)
                {
                    if (!trapperLureFallbackNext.TryGetValue(enemy, out double fallbackAt) || Time.timeAsDouble >= fallbackAt)
                    {
                        trapperLureFallbackNext[enemy] = Time.timeAsDouble + 2.0;
                        investigation.Set(points[index], true);
                    }
                    continue;
                }
                // The target counts as changed when none is stored or the nearest mine is a
                // different one. Only then is the approach direction taken from the enemy's
                // current position.
                bool targetChanged = !trapperLureTargets.TryGetValue(enemy, out TrapperLureTarget target) || target.Mine != owners[index];
                if (targetChanged)
                {
                    target = new TrapperLureTarget { Mine = owners[index], Walker = walker, ApproachDirection = TrapperLureApproachDirection(origin, points[index]) };
                    trapperLureTargets[enemy] = target;
                }
                bool enemyNeedsRedirect = walker != null ? !walker.IsInvestigating : enemy.CurrentState != EnemyState.Investigate;
                // A redirect happens only when the target changed, the enemy has left
                // investigation, or the 2 s pulse interval has passed.
                if (!targetChanged && !enemyNeedsRedirect && Time.timeAsDouble < target.NextPulse) continue;
                target.NextPulse = Time.timeAsDouble + 2.0;
                // Order matters: the walker's state is switched first, then the investigate point
                // is set, then the walk point is written into the walker's destination field and
                // the navmesh agent. That leaves the walk point as the last value written.
                try
                {
                    Vector3 walkPoint = TrapperLureWalkPoint(enemy, target, points[index]);
                    if (walker != null) walker.Redirect(walkPoint);
                    else enemy.CurrentState = EnemyState.Investigate;
                    investigation.Set(points[index], true);
                    if (walker != null) walker.Destination.SetValue(walker.Body, walkPoint);
                    EnemyNavMeshAgent agent = FieldValue<EnemyNavMeshAgent>(enemy, "NavMeshAgent");
                    if (agent) agent.SetDestination(walkPoint);
                }
                catch { trapperLureTargets.Remove(enemy); throw; }
            }
        }
        /// <summary>
        /// Gives the horizontal unit direction from enemy to mine. For example, enemy (0,0,0) and
        /// mine (3,2,4) give (0.6,0,0.8). A mine straight above gives the zero vector.
        /// </summary>
        static Vector3 TrapperLureApproachDirection(Vector3 enemy, Vector3 mine)
        {
            Vector3 approach = mine - enemy; approach.y = 0f;
            return approach.normalized;
        }

        /// <summary>
        /// Aims one unit past the mine along the approach direction so the enemy walks over it, and
        /// falls back to the mine's position whenever a check fails.
        /// </summary>
        Vector3 TrapperLureWalkPoint(Enemy enemy, TrapperLureTarget target, Vector3 mine)
        {
            // A zero approach direction (mine straight above or below) has no meaningful
            // overshoot, so the mine's position is used.
            if (target.ApproachDirection.sqrMagnitude < 0.5f) return mine;
            EnemyNavMeshAgent enemyAgent = FieldValue<EnemyNavMeshAgent>(enemy, "NavMeshAgent");
            UnityEngine.AI.NavMeshAgent agent = enemyAgent ? FieldValue<UnityEngine.AI.NavMeshAgent>(enemyAgent, "Agent") : null;
            if (!agent || !agent.enabled || !agent.isOnNavMesh) return mine;
            int mask = agent.areaMask;
            // Snaps the mine onto the agent's navmesh areas within 0.5 units.
            if (!UnityEngine.AI.NavMesh.SamplePosition(mine, out UnityEngine.AI.NavMeshHit origin, 0.5f, mask)) return mine;
            // Looks for navmesh one unit beyond the snapped point, allowing 0.25 units of slack.
            if (!UnityEngine.AI.NavMesh.SamplePosition(origin.position + target.ApproachDirection, out UnityEngine.AI.NavMeshHit face, 0.25f, mask)) return mine;
            Vector3 step = face.position - origin.position;
            // The step must run at least 0.75 along the direction and change height by at most
            // 0.5. A step of (0.5,0,0.5) against direction (1,0,0) gives 0.5 and is rejected.
            if (Vector3.Dot(step, target.ApproachDirection) < 0.75f || Mathf.Abs(step.y) > 0.5f) return mine;
            // NavMesh.Raycast returns true when an edge blocks the straight path, so a blocked
            // overshoot falls back to the mine.
            if (UnityEngine.AI.NavMesh.Raycast(origin.position, face.position, out UnityEngine.AI.NavMeshHit blocked, mask)) return mine;
            return face.position;
        }
        /// <summary>
        /// Patches the StateInvestigate method of each listed type, or StateInvestigateSmall for
        /// EnemyElsa, and throws if one cannot be found.
        /// </summary>
        private void InitializeTrapperLureArrival()
        {
            foreach (string name in new[] { "EnemyAnimal", "EnemyBeamer", "EnemyBirthdayBoy", "EnemyBowtie", "EnemyElsa", "EnemyFloater", "EnemyRobe", "EnemyRunner", "EnemySlowMouth", "EnemySlowWalker", "EnemySnatcher", "EnemySpinny", "EnemyTick", "EnemyTricycle", "EnemyTumbler", "EnemyUpscream", "EnemyValuableThrower", "EnemyVirus" })
            {
                Type type = typeof(Enemy).Assembly.GetType(name);
                MethodInfo method = AccessTools.Method(type, name == "EnemyElsa" ? "StateInvestigateSmall" : "StateInvestigate");
                if (method == null) throw new MissingMethodException(name, "StateInvestigate");
                trapperPatches.Patch(method, transpiler: new HarmonyMethod(typeof(Plugin), nameof(TrapperLureArrivalTranspiler)));
            }
        }
        /// <summary>
        /// Replaces the constant the transpiler guards. The value is capped at 0.1 only for an
        /// enemy with a live lure whose walker body is this component and is investigating: a
        /// native 1.5 becomes 0.1, while 0.05 stays 0.05.
        /// </summary>
        private static float TrapperLureArrivalDistance(float nativeDistance, Component body)
        {
            Plugin plugin = Current;
            if (!plugin || !body) return nativeDistance;
            Enemy enemy = body.GetComponent<Enemy>();
            if (!plugin.TrapperHasLiveLure(enemy)) return nativeDistance;
            // The lookup cannot miss, because TrapperHasLiveLure returned true only after its
            // TryGetValue succeeded.
            var target = plugin.trapperLureTargets[enemy];
            return target.Walker != null && target.Walker.Body == body && target.Walker.IsInvestigating
                ? Math.Min(nativeDistance, 0.1f)
                : nativeDistance;
        }
        /// <summary>
        /// Marks instructions whose value is an arrival distance. For EnemySnatcher these are loads
        /// of its float investigateReachDistance field. For the other types they are a float
        /// constant between 1 and 2 loaded right after a Vector3.Distance call and followed by a
        /// conditional branch.
        /// </summary>
        static IEnumerable<CodeInstruction> TrapperLureArrivalTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            var guarded = new HashSet<int>();
            var distanceMethod = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance), new[] { typeof(Vector3), typeof(Vector3) });
            bool gameSnatcher = __originalMethod.DeclaringType.Name == "EnemySnatcher";
            for (int i = 0; i < code.Count; i++)
            {
                if (gameSnatcher)
                {
                    if (code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo field && field.DeclaringType == __originalMethod.DeclaringType && field.Name == "investigateReachDistance" && field.FieldType == typeof(float)) guarded.Add(i);
                    continue;
                }
                bool directDistance = i > 0
                    && i + 1 < code.Count
                    && code[i - 1].opcode == OpCodes.Call
                    && Equals(code[i - 1].operand, distanceMethod)
                    && code[i].opcode == OpCodes.Ldc_R4
                    && code[i].operand is float loaded
                    && loaded >= 1f && loaded <= 2f
                    && code[i + 1].opcode.FlowControl == FlowControl.Cond_Branch;
                if (directDistance) guarded.Add(i);
            }
            string typeName = __originalMethod.DeclaringType.Name;
            // EnemyBeamer, EnemyTricycle and EnemySnatcher must each have exactly two matches and
            // every other type exactly one. Any other count throws, so the patch is not applied.
            int expected = typeName == "EnemyBeamer" ||
                typeName == "EnemyTricycle" || gameSnatcher ? 2 : 1;
            if (guarded.Count != expected) throw new InvalidOperationException(typeName + " investigation arrival checks changed; refusing an ambiguous decoy patch.");
            var result = new List<CodeInstruction>();
            for (int i = 0; i < code.Count; i++)
            {
                result.Add(code[i]);
                if (!guarded.Contains(i)) continue;
                // After the marked value is on the stack, pushes the instance and calls
                // TrapperLureArrivalDistance(float, Component), whose result replaces that value.
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                var injected = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(TrapperLureArrivalDistance)));
                // Harmony closes an exception block after the instruction carrying the end marker,
                // so the marker moves to the injected call to keep the inserted pair inside the
                // same block.
                foreach (ExceptionBlock block in code[i].blocks.Where(b => b.blockType == ExceptionBlockType.EndExceptionBlock).ToArray()) { code[i].blocks.Remove(block); injected.blocks.Add(block); }
                result.Add(injected);
            }
            return result;
        }
        /// <summary>
        /// Lure control needs the host or singleplayer in the current native room, a running level
        /// in the Main state, no recorded trapperError and an unpaused time scale.
        /// </summary>
        private bool TrapperLureAuthority => enabled && hostReady && mapReady && modEnabled.Value && native != null && trapperError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && SemiFunc.RunIsLevel() && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && Time.timeScale > 0f;

        /// <summary>
        /// Adds prefixes to EnemyVision.VisionTrigger and Enemy.SetChaseTarget, throwing if either
        /// method is not found.
        /// </summary>
        private void InitializeTrapperLureChase()
        {
            foreach (string[] target in new[] {
                new[] { typeof(EnemyVision).FullName, "VisionTrigger", nameof(TrapperLureVisionPrefix) },
                new[] { typeof(Enemy).FullName, "SetChaseTarget", nameof(TrapperLureChasePrefix) }
            })
            {
                Type type = typeof(Enemy).Assembly.GetType(target[0]);
                MethodBase method = AccessTools.Method(type, target[1])
                    ?? throw new MissingMethodException(target[0], target[1]);
                trapperPatches.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), target[2]));
            }
        }

        /// <summary>
        /// Returning false skips the original, so vision triggers are ignored while the enemy has a
        /// live lure. Without a current plugin or instance the original runs.
        /// </summary>
        static bool TrapperLureVisionPrefix(EnemyVision __instance)
            => !Current || !__instance || !Current.TrapperHasLiveLure(__instance.GetComponent<Enemy>());

        /// <summary>
        /// Same rule for chase targets: an enemy with a live lure does not take a chase target.
        /// </summary>
        static bool TrapperLureChasePrefix(Enemy __instance)
            => !Current || !Current.TrapperHasLiveLure(__instance);

        /// <summary>
        /// Checks a stored target again on every call and removes it on any failure, so callers
        /// never keep acting on an outdated lure.
        /// </summary>
        private bool TrapperHasLiveLure(Enemy enemy)
        {
            if (!TrapperLureAuthority || !enemy || !trapperLureTargets.TryGetValue(enemy, out TrapperLureTarget target))
                return false;
            // The mine must still be registered and usable, the enemy ready, and the distance
            // accepted by the same Prefer rule used to choose the nearest lure.
            if (!trapperLures.ContainsKey(target.Mine) || !TrapperLureEnemyReady(enemy)
                || !TrapperLurePosition(target.Mine, out Vector3 point)
                || !TrapperLureRules.Prefer((point - enemy.transform.position).sqrMagnitude, float.PositiveInfinity)
                || (target.Walker != null && !target.Walker.CanRedirect)) {
                trapperLureTargets.Remove(enemy);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An enemy qualifies only if InfluencerControls is false, it is active at a finite
        /// position under a spawned parent, it is not stunned, spawning or despawning, and it is
        /// alive when it has health.
        /// </summary>
        private bool TrapperLureEnemyReady(Enemy enemy)
        {
            if (InfluencerControls(enemy) || !enemy || !enemy.gameObject.activeInHierarchy
                || !Finite(enemy.transform.position)) return false;
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            if (!parent || !parent.gameObject.activeInHierarchy || !(bool)agentEnemySpawned.GetValue(parent)) return false;
            if (enemy.CurrentState == EnemyState.Stunned || enemy.CurrentState == EnemyState.Spawn
                || enemy.CurrentState == EnemyState.Despawn) return false;
            return !FieldValue<bool>(enemy, "HasHealth") || ZombieEnemyAlive(FieldValue<EnemyHealth>(enemy, "Health"));
        }

        /// <summary>
        /// Finds the enemy's controller component by reflection and caches the result, including
        /// null, so each enemy is scanned only once.
        /// </summary>
        private TrapperLureWalker TrapperWalker(Enemy enemy)
        {
            if (trapperLureWalkers.TryGetValue(enemy, out TrapperLureWalker cached)) return cached;
            foreach (Component component in enemy.GetComponents<Component>())
            {
                if (!component) continue;
                Type type = component.GetType();
                // A candidate must be a game type whose name starts with Enemy, with an
                // OnInvestigate method and an enum currentState field.
                if (type.Assembly != typeof(Enemy).Assembly || !type.Name.StartsWith("Enemy", StringComparison.Ordinal)
                    || AccessTools.Method(type, "OnInvestigate") == null) continue;
                FieldInfo state = AccessTools.Field(type, "currentState");
                if (state == null || !state.FieldType.IsEnum) continue;
                // EnemyHunter uses InvestigateWalk and EnemyElsa uses InvestigateSmall; every
                // other type needs an Investigate value.
                string investigateName = type.Name == "EnemyHunter" ? "InvestigateWalk"
                    : type.Name == "EnemyElsa" ? "InvestigateSmall" : "Investigate";
                if (!Enum.IsDefined(state.FieldType, investigateName)) continue;
                FieldInfo destination = null;
                // The first Vector3 field found, in this order, becomes the destination the
                // redirect overwrites.
                foreach (string name in new[] { "agentDestination", "agentPoint", "investigatePoint" })
                {
                    FieldInfo candidate = AccessTools.Field(type, name);
                    if (candidate != null && candidate.FieldType == typeof(Vector3)) { destination = candidate; break; }
                }
                if (destination == null) continue;
                MethodInfo transition = null;
                // The transition method must take exactly one argument of the state enum type; the
                // first name found is used.
                foreach (string name in new[] { "UpdateState", "SetState", "StateSet" })
                {
                    transition = AccessTools.Method(type, name, new[] { state.FieldType });
                    if (transition != null) break;
                }
                if (transition == null) continue;
                cached = new TrapperLureWalker {
                    Body = component, State = state, Destination = destination, Transition = transition,
                    Investigate = Enum.Parse(state.FieldType, investigateName),
                    SmallOnly = type.Name == "EnemyElsa"
                };
                break;
            }
            trapperLureWalkers[enemy] = cached;
            return cached;
        }
        /// <summary>
        /// Fails early if triggeredByForces is missing, then transpiles StateArmed and adds a
        /// prefix to Update.
        /// </summary>
        private void InitializeTrapperCarryPatches()
        {
            if (AccessTools.Field(typeof(ItemMine), "triggeredByForces") == null)
                throw new MissingFieldException("Trapper mine motion API changed.");
            trapperPatches.Patch(
                AccessTools.Method(typeof(ItemMine), "StateArmed"),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineMotionTranspiler)));
            trapperPatches.Patch(
                AccessTools.Method(typeof(ItemMine), "Update"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineCarryPrefix)));
        }
        /// <summary>
        /// Requires exactly one load of triggeredByForces. After it, the instance is pushed and
        /// TrapperAllowMotionIgnition is called, so its result replaces the loaded flag.
        /// </summary>
        static IEnumerable<CodeInstruction> TrapperMineMotionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var field = AccessTools.Field(typeof(ItemMine), "triggeredByForces");
            var method = AccessTools.Method(typeof(Plugin), nameof(TrapperAllowMotionIgnition));
            if (field == null || method == null || code.Count(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, field)) != 1)
                throw new InvalidOperationException("Trapper mine motion predicate changed; patch rejected.");
            var result = new List<CodeInstruction>();
            foreach (var instruction in code)
            {
                result.Add(instruction);
                if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, field)) continue;
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Call, method));
            }
            return result;
        }

        /// <summary>
        /// Runs before every Update so carry state keeps being tracked even when StateArmed does
        /// not check the flag.
        /// </summary>
        private static void TrapperMineCarryPrefix(ItemMine __instance)
        {
            if (Current && __instance) Current.ObserveTrapperMineCarrySafely(__instance);
        }

        /// <summary>
        /// A false flag passes through unchanged. Otherwise ignition is blocked while the mine
        /// counts as carried, and fast carried motion above 0.5 is logged.
        /// </summary>
        private static bool TrapperAllowMotionIgnition(bool original, ItemMine mine)
        {
            if (!original || !Current || !mine) return original;
            bool held = Current.ObserveTrapperMineCarrySafely(mine);
            if (held)
            {
                var physics = mine.GetComponent<PhysGrabObject>();
                if (physics && physics.rb && physics.rb.linearVelocity.magnitude > 0.5f) Current.LogTrapperMineBlock("mine-carry/motion");
            }
            return !held;
        }

        /// <summary>
        /// Any error drops this mine's carry state and returns false, so protection is lost for it
        /// rather than ignition being blocked. The warning appears at most once per 5 unscaled
        /// seconds.
        /// </summary>
        private bool ObserveTrapperMineCarrySafely(ItemMine mine)
        {
            try { return ObserveTrapperMineCarry(mine); }
            catch (Exception exception)
            {
                trapperMineCarries.Remove(mine);
                if (Time.unscaledTimeAsDouble >= trapperCarryErrorAt)
                {
                    trapperCarryErrorAt = Time.unscaledTimeAsDouble + 5.0;
                    Logger.LogWarning("Trapper carry protection unavailable for this mine: " + exception.GetBaseException().Message);
                }
                return false;
            }
        }

        private bool ObserveTrapperMineCarry(ItemMine mine)
        {
            // When the mod is inactive, no player is selected, this is not the host, or the
            // session differs from the native room, all carry records are cleared.
            if (!enabled || !hostReady || !modEnabled.Value || native == null || trapperSelected == null || !SemiFunc.IsMasterClientOrSingleplayer() || session != native.Room)
            { trapperMineCarries.Clear(); return false; }
            double now = Time.timeAsDouble;
            // Records for destroyed mines are pruned at most once per second.
            if (now >= trapperCarryPruneAt)
            {
                trapperCarryPruneAt = now + 1.0;
                foreach (ItemMine key in trapperMineCarries.Keys.Where(item => !item).ToArray()) trapperMineCarries.Remove(key);
            }
            if ((ItemMine.States)trapperMineState.GetValue(mine) != ItemMine.States.Armed)
            {
                trapperMineCarries.Remove(mine);
                return false;
            }
            PhysGrabObject physics = mine.GetComponent<PhysGrabObject>();
            if (!physics || !physics.rb) { trapperMineCarries.Remove(mine); return false; }
            bool predicateHeld = TrapperHeldObjectIgnored(physics, null);
            bool grabHeld = physics.playerGrabbing != null && physics.playerGrabbing.Count > 0;
            trapperMineCarries.TryGetValue(mine, out TrapperMineCarry carry);
            // A record made in another room or under a different LevelGenerator instance is
            // discarded before use.
            if (carry != null && (carry.Room != native.Room || !ReferenceEquals(carry.Stage, LevelGenerator.Instance)))
            {
                trapperMineCarries.Remove(mine);
                carry = null;
            }
            if (predicateHeld)
            {
                if (carry == null)
                {
                    carry = new TrapperMineCarry { Room = native.Room, Stage = LevelGenerator.Instance };
                    trapperMineCarries.Add(mine, carry);
                }
                // The carrier is refreshed on every held frame to the first grabbing player.
                carry.Carrier = physics.playerGrabbing[0].playerAvatar;
            }
            if (carry == null) return false;
            // The record's guard decides from whether the carrier is detection-ignored, both
            // holding signals, the current speed and the time. A release removes the record.
            bool held = carry.Guard.ShouldSuppressVelocityIgnition(TrapperDetectionIgnored(carry.Carrier), predicateHeld, grabHeld, physics.rb.linearVelocity.magnitude, now, false);
            if (!held) trapperMineCarries.Remove(mine);
            return held;
        }

        private void ResetTrapperMineCarry()
        { trapperMineCarries.Clear(); trapperCarryPruneAt = 0.0; }
        /// <summary>
        /// Collision protection is active only while at least one player in the list is
        /// detection-ignored.
        /// </summary>
        private bool TrapperCollisionProtectionActive()
        {
            return this && enabled && hostReady && modEnabled.Value && native != null && trapperSelected != null
                && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room
                && SemiFunc.PlayerGetList().Any(TrapperDetectionIgnored);
        }

        /// <summary>
        /// Host-only postfix that adds or reuses the mine's guard and refreshes it.
        /// </summary>
        static void TrapperMineStartPostfix(ItemMine __instance)
        {
            if (Current && __instance && SemiFunc.IsMasterClientOrSingleplayer()) Current.ConfigureTrapperMineGuard(__instance).Refresh();
        }
        TrapperMineCollisionGuard ConfigureTrapperMineGuard(ItemMine mine)
        {
            var guard = mine.GetComponent<TrapperMineCollisionGuard>();
            if (!guard) guard = mine.gameObject.AddComponent<TrapperMineCollisionGuard>();
            // HashSet.Add returns false for a guard already tracked, so each guard is configured
            // only once.
            if (trapperMineGuards.Add(guard))
                guard.Configure(mine, TrapperCollisionProtectionActive, TrapperMinePhysicalContactIgnored);
            // Destroyed guards are dropped from the set on each call.
            trapperMineGuards.RemoveWhere(item => !item);
            return guard;
        }
        /// <summary>
        /// Carts are never ignored, whether found above the target or on the collider's attached
        /// rigidbody. Anything else is decided by TrapperMineTargetIgnored.
        /// </summary>
        private bool TrapperMinePhysicalContactIgnored(Component target)
        {
            if (!target) return false;

            var collider = target as Collider;
            var body = collider ? collider.attachedRigidbody : null;
            if (target.GetComponentInParent<PhysGrabCart>() || (body && body.GetComponent<PhysGrabCart>())) return false;
            return TrapperMineTargetIgnored(target, null);
        }


        /// <summary>
        /// Clears every live guard, then drops destroyed ones from the set.
        /// </summary>
        private void RestoreTrapperMineCollisions()
        {
            foreach (var guard in trapperMineGuards) if (guard) guard.Clear();
            trapperMineGuards.RemoveWhere(item => !item);
        }

        private void ResetTrapperSupply()
        {
            remoteSupplyTruckBoxes = null;
        }
        private void TickTrapperSupply()
        {
        }
        /// <summary>
        /// Unlike lure authority, this needs no level, map or game state, only host and mod
        /// readiness and an existing StatsManager.
        /// </summary>
        private bool UpgradeNoticeAuthority => enabled && hostReady && modEnabled.Value && native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance != null;
    }
}
