/*
 * Runs a host-side mode in which one selected dead player's head fights enemies. While that player
 * can use or auto-revive, it grants them a tracked death-head battery bonus. It attaches a contact
 * component to the head's rigidbody that hurts and stuns enemies it strikes, pulses small area
 * damage around the head, and hurts living players who grab it. It also patches the head's
 * jump-charge increment. TickZombieSafely drives TickZombie, and ZombieTouch is called back by the
 * contact component; any exception in either goes to FailZombie, which records zombieError so
 * later ticks do nothing. zombieRules, zombieHead, zombieContact and zombieBattery are shared
 * between the tick and the callback, and StopZombieCombat or ReleaseZombieBattery return them to
 * an empty state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Binds the impact-speed setting, then confirms every native member the mode reads through
    /// GetValue was found. The jump patch is attempted only when none is missing.
    /// </summary>
    private void InitializeZombie()
    {
        // The value is clamped to 0.1–50 m/s. ZombieRules.StrongImpact compares the head's
        // measured speed against it on each enemy contact.
        zombieImpactSpeed = Config.Bind("Zombie", "StrongImpactSpeed", 2f,
            new ConfigDescription("Head pre-impact speed must exceed this (m/s) for 30 contact damage and 2s stun. Clown/Trudge are excluded from stun. Default follows the native enemy-object collision speed gate.",
                new AcceptableValueRange<float>(.1f, 50f)));
        // A single missing member sets zombieError, which both ZombieActive and TickZombieSafely
        // check, so the whole mode stays off instead of failing partway through a tick.
        if (new[] { burgerHeadSetup, burgerHeadTriggered, burgerHeld, bladerEnemyBody,
                agentEnemyHealth, agentEnemyDead, agentEnemyDying, agentEnemySpawned,
                zombiePreviousVelocity }.Any(f => f == null))
        {
            zombieError = "Zombie native API changed.";
            Logger.LogError(zombieError);
        }
        if (zombieError == null) InitializeZombieJump();
    }
    /// <summary>
    /// Every combat path rechecks this gate. zombieRoom must equal the current native room, so
    /// state recorded in an earlier room never drives damage.
    /// </summary>
    private bool ZombieActive => enabled && hostReady && mapReady && modEnabled.Value &&
        zombieError == null && zombieSelected != null && GameManager.instance &&
        SemiFunc.IsMasterClientOrSingleplayer() && zombieRoom == native.Room;
    /// <summary>
    /// Re-selecting the same id is a no-op. Any other id, including null, first detaches combat and
    /// returns the previous player's battery bonus, so a bonus never outlives its player's
    /// selection.
    /// </summary>
    private void SelectZombie(string id)
    {
        if (zombieSelected == id) return;
        StopZombieCombat(); ReleaseZombieBattery(); zombieSelected = id;
    }
    private void StopZombieCombat()
    {
        // Contact is cleared before Destroy because Unity destroys the component only at the end
        // of the frame; without this, contact events in the meantime would still reach
        // ZombieTouch.
        if (zombieContact) { zombieContact.Contact = null; Destroy(zombieContact); }
        zombieContact = null; zombieHead = null; zombieRules.Reset();
    }
    /// <summary>
    /// Applies the delta on the host first. In multiplayer it then sends others both the delta
    /// command and the stat value read from bonus.Current after the local change. A zero delta
    /// sends nothing, and a missing PhotonView throws so the caller's failure path runs.
    /// </summary>
    private void ChangeZombieBattery(BirdBonus bonus, int delta)
    {
        if (delta == 0) return;
        PunManager.instance.UpgradeDeathHeadBattery(bonus.Player, delta);
        if (!SemiFunc.IsMultiplayer()) return;
        var view = PunManager.instance.GetComponent<PhotonView>();
        if (!view) throw new InvalidOperationException("Zombie upgrade sync view unavailable.");
        view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, "DeathHeadBattery", delta);
        view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeDeathHeadBattery", bonus.Player, bonus.Current);
    }
    private void ReleaseZombieBattery()
    {
        // The field is cleared before any work, so a second call, or a throw below, can never
        // release the same bonus twice.
        var bonus = zombieBattery; zombieBattery = null; if (bonus == null) return;
        int target = bonus.WithoutBonus;
        // The network change is sent only while this is still the host in the same room and the
        // bonus still refers to the live stats dictionary. Whatever happens, the finally block
        // writes WithoutBonus back locally if the player's key still exists.
        try
        {
            if (StatsManager.instance && PunManager.instance && GameManager.instance &&
                SemiFunc.IsMasterClientOrSingleplayer() &&
                native != null && zombieRoom == native.Room &&
                ReferenceEquals(bonus.Values, StatsManager.instance.playerUpgradeDeathHeadBattery))
                ChangeZombieBattery(bonus, target - bonus.Current);
        }
        finally { if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = target; }
    }
    private void TickZombieSafely()
    {
        // Once zombieError is set, every tick returns here and no damage runs.
        if (zombieError != null) return;
        try { TickZombie(); }
        catch (Exception e) { FailZombie(e); }
    }
    private void FailZombie(Exception e)
    {
        // Cleanup has its own try, so a failure while returning the battery is logged without
        // replacing the original error. The mode then stays stopped rather than retrying damage
        // whose outcome is unknown.
        zombieError = e.GetBaseException().Message; StopZombieCombat();
        try { ReleaseZombieBattery(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
        Logger.LogError("Zombie stopped without retrying uncertain damage: " + e);
    }
    private void TickZombie()
    {
        // A new session deselects the player, which also tears down combat and returns the
        // battery.
        if (!ReferenceEquals(zombieRoom, session)) { SelectZombie(null); zombieRoom = session; }
        // A new LevelGenerator instance means the level changed. The head contact is dropped, but
        // the selection and the battery bonus are kept.
        if (!ReferenceEquals(zombieStage, LevelGenerator.Instance)) { StopZombieCombat(); zombieStage = LevelGenerator.Instance; }
        if (!enabled || !hostReady || !modEnabled.Value || zombieSelected == null) { StopZombieCombat(); ReleaseZombieBattery(); return; }
        var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == zombieSelected);
        if (!player) { StopZombieCombat(); ReleaseZombieBattery(); return; }
        // The battery bonus is granted only during the Main game state, and only while the player
        // can use or auto-revive.
        if (StatsManager.instance && PunManager.instance && GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main &&
            (native.CanUse(player) || native.CanAutoRevive(player)))
        {
            var values = StatsManager.instance.playerUpgradeDeathHeadBattery;
            // If the stats dictionary was replaced, the tracked bonus belongs to the old one, so
            // it is released before a new grant.
            if (zombieBattery != null && !ReferenceEquals(zombieBattery.Values, values)) ReleaseZombieBattery();
            if (zombieBattery == null)
            {
                const int requested = 100; BirdBonus bonus = new BirdBonus(zombieSelected, values, requested);
                int before = bonus.Current;
                try { ChangeZombieBattery(bonus, requested); }
                finally
                {
                    // Own portion of a pooled bonus is (current - pre-write). Precomputing a total is unsafe: another remote write can land between them.
                    int granted = Mathf.Max(0, Mathf.Min(requested, bonus.Current - before));
                    // Example: before 3 and Current 103 after the write gives a granted value of
                    // 100. Current 40 gives 37, and Current at or below 3 gives 0, so no bonus is
                    // tracked and nothing is taken back later. Because this runs in finally, a
                    // grant that was applied locally before an RPC threw is still tracked.
                    if (granted > 0) zombieBattery = new BirdBonus(zombieSelected, values, granted);
                }
            }
        }
        var head = native.Head(player);
        // Combat needs the gate, a dead player, and that player's own head, active in the
        // hierarchy, with both native setup and triggered flags true. If any condition fails,
        // combat is dropped for this tick.
        if (!(ZombieActive && native.IsDead(player) && head && head.playerAvatar == player &&
            head.gameObject.activeInHierarchy &&
            (bool)burgerHeadSetup.GetValue(head) &&
            (bool)burgerHeadTriggered.GetValue(head)))
        { StopZombieCombat(); return; }
        var body = head.GetComponent<PhysGrabObject>();
        if (!body || !body.rb) { StopZombieCombat(); return; }
        // The contact component is reattached whenever the head object changes or the component is
        // gone. StopZombieCombat runs first, so the old component is removed and zombieRules is
        // reset before the new one starts reporting.
        if (zombieHead != head || !zombieContact)
        {
            StopZombieCombat(); zombieHead = head;
            zombieContact = body.rb.gameObject.AddComponent<ZombieHeadContact>();
            zombieContact.Contact = ZombieTouch;
        }
        // While the game is paused, the contact stays attached but no timed damage is applied.
        if (Time.timeScale <= 0f) return;
        double now = Time.timeAsDouble;
        // zombieRules.Pulse decides, from the current time, whether an area-damage pulse is due
        // this tick.
        if (zombieRules.Pulse(now))
        {
            // A set is used because one enemy can own several colliders; each enemy takes 5 damage
            // once per pulse.
            var enemies = new HashSet<EnemyHealth>();
            // The sphere has a 0.5 m radius, covers all layers, and ignores trigger colliders.
            foreach (var c in Physics.OverlapSphere(HeadPosition(head), .5f, ~0, QueryTriggerInteraction.Ignore))
                if (ZombieEnemy(c) is EnemyHealth e) enemies.Add(e);
            foreach (var e in enemies)
                if (ZombieEnemyAlive(e))
                    e.Hurt(5, Vector3.zero);
        }
        // Keyed by player id, so a player reached through more than one grabber is counted once.
        var grabbed = new Dictionary<string, PlayerAvatar>();
        if (body.playerGrabbing != null)
            foreach (var grabber in body.playerGrabbing.ToArray())
            {
                // Skips grabbers that are not actively holding this exact head, as read from their
                // held-object field.
                if (!grabber || !grabber.grabbed || (burgerHeld.GetValue(grabber) as PhysGrabObject) != body) continue;
                var target = grabber.playerAvatar;
                // The dead player's own avatar and players who cannot currently be used are
                // excluded.
                if (target && target != player && native.CanUse(target)) grabbed[native.Id(target)] = target;
            }
        // zombieRules.Held receives the ids holding the head now and returns those due 1 damage at
        // this time. CanUse is checked again before each hit.
        foreach (var id in zombieRules.Held(grabbed.Keys, now))
        {
            var target = grabbed[id];
            if (native.CanUse(target))
                target.playerHealth.HurtOther(1, Vector3.zero, false, -1, true);
        }
    }
    /// <summary>
    /// An enemy counts as alive only if it is active in the hierarchy, neither dead nor dying, and
    /// has health above zero.
    /// </summary>
    private static bool ZombieEnemyAlive(EnemyHealth health)
    {
        return health && health.gameObject.activeInHierarchy &&
            !(bool)agentEnemyDead.GetValue(health) &&
            !(bool)agentEnemyDying.GetValue(health) &&
            (int)agentEnemyHealth.GetValue(health) > 0;
    }
    /// <summary>
    /// Maps a collider to its enemy through BladerEnemyFor. It returns null for inactive enemies,
    /// enemies whose parent is not yet spawned, and enemies that are not alive.
    /// </summary>
    private EnemyHealth ZombieEnemy(Collider collider)
    {
        if (!collider) return null;
        Enemy enemy = BladerEnemyFor(collider);
        if (!enemy || !enemy.gameObject.activeInHierarchy) return null;
        var parent = enemy.GetComponentInParent<EnemyParent>();
        if (parent && !(bool)agentEnemySpawned.GetValue(parent)) return null;
        var health = enemy.GetComponent<EnemyHealth>();
        return ZombieEnemyAlive(health) ? health : null;
    }
    /// <summary>
    /// Receives contact events from the head component, with pair identifying the contact. A touch
    /// ending only clears that pair in zombieRules. A touch starting must pass the gate, a dead
    /// owner, the triggered flag and a living enemy, then zombieRules.Contact decides on fixed time
    /// whether this contact hits.
    /// </summary>
    private void ZombieTouch(long pair, Collider other, bool touching)
    {
        try
        {
            if (!touching) { zombieRules.Exit(pair); return; }
            if (!ZombieActive || Time.timeScale <= 0f ||
                !zombieHead || !native.IsDead(zombieHead.playerAvatar) ||
                !(bool)burgerHeadTriggered.GetValue(zombieHead)) return;
            if (ZombieEnemy(other) is not EnemyHealth health) return;
            if (!zombieRules.Contact(pair, health.GetInstanceID(), Time.fixedTimeAsDouble)) return;
            var body = zombieHead.GetComponent<PhysGrabObject>();
            var detector = body ? body.GetComponent<PhysGrabObjectImpactDetector>() : null;
            // Uses the detector's velocity from before the impact, since the collision has already
            // changed the current velocity. Without a detector, the speed is 0.
            float speed = detector ? ((Vector3)zombiePreviousVelocity.GetValue(detector)).magnitude : 0f;
            bool strong = ZombieRules.StrongImpact(speed, zombieImpactSpeed.Value);
            var enemy = health.GetComponent<Enemy>();
            var stunned = enemy ? enemy.GetComponent<EnemyStateStunned>() : null;
            health.Hurt(ZombieRules.ContactDamage(strong), Vector3.zero);
            // Liveness is checked again after Hurt, so an enemy killed by the hit is not stunned.
            // The stun also requires CanStun to accept the strength, the EnemyBeamer and
            // EnemySlowWalker components, and an enabled stunned state.
            if (ZombieEnemyAlive(health) && enemy &&
                ZombieRules.CanStun(strong, enemy.GetComponent<EnemyBeamer>(),
                    enemy.GetComponent<EnemySlowWalker>(), stunned && stunned.enabled))
                stunned.Set(2f);
        }
        catch (Exception e) { FailZombie(e); }
    }
    /// <summary>
    /// Confirms the maximum-charge field exists as a float, then patches PlayerDeathHead.Update. On
    /// any failure it removes its own patches and sets zombieError, which also disables the contact
    /// and battery parts of the mode.
    /// </summary>
    private void InitializeZombieJump()
    {
        try
        {
            if (zombieJumpMaximum == null || zombieJumpMaximum.FieldType != typeof(float))
                throw new MissingFieldException("PlayerDeathHead.spectatedJumpChargeAmountMax");
            zombieJumpPatches = new Harmony("Guest-Role.ZombieJump");
            zombieJumpPatches.Patch(AccessTools.DeclaredMethod(typeof(PlayerDeathHead), "Update"),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(ZombieJumpTranspiler)));
        }
        catch (Exception e)
        {
            zombieJumpPatches?.UnpatchSelf(); zombieError = "Zombie jump API changed: " + e.GetBaseException().Message; Logger.LogError(zombieError);
        }
    }
    /// <summary>
    /// Runs in place of the native charge addition. For the selected dead player while the mode is
    /// active, it advances the charge through ZombieJumpCharge.Advance using the head's maximum;
    /// for every other head it returns the native sum unchanged.
    /// </summary>
    private static float ZombieAdvanceJump(float current, float delta, PlayerDeathHead head)
    {
        var plugin = Current;
        return plugin && plugin.ZombieActive && head && head.playerAvatar &&
            plugin.native.Id(head.playerAvatar) == plugin.zombieSelected && plugin.native.IsDead(head.playerAvatar)
            ? ZombieJumpCharge.Advance(current, delta, (float)zombieJumpMaximum.GetValue(head), true)
            : current + delta;
    }
    /// <summary>
    /// Finds the one sequence that loads the charge field, reads Time.deltaTime, adds and stores.
    /// It turns the add into loading this and calling ZombieAdvanceJump. The stack this, current,
    /// delta, this becomes this and the result, and the existing store then writes that result back
    /// into the field.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> ZombieJumpTranspiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var charge = AccessTools.Field(typeof(PlayerDeathHead), "spectatedJumpChargeAmount");
        var deltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
        // Native sequence: this.spectatedJumpChargeAmount += Time.deltaTime;
        var matches = new System.Collections.Generic.List<int>();
        // Starting at 2 and stopping before the last instruction keeps both neighbours of the
        // candidate add within the list.
        for (int i = 2; i + 1 < list.Count; i++)
            if (list[i - 2].LoadsField(charge) && list[i - 1].Calls(deltaTime) &&
                list[i].opcode == System.Reflection.Emit.OpCodes.Add && list[i + 1].StoresField(charge))
                matches.Add(i);
        // Zero matches or more than one throws instead of patching a method body of unexpected
        // shape.
        if (matches.Count != 1) throw new InvalidOperationException("Expected one native death-head jump charge increment.");
        int add = matches[0];
        // Editing the add instruction in place keeps any labels on it, so jumps that targeted the
        // add now land on the replacement load.
        list[add].opcode = System.Reflection.Emit.OpCodes.Ldarg_0; list[add].operand = null; // this
        list.Insert(add + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
            AccessTools.Method(typeof(Plugin), nameof(ZombieAdvanceJump))));
        return list;
    }
    private readonly System.Collections.Generic.Stack<AgentEnergyScope> agentEnergyScopes = new System.Collections.Generic.Stack<AgentEnergyScope>();
    /// <summary>
    /// A ConditionalWeakTable does not keep its batteries alive, so entries disappear once a
    /// battery is collected.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemBattery, AgentEnergyRules> agentEnergyDebts = new();
    private readonly System.Collections.Generic.Dictionary<ItemEquippable, AgentPendingDraw> agentPendingDraws = new();
    private readonly System.Collections.Generic.List<ItemEquippable> agentFinishedDraws = new();
    private readonly AgentRadarRules agentRadar = new();
    private readonly System.Collections.Generic.List<AgentUpgradeLedger> agentUpgradeLedgers = new();
    private readonly TimedRoleModeRules tankMode = new TimedRoleModeRules(10);
    private readonly TimedRoleModeRules brawlerMode = new TimedRoleModeRules(30);
    private readonly System.Collections.Generic.Dictionary<PlayerAvatar, int> angryExpressionIndices = new();
    private readonly AssassinRules assassinRules = new();
    private readonly System.Collections.Generic.Stack<AssassinDamageScope> assassinDamageScopes = new();
    private readonly BirdFlightRules birdFlight = new();
    private readonly BladerHistory<BladePose> bladerHistory = new();
    private readonly BladerHitRules bladerHits = new();
    private readonly BladerContactRules bladerContacts = new();
    private readonly BladerEnergyRules bladerEnergy = new();
    /// <summary>
    /// bladerForwardSampleAt starts as NaN, and NaN makes every numeric comparison false.
    /// </summary>
    private readonly BladerSway bladerSway = new(); private double bladerForwardSampleAt = double.NaN;
    private readonly BladerCombatRules bladerCombat = new();
    private readonly TankRules bladerIncoming = new();
    private readonly System.Collections.Generic.HashSet<HurtCollider> bladerBoosting = new();
    private readonly BladerEnergyCarry bladerCarry = new();
    private readonly BladerForceScope bladerForceScope = new();
    private readonly BladerRecallRules bladerRecall = new();
    private readonly BladerExpressionRules bladerExpression = new();
    /// <summary>
    /// Starts at -1, outside any valid index.
    /// </summary>
    private int bladerTransportSlot = -1;
    private readonly BomberSupplyRules bomberSupplies = new();
    private readonly System.Collections.Generic.List<BomberSupplyItem> bomberSupplyItems = new();
    private readonly BudgetNoticeRules medicBudgetNotice = new(), mechanicBudgetNotice = new();
    private readonly BudgetRechargeRules medicRecharge = new(), mechanicRecharge = new();
    private readonly BurgerStageCharge burgerInstantCharge = new();
    private readonly BurgerRules burgerRules = new();
    private readonly BurgerGrabRules burgerGrabs = new();
    private readonly EaterRules eaterRules = new();
    private readonly RepairRules repairRules = new();
    private string mechanicName = "None";
    private readonly MedicPitRules medicPits = new();

    private readonly System.Collections.Generic.HashSet<HurtCollider> meleeSpecialistHits = new();
    private readonly System.Collections.Generic.Stack<PlayerAvatar> meleeSpecialistExplosions = new();
    private readonly System.Collections.Generic.Stack<BrawlerAttack> meleeSpecialistExplosionAttacks = new();
    private readonly BrawlerCombo meleeCombo = new();
    private readonly MuscleRules muscleRules = new();
    private readonly MuscleOverchargeWindow muscleOvercharge = new();
    private readonly MuscleOverchargeSpeechCadence muscleOverchargeSpeech = new();
    private readonly System.Collections.Generic.Queue<int> muscleSpeechQueue = new();
    private readonly System.Collections.Generic.Dictionary<PhysGrabber, MuscleReleaseNotice> muscleReleaseNotices = new();
    /// <summary>
    /// Like agentEnergyDebts, these tables are keyed weakly, so a collected tick or grabber drops
    /// its entry.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyTick, object> muscleKilledTicks = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyTick, object> muscleAttachedTicks = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhysGrabber, MuscleTickLink> muscleTickLinks = new();
    /// <summary>
    /// negotiatorScene starts at int.MinValue, so it differs from any ordinary scene value it is
    /// compared with.
    /// </summary>
    private int negotiatorScene = int.MinValue; private readonly NegotiatorSpeechCooldown negotiatorSpeechCooldown = new(); private readonly NegotiatorRules negotiatorRules = new();
    private readonly System.Collections.Generic.Dictionary<ExtractionPoint, int> negotiatorSpeech = new();
    private readonly GrantRules rules = new();
    private readonly System.Collections.Generic.List<InputKey> blockHostInput = new();
    private int medicExpression = 3;
    private string selectedName = "None", notice = "";
    private System.Collections.Generic.List<PlayerAvatar> players = new();
    private readonly RoleMenuHold randomMenuHold = new();
    private readonly RoleDrawbackDamageScopes<PlayerAvatar, Enemy> drawbackDamageScopes = new();
    private readonly System.Collections.Generic.Stack<DrawbackExplosionContext> drawbackExplosionSources = new();
    private readonly RoleExplanationWindow explanationWindow = new();
    private readonly System.Collections.Generic.Dictionary<string, PlayerAvatar> explanationPlayers = new();
    private readonly System.Collections.Generic.List<ExplanationRequest> explanationRequests = new();
    private int lastPanelRow = -1;
    private readonly System.Collections.Generic.List<RoleAnnouncement> roleAnnouncements = new();
    private readonly RoleVulnerabilityRules roleVulnerability = new();
    private readonly TankRules tankRules = new();
    private readonly TankHitScope tankHitScope = new();
    private readonly System.Collections.Generic.List<TankDamageContext> tankContexts = new();
    private readonly System.Collections.Generic.Dictionary<PlayerAvatar, TankRevival> tankRevivals = new();
    private readonly System.Collections.Generic.Dictionary<PlayerAvatar, int> tankWrites = new();
    private string tankName = "None", tankLastResult = "No damage observed yet.";
    private readonly TankDirectRules tankDirectDamage = new();
    private readonly TankInvincibilityRules tankModeDamage = new();
    private readonly System.Collections.Generic.Dictionary<PlayerAvatar, TankModeRevival> tankModeRevivals = new();
    /// <summary>
    /// Starts as an empty array rather than null, so it can be looped over before it is filled.
    /// </summary>
    private HurtCollider[] tankModePits = System.Array.Empty<HurtCollider>();
    private readonly TrapperRules trapperRules = new();
    private readonly TrapperMineLedger<GameObject> trapperMines = new();
    private readonly System.Collections.Generic.HashSet<string> trapperPlacedNames = new();
    private readonly System.Collections.Generic.List<TrapperSourceDepletion> trapperSourceDepletions = new();
    private readonly System.Collections.Generic.Dictionary<ItemMine, TrapperMineCarry> trapperMineCarries = new();
    private readonly System.Collections.Generic.HashSet<TrapperMineCollisionGuard> trapperMineGuards = new();
    private TrapperSupplyRules trapperSupply = new();
    /// <summary>
    /// Starts as NaN, the same unset marker as bladerForwardSampleAt.
    /// </summary>
    private double trapperSupplyReadyAt = double.NaN;
    private readonly System.Collections.Generic.List<UpgradeRestrictionEntry> upgradeRestrictions = new();
    /// <summary>
    /// Shared by TickZombie and ZombieTouch, and reset through StopZombieCombat whenever the head
    /// contact is torn down.
    /// </summary>
    private readonly ZombieRules zombieRules = new();
}
