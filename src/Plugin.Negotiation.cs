using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using REPOLib.Modules;
using RoleShuffle.Logic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private static void MuscleTickLinkPostfix(PhysGrabObject __instance, int __0, int __5, PhotonMessageInfo __6)
        {
            Plugin plugin = Current;
            // Revisions of zero or below are ignored.
            if (!plugin || !plugin.MuscleAuthority || !SemiFunc.IsMultiplayer() || !__instance || __5 <= 0)
                return;
            try
            {
                PhotonView grabber = PhotonView.Find(__0);
                PhysGrabber name = grabber ? grabber.GetComponent<PhysGrabber>() : null;
                // Only the grabber's owner may report the link, and MuscleGripOwner must confirm
                // the grip.
                if (!name || !SemiFunc.OwnerOnlyRPC(__6, grabber) || !plugin.MuscleGripOwner(name, __instance))
                    return;
                Plugin.MuscleTickLink link = plugin.muscleTickLinks.GetValue(name, _ => new Plugin.MuscleTickLink());
                // The same object and revision for this grabber has already been handled.
                if (link.Object == __instance && link.Revision == __5)
                    return;
                link.Object = __instance;
                link.Revision = __5;
                plugin.TryMuscleTickGrab(__instance, name);
            }
            catch (Exception failure)
            {
                plugin.FailMuscle(failure);
            }
        }
        private static void MuscleTickSoloPostfix(PhysGrabObject __instance, PhysGrabber __0)
        {
            Plugin plugin = Current;
            // In multiplayer, grabs arrive through the link postfix instead.
            if (!plugin || !plugin.MuscleAuthority || SemiFunc.IsMultiplayer()) return;
            try { plugin.TryMuscleTickGrab(__instance, __0); }
            catch (Exception failure) { plugin.FailMuscle(failure); }
        }
        private static bool MuscleKilledTickUpdatePrefix(EnemyTick __instance)
        {
            Plugin plugin = Current;
            if (plugin && plugin.MuscleAuthority) plugin.RecordMuscleTickAttachment(__instance);
            // Returning false skips EnemyTick.Update for ticks marked killed. Their attachment is
            // still recorded first.
            return !plugin || !plugin.MuscleAuthority || !plugin.muscleKilledTicks.TryGetValue(__instance, out _);
        }
        private static void MuscleTickEnablePostfix(EnemyTick __instance)
        {
            Plugin plugin = Current;
            if (!plugin) return;
            // When a tick is enabled again, its earlier killed and attached marks are cleared.
            plugin.muscleKilledTicks.Remove(__instance);
            plugin.muscleAttachedTicks.Remove(__instance);
        }
        private void RecordMuscleTickAttachment(EnemyTick tick)
        {
            if (muscleTickState.GetValue(tick).ToString() == "Bite")
                muscleAttachedTicks.GetValue(tick, _ => new object());
        }
        private static void MuscleTickStatePostfix(EnemyTick __instance)
        {
            Plugin plugin = Current;
            if (plugin && plugin.MuscleAuthority) plugin.RecordMuscleTickAttachment(__instance);
        }
        private void InitializeNegotiation()
        {
            // Every reflected member is checked at startup, so a game update fails here instead of
            // halfway through changing values.
            if (new[]{negotiationOriginal,negotiationCurrent,negotiationValueReady,negotiationValueView,negotiationDetectorView,negotiationValueRooms,negotiationPoints}
                .Any(f=>f==null) || negotiationHeal==null
                || AccessTools.Method(typeof(ValuableObject),"DollarValueSetRPC")==null
                || AccessTools.Method(typeof(PhysGrabObjectImpactDetector),"HealRPC")==null)
                throw new MissingMemberException("Negotiation value synchronization API changed.");
            negotiatorPatches.Patch(AccessTools.Method(typeof(PlayerAvatar),"ChatMessageSend"),
                prefix:new HarmonyMethod(typeof(Plugin),nameof(NegotiationLocalChatPrefix)));
            negotiatorPatches.Patch(AccessTools.Method(typeof(PlayerAvatar),"ChatMessageSendRPC"),
                prefix:new HarmonyMethod(typeof(Plugin),nameof(NegotiationChatRpcPrefix)));
        }
        private void CancelNegotiation()
        {
            negotiation.CancelPending();
            negotiationPoint=null;
            negotiationPlayer=null;
            shopNegotiation.CancelPending();
            shopNegotiationPlayer=null;
        }
        private void ResetNegotiationStage()
        {
            CancelNegotiation();
            negotiation.ResetStage();
            shopNegotiation.ResetStage();
            negotiationSpeechUntil=0;
        }
        private static bool NegotiationLocalChatPrefix(PlayerAvatar __instance,ref string __0,ref string __1)
        {
            Plugin plugin=Current;
            // Returning true lets the chat message through unchanged. Only commands that
            // TryBeginNegotiation accepts are consumed.
            if(!plugin || !plugin.NegotiatorAuthority || !NegotiationRules.Command(__0)) return true;
            try
            {
                if(!plugin.TryBeginNegotiation(__instance,__0,out string replacement,out string locale)) return true;
                // A null replacement consumes the command without saying anything.
                if(replacement==null) return false;
                SendRoleSpeech(__instance,replacement,locale);
                return false;
            }
            catch(Exception error) { plugin.FailNegotiation(error); }
            // After a failure, the original chat line goes out as typed.
            return true;
        }
        private static bool NegotiationChatRpcPrefix(PlayerAvatar __instance,string __0,PhotonMessageInfo __3)
        {
            Plugin plugin=Current;
            if(!plugin || !plugin.NegotiatorAuthority || !__instance || !__instance.photonView
                || !NegotiationRules.Command(__0) || !SemiFunc.OwnerOnlyRPC(__3,__instance.photonView)) return true;
            try
            {
                if(!plugin.TryBeginNegotiation(__instance,__0,out string replacement,out string locale)) return true;
                if(replacement!=null) SendRoleSpeech(__instance,replacement,locale);
                return false;
            }
            catch(Exception error) { plugin.FailNegotiation(error); return true; }
        }
        private bool NegotiationPointReady(ExtractionPoint point)
        {
            if(!point || !point.gameObject.activeInHierarchy || (bool)negotiatorIsShop.GetValue(point)) return false;
            int state=Convert.ToInt32(negotiatorState.GetValue(point)),pending=Convert.ToInt32(negotiatorPending.GetValue(point));
            return (state==(int)ExtractionPoint.State.Idle || NegotiatorRules.WaitingState(state))
                && pending!=6 && pending!=7 && pending!=9;
        }
        private bool TryBeginNegotiation(PlayerAvatar player,string text,out string replacement,out string locale)
        {
            replacement=locale=null;
            // A time scale of zero or less means the game is paused, so no negotiation starts.
            if(!NegotiationRules.Command(text) || !NegotiatorAuthority || negotiationError!=null || Time.timeScale<=0 || !player) return false;
            if(NegotiatorAlive()!=player) return false;
            if(SemiFunc.RunIsShop()) return TryBeginShopNegotiation(player,out replacement,out locale);
            if(!mapReady) return false;
            var rounds=RoundDirector.instance;
            var points=rounds?negotiationPoints.GetValue(rounds) as List<GameObject>:null;
            if(points==null) return false;
            var point=points.Where(g=>g).Select(g=>g.GetComponent<ExtractionPoint>())
                .FirstOrDefault(p=>NegotiationPointReady(p) && NegotiatorInside(p,player));
            if(!point) return false;
            // The language is fixed at the start and stored, so the result speech uses the same
            // locale even if the setting changes meanwhile.
            bool japanese=ExplanationJapanese;
            locale=japanese?"ja-JP":"en-US";
            // While a negotiation is already pending, the command is swallowed with no reply.
            if(negotiation.Pending) return true;
            if(negotiation.Used(point.GetInstanceID()))
            {
                replacement=japanese?"この回収所では交渉済みだ":"I've already negotiated here.";
                return true;
            }
            // If Begin refuses, the command is also swallowed silently.
            if(!negotiation.Begin(point.GetInstanceID(),Time.timeAsDouble)) return true;
            negotiationPoint=point;
            negotiationPlayer=player;
            negotiationJapanese=japanese;
            // Role speech from this negotiation takes priority for 12 seconds. The result extends
            // it by 6 seconds.
            negotiationSpeechUntil=Time.timeAsDouble+12;
            negotiatorSpeech.Clear();
            replacement=NegotiationRules.StartSpeech(japanese);
            return true;
        }
        private void FailNegotiation(Exception e)
        {
            CancelNegotiation();
            negotiationError=e.GetBaseException().Message;
            Logger.LogError($"Negotiation stopped without retrying uncertain value changes; other Negotiator abilities retained: {e}");
            SetNotice("Negotiation unavailable. See LogOutput.log.");
        }
        private void TickNegotiation(PlayerAvatar player)
        {
            if(!negotiation.Pending) return;
            // Cancels when the negotiator changed or left, the map is no longer ready, or the
            // point stopped accepting negotiation.
            if(negotiationError!=null || !player || player!=negotiationPlayer || !mapReady || !NegotiationPointReady(negotiationPoint))
            {
                CancelNegotiation();
                return;
            }
            if(Time.timeScale<=0 || !negotiation.Complete(Time.timeAsDouble)) return;
            ExtractionPoint point=negotiationPoint;
            bool japanese=negotiationJapanese;
            // Point and player are cleared before the roll, so a throw during apply cannot lead to
            // a second attempt on the same point.
            negotiationPoint=null;
            negotiationPlayer=null;
            try
            {
                // Range(0,100) yields 0..99.
                NegotiationOutcome result=NegotiationRules.Roll(UnityEngine.Random.Range(0,100));
                if(result!=NegotiationOutcome.Unchanged)
                {
                    foreach(NegotiatedValue update in NegotiationValues(point,result)) ApplyNegotiatedValue(update);
                }
                negotiationSpeechUntil=Time.timeAsDouble+6;
                SendRoleSpeech(player,NegotiationRules.ResultSpeech(japanese,result),japanese?"ja-JP":"en-US");
            }
            catch(Exception e) { FailNegotiation(e); }
        }
        /// <summary>
        /// Every valuable is gathered and checked before any value changes. A throw here leaves all
        /// values untouched.
        /// </summary>
        private List<NegotiatedValue> NegotiationValues(ExtractionPoint point,NegotiationOutcome result)
        {
            var updates=new List<NegotiatedValue>();
            var volume=negotiatorVolume.GetValue(point) as GameObject;
            if(!volume) return updates;
            // Rooms come from RoomVolumes under the extraction volume, plus Extraction rooms that
            // parent any of its colliders.
            var rooms=new HashSet<RoomVolume>(volume.GetComponentsInChildren<RoomVolume>(true));
            foreach(Collider collider in volume.GetComponentsInChildren<Collider>(true))
            {
                RoomVolume room=collider.GetComponentInParent<RoomVolume>();
                if(room && room.Extraction) rooms.Add(room);
            }
            if(rooms.Count==0) throw new MissingComponentException("Extraction room volume is unavailable.");
            foreach(ValuableObject valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if(!valuable || !valuable.gameObject.activeInHierarchy || !(bool)negotiationValueReady.GetValue(valuable)) continue;
                if(!(negotiationValueRooms.GetValue(valuable) is RoomVolumeCheck check) || !check) continue;
                // CheckSet refreshes CurrentRooms before membership is read.
                check.CheckSet();
                if(!check.CurrentRooms.Any(room=>room && rooms.Contains(room))) continue;
                var detector=valuable.GetComponent<PhysGrabObjectImpactDetector>();
                if(!detector) throw new MissingComponentException("Negotiated valuable lacks its native impact detector.");
                var valueView=negotiationValueView.GetValue(valuable) as PhotonView;
                var detectorView=negotiationDetectorView.GetValue(detector) as PhotonView;
                // A ViewID of 0 has no network id yet, so an RPC could not reach clients.
                if(SemiFunc.IsMultiplayer() && (!valueView || !detectorView || valueView.ViewID==0 || detectorView.ViewID==0))
                    throw new InvalidOperationException("Negotiated valuable is not network-ready.");
                float current=NegotiationRules.Scale((float)negotiationCurrent.GetValue(valuable),result);
                // Original is clamped to at least Current, so delta is never positive. For
                // example, if Scale doubled, an original of 1000 and a current of 800 would become
                // 2000 and 1600.
                float original=Math.Max(current,NegotiationRules.Scale((float)negotiationOriginal.GetValue(valuable),result));
                updates.Add(new NegotiatedValue{Value=valuable,Detector=detector,ValueView=valueView,DetectorView=detectorView,Original=original,Current=current});
            }
            return updates;
        }
        private void ApplyNegotiatedValue(NegotiatedValue update)
        {
            // Both fields are set to Original first, and the heal then carries the difference. In
            // the example above, both fields become 2000 and the heal gets -400.
            negotiationOriginal.SetValue(update.Value,update.Original);
            negotiationCurrent.SetValue(update.Value,update.Original);
            float delta=update.Current-update.Original;
            negotiationHeal.Invoke(update.Detector,new object[]{delta,update.Value.transform.position});
            if(!SemiFunc.IsMultiplayer()) return;
            // Clients get the same two steps in the same order. HealRPC is skipped when delta is
            // zero.
            update.ValueView.RPC("DollarValueSetRPC",RpcTarget.Others,update.Original);
            if(delta!=0) update.DetectorView.RPC("HealRPC",RpcTarget.Others,delta,update.Value.transform.position);
        }
        private bool NegotiatorAuthority=>negotiatorError==null && enabled && hostReady && modEnabled.Value && native!=null
            && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
        private void InitializeNegotiator()
        {
            try
            {
                if(new FieldInfo[]{
                    negotiatorShopObject,negotiatorShopPlayer,negotiatorState,negotiatorPending,
                    negotiatorSetting,negotiatorIsShop,negotiatorGoal,negotiatorAmount,
                    negotiatorGoalReady,negotiatorVolume,negotiatorDelay
                }.Any(f=>f==null) || negotiatorSetState==null)
                    throw new MissingMemberException("Negotiator game API changed.");
                Type stateType=negotiatorState.FieldType;
                // Extraction states are compared as raw ints elsewhere, so their numbering is
                // verified against the game enum.
                foreach((string name,int expected) in new[]{
                    ("Active",2),("Success",3),("Warning",4),("Cancel",5),("Extracting",6),("Surplus",8)
                })
                    if(Convert.ToInt32(Enum.Parse(stateType,name))!=expected)
                        throw new MissingMemberException("Extraction states changed.");
                // A dedicated Harmony id lets FailNegotiator's UnpatchSelf remove only these
                // hooks, including the chat hooks added in InitializeNegotiation.
                negotiatorPatches=new Harmony("Guest-Role.Negotiator");
                negotiatorPatches.Patch(AccessTools.Method(typeof(ShopKeeper),"ItemVerdictPositiveGet"),
                    transpiler:new HarmonyMethod(typeof(Plugin),nameof(NegotiatorVerdictTranspiler)));
                negotiatorPatches.Patch(negotiatorSetState,prefix:new HarmonyMethod(typeof(Plugin),nameof(NegotiatorStatePrefix)));
                negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionPoint),"HaulInternalStatsUpdate"),
                    postfix:new HarmonyMethod(typeof(Plugin),nameof(NegotiatorHaulPostfix)));
                negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionPoint),"Update"),
                    prefix:new HarmonyMethod(typeof(Plugin),nameof(NegotiatorPointPrefix)){priority=Priority.First});
                foreach(string name in new[]{"StateSuccess","StateSurplus","StateWarning","StateExtracting"})
                    negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionPoint),name)??throw new MissingMethodException("ExtractionPoint",name),
                        prefix:new HarmonyMethod(typeof(Plugin),nameof(NegotiatorProgressPrefix)));
                InitializeNegotiatorSpeechOrder();
                InitializeNegotiatorMoon();
                InitializeNegotiatorHeight();
                InitializeNegotiation();
                InitializeShopNegotiation();
            }
            catch(Exception e){FailNegotiator(e);}
        }
        private void FailNegotiator(Exception e)
        {
            negotiatorError=e.GetBaseException().Message;
            StopNegotiatorStamina(false);
            negotiatorPatches?.UnpatchSelf();
            negotiatorSpeech.Clear();
            negotiatorRules.ClearPoints();
            InterruptNegotiatorHeight();
            CancelNegotiation();
            Logger.LogError($"Negotiator stopped; other roles retained: {e}");
        }
        private void NegotiatorContext()
        {
            var room=native?.Room;
            int scene=SceneManager.GetActiveScene().handle;
            // Changing the room also drops the selected negotiator and the speech cooldown
            // session. A scene change alone only resets stage state.
            bool changedRoom=negotiatorRoom!=room;
            if(!changedRoom && scene==negotiatorScene) return;
            if(changedRoom)
            {
                StopNegotiatorStamina(false);
                negotiatorSelected=null;
                negotiatorSpeechCooldown.ResetSession();
            }
            negotiatorRoom=room;
            negotiatorScene=scene;
            negotiatorRules.Reset();
            negotiatorSpeech.Clear();
            ResetNegotiationStage();
            ResetNegotiatorHeightStage();
        }
        private void SelectNegotiator(string id)
        {
            NegotiatorContext();
            // Selecting the same id again keeps any negotiation in progress.
            if(negotiatorSelected==id)return;
            CancelNegotiation();
            StopNegotiatorStamina(false);
            negotiatorSelected=id;InterruptNegotiatorHeight();
            negotiatorSpeech.Clear();
            negotiatorRules.ClearPoints();
        }
        private PlayerAvatar NegotiatorAlive()
        {
            if(!NegotiatorAuthority)return null;
            NegotiatorContext();
            if(string.IsNullOrEmpty(negotiatorSelected))return null;
            return SemiFunc.PlayerGetList().FirstOrDefault(p=>p && native.Id(p)==negotiatorSelected && native.CanUse(p));
        }
        private void TickNegotiatorSafely()
        {
            if(negotiatorError!=null)return;
            try
            {
                NegotiatorContext();
                PlayerAvatar player=NegotiatorAlive();
                if(!player)
                {
                    InterruptNegotiatorHeight();CancelNegotiation();negotiatorSpeech.Clear();negotiatorRules.ClearPoints();return;
                }
                TickNegotiation(player);
                TickShopNegotiation(player);
                SendNegotiatorSpeech(player);
            }
            catch(Exception e){FailNegotiator(e);}
        }
        private static IEnumerable<CodeInstruction> NegotiatorVerdictTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code=instructions.ToList();
            MethodInfo range=AccessTools.Method(typeof(UnityEngine.Random),nameof(UnityEngine.Random.Range),new[]{typeof(int),typeof(int)});
            // The rewrite needs exactly one Random.Range(int,int) call in ItemVerdictPositiveGet,
            // and its two arguments must be the constants 0 and 3. Any other layout aborts the
            // patch instead of hooking an unknown roll.
            var ranges=code.Select((c,i)=>(c,i)).Where(x=>x.c.Calls(range)).ToArray();
            if(ranges.Length!=1)throw new InvalidOperationException("Discount RNG layout changed.");
            int i=ranges[0].i;
            if(i<2 || code[i-2].opcode!=OpCodes.Ldc_I4_0 || code[i-1].opcode!=OpCodes.Ldc_I4_3)
                throw new InvalidOperationException("Discount probability changed.");
            // The call instruction is reused instead of removed, so labels that branch to it stay
            // valid. The stack becomes 0, 3, this, and then the inserted call takes them as (min,
            // max, keeper).
            code[i].opcode=OpCodes.Ldarg_0;code[i].operand=null;
            code.Insert(i+1,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Plugin),nameof(NegotiatorDiscountRoll))));
            return code;
        }
        /// <summary>
        /// Returns 0 when NegotiatorRules.Discount accepts a roll of 0..14, and 1 otherwise. This
        /// applies only when the live negotiator is the player the keeper is judging in the shop.
        /// </summary>
        private static int NegotiatorDiscountRoll(int min,int max,ShopKeeper keeper)
        {
            Plugin plugin=Current;
            if(plugin && plugin.NegotiatorAuthority)
            {
                try
                {
                    PlayerAvatar player=plugin.NegotiatorAlive();
                    PhysGrabObject item=negotiatorShopObject.GetValue(keeper) as PhysGrabObject;
                    if(player && SemiFunc.RunIsShop() && item && (negotiatorShopPlayer.GetValue(keeper) as PlayerAvatar)==player)
                        return NegotiatorRules.Discount(UnityEngine.Random.Range(0,15))?0:1;
                }
                catch(Exception e){plugin.FailNegotiator(e);}
            }
            // This fallback makes the same Range(min,max) call the transpiler replaced, so other
            // players keep the original odds.
            return UnityEngine.Random.Range(min,max);
        }
        private bool NegotiatorHolds(ExtractionPoint point)
        {
            PlayerAvatar player=NegotiatorAlive();
            if(!point)return false;
            int state=Convert.ToInt32(negotiatorState.GetValue(point));
            bool heightHolds=NegotiatorHeightExtractionRules.Hold(
                player && SemiFunc.RunIsLevel(),
                (bool)negotiatorIsShop.GetValue(point),
                state,
                NegotiatorHeightPending(point));
            bool holds=heightHolds || NegotiatorRules.Hold(player && SemiFunc.RunIsLevel(),
                (bool)negotiatorIsShop.GetValue(point),state,
                (bool)negotiatorGoalReady.GetValue(point),(int)negotiatorAmount.GetValue(point),
                (int)negotiatorGoal.GetValue(point),player && NegotiatorInside(point,player));
            // Speech is queued only for a hold that does not come from the height rule, and only
            // when the cooldown for the selected negotiator allows.
            if(negotiatorRules.ObservePoint(point.GetInstanceID(),holds)
                && !heightHolds
                && negotiatorSpeechCooldown.Ready(negotiatorSelected,Time.timeAsDouble))
                negotiatorSpeech[point]=UnityEngine.Random.Range(0,3);
            // A point that no longer holds drops any queued line.
            if(!holds)negotiatorSpeech.Remove(point);
            return holds;
        }
        private static bool NegotiatorInside(ExtractionPoint point,PlayerAvatar player)
        {
            var volume=negotiatorVolume.GetValue(point) as GameObject;
            if(!volume || !volume.activeInHierarchy)return false;
            // The player's position is raised 0.1 so that feet resting on the floor count.
            Vector3 p=player.transform.position+Vector3.up*.1f;
            foreach(BoxCollider b in volume.GetComponentsInChildren<BoxCollider>(true))
            {
                if(!b.gameObject.activeInHierarchy)continue;
                // InverseTransformPoint accounts for the box transform's rotation and scale.
                // Subtracting center gives the offset from the box middle.
                Vector3 local=b.transform.InverseTransformPoint(p)-b.center,half=b.size*.5f;
                // Height gets an extra 0.5 of slack. A box of height 2 accepts a local y offset of
                // up to 1.5, while x and z must be inside.
                if(Mathf.Abs(local.x)<=half.x && Mathf.Abs(local.z)<=half.z
                    && Mathf.Abs(local.y)<=half.y+.5f)return true;
            }
            return false;
        }
        private static bool NegotiatorStatePrefix(ExtractionPoint __instance,ref ExtractionPoint.State __0)
        {
            Plugin plugin=Current;
            // Only transitions that NegotiatorRules.AdvanceState flags are intercepted.
            if(!plugin || !plugin.NegotiatorAuthority || !NegotiatorRules.AdvanceState((int)__0))return true;
            try
            {
                if(!plugin.NegotiatorHolds(__instance))return true;
                // While the point is held from Active, the state change is skipped entirely. From
                // any other state the target is rewritten to Cancel.
                negotiatorDelay.SetValue(__instance,1.5f);
                if(Convert.ToInt32(negotiatorState.GetValue(__instance))==(int)ExtractionPoint.State.Active)return false;
                __0=ExtractionPoint.State.Cancel;
            }
            catch(Exception e){plugin.FailNegotiator(e);}
            return true;
        }
        private static void NegotiatorHaulPostfix(ExtractionPoint __instance)
        {
            Plugin plugin=Current;
            if(!plugin || !plugin.NegotiatorAuthority)return;
            try
            {
                if(plugin.NegotiatorHolds(__instance))
                    negotiatorDelay.SetValue(__instance,1.5f+Time.deltaTime);
            }
            catch(Exception e){plugin.FailNegotiator(e);}
        }
        private static void NegotiatorPointPrefix(ExtractionPoint __instance)
        {
            Plugin plugin=Current;
            if(!plugin || !plugin.NegotiatorAuthority)return;
            try
            {
                if(plugin.NegotiatorHolds(__instance))
                {
                    PlayerAvatar speaker=plugin.NegotiatorAlive();
                    if(speaker)plugin.SendNegotiatorSpeech(speaker);
                }
                plugin.TickNegotiatorHeight(__instance);
                // The hold is checked again because TickNegotiatorHeight can change it.
                if(!plugin.NegotiatorHolds(__instance))return;
                negotiatorDelay.SetValue(__instance,1.5f+Time.deltaTime);
                plugin.NegotiatorKeepOpen(__instance);
            }
            catch(Exception e){plugin.FailNegotiator(e);}
        }
    }
}
