/*
 * Adds the Negotiator's pumpkin reward for stacks on an extraction tower. It also holds the
 * tower's moon sequence while the Negotiator is involved, hides a stamina upgrade level from the
 * Negotiator, and runs plugin startup and per-frame host context. The height reward first plans
 * every pumpkin against a temporary placement list, and only then commits state and spawns. The
 * moon hold is a Harmony prefix on the tower state machine that either lets it run or pins it to
 * Idle. Stamina state lives in a ledger plus the captured stats, room, avatar and stage; any
 * mismatch stops the ledger and gives back the hidden levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Collects the distinct live, spawned grabbable objects whose colliders overlap a box standing
    /// on the floor collider and reaching height units above its top face.
    /// </summary>
    private List<PhysGrabObject> NegotiatorHeightObjects(UnityEngine.BoxCollider floor, float height)
    {
        // The box center sits half the height above the floor top, so the box spans from the floor
        // surface up to floor top plus height.
        var center = floor.bounds.center; center.y = floor.bounds.max.y + height * .5f;
        // Half extents come from the collider size times the lossy scale, taken as absolute values
        // because a mirrored transform has a negative scale.
        int z = UnityEngine.Physics.OverlapBoxNonAlloc(center, new UnityEngine.Vector3(UnityEngine.Mathf.Abs(floor.size.x * floor.transform.lossyScale.x) * .5f, height * .5f, UnityEngine.Mathf.Abs(floor.size.z * floor.transform.lossyScale.z) * .5f), negotiatorHeightHits, floor.transform.rotation, SemiFunc.LayerMaskGetPhysGrabObject(), UnityEngine.QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so the query repeats with a doubled buffer until
        // the count is below capacity. For example, 64 hits in a 64-slot buffer force a retry with
        // 128 slots. Once the buffer reaches 4096 and is still full, the method returns an empty
        // list instead of a partial one.
        while (true) { if (z < negotiatorHeightHits.Length) break; if (negotiatorHeightHits.Length >= 4096) return new(); Array.Resize(ref negotiatorHeightHits, negotiatorHeightHits.Length * 2); z = UnityEngine.Physics.OverlapBoxNonAlloc(center, new UnityEngine.Vector3(UnityEngine.Mathf.Abs(floor.size.x * floor.transform.lossyScale.x) * .5f, height * .5f, UnityEngine.Mathf.Abs(floor.size.z * floor.transform.lossyScale.z) * .5f), negotiatorHeightHits, floor.transform.rotation, SemiFunc.LayerMaskGetPhysGrabObject(), UnityEngine.QueryTriggerInteraction.Ignore); }
        var objects = new HashSet<PhysGrabObject>();
        for (int i = 0; i < z; ++i)
        {
            // Clearing the slot keeps the shared buffer from holding collider references after the
            // query.
            var collider = negotiatorHeightHits[i]; negotiatorHeightHits[i] = null;
            var phys = collider ? collider.GetComponentInParent<PhysGrabObject>() : null;
            // The HashSet drops duplicates, since one object with several colliders is found once
            // per collider.
            if (phys && phys.gameObject.activeInHierarchy && phys.rb && !FieldValue<bool>(phys, "dead") && FieldValue<bool>(phys, "spawned")) objects.Add(phys);
        }
        return objects.ToList();
    }
    /// <summary>
    /// One pumpkin worked out in the planning pass, kept so spawning happens only after every
    /// placement has succeeded.
    /// </summary>
    private sealed class NegotiatorPumpkinPlan
    {
        public PrefabRef Prefab { get; set; }
        public int Value { get; set; }
        public UnityEngine.Quaternion Rotation { get; set; }
        public UnityEngine.Vector3 Position { get; set; }
    }
    /// <summary>
    /// Records why the reward was not granted and returns false, so callers can read
    /// negotiatorHeightRewardFailure after a false result.
    /// </summary>
    private bool NegotiatorHeightRewardDeferred(string reason) { negotiatorHeightRewardFailure = reason; return false; }
    /// <summary>
    /// Returns false with a reason, and changes no game state, whenever any pumpkin cannot be
    /// planned. Only after every pumpkin has a prefab and a position does it commit the rules, mark
    /// the tower and valuables as rewarded, and spawn the pumpkins.
    /// </summary>
    private bool TryNegotiatorHeightReward(ExtractionHalloweenTower tower, UnityEngine.BoxCollider floor, ValuableObject[] valuables, float height, NegotiatorHeightRules rules)
    {
        negotiatorHeightRewardFailure = null;
        double value = valuables.Sum(valuable => valuable.dollarValueCurrent);
        // A NaN, infinite, zero or negative total stops the reward before the bonus is computed.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) return NegotiatorHeightRewardDeferred("eligible stack value is not positive/finite");
        // The bonus is 35% of the stack value, rounded by the game's own BonusRound. For example,
        // a total of 1000 passes 350.
        int bonus = (int)RequiredMethod(typeof(ExtractionHalloweenReward), "BonusRound").Invoke(null, [value * .35]);
        var split = RequiredMethod(typeof(ExtractionHalloweenReward), "PumpkinsSplit");
        // The list is created with the exact type of the third PumpkinsSplit parameter so the call
        // can fill it.
        var pumpkins = (IList)Activator.CreateInstance(split.GetParameters()[2].ParameterType);
        split.Invoke(null, [bonus, UnityEngine.Random.Range(0, int.MaxValue), pumpkins]);
        if (pumpkins.Count == 0) return NegotiatorHeightRewardDeferred("native bonus split produced no pumpkins");
        var plans = new List<NegotiatorPumpkinPlan>();
        var placementField = RequiredField(typeof(ExtractionHalloweenTower), "rewardPlacements");
        // RewardPosition appends to rewardPlacements. Swapping in an empty list lets each new
        // placement be read back as its last entry, and the finally block restores the tower's own
        // list even on an early return.
        var originalPlacements = placementField.GetValue(tower);
        var fresh = (IList)Activator.CreateInstance(placementField.FieldType);
        placementField.SetValue(tower, fresh);
        try
        {
            foreach (var entry in pumpkins)
            {
                // Size 2 selects the big pumpkin prefab, 1 the medium one, and any other value the
                // small one.
                int size = (int)RequiredField(entry.GetType(), "size").GetValue(entry), value2 = (int)RequiredField(entry.GetType(), "value").GetValue(entry);
                var prefab = FieldValue<PrefabRef>(tower, size == 2 ? "bigPumpkin" : size == 1 ? "mediumPumpkin" : "smallPumpkin");
                if (prefab == null || !prefab.IsValid() || !prefab.Prefab || !prefab.Prefab.GetComponent<ExtractionHalloweenPumpkin>() || !prefab.Prefab.GetComponent<ValuableObject>()) return NegotiatorHeightRewardDeferred("native pumpkin prefab unavailable; size=" + size);
                var rotation = UnityEngine.Random.rotationUniform;
                var bounds = (UnityEngine.Bounds)RequiredMethod(typeof(ExtractionHalloweenTower), "RewardBounds").Invoke(tower, [prefab.Prefab, rotation]);
                // A blocked placement abandons the whole plan, so a stack never gets only part of
                // its pumpkins.
                if (!(bool)RequiredMethod(typeof(ExtractionHalloweenTower), "RewardPosition").Invoke(tower, [prefab.Prefab, bounds, rotation])) return NegotiatorHeightRewardDeferred("native reward placement blocked; size=" + size + ", planned=" + plans.Count + ", count=" + pumpkins.Count);
                var placement = fresh[fresh.Count - 1];
                plans.Add(new() { Prefab = prefab, Value = value2, Rotation = rotation, Position = (UnityEngine.Vector3)RequiredField(placement.GetType(), "position").GetValue(placement) });
            }
        }
        finally { placementField.SetValue(tower, originalPlacements); }
        // The commit steps start here; from this point the reward counts as used even if a later
        // spawn fails.
        rules.Commit();
        negotiatorMoonUsed.SetValue(tower, true);
        // Flags every valuable in the stack so it is not rewarded again.
        foreach (var valuable in valuables) RequiredField(typeof(ValuableObject), "halloweenTowerRewarded").SetValue(valuable, true);
        foreach (var plan in plans)
        {
            var prefab = plan.Prefab.Prefab;
            var scale = prefab.transform.localScale;
            // In multiplayer the room object carries scale and value as instantiation data; single
            // player uses a plain local Instantiate.
            var spawned = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(plan.Prefab.ResourcePath, plan.Position, plan.Rotation, 0,
                    [scale.x, scale.y, scale.z, plan.Value, null, null])
                : UnityEngine.Object.Instantiate(prefab, plan.Position, plan.Rotation);
            // Pumpkins spawned earlier in this loop stay in place, and the committed flags are not
            // rolled back.
            if (!spawned) throw new InvalidOperationException("Negotiator pumpkin spawn failed after reward commit.");
            var pumpkin = spawned.GetComponent<ExtractionHalloweenPumpkin>();
            // Single-player spawns receive no instantiation data, so the planned value is applied
            // directly here.
            if (!SemiFunc.IsMultiplayer()) RequiredMethod(typeof(ExtractionHalloweenPumpkin), "ValueSet").Invoke(pumpkin, [plan.Value]);
            RequiredField(typeof(ExtractionHalloweenPumpkin), "spawnUpVelocity").SetValue(pumpkin, UnityEngine.Random.Range(2f, 5f));
        }
        return true;
    }
    /// <summary>
    /// Checks that every reflected moon member exists and that the state names keep the numbers the
    /// prefix relies on, then patches StateMachine. A mismatch throws before anything is patched.
    /// </summary>
    private void InitializeNegotiatorMoon()
    {
        if (negotiatorMoonPoint == null || negotiatorMoonState == null || negotiatorMoonAccepted == null || negotiatorMoonUsed == null || negotiatorMoonSetState == null) throw new MissingMemberException("Negotiator Moon API changed.");
        var moonStates = negotiatorMoonState.FieldType;
        // The prefix compares raw integers, treating 1 as Idle, so these name-to-number pairs are
        // checked.
        foreach (var expected in new[] { ("Idle", 1), ("Blocked", 2), ("Settle", 3), ("Scan", 4), ("GoBackToNormal", 12) })
            if (Convert.ToInt32(Enum.Parse(moonStates, expected.Item1)) != expected.Item2) throw new MissingMemberException("Moon states changed.");
        negotiatorPatches.Patch(AccessTools.Method(typeof(ExtractionHalloweenTower), "StateMachine") ?? throw new MissingMethodException(nameof(ExtractionHalloweenTower), "StateMachine"), prefix: new(typeof(Plugin), nameof(NegotiatorMoonPrefix)));
    }
    /// <summary>
    /// A Harmony prefix: returning true runs the tower's StateMachine and returning false skips it
    /// for that call. Any exception disables the Negotiator and lets the original run.
    /// </summary>
    private static bool NegotiatorMoonPrefix(ExtractionHalloweenTower __instance)
    {
        var plugin = Current;
        if (!plugin || !plugin.NegotiatorAuthority || !__instance || !SemiFunc.RunIsLevel()) return true;
        try
        {
            // Once the moon has been accepted or used, the tower runs normally.
            if ((bool)negotiatorMoonAccepted.GetValue(__instance) || (bool)negotiatorMoonUsed.GetValue(__instance)) return true;
            int state = Convert.ToInt32(negotiatorMoonState.GetValue(__instance));
            if (!NegotiatorRules.MoonPendingState(state)) return true;
            var owner = plugin.NegotiatorAlive();
            var point = negotiatorMoonPoint.GetValue(__instance) as ExtractionPoint;
            // The hold applies only when the living Negotiator is inside a non-shop extraction
            // point or a height reward is pending there.
            if (!owner || !point || (bool)negotiatorIsShop.GetValue(point) || (!NegotiatorInside(point, owner) && !plugin.NegotiatorHeightPending(point))) return true;
            // Forces the tower back to Idle (1) and skips the original, so it stays held until the
            // conditions above stop holding.
            if (state != 1) negotiatorMoonSetState.Invoke(__instance, [Enum.ToObject(negotiatorMoonState.FieldType, 1)]);
            return false;
        }
        catch (Exception exception) { plugin.FailNegotiator(exception); return true; }
    }

    /// <summary>
    /// Only checks that the reflected voice-queue members were found, throwing if any is missing.
    /// </summary>
    private void InitializeNegotiatorSpeechOrder()
    {
        if (negotiatorVoices == null || negotiatorVoiceTalking == null || negotiatorVoiceScheduled == null) throw new MissingMemberException("Negotiator speech queue API changed.");
    }
    /// <summary>
    /// Counts a voice as busy while its speaking flag is set, or while any queue entry is talking
    /// or still has scheduled lines. A null voice, or a non-array entries value, counts as idle.
    /// </summary>
    private static bool NegotiatorVoiceBusy(TTSVoice voice)
    {
        if (!voice) return false;
        // agentSpeaking may be null, in which case this check is skipped.
        if (agentSpeaking != null && (bool)agentSpeaking.GetValue(voice)) return true;
        if (negotiatorVoices.GetValue(voice) is not Array entries) return false;
        foreach (var entry in entries)
            if (entry != null && ((bool)negotiatorVoiceTalking.GetValue(entry) || (negotiatorVoiceScheduled.GetValue(entry) as ICollection)?.Count > 0)) return true;
        return false;
    }
    /// <summary>
    /// Returns true while the held voice is still busy. Otherwise it returns true only when the
    /// selected Negotiator's speech cooldown is ready and some tracked speech point contains the
    /// owner or has a pending height reward.
    /// </summary>
    private bool NegotiatorHeightSpeechBlocked(PlayerAvatar owner)
    {
        if (negotiatorHoldVoice)
        {
            if (NegotiatorVoiceBusy(negotiatorHoldVoice)) return true;
            // Dropping the hold once the voice goes quiet means later calls skip the busy check.
            negotiatorHoldVoice = null;
        }
        return negotiatorSpeechCooldown.Ready(negotiatorSelected, Time.timeAsDouble) && negotiatorSpeech.Keys.Any(point => point && (NegotiatorInside(point, owner) || NegotiatorHeightPending(point)));
    }

    /// <summary>
    /// The ledger stays valid only while the current StatsManager is the captured one and the
    /// ledger's values are the very same dictionary object as playerUpgradeStamina.
    /// </summary>
    private bool NegotiatorStaminaLedgerCurrent => negotiatorStamina != null && negotiatorStaminaStats && ReferenceEquals(negotiatorStaminaStats, StatsManager.instance) && ReferenceEquals(negotiatorStamina.Values, negotiatorStaminaStats.playerUpgradeStamina);
    /// <summary>
    /// Does nothing if the Negotiator has already failed. The ready flag is set only after the
    /// RestartScene prefix is installed, so ticks never run without it.
    /// </summary>
    private void InitializeNegotiatorStamina()
    {
        if (negotiatorError != null) return;
        try
        {
            if (agentUpgradeRestarting == null || upgradeRecipientSpawned == null || AccessTools.Method(typeof(PunManager), nameof(PunManager.UpgradePlayerEnergy), [typeof(string), typeof(int)]) == null) throw new MissingMemberException("Negotiator stamina API changed.");
            negotiatorStaminaPatches = new("Guest-Role.NegotiatorStamina");
            negotiatorStaminaPatches.Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)), prefix: new(typeof(Plugin), nameof(NegotiatorStaminaScenePrefix)));
            negotiatorStaminaReady = true;
        }
        catch (Exception exception) { FailNegotiatorStamina(exception); }
    }
    private void TickNegotiatorStamina()
    {
        if (!negotiatorStaminaReady) return;
        try
        {
            // Active requires host authority, a room, a selected Negotiator, an unsuspended run, a
            // generated level and the Main or Credits game state.
            bool active = NegotiatorAuthority && native.Room != null && negotiatorSelected != null && StatsManager.instance
                && PunManager.instance && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance)
                && !SemiFunc.MenuLevel() && GameDirector.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                && (GameDirector.instance.currentState == GameDirector.gameState.Main || GameDirector.instance.currentState == GameDirector.gameState.Credits);
            var owner = active ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == negotiatorSelected && (bool)upgradeRecipientSpawned.GetValue(p)) : null;
            active = active && owner;
            // Any change of room, player, avatar, stage or stats dictionary stops the current
            // ledger, which gives back its hidden levels, before a new one is built.
            if (!active || negotiatorStamina != null && !(NegotiatorStaminaLedgerCurrent && ReferenceEquals(negotiatorStaminaRoom, native.Room) && negotiatorStamina.Player == negotiatorSelected && ReferenceEquals(negotiatorStaminaAvatar, owner) && ReferenceEquals(negotiatorStaminaStage, LevelGenerator.Instance)))
            { StopNegotiatorStamina(); if (!active) return; }
            // A new avatar or stage starts a 0.5-second wait before stamina is touched.
            if (!ReferenceEquals(negotiatorStaminaAvatar, owner) || !ReferenceEquals(negotiatorStaminaStage, LevelGenerator.Instance)) { negotiatorStaminaAvatar = owner; negotiatorStaminaStage = LevelGenerator.Instance; negotiatorStaminaReadyAt = Time.timeAsDouble + .5; }
            if (Time.timeAsDouble < negotiatorStaminaReadyAt) return;
            // The ledger is created lazily over the live playerUpgradeStamina dictionary and
            // captures the stats and room it belongs to.
            if (negotiatorStamina == null) { negotiatorStaminaStats = StatsManager.instance; negotiatorStaminaRoom = native.Room; negotiatorStamina = new(negotiatorSelected, "Stamina", negotiatorStaminaStats.playerUpgradeStamina); }
            // A level is removed only while the ledger shows nothing hidden and the player still
            // has one.
            if (negotiatorStamina.Hidden == 0 && negotiatorStamina.Current > 0) ChangeNegotiatorStamina(-1);
        }
        catch (Exception exception) { FailNegotiatorStamina(exception); }
    }
    /// <summary>
    /// Applies delta through the game's energy upgrade, records it in the ledger and syncs it to
    /// other clients. An upgrade error is rethrown only after recording and syncing.
    /// </summary>
    private void ChangeNegotiatorStamina(int delta)
    {
        var ledger = negotiatorStamina;
        int before = ledger.Current;
        Exception failure = null;
        try { PunManager.instance.UpgradePlayerEnergy(ledger.Player, delta); }
        catch (Exception exception) { failure = exception; }
        // The ledger compares against the value read before the change. Removals are negated so
        // the sync carries a signed amount; for example, one recorded removal sends -1.
        int synced = delta < 0 ? -ledger.RecordRemoved(before) : ledger.RecordRestored(before);
        if (synced != 0 && SemiFunc.IsMultiplayer())
        {
            var view = PunManager.instance.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0) throw new InvalidOperationException("Negotiator stamina sync view unavailable.");
            // Others receive the signed level change and then the absolute current value, so their
            // stat ends up matching the host.
            view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, ledger.Player, "Stamina", synced);
            view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
        }
        if (failure != null) throw failure;
    }
    /// <summary>
    /// Gives hidden levels back only when this host still owns the same room and a current ledger.
    /// Restoration errors are logged, and the finally block always resets the dictionary and clears
    /// every captured reference.
    /// </summary>
    private void StopNegotiatorStamina(bool dispose = false)
    {
        var ledger = negotiatorStamina;
        try
        {
            if (ledger != null && ledger.Hidden > 0 && NegotiatorStaminaLedgerCurrent && native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && ReferenceEquals(negotiatorStaminaRoom, native.Room) && PunManager.instance)
                ChangeNegotiatorStamina(ledger.Hidden);
        }
        catch (Exception exception) { Logger.LogError("Negotiator stamina restoration: " + exception); }
        finally
        {
            ledger?.RestoreDictionaryOnly();
            negotiatorStamina = null; negotiatorStaminaStats = null; negotiatorStaminaRoom = null; negotiatorStaminaStage = null; negotiatorStaminaAvatar = null;
        }
        // When disposing, this also stops future ticks and removes the RestartScene patch.
        if (dispose) { negotiatorStaminaReady = false; negotiatorStaminaPatches?.UnpatchSelf(); }
    }
    /// <summary>
    /// True only when the given stats object is the ledger's own and levels are currently hidden.
    /// </summary>
    private bool NegotiatorStaminaSaveActive(StatsManager stats) => NegotiatorStaminaLedgerCurrent && ReferenceEquals(stats, negotiatorStaminaStats) && negotiatorStamina.Hidden > 0;
    /// <summary>
    /// Shuts down stamina handling before failing the Negotiator as a whole.
    /// </summary>
    private void FailNegotiatorStamina(Exception e) { StopNegotiatorStamina(true); FailNegotiator(e); }
    /// <summary>
    /// Runs before a scene restart so hidden levels are restored while the old stats and room still
    /// match.
    /// </summary>
    private static void NegotiatorStaminaScenePrefix() { var plugin = Current; if (plugin && plugin.negotiatorStaminaReady) plugin.StopNegotiatorStamina(); }
    /// <summary>
    /// Includes inactive children, so colliders that turn on later stay disabled as well.
    /// </summary>
    private static void DisableOrbCarrierCollisions(GameObject carrier) { foreach (var collider in carrier.GetComponentsInChildren<Collider>(true)) collider.enabled = false; }
    /// <summary>
    /// Keeps the carrier from resetting or colliding for half a second of kinematic time, then
    /// moves it 0.25 below the owner's camera, or 0.75 above the avatar root when there is no
    /// camera.
    /// </summary>
    private static void PositionOrbAbsorptionCarrier(PlayerAvatar owner, GameObject carrier, PhysGrabObject phys)
    {
        phys.OverrideDeactivateReset();
        phys.OverrideKinematic(.5f);
        DisableOrbCarrierCollisions(carrier);
        var position = (owner.localCamera ? owner.localCamera.transform.position : owner.transform.position + Vector3.up) + Vector3.down * .25f;
        phys.Teleport(position, Quaternion.identity);
    }
    /// <summary>
    /// Null whenever selectedRow is negative or past the end of the player list.
    /// </summary>
    private PlayerAvatar HighlightedPlayer => selectedRow >= 0 && selectedRow < players.Count ? players[selectedRow] : null;
    private string HighlightedPlayerId => HighlightedPlayer ? native.Id(HighlightedPlayer) : null;
    /// <summary>
    /// Any exception during setup disables the plugin and logs the error instead of leaving it
    /// half-initialized.
    /// </summary>
    private void Awake()
    {
        try
        {
            // The config is reloaded after a legacy move so the Bind calls below read the moved
            // values.
            if (ConfigRename.MoveLegacy(Path.GetDirectoryName(Config.ConfigFilePath)))
            {
                Config.Reload();
                Logger.LogInfo("Settings moved to Guest-Role.cfg; existing values preserved.");
            }
            modEnabled = Config.Bind("General", "Enabled", true, "Enable Medic, Mechanic, Tank, Bird, Brawler, Burger, Scout, Trapper, Bomber, Blader, Eater, Zombie, Muscle, Negotiator, Magnet, Mage, King, Assassin, Sparky, Mimic, Sonic, Gunslinger, Shaman, DemonLord, Trader, Rider and Influencer grants. Multiplayer host or single player.");
            reviveHealth = Config.Bind("Revival", "MedicReviveHealth", 50,
                new ConfigDescription("Medic revival HP, capped at target maximum. Legacy HealthAfterRevive and RevivesPerStage are no longer used; revival has one stock and a 600-second cooldown.",
                    new AcceptableValueRange<int>(1, 1000)));
            menuKey = Config.Bind("Controls", "HostMenuKey", new KeyboardShortcut(KeyCode.F8), "Tap: host/single-player role panel. Hold 1 second: randomize checked connected players (unique roles; Burger only for Burger-head wearers; no empty-role outcome). Up/Down: player, Left/Right: Medic, Mechanic, Tank, Bird, Brawler, Burger, Scout, Trapper, Bomber, Blader, Eater, Zombie, Muscle, Negotiator, Magnet, Mage, King, Assassin, Sparky, Mimic, Sonic, Gunslinger, Shaman, DemonLord, Trader, Rider or Influencer, Enter: grant, Backspace: clear the highlighted player's assigned role.");
            // native is created before any initializer, because later code reads rooms and player
            // ids through it.
            native = new();
            InitializeRepair();
            // Current is set before the remaining initializers, which install patches whose static
            // handlers read it.
            Plugin.Current = this;
            InitializeRoleVoice();
            InitializeRoleChatCommands();
            InitializeMedicRevival();
            InitializeMedicEquipment();
            InitializeEngineer();
            InitializeTank();
            InitializeRoleUpgradePersistence();
            InitializeBird();
            InitializeMeleeSpecialist();
            InitializeBurger();
            InitializeAssassin();
            InitializeTrapper();
            InitializeBomber();
            InitializeRemoteConsumableSupply();
            InitializeBlader();
            InitializeEater();
            InitializeZombie();
            InitializeRoleDrawbackDamage();
            InitializeAgentUpgradeSuspension();
            InitializeMuscle();
            InitializeNegotiator();
            // Must run after InitializeNegotiator, because it returns early when the Negotiator
            // has already failed.
            InitializeNegotiatorStamina();
            InitializeMagnet();
            InitializeMage();
            InitializeKing();
            InitializeKingCommand();
            InitializeGunKata();
            InitializeBattery();
            InitializeMimic();
            InitializeSonic();
            InitializeGunslinger();
            InitializeShaman();
            InitializeShamanStamina();
            InitializeDemon();
            InitializeTrader();
            InitializeRider();
            InitializeRiderStamina();
            InitializeInfluencer();
            InitializeDedicatedItemUse();
            InitializeUpgradePenaltyNotice();
            Logger.LogInfo($"Guest-Role 2.13.410 loaded: Tank (200 base max HP, 8m enemy damage cover, 100% ally cover, 50% transfer cost, 15% direct-hit resistance, nonlethal transfer cost); F8 Mechanic includes Expression3 repair (top-row 7, 2%/s, 50%/stage) plus Engineer effect suppression; hold an allied death head for 2.5s to revive at {ConfiguredReviveHealth} HP; one stock with a 600s cooldown, 5s after last pit contact; Medic starts with a dedicated healing drone (75% energy consumption), normal charging and close-eye recall. No expression-based area healing.");
        }
        catch (Exception exception) { enabled = false; Logger.LogError($"Guest-Role disabled: {exception}"); }
    }
    /// <summary>
    /// Returns true only when this instance is the enabled host in a room and a generated level is
    /// in the Main state.
    /// </summary>
    private bool SyncContext()
    {
        hostReady = enabled && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null;
        // Leaving host context closes the menu and map. The role session is cleared too, unless
        // KeepRoleSessionWhileLoading keeps it.
        if (!hostReady) { if (!KeepRoleSessionWhileLoading()) { rules.SetSession(null); repairRules.SetSession(null); session = null; selectedName = "None"; } menuOpen = false; mapReady = false; return false; }
        var previousSession = session; session = native.Room; rules.SetSession(session); repairRules.SetSession(session);
        // A different room resets the random-assign hold, the selected names and the cached player
        // list.
        if (!ReferenceEquals(previousSession, session)) { randomMenuHold.Reset(); selectedName = mechanicName = "None"; players.Clear(); }
        mapReady = RunManager.instance && GameDirector.instance && LevelGenerator.Instance is not null && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel() && GameDirector.instance.currentState == GameDirector.gameState.Main;
        if (mapReady)
        {
            repairRules.SetMap(LevelGenerator.Instance);
            // SetMap returns true for a new level, which posts the per-stage notice once.
            if (rules.SetMap(LevelGenerator.Instance)) SetNotice("New stage: Medic 1 revival stock (600s cooldown) + dedicated healing drone; Mechanic 50% repair available.");
        }
        return mapReady;
    }
}
