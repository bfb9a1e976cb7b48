/*
 * Runs host-side role abilities: a temporary Brawler strength boost, the Burger healing role, and
 * Eater setup and ticking, plus the notices and refills for the Medic and Mechanic budgets.
 * Temporary stat grants are held as BirdBonus records, each with a player id, the native stats
 * dictionary and an amount. Starting a grant applies the native upgrade and sends the same delta
 * to other clients over Photon. Stopping it applies the opposite delta and writes the pre-bonus
 * value back into the captured dictionary. Each per-frame entry point wraps its work in a
 * try/catch that logs the error and, for Burger and Eater, records an error that stops that role.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using RoleShuffle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ExitGames.Client.Photon;
using UnityEngine.Localization;
using Random = UnityEngine.Random;

namespace GuestMedic;
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns false and changes nothing if a Brawler grant already exists or BrawlerPowerReady
    /// rejects the player. In multiplayer it also needs PunManager's PhotonView with a positive
    /// ViewID. A player with no strength entry reads as 0 from TryGetValue. The avatar,
    /// StatsManager, room and level are captured so StopBrawlerPower and the save hook can later
    /// check that the same context is still live.
    /// </summary>
    private bool StartBrawlerPower(PlayerAvatar player)
    {
        // A valid Brawler session uses the game's Strength upgrade as its RPC sentinel.
        if (brawlerPowerStrength != null || !BrawlerPowerReady(player)) return false;
        PhotonView sender = null;
        if (SemiFunc.IsMultiplayer())
        {
            sender = PunManager.instance.GetComponent<PhotonView>();
            if (!sender || sender.ViewID <= 0) return false;
        }
        var stats = StatsManager.instance.playerUpgradeStrength;
        string id = native.Id(player);
        stats.TryGetValue(id, out int before);
        // Rejects negative values and values so large that adding 5 would overflow int. For
        // example, int.MaxValue - 4 plus 5 would wrap around.
        if (before is < 0 or > int.MaxValue - 5) return false;
        // The record is created before the native upgrade call, so the catch block can still
        // measure how much of the +5 actually landed.
        brawlerPowerStrength = new BirdBonus(id, stats, 5);
        brawlerPowerAvatar = player;
        brawlerPowerStats = StatsManager.instance;
        brawlerPowerRoom = session;
        brawlerPowerStage = LevelGenerator.Instance;
        try
        {
            PunManager.instance.UpgradePlayerGrabStrength(id, 5);
            if (brawlerPowerStrength.Current != before + 5)
                throw new InvalidOperationException("Brawler temporary strength was changed by another upgrade handler.");
            // Set before sending, so if the RPC throws, the stop path still sends the reverse
            // delta to clients that may have received part of it.
            brawlerPowerRemoteDeltaAttempted = SemiFunc.IsMultiplayer();
            SendBrawlerPowerDelta(sender, brawlerPowerStrength, 5);
            return true;
        }
        catch (Exception error)
        {
            // Remote delivery is uncertain; never retry or duplicate the stat request.
            int removed = Math.Max(0, Math.Min(5, brawlerPowerStrength.Current - before));
            brawlerPowerStrength = removed > 0 ? new BirdBonus(id, stats, removed) : null;
            brawlerPowerAvailable = false;
            StopBrawlerPower();
            Logger.LogError("Brawler power mode stopped after an activation error; no retry: " + error);
            return false;
        }
    }
    /// <summary>
    /// Does nothing in singleplayer or when the delta is 0. Otherwise it sends two RPCs to the
    /// other clients: the upgrade command carrying the relative delta, then a stat update carrying
    /// the absolute value read after the local change.
    /// </summary>
    private static void SendBrawlerPowerDelta(PhotonView view, BirdBonus bonus, int delta)
    {
        if (!SemiFunc.IsMultiplayer() || delta == 0) return;
        if (!view || view.ViewID <= 0) throw new InvalidOperationException("Brawler power sync view is unavailable.");
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, "Strength", delta);
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeStrength", bonus.Player, bonus.Current);
    }
    /// <summary>
    /// Takes the record and clears every Brawler field before any native call. The native reversal
    /// and RPC happen only when the ledger is current, the caller is host or singleplayer, and the
    /// captured room is still native.Room. Otherwise only the finally block's write-back runs.
    /// </summary>
    private void StopBrawlerPower()
    {
        var bonus = brawlerPowerStrength;
        if (bonus == null) return;
        bool mapped = BrawlerPowerLedgerCurrent && native != null
            && PunManager.instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && brawlerPowerRoom == native.Room;
        bool remoteDeltaAttempted = brawlerPowerRemoteDeltaAttempted;
        brawlerPowerRemoteDeltaAttempted = false;
        // Clear ownership first so a restoration exception cannot cause a retry storm.
        brawlerPowerStrength = null;
        brawlerPowerStats = null; brawlerPowerAvatar = null; brawlerPowerRoom = brawlerPowerStage = null;
        int restored = bonus.WithoutBonus;
        try
        {
            if (mapped)
            {
                // Reverses whatever is currently above the pre-bonus value. For example,
                // WithoutBonus 3 and Current 8 gives -5.
                int delta = restored - bonus.Current;
                PunManager.instance.UpgradePlayerGrabStrength(bonus.Player, delta);
                // The reverse delta goes to other clients only if activation had tried to send
                // them the forward delta.
                if (remoteDeltaAttempted) SendBrawlerPowerDelta(PunManager.instance.GetComponent<PhotonView>(), bonus, delta);
            }
        }
        catch (Exception error)
        {
            brawlerPowerAvailable = false;
            Logger.LogError("Brawler power restoration failed; no network retry: " + error);
        }
        finally
        {
            // Avoid any late deduction from this mode. A normal future grant remains native.
            if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = restored;
        }
    }
    /// <summary>
    /// True only while a grant is live and the StatsManager being saved is the one captured at
    /// activation.
    /// </summary>
    private bool BrawlerPowerSaveActive(StatsManager stats) => BrawlerPowerLedgerCurrent && stats == brawlerPowerStats;
    /// <summary>
    /// Puts a new strength dictionary into the save copy with the player's pre-bonus value, so the
    /// temporary +5 is never saved. A new dictionary is built rather than editing the one in copy,
    /// so whatever that inner dictionary is shared with keeps the boosted value. The copy must
    /// already contain the strength key, or the indexer throws.
    /// </summary>
    private void AddBrawlerPowerSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
    {
        if (!BrawlerPowerSaveActive(stats)) return;
        var tank = new Dictionary<string, int>(copy[nameof(StatsManager.playerUpgradeStrength)]);
        tank[brawlerPowerStrength.Player] = brawlerPowerStrength.WithoutBonus;
        copy[nameof(StatsManager.playerUpgradeStrength)] = tank;
    }
    /// <summary>
    /// Static scene hook: asks the current plugin instance, if one exists, to end any Brawler
    /// grant.
    /// </summary>
    private static void BrawlerPowerScenePrefix()
    {
        var self = Current;
        if (self) self.StopBrawlerPower();
    }
    /// <summary>
    /// When not host, the notice stage is cleared. When the map is ready it follows the current
    /// level; otherwise it keeps its last value. Recharges are ticked and both budgets are observed
    /// every frame, even while paused or disabled. Only the sending step is gated on the mod being
    /// active. Failures are logged as warnings and do not disable any role.
    /// </summary>
    private void TickBudgetNoticesSafely()
    {
        try
        {
            if (!hostReady) noticeBudgetStage = null;
            else if (mapReady) noticeBudgetStage = LevelGenerator.Instance;
            TickBudgetRecharges();
            medicBudgetNotice.Observe(session, noticeBudgetStage, rules.Selected, rules.HealingUsed,
                rules.HealingRemaining);
            mechanicBudgetNotice.Observe(session, noticeBudgetStage, repairRules.Selected, repairRules.Used,
                repairRules.Remaining);
            if (!enabled || !hostReady || !mapReady || !modEnabled.Value || Time.timeScale <= 0) return;
            SendBudgetNotice(medicBudgetNotice, rules.Selected);
            SendBudgetNotice(mechanicBudgetNotice, repairRules.Selected);
        }
        catch (Exception error)
        {
            Logger.LogWarning("Budget notification failed; role abilities retained: " + error.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Sends only a pending notice, and only to the selected player while that player can act and
    /// has no queued role announcement. If the player's TTS voice is missing or already speaking,
    /// it returns before TryReserve, so the notice stays pending for a later tick.
    /// </summary>
    private void SendBudgetNotice(BudgetNoticeRules notification, string id)
    {
        if (!notification.Pending) return;
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
        if (!native.CanUse(player) || roleAnnouncements.Any(a => a.Id == id)) return;
        var voice = roleVoiceChat?.GetValue(player) as PlayerVoiceChat;
        if (!voice || !voice.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)) return;
        if (!notification.TryReserve(native.Id(player), true)) return;
        player.ChatMessageSend("0", null);
    }
    /// <summary>
    /// Both recharge trackers are observed every frame with the used, remaining and limit values.
    /// The Mechanic limit is fixed at 50, while the Medic limit comes from the rules. The returned
    /// full flags are acted on only when the mod is active and unpaused.
    /// </summary>
    private void TickBudgetRecharges()
    {
        double now = Time.timeAsDouble;
        bool medicFull = medicRecharge.Observe(session, noticeBudgetStage, rules.HealingUsed,
            rules.HealingRemaining, rules.HealingLimit, now);
        bool repairFull = mechanicRecharge.Observe(session, noticeBudgetStage, repairRules.Used,
            repairRules.Remaining, 50d, now);

        if (!enabled || !hostReady || !mapReady || !modEnabled.Value || Time.timeScale <= 0) return;
        // A Medic refill counts only if RefillHealing succeeds. The notice is then rearmed so a
        // later depletion can announce again.
        if (medicFull && !string.IsNullOrEmpty(rules.Selected) && rules.RefillHealing())
        {
            medicRecharge.Refilled();
            medicBudgetNotice.Rearm();
            SetNotice("Medic healing allowance fully restored.");
        }
        // Needs no repair error, a selected Mechanic, and the retry time to have passed.
        if (repairFull && repairError == null && !string.IsNullOrEmpty(repairRules.Selected)
            && now >= nextRepairRefillAttempt)
        {
            // Retry briefly if the full reset lands during a delayed live-repair resolution.
            nextRepairRefillAttempt = now + 2.0;
            // The native usage reset and repairRules.Refill must both succeed for the refill to
            // count. A failure is retried at the next 2-second mark. For example, an attempt at
            // now = 10.0 blocks retries until 12.0.
            var repairer = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == repairRules.Selected);
            if (repairer && roleBridge != null && roleBridge.ResetNativeMechanicUsage(repairer) && repairRules.Refill())
            {
                mechanicRecharge.Refilled();
                mechanicBudgetNotice.Rearm();
                SetNotice("Mechanic repair allowance fully restored.");
            }
        }
        // Recovery messages are only sent on the active path, after any refill in this tick.
        SendBudgetRecovery(medicRecharge, rules.Selected, false);
        SendBudgetRecovery(mechanicRecharge, repairRules.Selected, true);
    }
    /// <summary>
    /// Uses the same gating as SendBudgetNotice. The text is chosen from the game's locale code,
    /// and "ja-JP" is passed with the message only when that code is Japanese. The notice is
    /// reserved before the message is sent.
    /// </summary>
    private void SendBudgetRecovery(BudgetRechargeRules recharge, string id, bool isRepair)
    {
        if (!recharge.NoticePending) return;
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
        if (!native.CanUse(player) || roleAnnouncements.Any(a => a.Id == id)) return;
        var voice = roleVoiceChat?.GetValue(player) as PlayerVoiceChat;
        if (!voice || !voice.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)) return;
        string code = SemiFunc.LocaleGetCode();
        string message = BudgetRecoveryText.Message(isRepair, code);
        if (!recharge.ReserveNotice(id, true)) return;
        player.ChatMessageSend(message, BudgetRecoveryText.IsJapanese(code) ? "ja-JP" : null);
    }
    /// <summary>
    /// If any reflected Burger member is missing, burgerError is set, and TickBurgerSafely then
    /// never calls TickBurger.
    /// </summary>
    private void InitializeBurger()
    {
        if (new[] { burgerCosmetics, burgerAssets, burgerHeld, burgerHeadSetup, burgerHeadTriggered,
                burgerHeadConscious, birdTumble, birdTumbling }.Any(f => f == null))
        {
            burgerError = "Burger game fields are unavailable."; Logger.LogError(burgerError);
        }
    }
    /// <summary>
    /// Choosing a different player releases the previous battery grant. Re-selecting the same id
    /// keeps the grant but resets the healing timing and grab tracking.
    /// </summary>
    private void SelectBurger(string id)
    {
        if (burgerSelected != id) ReleaseBurgerBattery();
        burgerSelected = id; burgerRules.Reset(); burgerGrabs.Reset();
    }
    /// <summary>
    /// Applies the battery delta natively first, then in multiplayer sends the same two RPCs as the
    /// Brawler path through the reflected tankRpc invoker. A missing view throws after the local
    /// change has already been made.
    /// </summary>
    private void ChangeBurgerBattery(BirdBonus bonus, int delta)
    {
        if (delta == 0) return;
        PunManager.instance.UpgradeDeathHeadBattery(bonus.Player, delta);
        if (!SemiFunc.IsMultiplayer()) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view) throw new InvalidOperationException("PunManager PhotonView is unavailable.");
        tankRpc.Invoke(view, new object[] { "TesterUpgradeCommandRPC", RpcTarget.Others, new object[] { bonus.Player, "DeathHeadBattery", delta } });
        tankRpc.Invoke(view, new object[] { "UpdateStatRPC", RpcTarget.Others, new object[] { "playerUpgradeDeathHeadBattery", bonus.Player, bonus.Current } });
    }
    /// <summary>
    /// Clears burgerBattery before anything that can throw, so the same grant is never released
    /// twice. The native reversal runs only if the captured dictionary is still StatsManager's live
    /// battery table in the same room. The pre-bonus value is written back into the captured table
    /// either way.
    /// </summary>
    private void ReleaseBurgerBattery()
    {
        var bonus = burgerBattery; burgerBattery = null; if (bonus == null) return;
        int target = bonus.WithoutBonus;
        try
        {
            bool live = StatsManager.instance && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                && burgerRoom == native.Room
                && ReferenceEquals(bonus.Values, StatsManager.instance.playerUpgradeDeathHeadBattery);
            if (live) ChangeBurgerBattery(bonus, target - bonus.Current);
        }
        finally { if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = target; }
    }
    /// <summary>
    /// Tops the selected player's battery up to 30. For example, 12 gives a grant of 18, a missing
    /// entry gives 30, and 40 gives 0, which ChangeBurgerBattery skips.
    /// </summary>
    private void EnsureBurgerBattery()
    {
        if (!StatsManager.instance || !PunManager.instance) return;
        var stats = StatsManager.instance.playerUpgradeDeathHeadBattery;
        // A reload/round reset can replace the native table without running grant cleanup.
        if (burgerBattery != null && !ReferenceEquals(burgerBattery.Values, stats)) ReleaseBurgerBattery();
        if (burgerBattery != null) return;
        stats.TryGetValue(burgerSelected, out int amount);
        burgerBattery = new BirdBonus(burgerSelected, stats, Math.Max(0, 30 - amount));
        ChangeBurgerBattery(burgerBattery, burgerBattery.Amount);
    }
    /// <summary>
    /// True if any equipped cosmetic index is in range and points at an asset named "Burger"
    /// (case-insensitive) of type ScriptableHealthBox. Out-of-range indices and null assets are
    /// skipped.
    /// </summary>
    private bool HasBurgerOutfit(PlayerAvatar player)
    {
        if (!player || !player.playerCosmetics || !MetaManager.instance) return false;
        var indices = burgerCosmetics.GetValue(player.playerCosmetics) as List<int>;
        var assets = burgerAssets.GetValue(MetaManager.instance) as List<CosmeticAsset>;
        if (indices == null || assets == null) return false;
        foreach (int i in indices)
        {
            if (i >= 0 && i < assets.Count && assets[i] is CosmeticAsset a && a &&
                a.assetName.Equals("Burger", StringComparison.OrdinalIgnoreCase) &&
                a.type == SemiFunc.CosmeticType.ScriptableHealthBox) return true;
        }
        return false;
    }
    /// <summary>
    /// A room change deselects the player, which releases the battery, and forgets the map before
    /// the error check runs. After any exception, TickBurger is not called again from here, so an
    /// uncertain HP change is never repeated.
    /// </summary>
    private void TickBurgerSafely()
    {
        var room = session;
        if (burgerRoom != room) { SelectBurger(null); burgerRoom = room; burgerMap = null; }
        if (burgerError != null) return;
        try { TickBurger(); }
        catch (Exception error)
        {
            burgerRules.Reset(); burgerError = error.GetBaseException().Message;
            Logger.LogError("Burger stopped without retrying an uncertain HP change: " + error);
            SetNotice("Burger unavailable. Other roles remain enabled. See LogOutput.log.");
        }
    }
    /// <summary>
    /// Each tick picks a carrier that others can grab: the death head while the Burger player is
    /// dead, or the tumble object while alive and tumbling. It then gathers the distinct other
    /// usable players holding that carrier. Confirmed grabbers can get an instant heal, and
    /// eligible holders get periodic pulse heals. While alive, the Burger player pays HP for both,
    /// and dies on reaching 0.
    /// </summary>
    private void TickBurger()
    {
        var map = mapReady ? LevelGenerator.Instance : null;
        burgerInstantCharge.Observe(session, map);
        // A new level resets timing and grab history, so nothing carries over between maps.
        if (!ReferenceEquals(burgerMap, map)) { burgerRules.Reset(); burgerGrabs.Reset(); burgerMap = map; }
        if (!hostReady || !modEnabled.Value || burgerSelected == null) { ReleaseBurgerBattery(); burgerRules.Reset(); return; }

        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == burgerSelected);
        bool hasOutfit = HasBurgerOutfit(player);
        // Decided before the null check on the player, so an absent player also loses the battery
        // grant.
        if (hasOutfit) EnsureBurgerBattery(); else ReleaseBurgerBattery();
        if (!player) { burgerRules.Reset(); burgerGrabs.Reset(); return; }

        bool paused = !mapReady || menuOpen || Time.timeScale <= 0;
        // A pause resets only the timing; the grab history is kept.
        if (paused) { burgerRules.Reset(); return; }

        bool selfDead = native.IsDead(player);
        PhysGrabObject carrier = null;
        if (selfDead)
        {
            var head = native.Head(player);
            // The head must belong to this player, be active, and have all three reflected flags
            // (conscious, set up, triggered) true.
            if (head && head.playerAvatar == player && head.gameObject.activeInHierarchy &&
                (bool)burgerHeadConscious.GetValue(head) && (bool)burgerHeadSetup.GetValue(head) && (bool)burgerHeadTriggered.GetValue(head))
                carrier = head.GetComponent<PhysGrabObject>();
        }
        else if (native.CanUse(player) && (bool)birdTumbling.GetValue(player))
        {
            if (birdTumble.GetValue(player) is PlayerTumble tumble && tumble && tumble.gameObject.activeInHierarchy)
                carrier = tumble.GetComponent<PhysGrabObject>();
        }
        if (!carrier || !carrier.gameObject.activeInHierarchy || carrier.playerGrabbing == null)
        { burgerRules.Reset(); burgerGrabs.Reset(); return; }

        var members = new List<PlayerAvatar>();
        var eligible = new List<PlayerAvatar>();
        // Iterates a snapshot so changes to playerGrabbing during the loop do not break it.
        foreach (var grabber in carrier.playerGrabbing.ToArray())
        {
            // Skips stale grabbers that are not grabbing or whose reflected held object is not
            // this carrier.
            if (!grabber || !grabber.grabbed || burgerHeld.GetValue(grabber) as PhysGrabObject != carrier) continue;
            if (grabber.playerAvatar is { } member && member && member != player && native.CanUse(member) && !members.Contains(member))
            {
                members.Add(member);
                if (BurgerRules.Healing(native.Health(member), native.MaxHealth(member), selfDead) > 0)
                    eligible.Add(member);
            }
        }
        // Grab confirmation is updated before the outfit and expression gate, so tracking stays
        // current even while the ability is off.
        var confirmed = burgerGrabs.Observe(carrier, members.Select(native.Id));
        if (!hasOutfit || (!selfDead && !native.ExpressionActive(player, 4))) { burgerRules.Reset(); return; }

        var instantRecipients = new HashSet<PlayerAvatar>();
        if (!selfDead)
        {
            foreach (var member in members)
                if (confirmed.Contains(native.Id(member)))
                {
                    int instant = BurgerRules.InstantHealing(native.Health(member), native.MaxHealth(member));
                    // Each instant heal needs a spendable charge, and the alive Burger player pays
                    // a cost of 15 through AfterCost before healing.
                    if (instant > 0 && burgerInstantCharge.TrySpend())
                    {
                        int expectedHealth = BurgerRules.AfterCost(native.Health(player), 15);
                        SetTankHealth(player, expectedHealth, native.MaxHealth(player), true);
                        member.playerHealth.HealOther(instant, true);
                        instantRecipients.Add(member);
                        // If the cost leaves the player at 0 HP, the method returns at once, so no
                        // further heals run after the death.
                        if (expectedHealth == 0) { burgerRules.Reset(); burgerGrabs.Reset(); player.PlayerDeath(-1); return; }
                    }
                }
        }
        // Players healed instantly are left out of this tick's pulse.
        eligible.RemoveAll(instantRecipients.Contains);
        // burgerRules.Tick decides whether a pulse fires now, given the carrier, whether anyone is
        // eligible, the time, and whether the player is dead.
        if (!burgerRules.Tick(carrier, eligible.Count > 0, Time.timeAsDouble, selfDead)) return;

        if (!selfDead)
        {
            // Each pulse costs the alive player 3 HP; a dead Burger heals for free.
            int expectedHealth = BurgerRules.AfterCost(native.Health(player), 3);
            SetTankHealth(player, expectedHealth, native.MaxHealth(player), true);
        }
        foreach (var member in eligible)
            if (native.CanUse(member) && BurgerRules.Healing(native.Health(member), native.MaxHealth(member), selfDead) is var amount and > 0)
                member.playerHealth.HealOther(amount, true);
        // Health is read after the cost, and reaching 0 or below kills the player.
        if (!selfDead && native.Health(player) <= 0) { burgerRules.Reset(); burgerGrabs.Reset(); player.PlayerDeath(-1); }
    }
    /// <summary>
    /// Turns a missing reflected member into MissingFieldException or MissingMethodException
    /// instead of returning null.
    /// </summary>
    private static FieldInfo RequiredField(Type type, string name) => AccessTools.Field(type, name)
        ?? throw new MissingFieldException(type.Name, name);
    private static MethodInfo RequiredMethod(Type type, string name) => AccessTools.Method(type, name)
        ?? throw new MissingMethodException(type.Name, name);
    /// <summary>
    /// These helpers look the member up on the object's runtime type on every call.
    /// </summary>
    private static T FieldValue<T>(object obj, string name) => (T)RequiredField(obj.GetType(), name).GetValue(obj);
    private static void SetFieldValue(object obj, string name, object value) => RequiredField(obj.GetType(), name).SetValue(obj, value);
    private static object CallMethod(object obj, string name, params object[] args) => RequiredMethod(obj.GetType(), name).Invoke(obj, args);
    /// <summary>
    /// Also requires that the level and room are the ones TickEater recorded, so a seed or scene
    /// change turns the Eater off until the new stage is adopted.
    /// </summary>
    private bool EaterActive =>
        enabled && hostReady && modEnabled.Value && eaterError == null && eaterSelected != null &&
        GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() &&
        LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel() &&
        ReferenceEquals(eaterStage, LevelGenerator.Instance) && eaterRoom == session;
    private PlayerAvatar EaterPlayer() => eaterSelected == null ? null
        : SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == eaterSelected);

    /// <summary>
    /// Checks every required method and field before any patch is registered. On any failure it
    /// records eaterError and removes whatever patches were already applied; if it fails before the
    /// Harmony instance exists, the null-conditional makes the unpatch a no-op.
    /// </summary>
    private void InitializeEater()
    {
        try
        {
            // Fail before any native prefix can change an unsupported game build.
            RequiredMethod(typeof(ItemValuableBox), "StartAbsorb");
            RequiredMethod(typeof(ItemValuableBox), "UpdateValue");
            RequiredMethod(typeof(ItemValuableBox), "ExtractionPointCheck");
            RequiredMethod(typeof(ItemValuableBox), "OnObjectsFound");
            RequiredMethod(typeof(ItemValuableBox), "OnExtracted");
            RequiredMethod(typeof(ItemValuableBox), "TriggerExtracting");
            RequiredField(typeof(ItemValuableBox), "activeAbsorptions"); RequiredField(typeof(ItemValuableBox), "insidePoint");
            RequiredField(typeof(ItemValuableBox), "valueLimit"); RequiredField(typeof(ItemValuableBox), "extractionValue");
            RequiredField(typeof(ExtractionPoint), "currentState"); RequiredField(typeof(ExtractionPoint), "hurtColliders");
            RequiredField(typeof(ExtractionPoint), "hurtColliderMain"); RequiredField(typeof(ExtractionPoint), "extractionArea");
            RequiredField(typeof(ExtractionPoint), "roomVolume"); RequiredField(typeof(ExtractionPoint), "isShop");
            RequiredField(typeof(ExtractionPoint), "tubeHit"); RequiredField(typeof(ExtractionPoint), "extractionTube");
            RequiredField(typeof(ExtractionPoint), "tubeStartPosition");
            eaterPatches = new Harmony("Guest-Role.Eater");
            Conditional(typeof(ItemValuableBox), "ExtractionPointCheck", nameof(AllowBox), null);
            Conditional(typeof(ItemValuableBox), "OnObjectsFound", nameof(AllowBox), null);
            Conditional(typeof(ItemValuableBox), "UpdateValue", nameof(Value), null);
            Conditional(typeof(ItemValuableBox), "TriggerExtracting", null, nameof(Extract));
            Conditional(typeof(ItemValuableBox), "OnExtracted", nameof(Settled), null);
            Conditional(typeof(ExtractionPoint), "StateExtracting", nameof(Point), nameof(PointAfter));
            Conditional(typeof(ExtractionPoint), "CancelExtraction", null, nameof(Cancel));
            Conditional(typeof(PlayerAvatar), "PlayerDeathRPC", nameof(DeathBefore), nameof(Death));
            Conditional(typeof(PlayerHealth), "UpdateHealthRPC", nameof(HealthBefore), null);
            Conditional(typeof(PlayerHealth), "Hurt", nameof(HurtBefore), null);
            Conditional(typeof(PlayerDeathHead), "Revive", nameof(HeadRevive), null);
            Conditional(typeof(PlayerAvatar), "Revive", nameof(AvatarRevive), null);
            Conditional(typeof(PhysGrabObject), "GrabStartedRPC", nameof(AllowGrab), null);
            Conditional(typeof(ItemEquippable), "RPC_RequestEquip", nameof(AllowEquip), null);
            Conditional(typeof(RoundDirector), "HaulCheck", nameof(Haul), null);
        }
        catch (Exception error)
        {
            eaterError = error.GetBaseException().Message; eaterPatches?.UnpatchSelf();
            Logger.LogError("Eater unavailable: " + error);
        }
    }
    /// <summary>
    /// Does nothing if the id is unchanged. Otherwise it tears down the old state and seeds the
    /// input rule with whether expression 6 is already active.
    /// </summary>
    private void SelectEater(string id)
    {
        if (eaterSelected == id) return;
        CleanupEater(); eaterSelected = id;
        var player = id == null ? null : EaterPlayer();
        eaterRules.ResetInput(player && native.ExpressionActive(player, 6));
    }
    private void CleanupEater()
    {
        eaterRecovery = null; eaterEatingPlayer = null; eaterAbsorbUntil = 0; DestroyEaterCarrier();
        eaterRules.ResetInput(false);
    }
    /// <summary>
    /// Unlinks the box from the extraction haul and zeroes its value; a failure there is only
    /// logged so the teardown continues. References are cleared before the object is destroyed. A
    /// host in a multiplayer room uses PhotonNetwork.Destroy, and everyone else uses a local
    /// Destroy.
    /// </summary>
    private void DestroyEaterCarrier()
    {
        if (eaterBox)
        {
            try { CallMethod(eaterBox, "RemoveFromExtractionHaul"); SetEaterValue(0); }
            catch (Exception error) { Logger.LogWarning("Eater carrier unlink: " + error.GetBaseException().Message); }
        }
        var old = eaterCarrier; eaterCarrier = null; eaterBox = null; eaterPhys = null;
        eaterLinked = eaterExtracting = eaterMoving = false; eaterLockedValue = 0;
        if (!old) return;
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
            PhotonNetwork.Destroy(old);
        else Destroy(old);
    }
    /// <summary>
    /// An exception disables the Eater through eaterError and then attempts cleanup; a cleanup
    /// failure is logged separately so it cannot escape.
    /// </summary>
    private void EaterSafely(Action action)
    {
        try { action(); }
        catch (Exception error)
        {
            eaterError = error.GetBaseException().Message;
            Logger.LogError("Eater stopped; existing roles retained: " + error);
            try { CleanupEater(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
        }
    }
    private void TickEaterSafely() => EaterSafely(TickEater);
    private void TickEater()
    {
        // A new room drops the selection and the cached item as well as the carrier.
        if (eaterRoom != session) { CleanupEater(); eaterRules.Reset(); eaterSelected = null; eaterRoom = session; eaterItem = null; }
        // A level scene can also be replaced by a same-mode seed transition.
        if (!ReferenceEquals(eaterStage, LevelGenerator.Instance))
        {
            CleanupEater();
            eaterRules.Reset();
            eaterStage = LevelGenerator.Instance;
            eaterItem = null;
        }
        // While inactive, cleanup runs only if a carrier or recovery still exists, so idle ticks
        // do no work.
        if (!EaterActive) { if (eaterCarrier || eaterRecovery != null) CleanupEater(); return; }
        var player = EaterPlayer();
        if (!player) { CleanupEater(); return; }
        TickEaterRecovery();
        // No new carrier is created while an extraction is in progress.
        if (!eaterCarrier && !eaterExtracting) CreateEaterCarrier();
        // Waits for the ready time and the carrier's reflected spawned flag.
        if (!eaterCarrier || Time.time < eaterReadyAt || !FieldValue<bool>(eaterPhys, "spawned")) return;
        // The 0.5-second overrides are renewed every tick, so they stay on only while this code
        // keeps running.
        eaterPhys.OverrideKinematic(.5f); eaterPhys.OverrideIndestructible(.5f);
        // Disables colliders and vehicles every tick, including those on inactive children,
        // because the true argument includes them.
        foreach (var c in eaterCarrier.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (var v in eaterCarrier.GetComponentsInChildren<ItemVehicle>(true)) v.enabled = false;
        var absorbing = FieldValue<IList>(eaterBox, "activeAbsorptions");
        // The eating player is cleared only once no absorptions remain and the absorb deadline has
        // passed.
        if (absorbing.Count == 0 && eaterAbsorbUntil > 0 && Time.time >= eaterAbsorbUntil)
        {
            eaterAbsorbUntil = 0; eaterEatingPlayer = null;
        }
        // An open menu blocks the press only for the local player.
        if (eaterRules.Press(native.ExpressionActive(player, 6))
            && native.CanUse(player) && !eaterExtracting && eaterRecovery == null && absorbing.Count == 0 &&
                 Time.timeScale > 0 && (!menuOpen || !NativeContext.IsLocal(player))) EatHeldValuable(player);
        SyncEaterHaul(player);
        // Once per second, outside extraction, the box value is set to the selected player's
        // balance and the haul link state is sent again to other clients.
        if (Time.time >= eaterHeartbeat && !eaterExtracting)
        {
            eaterHeartbeat = Time.time + 1; SetEaterValue(eaterRules.Balance(eaterSelected));
            if (SemiFunc.IsMultiplayer())
                EaterBoxRpc(eaterLinked
                    ? nameof(ItemValuableBox.AddToExtractionHaulRPC)
                    : nameof(ItemValuableBox.RemoveFromExtractionHaulRPC));
        }
        MoveEaterCarrier();
    }
    /// <summary>
    /// Uses AssetManager's reflected disabled-physics position, or (0, -1000, 0) when AssetManager
    /// is absent.
    /// </summary>
    private Vector3 EaterParking => AssetManager.instance
        ? FieldValue<Vector3>(AssetManager.instance, "physDisabledPosition") : new Vector3(0, -1000, 0);
}
