/*
 * Per-role state for the plugin's guest roles lives in these fields, alongside a few host-side
 * helpers for health-gated abilities and spoken notices. RequireAbilityHealth checks whether a
 * player's current health can pay a cost and, on failure, may call
 * NotifyAbilityHealthInsufficient. That method throttles the warning through a per-session,
 * per-player reservation before speaking it. SpeakAbility and the health warning share one gate:
 * enabled component, ready host, enabled mod, usable player, master client or singleplayer.
 * TickRepairStartNotice finds the selected mechanic, resolves the valuable they hold, and speaks a
 * Repairing notice when the notice tracker accepts that frame. Speech exceptions are logged and
 * swallowed, so callers never see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

namespace GuestMedic
{
    [BepInPlugin(PluginId, PluginId, "2.13.410")]
    [BepInIncompatibility("local.bei.guesthealthpackgrant")]
    [BepInDependency("REPOLib", "4.2.0")]
    [BepInDependency("REPOJP.RoleShuffle", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Fields are grouped by a role-name prefix. Many groups follow one shape: a selected
        /// player id string, a last error string, a Harmony instance, and object-typed room and
        /// stage values.
        /// </summary>
        private bool agentRadarFailed;
        /// <summary>
        /// Each HarmonyLib.Harmony instance keeps its own set of applied patches. Calling
        /// UnpatchSelf on one removes only that set and leaves the other features' patches in
        /// place.
        /// </summary>
        private Harmony agentUpgradePatches;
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
        private int assassinBladeBaseDamage;
        private int assassinBladeImpactCredits;
        private bool assassinBladeWasHeld;
        private bool assassinBladeThrown;
        /// <summary>
        /// This is a compile-time constant, so any test of it is settled when the assembly is built
        /// and cannot be changed at runtime or through configuration.
        /// </summary>
        private const bool AssassinBladeStorageAllowed = false;
        private Vector3 assassinBladeFlightDirection;
        private bool assassinBladeFollowing;
        private BirdBonus assassinClimb;
        private object assassinClimbRoom;
        /// <summary>
        /// These static reflection handles are shared by every Plugin instance and outlive any
        /// single instance, unlike the instance fields around them.
        /// </summary>
        private static FieldInfo assassinMuseumTrackerPlayer;
        private static FieldInfo assassinMuseumTargetPlayer;
        private AgentUpgradeLedger assassinRoleHealth;
        private StatsManager assassinRoleHealthStats;
        private PlayerAvatar assassinRoleHealthAvatar;
        private object assassinRoleHealthRoom;
        private object assassinRoleHealthStage;
        private double assassinRoleHealthReadyAt;
        /// <summary>
        /// Static like the two field handles above. The double beside it sits on the same timeline
        /// as other double timestamps in this class.
        /// </summary>
        private static MethodInfo assassinVeteranLookup;
        private static double assassinVeteranLookupAt;
        private string batterySelected;
        private string batteryError;
        private Harmony batteryPatches;
        private object batteryRoom;
        private object batteryStage;
        private bool batteryLeaving;
        private PlayerAvatar batteryOwner;
        private AgentUpgradeLedger batteryHealth;
        private StatsManager batteryHealthStats;
        private PlayerAvatar batteryHealthAvatar;
        private object batteryHealthRoom;
        private object batteryHealthStage;
        private double batteryHealthReadyAt;
        private PlayerAvatar batteryInventoryOwner;
        private float batteryInventoryScanAt;
        private string birdSelected;
        private string birdError;
        private object birdRoom;
        private BirdBonus birdJump;
        private BirdBonus birdWings;
        private Harmony birdPatches;
        private ConfigEntry<int> birdWingsLevel;
        private ConfigEntry<float> birdAirTurn;
        private float birdNextTurn;
        /// <summary>
        /// This Harmony instance sits among the bird fields by declaration order only. Its name
        /// ties it to role upgrades, not to the bird role.
        /// </summary>
        private Harmony roleUpgradePatches;
        private ConfigEntry<float> birdFlightSeconds;
        private SemiAffectZeroGravity birdDriftPrefab;
        private float birdDriftForce;
        private float birdDriftDrag;
        private float birdDriftAngularDrag;
        private Vector3 birdDriftTorque;
        private double birdNextDriftPulse;
        private double birdNextDriftLookup;
        private PlayerAvatar birdFlightPlayer;
        private object birdFlightStage;
        private ItemUpgradePlayerTumbleWingsLogic birdFlyingLogic;
        private BirdPendingExit birdPendingExit;
        private bool birdReplayingExit;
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
        private int bomberRevivalCount;
        private PlayerAvatar bomberFuseOwner;
        private PlayerAvatar bomberIntentPlayer;
        private int bomberIntentHealth;
        private int bomberIntentMaximum;
        private bool bomberLeaving;
        private PlayerAvatar bomberHurtPlayer;
        private int bomberHurtHealth;
        private int bomberHurtMaximum;
        private bool bomberSupplyLeaving;
        private string bomberSupplyError;
        /// <summary>
        /// Passed with session into repairStartNotice.Observe, so the repair-start notice state is
        /// scoped by both values.
        /// </summary>
        private object noticeBudgetStage;
        private double nextRepairRefillAttempt;
        private string burgerSelected;
        private string burgerError;
        private object burgerRoom;
        private object burgerMap;
        private BirdBonus burgerBattery;
        private Harmony dedicatedItemUsePatches;
        private string demonSelected;
        private string demonError;
        private object demonRoom;
        private object demonStage;
        private Harmony demonPatches;
        private PlayerAvatar demonOwner;
        private PlayerAvatar demonDrainTarget;
        private int demonLastLivingHealth;
        private double demonDrainAt;
        /// <summary>
        /// A nullable bool gives three states. Null means no value has been decided yet, which
        /// differs from an explicit false.
        /// </summary>
        private bool? demonWide;
        private bool demonVoidPending;
        private bool demonLeaving;
        private double demonLaserCostAt;
        private double demonHoldCostAt;
        private GameObject demonCarrier;
        private ItemValuableBox demonBox;
        private PhysGrabObject demonCarrierPhys;
        private Item demonCarrierItem;
        private float demonCarrierReady;
        private float demonAbsorbUntil;
        private bool demonAbsorbing;
        private BirdBonus demonAscensionStrength;
        private BirdBonus demonAscensionSpeed;
        private object demonAscensionRoom;
        private PlayerAvatar demonTruckCheckedOwner;
        private bool demonTruckCached;
        private bool demonTruckCurrent;
        private string demonDiagnosticState;
        private double demonDiagnosticNext;
        private DemonHoldMode demonHoldMode;
        private Vector3 demonHoldPoint;
        /// <summary>
        /// This constant is an int, so arithmetic that adds it to other int values is limited by
        /// the int range.
        /// </summary>
        private const int DemonJumpAllowance = 1000000;
        private PlayerAvatar demonJumpOwner;
        private object demonJumpRoom;
        private object demonJumpStage;
        private int demonJumpApplied;
        private PrefabRef demonLaserPrefab;
        private GameObject demonLaserObject;
        private PhysGrabObject demonLaserPhys;
        private ValuableWizardStaff demonLaserStaff;
        private Transform demonLaserMuzzle;
        private Vector3 demonLaserMuzzleOffset;
        private Quaternion demonLaserMuzzleRelative;
        private int demonLaserReadyFrame;
        private double demonLaserSyncAt;
        private double demonLaserHitAt;
        private bool demonStageAnnounced;
        private bool demonLockedBeamHeld;
        private bool demonLockedHoldHeld;
        private double demonLockedNoticeAt;
        private bool demonLaserSpeechActive;
        private bool demonHoldSpeechActive;
        private PlayerAvatar demonVitalAvatar;
        private object demonVitalRoom;
        private object demonVitalStage;
        private int demonOriginalMaximum;
        private int demonOriginalHealthUpgrade;
        private int demonStaminaOverlay;
        private int demonStaminaCorrection;
        private bool demonHealthInitialized;
        private bool demonStaminaInitialized;
        private bool demonStaminaBaseWarning;
        private double demonVitalReadyAt;
        private string dragonSelected;
        private string dragonError;
        private PlayerAvatar dragonOwner;
        private object dragonRoom;
        private object dragonStage;
        private Harmony dragonPatches;
        private PrefabRef dragonPrefab;
        private GameObject dragonObject;
        private PhysGrabObject dragonPhys;
        private PropaneTankTrap dragonTank;
        private Transform dragonFlame;
        private Quaternion dragonFlameRelative;
        private Vector3 dragonFlameOffset;
        private int dragonReadyFrame;
        private double dragonReplaceAt;
        private bool dragonActivated;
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
        private string gunKataSelected;
        private string gunKataError;
        private Harmony gunKataPatches;
        private object gunKataRoom;
        private object gunKataStage;
        private bool gunKataLeaving;
        private PlayerAvatar gunKataOwner;
        private Item gunKataGunPrefab;
        private Item gunKataSwordPrefab;
        private KataItem gunKataGun;
        private KataItem gunKataSword;
        private double gunKataRetryAt;
        private string gunKataTransportOwner;
        private object gunKataFeeRoom;
        private BladePose gunKataLast;
        private bool gunKataHasLast;
        private long gunKataContactSerial;
        private HurtCollider gunKataDamageSource;
        private const double GunKataFollowDelay = 0.05;
        private const float GunKataMuzzleGap = 0.03f;
        private const float GunKataForwardTravel = 0.7f;
        private string gunslingerSelected;
        private string gunslingerError;
        private Harmony gunslingerPatches;
        private object gunslingerRoom;
        private object gunslingerStage;
        private bool gunslingerLeaving;
        private PlayerAvatar gunslingerOwner;
        private Item gunslingerPrefab;
        private KataItem gunslingerGun;
        private KataItem gunslingerLastGun;
        private KataItem gunslingerSupply;
        private ItemGun gunslingerNativeGun;
        private ItemGunRevolver gunslingerRevolver;
        private string gunslingerTransportOwner;
        private double gunslingerHandAt;
        /// <summary>
        /// Cached reflection handles for members reached by reflection. Their validity depends on
        /// the target type still declaring members that match them.
        /// </summary>
        private FieldInfo gunslingerMuzzle;
        private FieldInfo gunslingerGrabbedObject;
        private FieldInfo gunslingerCooldown;
        private FieldInfo gunslingerRecover;
        private FieldInfo gunslingerIndex;
        private FieldInfo gunslingerSettle;
        private FieldInfo gunslingerLoaded;
        private FieldInfo gunslingerPreviousRounds;
        private FieldInfo gunslingerMoveInput;
        private FieldInfo gunslingerParentEnemy;
        private FieldInfo gunslingerEnemyBody;
        private FieldInfo gunslingerEnemyHealth;
        private FieldInfo gunslingerBodyObject;
        private FieldInfo gunslingerBodyEnemy;
        private FieldInfo gunslingerEnemyDead;
        private FieldInfo gunslingerEnemyDying;
        private MethodInfo gunslingerBatteryUpdate;
        private MethodInfo gunslingerSnapshot;
        private Quaternion gunslingerLastRelative;
        private bool gunslingerHasPose;
        private object gunslingerFeeRoom;
        private FieldInfo gunslingerGripLocal;
        private FieldInfo gunslingerGripTransform;
        private FieldInfo gunslingerGripRevision;
        private FieldInfo gunslingerGripPoint;
        private FieldInfo gunslingerGripOverride;
        private GunslingerGripLease gunslingerGrip;
        private GunslingerRapidShot gunslingerRapidShot;
        private FieldInfo gunslingerTruckCharge;
        private FieldInfo gunslingerTruckTotal;
        private FieldInfo gunslingerTruckCost;
        private FieldInfo gunslingerTruckSegments;
        private FieldInfo gunslingerTruckSegment;
        private FieldInfo gunslingerTruckLastSegment;
        private FieldInfo gunslingerTruckCrystals;
        private MethodInfo gunslingerTruckCrystalsUpdate;
        private bool gunslingerReloading;
        private ChargingStation gunslingerTruckRestored;
        /// <summary>
        /// Both are fixed key strings. Code that reads a value back must use the same text, so
        /// editing either one separates new reads from values written under the old text.
        /// </summary>
        private const string GunslingerChargeBaseKey = "GuestRoleGunslingerChargeBase";
        private const string GunslingerChargeResidualKey = "GuestRoleGunslingerChargeResidualMicros";
        private string influencerSelected;
        private string influencerError;
        private object influencerRoom;
        private object influencerStage;
        private Harmony influencerPatches;
        private PlayerAvatar influencerOwner;
        private ItemWalkieTalkie influencerRemote;
        private double influencerScanAt;
        private bool influencerTransition;
        private Item influencerBoxPrefab;
        private KataItem influencerBox;
        private double influencerEquipmentAt;
        private bool influencerEquipmentIssued;
        private bool influencerBoxOpening;
        private bool influencerSpawningBox;
        private bool influencerFloorDelivery;
        private double influencerPitRetryAt;
        private KataItem influencerTeleportEmitter;
        private ItemDrone influencerTeleportDrone;
        private bool influencerTeleportIssued;
        private bool influencerTeleportFailed;
        private Item jetBlowerPrefab;
        private KataItem jetBlowerSupply;
        private KataItem jetBlowerLastGun;
        private string jetBlowerTransportOwner;
        private double jetBlowerHandAt;
        private bool jetBlowerLeaving;
        private PlayerTumble jetTumble;
        private PhysGrabObject jetBody;
        private JetFlightContact jetContact;
        private AgentUpgradeLedger jetStrength;
        private StatsManager jetStrengthStats;
        private object jetStrengthRoom;
        private object jetStrengthStage;
        private PlayerAvatar jetStrengthAvatar;
        private double jetStrengthReadyAt;
        private Harmony jetStrengthPatches;
        private bool jetStrengthReady;
        private string kingSelected;
        private string kingError;
        private Harmony kingPatches;
        private object kingRoom;
        private object kingStage;
        private bool kingLeaving;
        private bool kingCommandFailed;
        /// <summary>
        /// Reflection handles cached for the king role, one per member it reaches by reflection.
        /// </summary>
        private FieldInfo kingCommandEnemy;
        private FieldInfo kingCommandSpawned;
        private FieldInfo kingCommandHealth;
        private FieldInfo kingCommandHp;
        private FieldInfo kingCommandDead;
        private FieldInfo kingCommandDying;
        private FieldInfo kingCommandTeleport;
        private FieldInfo kingCommandTimer;
        private FieldInfo kingCommandDisabled;
        private FieldInfo kingCommandDifficulty;
        private string mageSelected;
        private string mageError;
        private object mageRoom;
        private object mageStage;
        private bool mageLeaving;
        private Harmony magePatches;
        private PrefabRef mageVoidImpact;
        private AgentUpgradeLedger mageHealth;
        private StatsManager mageHealthStats;
        private PlayerAvatar mageHealthAvatar;
        private object mageHealthRoom;
        private object mageHealthStage;
        private double mageHealthReadyAt;
        private PlayerAvatar magePreparedOwner;
        private PrefabRef mageStarProjectile;
        private string magnetSelected;
        private PlayerAvatar magnetOwner;
        private bool magnetHealthDenied;
        private Harmony magnetPatches;
        private string magnetError;
        private object magnetRoom;
        private object magnetStage;
        private bool magnetLeaving;
        private PlayerAvatar magnetTargetPlayer;
        private PhysGrabObject magnetTargetObject;
        private double magnetWeaponNoticeAt;
        /// <summary>
        /// Used by TickRepairStartNotice to resolve the held object (DirectHeld), map it to a
        /// valuable (Valuable), and read its current and original value.
        /// </summary>
        private NativeRepair repair;
        private RoleShuffleBridge roleBridge;
        /// <summary>
        /// Any non-null value makes TickRepairStartNotice reset the repair notice and return, so
        /// the notice stays silent while this holds an error.
        /// </summary>
        private string repairError;
        private PlayerAvatar mechanicRepairChannelPlayer;
        private PhysGrabObject mechanicRepairChannelItem;
        private float lastExternalRepairValue;
        private double lastExternalRepairUsage;
        private bool observingExternalRepair;
        private int selectedRole;
        /// <summary>
        /// Passed to native.ExpressionActive when checking that the mechanic is using the repair
        /// expression. It has the same value, 3, as ExpressionIndex below.
        /// </summary>
        internal const int RepairExpressionIndex = 3;
        private Harmony medicEquipmentPatches;
        private string medicEquipmentError;
        private string medicEquipmentTransportOwner;
        private object medicEquipmentRoom;
        private object medicEquipmentStage;
        private bool medicEquipmentLeaving;
        private string medicRecallLogOwner;
        private bool medicRecallLogClosed;
        private Item medicEquipmentPrefab;
        private MedicDrone medicEquipmentDrone;
        private float medicEquipmentRetryAt;
        private Harmony medicRevivalPatches;
        private string medicRevivalError;
        private string meleeSpecialistSelected;
        private string meleeSpecialistError;
        private object meleeSpecialistRoom;
        private Harmony meleeSpecialistPatches;
        private object meleeComboStage;
        private object meleeComboAvatar;
        private string mimicSelected;
        private string mimicError;
        private Harmony mimicPatches;
        private object mimicRoom;
        private object mimicStage;
        private bool mimicLeaving;
        private bool mimicLatched;
        private PlayerAvatar mimicOwner;
        private bool mimicHPSet;
        private int mimicOriginalHP;
        private int mimicOriginalMax;
        private int mimicCopiedMax;
        private AgentUpgradeLedger mimicHealth;
        private StatsManager mimicHealthStats;
        private PlayerAvatar mimicHealthAvatar;
        private object mimicHealthRoom;
        private object mimicHealthStage;
        private double mimicHealthReadyAt;
        private StatsManager mimicOriginalStats;
        private object mimicOriginalRoom;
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
        /// ThreadStatic gives each thread its own copy of this static field. With no initializer,
        /// the field is null on every thread until that thread assigns it.
        /// </summary>
        [ThreadStatic]
        private static List<EnemyRigidbody> muscleMaintenance;
        private const float MuscleMeleePushSpeed = 1.25f;
        private MuscleAssistBinding muscleAssist;
        private double muscleAssistScanAt;
        private bool muscleAssistFaulted;
        private ExtractionPoint negotiationPoint;
        private PlayerAvatar negotiationPlayer;
        private bool negotiationJapanese;
        private double negotiationSpeechUntil;
        private string negotiationError;
        private string negotiatorSelected;
        private string negotiatorError;
        private object negotiatorRoom;
        private Harmony negotiatorPatches;
        private string negotiatorHeightRewardFailure;
        private TTSVoice negotiatorHoldVoice;
        private AgentUpgradeLedger negotiatorStamina;
        private StatsManager negotiatorStaminaStats;
        private object negotiatorStaminaRoom;
        private object negotiatorStaminaStage;
        private PlayerAvatar negotiatorStaminaAvatar;
        private double negotiatorStaminaReadyAt;
        private Harmony negotiatorStaminaPatches;
        private bool negotiatorStaminaReady;
        /// <summary>
        /// Used as both the GUID and the name in the BepInPlugin attribute. Because it is a public
        /// const, assemblies that reference it compile the string in directly.
        /// </summary>
        public const string PluginId = "Guest-Role";
        /// <summary>
        /// Has the same value as RepairExpressionIndex. The two constants are declared
        /// independently, so changing one does not change the other.
        /// </summary>
        internal const int ExpressionIndex = 3;
        internal static Plugin Current;
        /// <summary>
        /// Read through .Value on every call of the shown helpers. Turning it off stops speech at
        /// the next call and resets the repair-start notice.
        /// </summary>
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<int> reviveHealth;
        private ConfigEntry<KeyboardShortcut> menuKey;
        /// <summary>
        /// Supplies health, maximum health, player id, usability and expression state to every
        /// helper in this class, via Health, MaxHealth, Id, CanUse and ExpressionActive.
        /// </summary>
        private NativeContext native;
        /// <summary>
        /// While this is true, TickRepairStartNotice resets the repair notice instead of evaluating
        /// it.
        /// </summary>
        private bool menuOpen;
        /// <summary>
        /// Gates both speech helpers and the repair-start tick. Nothing is spoken while it is
        /// false.
        /// </summary>
        private bool hostReady;
        /// <summary>
        /// Checked only by TickRepairStartNotice, not by the speech helpers themselves.
        /// </summary>
        private bool mapReady;
        private int selectedRow;
        private float nextRosterRefresh;
        private float noticeUntil;
        private bool panelGrantRequested;
        private bool panelClearRequested;
        private string panelClearPlayerId;
        /// <summary>
        /// An opaque object passed as scope to abilityHealthNotices.Reserve and
        /// repairStartNotice.Observe, so both trackers key their state by this value.
        /// </summary>
        private object session;
        private bool panelRandomRequested;
        private Harmony remoteSupplyPatches;
        private object remoteSupplyRoom;
        private object remoteSupplyStage;
        private BoxCollider[] remoteSupplyTruckBoxes;
        private double remoteSupplyNextScan;
        private bool remoteSupplyInitialized;
        private ItemEquippable remoteSupplySending;
        private object restrictedUpgradeStage;
        private bool restrictedUpgradeFailed;
        private string riderSelected;
        private string riderError;
        private PlayerAvatar riderOwner;
        private object riderRoom;
        private object riderStage;
        private Harmony riderPatches;
        private RiderCartContact riderContact;
        private double riderVehicleLogAt;
        private int riderVehicleDamageDepth;
        private AgentUpgradeLedger riderStamina;
        private StatsManager riderStaminaStats;
        private object riderStaminaRoom;
        private object riderStaminaStage;
        private PlayerAvatar riderStaminaAvatar;
        private double riderStaminaReadyAt;
        private Harmony riderStaminaPatches;
        private bool riderStaminaReady;
        private Harmony roleChatPatches;
        private Harmony drawbackDamagePatches;
        private bool drawbackDamageFailed;
        private object explanationSession;
        private bool panelExplainRequested;
        private string panelExplainPlayerId;
        /// <summary>
        /// Unity IMGUI styles and textures for the panel. They are held in fields so they can be
        /// reused instead of built again each time they are needed.
        /// </summary>
        private GUIStyle panelText;
        private GUIStyle panelTitle;
        private GUIStyle panelSmall;
        private GUIStyle panelButton;
        private GUIStyle panelRow;
        private GUIStyle panelScrollTrack;
        private GUIStyle panelScrollThumb;
        private Vector2 panelScroll;
        private Texture2D panelCheckmark;
        private Texture2D panelPointer;
        private string vulnerabilityBird;
        private string vulnerabilityMechanic;
        private string vulnerabilityBomber;
        private string vulnerabilitySonic;
        private KataItem scoutTrackerItem;
        private Enemy scoutTrackerDetectedEnemy;
        private EnemyParent scoutTrackerDetectedParent;
        private Item scoutTrackerPrefab;
        private PlayerAvatar scoutTrackerOwner;
        private object scoutTrackerRoom;
        private object scoutTrackerStage;
        private bool scoutTrackerLeaving;
        private string scoutTrackerError;
        private string scoutTrackerTransportOwner;
        private int scoutTrackerTargetId;
        private double scoutTrackerHandAt;
        private double scoutTrackerScanAt;
        private double scoutTrackerSyncAt;
        private bool scoutTrackerValuables;
        private bool scoutTrackerPowerSync;
        private string scoutTrackerModeNotice;
        private double scoutTrackerEnemyNoticeAt;
        private Harmony roleVoicePatches;
        private string shamanSelected;
        private string shamanError;
        private object shamanRoom;
        private object shamanStage;
        private Harmony shamanPatches;
        private float shamanNextSpeech;
        private GameObject shamanCarrier;
        private ItemValuableBox shamanBox;
        private PhysGrabObject shamanCarrierPhys;
        private Item shamanCarrierItem;
        private float shamanCarrierReady;
        private float shamanAbsorbUntil;
        private bool shamanAbsorbing;
        private bool shamanScanned;
        private PhysGrabObject shamanLastHeld;
        private AgentUpgradeLedger shamanStamina;
        private StatsManager shamanStaminaStats;
        private object shamanStaminaRoom;
        private object shamanStaminaStage;
        private PlayerAvatar shamanStaminaAvatar;
        private double shamanStaminaReadyAt;
        private Harmony shamanStaminaPatches;
        private bool shamanStaminaReady;
        private PlayerAvatar shopNegotiationPlayer;
        private bool shopNegotiationJapanese;
        private ShopManager restockShop;
        private string sonicSelected;
        private string sonicError;
        private object sonicRoom;
        private object sonicStage;
        private bool sonicLeaving;
        private Harmony sonicPatches;
        private BirdBonus sonicSpeed;
        private PlayerAvatar sonicPlayer;
        private bool sonicSprintSample;
        private Vector3 sonicPreviousCenter;
        private PlayerTumble sonicTumble;
        private bool sonicRolling;
        private bool sonicWasTumbling;
        private double sonicRollPendingUntil;
        private ZombieHeadContact sonicContactSensor;
        private ItemGun sparkyGun;
        private float[] sparkyTiming;
        private Item sparkyProdPrefab;
        private KataItem sparkyProdSupply;
        private KataItem sparkyProdLastGun;
        private string sparkyProdTransportOwner;
        private double sparkyProdHandAt;
        private Harmony tankPatches;
        private string tankError;
        private float nextTankDiagnostic;
        private ConfigEntry<bool> tankLogging;
        private bool tankWriting;
        private object tankStage;
        private object tankRoom;
        private BirdBonus tankHealthBonus;
        private PlayerAvatar tankHealthAvatar;
        private object tankHealthRoom;
        private double tankModeNextPitScan;
        /// <summary>
        /// Compile-time int constant; uses of it are fixed at build time.
        /// </summary>
        private const int TankReviveBonus = 200;
        private PlayerAvatar tankCorrectiveRevive;
        private string traderSelected;
        private string traderError;
        private string traderTransportOwner;
        private PlayerAvatar traderOwner;
        private KataItem traderItem;
        private Item traderPrefab;
        private object traderRoom;
        private object traderStage;
        private bool traderLeaving;
        private bool traderRequested;
        private double traderHandAt;
        private double traderNoticeAt;
        private int traderSoloRevision;
        private Harmony traderPatches;
        private double traderDeliveryReady;
        private double traderOfferValue;
        private int traderConsumed;
        private int traderPublished;
        private TraderUpgrade[] traderRewardKinds;
        private bool traderRewardMissing;
        private string traderTransactionOwner;
        private Vector3[] traderRewardPositions;
        private GameObject traderCarrier;
        private string traderCarrierName;
        private ItemValuableBox traderBox;
        private PhysGrabObject traderCarrierPhys;
        private Item traderCarrierPrefab;
        private double traderCarrierReady;
        private double traderOrbScanAt;
        private ItemLadder traderSupportedLadder;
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
        private double trapperLureNext;
        private double trapperCarryPruneAt;
        private double trapperCarryErrorAt;
        private Harmony upgradePenaltyNoticePatches;
        private object wideEyeCrystalRoom;
        private object wideEyeCrystalStage;
        private string zombieSelected;
        private string zombieError;
        private object zombieRoom;
        private object zombieStage;
        private BirdBonus zombieBattery;
        private PlayerDeathHead zombieHead;
        private ZombieHeadContact zombieContact;
        private ConfigEntry<float> zombieImpactSpeed;
        private Harmony zombieJumpPatches;
        /// <summary>
        /// Only checks whether the cost can be paid; it never subtracts it. Any caller that gets
        /// true must apply the cost itself. It returns false without speaking when the player or
        /// native context is missing. When CanPay refuses, it returns false and, unless notify is
        /// false, asks for a warning that may still be suppressed by that method's own gate and
        /// throttle.
        /// </summary>
        private bool RequireAbilityHealth(PlayerAvatar player, int cost, bool notify = true)
        {
            // A UnityEngine.Object converts to false when it is null or destroyed, so this covers
            // both a missing and a destroyed avatar before native is touched.
            if (!player || native == null) return false;
            // Whether the current health covers the cost is decided entirely by
            // AbilityHealthNoticeRules.CanPay, which receives the live health value from native.
            if (AbilityHealthNoticeRules.CanPay(native.Health(player), cost)) return true;
            // Passing notify as false gives a silent probe, for example when checking
            // affordability without warning the player.
            if (notify) NotifyAbilityHealthInsufficient(player);
            return false;
        }
        /// <summary>
        /// Host-side warning that an ability could not be paid for. It returns silently unless the
        /// component is enabled, the host and mod are ready, the player is usable, and
        /// SemiFunc.IsMasterClientOrSingleplayer reports true. Repeats are throttled through
        /// abilityHealthNotices, keyed by session and player id.
        /// </summary>
        private void NotifyAbilityHealthInsufficient(PlayerAvatar player)
        {
            if (!enabled || !hostReady || !modEnabled.Value || !player || native == null ||
                !native.CanUse(player) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The reservation is taken before the speech is attempted. A send that throws below
            // still uses up the reservation, so a failing send does not retry on every call.
            // Time.timeAsDouble keeps full precision over long sessions.
            if (!abilityHealthNotices.Reserve(session, native.Id(player), Time.timeAsDouble)) return;
            // Read once so the message text and the locale tag below always match each other.
            bool japanese = ExplanationJapanese;
            try
            {
                // The text comes from AbilityHealthNoticeRules in the chosen language, and the tag
                // is ja-JP or en-US to match it.
                SendRoleSpeech(player,
                    AbilityHealthNoticeRules.Text(japanese),
                    japanese ? "ja-JP" : "en-US");
            }
            catch (Exception exception)
            {
                // GetBaseException reports the innermost cause. The exception is swallowed here,
                // so a speech failure never reaches the code that checked the health cost.
                Logger.LogWarning("Ability health warning: " +
                    exception.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Adds health back without crossing the maximum. It is a no-op for a non-positive amount,
        /// a missing or destroyed owner or playerHealth, an unusable owner, a dead owner, or one
        /// already at or above maximum. The result goes through SetTankHealth with the owner's
        /// current maximum.
        /// </summary>
        private void RestoreAbilityHealthQuietly(PlayerAvatar owner, int amount)
        {
            if (amount <= 0 || !owner || !owner.playerHealth || !native.CanUse(owner)) return;
            int health = native.Health(owner);
            int maximum = native.MaxHealth(owner);
            // Health at or below zero is left alone, so this never revives anyone. Testing maximum
            // <= health also skips any health that is already above the maximum.
            if (health <= 0 || maximum <= health) return;
            // The sum is taken as a long so a huge amount cannot overflow int, then capped at
            // maximum. For example, health 40, maximum 100, amount 30 gives 70. Amount 80 gives
            // 100. Amount int.MaxValue gives 2147483687 as a long, then 100.
            int restored = (int)Math.Min(maximum, (long)health + amount);
            SetTankHealth(owner, restored, maximum, false);
        }
        /// <summary>
        /// Speaks a fixed ability notice on the player's role speech, behind the same enabled,
        /// host-ready, mod-enabled, usable-player and host-or-singleplayer gate as the health
        /// warning. It has no throttle of its own, so callers decide how often it fires.
        /// </summary>
        private void SpeakAbility(PlayerAvatar player, AbilityNotice notice)
        {
            if (!enabled || !hostReady || !modEnabled.Value || !player ||
                !native.CanUse(player) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                // Language and locale tag come from the same flag, so AbilitySpeechText and the
                // tag passed with it agree.
                bool japanese = ExplanationJapanese;
                SendRoleSpeech(player, AbilitySpeechText.Message(notice, japanese),
                    japanese ? "ja-JP" : "en-US");
            }
            catch (Exception exception)
            {
                // Swallowing the exception keeps a speech failure from undoing or aborting the
                // ability that triggered the notice, as the log text states.
                Logger.LogWarning("Ability speech failed; ability retained: " +
                    exception.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Gate for the mechanic's repair-start notice. It resets the tracker and returns when the
        /// host or map is not ready, the mod is off, the menu is open, time is paused (timeScale at
        /// or below zero), or the repair subsystem holds an error.
        /// </summary>
        private void TickRepairStartNotice()
        {
            if (!hostReady || !mapReady || !modEnabled.Value || menuOpen || Time.timeScale <= 0f ||
                repairError != null) { ResetMechanicRepairNotice(); return; }
            // The notice is spoken once per held valuable the repair runs on (repair expression,
            // damaged value, budget left); any other frame clears it for the next valuable.
            var player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == repairRules.Selected);
            // The valuable is looked up only for a usable player; otherwise it is null. The out
            // value from Valuable is discarded, so only the valuable itself feeds the notice.
            var value = native.CanUse(player) ? repair.Valuable(repair.DirectHeld(player), out _) : null;
            // The condition is rebuilt every call. It is true only with a valuable, the repair
            // expression active, current value below original, and budget left. For example,
            // original 1000, current 800, remaining 2 gives true. A fully repaired valuable
            // (current equal to original) or remaining 0 makes it false.
            if (repairStartNotice.Observe(session, noticeBudgetStage, player, value, value && native.ExpressionActive(player, RepairExpressionIndex) &&
                repair.Current(value) < repair.Original(value) && repairRules.Remaining > 0)) SpeakAbility(player, AbilityNotice.Repairing);
        }
    }
}
