/*
 * Enforces role-dedicated items and runs the DemonLord role on the host or in singleplayer. For
 * items, Harmony prefixes on ItemToggle block toggles from anyone but the item's role holder.
 * Blocked RPC toggles are queued in dedicatedItemUseResync, and TickDedicatedItemUseSync
 * rebroadcasts the host's state for them. Denied players get one localized spoken notice via
 * NotifyRoleItemDenied. For the demon, TickDemon runs each frame: it resets state when the session
 * or level changes, resolves the owner from demonSelected, and runs the sub-ticks. Abilities run
 * only when the demon is ready, usable and not in an open local menu. Death and run-update patches
 * capture pre-death health and hold off the wipe while a revival is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Releases every grabber of obj except, when handGrabbable is true, the player whose id
        /// equals ownerId; a null ownerId exempts nobody. role is passed on only for the denial
        /// notice.
        /// </summary>
        void RejectDedicatedItemHolders(PhysGrabObject obj, string ownerId, bool handGrabbable, int role)
        {
            if (!obj) return;
            // The PhotonView is required because the release override is keyed by its ViewID.
            var view = obj.GetComponent<PhotonView>();
            if (!view) return;
            // Iterates a ToArray snapshot, so changes to playerGrabbing during the loop cannot
            // disturb it.
            foreach (var grabber in obj.playerGrabbing.ToArray())
            {
                if (!grabber || handGrabbable && ownerId != null && grabber.playerAvatar &&
                    native.Id(grabber.playerAvatar) == ownerId) continue;
                try
                {
                    var now = Time.timeAsDouble;
                    // Each grabber gets one DedicatedRelease record, created on first use, holding
                    // the last object released and when.
                    var suppression = dedicatedReleases.GetValue(grabber, _ => new DedicatedRelease());
                    // Debounce: the same object is not released again within 0.15 s. With At =
                    // 10.00, now = 10.10 is skipped and now = 10.20 releases again. A different
                    // object always releases.
                    if (suppression.Object == obj && now >= suppression.At && now - suppression.At < .15) continue;
                    suppression.Object = obj;
                    suppression.At = now;
                    // Suppress the grab rather than PhysGrabObjectImpactDetector.ReleaseObject.
                    grabber.OverrideGrabRelease(view.ViewID, .5f);
                    // Runs after the release; NotifyRoleItemDenied applies its own host and
                    // duplicate checks.
                    NotifyRoleItemDenied(grabber.playerAvatar, role);
                }
                catch (Exception e) { Logger.LogWarning("Dedicated item release failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Speaks a localized denial to player, only on the host or in singleplayer with the mod
        /// ready. It does nothing for the player who holds the role.
        /// </summary>
        void NotifyRoleItemDenied(PlayerAvatar player, int role)
        {
            if (!enabled || !hostReady || !modEnabled.Value || !player || !native.CanUse(player) ||
                !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                string id = native.Id(player);
                // Maps the role code to that role's selected player id. Any code not listed, such
                // as 9 for blader items, falls through to bladerSelected.
                string selected = role == 27 ? influencerSelected :
                    role == 24 ? traderSelected :
                    role == 6 ? assassinSelected :
                    role == 18 ? batterySelected :
                    role == 21 ? gunslingerSelected :
                    role == 17 ? gunKataSelected :
                    role == 0 ? rules.Selected : bladerSelected;
                // The role holder can reach here through a non-hand-grabbable item, such as the
                // second blade, and gets no notice.
                if (id == selected) return;
                dedicatedItemNotices.Scope(session);
                // Reserve is keyed by player id and role after scoping to the session; a false
                // result suppresses the notice, so repeat denials are filtered there.
                if (!dedicatedItemNotices.Reserve(id, role, Time.timeAsDouble)) return;
                string code = SemiFunc.LocaleGetCode(), text = DedicatedItemRules.DeniedText(role, code);
                // Japanese locale codes get "ja-JP" speech; every other locale uses "en-US".
                SendRoleSpeech(player, text, RoleExplanationText.IsJapanese(code) ? "ja-JP" : "en-US");
            }
            catch (Exception e) { Logger.LogWarning("Dedicated item denial chat failed: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Gate shared by both toggle prefixes and the resync tick; without it the prefixes let
        /// every toggle through.
        /// </summary>
        bool DedicatedItemUseAuthority =>
            enabled && hostReady && modEnabled.Value && native != null && SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// Both prefixes use Priority.First to run ahead of other prefixes. If either patch fails,
        /// all patches of this Harmony instance are removed and the exception is rethrown.
        /// </summary>
        void InitializeDedicatedItemUse()
        {
            dedicatedItemUsePatches = new Harmony("Guest-Role.DedicatedItemUse");
            try
            {
                dedicatedItemUsePatches.Patch(AccessTools.Method(typeof(ItemToggle), "ToggleItem"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DedicatedItemUseLocalPrefix)) { priority = Priority.First });
                dedicatedItemUsePatches.Patch(AccessTools.Method(typeof(ItemToggle), "ToggleItemRPC"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DedicatedItemUseRpcPrefix)) { priority = Priority.First });
            }
            catch { dedicatedItemUsePatches.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Compares the toggle's GameObject with each dedicated item in turn; the first match sets
        /// owner and role. handGrabbable is false for the secondary items (the gun-kata sword and
        /// bladerSecondary), so even their owner is refused. A null owner means no one is selected,
        /// and everyone is refused.
        /// </summary>
        bool DedicatedItemUseOwner(ItemToggle toggle, out string owner, out bool handGrabbable, out int role)
        {
            owner = null; handGrabbable = true; role = -1;
            if (!toggle) return false;
            var go = toggle.gameObject;
            if (scoutTrackerItem?.Phys && scoutTrackerItem.Phys.gameObject == go) { owner = assassinSelected; role = 6; }
            else if (traderItem?.Phys && traderItem.Phys.gameObject == go) { owner = traderSelected; role = 24; }
            else if (sparkyProdSupply?.Phys && sparkyProdSupply.Phys.gameObject == go) { owner = batterySelected; role = 18; }
            else if (gunslingerSupply?.Phys && gunslingerSupply.Phys.gameObject == go) { owner = gunslingerSelected; role = 21; }
            else if (gunKataGun?.Phys && gunKataGun.Phys.gameObject == go) { owner = gunKataSelected; role = 17; }
            else if (gunKataSword?.Phys && gunKataSword.Phys.gameObject == go) { owner = gunKataSelected; role = 17; handGrabbable = false; }
            else if (bladerPrimary?.Phys && bladerPrimary.Phys.gameObject == go) { owner = bladerSelected; role = 9; }
            else if (bladerSecondary?.Phys && bladerSecondary.Phys.gameObject == go) { owner = bladerSelected; role = 9; handGrabbable = false; }
            else if (medicEquipmentDrone?.Phys && medicEquipmentDrone.Phys.gameObject == go) { owner = rules.Selected; role = 0; }
            // role stays -1 when nothing matched, so non-dedicated items return false and are left
            // alone.
            return role >= 0;
        }

        /// <summary>
        /// Prefix on ToggleItem, where __1 is the acting player's Photon id; returning false skips
        /// the original toggle.
        /// </summary>
        static bool DedicatedItemUseLocalPrefix(ItemToggle __instance, int __1)
        {
            var plugin = Current;
            if (!plugin || !plugin.DedicatedItemUseAuthority ||
                !plugin.DedicatedItemUseOwner(__instance, out string owner, out bool handGrabbable, out int role))
                return true;
            // A player id of -1 marks a toggle with no acting player and is always allowed here.
            if (__1 == -1) return true;
            // Other negative ids give a null player, which is refused without a notice. In
            // singleplayer the local avatar is used whatever the id.
            PlayerAvatar player = __1 < 0 ? null : SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            if (handGrabbable && owner != null && player && plugin.native.Id(player) == owner) return true;
            if (player) plugin.NotifyRoleItemDenied(player, role);
            return false;
        }

        /// <summary>
        /// Host-side prefix on ToggleItemRPC. A -1 player id passes only when the message came from
        /// the master client.
        /// </summary>
        static bool DedicatedItemUseRpcPrefix(ItemToggle __instance, int __1, PhotonMessageInfo __2)
        {
            var plugin = Current;
            if (!plugin || !plugin.DedicatedItemUseAuthority ||
                !plugin.DedicatedItemUseOwner(__instance, out string owner, out bool handGrabbable, out int role))
                return true;
            if (__1 == -1 && SemiFunc.MasterOnlyRPC(__2)) return true;
            PlayerAvatar player = __1 < 0 ? null : SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            // claimed requires the sender to own the named player's PhotonView, so a client cannot
            // act under another player's id.
            bool claimed = player && player.photonView && SemiFunc.OwnerOnlyRPC(__2, player.photonView);
            if (claimed && handGrabbable && owner != null && plugin.native.Id(player) == owner) return true;
            // Every refused RPC is queued so the next sync tick pushes the host's toggle state
            // back to the other clients.
            plugin.dedicatedItemUseResync.Add(__instance);
            // Unclaimed requests are refused silently, since the named player did not send them.
            if (claimed) plugin.NotifyRoleItemDenied(player, role);
            return false;
        }

        /// <summary>
        /// Drains the resync queue once per tick; without authority, or outside multiplayer, the
        /// queue is just cleared.
        /// </summary>
        void TickDedicatedItemUseSync()
        {
            if (!DedicatedItemUseAuthority || !SemiFunc.IsMultiplayer())
            {
                dedicatedItemUseResync.Clear();
                return;
            }
            // Snapshot then clear, so anything added while sending waits for the next tick.
            var pending = dedicatedItemUseResync.ToArray();
            dedicatedItemUseResync.Clear();
            foreach (var item in pending)
            {
                // Items destroyed or no longer dedicated are skipped. The rebroadcast uses player
                // id -1 and the host's current toggleState.
                if (item && DedicatedItemUseOwner(item, out _, out _, out _))
                    try { NativeRoleRpc.Send(item.gameObject, "ToggleItemRPC", RpcTarget.Others, item.toggleState, -1); }
                    catch (Exception e) { Logger.LogWarning("Dedicated item use synchronization: " + e.GetBaseException().Message); }
            }
        }


        /// <summary>
        /// Besides the item gate, it needs no recorded demonError and a live GameManager. After
        /// FailDemon it stays false.
        /// </summary>
        bool DemonAuthority => enabled && hostReady && modEnabled.Value && native != null &&
            demonError == null && (bool)GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();

        bool DemonReady => DemonCombat(demonOwner);
        bool IsDemon(PlayerAvatar p) => p && demonSelected != null && native != null && native.Id(p) == demonSelected;

        /// <summary>
        /// Looks up an expression by trimmed, case-insensitive name; an unknown name or missing
        /// expression list gives false.
        /// </summary>
        bool DemonExpression(PlayerAvatar p, string name)
        {
            var e = p && p.playerExpression ? p.playerExpression.expressions : null;
            int i = e == null ? -1 : e.FindIndex(s => s != null &&
                string.Equals(s.expressionName?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && native.ExpressionActive(p, i);
        }

        /// <summary>
        /// Requires the tank, mage, mimic and shaman hooks to have no errors. Any failure here,
        /// including in the sub-initializers, goes to FailDemon.
        /// </summary>
        void InitializeDemon()
        {
            try
            {
                if (tankError != null || mageError != null || mimicError != null || shamanError != null)
                    throw new InvalidOperationException("DemonLord requires the health, projectile and donation hooks.");
                demonPatches = new Harmony("Guest-Role.DemonLord");
                demonPatches.Patch(RequiredMethod(typeof(PlayerAvatar), "PlayerDeathRPC"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonDeathBefore)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(DemonDeathAfter)));
                // The RunManager.Update hook uses a finalizer, so the wipe flag set by the prefix
                // is restored even if Update throws.
                demonPatches.Patch(RequiredMethod(typeof(RunManager), "Update"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonRunBefore)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(DemonRunAfter)));
                // Level changes, restarts, progress resets and scene switches all run DemonLeaving
                // first.
                foreach (var name in new[] { "ChangeLevel", "RestartScene", "ResetProgress" })
                    demonPatches.Patch(RequiredMethod(typeof(RunManager), name), prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonLeaving)));
                demonPatches.Patch(RequiredMethod(typeof(SemiFunc), "OnSceneSwitch"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DemonLeaving)));
                InitializeDemonVoid();
                InitializeDemonLaser();
                InitializeDemonHold();
                InitializeDemonAdditions();
                InitializeDemonSpeech();
                InitializeDemonJump();
            }
            catch (Exception e) { FailDemon(e); }
        }

        /// <summary>
        /// Records demonError, which turns DemonAuthority off, then cleans up. A cleanup failure is
        /// only logged, so unpatching still runs.
        /// </summary>
        void FailDemon(Exception e)
        {
            demonError = e.GetBaseException().Message;
            Logger.LogError("DemonLord stopped: " + e);
            try { StopDemonWorld(); RestoreDemonVitals(); }
            catch (Exception r) { Logger.LogWarning(r); }
            demonPatches?.UnpatchSelf();
        }

        /// <summary>
        /// Selecting the current id again does nothing. Otherwise vitals, world effects and
        /// progress are reset before the new id takes effect.
        /// </summary>
        void SelectDemon(string id)
        {
            if (demonSelected == id) return;
            RestoreDemonVitals(); StopDemonWorld(); demonLife.Reset(); demonDecay.Reset();
            demonSelected = id; demonOwner = null; demonWide = null; demonSpeech.Reset(); ResetDemonProgress();
        }

        void StopDemonWorld()
        {
            StopDemonLaser(); ClearDemonVoid(); ReleaseDemonHold(); demonHoldStuns.Clear(); DestroyDemonCarrier();
            RestoreDemonJump(); RestoreDemonAscension(); demonAura.Reset();
            demonLockedHoldHeld = false; demonDrainTarget = null; demonWide = null; demonVoidPending = false;
            demonLife.WorldReset(); demonSpeech.WorldReset();
        }

        /// <summary>
        /// demonLeaving stays true until TickDemon sees a new LevelGenerator instance.
        /// </summary>
        static void DemonLeaving()
        {
            var plugin = Current;
            if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            plugin.RestoreDemonVitals(); plugin.demonLeaving = true; plugin.StopDemonWorld(); plugin.ResetDemonProgress();
        }

        /// <summary>
        /// TraceDemonState runs in finally, so it runs even on the tick that fails.
        /// </summary>
        void TickDemonSafely()
        {
            try { TickDemon(); }
            catch (Exception e) { FailDemon(e); }
            finally { TraceDemonState(); }
        }

        void TickDemon()
        {
            // Fed every tick with whether a playable level (not shop or lobby) is loaded.
            demonStageClock.Observe(session, LevelGenerator.Instance,
                mapReady && SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby(),
                Time.timeAsDouble);
            // A new session clears the selection before anything else is compared.
            if (demonRoom != session) { SelectDemon(null); demonLife.Reset(); demonRoom = session; }
            // A new LevelGenerator instance marks a new level: progress is reset and the leaving
            // flag is cleared.
            if (demonStage != LevelGenerator.Instance)
            {
                RestoreDemonVitals(); StopDemonWorld(); ResetDemonProgress(); demonStage = LevelGenerator.Instance; demonLeaving = false;
            }
            // Without authority the vitals are restored and the world stopped on every tick.
            if (!DemonAuthority) { RestoreDemonVitals(); StopDemonWorld(); return; }
            if (demonSelected != null && RoleOwnerDisconnected(demonSelected)) { SelectDemon(null); return; }
            var owner = demonSelected == null ? null : SemiFunc.PlayerGetList().FirstOrDefault(p => IsDemon(p));
            // A change of owner, including to or from null, stops effects tied to the previous
            // avatar.
            if (owner != demonOwner) { StopDemonWorld(); demonOwner = owner; }
            TickDemonVitals(owner); TickDemonProgress(owner); TickDemonJump(owner); TickDemonTumble(owner); TickDemonEquipment(owner); TickDemonRevival(owner); TickDemonDecay(owner);
            TickDemonSpeech(owner); TickDemonAura(owner);
            // Kept while the owner is alive, as the fallback pre-death health for
            // DemonDeathBefore.
            if (owner && native.CanUse(owner)) demonLastLivingHealth = native.Health(owner);
            // When abilities are unavailable, transient ability state is cleared, so a pending
            // void cast is dropped rather than delayed.
            if (!DemonReady || !owner || !native.CanUse(owner) || (menuOpen && NativeContext.IsLocal(owner)))
            {
                StopDemonLaser(); ClearDemonVoid(); ReleaseDemonHold(); demonLockedHoldHeld = false;
                demonWide = null; demonVoidPending = false; demonDrainTarget = null; return;
            }
            TickDemonOrbs(owner);
            CaptureDemonExpression(owner);
            // A void cast flagged by CaptureDemonExpression runs once and is then cleared.
            if (demonVoidPending) { demonVoidPending = false; CastDemonVoid(owner); }
            TickDemonLaser(owner, DemonExpression(owner, "Angry"));
            TickDemonDrain(owner);
            // Expression index 3 holds the grab only while active; otherwise the hold and its lock
            // are released.
            if (native.ExpressionActive(owner, 3)) TickDemonHold(owner);
            else { ReleaseDemonHold(); demonLockedHoldHeld = false; }
            CleanupDemonVoidReferences();
        }

        /// <summary>
        /// Edge detector for wide eyes: demonVoidPending is set only on a false-to-true change. An
        /// unknown (null) reading clears the history, so null then true does not cast, while false
        /// then true does.
        /// </summary>
        void CaptureDemonExpression(PlayerAvatar owner)
        {
            if (!IsDemon(owner)) return;
            if (!DemonReady || !native.CanUse(owner) || (menuOpen && NativeContext.IsLocal(owner))) { demonWide = null; demonVoidPending = false; return; }
            bool? value = RoleWideEyes(owner);
            if (value == null) { demonWide = null; demonVoidPending = false; return; }
            if (value == true && demonWide == false) demonVoidPending = true;
            demonWide = value;
        }

        /// <summary>
        /// Starts 0.12 units ahead of the hand along the camera's forward. If anything but the
        /// owner blocks that gap, the origin is pulled back to the nearest hit minus
        /// GunKataMuzzleGap. It fails on a missing transform, a near-zero or non-finite forward, or
        /// a non-finite result.
        /// </summary>
        static bool TryRoleSpellMuzzle(PlayerAvatar owner, out Vector3 origin, out Vector3 direction)
        {
            direction = origin = Vector3.zero;
            var body = BatteryHandOrigin(owner);
            var camera = owner && owner.localCamera ? owner.localCamera.GetOverrideTransform() : null;
            if (!body || !camera || !Finite(camera.forward) || camera.forward.sqrMagnitude < .01f) return false;
            direction = camera.forward.normalized;
            origin = body.position + direction * .12f;
            foreach (var hit in Physics.RaycastAll(body.position, direction, .12f,
                         SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (MagnetColliderPlayer(hit.collider) != owner)
                {
                    origin = hit.point - direction * GunKataMuzzleGap;
                    break;
                }
            return Finite(origin);
        }

        /// <summary>
        /// Returns the same list unless the demon is among the donors; then it returns a new list
        /// without the demon.
        /// </summary>
        List<PhysGrabber> DemonHealthDonors(List<PhysGrabber> donors)
        {
            if (!DemonReady || demonSelected == null) return donors;
            if (!donors.Any(g => g && IsDemon(g.playerAvatar))) return donors;
            return donors.Where(g => !g || !IsDemon(g.playerAvatar)).ToList();
        }

        /// <summary>
        /// Target is the first other usable player whose health grab anchor the owner's grabber is
        /// holding.
        /// </summary>
        void TickDemonDrain(PlayerAvatar owner)
        {
            PlayerAvatar target = null;
            foreach (var candidate in SemiFunc.PlayerGetList())
            {
                if (!candidate || candidate == owner || !native.CanUse(candidate)) continue;
                var grab = FieldValue<PlayerHealthGrab>(candidate, "healthGrab");
                var anchor = grab ? grab.GetComponent<StaticGrabObject>() : null;
                if (!anchor || !anchor.playerGrabbing.Contains(owner.physGrabber)) continue;
                target = candidate; break;
            }
            double now = Time.timeAsDouble;
            // A new target restarts the 2 s timer, so a drain needs 2 s of holding the same player
            // and then repeats every 2 s.
            if (target != demonDrainTarget) { demonDrainTarget = target; demonDrainAt = now + 2d; }
            if (!target || now < demonDrainAt) return;
            demonDrainAt = now + 2d;
            int before = native.Health(target);
            int want = DemonLifeRules.Drain(before);
            if (want <= 0) return;
            // When the drain would reach the target's whole health, the target is killed instead.
            // Only a kill that took effect earns a life and a laugh.
            if (before <= want)
            {
                target.PlayerDeath(-1);
                if (!native.IsDead(target)) return;
                demonLife.Earn(now);
                demonSpeech.Queue(DemonSpeechRules.Line.Laugh);
            }
            else SetTankHealth(target, before - want, native.MaxHealth(target), true);
            // Stolen health is measured from the real change, capped at want. Example: before 30,
            // want 10, the target is set to 20, so stolen = min(10, 10) = 10.
            int stolen = Math.Min(want, Math.Max(0, before - native.Health(target)));
            demonLife.Absorb(stolen);
            if (stolen > 0) demonSpeech.Use(DemonSpeechRules.Line.Drain);
            // The long sum avoids int overflow before clamping the owner's health to its maximum.
            SetTankHealth(owner, (int)Math.Min(native.MaxHealth(owner), (long)native.Health(owner) + stolen), native.MaxHealth(owner), false);
        }

        /// <summary>
        /// While the demon is invincible, damage is undone by restoring Before. Damage that kills
        /// is recorded as a life-system death instead. Near a pit the damage is left as is.
        /// </summary>
        void ObserveDemonDamage(TankDamageContext context, int after)
        {
            if (!DemonReady || context == null || context.Handled || context.HealingCost || context.Uninitialized || context.InitialHealth ||
                !IsDemon(context.Victim) || !demonLife.Invincible(Time.timeAsDouble) || context.Before <= 0 || after >= context.Before) return;
            if (TankModeNearPit(context.Victim)) return;
            // Handled is also tested above, so a context is acted on once.
            context.Handled = true;
            if (after <= 0 || native.IsDead(context.Victim)) demonLife.Death(Time.timeAsDouble, context.Before, false);
            else SetTankHealth(context.Victim, context.Before, native.MaxHealth(context.Victim), false);
        }

        /// <summary>
        /// Runs only for a validated death RPC on a living, ready demon. It captures the health
        /// just before death in __state.
        /// </summary>
        static void DemonDeathBefore(PlayerAvatar __instance, PhotonMessageInfo _info, out int __state)
        {
            __state = 0;
            var plugin = Current;
            if (!plugin || !plugin.DemonReady || !plugin.IsDemon(__instance) || plugin.native.IsDead(__instance) ||
                !SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView)) return;
            var context = plugin.tankContexts.LastOrDefault(c => c.Victim == __instance && !c.Uninitialized);
            // Prefers Before from the latest initialized damage context. Otherwise it takes the
            // larger of the last living health and the current health.
            __state = context != null && context.Before > 0 ? context.Before : Math.Max(plugin.demonLastLivingHealth, plugin.native.Health(__instance));
            // At least 1, so the postfix always sees a positive value once the prefix has accepted
            // the death.
            __state = Math.Max(1, __state);
        }

        /// <summary>
        /// Acts only if the prefix captured health and the death took effect; it records the death
        /// with pit proximity.
        /// </summary>
        static void DemonDeathAfter(PlayerAvatar __instance, int __state)
        {
            var plugin = Current;
            if (!plugin || __state <= 0 || !plugin.native.IsDead(__instance)) return;
            plugin.demonLife.Death(Time.timeAsDouble, __state, plugin.TankModeNearPit(__instance));
            plugin.demonSpeech.WorldReset();
            plugin.StopDemonLaser(); plugin.ReleaseDemonHold();
        }

        void RecordDemonPit(PlayerAvatar player, double now)
        {
            if (DemonAuthority && IsDemon(player)) demonLife.Pit(now);
        }

        /// <summary>
        /// Once its deadline passes, a pending revival is completed without reviving. An owner who
        /// is already usable again gets revival health only if a revive was requested by this code.
        /// </summary>
        void TickDemonRevival(PlayerAvatar owner)
        {
            if (!owner || !demonLife.Pending) return;
            double now = Time.timeAsDouble;
            if (now > demonLife.Deadline) { demonLife.Complete(); return; }
            if (native.CanUse(owner))
            {
                if (demonLife.Requested) ApplyDemonRevivalHealth(owner);
                demonLife.Complete(); return;
            }
            if (!native.IsDead(owner) || !DemonReady || !demonLife.CanRequest(now) || !native.CanAutoRevive(owner)) return;
            var head = native.Head(owner);
            // A revive is requested only after the head's timer has run out.
            if (!head || (float)headTimer.GetValue(head) > 0f) return;
            demonLife.Request(); owner.Revive(false);
            // If Revive took effect at once, health is applied now; otherwise a later tick
            // finishes it when the owner is usable.
            if (!native.IsDead(owner)) { ApplyDemonRevivalHealth(owner); demonLife.Complete(); }
        }

        /// <summary>
        /// Turns the wipe-disabled flag on only while a revival is pending and on time, and only if
        /// it was off. __state tells the finalizer to turn it back off, so a flag set elsewhere is
        /// never cleared.
        /// </summary>
        static void DemonRunBefore(RunManager __instance, out bool __state)
        {
            __state = false;
            var plugin = Current;
            if (!plugin || !plugin.DemonReady || !plugin.demonLife.Pending || Time.timeAsDouble > plugin.demonLife.Deadline ||
                (bool)tankModeWipeDisabled.GetValue(__instance)) return;
            tankModeWipeDisabled.SetValue(__instance, true); __state = true;
        }

        static Exception DemonRunAfter(RunManager __instance, bool __state, Exception __exception)
        {
            if (__state && __instance) tankModeWipeDisabled.SetValue(__instance, false);
            // Returning the incoming exception keeps Update's own errors unchanged.
            return __exception;
        }

        /// <summary>
        /// Charges 2 health per elapsed interval; a free stage clears the schedule. The first paid
        /// call only schedules and still requires 2 health.
        /// </summary>
        bool TickDemonAbilityCost(PlayerAvatar owner, ref double next, double interval)
        {
            if (demonProgress.Free) { next = 0; return true; }
            if (!RequireAbilityHealth(owner, 2, true)) return false;
            double now = Time.timeAsDouble;
            if (next <= 0) { next = now + interval; return true; }
            if (now < next) return true;
            // Covers all missed intervals at once. Example: interval 1, next 10, now 12.5 gives
            // floor(2.5) + 1 = 3 steps, a cost of 6 and a next of 13. The clamp keeps steps * 2
            // within int range.
            int steps = (int)Math.Min(1_073_741_823, Math.Floor((now - next) / interval) + 1);
            int cost = steps * 2;
            if (!RequireAbilityHealth(owner, cost, true)) return false;
            PayDemonAbilityHealth(owner, cost);
            next += steps * interval;
            return true;
        }

        void PayDemonAbilityHealth(PlayerAvatar owner, int cost)
        {
            if (!demonProgress.Free)
                SetTankHealth(owner, native.Health(owner) - cost, native.MaxHealth(owner), false);
        }

        /// <summary>
        /// Creates the carrier on demand and waits for its ready time and spawn. The kinematic,
        /// indestructible and deactivate overrides last 0.5 s and are renewed on each tick that
        /// runs.
        /// </summary>
        void TickDemonCarrier(PlayerAvatar owner)
        {
            if (!demonCarrier) CreateDemonCarrier();
            if (!demonCarrier || Time.time < demonCarrierReady || !FieldValue<bool>(demonCarrierPhys, "spawned")) return;
            DisableOrbCarrierCollisions(demonCarrier); demonCarrierPhys.OverrideKinematic(.5f); demonCarrierPhys.OverrideIndestructible(.5f);
            // With no active absorptions and the absorb window over, stored meshes are cleared and
            // the carrier is deactivated instead of positioned.
            if (FieldValue<System.Collections.IList>(demonBox, "activeAbsorptions").Count == 0 && Time.time >= demonAbsorbUntil)
            { FieldValue<System.Collections.IList>(demonBox, "storedMeshes").Clear(); demonCarrierPhys.OverrideDeactivate(.5f); return; }
            PositionDemonCarrier(owner);
        }
    }
}
