/*
 * Runs a strength role for one selected player while MuscleAuthority holds. InitializeMuscle
 * installs Harmony patches under a single id. TickMuscleSafely then keeps a grab-strength bonus
 * from muscleRules applied through the game's upgrade call, recorded in a BirdBonus ledger kept
 * against StatsManager's strength dictionary. The patches drop specific tumble packets that follow
 * an accepted overcharge impact, force the player to release forbidden items, and stun Duck and
 * Elsa enemies the player holds. Any exception goes to FailMuscle, which unpatches, releases the
 * bonus and stops ticking while other roles keep running.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using UnityEngine;
using Photon.Pun;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// True only when authority is held, the avatar is alive to Unity, a non-empty id is selected,
    /// and the avatar's id matches it.
    /// </summary>
    bool IsMuscle(PlayerAvatar player)=>MuscleAuthority&&player&&!string.IsNullOrEmpty(muscleSelected)&&native.Id(player)==muscleSelected;
    /// <summary>
    /// Compares by reference, so replacing StatsManager or its strength dictionary makes the ledger
    /// stale even when the numbers match.
    /// </summary>
    bool MuscleLedgerCurrent=>muscleStrength!=null&&muscleStats&&muscleStats==StatsManager.instance&&muscleStrength.Values==muscleStats.playerUpgradeStrength;
    void InitializeMuscle()
    {
        try
        {
            // Checked before any patch exists, so a missing reflection handle disables the role
            // with nothing to undo; musclePatches is still null here, and FailMuscle uses ?. on
            // it.
            if(muscleTumblePlayer==null||muscleAvatarTumble==null||burgerHeld==null||muscleEnemyRequiredForce==null||muscleGrabForceMax==null)throw new MissingFieldException("Muscle player API changed.");
            // Its own Harmony id lets UnpatchSelf remove just these patches. If a later
            // initializer throws, FailMuscle removes every patch already applied.
            musclePatches=new Harmony("Guest-Role.Muscle");
            MusclePatch(typeof(PhysGrabber),"PhysGrabOverChargeImpactRPC",nameof(MuscleOverchargePrefix),nameof(MuscleOverchargePostfix));
            MusclePatch(typeof(PlayerTumble),"TumbleRequestRPC",nameof(MuscleTumbleRequestPrefix),null);
            MusclePatch(typeof(PlayerTumble),"TumbleForceRPC",nameof(MuscleTumbleForcePrefix),null);
            MusclePatch(typeof(PlayerTumble),"TumbleTorqueRPC",nameof(MuscleTumbleTorquePrefix),null);
            MusclePatch(typeof(PlayerTumble),"TumbleOverrideTimeRPC",nameof(MuscleTumbleTimePrefix),null);
            MusclePatch(typeof(PlayerTumble),"ImpactHurtSetRPC",nameof(MuscleImpactHurtPrefix),null);
            MusclePatch(typeof(PhysGrabObject),"GrabLinkRPC",null,nameof(MuscleGrabPostfix));
            MusclePatch(typeof(ItemEquippable),"RPC_RequestEquip",nameof(MuscleInventoryPrefix),null);
            MusclePatch(typeof(RunManager),"RestartScene",nameof(MuscleScenePrefix),null);
            InitializeMuscleGrip();
            InitializeMuscleInstantGrab();
            InitializeMuscleElsa();
            InitializeMuscleTick();
            InitializeMuscleDuck();
            InitializeMuscleGnome();
            InitializeMuscleOverchargeAssist();
			InitializeMuscleMeleeKnockback();
        }
        catch(Exception e){FailMuscle(e);}
    }
    void MusclePatch(Type type,string method,string prefix=null,string postfix=null)
    {
        // AccessTools also finds non-public methods. A missing one throws, so the role stops
        // instead of running with part of its hooks.
        MethodInfo m=AccessTools.Method(type,method)??throw new MissingMethodException(type.Name,method);
        // Prefix and postfix are looked up by name on Plugin. A null name leaves that side
        // unpatched.
        musclePatches.Patch(m,prefix==null?null:new HarmonyMethod(typeof(Plugin),prefix),postfix==null?null:new HarmonyMethod(typeof(Plugin),postfix));
    }
    void SelectMuscle(string id)
    {
        // Reselecting the same id does nothing, except that clearing an already empty selection
        // still clears the overcharge assist.
        if(muscleSelected==id){if(id==null)ClearMuscleOverchargeAssist("role cleared",false);return;}
        // Runs before muscleSelected changes, so the bonus is withdrawn from the player who held
        // it.
        ResetMuscleGrip();ReleaseMuscleStrength();
        muscleSelected=id;muscleRules.Reset();muscleOverchargeSpeech.Reset();muscleSpeechQueue.Clear();
        muscleOvercharge.Reset();muscleAvatar=null;
        // The new player gets the bonus only after half a second. Release and reject timers
        // restart too.
        muscleReadyAt=Time.timeAsDouble+.5;muscleRejectAt=muscleReleaseAt=0;muscleReleaseObject=0;
        // Recording the session lets TickMuscle drop the selection when the session changes.
        muscleRoom=session;
    }
    void TickMuscleSafely()
    {
        // Once muscleError is set, every later tick returns here.
        if(muscleError!=null)return;
        try
        {
            TickMuscle();
            TickMuscleOverchargeAssist();
        }
        catch(Exception e){FailMuscle(e);}
    }
    void FailMuscle(Exception e)
    {
        ResetMuscleGrip();
        // GetBaseException unwraps to the innermost exception, e.g. the real error behind a
        // reflection invoke wrapper.
        muscleError=e.GetBaseException().Message;
        musclePatches?.UnpatchSelf();
        // Guarded on its own because FailMuscle is called from catch blocks, and a second failure
        // must only be logged.
        try{ReleaseMuscleStrength();}catch(Exception release){Logger.LogError(release);}
        muscleSpeechQueue.Clear();muscleOvercharge.Reset();
        Logger.LogError("Muscle stopped; other roles retained: "+e);
    }
    void TickMuscle()
    {
        if(muscleRoom!=session)
        {
            SelectMuscle(null);
            muscleRoom=session;
        }
        // A new LevelGenerator means a new level, so grip, bonus, rules, speech and overcharge
        // state all start fresh.
        if(muscleStage!=LevelGenerator.Instance)
        {
            ResetMuscleGrip();
            ReleaseMuscleStrength();
            muscleStage=LevelGenerator.Instance;
            muscleTransition=false;muscleRules.Reset();
            muscleOverchargeSpeech.Reset();muscleOvercharge.Reset();
            muscleSpeechQueue.Clear();
            muscleAvatar=null;
        }
        // The player is found by id only while authority is held, so without it the block below
        // releases the bonus.
        PlayerAvatar player=MuscleAuthority&&muscleSelected!=null?SemiFunc.PlayerGetList().FirstOrDefault(p=>p&&native.Id(p)==muscleSelected):null;
        // The bonus is held only in a generated gameplay level in Main or Outro state. Otherwise
        // it is released on every tick, which does nothing once it is gone.
        if(!player||!StatsManager.instance||!PunManager.instance||!RunManager.instance||SemiFunc.MenuLevel()
            ||!LevelGenerator.Instance||!LevelGenerator.Instance.Generated||!GameDirector.instance
            ||(GameDirector.instance.currentState!=GameDirector.gameState.Main
            &&GameDirector.instance.currentState!=GameDirector.gameState.Outro))
        {
            ReleaseMuscleStrength();muscleAvatar=null;return;
        }
        // A different avatar or a stale ledger releases the old bonus and restarts the half-second
        // wait.
        if(muscleAvatar!=player||(muscleStrength!=null&&!MuscleLedgerCurrent))
        {
            ReleaseMuscleStrength();
            muscleAvatar=player;muscleReadyAt=Time.timeAsDouble+.5;muscleOvercharge.Reset();
        }
        if(Time.timeAsDouble<muscleReadyAt)return;
        // Applied before the CanUse and pause checks, so the bonus stays in line with the rules
        // even while the player can't act.
        SetMuscleBonus(muscleRules.Bonus);
        if(!native.CanUse(player)||Time.timeScale<=0)return;
        RejectMuscleWeapon(player);
        if(SemiFunc.RunIsLevel())
        {
            PhysGrabber grab=player.physGrabber;
            bool grabbed=grab&&grab.grabbed;
            bool heavy=MuscleCountsHeldTime(grab,out bool heavyEnemy);
            // Step returns bit flags: bit 1 queues speech 0, bit 2 queues speech 1. The bonus is
            // set again because Step may change it.
            int effects=muscleRules.Step(Time.deltaTime,grabbed,heavy,heavyEnemy);
            if((effects&1)!=0)QueueMuscleSpeech(0);
            if((effects&2)!=0)QueueMuscleSpeech(1);
            SetMuscleBonus(muscleRules.Bonus);
        }
        SendMuscleSpeech(player);
    }
    /// <summary>
    /// Decides whether the current hold counts as heavy. An enemy counts only when its required
    /// grab force passes against the grabber's max force, and only then is heavyEnemy set. A
    /// valuable counts when its volume type passes and it is not a cart, melee item, exempt item
    /// type or exempt component.
    /// </summary>
    static bool MuscleCountsHeldTime(PhysGrabber grabber,out bool heavyEnemy)
    {
        heavyEnemy=false;
        if(!grabber||!grabber.grabbed)return false;
        PhysGrabObject target=burgerHeld.GetValue(grabber) as PhysGrabObject;
        if(!target)return false;
        EnemyRigidbody body=target.GetComponent<EnemyRigidbody>();
        if(body)
        {
            GrabForce required=muscleEnemyRequiredForce.GetValue(body) as GrabForce;
            heavyEnemy=required&&MuscleHoldRules.CountsEnemyRequiredStrength(required.amount,(float)muscleGrabForceMax.GetValue(grabber));
            // For enemies the answer is heavyEnemy; the valuable checks are never reached.
            return heavyEnemy;
        }
        ValuableObject valuable=target.GetComponent<ValuableObject>();
        if(!valuable||!MuscleHoldRules.CountsValuableVolume((int)valuable.volumeType))return false;
        if(target.GetComponent<PhysGrabCart>()||target.GetComponent<ItemMelee>())return false;
        ItemAttributes item=target.GetComponent<ItemAttributes>();
        if(item&&item.item&&MuscleHoldRules.ExemptItemType(item.item.itemType.ToString()))return false;
        return !target.GetComponents<Component>().Any(c=>c&&MuscleHoldRules.ExemptComponent(c.GetType().Name));
    }
    /// <summary>
    /// Moves the live counter by the difference between the wanted and current bonus. Example:
    /// current 2, target 5 gives delta 3; a counter of 7 should become 10, and the ledger then
    /// records max(0, 2+10-7)=5.
    /// </summary>
    void SetMuscleBonus(int target)
    {
        int current=muscleStrength?.Amount??0;
        int delta=target-current;
        if(delta==0)return;
        WithdrawKingForRoleUpgrade(muscleSelected,"Strength");
        Dictionary<string,int> values=StatsManager.instance.playerUpgradeStrength;
        values.TryGetValue(muscleSelected,out int before);
        // The counter must still include the bonus already added, and a positive delta must not
        // overflow int. A negative delta skips the overflow test because of Math.Max.
        if(before<current||before>int.MaxValue-Math.Max(0,delta))throw new InvalidOperationException("Unexpected Muscle strength counter.");
        // Set before the upgrade so MuscleLedgerCurrent ties the ledger to this StatsManager.
        muscleStats=StatsManager.instance;
        try
        {
            PunManager.instance.UpgradePlayerGrabStrength(muscleSelected,delta);
            values.TryGetValue(muscleSelected,out int after);
            muscleStrength=new BirdBonus(muscleSelected,values,Math.Max(0,current+after-before));
            // Any other result means a different handler also moved the counter. The throw reaches
            // a caller's catch and FailMuscle.
            if(after!=before+delta)throw new InvalidOperationException("Muscle strength changed by another upgrade handler.");
            SendStrengthUpgradeDelta(PunManager.instance.GetComponent<PhotonView>(),muscleStrength,delta);
        }
        finally{values.TryGetValue(muscleSelected,out int settled);muscleStrength=new BirdBonus(muscleSelected,values,Math.Max(0,current+settled-before));}
    }
    /// <summary>
    /// Removes the recorded bonus. The negative delta is sent through PunManager only when the
    /// ledger is current and this side may act. In every case the finally block writes the
    /// un-bonused value straight into the dictionary if the player key remains.
    /// </summary>
    void ReleaseMuscleStrength()
    {
        BirdBonus released=muscleStrength;if(released==null)return;
        WithdrawKingForRoleUpgrade(released.Player,"Strength");
        // Evaluated before the fields are cleared, because MuscleLedgerCurrent reads them.
        bool ownerOnline=MuscleLedgerCurrent&&PunManager.instance&&GameManager.instance
            &&SemiFunc.IsMasterClientOrSingleplayer()
            &&native!=null&&muscleRoom==native.Room;
        // Cleared first, so a repeated or re-entrant call finds nothing to release.
        muscleStrength=null;muscleStats=null;
        int target=released.WithoutBonus;
        try
        {
            if(ownerOnline)
            {
                int delta=target-released.Current;
                PunManager.instance.UpgradePlayerGrabStrength(released.Player,delta);
                SendStrengthUpgradeDelta(PunManager.instance.GetComponent<PhotonView>(),released,delta);
            }
        }
        finally
        {
            if(released.Values.ContainsKey(released.Player))
                released.Values[released.Player]=target;
        }
    }
    /// <summary>
    /// Save substitution applies only to the StatsManager this ledger belongs to.
    /// </summary>
    bool MuscleSaveActive(StatsManager stats)=>MuscleLedgerCurrent&&muscleStats==stats;
    /// <summary>
    /// Precondition: muscleStrength is set, as MuscleSaveActive ensures, and the copy has a
    /// "playerUpgradeStrength" entry, else indexing throws. The inner dictionary is cloned, so the
    /// saved value drops the bonus while the live counter keeps it.
    /// </summary>
    void AddMuscleSaveValues(SortedDictionary<string,Dictionary<string,int>> copy)
    {
        var values=new Dictionary<string,int>(copy["playerUpgradeStrength"]);
        values[muscleStrength.Player]=muscleStrength.WithoutBonus;
        copy["playerUpgradeStrength"]=values;
    }
    /// <summary>
    /// Runs before RestartScene, so the bonus is withdrawn before the scene and its stats are
    /// rebuilt. muscleTransition marks the change until the next level.
    /// </summary>
    static void MuscleScenePrefix()
    {
        Plugin plugin=Current;if(!plugin)return;
        plugin.ResetMuscleGrip();
        plugin.muscleTransition=true;plugin.ReleaseMuscleStrength();
        plugin.muscleOvercharge.Reset();plugin.muscleSpeechQueue.Clear();
    }
    /// <summary>
    /// False for null targets and non-items. Item types are compared in lower case against a fixed
    /// list, then each component name is checked.
    /// </summary>
    static bool MuscleForbidden(PhysGrabObject target)
    {
        if(!target)return false;
        ItemAttributes item=target.GetComponent<ItemAttributes>();
        if(!item||!item.item)return false;
        string type=item.item.itemType.ToString().ToLowerInvariant();
        if(type=="gun"||type=="grenade"||type=="mine"||type=="trap"||type=="staff")return true;
        return target.GetComponents<Component>().Any(c=>c&&MuscleWeaponRules.ForbiddenComponent(c.GetType().Name));
    }
    void RejectMuscleWeapon(PlayerAvatar player)
    {
        if(!IsMuscle(player)||!native.CanUse(player)||!player.physGrabber)return;
        // Where MuscleCanCarryForbiddenHere allows it, forbidden items are kept.
        if(MuscleCanCarryForbiddenHere()){return;}
        PhysGrabber grabber=player.physGrabber;
        PhysGrabObject target=burgerHeld.GetValue(grabber) as PhysGrabObject;
        if(!grabber.grabbed||!MuscleForbidden(target))return;
        PhotonView view=target.GetComponent<PhotonView>();
        if(!view)return;
        // The same object is not released again within 0.15 s, which avoids calling the release on
        // every tick while the grab breaks.
        if(muscleReleaseObject==view.ViewID&&Time.timeAsDouble<muscleReleaseAt)return;
        muscleReleaseObject=view.ViewID;muscleReleaseAt=Time.timeAsDouble+.15;
        grabber.OverrideGrabRelease(view.ViewID,.5f);
        // The refusal line is queued at most once every 3 seconds.
        if(Time.timeAsDouble>=muscleRejectAt)
        {muscleRejectAt=Time.timeAsDouble+3;QueueMuscleSpeech(2);}
    }
    /// <summary>
    /// In multiplayer __0 is read as a PhotonView id that leads to the grabber. In singleplayer the
    /// local PhysGrabber is used. The check runs only if that grabber is among the object's current
    /// grabbers.
    /// </summary>
    static void MuscleGrabPostfix(PhysGrabObject __instance,int __0)
    {
        Plugin plugin=Current;if(!plugin||!plugin.MuscleAuthority||!__instance)return;
        try
        {
            PhotonView view=SemiFunc.IsMultiplayer()?PhotonView.Find(__0):null;
            PhysGrabber grabber=SemiFunc.IsMultiplayer()?view?view.GetComponent<PhysGrabber>():null:PhysGrabber.instance;
            if(grabber&&__instance.playerGrabbing.Contains(grabber))
                plugin.RejectMuscleWeapon(grabber.playerAvatar);
        }
        catch(Exception e){plugin.FailMuscle(e);}
    }
    void QueueMuscleSpeech(int kind)
    {if(muscleSpeechQueue.Count<8&&!muscleSpeechQueue.Contains(kind))muscleSpeechQueue.Enqueue(kind);}
    void SendMuscleSpeech(PlayerAvatar player)
    {
        // Waits while an announcement for this player is pending or, below, while the TTS voice is
        // speaking.
        if(muscleSpeechQueue.Count==0||roleAnnouncements.Any(a=>a.Id==muscleSelected))return;
        PlayerVoiceChat voice=roleVoiceChat.GetValue(player) as PlayerVoiceChat;
        if(!voice||!voice.ttsVoice||agentSpeaking==null||(bool)agentSpeaking.GetValue(voice.ttsVoice))return;
        int kind=muscleSpeechQueue.Dequeue();string code=SemiFunc.LocaleGetCode();
        // Range(0,3) on ints picks variant 0, 1 or 2. The voice language is ja-JP for a Japanese
        // locale, otherwise en-US.
        SendRoleSpeech(player,MuscleSpeech.Text(kind,UnityEngine.Random.Range(0,3),code),MuscleSpeech.Japanese(code)?"ja-JP":"en-US");
    }
    /// <summary>
    /// Returns true when a tumble RPC should be dropped: the player holds the role and can act, in
    /// multiplayer the sender owns the avatar, and muscleOvercharge.Take accepts this packet's bit
    /// given the local and sent times.
    /// </summary>
    bool MusclePacket(PlayerTumble tumble,PhotonMessageInfo info,int bit)
    {
        PlayerAvatar player=tumble?muscleTumblePlayer.GetValue(tumble) as PlayerAvatar:null;
        if(!IsMuscle(player)||!native.CanUse(player))return false;
        if(SemiFunc.IsMultiplayer())
        {
            if(info.Sender==null||!player.photonView||info.Sender!=player.photonView.Owner)return false;
        }
        return muscleOvercharge.Take(bit,Time.unscaledTimeAsDouble,SemiFunc.IsMultiplayer()?info.SentServerTime:Time.unscaledTimeAsDouble);
    }
    /// <summary>
    /// Only owner-sent impacts for the role player open the overcharge window. __state carries that
    /// decision to the postfix.
    /// </summary>
    static void MuscleOverchargePrefix(PhysGrabber __instance,PhotonMessageInfo __0,out bool __state)
    {
        __state=false;Plugin plugin=Current;
        if(!plugin||!plugin.IsMuscle(__instance.playerAvatar)||!plugin.native.CanUse(__instance.playerAvatar)
            ||(SemiFunc.IsMultiplayer()&&!SemiFunc.OwnerOnlyRPC(__0,__instance.GetComponent<PhotonView>())))return;
        plugin.Logger.LogInfo("[Muscle overcharge assist] IMPACT received grabber="+__instance.GetComponent<PhotonView>()?.ViewID+" assist_active="+(plugin.muscleAssist!=null));
        plugin.muscleOvercharge.Begin(Time.unscaledTimeAsDouble,SemiFunc.IsMultiplayer()?__0.SentServerTime:Time.unscaledTimeAsDouble);
        __state=true;
    }
    static void MuscleOverchargePostfix(PhysGrabber __instance,bool __state)
    {
        Plugin plugin=Current;if(!plugin||!__state)return;
        try
        {
            PlayerAvatar player=__instance.playerAvatar;
            PlayerTumble tumble=player?muscleAvatarTumble.GetValue(player) as PlayerTumble:null;
            if(tumble)
            {
                // Runs after the game's own impact handling, so this TumbleSet call comes last for
                // the same impact.
                tumble.TumbleSet(false,false,true);
                if(plugin.muscleOverchargeSpeech.Next())plugin.QueueMuscleSpeech(3);
            }
        }
        catch(Exception e){plugin.FailMuscle(e);}
    }
    static bool MuscleTumbleRequestPrefix(PlayerTumble __instance,bool __0,bool __1,PhotonMessageInfo __3)
    {
        Plugin plugin=Current;
        // Only requests with the first flag true and the second false are candidates. A dropped
        // request skips the original and calls TumbleSet instead.
        if(!plugin||!__0||__1||!plugin.MusclePacket(__instance,__3,1))return true;
        __instance.TumbleSet(false,false,true);return false;
    }
    static bool MuscleTumbleForcePrefix(PlayerTumble __instance,Vector3 __0,PhotonMessageInfo __1)
    {
        Plugin plugin=Current;
        // Matches forces 3.5±.05 away from up*17.5. Example: (3.5,17.5,0) minus (0,17.5,0) has
        // magnitude 3.5, so it matches and uses bit 2.
        if(plugin&&!(Mathf.Abs((__0-Vector3.up*17.5f).magnitude-3.5f)>.05f))
            return !plugin.MusclePacket(__instance,__1,2);
        return true;
    }
    static bool MuscleTumbleTorquePrefix(PlayerTumble __instance,Vector3 __0,PhotonMessageInfo __1)
    {
        // Torque must have magnitude 45±.05. Each prefix uses its own bit (1, 2, 4, 8, 16) so Take
        // can tell the packets apart.
        Plugin plugin=Current;return !plugin||Mathf.Abs(__0.magnitude-45)>.05f||!plugin.MusclePacket(__instance,__1,4);
    }
    static bool MuscleTumbleTimePrefix(PlayerTumble __instance,float __0,PhotonMessageInfo __1)
    {
        // Only an override time within .001 of 2.2 is a candidate.
        Plugin plugin=Current;return !plugin||Mathf.Abs(__0-2.2f)>.001f||!plugin.MusclePacket(__instance,__1,8);
    }
    static bool MuscleImpactHurtPrefix(PlayerTumble __instance,float __0,int __1,PhotonMessageInfo __2)
    {
        Plugin plugin=Current;
        // Only a hurt set with int 20 and time within .001 of 3 is a candidate.
        return !plugin||__1!=20||Mathf.Abs(__0-3)>.001f||!plugin.MusclePacket(__instance,__2,16);
    }
    void InitializeMuscleDuck()
    {
        if(muscleDuckStunTimer==null||muscleElsaStun==null||muscleElsaTeleport==null)
            throw new MissingFieldException("Muscle Apex Predator stun API changed.");
        MusclePatch(typeof(EnemyDuck),"Update",nameof(MuscleDuckUpdatePrefix),null);
        MusclePatch(typeof(EnemyDuck),"OnGrabbed",nameof(MuscleDuckGrabPrefix),null);
    }
    /// <summary>
    /// Only in phase 0, while the duck is active, not teleporting, alive and held by the role
    /// player. Returns whether the 2-second stun took, judged by its timer reading at least 2.
    /// </summary>
    bool RefreshMuscleDuckStun(EnemyDuck duck)
    {
        if(!MuscleAuthority||muscleRules.Phase!=0||!duck||!duck.gameObject.activeInHierarchy)return false;
        Enemy enemy=duck.GetComponent<Enemy>();
        if(!enemy||(float)muscleElsaTeleport.GetValue(enemy)>0f)return false;
        EnemyRigidbody body=muscleEnemyBody.GetValue(enemy) as EnemyRigidbody;
        if(!body||!MuscleHoldsEnemy(body,out PhysGrabObject _))return false;
        EnemyHealth health=bomberEnemyHealth.GetValue(enemy) as EnemyHealth;
        if(!health||(int)bomberHealth.GetValue(health)<=0||(bool)bomberDead.GetValue(health)
            ||(bool)bomberDying.GetValue(health))return false;
        EnemyStateStunned stun=muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
        if(!stun)return false;
        stun.Set(2f);return (float)muscleDuckStunTimer.GetValue(stun)>=2f;
    }
    static void MuscleDuckUpdatePrefix(EnemyDuck __instance)
    {Plugin plugin=Current;if(plugin){try{plugin.RefreshMuscleDuckStun(__instance);}catch(Exception e){plugin.FailMuscle(e);}}}
    /// <summary>
    /// A refreshed stun skips the duck's OnGrabbed. On an error the game's handler runs.
    /// </summary>
    static bool MuscleDuckGrabPrefix(EnemyDuck __instance)
    {Plugin plugin=Current;if(!plugin)return true;try{return !plugin.RefreshMuscleDuckStun(__instance);}catch(Exception e){plugin.FailMuscle(e);return true;}}
    void InitializeMuscleElsa()
    {
        if(muscleBodyEnemy==null||muscleElsaStun==null||muscleElsaTeleport==null
            ||muscleElsaIsBig==null||AccessTools.Field(typeof(EnemyElsa),"onGrabbedTimer")==null
            ||AccessTools.Field(typeof(EnemyElsa),"onGrabbedTimerMax")==null)
            throw new MissingFieldException("Muscle Elsa grab API changed.");
        MusclePatch(typeof(EnemyElsa),"Update",nameof(MuscleElsaUpdatePrefix),null);
        MusclePatch(typeof(EnemyElsa),"OnGrabbed",nameof(MuscleElsaPetPrefix),null);
        MusclePatch(typeof(PhysGrabObject),"GrabEnded",null,nameof(MuscleElsaUnlinkPostfix));
        MusclePatch(typeof(PhysGrabObject),"GrabEndedRPC",null,nameof(MuscleElsaUnlinkPostfix));
        MusclePatch(typeof(PhysGrabObject),"GrabPlayerRemoveRPC",null,nameof(MuscleElsaUnlinkPostfix));
    }
    void ResetMuscleElsa(){muscleHeldElsa=null;muscleElsaObject=null;muscleElsaHolder=null;muscleElsaHold=null;}
    /// <summary>
    /// Tracks one held Elsa. Its hold timing restarts whenever the Elsa, the grabbed object or the
    /// holder changes, and the stun is renewed for 2 s while the hold reports Stun.
    /// </summary>
    MuscleElsaHold UpdateMuscleElsa(EnemyElsa elsa)
    {
        Enemy enemy=elsa?elsa.GetComponent<Enemy>():null;
        EnemyRigidbody body=enemy?muscleEnemyBody.GetValue(enemy) as EnemyRigidbody:null;
        PhysGrabObject target=null;PhysGrabber holder=null;
        if(muscleRules.Phase==0&&enemy&&body&&elsa.gameObject.activeInHierarchy
            &&(float)muscleElsaTeleport.GetValue(enemy)<=0f
            &&MuscleHoldsEnemy(body,out target))
            foreach(PhysGrabber grabber in target.playerGrabbing)
                if(MuscleGripOwner(grabber,target)){holder=grabber;break;}
        // State is cleared only if this Elsa was the tracked one, so updates from other Elsas
        // leave it alone.
        if(!holder){if(muscleHeldElsa==elsa)ResetMuscleElsa();return null;}
        if(muscleHeldElsa!=elsa||muscleElsaObject!=target||muscleElsaHolder!=holder||muscleElsaHold==null)
        {
            muscleHeldElsa=elsa;muscleElsaObject=target;muscleElsaHolder=holder;
            muscleElsaHold=new MuscleElsaHold(Time.timeAsDouble);
        }
        muscleElsaHold.Step(Time.timeAsDouble,(bool)muscleElsaIsBig.Invoke(elsa,null));
        if(muscleElsaHold.Stun)
        {
            EnemyStateStunned stun=muscleElsaStun.GetValue(enemy) as EnemyStateStunned;
            if(stun)stun.Set(2f);
        }
        return muscleElsaHold;
    }
    static void MuscleElsaUpdatePrefix(EnemyElsa __instance)
    {Plugin plugin=Current;if(plugin){try{plugin.UpdateMuscleElsa(__instance);}catch(Exception e){plugin.FailMuscle(e);}}}
    static bool MuscleElsaPetPrefix(EnemyElsa __instance,ref float ___onGrabbedTimer,float ___onGrabbedTimerMax)
    {
        Plugin plugin=Current;if(!plugin)return true;
        try
        {
            MuscleElsaHold hold=plugin.UpdateMuscleElsa(__instance);
            if(hold==null)return true;
            // With a tracked hold, a refused pet skips OnGrabbed. An accepted pet resets the
            // game's grab timer to its max first.
            if(!hold.TakePet())return false;
            ___onGrabbedTimer=___onGrabbedTimerMax;return true;
        }
        catch(Exception e){plugin.FailMuscle(e);return true;}
    }
    /// <summary>
    /// Shared by the three grab-end methods. Tracking is dropped once the recorded holder no longer
    /// grabs or owns the grip on the tracked object.
    /// </summary>
    static void MuscleElsaUnlinkPostfix(PhysGrabObject __instance)
    {
        Plugin plugin=Current;
        if(!plugin||plugin.muscleElsaObject!=__instance)return;
        try
        {
            if(!plugin.muscleElsaHolder||__instance.playerGrabbing==null
                ||!__instance.playerGrabbing.Contains(plugin.muscleElsaHolder)
                ||!plugin.MuscleGripOwner(plugin.muscleElsaHolder,__instance))
                plugin.ResetMuscleElsa();
        }
        catch(Exception e){plugin.FailMuscle(e);}
    }
    /// <summary>
    /// Returns 0 or infinity. Ducks get 0 only in phase 0, Elsas only while a hold reports Stun,
    /// and other enemies always get 0.
    /// </summary>
    float MuscleElsaDelay(EnemyRigidbody body)
    {
        Enemy owner=muscleBodyEnemy.GetValue(body) as Enemy;
        if(owner&&owner.GetComponent<EnemyDuck>())
            return muscleRules.Phase==0?0f:float.PositiveInfinity;
        EnemyElsa elsa=owner?owner.GetComponent<EnemyElsa>():null;
        if(!elsa)return 0f;
        MuscleElsaHold hold=UpdateMuscleElsa(elsa);
        return hold!=null&&hold.Stun?0f:float.PositiveInfinity;
    }
    void InitializeMuscleGnome()
    {
        // GrabLinkRPC already has MuscleGrabPostfix. Harmony runs both postfixes.
        MusclePatch(typeof(PhysGrabObject),"GrabLinkRPC",null,nameof(MuscleGnomeLinkPostfix));
        MusclePatch(typeof(PhysGrabObject),"GrabStarted",null,nameof(MuscleGnomeSoloPostfix));
        MusclePatch(typeof(EnemyGnome),"OnSpawn",null,nameof(MuscleGnomeSpawnPostfix));
    }
}
