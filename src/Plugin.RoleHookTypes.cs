/*
 * Nested helper types and Harmony hooks for the plugin's roles: they change, attribute or measure
 * enemy damage and physics around native game calls. Each hook class follows one pattern. A prefix
 * checks that the plugin instance and the role are active, stores what it changed in `__state`,
 * and may push an entry onto a stack the plugin shares. A matching postfix or finalizer reads that
 * state back, then commits, restores or pops it. Finalizers return `__exception` unchanged, so
 * Harmony rethrows anything the original threw, and the cleanup still runs when the original
 * fails. The plain classes hold per-role records: reflected handles, timers, targets and upgrade
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using UnityEngine.Localization;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Wraps an `EnemyHealth` damage call. The prefix claims the pending gun kata hit if it
        /// targets this enemy, picks or starts a combo attack, and rewrites the damage. The postfix
        /// commits the attack only if health actually fell.
        /// </summary>
        private static class KataHealthHooks
        {
            internal static void Prefix(EnemyHealth __instance,
                ref int _damage,
                out KataHealthFrame __state)
            {
                // A null state makes the postfix return immediately, so every early return below
                // leaves native damage untouched.
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.GunKataAuthority ||
                    _damage <= 0 ||
                    plugin.gunKataHits.Count == 0)
                    return;
                // The hit is only peeked, not removed. The `Consumed` flag stops a second damage
                // call for the same hit from being scaled again; that call passes through with its
                // native value.
                var hit = plugin.gunKataHits.Peek();
                // The enemy that owns this health component is read through the reflected
                // `assassinEnemyHealthOwner` field and must be the very object the hit was aimed
                // at.
                if (hit.Consumed ||
                    hit.Kind == GunKataRules.Kind.None ||
                    hit.Target == null ||
                    assassinEnemyHealthOwner.GetValue(__instance) as Enemy !=
                        hit.Target)
                    return;
                // Health before the call is kept in the frame, and the postfix compares against it
                // to decide whether the hit landed.
                var before = (int)bomberHealth.GetValue(__instance);
                if (before <= 0 ||
                    (bool)bomberDead.GetValue(__instance) ||
                    (bool)bomberDying.GetValue(__instance))
                    return;
                // The hit is marked consumed only after every filter has passed, so a rejected
                // damage call does not use up a hit aimed at this enemy.
                hit.Consumed = true;
                // One attack record is kept per hit source object and is created empty on first
                // use, so consecutive hits from the same source can share one combo attack.
                var attack = plugin.gunKataAttacks.GetValue(
                    hit.Hit,
                    _ => new KataAttackRecord());
                // A source that sits under an `ItemGunBullet` counts as a pellet, so several
                // pellets from one shot are treated as one attack.
                var pellet =
                    hit.Hit.GetComponentInParent<ItemGunBullet>() != null;
                // A new attack starts when the record has none, when its attack was never
                // committed, or when a non-pellet gun hit arrives more than `GunKataFollowDelay`
                // seconds after the attack began. For example, with `At = 10.0` and a gun hit at
                // `10.0 + GunKataFollowDelay + 0.1`, a new attack begins. Pellet hits keep the
                // current attack whatever the elapsed time.
                if (attack.Attack == null ||
                    !attack.Attack.Committed ||
                    (hit.Kind == GunKataRules.Kind.Gun &&
                        !pellet &&
                        Time.timeAsDouble - attack.At > GunKataFollowDelay))
                {
                    attack.Attack = plugin.gunKataCombo.Begin(
                        hit.Kind,
                        hit.Dedicated,
                        hit.DedicatedSource);
                    // `At` is set only when an attack begins, so the follow window is measured
                    // from the start of the attack, not from the latest hit.
                    attack.At = Time.timeAsDouble;
                }
                // The plugin's own damage source always deals a flat 25. Any other source has its
                // native damage scaled by the attack's percent through `GunKataRules.Damage`.
                if (hit.Hit == plugin.gunKataDamageSource)
                    _damage = 25;
                else
                    _damage = GunKataRules.Damage(
                        _damage,
                        attack.Attack.Percent);
                // The frame carries everything the postfix needs, because the postfix gets no
                // other link to this hit.
                __state = new KataHealthFrame
                {
                    Plugin = plugin,
                    Attack = attack.Attack,
                    Before = before,
                    Target = hit.Target,
                    Dedicated = hit.Dedicated
                };
            }

            /// <summary>
            /// A bool prefix for the plugin's reserved melee damage source. Returning true lets the
            /// original run; returning false makes Harmony skip it. Within one reserved hit, the
            /// first matching call is forced to 25 damage.
            /// </summary>
            internal static bool FixedBladePrefix(EnemyHealth __instance,
                ref int _damage)
            {
                var plugin = Current;
                // Without authority, positive damage, a reserved damage source or a pending hit,
                // the native call runs unchanged.
                if (plugin == null || !plugin.GunKataAuthority ||
                    _damage <= 0 ||
                    plugin.gunKataDamageSource == null ||
                    plugin.gunKataHits.Count == 0)
                    return true;
                var hit = plugin.gunKataHits.Peek();
                // Only a melee hit whose source is the plugin's reserved damage source and whose
                // target owns this health component is handled; anything else passes through.
                if (hit.Hit != plugin.gunKataDamageSource ||
                    hit.Kind != GunKataRules.Kind.Melee ||
                    hit.Target == null ||
                    assassinEnemyHealthOwner.GetValue(
                            __instance) as Enemy !=
                        hit.Target)
                    return true;
                // Only the first frame of the reserved hit carries the HP;
                // later calls for the same hit apply nothing.
                if (hit.FixedBladeDamageApplied)
                {
                    // Damage is zeroed and the native call is skipped, so repeat calls within the
                    // same hit apply nothing.
                    _damage = 0;
                    return false;
                }
                // The flag lives on the hit entry itself, so the next hit taken from `gunKataHits`
                // starts with the flag clear.
                hit.FixedBladeDamageApplied = true;
                _damage = 25;
                return true;
            }

            /// <summary>
            /// Commits only when the prefix produced a frame and health ended below the recorded
            /// value. A blocked or zero-damage hit leaves the combo attack uncommitted, so the next
            /// hit starts a new attack.
            /// </summary>
            internal static void Postfix(EnemyHealth __instance,
                KataHealthFrame __state)
            {
                if (__state == null ||
                    __instance == null || (int)bomberHealth.GetValue(__instance) >=
                        __state.Before)
                    return;
                // `Commit` returns a bool. Together with the checks below, it decides whether a
                // stun follows.
                var status = __state.Plugin.gunKataCombo.Commit(
                    __state.Attack,
                    __state.Target,
                    Time.timeAsDouble,
                    __state.Dedicated);
                // A 2-second stun is applied only for dedicated hits that left the enemy alive,
                // not dead and not dying, and only when `Commit` returned true.
                if ((__state.Dedicated &&
                        (int)bomberHealth.GetValue(__instance) > 0 &&
                        !(bool)bomberDead.GetValue(__instance) &&
                        !(bool)bomberDying.GetValue(__instance)) &&
                    status)
                    __state.Plugin.ApplyGunKataStun(__state.Target, 2f);
            }
        }
        /// <summary>
        /// A time-ordered buffer of blade poses. `Sample` adds the current pose and returns the
        /// pose from `GunKataFollowDelay` seconds earlier, interpolated between the two samples
        /// around that moment.
        /// </summary>
        private sealed class GunKataPoseHistory
        {
            private readonly List<(double Time, BladePose Pose)> samples =
                new List<(double, BladePose)>();

            internal void Clear()
            {
                samples.Clear();
            }

            internal BladePose Sample(double now,
                BladePose current,
                out bool discontinuity)
            {
                // Time running backwards, or a jump of more than 3 units from the last sample,
                // counts as a discontinuity. The history is then dropped so no pose is ever
                // blended across a teleport or reset.
                discontinuity = samples.Count > 0 &&
                    (now < samples[samples.Count - 1].Time ||
                        Vector3.Distance(
                            current.Position,
                            samples[samples.Count - 1].Pose.Position) > 3f);
                if (discontinuity)
                    samples.Clear();
                // A sample with the same timestamp replaces the last one. This keeps timestamps
                // strictly increasing, which also keeps the divisor in the alpha calculation above
                // zero.
                if (samples.Count > 0 &&
                    now == samples[samples.Count - 1].Time)
                    samples[samples.Count - 1] = (now, current);
                else
                    samples.Add((now, current));

                // `due` is the moment being replayed.
                var due = now - GunKataFollowDelay;
                // Leading samples are dropped while the next one is already at or before `due`,
                // always keeping two. For example, with samples at 1.0, 1.1, 1.2 and 1.3, `now` =
                // 1.3 and a delay of 0.25, `due` is 1.05 and nothing is dropped, since 1.1 > 1.05.
                while (samples.Count > 2 && samples[1].Time <= due)
                    samples.RemoveAt(0);
                var first = samples[0];
                // With a single sample, or when `due` is still before the oldest sample, the
                // oldest pose is returned as is; nothing is extrapolated backwards.
                if (samples.Count == 1 || due <= first.Time)
                    return first.Pose;
                var second = samples[1];
                // Continuing the example: alpha = (1.05 − 1.0) / (1.1 − 1.0) = 0.5. When only two
                // samples remain and both are older than `due`, alpha exceeds 1; Unity's `Lerp`
                // and `Slerp` clamp it, so the newer pose is returned.
                var alpha = (float)((due - first.Time) /
                    (second.Time - first.Time));
                return new BladePose
                {
                    // Interpolate strictly inside the captured segment.
                    Position = Vector3.Lerp(
                        first.Pose.Position,
                        second.Pose.Position,
                        alpha),
                    Rotation = Quaternion.Slerp(
                        first.Pose.Rotation,
                        second.Pose.Rotation,
                        alpha)
                };
            }
        }
        /// <summary>
        /// Reflected handles for one controller type: its state field, transition and RPC methods,
        /// and the walk and idle state values. The state values are kept as `object` so they can be
        /// passed through reflection calls.
        /// </summary>
        private sealed class InfluencerController
        {
            internal Type Type;
            internal FieldInfo State;
            internal MethodInfo Transition;
            internal MethodInfo Rpc;
            internal object Walk;
            internal object Idle;
        }
        /// <summary>
        /// Per-controller record. It links the component to its adapter and navigation components,
        /// and keeps a destination, agent speed, acceleration and stopping distance, an arrival
        /// flag and a damage hit count.
        /// </summary>
        private sealed class InfluencerTarget
        {
            internal Component Controller;
            internal InfluencerController Adapter;
            internal EnemyNavMeshAgent Nav;
            internal NavMeshAgent Agent;
            internal Vector3 Destination;
            internal float Speed;
            internal float Acceleration;
            internal float StoppingDistance;
            internal bool Arrived;
            internal int DamageHits;
        }
        /// <summary>
        /// Pairs an enemy and its target record with a health window frame from
        /// `RoleFeeHealthWindows`.
        /// </summary>
        private sealed class InfluencerDamageFrame
        {
            internal Plugin Plugin;
            internal Enemy Enemy;
            internal InfluencerTarget Target;
            internal RoleFeeHealthWindows<EnemyHealth>.Frame Health;
        }
        /// <summary>
        /// Per-follower state: gesture, idle and stuck helpers, scheduled times for teleport, nudge
        /// and log, a pending and a current target player, and contact tracking fields.
        /// </summary>
        private sealed class InfluencerFollower
        {
            internal readonly InfluencerFollowGesture Gesture =
                new InfluencerFollowGesture();
            internal readonly InfluencerDroneIdle Idle =
                new InfluencerDroneIdle();
            internal readonly InfluencerFollowerStuck Stuck =
                new InfluencerFollowerStuck();
            internal double TeleportAt;
            internal double NudgeAt;
            internal double RecoveryLogAt;
            internal Vector3 LastAnchor;
            internal bool HasAnchor;
            internal PlayerAvatar Pending;
            internal PlayerAvatar Target;
            internal int SoloRevision;
            internal double PendingAt;
            internal double PendingReadyAt;
            internal PhysGrabber InputGrabber;
            internal PlayerAvatar ContactTarget;
            internal double ContactAt;
            internal double ContactCheckAt;
            internal bool PendingContact;
        }
        /// <summary>
        /// Reflected fields and methods used to read and assign a controller's target and pending
        /// target.
        /// </summary>
        private sealed class InfluencerPriorityBinding
        {
            internal FieldInfo Target;
            internal FieldInfo Pending;
            internal MethodInfo Rpc;
            internal MethodInfo Assign;
            internal bool? Extra;
        }
        /// <summary>
        /// One player's upgrade entry. It holds a shared value dictionary keyed by player, the
        /// stats and avatar it applies to, and how much has been applied.
        /// </summary>
        private sealed class KingUpgrade
        {
            internal string Player;
            internal string Kind;
            internal Dictionary<string, int> Values;
            internal StatsManager Stats;
            internal PlayerAvatar Avatar;
            internal object Room;
            internal int Applied;

            internal int Current
            {
                get
                {
                    int value;
                    // A missing player reads as 0, and a negative stored value is clamped, so a
                    // stored −3 also reads as 0.
                    return Values.TryGetValue(Player, out value)
                        ? Math.Max(0, value)
                        : 0;
                }
            }
        }
        /// <summary>
        /// While the magnet protects a valuable, the prefix swaps its impact detector's break force
        /// for a protected value. The finalizer writes the saved value back after the native call,
        /// whether or not it threw.
        /// </summary>
        private static class MagnetValuableCollisionHooks
        {
            internal static void Prefix(PhysGrabObjectImpactDetector __instance,
                out float? __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || __instance == null)
                    return;
                try
                {
                    // Detectors the magnet does not protect keep their native break force, and
                    // their state stays null.
                    if (!plugin.MagnetProtectsValuable(__instance))
                        return;
                    var original = (float)magnetBreakForce.GetValue(__instance);
                    // The original value is saved before the write. If `SetValue` then throws, the
                    // finalizer still restores that saved value.
                    __state = original;
                    magnetBreakForce.SetValue(__instance,
                        MagnetRules.ProtectedBreakForce(
                            original,
                            plugin.magnetField.Mode));
                }
                catch (Exception error)
                {
                    // Errors go to `FailMagnet`. If the failure happens before the original value
                    // is saved, the state stays null and nothing is restored.
                    plugin.FailMagnet(error);
                }
            }

            /// <summary>
            /// Harmony runs this finalizer even when the original throws. Returning `__exception`
            /// rethrows it unchanged after the break force is restored.
            /// </summary>
            internal static Exception Finalizer(PhysGrabObjectImpactDetector __instance,
                float? __state,
                Exception __exception)
            {
                if (__instance != null && __state.HasValue)
                    magnetBreakForce.SetValue(__instance, __state.Value);
                return __exception;
            }
        }
        /// <summary>
        /// Record for one medic drone: its object, physics, battery and equippable components, a
        /// name, an owner, readiness timing and flags.
        /// </summary>
        private sealed class MedicDrone
        {
            internal GameObject Object;
            internal PhysGrabObject Phys;
            internal ItemBattery Battery;
            internal ItemEquippable Equippable;
            internal string Name;
            internal string Owner;
            internal float ReadyAt;
            internal int ReadyFrame;
            internal bool Ready;
            internal bool Presented;
        }
        /// <summary>
        /// Per-hit state kept by the melee specialist: the original value, stun override, attack,
        /// tumbling player, enemy health before the hit, a step counter and the hit time.
        /// </summary>
        private sealed class MeleeSpecialistHitState
        {
            internal Plugin Owner;
            internal int Original;
            internal BrawlerTumbleStunOverride Stun;
            internal BrawlerAttack Attack;
            internal PlayerAvatar TumblePlayer;
            internal EnemyHealth Health;
            internal int BeforeHealth;
            internal int Step;
            internal double HitTime;
        }
        /// <summary>
        /// A pending upgrade change of `Delta` for one player and kind, against a value dictionary
        /// keyed by player.
        /// </summary>
        private sealed class MimicUpgrade
        {
            internal string Kind;
            internal string Player;
            internal Dictionary<string, int> Values;
            internal int Delta;
        }
        private sealed class MimicItem : BomberSupplyItem
        {
            internal float Energy;
            internal bool EnergySet;
            internal double DroppedAt = -1d;
        }
        /// <summary>
        /// A weapon item paired with an energy value.
        /// </summary>
        private sealed class MimicWeapon
        {
            internal Item Item;
            internal float Energy;
        }
        /// <summary>
        /// Snapshot of an item before it is replaced: its components, name, owner, inventory slot,
        /// energy and position.
        /// </summary>
        private sealed class MimicOriginalItem
        {
            internal ItemEquippable Equip;
            internal PhysGrabObject Phys;
            internal ItemBattery Battery;
            internal string Name;
            internal string Owner;
            internal int Slot;
            internal float Energy;
            internal Vector3 Position;
        }
        /// <summary>
        /// An object paired with a revision number.
        /// </summary>
        private sealed class MuscleGnomeLink
        {
            internal PhysGrabObject Object;
            internal int Revision;
        }
        /// <summary>
        /// An object paired with a time limit held in `Until`.
        /// </summary>
        private sealed class MuscleReleaseNotice
        {
            internal PhysGrabObject Object;
            internal double Until;
        }
        /// <summary>
        /// The owner, weapon and enemy recorded by the muscle melee prefix for its postfix.
        /// </summary>
        private sealed class MuscleMeleeHit
        {
            internal PlayerAvatar Owner;
            internal ItemMelee Weapon;
            internal Enemy Enemy;
        }
        /// <summary>
        /// Horizontal knockback for a muscle player's held melee weapon. `Swing` resets the
        /// per-weapon set of enemies already pushed. The prefix records a qualifying hit, and the
        /// postfix pushes the enemy away from the owner once per swing.
        /// </summary>
        private static class MuscleMeleeHooks
        {
            /// <summary>
            /// Removing the weapon's entry means the postfix's `GetOrCreateValue` starts an empty
            /// set, so every enemy can be pushed once more on the new swing.
            /// </summary>
            internal static void Swing(ItemMelee __instance)
            {
                if (Current != null && __instance != null)
                    Current.muscleMeleeHits.Remove(__instance);
            }

            internal static void Prefix(HurtCollider __instance,
                Enemy __0,
                out MuscleMeleeHit __state)
            {
                __state = null;
                var plugin = Current;
                // Requires authority, the Playing presentation phase, a ready map, unpaused time,
                // an active enemy and an enemy-logic collider that is neither a death pit nor an
                // instant kill.
                if (plugin == null || !plugin.MuscleAuthority ||
                    plugin.muscleRules.Phase !=
                        MuscleRules.PresentationPhase.Playing ||
                    !plugin.mapReady || Time.timeScale <= 0f ||
                    __instance == null || __0 == null ||
                    !__0.gameObject.activeInHierarchy ||
                    __instance.deathPit || __instance.enemyKill ||
                    !__instance.enemyLogic)
                    return;
                var weapon = __instance.GetComponentInParent<ItemMelee>();
                if (weapon == null || weapon.swingLogicOnly)
                    return;
                var owner = plugin.MeleeSpecialistMeleeUser(__instance);
                if (!plugin.IsMuscle(owner) ||
                    !plugin.native.CanUse(owner))
                    return;
                // The weapon must be held by this owner right now: the grabber is grabbing, is
                // listed on the object, and its held object (the reflected `burgerHeld` field) is
                // this weapon.
                var gnome = weapon.GetComponent<PhysGrabObject>();
                var grabber = owner.physGrabber;
                if (gnome == null || grabber == null ||
                    !grabber.grabbed ||
                    !gnome.playerGrabbing.Contains(grabber) ||
                    burgerHeld.GetValue(grabber) as PhysGrabObject != gnome)
                    return;
                var equippable =
                    gnome.GetComponent<ItemEquippable>();
                // Weapons that are equipped, or in the middle of equipping or unequipping, do not
                // push.
                if (equippable != null && (equippable.IsEquipped() ||
                        FieldValue<bool>(equippable, "isEquipping") ||
                        FieldValue<bool>(equippable, "isUnequipping")))
                    return;
                var health = __0.GetComponent<EnemyHealth>();
                // The enemy must still have health and not be dead or marked `deadImpulse`.
                if (health == null || FieldValue<int>(health, "healthCurrent") <= 0 ||
                    FieldValue<bool>(health, "dead") ||
                    FieldValue<bool>(health, "deadImpulse"))
                    return;
                __state = new MuscleMeleeHit
                {
                    Owner = owner,
                    Weapon = weapon,
                    Enemy = __0
                };
            }

            /// <summary>
            /// `__runOriginal` is false when another prefix skipped the native call, and `__result`
            /// false means the call reported no hit; neither pushes. The role and phase checks are
            /// repeated after the call.
            /// </summary>
            internal static void Postfix(bool __runOriginal,
                bool __result,
                MuscleMeleeHit __state)
            {
                var plugin = Current;
                if (plugin == null || !__runOriginal || !__result ||
                    __state == null || !plugin.mapReady || Time.timeScale <= 0f ||
                    !plugin.IsMuscle(__state.Owner) ||
                    !plugin.native.CanUse(__state.Owner) ||
                    plugin.muscleRules.Phase !=
                        MuscleRules.PresentationPhase.Playing)
                    return;
                var gnome = __state.Weapon;
                var enemy = __state.Enemy;
                if (gnome == null || enemy == null) return;
                try
                {
                    // The push goes to the physics object on the enemy's `Rigidbody` field.
                    // Missing, kinematic or inactive bodies are left alone.
                    var rigidbody = FieldValue<EnemyRigidbody>(enemy, "Rigidbody");
                    var target = rigidbody == null ? null :
                        rigidbody.GetComponent<PhysGrabObject>();
                    var body = target == null ? null : target.rb;
                    if (body == null ||
                        body.isKinematic ||
                        !target.gameObject.activeInHierarchy)
                        return;
                    // The push points away from the owner along the ground plane.
                    var away = Vector3.ProjectOnPlane(
                        target.centerPoint -
                        __state.Owner.transform.position,
                        Vector3.up);
                    // When the enemy is almost directly above or below the owner, so the
                    // horizontal distance is under 0.01, the owner's flat forward direction is
                    // used instead.
                    if (away.sqrMagnitude < 0.0001f)
                        away = Vector3.ProjectOnPlane(
                            __state.Owner.transform.forward,
                            Vector3.up);
                    // If that direction also has no horizontal part, no push is applied.
                    if (away.sqrMagnitude < 0.0001f)
                        return;
                    // Each enemy is pushed at most once per swing.
                    if (!plugin.muscleMeleeHits.GetOrCreateValue(gnome).Add(enemy))
                        return;
                    rigidbody.DisableFollowPosition(
                        0.15f,
                        1f);
                    // The force vector is the direction times the body's mass times
                    // `MuscleMeleePushSpeed`, so heavier enemies get a proportionally larger
                    // value. No torque is passed.
                    rigidbody.FreezeForces(away.normalized *
                        (body.mass * MuscleMeleePushSpeed),
                        Vector3.zero);
                }
                catch (Exception error)
                {
                    // Any failure during the push is reported through `FailMuscle` instead of
                    // escaping the Harmony postfix.
                    plugin.FailMuscle(error);
                }
            }
        }
        /// <summary>
        /// Bookkeeping for one assisted grab: the object and its view, the grabber and its view id,
        /// the recipient player, real and copy counts, room, a local flag and the next log time.
        /// </summary>
        private sealed class MuscleAssistBinding
        {
            internal PhysGrabObject Object;
            internal PhysGrabber Grabber;
            internal PhotonView ObjectView;
            internal Player Recipient;
            internal int GrabberView;
            internal int RealCount;
            internal int Copies;
            internal object Room;
            internal bool Local;
            internal double NextLog;
        }

        private sealed class MuscleTickLink
        {
            internal PhysGrabObject Object;
            internal int Revision;
        }
        /// <summary>
        /// A valuable and its impact detector with their photon views, and the value before and
        /// after negotiation.
        /// </summary>
        private sealed class NegotiatedValue
        {
            internal ValuableObject Value;
            internal PhysGrabObjectImpactDetector Detector;
            internal PhotonView ValueView;
            internal PhotonView DetectorView;
            internal float Original;
            internal float Current;
        }
        /// <summary>
        /// Per-point state for the negotiator height feature: rule, reward-retry, notice and
        /// departure helpers, a stationary record per contact, and several scheduled times.
        /// </summary>
        private sealed class NegotiatorHeightPoint
        {
            internal readonly NegotiatorHeightRules Rules =
                new NegotiatorHeightRules();
            internal readonly Dictionary<ExtractionHalloweenContact, NegotiatorHeightStationary> Stationary =
                new Dictionary<ExtractionHalloweenContact, NegotiatorHeightStationary>();
            internal readonly NegotiatorHeightRewardRetry RewardRetry =
                new NegotiatorHeightRewardRetry();
            internal readonly NegotiatorHeightNotice Notice =
                new NegotiatorHeightNotice();
            internal readonly NegotiatorHeightUnresolvedNotice UnresolvedNotice =
                new NegotiatorHeightUnresolvedNotice();
            internal readonly NegotiatorHeightDeparture Departure =
                new NegotiatorHeightDeparture();
            internal double Next;
            internal double NextRefresh;
            internal double NextRewardLog;
            internal double NextDiagnostic;
            internal string Diagnostic;
        }
        /// <summary>
        /// Pending supply delivery state for one of two kinds, chosen once by the constructor flag.
        /// </summary>
        private sealed class RemoteSupplyState
        {
            internal readonly bool Trapper;
            internal GameObject Pending;
            internal string Recipient;
            internal string ObservedRecipient;
            internal double ReadyAt;
            internal int ReadyFrame;

            internal RemoteSupplyState(bool trapper)
            {
                Trapper = trapper;
            }

            internal string Key(string id)
            {
                // The prefix keeps the two kinds apart: id "42" becomes "Trapper:42" or
                // "Bomber:42".
                return (Trapper ? "Trapper:" : "Bomber:") + id;
            }

            /// <summary>
            /// Only the pending object and recipient are reset. `ObservedRecipient`, `ReadyAt` and
            /// `ReadyFrame` keep their values.
            /// </summary>
            internal void Clear()
            {
                Pending = null;
                Recipient = null;
            }
        }
        /// <summary>
        /// The player, kind and values properties read through to `Ledger` on every access, so
        /// `Ledger` must be set before any of them is read.
        /// </summary>
        private sealed class RestrictedUpgrade
        {
            internal AgentUpgradeLedger Ledger;
            internal PlayerAvatar Avatar;
            internal StatsManager Stats;
            internal object Room;
            internal object Stage;
            internal string Player => Ledger.Player;
            internal string Kind => Ledger.Upgrade;
            internal Dictionary<string, int> Values => Ledger.Values;
        }
        // Riders are scoped to vehicles they can actually drive.
        private static class RiderVehicleHitHooks
        {
            /// <summary>
            /// For the small, medium and big hurt colliders of a vehicle the rider drives, this
            /// records the collider's enemy damage and the plugin's damage depth. It then raises
            /// the depth and replaces the damage with `RiderRules.VehicleDamage`. The finalizer
            /// puts both back.
            /// </summary>
            internal static void Prefix(HurtCollider __instance,
                out Snapshot __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.RiderGameplay ||
                    __instance == null || !__instance.enemyLogic ||
                    __instance.deathPit || __instance.enemyKill)
                    return;
                try
                {
                    var vehicle = __instance.GetComponentInParent<ItemVehicle>();
                    if (!plugin.RiderDrivesVehicle(vehicle))
                        return;
                    var small =
                        FieldValue<HurtCollider>(vehicle, "hurtColliderSmall");
                    var medium =
                        FieldValue<HurtCollider>(vehicle, "hurtColliderMedium");
                    var big =
                        FieldValue<HurtCollider>(vehicle, "hurtColliderBig");
                    // Any other hurt collider under the vehicle keeps its native damage.
                    if (__instance != small && __instance != medium &&
                        __instance != big)
                        return;
                    plugin.LogRiderVehicle(vehicle);
                    // The snapshot is taken before the depth and damage change, so it holds the
                    // native values.
                    __state = new Snapshot
                    {
                        Hit = __instance,
                        Damage = __instance.enemyDamage,
                        Owner = plugin,
                        PreviousDepth = plugin.riderVehicleDamageDepth
                    };
                    // Storing the previous depth, rather than decrementing later, lets nested
                    // calls unwind to the exact earlier count.
                    plugin.riderVehicleDamageDepth++;
                    __instance.enemyDamage =
                        RiderRules.VehicleDamage(__state.Damage);
                }
                catch (Exception error)
                {
                    // If the failure comes after the snapshot, the finalizer still restores the
                    // damage and the depth; if it comes before, the state is null and nothing
                    // changes.
                    plugin.FailRider(error);
                }
            }

            /// <summary>
            /// Damage and depth are restored whether the native call succeeded or threw, and the
            /// exception is passed on unchanged.
            /// </summary>
            internal static Exception Finalizer(Snapshot __state,
                Exception __exception)
            {
                if (__state != null && __state.Hit != null)
                    __state.Hit.enemyDamage = __state.Damage;
                if (__state != null && __state.Owner != null)
                    __state.Owner.riderVehicleDamageDepth =
                        __state.PreviousDepth;
                return __exception;
            }

            internal sealed class Snapshot
            {
                internal HurtCollider Hit;
                internal int Damage;
                internal Plugin Owner;
                internal int PreviousDepth;
            }
        }
        /// <summary>
        /// Names the single cart or vehicle whose impact damage is in scope; only one of the two is
        /// set.
        /// </summary>
        private sealed class RiderImpactScope
        {
            internal PhysGrabCart Cart;
            internal ItemVehicle Vehicle;
        }

        /// <summary>
        /// Pushes one scope per impact call while rider authority holds and pops it afterwards.
        /// That way, code running inside the native call can see which cart or vehicle, if any, the
        /// rider is in.
        /// </summary>
        private static class RiderCartNativeHooks
        {
            internal static void Prefix(PhysGrabObjectImpactDetector __instance,
                out bool __state)
            {
                __state = false;
                var plugin = Current;
                if (plugin == null || !plugin.RiderAuthority)
                    return;
                RiderImpactScope scope = null;
                try
                {
                    var cart = __instance.GetComponent<PhysGrabCart>();
                    var vehicle = __instance.GetComponent<ItemVehicle>();
                    // The cart check comes first, so an object that is both a qualifying cart and
                    // a vehicle is scoped as a cart.
                    if (plugin.RiderInCart(cart))
                        scope = new RiderImpactScope
                        {
                            Cart = cart
                        };
                    else if (plugin.RiderDrivesVehicle(vehicle))
                        scope = new RiderImpactScope
                        {
                            Vehicle = vehicle
                        };
                }
                catch (Exception error)
                {
                    plugin.FailRider(error);
                }
                // A null scope is pushed too, for objects with no rider and for lookups that
                // failed. This keeps pushes and pops paired, and shows a nested call that no rider
                // scope applies.
                plugin.riderCartDamageScopes.Push(scope);
                __state = true;
            }

            internal static Exception Finalizer(bool __state,
                Exception __exception)
            {
                // `__state` is true only after a push, so the finalizer pops only what its own
                // prefix pushed.
                if (__state && Current != null &&
                    Current.riderCartDamageScopes.Count > 0)
                    Current.riderCartDamageScopes.Pop();
                return __exception;
            }
        }
        private sealed class DrawbackExplosionContext
        {
            internal PlayerAvatar Owner;
        }
        /// <summary>
        /// Keeps the frame returned by `Push` so the finalizer can hand that same frame to `End`.
        /// </summary>
        private sealed class DrawbackDamageState
        {
            internal Plugin Plugin;
            internal RoleDrawbackDamageScopes<PlayerAvatar, Enemy>.Frame Frame;
        }
        /// <summary>
        /// Opens a drawback damage frame for each hurt collider hit on an enemy and closes it after
        /// the native call.
        /// </summary>
        private static class DrawbackHitHooks
        {
            internal static void Prefix(HurtCollider __instance,
                Enemy __0,
                out DrawbackDamageState __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority)
                    return;
                try
                {
                    // Death pits and instant-kill colliders get no owner, so their damage is not
                    // credited to any player.
                    var owner = __instance.deathPit || __instance.enemyKill
                        ? null : plugin.DrawbackHitOwner(__instance);
                    __state = new DrawbackDamageState
                    {
                        Plugin = plugin,
                        Frame = plugin.drawbackDamageScopes.Push(
                            owner,
                            __0,
                            DrawbackHitKind(__instance),
                            DrawbackMetalWeapon(__instance))
                    };
                }
                catch (Exception error)
                {
                    // On failure the state stays null and no frame is ended;
                    // `StopRoleDrawbackDamage` receives the error.
                    plugin.StopRoleDrawbackDamage(error);
                }
            }

            internal static Exception Finalizer(DrawbackDamageState __state,
                Exception __exception)
            {
                if (__state != null)
                    __state.Plugin.drawbackDamageScopes.End(
                        __state.Frame);
                return __exception;
            }
        }
        /// <summary>
        /// Opens a frame with no owner, no target, the direct kind and no metal flag around each
        /// physics impact, and ends it afterwards.
        /// </summary>
        private static class DrawbackCollisionHooks
        {
            internal static void Prefix(PhysGrabObjectImpactDetector __instance,
                Collision __0,
                out DrawbackDamageState __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority)
                    return;
                try
                {
                    __state = new DrawbackDamageState
                    {
                        Plugin = plugin,
                        Frame = plugin.drawbackDamageScopes.Push(
                            null,
                            null,
                            DrawbackAttackKind.Direct,
                            false)
                    };
                }
                catch (Exception error)
                {
                    plugin.StopRoleDrawbackDamage(error);
                }
            }

            internal static Exception Finalizer(DrawbackDamageState __state,
                Exception __exception)
            {
                if (__state != null)
                    __state.Plugin.drawbackDamageScopes.End(
                        __state.Frame);
                return __exception;
            }
        }
        /// <summary>
        /// Pushes a context naming the hammer's melee user onto `drawbackExplosionSources` for the
        /// duration of the native call.
        /// </summary>
        private static class DrawbackHammerHooks
        {
            internal static void Prefix(ItemMeleeInflatableHammer __instance,
                out DrawbackExplosionContext __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority)
                    return;
                try
                {
                    __state = new DrawbackExplosionContext
                    {
                        Owner = plugin.MeleeSpecialistMeleeUser(__instance)
                    };
                    plugin.drawbackExplosionSources.Push(__state);
                }
                catch (Exception error)
                {
                    plugin.StopRoleDrawbackDamage(error);
                }
            }

            internal static Exception Finalizer(DrawbackExplosionContext __state,
                Exception __exception)
            {
                var plugin = Current;
                if (__state != null && plugin != null &&
                    plugin.drawbackExplosionSources.Count > 0)
                {
                    // When this context is still on top, only it is popped. Otherwise the stack is
                    // out of step, and it is cleared instead of popping another call's entry.
                    if (ReferenceEquals(
                            plugin.drawbackExplosionSources.Peek(), __state))
                        plugin.drawbackExplosionSources.Pop();
                    else
                        plugin.drawbackExplosionSources.Clear();
                }
                return __exception;
            }
        }
        /// <summary>
        /// A queued explanation: the assignment, the player, localized text and locale, and float
        /// times for the earliest show and the deadline.
        /// </summary>
        private sealed class ExplanationRequest
        {
            internal RoleExplanationWindow.Assignment Assignment;
            internal PlayerAvatar Player;
            internal string Text;
            internal string Locale;
            internal float NotBefore;
            internal float Deadline;
        }
        // Native HurtCollider and collision damage both pass through EnemyHealth.
        // Only enemy damage applied synchronously within the current source's
        // native call stack is presented as that player's explicit contribution.
        private sealed class RoleFeeAttack
        {
            internal Plugin Plugin;
            internal PlayerAvatar Owner;
            /// <summary>
            /// A null target means the attack applies to whichever `EnemyHealth` is damaged while
            /// it is on top of the stack.
            /// </summary>
            internal Enemy Target;
        }

        /// <summary>
        /// One damage call's measurement: the fee rules to charge, if any, the owner id, the active
        /// scene handle and the health window frame.
        /// </summary>
        private sealed class RoleFeeHealth
        {
            internal Plugin Plugin;
            internal GunKataFeeRules Fee;
            internal string Owner;
            internal int Scene;
            internal RoleFeeHealthWindows<EnemyHealth>.Frame Window;
        }

        /// <summary>
        /// Pushes the attacker of each hurt collider hit onto `roleFeeAttacks`, with the struck
        /// enemy as the target. The finalizer ends it through `EndRoleFeeAttack`, the same helper
        /// the collision hooks use.
        /// </summary>
        private static class RoleFeeHitHooks
        {
            internal static void Prefix(HurtCollider __instance,
                Enemy __0,
                out RoleFeeAttack __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority)
                    return;
                __state = new RoleFeeAttack
                {
                    Plugin = plugin,
                    Target = __0,
                    Owner = __instance.deathPit || __instance.enemyKill ? null
                        : plugin.DrawbackHitOwner(__instance)
                };
                plugin.roleFeeAttacks.Push(__state);
            }

            internal static Exception Finalizer(RoleFeeAttack __state,
                Exception __exception)
            {
                return EndRoleFeeAttack(__state, __exception);
            }
        }

        private static class RoleFeeCollisionHooks
        {
            internal static void Prefix(
                PhysGrabObjectImpactDetector __instance,
                out RoleFeeAttack __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority)
                    return;
                // The collision owner is the first player grabbing the object. If no one is
                // grabbing but the reflected grab timer is still above zero, it is the last
                // holder; otherwise there is no owner.
                var physObject = __instance.GetComponent<PhysGrabObject>();
                var player = physObject != null &&
                        physObject.playerGrabbing.Count > 0
                    ? physObject.playerGrabbing[0].playerAvatar
                    : physObject != null &&
                            (float)meleeSpecialistGrabTimer.GetValue(
                                physObject) > 0f
                    ? meleeSpecialistLastHolder.GetValue(physObject)
                        as PlayerAvatar
                    : null;
                // An object the demon is holding is credited to the demon's owner, overriding the
                // grab-based choice.
                if (plugin.DemonHolding && plugin.DemonHasHeldObject(physObject))
                    player = plugin.demonOwner;
                // No target is set, so any enemy damaged during this collision is attributed to
                // the chosen owner.
                __state = new RoleFeeAttack
                {
                    Plugin = plugin,
                    Owner = player
                };
                plugin.roleFeeAttacks.Push(__state);
            }

            internal static Exception Finalizer(RoleFeeAttack __state,
                Exception __exception)
            {
                return EndRoleFeeAttack(__state, __exception);
            }
        }

        /// <summary>
        /// Measures enemy health across one damage call during a level. The prefix resolves the
        /// credited player from the top attack and opens a health window. The finalizer closes it
        /// and records the loss on the gunslinger fee when one applies.
        /// </summary>
        private static class RoleFeeHealthHooks
        {
            internal static void Prefix(EnemyHealth __instance,
                out RoleFeeHealth __state)
            {
                __state = null;
                var plugin = Current;
                if (plugin == null || !plugin.DrawbackDamageAuthority ||
                    !SemiFunc.RunIsLevel())
                    return;
                var enemy = assassinEnemyHealthOwner.GetValue(__instance)
                    as Enemy;
                var attack = plugin.roleFeeAttacks.Count > 0
                    ? plugin.roleFeeAttacks.Peek()
                    : null;
                // The top attack is used only if it has no target or targets this same enemy.
                // Damage to any other enemy gets no owner.
                var owner = attack != null &&
                    (attack.Target == null || attack.Target == enemy)
                    ? attack.Owner : null;
                var id = owner == null ? null : plugin.native.Id(owner);
                // These two context calls run before `gunslingerSelected` and `gunslingerFee` are
                // read below.
                plugin.GunKataFeeContext();
                plugin.GunslingerFeeContext();
                __state = new RoleFeeHealth
                {
                    Plugin = plugin,
                    Owner = id,
                    Scene = SceneManager.GetActiveScene().handle,
                    // Only the selected player's resolved source is measured.
                    Fee = id == null ? null
                        : id == plugin.gunslingerSelected
                            ? plugin.gunslingerFee : null,
                    Window = plugin.roleFeeHealthWindows.Begin(
                        __instance,
                        (int)bomberHealth.GetValue(__instance))
                };
            }

            internal static Exception Finalizer(EnemyHealth __instance,
                RoleFeeHealth __state,
                Exception __exception)
            {
                if (__state != null)
                {
                    // `End` takes the health read after the native call and returns the loss. The
                    // null-conditional call skips `RecordDamage` when no fee was selected.
                    var after = (int)bomberHealth.GetValue(__instance);
                    var loss = __state.Plugin.roleFeeHealthWindows.End(
                        __state.Window,
                        after);
                    __state.Fee?.RecordDamage(__state.Scene, __state.Owner, loss);
                }
                return __exception;
            }
        }
        private sealed partial class RoleAnnouncement
        {
            /// <summary>
            /// A pending role announcement: the player, id, text, role number, room and a float
            /// deadline.
            /// </summary>
            internal PlayerAvatar Player;
            internal string Id;
            internal string Text;
            internal int Role;
            internal object Room;
            internal float Deadline;
        }
    }
}
