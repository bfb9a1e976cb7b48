/*
 * Resolves the reflection handles that the Plugin partial class uses to reach non-public members
 * of game types, along with a few fixed name tables and the panel colours. Every handle is a
 * static readonly field, so HarmonyLib's AccessTools or Type.GetMethod looks it up once, when the
 * class initializes, and all later calls share that one result. A lookup that finds no member
 * yields null instead of throwing, so the error shows only where that handle is used. Fields are
 * grouped by prefix, and several groups resolve the same type and member on their own, so a
 * renamed game member breaks all of those copies together. Static initializers run in textual
 * order within this file, which ActivePanelRoles depends on.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Strobotnik.Klattersynth;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A FieldInfo is tied to the type it was taken from. GetValue and SetValue need an
        /// instance of that type or a subclass, and an instance of an unrelated type throws
        /// ArgumentException.
        /// </summary>
        private static readonly FieldInfo agentEnergyBars = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
        /// <summary>
        /// PhysGrabber.grabbedPhysGrabObject is resolved six times in this file, also as
        /// assassinHeldPhysField, burgerHeld, medicHeldObject, trapperHeldPhys and
        /// wideEyeGrabbedObject. Because every copy uses the identical type and name, all six are
        /// non-null or all six are null.
        /// </summary>
        private static readonly FieldInfo agentInventoryHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        /// <summary>
        /// ItemAttributes.instanceName is resolved again as trapperInstanceName.
        /// </summary>
        private static readonly FieldInfo agentInventoryInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        /// <summary>
        /// ItemEquippable.currentState has two more handles, magnetItemState and
        /// remoteEquippableState.
        /// </summary>
        private static readonly FieldInfo agentInventoryState = AccessTools.Field(typeof(ItemEquippable), "currentState");
        /// <summary>
        /// isUnequipping is resolved again as bladerUnequipping. isForceUnequipping on the next
        /// line is a separate member of the same type.
        /// </summary>
        private static readonly FieldInfo agentInventoryUnequipping = AccessTools.Field(typeof(ItemEquippable), "isUnequipping");
        private static readonly FieldInfo agentInventoryForcedUnequip = AccessTools.Field(typeof(ItemEquippable), "isForceUnequipping");
        /// <summary>
        /// No parameter types are given, so this method lookup on ItemEquippable goes by name
        /// alone.
        /// </summary>
        private static readonly MethodInfo agentInventoryStateRpc = AccessTools.Method(typeof(ItemEquippable), "RPC_UpdateItemState");
        private static readonly FieldInfo agentSpeaking = AccessTools.Field(typeof(TTSVoice), "isSpeaking");
        /// <summary>
        /// EnemyParent.Spawned is resolved again as assassinTargetSpawned.
        /// </summary>
        private static readonly FieldInfo agentEnemySpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        /// <summary>
        /// The dead, deadImpulse and healthCurrent members of EnemyHealth are also held as
        /// bomberDead, bomberDying and bomberHealth. healthCurrent is resolved a third time as
        /// comboHealth.
        /// </summary>
        private static readonly FieldInfo agentEnemyDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo agentEnemyDying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        private static readonly FieldInfo agentEnemyHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// This holds one upgrade label, "Speed", the same string as mimicKinds[6]. It is a plain
        /// label that is never resolved against any type.
        /// </summary>
        private static readonly string[] agentSuspendedUpgradeNames = { "Speed" };
        private static readonly FieldInfo agentUpgradeRestarting = AccessTools.Field(typeof(RunManager), "restarting");
        /// <summary>
        /// This field leads from a PlayerVoiceChat to its PlayerAvatar. roleVoiceChat, further
        /// down, goes the other way, from avatar to voice chat.
        /// </summary>
        private static readonly FieldInfo assassinVoiceOwner = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");
        /// <summary>
        /// Both PlayerAvatar and PlayerVoiceChat declare investigateTimer, so they need two
        /// handles. Neither handle can be used on an object of the other type.
        /// </summary>
        private static readonly FieldInfo assassinAvatarNoise = AccessTools.Field(typeof(PlayerAvatar), "investigateTimer");
        private static readonly FieldInfo assassinVoiceNoise = AccessTools.Field(typeof(PlayerVoiceChat), "investigateTimer");
        /// <summary>
        /// The crawl, crouch and tumble flags are resolved again by the trapper group, and
        /// isTumbling a third time as birdTumbling.
        /// </summary>
        private static readonly FieldInfo assassinCrawl = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo assassinCrouch = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo assassinTumble = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        /// <summary>
        /// ItemMelee.durabilityDrain is resolved again as bladerImpactDrain.
        /// </summary>
        private static readonly FieldInfo assassinStockDrain = AccessTools.Field(typeof(ItemMelee), "durabilityDrain");
        private static readonly FieldInfo assassinHeldPhysField = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        /// <summary>
        /// HurtCollider has both playerCausingHurt and playerCausingHurtOverride. The override is
        /// resolved again as mageHurtPlayer.
        /// </summary>
        private static readonly FieldInfo assassinDamageOwner = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
        private static readonly FieldInfo assassinDamageOverride = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
        /// <summary>
        /// The handles from here to assassinTargetParent form links between EnemyHealth, Enemy and
        /// EnemyParent. Enemy.EnemyParent and EnemyParent.Enemy point in opposite directions, so
        /// either object can reach the other.
        /// </summary>
        private static readonly FieldInfo assassinEnemyHealthOwner = AccessTools.Field(typeof(EnemyHealth), "enemy");
        private static readonly FieldInfo assassinEnemyTarget = AccessTools.Field(typeof(Enemy), "TargetPlayerAvatar");
        private static readonly FieldInfo assassinEnemyVision = AccessTools.Field(typeof(Enemy), "Vision");
        private static readonly FieldInfo assassinTargetSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo assassinTargetEnemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo assassinTargetParent = AccessTools.Field(typeof(Enemy), "EnemyParent");
        /// <summary>
        /// PlayerAvatar.playerCollider is resolved again as magnetPlayerCollider.
        /// </summary>
        private static readonly FieldInfo batteryPlayerCollider = AccessTools.Field(typeof(PlayerAvatar), "playerCollider");
        /// <summary>
        /// The three ValuableObject value members here are resolved again, under the same names, by
        /// the negotiation group.
        /// </summary>
        private static readonly FieldInfo batteryOriginalValue = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly FieldInfo batteryCurrentValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo batteryValueReady = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// PlayerAvatar.isSprinting is resolved again as bladerSprinting.
        /// </summary>
        private static readonly FieldInfo batterySprint = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        /// <summary>
        /// StatsManager.dictionaryOfDictionaries is resolved again as trapperChargeDictionaries.
        /// </summary>
        private static readonly FieldInfo birdStats = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        /// <summary>
        /// PlayerAvatar.tumble leads to the avatar's PlayerTumble. It is resolved again as
        /// muscleAvatarTumble, and muscleTumblePlayer is the reverse link.
        /// </summary>
        private static readonly FieldInfo birdTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo birdGrounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");
        private static readonly FieldInfo birdTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo birdInput = AccessTools.Field(typeof(PlayerAvatar), "InputDirectionRaw");
        private static readonly FieldInfo birdVelocity = AccessTools.Field(typeof(PlayerAvatar), "rbVelocityRaw");
        private static readonly FieldInfo birdFallTimer = AccessTools.Field(typeof(PlayerAvatar), "fallDamageResetTimer");
        /// <summary>
        /// Three members of ItemUpgradePlayerTumbleWingsLogic follow: two readiness flags and a
        /// timer, each resolved by name.
        /// </summary>
        private static readonly FieldInfo wingsFetched = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "fetchComplete");
        private static readonly FieldInfo wingsReady = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "lateStartDone");
        private static readonly FieldInfo wingsTimer = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "tumbleWingTimer");
        /// <summary>
        /// Two PlayerTumble members are resolved here. PlayerTumble.setup is resolved separately as
        /// meleeSpecialistTumbleSetup.
        /// </summary>
        private static readonly FieldInfo tumbleTriggered = AccessTools.Field(typeof(PlayerTumble), "isPlayerInputTriggered");
        private static readonly FieldInfo tumbleForced = AccessTools.Field(typeof(PlayerTumble), "tumbleOverride");
        /// <summary>
        /// This is a PropertyInfo rather than a field, so it is read through GetValue on the
        /// property. SetValue throws ArgumentException if the property has no set accessor.
        /// </summary>
        private static readonly PropertyInfo wingsPink = AccessTools.Property(typeof(PlayerAvatar), "upgradeTumbleWingsVisualsPink");
        /// <summary>
        /// Three drift members of SemiAffectZeroGravity follow, and then areaOfEffect, taken from a
        /// different type, SlowProjectile.
        /// </summary>
        private static readonly FieldInfo birdNativeDriftForce = AccessTools.Field(typeof(SemiAffectZeroGravity), "driftForce");
        private static readonly FieldInfo birdNativeDriftDrag = AccessTools.Field(typeof(SemiAffectZeroGravity), "driftDrag");
        private static readonly FieldInfo birdNativeDriftAngularDrag = AccessTools.Field(typeof(SemiAffectZeroGravity), "driftAngularDrag");
        private static readonly FieldInfo birdNativeArea = AccessTools.Field(typeof(SlowProjectile), "areaOfEffect");
        /// <summary>
        /// This method lookup on PlayerTumble goes by name alone. Invoking it needs a PlayerTumble
        /// instance, or MethodInfo.Invoke throws TargetException.
        /// </summary>
        private static readonly MethodInfo birdExitRpc = AccessTools.Method(typeof(PlayerTumble), "TumbleRequestRPC");
        private static readonly FieldInfo bladerNewSwing = AccessTools.Field(typeof(ItemMelee), "newSwing");
        private static readonly FieldInfo bladerHitTimer = AccessTools.Field(typeof(ItemMelee), "hitTimer");
        private static readonly FieldInfo bladerInventorySlot = AccessTools.Field(typeof(ItemEquippable), "inventorySpotIndex");
        /// <summary>
        /// applyForce and applyTorque are HurtCollider members. bladerForce and bladerTorque cannot
        /// be used on ItemMelee or PhysGrabObject instances.
        /// </summary>
        private static readonly FieldInfo bladerForce = AccessTools.Field(typeof(HurtCollider), "applyForce");
        private static readonly FieldInfo bladerTorque = AccessTools.Field(typeof(HurtCollider), "applyTorque");
        /// <summary>
        /// EnemyRigidbody.enemy is resolved again as muscleBodyEnemy.
        /// </summary>
        private static readonly FieldInfo bladerEnemyBody = AccessTools.Field(typeof(EnemyRigidbody), "enemy");
        private static readonly FieldInfo bladerImpactDrain = AccessTools.Field(typeof(ItemMelee), "durabilityDrain");
        private static readonly FieldInfo bladerSprinting = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        /// <summary>
        /// The lookup for HurtCollider.EnemyHurt is by name only, with no parameter list.
        /// </summary>
        private static readonly MethodInfo bladerEnemyHit = AccessTools.Method(typeof(HurtCollider), "EnemyHurt");
        private static readonly FieldInfo bladerIsMelee = AccessTools.Field(typeof(PhysGrabObject), "isMelee");
        /// <summary>
        /// Both PhysGrabObject and ItemMelee declare forceGrabPoint, and these two handles are not
        /// interchangeable. Each works only on objects of its own declaring type.
        /// </summary>
        private static readonly FieldInfo bladerForceGrabPoint = AccessTools.Field(typeof(PhysGrabObject), "forceGrabPoint");
        private static readonly FieldInfo bladerMeleeGrabPoint = AccessTools.Field(typeof(ItemMelee), "forceGrabPoint");
        private static readonly FieldInfo bladerMeshHealthy = AccessTools.Field(typeof(ItemMelee), "meshHealthy");
        private static readonly FieldInfo bladerMeshBroken = AccessTools.Field(typeof(ItemMelee), "meshBroken");
        /// <summary>
        /// StatsManager.takenItemNames is resolved only here.
        /// </summary>
        private static readonly FieldInfo bladerTakenNames = AccessTools.Field(typeof(StatsManager), "takenItemNames");
        private static readonly FieldInfo bladerEquipping = AccessTools.Field(typeof(ItemEquippable), "isEquipping");
        private static readonly FieldInfo bladerUnequipping = AccessTools.Field(typeof(ItemEquippable), "isUnequipping");
        /// <summary>
        /// ResetForFreshUnequip is looked up by name on ItemMelee. Invoking it needs an ItemMelee
        /// instance.
        /// </summary>
        private static readonly MethodInfo bladerResetSwing = AccessTools.Method(typeof(ItemMelee), "ResetForFreshUnequip");
        /// <summary>
        /// These three members belong to ParticleScriptExplosion. drawbackExplosionOwner, further
        /// down, is a different type, ParticlePrefabExplosion.
        /// </summary>
        private static readonly FieldInfo bomberPrefab = AccessTools.Field(typeof(ParticleScriptExplosion), "explosionPrefab");
        private static readonly FieldInfo bomberOwner = AccessTools.Field(typeof(ParticleScriptExplosion), "playerCausingHurtOverride");
        private static readonly FieldInfo bomberRuckus = AccessTools.Field(typeof(ParticleScriptExplosion), "playerHitFullRuckusOverride");
        /// <summary>
        /// This handle reads a member of AssetManager, not of an item or enemy.
        /// </summary>
        private static readonly FieldInfo bomberParking = AccessTools.Field(typeof(AssetManager), "physDisabledPosition");
        private static readonly FieldInfo bomberHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo bomberDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo bomberDying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        /// <summary>
        /// Enemy.Health leads from an Enemy to its EnemyHealth, where the bomberHealth, bomberDead
        /// and bomberDying handles apply. It is resolved again as comboEnemyHealth.
        /// </summary>
        private static readonly FieldInfo bomberEnemyHealth = AccessTools.Field(typeof(Enemy), "Health");
        /// <summary>
        /// RunManager.allPlayersDeadCheckDisabled is resolved again as tankModeWipeDisabled.
        /// </summary>
        private static readonly FieldInfo bomberWipeDisabled = AccessTools.Field(typeof(RunManager), "allPlayersDeadCheckDisabled");
        /// <summary>
        /// Giving exact parameter types picks the PhotonView.RPC overload that takes a method name,
        /// an RpcTarget and a params object[]. Through MethodInfo.Invoke, that last argument is not
        /// expanded, so callers pass it as a single object[] element. tankRpc resolves the same
        /// overload.
        /// </summary>
        private static readonly MethodInfo bomberRpc = typeof(PhotonView).GetMethod(
            "RPC",
            new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        /// <summary>
        /// ItemEquippable.equippedSpot is a separate member from inventorySpotIndex, which
        /// bladerInventorySlot resolves.
        /// </summary>
        private static readonly FieldInfo bomberSupplySpot = AccessTools.Field(typeof(ItemEquippable), "equippedSpot");
        /// <summary>
        /// The cosmetics list on PlayerCosmetics and the asset list on MetaManager are held on two
        /// different types.
        /// </summary>
        private static readonly FieldInfo burgerCosmetics = AccessTools.Field(typeof(PlayerCosmetics), "cosmeticEquippedRaw");
        private static readonly FieldInfo burgerAssets = AccessTools.Field(typeof(MetaManager), "cosmeticAssets");
        private static readonly FieldInfo burgerHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        /// <summary>
        /// PlayerDeathHead.triggered is resolved again as tankModeHeadTriggered.
        /// </summary>
        private static readonly FieldInfo burgerHeadSetup = AccessTools.Field(typeof(PlayerDeathHead), "setup");
        private static readonly FieldInfo burgerHeadTriggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        /// <summary>
        /// RoundDirector.extractionPointList is resolved again as negotiationPoints.
        /// </summary>
        private static readonly FieldInfo eaterExtractionPoints = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        /// <summary>
        /// PhysGrabObjectImpactDetector.breakForce is resolved again as magnetBreakForce.
        /// </summary>
        private static readonly FieldInfo engineerBreakForce = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakForce");
        /// <summary>
        /// There is one instance for the whole plugin. readonly fixes only the reference, so the
        /// state inside it can change and is shared by every caller.
        /// </summary>
        private static readonly ForcedSpeechState<TTSVoice> forcedRoleSpeech = new ForcedSpeechState<TTSVoice>();
        /// <summary>
        /// isPushing and isPulling are two separate PhysGrabber flags.
        /// </summary>
        private static readonly FieldInfo kataPushing = AccessTools.Field(typeof(PhysGrabber), "isPushing");
        private static readonly FieldInfo kataPulling = AccessTools.Field(typeof(PhysGrabber), "isPulling");
        /// <summary>
        /// ItemGun.hurtCollider leads from a gun to its HurtCollider, where the HurtCollider
        /// handles in this file apply.
        /// </summary>
        private static readonly FieldInfo kataBulletHit = AccessTools.Field(typeof(ItemGun), "hurtCollider");
        private static readonly FieldInfo gunslingerPoseState = AccessTools.Field(typeof(ItemGun), "stateCurrent");
        /// <summary>
        /// SlowProjectile.playerCausingHurt is resolved again as drawbackProjectileOwner.
        /// PhysGrabObject.lastPlayerGrabbing, two lines down, is resolved again as
        /// meleeSpecialistLastHolder.
        /// </summary>
        private static readonly FieldInfo mageProjectilePlayer = AccessTools.Field(typeof(SlowProjectile), "playerCausingHurt");
        private static readonly FieldInfo mageHurtPlayer = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
        private static readonly FieldInfo mageStaffHolder = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        /// <summary>
        /// EnemyStateStunned.enemy leads back to the Enemy, and muscleElsaStun leads from Enemy to
        /// this state.
        /// </summary>
        private static readonly FieldInfo magnetStateEnemy = AccessTools.Field(typeof(EnemyStateStunned), "enemy");
        private static readonly FieldInfo magnetStunDisabled = AccessTools.Field(typeof(EnemyStateStunned), "overrideDisableTimer");
        private static readonly FieldInfo magnetItemState = AccessTools.Field(typeof(ItemEquippable), "currentState");
        /// <summary>
        /// invincibleTimer and godMode are both PlayerHealth members and need a PlayerHealth
        /// instance.
        /// </summary>
        private static readonly FieldInfo magnetInvincibleTimer = AccessTools.Field(typeof(PlayerHealth), "invincibleTimer");
        private static readonly FieldInfo magnetGodMode = AccessTools.Field(typeof(PlayerHealth), "godMode");
        private static readonly FieldInfo magnetPlayerCollider = AccessTools.Field(typeof(PlayerAvatar), "playerCollider");
        private static readonly FieldInfo magnetBreakForce = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakForce");
        /// <summary>
        /// BatteryFullPercentChange is found by name alone on ItemBattery.
        /// </summary>
        private static readonly MethodInfo medicEquipmentBatterySync = AccessTools.Method(typeof(ItemBattery), "BatteryFullPercentChange");
        private static readonly FieldInfo medicHeldObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo comboHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo comboEnemyHealth = AccessTools.Field(typeof(Enemy), "Health");
        /// <summary>
        /// Enemy.HasHealth sits beside comboEnemyHealth on the same Enemy instance.
        /// </summary>
        private static readonly FieldInfo comboEnemyHasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        private static readonly FieldInfo meleeSpecialistLastHolder = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        /// <summary>
        /// PhysGrabObject.grabbedTimer and PlayerTumble.setup follow. The second is a flag on a
        /// different type.
        /// </summary>
        private static readonly FieldInfo meleeSpecialistGrabTimer = AccessTools.Field(typeof(PhysGrabObject), "grabbedTimer");
        private static readonly FieldInfo meleeSpecialistTumbleSetup = AccessTools.Field(typeof(PlayerTumble), "setup");
        /// <summary>
        /// There are 13 labels, matched by position with mimicMethods. The method names differ from
        /// the labels, such as "Stamina" against "UpgradePlayerEnergy" at index 7, so the pairing
        /// rests on order alone, and both arrays must be edited together.
        /// </summary>
        private static readonly string[] mimicKinds = {
            "CrouchRest", "ExtraJump", "Health", "Launch", "MapPlayerCount", "Range", "Speed",
            "Stamina", "Strength", "Throw", "TumbleWings", "TumbleClimb", "DeathHeadBattery"
        };
        /// <summary>
        /// This array also has 13 entries, one per mimicKinds label at the same index. For example,
        /// index 3 pairs "Launch" with "UpgradePlayerTumbleLaunch" and index 6 pairs "Speed" with
        /// "UpgradePlayerSprintSpeed".
        /// </summary>
        private static readonly string[] mimicMethods = {
            "UpgradePlayerCrouchRest", "UpgradePlayerExtraJump", "UpgradePlayerHealth",
            "UpgradePlayerTumbleLaunch", "UpgradeMapPlayerCount", "UpgradePlayerGrabRange",
            "UpgradePlayerSprintSpeed", "UpgradePlayerEnergy", "UpgradePlayerGrabStrength",
            "UpgradePlayerThrowStrength", "UpgradePlayerTumbleWings", "UpgradePlayerTumbleClimb",
            "UpgradeDeathHeadBattery"
        };
        /// <summary>
        /// This link and PlayerTumble.playerAvatar on the next line connect avatar and tumble in
        /// both directions.
        /// </summary>
        private static readonly FieldInfo muscleAvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo muscleTumblePlayer = AccessTools.Field(typeof(PlayerTumble), "playerAvatar");
        /// <summary>
        /// EnemyRigidbody.grabForceNeeded and PhysGrabber.forceMax are held on two different types.
        /// A comparison between them needs both objects.
        /// </summary>
        private static readonly FieldInfo muscleEnemyRequiredForce = AccessTools.Field(typeof(EnemyRigidbody), "grabForceNeeded");
        private static readonly FieldInfo muscleGrabForceMax = AccessTools.Field(typeof(PhysGrabber), "forceMax");
        /// <summary>
        /// EnemyStateStunned.stunTimer sits beside the earlier magnetStunDisabled handle on the
        /// same type.
        /// </summary>
        private static readonly FieldInfo muscleDuckStunTimer = AccessTools.Field(typeof(EnemyStateStunned), "stunTimer");
        private static readonly FieldInfo muscleBodyEnemy = AccessTools.Field(typeof(EnemyRigidbody), "enemy");
        /// <summary>
        /// StateStunned and TeleportedTimer are members of Enemy itself. IsBig is looked up only on
        /// EnemyElsa and needs an instance of that type to invoke.
        /// </summary>
        private static readonly FieldInfo muscleElsaStun = AccessTools.Field(typeof(Enemy), "StateStunned");
        private static readonly FieldInfo muscleElsaTeleport = AccessTools.Field(typeof(Enemy), "TeleportedTimer");
        private static readonly MethodInfo muscleElsaIsBig = AccessTools.Method(typeof(EnemyElsa), "IsBig");
        /// <summary>
        /// grabReleaseRequestTimer, hasShakeRelease and grabTimeNeeded all belong to
        /// EnemyRigidbody. Enemy.Rigidbody (muscleEnemyBody) leads from an Enemy to that object.
        /// </summary>
        private static readonly FieldInfo muscleReleaseTimer = AccessTools.Field(typeof(EnemyRigidbody), "grabReleaseRequestTimer");
        private static readonly FieldInfo muscleHasShake = AccessTools.Field(typeof(EnemyRigidbody), "hasShakeRelease");
        private static readonly FieldInfo muscleEnemyBody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo muscleGrabTimeNeeded = AccessTools.Field(typeof(EnemyRigidbody), "grabTimeNeeded");
        /// <summary>
        /// This PhotonView.RPC overload sends to one Photon Realtime Player instead of an RpcTarget
        /// group. Its object[] argument is passed as a single element through Invoke.
        /// </summary>
        private static readonly MethodInfo muscleRecipientRpc = typeof(PhotonView).GetMethod(
            "RPC",
            new[] { typeof(string), typeof(Player), typeof(object[]) });
        /// <summary>
        /// EnemyTick.currentState is a separate member from ItemEquippable.currentState, so the two
        /// handles cannot stand in for each other.
        /// </summary>
        private static readonly FieldInfo muscleTickState = AccessTools.Field(typeof(EnemyTick), "currentState");
        /// <summary>
        /// The parameter list restricts the lookup to the Death overload that takes one Vector3. A
        /// caller passes that vector boxed, as the only element of the argument array.
        /// </summary>
        private static readonly MethodInfo muscleTickDeath = AccessTools.Method(typeof(EnemyHealth), "Death", new[] { typeof(Vector3) });
        private static readonly FieldInfo negotiationOriginal = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly FieldInfo negotiationCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo negotiationValueReady = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// Both ValuableObject and PhysGrabObjectImpactDetector declare photonView, so each needs
        /// its own handle.
        /// </summary>
        private static readonly FieldInfo negotiationValueView = AccessTools.Field(typeof(ValuableObject), "photonView");
        private static readonly FieldInfo negotiationDetectorView = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "photonView");
        /// <summary>
        /// ValuableObject.roomVolumeCheck is resolved only here.
        /// </summary>
        private static readonly FieldInfo negotiationValueRooms = AccessTools.Field(typeof(ValuableObject), "roomVolumeCheck");
        private static readonly FieldInfo negotiationPoints = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        /// <summary>
        /// HealLogic is looked up by name only on PhysGrabObjectImpactDetector.
        /// </summary>
        private static readonly MethodInfo negotiationHeal = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "HealLogic");
        /// <summary>
        /// The ShopKeeper fields here hold an object and a player.
        /// </summary>
        private static readonly FieldInfo negotiatorShopObject = AccessTools.Field(typeof(ShopKeeper), "itemReactObject");
        private static readonly FieldInfo negotiatorShopPlayer = AccessTools.Field(typeof(ShopKeeper), "itemReactPlayer");
        /// <summary>
        /// The handles from here to negotiatorSetState all belong to ExtractionPoint and need an
        /// ExtractionPoint instance.
        /// </summary>
        private static readonly FieldInfo negotiatorState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo negotiatorSetting = AccessTools.Field(typeof(ExtractionPoint), "settingState");
        private static readonly FieldInfo negotiatorPending = AccessTools.Field(typeof(ExtractionPoint), "stateSetTo");
        private static readonly FieldInfo negotiatorIsShop = AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly FieldInfo negotiatorGoal = AccessTools.Field(typeof(ExtractionPoint), "haulGoal");
        private static readonly FieldInfo negotiatorAmount = AccessTools.Field(typeof(ExtractionPoint), "haulCurrent");
        private static readonly FieldInfo negotiatorGoalReady = AccessTools.Field(typeof(ExtractionPoint), "haulGoalFetched");
        private static readonly FieldInfo negotiatorVolume = AccessTools.Field(typeof(ExtractionPoint), "roomVolume");
        private static readonly FieldInfo negotiatorDelay = AccessTools.Field(typeof(ExtractionPoint), "successDelay");
        /// <summary>
        /// ExtractionPoint.StateSet and ExtractionHalloweenTower.StateSet are different methods
        /// with separate handles. Invoking either on an object of the other type throws
        /// TargetException.
        /// </summary>
        private static readonly MethodInfo negotiatorSetState = AccessTools.Method(typeof(ExtractionPoint), "StateSet");
        /// <summary>
        /// ExtractionHalloweenTower.extractionPoint leads from the tower to its ExtractionPoint,
        /// where the handles above apply.
        /// </summary>
        private static readonly FieldInfo negotiatorMoonPoint = AccessTools.Field(typeof(ExtractionHalloweenTower), "extractionPoint");
        private static readonly FieldInfo negotiatorMoonState = AccessTools.Field(typeof(ExtractionHalloweenTower), "currentState");
        private static readonly FieldInfo negotiatorMoonAccepted = AccessTools.Field(typeof(ExtractionHalloweenTower), "rewardAccepted");
        private static readonly FieldInfo negotiatorMoonUsed = AccessTools.Field(typeof(ExtractionHalloweenTower), "rewardUsed");
        private static readonly MethodInfo negotiatorMoonSetState = AccessTools.Method(typeof(ExtractionHalloweenTower), "StateSet");
        /// <summary>
        /// TTSVoice.voices is followed by two members of the synthesizer's Speech type, which these
        /// handles read on Speech instances rather than on TTSVoice.
        /// </summary>
        private static readonly FieldInfo negotiatorVoices = AccessTools.Field(typeof(TTSVoice), "voices");
        private static readonly FieldInfo negotiatorVoiceTalking = AccessTools.Field(typeof(Speech), "talking");
        private static readonly FieldInfo negotiatorVoiceScheduled = AccessTools.Field(typeof(Speech), "scheduled");
        /// <summary>
        /// The grenade, mine and equippable state members are each declared on their own type.
        /// </summary>
        private static readonly FieldInfo remoteGrenadeActive = AccessTools.Field(typeof(ItemGrenade), "isActive");
        private static readonly FieldInfo remoteMineType = AccessTools.Field(typeof(ItemMine), "mineType");
        private static readonly FieldInfo remoteEquippableState = AccessTools.Field(typeof(ItemEquippable), "currentState");
        /// <summary>
        /// The handles from here to drawbackMineActivator link projectiles, explosions, grenades
        /// and mines to a spawner or player.
        /// </summary>
        private static readonly FieldInfo drawbackProjectileSpawner = AccessTools.Field(typeof(SlowProjectile), "spawner");
        private static readonly FieldInfo drawbackProjectileOwner = AccessTools.Field(typeof(SlowProjectile), "playerCausingHurt");
        private static readonly FieldInfo drawbackExplosionOwner = AccessTools.Field(typeof(ParticlePrefabExplosion), "playerCausingHurt");
        private static readonly FieldInfo drawbackGrenadeActivator = AccessTools.Field(typeof(ItemGrenade), "activatorPlayerAvatar");
        private static readonly FieldInfo drawbackMineActivator = AccessTools.Field(typeof(ItemMine), "activatorPlayerAvatar");
        /// <summary>
        /// This table has 28 entries, and index 26 is null. Code that reads it by index, or walks
        /// all of it, meets that null.
        /// </summary>
        private static readonly string[] PanelRoles =
        {
            "Medic", "Mechanic", "Tank", "Bird", "Brawler", "Burger", "Scout", "Trapper",
            "Bomber", "Blader", "Eater", "Zombie", "Muscle", "Negotiator", "Magnet",
            "Mage", "King", "Assassin", "Sparky", "Mimic", "Sonic", "Gunslinger",
            "Shaman", "DemonLord", "Trader", "Rider", null, "Influencer"
        };
        /// <summary>
        /// This initializer reads PanelRoles.Length, which is 28. It works only because PanelRoles
        /// is declared above it in this file. Moved below, PanelRoles would still be null when this
        /// line runs, and type initialization would fail with a NullReferenceException.
        /// </summary>
        private static readonly int[] ActivePanelRoles = RoleAvailability.All(PanelRoles.Length);
        /// <summary>
        /// Color32 converts to Color by dividing each channel by 255. For example, PanelGold (232,
        /// 202, 57) becomes about (0.91, 0.79, 0.22) with alpha 1. PanelInk is near black and
        /// PanelPaper a pale cream.
        /// </summary>
        private static readonly Color PanelInk = new Color32(24, 25, 19, 255);
        private static readonly Color PanelPaper = new Color32(244, 237, 207, 255);
        private static readonly Color PanelMuted = new Color32(201, 190, 142, 255);
        private static readonly Color PanelGold = new Color32(232, 202, 57, 255);
        private static readonly Color PanelEdge = new Color32(133, 116, 44, 255);
        private static readonly Color PanelOlive = new Color32(73, 67, 31, 255);
        /// <summary>
        /// PlayerAvatar.voiceChat is the reverse of assassinVoiceOwner.
        /// </summary>
        private static readonly FieldInfo roleVoiceChat = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        /// <summary>
        /// Every handle down to scoutTrackerNativeValuables is declared on ItemTracker, except the
        /// three that walk from Enemy to its EnemyRigidbody and PhysGrabObject, and from
        /// EnemyParent to its Enemy.
        /// </summary>
        private static readonly FieldInfo scoutTrackerTarget = AccessTools.Field(typeof(ItemTracker), "currentTarget");
        private static readonly FieldInfo scoutTrackerHasTarget = AccessTools.Field(typeof(ItemTracker), "hasTarget");
        private static readonly FieldInfo scoutTrackerPhysTarget = AccessTools.Field(typeof(ItemTracker), "currentTargetPhysGrabObject");
        private static readonly FieldInfo scoutTrackerValuable = AccessTools.Field(typeof(ItemTracker), "currentTargetValuable");
        private static readonly FieldInfo scoutTrackerValuableCustom = AccessTools.Field(typeof(ItemTracker), "currentTargetValuableCustom");
        private static readonly FieldInfo scoutTrackerNozzle = AccessTools.Field(typeof(ItemTracker), "nozzleTransform");
        private static readonly FieldInfo scoutTrackerEnemyBody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo scoutTrackerBodyObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        private static readonly FieldInfo scoutTrackerParentEnemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        /// <summary>
        /// CurrentTargetUpdate and ValuableTarget are looked up by name only and need an
        /// ItemTracker instance to invoke.
        /// </summary>
        private static readonly MethodInfo scoutTrackerNativeFeedback = AccessTools.Method(typeof(ItemTracker), "CurrentTargetUpdate");
        private static readonly MethodInfo scoutTrackerNativeValuables = AccessTools.Method(typeof(ItemTracker), "ValuableTarget");
        /// <summary>
        /// These three PlayerVoiceChat loudness members are separate fields on the same voice-chat
        /// object.
        /// </summary>
        private static readonly FieldInfo scoutVoiceLoudness = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness");
        private static readonly FieldInfo scoutVoiceMicrophone = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessNoTTS");
        private static readonly FieldInfo scoutVoiceOverride = AccessTools.Field(typeof(PlayerVoiceChat), "overrideAddToClipLoudness");
        /// <summary>
        /// These are plain member names, not resolved here, so a wrong name fails wherever they are
        /// looked up rather than at class initialization.
        /// </summary>
        private static readonly string[] SparkyTimingFields =
        {
            "shootCooldown", "shootTime", "buildUpTime", "batteryDrain", "gunRecoilForce"
        };
        /// <summary>
        /// This resolves the same overload as bomberRpc, with the same single-element object[]
        /// argument when invoked.
        /// </summary>
        private static readonly MethodInfo tankRpc = typeof(PhotonView).GetMethod(
            "RPC",
            new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        /// <summary>
        /// PlayerDeathHead.triggeredTimer and PlayerHealth.healthSet are held on two different
        /// types.
        /// </summary>
        private static readonly FieldInfo headTimer = AccessTools.Field(typeof(PlayerDeathHead), "triggeredTimer");
        private static readonly FieldInfo healthReady = AccessTools.Field(typeof(PlayerHealth), "healthSet");
        /// <summary>
        /// detectionOnly, ignoreLocalPlayer and Collider are all HurtCollider members and apply to
        /// the same instance that assassinDamageOwner reads.
        /// </summary>
        private static readonly FieldInfo detectionOnly = AccessTools.Field(typeof(HurtCollider), "detectionOnly");
        private static readonly FieldInfo ignoreLocal = AccessTools.Field(typeof(HurtCollider), "ignoreLocalPlayer");
        private static readonly FieldInfo tankModeCollider = AccessTools.Field(typeof(HurtCollider), "Collider");
        private static readonly FieldInfo tankModeHeadTriggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        /// <summary>
        /// PlayerDeathHead.triggeredPosition is resolved only here, alongside the second handle for
        /// triggered.
        /// </summary>
        private static readonly FieldInfo tankModeHeadPosition = AccessTools.Field(typeof(PlayerDeathHead), "triggeredPosition");
        private static readonly FieldInfo tankModeWipeDisabled = AccessTools.Field(typeof(RunManager), "allPlayersDeadCheckDisabled");
        /// <summary>
        /// Four of these five PlayerAvatar flags repeat earlier handles. isSliding is resolved only
        /// here.
        /// </summary>
        private static readonly FieldInfo trapperCrouch = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo trapperCrawl = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo trapperTumble = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo trapperGrounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");
        private static readonly FieldInfo trapperSliding = AccessTools.Field(typeof(PlayerAvatar), "isSliding");
        /// <summary>
        /// StateSet and SetActivator are found by name on ItemMine. trapperMineState on the next
        /// line is ItemMine.state.
        /// </summary>
        private static readonly MethodInfo trapperSetState = AccessTools.Method(typeof(ItemMine), "StateSet");
        private static readonly MethodInfo trapperSetActivator = AccessTools.Method(typeof(ItemMine), "SetActivator");
        private static readonly FieldInfo trapperMineState = AccessTools.Field(typeof(ItemMine), "state");
        private static readonly FieldInfo trapperPhysSpawned = AccessTools.Field(typeof(PhysGrabObject), "spawned");
        private static readonly FieldInfo trapperInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        /// <summary>
        /// dictionaryOfDictionaries and doNotSaveTheseDictionaries are two separate StatsManager
        /// members read from the same instance.
        /// </summary>
        private static readonly FieldInfo trapperChargeDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo trapperChargeIgnoredDictionaries = AccessTools.Field(typeof(StatsManager), "doNotSaveTheseDictionaries");
        /// <summary>
        /// isEnemy and isPlayer are two separate PhysGrabObject flags.
        /// </summary>
        private static readonly FieldInfo trapperPhysEnemy = AccessTools.Field(typeof(PhysGrabObject), "isEnemy");
        private static readonly FieldInfo trapperPhysPlayer = AccessTools.Field(typeof(PhysGrabObject), "isPlayer");
        private static readonly FieldInfo trapperHeldPhys = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        /// <summary>
        /// ChompBookTrap.targetTransform is resolved only here.
        /// </summary>
        private static readonly FieldInfo trapperBookTarget = AccessTools.Field(typeof(ChompBookTrap), "targetTransform");
        private static readonly FieldInfo upgradeRecipientSpawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");
        /// <summary>
        /// All four pupil override members are on PlayerAvatar and are read or written on the same
        /// avatar.
        /// </summary>
        private static readonly FieldInfo wideEyePupilActive = AccessTools.Field(typeof(PlayerAvatar), "overridePupilSizeActive");
        private static readonly FieldInfo wideEyePupilTimer = AccessTools.Field(typeof(PlayerAvatar), "overridePupilSizeTimer");
        private static readonly FieldInfo wideEyePupilPriority = AccessTools.Field(typeof(PlayerAvatar), "overridePupilSizePrio");
        private static readonly FieldInfo wideEyePupilMultiplier = AccessTools.Field(typeof(PlayerAvatar), "overridePupilSizeMultiplierTarget");
        private static readonly FieldInfo wideEyeGrabbedObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        /// <summary>
        /// PhysGrabObjectImpactDetector.previousPreviousVelocityRaw is resolved only here.
        /// </summary>
        private static readonly FieldInfo zombiePreviousVelocity = AccessTools.Field(
            typeof(PhysGrabObjectImpactDetector),
            "previousPreviousVelocityRaw");
        /// <summary>
        /// PlayerDeathHead.spectatedJumpChargeAmountMax is resolved only here.
        /// </summary>
        private static readonly FieldInfo zombieJumpMaximum = AccessTools.Field(
            typeof(PlayerDeathHead),
            "spectatedJumpChargeAmountMax");
        /// <summary>
        /// DeclaredMethod searches only members declared on EnemySlowMouth itself, not ones
        /// inherited from a base type.
        /// </summary>
        private static readonly MethodInfo zombieParasiteChangeState = AccessTools.DeclaredMethod(
            typeof(EnemySlowMouth),
            "UpdateState");
    }
}
