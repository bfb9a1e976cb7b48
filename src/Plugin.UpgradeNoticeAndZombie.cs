/*
 * Adds two features to the plugin: spoken notices when a player whose role carries an upgrade
 * penalty uses a stat upgrade item, and a zombie role whose dead head damages enemies and the
 * players holding it. For the notices, a Harmony prefix and postfix around each upgrade item's
 * Upgrade method take a before/after snapshot into a pending list, and a per-tick method confirms
 * each entry against the hidden-upgrade ledgers before speaking it. For the zombie, a tick grants
 * and later removes a death-head battery bonus and pulses overlap damage, a contact callback
 * applies impact damage and stun, and a transpiler sends the death head's jump charge through
 * ZombieAdvanceJump. A per-player gate also reads wide-eye crystal and pupil state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Patches the four upgrade item types under one Harmony id. If patching any type throws,
        /// every patch under that id is removed and only a warning is logged, so no type is left
        /// patched on its own.
        /// </summary>
        private void InitializeUpgradePenaltyNotice()
        {
            try
            {
                upgradePenaltyNoticePatches = new Harmony(
                    "Guest-Role.UpgradePenaltyNotice");
                foreach (Type type in new[]
                {
                    typeof(ItemUpgradePlayerHealth),
                    typeof(ItemUpgradePlayerSprintSpeed),
                    typeof(ItemUpgradePlayerGrabStrength),
                    typeof(ItemUpgradePlayerEnergy)
                })
                    upgradePenaltyNoticePatches.Patch(
                        AccessTools.Method(type, "Upgrade"),
                        prefix: new HarmonyMethod(
                            typeof(Plugin),
                            nameof(UpgradePenaltyUsePrefix)),
                        postfix: new HarmonyMethod(
                            typeof(Plugin),
                            nameof(UpgradePenaltyUsePostfix)));
            }
            catch (Exception e)
            {
                upgradePenaltyNoticePatches?.UnpatchSelf();
                Logger.LogWarning(
                    "Upgrade penalty notifications unavailable: " + e);
            }
        }

        /// <summary>
        /// Maps an owner id and stat kind to a role code and a notice limit, checking in order so
        /// the first matching role wins (for Speed, the tank rule is tested before the assassin).
        /// Returns -1 with limit 0 when no noticed role applies, which makes BeginUpgradePenaltyUse
        /// skip the use. The tick calls this again and drops a pending notice if the code or limit
        /// has changed.
        /// </summary>
        private int UpgradeNoticeRole(
            string id,
            string kind,
            out int limit)
        {
            // Branches that don't set the limit keep this value of 1; only tank Speed and eater
            // Strength use 2.
            limit = 1;
            if (kind == "Speed" && id == tankRules.Selected)
            {
                limit = 2;
                return 2;
            }
            if (kind == "Speed" && id == assassinSelected)
                return 6;
            if (kind == "Strength" && id == eaterSelected)
            {
                limit = 2;
                return 10;
            }
            if (kind == "Stamina" && id == negotiatorSelected)
                return 13;
            if (kind == "Stamina" && id == shamanSelected)
                return 22;
            if (kind == "Stamina" && id == riderSelected)
                return 25;
            if (kind == "Health" && id == gunKataSelected)
                return 17;
            if (kind == "Health" && id == mimicSelected)
                return 19;
            if (kind == "Health" && id == mageSelected)
                return 15;
            if (kind == "Health" && id == batterySelected)
                return 18;
            limit = 0;
            return -1;
        }

        /// <summary>
        /// Searches the restricted-upgrade ledgers, then the agent ledgers, then the eight role
        /// fields, and returns the first non-null one for this player and kind. Returns null when
        /// none is bound to the current values table.
        /// </summary>
        private AgentUpgradeLedger UpgradeNoticeLedger(
            string id,
            string kind)
        {
            // The table is fetched fresh on each call, so a ledger still pointing at a table from
            // an earlier StatsManager does not match.
            Dictionary<string, int> values = KingValues(
                StatsManager.instance,
                kind);
            return restrictedUpgrades.Select(e => e.Ledger)
                .Concat(agentUpgradeLedgers)
                .Concat(new[]
                {
                    assassinRoleHealth,
                    mageHealth,
                    batteryHealth,
                    mimicHealth,
                    negotiatorStamina,
                    shamanStamina,
                    riderStamina,
                    jetStrength
                })
                .FirstOrDefault(x => x != null && x.Player == id
                    && x.Upgrade == kind
                    // Only a ledger bound to the current values table counts.
                    && ReferenceEquals(x.Values, values));
        }

        /// <summary>
        /// Returns the Applied count of the first current king entry for this player and kind, or 0
        /// when there is none. It is captured at use time, and a change before confirmation cancels
        /// the notice.
        /// </summary>
        private int UpgradeNoticeKingApplied(
            string id,
            string kind)
        {
            return kingUpgrades.FirstOrDefault(e => e.Player == id
                && e.Kind == kind && KingEntryCurrent(e))?.Applied ?? 0;
        }

        /// <summary>
        /// Adds the visible stat value, clamped at 0, to the ledger's hidden amount, using long to
        /// avoid int overflow. For example, visible 3 plus hidden 2 gives 5; visible -1 with no
        /// ledger gives 0, and an id missing from the table counts as 0.
        /// </summary>
        private long UpgradeNoticeTotal(UpgradePenaltyUse use)
        {
            use.Values.TryGetValue(use.Id, out int value);
            return (long)Math.Max(0, value) + (long)(UpgradeNoticeLedger(
                use.Id,
                use.Kind)?.Hidden ?? 0);
        }

        /// <summary>
        /// Runs before the game's Upgrade. Returns null, meaning no notice, unless this client has
        /// authority, the level is generated, the game is in the Main state, and the item was
        /// toggled by a usable player who has an id and a noticed role. Otherwise it snapshots
        /// everything the postfix and the tick later compare against.
        /// </summary>
        private UpgradePenaltyUse BeginUpgradePenaltyUse(
            Component item,
            MethodBase method)
        {
            if (!UpgradeNoticeAuthority || item == null
                || LevelGenerator.Instance == null
                || !LevelGenerator.Instance.Generated
                || GameDirector.instance == null
                || GameDirector.instance.currentState
                    != GameDirector.gameState.Main)
            {
                return null;
            }
            var toggle = item.GetComponent<ItemToggle>();
            // The using player is resolved from the photon id stored on the item's ItemToggle. An
            // item without a toggle yields no player and no notice.
            PlayerAvatar player = toggle != null
                ? SemiFunc.PlayerAvatarGetFromPhotonID(
                    FieldValue<int>(toggle, "playerTogglePhotonID"))
                : null;
            if (player == null || !native.CanUse(player))
                return null;
            string id = native.Id(player);
            if (string.IsNullOrEmpty(id))
                return null;
            // The kind comes from the patched method's declaring type. Anything other than Health,
            // Speed or Strength becomes Stamina, which covers ItemUpgradePlayerEnergy.
            string kind =
                method.DeclaringType == typeof(ItemUpgradePlayerHealth)
                    ? "Health"
                    : method.DeclaringType
                        == typeof(ItemUpgradePlayerSprintSpeed)
                        ? "Speed"
                        : method.DeclaringType
                            == typeof(ItemUpgradePlayerGrabStrength)
                            ? "Strength"
                            : "Stamina";
            int role = UpgradeNoticeRole(id, kind, out int limit);
            if (role < 0)
                return null;
            // Both deadlines use unscaled time, so a paused game still lets them expire: 3 s to
            // confirm the use, 20 s to deliver the notice. Room, Stage and Values are kept so a
            // later change of room, level or stats table can be detected.
            var use = new UpgradePenaltyUse
            {
                Player = player,
                Id = id,
                Kind = kind,
                Role = role,
                Limit = limit,
                Values = KingValues(StatsManager.instance, kind),
                Room = native.Room,
                Stage = LevelGenerator.Instance,
                KingApplied = UpgradeNoticeKingApplied(id, kind),
                VerifyDeadline = Time.unscaledTime + 3f,
                Deadline = Time.unscaledTime + 20f
            };
            // Before is computed only after the object exists, because UpgradeNoticeTotal reads
            // Values, Id and Kind from it.
            use.Before = UpgradeNoticeTotal(use);
            return use;
        }

        /// <summary>
        /// Runs after Upgrade and does nothing if the values table was replaced during the call,
        /// since the before and after totals would then come from different tables. Only a positive
        /// Remaining is queued for the tick.
        /// </summary>
        private void EndUpgradePenaltyUse(UpgradePenaltyUse use)
        {
            if (use == null || !UpgradeNoticeAuthority || !ReferenceEquals(use.Values, KingValues(
                    StatsManager.instance,
                    use.Kind)))
                return;
            use.After = UpgradeNoticeTotal(use);
            use.Remaining = UpgradePenaltyNoticeRules.Remaining(
                use.Before,
                use.After,
                use.Limit,
                false);
            if (use.Remaining > 0)
                upgradePenaltyUses.Add(use);
        }

        /// <summary>
        /// Static Harmony prefix that forwards to the live Current instance. Exceptions are caught
        /// and logged so a failed capture does not escape into the game's Upgrade call; __state
        /// then stays null and the postfix ignores it.
        /// </summary>
        private static void UpgradePenaltyUsePrefix(
            Component __instance,
            MethodBase __originalMethod,
            out UpgradePenaltyUse __state)
        {
            __state = null;
            Plugin plugin = Current;
            if (plugin == null)
                return;
            try
            {
                __state = plugin.BeginUpgradePenaltyUse(
                    __instance,
                    __originalMethod);
            }
            catch (Exception e)
            {
                plugin.Logger.LogWarning(
                    "Upgrade notice capture: " + e.GetBaseException()
                        .Message);
            }
        }

        /// <summary>
        /// __state carries the capture from the matching prefix of the same call. A null value is
        /// dropped inside EndUpgradePenaltyUse.
        /// </summary>
        private static void UpgradePenaltyUsePostfix(
            UpgradePenaltyUse __state)
        {
            Plugin plugin = Current;
            if (plugin == null)
                return;
            try
            {
                plugin.EndUpgradePenaltyUse(__state);
            }
            catch (Exception e)
            {
                plugin.Logger.LogWarning(
                    "Upgrade notice completion: " + e.GetBaseException()
                        .Message);
            }
        }

        /// <summary>
        /// Each tick first drops any pending use whose player is gone, whose room, level or values
        /// table changed, whose owner disconnected, whose role code or limit changed, or whose 20 s
        /// deadline has passed. An unconfirmed use then needs a matching ledger within 3 s. A
        /// confirmed use is spoken once nothing else is queued or spoken for that player.
        /// </summary>
        private void TickUpgradePenaltyNoticesSafely()
        {
            try
            {
                if (!UpgradeNoticeAuthority)
                {
                    upgradePenaltyUses.Clear();
                    return;
                }
                // At most one notice is spoken per player per tick; further uses for the same
                // player stay queued for later ticks.
                var delivered = new HashSet<string>();
                // The loop runs over a copy, so removing entries inside the loop is allowed.
                foreach (UpgradePenaltyUse use in upgradePenaltyUses.ToArray())
                {
                    if (!use.Player || use.Room != native.Room
                        || use.Stage != LevelGenerator.Instance
                        || !ReferenceEquals(use.Values, KingValues(
                            StatsManager.instance,
                            use.Kind))
                        || RoleOwnerDisconnected(use.Id)
                        || UpgradeNoticeRole(use.Id, use.Kind, out int role)
                            != use.Role || role != use.Limit
                        || Time.unscaledTime > use.Deadline)
                    {
                        upgradePenaltyUses.Remove(use);
                        continue;
                    }
                    if (!use.Confirmed)
                    {
                        // A change in the king count or a missed 3 s window cancels the notice
                        // instead of confirming it.
                        if (UpgradeNoticeKingApplied(use.Id, use.Kind)
                            != use.KingApplied
                            || Time.unscaledTime > use.VerifyDeadline)
                        {
                            upgradePenaltyUses.Remove(use);
                            continue;
                        }
                        AgentUpgradeLedger confirmed = UpgradeNoticeLedger(
                            use.Id,
                            use.Kind);
                        // The use stays unconfirmed, and is retried on the next tick, while there
                        // is no ledger or its Hidden value is still below the After total.
                        if (confirmed == null || confirmed.Hidden < use.After)
                            continue;
                        use.Confirmed = true;
                    }
                    // Delivery waits, without dropping the use, while the player can't act, time
                    // is paused, or a role announcement or explanation is pending for this player.
                    if (!native.CanUse(use.Player) || Time.timeScale <= 0f
                        || delivered.Contains(use.Id)
                        || roleAnnouncements.Any(
                            x => x.Id == use.Id)
                        || explanationRequests.Any(
                            x => x.Assignment.Id == use.Id))
                        continue;
                    // The notice is spoken only when the voice chat and its TTS voice exist and
                    // the reflected speaking flag reads false. Otherwise the use waits and may
                    // reach its 20 s deadline.
                    var voice = roleVoiceChat?.GetValue(use.Player)
                        as PlayerVoiceChat;
                    if (voice != null && voice.ttsVoice
                        && agentSpeaking != null
                        && !(bool)agentSpeaking.GetValue(voice.ttsVoice))
                    {
                        // The use is removed before speaking, so a throw in SendRoleSpeech cannot
                        // cause a repeat; the catch below clears the queue anyway.
                        upgradePenaltyUses.Remove(use);
                        delivered.Add(use.Id);
                        SendRoleSpeech(use.Player, UpgradePenaltyNoticeRules.Text(
                                use.Remaining,
                                ExplanationJapanese),
                            ExplanationJapanese ? "ja-JP" : "en-US");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure drops every pending use rather than retrying it.
                upgradePenaltyUses.Clear();
                Logger.LogWarning(
                    "Upgrade notifications stopped for pending uses: "
                        + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// True only when all five reflected members resolved. RoleWideEyes returns null when this
        /// is false.
        /// </summary>
        private static bool WideEyeCrystalApiReady
        {
            get
            {
                return wideEyePupilActive != null
                    && wideEyePupilTimer != null
                    && wideEyePupilPriority != null
                    && wideEyePupilMultiplier != null
                    && wideEyeGrabbedObject != null;
            }
        }

        /// <summary>
        /// Turns missing reflected members into an exception for the caller.
        /// </summary>
        private static void ValidateWideEyeCrystalGuard()
        {
            if (!WideEyeCrystalApiReady)
                throw new MissingMemberException(
                    "Wide-eye crystal guard native API changed.");
        }

        private void ClearWideEyeCrystalGuards()
        {
            wideEyeCrystalGuards.Clear();
            wideEyeCrystalRoom = wideEyeCrystalStage = null;
        }

        /// <summary>
        /// Returns null when the gate can't be evaluated. Otherwise it feeds the player's
        /// WideEyeCrystalGate with the current time, whether a crystal chunk is grabbed or the
        /// pupil override matches, and whether the Crazy expression is active (null if the avatar
        /// has none). Gates are kept per player and wiped when the room or level instance changes.
        /// </summary>
        private bool? RoleWideEyes(PlayerAvatar player)
        {
            if (player == null || !WideEyeCrystalApiReady || native == null)
                return null;
            if (!ReferenceEquals(wideEyeCrystalRoom, native.Room)
                || !ReferenceEquals(
                    wideEyeCrystalStage,
                    LevelGenerator.Instance))
            {
                ClearWideEyeCrystalGuards();
                wideEyeCrystalRoom = native.Room;
                wideEyeCrystalStage = LevelGenerator.Instance;
            }
            // Unity's overloaded == makes destroyed avatars compare equal to null, so this removes
            // keys for destroyed players.
            foreach (PlayerAvatar stale in wideEyeCrystalGuards.Keys.Where(
                p => p == null).ToArray())
                wideEyeCrystalGuards.Remove(stale);
            if (!wideEyeCrystalGuards.TryGetValue(
                player,
                out WideEyeCrystalGate state))
                wideEyeCrystalGuards[player] = state =
                    new WideEyeCrystalGate();

            PhysGrabber grabber = player.physGrabber;
            PhysGrabObject grabbedObject = grabber != null
                ? wideEyeGrabbedObject.GetValue(grabber)
                    as PhysGrabObject
                : null;
            // The grab only counts if the grabber is grabbing and the grabbed object has a
            // ValuableDesertEnergyCrystalChunk component.
            bool grabbedCrystal = grabber != null && grabber.grabbed
                && grabbedObject != null && grabbedObject
                    .GetComponent<ValuableDesertEnergyCrystalChunk>();
            // The pupils count if the active flag is set or the timer is positive, with priority 4
            // and a multiplier within 0.001 of 3.0 to allow for float error.
            bool crazyPupils = ((bool)wideEyePupilActive.GetValue(player)
                    || (float)wideEyePupilTimer.GetValue(player) > 0f)
                && (int)wideEyePupilPriority.GetValue(player) == 4
                && Math.Abs(
                    (float)wideEyePupilMultiplier.GetValue(player) - 3f)
                    < 0.001f;

            var expressions = player.playerExpression != null
                ? player.playerExpression.expressions
                : null;
            // Finds the expression named Crazy, ignoring case and surrounding spaces; -1 means
            // there is none.
            int crazyExpression = expressions == null
                ? -1
                : expressions.FindIndex(e => e != null && string.Equals(
                    e.expressionName?.Trim(),
                    "Crazy",
                    StringComparison.OrdinalIgnoreCase));
            bool? expressionActive = crazyExpression >= 0
                ? native.ExpressionActive(player, crazyExpression)
                : (bool?)null;
            return state.Read(
                Time.timeAsDouble,
                grabbedCrystal || crazyPupils,
                expressionActive);
        }

        /// <summary>
        /// The impact threshold is limited to 0.1–50 m/s. If any reflected zombie member is null,
        /// zombieError is set; that turns ZombieActive false, makes TickZombieSafely return at
        /// once, and skips installing the jump patch.
        /// </summary>
        private void InitializeZombie()
        {
            zombieImpactSpeed = Config.Bind("Zombie", "StrongImpactSpeed", 2f,
                new ConfigDescription(
                    "Head pre-impact speed must exceed this (m/s) for 30 contact damage and 2s stun. Clown/Trudge are excluded from stun. Default follows the native enemy-object collision speed gate.",
                    new AcceptableValueRange<float>(.1f, 50f)));
            if (new[]
                {
                    burgerHeadSetup, burgerHeadTriggered, burgerHeld,
                    bladerEnemyBody, agentEnemyHealth,
                    agentEnemyDead, agentEnemyDying, agentEnemySpawned,
                    zombiePreviousVelocity
                }.Any(f => f == null))
            {
                zombieError = "Zombie native API changed.";
                Logger.LogError(zombieError);
            }
            if (zombieError == null) InitializeZombieJump();
        }

        /// <summary>
        /// Requires, among other things, that zombieRoom is the same object as native.Room.
        /// </summary>
        private bool ZombieActive
        {
            get
            {
                return enabled && hostReady && mapReady && modEnabled.Value
                    && zombieError == null && zombieSelected != null
                    && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                    && ReferenceEquals(zombieRoom, native.Room);
            }
        }

        /// <summary>
        /// Re-selecting the same id does nothing. Otherwise combat state and the previous bonus are
        /// cleared before switching, and null deselects.
        /// </summary>
        private void SelectZombie(string id)
        {
            if (zombieSelected == id) return;
            StopZombieCombat();
            ReleaseZombieBattery();
            zombieSelected = id;
        }

        /// <summary>
        /// Contact is cleared before Destroy because Unity only removes the component at the end of
        /// the frame; a contact event before then would otherwise still reach ZombieTouch.
        /// </summary>
        private void StopZombieCombat()
        {
            if (zombieContact)
            {
                zombieContact.Contact = null;
                UnityEngine.Object.Destroy(zombieContact);
            }
            zombieContact = null;
            zombieHead = null;
            zombieRules.Reset();
        }

        /// <summary>
        /// Applies the change locally, then in multiplayer sends others the delta command and the
        /// resulting absolute value. If the PhotonView is missing, it throws after the local change
        /// has already been made.
        /// </summary>
        private void ChangeZombieBattery(BirdBonus bonus, int delta)
        {
            if (delta == 0) return;
            PunManager.instance.UpgradeDeathHeadBattery(bonus.Player, delta);
            if (!SemiFunc.IsMultiplayer()) return;
            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            if (!view)
                throw new InvalidOperationException(
                    "Zombie upgrade sync view unavailable.");
            view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others,
                bonus.Player, "DeathHeadBattery", delta);
            view.RPC("UpdateStatRPC", RpcTarget.Others,
                "playerUpgradeDeathHeadBattery", bonus.Player, bonus.Current);
        }

        /// <summary>
        /// The field is cleared first so a throw can't cause a second release. The network change
        /// is made only by the host, in the same room, on the same table. The finally block then
        /// writes the value without the bonus into the local table if the player's key exists, even
        /// when the change was skipped or threw.
        /// </summary>
        private void ReleaseZombieBattery()
        {
            BirdBonus bonus = zombieBattery;
            zombieBattery = null;
            if (bonus == null) return;
            int desired = bonus.WithoutBonus;
            try
            {
                if (StatsManager.instance && PunManager.instance
                    && GameManager.instance
                    && SemiFunc.IsMasterClientOrSingleplayer()
                    && native != null
                    && ReferenceEquals(zombieRoom, native.Room)
                    && ReferenceEquals(
                        bonus.Values,
                        StatsManager.instance.playerUpgradeDeathHeadBattery))
                    ChangeZombieBattery(bonus, desired - bonus.Current);
            }
            finally { if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = desired; }
        }

        private void TickZombieSafely()
        {
            if (zombieError != null) return;
            try
            {
                TickZombie();
            }
            catch (Exception e)
            {
                FailZombie(e);
            }
        }

        /// <summary>
        /// Recording the message stops all later ticks. A failure while releasing the bonus is
        /// logged rather than thrown, so the original error is still reported.
        /// </summary>
        private void FailZombie(Exception e)
        {
            zombieError = e.GetBaseException().Message;
            StopZombieCombat();
            try { ReleaseZombieBattery(); }
            catch (Exception releaseError) { Logger.LogError(releaseError); }
            Logger.LogError("Zombie stopped without retrying uncertain damage: " + e);
        }

        /// <summary>
        /// A room change drops the selection, while a level change only resets combat. After that
        /// the tick manages the battery bonus and, while the selected player is dead with a
        /// triggered head, runs overlap pulses and holder damage.
        /// </summary>
        private void TickZombie()
        {
            if (!ReferenceEquals(zombieRoom, session))
            {
                SelectZombie(null);
                zombieRoom = session;
            }
            if (!ReferenceEquals(zombieStage, LevelGenerator.Instance))
            {
                StopZombieCombat();
                zombieStage = LevelGenerator.Instance;
            }
            if (!enabled || !hostReady || !modEnabled.Value
                || zombieSelected == null)
            {
                StopZombieCombat();
                ReleaseZombieBattery();
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p =>
                p && native.Id(p) == zombieSelected);
            if (!player)
            {
                StopZombieCombat();
                ReleaseZombieBattery();
                return;
            }

            // The bonus is granted once per stats table while the zombie can act or auto-revive in
            // the Main state. A bonus tied to an old table is released first.
            if (StatsManager.instance && PunManager.instance
                && GameDirector.instance
                && GameDirector.instance.currentState
                    == GameDirector.gameState.Main
                && (native.CanUse(player) || native.CanAutoRevive(player)))
            {
                var values = StatsManager.instance.playerUpgradeDeathHeadBattery;
                if (zombieBattery != null && !ReferenceEquals(
                    zombieBattery.Values, values))
                    ReleaseZombieBattery();
                if (zombieBattery == null)
                {
                    var candidate = new BirdBonus(
                        zombieSelected,
                        values,
                        100);
                    int before = candidate.Current;
                    try { ChangeZombieBattery(candidate, 100); }
                    finally
                    {
                        // The bonus recorded is what actually changed, clamped to 0–100. For
                        // example, 40→140 records 100 and 40→90 records 50. The finally block
                        // records even a partial change if an RPC throws, so a later release
                        // removes exactly that amount.
                        int applied = Math.Max(
                            0,
                            Math.Min(100, candidate.Current - before));
                        if (applied > 0)
                            zombieBattery = new BirdBonus(
                                zombieSelected,
                                values,
                                applied);
                    }
                }
            }

            PlayerDeathHead head = native.Head(player);
            // Combat runs only while the zombie is active and dead, and its head belongs to it, is
            // active, and has both reflected flags set.
            if (!ZombieActive || !native.IsDead(player) || !head
                || !ReferenceEquals(head.playerAvatar, player)
                || !head.gameObject.activeInHierarchy
                || !(bool)burgerHeadSetup.GetValue(head)
                || !(bool)burgerHeadTriggered.GetValue(head))
            {
                StopZombieCombat();
                return;
            }
            PhysGrabObject body = head.GetComponent<PhysGrabObject>();
            if (!body || !body.rb)
            {
                StopZombieCombat();
                return;
            }
            // A new contact component goes on the rigidbody's GameObject when the head changes or
            // the old component was destroyed.
            if (!ReferenceEquals(zombieHead, head) || !zombieContact)
            {
                StopZombieCombat();
                zombieHead = head;
                zombieContact = body.rb.gameObject
                    .AddComponent<ZombieHeadContact>();
                zombieContact.Contact = ZombieTouch;
            }

            // Overlap pulsing stops while time is paused.
            if (Time.timeScale <= 0f) return;
            double now = Time.timeAsDouble;
            // Gathering into a set means an enemy with several colliders inside the 0.5 m sphere
            // is hurt only once per pulse. The -1 mask checks all layers, and triggers are
            // ignored.
            if (zombieRules.Pulse(now))
            {
                var overlapped = new HashSet<EnemyHealth>();
                foreach (Collider c in Physics.OverlapSphere(
                    HeadPosition(head), 0.5f, -1,
                    QueryTriggerInteraction.Ignore))
                {
                    EnemyHealth health = ZombieEnemy(c);
                    if (health) overlapped.Add(health);
                }
                foreach (EnemyHealth health in overlapped)
                    if (ZombieEnemyAlive(health))
                        health.Hurt(KingEnemyDamage(player, 5), Vector3.zero);
            }

            // Holders are keyed by id, so a player with several grabbers counts once, and the
            // zombie player itself is left out. zombieRules.Held picks which ids take 1 damage at
            // this time.
            var holders = new Dictionary<string, PlayerAvatar>();
            if (body.playerGrabbing != null)
                foreach (PhysGrabber grabber in body.playerGrabbing.ToArray())
                    if (grabber && grabber.grabbed
                        && ReferenceEquals(
                            burgerHeld.GetValue(grabber) as PhysGrabObject,
                            body))
                    {
                        PlayerAvatar holder = grabber.playerAvatar;
                        if (holder && !ReferenceEquals(holder, player)
                            && native.CanUse(holder))
                            holders[native.Id(holder)] = holder;
                    }
            foreach (string id in zombieRules.Held(holders.Keys, now))
            {
                PlayerAvatar holder = holders[id];
                if (native.CanUse(holder))
                    holder.playerHealth.HurtOther(
                        1, Vector3.zero, false, -1, true);
            }
        }

        /// <summary>
        /// An enemy counts as alive if it is non-null, active in the hierarchy, has neither
        /// reflected dead nor dying flag set, and has positive health.
        /// </summary>
        private static bool ZombieEnemyAlive(EnemyHealth health)
        {
            return health && health.gameObject.activeInHierarchy
                && !(bool)agentEnemyDead.GetValue(health)
                && !(bool)agentEnemyDying.GetValue(health)
                && (int)agentEnemyHealth.GetValue(health) > 0;
        }

        /// <summary>
        /// Returns null for a collider whose enemy is missing or inactive, belongs to a parent that
        /// has not spawned, or is not alive. Enemies without an EnemyParent are not checked for
        /// spawning.
        /// </summary>
        private EnemyHealth ZombieEnemy(Collider collider)
        {
            if (!collider) return null;
            Enemy enemy = BladerEnemyFor(collider);
            if (!enemy || !enemy.gameObject.activeInHierarchy) return null;
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            if (parent && !(bool)agentEnemySpawned.GetValue(parent)) return null;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            if (!ZombieEnemyAlive(health)) return null;
            return health;
        }

        /// <summary>
        /// Called by ZombieHeadContact for each collider pair. An exit clears the pair in
        /// zombieRules; an entry is gated by zombieRules.Contact using fixed time. It runs outside
        /// TickZombieSafely, so its own catch sends failures to FailZombie.
        /// </summary>
        private void ZombieTouch(
            long pair,
            Collider other,
            bool touching)
        {
            try
            {
            if (!touching)
            {
                zombieRules.Exit(pair);
                return;
            }
            if (!ZombieActive || Time.timeScale <= 0f || !zombieHead
                || !native.IsDead(zombieHead.playerAvatar)
                || !(bool)burgerHeadTriggered.GetValue(zombieHead))
                return;
            EnemyHealth health = ZombieEnemy(other);
            if (!health || !zombieRules.Contact(
                pair,
                health.GetInstanceID(),
                Time.fixedTimeAsDouble))
                return;
            var body = zombieHead.GetComponent<PhysGrabObject>();
            var detector = body
                ? body.GetComponent<PhysGrabObjectImpactDetector>()
                : null;
            // The detector's previous velocity gives the head's speed before the impact; with no
            // detector the speed is 0, which is never strong.
            float impactSpeed = detector
                ? ((Vector3)zombiePreviousVelocity.GetValue(detector)).magnitude
                : 0f;
            bool strong = ZombieRules.StrongImpact(
                impactSpeed,
                zombieImpactSpeed.Value);
            Enemy enemy = health.GetComponent<Enemy>();
            var stunned = enemy
                ? enemy.GetComponent<EnemyStateStunned>()
                : null;
            health.Hurt(KingEnemyDamage(
                zombieHead.playerAvatar,
                ZombieRules.ContactDamage(strong)),
                Vector3.zero);
            // Stun is tried only if the enemy survived the hit, with CanStun told whether it has
            // EnemyBeamer or EnemySlowWalker and whether it has an enabled stun state.
            if (ZombieEnemyAlive(health) && enemy && ZombieRules.CanStun(
                strong,
                enemy.GetComponent<EnemyBeamer>(),
                enemy.GetComponent<EnemySlowWalker>(),
                stunned && stunned.enabled))
                stunned.Set(2f);
            }
            catch (Exception e)
            {
                FailZombie(e);
            }
        }

        /// <summary>
        /// Checks that the maximum-charge field is a float, then installs the vomit patches and the
        /// transpiler under one Harmony id. Any failure removes both and disables the zombie
        /// through zombieError.
        /// </summary>
        private void InitializeZombieJump()
        {
            try
            {
                if (zombieJumpMaximum == null
                    || zombieJumpMaximum.FieldType != typeof(float))
                    throw new MissingFieldException(
                        "PlayerDeathHead.spectatedJumpChargeAmountMax");
                zombieJumpPatches = new Harmony(
                    "Guest-Role.ZombieJump");
                InitializeZombieVomit(zombieJumpPatches);
                zombieJumpPatches.Patch(AccessTools.DeclaredMethod(
                    typeof(PlayerDeathHead),
                    "Update"),
                    transpiler: new HarmonyMethod(
                        typeof(Plugin),
                        nameof(ZombieJumpTranspiler)));
            }
            catch (Exception e)
            {
                zombieJumpPatches?.UnpatchSelf();
                zombieError = "Zombie jump API changed: "
                    + e.GetBaseException().Message;
                Logger.LogError(zombieError);
            }
        }

        /// <summary>
        /// Replaces the native charge + deltaTime step. Heads other than the selected dead
        /// zombie's, or an inactive zombie, get exactly the native sum; the zombie's head goes
        /// through ZombieJumpCharge.Advance with its reflected maximum.
        /// </summary>
        private static float ZombieAdvanceJump(
            float current,
            float delta,
            PlayerDeathHead head)
        {
            Plugin plugin = Current;
            if (plugin == null || !plugin.ZombieActive || !head
                || !head.playerAvatar
                || plugin.native.Id(head.playerAvatar) != plugin.zombieSelected
                || !plugin.native.IsDead(head.playerAvatar))
                return current + delta;
            return ZombieJumpCharge.Advance(
                current,
                delta,
                (float)zombieJumpMaximum.GetValue(head),
                true);
        }

        /// <summary>
        /// Looks for exactly one sequence of load field, get deltaTime, add, store field, and
        /// throws otherwise, which makes InitializeZombieJump disable the zombie. The loop bounds
        /// keep i-2 and i+1 inside the list.
        /// </summary>
        private static IEnumerable<CodeInstruction>
            ZombieJumpTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            FieldInfo field = AccessTools.Field(
                typeof(PlayerDeathHead),
                "spectatedJumpChargeAmount");
            MethodInfo delta = AccessTools.PropertyGetter(
                typeof(Time),
                nameof(Time.deltaTime));
            var increments = new List<int>();
            for (int i = 2; i + 1 < code.Count; ++i)
            {
                if (code[i - 2].LoadsField(field, false)
                    && code[i - 1].Calls(delta)
                    && code[i].opcode == OpCodes.Add
                    && code[i + 1].StoresField(field))
                    increments.Add(i);
            }
            if (increments.Count != 1)
                throw new InvalidOperationException(
                    "Expected one native death-head jump charge increment.");

            int index = increments[0];
            // The Add instruction is rewritten in place, keeping any labels on it. Pushing this
            // onto the stack, which already holds the charge and the delta, and then calling
            // ZombieAdvanceJump(current, delta, head) leaves one float for the existing store.
            code[index].opcode = OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(
                OpCodes.Call,
                AccessTools.Method(
                    typeof(Plugin),
                    nameof(ZombieAdvanceJump))));
            return code;
        }
    }
}
