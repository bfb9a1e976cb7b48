/*
 * Assigns random roles to connected players and adjusts outgoing enemy damage for roles that carry
 * a drawback. It also queues spoken role explanations and provides drawing helpers for the control
 * panel. Harmony hooks stamp a RoleDrawbackAttackSource (owner plus attack kind) onto hurt
 * colliders created by staff projectiles and explosions. The EnemyHealth.Hurt prefix takes the
 * scope recorded for the hurt enemy and rescales its damage through RoleDrawbackDamageRules. Any
 * exception in these hooks calls StopRoleDrawbackDamage, which unpatches once and turns
 * DrawbackDamageAuthority off for good. Explanations move from RecordRoleExplanation into the
 * recent-assignment window, then to queued requests via RequestRoleExplanations, and finally to
 * chat messages in TickRoleExplanationsSafely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs only while the host is ready, the mod is enabled and the game director is in Main
        /// state. Otherwise it only posts a notice and changes nothing.
        /// </summary>
        private void RandomizeRoles()
        {
            if (!hostReady || !modEnabled.Value || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                SetNotice("Random roles: wait until players are ready.");
                return;
            }
            RefreshPlayers();
            // The Where filter uses Unity's overloaded bool to drop destroyed avatars. GroupBy on
            // the native id keeps the first avatar per id, so each player id gets at most one
            // role.
            PlayerAvatar[] recipients = players.Where(p => p).GroupBy(p => native.Id(p)).Select(g => g.First()).ToArray();
            if (recipients.Length == 0)
            {
                SetNotice("Random roles: no connected players.");
                return;
            }
            // Slot order matches PanelRoles: slot 0 is always null, so the first panel role never
            // blocks. If, for example, tankError is non-null, r becomes 2 and the notice names
            // PanelRoles[2]. Mechanic is blocked if either repairError or engineerError is set,
            // and repairError's text wins when both are.
            string?[] blocked = new string?[]
            {
                null, repairError ?? engineerError, tankError, birdError, meleeSpecialistError,
                burgerError, assassinError, trapperError, bomberError, bladerError, eaterError,
                zombieError, muscleError, negotiatorError
            };
            for (int r = 0; r < blocked.Length; r++) if (blocked[r] != null)
            {
                SetNotice("Random roles cancelled: " + PanelRoles[r] + " unavailable. " + blocked[r]);
                return;
            }
            // Plan receives the recipient count, the number of panel roles and a draw returning
            // 0..max-1. Null means the roles cannot cover everyone uniquely. A negative entry
            // means that recipient gets no role.
            int[]? roles = RandomRoleRules.Plan(recipients.Length, PanelRoles.Length, max => UnityEngine.Random.Range(0, max));
            if (roles == null)
            {
                SetNotice("Random roles cancelled: more recipients than available unique roles.");
                return;
            }
            // Pending announcements are dropped and ApplyRoleRemovals runs with an all-null array
            // sized to PanelRoles and -1. Both happen before any AssignRole call, so the new
            // assignments are applied on top of that reset.
            roleAnnouncements.Clear();
            ApplyRoleRemovals(new string[PanelRoles.Length], -1);
            int assigned = 0, none = 0, failed = 0;
            for (int i = 0; i < recipients.Length; i++)
            {
                PlayerAvatar player = recipients[i];
                // An avatar destroyed after filtering is counted as failed instead of aborting the
                // whole batch.
                if (!player) { failed++; continue; }
                string id = native.Id(player);
                if (roles[i] < 0)
                {
                    none++;
                    AnnounceRole(player, id, -1, "No role");
                    Logger.LogInfo("Random roles: No role for " + PlayerLabel(player));
                    continue;
                }
                // Exceptions are caught per player so one bad assignment does not stop the
                // remaining recipients from getting roles.
                try
                {
                    if (AssignRole(player, roles[i])) assigned++; else failed++;
                }
                catch (Exception e)
                {
                    failed++;
                    Logger.LogWarning("Random assignment failed for " + PlayerLabel(player) + ": " + e);
                }
            }
            // For example, 3 assigned, 1 none and 0 failed produces "Random roles: 3 assigned, 1
            // no role. Stage budgets retained." The failed clause appears only when failed is
            // above zero.
            SetNotice("Random roles: " + assigned + " assigned, " + none + " no role" +
                (failed > 0 ? ", " + failed + " failed (see log)" : "") + ". Stage budgets retained.");
        }

        /// <summary>
        /// Once drawbackDamageFailed is set this stays false for the rest of the plugin's life. It
        /// also requires master client or singleplayer, and session equal to the current room, so
        /// hooks do nothing after a room change until the session catches up.
        /// </summary>
        private bool DrawbackDamageAuthority => !drawbackDamageFailed && enabled && hostReady && modEnabled.Value &&
            GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

        /// <summary>
        /// Every reflected field the hooks read is checked up front, so a missing one fails here
        /// rather than inside a game callback. The thrown MissingFieldException goes to the same
        /// catch as a failing Patch call, and StopRoleDrawbackDamage then removes any patches
        /// already applied under this Harmony id.
        /// </summary>
        private void InitializeRoleDrawbackDamage()
        {
            try
            {
                FieldInfo[] required =
                {
                    drawbackProjectileSpawner, drawbackProjectileOwner, drawbackExplosionOwner,
                    drawbackGrenadeActivator, drawbackMineActivator, assassinDamageOwner,
                    assassinDamageOverride, assassinEnemyHealthOwner, meleeSpecialistLastHolder,
                    meleeSpecialistGrabTimer
                };
                for (int i = 0; i < required.Length; i++)
                    if (required[i] == null)
                        throw new MissingFieldException("Role drawback damage attribution API changed.");
                drawbackDamagePatches = new Harmony("Guest-Role.RoleDrawbackDamage");
                // A Harmony finalizer runs after the original method even when it throws. Each
                // Prefix/Finalizer pair therefore brackets the whole call for its hook class.
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                    prefix: new HarmonyMethod(typeof(DrawbackHitHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(DrawbackHitHooks), "Finalizer"));
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
                    prefix: new HarmonyMethod(typeof(DrawbackCollisionHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(DrawbackCollisionHooks), "Finalizer"));
                // Priority.Last makes this prefix run after other prefixes on EnemyHealth.Hurt, so
                // it rescales the damage value they have already adjusted.
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackEnemyDamagePrefix)) { priority = Priority.Last });
                // Both the local and the RPC spawner setters get the postfix, so the collider is
                // stamped on every client path that sets the spawner. ExplosionRPC reuses the same
                // method as a prefix to stamp again just before the explosion resolves.
                foreach (string name in new[] { "SetSpawner", "SetSpawnerRPC" })
                    drawbackDamagePatches.Patch(AccessTools.Method(typeof(SlowProjectile), name),
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackProjectileReady)));
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(SlowProjectile), "ExplosionRPC"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackProjectileReady)));
                // The postfix receives the spawned ParticlePrefabExplosion as __result, which is
                // the object whose HurtCollider gets stamped.
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(ParticleScriptExplosion), "Spawn"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackExplosionSpawned)));
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(ItemMeleeInflatableHammer), "ExplosionRPC"),
                    prefix: new HarmonyMethod(typeof(DrawbackHammerHooks), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(DrawbackHammerHooks), "Finalizer"));
            }
            catch (Exception e) { StopRoleDrawbackDamage(e); }
        }

        private void DisposeRoleDrawbackDamage()
        {
            // UnpatchSelf removes only the patches registered under this Harmony instance's id.
            // The null check covers a failure that happened before the instance was created.
            drawbackDamagePatches?.UnpatchSelf();
            // Both collections are cleared so no owner from before the shutdown can be matched to
            // a later hit.
            drawbackDamageScopes.Clear();
            drawbackExplosionSources.Clear();
        }

        private void StopRoleDrawbackDamage(Exception e)
        {
            // This makes the method idempotent: only the first failure unpatches and logs. Later
            // hook calls already exit early because DrawbackDamageAuthority reads the failed flag.
            if (drawbackDamageFailed) return;
            drawbackDamageFailed = true;
            DisposeRoleDrawbackDamage();
            Logger.LogError("Outgoing role penalties stopped; existing role abilities retained: " + e);
        }

        /// <summary>
        /// The Muscle check comes before the id comparisons, so a Muscle player yields Muscle only
        /// in MusclePhase.Normal and None in any other phase, even if the id also matches another
        /// selection. After that the checks run in order Medic, Trapper, Brawler
        /// (meleeSpecialistSelected), Blader, and the first match wins.
        /// </summary>
        private DrawbackDamageRole DrawbackAttackRole(PlayerAvatar player)
        {
            if (!player) return DrawbackDamageRole.None;
            string id = native.Id(player);
            if (id == null) return DrawbackDamageRole.None;
            if (IsMuscle(player)) return muscleRules.Phase == MusclePhase.Normal ? DrawbackDamageRole.Muscle : DrawbackDamageRole.None;
            if (id == rules.Selected) return DrawbackDamageRole.Medic;
            if (id == trapperSelected) return DrawbackDamageRole.Trapper;
            if (id == meleeSpecialistSelected) return DrawbackDamageRole.Brawler;
            if (id == bladerSelected) return DrawbackDamageRole.Blader;
            return DrawbackDamageRole.None;
        }

        /// <summary>
        /// The owner is resolved in priority order: an explicit stamp, then the grenade activator,
        /// then the mine activator, then AssassinAttackOwner. A grenade parent takes precedence
        /// over a mine parent when both exist.
        /// </summary>
        private PlayerAvatar DrawbackHitOwner(HurtCollider hit)
        {
            RoleDrawbackAttackSource stamped = hit.GetComponent<RoleDrawbackAttackSource>();
            if (stamped) return stamped.Player;
            ItemGrenade grenade = hit.GetComponentInParent<ItemGrenade>();
            ItemMine mine = hit.GetComponentInParent<ItemMine>();
            PlayerAvatar? owner = grenade ? drawbackGrenadeActivator.GetValue(grenade) as PlayerAvatar :
                mine ? drawbackMineActivator.GetValue(mine) as PlayerAvatar : null;
            if (owner) return owner!;
            return AssassinAttackOwner(hit);
        }

        /// <summary>
        /// The attack kind is resolved in order: stamp, assassin firearm, grenade or mine parent,
        /// then melee. A collider with no ItemMelee, or one whose melee item is swingLogicOnly,
        /// counts as Direct.
        /// </summary>
        private static DrawbackAttackKind DrawbackHitKind(HurtCollider hit)
        {
            RoleDrawbackAttackSource stamped = hit.GetComponent<RoleDrawbackAttackSource>();
            if (stamped) return stamped.Kind;
            if (AssassinFirearmHit(hit)) return DrawbackAttackKind.Firearm;
            if (hit.GetComponentInParent<ItemGrenade>() || hit.GetComponentInParent<ItemMine>()) return DrawbackAttackKind.Explosive;
            ItemMelee melee = hit.GetComponentInParent<ItemMelee>();
            return !melee || melee.swingLogicOnly ? DrawbackAttackKind.Direct : DrawbackAttackKind.Melee;
        }
        private static void StampDrawbackSource(HurtCollider? hit, PlayerAvatar? player, DrawbackAttackKind kind)
        {
            if (!hit) return;
            // An existing stamp component is reused, so stamping again overwrites owner and kind
            // instead of adding a second component. A null player is still written together with
            // the kind.
            RoleDrawbackAttackSource source = hit!.GetComponent<RoleDrawbackAttackSource>() ?? hit!.gameObject.AddComponent<RoleDrawbackAttackSource>()!;
            source.Player = player;
            source.Kind = kind;
        }
        /// <summary>
        /// Only projectiles whose spawner prefab carries one of the three staff components are
        /// stamped. Any other SlowProjectile passes through untouched.
        /// </summary>
        private static void DrawbackProjectileReady(SlowProjectile __instance)
        {
            Plugin p = Current!;
            if (!p || !p.DrawbackDamageAuthority || !__instance) return;
            try
            {
                GameObject? prefab = drawbackProjectileSpawner.GetValue(__instance) as GameObject;
                if (!prefab || (!prefab!.GetComponent<ItemStaffTorque>() && !prefab.GetComponent<ItemStaffZeroGravity>() &&
                    !prefab.GetComponent<ItemStaffVoid>())) return;
                PlayerAvatar? owner = drawbackProjectileOwner.GetValue(__instance) as PlayerAvatar;
                // When the projectile has no owner, the fallback is the last holder recorded on
                // the staff prefab's PhysGrabObject, read through the meleeSpecialistLastHolder
                // field.
                if (!owner)
                {
                    PhysGrabObject held = prefab.GetComponent<PhysGrabObject>();
                    owner = held ? meleeSpecialistLastHolder.GetValue(held) as PlayerAvatar : null;
                }
                // The direct-hit collider and the area-of-effect collider get the same owner and
                // the Staff kind, so either one hitting an enemy resolves to the same player.
                StampDrawbackSource(__instance.hurtCollider ? __instance.hurtCollider.GetComponent<HurtCollider>() : null, owner, DrawbackAttackKind.Staff);
                StampDrawbackSource(__instance.areaOfEffectHurtCollider, owner, DrawbackAttackKind.Staff);
            }
            catch (Exception e) { p.StopRoleDrawbackDamage(e); }
        }
        private static void DrawbackExplosionSpawned(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
        {
            Plugin p = Current!;
            if (!p || !p.DrawbackDamageAuthority || !__result || !__result.HurtCollider) return;
            try
            {
                // A non-empty drawbackExplosionSources means an explosion is being produced inside
                // a tracked source, so the top entry's owner is stamped as Melee. Otherwise only
                // grenade or mine explosions are stamped, as Explosive, with the explosion's own
                // owner field. Every other explosion stays unstamped.
                if (p.drawbackExplosionSources.Count > 0)
                    StampDrawbackSource(__result.HurtCollider, p.drawbackExplosionSources.Peek().Owner, DrawbackAttackKind.Melee);
                else if (__instance.GetComponent<ItemGrenade>() || __instance.GetComponent<ItemMine>())
                    StampDrawbackSource(__result.HurtCollider, drawbackExplosionOwner.GetValue(__result) as PlayerAvatar, DrawbackAttackKind.Explosive);
            }
            catch (Exception e) { p.StopRoleDrawbackDamage(e); }
        }
        private static void DrawbackEnemyDamagePrefix(EnemyHealth __instance, ref int _damage)
        {
            Plugin p = Current!;
            // Zero or negative damage is left alone.
            if (!p || !p.DrawbackDamageAuthority || _damage <= 0) return;
            try
            {
                Enemy? enemy = assassinEnemyHealthOwner.GetValue(__instance) as Enemy;
                // Take consumes the scope recorded for this enemy. When it returns false the
                // damage is unchanged. Because _damage is a ref parameter, the rescaled value is
                // what the original Hurt receives.
                if (p.drawbackDamageScopes.Take(enemy, out PlayerAvatar owner, out DrawbackAttackKind kind))
                    _damage = RoleDrawbackDamageRules.Damage(_damage, p.DrawbackAttackRole(owner), kind);
            }
            catch (Exception e) { p.StopRoleDrawbackDamage(e); }
        }

        /// <summary>
        /// Chooses Japanese or English explanation text from the game's locale code.
        /// </summary>
        private bool ExplanationJapanese => RoleExplanationText.IsJapanese(SemiFunc.LocaleGetCode());

        private int ExplanationRoleFor(string id)
        {
            // Slot order matches the role order used in RandomizeRoles, so an id equal to
            // tankRules.Selected yields 2. A null or empty id, or an id with no role, yields -1.
            // If one id sits in two slots, IndexOf returns the lower index.
            return string.IsNullOrEmpty(id) ? -1 : Array.IndexOf(new[]
            {
                rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected,
                meleeSpecialistSelected, burgerSelected, assassinSelected, trapperSelected,
                bomberSelected, bladerSelected, eaterSelected, zombieSelected,
                muscleSelected, negotiatorSelected
            }, id);
        }

        private void ResetRoleExplanations()
        {
            explanationWindow.Clear();
            explanationPlayers.Clear();
            explanationRequests.Clear();
            panelExplainRequested = false;
            // The reset also binds the explanation state to the current session, and that value is
            // what the tick and record paths compare against.
            explanationSession = session;
        }

        private void RecordRoleExplanation(PlayerAvatar player, string id, int role)
        {
            // A session change wipes the old window, players and requests before the new
            // assignment is recorded.
            if (explanationSession != session) ResetRoleExplanations();
            explanationWindow.Record(id, role, Time.unscaledTime);
            explanationPlayers[id] = player;
            // Pending requests for this id are dropped so a reassigned player is not read the
            // previous role's text.
            explanationRequests.RemoveAll(r => r.Assignment.Id == id);
        }

        private void RequestRoleExplanations()
        {
            if (!hostReady || !modEnabled.Value) return;
            bool jp = ExplanationJapanese;
            int started = 0;
            // Skipped assignments are those whose player's current role no longer equals the
            // recorded role, those whose avatar is missing or destroyed, and those already queued.
            // Already-queued is checked by reference identity on the Assignment object.
            foreach (RoleExplanationWindow.Assignment assignment in explanationWindow.Recent(Time.unscaledTime))
            {
                if (ExplanationRoleFor(assignment.Id) != assignment.Role ||
                    !explanationPlayers.TryGetValue(assignment.Id, out PlayerAvatar player) || !player ||
                    explanationRequests.Any(r => ReferenceEquals(r.Assignment, assignment))) continue;
                // Delivery may start 0.5 s after the request and is abandoned after 60 s. Both
                // times use unscaled time, so game time scaling does not stretch them.
                explanationRequests.Add(new ExplanationRequest
                {
                    Assignment = assignment, Player = player,
                    Text = RoleExplanationText.Build(assignment.Role, jp),
                    Locale = jp ? "ja-JP" : "en-US",
                    NotBefore = Time.unscaledTime + 0.5f, Deadline = Time.unscaledTime + 60f
                });
                started++;
            }
            SetNotice(jp ? (started > 0 ? started + "人のロール説明を開始します。" : "付与から20秒以内の対象者がいないか、説明を待機中です。") :
                (started > 0 ? "Starting role explanations for " + started + " player(s)." : "No eligible assignments within 20 seconds, or explanations are already queued."));
        }

        /// <summary>
        /// Everything runs inside one try, so a failure empties the request queue but leaves the
        /// window and the player map in place. A later RequestRoleExplanations call can queue them
        /// again.
        /// </summary>
        private void TickRoleExplanationsSafely()
        {
            try
            {
                // When the host stops being ready, the mod is disabled or the session moves on,
                // all explanation state is cleared instead of being processed.
                if (!hostReady || !modEnabled.Value || explanationSession != session)
                {
                    ResetRoleExplanations();
                    return;
                }
                var current = SemiFunc.PlayerGetList();
                // Iterating over a copy allows removal while looping. A player is pruned when the
                // avatar is destroyed, has left the current player list, or no longer holds any
                // role.
                foreach (KeyValuePair<string, PlayerAvatar> player in explanationPlayers.ToArray())
                    if (!player.Value || !current.Contains(player.Value) || ExplanationRoleFor(player.Key) < 0)
                    {
                        explanationWindow.Remove(player.Key);
                        explanationPlayers.Remove(player.Key);
                    }
                // The loop runs backwards so RemoveAt does not shift requests that have not been
                // visited yet.
                for (int i = explanationRequests.Count - 1; i >= 0; i--)
                {
                    ExplanationRequest request = explanationRequests[i];
                    // A request is dropped when its assignment was replaced in the window, its
                    // avatar is gone, the player's role changed, or its 60 s deadline has passed.
                    if (!explanationWindow.IsCurrent(request.Assignment) || !request.Player || ExplanationRoleFor(request.Assignment.Id) != request.Assignment.Role || Time.unscaledTime > request.Deadline)
                    {
                        explanationRequests.RemoveAt(i);
                        continue;
                    }
                    if (!GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main || Time.unscaledTime < request.NotBefore) continue;
                    PlayerVoiceChat? voice = roleVoiceChat?.GetValue(request.Player) as PlayerVoiceChat;
                    // Without a voice chat component, a TTS voice or the reflected speaking field,
                    // the request just waits. It is not dropped here, so the deadline eventually
                    // removes it.
                    if (!voice || !voice!.ttsVoice || agentSpeaking == null) continue;
                    // While a role announcement for the same player is pending, or their TTS is
                    // still speaking, delivery is pushed back another 0.5 s.
                    if (roleAnnouncements.Any(a => a.Id == request.Assignment.Id) ||
                        (bool)agentSpeaking!.GetValue(voice!.ttsVoice!))
                    {
                        request.NotBefore = Time.unscaledTime + 0.5f;
                        continue;
                    }
                    // The request is removed before sending, so a send that throws is not retried
                    // on the next pass.
                    explanationRequests.RemoveAt(i);
                    request.Player.ChatMessageSend(request.Text, request.Locale);
                }
            }
            catch (Exception e)
            {
                explanationRequests.Clear();
                Logger.LogWarning("Role explanation stopped: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Indices 0 to 12 select a text, and any other value falls through to the Negotiator text.
        /// The Medic text embeds live values: revive HP, remaining revive stock, healing left and
        /// its limit, and the key label. The Bird text embeds the configured wings level.
        /// </summary>
        private string RoleDescription =>
            selectedRole == 0
                ? $"Medic: auto revive nearest fallen ally within 3m at {ConfiguredReviveHealth} HP, {rules.RevivesRemaining}/1 stock; 10-minute cooldown after use, one stock at stage start. Wait 5s after the head/ally last falls into a death pit. Hold {MedicKeyLabel}: 5 HP per ally per 2s within 5m, {rules.HealingRemaining}/{rules.HealingLimit} HP left. Healing allowance fully recharges 10 minutes after exhaustion. Weapon enemy damage -5%."
                : selectedRole == 1
                ? "Mechanic: directly hold valuables + hold 7 / Expression3 to repair 2%/s (50%/stage). Repair allowance fully recharges 10 minutes after exhaustion. Engineer effect suppression stays automatic. Carts do not repair their contents. Incoming HP loss +5%."
                : selectedRole == 2
                ? "Tank: restore allies' enemy damage within 8m; pay 50% yourself (rounded up), stopping at 1 HP. Direct HP damage -15% (post-hit correction; taken damage rounded up; pits excluded). Angry face: 10s HP correction/revival (pits excluded), zero cover cost; 10-minute cooldown. Outside the mode, at 1 HP cover stops. Lethal hits use corrective revival. Cannot use new Speed upgrades."
                : selectedRole == 3
                ? "Bird: +1 extra jump, Wings level " + birdWingsLevel.Value + ", no fall damage (pits excluded). Tumble in midair + forward: camera-directed flight, landing recharges. Default flight duration 6s. Incoming HP loss +5%."
                : selectedRole == 4
                ? "Brawler: +1 Tumble Launch level; tumble attacks deal 30 damage and stun enemies for 2s; melee combo x1.1 / x1.2 / x1.3; next hit within 3s, then restart (rounded). Angry face: Strength +5 for 30s, 10-minute cooldown. Ranged enemy damage -10%."
                : selectedRole == 5
                ? "Burger: equip the Burger head-top mesh (bottom optional). Tumble + hold 8: first eligible grab per stage heals 50 HP (15 HP cost); held allies heal 10 HP/1s (3 HP cost). Costs can kill Burger. Battery level 30. Conscious death head heals holders 3 HP/1s."
                : selectedRole == 6
                ? "Agent: radar only while your map is open; scans every 1s (25m nearby entry / named direction on each enemy's 15m entry; re-arm at 16m). Gnomes or Bangers within 5m of the notified enemy share the notice. After a direction notice, notified enemies are excluded for 10s. Firearms deal x1.1 enemy damage; movement/voice/TTS do not alert enemies; 2x visual recognition time. Unaware target takes base damage x1.5, replacing the firearm bonus. ALL abilities and purchased Strength/Range/Throw/Speed bonuses pause while carrying 3+ items (including a held inventory item); restored at 2 or fewer. Other upgrades stay active."
                : selectedRole == 7
                ? "Trapper: look down at least 70 degrees while standing, then crouch and keep looking down for 0.5s: armed copy of the leftmost inventory mine 0.3m ahead (6 uses per original trap, retained across shops/stages; no recharge; original disappears after use 6; remaining count spoken; copies cannot be stored). If no mine is in the truck at stage start, one normal stun mine is supplied in the truck. Native traps ignore you as a detection target. Stand again to repeat. Ranged enemy damage -10%."
                : selectedRole == 8
                ? "Bomber: death triggers a clown-doll explosion (300 base enemy damage; 100 player damage). Killing an enemy directly with this explosion revives you after 3s at 1 HP. No ally-distance exclusion or per-stage use limit. Starts each stage with one regular grenade (waits for a free inventory slot); the supplied grenade expires at scene exit. Incoming HP loss +15%."
                : selectedRole == 9
                ? "Blader: owner-only DoubleSword with a delayed second blade and 50% energy consumption. At zero energy both swords look broken but still swing for 1 damage per hit. Close eyes (8 / Expression4) to recall the sword. Ranged enemy damage -10%."
                : selectedRole == 10
                ? "Eater: hold a cargo-bike-sized valuable (Tiny/Small), activate joy (0 / Expression6) to eat. Stored total is spoken in chat. Capacity: $30,000; over capacity: I'm stuffed. Stand on extraction to add its value; after being crushed, revive at the previous HP when the tube rises. Cannot use new Strength upgrades."
                : selectedRole == 11 ? "Zombie: Death Head Battery +100; jump charge speed x2.4 (same maximum range). While dead: enemy contact deals 20 damage (strong impact: 30 + 2s stun, except Clown/Trudge); then enemies within 0.5m of the head take 5 damage every 2s. Allies holding the head lose 1 HP every 2s."
                : selectedRole == 12 ? "Muscle: Strength +20 above purchases; after 30s accumulated grabbing of enemies requiring at least 10 Strength upgrades to grab solo or Big/Wide/Tall/VeryTall valuables, bonus falls by 2/s to 0. Before fatigue, empty hands for 5s restores 1s of holding allowance per second. Other held objects pause the count without restoring it. After 30s at zero bonus, regains 2/s to +20. Melee enemy damage x1.2 only before fatigue or after full recovery. Grabbing a Tick before it attaches kills it. Apex Predator grab refreshes a 2s stun while not fatigued. No grab-to-stun delay once native grab-force conditions pass; native stun restrictions remain. Enemy shake/attack grab releases do not release Muscle; teleport/despawn still release. Ranged, trap and throwable weapons may be held in shops and the travel truck, but cannot be stored in inventory. They are forcibly released elsewhere. Overcharge launch is suppressed and tumble cancelled; release/FX remain. Guest damage cancellation is best-effort due to network delay."
                : "Negotiator: personally hand a shop item to the shopkeeper. Each of the three shop verdicts has a 53.33% success chance (vanilla 33.33% + 20 percentage points). Native discount amount and three-attempt shop limit remain. While alive inside a funded extraction, prevents collection until leaving. Also holds pending Moon evaluation/scans inside the frame, even below quota; accepted rewards are unchanged. Taxman lines have a 300s per-player cooldown. Discount/extraction abilities do not work while dead. One purchased Stamina upgrade is inactive (-10 maximum stamina, never below the unupgraded base); restored when the role is removed.";

        /// <summary>
        /// Reads and clears a one-shot flag, so each request is reported as true exactly once.
        /// </summary>
        private static bool ConsumePanelRequest(ref bool request)
        {
            bool value = request;
            request = false;
            return value;
        }

        private void PreparePanelStyles()
        {
            // panelText doubles as the initialized flag. The other styles are copied from it, so
            // they inherit white text and the disabled rich text. Unity only permits GUI.skin
            // access during OnGUI, which is why the styles are built lazily.
            if (panelText != null) return;
            panelText = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, richText = false };
            panelText.normal.textColor = Color.white;
            panelTitle = new GUIStyle(panelText) { fontSize = 27, fontStyle = FontStyle.Bold };
            panelSmall = new GUIStyle(panelText) { fontSize = 14 };
            panelSmall.normal.textColor = new Color(0.79f, 0.8f, 0.82f);
            panelButton = new GUIStyle(panelText)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip
            };
            panelRow = new GUIStyle(panelText)
            {
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                wordWrap = false,
                padding = new RectOffset(16, 16, 0, 0)
            };
        }

        private static void PanelFill(UnityEngine.Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Restoring the previous GUI.color keeps the fill tint from bleeding into later
            // controls.
            GUI.color = previous;
        }

        /// <summary>
        /// The background is drawn before GUI.Button, so the button's label renders over the fill.
        /// </summary>
        private bool PanelButton(UnityEngine.Rect rect, string text, bool selected = false, bool row = false)
        {
            bool hovered = rect.Contains(Event.current.mousePosition);
            Color fill = selected ? new Color(0.78f, 0.23f, 0.25f) : new Color(0.22f, 0.2f, 0.23f);
            // Hover blends 12% toward white, but only while enabled. Disabled multiplies every
            // channel including alpha, so the unselected fill (0.22, 0.2, 0.23, 1) becomes (0.132,
            // 0.12, 0.138, 0.6).
            if (hovered && GUI.enabled) fill = Color.Lerp(fill, Color.white, 0.12f);
            if (!GUI.enabled) fill *= 0.6f;
            PanelFill(rect, fill);
            // A selected button also gets a 4 px accent strip along its left edge.
            if (selected) PanelFill(new UnityEngine.Rect(rect.x, rect.y, 4f, rect.height), new Color(1f, 0.55f, 0.5f));
            // The literal "Tank" label gets special handling: the button is drawn with empty
            // content, and on Repaint each character is measured and drawn on its own.
            if (text == "Tank")
            {
                bool pressed = GUI.Button(rect, GUIContent.none, panelButton!);
                if (Event.current.type == EventType.Repaint)
                {
                    GUIStyle glyph = new GUIStyle(panelButton) { alignment = TextAnchor.MiddleLeft };
                    float width = 0f;
                    foreach (char c in text) width += glyph.CalcSize(new GUIContent(c.ToString())).x;
                    // The measured character widths are summed and the run is centered, so x
                    // starts at rect.x + (rect.width - total) / 2. Each glyph's rect gets 2 px of
                    // extra width, but x only advances by the measured width.
                    float x = rect.x + (rect.width - width) / 2f;
                    foreach (char c in text)
                    {
                        GUIContent character = new GUIContent(c.ToString());
                        float charWidth = glyph.CalcSize(character).x;
                        glyph.Draw(new UnityEngine.Rect(x, rect.y, charWidth + 2f, rect.height),
                            character, false, false, false, false);
                        x += charWidth;
                    }
                }
                return pressed;
            }
            // Row buttons use the left-aligned, non-wrapping style with 16 px horizontal padding.
            // All other buttons use the centered bold style.
            return GUI.Button(rect, text, row ? panelRow! : panelButton!);
        }
    }
}
