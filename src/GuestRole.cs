/*
 * Registers Harmony patches and defines the per-call state records and hook classes that wrap
 * patched game methods. Most hook classes follow one pattern: a Prefix checks Plugin.Current and
 * the relevant role, saves the value it is about to change into __state, and changes it. A
 * Finalizer then puts the value back whether or not the patched method threw. Returning
 * __exception unchanged lets Harmony rethrow any failure. Some prefixes also push their state onto
 * a stack on the plugin so code running inside the patched call can find the active scope, and the
 * matching finalizer pops it afterwards.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine.Localization;

namespace GuestMedic
{
public sealed partial class Plugin : BaseUnityPlugin
{
/// <summary>
/// Patches type.method through eaterPatches using methods of EaterHooks. A null prefix or postfix
/// name passes null to Harmony, which leaves that slot unpatched, so a caller can attach only the
/// side it needs.
/// </summary>
private void Hook(Type type,string method,string prefix=null,string postfix=null){eaterPatches.Patch(RequiredMethod(type,method),prefix==null?null:new HarmonyMethod(typeof(EaterHooks),prefix),postfix==null?null:new HarmonyMethod(typeof(EaterHooks),postfix));}

/// <summary>
/// Adds the Plugin method named by prefix as a Harmony prefix on type.method through mimicPatches.
/// The target is looked up by name with AccessTools.Method.
/// </summary>
private void Transpile(Type type,string method,string prefix){mimicPatches.Patch(AccessTools.Method(type,method),prefix:new HarmonyMethod(typeof(Plugin),prefix));}

/// <summary>
/// Does nothing when the value is unchanged. On a change, both the outgoing and the incoming value
/// are reset in roleVulnerability before the caller's field is overwritten through ref, so neither
/// carries state from the earlier assignment.
/// </summary>
private void Track(ref string old,string current)
{
if(old==current)return;
roleVulnerability.Reset(old);
roleVulnerability.Reset(current);
old=current;
}

/// <summary>
/// Patches type.method through shamanPatches, with hook methods taken from ShamanHooks; a null name
/// leaves that slot empty.
/// </summary>
private void PatchShaman(Type type,string method,string prefix=null,string postfix=null)
{shamanPatches.Patch(RequiredMethod(type,method),prefix==null?null:new HarmonyMethod(typeof(ShamanHooks),prefix),postfix==null?null:new HarmonyMethod(typeof(ShamanHooks),postfix));}

/// <summary>
/// Patches type.method through tankPatches with hooks on Plugin itself. The transpiler slot is
/// always null; prefix, postfix and finalizer are each optional.
/// </summary>
private void PatchTank(Type type,string method,string prefix=null,string postfix=null,string finalizer=null)
{tankPatches.Patch(AccessTools.Method(type,method),PluginHook(prefix),PluginHook(postfix),null,PluginHook(finalizer));}

/// <summary>
/// Turns a Plugin method name into a HarmonyMethod, or null for a null name, so callers can pass
/// optional hook names straight to Patch.
/// </summary>
internal static HarmonyMethod PluginHook(string name){return name==null?null:new HarmonyMethod(typeof(Plugin),name);}

/// <summary>
/// Holds one patched call's energy adjustment so the finalizer can undo exactly what its prefix
/// changed. Percent starts at 75, but the prefix always overwrites it.
/// </summary>
private sealed class AgentEnergyScope
{
internal Plugin Owner;
internal ItemBattery Battery;
internal ItemGun Gun;
internal PlayerAvatar Player;
internal float OriginalDrain;
internal bool Reduced;
internal int Percent=75;
}
private static class AgentEnergyHooks
{
/// <summary>
/// Runs only on the master client or in singleplayer. The holder is read from the PhysGrabObject
/// through a reflected field, and the spend percent comes from SnakeRules.EnergyPercent. A scope is
/// pushed even when the percent is 100 and nothing is reduced, so code running inside the call
/// always finds one on agentEnergyScopes.
/// </summary>
internal static void Prefix(Component __instance,out AgentEnergyScope __state)
{
__state=null;
Plugin p=Plugin.Current;
if(!p||!GameManager.instance||!SemiFunc.IsMasterClientOrSingleplayer())return;
PhysGrabObject phys=__instance.GetComponent<PhysGrabObject>();
PlayerAvatar player=phys?Plugin.meleeSpecialistLastHolder.GetValue(phys) as PlayerAvatar:null;
ItemGun gun=__instance as ItemGun;
int percent=SnakeRules.EnergyPercent(p.IsAssassin(player),false,p.gunKataGun?.Object==__instance.gameObject,__instance.GetComponent<ItemGunTranq>()!=null,__instance.GetComponent<ItemGunRevolver>()!=null);
AgentEnergyScope scope=new AgentEnergyScope{Owner=p,Battery=__instance.GetComponent<ItemBattery>(),Gun=gun,Player=player,OriginalDrain=gun?gun.batteryDrain:0,Reduced=percent<100,Percent=percent};
p.agentEnergyScopes.Push(scope);
__state=scope;
// Only guns get their batteryDrain lowered, and only for the length of the call. OriginalDrain
// keeps the value to restore; non-gun items store 0 and are never written.
if(scope.Reduced&&gun)gun.batteryDrain=AgentEnergyRules.SpendAmount(scope.OriginalDrain,scope.Percent);
}
/// <summary>
/// Restores the gun's drain before popping. The pop happens only when this scope is still on top,
/// so a scope pushed by another call is never removed by mistake.
/// </summary>
internal static Exception Finalizer(AgentEnergyScope __state,Exception __exception)
{
if(__state==null)return __exception;
if(__state.Reduced&&__state.Gun)__state.Gun.batteryDrain=__state.OriginalDrain;
if(__state.Owner.agentEnergyScopes.Count>0&&__state.Owner.agentEnergyScopes.Peek()==__state)__state.Owner.agentEnergyScopes.Pop();
return __exception;
}
}
private sealed class AgentPendingDraw
{
internal PlayerAvatar Owner;
internal object Room;
}
/// <summary>
/// Carries one assassin blade hit from the hit prefix through the enemy-health hooks to the
/// finalizer.
/// </summary>
private sealed class AssassinBladeHit
{
internal Enemy Enemy;
internal bool Blade;
internal bool Thrown;
internal bool Veteran;
internal bool Backstab;
internal bool Consumed;
internal bool Energized;
internal bool NativeEvents;
internal int Before;
}
/// <summary>
/// The classes from here down to AssassinVoiceHooks are thin adapters. Each forwards its
/// Harmony-injected arguments to a static method on Plugin; __0 is the patched method's first
/// argument, bound by position.
/// </summary>
private static class AssassinBladeHitHooks
{
/// <summary>
/// A false return from the forwarded prefix makes Harmony skip the original hit method.
/// </summary>
internal static bool Prefix(HurtCollider __instance,Enemy __0,out AssassinBladeHit __state){return AssassinBladeHitPrefix(__instance,__0,out __state);}
internal static Exception Finalizer(AssassinBladeHit __state,Exception __exception){return AssassinBladeHitFinalizer(__state,__exception);}
}
private static class AssassinBladeHealthHooks
{
internal static bool Prefix(EnemyHealth __instance,ref int _damage,out AssassinBladeHit __state){return AssassinBladeDamagePrefix(__instance,ref _damage,out __state);}
internal static void Postfix(EnemyHealth __instance,AssassinBladeHit __state){AssassinBladeDamagePostfix(__instance,__state);}
}
private static class AssassinBladeImpactHooks
{
internal static void Prefix(ItemMelee __instance,bool __0,out float? __state){AssassinImpactCostPrefix(__instance,__0,out __state);}
internal static Exception Finalizer(ItemMelee __instance,float? __state,Exception __exception){return AssassinImpactCostFinalizer(__instance,__state,__exception);}
}
private sealed class AssassinDamageScope
{
internal PlayerAvatar Player;
internal Enemy Target;
internal bool? Unaware;
internal bool Firearm;
}
private static class AssassinHitHooks
{
internal static void Prefix(HurtCollider __instance,Enemy __0,out bool __state){AssassinAttackPrefix(__instance,__0,out __state);}
/// <summary>
/// Hit and collision paths share AssassinAttackFinalizer, so both prefixes must produce a bool
/// state with the same meaning.
/// </summary>
internal static Exception Finalizer(bool __state,Exception __exception){return AssassinAttackFinalizer(__state,__exception);}
}
private static class AssassinCollisionHooks
{
internal static void Prefix(PhysGrabObjectImpactDetector __instance,out bool __state){AssassinCollisionPrefix(__instance,out __state);}
internal static Exception Finalizer(bool __state,Exception __exception){return AssassinAttackFinalizer(__state,__exception);}
}
private static class AssassinMovementHooks
{
internal static void Prefix(PlayerAvatar __instance,out float? __state){AssassinMovementPrefix(__instance,out __state);}
internal static Exception Finalizer(PlayerAvatar __instance,float? __state,Exception __exception){return AssassinMovementFinalizer(__instance,__state,__exception);}
}
private static class AssassinVoiceHooks
{
internal static void Prefix(PlayerVoiceChat __instance,out float? __state){AssassinVoicePrefix(__instance,out __state);}
internal static Exception Finalizer(PlayerVoiceChat __instance,float? __state,Exception __exception){return AssassinVoiceFinalizer(__instance,__state,__exception);}
}
private sealed class BirdSaveState
{
internal SortedDictionary<string,Dictionary<string,int>> Original;
internal SortedDictionary<string,Dictionary<string,int>> Copy;
}
/// <summary>
/// Rules is built once, from the time passed at creation, and cannot be replaced afterwards.
/// </summary>
private sealed class BirdPendingExit
{
internal PlayerTumble Tumble;
internal PlayerAvatar Player;
internal int Revision;
internal PhotonMessageInfo Info;
internal readonly BirdTumbleExitRules Rules;
internal BirdPendingExit(double now){Rules=new BirdTumbleExitRules(now);}
}
/// <summary>
/// Per-item record for a blade. The Original* fields keep the item's own settings so they can be
/// restored later. StowingAt starts as NaN until a stow time is recorded.
/// </summary>
private sealed class BladeItem
{
internal string SavedName;
internal GameObject Object;
internal PhysGrabObject Phys;
internal ItemMelee Melee;
internal ItemBattery Battery;
internal HurtCollider Hit;
internal BoxCollider Box;
internal SphereCollider Sphere;
internal Collider[] Colliders;
internal Collider[] BodyColliders;
internal Collider[] IgnoredColliders;
internal bool PhysicalFollowing;
internal double StowingAt=double.NaN;
internal double StowPositionSentAt;
internal Vector3 StowOrigin;
internal bool RemoteWind;
internal float ReadyAt;
internal int ReadyFrame;
internal BladerAppearance Appearance;
internal double WarmUntil;
internal float EnemyEnergyCost;
internal bool Ready;
internal bool Presented;
internal bool BrokenVisual;
internal int OriginalEnemyDamage;
internal Transform OriginalForceGrabPoint;
internal PhysGrabObjectImpactDetector Impact;
internal bool OriginalImpactHurt;
}
private sealed class BladerStrike
{
internal Plugin Owner;
internal int Original;
internal BladerSwordStunOverride Stun;
}
private static class BladerCombatHooks
{
/// <summary>
/// Ignores instant-kill and death-pit colliders, colliders without enemy logic or with no damage,
/// and colliders already in bladerBoosting. That last check keeps a re-entered hit from boosting
/// damage twice. Only the held sword's own collider, or bladerDamageSource, qualifies, and only
/// against an enemy whose health is still above 0.
/// </summary>
internal static void Prefix(HurtCollider __instance,Enemy __0,out BladerStrike __state)
{
__state=null;
Plugin p=Plugin.Current;
if(!p||!p.BladerActive||!__0||__instance.enemyKill||__instance.deathPit||!__instance.enemyLogic||__instance.enemyDamage<=0||p.bladerBoosting.Contains(__instance))return;
PlayerAvatar owner=p.AssassinAttackOwner(__instance);
PhysGrabObject held=p.BladerHeldSword(owner);
if(!held||(__instance!=p.bladerDamageSource&&__instance.GetComponentInParent<PhysGrabObject>()!=held))return;

EnemyHealth health=Plugin.comboEnemyHealth.GetValue(__0) as EnemyHealth;
if(!health||(int)Plugin.comboHealth.GetValue(health)<=0)return;
__state=new BladerStrike{Owner=p,Original=__instance.enemyDamage};
p.bladerBoosting.Add(__instance);
bool sword=p.IsBladerSword(held.gameObject)||__instance==p.bladerDamageSource;
// The sword's damage depends on the primary blade's battery life through BladerDepletedRules; any
// other held object gets BladerCombatRules' flat adjustment. The stun override is built after the
// damage change and captures the collider in that changed state.
if(sword)
  __instance.enemyDamage=BladerDepletedRules.Damage(p.bladerPrimary.Battery.batteryLife,__instance.enemyDamage);
else
  __instance.enemyDamage=BladerCombatRules.Damage(__instance.enemyDamage);
__state.Stun=new BladerSwordStunOverride(__instance,__0.Type,sword);
}
/// <summary>
/// Damage and stun are put back only while the collider still exists as a Unity object. The
/// bladerBoosting entry is removed in every case, so a destroyed collider cannot stay marked as
/// boosting.
/// </summary>
internal static Exception Finalizer(HurtCollider __instance,BladerStrike __state,Exception __exception)
{
if(__state!=null)
{
  if(__instance)
  {
    __instance.enemyDamage=__state.Original;
    __state.Stun?.Restore(__instance);
  }
  __state.Owner.bladerBoosting.Remove(__instance);
}
return __exception;
}
}
private sealed class BladerKnockbackState
{
internal Plugin Owner;
internal BladerForceScope.Frame Frame;
}
private static class BladerKnockbackHooks
{
/// <summary>
/// A frame is entered for every hit on a player while Blader is active, but protectedOwner is true
/// only for the local player when BladerProtected allows it. The finalizer exits that same frame,
/// which keeps bladerForceScope balanced even if the call throws.
/// </summary>
internal static void Prefix(HurtCollider __instance,PlayerAvatar __0,out BladerKnockbackState __state)
{
__state=null;
Plugin p=Plugin.Current;
if(!p||!p.BladerActive||!__0)return;
bool protectedOwner=NativeContext.IsLocal(__0)&&p.BladerProtected(__0,__instance.enemyHost);
__state=new BladerKnockbackState{Owner=p,Frame=p.bladerForceScope.Enter(__0,protectedOwner)};
}
internal static Exception Finalizer(BladerKnockbackState __state,Exception __exception)
{
if(__state!=null)__state.Owner.bladerForceScope.Exit(__state.Frame);
return __exception;
}
}
private sealed class BomberDeath
{
internal PlayerAvatar Player;
internal HurtCollider Hit;
internal Vector3 Position;
internal float VisualDeadline;
internal double StartedAt;
internal bool VisualPending;
internal readonly BomberLife Life=new BomberLife();
}
private static class BomberRunHooks
{
/// <summary>
/// Sets the run manager's wipe-disabled flag only while a Bomber or Eater revival is pending and
/// only if the flag was false. __state records whether this call set it, so the finalizer never
/// clears a flag set elsewhere.
/// </summary>
internal static void Prefix(RunManager __instance,out bool __state)
{
__state=false;
if(!Plugin.Current||(!Plugin.Current.BomberAwaitingRevival()&&!Plugin.Current.EaterAwaitingRevival())||(bool)Plugin.bomberWipeDisabled.GetValue(__instance))return;
Plugin.bomberWipeDisabled.SetValue(__instance,true);
__state=true;
}
internal static Exception Finalizer(RunManager __instance,bool __state,Exception __exception)
{
if(__state&&__instance)Plugin.bomberWipeDisabled.SetValue(__instance,false);
return __exception;
}
}
private static class BomberDeathHooks
{
internal struct Snapshot{internal bool Dead;internal Vector3 Position;internal int Health;internal int Maximum;}
/// <summary>
/// Captures the dead flag, position and pre-death health before the death method runs. Without a
/// plugin or native layer, health and maximum fall back to 0.
/// </summary>
internal static void Prefix(PlayerAvatar __instance,bool ___deadSet,out Snapshot __state)
{
Plugin p=Plugin.Current;
__state=new Snapshot{
  Dead=___deadSet,
  Position=__instance.transform.position,
  Health=p&&p.native!=null?p.BomberHealthBeforeDeath(__instance):0,
  Maximum=p&&p.native!=null?p.BomberMaximumBeforeDeath(__instance):0};
}
internal static void Postfix(PlayerAvatar __instance,bool ___deadSet,Snapshot __state)
{
// Fires only on a transition from not dead to dead during this call, so repeated death calls on an
// already dead avatar do not re-trigger the bomber.
if(!__state.Dead&&___deadSet&&Plugin.Current)Plugin.Current.TriggerBomberDeath(__instance,__state.Position,__state.Health,__state.Maximum);
}
}
private static class BomberHitHooks
{
internal sealed class Snapshot{internal BomberDeath Death;internal EnemyHealth Health;}
/// <summary>
/// Takes a snapshot only for the current bomber death's own explosion collider and only against an
/// enemy that is alive, not dead and not dying, so kills that were already happening are not
/// counted.
/// </summary>
internal static void Prefix(HurtCollider __instance,Enemy __0,out Snapshot __state)
{
__state=null;
Plugin p=Plugin.Current;
if(!p||!p.BomberActive)return;
BomberDeath death=p.bomberDeath;
if(death==null||death.Hit!=__instance||!__0)return;
EnemyHealth health=Plugin.bomberEnemyHealth.GetValue(__0) as EnemyHealth;
if(!health)return;
if((int)Plugin.bomberHealth.GetValue(health)<=0||(bool)Plugin.bomberDead.GetValue(health)||(bool)Plugin.bomberDying.GetValue(health))return;
__state=new Snapshot{Death=death,Health=health};
}
internal static void Postfix(Snapshot __state)
{
if(__state==null||!__state.Health)return;
Plugin p=Plugin.Current;
if(!p||!p.BomberActive||p.bomberDeath!=__state.Death)return;
// The hit counts as a kill only if health reached 0 or below and the enemy is now dead or dying.
// The postfix also requires the same death record to still be current, so a newer death is not
// credited with an old explosion.
bool killed=(int)Plugin.bomberHealth.GetValue(__state.Health)<=0&&((bool)Plugin.bomberDead.GetValue(__state.Health)||(bool)Plugin.bomberDying.GetValue(__state.Health));
if(__state.Death.Life.RecordKill(true,killed,Time.timeAsDouble))p.Logger.LogInfo("Bomber explosion killed an enemy; revival scheduled in 2 seconds.");
}
}
private static class BomberHealthHooks
{
internal sealed class Snapshot{internal Plugin Plugin;internal PlayerAvatar PreviousPlayer;internal int PreviousHealth;internal int PreviousMaximum;}

/// <summary>
/// Applies only to the selected bomber. The previous hurt-player values are saved before being
/// overwritten, and the finalizer restores them, so nested health calls unwind to the outer call's
/// values.
/// </summary>
internal static void Prefix(PlayerHealth __instance,PlayerAvatar ___playerAvatar,out Snapshot __state)
{
__state=null;
Plugin p=Plugin.Current;
if(!p||!p.BomberActive||!___playerAvatar||p.native.Id(___playerAvatar)!=p.bomberSelected)return;
__state=new Snapshot{Plugin=p,PreviousPlayer=p.bomberHurtPlayer,PreviousHealth=p.bomberHurtHealth,PreviousMaximum=p.bomberHurtMaximum};
p.bomberHurtPlayer=___playerAvatar;
p.bomberHurtHealth=p.native.Health(___playerAvatar);
p.bomberHurtMaximum=p.native.MaxHealth(___playerAvatar);
}
internal static Exception Finalizer(Snapshot __state,Exception __exception)
{
if(__state!=null&&__state.Plugin){__state.Plugin.bomberHurtPlayer=__state.PreviousPlayer;__state.Plugin.bomberHurtHealth=__state.PreviousHealth;__state.Plugin.bomberHurtMaximum=__state.PreviousMaximum;}
return __exception;
}
}
private class BomberSupplyItem
{
internal GameObject Object;
internal string Name;
internal string Recipient;
internal float ReadyAt;
internal float RetryAt;
internal int ReadyFrame;
internal bool Delivered;
}
private sealed class DedicatedRelease
{
internal PhysGrabObject Object;
internal double At;
}
private sealed class DemonHoldTarget
{
internal PhysGrabObject Phys;
internal PlayerAvatar Player;
internal Enemy Enemy;
internal double Refresh;
internal double JoinedAt;
internal bool Controlled;
}
/// <summary>
/// Next maps each enemy to the time of its next void action for this owner.
/// </summary>
private sealed class DemonVoidState{internal PlayerAvatar Owner;internal readonly Dictionary<Enemy,double>Next=new Dictionary<Enemy,double>();}
private static class EaterHooks
{
/// <summary>
/// These three prefixes return false, which skips the original, only for the Eater's own box, grab
/// object or carrier. Without a plugin, the original always runs.
/// </summary>
internal static bool AllowBox(ItemValuableBox __instance){return!Plugin.Current||__instance!=Plugin.Current.eaterBox;}
internal static bool AllowGrab(PhysGrabObject __instance){return!Plugin.Current||__instance!=Plugin.Current.eaterPhys;}
internal static bool AllowEquip(ItemEquippable __instance){return!Plugin.Current||__instance.gameObject!=Plugin.Current.eaterCarrier;}
/// <summary>
/// Replaces any incoming value with the Eater's balance, except during the plugin's own value write
/// or an extraction, where the value set by the game or the plugin must pass through.
/// </summary>
internal static void Value(ItemValuableBox __instance,ref float newValue)
{var p=Plugin.Current;if(p&&__instance==p.eaterBox&&!p.eaterValueWrite&&!p.eaterExtracting)newValue=p.eaterRules.Balance(p.eaterSelected);}
internal static void Haul(){var p=Plugin.Current;if(p&&p.EaterActive)p.EaterSafely(()=>p.SyncEaterHaul(p.EaterPlayer()));}
internal static void Point(ExtractionPoint __instance){var p=Plugin.Current;if(p)p.EaterSafely(()=>p.ObserveEaterPoint(__instance));}
internal static void PointAfter(ExtractionPoint __instance){var p=Plugin.Current;if(p&&p.EaterActive)p.EaterSafely(p.TickEaterRecovery);}
/// <summary>
/// Locks the balance at the start of extraction so Settled commits that amount even if the box
/// value changes in between.
/// </summary>
internal static void Extract(ItemValuableBox __instance)
{var p=Plugin.Current;if(!p||!p.EaterActive||p.eaterBox!=__instance)return;p.eaterLockedValue=p.eaterRules.Balance(p.eaterSelected);p.eaterExtracting=true;}
internal static void Settled(ItemValuableBox __instance)
{
var p=Plugin.Current;if(!p||!p.EaterActive||p.eaterBox!=__instance||!p.eaterExtracting)return;
p.eaterRules.Settle(p.eaterSelected,p.eaterLockedValue);
if(p.eaterRecovery!=null)p.eaterRecovery.SettledAt=Time.timeAsDouble;
p.eaterLockedValue=0;p.eaterExtracting=false;p.eaterLinked=false;
}
internal static void Cancel(ExtractionPoint __instance,bool __result)
{
// Reacts only to a successful cancel at the recovering point. A recovery whose player already died
// is kept, so the revive hooks below can still hold revival.
var p=Plugin.Current;if(!__result||!p||!p.EaterActive||p.eaterRecovery?.Point!=__instance)return;
p.EaterSafely(()=>{p.eaterExtracting=false;p.eaterLockedValue=0;if(p.eaterRecovery?.Died!=true)p.eaterRecovery=null;p.SetEaterValue(p.eaterRules.Balance(p.eaterSelected));});
}
/// <summary>
/// Both revive prefixes block the original only while a recovery has Died set for this player and
/// has not yet been Raised.
/// </summary>
internal static bool AvatarRevive(PlayerAvatar __instance){var p=Plugin.Current;var r=p?p.eaterRecovery:null;return r==null||!r.Died||r.Player!=__instance||r.Raised;}
internal static bool HeadRevive(PlayerDeathHead __instance){var p=Plugin.Current;var r=p?p.eaterRecovery:null;return r==null||!r.Died||r.Player!=__instance.playerAvatar||r.Raised;}
internal static void DeathBefore(PlayerAvatar __instance,out bool __state){__state=Plugin.Current&&Plugin.Current.native.IsDead(__instance);}
/// <summary>
/// Loss is applied on every death call. After that, only a fresh death of the recovering player is
/// checked with CrushCandidate: a match marks the recovery as Died, and anything else discards it.
/// __state says whether the player was already dead before the call.
/// </summary>
internal static void Death(PlayerAvatar __instance,int enemyIndex,bool __state)
{var p=Plugin.Current;var r=p?p.eaterRecovery:null;if(!p)return;p.EaterSafely(()=>p.ApplyEaterDeathLoss(__instance,__state));
if(__state||r==null||r.Player!=__instance||!p.native.IsDead(__instance))return;
if(EaterRules.CrushCandidate(enemyIndex,EaterInside(r.Point,__instance),EaterDanger(r.Point),Time.timeAsDouble-r.LastDanger))r.Died=true;else p.eaterRecovery=null;
}
}
/// <summary>
/// Health is fixed at construction. SettledAt and SafeAt stay NaN until set, and LastDanger starts
/// at negative infinity, so the time since danger is infinite until danger is first seen.
/// </summary>
private sealed class EaterRecovery
{
internal PlayerAvatar Player;
internal ExtractionPoint Point;
internal readonly int Health;
internal Vector3 Position;
internal double Deadline;
internal bool Died;
internal bool Raised;
internal bool ReviveSent;
internal double SettledAt=double.NaN;
internal double SafeAt=double.NaN;
internal double LastDanger=double.NegativeInfinity;
internal EaterRecovery(int health){Health=health;}
}
private static class EngineerValuableCollisionHooks
{
/// <summary>
/// Only when an engineer protects this valuable is the reflected break-force field swapped for
/// EngineerProtectionRules.BreakForce of the original. The nullable state marks whether anything
/// was changed for the finalizer to restore.
/// </summary>
internal static void Prefix(PhysGrabObjectImpactDetector __instance,out float? __state)
{
__state=null;Plugin p=Plugin.Current;
if(!p||!__instance||!p.RunEngineer(e=>e.ProtectsValuableFromBreakage(__instance)))return;
float original=(float)Plugin.engineerBreakForce.GetValue(__instance);
__state=original;
Plugin.engineerBreakForce.SetValue(__instance,EngineerProtectionRules.BreakForce(original));
}
internal static Exception Finalizer(PhysGrabObjectImpactDetector __instance,float? __state,Exception __exception)
{
if(__instance&&__state.HasValue)Plugin.engineerBreakForce.SetValue(__instance,__state.Value);
return __exception;
}
}
private sealed class KataItem
{
internal GameObject Object;
internal PhysGrabObject Phys;
internal ItemEquippable Equip;
internal ItemBattery Battery;
internal ItemMelee Melee;
internal Transform Muzzle;
internal HurtCollider Hit;
internal BoxCollider Box;
internal SphereCollider Sphere;
internal Vector3 HiltLocal;
internal string Name;
internal string Owner;
internal bool Ready;
internal bool Presented;
internal double ReadyAt;
internal int ReadyFrame;
internal Collider[] Bodies;
internal Collider[] Colliders;
internal Collider[] Ignored;
}
private sealed class KataAttackRecord
{
internal GunKataRules.Attack Attack;
internal double At;
}
/// <summary>
/// One entry per enemy hit on gunKataHits, read by code running inside the hit. Kind None means the
/// hit earns no Gun Kata effect.
/// </summary>
private sealed class KataHitFrame
{
internal Plugin Plugin;
internal Enemy Target;
internal HurtCollider Hit;
internal GunKataRules.Kind Kind;
internal bool Consumed;
internal bool Dedicated;
internal bool DedicatedSource;
internal bool FixedBladeDamageApplied;
}
private sealed class KataHealthFrame
{
internal Plugin Plugin;
internal GunKataRules.Attack Attack;
internal int Before;
internal Enemy Target;
internal bool Dedicated;
}
private static class KataHitHooks
{
internal static void Prefix(HurtCollider __instance,Enemy __0,out KataHitFrame __state)
{
// Requires Gun Kata authority. Instant-kill and death-pit colliders, or a source that is not Gun
// Kata, give Kind None. Otherwise firearm hits map to Gun, melee hits to Melee, and anything else
// to None. The frame is pushed even for None so the stack depth always matches the nesting of
// hits.
__state=null;Plugin p=Plugin.Current;if(!p||!p.GunKataAuthority)return;
DrawbackAttackKind kind=Plugin.DrawbackHitKind(__instance);
PlayerAvatar source=p.DrawbackHitOwner(__instance);
GunKataRules.Kind rule=__instance.enemyKill||__instance.deathPit||!p.IsGunKata(source)?GunKataRules.Kind.None:kind==DrawbackAttackKind.Firearm?GunKataRules.Kind.Gun:kind==DrawbackAttackKind.Melee?GunKataRules.Kind.Melee:GunKataRules.Kind.None;
__state=new KataHitFrame{Plugin=p,Target=__0,Hit=__instance,Kind=rule,Dedicated=p.IsGunKataDedicatedHit(__instance),DedicatedSource=p.IsGunKataDedicatedSource(__instance)};
p.gunKataHits.Push(__state);
}
internal static Exception Finalizer(KataHitFrame __state,Exception __exception)
{
// Pops only its own frame. If the top is some other frame, the stack is out of order, and the
// whole stack is cleared rather than leaving stale frames behind.
if(__state!=null){var frames=__state.Plugin.gunKataHits;if(frames.Count>0&&frames.Peek()==__state)frames.Pop();else frames.Clear();}
return __exception;
}
}
}
}
