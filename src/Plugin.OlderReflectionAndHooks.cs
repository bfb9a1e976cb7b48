/*
 * Holds the patch-registration helpers, the Harmony hook classes and the cached reflection handles
 * that the rest of the partial Plugin class relies on. cu, dh and di turn hook method names into
 * HarmonyMethod objects and apply them through the eaterPatches and tankPatches instances. Each
 * hook class passes a value from its Prefix to its Finalizer through Harmony's __state parameter.
 * The Finalizer therefore runs after the patched game method even when that method throws, and can
 * undo what the Prefix changed. The static fields resolve private game members by name once, when
 * the type is initialized, so later hook code can read and write them without repeating the
 * lookup.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Patches the method that RequiredMethod resolves from type and method name, using hooks
        /// looked up by name on EaterHooks. A null prefix or postfix name becomes a null
        /// HarmonyMethod, so that slot is left unpatched. For example, cu(t, "Update", postfix:
        /// "After") installs only a postfix.
        /// </summary>
        private void cu(Type type, string method, string prefix = null, string postfix = null) { eaterPatches.Patch(RequiredMethod(type, method), prefix == null ? null : new HarmonyMethod(typeof(EaterHooks), prefix), postfix == null ? null : new HarmonyMethod(typeof(EaterHooks), postfix)); }
        /// <summary>
        /// Records a role change held in a ref string and resets vulnerability for both the old and
        /// the new name. Equal values return at once, so repeated calls with an unchanged role
        /// never reset anything. For example, old "Tank" and current "Medic" call Reset("Tank") and
        /// then Reset("Medic"), and only afterwards assign "Medic" to old. Both resets see the old
        /// value because the assignment comes last.
        /// </summary>
        private void dg(ref string old, string current) { if (old == current) return; roleVulnerability.Reset(old); roleVulnerability.Reset(current); old = current; }
        /// <summary>
        /// Patches a method on tankPatches with prefix, postfix and finalizer hooks taken from
        /// Plugin itself, and passes no transpiler. Unlike cu, it looks the target up directly with
        /// AccessTools.Method, and any hook name left null is skipped through di.
        /// </summary>
        private void dh(Type type, string method, string prefix = null, string postfix = null, string finalizer = null) { tankPatches.Patch(AccessTools.Method(type, method), di(prefix), di(postfix), null, di(finalizer)); }
        /// <summary>
        /// Maps a hook name to a HarmonyMethod on the Plugin type, or null when no name is given.
        /// Harmony treats a null HarmonyMethod as "no patch of this kind".
        /// </summary>
        internal static HarmonyMethod di(string name) { return name == null ? null : new HarmonyMethod(typeof(Plugin), name); }
        /// <summary>
        /// Per-call record created by AgentEnergyHooks.Prefix and read by its Finalizer. It is also
        /// pushed onto the owner's agentEnergyScopes stack while the patched method runs.
        /// </summary>
        private sealed class AgentEnergyScope
        {
            internal Plugin Owner;
            internal ItemBattery Battery;
            internal ItemGun Gun;
            internal PlayerAvatar Player;
            /// <summary>
            /// The gun's batteryDrain as it was before the Prefix changed it. It is 0 when the
            /// patched component is not an ItemGun, and the Finalizer writes it back.
            /// </summary>
            internal float OriginalDrain;
            /// <summary>
            /// True when the last holder counts as an assassin and the object has no
            /// ItemGunRevolver component. Only then is the drain lowered and later restored.
            /// </summary>
            internal bool Reduced;
        }
        private static class AgentEnergyHooks
        {
            /// <summary>
            /// Runs before the patched component's method. __instance is the component, and the out
            /// scope reaches the Finalizer.
            /// </summary>
            internal static void Prefix(Component __instance, out AgentEnergyScope __state)
            {
                // Assigned first, so every early return leaves a null state and the Finalizer then
                // does nothing.
                __state = null;
                Plugin owner = Plugin.Current;
                // The scope is only created while a Plugin instance is live, a GameManager exists,
                // and this client is the master or playing alone. The checks use Unity's object
                // truthiness, so a destroyed plugin also fails.
                if (!owner || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                PhysGrabObject prop = __instance.GetComponent<PhysGrabObject>();
                // The holder is read from the private lastPlayerGrabbing field of the
                // PhysGrabObject on the same object. It is null when there is no such component or
                // when the field holds no PlayerAvatar.
                PlayerAvatar holder = prop ? Plugin.meleeSpecialistLastHolder.GetValue(prop) as PlayerAvatar : null;
                ItemGun gun = __instance as ItemGun;
                // Reduced combines the holder's assassin check with the absence of a revolver
                // component. Reduced can therefore be true for a battery item that is not a gun,
                // and then no drain is changed.
                AgentEnergyScope scope = new AgentEnergyScope { Owner = owner, Battery = __instance.GetComponent<ItemBattery>(), Gun = gun, Player = holder, OriginalDrain = gun ? gun.batteryDrain : 0f, Reduced = owner.IsAssassin(holder) && !__instance.GetComponent<ItemGunRevolver>() };
                // Pushed before __state is set and before the drain is changed, so the scope is
                // already on the stack for the whole of the original method.
                owner.agentEnergyScopes.Push(scope);
                __state = scope;
                // The lowered drain lasts only for this call. For example, an original drain of 5
                // is replaced by SpendAmount(5) and goes back to 5 in the Finalizer.
                if (scope.Reduced && gun)
                    gun.batteryDrain = AgentEnergyRules.SpendAmount(scope.OriginalDrain);
            }
            /// <summary>
            /// Harmony runs this after the original method whether it returned normally or threw.
            /// The exception it returns is the one that propagates.
            /// </summary>
            internal static Exception Finalizer(AgentEnergyScope __state, Exception __exception)
            {
                if (__state == null) return __exception;
                // Restores the exact drain captured by the Prefix, so a change made inside the
                // original call does not persist past it.
                if (__state.Reduced && __state.Gun) __state.Gun.batteryDrain = __state.OriginalDrain;
                // Pops only when this scope is on top of the stack. A scope that is not on top is
                // left in place instead of removing some other call's entry.
                if (__state.Owner.agentEnergyScopes.Count > 0 && __state.Owner.agentEnergyScopes.Peek() == __state) __state.Owner.agentEnergyScopes.Pop();
                // Returning the incoming exception unchanged lets any failure in the patched
                // method propagate. A null value means nothing was thrown.
                return __exception;
            }
        }
        /// <summary>
        /// Pairs a player with a room reference that is held as a plain object.
        /// </summary>
        private sealed class AgentPendingDraw
        {
            internal PlayerAvatar Owner;
            internal object Room;
        }
        /// <summary>
        /// Per-hit data for assassin damage: the attacking player, the enemy hit, and whether the
        /// attack was made with a firearm.
        /// </summary>
        private sealed class AssassinDamageScope
        {
            internal PlayerAvatar Player;
            internal Enemy Target;
            /// <summary>
            /// Nullable, so a scope can carry no answer as well as a true or false one.
            /// </summary>
            internal bool? Unaware;
            internal bool Firearm;
        }
        /// <summary>
        /// Wraps the HurtCollider hit path. __0 is Harmony's positional name for the patched
        /// method's first argument, which here is the Enemy being hit.
        /// </summary>
        private static class AssassinHitHooks
        {
            /// <summary>
            /// Delegates to AssassinAttackPrefix. The bool it sets is handed back by Harmony to
            /// this class's Finalizer.
            /// </summary>
            internal static void Prefix(HurtCollider __instance, Enemy __0, out bool __state) { AssassinAttackPrefix(__instance, __0, out __state); }
            internal static Exception Finalizer(bool __state, Exception __exception) { return AssassinAttackFinalizer(__state, __exception); }
        }
        /// <summary>
        /// Covers impact-detector collisions and shares AssassinAttackFinalizer with the hit hooks,
        /// so the bool state carries the same meaning on both paths.
        /// </summary>
        private static class AssassinCollisionHooks
        {
            internal static void Prefix(PhysGrabObjectImpactDetector __instance, out bool __state) { AssassinCollisionPrefix(__instance, out __state); }
            /// <summary>
            /// Returns whatever AssassinAttackFinalizer returns, so that method decides whether the
            /// original exception propagates.
            /// </summary>
            internal static Exception Finalizer(bool __state, Exception __exception) { return AssassinAttackFinalizer(__state, __exception); }
        }
        /// <summary>
        /// Brackets a PlayerAvatar method. A float? state lets the prefix signal "nothing stored"
        /// as null, separately from a stored value.
        /// </summary>
        private static class AssassinMovementHooks
        {
            internal static void Prefix(PlayerAvatar __instance, out float? __state) { AssassinMovementPrefix(__instance, out __state); }
            /// <summary>
            /// Also receives __instance, so the finalizer can act on the same avatar the prefix
            /// saw.
            /// </summary>
            internal static Exception Finalizer(PlayerAvatar __instance, float? __state, Exception __exception) { return AssassinMovementFinalizer(__instance, __state, __exception); }
        }
        /// <summary>
        /// Same bracket pattern as the movement hooks, applied to PlayerVoiceChat. The voice
        /// instance is passed to both halves.
        /// </summary>
        private static class AssassinVoiceHooks
        {
            internal static void Prefix(PlayerVoiceChat __instance, out float? __state) { AssassinVoicePrefix(__instance, out __state); }
            internal static Exception Finalizer(PlayerVoiceChat __instance, float? __state, Exception __exception) { return AssassinVoiceFinalizer(__instance, __state, __exception); }
        }
        /// <summary>
        /// Holds two nested dictionary trees keyed by string, an original and a copy, with int
        /// values at the inner level.
        /// </summary>
        private sealed class BirdSaveState
        {
            internal SortedDictionary<string, Dictionary<string, int>> Original;
            internal SortedDictionary<string, Dictionary<string, int>> Copy;
        }
        /// <summary>
        /// Each field below is a FieldInfo, PropertyInfo or MethodInfo for a private game member,
        /// resolved by name once during static initialization. The name prefix groups handles by
        /// the role code that uses them.
        /// </summary>
        private static readonly FieldInfo agentEnergyBars = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
        private static readonly FieldInfo agentInventoryHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo agentInventoryInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        private static readonly FieldInfo agentInventoryState = AccessTools.Field(typeof(ItemEquippable), "currentState");
        private static readonly FieldInfo agentInventoryUnequipping = AccessTools.Field(typeof(ItemEquippable), "isUnequipping");
        private static readonly FieldInfo agentInventoryForcedUnequip = AccessTools.Field(typeof(ItemEquippable), "isForceUnequipping");
        private static readonly MethodInfo agentInventoryStateRpc = AccessTools.Method(typeof(ItemEquippable), "RPC_UpdateItemState");
        private static readonly FieldInfo agentMapActive = AccessTools.Field(typeof(MapToolController), "Active");
        private static readonly FieldInfo agentSpeaking = AccessTools.Field(typeof(TTSVoice), "isSpeaking");
        /// <summary>
        /// Several groups keep their own handle for the same member. For example, agentEnemyHealth,
        /// bomberHealth and comboHealth all name EnemyHealth.healthCurrent.
        /// </summary>
        private static readonly FieldInfo agentEnemySpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo agentEnemyDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo agentEnemyDying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        private static readonly FieldInfo agentEnemyHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// Four upgrade names kept as plain strings rather than reflection handles.
        /// </summary>
        private static readonly string[] agentSuspendedUpgradeNames = new[] { "Strength", "Range", "Throw", "Speed" };
        private static readonly FieldInfo agentUpgradeRestarting = AccessTools.Field(typeof(RunManager), "restarting");
        /// <summary>
        /// Handles used by the assassin hooks: the voice chat's avatar, the noise timers on both
        /// avatar and voice chat, posture flags, damage ownership and enemy targeting.
        /// </summary>
        private static readonly FieldInfo assassinVoiceOwner = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");
        private static readonly FieldInfo assassinAvatarNoise = AccessTools.Field(typeof(PlayerAvatar), "investigateTimer");
        private static readonly FieldInfo assassinVoiceNoise = AccessTools.Field(typeof(PlayerVoiceChat), "investigateTimer");
        private static readonly FieldInfo assassinCrawl = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo assassinCrouch = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo assassinTumble = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        /// <summary>
        /// playerCausingHurt and playerCausingHurtOverride are separate HurtCollider fields, so
        /// code that needs the causing player can read either one.
        /// </summary>
        private static readonly FieldInfo assassinDamageOwner = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
        private static readonly FieldInfo assassinDamageOverride = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
        private static readonly FieldInfo assassinEnemyHealthOwner = AccessTools.Field(typeof(EnemyHealth), "enemy");
        private static readonly FieldInfo assassinEnemyTarget = AccessTools.Field(typeof(Enemy), "TargetPlayerAvatar");
        private static readonly FieldInfo assassinEnemyVision = AccessTools.Field(typeof(Enemy), "Vision");
        /// <summary>
        /// Refers to the same StatsManager.dictionaryOfDictionaries member as
        /// trapperChargeDictionaries.
        /// </summary>
        private static readonly FieldInfo birdStats = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo birdTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo birdGrounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");
        private static readonly FieldInfo birdTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo birdInput = AccessTools.Field(typeof(PlayerAvatar), "InputDirectionRaw");
        private static readonly FieldInfo birdVelocity = AccessTools.Field(typeof(PlayerAvatar), "rbVelocityRaw");
        private static readonly FieldInfo birdFallTimer = AccessTools.Field(typeof(PlayerAvatar), "fallDamageResetTimer");
        /// <summary>
        /// Private state of the tumble-wings upgrade logic: whether it has fetched, finished its
        /// late start, and how much remains on its timer.
        /// </summary>
        private static readonly FieldInfo wingsFetched = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "fetchComplete");
        private static readonly FieldInfo wingsReady = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "lateStartDone");
        private static readonly FieldInfo wingsTimer = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "tumbleWingTimer");
        private static readonly FieldInfo tumbleTriggered = AccessTools.Field(typeof(PlayerTumble), "isPlayerInputTriggered");
        private static readonly FieldInfo tumbleForced = AccessTools.Field(typeof(PlayerTumble), "tumbleOverride");
        /// <summary>
        /// Resolved with AccessTools.Property because the member is a property, not a field.
        /// </summary>
        private static readonly PropertyInfo wingsPink = AccessTools.Property(typeof(PlayerAvatar), "upgradeTumbleWingsVisualsPink");
        /// <summary>
        /// Melee handles: swing and hit timing, durability drain, grab points, healthy and broken
        /// meshes, equip flags, and a reset method.
        /// </summary>
        private static readonly FieldInfo bladerNewSwing = AccessTools.Field(typeof(ItemMelee), "newSwing");
        private static readonly FieldInfo bladerHitTimer = AccessTools.Field(typeof(ItemMelee), "hitTimer");
        private static readonly FieldInfo bladerInventorySlot = AccessTools.Field(typeof(ItemEquippable), "inventorySpotIndex");
        private static readonly FieldInfo bladerForce = AccessTools.Field(typeof(HurtCollider), "applyForce");
        private static readonly FieldInfo bladerTorque = AccessTools.Field(typeof(HurtCollider), "applyTorque");
        private static readonly FieldInfo bladerEnemyBody = AccessTools.Field(typeof(EnemyRigidbody), "enemy");
        private static readonly FieldInfo bladerImpactDrain = AccessTools.Field(typeof(ItemMelee), "durabilityDrain");
        private static readonly FieldInfo bladerSprinting = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        /// <summary>
        /// A MethodInfo, so the HurtCollider.EnemyHurt method can be invoked by reflection rather
        /// than only read.
        /// </summary>
        private static readonly MethodInfo bladerEnemyHit = AccessTools.Method(typeof(HurtCollider), "EnemyHurt");
        private static readonly FieldInfo bladerIsMelee = AccessTools.Field(typeof(PhysGrabObject), "isMelee");
        private static readonly FieldInfo bladerForceGrabPoint = AccessTools.Field(typeof(PhysGrabObject), "forceGrabPoint");
        private static readonly FieldInfo bladerMeleeGrabPoint = AccessTools.Field(typeof(ItemMelee), "forceGrabPoint");
        private static readonly FieldInfo bladerMeshHealthy = AccessTools.Field(typeof(ItemMelee), "meshHealthy");
        private static readonly FieldInfo bladerMeshBroken = AccessTools.Field(typeof(ItemMelee), "meshBroken");
        private static readonly FieldInfo bladerTakenNames = AccessTools.Field(typeof(StatsManager), "takenItemNames");
        private static readonly FieldInfo bladerEquipping = AccessTools.Field(typeof(ItemEquippable), "isEquipping");
        private static readonly FieldInfo bladerUnequipping = AccessTools.Field(typeof(ItemEquippable), "isUnequipping");
        private static readonly MethodInfo bladerResetSwing = AccessTools.Method(typeof(ItemMelee), "ResetForFreshUnequip");
        /// <summary>
        /// Explosion handles: the prefab, the owner override, the ruckus override, and the position
        /// where AssetManager parks disabled physics objects.
        /// </summary>
        private static readonly FieldInfo bomberPrefab = AccessTools.Field(typeof(ParticleScriptExplosion), "explosionPrefab");
        private static readonly FieldInfo bomberOwner = AccessTools.Field(typeof(ParticleScriptExplosion), "playerCausingHurtOverride");
        private static readonly FieldInfo bomberRuckus = AccessTools.Field(typeof(ParticleScriptExplosion), "playerHitFullRuckusOverride");
        private static readonly FieldInfo bomberParking = AccessTools.Field(typeof(AssetManager), "physDisabledPosition");
        private static readonly FieldInfo bomberHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo bomberDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo bomberDying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        private static readonly FieldInfo bomberEnemyHealth = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo bomberWipeDisabled = AccessTools.Field(typeof(RunManager), "allPlayersDeadCheckDisabled");
        /// <summary>
        /// GetMethod with this exact parameter list picks the PhotonView.RPC overload taking a
        /// method name, an RpcTarget and an object array. It yields null if no overload matches.
        /// </summary>
        private static readonly MethodInfo bomberRpc = typeof(PhotonView).GetMethod("RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        private static readonly FieldInfo bomberSupplySpot = AccessTools.Field(typeof(ItemEquippable), "equippedSpot");
        /// <summary>
        /// Despite its name, this handle refers to PlayerDeathHead.spectated.
        /// </summary>
        private static readonly FieldInfo burgerHeadConscious = AccessTools.Field(typeof(PlayerDeathHead), "spectated");
        private static readonly FieldInfo burgerCosmetics = AccessTools.Field(typeof(PlayerCosmetics), "cosmeticEquippedRaw");
        private static readonly FieldInfo burgerAssets = AccessTools.Field(typeof(MetaManager), "cosmeticAssets");
        private static readonly FieldInfo burgerHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo burgerHeadSetup = AccessTools.Field(typeof(PlayerDeathHead), "setup");
        private static readonly FieldInfo burgerHeadTriggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        /// <summary>
        /// The combo group reads current health, the enemy's Health component and the HasHealth
        /// flag.
        /// </summary>
        private static readonly FieldInfo comboHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo comboEnemyHealth = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo comboEnemyHasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        /// <summary>
        /// Also read by AgentEnergyHooks.Prefix to find who last held an item.
        /// </summary>
        private static readonly FieldInfo meleeSpecialistLastHolder = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        private static readonly FieldInfo meleeSpecialistGrabTimer = AccessTools.Field(typeof(PhysGrabObject), "grabbedTimer");
        private static readonly FieldInfo meleeSpecialistTumbleSetup = AccessTools.Field(typeof(PlayerTumble), "setup");
        private static readonly FieldInfo muscleAvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo muscleTumblePlayer = AccessTools.Field(typeof(PlayerTumble), "playerAvatar");
        /// <summary>
        /// Muscle handles for enemy grabbing: required force, the grabber's maximum force, release
        /// and shake timers, and stun and teleport state.
        /// </summary>
        private static readonly FieldInfo muscleEnemyRequiredForce = AccessTools.Field(typeof(EnemyRigidbody), "grabForceNeeded");
        private static readonly FieldInfo muscleGrabForceMax = AccessTools.Field(typeof(PhysGrabber), "forceMax");
        private static readonly FieldInfo muscleDuckStunTimer = AccessTools.Field(typeof(EnemyStateStunned), "stunTimer");
        private static readonly FieldInfo muscleBodyEnemy = AccessTools.Field(typeof(EnemyRigidbody), "enemy");
        private static readonly FieldInfo muscleElsaStun = AccessTools.Field(typeof(Enemy), "StateStunned");
        private static readonly FieldInfo muscleElsaTeleport = AccessTools.Field(typeof(Enemy), "TeleportedTimer");
        /// <summary>
        /// Lets code query EnemyElsa.IsBig through reflection.
        /// </summary>
        private static readonly MethodInfo muscleElsaIsBig = AccessTools.Method(typeof(EnemyElsa), "IsBig");
        private static readonly FieldInfo muscleReleaseTimer = AccessTools.Field(typeof(EnemyRigidbody), "grabReleaseRequestTimer");
        private static readonly FieldInfo muscleHasShake = AccessTools.Field(typeof(EnemyRigidbody), "hasShakeRelease");
        private static readonly FieldInfo muscleEnemyBody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo muscleGrabTimeNeeded = AccessTools.Field(typeof(EnemyRigidbody), "grabTimeNeeded");
        private static readonly FieldInfo muscleTickState = AccessTools.Field(typeof(EnemyTick), "currentState");
        /// <summary>
        /// Passing the Vector3 parameter list selects the Death overload that takes one position
        /// argument.
        /// </summary>
        private static readonly MethodInfo muscleTickDeath = AccessTools.Method(typeof(EnemyHealth), "Death", new Type[] { typeof(Vector3) });
        /// <summary>
        /// Negotiator handles for the shopkeeper's item reaction and extraction-point state. They
        /// include the haul goal and current haul amount, the success delay, and a StateSet method
        /// to drive state changes.
        /// </summary>
        private static readonly FieldInfo negotiatorShopObject = AccessTools.Field(typeof(ShopKeeper), "itemReactObject");
        private static readonly FieldInfo negotiatorShopPlayer = AccessTools.Field(typeof(ShopKeeper), "itemReactPlayer");
        private static readonly FieldInfo negotiatorState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo negotiatorPending = AccessTools.Field(typeof(ExtractionPoint), "stateSetTo");
        private static readonly FieldInfo negotiatorIsShop = AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly FieldInfo negotiatorGoal = AccessTools.Field(typeof(ExtractionPoint), "haulGoal");
        private static readonly FieldInfo negotiatorAmount = AccessTools.Field(typeof(ExtractionPoint), "haulCurrent");
        private static readonly FieldInfo negotiatorGoalReady = AccessTools.Field(typeof(ExtractionPoint), "haulGoalFetched");
        private static readonly FieldInfo negotiatorVolume = AccessTools.Field(typeof(ExtractionPoint), "roomVolume");
        private static readonly FieldInfo negotiatorDelay = AccessTools.Field(typeof(ExtractionPoint), "successDelay");
        private static readonly MethodInfo negotiatorSetState = AccessTools.Method(typeof(ExtractionPoint), "StateSet");
        /// <summary>
        /// The same kind of extraction state handles for ExtractionHalloweenTower, including its
        /// linked extraction point and reward flags.
        /// </summary>
        private static readonly FieldInfo negotiatorMoonPoint = AccessTools.Field(typeof(ExtractionHalloweenTower), "extractionPoint");
        private static readonly FieldInfo negotiatorMoonState = AccessTools.Field(typeof(ExtractionHalloweenTower), "currentState");
        private static readonly FieldInfo negotiatorMoonAccepted = AccessTools.Field(typeof(ExtractionHalloweenTower), "rewardAccepted");
        private static readonly FieldInfo negotiatorMoonUsed = AccessTools.Field(typeof(ExtractionHalloweenTower), "rewardUsed");
        private static readonly MethodInfo negotiatorMoonSetState = AccessTools.Method(typeof(ExtractionHalloweenTower), "StateSet");
        /// <summary>
        /// Handles for the player recorded as the cause or activator on projectiles, explosions,
        /// grenades and mines.
        /// </summary>
        private static readonly FieldInfo drawbackProjectileSpawner = AccessTools.Field(typeof(SlowProjectile), "spawner");
        private static readonly FieldInfo drawbackProjectileOwner = AccessTools.Field(typeof(SlowProjectile), "playerCausingHurt");
        private static readonly FieldInfo drawbackExplosionOwner = AccessTools.Field(typeof(ParticlePrefabExplosion), "playerCausingHurt");
        private static readonly FieldInfo drawbackGrenadeActivator = AccessTools.Field(typeof(ItemGrenade), "activatorPlayerAvatar");
        private static readonly FieldInfo drawbackMineActivator = AccessTools.Field(typeof(ItemMine), "activatorPlayerAvatar");
        /// <summary>
        /// Fourteen role names, in the order listed.
        /// </summary>
        private static readonly string[] PanelRoles = new[] { "Medic", "Mechanic", "Tank", "Bird", "Brawler", "Burger", "Agent", "Trapper", "Bomber", "Blader", "Eater", "Zombie", "Muscle", "Negotiator" };
        private static readonly FieldInfo roleVoiceChat = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        /// <summary>
        /// Same lookup as bomberRpc, kept as a separate field for the tank code.
        /// </summary>
        private static readonly MethodInfo tankRpc = typeof(PhotonView).GetMethod("RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        /// <summary>
        /// Death-head and health handles used by the tank code: the trigger timer, trigger flag and
        /// position, and whether health has been set.
        /// </summary>
        private static readonly FieldInfo headTimer = AccessTools.Field(typeof(PlayerDeathHead), "triggeredTimer");
        private static readonly FieldInfo healthReady = AccessTools.Field(typeof(PlayerHealth), "healthSet");
        /// <summary>
        /// HurtCollider flags and its Collider field, which tank code reads directly.
        /// </summary>
        private static readonly FieldInfo detectionOnly = AccessTools.Field(typeof(HurtCollider), "detectionOnly");
        private static readonly FieldInfo ignoreLocal = AccessTools.Field(typeof(HurtCollider), "ignoreLocalPlayer");
        private static readonly FieldInfo tankModeCollider = AccessTools.Field(typeof(HurtCollider), "Collider");
        private static readonly FieldInfo tankModeHeadTriggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        private static readonly FieldInfo tankModeHeadPosition = AccessTools.Field(typeof(PlayerDeathHead), "triggeredPosition");
        private static readonly FieldInfo tankModeWipeDisabled = AccessTools.Field(typeof(RunManager), "allPlayersDeadCheckDisabled");
        /// <summary>
        /// Trapper posture handles, together with the mine's state, StateSet and SetActivator
        /// members.
        /// </summary>
        private static readonly FieldInfo trapperCrouch = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo trapperCrawl = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo trapperTumble = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo trapperGrounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");
        private static readonly FieldInfo trapperSliding = AccessTools.Field(typeof(PlayerAvatar), "isSliding");
        private static readonly MethodInfo trapperSetState = AccessTools.Method(typeof(ItemMine), "StateSet");
        private static readonly MethodInfo trapperSetActivator = AccessTools.Method(typeof(ItemMine), "SetActivator");
        private static readonly FieldInfo trapperMineState = AccessTools.Field(typeof(ItemMine), "state");
        private static readonly FieldInfo trapperPhysSpawned = AccessTools.Field(typeof(PhysGrabObject), "spawned");
        private static readonly FieldInfo trapperInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        /// <summary>
        /// Both the saved dictionaries and the set of dictionaries StatsManager excludes from
        /// saving are resolved, so a charge entry can be read alongside its save exclusion.
        /// </summary>
        private static readonly FieldInfo trapperChargeDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo trapperChargeIgnoredDictionaries = AccessTools.Field(typeof(StatsManager), "doNotSaveTheseDictionaries");
        private static readonly FieldInfo trapperPhysEnemy = AccessTools.Field(typeof(PhysGrabObject), "isEnemy");
        private static readonly FieldInfo trapperPhysPlayer = AccessTools.Field(typeof(PhysGrabObject), "isPlayer");
        private static readonly FieldInfo trapperHeldPhys = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo trapperBookTarget = AccessTools.Field(typeof(ChompBookTrap), "targetTransform");
        /// <summary>
        /// Reads ItemToggle.disabled and whether a recipient PlayerAvatar has spawned.
        /// </summary>
        private static readonly FieldInfo upgradeToggleDisabled = AccessTools.Field(typeof(ItemToggle), "disabled");
        private static readonly FieldInfo upgradeRecipientSpawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");
        /// <summary>
        /// Zombie handles: the impact detector's previousPreviousVelocityRaw and the death head's
        /// maximum spectated jump charge.
        /// </summary>
        private static readonly FieldInfo zombiePreviousVelocity = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "previousPreviousVelocityRaw");
        private static readonly FieldInfo zombieJumpMaximum = AccessTools.Field(typeof(PlayerDeathHead), "spectatedJumpChargeAmountMax");
    }
}
