/*
 * Adds four host-side features to the plugin. The first lets the rider drive a grabbed cart by
 * turning the grab pull into horizontal velocity, and hurts or stuns enemies the cart hits hard.
 * The second hides one stamina upgrade from the selected rider during play and restores it when
 * stopped. The third answers role chat commands and ability-status requests. The fourth installs
 * Harmony hooks that tie outgoing damage to the role holder who caused it. Each feature catches
 * its own exceptions and shuts down through its own stop path.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Gives a zero delta and false when the grab is ineligible, has no grab point, or the object
    /// is frozen or still in its frozen timer. Otherwise delta is the vector from the grab point to
    /// the grabber's pull position. The result is true only if both delta and the rigidbody
    /// velocity are finite, so NaN never reaches the drive step.
    /// </summary>
    private bool RiderDriveInput(PhysGrabObject phys, PhysGrabber grab, out Vector3 delta)
    {
        delta = Vector3.zero;
        if (!RiderGrabEligible(phys, grab) || !grab.physGrabPoint || FieldValue<bool>(phys, "frozen") || FieldValue<float>(phys, "frozenTimer") > 0f) return false;
        delta = FieldValue<Vector3>(grab, "physGrabPointPullerPosition") - grab.physGrabPoint.position;
        return Finite(delta) && Finite(phys.rb.linearVelocity);
    }

    /// <summary>
    /// Zeroes the horizontal parts of the returned force and of the grabber's stored
    /// currentGrabForce while the rider drives, so the native pull cannot also drag the cart
    /// sideways. Vertical force passes through. On an exception the rider feature is failed and the
    /// force is returned as modified up to that point.
    /// </summary>
    private static Vector3 RiderGrabForce(Vector3 force, PhysGrabObject phys, PhysGrabber grab)
    {
        Plugin owner = Current;
        try
        {
            if (owner && owner.RiderDriveInput(phys, grab, out _) && Finite(force))
            {
                force.x = 0f;
                force.z = 0f;
                Vector3 current = FieldValue<Vector3>(grab, "currentGrabForce");
                current.x = 0f;
                current.z = 0f;
                // Writing the field back keeps the grabber's stored force in step with the zeroed
                // value this method returns.
                RequiredField(typeof(PhysGrabber), "currentGrabForce").SetValue(grab, current);
            }
        }
        catch (Exception exception) { if (owner) owner.FailRider(exception); }
        return force;
    }

    /// <summary>
    /// Runs after the cart's fixed update. The first grabber with valid drive input sets the cart's
    /// horizontal velocity from RiderDriveRules.Step over one fixed step, and vertical velocity is
    /// kept. After that the cart gets a single RiderCartContact, and its velocity is sampled each
    /// physics step so collisions can read the speed from before the impact.
    /// </summary>
    private static void RiderCartFixedPostfix(PhysGrabCart __instance)
    {
        Plugin owner = Current;
        if (!owner || !owner.RiderGameplay) return;
        try
        {
            if (!owner.RiderInCart(__instance)) return;
            PhysGrabObject phys = __instance.GetComponent<PhysGrabObject>();
            foreach (PhysGrabber grab in phys.playerGrabbing)
                if (owner.RiderDriveInput(phys, grab, out Vector3 delta))
                {
                    Vector3 velocity = phys.rb.linearVelocity;
                    RiderDriveRules.Step(velocity.x, velocity.z, delta.x, delta.z, Time.fixedDeltaTime, out float x, out float z);
                    phys.rb.linearVelocity = new Vector3(x, velocity.y, z);
                    // HashSet.Add returns true only for a new id, so the activation line is logged
                    // once per cart instance.
                    if (owner.riderLoggedCarts.Add(phys.GetInstanceID()))
                        owner.Logger.LogInfo($"Rider cart drive active: {phys.name}; max=6m/s; acceleration=30m/s2; owner={owner.riderSelected}");
                    // Only one grabber drives per physics step, even when several are grabbing.
                    break;
                }
            // When the rider moves to another cart, the old contact is cleared before a new one is
            // attached, so at most one contact is tracked.
            if (!owner.riderContact || owner.riderContact.Cart != __instance)
            {
                owner.ClearRiderCart();
                owner.riderContact = __instance.gameObject.AddComponent<RiderCartContact>();
                owner.riderContact.Cart = __instance;
            }
            // Sampling runs even when no grabber drove this step, so the stored pre-impact
            // velocity stays fresh.
            owner.riderContact.SampleVelocity();
        }
        catch (Exception exception) { owner.FailRider(exception); }
    }

    /// <summary>
    /// Called by the contact on a collision. It acts only for the tracked, enabled contact while
    /// the rider is still in that cart, against a non-trigger collider of an active, living enemy.
    /// Both velocities are flattened to the horizontal plane. The impact must pass
    /// RiderRules.StrongImpact and the per-enemy hit limiter, which is keyed by instance id and
    /// fixed time.
    /// </summary>
    internal void RiderCartCollision(RiderCartContact contact, Collision collision)
    {
        try
        {
            if (!contact || contact != riderContact || !contact.enabled || collision == null || !RiderInCart(contact.Cart)) return;
            Collider collider = collision.collider;
            if (!collider || collider.isTrigger) return;
            Enemy enemy = BladerEnemyFor(collider);
            if (!enemy || !enemy.gameObject.activeInHierarchy) return;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            if (!ZombieEnemyAlive(health)) return;
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            // An enemy with no EnemyParent skips this spawn check rather than being rejected.
            if (parent && !FieldValue<bool>(parent, "Spawned")) return;
            Vector3 before = Vector3.ProjectOnPlane(contact.BeforeCollision, Vector3.up);
            Vector3 after = Vector3.ProjectOnPlane(collision.relativeVelocity, Vector3.up);
            if (!Finite(before) || !Finite(after) || collision.contactCount == 0) return;
            float projected = 0f;
            for (int index = 0; index < collision.contactCount; index++)
            {
                Vector3 normal = Vector3.ProjectOnPlane(collision.GetContact(index).normal, Vector3.up);
                // Contacts whose horizontal normal has squared length 0.01 or less are ignored.
                // For example, the normal (0.05, 1, 0) flattens to a squared length of 0.0025 and
                // is skipped. The impact speed is the largest absolute relative speed along any
                // remaining normal.
                if (normal.sqrMagnitude > 0.01f) projected = Mathf.Max(projected, Mathf.Abs(Vector3.Dot(after, normal.normalized)));
            }
            if (!RiderRules.StrongImpact(before.magnitude, projected) ||
                !contact.Hits.Hit(enemy.GetInstanceID(), Time.fixedTimeAsDouble)) return;
            // Base damage 30 goes through KingEnemyDamage for riderOwner, pushed along the cart's
            // pre-impact horizontal heading.
            health.Hurt(KingEnemyDamage(riderOwner, 30), before.normalized);
            EnemyStateStunned stun = enemy.GetComponent<EnemyStateStunned>();
            // The stun is applied only if the enemy survived the hit and its stun state is
            // enabled. The duration depends on the enemy name, and is looked up with null when
            // there is no parent.
            if (ZombieEnemyAlive(health) && stun && stun.enabled)
                stun.Set(RiderRules.CartStunDuration(parent ? parent.enemyName : null));
        }
        catch (Exception exception) { FailRider(exception); }
    }

    /// <summary>
    /// Prefix on native cart damage that only acts while a rider impact scope is on the stack. A
    /// Cart scope skips the original, so no native damage is dealt. A Vehicle scope at nesting
    /// depth 0 rescales the damage through RiderRules.VehicleDamage. Any other case, including a
    /// null scope, runs the original unchanged.
    /// </summary>
    private static bool RiderCartNativeDamagePrefix(ref int _damage)
    {
        Plugin owner = Current;
        if (!owner || !owner.RiderGameplay || owner.riderCartDamageScopes.Count == 0) return true;
        RiderImpactScope scope = owner.riderCartDamageScopes.Peek();
        if (scope == null) return true;
        if (scope.Cart) return false;
        if (scope.Vehicle && owner.riderVehicleDamageDepth == 0)
            _damage = RiderRules.VehicleDamage(_damage);
        return true;
    }
}
public sealed partial class Plugin
{
    /// <summary>
    /// The ledger counts as current only while it wraps the very dictionary held by the live
    /// StatsManager; a replaced StatsManager makes it stale.
    /// </summary>
    private bool RiderStaminaLedgerCurrent =>
        riderStamina != null &&
        riderStaminaStats &&
        ReferenceEquals(riderStaminaStats, StatsManager.instance) &&
        ReferenceEquals(riderStamina.Values, riderStaminaStats.playerUpgradeStamina);

    /// <summary>
    /// Checks the reflected members and the UpgradePlayerEnergy overload before patching
    /// RestartScene. riderStaminaReady is set only after both steps succeed, and a failure goes
    /// through FailRiderStamina, which unpatches.
    /// </summary>
    private void InitializeRiderStamina()
    {
        if (riderError != null) return;
        try
        {
            if (agentUpgradeRestarting == null || upgradeRecipientSpawned == null ||
                AccessTools.Method(typeof(PunManager), "UpgradePlayerEnergy", new[] { typeof(string), typeof(int) }) == null)
                throw new MissingMemberException("Rider stamina API changed.");
            riderStaminaPatches = new Harmony("Guest-Role.RiderStamina");
            riderStaminaPatches.Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(RiderStaminaScenePrefix)));
            riderStaminaReady = true;
        }
        catch (Exception exception) { FailRiderStamina(exception); }
    }

    /// <summary>
    /// Each tick decides whether the drain applies. It needs authority, a room, a selected rider,
    /// generated level state in Main or Paused, no restart in progress, and the rider's spawned
    /// avatar. If any of these is missing, or the stats, room, player, avatar or level changed
    /// under an existing ledger, the ledger is stopped and its hidden points are restored.
    /// Otherwise one point is hidden once a settle delay has passed.
    /// </summary>
    private void TickRiderStamina()
    {
        if (!riderStaminaReady) return;
        try
        {
            bool active = RiderAuthority && riderError == null && native.Room != null && riderSelected != null &&
                StatsManager.instance && PunManager.instance && RunManager.instance &&
                !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) &&
                !SemiFunc.MenuLevel() && GameDirector.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
                GameDirector.instance.currentState is GameDirector.gameState.Main or GameDirector.gameState.Paused;
            var avatar = active ? SemiFunc.PlayerGetList().FirstOrDefault(p =>
                p && native.Id(p) == riderSelected && (bool)upgradeRecipientSpawned.GetValue(p)) : null;
            active = active && avatar != null;
            // Because && binds tighter than ||, this stops when inactive, or when a ledger exists
            // and any of its bound identities no longer match.
            if (!active || riderStamina != null && (!RiderStaminaLedgerCurrent || riderStaminaRoom != native.Room ||
                riderStamina.Player != riderSelected || riderStaminaAvatar != avatar ||
                !ReferenceEquals(riderStaminaStage, LevelGenerator.Instance)))
            {
                StopRiderStamina();
                if (!active) return;
            }
            if (riderStaminaAvatar != avatar || !ReferenceEquals(riderStaminaStage, LevelGenerator.Instance))
            {
                riderStaminaAvatar = avatar;
                riderStaminaStage = LevelGenerator.Instance;
                // A new avatar or level delays the drain by half a second. Set at time 100.0,
                // nothing is hidden before 100.5.
                riderStaminaReadyAt = Time.timeAsDouble + 0.5;
            }
            if (Time.timeAsDouble < riderStaminaReadyAt) return;
            if (riderStamina == null)
            {
                riderStaminaStats = StatsManager.instance;
                riderStaminaRoom = native.Room;
                riderStamina = new AgentUpgradeLedger(riderSelected, "Stamina", riderStaminaStats.playerUpgradeStamina);
            }
            // The Hidden == 0 guard keeps at most one point hidden, and nothing happens when the
            // player has no stamina upgrades.
            if (riderStamina.Hidden == 0 && riderStamina.Current > 0) ChangeRiderStamina(-1);
        }
        catch (Exception exception) { FailRiderStamina(exception); }
    }

    /// <summary>
    /// Applies the upgrade change through PunManager, then records on the ledger how much actually
    /// moved. Removals come out negative, so delta -1 with a real change gives -1. In multiplayer
    /// the change is mirrored to other clients with two RPCs. An exception from the upgrade call is
    /// held until the ledger and clients are updated, then rethrown.
    /// </summary>
    private void ChangeRiderStamina(int delta)
    {
        AgentUpgradeLedger ledger = riderStamina;
        int before = ledger.Current;
        Exception delayed = null;
        try
        {
            PunManager.instance.UpgradePlayerEnergy(ledger.Player, delta);
        }
        catch (Exception exception)
        {
            delayed = exception;
        }
        int reflected = delta < 0 ? -ledger.RecordRemoved(before) : ledger.RecordRestored(before);
        if (reflected != 0 && SemiFunc.IsMultiplayer())
        {
            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            // Throwing here lets the caller's handler fail the stamina feature instead of leaving
            // clients out of sync.
            if (!view || view.ViewID <= 0) throw new InvalidOperationException("Rider stamina sync view unavailable.");
            view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, ledger.Player, "Stamina", reflected);
            view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
        }
        if (delayed != null) throw delayed;
    }

    /// <summary>
    /// Gives hidden points back only when the ledger is current, the host is still master or single
    /// player, and the room is unchanged. Errors are logged rather than thrown. The finally block
    /// always resets the ledger's dictionary and clears every binding, so the next tick starts from
    /// scratch. Passing dispose also turns the feature off and removes its patch.
    /// </summary>
    private void StopRiderStamina(bool dispose = false)
    {
        AgentUpgradeLedger ledger = riderStamina;
        try
        {
            if (ledger != null && ledger.Hidden > 0 && RiderStaminaLedgerCurrent && native != null &&
                GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && riderStaminaRoom == native.Room && PunManager.instance)
                ChangeRiderStamina(ledger.Hidden);
        }
        catch (Exception exception) { Logger.LogError($"Rider stamina restoration: {exception}"); }
        finally
        {
            ledger?.RestoreDictionaryOnly();
            riderStamina = null;
            riderStaminaStats = null;
            riderStaminaRoom = null;
            riderStaminaStage = null;
            riderStaminaAvatar = null;
        }
        if (dispose)
        {
            riderStaminaReady = false;
            riderStaminaPatches?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Saves are adjusted only for the StatsManager the ledger is bound to, and only while it hides
    /// points.
    /// </summary>
    private bool RiderStaminaSaveActive(StatsManager stats) =>
        RiderStaminaLedgerCurrent && ReferenceEquals(stats, riderStaminaStats) && riderStamina.Hidden > 0;

    /// <summary>
    /// Replaces the stamina entry in the save copy with the ledger's ForSave result for that entry.
    /// The live dictionary is not touched.
    /// </summary>
    private void AddRiderStaminaSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
    {
        if (RiderStaminaSaveActive(stats)) copy["playerUpgradeStamina"] = riderStamina.ForSave(copy["playerUpgradeStamina"]);
    }

    /// <summary>
    /// Stamina is stopped and disposed before the whole rider feature is failed.
    /// </summary>
    private void FailRiderStamina(Exception e)
    {
        StopRiderStamina(true);
        FailRider(e);
    }

    /// <summary>
    /// Prefix on RestartScene that restores stamina before the scene reloads. It does not dispose,
    /// so the drain can resume in the next level.
    /// </summary>
    private static void RiderStaminaScenePrefix()
    {
        Plugin plugin = Current;
        if (plugin && plugin.riderStaminaReady) plugin.StopRiderStamina();
    }
}
public sealed partial class Plugin
{
    /// <summary>
    /// The locale chooses between the Japanese and English text and voice code. An empty status
    /// sends nothing.
    /// </summary>
    private void SendRoleAbilityStatus(PlayerAvatar player, string id, int role, string locale)
    {
        bool japanese = RoleExplanationText.IsJapanese(locale);
        string status = RoleAbilityStatus(player, id, role, Time.timeAsDouble, japanese);
        if (!string.IsNullOrEmpty(status)) SendRoleSpeech(player, status, japanese ? "ja-JP" : "en-US");
    }

    /// <summary>
    /// Maps a role index to its status text; any unlisted index returns null, which yields no
    /// speech. For the medic the cooldown counts only when no revives remain. For example, with
    /// ReviveReadyAt 50 and now 42 it shows 8 seconds; with revives left it shows 0 and ready.
    /// </summary>
    private string RoleAbilityStatus(PlayerAvatar player, string id, int role, double now, bool japanese)
    {
        switch (role)
        {
            case 0:
                double medic = rules.RevivesRemaining <= 0 ? Math.Max(0, rules.ReviveReadyAt - now) : 0;
                return RoleAbilityStatusText.Cooldown(role, medic, medic <= 0, japanese);
            case 1: return RoleAbilityStatusText.Cooldown(role, mechanicRecharge.RemainingCooldown(now), !repairRules.RechargeRequired, japanese);
            case 2:
                double cover = tankMode.RemainingCooldown(id, now);
                return RoleAbilityStatusText.Cooldown(role, cover, cover <= 0, japanese);
            case 10: return EaterRules.BalanceText(eaterRules.Balance(id));
            case 12: return RoleAbilityStatusText.Fatigue(muscleRules.FatigueSeconds, japanese);
            case 15:
                double cast = mageCastLimit.Remaining(id, now, 1);
                return RoleAbilityStatusText.Cooldown(role, cast, cast <= 0, japanese);
            case 18: return BatteryMovementStatus(player, japanese);
            case 19:
                // No status is given unless a copy is active and its duration has not expired.
                if (!MimicCopyActive(player) || mimicDuration.Expired(now)) return null;
                return RoleAbilityStatusText.Mimic(mimicDuration.Remaining(now), japanese);
            // Fatigue is shown as 30 minus the remaining sonic time.
            case 20: return RoleAbilityStatusText.Fatigue(30 - sonicMode.Remaining, japanese);
            case 22: return ShamanSoulStatus(player, japanese);
            default: return null;
        }
    }
}
public sealed partial class Plugin
{
    /// <summary>
    /// Hooks both the local send and the received RPC. If either patch fails, both are removed, so
    /// only chat commands are lost and role assignments stay.
    /// </summary>
    private void InitializeRoleChatCommands()
    {
        try
        {
            roleChatPatches = new Harmony("Guest-Role.RoleChat");
            roleChatPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSend)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(RoleLocalChatPostfix)));
            roleChatPatches.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSendRPC)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(RoleChatRpcPostfix)));
        }
        catch (Exception exception)
        {
            roleChatPatches?.UnpatchSelf();
            Logger.LogError($"Role chat commands unavailable; role assignments retained: {exception}");
        }
    }

    /// <summary>
    /// Acts only in single player. In multiplayer the RPC postfix handles messages, so each message
    /// goes through one path.
    /// </summary>
    private static void RoleLocalChatPostfix(PlayerAvatar __instance, string _message)
    {
        if (Current && !SemiFunc.IsMultiplayer()) Current.TryRoleChat(__instance, _message);
    }

    /// <summary>
    /// The message is used only when OwnerOnlyRPC accepts the sender for this avatar's photon view.
    /// </summary>
    private static void RoleChatRpcPostfix(PlayerAvatar __instance, string _message, PhotonMessageInfo _info)
    {
        if (!Current || !SemiFunc.IsMultiplayer() || !__instance || !__instance.photonView || !SemiFunc.OwnerOnlyRPC(_info, __instance.photonView)) return;
        Current.TryRoleChat(__instance, _message);
    }

    /// <summary>
    /// The text is parsed before the host checks, so ordinary chat returns at once. Only the host
    /// or single player, in the current session, answers players in the player list. Exceptions
    /// become warnings, so chat itself is never interrupted.
    /// </summary>
    private void TryRoleChat(PlayerAvatar player, string text)
    {
        RoleChatCommand command = RoleChatRules.Parse(text);
        if (command == RoleChatCommand.None) return;
        try
        {
            if (!enabled || !hostReady || !modEnabled.Value || native == null || !GameManager.instance ||
                !SemiFunc.IsMasterClientOrSingleplayer() || session != native.Room || !player || !SemiFunc.PlayerGetList().Contains(player)) return;
            string id = native.Id(player);
            if (string.IsNullOrEmpty(id)) return;
            int role = ExplanationRoleFor(id);
            if (command == RoleChatCommand.Quit)
            {
                ClearPlayerRoles(id);
                // "No role" is spoken only if clearing really left the player without a role.
                if (ExplanationRoleFor(id) < 0) RoleAnnouncementSpeech.Send(player, "No role");
                return;
            }
            // Self without a role falls through to the generic status line below.
            if (command == RoleChatCommand.Self && role >= 0)
            {
                RequestRoleExplanation(id);
                return;
            }
            string locale = SemiFunc.LocaleGetCode();
            if (command == RoleChatCommand.AbilityStatus)
            {
                SendRoleAbilityStatus(player, id, role, locale);
                return;
            }
            // A role of -1 gives a null role name to the status text.
            SendRoleSpeech(player, RoleChatRules.Status(role >= 0 ? PanelRoles[role] : null, locale),
                RoleExplanationText.IsJapanese(locale) ? "ja-JP" : "en-US");
        }
        catch (Exception exception) { Logger.LogWarning($"Role chat response stopped: {exception.GetBaseException().Message}"); }
    }

    /// <summary>
    /// Binds the connection tracker to the current room, or to null outside one. It then records
    /// each avatar's id against its owner's actor number.
    /// </summary>
    private void ObserveRoleConnections()
    {
        Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        roleConnections.Scope(room);
        if (room == null || !GameDirector.instance || native == null) return;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && player.photonView)
            {
                Player owner = player.photonView.Owner;
                if (owner != null) roleConnections.Observe(native.Id(player), owner.ActorNumber);
            }
    }

    /// <summary>
    /// Reports false outside a room; otherwise the tracker checks the id against the room's current
    /// actor numbers.
    /// </summary>
    private bool RoleOwnerDisconnected(string id)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
        Room room = PhotonNetwork.CurrentRoom;
        return roleConnections.Disconnected(id, room, room.Players.Keys);
    }

    private bool KeepRoleSessionWhileLoading() => RoleConnectionRules.KeepSession(session, PhotonNetwork.CurrentRoom, PhotonNetwork.InRoom);
}
// Master-only boundary for outgoing role drawbacks; failure leaves role abilities intact.
public sealed partial class Plugin
{
    /// <summary>
    /// Becomes false for good after a failure, and requires the mod enabled, host ready, master or
    /// single player, and the session matching the current room.
    /// </summary>
    private bool DrawbackDamageAuthority =>
        !drawbackDamageFailed && enabled && hostReady && modEnabled.Value && GameManager.instance &&
        SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

    /// <summary>
    /// Every reflected field must resolve before anything is patched. Weapon-shot and fee-damage
    /// setup share the same Harmony instance, so any failure unpatches all of them together. The
    /// finalizers are ones Harmony runs whether or not the original method throws.
    /// </summary>
    private void InitializeRoleDrawbackDamage()
    {
        try
        {
            foreach (FieldInfo field in new[] { drawbackProjectileSpawner, drawbackProjectileOwner, drawbackExplosionOwner,
                drawbackGrenadeActivator, drawbackMineActivator, assassinDamageOwner, assassinDamageOverride, assassinEnemyHealthOwner,
                meleeSpecialistLastHolder, meleeSpecialistGrabTimer })
                if (field == null) throw new MissingFieldException("Role drawback damage attribution API changed.");
            drawbackDamagePatches = new Harmony("Guest-Role.RoleDrawbackDamage");
            InitializeRoleWeaponShots();
            InitializeRoleFeeDamage();
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt)),
                prefix: new HarmonyMethod(typeof(DrawbackHitHooks), nameof(DrawbackHitHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(DrawbackHitHooks), nameof(DrawbackHitHooks.Finalizer)));
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.OnCollisionStay)),
                prefix: new HarmonyMethod(typeof(DrawbackCollisionHooks), nameof(DrawbackCollisionHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(DrawbackCollisionHooks), nameof(DrawbackCollisionHooks.Finalizer)));
            // Priority.Last orders this prefix after other prefixes on EnemyHealth.Hurt.
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.Hurt)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackEnemyDamagePrefix)) { priority = Priority.Last });
            // Both the local and RPC spawner setters are postfixed, and ExplosionRPC gets a prefix
            // so the projectile is registered before its explosion runs.
            foreach (string method in new[] { nameof(SlowProjectile.SetSpawner), nameof(SlowProjectile.SetSpawnerRPC) })
                drawbackDamagePatches.Patch(AccessTools.Method(typeof(SlowProjectile), method),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackProjectileReady)));
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(SlowProjectile), nameof(SlowProjectile.ExplosionRPC)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackProjectileReady)));
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(DrawbackExplosionSpawned)));
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(ItemMeleeInflatableHammer), nameof(ItemMeleeInflatableHammer.ExplosionRPC)),
                prefix: new HarmonyMethod(typeof(DrawbackHammerHooks), nameof(DrawbackHammerHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(DrawbackHammerHooks), nameof(DrawbackHammerHooks.Finalizer)));
        }
        catch (Exception exception) { StopRoleDrawbackDamage(exception); }
    }

    /// <summary>
    /// Unpatches and empties every tracking collection, so no scope or attribution survives.
    /// </summary>
    private void DisposeRoleDrawbackDamage()
    {
        drawbackDamagePatches?.UnpatchSelf();
        drawbackDamageScopes.Clear();
        drawbackExplosionSources.Clear();
        roleShotFrames.Clear();
        roleFeeAttacks.Clear();
        roleFeeHealthWindows.Clear();
    }

    /// <summary>
    /// Only the first failure disposes and logs; later calls return at once.
    /// </summary>
    private void StopRoleDrawbackDamage(Exception e)
    {
        if (drawbackDamageFailed) return;
        drawbackDamageFailed = true;
        DisposeRoleDrawbackDamage();
        Logger.LogError($"Outgoing role penalties stopped; existing role abilities retained: {e}");
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match wins; an id equal to both the medic and the
    /// trapper selection yields Medic. Magnet counts only with MagnetWeaponAuthority, and Muscle
    /// only in phase 0.
    /// </summary>
    private DrawbackDamageRole DrawbackAttackRole(PlayerAvatar player)
    {
        if (!player) return DrawbackDamageRole.None;
        string id = native.Id(player);
        if (id == null) return DrawbackDamageRole.None;
        if (id == rules.Selected) return DrawbackDamageRole.Medic;
        if (id == magnetSelected && MagnetWeaponAuthority) return DrawbackDamageRole.Magnet;
        if (id == trapperSelected) return DrawbackDamageRole.Trapper;
        if (id == meleeSpecialistSelected) return DrawbackDamageRole.Brawler;
        if (id == bladerSelected) return DrawbackDamageRole.Blader;
        if (IsMuscle(player) && muscleRules.Phase == 0) return DrawbackDamageRole.Muscle;
        return DrawbackDamageRole.None;
    }

    /// <summary>
    /// The owner is resolved in this order: a stamped source, then the activator of a parent
    /// grenade or mine, then the assassin lookup.
    /// </summary>
    private PlayerAvatar DrawbackHitOwner(HurtCollider hit)
    {
        RoleDrawbackAttackSource source = hit.GetComponent<RoleDrawbackAttackSource>();
        if (source) return source.Player;
        ItemGrenade grenade = hit.GetComponentInParent<ItemGrenade>();
        ItemMine mine = hit.GetComponentInParent<ItemMine>();
        PlayerAvatar ordinary = grenade ? drawbackGrenadeActivator.GetValue(grenade) as PlayerAvatar : mine ? drawbackMineActivator.GetValue(mine) as PlayerAvatar : null;
        if (ordinary) return ordinary;
        return AssassinAttackOwner(hit);
    }

    /// <summary>
    /// The kind is resolved in this order: stamped kind, then assassin firearm, then explosive for
    /// a parent grenade or mine. Otherwise it is melee when the parent melee item is not
    /// swing-logic-only, and Direct in every other case.
    /// </summary>
    private static DrawbackAttackKind DrawbackHitKind(HurtCollider hit)
    {
        RoleDrawbackAttackSource source = hit.GetComponent<RoleDrawbackAttackSource>();
        if (source) return source.Kind;
        if (AssassinFirearmHit(hit)) return DrawbackAttackKind.Firearm;
        if (hit.GetComponentInParent<ItemGrenade>() || hit.GetComponentInParent<ItemMine>()) return DrawbackAttackKind.Explosive;
        ItemMelee melee = hit.GetComponentInParent<ItemMelee>();
        return melee && !melee.swingLogicOnly ? DrawbackAttackKind.Melee : DrawbackAttackKind.Direct;
    }

    /// <summary>
    /// Reuses an existing source component, so a repeat stamp overwrites player, kind and metal
    /// flag. Omitting metalWeapon sets it back to false.
    /// </summary>
    private static void StampDrawbackSource(HurtCollider hit, PlayerAvatar player, DrawbackAttackKind kind, bool metalWeapon = false)
    {
        if (!hit) return;
        RoleDrawbackAttackSource source = hit.GetComponent<RoleDrawbackAttackSource>() ?? hit.gameObject.AddComponent<RoleDrawbackAttackSource>();
        source.Player = player;
        source.Kind = kind;
        source.MetalWeapon = metalWeapon;
    }
}
