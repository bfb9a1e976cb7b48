/*
 * Runs a host-side flame-jet ability and a launch check for a projectile. Each tick,
 * TickDragonSafely checks authority and the selected owner, then feeds the owner's angry
 * expression and tumble state to jetMode and jetBurst. When the owner may propel, it spawns a tiny
 * networked propane-tank carrier behind the owner's hips and pins it there every tick. It
 * activates the carrier's trap once and applies its own flame damage on the dragonBreath schedule.
 * Harmony prefixes added by InitializeDragon stop the carrier's native hurt colliders and tank
 * logic, and lengthen stuns recorded in dragonStuns. Any exception sets dragonError, which keeps
 * DragonAuthority false from then on.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.Rendering;
using REPOLib.Modules;
#nullable enable
#pragma warning disable CS8618

namespace GuestMedic
{
public sealed partial class Plugin : BaseUnityPlugin
{
        /// <summary>
        /// Finds a launch point in front of the owner's hand where the projectile's contact sphere
        /// clears the owner's body. Returns false when no point within 5 units works. When a
        /// surface lies before that point, it returns true with impact set and origin placed just
        /// off the surface.
        /// </summary>
        private bool TryDemonVoidMuzzle(PlayerAvatar owner, PrefabRef prefab, out Vector3 origin, out Vector3 direction, out bool impact)
        {
            // The outputs are zeroed first so that every early false return leaves them defined.
            origin=direction=Vector3.zero; impact=false;
            Vector3 actualMuzzle;
            if(!prefab.Prefab || !TryRoleSpellMuzzle(owner,out actualMuzzle,out direction))return false;
            Transform hand=BatteryHandOrigin(owner);if(!hand)return false;

            SlowProjectile script=prefab.Prefab.GetComponent<SlowProjectile>();
            GameObject hitCarrier=script?FieldValue<GameObject>(script,"hurtCollider"):null;
            SphereCollider contact=script?FieldValue<SphereCollider>(script,"hurtColliderSphereCollider"):null;
            // The sphere is read from the script's fields, with the hurtCollider object's own
            // SphereCollider as a fallback.
            if(!contact&&hitCarrier)contact=hitCarrier.GetComponent<SphereCollider>();
            if(!contact){Logger.LogWarning("DemonLord: no known projectile contact sphere; Void launch withheld.");return false;}

            Vector3 scale=contact.transform.lossyScale;
            // The world radius uses the largest absolute axis of lossyScale, so a radius of 0.5
            // under scale (1,2,-3) becomes 1.5.
            float radius=contact.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z));
            // Adds the sphere centre's distance from the prefab root, so the margin also covers a
            // sphere offset from the spawn pivot.
            radius+=Vector3.Distance(contact.transform.TransformPoint(contact.center),prefab.Prefab.transform.position);
            if(float.IsNaN(radius)||float.IsInfinity(radius)||radius<=0)return false;

            List<Bounds> parts=new();
            AddBatteryPlayerBounds(parts,owner);
            // A fixed 1.2 by 2.4 by 1.2 box around the body centre is always added, together with
            // whatever bounds were collected above.
            parts.Add(new Bounds(BatteryBodyCenter(owner),new Vector3(1.2f,2.4f,1.2f)));
            for(int i=0;i<parts.Count;i++)
            {
                Bounds bounds=parts[i];
                // Bounds.Expand grows the total size, so adding radius*2 moves each face out by
                // radius.
                bounds.Expand(radius*2);
                parts[i]=bounds;
            }

            origin=BatteryPlacementRules.InFrontOfHand(hand.position,direction,parts);
            float required=Vector3.Distance(hand.position,origin);
            // Rejects a non-finite point or one more than 5 units from the hand.
            if(!Finite(origin)||required>5)return false;

            // A mask of -1 includes every layer.
            const int world=-1;
            // The thin ray catches narrow obstacles and the sphere cast catches ones the
            // projectile body would clip. Sweep hits at distance 0 are dropped, because those are
            // colliders that already overlap at the start, and the overlap checks below handle
            // them.
            RaycastHit ray=Physics.RaycastAll(hand.position,direction,required,world,QueryTriggerInteraction.Ignore)
                .Where(h=>DemonVoidMuzzleObstacle(h.collider,owner)).OrderBy(h=>h.distance).FirstOrDefault();
            float widened=radius+.05f;
            RaycastHit sweep=Physics.SphereCastAll(hand.position,widened,direction,required,world,QueryTriggerInteraction.Ignore)
                .Where(h=>h.distance>0&&DemonVoidMuzzleObstacle(h.collider,owner)).OrderBy(h=>h.distance).FirstOrDefault();
            if(ray.collider||sweep.collider)
            {
                // Takes the nearer of the two hits, and takes the sweep hit whenever the ray
                // missed.
                RaycastHit hit=sweep.collider&&(!ray.collider||sweep.distance<ray.distance)?sweep:ray;
                // Shifting 0.05 along the surface normal keeps the spawn point off the surface.
                origin=hit.point+hit.normal*.05f;impact=Finite(origin);return impact;
            }

            // Launch is withheld if the hand itself, or the final point, already overlaps an
            // obstacle.
            foreach(Collider collider in Physics.OverlapSphere(hand.position,widened,world,QueryTriggerInteraction.Ignore))
                if(DemonVoidMuzzleObstacle(collider,owner))return false;
            foreach(Collider collider in Physics.OverlapSphere(origin,widened,world,QueryTriggerInteraction.Ignore))
                if(DemonVoidMuzzleObstacle(collider,owner))return false;
            return true;
        }
        /// <summary>
        /// The owner's colliders never count as obstacles. Colliders outside any PhysGrabObject
        /// always count, and a PhysGrabObject counts unless it is demonLaserPhys.
        /// </summary>
        private bool DemonVoidMuzzleObstacle(Collider collider,PlayerAvatar owner)
        {
            if(!collider||MagnetColliderPlayer(collider)==owner)return false;
            PhysGrabObject body=collider.GetComponentInParent<PhysGrabObject>();
            return !body||body!=demonLaserPhys;
        }
        /// <summary>
        /// True only for the host or single player, in the current session's room, and before any
        /// dragon error has been recorded.
        /// </summary>
        private bool DragonAuthority=>enabled&&hostReady&&modEnabled.Value&&native!=null&&dragonError==null&&GameManager.instance&&SemiFunc.IsMasterClientOrSingleplayer()&&session==native.Room;
        private void InitializeDragon()
        {
            try
            {
                foreach(string name in new[]{"fireParticleSystem","hurtCollider"})RequiredField(typeof(PropaneTankTrap),name);
                RequiredMethod(typeof(Trap),"TrapActivateSync");
                dragonPatches=new Harmony("Guest-Role.dragon");
                InitializeJetFlight();
                InitializeJetCooldown();InitializeJetBlowerEquipment();
                // A prefix that returns false skips the original method. These prefixes do so only
                // for the carrier's own hurt colliders and tank.
                dragonPatches.Patch(RequiredMethod(typeof(HurtCollider),"EnemyHurt"),prefix:new HarmonyMethod(typeof(Plugin),nameof(DragonNativeHitBefore)));
                dragonPatches.Patch(RequiredMethod(typeof(PropaneTankTrap),"FixedUpdate"),prefix:new HarmonyMethod(typeof(Plugin),nameof(DragonNativeTankBefore)));
                dragonPatches.Patch(RequiredMethod(typeof(PropaneTankTrap),"Explode"),prefix:new HarmonyMethod(typeof(Plugin),nameof(DragonNativeTankBefore)));
                // The stun prefix hands its saved value to the postfix through __state.
                dragonPatches.Patch(RequiredMethod(typeof(EnemyStateStunned),"Update"),prefix:new HarmonyMethod(typeof(Plugin),nameof(DragonStunBefore)),postfix:new HarmonyMethod(typeof(Plugin),nameof(DragonStunAfter)));
            }
            catch(Exception ex)
            {
                // A failure removes every patch made under this Harmony id so far and records
                // dragonError, which keeps DragonAuthority false.
                dragonError=ex.GetBaseException().Message;dragonPatches?.UnpatchSelf();Logger.LogError("Dragon initialization failed: "+ex);
            }
        }
        /// <summary>
        /// Tears down jet strength, blower equipment, modes, breath and burst, then clears
        /// dragonOwner. It returns early when the stored selection already matches.
        /// </summary>
        private void SelectDragon(string? id)
        {
            id=null;
            if(dragonSelected==id)return;
            StopJetStrength(false);
            CleanupJetBlowerEquipment();
            jetMode.Reset();StopDragonBreath();jetBurst.Reset();
            dragonOwner=null;dragonSelected=id;
        }
        private void TickDragonSafely()
        {
            try
            {
                // A new session clears the selection before anything else runs.
                if(dragonRoom!=session){SelectDragon(null);dragonRoom=session;}
                // A new level resets per-stage state, including the recorded stuns.
                if(dragonStage!=LevelGenerator.Instance)
                {
                    ExitJetBlowerEquipment();jetBlowerLeaving=false;jetMode.Reset();StopDragonBreath();jetBurst.Reset();dragonStuns.Clear();
                    dragonStage=LevelGenerator.Instance;
                }
                // Drops destroyed or expired stun entries. ToArray copies the keys, so entries can
                // be removed while looping.
                foreach(Enemy enemy in dragonStuns.Keys.Where(e=>!e||Time.timeAsDouble>=dragonStuns[e]).ToArray())dragonStuns.Remove(enemy);
                // Without authority or a selection, everything is stopped again on every tick.
                if(!DragonAuthority||dragonSelected==null){StopJetStrength(false);CleanupJetBlowerEquipment();jetMode.Reset();StopDragonBreath();jetBurst.Reset();dragonOwner=null;return;}
                dragonOwner=SemiFunc.PlayerGetList().FirstOrDefault(p=>p&&native.Id(p)==dragonSelected);
                // The selection is dropped only when the owner is missing and has also
                // disconnected. A missing owner who is still connected keeps it.
                if(!dragonOwner&&RoleOwnerDisconnected(dragonSelected))SelectDragon(null);
                if(!mapReady||jetBlowerLeaving||Time.timeScale<=0||!dragonOwner||!native.CanUse(dragonOwner)||!GameDirector.instance||GameDirector.instance.currentState!=GameDirector.gameState.Main)
                {jetMode.Reset();StopDragonBreath();jetBurst.Reset();return;}

                TickJetBlowerEquipment(dragonOwner);
                double now=Time.timeAsDouble;
                bool angry=AngryExpression(dragonOwner);
                // When jetMode.Observe reports true, the owner says "Jet mode" in the configured
                // language.
                if(jetMode.Observe(angry))SendRoleSpeech(dragonOwner,ExplanationJapanese?"ジェットモード":"Jet mode",ExplanationJapanese?"ja-JP":"en-US");
                bool tumbling=FieldValue<bool>(dragonOwner,"isTumbling");
                jetBurst.Observe(tumbling,now,angry&&JetEntryEligible(dragonOwner));
                // The gates run in order: anger, tumbling, burst readiness, jet body, back
                // position and clear mount. Only the burst gate uses StopDragonExhaust, which
                // removes the carrier but keeps jet flight running.
                if(!angry){jetBurst.Deny();StopDragonBreath();return;}
                bool canPropel=tumbling;
                if(!canPropel){StopDragonBreath();return;}
                if(!jetBurst.Ready(now)){StopDragonExhaust();return;}
                if(!EnsureJetBody(dragonOwner)){StopDragonBreath();return;}
                if(!DragonBack(dragonOwner,out var mouth,out var facing)){StopDragonBreath();return;}
                // The mouth point is replaced by the cleared mount point, and that point is used
                // from here on.
                if(!TryDragonClearMount(dragonOwner,mouth,facing,out mouth)){StopDragonBreath();return;}
                // A carrier older than its replace time, 4 seconds after spawn, is destroyed so a
                // fresh one spawns below.
                if(dragonObject&&now>=dragonReplaceAt)DestroyDragonCarrier();
                if(!dragonObject)SpawnDragonCarrier(mouth,facing);
                if(!dragonObject)return;
                MountDragonCarrier(mouth,facing);
                // Activation waits until dragonReadyFrame, which is two frames after spawning.
                if(Time.frameCount<dragonReadyFrame)return;
                if(!dragonActivated)
                {
                    // The trap is activated only once per carrier, and only after jetBurst.Begin
                    // accepts it. TrapActivateSync is invoked through reflection.
                    if(!jetBurst.Begin(now)){StopDragonExhaust();return;}
                    RequiredMethod(typeof(Trap),"TrapActivateSync").Invoke(dragonTank,null);
                    dragonActivated=true;
                    if(dragonBreath.Begin(now))Logger.LogInfo($"Jet propulsion: shared carrier scale={0.0001f}; flame/range multiplier={2f}; physical clearance radius={dragonCarrierRadius}");
                }
                // Damage follows dragonBreath's schedule, not every tick.
                if(dragonBreath.HitDue(now,dragonActivated))HitDragonFlame(mouth,facing);
            }
            catch(Exception ex)
            {
                // Only the first error is logged. After that, DragonAuthority stays false and
                // later ticks only reset.
                if(dragonError==null){dragonError=ex.GetBaseException().Message;Logger.LogError("Dragon stopped: "+ex);}
                StopJetStrength(false);CleanupJetBlowerEquipment();StopDragonBreath();
            }
        }
        /// <summary>
        /// Places the carrier 0.30 behind the hips along the camera's forward, facing backward. For
        /// example, forward (0,0,1) and hips at (0,1,0) give origin (0,1,-0.3), facing along -Z.
        /// </summary>
        private static bool DragonBack(PlayerAvatar owner,out Vector3 origin,out Quaternion facing)
        {
            origin=default;facing=Quaternion.identity;
            Transform camera=owner.localCamera?owner.localCamera.GetOverrideTransform():null;
            // Rejects a camera forward whose length is under 0.1.
            if(!camera||!Finite(camera.forward)||camera.forward.sqrMagnitude<.01f)return false;
            PlayerTumble tumble=FieldValue<PlayerTumble>(owner,"tumble");
            PhysGrabObject body=tumble?tumble.GetComponent<PhysGrabObject>():null;
            // Uses the tumble body's midpoint when present, and otherwise BatteryBodyCenter.
            Vector3 hips=body?body.transform.TransformPoint(FieldValue<Vector3>(body,"midPointOffset")):BatteryBodyCenter(owner);
            origin=hips-camera.forward*.30f;facing=Quaternion.LookRotation(-camera.forward,camera.up);return Finite(origin);
        }
        private void SpawnDragonCarrier(Vector3 mouth,Quaternion facing)
        {
            // Runs only while the cached prefab is missing or invalid. It picks the first valuable
            // whose prefab has a PropaneTankTrap and caches its box hitboxes once.
            if(dragonPrefab==null||!dragonPrefab.IsValid())
            {
                dragonPrefab=Valuables.AllValuables.FirstOrDefault(v=>v!=null&&v.IsValid()&&v.Prefab&&v.Prefab.GetComponent<PropaneTankTrap>());
                if(dragonPrefab==null)throw new InvalidOperationException("Native PropaneTankTrap prefab not available.");
                PropaneTankTrap definition=dragonPrefab.Prefab.GetComponent<PropaneTankTrap>();
                ParticleSystem particles=FieldValue<ParticleSystem>(definition,"fireParticleSystem");
                HurtCollider hit=FieldValue<HurtCollider>(definition,"hurtCollider");
                if(!particles||!hit)throw new MissingComponentException("Propane flame components missing.");
                dragonBoxes.Clear();
                foreach(BoxCollider box in hit.GetComponentsInChildren<BoxCollider>(true))
                {
                    Vector3 scale=box.transform.lossyScale;
                    // Each box is stored in the flame particle system's frame. Center is the world
                    // box centre rotated into that frame, Half is half the size scaled by absolute
                    // lossyScale, and Rotation is relative to the particles.
                    dragonBoxes.Add(new DragonFlameBox{Center=Quaternion.Inverse(particles.transform.rotation)*(box.transform.TransformPoint(box.center)-particles.transform.position),Half=Vector3.Scale(box.size,new Vector3(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z)))*.5f,Rotation=Quaternion.Inverse(particles.transform.rotation)*box.transform.rotation});
                }
                if(dragonBoxes.Count==0)throw new MissingComponentException("Propane flame has no supported authored box hitbox.");
                Logger.LogInfo($"Dragon native flame: {dragonPrefab.Prefab.name}; particle scaling={particles.main.scalingMode}; authored hitboxes={dragonBoxes.Count}. Guest visual verification required.");
            }
            Transform prefabTransform=dragonPrefab.Prefab.transform;
            Transform flame=FieldValue<ParticleSystem>(dragonPrefab.Prefab.GetComponent<PropaneTankTrap>(),"fireParticleSystem").transform;
            Quaternion authoredFlameRotation=Quaternion.Inverse(prefabTransform.rotation)*flame.rotation;
            // The authored flame offset is multiplied by 0.0001 to match the scale the carrier
            // spawns at.
            Vector3 authoredFlameOffset=Vector3.Scale(prefabTransform.InverseTransformPoint(flame.position),Vector3.one*0.0001f);
            DragonPlacementRules.CarrierPose(mouth,facing,authoredFlameOffset,authoredFlameRotation,out Vector3 position,out Quaternion rotation);
            dragonObject=NetworkPrefabs.SpawnNetworkPrefab(dragonPrefab,position,rotation,0,0.0001f,0.0001f,0.0001f);
            if(!dragonObject)throw new InvalidOperationException("Dragon propane carrier failed to spawn.");
            // In single player the scale is also set directly on the transform.
            if(!SemiFunc.IsMultiplayer())dragonObject.transform.localScale=Vector3.one*0.0001f;
            dragonPhys=dragonObject.GetComponent<PhysGrabObject>();dragonTank=dragonObject.GetComponent<PropaneTankTrap>();
            ParticleSystem fire=FieldValue<ParticleSystem>(dragonTank,"fireParticleSystem");
            if(!dragonPhys||!dragonPhys.rb||!dragonTank||!fire)throw new MissingComponentException("Dragon carrier components missing.");
            // The flame's pose relative to the spawned carrier is measured here, and
            // MountDragonCarrier reuses it on every tick.
            dragonFlame=fire.transform;dragonFlameRelative=Quaternion.Inverse(dragonObject.transform.rotation)*dragonFlame.rotation;dragonFlameOffset=Quaternion.Inverse(dragonObject.transform.rotation)*(dragonFlame.position-dragonObject.transform.position);
            foreach(HurtCollider hit in dragonObject.GetComponentsInChildren<HurtCollider>(true))dragonHurts.Add(hit);
            ValuableObject value=dragonObject.GetComponent<ValuableObject>();
            if(value)
            {
                // The carrier is a valuable, so its value is set to zero locally and by RPC. It is
                // also flagged as in the cart and discovered on all clients.
                batteryOriginalValue.SetValue(value,0f);batteryCurrentValue.SetValue(value,0f);batteryValueReady.SetValue(value,true);
                NativeRoleRpc.Send(dragonObject,"DollarValueSetRPC",RpcTarget.All,0f);NativeRoleRpc.Send(dragonObject,"InCartRPC",RpcTarget.All,true);NativeRoleRpc.Send(dragonObject,"DiscoverRPC",RpcTarget.All);
            }
            // The new carrier becomes ready two frames from now, is replaced after 4 seconds, and
            // still needs activation.
            dragonReadyFrame=Time.frameCount+2;dragonReplaceAt=Time.timeAsDouble+4d;dragonActivated=false;
        }
        private void MountDragonCarrier(Vector3 mouth,Quaternion facing)
        {
            Rigidbody body=dragonPhys.rb;
            // These 0.5 second overrides are renewed on every tick while the carrier stays
            // mounted.
            dragonPhys.OverrideIndestructible(.5f);dragonPhys.OverrideGrabDisable(.5f);dragonPhys.OverrideZeroGravity(.5f);
            DragonPlacementRules.CarrierPose(mouth,facing,dragonFlameOffset,dragonFlameRelative,out Vector3 position,out Quaternion rotation);
            // The body is teleported without gravity to the pose that puts its flame at the mouth.
            body.isKinematic=false;body.useGravity=false;body.position=position;body.rotation=rotation;
            dragonObject.transform.SetPositionAndRotation(position,rotation);
            // Copying the jet body's velocity keeps the carrier from trailing behind between
            // ticks.
            body.linearVelocity=jetBody&&jetBody.rb?jetBody.rb.linearVelocity:Vector3.zero;body.angularVelocity=Vector3.zero;body.WakeUp();
            dragonPhys.NetworkTrackerOverride(.5f);
            // Refreshes the clearance radius that the next TryDragonClearMount uses.
            RefreshDragonCarrierRadius();
        }
        private void HitDragonFlame(Vector3 mouth,Quaternion facing)
        {
            HashSet<Enemy> hit=new();
            // Cached box offsets and half sizes are doubled around the mouth. Every layer is
            // searched, triggers included.
            foreach(DragonFlameBox box in dragonBoxes)foreach(Collider c in Physics.OverlapBox(mouth+facing*(box.Center*2f),box.Half*2f,facing*box.Rotation,~0,QueryTriggerInteraction.Collide))
            {
                // Each enemy is hurt at most once per call, even when several boxes or colliders
                // reach it.
                Enemy? enemy=DemonAuraColliderEnemy(c);if(!enemy||hit.Contains(enemy)||!MagnetEnemyAlive(enemy))continue;
                // Line of sight is checked to the collider's closest point to the mouth.
                Vector3 point=c.ClosestPoint(mouth);
                if(!DragonFlameSight(mouth,point,enemy))continue;
                hit.Add(enemy);
                // Deals 20 damage through DemonStrike, credited to dragonOwner.
                if(bomberEnemyHealth.GetValue(enemy) is EnemyHealth health&&health)DemonStrike(health,dragonOwner,20);
            }
        }
        private bool DragonFlameSight(Vector3 origin,Vector3 point,Enemy enemy)
        {
            Vector3 stroke=point-origin;
            // A target closer than 0.001 always counts as visible.
            float distance=stroke.magnitude;if(distance<=.001f)return true;
            float enemyHit=distance,blockerHit=float.PositiveInfinity;
            foreach(RaycastHit hit in Physics.RaycastAll(origin,stroke/distance,distance,(int)SemiFunc.LayerMaskGetVisionObstruct(),QueryTriggerInteraction.Ignore))
            {
                // Hits on the carrier itself or on its owner are ignored.
                if(!hit.collider||hit.collider.transform.IsChildOf(dragonObject.transform)||MagnetColliderPlayer(hit.collider)==dragonOwner)continue;
                if(DemonAuraColliderEnemy(hit.collider)==enemy)enemyHit=Mathf.Min(enemyHit,hit.distance);
                else blockerHit=Mathf.Min(blockerHit,hit.distance);
            }
            // Passes unless a blocker lies before the enemy's first hit, with a 0.001 tolerance.
            // With the enemy at 3.0, a wall at 3.5 passes and a wall at 2.0 fails. If the enemy is
            // never hit, the blocker must lie at or beyond the target point.
            return blockerHit>=enemyHit-.001f;
        }
        private void ApplyDragonStun(Enemy enemy,float seconds)
        {
            // Records the stun's end time and raises the native stun timer to at least the given
            // seconds, so it never shortens.
            if(muscleElsaStun.GetValue(enemy)is EnemyStateStunned stun&&stun){dragonStuns[enemy]=Time.timeAsDouble+seconds;muscleDuckStunTimer.SetValue(stun,Mathf.Max(seconds,(float)muscleDuckStunTimer.GetValue(stun)));}
            // The freeze likewise never shortens an existing FreezeTimer.
            enemy.Freeze(Mathf.Max(seconds,FieldValue<float>(enemy,"FreezeTimer")));
        }
        private static bool DragonNativeHitBefore(HurtCollider __instance){Plugin plugin=Current;return !plugin || !plugin.dragonHurts.Contains(__instance);}
        private static bool DragonNativeTankBefore(PropaneTankTrap __instance){Plugin plugin=Current;return !plugin || __instance!=plugin.dragonTank;}
        private static void DragonStunBefore(EnemyStateStunned __instance,out float __state)
        {
            // A __state of -1 means nothing was changed. While a recorded stun runs, the
            // stun-disabled field is saved and zeroed for the native Update.
            __state=-1;Plugin plugin=Current;if(!plugin||!plugin.DragonAuthority)return;
            if(magnetStateEnemy.GetValue(__instance)is Enemy enemy&&enemy&&plugin.dragonStuns.TryGetValue(enemy,out double until)&&Time.timeAsDouble<until)
            {__state=(float)magnetStunDisabled.GetValue(__instance);magnetStunDisabled.SetValue(__instance,0f);}
        }
        /// <summary>
        /// Restores the saved value minus this frame's deltaTime, floored at 0, so its countdown
        /// still advances.
        /// </summary>
        private static void DragonStunAfter(EnemyStateStunned __instance,float __state){if(__state>=0)magnetStunDisabled.SetValue(__instance,Mathf.Max(0,__state-Time.deltaTime));}
        private void StopDragonExhaust(){dragonBreath.Stop();DestroyDragonCarrier();}
        /// <summary>
        /// Unlike StopDragonExhaust, this also stops jet flight.
        /// </summary>
        private void StopDragonBreath(){StopDragonExhaust();StopJetFlight();}
        private void DestroyDragonCarrier()
        {
            GameObject carrier=dragonObject;if(carrier)DemonDestroy(carrier);
            // Clearing the references makes the next eligible tick spawn a new carrier.
            dragonObject=null;dragonTank=null;dragonPhys=null;dragonFlame=null;dragonHurts.Clear();dragonActivated=false;
        }
        private bool TryDragonClearMount(PlayerAvatar owner,Vector3 mouth,Quaternion facing,out Vector3 origin)
        {
            List<Bounds> bodies=new();
            PlayerTumble tumble=FieldValue<PlayerTumble>(owner,"tumble");
            // While tumbling, only the tumble object's colliders count as the body. Otherwise the
            // avatar's colliders and its player collider count.
            if(FieldValue<bool>(owner,"isTumbling")&&tumble)foreach(Collider collider in tumble.GetComponentsInChildren<Collider>(true))AddDragonBodyBox(bodies,collider);
            else{foreach(Collider collider in owner.GetComponentsInChildren<Collider>(true))AddDragonBodyBox(bodies,collider);AddDragonBodyBox(bodies,magnetPlayerCollider.GetValue(owner) as Collider);}
            if(bodies.Count==0)bodies.Add(new Bounds(BatteryBodyCenter(owner),new Vector3(1.2f,2.4f,1.2f)));
            // The mount is pushed outside the owner's bodies by the carrier radius, then pulled
            // near the body behind the camera.
            origin=DragonPlacementRules.OutsideBody(mouth,facing*Vector3.forward,bodies,dragonCarrierRadius);
            if(owner.localCamera)origin=DragonPlacementRules.NearBodyBehindView(origin,owner.localCamera.transform.position,-(facing*Vector3.forward),.15f+dragonCarrierRadius);
            // The host's own local player gets 0.2 more along facing, which points away from the
            // camera's forward.
            if(SemiFunc.IsMasterClientOrSingleplayer()&&NativeContext.IsLocal(owner))origin+=facing*Vector3.forward*.2f;
            // Rejects a non-finite point or one more than 4 units from the mouth. The path from
            // the mouth and the final spot must also be free of obstacles.
            if(!Finite(origin)||Vector3.Distance(origin,mouth)>4f)return false;
            Vector3 stroke=origin-mouth;float length=stroke.magnitude;
            if(length>.001f)foreach(RaycastHit hit in Physics.SphereCastAll(mouth,dragonCarrierRadius,stroke/length,length,(int)SemiFunc.LayerMaskGetVisionObstruct(),QueryTriggerInteraction.Ignore))
                if(DragonMountObstacle(hit.collider,owner))return false;
            foreach(Collider hit in Physics.OverlapSphere(origin,dragonCarrierRadius,(int)SemiFunc.LayerMaskGetVisionObstruct(),QueryTriggerInteraction.Ignore))
                if(DragonMountObstacle(hit,owner))return false;
            return true;
        }
        private bool DragonMountObstacle(Collider collider,PlayerAvatar owner)
        {
            if(!collider||MagnetColliderPlayer(collider)==owner)return false;
            if(dragonObject&&collider.transform.IsChildOf(dragonObject.transform))return false;
            // Anything that is not the owner, not part of the carrier, and not some player or
            // enemy blocks the mount.
            return !MagnetColliderPlayer(collider)&&!DemonAuraColliderEnemy(collider);
        }
    }
}
