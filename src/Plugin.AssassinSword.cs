/*
 * Builds and tears down a paired gun and sword item for one role, and drives the sword so it
 * follows the gun's muzzle. Harmony prefixes on naming, inventory removal, equip, level change and
 * run start keep these items out of the game's normal item paths, so they are never saved as
 * ordinary items. Each physics tick first steps the push/pull range, then places the sword from a
 * time-delayed pose. It then sweeps the sword's hitbox from the last stored pose to the current
 * one and lands hits on enemies through a hidden HurtCollider, spending gun battery on each hit.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GuestMedic;

public sealed partial class Plugin:BaseUnityPlugin {
/// <summary>
/// Clears the caller's reference before any cleanup so a repeat call sees null; each stage has its
/// own try block so a failure in one does not skip the others.
/// </summary>
void DestroyGunKataItem(ref KataItem item,string roleName="Assassin"){
var old=item;item=null;if(old==null)return;
// When the item is equipped, the item-state RPC is sent with the owner's view ID before any player
// is forced to release it.
try{if(old.Object&&old.Equip&&old.Equip.IsEquipped()){var owner=old.Equip.GetOwnerPlayerAvatar();if(owner)NativeRoleRpc.Send(old.Object,"RPC_UpdateItemState",RpcTarget.All,0,-1,owner.photonView.ViewID);}
if(old.Phys)foreach(var grabber in old.Phys.playerGrabbing.ToArray())if(grabber)grabber.OverrideGrabRelease(old.Object.GetComponent<PhotonView>().ViewID,.1f);}catch(Exception e){Logger.LogWarning(roleName+" inventory cleanup: "+e.Message);}
try{if(StatsManager.instance&&old.Name!=null){var m=StatsManager.instance;var maps=new[]{m.playerInventorySpot1,m.playerInventorySpot2,m.playerInventorySpot3};
// Inventory maps store a hash of the item name, so every slot whose value matches is cleared; i is
// also passed as the spot index.
for(var i=0;i<maps.Length;i++)foreach(var entry in maps[i].Where(x=>x.Value==old.Name.GetHashCode()).ToArray())m.PlayerInventoryUpdate(entry.Key,"",i,true);
BladerPersistenceRules.Remove(m.item,m.itemStatBattery,(List<string>)bladerTakenNames.GetValue(m),old.Name);}}catch(Exception e){Logger.LogWarning(roleName+" saved identity cleanup: "+e.Message);}
// In a room only the master client may network-destroy; elsewhere the object is destroyed locally.
try{if(old.Object){if(PhotonNetwork.InRoom&&SemiFunc.IsMasterClient())PhotonNetwork.Destroy(old.Object);else Destroy(old.Object);}}catch(Exception e){Logger.LogWarning(roleName+" network object cleanup: "+e.Message);}}
/// <summary>
/// On the host, a kata item gets a unique GUID-based name the first time it asks for one. The name
/// is recorded in gunKataNames and returning false skips the game's own naming.
/// </summary>
static bool GunKataFetchNamePrefix(ItemAttributes itemAttributes,int photonViewID){var plugin=Current;var item=plugin?plugin.GunKataItem(itemAttributes):null;if(item==null||!SemiFunc.IsMasterClientOrSingleplayer())return true;
if(item.Name==null){item.Name="GuestRoleGunKata-"+Guid.NewGuid().ToString("N")+"/1";plugin.gunKataNames.Add(item.Name);}PunManager.instance.SetItemName(item.Name,itemAttributes,photonViewID);return false;}
/// <summary>
/// Names recorded in gunKataNames are removed through BladerPersistenceRules instead of the game's
/// removal; any other name falls through to the original.
/// </summary>
static bool GunKataRemovePrefix(StatsManager __instance,string instanceName){var plugin=Current;if(!plugin||!SemiFunc.IsMasterClientOrSingleplayer()||!plugin.gunKataNames.Contains(instanceName))return true;BladerPersistenceRules.Remove(__instance.item,__instance.itemStatBattery,(List<string>)bladerTakenNames.GetValue(__instance),instanceName);return false;}
/// <summary>
/// For any kata item on the host this returns false, so the game's equip method never runs for
/// these items.
/// </summary>
static bool GunKataEquipPrefix(ItemEquippable __instance,int __1){var plugin=Current;var item=plugin?plugin.GunKataItem(__instance):null;if(item==null||!SemiFunc.IsMasterClientOrSingleplayer())return true;
var avatar=SemiFunc.IsMultiplayer()?SemiFunc.PlayerAvatarGetFromPhotonID(__1):PlayerAvatar.instance;return item==plugin.gunKataGun&&plugin.IsGunKata(avatar)&&false;}
/// <summary>
/// Only the kata sword is blocked from force-grab; every other item, including the kata gun, keeps
/// the original behaviour.
/// </summary>
static bool GunKataForceGrabPrefix(ItemEquippable __instance){var plugin=Current;return!plugin||plugin.gunKataSword==null||plugin.GunKataItem(__instance)!=plugin.gunKataSword;}
/// <summary>
/// The gun's inventory slot and owner are captured while it is still equipped, and CleanupGunKata
/// runs only after that.
/// </summary>
static void GunKataExitPrefix(){var plugin=Current;if(!plugin)return;if(plugin.gunKataGun?.Equip&&plugin.gunKataGun.Equip.IsEquipped()){plugin.gunKataTransportSlot=(int)bladerInventorySlot.GetValue(plugin.gunKataGun.Equip);plugin.gunKataTransportOwner=plugin.gunKataSelected;}plugin.gunKataLeaving=true;plugin.CleanupGunKata();plugin.ResetGunKataCombo();}
/// <summary>
/// Runs the exit step and then discards the transport slot and owner it just recorded, so a new run
/// starts with nothing carried over.
/// </summary>
static void GunKataNewRunPrefix(){var plugin=Current;if(plugin){plugin.ResetGunKataFee();GunKataExitPrefix();plugin.gunKataEnergy.Clear();plugin.gunKataTransportSlot=-1;plugin.gunKataTransportOwner=null;}}
void InitializeGunKataDamage(){gunKataPatches.Patch(AccessTools.Method(typeof(HurtCollider),"EnemyHurt"),prefix:new HarmonyMethod(typeof(KataHitHooks),nameof(KataHitHooks.Prefix)),finalizer:new HarmonyMethod(typeof(KataHitHooks),nameof(KataHitHooks.Finalizer)));
// Two prefixes go on EnemyHealth.Hurt; the one at priority -1 sorts after every prefix at
// Harmony's named priorities, which are all zero or higher.
gunKataPatches.Patch(AccessTools.Method(typeof(EnemyHealth),"Hurt"),prefix:new HarmonyMethod(typeof(KataHealthHooks),nameof(KataHealthHooks.Prefix)){priority=TankReviveBonus},postfix:new HarmonyMethod(typeof(KataHealthHooks),nameof(KataHealthHooks.Postfix)));
gunKataPatches.Patch(AccessTools.Method(typeof(EnemyHealth),"Hurt"),prefix:new HarmonyMethod(typeof(KataHealthHooks),nameof(KataHealthHooks.FixedBladePrefix)){priority=-1});
InitializeGunKataStun();InitializeGunKataShotTags();GunKataPatch(typeof(ItemMelee),"ActivateHitbox",nameof(GunKataSwingPrefix));}
/// <summary>
/// Drops every HurtCollider of the melee item, inactive children included, from gunKataAttacks
/// before the hitbox activates.
/// </summary>
static void GunKataSwingPrefix(ItemMelee __instance){var plugin=Current;if(!plugin||!plugin.GunKataAuthority)return;foreach(var hit in __instance.GetComponentsInChildren<HurtCollider>(true))plugin.gunKataAttacks.Remove(hit);}
/// <summary>
/// ResetGunKataStun also replaces the shot-tag table, so a combo reset forgets which bullets came
/// from the gun.
/// </summary>
void ResetGunKataCombo(){gunKataCombo.Reset();gunKataHits.Clear();ResetGunKataStun();gunKataAttacks=new();}
/// <summary>
/// Priority.First lets the fee prefix run before other ChangeLevel prefixes.
/// </summary>
void InitializeGunKataFee(){gunKataPatches.Patch(AccessTools.Method(typeof(RunManager),"ChangeLevel"),prefix:new HarmonyMethod(typeof(Plugin),nameof(GunKataFeeExitPrefix)){priority=Priority.First});}
void ResetGunKataFee(){gunKataFee.Reset();gunKataFeeRoom=native?.Room;}
/// <summary>
/// Fee state belongs to one room: if the room changed since the last reset, the fee starts over.
/// </summary>
void GunKataFeeContext(){if(gunKataFeeRoom!=native?.Room)ResetGunKataFee();}
static void GunKataFeeExitPrefix(RunManager __instance,bool __0,bool __1,RunManager.ChangeLevelType __2){var plugin=Current;if(!plugin||!plugin.GunKataAuthority)return;plugin.GunKataFeeContext();plugin.QueueRoleFee(plugin.gunKataFee,plugin.gunKataSelected,__instance,__0,__1,__2,"Snake");}
void TickGunKataFeeSafely(){}

BladePose CurrentGunKataPose()=>GunKataFollowPose(gunKataGun.Object.transform.position,gunKataGun.Muzzle.position,gunKataGun.Muzzle.rotation,bladerOffset.Value,Vector3.Scale(gunKataSword.HiltLocal,gunKataSword.Object.transform.lossyScale),gunKataRange.Value,gunKataRange.Yaw);
/// <summary>
/// If the pose history reports a reset, the sword is teleported and the last contact pose is
/// dropped, so the next sweep does not span the jump.
/// </summary>
BladePose DelayedGunKataPose(){var pose=gunKataPoseHistory.Sample(Time.timeAsDouble,CurrentGunKataPose(),out var reset);if(reset){gunKataHasLast=false;gunKataSword.Phys.Teleport(pose.Position,pose.Rotation);}return pose;}
/// <summary>
/// A timeScale of zero counts as not ready, so the sword holds still while the game is paused.
/// </summary>
bool GunKataFollowerReady()=>GunKataVisible()&&gunKataSword!=null&&gunKataSword.Object&&gunKataSword.Ready&&gunKataSword.Presented&&Time.timeScale>0;
/// <summary>
/// Both the rigidbody and the transform are set so physics and rendering agree within the same
/// frame.
/// </summary>
void ApplyGunKataPose(BladePose pose){var item=gunKataSword;ConfigureGunKataSword();item.Phys.rb.position=pose.Position;item.Phys.rb.rotation=pose.Rotation;item.Object.transform.SetPositionAndRotation(pose.Position,pose.Rotation);}
void TickGunKataVisualSafely(){try{if(gunKataGun!=null&&gunKataGun.Ready&&gunKataSword!=null&&gunKataSword.Ready)SyncGunKataSwordPresentation();if(!GunKataFollowerReady())return;var pose=DelayedGunKataPose();if(Finite(pose.Position))ApplyGunKataPose(pose);}catch(Exception error){FailGunKata(error);}}
/// <summary>
/// A pose more than 3 m from the last one teleports the sword and breaks the sweep chain instead of
/// dragging the body across the gap.
/// </summary>
void TickGunKataPhysicsSafely(){try{TickGunKataSwordRange();var item=gunKataSword;if(!GunKataFollowerReady()){gunKataHasLast=false;return;}var pose=DelayedGunKataPose();if(!Finite(pose.Position))return;if(gunKataHasLast&&Vector3.Distance(pose.Position,gunKataLast.Position)>3f){item.Phys.Teleport(pose.Position,pose.Rotation);gunKataHasLast=false;}ApplyGunKataPose(pose);
// For a sphere, half-extents form a cube: radius times the largest absolute scale axis. For a box,
// half the size is scaled per axis; a box of size (0.2,1,0.1) at scale 2 gives (0.2,1,0.1). Abs
// removes the sign of mirrored scales.
if(!GunKataHeld()){gunKataHasLast=false;return;}var transform=item.Hit.transform;var lossy=transform.lossyScale;var local=item.Box?Vector3.Scale(item.Box.size*.5f,lossy):Vector3.one*item.Sphere.radius*Mathf.Max(Mathf.Abs(lossy.x),Mathf.Abs(lossy.y),Mathf.Abs(lossy.z));
var current=new BladePose{Position=item.Phys.rb.position,Rotation=item.Phys.rb.rotation,Center=transform.TransformPoint(item.Box?item.Box.center:item.Sphere.center),HalfSize=new Vector3(Mathf.Abs(local.x),Mathf.Abs(local.y),Mathf.Abs(local.z)),HitRotation=transform.rotation};
// A contact pose is stored only when its centre is finite, and it becomes the start of the next
// sweep.
if(Finite(current.Center)){ReplayGunKataContact(current);gunKataLast=current;gunKataHasLast=true;}}catch(Exception error){FailGunKata(error);}}

/// <summary>
/// The holder and collider stay disabled; the HurtCollider is only used as an argument for
/// enemy-hit calls. It hurts enemies only, copies the sword's stun settings, and starts with zero
/// force, which is set per hit.
/// </summary>
void CreateGunKataDamageSource(HurtCollider original){var holder=new GameObject("Guest-Role.GunKata.HostDamage");holder.SetActive(false);holder.AddComponent<BoxCollider>().enabled=false;var hit=gunKataDamageSource=holder.AddComponent<HurtCollider>();hit.enabled=false;hit.playerLogic=hit.physLogic=false;hit.enemyLogic=true;hit.enemyKill=hit.deathPit=false;hit.enemyDamage=25;hit.enemyStun=original.enemyStun;hit.enemyStunTime=original.enemyStunTime;hit.enemyStunType=original.enemyStunType;hit.enemyFreezeTime=original.enemyFreezeTime;hit.enemyImpact=original.enemyImpact;hit.enemyHitForce=hit.enemyHitTorque=0;assassinDamageOverride.SetValue(hit,gunKataOwner);StampDrawbackSource(hit,gunKataOwner,DrawbackAttackKind.Melee,false);}
/// <summary>
/// A move under 3 m is swept in ceil(max(distance/0.1, angle/10)) steps, clamped to 1–16. A 0.45 m
/// move with 30° of turn gives max(4.5, 3), so 5 boxes at t = 0.2…1.0. Enemies are keyed by
/// instance ID, so an enemy found in several steps is hit once.
/// </summary>
void ReplayGunKataContact(BladePose pose){var item=gunKataSword;if(!gunKataDamageSource||!gunKataGun.Battery)return;var found=new Dictionary<int,Enemy>();var tunneled=gunKataHasLast&&Vector3.Distance(gunKataLast.Center,pose.Center)<3f;var samples=tunneled?Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(Vector3.Distance(gunKataLast.Center,pose.Center)/.1f,Quaternion.Angle(gunKataLast.HitRotation,pose.HitRotation)/10)),1,16):1;for(var step=1;step<=samples;step++){var amount=(float)step/samples;var center=tunneled?Vector3.Lerp(gunKataLast.Center,pose.Center,amount):pose.Center;var rotation=tunneled?Quaternion.Slerp(gunKataLast.HitRotation,pose.HitRotation,amount):pose.HitRotation;foreach(var collider in Physics.OverlapBox(center,pose.HalfSize,rotation,~0,QueryTriggerInteraction.Collide)){var enemy=BladerEnemyFor(collider);if(enemy&&enemy.gameObject.activeInHierarchy)found[enemy.GetInstanceID()]=enemy;}}
gunKataContacts.Observe(found.Keys,Time.timeAsDouble);
// Once the battery is empty the loop stops for all remaining enemies; enemies that are dead,
// dying, blocked or out of sight are only skipped.
foreach(var contact in found){if(!BladerDepletedRules.HasEnergy(gunKataGun.Battery.batteryLife))return;var enemy=contact.Value;var health=bomberEnemyHealth.GetValue(enemy) as EnemyHealth;if(!health||(int)bomberHealth.GetValue(health)<=0||(bool)bomberDead.GetValue(health)||(bool)bomberDying.GetValue(health)||gunKataContacts.IsBlocked(contact.Key)||GunKataObstructed(pose.Center,enemy))continue;
if(gunKataSwordHits.TryHit(++gunKataContactSerial,contact.Key,Time.timeAsDouble,2)){gunKataAttacks.Remove(gunKataDamageSource);gunKataDamageSource.transform.SetPositionAndRotation(pose.Center,pose.HitRotation);
// normalized gives zero when the enemy sits on the hitbox centre, so the hitbox's forward is used
// instead.
var direction=(enemy.transform.position-pose.Center).normalized;if(direction.sqrMagnitude<.01f)direction=pose.HitRotation*Vector3.forward;
bladerForce.SetValue(gunKataDamageSource,direction*item.Hit.enemyHitForce);bladerTorque.SetValue(gunKataDamageSource,Vector3.up*item.Hit.enemyHitTorque);
// Battery is charged only when the enemy hit succeeds and not in the shop, at a quarter of the
// melee durability drain, and it never drops below zero.
if((bool)bladerEnemyHit.Invoke(gunKataDamageSource,new object[]{enemy})){gunKataContacts.Block(contact.Key,Time.timeAsDouble);if(!SemiFunc.RunIsShop()&&gunKataSwordEnergy.TrySecondaryCost(Time.timeAsDouble,item.Melee.durabilityDrainOnEnemiesAndPVP*.25f,out var cost)){SetGunKataBattery(gunKataGun.Battery,Mathf.Max(0,gunKataGun.Battery.batteryLife-cost));gunKataGun.Battery.TriggerSmallBatteryDeduction(.4f);RememberGunKataEnergy();}
// The swing-hit RPC is sent only for a hit the enemy accepted.
NativeRoleRpc.Send(item.Object,"SwingHitRPC",RpcTarget.All,false);}}}}
/// <summary>
/// Sight runs from the owner's vision point, or 1 m above the owner. Targets beyond 5 m count as
/// blocked. Players, the gun, the sword and the target enemy never block the ray.
/// </summary>
bool GunKataObstructed(Vector3 center,Enemy enemy){var origin=gunKataOwner.PlayerVisionTarget&&gunKataOwner.PlayerVisionTarget.VisionTransform?gunKataOwner.PlayerVisionTarget.VisionTransform.position:gunKataOwner.transform.position+Vector3.up;var vector=center-origin;if(vector.magnitude>5f)return true;foreach(var hit in Physics.RaycastAll(origin,vector.normalized,vector.magnitude,SemiFunc.LayerMaskGetVisionObstruct(),QueryTriggerInteraction.Ignore))if(!hit.collider.GetComponentInParent<PlayerAvatar>()&&!hit.collider.GetComponentInParent<PlayerController>()){var owner=hit.collider.GetComponentInParent<PhysGrabObject>();if(owner!=gunKataGun.Phys&&owner!=gunKataSword.Phys&&BladerEnemyFor(hit.collider)!=enemy)return true;}return false;}
/// <summary>
/// Each collider becomes local bounds: a sphere becomes a cube, and a capsule is stretched to its
/// height along its axis. For example, radius 0.1 and height 1 on Y gives (0.2,1,0.2). All 8
/// corners go into root space and the lowest y is kept.
/// </summary>
static Vector3 GunKataHiltLocal(Transform root,Collider[] bodies){var bottom=float.PositiveInfinity;foreach(var body in bodies){Bounds bounds;switch(body){case BoxCollider box:bounds=new(box.center,box.size);break;case SphereCollider sphere:bounds=new(sphere.center,Vector3.one*(sphere.radius*2));break;case CapsuleCollider capsule:var size=Vector3.one*(capsule.radius*2);size[capsule.direction]=Mathf.Max(size[capsule.direction],capsule.height);bounds=new(capsule.center,size);break;case MeshCollider mesh when mesh.sharedMesh:bounds=mesh.sharedMesh.bounds;break;default:continue;}var min=bounds.min;var max=bounds.max;for(var i=0;i<8;i++){var point=root.InverseTransformPoint(body.transform.TransformPoint(new(((i&1)==0)?min.x:max.x,((i&2)==0)?min.y:max.y,((i&4)==0)?min.z:max.z)));if(Finite(point))bottom=Mathf.Min(bottom,point.y);}}
if(float.IsInfinity(bottom)||float.IsNaN(bottom))throw new InvalidOperationException("Snake sword hilt geometry missing.");return new(0,bottom,0);}
/// <summary>
/// The 90° X rotation turns the sword's local up to the muzzle's forward. The hilt rests offset
/// below the muzzle and 0.2 ahead. Deployment, clamped to 0–1 by Lerp, slides it forward by the
/// correction times GunKataForwardTravel. Subtracting rotation*scaledHilt puts the hilt, not the
/// pivot, on that point.
/// </summary>
static BladePose GunKataFollowPose(Vector3 gunPosition,Vector3 muzzlePosition,Quaternion muzzleRotation,float offset,Vector3 scaledHilt,float deployment=0,float yaw=0){var pose=Quaternion.Euler(90,0,0);var restingHilt=Vector3.down*offset+new Vector3(0,0,.2f)+pose*scaledHilt;var gap=Quaternion.Inverse(muzzleRotation)*(muzzlePosition-gunPosition);var forwardCorrection=gap.z+GunKataMuzzleGap-restingHilt.z;var deployedHilt=restingHilt+new Vector3(0,0,forwardCorrection*GunKataForwardTravel);var rotation=muzzleRotation*pose;return new(){Position=gunPosition+muzzleRotation*Vector3.Lerp(restingHilt,deployedHilt,deployment)-rotation*scaledHilt,Rotation=rotation};}
/// <summary>
/// Local push input comes from PushingPullingChecker, and a remote owner's input arrives through
/// OnPhotonSerializeView; a missing method throws.
/// </summary>
void InitializeGunKataRange(){if(new[]{kataPushing,kataPulling}.Any(f=>f==null))throw new MissingFieldException("Snake native push/pull fields missing.");foreach(var patch in new[]{("PushingPullingChecker",nameof(GunKataLocalPushPostfix)),("OnPhotonSerializeView",nameof(GunKataPushReceivedPostfix))})gunKataPatches.Patch((AccessTools.Method(typeof(PhysGrabber),patch.Item1)??throw new MissingMethodException(nameof(PhysGrabber),patch.Item1)),postfix:new HarmonyMethod(typeof(Plugin),patch.Item2));}
static void GunKataLocalPushPostfix(PhysGrabber __instance){var plugin=Current;if(plugin&&plugin.gunKataOwner&&NativeContext.IsLocal(plugin.gunKataOwner))plugin.ObserveGunKataPush(__instance);}
/// <summary>
/// Reads only incoming stream data, and only when it comes from the owner's photon view.
/// </summary>
static void GunKataPushReceivedPostfix(PhysGrabber __instance,PhotonStream __0,PhotonMessageInfo __1){var plugin=Current;if(!plugin||__0==null||__0.IsWriting||!plugin.gunKataOwner||!plugin.gunKataOwner.photonView||!SemiFunc.OwnerOnlyRPC(__1,plugin.gunKataOwner.photonView))return;plugin.ObserveGunKataPush(__instance);}
void ObserveGunKataPush(PhysGrabber grabber){if(!gunKataOwner||gunKataOwner.physGrabber!=grabber||!GunKataHeld()||!GunKataFollowerReady())return;try{gunKataRange.ObserveInput((bool)kataPushing.GetValue(grabber),(bool)kataPulling.GetValue(grabber));}catch(Exception error){FailGunKata(error);}}
/// <summary>
/// The range resets whenever the sword is not held or ready, or the gun or muzzle position is not
/// finite; otherwise it advances on fixed time.
/// </summary>
void TickGunKataSwordRange(){if(!GunKataHeld()||!GunKataFollowerReady()){gunKataRange.Reset();return;}if(!Finite(gunKataGun.Object.transform.position)||!Finite(gunKataGun.Muzzle.position)){gunKataRange.Reset();return;}var grabber=gunKataOwner.physGrabber;gunKataRange.Step(Time.fixedTimeAsDouble,(bool)kataPushing.GetValue(grabber),(bool)kataPulling.GetValue(grabber));}

void InitializeGunKataShotTags(){if(kataBulletHit==null)throw new MissingFieldException("ItemGun.hurtCollider");gunKataPatches.Patch(AccessTools.Method(typeof(ItemGun),"ShootBulletRPC"),new HarmonyMethod(typeof(Plugin),nameof(GunKataShotPrefix)),new HarmonyMethod(typeof(Plugin),nameof(GunKataShotPostfix)));}
/// <summary>
/// Keeps the bullet collider from before the shot so the postfix can tell whether the shot made a
/// new one.
/// </summary>
static void GunKataShotPrefix(ItemGun __instance,out HurtCollider __state)=>__state=kataBulletHit.GetValue(__instance) as HurtCollider;
/// <summary>
/// Remove comes before Add because Add fails on a key already present, so a reused collider is
/// retagged.
/// </summary>
static void GunKataShotPostfix(ItemGun __instance,HurtCollider __state){var plugin=Current;if(!plugin||!plugin.GunKataHeld()||plugin.GunKataItem(__instance)!=plugin.gunKataGun)return;if(kataBulletHit.GetValue(__instance) is HurtCollider hit&&hit&&hit!=__state){plugin.gunKataShotTags.Remove(hit);plugin.gunKataShotTags.Add(hit,plugin.gunKataGun);}}
bool IsGunKataDedicatedHit(HurtCollider hit)=>GunKataHeld()&&IsGunKataDedicatedSource(hit);
/// <summary>
/// A hit counts as the role's own if it is the hidden damage source or a bullet tagged with the
/// current gun; tags from a replaced gun no longer match.
/// </summary>
bool IsGunKataDedicatedSource(HurtCollider hit)=>hit&&(hit==gunKataDamageSource||(gunKataShotTags.TryGetValue(hit,out var shooter)&&shooter==gunKataGun));
void ResetGunKataStun(){gunKataStunned.Clear();gunKataShotTags=new();}
/// <summary>
/// All four stun fields must resolve before the Update prefix and finalizer are installed;
/// otherwise this throws.
/// </summary>
void InitializeGunKataStun(){if(muscleElsaStun==null||muscleDuckStunTimer==null||magnetStateEnemy==null||magnetStunDisabled==null)throw new MissingFieldException("Snake native stun fields missing.");gunKataPatches.Patch(AccessTools.Method(typeof(EnemyStateStunned),"Update"),new HarmonyMethod(typeof(Plugin),nameof(GunKataStunPrefix)),finalizer:new HarmonyMethod(typeof(Plugin),nameof(GunKataStunFinalizer)));}
}
