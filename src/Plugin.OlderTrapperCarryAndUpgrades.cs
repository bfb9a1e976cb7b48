/*
 * Host-side rules for a selected trapper role and for restricting two upgrade items, built on
 * Harmony patches and per-frame ticks. A transpiler feeds the armed mine's motion-trigger flag
 * through a guard that suppresses ignition while a tracked carry lasts, and an Update prefix keeps
 * that carry state current. A supply tick places one stun mine in the truck when a stage starts
 * without one and the trapper is present. Upgrade restrictions lease the native item-disable gate
 * on sprint-speed and grab-strength upgrades for the selected tank and eater, rescanning on a
 * timer or when patched native events reset the scan time, and reopen the gates when the leases
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void InitializeTrapperCarryPatches()
        {
            // Checked before patching so that no patch is applied when the field the transpiler
            // looks for is missing.
            if (AccessTools.Field(typeof(ItemMine), "triggeredByForces") == null) throw new MissingFieldException("Trapper mine motion API changed.");
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMine), "StateArmed"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineMotionTranspiler)));
            trapperPatches.Patch(AccessTools.Method(typeof(ItemMine), "Update"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TrapperMineCarryPrefix)));
        }

        private static IEnumerable<CodeInstruction> TrapperMineMotionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            FieldInfo motion = AccessTools.Field(typeof(ItemMine), "triggeredByForces");
            MethodInfo guard = AccessTools.Method(typeof(Plugin), nameof(TrapperAllowMotionIgnition));
            // Exactly one load of the field is required; if there are none or several, the whole
            // patch is refused.
            if (motion == null || guard == null || code.Count(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, motion)) != 1) throw new InvalidOperationException("Trapper mine motion predicate changed; patch rejected.");
            var patched = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in code)
            {
                patched.Add(instruction);
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, motion))
                {
                    // The field value is already on the stack, so pushing the mine makes the call
                    // TrapperAllowMotionIgnition(fieldValue, this), and its bool replaces the
                    // field value wherever StateArmed uses it.
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Call, guard));
                }
            }
            return patched;
        }

        /// <summary>
        /// Runs every Update so carry state is refreshed even on frames where StateArmed never
        /// reads the motion flag.
        /// </summary>
        private static void TrapperMineCarryPrefix(ItemMine __instance)
        {
            if (Current && __instance) Current.ObserveTrapperMineCarrySafely(__instance);
        }

        private static bool TrapperAllowMotionIgnition(bool original, ItemMine mine)
        {
            // A false flag passes straight through, so this guard can only block ignition, never
            // cause it.
            if (!original || !Current || !mine) return original;
            bool carried = Current.ObserveTrapperMineCarrySafely(mine);
            if (carried)
            {
                PhysGrabObject grab = mine.GetComponent<PhysGrabObject>();
                // The log is limited to real movement, above 0.5 units per second, rather than
                // every blocked frame.
                if (grab && grab.rb && grab.rb.linearVelocity.magnitude > 0.5f) Current.LogTrapperMineBlock("mine-carry/motion");
            }
            return !carried;
        }

        /// <summary>
        /// Any error drops this mine's carry entry and returns false, so the mine falls back to its
        /// native motion trigger instead of staying suppressed.
        /// </summary>
        private bool ObserveTrapperMineCarrySafely(ItemMine mine)
        {
            try { return ObserveTrapperMineCarry(mine); }
            catch (Exception exception)
            {
                trapperMineCarries.Remove(mine);
                // Warnings go out at most once every 5 unscaled seconds, however many mines or
                // frames fail.
                if (Time.unscaledTimeAsDouble >= trapperCarryErrorAt)
                {
                    trapperCarryErrorAt = Time.unscaledTimeAsDouble + 5d;
                    Logger.LogWarning("Trapper carry protection unavailable for this mine: " + exception.GetBaseException().Message);
                }
                return false;
            }
        }

        private bool ObserveTrapperMineCarry(ItemMine mine)
        {
            // Outside host authority, a disabled mod or a changed room, all tracked carries are
            // dropped at once, so none outlives the session that made it.
            if (!enabled || !hostReady || !modEnabled.Value || native == null || trapperSelected == null || !SemiFunc.IsMasterClientOrSingleplayer() || session != native.Room)
            {
                trapperMineCarries.Clear();
                return false;
            }
            double now = Time.timeAsDouble;
            if (now >= trapperCarryPruneAt)
            {
                // Once per second, entries whose mine objects were destroyed are removed.
                trapperCarryPruneAt = now + 1d;
                foreach (ItemMine item in trapperMineCarries.Keys.Where(item => !item).ToArray()) trapperMineCarries.Remove(item);
            }
            if ((ItemMine.States)trapperMineState.GetValue(mine) != ItemMine.States.Armed)
            {
                trapperMineCarries.Remove(mine);
                return false;
            }
            PhysGrabObject grab = mine.GetComponent<PhysGrabObject>();
            if (!grab || !grab.rb)
            {
                trapperMineCarries.Remove(mine);
                return false;
            }
            bool aimed = TrapperHeldObjectIgnored(grab);
            bool grabbed = grab.playerGrabbing != null && grab.playerGrabbing.Count > 0;
            trapperMineCarries.TryGetValue(mine, out Plugin.TrapperMineCarry carry);
            // An entry made in another room or another level-generator instance is thrown away and
            // rebuilt, so carry state never crosses stages.
            if (carry != null && (carry.Room != native.Room || carry.Stage != LevelGenerator.Instance))
            {
                trapperMineCarries.Remove(mine);
                carry = null;
            }
            // Only a grab that TrapperHeldObjectIgnored accepts starts or renews a carry and
            // records the first grabbing player as carrier; plain grabs and releases only update
            // the existing entry.
            if (aimed)
            {
                carry ??= new Plugin.TrapperMineCarry { Room = native.Room, Stage = LevelGenerator.Instance };
                trapperMineCarries[mine] = carry;
                carry.Carrier = grab.playerGrabbing[0].playerAvatar;
            }
            if (carry == null) return false;
            // The guard decides from the carrier's detection status, the aim and grab state,
            // current speed and time; once it answers false the entry is dropped, so a new carry
            // must start from a fresh accepted grab.
            bool result = carry.Guard.ShouldSuppressVelocityIgnition(TrapperDetectionIgnored(carry.Carrier), aimed, grabbed, grab.rb.linearVelocity.magnitude, now, false);
            if (!result) trapperMineCarries.Remove(mine);
            return result;
        }

        private void ResetTrapperMineCarry()
        {
            trapperMineCarries.Clear();
            // Zero makes the next observation prune destroyed mines at once.
            trapperCarryPruneAt = 0d;
        }

        private bool TrapperCollisionProtectionActive()
        {
            // Beyond the usual host and role checks, this needs at least one player whose trapper
            // detection is ignored.
            return this && enabled && hostReady && modEnabled.Value && native != null && trapperSelected != null && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room && SemiFunc.PlayerGetList().Any(player => TrapperDetectionIgnored(player));
        }

        private static void TrapperMineStartPostfix(ItemMine __instance)
        {
            // Only the host or a singleplayer game configures the guard, then refreshes it
            // straight away.
            if (Current && __instance && SemiFunc.IsMasterClientOrSingleplayer()) Current.ConfigureTrapperMineGuard(__instance).Refresh();
        }

        private TrapperMineCollisionGuard ConfigureTrapperMineGuard(ItemMine mine)
        {
            TrapperMineCollisionGuard guard = mine.GetComponent<TrapperMineCollisionGuard>();
            if (!guard) guard = mine.gameObject.AddComponent<TrapperMineCollisionGuard>();
            // A guard is configured only the first time it joins the tracked set, so repeat calls
            // reuse it without configuring it again.
            if (trapperMineGuards.Add(guard)) guard.Configure(mine, TrapperCollisionProtectionActive, TrapperMineTargetIgnored);
            trapperMineGuards.RemoveWhere(item => !item);
            return guard;
        }

        private void RestoreTrapperMineCollisions()
        {
            foreach (TrapperMineCollisionGuard guard in trapperMineGuards)
            {
                // Guards whose objects are gone are skipped here and then removed from the set.
                if (guard) guard.Clear();
            }
            trapperMineGuards.RemoveWhere(item => !item);
        }

        private void ResetTrapperSupply()
        {
            trapperSupply = new TrapperSupplyRules();
            // NaN marks the start-up delay as not yet scheduled; the next tick sets it.
            trapperSupplyReadyAt = double.NaN;
            // Cleared so the truck volumes are found again on the next stage.
            trapperTruckBoxes = null;
        }

        private bool TrapperInsideTruck(Vector3 point)
        {
            if (!Finite(point) || trapperTruckBoxes == null) return false;
            foreach (BoxCollider box in trapperTruckBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                // The point moves into the box's local space and is offset by its center, so
                // rotation and scale are handled; for a box of size (4,2,6) centered at (0,1,0),
                // local point (1,1.5,2) becomes (1,0.5,2) against half size (2,1,3) and counts as
                // inside.
                Vector3 local = box.transform.InverseTransformPoint(point) - box.center, half = box.size * .5f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z) return true;
            }
            return false;
        }

        private void TickTrapperSupply()
        {
            if (!enabled || !hostReady || !mapReady || !modEnabled.Value || trapperError != null || !SemiFunc.IsMasterClientOrSingleplayer() || !ItemManager.instance || !StatsManager.instance) return;
            // Once a mine is reserved, or the start check found one already there, supply does
            // nothing more this stage.
            if (trapperSupply.Reserved || (trapperSupply.Checked && !trapperSupply.Needed)) return;
            // The first eligible tick only schedules a check one second later, leaving time for
            // stage objects to appear.
            if (double.IsNaN(trapperSupplyReadyAt)) { trapperSupplyReadyAt = Time.timeAsDouble + 1d; return; }
            if (Time.timeAsDouble < trapperSupplyReadyAt) return;
            if (trapperTruckBoxes == null || !trapperTruckBoxes.Any(b => b))
            {
                // Truck boxes are the BoxColliders on room volumes marked as truck; without any,
                // the tick waits and searches again next time.
                trapperTruckBoxes = Object.FindObjectsOfType<RoomVolume>().Where(r => r && r.Truck).SelectMany(r => r.GetComponents<BoxCollider>()).Where(b => b).ToArray();
                if (trapperTruckBoxes.Length == 0) return;
            }
            if (!trapperSupply.Checked)
            {
                bool has = false;
                foreach (ItemMine mine in Object.FindObjectsOfType<ItemMine>(true))
                {
                    if (!mine) continue;
                    ItemEquippable equippable = mine.GetComponent<ItemEquippable>();
                    // An equipped mine has no useful position of its own, so its owner's position
                    // decides whether it counts as in the truck.
                    if (equippable && equippable.IsEquipped())
                    {
                        PlayerAvatar owner = equippable.GetOwnerPlayerAvatar();
                        if (owner && TrapperInsideTruck(owner.transform.position)) { has = true; break; }
                        continue;
                    }
                    if (TrapperInsideTruck(mine.transform.position)) { has = true; break; }
                }
                // The rules record once whether the stage began with a mine in the truck; Needed
                // then decides whether supply goes on.
                trapperSupply.ObserveStart(has);
            }
            if (!trapperSupply.Needed || trapperSelected == null) return;
            // Supply waits until the selected trapper is among the players and passes the native
            // usability check.
            if (!SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == trapperSelected && native.CanUse(p))) return;
            // The item is found once and cached: a spawnable mine whose prefab has both the
            // stun-mine and equippable components.
            if (!trapperItem) trapperItem = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => TrapperSpawnableMine(i) && i.prefab.Prefab.GetComponent<ItemMineStun>() && i.prefab.Prefab.GetComponent<ItemEquippable>());
            if (!trapperItem) return;
            if (!TrapperSupplyPosition(out Vector3 position)) return;
            // Reserve is called after a position is found and before purchase and spawn, and
            // supply stops if it returns false.
            if (!trapperSupply.Reserve()) return;
            StatsManager.instance.ItemPurchase(trapperItem.name);
            if (!REPOLib.Modules.Items.SpawnItem(trapperItem, position, Quaternion.identity)) throw new InvalidOperationException("Trapper stage supply spawn failed.");
            Logger.LogInfo("Trapper supplied one normal stun mine in the truck.");
        }

        private bool TrapperSupplyPosition(out Vector3 position)
        {
            position = default;
            TruckSafetySpawnPoint safe = TruckSafetySpawnPoint.instance;
            // Each truck box's world-space center is a candidate; the truck's safety spawn point
            // is tried first when it lies inside the truck.
            IEnumerable<Vector3> centers = trapperTruckBoxes.Where(b => b).Select(b => b.transform.TransformPoint(b.center));
            if (safe && TrapperInsideTruck(safe.transform.position)) centers = new[] { safe.transform.position }.Concat(centers);
            foreach (Vector3 center in centers)
            {
                // Rays start one unit above a candidate and reach 5 units down, and hits are
                // checked nearest first.
                foreach (RaycastHit hit in Physics.RaycastAll(center + Vector3.up, Vector3.down, 5f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // Players, grabbable objects and surfaces with normal y under 0.65 are
                    // skipped, so the mine lands on fairly flat fixed ground.
                    if (hit.collider.GetComponentInParent<PlayerAvatar>() || hit.collider.GetComponentInParent<PlayerController>() || hit.collider.GetComponentInParent<PhysGrabObject>() || hit.normal.y < .65f) continue;
                    // Lifted 0.25 above the hit, and kept only if that point is still inside a
                    // truck box.
                    Vector3 candidate = hit.point + Vector3.up * .25f;
                    if (TrapperInsideTruck(candidate)) { position = candidate; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// One lease on a single upgrade toggle's disable gate for one recipient, keyed by toggle,
        /// actor, local flag, view id and room; Desired is the mark used by the reconcile sweep.
        /// </summary>
        private sealed class UpgradeRestrictionEntry
        {
            public ItemToggle Toggle;
            public PhotonView View;
            public int ViewId;
            public PlayerAvatar Avatar;
            public Player Recipient;
            public int Actor;
            public bool Local, Desired;
            public UpgradeRestrictionLeaseRules Rules;
            public RoleSession Room;
        }

        private void InitializeUpgradeRestrictions()
        {
            try
            {
                MethodInfo nativeGate = AccessTools.Method(typeof(ItemToggle), nameof(ItemToggle.ToggleDisableRPC), new[] { typeof(bool), typeof(PhotonMessageInfo) });
                // Both reflected fields must exist and be bool, and the native RPC must exist, or
                // nothing is patched.
                if (upgradeToggleDisabled == null || upgradeToggleDisabled.FieldType != typeof(bool) || upgradeRecipientSpawned == null || upgradeRecipientSpawned.FieldType != typeof(bool) || nativeGate == null) throw new MissingMemberException("Native item activation gate changed.");
                upgradeRestrictionPatches = new Harmony("Guest-Role.UpgradeRestrictions");
                upgradeRestrictionPatches.Patch(nativeGate, postfix: new HarmonyMethod(typeof(Plugin), nameof(UpgradeNativeGatePostfix)));
                upgradeRestrictionPatches.Patch(AccessTools.Method(typeof(ItemToggle), "Start"), postfix: new HarmonyMethod(typeof(Plugin), nameof(UpgradeToggleStartedPostfix)));
                upgradeRestrictionPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.SpawnRPC)), postfix: new HarmonyMethod(typeof(Plugin), nameof(UpgradeRecipientSpawnedPostfix)));
                upgradeRestrictionsReady = true;
            }
            catch (Exception exception)
            {
                // On any failure partial patches are removed and restrictions stay off, while
                // other roles keep working.
                upgradeRestrictionPatches?.UnpatchSelf();
                Logger.LogError("Upgrade restrictions unavailable; other roles retained: " + exception);
            }
        }

        /// <summary>
        /// Only the host or a singleplayer game with an active role room may write item gates.
        /// </summary>
        private bool UpgradeRestrictionAuthority => native != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native.Room != null;
        private static bool UpgradeDisabled(ItemToggle toggle) => (bool)upgradeToggleDisabled.GetValue(toggle);

        private void TickUpgradeRestrictions()
        {
            if (!upgradeRestrictionsReady) return;
            try
            {
                // Losing authority or being disabled releases every lease so no gate is left
                // closed.
                if (!UpgradeRestrictionAuthority || !enabled || !hostReady || !modEnabled.Value) { StopUpgradeRestrictions(); return; }
                RoleSession room = native.Room;
                if (upgradeRestrictionRoom != room)
                {
                    StopUpgradeRestrictions();
                    upgradeRestrictionRoom = room;
                }
                // A role whose own setup failed is treated as having no selection, so its upgrades
                // are not restricted.
                string tank = tankError == null ? tankRules.Selected : null, eater = eaterError == null ? eaterSelected : null;
                double now = Time.unscaledTimeAsDouble;
                // A changed selection forces a full scan on this tick instead of waiting for the
                // timer.
                if (tank != upgradeRestrictedTank || eater != upgradeRestrictedEater) { upgradeRestrictedTank = tank; upgradeRestrictedEater = eater; nextUpgradeRestrictionScan = 0d; }
                // Scans run at most every half second of unscaled time.
                if (now >= nextUpgradeRestrictionScan) { ReconcileUpgradeRestrictions(tank, eater, now); nextUpgradeRestrictionScan = now + .5d; }
                foreach (UpgradeRestrictionEntry entry in upgradeRestrictions)
                {
                    if (!entry.Rules.Due(now) || !UpgradeEntryCurrent(entry)) continue;
                    // The host writes the field directly for its own avatar; otherwise the disable
                    // RPC goes only to the recipient's client.
                    if (entry.Local) upgradeToggleDisabled.SetValue(entry.Toggle, true);
                    else entry.View.RPC(nameof(ItemToggle.ToggleDisableRPC), entry.Recipient, true);
                    entry.Rules.WroteDisable(now);
                }
            }
            catch (Exception exception)
            {
                // Any error releases all leases and removes this feature's patches, leaving
                // restrictions off for the rest of the run.
                StopUpgradeRestrictions(dispose: true);
                Logger.LogError("Upgrade restrictions stopped; other roles retained: " + exception);
            }
        }

        private void ReconcileUpgradeRestrictions(string tankId, string eaterId, double now)
        {
            // Mark and sweep: every lease starts undesired, scanning marks those still wanted, and
            // the rest are restored and dropped.
            foreach (UpgradeRestrictionEntry entry in upgradeRestrictions) entry.Desired = false;
            var players = SemiFunc.PlayerGetList();
            // Only avatars whose spawned flag is set are targets; UpgradeRecipientSpawnedPostfix
            // triggers a rescan when one spawns.
            PlayerAvatar tank = tankId == null ? null : players.FirstOrDefault(p => p && native.Id(p) == tankId && (bool)upgradeRecipientSpawned.GetValue(p));
            PlayerAvatar eater = eaterId == null ? null : players.FirstOrDefault(p => p && native.Id(p) == eaterId && (bool)upgradeRecipientSpawned.GetValue(p));
            if (tank || eater)
            {
                foreach (ItemToggle toggle in Object.FindObjectsOfType<ItemToggle>(true))
                {
                    if (!toggle) continue;
                    // The tank is kept from sprint-speed upgrades and the eater from grab-strength
                    // upgrades.
                    if (tank && toggle.GetComponent<ItemUpgradePlayerSprintSpeed>()) WantUpgradeRestriction(toggle, tank, now);
                    if (eater && toggle.GetComponent<ItemUpgradePlayerGrabStrength>()) WantUpgradeRestriction(toggle, eater, now);
                }
            }
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = upgradeRestrictions.Count - 1; i >= 0; i--)
            {
                UpgradeRestrictionEntry entry = upgradeRestrictions[i];
                if (entry.Desired) continue;
                RestoreUpgradeRestriction(entry);
                upgradeRestrictions.RemoveAt(i);
            }
        }

        private void WantUpgradeRestriction(ItemToggle toggle, PlayerAvatar avatar, double now)
        {
            bool multiplayer = SemiFunc.IsMultiplayer(), local = NativeContext.IsLocal(avatar);
            PhotonView view = toggle.GetComponent<PhotonView>();
            Player player = multiplayer && avatar.photonView ? avatar.photonView.Owner : null;
            int actor = player?.ActorNumber ?? 0;
            // In multiplayer a lease needs a networked view with a positive id and an active
            // owning player; in singleplayer actor stays 0.
            if (multiplayer && (!view || view.ViewID <= 0 || player == null || player.IsInactive)) return;
            UpgradeRestrictionEntry entry = upgradeRestrictions.FirstOrDefault(e => e.Toggle == toggle && e.Actor == actor && e.Local == local && (!multiplayer || e.ViewId == view.ViewID) && e.Room == upgradeRestrictionRoom);
            if (entry != null) { entry.Desired = true; entry.Avatar = avatar; return; }
            // No new lease is taken on a toggle that is already disabled, so the restore path
            // never reopens a gate this code did not close.
            if (UpgradeDisabled(toggle)) return;
            upgradeRestrictions.Add(new UpgradeRestrictionEntry { Toggle = toggle, View = view, ViewId = view ? view.ViewID : 0, Avatar = avatar, Recipient = player, Actor = actor, Local = local, Room = upgradeRestrictionRoom, Desired = true, Rules = new UpgradeRestrictionLeaseRules(now) });
        }

        private bool UpgradeEntryCurrent(UpgradeRestrictionEntry entry)
        {
            if (!entry.Toggle || !entry.Avatar || !UpgradeRestrictionAuthority || entry.Room != native.Room) return false;
            // In singleplayer only leases on the local avatar stay valid.
            if (!SemiFunc.IsMultiplayer()) return entry.Local;
            // The recipient must be the same Player object still active in the current room under
            // the same actor number, and the view id must not have changed.
            return entry.View && entry.View.ViewID == entry.ViewId && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(entry.Actor, out Player current) && ReferenceEquals(current, entry.Recipient) && !current.IsInactive;
        }

        private void RestoreUpgradeRestriction(UpgradeRestrictionEntry entry)
        {
            // The lease rules decide whether this lease should reopen the gate, given whether the
            // host copy is disabled now.
            if (!entry.Toggle || !entry.Rules.Restore(entry.Local, UpgradeDisabled(entry.Toggle))) return;
            if (entry.Local) { upgradeToggleDisabled.SetValue(entry.Toggle, false); return; }
            // Remote reopening happens only when the host's own copy is open and the recipient is
            // still the same player.
            if (UpgradeDisabled(entry.Toggle) || !UpgradeEntryCurrent(entry)) return;
            entry.View.RPC(nameof(ItemToggle.ToggleDisableRPC), entry.Recipient, false);
        }

        private void StopUpgradeRestrictions(bool dispose = false)
        {
            foreach (UpgradeRestrictionEntry entry in upgradeRestrictions)
            {
                // One failed restore is logged and the others still run.
                try { RestoreUpgradeRestriction(entry); } catch (Exception exception) { Logger.LogWarning("Could not restore an owned item gate: " + exception.GetBaseException().Message); }
            }
            upgradeRestrictions.Clear(); upgradeRestrictionRoom = null; upgradeRestrictedTank = upgradeRestrictedEater = null; nextUpgradeRestrictionScan = 0d;
            // Disposing also removes this feature's patches; a plain stop keeps them for later
            // ticks.
            if (dispose) { upgradeRestrictionsReady = false; upgradeRestrictionPatches?.UnpatchSelf(); }
        }

        private static void UpgradeNativeGatePostfix(ItemToggle __instance, bool _disable, PhotonMessageInfo _info)
        {
            Plugin plugin = Current;
            // Only calls that pass the master-only RPC check reach the leases; local direct field
            // writes never come through here.
            if (!plugin || !plugin.upgradeRestrictionsReady || !plugin.UpgradeRestrictionAuthority || !SemiFunc.MasterOnlyRPC(_info)) return;
            double now = Time.unscaledTimeAsDouble;
            foreach (UpgradeRestrictionEntry entry in plugin.upgradeRestrictions)
            {
                if (entry.Toggle == __instance) entry.Rules.ObserveNative(_disable, now);
            }
            // Any native change forces a rescan on the next tick.
            plugin.nextUpgradeRestrictionScan = 0d;
        }

        private static void UpgradeToggleStartedPostfix(ItemToggle __instance)
        {
            Plugin plugin = Current;
            // A newly started sprint-speed or grab-strength upgrade is picked up on the next tick
            // instead of waiting up to half a second.
            if (plugin && plugin.upgradeRestrictionsReady && (__instance.GetComponent<ItemUpgradePlayerSprintSpeed>() || __instance.GetComponent<ItemUpgradePlayerGrabStrength>())) plugin.nextUpgradeRestrictionScan = 0d;
        }

        private static void UpgradeRecipientSpawnedPostfix()
        {
            Plugin plugin = Current;
            if (plugin && plugin.upgradeRestrictionsReady) plugin.nextUpgradeRestrictionScan = 0d;
        }
    }
}
