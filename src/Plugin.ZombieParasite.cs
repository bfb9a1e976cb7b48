/*
 * Drives an enemy's Idle/Puke cycle from player input through two Harmony prefixes while the
 * selected player is its target. The prefix on StateMachine switches to the wanted state and
 * resets the state timer. The prefix on the state change vetoes any other Puke request. Both reach
 * the plugin through Current.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic;
public sealed partial class Plugin:BaseUnityPlugin{
 void InitializeZombieVomit(Harmony patches){
 var tick=AccessTools.DeclaredMethod(typeof(EnemySlowMouth),"StateMachine");
 // Checks the hooked methods and injected fields before anything is patched.
 if(tick==null||zombieParasiteChangeState==null||AccessTools.Field(typeof(EnemySlowMouth),"playerTarget")==null||AccessTools.Field(typeof(EnemySlowMouth),"currentState")==null||AccessTools.Field(typeof(EnemySlowMouth),"stateTimer")==null)throw new MissingMemberException("Zombie parasite control API changed.");
 patches.Patch(tick,new(typeof(Plugin),nameof(ZombieParasiteTick)));
 patches.Patch(zombieParasiteChangeState,new(typeof(Plugin),nameof(ZombieParasiteAllowState)));
 }
 bool ControlsZombieParasite(PlayerAvatar player)=>ZombieActive&&player&&native.Id(player)==zombieSelected;
 bool ZombieParasiteWantsPuke(PlayerAvatar player)=>native.CanUse(player)&&Time.timeScale>0&&!(menuOpen&&NativeContext.IsLocal(player))&&RoleWideEyes(player)==true;
 static bool IsZombieParasiteState(EnemySlowMouth.State state)=>state==EnemySlowMouth.State.Idle||state==EnemySlowMouth.State.Puke;
 static void ZombieParasiteTick(EnemySlowMouth __instance,bool __0,PlayerAvatar ___playerTarget,EnemySlowMouth.State ___currentState,ref float ___stateTimer){
 var plugin=Current;
 // Leaves other targets, states outside Idle/Puke, or a true first argument untouched.
 if(__0||!plugin||!plugin.ControlsZombieParasite(___playerTarget)||!IsZombieParasiteState(___currentState))return;
 // The timer becomes deltaTime plus one, e.g. 0.02 gives 1.02, so it never drops below 1.
 var wanted=plugin.ZombieParasiteWantsPuke(___playerTarget)?EnemySlowMouth.State.Puke:EnemySlowMouth.State.Idle;if(___currentState!=wanted)zombieParasiteChangeState.Invoke(__instance,new object[]{wanted});___stateTimer=Mathf.Max(1,Time.deltaTime+1);
 }
 static bool ZombieParasiteAllowState(EnemySlowMouth.State __0,PlayerAvatar ___playerTarget,EnemySlowMouth.State ___currentState){
 // Returning false skips the original call, so only Puke requests are blocked.
 var plugin=Current;return __0!=EnemySlowMouth.State.Puke||!plugin||!plugin.ControlsZombieParasite(___playerTarget)||!IsZombieParasiteState(___currentState)||plugin.ZombieParasiteWantsPuke(___playerTarget);
}
}
