/*
 * Holds the per-feature state records and Harmony hook classes nested in the Plugin partial class,
 * plus a small energy-halving rule type. Most hooks follow one pattern: a Prefix reads
 * Plugin.Current, checks that a feature is active, changes a game value or enters a scope, and
 * records what to undo in __state. The matching Finalizer or Postfix then restores it. Finalizers
 * return the incoming exception unchanged, so the patched method's error still propagates after
 * cleanup. Shared plugin state touched here includes the bladerBoosting set, bladerForceScope,
 * drawbackDamageScopes, the drawbackExplosionSources stack and the trapperSearchDepth counter.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using HarmonyX = HarmonyLib.Harmony;
namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-sword state for the blader role. StowingAt starts as NaN, so every ordered
        /// comparison against it is false until a real time is stored.
        /// </summary>
        private sealed class BladeItem { internal string SavedName; internal GameObject Object; internal PhysGrabObject Phys; internal ItemMelee Melee; internal ItemBattery Battery; internal HurtCollider Hit; internal BoxCollider Box; internal SphereCollider Sphere; internal Collider[] Colliders; internal Collider[] BodyColliders; internal Collider[] IgnoredColliders; internal bool PhysicalFollowing; internal double StowPositionSentAt; internal Vector3 StowOrigin; internal bool RemoteWind; internal double StowingAt = double.NaN; internal float ReadyAt; internal int ReadyFrame; internal BladerAppearance Appearance; internal double WarmUntil; internal float EnemyEnergyCost; internal bool Ready; internal bool Presented; internal bool BrokenVisual; internal int OriginalEnemyDamage; internal Transform OriginalForceGrabPoint; internal PhysGrabObjectImpactDetector Impact; internal bool OriginalImpactHurt; }
        private sealed class BladerStrike { internal Plugin Owner; internal int Original; internal BladerSwordStunOverride Stun; }
        private static class BladerCombatHooks
        {
            /// <summary>
            /// Harmony prefix on a HurtCollider method whose first argument is an Enemy. It swaps
            /// in a boosted enemyDamage for hits from the blader's held object and saves the
            /// original value in __state for the finalizer. Leaving __state null means nothing was
            /// changed and nothing is undone.
            /// </summary>
            internal static void Prefix(HurtCollider __instance, Enemy __0, out BladerStrike __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                // Skips instant-kill and death-pit colliders, non-enemy colliders and zero damage.
                // The bladerBoosting check stops a nested call on the same collider from boosting
                // damage that is already boosted.
                if (!plugin || !plugin.BladerActive || !__0 || __instance.enemyKill || __instance.deathPit || !__instance.enemyLogic || __instance.enemyDamage <= 0 || plugin.bladerBoosting.Contains(__instance)) return;
                PlayerAvatar owner = plugin.AssassinAttackOwner(__instance);
                PhysGrabObject held = plugin.BladerHeldSword(owner);
                // The hit counts only if the collider is the designated blader damage source or
                // sits under the held PhysGrabObject.
                if (!held || (__instance != plugin.bladerDamageSource && __instance.GetComponentInParent<PhysGrabObject>() != held)) return;
                EnemyHealth health = Plugin.comboEnemyHealth.GetValue(__0) as EnemyHealth;
                // Enemies already at zero or less health are left alone, so the original damage
                // stays in place.
                if (!health || (int)Plugin.comboHealth.GetValue(health) <= 0) return;
                __state = new BladerStrike { Owner = plugin, Original = __instance.enemyDamage };
                // The collider is marked before its damage changes. The finalizer removes it again
                // even when the patched method throws.
                plugin.bladerBoosting.Add(__instance);
                bool swordHit = plugin.IsBladerSword(held.gameObject) || __instance == plugin.bladerDamageSource;
                // Sword hits scale with the primary blade's battery level, and other held objects
                // use the general combat rule; both start from the collider's current damage.
                if (swordHit) __instance.enemyDamage = BladerDepletedRules.Damage(plugin.bladerPrimary.Battery.batteryLife, __instance.enemyDamage);
                else __instance.enemyDamage = BladerCombatRules.Damage(__instance.enemyDamage);
                // The stun override records its own originals from the collider, and the finalizer
                // reverts them through Restore.
                __state.Stun = new BladerSwordStunOverride(__instance, __0.Type, swordHit);
            }
            /// <summary>
            /// Runs whether or not the patched method throws. Damage and stun are restored only
            /// while the collider still exists as a Unity object. The set entry is always removed,
            /// so a destroyed collider cannot stay marked.
            /// </summary>
            internal static Exception Finalizer(HurtCollider __instance, BladerStrike __state, Exception __exception)
            {
                if (__state != null)
                {
                    if (__instance) { __instance.enemyDamage = __state.Original; __state.Stun?.Restore(__instance); }
                    __state.Owner.bladerBoosting.Remove(__instance);
                }
                return __exception;
            }
        }
        private sealed class BladerKnockbackState { internal Plugin Owner; internal BladerForceScope.Frame Frame; }
        private static class BladerKnockbackHooks
        {
            /// <summary>
            /// Prefix on a HurtCollider method whose first argument is a PlayerAvatar. Protection
            /// is requested only for the local player and only when BladerProtected allows it for
            /// this collider's enemy host.
            /// </summary>
            internal static void Prefix(HurtCollider __instance, PlayerAvatar __0, out BladerKnockbackState __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.BladerActive || !__0) return;
                bool protect = NativeContext.IsLocal(__0) && plugin.BladerProtected(__0, __instance.enemyHost);
                // A frame is entered even when protect is false, so every Enter made here is
                // paired with the Exit in the finalizer and nested hits stay balanced.
                __state = new BladerKnockbackState { Owner = plugin, Frame = plugin.bladerForceScope.Enter(__0, protect) };
            }
            internal static Exception Finalizer(BladerKnockbackState __state, Exception __exception)
            {
                if (__state != null) __state.Owner.bladerForceScope.Exit(__state.Frame);
                return __exception;
            }
        }
        /// <summary>
        /// Tracks one bomber death: the dead player, the hurt collider of its explosion, kill
        /// bookkeeping in Life, and timing for the visual effect.
        /// </summary>
        private sealed class BomberDeath
        {
            internal PlayerAvatar Player;
            internal HurtCollider Hit;
            internal readonly BomberLife Life = new BomberLife();
            internal Vector3 Position;
            internal float VisualDeadline;
            internal double StartedAt;
            internal bool VisualPending;
        }
        /// <summary>
        /// While a bomber or eater revival is pending, the run's wipe-disabled flag is forced on
        /// for the duration of the patched RunManager method.
        /// </summary>
        private static class BomberRunHooks
        {
            internal static void Prefix(RunManager __instance, out bool __state)
            {
                __state = false;
                // If the flag is already true, __state stays false, so the finalizer leaves it as
                // it was.
                if (!Plugin.Current || ((!Plugin.Current.BomberAwaitingRevival() && !Plugin.Current.EaterAwaitingRevival()) || Plugin.bomberWipeDisabled.GetValue(__instance) is true)) return;
                Plugin.bomberWipeDisabled.SetValue(__instance, true);
                __state = true;
            }
            internal static Exception Finalizer(RunManager __instance, bool __state, Exception __exception)
            {
                if (__state && __instance) Plugin.bomberWipeDisabled.SetValue(__instance, false);
                return __exception;
            }
        }
        private static class BomberDeathHooks
        {
            /// <summary>
            /// Captures the private deadSet field and the position before the patched method runs.
            /// </summary>
            internal static void Prefix(PlayerAvatar __instance, bool ___deadSet, out Snapshot __state)
            { __state = new Snapshot { Dead = ___deadSet, Position = __instance.transform.position }; }
            internal static void Postfix(PlayerAvatar __instance, bool ___deadSet, Snapshot __state)
            {
                // Fires only on a false-to-true change of deadSet. It passes the pre-call
                // position, which is where the player stood before death handling ran.
                if (!__state.Dead && ___deadSet && Plugin.Current) Plugin.Current.TriggerBomberDeath(__instance, __state.Position);
            }
            internal struct Snapshot { internal bool Dead; internal Vector3 Position; }
        }
        private static class BomberHitHooks
        {
            internal sealed class Snapshot { internal BomberDeath Death; internal EnemyHealth Health; }
            /// <summary>
            /// Snapshots an enemy hit by the current bomber death's collider, but only if that
            /// enemy is alive and neither dead nor dying before the hit.
            /// </summary>
            internal static void Prefix(HurtCollider __instance, Enemy __0, out Snapshot __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.BomberActive) return;
                BomberDeath death = plugin.bomberDeath;
                if (death == null || death.Hit != __instance || !__0) return;
                EnemyHealth health = Plugin.bomberEnemyHealth.GetValue(__0) as EnemyHealth;
                if (!health) return;
                if ((int)Plugin.bomberHealth.GetValue(health) <= 0
                    || (bool)Plugin.bomberDead.GetValue(health) || (bool)Plugin.bomberDying.GetValue(health)) return;
                __state = new Snapshot { Death = death, Health = health };
            }
            internal static void Postfix(Snapshot __state)
            {
                if (__state == null || !__state.Health) return;
                Plugin plugin = Plugin.Current;
                // The bomberDeath check stops a hit from an older death being credited to a newer
                // one.
                if (!plugin || !plugin.BomberActive || plugin.bomberDeath != __state.Death) return;
                // A kill counts when health reached zero or less and the enemy's dead or dying
                // flag is now set.
                bool fatal = (int)Plugin.bomberHealth.GetValue(__state.Health) <= 0
                    && ((bool)Plugin.bomberDead.GetValue(__state.Health) || (bool)Plugin.bomberDying.GetValue(__state.Health));
                if (__state.Death.Life.RecordKill(true, fatal, Time.timeAsDouble))
                    plugin.Logger.LogInfo("Bomber explosion killed an enemy; revival scheduled in 3 seconds.");
            }
        }
        private sealed class BomberSupplyItem
        {
            internal GameObject Object;
            internal string Name;
            internal string Recipient;
            internal float ReadyAt;
            internal float RetryAt;
            internal int ReadyFrame;
            internal bool Delivered;
        }
        /// <summary>
        /// LastDanger starts at negative infinity, so the time since danger is infinite until a
        /// dangerous moment is recorded.
        /// </summary>
        private sealed class EaterRecovery
        {
            internal PlayerAvatar Player;
            internal ExtractionPoint Point;
            internal int Health;
            internal Vector3 Position;
            internal double Deadline;
            internal double LastDanger = double.NegativeInfinity;
            internal bool Died;
            internal bool Raised;
            internal bool ReviveSent;
        }
        private static class EaterHooks
        {
            /// <summary>
            /// Prefixes returning bool skip the original method when they return false. These three
            /// block it for the eater's own box, grab object and carrier.
            /// </summary>
            internal static bool AllowBox(ItemValuableBox __instance) => !Plugin.Current || __instance != Plugin.Current.eaterBox;
            internal static bool AllowGrab(PhysGrabObject __instance) => !Plugin.Current || __instance != Plugin.Current.eaterPhys;
            internal static bool AllowEquip(ItemEquippable __instance) => !Plugin.Current || __instance.gameObject != Plugin.Current.eaterCarrier;
            /// <summary>
            /// Overrides the box's new value with the selected player's balance. It stands aside
            /// while the plugin writes the value itself or while an extraction holds a locked
            /// value.
            /// </summary>
            internal static void Value(ItemValuableBox __instance, ref float newValue)
            {
                Plugin plugin = Plugin.Current;
                if (plugin && __instance == plugin.eaterBox && !plugin.eaterValueWrite && !plugin.eaterExtracting)
                    newValue = plugin.eaterRules.Balance(plugin.eaterSelected);
            }
            internal static void Haul() { Plugin p = Plugin.Current; if (p && p.EaterActive) p.EaterSafely(delegate { p.SyncEaterHaul(p.EaterPlayer()); }); }
            internal static void Point(ExtractionPoint __instance) { Plugin p = Plugin.Current; if (p) p.EaterSafely(delegate { p.ObserveEaterPoint(__instance); }); }
            internal static void PointAfter(ExtractionPoint __instance) { Plugin p = Plugin.Current; if (p && p.EaterActive) p.EaterSafely(p.TickEaterRecovery); }
            /// <summary>
            /// Locks the balance when extraction starts. The extracting flag then stops Value from
            /// rewriting it mid-extraction.
            /// </summary>
            internal static void Extract(ItemValuableBox __instance)
            { Plugin p = Plugin.Current; if (p && p.EaterActive && p.eaterBox == __instance) { p.eaterLockedValue = p.eaterRules.Balance(p.eaterSelected); p.eaterExtracting = true; } }
            /// <summary>
            /// Settles exactly the locked amount, then clears the lock, the extracting flag and the
            /// link.
            /// </summary>
            internal static void Settled(ItemValuableBox __instance)
            { Plugin p = Plugin.Current; if (p && p.EaterActive && p.eaterBox == __instance && p.eaterExtracting) { p.eaterRules.Settle(p.eaterSelected, p.eaterLockedValue); p.eaterLockedValue = 0; p.eaterExtracting = false; p.eaterLinked = false; } }
            /// <summary>
            /// Postfix that acts only when the cancel succeeded for the recovery's extraction
            /// point. It drops the lock and writes the live balance back to the box.
            /// </summary>
            internal static void Cancel(ExtractionPoint __instance, bool __result)
            { Plugin p = Plugin.Current; if (__result && p && p.EaterActive && p.eaterRecovery?.Point == __instance) p.EaterSafely(delegate { p.eaterExtracting = false; p.eaterLockedValue = 0; p.SetEaterValue(p.eaterRules.Balance(p.eaterSelected)); }); }
            /// <summary>
            /// Revive is blocked only while the tracked player has died in recovery and has not yet
            /// been raised. Any other player or state lets the original run.
            /// </summary>
            internal static bool AvatarRevive(PlayerAvatar __instance) { Plugin p = Plugin.Current; var r = p ? p.eaterRecovery : null; return r == null || !r.Died || r.Player != __instance || r.Raised; }
            internal static bool HeadRevive(PlayerDeathHead __instance) { Plugin p = Plugin.Current; var r = p ? p.eaterRecovery : null; return r == null || !r.Died || r.Player != __instance.playerAvatar || r.Raised; }
            /// <summary>
            /// Routes through HealthBefore; the 0 is unused there.
            /// </summary>
            internal static void HurtBefore(PlayerHealth __instance) { HealthBefore(__instance, 0); }
            /// <summary>
            /// Before a health change, stores the recovery player's current health if it is above
            /// zero. The stored value therefore keeps the last living amount and is frozen once
            /// Died is set.
            /// </summary>
            internal static void HealthBefore(PlayerHealth __instance, int healthNew)
            {
                Plugin p = Plugin.Current;
                var r = p ? p.eaterRecovery : null;
                if (r == null || !r.Player || r.Player.playerHealth != __instance || r.Died) return;
                int health = p.native.Health(r.Player);
                if (health > 0) r.Health = health;
            }
            /// <summary>
            /// Records whether the player was already dead before the death method runs.
            /// </summary>
            internal static void DeathBefore(PlayerAvatar __instance, out bool __state) { __state = Plugin.Current && Plugin.Current.native.IsDead(__instance); }
            /// <summary>
            /// The death loss is applied for every death call, with the already-dead flag. After
            /// that, recovery is judged only for a fresh death of the tracked player that left them
            /// dead.
            /// </summary>
            internal static void Death(PlayerAvatar __instance, int enemyIndex, bool __state)
            {
                Plugin p = Plugin.Current;
                var r = p ? p.eaterRecovery : null;
                if (!p) return;
                p.EaterSafely(delegate { p.ApplyEaterDeathLoss(__instance, __state); });
                if (__state || r == null || r.Player != __instance || !p.native.IsDead(__instance)) return;
                // CrushCandidate weighs the enemy index, whether the player is inside the point,
                // the point's danger and the time since the last danger. A match keeps recovery
                // alive as Died, and anything else discards it.
                if (EaterRules.CrushCandidate(enemyIndex, Plugin.EaterInside(r.Point, __instance), Plugin.EaterDanger(r.Point), Time.timeAsDouble - r.LastDanger)) r.Died = true;
                else p.eaterRecovery = null;
            }
        }
        private sealed class MeleeSpecialistHitState
        {
            internal Plugin Owner;
            internal int Original;
            internal BrawlerTumbleStunOverride Stun;
            internal BrawlerAttack Attack;
            internal EnemyHealth Health;
            internal int BeforeHealth;
            internal int Step;
            internal double HitTime;
        }
        private sealed class MuscleReleaseNotice { internal PhysGrabObject Object; internal double Until; }
        private sealed class MuscleTickLink { internal PhysGrabObject Object; internal int Revision; }
        private sealed class DrawbackExplosionContext { internal PlayerAvatar Owner; }
        private sealed class DrawbackDamageState { internal Plugin Plugin; internal RoleDrawbackDamageScopes<PlayerAvatar, Enemy>.Frame Frame; }
        private static class DrawbackHitHooks
        {
            /// <summary>
            /// Pushes a drawback damage frame for an enemy hit. Death-pit and instant-kill
            /// colliders get a null owner. If pushing throws, the drawback feature is stopped and
            /// __state stays null, so the finalizer ends nothing.
            /// </summary>
            internal static void Prefix(HurtCollider __instance, Enemy __0, out DrawbackDamageState __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.DrawbackDamageAuthority) return;
                try
                {
                    PlayerAvatar owner = __instance.deathPit || __instance.enemyKill ? null : plugin.DrawbackHitOwner(__instance);
                    __state = new DrawbackDamageState { Plugin = plugin, Frame = plugin.drawbackDamageScopes.Push(owner, __0, Plugin.DrawbackHitKind(__instance)) };
                }
                catch (Exception exception) { plugin.StopRoleDrawbackDamage(exception); }
            }
            internal static Exception Finalizer(DrawbackDamageState __state, Exception __exception)
            { if (__state != null) __state.Plugin.drawbackDamageScopes.End(__state.Frame); return __exception; }
        }
        private static class DrawbackCollisionHooks
        {
            /// <summary>
            /// Impacts get an ownerless Direct frame, so damage dealt during the collision is
            /// handled inside a scope.
            /// </summary>
            internal static void Prefix(PhysGrabObjectImpactDetector __instance, UnityEngine.Collision __0, out DrawbackDamageState __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.DrawbackDamageAuthority) return;
                try { __state = new DrawbackDamageState { Plugin = plugin, Frame = plugin.drawbackDamageScopes.Push(null, null, DrawbackAttackKind.Direct) }; }
                catch (Exception exception) { plugin.StopRoleDrawbackDamage(exception); }
            }
            internal static Exception Finalizer(DrawbackDamageState __state, Exception __exception)
            { if (__state != null) __state.Plugin.drawbackDamageScopes.End(__state.Frame); return __exception; }
        }
        private static class DrawbackHammerHooks
        {
            /// <summary>
            /// Pushes an explosion context owned by the hammer's melee user, for code that runs
            /// during the hammer method to read.
            /// </summary>
            internal static void Prefix(ItemMeleeInflatableHammer __instance, out DrawbackExplosionContext __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.DrawbackDamageAuthority) return;
                try { __state = new DrawbackExplosionContext { Owner = plugin.MeleeSpecialistMeleeUser(__instance) }; plugin.drawbackExplosionSources.Push(__state); }
                catch (Exception exception) { plugin.StopRoleDrawbackDamage(exception); }
            }
            internal static Exception Finalizer(DrawbackExplosionContext __state, Exception __exception)
            {
                Plugin plugin = Plugin.Current;
                if (__state != null && plugin && plugin.drawbackExplosionSources.Count > 0)
                {
                    // Pops only its own context. If another context is on top, the stack is out of
                    // step and is cleared, so later explosions cannot pick up a stale owner.
                    if (plugin.drawbackExplosionSources.Peek() == __state) plugin.drawbackExplosionSources.Pop();
                    else plugin.drawbackExplosionSources.Clear();
                }
                return __exception;
            }
        }
        private sealed class ExplanationRequest
        {
            internal RoleExplanationWindow.Assignment Assignment;
            internal PlayerAvatar Player;
            internal string Text;
            internal string Locale;
            internal float NotBefore;
            internal float Deadline;
        }
        private sealed class RoleAnnouncement
        {
            internal PlayerAvatar Player;
            internal string Id;
            internal string Text;
            internal int Role;
            internal object Room;
            internal float Deadline;
        }
        private sealed class TankRevival
        {
            internal int Health;
            internal float Deadline;
            internal bool Requested;
        }
        private sealed class TankDamageContext
        {
            internal PlayerAvatar Victim;
            internal int Before;
            internal int Incoming;
            internal bool Handled;
            internal bool Local;
            internal bool Enemy;
            internal bool Ignore;
            internal bool InitialHealth;
            internal bool Uninitialized;
            internal bool VulnerabilityApplied;
            internal int NativeMaximum;
            internal int RestoredMaximum;
            internal int Upgrades;
        }
        private sealed class TankModeRevival
        {
            internal int Health;
            internal double StartedAt;
            internal double Deadline;
            internal bool Requested;
            internal bool Pit;
        }
        private sealed class PendingTrap
        { internal GameObject Object; internal PlayerAvatar Owner; internal Vector3 Ground; internal readonly TrapperPlacementRules Placement = new TrapperPlacementRules(); internal Quaternion Rotation; internal int Frame; internal ItemEquippable Source; internal string SourceName; internal Dictionary<string,int> ChargeStore; internal string Name; internal double Deadline; internal double IdentityRetryAt; internal bool ArmRequested; internal bool Positioned; }
        private sealed class TrapperChargeLoadState
        { internal Dictionary<string,int> Charges; internal Dictionary<string,int> Before; }
        private sealed class TrapperChargeIdentityChange { internal StatsManager Stats; internal Dictionary<string,int> Items; internal string Name; internal int ItemIndex; }
        private sealed class TrapperSourceDepletion
        {
            internal GameObject Object;
            internal ItemEquippable Source;
            internal PhotonView View;
            internal StatsManager Stats;
            internal Dictionary<string,int> ChargeStore;
            internal object Room;
            internal object Stage;
            internal string Name;
            internal string PlayerId;
            internal string LastError;
            internal int ItemIndex;
            internal int Slot;
            internal int ViewId;
            internal bool RemovalAttempted;
            internal bool StatsRemoved;
            internal bool Destroyed;
            internal bool Synced;
            internal double RetryAt;
        }
        private static class TrapperSearchHooks
        {
            /// <summary>
            /// Prefix shared by several Component types. It runs only while the host is ready, a
            /// trapper is selected and the mod is enabled.
            /// </summary>
            internal static void Prefix(Component __instance, out Plugin __state)
            {
                __state = null;
                Plugin plugin = Plugin.Current;
                if (!plugin || !plugin.hostReady || plugin.trapperSelected == null || !plugin.modEnabled.Value) return;
                // For a chomp book, a target whose player has detection ignored is cleared before
                // the search runs.
                if (__instance is ChompBookTrap book && Plugin.trapperBookTarget.GetValue(book) is Transform target && target
                    && plugin.TrapperDetectionIgnored(Plugin.TrapperColliderPlayer(target))) Plugin.trapperBookTarget.SetValue(book, null);
                // The depth is raised for every component that passes the guards, not only books,
                // and the finalizer lowers it again.
                plugin.trapperSearchDepth++;
                __state = plugin;
            }
            internal static Exception Finalizer(Plugin __state, Exception __exception)
            {
                // Decrements with a floor of zero, so an unmatched finalizer cannot drive the
                // counter negative.
                if (__state != null && __state.trapperSearchDepth > 0) __state.trapperSearchDepth--;
                return __exception;
            }
        }
        private sealed class TrapperMineCarry { internal PlayerAvatar Carrier; internal object Room; internal object Stage; internal readonly TrapperCarryVelocityGuard Guard = new TrapperCarryVelocityGuard(); }
        private sealed class UpgradeRestrictionEntry
        {
            internal ItemToggle Toggle; internal PhotonView View; internal int ViewId; internal int Actor; internal bool Local; internal bool Desired; internal Player Recipient; internal PlayerAvatar Avatar; internal object Room; internal UpgradeRestrictionLeaseRules Rules;
        }
        private struct BladePose { internal Vector3 Position, Center, HalfSize; internal Quaternion Rotation, HitRotation; internal long Swing; internal bool Wind; }
    }
    /// <summary>
    /// Halves energy costs. Whole-bar costs carry an odd half-bar to the next spend.
    /// </summary>
    internal sealed class AgentEnergyRules
    {
        private int halfBarDebt;
        /// <summary>
        /// Non-positive costs pass through without touching the debt. Example: debt 0, spend 3
        /// gives total 3, returns 1 and keeps debt 1. The next spend of 3 gives total 4, returns 2
        /// and clears the debt, so two spends of 3 cost 3 bars.
        /// </summary>
        internal int SpendBars(int vanillaBars)
        {
            if(vanillaBars<=0)return vanillaBars;
            // Adding in long keeps vanillaBars near int.MaxValue plus the carried 1 from
            // overflowing before the division.
            long total=(long)vanillaBars+halfBarDebt;halfBarDebt=(int)(total%2);return (int)(total/2);
        }
        /// <summary>
        /// Positive amounts are halved, so 10 becomes 5, while zero and negative amounts are
        /// returned unchanged.
        /// </summary>
        internal static float SpendAmount(float vanillaAmount)
        {
            return vanillaAmount>0f ? vanillaAmount*.5f : vanillaAmount;
        }
    }
}
