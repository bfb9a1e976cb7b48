/*
 * Gives one selected player, the Negotiator, sway over extraction points, the shopkeeper's
 * discount roll and the Halloween extraction tower through Harmony patches, and takes stamina
 * upgrade levels from that player while a level runs. InitializeNegotiator checks every reflected
 * member and enum number before patching. The patches ask NegotiatorHolds, which feeds
 * NegotiatorRules, and queue spoken lines that TickNegotiatorSafely later sends through chat. Any
 * exception goes to FailNegotiator, which unpatches only this role. Awake must call
 * InitializeNegotiator before InitializeNegotiatorStamina, because the stamina setup does nothing
 * once negotiatorError is set.
 */
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using Photon.Pun; using Photon.Realtime; using REPOLib.Modules; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using UnityEngine; using UnityEngine.SceneManagement; using Object = UnityEngine.Object; using Random = UnityEngine.Random;
namespace GuestMedic
{
public sealed partial class Plugin:BaseUnityPlugin {
/// <summary>
/// Fails early if a reflected member is missing or an extraction-state number differs from the
/// value the rules compare against, so no patch is applied on a changed game.
/// InitializeNegotiatorMoon runs last because it reuses negotiatorPatches, and its throw lands in
/// the same catch.
/// </summary>
void InitializeNegotiator(){try{if(new FieldInfo[]{negotiatorShopObject,negotiatorShopPlayer,negotiatorState,negotiatorPending,negotiatorIsShop,negotiatorGoal,negotiatorAmount,negotiatorGoalReady,negotiatorVolume,negotiatorDelay}
.Any(f=>f==null)||negotiatorSetState==null)throw new MissingMemberException("Negotiator game API changed.");var t=negotiatorState.FieldType;foreach(var s in new[]{("Active",2),("Success",3),("Warning",4),("Extracting",6),("Surplus",8)})if(Convert.ToInt32(Enum.Parse(t,s.Item1))!=s.Item2)throw new MissingMemberException("Extraction states changed.");
negotiatorPatches=new Harmony("Guest-Role.Negotiator");
negotiatorPatches.Patch(AccessTools.Method(typeof(ShopKeeper),"ItemVerdictPositiveGet"),transpiler:new HarmonyMethod(typeof(Plugin),"NegotiatorVerdictTranspiler"));
negotiatorPatches.Patch(negotiatorSetState,prefix:new HarmonyMethod(typeof(Plugin),"NegotiatorStatePrefix"));
negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionPoint),"HaulInternalStatsUpdate"),postfix:new HarmonyMethod(typeof(Plugin),"NegotiatorHaulPostfix"));
negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionPoint),"Update"),prefix:new HarmonyMethod(typeof(Plugin),"NegotiatorPointPrefix"));InitializeNegotiatorMoon();}
catch(Exception e){FailNegotiator(e);}}
/// <summary>
/// Setting negotiatorError stops every later tick and blocks InitializeNegotiatorStamina. Stamina
/// is stopped before unpatching so hidden levels can still be returned. UnpatchSelf removes only
/// the "Guest-Role.Negotiator" patches, so other roles keep working.
/// </summary>
void FailNegotiator(Exception e){negotiatorError=e.GetBaseException().Message;StopNegotiatorStamina(false);negotiatorPatches?.UnpatchSelf();negotiatorSpeech.Clear();negotiatorRules.ClearPoints();Logger.LogError("Negotiator stopped; other roles retained: "+e);}
/// <summary>
/// Runs on every entry point so that state left from a previous room or scene is never used. A new
/// room also drops the selection and the speech cooldown session. A scene change alone keeps the
/// selected player but resets the point rules and the queued speech.
/// </summary>
void NegotiatorContext(){object room=native?.Room;int scene=SceneManager.GetActiveScene().handle;bool changed=negotiatorRoom!=room;if(!changed&&scene==negotiatorScene)return;if(changed){StopNegotiatorStamina(false);negotiatorSelected=null;negotiatorSpeechCooldown.ResetSession();}
negotiatorRoom=room;negotiatorScene=scene;negotiatorRules.Reset();negotiatorSpeech.Clear();}
/// <summary>
/// Choosing the same id again does nothing. Otherwise stamina taken from the old Negotiator is
/// returned before the new id is stored.
/// </summary>
void SelectNegotiator(string id){NegotiatorContext();if(negotiatorSelected==id)return;StopNegotiatorStamina(false);negotiatorSelected=id;negotiatorSpeech.Clear();negotiatorRules.ClearPoints();}
/// <summary>
/// Returns null unless this client has authority and the selected id matches a player that
/// native.CanUse accepts. Every patch treats null as "no Negotiator".
/// </summary>
PlayerAvatar NegotiatorAlive(){if(!NegotiatorAuthority)return null;NegotiatorContext();if(string.IsNullOrEmpty(negotiatorSelected))return null;return SemiFunc.PlayerGetList().FirstOrDefault(p=>p&&native.Id(p)==negotiatorSelected&&native.CanUse(p));}
void TickNegotiatorSafely(){if(negotiatorError!=null)return;try{NegotiatorContext();var p=NegotiatorAlive();if(!p){negotiatorSpeech.Clear();negotiatorRules.ClearPoints();return;}SendNegotiatorSpeech(p);}catch(Exception e){FailNegotiator(e);}}
/// <summary>
/// Requires exactly one Random.Range(int,int) call, preceded by ldc.i4.0 and ldc.i4.3, which is
/// Random.Range(0,3). The call instruction itself becomes ldarg.0, so any labels on it stay valid.
/// The inserted call then receives (0, 3, this ShopKeeper) from the stack.
/// </summary>
static IEnumerable<CodeInstruction> NegotiatorVerdictTranspiler(IEnumerable<CodeInstruction> instructions){var list=instructions.ToList();var range=AccessTools.Method(typeof(Random),"Range",new[]{typeof(int),typeof(int)});var hits=list.Select((c,i)=>new{c,i}).Where(x=>x.c.Calls(range)).ToArray();if(hits.Length!=1)throw new InvalidOperationException("Discount RNG layout changed.");int index=hits[0].i;if(index<2||list[index-2].opcode!=OpCodes.Ldc_I4_0||list[index-1].opcode!=OpCodes.Ldc_I4_3)throw new InvalidOperationException("Discount probability changed.");list[index].opcode=OpCodes.Ldarg_0;list[index].operand=null;list.Insert(index+1,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Plugin),nameof(NegotiatorDiscountRoll))));return list;}
/// <summary>
/// Replaces Random.Range(0,3) only when the Negotiator is alive, the run is in the shop, the keeper
/// holds an object and the keeper's player is the Negotiator. Then it returns 0 if
/// NegotiatorRules.Discount accepts a roll from 0 to 14, and 1 otherwise. In every other case, and
/// after a failure, the vanilla roll is kept.
/// </summary>
static int NegotiatorDiscountRoll(int min,int max,ShopKeeper keeper){var p=Current;if(p&&p.NegotiatorAuthority){try{var r=p.NegotiatorAlive();var obj=negotiatorShopObject.GetValue(keeper) as PhysGrabObject;if(r&&SemiFunc.RunIsShop()&&obj&&(negotiatorShopPlayer.GetValue(keeper) as PlayerAvatar)==r)return NegotiatorRules.Discount(Random.Range(0,15))?0:1;}catch(Exception e){p.FailNegotiator(e);}}return Random.Range(min,max);}
/// <summary>
/// Decides whether the Negotiator is holding this extraction point open by passing the point's
/// state, goal, amount and shop flag to NegotiatorRules.Hold. When ObservePoint reports the point
/// and the cooldown allows it, a line index from 0 to 2 is queued for the point. A point that stops
/// being held loses its queued line.
/// </summary>
bool NegotiatorHolds(ExtractionPoint point){var p=NegotiatorAlive();if(!point)return false;int state=Convert.ToInt32(negotiatorState.GetValue(point));bool visible=NegotiatorRules.Hold(p&&SemiFunc.RunIsLevel(),(bool)negotiatorIsShop.GetValue(point),state,(bool)negotiatorGoalReady.GetValue(point),(int)negotiatorAmount.GetValue(point),(int)negotiatorGoal.GetValue(point),p&&NegotiatorInside(point,p));if(negotiatorRules.ObservePoint(point.GetInstanceID(),visible)&&negotiatorSpeechCooldown.Ready(negotiatorSelected,Time.timeAsDouble))negotiatorSpeech[point]=Random.Range(0,3);if(!visible)negotiatorSpeech.Remove(point);return visible;}
/// <summary>
/// Samples 0.1 above the player's position and tests it against each active BoxCollider under the
/// extraction volume in that box's local space. The vertical half-size gets an extra 0.5 of slack.
/// For example, a box of size (4,2,4) accepts a local y of 1.3 because 1.3 ≤ 1 + 0.5.
/// </summary>
static bool NegotiatorInside(ExtractionPoint point,PlayerAvatar player){var volume=negotiatorVolume.GetValue(point) as GameObject;if(!volume||!volume.activeInHierarchy)return false;Vector3 sample=player.transform.position+Vector3.up*.1f;foreach(var box in volume.GetComponentsInChildren<BoxCollider>(true)){if(!box.gameObject.activeInHierarchy)continue;Vector3 local=box.transform.InverseTransformPoint(sample)-box.center;Vector3 half=box.size*.5f;if(Mathf.Abs(local.x)<=half.x&&Mathf.Abs(local.z)<=half.z&&Mathf.Abs(local.y)<=half.y+.5f)return true;}return false;}
/// <summary>
/// __0 is the requested new state. While the point is held, the delay is reset to 1.5. If the point
/// is already Active, the original SetState is skipped so it stays Active. Otherwise the request is
/// rewritten to Active. Requests that AdvanceState rejects pass through unchanged.
/// </summary>
static bool NegotiatorStatePrefix(ExtractionPoint __instance,ref ExtractionPoint.State __0){var p=Current;if(!p||!p.NegotiatorAuthority||!NegotiatorRules.AdvanceState((int)__0))return true;try{if(!p.NegotiatorHolds(__instance))return true;negotiatorDelay.SetValue(__instance,1.5f);if(Convert.ToInt32(negotiatorState.GetValue(__instance))==(int)ExtractionPoint.State.Active)return false;__0=ExtractionPoint.State.Active;}catch(Exception e){p.FailNegotiator(e);}return true;}
/// <summary>
/// Runs after the haul update and sets the delay one frame's time above the 1.5 used by the state
/// prefix, for as long as the point is held.
/// </summary>
static void NegotiatorHaulPostfix(ExtractionPoint __instance){var p=Current;if(!p||!p.NegotiatorAuthority)return;try{if(p.NegotiatorHolds(__instance))negotiatorDelay.SetValue(__instance,1.5f+Time.deltaTime);}catch(Exception e){p.FailNegotiator(e);}}
/// <summary>
/// Pulls a held point back to Active each frame, but only when its pending field is 0. The
/// reflected SetState call passes through NegotiatorStatePrefix as well.
/// </summary>
static void NegotiatorPointPrefix(ExtractionPoint __instance){var p=Current;if(!p||!p.NegotiatorAuthority)return;try{if(!p.NegotiatorHolds(__instance))return;if(Convert.ToInt32(negotiatorState.GetValue(__instance))!=(int)ExtractionPoint.State.Active&&Convert.ToInt32(negotiatorPending.GetValue(__instance))==0)negotiatorSetState.Invoke(__instance,new object[]{ExtractionPoint.State.Active});}catch(Exception e){p.FailNegotiator(e);}}
/// <summary>
/// When an announcement for the Negotiator is outstanding, or the text-to-speech voice is missing
/// or busy, the queue is kept for a later tick. When the cooldown is not ready, the queue is
/// dropped. A queued point that was destroyed or is no longer held is discarded. After a successful
/// Reserve, the rest of the queue is cleared, so at most one line is sent per reservation. Japanese
/// is chosen for "ja" or any "ja-" locale.
/// </summary>
void SendNegotiatorSpeech(PlayerAvatar player){if(negotiatorSpeech.Count==0||roleAnnouncements.Any(a=>a.Id==negotiatorSelected))return;if(!negotiatorSpeechCooldown.Ready(negotiatorSelected,Time.timeAsDouble)){negotiatorSpeech.Clear();return;}var voice=roleVoiceChat.GetValue(player) as PlayerVoiceChat;if(!voice||!voice.ttsVoice||agentSpeaking==null||(bool)agentSpeaking.GetValue(voice.ttsVoice))return;var item=negotiatorSpeech.First();if(!item.Key||!NegotiatorHolds(item.Key)){negotiatorSpeech.Remove(item.Key);return;}negotiatorSpeech.Remove(item.Key);string locale=SemiFunc.LocaleGetCode();bool ja=string.Equals(locale,"ja",StringComparison.OrdinalIgnoreCase)||(locale?.StartsWith("ja-",StringComparison.OrdinalIgnoreCase)??false);if(!negotiatorSpeechCooldown.Reserve(negotiatorSelected,Time.timeAsDouble))return;negotiatorSpeech.Clear();player.ChatMessageSend(NegotiatorRules.Speech(ja,item.Value),ja?"ja-JP":"en-US");}
/// <summary>
/// Must run after negotiatorPatches is created. Each tower state number is checked, and a missing
/// StateMachine method throws into the caller's catch.
/// </summary>
void InitializeNegotiatorMoon(){if(negotiatorMoonPoint==null||negotiatorMoonState==null||negotiatorMoonAccepted==null||negotiatorMoonUsed==null||negotiatorMoonSetState==null)throw new MissingMemberException("Negotiator Moon API changed.");var t=negotiatorMoonState.FieldType;foreach(var s in new[]{("Idle",1),("Blocked",2),("Settle",3),("Scan",4),("GoBackToNormal",12)})if(Convert.ToInt32(Enum.Parse(t,s.Item1))!=s.Item2)throw new MissingMemberException("Moon states changed.");negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionHalloweenTower),"StateMachine")??throw new MissingMethodException("ExtractionHalloweenTower","StateMachine"),prefix:new HarmonyMethod(typeof(Plugin),"NegotiatorMoonPrefix"));}
/// <summary>
/// The tower is left alone once its offer is accepted or used, and outside the states that
/// MoonPendingState accepts. While the Negotiator stands inside a non-shop extraction point linked
/// to the tower, the tower is forced to state 1 and its StateMachine is skipped for that call. On
/// an error the original always runs.
/// </summary>
static bool NegotiatorMoonPrefix(ExtractionHalloweenTower __instance){var p=Current;if(!p||!p.NegotiatorAuthority||!__instance||!SemiFunc.RunIsLevel())return true;try{if((bool)negotiatorMoonAccepted.GetValue(__instance)||(bool)negotiatorMoonUsed.GetValue(__instance))return true;int state=Convert.ToInt32(negotiatorMoonState.GetValue(__instance));if(!NegotiatorRules.MoonPendingState(state))return true;var player=p.NegotiatorAlive();var point=negotiatorMoonPoint.GetValue(__instance) as ExtractionPoint;if(!player||!point||(bool)negotiatorIsShop.GetValue(point)||!NegotiatorInside(point,player))return true;if(state!=1)negotiatorMoonSetState.Invoke(__instance,new object[]{Enum.ToObject(negotiatorMoonState.FieldType,1)});return false;}
catch(Exception e){p.FailNegotiator(e);return true;}}
/// <summary>
/// The ledger counts as current only while it still wraps the live StatsManager's
/// playerUpgradeStamina dictionary object. If StatsManager is replaced, the ledger goes stale.
/// </summary>
bool NegotiatorStaminaLedgerCurrent=>negotiatorStamina!=null&&negotiatorStaminaStats&&ReferenceEquals(negotiatorStaminaStats,StatsManager.instance)&&ReferenceEquals(negotiatorStamina.Values,negotiatorStaminaStats.playerUpgradeStamina);
/// <summary>
/// Does nothing after a Negotiator failure. The RestartScene prefix is patched under its own
/// Harmony id so it can be removed apart from the Negotiator patches.
/// </summary>
void InitializeNegotiatorStamina(){if(negotiatorError!=null)return;try{if(agentUpgradeRestarting==null||upgradeRecipientSpawned==null||AccessTools.Method(typeof(PunManager),"UpgradePlayerEnergy",new[]{typeof(string),typeof(int)})==null)throw new MissingMemberException("Negotiator stamina API changed.");
negotiatorStaminaPatches=new Harmony("Guest-Role.NegotiatorStamina");
negotiatorStaminaPatches.Patch(AccessTools.Method(typeof(RunManager),"RestartScene"),prefix:new HarmonyMethod(typeof(Plugin),"NegotiatorStaminaScenePrefix"));negotiatorStaminaReady=true;}catch(Exception e){FailNegotiatorStamina(e);}}
/// <summary>
/// Stamina is only touched on the authority in a room, with a generated level, no restart in
/// progress and the game state Main or Victory.
/// </summary>
void TickNegotiatorStamina(){if(!negotiatorStaminaReady)return;try{bool ready=NegotiatorAuthority&&native.Room!=null&&negotiatorSelected!=null&&StatsManager.instance&&PunManager.instance&&RunManager.instance&&!(bool)agentUpgradeRestarting.GetValue(RunManager.instance)&&!SemiFunc.MenuLevel()&&GameDirector.instance&&LevelGenerator.Instance&&LevelGenerator.Instance.Generated&&(GameDirector.instance.currentState==GameDirector.gameState.Main||GameDirector.instance.currentState==GameDirector.gameState.Victory);
// The avatar must match the selected id and have upgradeRecipientSpawned set. Otherwise ready
// becomes false.
var host=ready?SemiFunc.PlayerGetList().FirstOrDefault(p=>p&&native.Id(p)==negotiatorSelected&&(bool)upgradeRecipientSpawned.GetValue(p)):null;ready=ready&&host;
// A stale ledger, or one made for another room, player, avatar or level, is stopped first, which
// returns its hidden levels. It is then rebuilt below only if everything is still ready.
if(!ready||(negotiatorStamina!=null&&(!NegotiatorStaminaLedgerCurrent||negotiatorStaminaRoom!=native.Room||negotiatorStamina.Player!=negotiatorSelected||!ReferenceEquals(negotiatorStaminaAvatar,host)||!ReferenceEquals(negotiatorStaminaStage,LevelGenerator.Instance)))){StopNegotiatorStamina(false);if(!ready)return;}
// A new avatar or level starts a 0.5-second wait before any change, measured from
// Time.timeAsDouble.
if(!ReferenceEquals(negotiatorStaminaAvatar,host)||!ReferenceEquals(negotiatorStaminaStage,LevelGenerator.Instance)){negotiatorStaminaAvatar=host;negotiatorStaminaStage=LevelGenerator.Instance;negotiatorStaminaReadyAt=Time.timeAsDouble+.5;}
if(Time.timeAsDouble<negotiatorStaminaReadyAt)return;if(negotiatorStamina==null){negotiatorStaminaStats=StatsManager.instance;negotiatorStaminaRoom=native.Room;negotiatorStamina=new AgentUpgradeLedger(negotiatorSelected,"Stamina",negotiatorStaminaStats.playerUpgradeStamina);}
// Removes one level only while nothing is hidden and at least one remains. For example, Current 3
// with Hidden 0 leads to ChangeNegotiatorStamina(-1).
if(negotiatorStamina.Hidden==0&&negotiatorStamina.Current>0)ChangeNegotiatorStamina(-1);}catch(Exception e){FailNegotiatorStamina(e);}}
/// <summary>
/// The ledger records what actually changed, measured from the earlier Current, even if
/// UpgradePlayerEnergy threw. That count is sent to other clients as an upgrade command plus the
/// new stat value, and only then is the captured failure rethrown.
/// </summary>
void ChangeNegotiatorStamina(int delta){var ledger=negotiatorStamina;int before=ledger.Current;Exception failure=null;try{PunManager.instance.UpgradePlayerEnergy(ledger.Player,delta);}catch(Exception e){failure=e;}int committed=delta<0?-ledger.RecordRemoved(before):ledger.RecordRestored(before);if(committed!=0&&SemiFunc.IsMultiplayer()){var view=PunManager.instance.GetComponent<PhotonView>();if(!view||view.ViewID<=0)throw new InvalidOperationException("Negotiator stamina sync view unavailable.");view.RPC("TesterUpgradeCommandRPC",RpcTarget.Others,ledger.Player,"Stamina",committed);view.RPC("UpdateStatRPC",RpcTarget.Others,ledger.Stat,ledger.Player,ledger.Current);}if(failure!=null)throw failure;}
/// <summary>
/// Hidden levels are given back only while the ledger still matches the live stats and room and
/// this client is master or single player. Restore errors are logged, not thrown. The finally block
/// always releases the ledger and its captured references.
/// </summary>
void StopNegotiatorStamina(bool dispose=false){var ledger=negotiatorStamina;try{if(ledger!=null&&ledger.Hidden>0&&NegotiatorStaminaLedgerCurrent&&native!=null&&GameManager.instance&&SemiFunc.IsMasterClientOrSingleplayer()&&negotiatorStaminaRoom==native.Room&&PunManager.instance)ChangeNegotiatorStamina(ledger.Hidden);}catch(Exception e){Logger.LogError("Negotiator stamina restoration: "+e);}finally{
ledger?.RestoreDictionaryOnly();negotiatorStamina=null;negotiatorStaminaStats=null;negotiatorStaminaRoom=null;negotiatorStaminaStage=null;negotiatorStaminaAvatar=null;}
// Only dispose removes the RestartScene patch and stops future ticks.
if(dispose){negotiatorStaminaReady=false;negotiatorStaminaPatches?.UnpatchSelf();}}
/// <summary>
/// True only while this StatsManager's stamina dictionary has levels hidden by the current ledger.
/// </summary>
bool NegotiatorStaminaSaveActive(StatsManager stats){return NegotiatorStaminaLedgerCurrent&&ReferenceEquals(stats,negotiatorStaminaStats)&&negotiatorStamina.Hidden>0;}
/// <summary>
/// Disposes first, so the StopNegotiatorStamina call inside FailNegotiator finds no ledger to act
/// on.
/// </summary>
void FailNegotiatorStamina(Exception e){StopNegotiatorStamina(true);FailNegotiator(e);}
/// <summary>
/// Returns hidden stamina before the scene restarts, while the stats and room still match the
/// ledger.
/// </summary>
static void NegotiatorStaminaScenePrefix(){var p=Current;if(p&&p.negotiatorStaminaReady)p.StopNegotiatorStamina();}
/// <summary>
/// For example, hotkey 7 gives "7 / Expression" followed by medicExpression, and -1 gives
/// "Disabled".
/// </summary>
string MedicKeyLabel=>medicHealingHotkey.Value==-1?"Disabled":medicHealingHotkey.Value+" / Expression"+medicExpression;
/// <summary>
/// An out-of-range row, including row 0 of an empty list, gives null.
/// </summary>
PlayerAvatar HighlightedPlayer=>selectedRow<0||selectedRow>=players.Count?null:players[selectedRow];
string HighlightedPlayerId=>HighlightedPlayer?native.Id(HighlightedPlayer):null;


/// <summary>
/// After legacy settings are moved, Config.Reload runs before any Bind so the bound entries read
/// the moved values.
/// </summary>
void Awake(){try{if(ConfigRename.MoveLegacy(System.IO.Path.GetDirectoryName(Config.ConfigFilePath))){Config.Reload();Logger.LogInfo("Settings moved to Guest-Role.cfg; existing values preserved.");}
modEnabled=Config.Bind("General","Enabled",true,"Enable Medic, Mechanic, Tank, Bird, Brawler, Burger, Agent, Trapper, Bomber, Blader, Eater, Zombie, Muscle and Negotiator grants. Multiplayer host or single player.");reviveHealth=Config.Bind("Revival","MedicReviveHealth",50,new ConfigDescription("Medic revival HP, capped at target maximum. Legacy HealthAfterRevive and RevivesPerStage are no longer used; revival has one stock and a 600-second cooldown.",new AcceptableValueRange<int>(1,1000)));
menuKey=Config.Bind("Controls","HostMenuKey",new KeyboardShortcut(KeyCode.F8),"Tap: host/single-player role panel. Hold 1 second: randomize all connected players (20% no role, otherwise uniform unique roles). Up/Down: player, Left/Right: Medic, Mechanic, Tank, Bird, Brawler, Burger, Agent, Trapper, Bomber, Blader, Eater, Zombie, Muscle or Negotiator, Enter: grant, Backspace: clear the highlighted player's assigned role.");
medicHealingHotkey=Config.Bind("Medic","HealingHotkey",7,new ConfigDescription("Vanilla expression key for healing: 5/6/7/8/9/0, or -1 to disable healing. Unmodded guests use their binding for the corresponding Expression1-6. Hold mode is recommended.",new AcceptableValueList<int>(5,6,7,8,9,0,-1)));medicHealingLimit=Config.Bind("Medic","HealingLimitPerStage",100,new ConfigDescription("Total ally HP healed per stage, shared across all recipients. 0 disables healing. Changing settings does not reset HP already spent.",new AcceptableValueRange<int>(0,100000)));ConfigureMedic();
// Current is assigned after InitializeRepair and before the other setups, which install patches
// that read Current. InitializeNegotiatorStamina follows InitializeNegotiator so it can see
// negotiatorError. Any exception disables the whole plugin component.
native=new NativeContext();InitializeRepair();Current=this;InitializeMedicRevival();InitializeEngineer();InitializeTank();InitializeRoleUpgradePersistence();InitializeBird();InitializeMeleeSpecialist();InitializeBurger();InitializeAssassin();InitializeTrapper();InitializeBomber();InitializeBomberSupply();InitializeBlader();InitializeEater();InitializeZombie();InitializeUpgradeRestrictions();InitializeRoleDrawbackDamage();InitializeAgentUpgradeSuspension();InitializeBrawlerPower();InitializeMuscle();InitializeNegotiator();InitializeNegotiatorStamina();Logger.LogInfo($"Guest-Role {PluginInfo.PLUGIN_VERSION} loaded: Tank (200 base max HP, 8m enemy damage cover, 100% ally cover, 50% transfer cost, 15% direct-hit resistance, nonlethal transfer cost); F8 Mechanic includes Expression3 repair (top-row 7, 2%/s, 50%/stage) plus Engineer effect suppression; nearest death head within 3m revives at {ConfiguredReviveHealth} HP; one stock with a 600s cooldown, 5s after last pit contact; {MedicKeyLabel} heals allies within 5m by 5 HP every 2s, {rules.HealingLimit} HP shared cap. No health pack spawning.");}catch(Exception e){enabled=false;Logger.LogError("Guest-Role disabled: "+e);}}
}
}
