/*
 * Holds the plugin's per-role state and the Agent role's runtime hooks. Harmony patches route
 * battery bar removal during Agent firearm and cart-weapon shots through per-battery
 * AgentEnergyRules. Voluntary stowing of equippable items is tracked so it can be counted with
 * what an Agent carries before abilities are allowed. A throttled enemy radar is spoken to the
 * local player while the map tool is out, and upgrade purchases and scene restarts are hooked for
 * upgrade suspension. Each Initialize method checks its reflected game members before patching.
 * Static hooks reach instance state through Plugin.Current and do nothing when it is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic
{
    [BepInPlugin("Guest-Role", "Guest-Role", "2.13.65")]
    [BepInIncompatibility("local.bei.guesthealthpackgrant")]
    [BepInDependency("REPOLib", "4.2.0")]
    [BepInDependency("REPOJP.RoleShuffle", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Once set by a radar exception, TickAgentRadarSafely returns at once on every later call;
        /// nothing here clears it.
        /// </summary>
        private bool agentRadarFailed;
        /// <summary>
        /// Created by InitializeAgentUpgradeSuspension under its own id, so UnpatchSelf on failure
        /// removes only these patches and leaves other roles' patches in place.
        /// </summary>
        private Harmony agentUpgradePatches;
        /// <summary>
        /// Set only after every upgrade-suspension patch has been applied; stays false if any patch
        /// or the field check fails.
        /// </summary>
        private bool agentUpgradesReady;
        private bool agentUpgradeWriting;
        private object agentUpgradeRoom;
        private object agentUpgradeStage;
        private StatsManager agentUpgradeStats;
        private PlayerAvatar agentUpgradeAvatar;
        private PlayerAvatar agentUpgradeReadyAvatar;
        private string agentUpgradePlayer;
        private double agentUpgradeReadyAt;
        private object angryModeStage;
        private object angryModeRoom;
        private bool angryModesFailed;
        private string assassinSelected;
        private string assassinError;
        private Harmony assassinPatches;
        private PlayerAvatar assassinAvatar;
        private object assassinRoom;
        private object assassinStage;
        private string birdSelected;
        private string birdError;
        private object birdRoom;
        private BirdBonus birdJump;
        private BirdBonus birdWings;
        private Harmony birdPatches;
        private ConfigEntry<int> birdWingsLevel;
        private ConfigEntry<float> birdAirTurn;
        private float birdNextTurn;
        private Harmony roleUpgradePatches;
        private ConfigEntry<float> birdFlightSeconds;
        private ConfigEntry<float> birdFlightSpeed;
        private ConfigEntry<float> birdFlightUpwardAngle;
        private PlayerAvatar birdFlightPlayer;
        private object birdFlightStage;
        private ItemUpgradePlayerTumbleWingsLogic birdFlyingLogic;
        private string bladerSelected;
        private string bladerError;
        private object bladerRoom;
        private object bladerStage;
        private PlayerAvatar bladerOwner;
        private Item bladerItem;
        private Harmony bladerPatches;
        private ConfigEntry<float> bladerDelay;
        private ConfigEntry<float> bladerOffset;
        private ConfigEntry<float> bladerSideOffset;
        private ConfigEntry<int> bladerDamage;
        private BladeItem bladerPrimary;
        private BladeItem bladerSecondary;
        private float bladerRetryAt;
        private long bladerSwing;
        private Vector3 bladerLateralOffset;
        private float bladerForwardDistance;
        private float bladerForwardVelocity;
        private BladePose bladerLast;
        private bool bladerHasLast;
        private BladePose bladerFollowTarget;
        private bool bladerHasFollowTarget;
        private Vector3 bladerLastCapturedPosition;
        private bool bladerHasCapturedPosition;
        private HurtCollider bladerDamageSource;
        private BladerSwordContact bladerHeldContact;
        private BladerSwordContact bladerFollowContact;
        private bool bladerSyncingDepleted;
        private bool bladerEnergySealed;
        private bool bladerExpressionAllowed;
        private const int BladerRecallExpression = 4;
        private bool bladerLeavingStage;
        private string bladerTransportOwner;
        private string bomberSelected;
        private string bomberError;
        private string bomberRoster;
        private object bomberRoom;
        private object bomberStage;
        private Harmony bomberPatches;
        private PrefabRef bomberClown;
        private GameObject bomberCarrier;
        private float bomberReadyAt;
        private float bomberRetryAt;
        private BomberDeath bomberDeath;
        private Harmony bomberSupplyPatches;
        private object bomberSupplyRoom;
        private object bomberSupplyStage;
        private bool bomberSupplyLeaving;
        private string bomberSupplyError;
        private Item bomberSupplyPrefab;
        private const int BrawlerPowerStrengthBonus = 5;
        private BirdBonus brawlerPowerStrength;
        private StatsManager brawlerPowerStats;
        private StatsManager brawlerPowerReadyStats;
        private PlayerAvatar brawlerPowerAvatar;
        private PlayerAvatar brawlerPowerReadyAvatar;
        private object brawlerPowerRoom;
        private object brawlerPowerStage;
        private object brawlerPowerReadyRoom;
        private object brawlerPowerReadyStage;
        private double brawlerPowerReadyAt;
        private bool brawlerPowerAvailable;
        private bool brawlerPowerRemoteDeltaAttempted;
        private Harmony brawlerPowerPatches;
        private object noticeBudgetStage;
        private double nextRepairRefillAttempt;
        private string burgerSelected;
        private string burgerError;
        private object burgerRoom;
        private object burgerMap;
        private BirdBonus burgerBattery;
        private string eaterSelected;
        private string eaterError;
        private object eaterRoom;
        private object eaterStage;
        private Harmony eaterPatches;
        private GameObject eaterCarrier;
        private ItemValuableBox eaterBox;
        private PhysGrabObject eaterPhys;
        private Item eaterItem;
        private float eaterReadyAt;
        private float eaterAbsorbUntil;
        private float eaterHeartbeat;
        private PlayerAvatar eaterEatingPlayer;
        private bool eaterLinked;
        private bool eaterExtracting;
        private bool eaterValueWrite;
        private bool eaterMoving;
        private int eaterLockedValue;
        private EaterRecovery eaterRecovery;
        private NativeEngineer engineer;
        private Harmony engineerPatches;
        private string engineerError;
        private NativeRepair repair;
        private RoleShuffleBridge roleBridge;
        private string repairError;
        private int selectedRole;
        internal const int RepairExpressionIndex = 3;
        private Harmony medicRevivalPatches;
        private string medicRevivalError;
        private string meleeSpecialistSelected;
        private string meleeSpecialistError;
        private object meleeSpecialistRoom;
        private BirdBonus meleeSpecialistLaunch;
        private Harmony meleeSpecialistPatches;
        private object meleeComboStage;
        private object meleeComboAvatar;
        private string muscleSelected;
        private string muscleError;
        private object muscleRoom;
        private object muscleStage;
        private BirdBonus muscleStrength;
        private PlayerAvatar muscleAvatar;
        private StatsManager muscleStats;
        private double muscleReadyAt;
        private double muscleRejectAt;
        private double muscleReleaseAt;
        private int muscleReleaseObject;
        private bool muscleTransition;
        private Harmony musclePatches;
        private EnemyElsa muscleHeldElsa;
        private PhysGrabObject muscleElsaObject;
        private PhysGrabber muscleElsaHolder;
        private MuscleElsaHold muscleElsaHold;
        /// <summary>
        /// ThreadStatic gives each thread its own list, and the field is null on a thread until
        /// that thread assigns it, because static initializers run only once.
        /// </summary>
        [ThreadStatic]
        private static List<EnemyRigidbody> muscleMaintenance;
        private string negotiatorSelected;
        private string negotiatorError;
        private object negotiatorRoom;
        private Harmony negotiatorPatches;
        private AgentUpgradeLedger negotiatorStamina;
        private StatsManager negotiatorStaminaStats;
        private object negotiatorStaminaRoom;
        private object negotiatorStaminaStage;
        private PlayerAvatar negotiatorStaminaAvatar;
        private double negotiatorStaminaReadyAt;
        private Harmony negotiatorStaminaPatches;
        private bool negotiatorStaminaReady;
        /// <summary>
        /// Same string as the BepInPlugin id above; the upgrade-suspension Harmony id is built from
        /// it.
        /// </summary>
        public const string PluginId = "Guest-Role";
        internal const int ExpressionIndex = 3;
        /// <summary>
        /// Harmony hooks are static and reach plugin state through this reference; each hook tests
        /// it with Unity's object bool, which is also false after the component is destroyed.
        /// </summary>
        internal static Plugin Current;
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<int> reviveHealth;
        private ConfigEntry<int> medicHealingLimit;
        private ConfigEntry<int> medicHealingHotkey;
        private ConfigEntry<KeyboardShortcut> menuKey;
        private NativeContext native;
        private bool menuOpen;
        private bool hostReady;
        private bool mapReady;
        private int selectedRow;
        private float nextRosterRefresh;
        private float noticeUntil;
        private bool panelGrantRequested;
        private bool panelClearRequested;
        private string panelClearPlayerId;
        private object session;
        private Harmony drawbackDamagePatches;
        private bool drawbackDamageFailed;
        private object explanationSession;
        private bool panelExplainRequested;
        private GUIStyle panelText;
        private GUIStyle panelTitle;
        private GUIStyle panelSmall;
        private GUIStyle panelButton;
        private GUIStyle panelRow;
        private Vector2 panelScroll;
        private Texture2D panelPointer;
        private string vulnerabilityBird;
        private string vulnerabilityMechanic;
        private string vulnerabilityBomber;
        private Harmony tankPatches;
        private string tankError;
        private float nextTankDiagnostic;
        private ConfigEntry<bool> tankLogging;
        private bool tankWriting;
        private object tankStage;
        private object tankRoom;
        private PlayerAvatar maxAvatar;
        private int maxOriginal;
        private int maxUpgrade;
        private int maxApplied;
        private object maxRoom;
        private double tankModeNextPitScan;
        private string trapperSelected;
        private string trapperError;
        private object trapperRoom;
        private object trapperStage;
        private PlayerAvatar trapperAvatar;
        private Harmony trapperPatches;
        private Item trapperItem;
        private PendingTrap pendingTrap;
        private double trapperRetryAt;
        private const string TrapperChargeStoreKey = "guestRoleTrapperRemainingV1";
        private int trapperSearchDepth;
        private double trapperNextBlockLog;
        private double trapperCarryPruneAt;
        private double trapperCarryErrorAt;
        private BoxCollider[] trapperTruckBoxes;
        private Harmony upgradeRestrictionPatches;
        private bool upgradeRestrictionsReady;
        private object upgradeRestrictionRoom;
        private string upgradeRestrictedTank;
        private string upgradeRestrictedEater;
        private double nextUpgradeRestrictionScan;
        private string zombieSelected;
        private string zombieError;
        private object zombieRoom;
        private object zombieStage;
        private BirdBonus zombieBattery;
        private PlayerDeathHead zombieHead;
        private ZombieHeadContact zombieContact;
        private ConfigEntry<float> zombieImpactSpeed;
        private Harmony zombieJumpPatches;

        private void InitializeAgentEnergyPatches()
        {
            // Throws before any patch is applied, so a changed API produces no partial set of
            // energy patches.
            if (agentEnergyBars == null || meleeSpecialistLastHolder == null)
            {
                throw new MissingFieldException("Agent firearm energy API changed.");
            }

            // All four shooting paths share the same prefix and finalizer; Harmony runs a
            // finalizer even when the original method throws.
            assassinPatches.Patch(
                AccessTools.Method(typeof(ItemGun), "ShootRPC"),
                prefix: new HarmonyMethod(typeof(AgentEnergyHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), "Finalizer"));
            assassinPatches.Patch(
                AccessTools.Method(typeof(ItemGun), "StateShooting"),
                prefix: new HarmonyMethod(typeof(AgentEnergyHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), "Finalizer"));
            assassinPatches.Patch(
                AccessTools.Method(typeof(ItemCartCannon), "ShootLogic"),
                prefix: new HarmonyMethod(typeof(AgentEnergyHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), "Finalizer"));
            assassinPatches.Patch(
                AccessTools.Method(typeof(ItemCartLaser), "StateGoingBack"),
                prefix: new HarmonyMethod(typeof(AgentEnergyHooks), "Prefix"),
                finalizer: new HarmonyMethod(typeof(AgentEnergyHooks), "Finalizer"));
            // RemoveFullBar gets only a prefix, which reads the innermost scope on
            // agentEnergyScopes instead of opening one.
            assassinPatches.Patch(
                AccessTools.Method(typeof(ItemBattery), "RemoveFullBar"),
                prefix: new HarmonyMethod(typeof(Plugin), "AgentEnergyBarsPrefix"));
        }

        /// <summary>
        /// The ref parameter lets the prefix change how many bars the original RemoveFullBar
        /// removes.
        /// </summary>
        private static void AgentEnergyBarsPrefix(ItemBattery __instance, ref int _bars)
        {
            Plugin plugin = Current;
            // Nothing changes when there is no plugin, no bars are being removed, or no shot scope
            // is open on the stack.
            if (!plugin || _bars <= 0 || plugin.agentEnergyScopes.Count == 0)
            {
                return;
            }

            // Acts only when the innermost scope is marked Reduced, belongs to this same battery
            // and to an Assassin, the run is not in the shop, and the battery still holds bars.
            // For example, a scope opened for one gun's battery leaves a different battery's
            // removal untouched.
            AgentEnergyScope scope = plugin.agentEnergyScopes.Peek();
            if (!scope.Reduced || scope.Battery != __instance || !plugin.IsAssassin(scope.Player) || SemiFunc.RunIsShop() || (int)agentEnergyBars.GetValue(__instance) <= 0)
            {
                return;
            }

            // One AgentEnergyRules per battery is created on first use and reused after that, so
            // its state carries across shots; SpendBars returns the bar count the original then
            // removes.
            _bars = plugin.agentEnergyDebts.GetValue(__instance, _ => new AgentEnergyRules()).SpendBars(_bars);
        }

        /// <summary>
        /// Checks both presence and exact field types, so later casts such as (bool)GetValue on
        /// these fields cannot fail with an InvalidCastException.
        /// </summary>
        private static void InitializeAgentInventory()
        {
            if (agentInventoryHeld == null || agentInventoryHeld.FieldType != typeof(PhysGrabObject)
                || agentInventoryInstanceName == null || agentInventoryInstanceName.FieldType != typeof(string)
                || agentInventoryState == null || agentInventoryState.FieldType != typeof(ItemEquippable.ItemState)
                || agentInventoryUnequipping == null || agentInventoryUnequipping.FieldType != typeof(bool)
                || agentInventoryForcedUnequip == null || agentInventoryForcedUnequip.FieldType != typeof(bool)
                || agentInventoryStateRpc == null)
            {
                throw new MissingFieldException("Agent carried-item API changed.");
            }
        }

        private void InitializeAgentInventoryCompatibility()
        {
            // The postfix runs after every item state RPC and keeps agentPendingDraws in step with
            // stowing.
            assassinPatches.Patch(agentInventoryStateRpc, postfix: new HarmonyMethod(typeof(Plugin), "AgentInventoryStatePostfix"));
            // Looked up by name; AccessTools.Method returns null when that type or method is not
            // loaded, and the patch is then skipped.
            var ninjaNoise = AccessTools.Method("REPOJP.StageRoles.UtilityRoleRuntime:SuppressPlayerInvestigations");
            if (ninjaNoise != null)
            {
                assassinPatches.Patch(ninjaNoise, prefix: new HarmonyMethod(typeof(Plugin), "AgentNinjaNoisePrefix"));
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so investigations are left
        /// unsuppressed for Agent players and run normally for everyone else, or when no plugin
        /// exists.
        /// </summary>
        private static bool AgentNinjaNoisePrefix(PlayerAvatar player)
        {
            return !Current || !Current.HasAgentRole(player);
        }

        private static void AgentInventoryStatePostfix(ItemEquippable __instance, int state)
        {
            Plugin plugin = Current;
            if (!plugin || !__instance)
            {
                return;
            }

            // Any state other than a voluntary unequip clears the item's pending entry. For
            // example, an Unequipping RPC with the forced-unequip flag set removes the entry
            // instead of adding one.
            if (state != (int)ItemEquippable.ItemState.Unequipping
                || (ItemEquippable.ItemState)agentInventoryState.GetValue(__instance) != ItemEquippable.ItemState.Unequipping
                || (bool)agentInventoryForcedUnequip.GetValue(__instance))
            {
                plugin.agentPendingDraws.Remove(__instance);
                return;
            }

            PlayerAvatar owner = __instance.GetOwnerPlayerAvatar();
            if (owner && plugin.HasAgentRole(owner))
            {
                // Recorded only for Agent owners, with the current room so entries from an earlier
                // room become invalid. The indexer overwrites, so each item has at most one entry.
                plugin.agentPendingDraws[__instance] = new AgentPendingDraw { Owner = owner, Room = plugin.native.Room };
            }
        }

        private int AgentPendingDrawCount(PlayerAvatar player, ItemEquippable held)
        {
            int count = 0;
            // Finished entries are collected first and removed after the loop, because removing
            // from a Dictionary while enumerating it throws InvalidOperationException.
            agentFinishedDraws.Clear();
            foreach (KeyValuePair<ItemEquippable, AgentPendingDraw> pending in agentPendingDraws)
            {
                ItemEquippable item = pending.Key;
                PlayerAvatar owner = pending.Value.Owner;
                // An entry stays valid only while the item is alive and active, the room is
                // unchanged, the owner still holds an Agent role and still owns the item, and the
                // item is neither equipped nor force-unequipped.
                bool valid = item && owner && item.gameObject.activeInHierarchy && pending.Value.Room == native.Room
                    && HasAgentRole(owner) && item.GetOwnerPlayerAvatar() == owner && !item.IsEquipped()
                    && !(bool)agentInventoryForcedUnequip.GetValue(item);
                PhysGrabObject grabObject = valid ? item.GetComponent<PhysGrabObject>() : null;
                bool grabbed = grabObject && owner.physGrabber && grabObject.playerGrabbing != null && grabObject.playerGrabbing.Contains(owner.physGrabber);
                // Stowing is read both from the reflected state and from the separate unequipping
                // flag; either one is enough.
                bool stowing = valid && ((ItemEquippable.ItemState)agentInventoryState.GetValue(item) == ItemEquippable.ItemState.Unequipping
                    || (bool)agentInventoryUnequipping.GetValue(item));
                // Pruned when invalid, when neither stowing nor held, or when it is the currently
                // held item, which is passed to CarriedCount separately.
                if (!valid || (!stowing && !grabbed) || item == held)
                {
                    agentFinishedDraws.Add(item);
                }
                else if (owner == player)
                {
                    count++;
                }
            }

            foreach (ItemEquippable finished in agentFinishedDraws)
            {
                agentPendingDraws.Remove(finished);
            }

            return count;
        }

        private bool AgentInventoryAllowsAbilities(PlayerAvatar player)
        {
            StatsManager stats = StatsManager.instance;
            // Without a player or a StatsManager, abilities are refused rather than allowed.
            if (!player || !stats)
            {
                return false;
            }

            PhysGrabber grabber = player.physGrabber;
            // The held object is read through the reflected field only while the grabber reports a
            // grab.
            PhysGrabObject grabbedObject = grabber && grabber.grabbed ? agentInventoryHeld.GetValue(grabber) as PhysGrabObject : null;
            // A stale reference is dropped when the object is inactive or its grabbing list no
            // longer contains this grabber, so it is not counted as held.
            if (grabbedObject && (!grabbedObject.gameObject.activeInHierarchy || grabbedObject.playerGrabbing == null || !grabbedObject.playerGrabbing.Contains(grabber)))
            {
                grabbedObject = null;
            }

            ItemEquippable equippable = grabbedObject ? grabbedObject.GetComponent<ItemEquippable>() : null;
            ItemAttributes attributes = equippable ? grabbedObject.GetComponent<ItemAttributes>() : null;
            string instanceName = attributes ? agentInventoryInstanceName.GetValue(attributes) as string : null;
            // The item's instance name is reduced to its hash for CarriedCount; an empty or
            // missing name gives no key.
            int? heldKey = string.IsNullOrEmpty(instanceName) ? (int?)null : instanceName.GetHashCode();
            bool heldEquipped = equippable && equippable.IsEquipped() && equippable.GetOwnerPlayerAvatar() == player;
            // CarriedCount receives the player's id, the three StatsManager inventory spots and
            // the held item. Whether the held item counts as equipped depends on it being equipped
            // and owned by this player.
            int carried = AgentInventoryRules.CarriedCount(native.Id(player), stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3, equippable, heldKey, heldEquipped);
            int pendingDraws = AgentPendingDrawCount(player, equippable);
            // A negative carried value is passed on unchanged. Otherwise pending draws are added;
            // for example, 1 carried plus 1 item being stowed gives 2 to AbilitiesAllowed.
            return AgentInventoryRules.AbilitiesAllowed(carried < 0 ? carried : carried + pendingDraws);
        }

        private void TickAgentRadarSafely(PlayerAvatar player)
        {
            if (agentRadarFailed)
            {
                return;
            }

            // Outside the main game state the radar is reset, so its timing starts over on the
            // next level.
            if (!GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                agentRadar.Reset();
                return;
            }

            try
            {
                if (agentMapActive == null || agentMapActive.FieldType != typeof(bool))
                {
                    throw new MissingFieldException("Agent radar map API changed.");
                }

                // Scans only while the map tool is active, so holding the map is what enables the
                // radar.
                if (!player || !player.mapToolController || !(bool)agentMapActive.GetValue(player.mapToolController))
                {
                    return;
                }

                // Due throttles the scan using the game's double-precision time, so enemy search
                // and speech happen only at intervals.
                if (!agentRadar.Due(UnityEngine.Time.timeAsDouble))
                {
                    return;
                }

                // Every reflected field is checked before use; a null throws into the catch below
                // and turns the radar off.
                foreach (var field in new[] { roleVoiceChat, agentSpeaking, agentEnemySpawned, agentEnemyDead, agentEnemyDying, agentEnemyHealth })
                {
                    if (field == null)
                    {
                        throw new MissingFieldException("Agent radar game API changed.");
                    }
                }

                PlayerVoiceChat voiceChat = roleVoiceChat.GetValue(player) as PlayerVoiceChat;
                // Counts as idle only when the TTS voice is not speaking and no queued role
                // announcement has the Assassin id.
                bool ttsIdle = voiceChat && voiceChat.ttsVoice && !(bool)agentSpeaking.GetValue(voiceChat.ttsVoice)
                    && !roleAnnouncements.Any(announcement => announcement.Id == assassinSelected);
                // The camera's override transform is preferred, so the origin follows the view
                // rather than the body.
                Vector3 origin = player.localCamera ? player.localCamera.GetOverrideTransform().position : player.transform.position;
                if (!Finite(origin))
                {
                    return;
                }

                Vector3 facing = player.localCamera ? player.localCamera.transform.forward : player.transform.forward;
                // Facing is flattened to the ground plane. When the camera looks almost straight
                // up or down, the flattened vector nears zero and the body's forward is used
                // instead.
                facing.y = 0f;
                if (facing.sqrMagnitude < 0.0001f)
                {
                    facing = player.transform.forward;
                    facing.y = 0f;
                }

                if (!Finite(facing) || facing.sqrMagnitude < 0.0001f)
                {
                    return;
                }

                var samples = new List<AgentRadarRules.Sample>();
                var parents = new Dictionary<int, EnemyParent>();
                // All enemies are gathered on each due tick with FindObjectsOfType.
                foreach (Enemy enemy in FindObjectsOfType<Enemy>())
                {
                    if (!enemy || !enemy.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
                    // Enemies whose parent is not spawned are skipped; enemies with no parent are
                    // kept.
                    if (parent && !(bool)agentEnemySpawned.GetValue(parent))
                    {
                        continue;
                    }

                    EnemyHealth health = enemy.GetComponent<EnemyHealth>();
                    // Dead, dying or zero-health enemies are skipped; an enemy without an
                    // EnemyHealth component is kept.
                    if (health && ((bool)agentEnemyDead.GetValue(health) || (bool)agentEnemyDying.GetValue(health) || (int)agentEnemyHealth.GetValue(health) <= 0))
                    {
                        continue;
                    }

                    Vector3 position = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
                    Vector3 offset = position - origin;
                    if (!Finite(offset))
                    {
                        continue;
                    }

                    // Distance is taken from the full 3D offset before the height is zeroed, so a
                    // monster on the floor above still reads as close.
                    float distanceSquared = offset.sqrMagnitude;
                    offset.y = 0f;
                    // The bearing is a signed horizontal angle around world up, for example 90 for
                    // an enemy directly to the right and -90 to the left. An enemy straight above
                    // or below gets 0.
                    float bearing = offset.sqrMagnitude < 0.0001f ? 0f : Vector3.SignedAngle(facing, offset, Vector3.up);
                    int id = enemy.GetInstanceID();
                    samples.Add(new AgentRadarRules.Sample(id, distanceSquared, bearing, AgentRadarGroup.GetKind(enemy), position.x, position.y, position.z));
                    // Parents are kept by instance id so the enemy chosen by NotifyEnemies can be
                    // named afterwards.
                    parents[id] = parent;
                }

                string note = agentRadar.NotifyEnemies(samples, UnityEngine.Time.timeAsDouble, ttsIdle, out int? enemyId);
                if (note != null)
                {
                    EnemyParent noted = null;
                    if (enemyId.HasValue)
                    {
                        parents.TryGetValue(enemyId.Value, out noted);
                    }

                    // The generic "Enemy nearby" note is sent without a name; other notes carry
                    // the resolved name of the noted enemy, which may be null if no parent was
                    // found.
                    AgentSpeech.Send(player, note, note == "Enemy nearby" ? null : AgentEnemyName.Resolve(noted));
                }
            }
            catch (Exception exception)
            {
                // Any failure disables only the radar for the rest of the session; the warning
                // logs the innermost exception message.
                agentRadarFailed = true;
                Logger.LogWarning("Agent radar stopped; role abilities retained: " + exception.GetBaseException().Message);
            }
        }

        private void InitializeAgentUpgradeSuspension()
        {
            try
            {
                if (agentUpgradeRestarting == null || agentUpgradeRestarting.FieldType != typeof(bool))
                {
                    // Checked first so a changed RunManager API fails before any patch is applied.
                    throw new MissingFieldException("RunManager.restarting");
                }

                agentUpgradePatches = new Harmony("Guest-Role.AgentUpgradeSuspension");
                foreach (string method in new[] { "UpgradePlayerGrabStrength", "UpgradePlayerGrabRange", "UpgradePlayerThrowStrength", "UpgradePlayerSprintSpeed" })
                {
                    // All four purchase methods share one postfix, so each tracked upgrade type is
                    // handled by the same hook.
                    agentUpgradePatches.Patch(AccessTools.Method(typeof(PunManager), method), postfix: new HarmonyMethod(typeof(Plugin), "AgentUpgradePurchasedPostfix"));
                }

                // A prefix, so the hook runs before the scene restart begins.
                agentUpgradePatches.Patch(AccessTools.Method(typeof(RunManager), "RestartScene"), prefix: new HarmonyMethod(typeof(Plugin), "AgentUpgradeScenePrefix"));
                agentUpgradesReady = true;
            }
            catch (Exception exception)
            {
                // Null-conditional, because the field check can throw before the Harmony instance
                // exists.
                agentUpgradePatches?.UnpatchSelf();
                Logger.LogError("Agent upgrade suspension unavailable; other roles retained: " + exception);
            }
        }

        private bool AgentUpgradeAuthority
        {
            get
            {
                // True only on the master client or in single player, with a native context, a
                // GameManager and a room, so only the authoritative side writes upgrade values.
                return native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null;
            }
        }

        /// <summary>
        /// Returns StatsManager's live dictionary for the upgrade, not a copy, so writes through it
        /// change the game's stats. An unknown name throws ArgumentException.
        /// </summary>
        private static Dictionary<string, int> AgentUpgradeValues(StatsManager stats, string upgrade)
        {
            switch (upgrade)
            {
                case "Strength":
                    return stats.playerUpgradeStrength;
                case "Range":
                    return stats.playerUpgradeRange;
                case "Throw":
                    return stats.playerUpgradeThrow;
                case "Speed":
                    return stats.playerUpgradeSpeed;
                default:
                    throw new ArgumentException("Unsupported Agent suspended upgrade.", nameof(upgrade));
            }
        }

        private bool AgentUpgradeLedgerCurrent
        {
            get
            {
                // False when there are no ledgers, when the captured StatsManager is no longer the
                // current instance, or when any ledger's dictionary is not the same object
                // StatsManager now holds for that upgrade, as after a StatsManager is replaced.
                return agentUpgradeLedgers.Count > 0 && agentUpgradeStats && ReferenceEquals(agentUpgradeStats, StatsManager.instance)
                    && agentUpgradeLedgers.All(ledger => ReferenceEquals(ledger.Values, AgentUpgradeValues(agentUpgradeStats, ledger.Upgrade)));
            }
        }
    }
}
