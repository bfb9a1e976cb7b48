/*
 * Implements several behaviours tied to the selected influencer player and the objects it uses.
 * Contact sensing records which player a held object touches, and impact damage is skipped while
 * an object follows a target. Role walkies are kept out of death pits: they are queued and later
 * teleported in front of the owner. When an enemy's vision fires on the owner, a hook injected
 * into EnemyVision.VisionTrigger redirects the enemy's targets to the owner, using per-enemy-type
 * field and RPC bindings built at startup. Further helpers test walkie line of sight and navmesh
 * reachability, and a chat message from the owner refills allies.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
	/// <summary>
	/// Runs only when the grabbing player is the selected, usable influencer. Unless releasing, it
	/// also waits for ContactCheckAt. Each solid collider belonging directly to this object is
	/// box-tested with 0.04 of padding, and a hit only counts if the two closest points lie within
	/// 0.04 of each other. The winner is the player whose closest point sits nearest the collider's
	/// box centre, compared by squared distance. The holder is never a candidate.
	/// </summary>
	private void UpdateInfluencerFollowContact(PhysGrabObject phys,InfluencerFollower state,PhysGrabber holder,bool releasing){if(!InfluencerFollowReady||!holder||state.InputGrabber!=holder||!holder.playerAvatar||native.Id(holder.playerAvatar)!=influencerSelected||!native.CanUse(holder.playerAvatar))return;if(!releasing&&Time.timeAsDouble<state.ContactCheckAt)return;state.ContactCheckAt=Time.timeAsDouble+GunKataFollowDelay;PlayerAvatar found=null;float best=float.PositiveInfinity;foreach(var local in phys.GetComponentsInChildren<Collider>())if(local&&local.enabled&&!local.isTrigger&&!(local.GetComponentInParent<PhysGrabObject>()!=phys)){var localBox=local.bounds;foreach(var other in Physics.OverlapBox(localBox.center,localBox.extents+Vector3.one*.04f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore)){if(!other||other.transform.IsChildOf(phys.transform))continue;var player=MagnetColliderPlayer(other);if(!player||player==holder.playerAvatar||!native.CanUse(player))continue;var otherPoint=other.ClosestPoint(localBox.center);var localPoint=local.ClosestPoint(otherPoint);if((otherPoint-localPoint).sqrMagnitude>.04f*.04f)continue;var distance=(otherPoint-localBox.center).sqrMagnitude;if(distance<best){best=distance;found=player;}}}
	// A hit refreshes both the target and its timestamp, so contact stays recent while touching
	// continues.
	if(found){state.ContactTarget=found;state.ContactAt=Time.timeAsDouble;return;}
	// With no hit this pass, the previous target is kept until RecentContact rejects the elapsed
	// time since the last touch.
	if(!InfluencerDroneRules.RecentContact(Time.timeAsDouble-state.ContactAt))state.ContactTarget=null;}
	/// <summary>
	/// Priority.First lets this prefix veto the native impact handling before other prefixes run.
	/// </summary>
	private void InitializeInfluencerFollowImpact()=>influencerPatches.Patch(RequiredMethod(typeof(PhysGrabObjectImpactDetector),"OnCollisionStay"),prefix:new(typeof(Plugin),nameof(InfluencerFollowImpactBefore)){priority=Priority.First});
	/// <summary>
	/// True only for a follow item whose follower state currently has a Target; an object that is
	/// merely tracked does not count.
	/// </summary>
	private bool IsInfluencerFollowingObject(PhysGrabObject phys)=>InfluencerFollowReady&&phys&&InfluencerFollowItem(phys)!=null&&influencerFollowers.TryGetValue(phys,out var state)&&state.Target;
	/// <summary>
	/// Returning false skips the native OnCollisionStay, so a following object deals no impact
	/// damage to anything tagged Player or mapped to a player. Other collisions, and objects that
	/// are not following, pass through unchanged.
	/// </summary>
	private static bool InfluencerFollowImpactBefore(PhysGrabObjectImpactDetector __instance,Collision __0){var mod=Current;if(!mod||!__instance||__0==null||!mod.InfluencerFollowReady)return true;var phys=__instance.GetComponent<PhysGrabObject>();if(!mod.IsInfluencerFollowingObject(phys))return true;var collider=__0.collider;return!collider||(!collider.CompareTag("Player")&&!MagnetColliderPlayer(collider));}
	/// <summary>
	/// Priority.Last makes this postfix see the final CanHit result after other postfixes have run.
	/// </summary>
	private void InitializeInfluencerPitReturn()=>influencerPatches.Patch(RequiredMethod(typeof(HurtCollider),"CanHit"),postfix:new(typeof(Plugin),nameof(InfluencerPitHitAfter)){priority=Priority.Last});
	private bool IsInfluencerRoleWalkie(PhysGrabObject phys)=>phys&&influencerWalkies.Any(i=>i!=null&&i.Object&&i.Phys==phys);
	/// <summary>
	/// Acts only when a death-pit collider that destroys physics objects would hit a role walkie.
	/// It queues the walkie, stops any following, and forces CanHit to false so the pit never
	/// destroys it; the return itself happens later in TickInfluencerPitReturns.
	/// </summary>
	private static void InfluencerPitHitAfter(HurtCollider __instance,GameObject __0,ref bool __result){var mod=Current;if(!__result||!mod||!mod.InfluencerAuthority||mod.influencerSelected==null||!mod.mapReady||!__instance||!__instance.deathPit||!__instance.physDestroy||!__0)return;var phys=__0.GetComponentInParent<PhysGrabObject>();if(!mod.IsInfluencerRoleWalkie(phys))return;mod.influencerPitPending.Add(phys);if(mod.influencerFollowers.TryGetValue(phys,out var state))StopInfluencerFollower(state);__result=false;}
	/// <summary>
	/// Retries at most every 0.25 s. It iterates a copy of the set because entries are removed
	/// during the loop. Walkies that lost their role drop out. A walkie that is equipped, grabbed,
	/// lacks a rigidbody or has no free spot stays queued for the next retry. Otherwise its motion
	/// is cleared, gravity is restored and it is teleported.
	/// </summary>
	private void TickInfluencerPitReturns(){if(!InfluencerAuthority||!mapReady||!influencerOwner||!native.CanUse(influencerOwner)||Time.timeAsDouble<influencerPitRetryAt||influencerPitPending.Count==0)return;influencerPitRetryAt=Time.timeAsDouble+.25;foreach(var phys in influencerPitPending.ToArray()){if(!IsInfluencerRoleWalkie(phys))influencerPitPending.Remove(phys);else{var kata=influencerWalkies.First(i=>i!=null&&i.Phys==phys);if(!phys.rb||kata.Equip&&kata.Equip.IsEquipped()||phys.playerGrabbing.Any(g=>g&&g.grabbed)||!TryInfluencerPitReturnPosition(phys,out var position))continue;if(influencerFollowers.TryGetValue(phys,out var state))StopInfluencerFollower(state);phys.OverrideDeactivateReset();phys.rb.linearVelocity=Vector3.zero;phys.rb.angularVelocity=Vector3.zero;phys.rb.useGravity=true;phys.Teleport(position,Quaternion.identity);influencerPitPending.Remove(phys);}}}
	/// <summary>
	/// Candidate spots lie 0.15 below the owner's eye along the flattened look direction. Distances
	/// ahead are tried in the order 1.1, 0.8, 1.4, and at each distance centre first, then 0.45 to
	/// each side. A spot must be reachable from the eye and must have a 0.22 half-extent box free
	/// of foreign colliders. A near-zero flattened forward falls back to the body's forward. The
	/// centre offset is applied in world axes, which matches because the teleport uses identity
	/// rotation. For example, a local centre of (0,0.1,0) at scale 2 gives point minus (0,0.2,0).
	/// </summary>
	private bool TryInfluencerPitReturnPosition(PhysGrabObject phys,out Vector3 position){position=Vector3.zero;var owner=influencerOwner;var vision=owner.PlayerVisionTarget?owner.PlayerVisionTarget.VisionTransform:null;var start=vision?vision.position:owner.transform.position+Vector3.up;var forward=Vector3.ProjectOnPlane(owner.localCamera?owner.localCamera.transform.forward:owner.transform.forward,Vector3.up).normalized;if(!Finite(start)||!Finite(forward))return false;if(forward.sqrMagnitude<.01f)forward=owner.transform.forward;var side=Vector3.Cross(Vector3.up,forward).normalized;foreach(var ahead in new[]{1.1f,.8f,1.4f})foreach(var lateral in new[]{0f,-.45f,.45f}){var point=start+forward*ahead+side*lateral-Vector3.up*.15f;if(InfluencerDronePathBlocked(phys,owner,start,point,.22f))continue;if(Physics.OverlapBox(point,Vector3.one*.22f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore).Any(c=>c&&!c.transform.IsChildOf(phys.transform)))continue;var localCenter=phys.transform.InverseTransformPoint(phys.centerPoint);position=point-Vector3.Scale(localCenter,phys.transform.lossyScale);return Finite(position);}return false;}
	/// <summary>
	/// Resetting the retry time lets the next queued return be attempted without waiting.
	/// </summary>
	private void ClearInfluencerPitReturns(){influencerPitPending.Clear();influencerPitRetryAt=0;}
	private void InitializeInfluencerPriority(){
		// Resolves every reflected field used later through RequiredField up front, so a changed
		// game layout shows up at initialization rather than mid-round.
		foreach(var field in new[]{"voiceChatFetched","voiceChat"})RequiredField(typeof(PlayerAvatar),field);foreach(var field in new[]{"clipLoudnessNoTTS","clipLoudnessTTS"})RequiredField(typeof(PlayerVoiceChat),field);foreach(var field in new[]{"Enemy","VisionTriggered","onVisionTriggeredPlayer","onVisionTriggeredID","onVisionTriggeredDistance","onVisionTriggeredNear","onVisionTriggeredCulled","VisionTransform"})RequiredField(typeof(EnemyVision),field);foreach(var field in new[]{"TargetPlayerAvatar","TargetPlayerViewID"})RequiredField(typeof(Enemy),field);
		// Each spec reads "Type|target field|RPC name|optional bool". A fourth part selects the
		// (int,bool,PhotonMessageInfo) RPC signature; otherwise (int,PhotonMessageInfo) is used.
		// An empty RPC name means the field is set without a network call. For example,
		// "EnemyShadow|playerTarget|UpdatePlayerTargetRPC|false" stores Extra=false, while
		// "EnemyAnimal|playerTarget|" stores Rpc=null. EnemySnatcher is assigned through
		// PlayerTargetAssign instead of a plain field write.
		foreach(var spec in new[]{"EnemyAnimal|playerTarget|","EnemyBowtie|playerTarget|","EnemyTricycle|playerTarget|","EnemyBeamer|playerTarget|UpdatePlayerTargetRPC","EnemyBirthdayBoy|playerTarget|UpdatePlayerTargetRPC","EnemyBombThrower|playerTarget|UpdatePlayerTargetRPC","EnemyCeilingEye|targetPlayer|TargetPlayerRPC","EnemyDuck|playerTarget|UpdatePlayerTargetRPC","EnemyElsa|playerTarget|UpdatePlayerTargetRPC","EnemyFloater|targetPlayer|TargetPlayerRPC","EnemyHeadGrabber|playerTarget|UpdatePlayerTargetRPC","EnemyHeartHugger|currentTarget|UpdateCurrentTargetRPC","EnemyHidden|playerTarget|UpdatePlayerTargetRPC","EnemyOogly|targetPlayer|SetTargetRPC","EnemyRobe|targetPlayer|TargetPlayerRPC","EnemyRunner|targetPlayer|TargetPlayerRPC","EnemyShadow|playerTarget|UpdatePlayerTargetRPC|false","EnemySlowMouth|playerTarget|UpdatePlayerTargetRPC","EnemySlowWalker|targetPlayer|TargetPlayerRPC","EnemySnatcher|playerTarget|SetPlayerTargetRPC","EnemySpinny|playerTarget|UpdatePlayerTargetRPC","EnemyThinMan|playerTarget|SetTargetRPC|true","EnemyTick|playerTarget|UpdatePlayerTargetRPC","EnemyTumbler|targetPlayer|TargetPlayerRPC","EnemyUpscream|targetPlayer|TargetPlayerRPC","EnemyValuableThrower|playerTarget|UpdatePlayerTargetRPC","EnemyVirus|targetPlayer|TargetPlayerRPC"}){var parts=spec.Split('|');var type=typeof(Enemy).Assembly.GetType(parts[0],true);var target=RequiredField(type,parts[1]);if(target.FieldType!=typeof(PlayerAvatar))throw new InvalidOperationException(spec);bool?extra=parts.Length==4?bool.Parse(parts[3]):null;var types=extra.HasValue?new[]{typeof(int),typeof(bool),typeof(PhotonMessageInfo)}:new[]{typeof(int),typeof(PhotonMessageInfo)};var rpc=parts[2].Length==0?null:AccessTools.Method(type,parts[2],types);if(parts[2].Length!=0&&rpc==null)throw new MissingMethodException(type.Name,parts[2]);var pending=type.GetField("networkTargetPending",BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic);if(pending!=null&&pending.FieldType!=typeof(PlayerAvatar))throw new InvalidOperationException(type.Name);var assign=type.Name=="EnemySnatcher"?AccessTools.Method(type,"PlayerTargetAssign",new[]{typeof(PlayerAvatar)}):null;if(type.Name=="EnemySnatcher"&&assign==null)throw new MissingMethodException(type.Name,"PlayerTargetAssign");influencerPriorityBindings.Add(type,new(){Target=target,Rpc=rpc,Extra=extra,Pending=pending,Assign=assign});}
		influencerPatches.Patch(RequiredMethod(typeof(EnemyVision),"VisionTrigger"),transpiler:new(typeof(Plugin),nameof(InfluencerVisionPriorityTranspiler)));
	}
	/// <summary>
	/// Requires exactly one parameterless UnityEvent.Invoke call and throws otherwise. It inserts
	/// ldarg.0 plus a call to InfluencerBeforeVisionEvent before that call. The first inserted
	/// instruction is cloned from the original, so it inherits its labels and blocks, and any jump
	/// to the Invoke now runs the hook first. The inserted pair leaves the stack unchanged, so the
	/// event already loaded for Invoke stays in place.
	/// </summary>
	private static IEnumerable<CodeInstruction> InfluencerVisionPriorityTranspiler(IEnumerable<CodeInstruction> instructions){var code=instructions.ToList();var invoke=AccessTools.Method(typeof(UnityEvent),nameof(UnityEvent.Invoke),Type.EmptyTypes);var calls=code.Select((c,i)=>new{c,i}).Where(x=>x.c.Calls(invoke)).Select(x=>x.i).ToArray();if(calls.Length!=1)throw new InvalidOperationException("Influencer: native vision event shape changed");var duplicate=new CodeInstruction(code[calls[0]]){opcode=OpCodes.Ldarg_0,operand=null};code[calls[0]]=new(code[calls[0]].opcode,code[calls[0]].operand);code.InsertRange(calls[0],new[]{duplicate,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Plugin),nameof(InfluencerBeforeVisionEvent)))});return code;}
	/// <summary>
	/// Proceeds only if the enemy is alive, not stunned, not influencer-controlled and currently
	/// sees the owner's view ID. When the triggering player changes, distance is recomputed and the
	/// near and culled flags are cleared. A pending network target is overwritten only when one is
	/// already set. Components already targeting the owner are skipped, so no RPC is sent for them.
	/// Any reflection failure is logged, and updates made before it remain.
	/// </summary>
	private static void InfluencerBeforeVisionEvent(EnemyVision vision){var mod=Current;if(!mod||!mod.InfluencerAuthority||!mod.mapReady||Time.timeScale<=0||!SemiFunc.RunIsLevel()||!mod.influencerOwner||mod.influencerSelected==null||!mod.native.CanUse(mod.influencerOwner))return;var enemy=FieldValue<Enemy>(vision,"Enemy");if(!mod.InfluencerEnemyAlive(enemy)||enemy.IsStunned()||mod.InfluencerControls(enemy))return;var owner=mod.influencerOwner;var view=owner.GetComponent<PhotonView>();if(!view||!FieldValue<Dictionary<int,bool>>(vision,"VisionTriggered").TryGetValue(view.ViewID,out var triggered)||!triggered)return;try{var changed=FieldValue<PlayerAvatar>(vision,"onVisionTriggeredPlayer")!=owner;RequiredField(typeof(EnemyVision),"onVisionTriggeredPlayer").SetValue(vision,owner);RequiredField(typeof(EnemyVision),"onVisionTriggeredID").SetValue(vision,view.ViewID);if(changed){var center=FieldValue<Transform>(vision,"VisionTransform");RequiredField(typeof(EnemyVision),"onVisionTriggeredDistance").SetValue(vision,Vector3.Distance(center.position,owner.transform.position));RequiredField(typeof(EnemyVision),"onVisionTriggeredNear").SetValue(vision,false);RequiredField(typeof(EnemyVision),"onVisionTriggeredCulled").SetValue(vision,false);}RequiredField(typeof(Enemy),"TargetPlayerAvatar").SetValue(enemy,owner);RequiredField(typeof(Enemy),"TargetPlayerViewID").SetValue(enemy,view.ViewID);foreach(var component in enemy.GetComponents<Component>())if(component&&mod.influencerPriorityBindings.TryGetValue(component.GetType(),out var binding)){if(binding.Pending!=null&&(PlayerAvatar)binding.Pending.GetValue(component))binding.Pending.SetValue(component,owner);if((PlayerAvatar)binding.Target.GetValue(component)==owner)continue;if(binding.Assign!=null)binding.Assign.Invoke(component,new object[]{owner});else binding.Target.SetValue(component,owner);if(binding.Rpc!=null&&SemiFunc.IsMultiplayer()){var args=binding.Extra.HasValue?new object[]{view.ViewID,binding.Extra.Value}:new object[]{view.ViewID};component.GetComponent<PhotonView>().RPC(binding.Rpc.Name,RpcTarget.All,args);}}}catch(Exception ex){mod.Logger.LogWarning("Influencer target priority: "+ex.GetBaseException().Message);}}
	/// <summary>
	/// The origin is the walkie's cameraPosition, but the offset is rotated into the owner's local
	/// camera frame before InRules.InView is checked. Without a CenterTransform, the target falls
	/// back to 0.5 above the enemy's pivot.
	/// </summary>
	private bool InfluencerVisible(Enemy enemy,ItemWalkieTalkie remote,PlayerAvatar owner){var originTransform=FieldValue<Transform>(remote,"cameraPosition");if(!originTransform||!owner.localCamera)return false;var audible=FieldValue<Transform>(enemy,"CenterTransform");var center=audible?audible.position:enemy.transform.position+Vector3.up*.5f;var offset=center-originTransform.position;var localOffset=Quaternion.Inverse(owner.localCamera.transform.rotation)*offset;if(!InfluencerRules.InView(localOffset.x,localOffset.y,localOffset.z))return false;if(InfluencerClearRay(originTransform.position,center,enemy,remote))return true;TraceInfluencerTarget(enemy,"view blocked",remote);return false;}
	/// <summary>
	/// Segments shorter than 0.02 count as clear. Hits on the enemy itself or the given walkie
	/// never block. In navigation mode any enemy or player is also ignored, so only static geometry
	/// and objects block. Any remaining hit fails, so the unsorted RaycastAll order does not
	/// matter.
	/// </summary>
	private static bool InfluencerClearRay(Vector3 from,Vector3 to,Enemy enemy,ItemWalkieTalkie remote,bool navigation=false){var path=to-from;var length=path.magnitude;if(length<.02f)return true;foreach(var hit in Physics.RaycastAll(from,path/length,length,~0,QueryTriggerInteraction.Ignore)){var collider=hit.collider;if(collider){var hitEnemy=InfluencerColliderEnemy(collider);if(hitEnemy==enemy||collider.GetComponentInParent<ItemWalkieTalkie>()==remote)continue;if(navigation&&(hitEnemy||collider.GetComponentInParent<PlayerAvatar>()))continue;return false;}}return true;}
	/// <summary>
	/// Tries the enemy itself, then an EnemyRigidbody's enemy field, then any Enemy under an
	/// EnemyParent, returning null if all fail.
	/// </summary>
	private static Enemy InfluencerColliderEnemy(Collider collider){if(!collider)return null;var found=collider.GetComponentInParent<Enemy>();if(found)return found;var rigidbody=collider.GetComponentInParent<EnemyRigidbody>();if(rigidbody){found=FieldValue<Enemy>(rigidbody,"enemy");if(found)return found;}var parent=collider.GetComponentInParent<EnemyParent>();return parent?parent.GetComponentInChildren<Enemy>():null;}
	/// <summary>
	/// Always returns false, so rejection sites can trace a reason and return in one expression.
	/// </summary>
	private bool InfluencerDestinationRejected(Enemy enemy,ItemWalkieTalkie remote,string reason){TraceInfluencerTarget(enemy,reason,remote);return false;}
	/// <summary>
	/// The walkie must have this agent's navmesh within 1 unit and pass NearGround, and the drop to
	/// that ground must be unobstructed. The path comes from the agent when it is on the mesh;
	/// otherwise it starts from a point sampled within 0.5 of the enemy. Only complete paths whose
	/// last corner lies within 0.5 of the target are accepted, tested as squared distance against
	/// 0.25. For example, a corner 0.4 away gives 0.16 and passes, while 0.6 gives 0.36 and fails.
	/// </summary>
	private bool TryInfluencerDestination(Enemy enemy,ItemWalkieTalkie remote,out Vector3 point){point=default;var navAgent=FieldValue<EnemyNavMeshAgent>(enemy,"NavMeshAgent");var agent=navAgent?FieldValue<NavMeshAgent>(navAgent,"Agent"):null;if(!agent)return InfluencerDestinationRejected(enemy,remote,"missing nav agent");var filter=new NavMeshQueryFilter{agentTypeID=agent.agentTypeID,areaMask=agent.areaMask};var walkiePosition=remote.transform.position;if(!NavMesh.SamplePosition(walkiePosition,out var walkieGround,1,filter))return InfluencerDestinationRejected(enemy,remote,"no ground near walkie");if(!InfluencerRules.NearGround(walkiePosition.y-walkieGround.position.y,new Vector2(walkiePosition.x-walkieGround.position.x,walkiePosition.z-walkieGround.position.z).magnitude))return InfluencerDestinationRejected(enemy,remote,"walkie above or outside reachable ground");var target=walkieGround;if(!InfluencerClearRay(walkiePosition+Vector3.up*.15f,target.position+Vector3.up*.4f,enemy,remote,true))return InfluencerDestinationRejected(enemy,remote,"walkie-to-ground obstruction");var path=new NavMeshPath();bool found;if(agent.enabled&&agent.isOnNavMesh){found=agent.CalculatePath(target.position,path);}else{if(!NavMesh.SamplePosition(agent.transform.position,out var source,.5f,filter))return InfluencerDestinationRejected(enemy,remote,"enemy off reachable ground");found=NavMesh.CalculatePath(source.position,target.position,filter,path);}if(!found||path.status!=NavMeshPathStatus.PathComplete)return InfluencerDestinationRejected(enemy,remote,"incomplete path to walkie");var corners=path.corners;if(corners.Length==0?(agent.transform.position-target.position).sqrMagnitude>.25f:(corners[corners.Length-1]-target.position).sqrMagnitude>.25f)return InfluencerDestinationRejected(enemy,remote,"path endpoint misses walkie");point=target.position;return true;}
	private void ResetInfluencerStamina()=>influencerStaminaVoice.Reset();

	private void InitializeInfluencerStamina(){
		// Local sends are hooked for single-player, where no chat RPC arrives.
		influencerPatches.Patch(RequiredMethod(typeof(PlayerAvatar),nameof(PlayerAvatar.ChatMessageSend)),postfix:new(typeof(Plugin),nameof(InfluencerStaminaLocalChat)));
		influencerPatches.Patch(RequiredMethod(typeof(PlayerAvatar),nameof(PlayerAvatar.ChatMessageSendRPC)),postfix:new(typeof(Plugin),nameof(InfluencerStaminaChatRpc)));}
	/// <summary>
	/// In multiplayer this returns early and leaves handling to the RPC postfix.
	/// </summary>
	private static void InfluencerStaminaLocalChat(PlayerAvatar __instance,string _message){if(Current&&!SemiFunc.IsMultiplayer())Current.InfluencerStaminaChat(__instance,_message);}
	/// <summary>
	/// Messages count only when SemiFunc.OwnerOnlyRPC accepts the sender for the avatar's
	/// PhotonView.
	/// </summary>
	private static void InfluencerStaminaChatRpc(PlayerAvatar __instance,string _message,PhotonMessageInfo _info){if(!Current||!SemiFunc.IsMultiplayer()||!__instance||!__instance.photonView||!SemiFunc.OwnerOnlyRPC(_info,__instance.photonView))return;Current.InfluencerStaminaChat(__instance,_message);}
	/// <summary>
	/// Requires authority, the selected and usable owner, a ready map, an unpaused game and the
	/// Main game state.
	/// </summary>
	private bool InfluencerStaminaReady(PlayerAvatar owner)=>InfluencerAuthority&&owner&&influencerSelected!=null&&native.Id(owner)==influencerSelected&&native.CanUse(owner)&&mapReady&&Time.timeScale>0&&GameDirector.instance&&GameDirector.instance.currentState==GameDirector.gameState.Main;
	/// <summary>
	/// Blank text and speech produced by forcedRoleSpeech are ignored; any other qualifying chat
	/// line refills the owner's allies.
	/// </summary>
	private void InfluencerStaminaChat(PlayerAvatar owner,string text){if(string.IsNullOrWhiteSpace(text)||forcedRoleSpeech.IsDispatching||!InfluencerStaminaReady(owner))return;RefillInfluencerAllies(owner);}
    }
}
