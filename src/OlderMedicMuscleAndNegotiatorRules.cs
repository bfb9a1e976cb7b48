/*
 * Implements the rules and engine helpers for several player roles: a medic's healing budget and
 * timed revive, a muscle role's fatigue cycle and item exemptions, a melee damage scale, and a
 * negotiator's discount and hold checks. Rule classes keep only counters, timestamps and object
 * references, and callers pass in the current time and game objects. NativeContext and
 * NativeRepair resolve private game fields and methods by reflection once, in their constructors,
 * and throw if a name or field type does not match, so a mismatch fails at construction instead of
 * at first use. NativeRoleRpc sends Photon RPCs in multiplayer and, in single player, calls a
 * fixed set of handler methods directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;
/// <summary>
/// Tracks one medic's healing budget and single revive. SetSession and SetMap reset the counters
/// and bump epoch, so a TryRevive still running across such a reset leaves the fresh state alone
/// when it finishes.
/// </summary>
internal sealed class GrantRules
{
    /// <summary>
    /// HealPerTick caps each ReserveHealing grant, and TickSeconds spaces the true results of
    /// HealingTick.
    /// </summary>
    internal const int HealPerTick = 5; internal const double TickSeconds = 2.0;
    internal const double ReviveCooldownSeconds = 600.0;
    /// <summary>
    /// reviving blocks a second TryRevive while an action runs; channelOwner, nextTick and lastTime
    /// describe the current heal channel; epoch counts session and map changes.
    /// </summary>
    bool reviving; object? session, map, channelOwner; double nextTick, lastTime; long epoch;
    internal int HealingLimit { get; private set; } = 100;
    internal int ReviveLimit => 1;
    internal double ReviveReadyAt { get; private set; }
    internal bool ReviveNoticePending { get; private set; }
    internal string? Selected { get; private set; } internal int HealingUsed { get; private set; }
    internal int HealingRemaining => Math.Max(0, HealingLimit - HealingUsed);
    internal int RevivesUsed { get; private set; }
    internal int RevivesRemaining => Math.Max(0, ReviveLimit - RevivesUsed);
    /// <summary>
    /// Clamps the limit to 0..100000, e.g. 250000 becomes 100000 and -5 becomes 0. HealingUsed is
    /// not reduced, so 80 used under a new limit of 50 leaves 0 remaining and drops the channel.
    /// </summary>
    internal void Configure(int healingLimit) { HealingLimit = Math.Max(0, Math.Min(100000, healingLimit)); if (HealingRemaining == 0) ResetChannel(); }
    /// <summary>
    /// Maps a digit to an expression index: 0 gives 6, 5..9 give 1..5 (7 gives 3), and every other
    /// digit gives -1.
    /// </summary>
    internal static int ExpressionForDigit(int digit) => digit switch { 0 => 6, >= 5 and <= 9 => digit - 4, _ => -1 };
    /// <summary>
    /// The same reference returns early, so calling this every frame keeps progress. A new session
    /// clears the map, so Allowed fails until SetMap succeeds.
    /// </summary>
    internal void SetSession(object? value) { if (value == session) return; session = value; map = null; Selected = null; HealingUsed = 0; ResetRevival(); ResetChannel(); epoch++; }
    /// <summary>
    /// Returns true only for a real change while a session exists; a null map is ignored and the
    /// previous map stays. The healing budget and revive reset per map.
    /// </summary>
    internal bool SetMap(object? value){if(session==null||value==null||value==map)return false;map=value;HealingUsed=0;ResetRevival();ResetChannel();epoch++;return true;}
    /// <summary>
    /// An empty id counts as no selection. Every call, even with the same id, restarts the heal
    /// channel.
    /// </summary>
    internal void Select(string? id) { Selected = string.IsNullOrEmpty(id) ? null : id; ResetChannel(); }
    bool Allowed(string? id) => session != null && map != null && Selected != null && id == Selected;
    internal void ResetChannel() { channelOwner = null; nextTick = lastTime = 0; }
    /// <summary>
    /// The first call for a new avatar, or a call after time went backwards, only starts the
    /// channel. True comes when now reaches nextTick: starting at 10.0 gives false at 11.9, true at
    /// 12.0, and the next true at 14.0. Any failed check resets, so the next eligible call waits
    /// the full two seconds again.
    /// </summary>
    internal bool HealingTick(string? id, object? avatar, bool eligible, double now)
    {
        if (!Allowed(id) || avatar == null || !eligible || HealingRemaining == 0 || double.IsNaN(now) || double.IsInfinity(now)) { ResetChannel(); return false; }
        if (channelOwner != avatar || now < lastTime) { channelOwner = avatar; lastTime = now; nextTick = now + TickSeconds; return false; }
        lastTime = now; if (now < nextTick) return false; nextTick = now + TickSeconds; return true;
    }
    void ResetRevival() { RevivesUsed = 0; ReviveReadyAt = 0; ReviveNoticePending = false; reviving = false; }
    /// <summary>
    /// Restores the revive once the cooldown has passed and marks a notice as pending; a revive
    /// made at 100 becomes usable again at 700. Nothing changes while an action runs or before any
    /// revive was used.
    /// </summary>
    internal void TickRevival(double now)
    {
        if (session == null || map == null || reviving || RevivesUsed == 0 || double.IsNaN(now) || double.IsInfinity(now) || now < ReviveReadyAt) return;
        RevivesUsed = 0; ReviveReadyAt = 0; ReviveNoticePending = true;
    }
    /// <summary>
    /// Hands out the pending notice once, and only to the selected player, so it is shown a single
    /// time.
    /// </summary>
    internal bool ReserveRevivalNotice(string? id) { if (!Allowed(id) || !ReviveNoticePending) return false; ReviveNoticePending = false; return true; }
    /// <summary>
    /// Charges the revive before calling action, so a nested call sees reviving set and no revive
    /// left. If action returns false or throws, the finally block refunds the use, clears the
    /// cooldown and restores the earlier notice flag; the exception still propagates.
    /// </summary>
    internal bool TryRevive(string? id, double now, Func<bool> action)
    {
        if (!Allowed(id) || reviving || RevivesRemaining <= 0 || action == null || double.IsNaN(now) || double.IsInfinity(now) || now < 0) return false;
        // The stamp detects a reset during action; the pending flag is saved so a failed attempt
        // does not lose an unshown notice.
        long stamp = epoch; bool pending = ReviveNoticePending;
        RevivesUsed++; ReviveReadyAt = now + ReviveCooldownSeconds; ReviveNoticePending = false; reviving = true;
        bool ok = false;
        try { ok = action(); return ok; }
        finally { if (epoch == stamp){ reviving = false; if (!ok) { RevivesUsed--; ReviveReadyAt = 0; ReviveNoticePending = pending; } } }
    }
    /// <summary>
    /// Grants the smallest of 5, the remaining budget and the missing health, and charges it at
    /// once. Current 97 of 100 with 40 left gives 3; current 50 of 100 with 2 left gives 2; current
    /// 0 gives 0.
    /// </summary>
    internal int ReserveHealing(string? id, int current, int maximum) { if (!Allowed(id) || current <= 0 || maximum <= current) return 0; int amount = Math.Min(HealPerTick, Math.Min(HealingRemaining, maximum - current)); HealingUsed += amount; return amount; }
    /// <summary>
    /// Refills only a budget that is fully spent: the limit is positive, some was used and nothing
    /// remains.
    /// </summary>
    internal bool RefillHealing() { if (session == null || map == null || HealingLimit <= 0 || HealingUsed <= 0 || HealingRemaining > 0) return false; HealingUsed = 0; ResetChannel(); return true; }
    /// <summary>
    /// Keeps the configured health between 1 and the maximum: 0 with a maximum of 100 gives 1, 150
    /// gives 100, and a maximum of 0 gives 1.
    /// </summary>
    internal static int RevivalHealth(int configured, int maximum) => Math.Min(Math.Max(1, configured), Math.Max(1, maximum));
    /// <summary>
    /// Compares squared values so no square root is needed; NaN, infinite or negative distances
    /// fail.
    /// </summary>
    internal static bool WithinRadius(float distanceSquared, float radius) => !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) && distanceSquared >= 0f && distanceSquared <= radius * radius;
}
/// <summary>
/// Remembers when each target last fell within the current room and stage. Clear is true when the
/// target was never recorded or at least five seconds have passed.
/// </summary>
internal sealed class MedicPitRules
{
    readonly Dictionary<object, double> fallen = new();
    object? room, stage;
    internal void Scope(object? currentRoom, object? currentStage)
    {
        // Both fields are object, so == compares references; any change to either clears every
        // record.
        if (room == currentRoom && stage == currentStage) return;
        room = currentRoom; stage = currentStage; fallen.Clear();
    }
    internal void Record(object? target, double now)
    {
        if (room == null || stage == null || target == null || !Finite(now)) return;
        fallen[target] = now;
    }
    /// <summary>
    /// A fall recorded at 20.0 gives false at 24.9 and true at 25.0.
    /// </summary>
    internal bool Clear(object? target, double now) => room != null && stage != null && target != null && Finite(now) && (!fallen.TryGetValue(target, out var stamp) || now >= stamp + 5.0);
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
internal static class MedicRevivalText
{
    /// <summary>
    /// Matches "ja" or any "ja-" tag, ignoring case: "JA-jp" matches, "jap" does not.
    /// </summary>
    internal static bool Japanese(string? locale) => string.Equals(locale, "ja", StringComparison.OrdinalIgnoreCase) || (locale != null && locale.StartsWith("ja-", StringComparison.OrdinalIgnoreCase));
    internal static string Ready(string? locale) => Japanese(locale) ? "蘇生使用可能" : "Revival available";
    internal static string VoiceLocale(string? locale) => Japanese(locale) ? "ja-JP" : "en-US";
}
internal sealed class MeleeSpecialistWeaponSource : MonoBehaviour{internal PlayerAvatar? Player;internal BrawlerAttack? Attack;}
/// <summary>
/// Each component creates its own BrawlerAttack, so attack state is not shared between objects.
/// </summary>
internal sealed class BrawlerAttackWindow : MonoBehaviour{internal BrawlerAttack Attack=new();}
internal static class MeleeSpecialistRules
{
    internal const int TumbleDamage=30;
    /// <summary>
    /// Scales positive damage by (10 + step) / 10, with step clamped to 1..3, and rounds half up
    /// through +5 and integer division: 25 at step 1 gives 280 / 10 = 28, and at step 3 gives 33.
    /// The long product avoids overflow, and the result is capped at int.MaxValue. Zero or negative
    /// damage is returned unchanged.
    /// </summary>
    internal static int MeleeDamage(int damage,int step=1)=>damage>0?(int)Math.Min(int.MaxValue,((long)damage*(10+Math.Max(1,Math.Min(3,step)))+5)/10):damage;
}
/// <summary>
/// Latches Stun once the hold is big or has lasted half a second. TakePet succeeds once, and only
/// before the stun.
/// </summary>
internal sealed class MuscleElsaHold
{
    internal readonly double Started;
    bool petted;
    internal bool Stun{get;private set;}
    internal MuscleElsaHold(double now)=>Started=now;
    internal void Step(double now,bool big)=>Stun|=big||now-Started>=.5;
    internal bool TakePet()
    {
        if(Stun||petted)return false;petted=true;return true;
    }
}
/// <summary>
/// Runs a cycle on held time. Phase 0 accumulates up to 30 held seconds, and entering phase 1 sets
/// event bit 1. Phase 1 removes 2 bonus per second until it reaches 0, which takes ten seconds.
/// Phase 2 waits 30 seconds. Phase 3 adds 2 per second back to 20, then returns to phase 0 and sets
/// bit 2. Holding is ignored outside phase 0.
/// </summary>
internal sealed class MuscleRules
{
    double elapsed,releasedSeconds;
    internal int Bonus{get;private set;}=20;
    internal int Phase{get;private set;}
    internal double HeldSeconds{get;private set;}
    internal void Reset(){Bonus=20;Phase=0;HeldSeconds=elapsed=releasedSeconds=0;}
    internal int Step(double dt,bool holding)=>Step(dt,holding,holding);
    internal int Step(double dt,bool holding,bool eligible)
    {
        // A zero, negative or non-finite dt returns 0 and changes nothing.
        if(double.IsNaN(dt)||double.IsInfinity(dt)||dt<=0)return 0;int events=0;
        // dt is consumed in pieces, so one large step can cross several phase boundaries. Fifty
        // seconds after fatigue starts, both bits can come back from one call.
        while(dt>1e-9)
        {
            if(Phase==0)
            {
                // The first five released seconds leave HeldSeconds alone; after that it decays
                // one to one. Held 20, then released for 7 seconds in one step, gives release 5,
                // leftover 2 and HeldSeconds 18.
                if(!holding){double release=Math.Min(dt,Math.Max(0,5-releasedSeconds));releasedSeconds=Math.Min(5,releasedSeconds+release);dt-=release;HeldSeconds=Math.Max(0,HeldSeconds-dt);break;}
                releasedSeconds=0;
                // A hold that is not eligible pauses progress: the release window resets, but
                // HeldSeconds is kept.
                if(!eligible)break;
                double held=Math.Min(dt,30-HeldSeconds);HeldSeconds+=held;dt-=held;
                // Fatigue needs time left over after reaching 30. Held 29 with dt 1.5 reaches 30
                // with 0.5 left, enters phase 1 and spends the 0.5 there; landing exactly on 30
                // waits for the next step.
                if(HeldSeconds>=30-1e-9&&dt>1e-9){Phase=1;elapsed=0;events|=1;}
                else break;
            }
            else
            {
                // elapsed carries partial seconds between calls; the limit is 30 seconds in phase
                // 2 and 1 second in phases 1 and 3.
                double limit=Phase==2?30:1,step=Math.Min(dt,limit-elapsed);elapsed+=step;dt-=step;
                if(elapsed<limit-1e-9)break;
                elapsed=0;
                if(Phase==1){Bonus-=2;if(Bonus==0)Phase=2;}
                else if(Phase==2)Phase=3;
                else
                {
                    Bonus+=2;if(Bonus==20){Phase=0;HeldSeconds=releasedSeconds=0;events|=2;}
                }
            }
        }
        return events;
    }
}
internal static class MuscleSpeech
{
    internal static bool Japanese(string? locale)=>locale!=null&&(locale.Equals("ja",StringComparison.OrdinalIgnoreCase)||locale.StartsWith("ja-",StringComparison.OrdinalIgnoreCase));
    internal static string Text(int kind,int choice,string? locale)
    {
        // Abs after the remainder keeps negative choices in range: -4 % 3 is -1, which gives 1.
        // Kinds 0 and 1 pick one of three lines; kind 2 and every other value return a fixed line.
        bool ja=Japanese(locale);choice=Math.Abs(choice%3);
        if(kind==0)return ja?new[]{"筋疲労が…","カタボってきた","疲れた"}[choice]:new[]{"My muscles are getting fatigued...","I'm going catabolic...","I'm tired."}[choice];
        if(kind==1)return ja?new[]{"みなぎってきた！","パワーーー！！！","筋トレを再開する"}[choice]:new[]{"I'm feeling pumped!","POWERRRR!!!","Back to training."}[choice];
        if(kind==2)return ja?"こんな武器は不要だ":"I don't need weapons like this.";
        return ja?"優れた筋肉は怯まない！":"Mighty muscles never flinch!";
    }
}
internal sealed class MuscleOverchargeSpeechCadence
{
    int cycle;
    internal void Reset()=>cycle=0;
    /// <summary>
    /// Returns true on the first call and then on every third: true, false, false, true.
    /// </summary>
    internal bool Next(){bool speak=cycle==0;cycle=(cycle+1)%3;return speak;}
}
/// <summary>
/// Accepts each bit once, within two seconds after Begin's receive time, and only for sent times
/// within 0.2 seconds of Begin's. After Begin(10, 9.8), Take(1, 11, 9.9) is true once, and any take
/// at 12.5 is false.
/// </summary>
internal sealed class MuscleOverchargeWindow
{
    double received,sent;int consumed;bool active;
    internal void Begin(double now,double sentTime){received=now;sent=sentTime;consumed=0;active=true;}
    internal void Reset()=>active=false;
    internal bool Take(int bit,double now,double sentTime)
    {
        if(!active||now<received||now-received>2||Math.Abs(sentTime-sent)>.2||(consumed&bit)!=0)return false;
        consumed|=bit;return true;
    }
}
internal static class MuscleWeaponRules
{
    /// <summary>
    /// Matches the cart laser exactly and the other weapon families by ordinal, case-sensitive
    /// prefix; null matches nothing.
    /// </summary>
    internal static bool ForbiddenComponent(string? type)=>type!=null&&(type=="ItemCartLaser"||type.StartsWith("ItemGun",StringComparison.Ordinal)||type.StartsWith("ItemStaff",StringComparison.Ordinal)||type.StartsWith("ItemGrenade",StringComparison.Ordinal)||type.StartsWith("ItemMine",StringComparison.Ordinal)||type.StartsWith("ItemTrap",StringComparison.Ordinal));
}
internal static class MuscleHoldRules
{
    /// <summary>
    /// True only when the required force clearly exceeds 2.8 times the maximum: with a maximum of
    /// 10 the bar is just above 28, so 28 fails and 28.1 passes. Non-finite or non-positive inputs
    /// fail.
    /// </summary>
    internal static bool CountsEnemyRequiredStrength(float requiredForce,float forceMax)=>!float.IsNaN(requiredForce)&&!float.IsInfinity(requiredForce)&&requiredForce>0&&!float.IsNaN(forceMax)&&!float.IsInfinity(forceMax)&&forceMax>0&&requiredForce>forceMax*2.8+Math.Max(1e-6,Math.Abs(forceMax*2.8)*1e-6);
    internal static bool CountsValuableVolume(int volume)=>volume is 3 or 4 or 5 or 6;
    /// <summary>
    /// ToLowerInvariant makes the match case-insensitive; null gives false.
    /// </summary>
    internal static bool ExemptItemType(string? type)=>type?.ToLowerInvariant() is "cart" or "mine" or "trap" or "pocket_cart" or "melee" or "staff" or "gun" or "grenade" or "launcher";
    internal static bool ExemptComponent(string? type)=>type!=null&&(type=="PhysGrabCart"||type.StartsWith("ItemCart",StringComparison.Ordinal)||type.StartsWith("ItemMelee",StringComparison.Ordinal)||MuscleWeaponRules.ForbiddenComponent(type));
}
/// <summary>
/// Reads private player and death-head fields through cached FieldInfo objects. Type.GetType with
/// throwOnError throws if the Photon assembly cannot be found.
/// </summary>
internal sealed class NativeContext
{
    readonly PropertyInfo room, inRoom;
    readonly FieldInfo steamId, playerName, disabled, dead, spawned, expressions, deathHead, headSetup, headTriggered, health, maxHealth;
    readonly SessionRules sessions = new();
    internal NativeContext()
    {
        var type = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking", true)!;
        room = type.GetProperty("CurrentRoom", BindingFlags.Static | BindingFlags.Public)!;
        inRoom = type.GetProperty("InRoom", BindingFlags.Static | BindingFlags.Public)!;
        if (room == null || inRoom == null) throw new MissingMemberException("Photon room API changed.");
        steamId = NeedField(typeof(PlayerAvatar), "steamID", typeof(string));
        playerName = NeedField(typeof(PlayerAvatar), "playerName", typeof(string));
        disabled = NeedField(typeof(PlayerAvatar), "isDisabled", typeof(bool));
        dead = NeedField(typeof(PlayerAvatar), "deadSet", typeof(bool));
        spawned = NeedField(typeof(PlayerAvatar), "spawned", typeof(bool));
        expressions = NeedField(typeof(PlayerAvatar), "playerExpressions", typeof(Dictionary<int, float>));
        deathHead = NeedField(typeof(PlayerAvatar), "playerDeathHead", typeof(PlayerDeathHead));
        headSetup = NeedField(typeof(PlayerDeathHead), "setup", typeof(bool));
        headTriggered = NeedField(typeof(PlayerDeathHead), "triggered", typeof(bool));
        health = NeedField(typeof(PlayerHealth), "health", typeof(int));
        maxHealth = NeedField(typeof(PlayerHealth), "maxHealth", typeof(int));
    }
    /// <summary>
    /// Needs an exact field type match; a subtype or a different numeric type throws.
    /// </summary>
    static FieldInfo NeedField(Type type, string name, Type expected)
    {
        var field = type.GetField(name, BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
        if (field == null || field.FieldType != expected) throw new MissingFieldException(type.Name, name);
        return field;
    }
    /// <summary>
    /// Unity's bool conversion makes a destroyed avatar count as absent.
    /// </summary>
    internal bool IsDead(PlayerAvatar avatar) => avatar && (bool)dead.GetValue(avatar);
    internal PlayerDeathHead? Head(PlayerAvatar avatar) => avatar ? (PlayerDeathHead)deathHead.GetValue(avatar) : null;
    internal int Health(PlayerAvatar avatar) => avatar && avatar.playerHealth ? (int)health.GetValue(avatar.playerHealth) : 0;
    internal int MaxHealth(PlayerAvatar avatar) => avatar && avatar.playerHealth ? (int)maxHealth.GetValue(avatar.playerHealth) : 0;
    internal void SetHealthFields(PlayerAvatar avatar, int hp, int maximum) { health.SetValue(avatar.playerHealth, hp); maxHealth.SetValue(avatar.playerHealth, maximum); }
    /// <summary>
    /// The target must be another player who is dead, disabled and spawned, with zero health, a
    /// positive maximum, and an active, set up, triggered death head that points back to them and
    /// carries a PhysGrabObject. The medic must pass CanUse.
    /// </summary>
    internal bool CanRevive(PlayerAvatar medic, PlayerDeathHead head)
    {
        if (!medic || !head || !CanUse(medic) || !head.gameObject.activeInHierarchy) return false;
        var target = head.playerAvatar;
        return target && target != medic && target.playerHealth && IsDead(target) && (bool)disabled.GetValue(target)
            && (bool)spawned.GetValue(target) && Head(target) == head && (bool)headSetup.GetValue(head)
            && (bool)headTriggered.GetValue(head) && Health(target) == 0 && MaxHealth(target) > 0 && head.GetComponent<PhysGrabObject>() != null;
    }
    /// <summary>
    /// Makes the same checks on the target as CanRevive, but with no medic.
    /// </summary>
    internal bool CanAutoRevive(PlayerAvatar target)
    {
        var head = Head(target);
        return target && target.playerHealth && IsDead(target) && (bool)disabled.GetValue(target) && (bool)spawned.GetValue(target)
            && head && head.gameObject.activeInHierarchy && head.playerAvatar == target && (bool)headSetup.GetValue(head)
            && (bool)headTriggered.GetValue(head) && Health(target) == 0 && MaxHealth(target) > 0 && head.GetComponent<PhysGrabObject>() != null;
    }
    /// <summary>
    /// The Photon room is passed only while InRoom is true; otherwise null is passed.
    /// </summary>
    internal object? Room => sessions.Resolve((bool)GameManager.instance, GameManager.instance && SemiFunc.IsMultiplayer(), (bool)inRoom.GetValue(null)! ? room.GetValue(null) : null, RunManager.instance, RunManager.instance && SemiFunc.MenuLevel());
    /// <summary>
    /// In single player every live avatar counts as local.
    /// </summary>
    internal static bool IsLocal(PlayerAvatar player) => player && (!SemiFunc.IsMultiplayer() || player.photonView.IsMine);
    internal string? Id(PlayerAvatar avatar) => avatar ? (string?)steamId.GetValue(avatar) : null;
    /// <summary>
    /// A null name becomes "Player", line breaks become spaces, and the result is cut to 64
    /// characters.
    /// </summary>
    internal string Name(PlayerAvatar avatar) { var s = ((string?)playerName.GetValue(avatar) ?? "Player").Replace('\n',' ').Replace('\r',' '); return s.Length <= 64 ? s : s[..64]; }
    internal bool CanUse(PlayerAvatar avatar) => avatar && avatar.gameObject.activeInHierarchy && (bool)spawned.GetValue(avatar) && !(bool)disabled.GetValue(avatar) && !(bool)dead.GetValue(avatar) && Health(avatar) > 0;
    /// <summary>
    /// True only when the stored value is 100 within 0.001; a missing dictionary or key gives
    /// false.
    /// </summary>
    internal bool ExpressionActive(PlayerAvatar avatar, int index = 3) => ((Dictionary<int, float>?)expressions.GetValue(avatar))?.TryGetValue(index, out float value) == true && Math.Abs(value - 100f) < .001f;
}
/// <summary>
/// Finds the valuable a player is holding and repairs it through the game's HealLogic, then sends
/// HealRPC to the other clients.
/// </summary>
internal sealed class NativeRepair
{
    readonly FieldInfo held, original, current, valueSet, detectorValue, detectorView;
    readonly MethodInfo healLogic, rpc;
    readonly PropertyInfo viewId;
    readonly object others;
    internal NativeRepair()
    {
        var viewType=Type.GetType("Photon.Pun.PhotonView, PhotonUnityNetworking",true)!;
        var target=Type.GetType("Photon.Pun.RpcTarget, PhotonUnityNetworking",true)!;
        held=Field(typeof(PhysGrabber),"grabbedPhysGrabObject",typeof(PhysGrabObject));
        original=Field(typeof(ValuableObject),"dollarValueOriginal",typeof(float));
        current=Field(typeof(ValuableObject),"dollarValueCurrent",typeof(float));
        valueSet=Field(typeof(ValuableObject),"dollarValueSet",typeof(bool));
        detectorValue=Field(typeof(PhysGrabObjectImpactDetector),"valuableObject",typeof(ValuableObject));
        detectorView=Field(typeof(PhysGrabObjectImpactDetector),"photonView",viewType);
        healLogic=typeof(PhysGrabObjectImpactDetector).GetMethod("HealLogic",BindingFlags.NonPublic|BindingFlags.Instance,null,new[]{typeof(float),typeof(Vector3)},null)!;
        rpc=viewType.GetMethod("RPC",new[]{typeof(string),target,typeof(object[])})!;
        viewId=viewType.GetProperty("ViewID")!;
        // RpcTarget is loaded by name, so Others is parsed at runtime.
        others=Enum.Parse(target,"Others");
        if(healLogic==null||rpc==null||viewId==null)throw new MissingMethodException("Valuable repair/Photon API changed.");
    }
    static FieldInfo Field(Type owner,string name,Type type)
    {
        var field=owner.GetField(name,BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Public);
        if(field==null||field.FieldType!=type)throw new MissingFieldException(owner.Name,name);
        return field;
    }
    internal float Original(ValuableObject value)=>(float)original.GetValue(value);
    internal float Current(ValuableObject value)=>(float)current.GetValue(value);
    /// <summary>
    /// Returns the object only if the grabber holding it is actually listed among its grabbers and
    /// the object is active.
    /// </summary>
    internal PhysGrabObject? DirectHeld(PlayerAvatar? player)
    {
        var grabber=player?player.physGrabber:null;
        if(!grabber||!grabber.grabbed)return null;
        var phys=(PhysGrabObject?)held.GetValue(grabber);
        return phys&&phys.gameObject.activeInHierarchy&&phys.playerGrabbing!=null&&phys.playerGrabbing.Contains(grabber)?phys:null;
    }
    internal ValuableObject? Valuable(PhysGrabObject? phys,out PhysGrabObjectImpactDetector? detector)
    {
        detector=phys?phys.GetComponent<PhysGrabObjectImpactDetector>():null;
        var value=detector?(ValuableObject?)detectorValue.GetValue(detector):null;
        // A valuable whose value has not been set yet counts as missing.
        return value&&value.gameObject.activeInHierarchy&&(bool)valueSet.GetValue(value)?value:null;
    }
    internal bool NetworkReady(PhysGrabObjectImpactDetector? detector)
    {
        // In single player a detector is enough; otherwise its PhotonView must exist with a
        // nonzero ViewID.
        if(GameManager.instance&&!SemiFunc.IsMultiplayer())return detector!=null;
        var view=detectorView.GetValue(detector!)as UnityEngine.Object;
        return view!=null&&(int)viewId.GetValue(view)!=0;
    }
    internal void Apply(PhysGrabObjectImpactDetector? detector,float amount,Vector3 point)
    {
        if(!SemiFunc.IsMasterClientOrSingleplayer()||!NetworkReady(detector))throw new InvalidOperationException("Repair requires host/solo authority and a ready object.");
        healLogic.Invoke(detector,new object[]{amount,point});
        // The host heals locally first and targets Others, so its own copy is healed once.
        if(SemiFunc.IsMultiplayer())rpc.Invoke(detectorView.GetValue(detector!),new object[]{"HealRPC",others,new object[]{amount,point}});
    }
}
/// <summary>
/// Sends role RPCs through PhotonView in multiplayer. In single player, Others has no receiver and
/// returns; listed handlers are called directly on their component.
/// </summary>
internal static class NativeRoleRpc
{
    static readonly MethodInfo rpc=typeof(PhotonView).GetMethod("RPC", new[]{typeof(string),typeof(RpcTarget),typeof(object[])})!;
    internal static void Send(GameObject obj,string name,RpcTarget target,params object?[] args)
    {
        if(SemiFunc.IsMultiplayer())
        {
            var view=obj.GetComponent<PhotonView>();
            if(!view||!PhotonNetwork.InRoom)throw new InvalidOperationException("Native RPC view is not ready: "+name);
            rpc.Invoke(view,new object[]{name,target,args});
            return;
        }
        if(target==RpcTarget.Others)return;
        Type? owner=name=="SetPositionRPC"?typeof(PhysGrabObject):name=="RPC_UpdateItemState"?typeof(ItemEquippable):name is "StateSetRPC" or "SwingHitRPC" or "MeleeBreakRPC" or "MeleeFixRPC"?typeof(ItemMelee):null;
        if(owner==null)throw new MissingMethodException("Unsupported local role RPC: "+name);
        var component=obj.GetComponent(owner);
        var method=AccessTools.Method(owner,name);
        if(!component||method==null)throw new MissingMethodException(owner.Name,name);
        var parameters=method.GetParameters();
        if(parameters.Length!=args.Length)
        {
            // A handler may take one more, trailing PhotonMessageInfo parameter, which is filled
            // with a default value.
            if(parameters.Length!=args.Length+1||parameters[^1].ParameterType!=typeof(PhotonMessageInfo))throw new System.Reflection.TargetParameterCountException(name);
        }
        var invokeArgs=new object?[parameters.Length];
        Array.Copy(args,invokeArgs,args.Length);
        if(invokeArgs.Length>args.Length)invokeArgs[^1]=default(PhotonMessageInfo);
        method.Invoke(component,invokeArgs);
    }
}
internal sealed class NegotiatorRules
{
    readonly HashSet<int> heldPoints = new();
    /// <summary>
    /// Values 0 through 7 give a discount, which is 8 of the 15 possible rolls.
    /// </summary>
    internal static bool Discount(int rollFromZeroToFourteen) => rollFromZeroToFourteen >= 0 && rollFromZeroToFourteen < 8;
    /// <summary>
    /// Returns true only when a point first becomes held; releasing it forgets the point, so the
    /// next hold counts again.
    /// </summary>
    internal bool ObservePoint(int point, bool holding) { if(!holding){heldPoints.Remove(point);return false;} return heldPoints.Add(point); }
    internal void ClearPoints() => heldPoints.Clear();
    internal void Reset() => ClearPoints();
    internal static bool WaitingState(int state) => state is 2 or 3 or 4 or 8;
    internal static bool MoonPendingState(int state) => state is 0 or 1 or 2 or 3 or 4 or 12;
    internal static bool AdvanceState(int state) => state is 3 or 4 or 6 or 8;
    internal static bool Hold(bool alive,bool shop,int state,bool goalReady,int amount,int goal,bool inside)=>alive&&!shop&&WaitingState(state)&&goalReady&&amount>=goal&&inside;
    /// <summary>
    /// Variants 0 and 1 pick fixed lines; any other value uses the third line.
    /// </summary>
    internal static string Speech(bool japanese,int variant)=>japanese?variant switch{0=>"Taxman、もう少し待ってくれたら良い仕事ができるよ",1=>"Taxman、もっとお金が欲しくないかい？",_=>"Taxman、せっかちは素晴らしい稼ぎを遠ざけるよ"}:variant switch{0=>"Taxman, give me a little more time and I'll make it worth your while.",1=>"Taxman, wouldn't you like to make more money?",_=>"Taxman, impatience gets in the way of a great payday."};
}
internal sealed class NegotiatorSpeechCooldown
{
    const double Seconds = 300;
    readonly Dictionary<string, double> readyAt = new();
    /// <summary>
    /// Cooldowns are kept per id; a null or empty id is never ready.
    /// </summary>
    internal bool Ready(string? id,double now)=>!string.IsNullOrEmpty(id)&&(!readyAt.TryGetValue(id!,out var stamp)||now>=stamp);
    internal bool Reserve(string? id,double now)
    {
        if(!Ready(id,now))return false;
        // A reserve at 100 blocks that id until 400.
        readyAt[id!]=now+Seconds;return true;
    }
    internal void ResetSession()=>readyAt.Clear();
}
/// <summary>
/// Turns a key press into a tap or, after one second held, a single Randomize. Down at 5.0 and
/// released at 5.4 gives Tap; held until 6.0 gives Randomize, and the later release gives None.
/// </summary>
internal sealed class RoleMenuHold
{
    bool tracking,fired;float started;
    internal void Reset()=>tracking=fired=false;
    internal RoleMenuAction Step(bool down,bool held,bool allowed,float now)
    {
        // Whenever the menu is not allowed, tracking drops, so a press started there never fires.
        if(!allowed){Reset();return RoleMenuAction.None;}
        if(down&&!tracking){tracking=true;fired=false;started=now;}
        if(!tracking)return RoleMenuAction.None;
        if(!fired&&now-started>=1f)
        {
            // If the key is released on the same step that reaches one second, Randomize wins and
            // tracking ends.
            fired=true;if(!held)Reset();
            return RoleMenuAction.Randomize;
        }
        if(!held)
        {
            bool tap=!fired;Reset();
            return tap?RoleMenuAction.Tap:RoleMenuAction.None;
        }
        return RoleMenuAction.None;
    }
}
