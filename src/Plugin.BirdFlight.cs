/*
 * Keeps temporary role upgrades out of saved stats and runs a custom flight mode for the Bird role
 * on the host. It also starts setup for the Blader role. Before StatsManager.SaveGame runs, the
 * live upgrade dictionary is swapped for a copy with role values adjusted, and a finalizer swaps
 * it back. A prefix on LoadGame and ResetAllStats clears every role selection. The tumble-wings
 * FixedUpdate prefix drives a zero-gravity drift whose force and drag come from the game's
 * zero-gravity staff effect. A tumble-exit RPC prefix holds back exit requests while that drift is
 * active and replays them later from TickBirdTumbleExit.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

namespace GuestMedic {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Fails at once if the reflected stats field is missing. SaveGame gets both a prefix and a
        /// finalizer so the swapped dictionary is restored even when saving throws. LoadGame and
        /// ResetAllStats share one reset prefix.
        /// </summary>
        void InitializeRoleUpgradePersistence() {
            if (birdStats==null) throw new MissingMemberException("Temporary upgrade save API changed.");
            roleUpgradePatches = new Harmony("Guest-Role.TemporaryUpgrades");
            roleUpgradePatches.Patch(AccessTools.Method(typeof(StatsManager),"SaveGame"),prefix:new HarmonyMethod(typeof(Plugin),nameof(BirdSavePrefix)),finalizer:new HarmonyMethod(typeof(Plugin),nameof(BirdSaveFinalizer)));
            foreach(string target in new[]{"LoadGame","ResetAllStats"}) roleUpgradePatches.Patch(AccessTools.Method(typeof(StatsManager),target),prefix:new HarmonyMethod(typeof(Plugin),nameof(BirdResetPrefix)));
        }
        static void BirdSavePrefix(StatsManager __instance,out BirdSaveState __state) {
            __state=null;
            var p=Current; if(!p) return;
            // A role is included only if the dictionary it tracks matches the manager's live
            // dictionary for that upgrade, or, for mimic and bomber, if it holds any entries.
            bool bird=p.birdJump!=null&&p.birdJump.Values==__instance.playerUpgradeExtraJump,burger=p.burgerBattery!=null&&p.burgerBattery.Values==__instance.playerUpgradeDeathHeadBattery,agent=p.AgentUpgradeSaveActive(__instance),restricted=p.RestrictedUpgradeSaveActive(__instance),negotiator=p.NegotiatorStaminaSaveActive(__instance),shamanStamina=p.ShamanStaminaSaveActive(__instance),rider=p.RiderStaminaSaveActive(__instance),jet=p.JetStrengthSaveActive(__instance),mage=p.MageHealthSaveActive(__instance),battery=p.BatteryHealthSaveActive(__instance),mimicHealth=p.MimicHealthSaveActive(__instance),assassin=p.AssassinHealthSaveActive(__instance),climb=p.AssassinClimbSaveActive(__instance),tank=p.TankHealthSaveActive(__instance),king=p.KingSaveActive(__instance),zombie=p.zombieBattery!=null&&p.zombieBattery.Values==__instance.playerUpgradeDeathHeadBattery,demon=p.DemonAscensionSaveActive(__instance),sonic=p.sonicSpeed!=null&&p.sonicSpeed.Values==__instance.playerUpgradeSpeed,mimic=p.mimicNames.Names.Count>0||p.mimicUpgrades.Count>0||p.mimicOriginals.Count>0,bomber=p.bomberSupplies.Names.Count>0,muscle=p.MuscleSaveActive(__instance),shaman=p.ShamanSaveActive(__instance);
            // With no active role, __state stays null, the finalizer does nothing, and the game
            // saves its live values unchanged.
            if(!climb&&!assassin&&!bird&&!burger&&!agent&&!zombie&&!bomber&&!negotiator&&!restricted&&!mage&&!battery&&!mimicHealth&&!king&&!mimic&&!sonic&&!shaman&&!shamanStamina&&!rider&&!demon&&!tank&&!jet&&!muscle) return;
            var original=(SortedDictionary<string,Dictionary<string,int>>)birdStats.GetValue(__instance);
            // The outer map is copied with the same comparer, but its inner dictionaries are still
            // shared with the live stats. Entries below are therefore replaced whole rather than
            // edited in place.
            var values=new SortedDictionary<string,Dictionary<string,int>>(original,original.Comparer);
            if(bird){
                values["playerUpgradeExtraJump"]=p.birdJump.ForSave();
                if(p.birdWings!=null)values["playerUpgradeTumbleWings"]=p.birdWings.ForSave();
            }
            if(burger)values["playerUpgradeDeathHeadBattery"]=p.burgerBattery.ForSave();
            // Runs after the burger step, so it builds on whatever that step wrote. The inner
            // dictionary is copied first so that changing the zombie player's value leaves the
            // live battery dictionary untouched.
            if(zombie){
                var zombieValues=new Dictionary<string,int>(values["playerUpgradeDeathHeadBattery"]);
                zombieValues[p.zombieBattery.Player]=p.zombieBattery.WithoutBonus;
                values["playerUpgradeDeathHeadBattery"]=zombieValues;
            }
            if(agent)p.AddAgentUpgradeSaveValues(__instance,values);
            if(negotiator)values["playerUpgradeStamina"]=p.negotiatorStamina.ForSave();
            if(shamanStamina)p.AddShamanStaminaSaveValues(__instance,values);
            if(rider)p.AddRiderStaminaSaveValues(__instance,values);
            if(jet)p.AddJetStrengthSaveValues(__instance,values);
            // Health goes through a chain: mage replaces the entry, and then battery, mimic and
            // assassin each transform the previous result. Reordering these lines changes the
            // saved value.
            if(mage)values["playerUpgradeHealth"]=p.mageHealth.ForSave();
            if(battery)values["playerUpgradeHealth"]=p.batteryHealth.ForSave(values["playerUpgradeHealth"]);
            if(mimicHealth)values["playerUpgradeHealth"]=p.mimicHealth.ForSave(values["playerUpgradeHealth"]);
            if(assassin)values["playerUpgradeHealth"]=p.assassinRoleHealth.ForSave(values["playerUpgradeHealth"]);
            if(climb)values["playerUpgradeTumbleClimb"]=p.assassinClimb.ForSave();
            if(muscle)p.AddMuscleSaveValues(values);
            if(bomber)p.bomberSupplies.FilterSave(values);
            if(restricted)p.AddRestrictedUpgradeSaveValues(__instance,values);
            if(sonic)p.AddSonicSaveValues(values);
            if(demon)p.AddDemonAscensionSaveValues(values);
            if(tank)p.AddTankHealthSaveValues(values);
            if(king)p.AddKingSaveValues(__instance,values);
            if(mimic)p.AddMimicSaveValues(values);
            if(shaman)p.AddShamanSaveValues(__instance,values);
            // The copy is installed only after every role has written to it, so SaveGame
            // serializes the adjusted values. The original is kept in __state so the finalizer can
            // put it back.
            __state=new BirdSaveState{Original=original,Copy=values};birdStats.SetValue(__instance,values);
        }
        /// <summary>
        /// Restores only when the field still holds this prefix's copy, so a replacement made
        /// during the save is left alone. The exception is returned unchanged, so a failed save
        /// still fails.
        /// </summary>
        static System.Exception BirdSaveFinalizer(StatsManager __instance,BirdSaveState __state,System.Exception __exception){
            if(__state!=null&&birdStats.GetValue(__instance)==__state.Copy)birdStats.SetValue(__instance,__state.Original);
            return __exception;
        }
        /// <summary>
        /// Runs only on the host or in singleplayer. It clears every role so that temporary
        /// upgrades from the previous state do not carry into the loaded or reset stats.
        /// </summary>
        static void BirdResetPrefix() {
            var p=Current;if(!p||!SemiFunc.IsMasterClientOrSingleplayer())return;
            p.SelectSonic(null);p.SelectGunslinger(null);p.SelectShaman(null);p.SelectMimic(null);p.SelectKing(null);p.RestoreTankMaximum();
            // Failures from the muscle and zombie cleanups are logged and skipped, so the
            // remaining roles are still cleared.
            p.StopRestrictedUpgradeSuspension();p.SelectNegotiator(null);p.SelectMage(null);p.mageRecovery.Clear();p.SelectBattery(null);try{p.SelectMuscle(null);}catch(Exception e){p.Logger.LogError(e);}p.StopAgentUpgradeSuspension(false);try{p.SelectZombie(null);}catch(Exception e){p.Logger.LogError(e);}
            // The nested finally blocks make sure bird, melee specialist, burger, assassin and
            // trapper are each cleared even if an earlier one throws. The first such exception
            // still leaves the prefix.
            try{p.ReleaseBird();p.birdSelected=null;}finally{try{p.ReleaseMeleeSpecialist();p.meleeSpecialistSelected=null;}finally{try{p.SelectBurger(null);}finally{try{p.SelectAssassin(null);}finally{p.SelectTrapper(null);}}}}
        }
        void InitializeBirdFlight(){
            // The duration is clamped to 0.5–30 seconds and defaults to 15.
            birdFlightSeconds=Config.Bind("Bird","FlightDurationSeconds",15f,new ConfigDescription("Effect-free zero-gravity drift window. Starts on forward input while tumbling in midair. Leaving tumble stops drift; only landing refills time.",new AcceptableValueRange<float>(0.5f,30f)));
            var migrated=Config.Bind("Migration","BirdZeroGravityFifteenSeconds",false,"Migrate the old flight duration to the new 15-second zero-gravity flight once.");
            // On first run the flag is false, so any stored duration is overwritten with 15 once.
            // After that the flag stays true and user edits are kept.
            if(!migrated.Value){birdFlightSeconds.Value=15f;migrated.Value=true;}
            foreach(var field in new[]{wingsFetched,wingsReady,wingsTimer,tumbleTriggered,tumbleForced,birdNativeDriftForce,birdNativeDriftDrag,birdNativeDriftAngularDrag,birdNativeArea})
                if(field==null)throw new MissingMemberException("Bird flight game API changed.");
            // The pink-wings member must be a bool property, because the flight code casts its
            // value to bool.
            if(wingsPink==null||wingsPink.PropertyType!=typeof(bool))throw new MissingMemberException("PlayerAvatar.upgradeTumbleWingsVisualsPink");
            birdPatches.Patch(AccessTools.Method(typeof(ItemUpgradePlayerTumbleWingsLogic),"FixedUpdate"),prefix:new HarmonyMethod(typeof(Plugin),nameof(BirdWingsFixedPrefix)));
            InitializeBirdTumbleExit();
        }
        /// <summary>
        /// Returning true lets the native wings FixedUpdate run, and false skips it. The native
        /// logic runs unless every host, session and selection check passes for the selected Bird
        /// player.
        /// </summary>
        static bool BirdWingsFixedPrefix(ItemUpgradePlayerTumbleWingsLogic __instance){
            var p=Current;
            if(!p||!p.enabled||!p.hostReady||!p.modEnabled.Value||p.birdError!=null||!SemiFunc.IsMasterClientOrSingleplayer()||p.session!=p.native.Room)return true;
            var player=__instance.playerAvatar;
            if(!player||p.birdSelected==null||p.native.Id(player)!=p.birdSelected)return true;
            try{return p.BirdFlightFixed(__instance,player);}
            catch(Exception e){p.birdError=e.GetBaseException().Message;p.Logger.LogError("Bird flight stopped: "+e);try{p.ReleaseBird();}catch(Exception x){p.Logger.LogError(x);}return true;}
        }
        bool BirdFlightFixed(ItemUpgradePlayerTumbleWingsLogic logic,PlayerAvatar player){
            // Unusable players and wings that are not fetched or ready fall back to native
            // behaviour.
            if(!mapReady||!native.CanUse(player)||birdJump==null||!(bool)wingsFetched.GetValue(logic)||!(bool)wingsReady.GetValue(logic)){StopBirdFlight();return true;}
            // A new player or a new level instance resets the flight timer, so remaining time
            // never carries across them.
            if(!ReferenceEquals(birdFlightPlayer,player)||birdFlightStage!=LevelGenerator.Instance){StopBirdFlight();birdFlight.Reset();birdFlightPlayer=player;birdFlightStage=LevelGenerator.Instance;}
            var tumble=birdTumble.GetValue(player) as PlayerTumble;
            var body=tumble?tumble.GetComponent<PhysGrabObject>():null;
            if(!body||!body.rb){StopBirdFlight();return true;}
            bool active=(bool)birdTumbling.GetValue(player);
            bool landed=BirdFlightRules.IsGrounded(active,(bool)birdGrounded.GetValue(player));
            var input=(UnityEngine.Vector3)birdInput.GetValue(player);
            // Flight may only start or continue while tumbling, ungrabbed, non-kinematic, not
            // pink-winged and with input enabled. The tumble must also be self-triggered rather
            // than forced.
            bool activation=active&&body.playerGrabbing.Count==0&&!body.rb.isKinematic&&((bool)tumbleTriggered.GetValue(tumble)||!(bool)tumbleForced.GetValue(tumble))&&!(bool)wingsPink.GetValue(player)&&!GameDirector.instance.DisableInput;
            // While the native drift settings are still unresolved, the native wings are
            // suppressed but no drift is applied.
            if(activation&&!LoadBirdDrift()){StopBirdFlight();return false;}
            // The remaining time is read before Step, so a true value marks the first tick of a
            // new flight.
            bool fresh=birdFlight.Remaining(Time.timeAsDouble)<=0;
            // Step receives landing state, activation, forward input above 0.1 and the configured
            // duration. A false result ends the flight and still suppresses the native wings for
            // this tick.
            if(!birdFlight.Step(Time.timeAsDouble,landed,activation,Finite(input)&&input.z>.1f,birdFlightSeconds.Value)){StopBirdFlight();return false;}
            var head=player.localCamera?player.localCamera.GetOverrideTransform():null;
            if(!head||!Finite(head.forward)){StopBirdFlight();return false;}
            // Each new flight gets a fresh random unit axis for the periodic wobble torque, and
            // its first pulse fires immediately.
            if(fresh){birdDriftTorque=UnityEngine.Random.insideUnitSphere.normalized;birdNextDriftPulse=Time.timeAsDouble;}
            birdFlyingLogic=logic;
            player.OverrideTumbleWings(false,.2f);
            // The wings meter shows the remaining fraction. For example, 7.5 seconds left of 15
            // gives 0.5.
            wingsTimer.SetValue(logic,(float)(birdFlight.Remaining(Time.timeAsDouble)/birdFlightSeconds.Value));
            // Each override lasts only 0.1 seconds, so they must be reapplied every FixedUpdate
            // and lapse on their own once this path stops running.
            body.OverrideZeroGravity(.1f);
            body.rb.useGravity=false;
            tumble.DisableCustomGravity(.1f);
            body.OverrideDrag(birdDriftDrag,.1f);
            body.OverrideAngularDrag(birdDriftAngularDrag,.1f);
            // An impulse torque turns the body toward the camera's forward direction with world up
            // kept.
            var rotation=SemiFunc.PhysFollowRotation(body.transform,Quaternion.LookRotation(head.forward,UnityEngine.Vector3.up),body.rb,20f);
            body.rb.AddTorque(rotation,ForceMode.Impulse);
            UnityEngine.Vector3 direction=UnityEngine.Vector3.zero;
            if(Finite(input)&&input.sqrMagnitude>=.0001f){
                direction=head.forward*input.z+head.right*input.x;
                // Clamping keeps diagonal input from exceeding forward speed. For example, input
                // (1, 0, 1) gives length √2, which is normalized to 1.
                if(direction.sqrMagnitude>1f)direction.Normalize();
                // Multiplying by mass gives the same acceleration whatever the body's mass.
                if(direction.sqrMagnitude>=.0001f)body.rb.AddForce(direction*birdDriftForce*body.rb.mass,ForceMode.Force);
            }
            var inertia=BirdInertiaRules.Acceleration(body.rb.linearVelocity,direction,Time.fixedDeltaTime);
            if(inertia.sqrMagnitude>0f)body.rb.AddForce(inertia,ForceMode.Acceleration);
            // Every 0.2 seconds, impact detection is paused for 0.1 seconds, and a small upward
            // impulse of 0.02 × mass plus a tiny wobble torque is applied.
            if(Time.timeAsDouble>=birdNextDriftPulse){
                birdNextDriftPulse=Time.timeAsDouble+.2;
                var detector=body.GetComponent<PhysGrabObjectImpactDetector>();if(detector)detector.ImpactDisable(.1f);
                body.rb.AddForce(UnityEngine.Vector3.up*(.1f*body.rb.mass*.2f),ForceMode.Impulse);
                body.rb.AddTorque(birdDriftTorque*(.0019999999f*body.rb.mass),ForceMode.Impulse);
            }
            return false;
        }
        /// <summary>
        /// The first valid effect found is cached for good. Until then, lookups are spaced 0.5
        /// unscaled seconds apart so a failing search does not rescan all items every tick.
        /// </summary>
        bool LoadBirdDrift(){
            if(birdDriftPrefab)return true;
            if(Time.unscaledTimeAsDouble<birdNextDriftLookup)return false;
            birdNextDriftLookup=Time.unscaledTimeAsDouble+.5;
            foreach(var item in Items.AllItems){
                if(!item||item.prefab==null||!item.prefab.IsValid())continue;
                // The search goes from a zero-gravity staff to its projectile, then to the area
                // effect, then to the zero-gravity effect. Any missing link moves on to the next
                // item.
                var staff=item.prefab.Prefab.GetComponent<ItemStaffZeroGravity>();
                if(!staff||staff.projectilePrefab==null||!staff.projectilePrefab.IsValid())continue;
                var projectile=staff.projectilePrefab.Prefab.GetComponent<SlowProjectile>();
                if(!projectile)continue;
                var aoe=birdNativeArea.GetValue(projectile) as SemiAreaOfEffect;
                // If the reflected area field is empty, the search falls back to a child
                // component, including inactive ones.
                if(!aoe)aoe=projectile.GetComponentInChildren<SemiAreaOfEffect>(true);
                if(!aoe||aoe.semiAffectPrefab==null||!aoe.semiAffectPrefab.IsValid())continue;
                var affect=aoe.semiAffectPrefab.Prefab.GetComponent<SemiAffectZeroGravity>();
                if(!affect)continue;
                float force=(float)birdNativeDriftForce.GetValue(affect),drag=(float)birdNativeDriftDrag.GetValue(affect),angular=(float)birdNativeDriftAngularDrag.GetValue(affect);
                // The force must be positive and both drags non-negative and finite. Throwing here
                // is caught by the FixedUpdate prefix, which disables Bird flight.
                if(float.IsNaN(force)||float.IsInfinity(force)||force<=0f||float.IsNaN(drag)||float.IsInfinity(drag)||drag<0f||float.IsNaN(angular)||float.IsInfinity(angular)||angular<0f)throw new InvalidOperationException("Native zero-gravity movement settings are invalid.");
                birdDriftForce=force;birdDriftDrag=drag;birdDriftAngularDrag=angular;birdDriftPrefab=affect;return true;
            }
            return false;
        }
        /// <summary>
        /// Clearing birdFlyingLogic makes BirdProtectsTumble false, and the pending tumble exit is
        /// dropped with it.
        /// </summary>
        void StopBirdFlight(){birdFlyingLogic=null;birdPendingExit=null;}
        void InitializeBirdTumbleExit(){
            if(birdExitRpc==null)throw new MissingMethodException("PlayerTumble.TumbleRequestRPC");
            birdPatches.Patch(birdExitRpc,prefix:new HarmonyMethod(typeof(Plugin),nameof(BirdTumbleExitPrefix)));
        }
        /// <summary>
        /// True only while this exact player is mid-flight with time left on the current level and
        /// session, still tumbling, and the tumble body is free and non-kinematic.
        /// </summary>
        bool BirdProtectsTumble(PlayerTumble tumble,PlayerAvatar player){
            if(!(enabled&&hostReady&&modEnabled.Value&&birdError==null&&mapReady&&SemiFunc.IsMasterClientOrSingleplayer()&&session==native.Room
                &&player&&tumble&&native.CanUse(player)&&native.Id(player)==birdSelected&&ReferenceEquals(player,birdFlightPlayer)&&birdFlightStage==LevelGenerator.Instance
                &&birdFlyingLogic&&birdFlight.Remaining(Time.timeAsDouble)>0&&(bool)birdTumbling.GetValue(player)))return false;
            var body=tumble.GetComponent<PhysGrabObject>();
            return body&&body.rb&&!body.rb.isKinematic&&body.playerGrabbing.Count==0;
        }
        /// <summary>
        /// Any sideways or forward input counts as movement, and so does non-finite input.
        /// </summary>
        static bool BirdExitMovement(PlayerAvatar player){var input=(UnityEngine.Vector3)birdInput.GetValue(player);return!Finite(input)||input.x!=0||input.z!=0;}
        /// <summary>
        /// Only requests whose first argument is false and second is true are intercepted. Replays
        /// made by TickBirdTumbleExit pass straight through because of birdReplayingExit.
        /// </summary>
        static bool BirdTumbleExitPrefix(PlayerTumble __instance,bool __0,bool __1,int __2,PhotonMessageInfo __3){
            var p=Current;if(!p||p.birdReplayingExit||__0||!__1)return true;
            try{
                var player=p.birdFlightPlayer;if(!player||(birdTumble.GetValue(player) as PlayerTumble)!=__instance||!p.BirdProtectsTumble(__instance,player))return true;
                // Only a request that passes the game's master-and-owner RPC check is held back.
                if(!SemiFunc.MasterAndOwnerOnlyRPC(__3,player.photonView))return true;
                // Exiting while moving is refused outright, and any earlier pending exit is also
                // cancelled.
                if(BirdExitMovement(player)){p.birdPendingExit=null;return false;}
                // Without movement, only the first request is stored with its time and original
                // RPC arguments. Later requests are swallowed while one is pending.
                if(p.birdPendingExit==null)p.birdPendingExit=new BirdPendingExit(Time.timeAsDouble){Tumble=__instance,Player=player,Revision=__2,Info=__3};
                return false;
            }catch(Exception e){p.birdPendingExit=null;p.Logger.LogWarning("Bird tumble-exit protection failed: "+e.GetBaseException().Message);return true;}
        }
        void TickBirdTumbleExit(){
            var pending=birdPendingExit;if(pending==null)return;
            bool protects=BirdProtectsTumble(pending.Tumble,pending.Player);
            // Step returns 0 to keep waiting, a negative value to drop the request, and a positive
            // value to replay it.
            int action=pending.Rules.Step(Time.timeAsDouble,protects,protects&&BirdExitMovement(pending.Player));
            if(action==0)return;birdPendingExit=null;if(action<0)return;
            // The stored arguments are invoked again while the replay flag is set so the prefix
            // lets them through. The finally block clears the flag even if the RPC throws.
            birdReplayingExit=true;try{birdExitRpc.Invoke(pending.Tumble,new object[]{false,true,pending.Revision,pending.Info});}finally{birdReplayingExit=false;}
        }
        /// <summary>
        /// Any failure records bladerError and removes only the Blader Harmony patches, so the
        /// other roles keep working.
        /// </summary>
        void InitializeBlader(){
            try{
                bladerDelay=Config.Bind("Blader","FollowDelaySeconds",.12f,new ConfigDescription("Delay of the second sword (seconds).",new AcceptableValueRange<float>(.04f,.4f)));
                var restored=Config.Bind("Migration","BladerDelay012Restored",false,"One-time restoration of the 0.2-second default to 0.12 seconds. Other custom delays are retained.");
                // Only a stored value within 0.00001 of 0.2 becomes 0.12. Any other custom delay
                // is kept, and the flag makes this happen once.
                if(!restored.Value){if(Mathf.Abs(bladerDelay.Value-.2f)<.00001f)bladerDelay.Value=.12f;restored.Value=true;}
                bladerOffset=Config.Bind("Blader","VerticalOffsetMeters",.2f,new ConfigDescription("Second sword world-space downward offset (metres).",new AcceptableValueRange<float>(.05f,.6f)));
                bladerSideOffset=Config.Bind("Blader","SideOffsetMeters",.25f,new ConfigDescription("Maximum sideways offset opposite camera turning (metres); 0 disables sway.",new AcceptableValueRange<float>(0,.6f)));
                foreach(var field in new[]{bladerNewSwing,bladerHitTimer,bladerInventorySlot,bladerForce,bladerTorque,bladerEnemyBody,bladerEquipping,bladerUnequipping,bomberParking,bladerImpactDrain,birdTumble,birdInput,bladerSprinting,bladerIsMelee,bladerForceGrabPoint,bladerMeleeGrabPoint,bladerMeshHealthy,bladerMeshBroken,trapperInstanceName,bladerTakenNames})
                    if(field==null)throw new MissingFieldException("Blader native sword API changed.");
                if(bladerEnemyHit==null||bladerResetSwing==null)throw new MissingMethodException("Blader sword API changed.");
                bladerPatches=new Harmony("Guest-Role.Blader");
                // Each PatchBlader call throws if its target method is missing, which aborts the
                // rest of setup through the catch below.
                PatchBlader(typeof(ItemEquippable),"RPC_RequestEquip","BladerInventoryPrefix");PatchBlader(typeof(ItemEquippable),"ForceGrab","BladerForceGrabPrefix");PatchBlader(typeof(ItemMelee),"ActivateHitbox","BladerSwingPrefix");PatchBlader(typeof(ItemMelee),"BatteryCheckLogic","BladerBatteryCheckPrefix");PatchBlader(typeof(ItemMelee),"MeleeBreak","BladerBatteryCheckPrefix");
                PatchBlader(typeof(ItemMelee),"StateBroken","BladerBrokenStatePrefix");
                PatchBlader(typeof(HurtCollider),"CanHit","BladerCanHitPrefix");PatchBlader(typeof(ItemMelee),"DinkRPC","BladerDinkPrefix");
                PatchBlader(typeof(ItemAttributes),"ShowingInfo","BladerNamePrefix");PatchBlader(typeof(StatsManager),"ItemFetchName","BladerFetchNamePrefix");PatchBlader(typeof(StatsManager),"ItemRemove","BladerItemRemovePrefix");
                PatchBlader(typeof(RunManager),"ChangeLevel","BladerStageExitPrefix");PatchBlader(typeof(RunManager),"ResetProgress","BladerNewRunPrefix");
                // BatteryInit gets a postfix rather than a prefix, so it runs after the battery
                // has initialized.
                bladerPatches.Patch(AccessTools.Method(typeof(ItemBattery),"BatteryInit"),postfix:new HarmonyMethod(typeof(Plugin),"BladerBatteryInitPostfix")); InitializeBladerCombat();
            }catch(Exception e){bladerError=e.GetBaseException().Message;Logger.LogError("Blader unavailable; other roles retained: "+e);try{bladerPatches?.UnpatchSelf();}catch(Exception x){Logger.LogError(x);}}
        }
        void PatchBlader(Type type,string target,string prefix){var m=AccessTools.Method(type,target);if(m==null)throw new MissingMethodException(type.Name,target);bladerPatches.Patch(m,prefix:new HarmonyMethod(typeof(Plugin),prefix));}
        /// <summary>
        /// Selecting the same id again does nothing. A change first cleans up the old swords and
        /// transport state, and then resets the retry timer.
        /// </summary>
        void SelectBlader(string id){if(bladerSelected==id)return;CleanupBlader();ClearBladerTransport();bladerSelected=id;bladerRetryAt=0;}
        /// <summary>
        /// Blader logic counts as active only for the current session room and the level instance
        /// it was set up in.
        /// </summary>
        bool BladerActive=>enabled&&hostReady&&BladerSceneReady&&modEnabled.Value&&bladerError==null&&bladerSelected!=null&&bladerRoom==session&&bladerStage==LevelGenerator.Instance;
        /// <summary>
        /// Matches either the primary or the secondary sword object.
        /// </summary>
        bool IsBladerSword(GameObject obj)=>obj&&((bladerPrimary?.Object==obj)||(bladerSecondary?.Object==obj));
        /// <summary>
        /// Overwrites the cached display name of either Blader sword before the original method
        /// runs. A locale code of "ja" or one starting with "ja-" gets the Japanese name, and any
        /// other locale, or none, gets the English one.
        /// </summary>
        static void BladerNamePrefix(ItemAttributes __instance,ref string ___cachedItemName){
            var p=Current;if(!p||!p.enabled||!p.IsBladerSword(__instance.gameObject))return;
            var code=LocalizationSettings.SelectedLocale?LocalizationSettings.SelectedLocale.Identifier.Code:null;
            bool japanese=string.Equals(code,"ja",StringComparison.OrdinalIgnoreCase)||(code!=null&&code.StartsWith("ja-",StringComparison.OrdinalIgnoreCase));
            ___cachedItemName=japanese?"双剣":"DoubleSword";
        }
    }
}
