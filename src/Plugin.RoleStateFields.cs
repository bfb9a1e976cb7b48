/*
 * Holds the per-role runtime state that the other parts of the partial Plugin class read and
 * write: rule objects, per-object lookup tables, stacks, queues, caches, fixed buffers and
 * counters with starting marker values. Every field gets a value where it is declared, so all of
 * them exist as soon as the plugin object is built. Most fields are readonly, which fixes the
 * reference but leaves the contents mutable. Game-object keyed lookups come in two kinds:
 * ConditionalWeakTable entries go away once their key is garbage-collected, while Dictionary,
 * HashSet and List entries stay until removed. Several types are created more than once under
 * different name prefixes, and each instance keeps its own separate state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using REPOLib;
using REPOLib.Modules;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private readonly AbilityHealthNoticeRules abilityHealthNotices =
            new AbilityHealthNoticeRules();
        private readonly RepairStartNoticeRules repairStartNotice =
            new RepairStartNoticeRules();
        /// <summary>
        /// As a Stack, the most recently pushed scope is the one Peek and Pop return, so entries
        /// pushed by inner work come off before outer ones.
        /// </summary>
        private readonly Stack<AgentEnergyScope> agentEnergyScopes =
            new Stack<AgentEnergyScope>();
        /// <summary>
        /// One AgentEnergyRules value per ItemBattery instance, matched by reference identity
        /// rather than Equals; the entry is dropped when the battery object is collected, and the
        /// table alone does not keep the battery alive.
        /// </summary>
        private readonly ConditionalWeakTable<ItemBattery, AgentEnergyRules>
            agentEnergyDebts = new ConditionalWeakTable<ItemBattery,
                AgentEnergyRules>();
        /// <summary>
        /// A plain Dictionary holds strong references, so an ItemEquippable key stays here, even
        /// after Unity destroys it, until it is removed explicitly.
        /// </summary>
        private readonly Dictionary<ItemEquippable, AgentPendingDraw>
            agentPendingDraws = new Dictionary<ItemEquippable, AgentPendingDraw>();
        private readonly List<ItemEquippable> agentFinishedDraws =
            new List<ItemEquippable>();
        private readonly ScoutTrackerNoticeRules agentRadar =
            new ScoutTrackerNoticeRules();
        private readonly List<AgentUpgradeLedger> agentUpgradeLedgers =
            new List<AgentUpgradeLedger>();
        private readonly TimedRoleModeRules tankMode =
            new TimedRoleModeRules(10d);
        /// <summary>
        /// Keyed by PlayerAvatar; an avatar can have at most one stored index, and assigning
        /// through the indexer replaces the previous value instead of adding a second entry.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, int> angryExpressionIndices =
            new Dictionary<PlayerAvatar, int>();
        /// <summary>
        /// Starts at -1 so it cannot equal any non-negative frame number it is compared against
        /// before its first real assignment.
        /// </summary>
        private int assassinBladeImpactFrame = -1;
        private readonly AssassinBladeFlightRules assassinBladeFlight =
            new AssassinBladeFlightRules();
        /// <summary>
        /// Enemy-keyed double values; dictionary keys are unique, so each enemy has at most one
        /// value here. The same shape recurs under other prefixes, and those dictionaries are
        /// separate, so entries for one name prefix never overwrite another's.
        /// </summary>
        private readonly Dictionary<Enemy, double> assassinBladeHitUntil =
            new Dictionary<Enemy, double>();
        /// <summary>
        /// Adding an enemy that is already present leaves the set unchanged and HashSet.Add returns
        /// false, so membership counts each enemy once.
        /// </summary>
        private readonly HashSet<Enemy> assassinBladeThrowHits =
            new HashSet<Enemy>();
        /// <summary>
        /// Another last-in, first-out stack; its entries are kept apart from those in
        /// assassinDamageScopes on the next field.
        /// </summary>
        private readonly Stack<AssassinBladeHit> assassinBladeHits =
            new Stack<AssassinBladeHit>();
        private readonly Stack<AssassinDamageScope> assassinDamageScopes =
            new Stack<AssassinDamageScope>();

        private readonly BatteryMovementRules batteryMovement =
            new BatteryMovementRules();
        /// <summary>
        /// A reusable list object; because the field is readonly, callers can clear and refill it
        /// but cannot replace it.
        /// </summary>
        private readonly List<ItemEquippable> batteryInventoryCache =
            new List<ItemEquippable>();
        private readonly HashSet<ItemBattery> batteryChargeTargets =
            new HashSet<ItemBattery>();
        private readonly BirdFlightRules birdFlight = new BirdFlightRules();
        /// <summary>
        /// Generic history container instantiated over BladePose; what it stores and how much is
        /// decided by the BladerHistory type itself.
        /// </summary>
        private readonly BladerHistory<BladePose> bladerHistory =
            new BladerHistory<BladePose>();
        private readonly BladerHitRules bladerHits = new BladerHitRules();
        private readonly BladerContactRules bladerContacts =
            new BladerContactRules();
        private readonly BladerEnergyRules bladerEnergy =
            new BladerEnergyRules();
        private readonly BladerSway bladerSway = new BladerSway();
        /// <summary>
        /// Starts as NaN, and every &lt;, &gt; or == comparison with NaN is false, so code can
        /// detect the unset state with double.IsNaN before any sample time is stored.
        /// </summary>
        private double bladerForwardSampleAt = double.NaN;
        private readonly BladerCombatRules bladerCombat = new BladerCombatRules();
        /// <summary>
        /// HurtCollider instances held by strong reference; a collider stays in the set until
        /// removed, even if its GameObject is destroyed.
        /// </summary>
        private readonly HashSet<HurtCollider> bladerBoosting =
            new HashSet<HurtCollider>();
        /// <summary>
        /// The first of several BladerEnergyCarry instances; the gun kata, gunslinger, jet blower,
        /// medic equipment, scout tracker, sparky prod and trader fields each create their own, so
        /// energy carried under one prefix does not affect another.
        /// </summary>
        private readonly BladerEnergyCarry bladerCarry = new BladerEnergyCarry();
        private readonly BladerForceScope bladerForceScope =
            new BladerForceScope();
        private readonly BladerRecallRules bladerRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules bladerExpression =
            new BladerExpressionRules();
        /// <summary>
        /// Starts at -1, outside the range of any zero-based index, marking that no slot has been
        /// stored yet. The other *TransportSlot fields begin the same way.
        /// </summary>
        private int bladerTransportSlot = -1;
        private readonly BomberFuse bomberFuse = new BomberFuse();
        private readonly BomberSupplyRules bomberSupplies =
            new BomberSupplyRules();
        /// <summary>
        /// Holds BomberSupplyItem entries in insertion order and allows duplicates, unlike the
        /// HashSet fields.
        /// </summary>
        private readonly List<BomberSupplyItem> bomberSupplyItems =
            new List<BomberSupplyItem>();
        private readonly BudgetNoticeRules mechanicBudgetNotice =
            new BudgetNoticeRules();
        private readonly BudgetRechargeRules mechanicRecharge =
            new BudgetRechargeRules();
        private readonly BurgerStageCharge burgerInstantCharge =
            new BurgerStageCharge();
        private readonly BurgerRules burgerRules = new BurgerRules();
        private readonly BurgerGrabRules burgerGrabs = new BurgerGrabRules();
        /// <summary>
        /// Attaches a DedicatedRelease to a PhysGrabber without keeping the grabber alive;
        /// ConditionalWeakTable values must be reference types.
        /// </summary>
        private readonly ConditionalWeakTable<PhysGrabber, DedicatedRelease>
            dedicatedReleases = new ConditionalWeakTable<PhysGrabber,
                DedicatedRelease>();
        private readonly DedicatedItemNoticeRules dedicatedItemNotices =
            new DedicatedItemNoticeRules();
        /// <summary>
        /// ItemToggle instances collected in a set; an item added twice is stored once.
        /// </summary>
        private readonly HashSet<ItemToggle> dedicatedItemUseResync =
            new HashSet<ItemToggle>();
        private readonly DemonLifeRules demonLife = new DemonLifeRules();
        private readonly DemonAuraRules demonAura = new DemonAuraRules();
        /// <summary>
        /// Frame marker starting at -1 so no real frame matches it; demonTruckSource on the next
        /// line starts with the text "not-checked" alongside it.
        /// </summary>
        private int demonTruckCheckedFrame = -1;
        private string demonTruckSource = "not-checked";
        private readonly HashSet<ItemToggle> demonToggleCorrections =
            new HashSet<ItemToggle>();
        private readonly Dictionary<Enemy, double> demonHoldStuns =
            new Dictionary<Enemy, double>();
        private readonly List<DemonHoldTarget> demonHeldTargets =
            new List<DemonHoldTarget>();
        private readonly DemonHoldTrail demonHoldTrail = new DemonHoldTrail();
        private readonly HashSet<HurtCollider> demonLaserHurts =
            new HashSet<HurtCollider>();
        private readonly DemonProgressRules demonProgress =
            new DemonProgressRules();
        private readonly DemonStageClock demonStageClock =
            new DemonStageClock();
        private readonly DemonSpeechRules demonSpeech =
            new DemonSpeechRules();
        /// <summary>
        /// float.NaN start value; comparisons against it are false until a real stamina value
        /// replaces it, and float.IsNaN distinguishes that state.
        /// </summary>
        private float demonBaseStamina = float.NaN;
        /// <summary>
        /// Mutable integer starting at 1000; not readonly, so other parts of the class can
        /// overwrite it.
        /// </summary>
        private int demonVitalMaximum = 1000;
        private readonly DemonDecayRules demonDecay = new DemonDecayRules();
        /// <summary>
        /// Maps each SlowProjectile to a PlayerAvatar; a projectile can have only one avatar, while
        /// one avatar may appear as the value for many projectiles.
        /// </summary>
        private readonly Dictionary<SlowProjectile, PlayerAvatar> demonShots =
            new Dictionary<SlowProjectile, PlayerAvatar>();
        /// <summary>
        /// One DemonVoidState per SlowWalkerAttack; mageStaffVoids further down holds the same key
        /// type in a separate set, so a key may appear in both.
        /// </summary>
        private readonly Dictionary<SlowWalkerAttack, DemonVoidState> demonVoids =
            new Dictionary<SlowWalkerAttack, DemonVoidState>();
        private readonly JetBurstRules jetBurst = new JetBurstRules();
        private readonly DragonRules dragonBreath = new DragonRules();
        /// <summary>
        /// Mutable float starting at 0.08f; other parts of the class may change it at run time.
        /// </summary>
        private float dragonCarrierRadius = 0.08f;
        private readonly HashSet<HurtCollider> dragonHurts =
            new HashSet<HurtCollider>();
        private readonly Dictionary<Enemy, double> dragonStuns =
            new Dictionary<Enemy, double>();
        private readonly List<DragonFlameBox> dragonBoxes =
            new List<DragonFlameBox>();

        private readonly EaterRules eaterRules = new EaterRules();
        private readonly BladerEnergyCarry gunKataEnergy =
            new BladerEnergyCarry();
        /// <summary>
        /// StringComparer.Ordinal compares strings by exact character values, so names differing
        /// only in case are treated as distinct and culture settings have no effect.
        /// </summary>
        private readonly HashSet<string> gunKataNames = new HashSet<string>(
            StringComparer.Ordinal);
        private int gunKataTransportSlot = -1;
        private readonly GunKataPresentationRules gunKataPresentation =
            new GunKataPresentationRules();
        private readonly GunKataRules gunKataCombo = new GunKataRules();
        /// <summary>
        /// Last-in, first-out stack of KataHitFrame values, separate from the other hit and scope
        /// stacks.
        /// </summary>
        private readonly Stack<KataHitFrame> gunKataHits =
            new Stack<KataHitFrame>();
        /// <summary>
        /// Not readonly, so the whole table can be swapped for a fresh ConditionalWeakTable, which
        /// drops every entry at once; gunKataShotTags and gunslingerRapid are declared the same
        /// way.
        /// </summary>
        private ConditionalWeakTable<HurtCollider, KataAttackRecord>
            gunKataAttacks = new ConditionalWeakTable<HurtCollider,
                KataAttackRecord>();
        private readonly GunKataFeeRules gunKataFee = new GunKataFeeRules();
        /// <summary>
        /// Second BladerContactRules instance; together with the next two fields it gives the gun
        /// kata prefix its own contact, hit and energy rules, independent of the blader ones.
        /// </summary>
        private readonly BladerContactRules gunKataContacts =
            new BladerContactRules();
        private readonly BladerHitRules gunKataSwordHits =
            new BladerHitRules();
        private readonly BladerEnergyRules gunKataSwordEnergy =
            new BladerEnergyRules();
        private readonly GunKataPoseHistory gunKataPoseHistory =
            new GunKataPoseHistory();
        private readonly GunKataRangeRules gunKataRange =
            new GunKataRangeRules();
        private ConditionalWeakTable<HurtCollider, KataItem> gunKataShotTags =
            new ConditionalWeakTable<HurtCollider, KataItem>();
        private readonly Dictionary<Enemy, double> gunKataStunned =
            new Dictionary<Enemy, double>();
        private readonly BladerEnergyCarry gunslingerEnergy =
            new BladerEnergyCarry();
        private readonly HashSet<string> gunslingerNames = new HashSet<string>(
            StringComparer.Ordinal);
        private int gunslingerTransportSlot = -1;
        private readonly GunslingerRateLease gunslingerRate =
            new GunslingerRateLease();
        private readonly GunslingerSpinRules gunslingerSpin =
            new GunslingerSpinRules();
        /// <summary>
        /// Second GunKataFeeRules instance, so the gunslinger fee state is tracked apart from
        /// gunKataFee.
        /// </summary>
        private readonly GunKataFeeRules gunslingerFee =
            new GunKataFeeRules();
        /// <summary>
        /// Per-battery GunslingerRapidRules matched by reference identity; entries disappear with
        /// the battery object.
        /// </summary>
        private ConditionalWeakTable<ItemBattery, GunslingerRapidRules>
            gunslingerRapid = new ConditionalWeakTable<ItemBattery,
                GunslingerRapidRules>();
        /// <summary>
        /// String-keyed and ordinal, so unlike gunslingerRapid above, entries here are not tied to
        /// any object's lifetime and stay until removed.
        /// </summary>
        private readonly Dictionary<string, float> gunslingerRapidCarry =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly BladerRecallRules gunslingerRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules gunslingerExpression =
            new BladerExpressionRules();
        private readonly HashSet<Enemy> influencerSeen = new HashSet<Enemy>();
        private readonly HashSet<string> influencerTraceKeys =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by System.Type, so exactly one controller can be stored per runtime type, and a
        /// derived type is a different key from its base type.
        /// </summary>
        private readonly Dictionary<Type, InfluencerController>
            influencerControllers = new Dictionary<Type,
                InfluencerController>();
        private readonly Dictionary<Enemy, InfluencerTarget> influencerTargets =
            new Dictionary<Enemy, InfluencerTarget>();
        /// <summary>
        /// A third Enemy-to-double map, independent of the assassin, demon and dragon ones.
        /// </summary>
        private readonly Dictionary<Enemy, double> influencerDamageImmunity =
            new Dictionary<Enemy, double>();
        /// <summary>
        /// Same RoleFeeHealthWindows&lt;EnemyHealth&gt; type as roleFeeHealthWindows further down,
        /// but a separate instance with its own contents.
        /// </summary>
        private readonly RoleFeeHealthWindows<EnemyHealth>
            influencerDamageWindows = new RoleFeeHealthWindows<EnemyHealth>();
        /// <summary>
        /// Fixed length of 2; readonly fixes the array reference, while its two elements can still
        /// be reassigned.
        /// </summary>
        private readonly KataItem[] influencerWalkies = new KataItem[2];
        private readonly HashSet<string> influencerNames = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// Integer set; adding the same slot number twice keeps one copy.
        /// </summary>
        private readonly HashSet<int> influencerDeliverySlots =
            new HashSet<int>();
        /// <summary>
        /// One InfluencerFollower per PhysGrabObject, held by strong reference until removed.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, InfluencerFollower>
            influencerFollowers = new Dictionary<PhysGrabObject,
                InfluencerFollower>();
        private readonly HashSet<PhysGrabObject> influencerPitPending =
            new HashSet<PhysGrabObject>();
        /// <summary>
        /// Also keyed by exact runtime Type, so each type has at most one priority binding.
        /// </summary>
        private readonly Dictionary<Type, InfluencerPriorityBinding>
            influencerPriorityBindings =
                new Dictionary<Type, InfluencerPriorityBinding>();
        private readonly InfluencerStaminaVoice influencerStaminaVoice =
            new InfluencerStaminaVoice();
        private readonly InfluencerVoiceWindow influencerVoice =
            new InfluencerVoiceWindow();
        private readonly BladerEnergyCarry jetBlowerEnergy =
            new BladerEnergyCarry();
        private readonly HashSet<string> jetBlowerNames = new HashSet<string>(
            StringComparer.Ordinal);
        private int jetBlowerTransportSlot = -1;
        private readonly JetModeRules jetMode = new JetModeRules();
        private readonly BladerRecallRules jetBlowerRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules jetBlowerExpression =
            new BladerExpressionRules();

        private readonly List<KingUpgrade> kingUpgrades =
            new List<KingUpgrade>();
        /// <summary>
        /// At most one double per PlayerAvatar; restrictedUpgradeReady further down has the same
        /// shape but is a separate dictionary.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, double> kingReady =
            new Dictionary<PlayerAvatar, double>();
        private readonly KingCommandRules kingCommand = new KingCommandRules();
        private readonly HashSet<Enemy> kingCommandSeen =
            new HashSet<Enemy>();
        private readonly MageRecoveryRules mageRecovery =
            new MageRecoveryRules();
        private readonly MageCastLimitRules mageCastLimit =
            new MageCastLimitRules();
        /// <summary>
        /// Fixed array of three PrefabRef slots; the length cannot change, only the elements.
        /// </summary>
        private readonly PrefabRef[] mageProjectiles = new PrefabRef[3];
        /// <summary>
        /// A destroyed GameObject left in this list still occupies its slot, and Unity's overloaded
        /// == makes it compare equal to null.
        /// </summary>
        private readonly List<GameObject> mageShots = new List<GameObject>();
        private readonly MagePreparedRules magePrepared =
            new MagePreparedRules();
        private readonly HashSet<SlowProjectile> mageStaffShots =
            new HashSet<SlowProjectile>();
        private readonly HashSet<SlowWalkerAttack> mageStaffVoids =
            new HashSet<SlowWalkerAttack>();
        private readonly MagnetDamageRules magnetDamage =
            new MagnetDamageRules();
        private readonly MagnetRules magnetField = new MagnetRules();
        /// <summary>
        /// Generic contact rules specialised for Enemy; magnetWallCrush uses the same
        /// specialisation pattern with its own type.
        /// </summary>
        private readonly MagnetContactRules<Enemy> magnetContacts =
            new MagnetContactRules<Enemy>();
        private readonly HashSet<Enemy> magnetContactEnemies =
            new HashSet<Enemy>();
        private readonly Dictionary<Enemy, double> magnetStunned =
            new Dictionary<Enemy, double>();
        private readonly Dictionary<PlayerTumble, double> magnetTumbleRefresh =
            new Dictionary<PlayerTumble, double>();
        private readonly HashSet<PhysGrabObject> magnetObjects =
            new HashSet<PhysGrabObject>();
        /// <summary>
        /// Each EnemyRigidbody maps to one PhysGrabObject; several rigidbodies may share the same
        /// value.
        /// </summary>
        private readonly Dictionary<EnemyRigidbody, PhysGrabObject>
            magnetPushedEnemies = new Dictionary<EnemyRigidbody, PhysGrabObject>();
        private readonly MagnetRecoveryRules magnetRecovery =
            new MagnetRecoveryRules();
        private readonly MagnetAimRefreshRules magnetAimRefresh =
            new MagnetAimRefreshRules();
        private readonly MagnetWallCrushRules<Enemy> magnetWallCrush =
            new MagnetWallCrushRules<Enemy>();
        private readonly MagnetWeaponNoticeRules<PhysGrabObject>
            magnetWeaponNotices =
            new MagnetWeaponNoticeRules<PhysGrabObject>();

        private readonly RepairRules repairRules = new RepairRules();
        /// <summary>
        /// Display text starting as "None"; selectedName and tankName start with the same text.
        /// </summary>
        private string mechanicName = "None";

        private readonly BladerEnergyCarry medicEquipmentEnergy =
            new BladerEnergyCarry();
        private readonly BladerRecallRules medicEquipmentRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules medicEquipmentExpression =
            new BladerExpressionRules();
        private readonly HashSet<string> medicEquipmentNames =
            new HashSet<string>(StringComparer.Ordinal);
        private int medicEquipmentTransportSlot = -1;
        private readonly MedicPitRules medicPits = new MedicPitRules();
        private readonly MedicGrabRules medicGrab = new MedicGrabRules();
        private readonly HashSet<HurtCollider> meleeSpecialistHits =
            new HashSet<HurtCollider>();
        private readonly Stack<PlayerAvatar> meleeSpecialistExplosions =
            new Stack<PlayerAvatar>();
        private readonly Stack<BrawlerAttack> meleeSpecialistExplosionAttacks =
            new Stack<BrawlerAttack>();
        private readonly BrawlerCombo meleeCombo = new BrawlerCombo();
        private readonly BrawlerTumbleChain brawlerTumbleChain =
            new BrawlerTumbleChain();

        private readonly MimicGesture mimicGesture = new MimicGesture();
        private readonly MimicDuration mimicDuration = new MimicDuration();
        private readonly List<MimicUpgrade> mimicUpgrades =
            new List<MimicUpgrade>();
        private readonly MimicShareAttemptRules mimicShareAttempts =
            new MimicShareAttemptRules();
        /// <summary>
        /// A second BomberSupplyRules instance under the mimic prefix, so its state is independent
        /// of bomberSupplies.
        /// </summary>
        private readonly BomberSupplyRules mimicNames = new BomberSupplyRules();
        private readonly List<MimicItem> mimicItems = new List<MimicItem>();
        private readonly List<MimicOriginalItem> mimicOriginals =
            new List<MimicOriginalItem>();

        private readonly MuscleRules muscleRules = new MuscleRules();
        private readonly MuscleOverchargeWindow muscleOvercharge =
            new MuscleOverchargeWindow();
        private readonly MuscleOverchargeSpeechCadence muscleOverchargeSpeech =
            new MuscleOverchargeSpeechCadence();
        /// <summary>
        /// First-in, first-out: integers are dequeued in the order they were enqueued.
        /// </summary>
        private readonly Queue<int> muscleSpeechQueue = new Queue<int>();
        /// <summary>
        /// The value type is object because only the key's presence is stored here;
        /// ConditionalWeakTable requires a reference-type value, and the entry lives only as long
        /// as the gnome object.
        /// </summary>
        private readonly ConditionalWeakTable<EnemyGnome, object>
            muscleKilledGnomes = new ConditionalWeakTable<EnemyGnome, object>();
        private readonly ConditionalWeakTable<PhysGrabber, MuscleGnomeLink>
            muscleGnomeLinks = new ConditionalWeakTable<PhysGrabber,
                MuscleGnomeLink>();
        private readonly Dictionary<PhysGrabber, MuscleReleaseNotice>
            muscleReleaseNotices = new Dictionary<PhysGrabber,
                MuscleReleaseNotice>();
        private readonly ConditionalWeakTable<ItemMelee, HashSet<Enemy>>
            muscleMeleeHits = new ConditionalWeakTable<ItemMelee,
                HashSet<Enemy>>();
        /// <summary>
        /// Separate from muscleAttachedTicks on the next field, so one EnemyTick can be recorded in
        /// either table, in both, or in neither.
        /// </summary>
        private readonly ConditionalWeakTable<EnemyTick, object>
            muscleKilledTicks = new ConditionalWeakTable<EnemyTick, object>();
        private readonly ConditionalWeakTable<EnemyTick, object>
            muscleAttachedTicks = new ConditionalWeakTable<EnemyTick, object>();
        private readonly ConditionalWeakTable<PhysGrabber, MuscleTickLink>
            muscleTickLinks = new ConditionalWeakTable<PhysGrabber,
                MuscleTickLink>();

        private readonly NegotiationRules negotiation = new NegotiationRules();
        /// <summary>
        /// int.MinValue start marker, a value no ordinary scene counter or index will hold, so the
        /// first real value always differs from it.
        /// </summary>
        private int negotiatorScene = int.MinValue;
        private readonly NegotiatorSpeechCooldown negotiatorSpeechCooldown =
            new NegotiatorSpeechCooldown();
        private readonly NegotiatorRules negotiatorRules =
            new NegotiatorRules();
        private readonly Dictionary<ExtractionPoint, int> negotiatorSpeech =
            new Dictionary<ExtractionPoint, int>();
        private readonly
            Dictionary<ExtractionPoint, NegotiatorHeightPoint>
            negotiatorHeights = new Dictionary<ExtractionPoint,
                NegotiatorHeightPoint>();
        private readonly HashSet<ExtractionHalloweenContact>
            negotiatorHeightContacts = new HashSet<ExtractionHalloweenContact>();
        private readonly NegotiatorHeightReadySpeech
            negotiatorHeightReadySpeech = new NegotiatorHeightReadySpeech();
        /// <summary>
        /// A 64-slot buffer that is not readonly, so it can be replaced by another array, for
        /// example a larger one; a query writing into it can hold at most as many results as its
        /// length.
        /// </summary>
        private Collider[] negotiatorHeightHits = new Collider[64];

        private readonly GrantRules rules = new GrantRules();
        private readonly List<InputKey> blockHostInput =
            new List<InputKey>();
        private string selectedName = "None";
        private string notice = "";
        private List<PlayerAvatar> players = new List<PlayerAvatar>();
        /// <summary>
        /// Ordinal string set; duplicate names are stored once and case matters.
        /// </summary>
        private readonly HashSet<string> randomRolePlayers =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly RoleMenuHold randomMenuHold = new RoleMenuHold();
        private readonly RemoteConsumableSupplyClock remoteSupplyClock =
            new RemoteConsumableSupplyClock();
        private readonly List<ItemEquippable> remoteSupplyManaged =
            new List<ItemEquippable>();
        /// <summary>
        /// The two RemoteSupplyState instances differ only in the boolean passed to the
        /// constructor.
        /// </summary>
        private readonly RemoteSupplyState remoteBomberSupply =
            new RemoteSupplyState(false);
        private readonly RemoteSupplyState remoteTrapperSupply =
            new RemoteSupplyState(true);
        private readonly List<RestrictedUpgrade> restrictedUpgrades =
            new List<RestrictedUpgrade>();
        private readonly Dictionary<PlayerAvatar, double> restrictedUpgradeReady =
            new Dictionary<PlayerAvatar, double>();
        /// <summary>
        /// Integer sets; riderLoggedVehicles on the next line is kept apart, so the same number can
        /// appear in both.
        /// </summary>
        private readonly HashSet<int> riderLoggedCarts = new HashSet<int>();
        private readonly HashSet<int> riderLoggedVehicles = new HashSet<int>();
        private readonly Stack<RiderImpactScope> riderCartDamageScopes =
            new Stack<RiderImpactScope>();
        private readonly RoleConnectionRules roleConnections =
            new RoleConnectionRules();
        /// <summary>
        /// Generic scope container over PlayerAvatar and Enemy.
        /// </summary>
        private readonly RoleDrawbackDamageScopes<PlayerAvatar, Enemy>
            drawbackDamageScopes =
            new RoleDrawbackDamageScopes<PlayerAvatar, Enemy>();
        private readonly Stack<DrawbackExplosionContext>
            drawbackExplosionSources =
            new Stack<DrawbackExplosionContext>();
        private readonly RoleExplanationWindow explanationWindow =
            new RoleExplanationWindow();
        /// <summary>
        /// Ordinal string keys, each mapped to one PlayerAvatar; adding an existing key with Add
        /// throws, while assigning through the indexer overwrites it.
        /// </summary>
        private readonly Dictionary<string, PlayerAvatar> explanationPlayers =
            new Dictionary<string, PlayerAvatar>(StringComparer.Ordinal);
        private readonly List<ExplanationRequest> explanationRequests =
            new List<ExplanationRequest>();
        private readonly Stack<RoleFeeAttack> roleFeeAttacks =
            new Stack<RoleFeeAttack>();
        /// <summary>
        /// Independent of influencerDamageWindows despite the shared type.
        /// </summary>
        private readonly RoleFeeHealthWindows<EnemyHealth>
            roleFeeHealthWindows = new RoleFeeHealthWindows<EnemyHealth>();
        /// <summary>
        /// Starts at -1, a value no zero-based row index takes.
        /// </summary>
        private int lastPanelRow = -1;
        private readonly List<RoleAnnouncement> roleAnnouncements =
            new List<RoleAnnouncement>();
        private readonly RoleVulnerabilityRules roleVulnerability =
            new RoleVulnerabilityRules();
        private readonly Stack<RoleShotFrame> roleShotFrames =
            new Stack<RoleShotFrame>();
        private int scoutTrackerTransportSlot = -1;
        private readonly BladerEnergyCarry scoutTrackerEnergy =
            new BladerEnergyCarry();
        private readonly HashSet<string> scoutTrackerNames =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly ScoutTrackerHoldRules scoutTrackerHold =
            new ScoutTrackerHoldRules();
        private readonly ScoutTrackerFoundRules scoutTrackerFound =
            new ScoutTrackerFoundRules();
        private readonly BladerRecallRules scoutTrackerRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules scoutTrackerExpression =
            new BladerExpressionRules();

        private readonly ShamanRules shamanRules = new ShamanRules();
        private readonly ShamanSpeechQueue<PlayerAvatar> shamanSpeech =
            new ShamanSpeechQueue<PlayerAvatar>();
        /// <summary>
        /// String keys compared ordinally, each mapped to one BirdBonus.
        /// </summary>
        private readonly Dictionary<string, BirdBonus> shamanBatteries =
            new Dictionary<string, BirdBonus>(StringComparer.Ordinal);
        private readonly ShamanDetonationRules<PhysGrabObject>
            shamanDetonation = new ShamanDetonationRules<PhysGrabObject>();
        private readonly HashSet<PhysGrabObject> shamanDetonating =
            new HashSet<PhysGrabObject>();
        private readonly HashSet<PhysGrabObjectImpactDetector>
            shamanImpactBreakPending = new HashSet<PhysGrabObjectImpactDetector>();
        private readonly HashSet<PhysGrabObject> shamanProtectedOrbs =
            new HashSet<PhysGrabObject>();
        private readonly Dictionary<PhysGrabObject, ShamanOrbContact>
            shamanOrbContacts = new Dictionary<PhysGrabObject, ShamanOrbContact>();
        /// <summary>
        /// Integer set; each number is recorded once no matter how often it is added.
        /// </summary>
        private readonly HashSet<int> shamanConsumed = new HashSet<int>();

        /// <summary>
        /// A second NegotiationRules instance, so its state is kept apart from negotiation.
        /// </summary>
        private readonly NegotiationRules shopNegotiation = new NegotiationRules();
        private readonly List<Item> restockPool = new List<Item>();
        private readonly List<RestockSlot> restockSlots = new List<RestockSlot>();
        /// <summary>
        /// Ordinal string set; lookups are exact and case-sensitive.
        /// </summary>
        private readonly HashSet<string> restockExisting =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// AssassinRules instance held under the snake prefix; it is the only AssassinRules field
        /// in the class.
        /// </summary>
        private readonly AssassinRules snakeVisionRules = new AssassinRules();
        private readonly AssassinRecallRules snakeRecall =
            new AssassinRecallRules();
        private readonly BladerExpressionRules snakeExpression =
            new BladerExpressionRules();
        private readonly SonicSpeedRules sonicMode = new SonicSpeedRules();
        private readonly SonicContactRules sonicContacts = new SonicContactRules();
        /// <summary>
        /// Fixed 128-slot buffers created once with the plugin; RaycastHit is a struct, so the
        /// second array holds default values, while the Collider array starts with null entries.
        /// </summary>
        private readonly Collider[] sonicOverlaps = new Collider[128];
        private readonly RaycastHit[] sonicSweep = new RaycastHit[128];
        private readonly HashSet<ItemBattery> sparkyDraining =
            new HashSet<ItemBattery>();
        private readonly SparkyBurst sparkyBurst = new SparkyBurst();
        private readonly BladerEnergyCarry sparkyProdEnergy =
            new BladerEnergyCarry();
        private readonly HashSet<string> sparkyProdNames =
            new HashSet<string>(StringComparer.Ordinal);
        private int sparkyProdTransportSlot = -1;
        private readonly BladerRecallRules sparkyProdRecall =
            new BladerRecallRules();
        private readonly BladerExpressionRules sparkyProdExpression =
            new BladerExpressionRules();

        private readonly TankRules tankRules = new TankRules();
        private readonly TankHitScope tankHitScope = new TankHitScope();
        private readonly List<TankDamageContext> tankContexts =
            new List<TankDamageContext>();
        private readonly Dictionary<PlayerAvatar, TankRevival> tankRevivals =
            new Dictionary<PlayerAvatar, TankRevival>();
        private readonly Dictionary<PlayerAvatar, int> tankWrites =
            new Dictionary<PlayerAvatar, int>();
        private string tankName = "None";
        /// <summary>
        /// Starting text shown until another value replaces it; the field is not readonly.
        /// </summary>
        private string tankLastResult = "No damage observed yet.";
        private readonly TankDirectRules tankDirectDamage =
            new TankDirectRules();
        private readonly TankInvincibilityRules tankModeDamage =
            new TankInvincibilityRules();
        private readonly Dictionary<PlayerAvatar, TankModeRevival>
            tankModeRevivals = new Dictionary<PlayerAvatar, TankModeRevival>();
        /// <summary>
        /// Starts as the shared zero-length array from Array.Empty, so code iterating it does
        /// nothing until a new array is assigned.
        /// </summary>
        private HurtCollider[] tankModePits = Array.Empty<HurtCollider>();

        private int traderTransportSlot = -1;
        private readonly BladerEnergyCarry traderEnergy =
            new BladerEnergyCarry();
        private readonly HashSet<string> traderNames = new HashSet<string>(
            StringComparer.Ordinal);
        private readonly TraderGrabRules traderGrabs = new TraderGrabRules();
        private readonly TraderHealthPityRules traderHealthPity =
            new TraderHealthPityRules();
        private readonly List<GameObject> traderDelivery =
            new List<GameObject>();
        private readonly List<ValuableObject> traderInputs =
            new List<ValuableObject>();
        private readonly List<double> traderInputValues = new List<double>();
        /// <summary>
        /// One Item per TraderUpgrade key; HashSet and Dictionary equality for the key follows that
        /// type's own Equals and GetHashCode.
        /// </summary>
        private readonly Dictionary<TraderUpgrade, Item> traderUpgradePrefabs =
            new Dictionary<TraderUpgrade, Item>();
        /// <summary>
        /// Ordinal string keys with double values; entries outlive any particular game object
        /// because nothing ties them to one.
        /// </summary>
        private readonly Dictionary<string, double> traderRecoveryCredit =
            new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Strong references to GameObject keys; a destroyed object stays as a key until removed.
        /// </summary>
        private readonly Dictionary<GameObject, string> traderRewardNames =
            new Dictionary<GameObject, string>();
        private readonly TraderOrbNoticeRules traderOrbNotices =
            new TraderOrbNoticeRules();
        private readonly TraderBridgeSupport traderSupport =
            new TraderBridgeSupport();

        private readonly TrapperRules trapperRules = new TrapperRules();
        /// <summary>
        /// Generic ledger specialised for GameObject.
        /// </summary>
        private readonly TrapperMineLedger<GameObject> trapperMines =
            new TrapperMineLedger<GameObject>();
        private readonly HashSet<string> trapperPlacedNames = new HashSet<string>(
            StringComparer.Ordinal);
        private readonly List<TrapperSourceDepletion> trapperSourceDepletions =
            new List<TrapperSourceDepletion>();
        private readonly Stack<ItemMine> trapperSearchMines =
            new Stack<ItemMine>();
        /// <summary>
        /// Each ItemMine maps to one string; several mines may share the same string.
        /// </summary>
        private readonly
            Dictionary<ItemMine, string> trapperLures =
            new Dictionary<ItemMine, string>();
        private readonly Dictionary<Enemy, TrapperLureTarget>
            trapperLureTargets = new Dictionary<Enemy, TrapperLureTarget>();
        private readonly Dictionary<Enemy, double> trapperLureFallbackNext =
            new Dictionary<Enemy, double>();
        private readonly Dictionary<Enemy, TrapperLureWalker>
            trapperLureWalkers = new Dictionary<Enemy, TrapperLureWalker>();
        private readonly Dictionary<ItemMine, TrapperMineCarry>
            trapperMineCarries = new Dictionary<ItemMine, TrapperMineCarry>();
        /// <summary>
        /// Uniqueness in this set is judged by TrapperMineCollisionGuard's own Equals and
        /// GetHashCode, or by reference if it defines neither.
        /// </summary>
        private readonly HashSet<TrapperMineCollisionGuard> trapperMineGuards =
            new HashSet<TrapperMineCollisionGuard>();

        private readonly List<UpgradePenaltyUse>
            upgradePenaltyUses = new List<UpgradePenaltyUse>();
        /// <summary>
        /// At most one WideEyeCrystalGate per PlayerAvatar, held until removed.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, WideEyeCrystalGate> wideEyeCrystalGuards =
            new Dictionary<PlayerAvatar, WideEyeCrystalGate>();

        /// <summary>
        /// Single ZombieRules instance created with the plugin object.
        /// </summary>
        private readonly ZombieRules zombieRules = new ZombieRules();
    }
}
