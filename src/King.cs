/*
 * Game-rule state for several player roles, kept apart from engine objects so each rule can be
 * driven by plain values and a clock value `now`. The king rules cover an upgrade aura, a damage
 * multiplier and a command that stuns enemies, with per-enemy cooldowns and spoken notices. The
 * mage rules cover spell parsing, health and mana costs, a 30-second cast window and delayed
 * healing of spent health. The magnet rules cover attraction and repulsion modes, periodic damage,
 * wall crushing, weapon restrictions and healing after the ability ends. The medic rules time a
 * death-head grab for revival and space out hints. Stateful classes are fed the current time on
 * each call and cleared with `Reset`, `Clear` or `Scope` when the player, room or stage changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
namespace GuestMedic {
 internal static class KingRules {
  internal static readonly string[] Upgrades = { "Strength", "Health", "Stamina", "CrouchRest", "Range", "ExtraJump" };
  /// <summary>
  /// True only for a living king, a different and living ally, and a squared distance from 0 to 64,
  /// that is, within 8 units.
  /// </summary>
  internal static bool Near(bool kingAlive, bool self, bool allyAlive, double distanceSquared)
    => kingAlive && !self && allyAlive && distanceSquared >= 0d && distanceSquared <= 8d * 8d;
  /// <summary>
  /// Returns -1 when the king is dead so the caller removes levels. Otherwise the result is 1, or 2
  /// for Strength when the ally is near.
  /// </summary>
  internal static int Wanted(bool alive, bool near, string upgrade)
    => alive ? (near && upgrade == "Strength" ? 2 : 1) : -1;
  /// <summary>
  /// Clamps a requested level change against what is visible above `previous`. Example: current 3,
  /// hidden 1, previous 2, wanted -5 gives visible 4 and removable 2, so the result is -2. Wanted 2
  /// gives 2. The cap keeps `visible - previous + result` within int range.
  /// </summary>
  internal static int Applied(int current, int hidden, int previous, int wanted) {
   long visible=(long)current+hidden, removable=Math.Max(0L,visible-previous);
   long magnitude=wanted<0 ? -Math.Min(removable,-(long)wanted) : wanted;
   magnitude=Math.Min(magnitude, int.MaxValue-(visible-previous));
   return (int)Math.Max(-removable, magnitude);
  }
  /// <summary>
  /// Hidden levels can't exceed the total or a negative limit. Example: total 5 with limit 3 gives
  /// 3, and with limit -2 gives 0.
  /// </summary>
  internal static int HiddenAfter(int total, int limit) => Math.Min(total, Math.Max(0,limit));
  /// <summary>
  /// Scales positive damage by 1.1, rounding halves to the even integer. Example: 5 gives 550,
  /// which is 5 rem 50; 5 is odd, so the result is 6. 15 gives 1650, which is 16 rem 50, so the
  /// result stays 16. Zero and negative damage pass unchanged.
  /// </summary>
  internal static int Damage(int damage) {
   if(damage<=0) return damage;
   long multiplied=(long)damage*110, integer=multiplied/100, remainder=multiplied%100;
   if(remainder>50||(remainder==50&&(integer&1L)!=0L)) integer++;
   return (int)Math.Min(int.MaxValue,integer);
  }
 }
 /// <summary>
 /// Tracks commanded enemies for one king. A target is Active while stunned. After the stun is
 /// resisted or ends, `ReadyAt` blocks new commands for `EnemyCooldown` seconds.
 /// </summary>
 internal sealed class KingCommandRules {
  internal const double EnemyCooldown=60d;
  private sealed class Target {
   internal double Started,ExpectedEnd,ReadyAt; internal bool Active,Resisting; internal long LastAttempt; internal string Owner;
  }
  private readonly Dictionary<object,Target> targets=new Dictionary<object,Target>();
  private readonly Queue<KingCommandNotice> notices=new Queue<KingCommandNotice>();
  private bool holding; private long activation; private double nextSpeech;
  internal object[] ActiveEnemies => targets.Where(pair=>pair.Value.Active).Select(pair=>pair.Key).ToArray();
  /// <summary>
  /// `activation` counts rising edges of the allowed-and-wide state, so each fresh press is one
  /// activation for the once-per-press Insolent notice.
  /// </summary>
  internal bool Begin(double now,bool allowed,bool wide) { bool next=allowed&&wide; if(next&&!holding) activation++; holding=next; return holding; }
  /// <summary>
  /// Fails unless a press is held, the enemy is non-null and `now` is finite. An active target only
  /// records the attempt. A cooling target fails.
  /// </summary>
  internal bool TryStart(object enemy,string owner,double now,int requestedDuration,out int duration) {
   duration=0;
   if(!holding||enemy==null||double.IsNaN(now)||double.IsInfinity(now)) return false;
   if(targets.TryGetValue(enemy,out Target target)) {
    if(target.Active) { target.LastAttempt=activation; return false; }
    // Insolent is queued at most once per activation, and only for a target that resisted rather
    // than one released by `Rejected`.
    if(now<target.ReadyAt) { if(target.Resisting&&target.LastAttempt!=activation) { target.LastAttempt=activation; QueueNotice(KingCommandNotice.Insolent); } return false; }
   }
   // Validation runs only after the gates pass. Any duration other than 5, 10 or 15 throws.
   duration=requestedDuration; if(duration!=5&&duration!=10&&duration!=15) throw new ArgumentOutOfRangeException(nameof(requestedDuration));
   // A fresh Target replaces any earlier one, so Resisting and ReadyAt return to their defaults.
   targets[enemy]=new Target { Started=now, ExpectedEnd=now+duration, Active=true, Owner=owner, LastAttempt=activation }; return true;
  }
  /// <summary>
  /// The dictionary indexer throws if the enemy was never started, so this call belongs after a
  /// successful `TryStart`.
  /// </summary>
  internal void Applied(object enemy,double now,float remaining) { targets[enemy].ExpectedEnd=now+remaining; QueueNotice(KingCommandNotice.Bow); }
  /// <summary>
  /// Only a one-second retry delay, with no Resisting flag, so a retry gives no Insolent notice.
  /// </summary>
  internal void Rejected(object enemy,double now) { if(targets.TryGetValue(enemy,out Target target)) { target.Active=false; target.ReadyAt=now+1d; } }
  internal void Observe(object enemy,double now,float remaining,bool alive,string speaker) {
   if(!targets.TryGetValue(enemy,out Target target)||!target.Active) return;
   if(alive&&remaining>0f) { target.ExpectedEnd=now+remaining; return; }
   // A living enemy whose stun ended is timed from the earlier of now and the expected end.
   // Example: ExpectedEnd 100, seen at 103 with 0 remaining, gives ReadyAt 160. A dead enemy cools
   // from now.
   double resistedAt=alive?Math.Min(now,target.ExpectedEnd):now;
   target.Active=false; target.Resisting=true; target.ReadyAt=resistedAt+EnemyCooldown;
  }
  /// <summary>
  /// Duplicates already waiting are dropped.
  /// </summary>
  internal void QueueNotice(KingCommandNotice notice) { if(notice!=KingCommandNotice.None&&!notices.Contains(notice)) notices.Enqueue(notice); }
  /// <summary>
  /// At most one notice per 2 seconds leaves the queue.
  /// </summary>
  internal KingCommandNotice NextNotice(double now) { if(notices.Count==0||now<nextSpeech) return KingCommandNotice.None; nextSpeech=now+2d; return notices.Dequeue(); }
  /// <summary>
  /// Dropping `holding` makes the next allowed press count as a new activation.
  /// </summary>
  internal void ClearNotices() { notices.Clear(); nextSpeech=0d; holding=false; }
  internal void Reset() { targets.Clear(); ClearNotices(); }
  /// <summary>
  /// Unknown names give 0, which `TryStart` rejects by throwing.
  /// </summary>
  internal static int DurationForDifficulty(string difficulty) {
   switch(difficulty) { case "Difficulty1": return 15; case "Difficulty2": return 10; case "Difficulty3": return 5; default: return 0; }
  }
  /// <summary>
  /// The dot with the unit forward is |v|·cosθ. Comparing it with |v|/√2, i.e. sqrt(d²·0.5), passes
  /// angles up to 45° either side, within 8 units. Example: at d² 16 the dot must reach about
  /// 2.828. A point almost at the origin always passes.
  /// </summary>
  internal static bool InCone(double distanceSquared,double dotWithUnitForward) {
   return distanceSquared>=0d && distanceSquared<=64d && !double.IsNaN(dotWithUnitForward) && !double.IsInfinity(dotWithUnitForward) && (distanceSquared<1e-8 || dotWithUnitForward>=Math.Sqrt(distanceSquared*.5d)-1e-6);
  }
  internal static string Speech(KingCommandNotice notice,bool japanese) {
   switch(notice) {
    case KingCommandNotice.Insolent: return japanese?"無礼な":"Insolent.";
    case KingCommandNotice.Bow: return japanese?"平伏せよ":"Bow before me.";
    default: return null;
   }
  }
 }
 internal static class MageRules {
  internal const int Cost=10,Star=3;
  internal const float StaffDuration=1.3f;
  /// <summary>
  /// Spell 2 has a name in `Speech` but isn't a mage spell, so `SetSpeech(2)` is empty.
  /// </summary>
  internal static bool IsMageSpell(int spell) => spell==0||spell==1||spell==3;
  internal static int HealthCost(int spell) => spell==3?5:Cost;
  internal static int ManaUnits(int spell) => spell==3?1:2;
  /// <summary>
  /// Input is trimmed and lowercased; null becomes empty and gives -1.
  /// </summary>
  internal static int Spell(string text) {
   switch(text!=null?text.Trim().ToLowerInvariant():"") { case "g": return 0; case "r": return 1; case "s": return 3; default: return -1; }
  }
  internal static string Speech(int spell) {
   switch(spell) { case 0: return "Gravity"; case 1: return "Roll"; case 2: return "Void"; case 3: return "Star"; default: return ""; }
  }
  /// <summary>
  /// Accepts two characters whose second is s or S, e.g. "Gs" gives 0 and "ss" gives 3. Any other
  /// length gives -1.
  /// </summary>
  internal static int SetSpell(string text) {
   string value=text!=null?text.Trim():""; return value.Length==2&&(value[1]=='s'||value[1]=='S') ? Spell(value.Substring(0,1)) : -1;
  }
  internal static string SetSpeech(int spell) => IsMageSpell(spell) ? Speech(spell)+" Set" : "";
  /// <summary>
  /// Strictly greater than Cost, so 10 health can't pay.
  /// </summary>
  internal static bool CanPay(int health) => health>Cost;
  /// <summary>
  /// At most one level is hidden in total. Example: current 3 with hidden 0 gives 1, and hidden 1
  /// gives 0.
  /// </summary>
  internal static int LevelsToHide(int current,int hidden) => Math.Min(Math.Max(0,current),Math.Max(0,1-hidden));
 }
 /// <summary>
 /// Each cast's health cost becomes healable 12 seconds after `Add`, then drains in list order.
 /// </summary>
 internal sealed class MageRecoveryRules {
  private sealed class Cast { internal double Ready; internal int Left=MageRules.Cost; } private readonly List<Cast> casts=new List<Cast>();
  private double nextHeal=double.NegativeInfinity;
  internal int Pending { get{ int result=0; foreach(Cast cast in casts) result+=cast.Left; return result; } }
  internal void Clear() { casts.Clear(); nextHeal=double.NegativeInfinity; }
  internal void Add(double now,int amount=MageRules.Cost) { if(amount>0) casts.Add(new Cast{Ready=now+12d,Left=amount}); }
  /// <summary>
  /// Dead or invalid maximum clears everything. A tick heals at most 5, and ticks are 2 seconds
  /// apart once anything is healed.
  /// </summary>
  internal int Tick(double now,int health,int maximum) {
   if(health<=0||maximum<=0) { Clear(); return 0; }
   if(double.IsNaN(now)||double.IsInfinity(now)||now<nextHeal) return 0;
   int healthLeft=5,healed=0,index=0;
   // Casts not yet ready are skipped, not stopped at, so an older ready cast behind a newer
   // unready one still heals. An emptied cast is removed without advancing the index.
   while(index<casts.Count&&healthLeft>0) { Cast cast=casts[index]; if(now<cast.Ready) { index++; continue; } int taken=Math.Min(healthLeft,cast.Left); cast.Left-=taken; healthLeft-=taken; if(cast.Left==0) casts.RemoveAt(index); else index++; }
   healed=5-healthLeft; if(healed==0) return 0;
   nextHeal=now+2d;
   // The return is capped by missing health, but casts were already drawn down by the full amount.
   // Example: at 98/100, 5 leave the pool and 2 are returned.
   return Math.Min(healed,Math.Max(0,maximum-health));
  }
 }
 /// <summary>
 /// Each player may reserve 6 mana units per window, which opens at the first reservation and lasts
 /// 30 seconds.
 /// </summary>
 internal sealed class MageCastLimitRules {
  internal sealed class Window { internal double Until; internal int Used; }
  internal sealed class Reservation { internal string Player; internal Window Window; internal bool Finished; internal int Units; }
  private readonly Dictionary<string,Window> windows=new Dictionary<string,Window>(StringComparer.Ordinal);
  internal void Clear() => windows.Clear();
  /// <summary>
  /// Nonzero only when the request wouldn't fit an unexpired window: seconds left rounded up, from
  /// 1 to 30. Example: Until 130 and now 112.4 give 18.
  /// </summary>
  internal int Remaining(string player, double now, int units=1) {
   if(player==null || !windows.TryGetValue(player,out Window window) || window.Used+units<=6 || now>=window.Until) return 0;
   return (int)Math.Max(1,Math.Min(30d,Math.Ceiling(window.Until-now)));
  }
  /// <summary>
  /// Accepts 1 or 2 units only. Example: three 2-unit reservations fill the window, and even a
  /// 1-unit Star is refused until it expires.
  /// </summary>
  internal Reservation Reserve(string player,double now,int units=2) {
   if((units!=1 && units!=2) || string.IsNullOrEmpty(player) || double.IsNaN(now) || double.IsInfinity(now)) return null;
   if(!windows.TryGetValue(player,out Window window) || now>=window.Until) {
    window=new Window{Until=now+30d}; windows[player]=window;
   }
   if(window.Used+units>6) return null;
   window.Used+=units; return new Reservation{Player=player,Window=window,Units=units};
  }
  /// <summary>
  /// Later calls do nothing. A failed cast refunds only into the same window object it reserved, so
  /// a window reopened after expiry isn't credited. An emptied window is removed so the next
  /// reservation starts a full 30 seconds.
  /// </summary>
  internal void Finish(Reservation reservation,bool cast) {
   if(reservation==null || reservation.Finished) return;
   reservation.Finished=true;
   if(cast || !windows.TryGetValue(reservation.Player,out Window window) || !ReferenceEquals(window,reservation.Window)) return;
   window.Used=Math.Max(0,window.Used-reservation.Units);
   if(window.Used==0) windows.Remove(reservation.Player);
  }
  internal static string EmptySpeech(bool japanese,int seconds) =>
   japanese ? "魔力切れ。魔力回復まで" + seconds.ToString() + "秒" : "Out of mana. Available in " + seconds.ToString() + " seconds.";
 }
 /// <summary>
 /// Heals back health lost to the magnet ability, but only after the ability has been released once
 /// since the last `Reset`, because `nextHeal` starts at infinity.
 /// </summary>
 internal sealed class MagnetRecoveryRules {
  internal const double Delay=10d;
  private bool active;
  private double nextHeal=double.PositiveInfinity;
  internal long DamageUnits { get; private set; }
  internal void Reset() { DamageUnits=0L; active=false; nextHeal=double.PositiveInfinity; }
  internal void RecordLoss(int loss) { if(loss>0) DamageUnits+=loss; }
  internal int Tick(bool usingAbility,double now,int health,int maximum) {
   if(double.IsNaN(now)||double.IsInfinity(now)) return 0;
   if(health<=0||maximum<=0) { Reset(); return 0; }
   if(usingAbility) { active=true; nextHeal=double.PositiveInfinity; return 0; }
   // The first tick after release schedules healing 12 seconds out. Example: release at 100 heals
   // at 112, 114 and so on.
   if(active) { active=false; nextHeal=now+Delay+2d; }
   // Full health forgives all recorded damage.
   if(health>=maximum) { DamageUnits=0L; return 0; }
   if(DamageUnits<1L || now<nextHeal) return 0;
   // Up to 5 per tick, bounded by the recorded damage and the missing health.
   int healed=(int)Math.Min(5L,Math.Min(DamageUnits,(long)maximum-health));
   DamageUnits-=healed; nextHeal+=2d;
   // After a long gap, the next heal is rescheduled from now instead of catching up.
   if(nextHeal<=now) nextHeal=now+2d;
   return healed;
  }
 }
 /// <summary>
 /// Pairs health-loss reports with recently issued requests. Each request lives 3 seconds, and
 /// `Interference` drops them all and blocks new ones for 3 seconds.
 /// </summary>
 internal sealed class MagnetLossReceipts {
  internal const double Lifetime=3d;
  private struct Request { internal double Time; internal int Timestamp; }
  private readonly List<Request> pending=new List<Request>();
  private double blockedUntil;
  internal void Reset() { pending.Clear(); blockedUntil=0d; }
  internal void Interference(double now) { pending.Clear(); blockedUntil=now+3d; }
  internal void Issue(double now,int timestamp) {
   Prune(now);
   if(now<blockedUntil) return;
   pending.Add(new Request { Time=now, Timestamp=timestamp });
  }
  private void Prune(double now) => pending.RemoveAll(r=>now-r.Time>Lifetime);
  /// <summary>
  /// Counts a loss only when every flag is set, the player survives, the loss is 1 or 2 and no
  /// block is active. Otherwise it returns 0.
  /// </summary>
  internal int Confirm(int before,int after,bool effect,bool healingCost,bool ownerReport,int timestamp,double now) {
   Prune(now); int loss=before-after;
   if(!ownerReport || !effect || !healingCost || after<=0 || loss<=0 || loss>2 || now<blockedUntil) return 0;
   // The newest request at or before the timestamp is used, and it and all older ones are removed,
   // so each request confirms one loss.
   for(int i=pending.Count-1;i>=0;i--) if(timestamp-pending[i].Timestamp>=0) { pending.RemoveRange(0,i+1); return loss; }
   return 0;
  }
 }
 internal sealed class MagnetRules {
  internal const float AttractionRadius=4f,RepulsionRadius=4f,RepulsionShell=4.2f,RepulsionRearmRadius=4.4f,AttractionStunRefresh=.15f;
  internal static double ExtendStun(double previousUntil,double now,float duration) => Math.Max(previousUntil,now + duration);
  internal static bool ProtectValuable(int mode,bool valuable,bool worldObject,float distance,bool selectedTarget=false) => valuable && worldObject && ObjectInField(mode,distance,selectedTarget);
  internal static float ProtectedBreakForce(float force,int mode)
   => force>0f && !float.IsNaN(force) && !float.IsInfinity(force) && (mode==1 || mode==2) ? force*.5f : force;
  internal int Mode { get; private set; }
  /// <summary>
  /// Crazy wins over narrow eyes. True only when entering a nonzero mode different from the current
  /// one: 1 to 2 is true, and 2 to 0 is false.
  /// </summary>
  internal bool Observe(bool allowed,bool narrowEyes,bool crazy) {
   int requested=!allowed ? 0 : crazy ? 2 : narrowEyes ? 1 : 0;
   bool changed=requested!=0 && requested!=Mode; Mode=requested; return changed;
  }
  internal void Reset() { Mode=0; }
  internal static bool PlayerInField(int mode,float distance,bool selectedTarget) => ObjectInField(mode,distance,selectedTarget);
  /// <summary>
  /// In mode 1 a selected target counts at any finite distance. Otherwise the mode radius applies.
  /// </summary>
  internal static bool ObjectInField(int mode,float distance,bool selectedTarget) => !float.IsNaN(distance) && !float.IsInfinity(distance) && distance>=0f && ((mode==1 && selectedTarget) || Eligible(mode,false,distance));
  internal static float Radius(int mode) { switch(mode) { case 2: return RepulsionRadius; case 1: return AttractionRadius; default: return 0f; } }
  internal static bool Eligible(int mode,bool enemy,float distance) {
   if(!(mode==1 || mode==2)) return false;
   return !float.IsNaN(distance) && !float.IsInfinity(distance) && distance>=0f && distance<=Radius(mode);
  }
  /// <summary>
  /// Negative pulls inward. Example: mode 1 at 2 gives -11.5, and at 3 it reaches the -18 cap;
  /// within 0.85 it gives 0. Mode 2 pushes out to the 4.2 shell, so 4 gives 2 and 3 gives 12.
  /// </summary>
  internal static float RadialSpeed(int mode,float distance) {
   if(float.IsNaN(distance) || float.IsInfinity(distance) || distance<0f) return 0f;
   if(mode==1) return -Math.Min(18f,Math.Max(0f,distance-.85f)*10f);
   if(mode==2) return Math.Min(18f,Math.Max(0f,RepulsionShell-distance)*10f);
   return 0f;
  }
  internal static string Speech(int mode,bool japanese) { switch(mode) { case 1: return japanese?"引力":"Attraction"; case 2: return japanese?"斥力解放！":"Repulsion unleashed!"; default: return ""; } }
 }
 internal sealed class MagnetDamageRules {
  internal const int Damage=2;
  private bool active; private double next;
  internal void Reset() { active=false; next=0d; }
  /// <summary>
  /// The first call in a mode only arms, then it returns true once per second. Example: entering at
  /// 10 damages at 11 and 12. Leaving the mode resets it.
  /// </summary>
  internal bool ShouldDamage(int mode,double now) {
   if((mode!=1 && mode!=2) || double.IsNaN(now) || double.IsInfinity(now)) { Reset(); return false; }
   if(!active) { active=true; next=now+1d; return false; }
   if(now<next) return false;
   next+=1d; if(next<=now) next=now+1d; return true;
  }
 }
 internal sealed class MagnetAimRefreshRules {
  private bool active; private double next;
  internal void Reset() { active=false; next=0d; }
  /// <summary>
  /// Attraction only: true on the first call, then at most every 0.1 seconds.
  /// </summary>
  internal bool ShouldRefresh(int mode,double now) {
   if(mode!=1 || double.IsNaN(now) || double.IsInfinity(now)) { Reset(); return false; }
   if(active && now<next) return false;
   active=true; next=now+.1d; return true;
  }
 }
 internal sealed class MagnetContactRules<T> {
  private readonly HashSet<T> inside=new HashSet<T>();
  /// <summary>
  /// Hysteresis: a target reports once on coming within 4 and must go past 4.4, or report a
  /// non-finite distance, before it can report again.
  /// </summary>
  internal bool Observe(T target,float distance) {
   if(float.IsNaN(distance) || float.IsInfinity(distance) || distance>MagnetRules.RepulsionRearmRadius) { inside.Remove(target); return false; }
   return distance<=MagnetRules.RepulsionRadius && inside.Add(target);
  }
  internal void Clear() { inside.Clear(); }
 }
 internal sealed class MagnetWallCrushRules<T> {
  internal const int Damage=10;
  internal const float StunSeconds=2f;
  internal const double Interval=2d,ContactGrace=.15d;
  private sealed class Contact { internal double Last,Due; }
  private readonly Dictionary<T,Contact> contacts=new Dictionary<T,Contact>();
  private readonly List<T> expired=new List<T>();
  /// <summary>
  /// Every input must be finite, and all four thresholds must hold at once.
  /// </summary>
  internal static bool Pinned(float opposition,float normalUp,float radialSpeed,float separation) {
   return Finite(opposition) && Finite(normalUp) && Finite(radialSpeed) && Finite(separation) &&
    opposition>=.5f && Math.Abs(normalUp)<=.6f &&
    radialSpeed<=1f && separation<=.05f;
  }
  private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
  /// <summary>
  /// Contact counts as continuous while calls come within 0.15 seconds. A new or broken contact,
  /// including time going backwards, restarts the 2-second timer and returns false. The 1e-9 allows
  /// for accumulated rounding at the due time.
  /// </summary>
  internal bool Observe(T target,double now) {
   if(double.IsNaN(now) || double.IsInfinity(now)) return false;
   if(!contacts.TryGetValue(target,out Contact contact) || now<contact.Last || now-contact.Last>ContactGrace) {
    contacts[target]=new Contact { Last=now, Due=now+Interval };
    return false;
   }
   contact.Last=now;
   if(now+1e-9<contact.Due) return false;
   contact.Due=now+Interval; return true;
  }
  /// <summary>
  /// Drops contacts not observed within the grace period so they can't resume an old timer.
  /// </summary>
  internal void Expire(double now) {
   expired.Clear();
   foreach(KeyValuePair<T,Contact> contact in contacts) if(now<contact.Value.Last || now-contact.Value.Last>ContactGrace) expired.Add(contact.Key);
   foreach(T target in expired) contacts.Remove(target);
   expired.Clear();
  }
  internal void Clear() { contacts.Clear(); expired.Clear(); }
 }
 internal sealed class MagnetWeaponNoticeRules<T> where T:class {
  private readonly Dictionary<string,HashSet<string>> names=new Dictionary<string,HashSet<string>>();
  private readonly Dictionary<string,HashSet<T>> objects=new Dictionary<string,HashSet<T>>();
  private object room,stage;
  /// <summary>
  /// Room and stage are compared by reference. A new room forgets names and objects, while a new
  /// stage forgets only objects, so names persist across stages in a room.
  /// </summary>
  internal void Scope(object nextRoom,object nextStage) {
   if(room!=nextRoom) { names.Clear(); objects.Clear(); room=nextRoom; }
   if(stage!=nextStage) { objects.Clear(); stage=nextStage; }
  }
  /// <summary>
  /// A match by name or by object records both, so the other identifier is recognized next time.
  /// </summary>
  internal bool Seen(string player,string name,T item) {
   if(string.IsNullOrEmpty(player)) return false;
   bool result=(!string.IsNullOrEmpty(name) && names.TryGetValue(player,out HashSet<string> seenNames) && seenNames.Contains(name))
    || (item!=null && objects.TryGetValue(player,out HashSet<T> seenObjects) && seenObjects.Contains(item));
   if(result) Record(player,name,item); return result;
  }
  internal void Record(string player,string name,T item) {
   if(string.IsNullOrEmpty(player)) return;
   if(!string.IsNullOrEmpty(name)) {
    if(!names.TryGetValue(player,out HashSet<string> seenNames)) names[player]=seenNames=new HashSet<string>(StringComparer.Ordinal);
    seenNames.Add(name);
   }
   if(item!=null) {
    if(!objects.TryGetValue(player,out HashSet<T> seenObjects)) objects[player]=seenObjects=new HashSet<T>();
    seenObjects.Add(item);
   }
  }
 }
 internal static class MagnetWeaponRules {
  /// <summary>
  /// Strips "(Clone)", keeps letters and digits, and lowercases, so "Baseball Bat(Clone)" becomes
  /// "baseballbat".
  /// </summary>
  private static string Key(string name)=>new string((name??"").Replace("(Clone)","").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
  /// <summary>
  /// Order matters: guns and launchers are forbidden first; explosives, staffs, the whip, the
  /// inflatable hammer and the named exceptions are allowed; then only generic melee is forbidden,
  /// and anything unmatched is allowed. The whip check must precede the ordinal "ItemMelee" prefix
  /// test, which it would otherwise match.
  /// </summary>
  internal static bool Forbidden(string kind,string[] names,string[] components) {
   bool Has(string prefix)=>(components??Array.Empty<string>()).Any(e=>e!=null&&e.StartsWith(prefix,StringComparison.Ordinal));
   kind=(kind??"").ToLowerInvariant(); components=components??Array.Empty<string>();
   if(kind=="gun"||kind=="launcher"||Has("ItemGun")||Has("ItemCartLaser")||Has("ItemCartCannon")) return true;
   if(kind=="grenade"||kind=="mine"||kind=="trap"||kind=="throwable"||Has("ItemGrenade")||Has("ItemMine")||Has("ItemTrap")||Has("ItemRubberDuck")) return false;
   if(kind=="staff"||Has("ItemStaffTorque")||Has("ItemStaffVoid")||Has("ItemStaffZeroGravity")) return false;
   if(Has("ItemMeleeWhip")||Has("ItemMeleeInflatableHammer")) return false;
   foreach(string name in names??Array.Empty<string>()) {
    string key=Key(name);
    if(key=="baseballbat"||key=="itemmeleebaseballbat"||key=="inflatablehammer"||key=="itemmeleeinflatablehammer"||key=="humanadventurecable"||key=="itemmeleewhip") return false;
   }
   return kind=="melee"||kind=="weapon"||Has("ItemMelee")||Has("ItemStunBaton");
  }
  internal static string DeniedText(bool japanese)=>japanese?"この武器は相性が悪い":"This weapon doesn't suit me.";
 }
 internal sealed class MedicGrabRules {
  internal const double HoldSeconds=2.5d;
  private object room,stage,owner; private object held; private double started,last; private bool completed;
  private readonly List<object> announcedHeads=new List<object>();
  private double noticeAt; private double lastNotice=double.NaN;
  /// <summary>
  /// Any change of room, stage or owner, compared by reference, clears all grab and hint state.
  /// </summary>
  internal void Scope(object r,object s,object o) { if(room==r&&stage==s&&owner==o) return; room=r;stage=s;owner=o;Reset(); }
  internal void Reset() { ResetHold(); announcedHeads.Clear(); noticeAt=0d; lastNotice=double.NaN; }
  internal void ResetHold() { held=null; started=last=0d; completed=false; }
  /// <summary>
  /// True once when the same head has been passed to successive eligible calls for 2.5 seconds.
  /// Gaps between calls aren't checked. A new head or backward time restarts the timer, and
  /// `completed` blocks repeats until `ResetHold`.
  /// </summary>
  internal bool Hold(object head,bool eligible,double now) {
   if(!eligible||head==null||!Finite(now)) { ResetHold(); return false; }
   if(held!=head||now<last) { held=head; started=last=now; completed=false; return false; }
   last=now; if(completed||now-started<HoldSeconds) return false; completed=true; return true;
  }
  /// <summary>
  /// Spaces notices 2 seconds apart. It also opens if the clock went backwards, because
  /// `lastNotice` starts as NaN and every comparison with it is false.
  /// </summary>
  internal bool NoticeReady(double now) => Finite(now)&&(now<lastNotice||now>=noticeAt);
  internal void MarkNotice(double now) { lastNotice=now; noticeAt=now+2d; }
  internal void ForgetHint(object head) => announcedHeads.RemoveAll(h=>h==head);
  /// <summary>
  /// Each head is announced once until `ForgetHint`. True if any new head was added.
  /// </summary>
  internal bool Hint(bool available,object[] nearby,double now,bool canAnnounce=true) {
   if(!available || !Finite(now) || !canAnnounce || nearby==null) return false;
   bool result=false;
   foreach(object head in nearby) if(head!=null && !announcedHeads.Exists(h=>h==head)) { announcedHeads.Add(head); result=true; }
   return result;
  }
  private static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
 }
 internal sealed class MedicPitRules {
  private readonly Dictionary<object,double> fallen=new Dictionary<object,double>();
  private object room,stage;
  private static bool Finite(double value) { return !double.IsNaN(value)&&!double.IsInfinity(value); }
  internal void Scope(object currentRoom,object currentStage) {
   if(room==currentRoom&&stage==currentStage) return;
   room=currentRoom; stage=currentStage; fallen.Clear();
  }
  internal void Record(object target,double now) {
   if(room==null||stage==null||target==null||!Finite(now)) return;
   fallen[target]=now;
  }
  /// <summary>
  /// True for a target never recorded or recorded at least 5 seconds ago. False while room or stage
  /// is unset.
  /// </summary>
  internal bool Clear(object target,double now) {
   return room!=null&&stage!=null&&target!=null&&Finite(now)&&(!fallen.TryGetValue(target,out double earlier)||now>=earlier+5d);
  }
 }
 internal static class MedicRevivalText {
  /// <summary>
  /// Matches "ja" or any "ja-" tag, ignoring case.
  /// </summary>
  internal static bool Japanese(string locale) => string.Equals(locale,"ja",StringComparison.OrdinalIgnoreCase)||(locale!=null&&locale.StartsWith("ja-",StringComparison.OrdinalIgnoreCase));
  internal static string Nearby(string locale) => Japanese(locale) ? "つかむことで蘇生可能" : "I can revive them by grabbing their death head.";
  internal static string Ready(string locale) => Japanese(locale) ? "蘇生可能" : "Revival ready.";
  internal static string VoiceLocale(string locale) => Japanese(locale) ? "ja-JP" : "en-US";
 }
 internal sealed class MeleeSpecialistWeaponSource : MonoBehaviour { internal PlayerAvatar Player; internal BrawlerAttack Attack; }
 internal sealed class BrawlerAttackWindow : MonoBehaviour { internal BrawlerAttack Attack=new BrawlerAttack(); }
 internal static class MeleeSpecialistRules {
  internal const int TumbleDamage=30;
  /// <summary>
  /// Adds 10 per combo step, with the step clamped to 1 through 3. Example: 25 at step 2 gives 45,
  /// and step 7 adds 30. Zero and negative damage pass unchanged.
  /// </summary>
  internal static int MeleeDamage(int damage,int step=1) => damage<=0 ? damage : (int)Math.Min(int.MaxValue,damage+10L*Math.Max(1,Math.Min(3,step)));
 }
}
