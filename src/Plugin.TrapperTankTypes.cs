/*
 * Holds nested state records and static hook classes that the Plugin attaches around game methods,
 * each hook reading the shared Current plugin and doing nothing when it is absent or lacks the
 * needed authority flag. Prefixes compute per-call state passed to a matching Finalizer through
 * __state; several push onto a plugin-owned stack that the finalizer pops, so nested calls see the
 * innermost entry on top. Work that may throw goes through ShamanSafely, TankSafely or a try block
 * reporting to FailBattery or the logger, so a failing hook does not break the game method. Plain
 * data classes carry fields between these hooks and other Plugin methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private sealed partial class RoleAnnouncement
        {
        }

        /// <summary>
        /// Per-call record of a gun shot: who fired it and whether the weapon counts as forbidden
        /// under MagnetForbiddenWeapon. It lives on plugin.roleShotFrames only while the patched
        /// call runs; Extended starts empty for each shot.
        /// </summary>
        private sealed class RoleShotFrame
        {
            internal Plugin Plugin;
            internal PlayerAvatar Owner;
            internal bool Metal;
            internal bool SnakeTranq;
            internal readonly HashSet<HurtCollider> Extended = new HashSet<HurtCollider>();
        }

        private static class RoleShotHooks
        {
            /// <summary>
            /// Runs only for the host with DrawbackDamageAuthority, and only when MasterOnlyRPC
            /// accepts the sender in __4. Otherwise __state stays null, and the finalizer then has
            /// nothing to pop.
            /// </summary>
            internal static void Prefix(ItemGun __instance, int __2, PhotonMessageInfo __4, out RoleShotFrame __state)
            {
                __state = null;
                Plugin plugin = Current;
                if (!plugin || !plugin.DrawbackDamageAuthority || !SemiFunc.MasterOnlyRPC(__4)) return;
                PhysGrabObject grabbed = __instance.GetComponent<PhysGrabObject>();
                // A non-negative __2 is read as a Photon player ID. For example, __2 = -1 on a
                // grabbable gun falls back to the last holder read by reflection, and a gun
                // without PhysGrabObject gets a null owner.
                PlayerAvatar owner = __2 >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(__2) :
                    grabbed ? meleeSpecialistLastHolder.GetValue(grabbed) as PlayerAvatar : null;
                __state = new RoleShotFrame { Plugin = plugin, Owner = owner, Metal = MagnetForbiddenWeapon(grabbed), SnakeTranq = false };
                plugin.roleShotFrames.Push(__state);
            }

            /// <summary>
            /// Runs after the shot whether or not it threw. It pops only when this frame is on top;
            /// if the order was broken, it clears the whole stack so later shots cannot read a
            /// stale owner.
            /// </summary>
            internal static Exception Finalizer(RoleShotFrame __state, Exception __exception)
            {
                if (__state != null)
                {
                    var frames = __state.Plugin.roleShotFrames;
                    if (frames.Count > 0 && ReferenceEquals(frames.Peek(), __state)) frames.Pop();
                    else frames.Clear();
                }
                // Returns the incoming exception unchanged, or null when there was none, so the
                // shot's own failure still shows.
                return __exception;
            }
        }

        private static class ShamanHooks
        {
            internal static void OrbStart(EnemyValuable __instance)
            {
                Plugin plugin = Current;
                if (plugin && plugin.ShamanAuthority)
                    plugin.ShamanSafely(() => plugin.RegisterShamanOrb(__instance));
            }

            /// <summary>
            /// __0 is taken as the Photon view ID of the grabber. The shaman grab is counted only
            /// if that view's PhysGrabber is the shaman's own grabber and the object lists it among
            /// its current grabbers.
            /// </summary>
            internal static void Grab(PhysGrabObject __instance, int __0, PhotonMessageInfo __1)
            {
                Plugin plugin = Current;
                if (!plugin || !plugin.ShamanReady || !SemiFunc.MasterOnlyRPC(__1)) return;
                plugin.ShamanSafely(() =>
                {
                    PhotonView view = PhotonView.Find(__0);
                    PhysGrabber grabber = view ? view.GetComponent<PhysGrabber>() : null;
                    PlayerAvatar shaman = plugin.ShamanPlayer();
                    if (shaman && grabber && shaman.physGrabber == grabber && __instance.playerGrabbing.Contains(grabber))
                        plugin.ShamanGrab(shaman, __instance, true);
                });
            }

            /// <summary>
            /// A false result skips the original destroy. That happens only with shaman authority,
            /// no forced destruction in progress, and a protected object; every other case lets
            /// destruction run.
            /// </summary>
            internal static bool Destroy(PhysGrabObjectImpactDetector __instance, bool __1)
            {
                Plugin plugin = Current;
                return !plugin || !plugin.ShamanAuthority || plugin.ShamanForcing(__instance) || !plugin.ShamanProtected(__instance);
            }

            /// <summary>
            /// Same gate as Destroy but with no forcing exception, so a protected object can never
            /// be broken while shaman authority holds.
            /// </summary>
            internal static bool Break(PhysGrabObjectImpactDetector __instance)
            {
                Plugin plugin = Current;
                return !plugin || !plugin.ShamanAuthority || !plugin.ShamanProtected(__instance);
            }

            /// <summary>
            /// Acts only after a hit that succeeded on a death-pit collider set to destroy physics
            /// objects. It releases the orb from the hit object's parent PhysGrabObject.
            /// </summary>
            internal static void PitHit(HurtCollider __instance, GameObject __0, bool __result)
            {
                Plugin plugin = Current;
                if (plugin && plugin.ShamanAuthority && __result && __instance.deathPit && __instance.physDestroy && __0)
                    plugin.ShamanSafely(() => plugin.ReleaseShamanOrbForPit(__0.GetComponentInParent<PhysGrabObject>()));
            }

            /// <summary>
            /// The death is classified before the original runs and is handed to Death through
            /// __state. kind stays Ignore when there is no plugin or the classification never
            /// assigns it.
            /// </summary>
            internal static void DeathBefore(PlayerAvatar __instance, int enemyIndex, out ShamanDeathKind __state)
            {
                Plugin plugin = Current;
                ShamanDeathKind kind = ShamanDeathKind.Ignore;
                if (plugin)
                    plugin.ShamanSafely(() => kind = plugin.ClassifyShamanDeath(__instance, enemyIndex));
                __state = kind;
            }

            internal static void Death(PlayerAvatar __instance, ShamanDeathKind __state)
            {
                Plugin plugin = Current;
                if (plugin && __state != ShamanDeathKind.Ignore)
                    plugin.ShamanSafely(() => plugin.ShamanDeath(__instance, __state));
            }

            /// <summary>
            /// Acts only when the player is alive once the revive completes. It drops them as a
            /// speech target and marks their ID as living in the shaman rules.
            /// </summary>
            internal static void Revived(PlayerAvatar __instance)
            {
                Plugin plugin = Current;
                if (plugin && plugin.ShamanAuthority && __instance && !plugin.native.IsDead(__instance))
                    plugin.ShamanSafely(() =>
                    {
                        plugin.shamanSpeech.RemoveTarget(__instance);
                        plugin.shamanRules.Living(plugin.native.Id(__instance));
                    });
            }

            /// <summary>
            /// Operator precedence gives !plugin || (not shamanBox &amp;&amp; not demonBox). The
            /// original runs unless this box is one of the two held boxes; for the shaman box the
            /// result is false and the original is skipped.
            /// </summary>
            internal static bool Carrier(ItemValuableBox __instance)
            {
                Plugin plugin = Current;
                return !plugin || plugin.shamanBox != __instance && plugin.demonBox != __instance;
            }
        }

        private sealed class RestockSlot
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal SemiFunc.itemVolume Volume;
            internal List<Item> Before;
        }

        private sealed class SparkyDrainState
        {
            internal Plugin Plugin;
            internal PlayerAvatar Owner;
            internal ItemBattery Battery;
            internal float Before;
        }

        private static class SparkyMeleeDrainHooks
        {
            /// <summary>
            /// Looks up the battery on the melee item. If BeginSparkyDrain throws, the error goes
            /// to FailBattery and __state stays null, and the finalizer still receives it.
            /// </summary>
            internal static void Prefix(ItemMelee __instance, out SparkyDrainState __state)
            {
                __state = null;
                Plugin plugin = Current;
                if (!plugin || !__instance) return;
                try { __state = plugin.BeginSparkyDrain(__instance.GetComponent<ItemBattery>()); }
                catch (Exception exception) { plugin.FailBattery(exception); }
            }

            /// <summary>
            /// Always runs, even when the prefix failed or the melee method threw. It hands both
            /// the state and the exception to EndSparkyDrain without changing the exception.
            /// </summary>
            internal static void Finalizer(SparkyDrainState __state, Exception __exception) =>
                EndSparkyDrain(__state, __exception);
        }

        private static class SparkyBatteryDrainHooks
        {
            /// <summary>
            /// Same as the melee prefix but uses the battery instance directly, with no null check
            /// on it.
            /// </summary>
            internal static void Prefix(ItemBattery __instance, out SparkyDrainState __state)
            {
                __state = null;
                Plugin plugin = Current;
                if (!plugin) return;
                try { __state = plugin.BeginSparkyDrain(__instance); }
                catch (Exception exception) { plugin.FailBattery(exception); }
            }

            internal static void Finalizer(SparkyDrainState __state, Exception __exception) =>
                EndSparkyDrain(__state, __exception);
        }

        private sealed class TankRevival
        {
            internal int Health;
            internal float Deadline;
            internal bool Requested;
        }

        private sealed class TankModeRevival
        {
            internal int Health;
            internal double StartedAt;
            internal double Deadline;
            internal bool Requested;
            internal bool Pit;
        }

        private sealed class TankDamageContext
        {
            internal PlayerAvatar Victim;
            internal int Before;
            internal int Incoming;
            internal bool Handled, Local, Enemy, Ignore, HealingCost, InitialHealth, Uninitialized, VulnerabilityApplied;
        }

        /// <summary>
        /// Three hooks around a revive: Prepare ticks the tank health upgrade early, and Before
        /// decides whether After should act.
        /// </summary>
        private static class TankReviveHealthHooks
        {
            internal static void Prepare(PlayerAvatar __instance)
            {
                Plugin plugin = Current;
                if (!plugin || !plugin.IsTankRevivalCandidate(__instance)) return;
                plugin.TankSafely(() => plugin.TickTankHealthUpgrade(__instance, true));
            }

            internal static void Before(PlayerAvatar __instance, PhotonMessageInfo __1, out bool __state)
            {
                Plugin plugin = Current;
                // True only for a tank revival candidate whose RPC passes the master-only check;
                // After does nothing when this is false.
                __state = plugin && plugin.IsTankRevivalCandidate(__instance) && SemiFunc.MasterOnlyRPC(__1);
            }

            internal static void After(PlayerAvatar __instance, bool __state)
            {
                Plugin plugin = Current;
                // Runs only for a player who is alive again. It removes them from both
                // pending-revival tables so neither tracker later acts on them, then adds
                // TankReviveBonus health.
                if (!__state || !plugin || !__instance || plugin.native.IsDead(__instance)) return;
                plugin.tankModeRevivals.Remove(__instance);
                plugin.tankRevivals.Remove(__instance);
                // A failed heal is only logged as a warning, so the revive itself still completes.
                try { __instance.playerHealth.HealOther(TankReviveBonus, false); }
                catch (Exception exception)
                { plugin.Logger.LogWarning("Tank revival HP bonus could not be confirmed: " + exception); }
            }
        }

        private sealed class PendingTrap
        {
            internal GameObject Object;
            internal PlayerAvatar Owner;
            internal Vector3 Ground;
            internal Quaternion Rotation;
            internal int Frame;
            internal ItemEquippable Source;
            internal string SourceName;
            internal Dictionary<string, int> ChargeStore;
            internal string Name;
            internal double Deadline;
            internal double IdentityRetryAt;
            internal bool Positioned;
            internal bool ArmRequested;
            internal readonly TrapperPlacementRules Placement = new TrapperPlacementRules();
        }



        private sealed class TrapperSourceDepletion
        {
            internal GameObject Object;
            internal ItemEquippable Source;
            internal PhotonView View;
            internal StatsManager Stats;
            internal Dictionary<string, int> ChargeStore;
            internal object Room;
            internal object Stage;
            internal string Name;
            internal string PlayerId;
            internal string LastError;
            internal int ItemIndex;
            internal int Slot;
            internal int ViewId;
            internal bool RemovalAttempted, StatsRemoved, Destroyed, Synced;
            internal double RetryAt;
        }

        private static class TrapperSearchHooks
        {
            /// <summary>
            /// A null mine is possible when the component has no ItemMine parent. With no trapper
            /// selected, the search is tracked only if TrapperMineTeamProtection approves that
            /// mine.
            /// </summary>
            internal static void Prefix(Component __instance, out Plugin __state)
            {
                __state = null;
                Plugin plugin = Current;
                if (!plugin || !plugin.hostReady || !plugin.modEnabled.Value) return;
                ItemMine mine = __instance ? __instance.GetComponentInParent<ItemMine>() : null;
                if (plugin.trapperSelected == null && !plugin.TrapperMineTeamProtection(mine)) return;
                // A chomp book aimed at a player the trapper rules ignore has its target cleared
                // before the search, so it does not lock onto them.
                if (__instance is ChompBookTrap)
                {
                    var target = trapperBookTarget.GetValue(__instance) as Transform;
                    if (target && plugin.TrapperDetectionIgnored(TrapperColliderPlayer(target)))
                        trapperBookTarget.SetValue(__instance, null);
                }
                // The mine push and the depth increment are paired, and a non-null __state tells
                // the finalizer that this call pushed.
                plugin.trapperSearchMines.Push(mine);
                plugin.trapperSearchDepth++;
                __state = plugin;
            }

            internal static Exception Finalizer(Plugin __state, Exception __exception)
            {
                // The depth check keeps the counter from going below zero and stops a pop on an
                // empty stack.
                if (__state && __state.trapperSearchDepth > 0)
                {
                    __state.trapperSearchDepth--;
                    __state.trapperSearchMines.Pop();
                }
                return __exception;
            }
        }

        private sealed class TrapperLureTarget
        {
            internal ItemMine Mine;
            internal double NextPulse;
            internal TrapperLureWalker Walker;
            internal Vector3 ApproachDirection;
        }

        /// <summary>
        /// Drives an enemy component through reflected fields and a transition method. StateName is
        /// the current state value's ToString text.
        /// </summary>
        private sealed class TrapperLureWalker
        {
            internal Component Body;
            internal FieldInfo State, Destination;
            internal MethodInfo Transition;
            internal object Investigate;
            internal bool SmallOnly;
            internal string StateName => State.GetValue(Body).ToString();
            /// <summary>
            /// With SmallOnly set, the state name must end in "Small", such as "IdleSmall", and
            /// TrapperLureRules must still allow the redirect.
            /// </summary>
            internal bool CanRedirect => Body && (!SmallOnly || StateName.EndsWith("Small", StringComparison.Ordinal)) &&
                TrapperLureRules.CanRedirectWalker(StateName);
            internal bool IsInvestigating => Body && StateName.StartsWith("Investigate", StringComparison.Ordinal);
            /// <summary>
            /// The destination is always updated, but the transition is invoked only when the state
            /// does not already start with "Investigate", so an investigating walker just gets a
            /// new point.
            /// </summary>
            internal void Redirect(Vector3 point)
            {
                Destination.SetValue(Body, point);
                if (!IsInvestigating) Transition.Invoke(Body, new[] { Investigate });
            }
        }

        private sealed class TrapperMineCarry
        {
            internal PlayerAvatar Carrier;
            internal object Room;
            internal object Stage;
            internal readonly TrapperCarryVelocityGuard Guard = new TrapperCarryVelocityGuard();
        }

        private sealed class UpgradePenaltyUse
        {
            internal PlayerAvatar Player;
            internal string Id, Kind;
            internal int Role, Limit, KingApplied, Remaining;
            internal long Before, After;
            internal Dictionary<string, int> Values;
            internal object Room;
            internal object Stage;
            internal float Deadline, VerifyDeadline;
            internal bool Confirmed;
        }

        /// <summary>
        /// Replays every step of the original coroutine. The finally block disposes it even if
        /// iteration is abandoned or throws.
        /// </summary>
        private static IEnumerator FinishBladerBatteryInit(ItemBattery battery, IEnumerator original)
        {
            try
            {
                while (original.MoveNext()) yield return original.Current;
            }
            finally
            {
                (original as IDisposable)?.Dispose();
            }
            // Reached only after the original finishes normally. Energy is restored only for the
            // blader's primary battery and only while blader energy is not sealed.
            Plugin plugin = Current;
            if (plugin && plugin.bladerPrimary != null && plugin.bladerPrimary.Battery == battery && !plugin.bladerEnergySealed)
                plugin.RestoreBladerEnergy(battery);
        }
    }
}
