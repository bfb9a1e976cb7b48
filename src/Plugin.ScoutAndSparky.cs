/*
 * Adds the Scout (assassin) and Sparky (battery) role logic to the plugin class, driven mostly by
 * per-frame ticks and Harmony hooks. A held blade can be thrown as a physics body and is destroyed
 * when its flight timer expires, and hooks change how it is gripped and pulled while held. Damage
 * attribution relies on a shared stack of scopes: hit and collision prefixes push the attacking
 * player, the EnemyHealth.Hurt prefix reads the top scope to rescale Scout damage, and finalizers
 * pop it. Temporary climb and hidden health upgrades edit StatsManager dictionaries and are synced
 * or restored only while the same stats instance and room remain.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Throws the held blade: the view direction only gates the throw, and the real heading is
        /// rebuilt from the camera override transform, falling back to the owner's transform.
        /// </summary>
        private void LaunchAssassinBlade()
        {
            KataItem item = gunKataGun; Vector3 aim = AssassinBladeViewDirection();
            if (item == null || !item.Phys || !item.Phys.rb || !Finite(aim) || aim.sqrMagnitude < 0.01f) return;
            aim.Normalize(); Transform view = gunKataOwner.localCamera ? gunKataOwner.localCamera.GetOverrideTransform() : null; Transform basis = view ? view : gunKataOwner.transform;
            // A fixed blend of the basis forward and a small up component, so the throw always
            // leaves slightly above straight ahead; the two weights already square-sum to about 1,
            // and normalizing removes the rounding.
            aim = (basis.forward * 0.9961947f + basis.up * 0.087155744f).normalized;
            if (!Finite(aim) || aim.sqrMagnitude < 0.01f) return;
            // The stored flight direction is what AssassinBladeBackstab uses for thrown hits, and
            // clearing the hit set lets this throw damage enemies that an earlier throw already
            // struck.
            assassinBladeFlightDirection = aim; assassinBladeFlight.BeginThrow(Time.timeAsDouble); assassinBladeFollowing = false; assassinBladeThrown = true; assassinBladeThrowHits.Clear();
            Rigidbody body = item.Phys.rb;
            // Rotates the item so its local up axis points along the aim, keeping the blade
            // pointed in the direction of travel.
            Quaternion rotation = Quaternion.FromToRotation(item.Object.transform.up, aim) * item.Object.transform.rotation;
            // Teleporting to the body's current position leaves it in place and only applies the
            // new rotation.
            item.Phys.Teleport(body.position, rotation);
            // Makes it a free ballistic body: gravity on, no damping, a launch speed of 15 along
            // the aim and no spin.
            body.isKinematic = false; body.useGravity = true; body.linearDamping = 0f; body.linearVelocity = aim * 15f; body.angularVelocity = Vector3.zero; body.WakeUp();
        }
        private void TickAssassinBladeExpiry()
        {
            // Does nothing until a blade exists and its flight timer has run out.
            if (gunKataGun == null || !assassinBladeFlight.Expired(Time.timeAsDouble)) return;
            // The name is read before the item is destroyed, because gunKataGun is passed by ref
            // and the name is still needed to drop the blade from gunKataNames.
            RememberGunKataEnergy(); string name = gunKataGun.Name; DestroyGunKataItem(ref gunKataGun, "Assassin"); if (name != null) gunKataNames.Remove(name);
            // Clears every throw flag and the hit set so the next blade starts in the held,
            // unthrown state.
            assassinBladeFlight.Reset(); assassinBladeFollowing = false; assassinBladeThrown = assassinBladeWasHeld = false; assassinBladeThrowHits.Clear();
        }
        /// <summary>
        /// Backstab test on the horizontal plane: the attack counts when it comes from behind the
        /// enemy. Example: an enemy facing +z with the player 2 units behind gives a player
        /// direction of (0,0,-2) and a dot product of -2, so this returns true. For thrown hits the
        /// direction is the reverse of the stored flight direction. Near-zero flattened vectors,
        /// such as a straight-down throw, return false.
        /// </summary>
        private bool AssassinBladeBackstab(Enemy enemy, bool thrown)
        {
            if (!enemy || !gunKataOwner) return false;
            Vector3 enemyFacing = enemy.transform.forward; Vector3 playerDirection = thrown ? -assassinBladeFlightDirection : gunKataOwner.transform.position - enemy.transform.position;
            enemyFacing.y = playerDirection.y = 0f;
            return enemyFacing.sqrMagnitude > 0.0001f && playerDirection.sqrMagnitude > 0.0001f && Vector3.Dot(enemyFacing, playerDirection) < 0f;
        }
        /// <summary>
        /// Harmony prefix on the melee item: for the blade held under local authority it sets a
        /// fixed grab height of -0.075 and skips the original method. For every other item it
        /// returns true and the original runs.
        /// </summary>
        private static bool AssassinBladeGripPrefix(ItemMelee __instance)
        {
            Plugin plugin = Current; if (!plugin || !plugin.GunKataAuthority || plugin.gunKataGun?.Melee != __instance || !plugin.GunKataHeld() || !plugin.gunKataGun.Phys) return true;
            plugin.gunKataGun.Phys.OverrideGrabVerticalPosition(-0.075f); return false;
        }
        /// <summary>
        /// Swaps the one read of physGrabPointPullerPosition for a call to AssassinBladePullPoint.
        /// The static call takes the same PhysGrabber that the field load would have taken off the
        /// stack and returns a Vector3, so the stack shape stays the same.
        /// </summary>
        private static IEnumerable<CodeInstruction> AssassinBladePullPointTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = AccessTools.Field(typeof(PhysGrabber), nameof(PhysGrabber.physGrabPointPullerPosition));
            MethodInfo replacement = AccessTools.Method(typeof(Plugin), nameof(AssassinBladePullPoint)); int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
                { instruction.opcode = OpCodes.Call; instruction.operand = replacement; count++; }
                yield return instruction;
            }
            // This check runs only after the whole method has been enumerated. Zero or several
            // matches throw, so the patch fails instead of being applied in the wrong place.
            if (count != 1) throw new InvalidOperationException("Assassin knife pull-point hook mismatch.");
        }
        /// <summary>
        /// Pulls the grab pull point back toward the camera. The shift is the point's depth along
        /// the view beyond 0.35, clamped to the range 0 to 0.35. Examples: a depth of 1.0 moves
        /// back 0.35 to end at 0.65, a depth of 0.5 moves back 0.15 to end at 0.35, and a depth of
        /// 0.3 stays where it is.
        /// </summary>
        private static Vector3 AssassinBladePullPoint(PhysGrabber grabber)
        {
            Vector3 original = grabber.physGrabPointPullerPosition;
            // Leaves the value unchanged unless this is the owner's own grabber, the grabber's
            // held object (read by reflection) is the blade, and the blade is currently held under
            // local authority.
            Plugin plugin = Current; if (!plugin || !plugin.GunKataAuthority || !plugin.gunKataOwner || plugin.gunKataGun == null || !plugin.gunKataGun.Phys || plugin.gunKataOwner.physGrabber != grabber || assassinHeldPhysField == null || assassinHeldPhysField.GetValue(grabber) as PhysGrabObject != plugin.gunKataGun.Phys || !plugin.GunKataHeld()) return original;
            Transform view = plugin.gunKataOwner.localCamera ? plugin.gunKataOwner.localCamera.GetOverrideTransform() : null;
            if (!view || !Finite(original) || !Finite(view.position) || !Finite(view.forward)) return original;
            float depth = Vector3.Dot(original - view.position, view.forward) - 0.35f;
            return original - view.forward * Mathf.Min(0.35f, Mathf.Max(0f, depth));
        }
        /// <summary>
        /// The bonus counts as live only while it still refers to the current StatsManager's climb
        /// dictionary; a replaced dictionary means the saved bonus is stale.
        /// </summary>
        private bool AssassinClimbSaveActive(StatsManager stats)
        { return assassinClimb != null && stats && ReferenceEquals(assassinClimb.Values, stats.playerUpgradeTumbleClimb); }
        private void TickAssassinClimb(PlayerAvatar player)
        {
            // Only the current Scout assignment may have the temporary save mutation.
            if (assassinClimb != null && (!AssassinClimbSaveActive(StatsManager.instance) || assassinClimb.Player != gunKataSelected)) StopAssassinClimb();
            // Grants the bonus only when none is active and the player is valid, has spawned as an
            // upgrade recipient, and the health readiness delay has passed.
            if (assassinClimb != null || !GunKataAuthority || gunKataLeaving || !player || !native.CanUse(player) || !StatsManager.instance || !PunManager.instance || !(bool)upgradeRecipientSpawned.GetValue(player) || Time.timeAsDouble < assassinRoleHealthReadyAt) return;
            // A missing entry is treated as 0, and checked arithmetic throws rather than wrapping
            // on overflow.
            Dictionary<string,int> values = StatsManager.instance.playerUpgradeTumbleClimb; values.TryGetValue(gunKataSelected, out int saved); values[gunKataSelected] = checked(saved + 1);
            // The room is stored so StopAssassinClimb syncs removal only in the room where the
            // bonus was granted.
            assassinClimb = new BirdBonus(gunKataSelected, values, 1); assassinClimbRoom = native.Room; SyncAssassinClimb(assassinClimb, 1);
        }
        /// <summary>
        /// Sends a climb change through the game's upgrade path. During the
        /// UpgradePlayerTumbleClimb call the dictionary holds the value before the change; for
        /// example, a displayed 3 with delta 1 is 2 during the call. The finally block puts 3 back
        /// even if the call throws.
        /// </summary>
        private static void SyncAssassinClimb(BirdBonus bonus, int delta)
        {
            int displayed = bonus.Current;
            try { bonus.Values[bonus.Player] = displayed - delta; PunManager.instance.UpgradePlayerTumbleClimb(bonus.Player, delta); }
            finally { bonus.Values[bonus.Player] = displayed; }
            // Other clients get the relative upgrade command first, then an absolute stat update
            // carrying the displayed value.
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView view = PunManager.instance.GetComponent<PhotonView>();
                view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, "TumbleClimb", delta);
                view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeTumbleClimb", bonus.Player, displayed);
            }
        }
        private void StopAssassinClimb()
        {
            BirdBonus bonus = assassinClimb; if (bonus == null) return;
            // Removal is broadcast only as host or in singleplayer, in the same room, and while
            // the same stats dictionary is live; otherwise only the local dictionary is reset.
            bool sync = AssassinClimbSaveActive(StatsManager.instance) && native != null && assassinClimbRoom == native.Room && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && PunManager.instance;
            assassinClimb = null; assassinClimbRoom = null;
            // The value without the bonus is written before the -1 sync, so SyncAssassinClimb
            // treats it as the displayed value.
            bonus.Values[bonus.Player] = bonus.WithoutBonus;
            if (sync) SyncAssassinClimb(bonus, -1);
        }
        private static void InitializeAssassinDamageFields()
        {
            // Fails early with MissingFieldException if any reflected field used for damage
            // attribution could not be resolved.
            foreach (FieldInfo field in new[] { assassinDamageOwner, assassinDamageOverride, assassinEnemyHealthOwner, assassinEnemyTarget, assassinEnemyVision }) if (field == null) throw new MissingFieldException("Scout damage attribution API changed.");
        }
        private void InitializeAssassinDamagePatches()
        {
            // The hit and collision hooks are prefix/finalizer pairs so that a scope pushed before
            // the original method is always popped, even when it throws.
            assassinPatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(AssassinHitHooks), nameof(AssassinHitHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AssassinHitHooks), nameof(AssassinHitHooks.Finalizer)));
            assassinPatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"), prefix: new HarmonyMethod(typeof(AssassinCollisionHooks), nameof(AssassinCollisionHooks.Prefix)), finalizer: new HarmonyMethod(typeof(AssassinCollisionHooks), nameof(AssassinCollisionHooks.Finalizer)));
            assassinPatches.Patch(AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.Hurt)), prefix: new HarmonyMethod(typeof(Plugin), nameof(AssassinDamagePrefix)));
            // The method is looked up by name and patched only if it exists, so its absence is not
            // an error.
            MethodInfo ninja = AccessTools.Method("REPOJP.StageRoles.UtilityRoleRuntime:ShouldDelayNinjaVision");
            if (ninja != null) assassinPatches.Patch(ninja, postfix: new HarmonyMethod(typeof(Plugin), nameof(AssassinNinjaPostfix)));
        }
        /// <summary>
        /// Forces the result to false for a player in snake stealth.
        /// </summary>
        private static void AssassinNinjaPostfix(PlayerAvatar player, ref bool __result) { if (Current && Current.IsSnakeStealth(player)) __result = false; }
        /// <summary>
        /// Works out which player caused a hit, taking the first match in this order: a melee
        /// weapon source, the player's own tumble collider, the reflected override field, the first
        /// player grabbing the object, the reflected owner field, and finally the object's last
        /// holder.
        /// </summary>
        private PlayerAvatar AssassinAttackOwner(HurtCollider hit)
        {
            MeleeSpecialistWeaponSource weapon = hit.GetComponent<MeleeSpecialistWeaponSource>(); if (weapon && weapon.Player) return weapon.Player;
            PlayerTumble tumble = hit.GetComponentInParent<PlayerTumble>(); if (tumble && tumble.hurtCollider == hit) return tumble.playerAvatar;
            if (assassinDamageOverride.GetValue(hit) is PlayerAvatar marked && marked) return marked;
            PhysGrabObject result = hit.GetComponentInParent<PhysGrabObject>(); if (result && result.playerGrabbing.Count > 0) return result.playerGrabbing[0].playerAvatar;
            if (assassinDamageOwner.GetValue(hit) is PlayerAvatar owner && owner) return owner; return result ? meleeSpecialistLastHolder.GetValue(result) as PlayerAvatar : null;
        }
        /// <summary>
        /// A hit counts as firearm damage when it comes from a gun bullet, or from a laser that
        /// belongs to a laser gun or laser cart.
        /// </summary>
        private static bool AssassinFirearmHit(HurtCollider hit)
        {
            if (hit.GetComponentInParent<ItemGunBullet>()) return true;
            SemiLaser laser = hit.GetComponentInParent<SemiLaser>(); if (!laser) return false;
            ItemGunLaser firearm = hit.GetComponentInParent<ItemGunLaser>(); if (firearm && firearm.semiLaser == laser) return true;
            ItemCartLaser vehicle = hit.GetComponentInParent<ItemCartLaser>(); return vehicle && vehicle.semiLaser == laser;
        }
        /// <summary>
        /// Non-Scouts are never unaware targets. Awareness is judged from three inputs: whether the
        /// enemy's vision has triggered on this player's view ID, whether the enemy's target is
        /// this player, and whether it is in a chase state.
        /// </summary>
        private bool AssassinUnaware(Enemy enemy, PlayerAvatar player)
        {
            if (!enemy || !IsAssassin(player)) return false;
            EnemyVision vision = assassinEnemyVision.GetValue(enemy) as EnemyVision;
            bool triggered = vision && vision.VisionTriggered.TryGetValue(player.photonView.ViewID, out bool value) && value;
            bool focused = assassinEnemyTarget.GetValue(enemy) == player;
            bool alert = enemy.CheckChase() || enemy.CurrentState == EnemyState.ChaseBegin || enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChaseSlow;
            return AssassinRules.Unaware(triggered, focused, alert);
        }
        private static void AssassinAttackPrefix(HurtCollider __instance, Enemy __0, out bool __state)
        {
            // __state stays false on early exit, so the finalizer pops only scopes that this
            // prefix pushed.
            __state = false; Plugin plugin = Current; if (!plugin || !plugin.hostReady || !plugin.modEnabled.Value) return;
            // Death-pit and enemy-kill colliders are never credited to a player.
            PlayerAvatar player = __instance.deathPit || __instance.enemyKill ? null : plugin.AssassinAttackOwner(__instance);
            plugin.assassinDamageScopes.Push(new Plugin.AssassinDamageScope { Player = player, Target = __0, Unaware = plugin.AssassinUnaware(__0, player), Firearm = AssassinFirearmHit(__instance) }); __state = true;
        }
        /// <summary>
        /// Collision damage scopes carry only the player, which is the first grabber or else the
        /// last holder. Target and Unaware are left unset, so the damage prefix applies to any
        /// enemy and judges awareness at hit time.
        /// </summary>
        private static void AssassinCollisionPrefix(PhysGrabObjectImpactDetector __instance, out bool __state)
        {
            __state = false; Plugin plugin = Current; if (!plugin || !plugin.hostReady || !plugin.modEnabled.Value) return;
            PhysGrabObject item = __instance.GetComponent<PhysGrabObject>();
            PlayerAvatar player = item && item.playerGrabbing.Count > 0 ? item.playerGrabbing[0].playerAvatar : item ? meleeSpecialistLastHolder.GetValue(item) as PlayerAvatar : null;
            plugin.assassinDamageScopes.Push(new Plugin.AssassinDamageScope { Player = player }); __state = true;
        }
        /// <summary>
        /// Returning the exception unchanged rethrows it after the scope has been popped, which
        /// keeps the stack balanced.
        /// </summary>
        private static Exception AssassinAttackFinalizer(bool __state, Exception __exception)
        { if (__state && Current && Current.assassinDamageScopes.Count > 0) Current.assassinDamageScopes.Pop(); return __exception; }
        /// <summary>
        /// Rescales Scout damage using the innermost scope. Non-positive damage, an empty stack and
        /// non-Scout attackers pass through unchanged.
        /// </summary>
        private static void AssassinDamagePrefix(EnemyHealth __instance, ref int _damage)
        {
            Plugin plugin = Current; if (!plugin || _damage <= 0 || plugin.assassinDamageScopes.Count == 0) return;
            Plugin.AssassinDamageScope scope = plugin.assassinDamageScopes.Peek(); if (!plugin.IsAssassin(scope.Player)) return;
            // A scope aimed at one enemy leaves damage to any other enemy unchanged.
            Enemy enemy = assassinEnemyHealthOwner.GetValue(__instance) as Enemy; if (scope.Target && scope.Target != enemy) return;
            bool unaware = scope.Unaware ?? plugin.AssassinUnaware(enemy, scope.Player);
            _damage = AssassinRules.Damage(_damage, scope.Firearm, unaware);
        }
        /// <summary>
        /// Resolves the tracker parameter's player field and the bot's target field, then adds
        /// postfixes that hide stealthed players from each detection check.
        /// </summary>
        private void InitializeAssassinMuseum()
        {
            Type type = typeof(MuseumMegaSemiBot);
            MethodInfo moving = AccessTools.Method(type, "TrackerPlayerMoving") ?? throw new MissingMethodException(type.Name, "TrackerPlayerMoving");
            assassinMuseumTrackerPlayer = AccessTools.Field(moving.GetParameters()[0].ParameterType, "player");
            assassinMuseumTargetPlayer = AccessTools.Field(type, "targetPlayer");
            if (assassinMuseumTrackerPlayer == null || assassinMuseumTargetPlayer == null) throw new MissingFieldException("Museum Mega Semibot player detection changed.");
            foreach (string method in new[] { "PlayerInActivationBox", "PlayerInBotRoom" })
                gunKataPatches.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(Plugin), nameof(AssassinMuseumPlayerPostfix)));
            gunKataPatches.Patch(moving, postfix: new HarmonyMethod(typeof(Plugin), nameof(AssassinMuseumMovingPostfix)));
            gunKataPatches.Patch(AccessTools.Method(type, "TargetValid"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AssassinMuseumTargetPostfix)));
        }
        private static void AssassinMuseumPlayerPostfix(PlayerAvatar __0, ref bool __result) { if (Current && Current.IsSnakeStealth(__0)) __result = false; }
        private static void AssassinMuseumMovingPostfix(object __0, ref bool __result) { if (Current && Current.IsSnakeStealth(__0 == null ? null : assassinMuseumTrackerPlayer.GetValue(__0) as PlayerAvatar)) __result = false; }
        private static void AssassinMuseumTargetPostfix(MuseumMegaSemiBot __instance, ref bool __result) { if (Current && Current.IsSnakeStealth(assassinMuseumTargetPlayer.GetValue(__instance) as PlayerAvatar)) __result = false; }
        /// <summary>
        /// True only while the ledger and the snapshot of StatsManager both still refer to the live
        /// instance and its health dictionary.
        /// </summary>
        private bool AssassinHealthCurrent => assassinRoleHealth != null && assassinRoleHealthStats && ReferenceEquals(assassinRoleHealthStats, StatsManager.instance) && ReferenceEquals(assassinRoleHealth.Values, assassinRoleHealthStats.playerUpgradeHealth);
        private void TickAssassinHealth(PlayerAvatar player)
        {
            // All of these must hold before health levels are hidden: authority, a generated
            // non-menu level, ready player health, a spawned upgrade recipient, and no upgrade
            // restart in progress.
            bool ready = GunKataAuthority && !gunKataLeaving && player && StatsManager.instance && PunManager.instance && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && player.playerHealth && (bool)healthReady.GetValue(player.playerHealth) && (bool)upgradeRecipientSpawned.GetValue(player);
            // Not being ready, or any change of stats, avatar, room or level, restores the
            // existing ledger; if still ready, a new ledger is built below.
            if (!ready || (assassinRoleHealth != null && (!AssassinHealthCurrent || assassinRoleHealthAvatar != player || assassinRoleHealthRoom != native.Room || assassinRoleHealthStage != LevelGenerator.Instance))) { StopAssassinHealth(); if (!ready) return; }
            // A new avatar or level starts a 0.5-second wait before health is touched, and
            // TickAssassinClimb waits on the same time.
            if (assassinRoleHealthAvatar != player || assassinRoleHealthStage != LevelGenerator.Instance) { assassinRoleHealthAvatar = player; assassinRoleHealthStage = LevelGenerator.Instance; assassinRoleHealthReadyAt = Time.timeAsDouble + 0.5; }
            if (Time.timeAsDouble < assassinRoleHealthReadyAt) return;
            if (assassinRoleHealth == null) { assassinRoleHealthStats = StatsManager.instance; assassinRoleHealthRoom = native.Room; assassinRoleHealth = new AgentUpgradeLedger(gunKataSelected, "Health", assassinRoleHealthStats.playerUpgradeHealth); }
            // Hides any levels beyond what MageRules allows by applying a negative change.
            int excess = MageRules.LevelsToHide(assassinRoleHealth.Current, assassinRoleHealth.Hidden); if (excess > 0) ChangeAssassinHealth(-excess);
        }
        private void ChangeAssassinHealth(int delta)
        {
            AgentUpgradeLedger ledger = assassinRoleHealth; if (ledger == null || delta == 0) return;
            // The new level is clamped at 0. Example: displayed 3 with delta -5 stores 0, and the
            // ledger then reports how many levels were actually removed.
            int displayed = ledger.Current; int actual = Math.Max(0, displayed + delta); ledger.Values[ledger.Player] = actual;
            int actualDelta = delta < 0 ? -ledger.RecordRemoved(displayed) : ledger.RecordRestored(displayed); if (actualDelta == 0) return;
            // Multiplayer requires a valid sync view and sends the absolute level, not the delta.
            if (SemiFunc.IsMultiplayer()) { PhotonView view = PunManager.instance.GetComponent<PhotonView>(); if (!view || view.ViewID <= 0) throw new InvalidOperationException("Assassin upgrade sync view unavailable."); view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current); }
            // Preserve damage already taken.
            if (assassinRoleHealthAvatar && assassinRoleHealthAvatar.playerHealth)
            { int max = Math.Max(1, native.MaxHealth(assassinRoleHealthAvatar) + actualDelta * 20); SetTankHealth(assassinRoleHealthAvatar, Math.Min(native.Health(assassinRoleHealthAvatar), max), max, false); }
        }
        private void StopAssassinHealth()
        {
            AgentUpgradeLedger ledger = assassinRoleHealth;
            try
            {
                // Hidden levels are given back through a real sync only as host or in
                // singleplayer, in the same room, and with the same live stats.
                if (ledger != null && ledger.Hidden > 0 && AssassinHealthCurrent && native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && assassinRoleHealthRoom == native.Room && PunManager.instance) ChangeAssassinHealth(ledger.Hidden);
            }
            catch (Exception e) { Logger.LogError("Assassin Health-upgrade restoration: " + e); }
            finally { ledger?.RestoreDictionaryOnly(); assassinRoleHealth = null; assassinRoleHealthStats = null; assassinRoleHealthAvatar = null; assassinRoleHealthRoom = assassinRoleHealthStage = null; }
        }
        /// <summary>
        /// Health save protection applies only to the tracked stats instance, and only while levels
        /// are actually hidden.
        /// </summary>
        private bool AssassinHealthSaveActive(StatsManager stats)
        { return AssassinHealthCurrent && ReferenceEquals(stats, assassinRoleHealthStats) && assassinRoleHealth.Hidden > 0; }
        /// <summary>
        /// An enemy is a live target only if it and its parent are active, the parent has spawned,
        /// and its health is above 0 and not dead or dying, all read through reflected fields.
        /// </summary>
        private bool AssassinTargetAlive(Enemy enemy)
        {
            if (!enemy || !enemy.gameObject.activeInHierarchy) return false;
            EnemyParent parent = assassinTargetParent.GetValue(enemy) as EnemyParent;
            if (!parent || !parent.gameObject.activeInHierarchy || !(bool)assassinTargetSpawned.GetValue(parent)) return false;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            return health && (int)bomberHealth.GetValue(health) > 0 && !(bool)bomberDead.GetValue(health) && !(bool)bomberDying.GetValue(health);
        }
        private static bool AssassinVeteran(Enemy enemy)
        {
            // While the lookup is unresolved it is retried at most once every 5 seconds.
            if (assassinVeteranLookup == null && Time.timeAsDouble >= assassinVeteranLookupAt)
            {
                assassinVeteranLookupAt = Time.timeAsDouble + 5.0;
                Type type = AccessTools.TypeByName("VeteranEnemies.Plugin"); if (type != null) assassinVeteranLookup = AccessTools.Method(type, "Elite", new[] { typeof(Enemy) });
                // If the type exists but its method is missing, this throws instead of quietly
                // treating every enemy as non-veteran.
                if (type != null && assassinVeteranLookup == null) throw new MissingMethodException("VeteranEnemies.Plugin.Elite: veteran identification unavailable.");
            }
            // An enemy is a veteran when the looked-up method returns a non-null value for it.
            return assassinVeteranLookup != null && assassinVeteranLookup.Invoke(null, new object[] { enemy }) != null;
        }
        /// <summary>
        /// Sparky logic runs only for the host or in singleplayer, in the current session's room,
        /// with no recorded battery error.
        /// </summary>
        private bool BatteryAuthority => enabled && hostReady && modEnabled.Value && native != null && batteryError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
        private void InitializeBattery()
        {
            try
            {
                // Validates every reflected member up front so any missing one disables Sparky
                // before anything is patched.
                if (batterySprint == null || birdInput == null || birdVelocity == null || birdGrounded == null || birdTumbling == null || healthReady == null || upgradeRecipientSpawned == null || agentUpgradeRestarting == null) throw new MissingMemberException("Sparky movement/health API changed.");
                RequiredField(typeof(PhysGrabber), nameof(PhysGrabber.grabbedPhysGrabObject));
                RequiredField(typeof(ItemBattery), "itemAttributes");
                RequiredMethod(typeof(ItemBattery), "ReceiveCharge");
                RequiredMethod(typeof(ItemBattery), "BatteryBarsGet");
                RequiredMethod(typeof(ItemBattery), "BatteryFullPercentChange");
                batteryPatches = new Harmony("Guest-Role.Battery");
                // Level changes, restarts, progress resets and scene switches all run the same
                // cleanup prefix.
                foreach (string method in new[] { nameof(RunManager.ChangeLevel), nameof(RunManager.RestartScene), nameof(RunManager.ResetProgress) })
                    batteryPatches.Patch(AccessTools.Method(typeof(RunManager), method), prefix: new HarmonyMethod(typeof(Plugin), nameof(BatteryScenePrefix)));
                batteryPatches.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch)), prefix: new HarmonyMethod(typeof(Plugin), nameof(BatteryScenePrefix)));
                InitializeSparkyCombat();
                InitializeSparkyEquipment();
                InitializeSparkyChargeTransfer();
            }
            catch (Exception e) { batteryPatches?.UnpatchSelf(); FailBattery(e); }
        }
        private static void BatteryScenePrefix()
        {
            // Cleanup runs only on the host or in singleplayer, marking Sparky as leaving and
            // releasing its equipment, gun, health and targets.
            Plugin plugin = Current; if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            plugin.ExitSparkyEquipment(); plugin.ReleaseSparkyGun(); plugin.batteryLeaving = true; plugin.StopBatteryHealth(); plugin.ResetBatteryTargets();
        }
        private void SelectBattery(string id)
        {
            // Reselecting the same id keeps the current state; a new id tears down all per-player
            // Sparky state before the switch.
            if (batterySelected == id) return;
            CleanupSparkyEquipment(); sparkyProdTransportSlot = -1; sparkyProdTransportOwner = null;
            ReleaseSparkyGun();
            StopBatteryHealth(); batterySelected = id; batteryOwner = null; batteryMovement.Reset(); ResetBatteryTargets();
        }
        private void FailBattery(Exception e)
        {
            // Only the first failure is recorded and logged, and a non-null error turns
            // BatteryAuthority off; the cleanup below runs on every call.
            if (batteryError == null) { batteryError = e.GetBaseException().Message; Logger.LogError("Sparky stopped; other roles retained: " + e); }
            CleanupSparkyEquipment();
            ReleaseSparkyGun();
            StopBatteryHealth(); batteryMovement.Reset(); ResetBatteryTargets();
        }
    }
}
