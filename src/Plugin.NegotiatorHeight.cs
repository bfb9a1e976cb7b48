/*
 * Runs a height bonus at extraction points that have the Halloween tower: it finds valuables
 * stacked on the tower floor, measures how high the stack reaches, holds extraction while a payout
 * is pending, and spawns a reward when the holder leaves. InitializeNegotiatorHeight must run
 * first: it resolves the reflected tower, beam and contact members and patches the contact
 * component so its Halloween gate also opens for contacts this plugin enables.
 * TickNegotiatorHeight runs per point and keeps its progress in negotiatorHeights.
 * negotiatorHeightContacts holds the contact components the plugin switched on. The neighbour and
 * support helpers build the stack graph from each contact's reflected contact data, and the speech
 * helpers report progress through the role voice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Globalization;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the point's current state and pending request through reflection. When the rules
        /// call for a cancel, it clears the request to Idle, clears the setting flag and calls the
        /// state setter with the enum value 5.
        /// </summary>
        void NegotiatorKeepOpen(ExtractionPoint point)
        {
            // Both boxed enum values become plain ints, so the rules class compares numbers rather
            // than game types.
            int state = Convert.ToInt32(negotiatorState.GetValue(point));
            int request = Convert.ToInt32(negotiatorPending.GetValue(point));
            if (!NegotiatorHeightExtractionRules.NeedsCancel(state, request)) return;
            negotiatorPending.SetValue(point, ExtractionPoint.State.Idle);
            negotiatorSetting.SetValue(point, false);
            negotiatorSetState.Invoke(point, new object[] { (ExtractionPoint.State)5 });
        }
        /// <summary>
        /// Harmony prefix: returning false skips the original progress method. The original still
        /// runs when no plugin or authority exists, the state is not one the rules advance, or no
        /// hold applies. It also runs after any exception, which goes to FailNegotiator first.
        /// </summary>
        static bool NegotiatorProgressPrefix(ExtractionPoint __instance)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.NegotiatorAuthority) return true;
            try
            {
                if (!NegotiatorRules.AdvanceState(Convert.ToInt32(negotiatorState.GetValue(__instance)))) return true;
                if (!plugin.NegotiatorHolds(__instance)) return true;
                plugin.NegotiatorKeepOpen(__instance);
                return false;
            }
            catch (Exception error) { plugin.FailNegotiator(error); return true; }
        }
        /// <summary>
        /// Checks a run of guards, then speaks at most one queued negotiator line. Nothing is
        /// spoken while a height departure is pending but not waiting for speech, while a
        /// negotiation is pending, or before negotiationSpeechUntil.
        /// </summary>
        void SendNegotiatorSpeech(PlayerAvatar player)
        {
            if (negotiatorHeights.Values.Any(candidate => candidate.Departure.Pending && !candidate.Departure.WaitingForSpeech)) return;
            if (negotiation.Pending || Time.timeAsDouble < negotiationSpeechUntil) return;
            if (negotiatorSpeech.Count == 0 || roleAnnouncements.Any(a => a.Id == negotiatorSelected)) return;
            // While the cooldown is not ready, the whole queue is dropped rather than kept, so
            // lines are not saved up to play later.
            if (!negotiatorSpeechCooldown.Ready(negotiatorSelected, Time.timeAsDouble)) { negotiatorSpeech.Clear(); return; }
            PlayerVoiceChat voice = roleVoiceChat.GetValue(player) as PlayerVoiceChat;
            if (!voice || !voice.ttsVoice || agentSpeaking == null || NegotiatorVoiceBusy(voice.ttsVoice)) return;
            KeyValuePair<ExtractionPoint, int> first = negotiatorSpeech.First();
            // An entry whose point is gone or no longer held is removed, and nothing speaks on
            // this call.
            if (!first.Key || !NegotiatorHolds(first.Key)) { negotiatorSpeech.Remove(first.Key); return; }
            negotiatorSpeech.Remove(first.Key);
            string code = SemiFunc.LocaleGetCode();
            // Matches "ja" or any "ja-" region code, ignoring case; a null locale code gives false
            // through the ?. and == true.
            bool japanese = string.Equals(code, "ja", StringComparison.OrdinalIgnoreCase) || code?.StartsWith("ja-", StringComparison.OrdinalIgnoreCase) == true;
            // The entry is already removed, so if Reserve fails here that line is lost rather than
            // retried.
            if (!negotiatorSpeechCooldown.Reserve(negotiatorSelected, Time.timeAsDouble)) return;
            negotiatorSpeech.Clear();
            // negotiatorHoldVoice is cleared again by ResetNegotiatorHeightStage and
            // InterruptNegotiatorHeight.
            negotiatorHoldVoice = voice.ttsVoice;
            SendRoleSpeech(player, NegotiatorRules.Speech(japanese, first.Value), japanese ? "ja-JP" : "en-US");
        }
        /// <summary>
        /// Resolves every reflected field and method the tick code later reads and discards the
        /// results. It then installs the gate transpiler on the contact component's SupportUpdate
        /// and InteractionRegister.
        /// </summary>
        void InitializeNegotiatorHeight()
        {
            foreach (string field in new[] { "extractionFloor", "beams", "smallPumpkin", "mediumPumpkin", "bigPumpkin" }) _ = RequiredField(typeof(ExtractionHalloweenTower), field);
            foreach (string field in new[] { "firstLevelHeight", "fifteenthLevelHeight" }) _ = RequiredField(typeof(ExtractionHalloweenBeams), field);
            foreach (string field in new[] { "supports", "contacts", "interactionVersion" }) _ = RequiredField(typeof(ExtractionHalloweenContact), field);
            _ = RequiredMethod(typeof(ExtractionHalloweenContact), "SupportIsCurrent");
            _ = RequiredMethod(typeof(ExtractionHalloweenContact), "IsSettled");
            _ = RequiredMethod(typeof(ExtractionHalloweenTower), "RewardBounds");
            _ = RequiredMethod(typeof(ExtractionHalloweenReward), "PumpkinsSplit");
            foreach (string name in new[] { "SupportUpdate", "InteractionRegister" })
                negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionHalloweenContact), name),
                    transpiler: new HarmonyMethod(typeof(Plugin), nameof(NegotiatorHeightContactTranspiler)));
        }
        /// <summary>
        /// Turns each call to GameEventIsHalloween into ldarg.0 plus a call to
        /// NegotiatorHeightContactAllowed, so the gate receives the contact instance. The matched
        /// instruction object is reused, which keeps any labels or blocks attached to it. The
        /// method is an iterator, so the count check and throw run only after Harmony has read
        /// every instruction, and a method with zero or several matches makes patching fail.
        /// </summary>
        static IEnumerable<CodeInstruction> NegotiatorHeightContactTranspiler(IEnumerable<CodeInstruction> source)
        {
            int matches = 0;
            foreach (var instruction in source)
            {
                if (instruction.Calls(AccessTools.Method(typeof(SemiFunc), "GameEventIsHalloween")))
                {
                    matches++;
                    // In these instance methods argument 0 is the contact itself, which becomes
                    // the argument of the replacement call.
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Plugin), nameof(NegotiatorHeightContactAllowed)));
                    continue;
                }
                yield return instruction;
            }
            if (matches != 1) throw new InvalidOperationException("Negotiator stack contact gate changed.");
        }
        /// <summary>
        /// Passes during the real Halloween event. Otherwise it needs all of these: authority,
        /// being in a level, a selected negotiator, and a contact that this plugin registered.
        /// </summary>
        static bool NegotiatorHeightContactAllowed(ExtractionHalloweenContact contact)
        {
            return SemiFunc.GameEventIsHalloween() || (Current && Current.NegotiatorAuthority && SemiFunc.RunIsLevel() &&
                Current.negotiatorSelected != null && Current.negotiatorHeightContacts.Contains(contact));
        }
        /// <summary>
        /// Clears per-point progress and the registered contact set; contact components already
        /// added to objects stay on them.
        /// </summary>
        void ResetNegotiatorHeightStage()
        {
            negotiatorHeights.Clear();
            negotiatorHeightContacts.Clear();
            negotiatorHeightReadySpeech.Reset();
            negotiatorHoldVoice = null;
        }
        /// <summary>
        /// Needs a live owner, native permission and expression 3 active on that owner.
        /// </summary>
        bool NegotiatorHeightEnabled(PlayerAvatar owner)
        {
            return owner && native.CanUse(owner) && native.ExpressionActive(owner, 3);
        }
        /// <summary>
        /// Goes further than an interrupt: it also resets reward retries and zeroes both timers, so
        /// the next enabled tick evaluates at once.
        /// </summary>
        static void DisableNegotiatorHeight(NegotiatorHeightPoint state)
        {
            state.Rules.Disable();
            state.Notice.Reset();
            state.UnresolvedNotice.Reset();
            state.Stationary.Clear();
            state.Departure.Reset();
            state.RewardRetry.Reset();
            state.Next = state.NextRefresh = 0;
        }
        /// <summary>
        /// True while a departure is pending, or while the holder was inside with a qualified
        /// stack, as long as no award has been given. &amp;&amp; binds before ||, so Awarded limits
        /// both cases.
        /// </summary>
        bool NegotiatorHeightPending(ExtractionPoint point)
        {
            if (!point || !NegotiatorHeightEnabled(NegotiatorAlive()) ||
                !negotiatorHeights.TryGetValue(point, out NegotiatorHeightPoint state)) return false;
            return (state.Departure.Pending || state.Departure.WasInside && state.Rules.HasQualified) &&
                !state.Rules.Awarded;
        }
        /// <summary>
        /// Stops progress on every point but keeps reward retry state and timers, unlike
        /// DisableNegotiatorHeight.
        /// </summary>
        void InterruptNegotiatorHeight()
        {
            negotiatorHoldVoice = null;
            foreach (NegotiatorHeightPoint state in negotiatorHeights.Values)
            {
                state.Rules.Interrupt();
                state.Notice.Reset();
                state.UnresolvedNotice.Reset();
                state.Stationary.Clear();
                state.Departure.Reset();
            }
        }
        /// <summary>
        /// Per-point step. It gates on context, throttles, gathers the connected valuables on the
        /// tower floor, builds a support graph, and measures the stack. It then feeds Departure,
        /// which decides when to pay out, and handles the reward and speech.
        /// </summary>
        void TickNegotiatorHeight(ExtractionPoint point)
        {
            PlayerAvatar owner = NegotiatorAlive();
            // A state entry is created only when a live owner exists, so points never ticked with
            // an owner stay out of the map.
            if (!negotiatorHeights.TryGetValue(point, out NegotiatorHeightPoint state))
            {
                if (!owner) return;
                state = new NegotiatorHeightPoint();
                negotiatorHeights.Add(point, state);
            }
            if (!NegotiatorHeightEnabled(owner)) { DisableNegotiatorHeight(state); return; }
            bool inside = owner && NegotiatorInside(point, owner);
            if (state.Rules.Awarded)
            {
                if (inside) LogNegotiatorHeightState(point, state, "already-awarded");
                return;
            }
            // CanTrack is told whether something is already in progress (a pending departure or a
            // qualified stack), so the extraction state can keep an active attempt alive.
            if (!owner || !mapReady || Time.timeScale <= 0 || !SemiFunc.RunIsLevel() ||
                System.Convert.ToBoolean(negotiatorIsShop.GetValue(point)) ||
                !NegotiatorHeightExtractionRules.CanTrack(System.Convert.ToInt32(negotiatorState.GetValue(point)),
                    state.Departure.Pending || state.Rules.HasQualified))
            {
                if (inside) LogNegotiatorHeightState(point, state, "context-blocked",
                    "state=" + System.Convert.ToInt32(negotiatorState.GetValue(point)) + " mapReady=" + mapReady);
                state.Rules.Interrupt();
                state.Notice.Reset();
                state.UnresolvedNotice.Reset();
                state.Stationary.Clear();
                state.Departure.Reset();
                return;
            }
            // Exiting means the holder was inside at the last observation and is now outside. Such
            // ticks skip the throttle so the departure is seen at once.
            bool exiting = !inside && state.Departure.WasInside;
            // Outside with nothing pending, there is nothing to evaluate.
            if (!inside && !exiting && !state.Departure.Pending) return;
            bool entering = inside && !state.Departure.WasInside;
            double now = Time.timeAsDouble;
            // Scans are throttled to one every 0.2 s: a scan at 10.0 sets Next to 10.2, so a tick
            // at 10.1 is skipped unless it is an entry or an exit.
            if (!exiting && !entering && now < state.Next) return;
            state.Next = now + 0.2;
            ExtractionHalloweenTower tower = point.GetComponent<ExtractionHalloweenTower>();
            // When the tower is missing, or its own moon reward is accepted or used, tracking
            // stops for this point.
            if (!tower || (bool)negotiatorMoonAccepted.GetValue(tower) || (bool)negotiatorMoonUsed.GetValue(tower))
            {
                LogNegotiatorHeightState(point, state, "native-tower-unavailable-or-used");
                state.Rules.Interrupt(); state.Notice.Reset();
                state.UnresolvedNotice.Reset(); state.Stationary.Clear(); state.Departure.Reset();
                return;
            }
            BoxCollider floor = FieldValue<BoxCollider>(tower, "extractionFloor");
            ExtractionHalloweenBeams beams = FieldValue<ExtractionHalloweenBeams>(tower, "beams");
            if (!floor || !beams)
            {
                LogNegotiatorHeightState(point, state, "missing-floor-or-beams");
                state.Rules.Interrupt(); state.Notice.Reset();
                state.UnresolvedNotice.Reset(); state.Stationary.Clear(); state.Departure.Reset();
                return;
            }
            float required = NegotiatorHeightRules.RequiredHeight(FieldValue<float>(beams, "firstLevelHeight"),
                FieldValue<float>(beams, "fifteenthLevelHeight"), SemiFunc.RunGetLevelsCompleted());
            // The search height is the larger of the required height and the fifteenth-level
            // height, plus 2. Example: required 3.5 and fifteenth level 6 give a search height of
            // 8.
            List<PhysGrabObject> seeds = NegotiatorHeightObjects(floor,
                Mathf.Max(required, FieldValue<float>(beams, "fifteenthLevelHeight")) + 2);
            // Walks outward from the seed objects through neighbours that rest on one another, up
            // to 512 objects; complete reports whether the walk finished.
            List<PhysGrabObject> objects = NegotiatorHeightDiscoveryRules.Connected(seeds,
                NegotiatorHeightNeighbors, NegotiatorHeightCandidate, 512, out bool complete);
            var nodes = new List<NegotiatorHeightRules.Node>();
            var contacts = new List<ExtractionHalloweenContact>();
            bool ready = complete;
            int unsettled = 0;
            foreach (PhysGrabObject phys in objects)
            {
                ValuableObject value = phys.GetComponent<ValuableObject>();
                // Applies the same filter as NegotiatorHeightCandidate: valuables only, no
                // pumpkins and no items.
                if (!value || phys.GetComponent<ExtractionHalloweenPumpkin>() || phys.GetComponent<ItemAttributes>()) continue;
                ExtractionHalloweenContact contact = phys.GetComponent<ExtractionHalloweenContact>();
                if (!contact) contact = phys.gameObject.AddComponent<ExtractionHalloweenContact>();
                // The single | makes Add always run. A newly registered or disabled contact is
                // enabled and woken, and this pass is marked not ready because its contact data
                // has not been gathered yet.
                if (negotiatorHeightContacts.Add(contact) | !contact.enabled)
                {
                    contact.enabled = true;
                    phys.rb.WakeUp();
                    ready = false;
                }
                // Each contact keeps one stationary watcher across ticks, so settling is judged
                // over time and not from a single frame.
                if (!state.Stationary.TryGetValue(contact, out var watch))
                {
                    watch = new NegotiatorHeightStationary();
                    state.Stationary.Add(contact, watch);
                }
                bool settled = (bool)RequiredMethod(typeof(ExtractionHalloweenContact), "IsSettled").Invoke(contact, null);
                bool grabbed = phys.grabbed || phys.playerGrabbing.Count > 0;
                Vector3 after = phys.transform.position;
                // Squared thresholds: a linear speed up to 0.1 and an angular speed up to 0.2
                // count as held.
                bool held = phys.rb.velocity.sqrMagnitude <= 0.01f && phys.rb.angularVelocity.sqrMagnitude <= 0.04f;
                // Objects that have not settled are counted and left out, so nodes holds only
                // settled objects.
                if (!watch.Observe(settled, grabbed, held, after.x, after.y, after.z, now)) { ready = false; unsettled++; continue; }
                // Only enabled, active, solid colliders that belong to this object's own rigidbody
                // count toward its top.
                Collider[] colliders = phys.GetComponentsInChildren<Collider>()
                    .Where(c => c && c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger && c.attachedRigidbody == phys.rb).ToArray();
                if (colliders.Length == 0) { ready = false; continue; }
                // Top is measured from the floor's upper face: a collider top of 4.3 over a floor
                // top of 1.0 gives 3.3.
                float top = colliders.Max(c => c.bounds.max.y) - floor.bounds.max.y;
                // contacts and nodes stay parallel: index i names the same object in both, and
                // Supports stores these indices.
                contacts.Add(contact);
                nodes.Add(new NegotiatorHeightRules.Node { Id = value.GetInstanceID(), Top = top });
            }
            // Drops watchers whose contact was destroyed or whose object is no longer in the
            // connected set.
            foreach (ExtractionHalloweenContact contact in state.Stationary.Keys.Where(c => !c || !objects.Any(p => p.gameObject == c.gameObject)).ToArray())
                state.Stationary.Remove(contact);
            // Turns each contact's current supports into floor flags or links to the node
            // underneath.
            for (int i = 0; i < contacts.Count; i++)
                foreach (object support in ((IDictionary)RequiredField(typeof(ExtractionHalloweenContact), "supports").GetValue(contacts[i])).Values)
                {
                    if (!(bool)RequiredMethod(typeof(ExtractionHalloweenContact), "SupportIsCurrent").Invoke(contacts[i], new object[] { support })) continue;
                    System.Type type = support.GetType();
                    Collider raised = RequiredField(type, "collider").GetValue(support) as Collider;
                    if (!raised || (bool)RequiredField(type, "player").GetValue(support)) continue;
                    PhysGrabObject lower = raised.GetComponentInParent<PhysGrabObject>();
                    Vector3 contactPoint = (Vector3)RequiredField(type, "point").GetValue(support);
                    // The contact point is moved into the floor's local space around its centre
                    // and tested against half the floor size plus 0.01.
                    Vector3 local = floor.transform.InverseTransformPoint(contactPoint) - floor.center;
                    bool onFloor = Mathf.Abs(local.x) <= floor.size.x * 0.5f + 0.01f && Mathf.Abs(local.z) <= floor.size.z * 0.5f + 0.01f;
                    // && binds before ||, so touching the floor collider itself counts as grounded
                    // anywhere. Otherwise a static collider with no PhysGrabObject must be inside
                    // the footprint and no higher than the floor top plus padding plus 0.04.
                    if (raised == floor || (!raised.attachedRigidbody && !lower) && onFloor &&
                        contactPoint.y <= floor.bounds.max.y + FieldValue<float>(tower, "floorDetectionPadding") + 0.04f)
                        nodes[i].Floor = true;
                    else if (lower)
                    {
                        // A lower object becomes a support only if it is also a measured node on
                        // this tick.
                        int belowIndex = contacts.FindIndex(c => c.gameObject == lower.gameObject);
                        if (belowIndex >= 0) nodes[i].Supports.Add(belowIndex);
                    }
                }
            // Stack returns the indices of the stack nodes and the measured height, and its native
            // flag also gates readiness.
            int[] stackIndices = NegotiatorHeightRules.Stack(nodes, out float height, out bool native);
            ready = ready && native;
            // While the stack is unresolved, sleeping non-kinematic bodies are woken at most once
            // per second so their contact data refreshes.
            if (!native && now >= state.NextRefresh)
            {
                state.NextRefresh = now + 1;
                foreach (ExtractionHalloweenContact contact in contacts)
                {
                    Rigidbody body = contact.GetComponent<PhysGrabObject>().rb;
                    if (body && !body.isKinematic && body.IsSleeping()) body.WakeUp();
                }
            }
            // Only stack members that the tower has not yet rewarded and that still have a value
            // above zero are eligible.
            ValuableObject[] valuables = stackIndices.Select(i => contacts[i].GetComponent<ValuableObject>())
                .Where(v => v && !FieldValue<bool>(v, "halloweenTowerRewarded") && FieldValue<float>(v, "dollarValueCurrent") > 0).ToArray();
            // Lists every stack member as id:interactionVersion, so Departure can tell when the
            // stack changed.
            string identity = string.Join(",", stackIndices.Select(i => nodes[i].Id + ":" + FieldValue<uint>(contacts[i], "interactionVersion")));
            // Qualifying needs a finished walk, at least two stacked objects, one eligible
            // valuable and enough height.
            bool qualified = complete && stackIndices.Length >= 2 && valuables.Length > 0 && height >= required;
            bool speechBlocked = NegotiatorHeightSpeechBlocked(owner);
            // The reason reports the first check that failed, in this order.
            string reason = qualified ? speechBlocked ? "ready-speech-blocked" : "height-eligible" : objects.Count == 0 ? "no-valuables" :
                unsettled > 0 ? "objects-unsettled" : !native ? "support-unresolved" :
                stackIndices.Length < 2 ? "no-multiple-item-stack" : "height-shortfall";
            LogNegotiatorHeightState(point, state, reason,
                "seed=" + seeds.Count + " candidates=" + objects.Count + " unsettled=" + unsettled +
                " grounded=" + nodes.Count(n => n.Floor) + " stack=" + stackIndices.Length +
                " measured=" + height.ToString("F2", CultureInfo.InvariantCulture) +
                " required=" + required.ToString("F2", CultureInfo.InvariantCulture) +
                " speechBlocked=" + speechBlocked);
            bool depart = state.Departure.Observe(inside, qualified, identity, now, state.Rules, speechBlocked);
            // Clears the retry state whenever nothing is pending, so each new departure starts its
            // attempts fresh.
            if (!state.Departure.Pending) state.RewardRetry.Reset();
            // Attempt runs the reward closure; a failure logs a warning at most once every 10 s.
            if (depart && state.RewardRetry.Attempt(now, () =>
            {
                bool restored = TryNegotiatorHeightReward(tower, floor, valuables, height, state.Rules);
                if (!restored && now >= state.NextRewardLog)
                {
                    state.NextRewardLog = now + 10;
                    Logger.LogWarning("[Negotiator height] Reward pending; extraction held. point=" +
                        point.GetInstanceID() + " reason=" + negotiatorHeightRewardFailure);
                }
                return restored;
            }))
            {
                Logger.LogInfo("[Negotiator height] Reward spawned successfully; point=" + point.GetInstanceID());
                SendRoleSpeech(owner, ExplanationJapanese ? "受け取り完了" : "Bonus received",
                    ExplanationJapanese ? "ja-JP" : "en-US");
                state.Departure.Reset();
                state.Rules.Interrupt();
            }
            // SpeechText returns null when the departure has no line to say.
            string departureSpeech = NegotiatorHeightDeparture.SpeechText(state.Departure.Speech, ExplanationJapanese);
            if (departureSpeech != null)
                SendRoleSpeech(owner, departureSpeech, ExplanationJapanese ? "ja-JP" : "en-US");
            // Outside the point, both notices reset, and the ready and shortfall speech below only
            // run while the holder is inside.
            if (!inside) { state.Notice.Reset(); state.UnresolvedNotice.Reset(); return; }
            if (!speechBlocked && negotiatorHeightReadySpeech.TryTake(state.Rules, now))
                SendRoleSpeech(owner, ExplanationJapanese ? "高さボーナスを満たした" : "Height bonus ready", ExplanationJapanese ? "ja-JP" : "en-US");
            // Sorting by id makes the layout signature independent of scan order, so Notice sees
            // only real changes.
            string structure = string.Join(",", Enumerable.Range(0, nodes.Count)
                .OrderBy(i => nodes[i].Id)
                .Select(i => nodes[i].Id + ":" + nodes[i].Floor + ":" + string.Join("/", nodes[i].Supports.Select(j => nodes[j].Id).Distinct().OrderBy(id => id))));
            if (state.UnresolvedNotice.Observe(objects.Count > 0 && !ready && !qualified && !state.Rules.HasQualified, speechBlocked, now))
                Logger.LogInfo("[Negotiator height] Unresolved support; point=" + point.GetInstanceID() +
                    " candidates=" + objects.Count + " settled=" + nodes.Count + " connected=" + stackIndices.Length + " complete=" + complete);
            // The shortfall gets the missing height: a required 3.5 over a measured 2.9 passes
            // 0.6.
            if (state.Notice.Ready(ready, structure, height, now) && !qualified && !state.Rules.HasQualified && !speechBlocked)
            {
                string shortfall = state.Rules.Shortfall(required - height, now, ExplanationJapanese);
                if (shortfall != null) SendRoleSpeech(owner, shortfall, ExplanationJapanese ? "ja-JP" : "en-US");
            }
        }
        /// <summary>
        /// Accepts only live, spawned, active valuables with a rigidbody, excluding pumpkins and
        /// items.
        /// </summary>
        bool NegotiatorHeightCandidate(PhysGrabObject phys)
        {
            return phys && phys.gameObject.activeInHierarchy && phys.rb && !FieldValue<bool>(phys, "dead") &&
                FieldValue<bool>(phys, "spawned") && phys.GetComponent<ValuableObject>() &&
                !phys.GetComponent<ExtractionHalloweenPumpkin>() && !phys.GetComponent<ItemAttributes>();
        }
        /// <summary>
        /// Repeats the same reason at most every 30 s and allows a new one 5 s after the last log.
        /// Example: "a" logs at 0 and sets the wait to 5; "a" again at 5 sets it to 35. A different
        /// reason before the wait ends is dropped.
        /// </summary>
        void LogNegotiatorHeightState(ExtractionPoint point, NegotiatorHeightPoint state, string reason, string detail = "")
        {
            double now = Time.timeAsDouble;
            if (now < state.NextDiagnostic) return;
            state.NextDiagnostic = now + (state.Diagnostic == reason ? 30 : 5);
            state.Diagnostic = reason;
            Logger.LogInfo("[Negotiator height] point=" + point.GetInstanceID() + " status=" + reason + " " + detail);
        }
        /// <summary>
        /// Makes sure the object has a contact that is enabled and registered, and wakes the body
        /// only when the contact was newly registered or re-enabled.
        /// </summary>
        ExtractionHalloweenContact TrackNegotiatorHeightContact(PhysGrabObject phys)
        {
            ExtractionHalloweenContact contact = phys.GetComponent<ExtractionHalloweenContact>();
            if (!contact) contact = phys.gameObject.AddComponent<ExtractionHalloweenContact>();
            bool added = negotiatorHeightContacts.Add(contact);
            bool enable = !contact.enabled;
            contact.enabled = true;
            if (added | enable) phys.rb.WakeUp();
            return contact;
        }
        /// <summary>
        /// Tells whether any current, non-player support of upper lies on a collider under the
        /// lower object.
        /// </summary>
        bool NegotiatorHeightSupports(ExtractionHalloweenContact upper, PhysGrabObject lower)
        {
            foreach (object support in ((IDictionary)RequiredField(typeof(ExtractionHalloweenContact), "supports").GetValue(upper)).Values)
            {
                if (!(bool)RequiredMethod(typeof(ExtractionHalloweenContact), "SupportIsCurrent").Invoke(upper, new object[] { support })) continue;
                System.Type type = support.GetType();
                if ((bool)RequiredField(type, "player").GetValue(support)) continue;
                if (RequiredField(type, "collider").GetValue(support) is Collider collider && collider &&
                    collider.GetComponentInParent<PhysGrabObject>() == lower) return true;
            }
            return false;
        }
        /// <summary>
        /// A lazy iterator, so the tracking side effects happen only as Connected reads it. It goes
        /// through the contact's touching colliders and yields candidate objects when either one
        /// rests on the other; both contacts get registered on the way.
        /// </summary>
        IEnumerable<PhysGrabObject> NegotiatorHeightNeighbors(PhysGrabObject phys)
        {
            ExtractionHalloweenContact contact = TrackNegotiatorHeightContact(phys);
            foreach (object support in ((IDictionary)RequiredField(typeof(ExtractionHalloweenContact), "contacts").GetValue(contact)).Values)
            {
                if (!(bool)RequiredMethod(typeof(ExtractionHalloweenContact), "SupportIsCurrent").Invoke(contact, new object[] { support })) continue;
                System.Type type = support.GetType();
                if ((bool)RequiredField(type, "player").GetValue(support)) continue;
                Collider collider = RequiredField(type, "collider").GetValue(support) as Collider;
                PhysGrabObject other = collider ? collider.GetComponentInParent<PhysGrabObject>() : null;
                if (!NegotiatorHeightCandidate(other)) continue;
                ExtractionHalloweenContact otherContact = TrackNegotiatorHeightContact(other);
                if (NegotiatorHeightSupports(contact, other) || NegotiatorHeightSupports(otherContact, phys))
                    yield return other;
            }
        }
    }
}
