/*
 * Keeps a chosen King player's temporary stat upgrades applied to nearby players, and takes them
 * away when the player moves out of range, the room or level changes, or the feature stops. Each
 * upgrade lives in a KingUpgrade entry that records the stat dictionary it writes and how many
 * points it has added, so the points can be rolled back and left out of saved stats. It also runs
 * the King's gaze stun, which reads enemy state through reflected fields, and sets up and tears
 * down the Mage role's Harmony patches and state. Any failure is caught and shuts down only the
 * feature it came from.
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
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Runs every tick. It first resets state when the room or level changes, then drops entries
    /// that no longer apply, then moves each ready player's entries toward the amount the rules
    /// want.
    /// </summary>
    private void TickKingSafely() { try {
        // A new room invalidates every entry and the selection, so everything is restored,
        // including Health. Clearing kingStage makes the level check below run again.
        if (kingRoom != session) { StopKingUpgrades(); kingCommand.Reset(); kingSelected = null; kingRoom = session; kingStage = null; }
        // A new level restores every entry except current Health entries, and clears kingLeaving
        // so upgrades can be granted again.
        if (kingStage != LevelGenerator.Instance) { StopKingUpgrades(true); kingCommand.Reset(); kingStage = LevelGenerator.Instance; kingLeaving = false; }

        // retainHealth means upgrades may stay in place. active only decides whether Health
        // entries survive when they can't.
        bool retainHealth = KingAuthority && kingSelected != null && !kingLeaving && StatsManager.instance && PunManager.instance && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && (GameDirector.instance.currentState == GameDirector.gameState.Main || GameDirector.instance.currentState == GameDirector.gameState.Outro);
        bool active = kingError == null && base.enabled && modEnabled.Value && kingSelected != null && native != null && session != null && session == native.Room && (bool)GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel();
        // Health is kept only while the feature is still active (for example during a transition);
        // otherwise every entry is restored.
        if (!retainHealth) { StopKingUpgrades(active); return; }

        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        PlayerAvatar selected = players.FirstOrDefault(delegate(PlayerAvatar p) { return p && native.Id(p) == kingSelected; });
        // If the King's avatar is missing, only non-Health bonuses are withdrawn. The selection is
        // dropped only once the owner has actually disconnected.
        if (!selected) { StopKingUpgrades(true); if (RoleOwnerDisconnected(kingSelected)) SelectKing(null); return; }
        // Nothing changes until the King has spawned as an upgrade recipient.
        if (!(bool)upgradeRecipientSpawned.GetValue(selected)) return;
        bool recipientAlive = !native.IsDead(selected);
        // Iterates over a copy because entries are removed from kingUpgrades inside the loop.
        KingUpgrade[] snapshot = kingUpgrades.ToArray();
        for (int i = 0; i < snapshot.Length; i++) {
            KingUpgrade e = snapshot[i]; bool valid = KingEntryCurrent(e) && e.Room == native.Room;
            // A valid Health entry follows its player to a new avatar. It survives while the
            // player is only missing from the list, and it is withdrawn only after the owner
            // disconnects.
            if (valid && e.Kind == "Health") {
                PlayerAvatar live = players.FirstOrDefault(delegate(PlayerAvatar p) { return p && native.Id(p) == e.Player; });
                if (live) { e.Avatar = live; continue; }
                if (!RoleOwnerDisconnected(e.Player)) continue;
            }
            // Other entries are restored and removed once they are stale or their avatar has been
            // destroyed or left the player list.
            if (!valid || !e.Avatar || !players.Contains(e.Avatar)) { RestoreKingUpgrade(e); kingUpgrades.Remove(e); }
        }
        foreach (PlayerAvatar p in players) {
            if (!p || !p.physGrabber || !p.playerHealth || !(bool)healthReady.GetValue(p.playerHealth) || !(bool)upgradeRecipientSpawned.GetValue(p)) continue;
            // The first time a player is seen, a start time half a second ahead is recorded and
            // the player is skipped, so bonuses begin about 0.5 s after the player becomes ready.
            double ready; if (!kingReady.TryGetValue(p, out ready)) { kingReady[p] = Time.timeAsDouble + 0.5; continue; }
            if (Time.timeAsDouble < ready || MimicCopyActive(p)) continue;
            string id = native.Id(p); if (string.IsNullOrEmpty(id)) continue;
            // Distance is measured as a squared length from the player's ally position (the death
            // head while dead) to the King's body.
            bool ally = KingRules.Near(recipientAlive, p == selected, true, (KingAllyPosition(p) - selected.transform.position).sqrMagnitude);
            foreach (string kind in KingRules.Upgrades) {
                // A living player with zero or less health gets no Health change this tick.
                if (kind == "Health" && !native.IsDead(p) && native.Health(p) <= 0) continue;
                KingUpgrade e = kingUpgrades.FirstOrDefault(delegate(KingUpgrade x) { return x.Player == id && x.Kind == kind; });
                // An entry is created once per player and stat, and it keeps a reference to the
                // StatsManager dictionary it writes.
                if (e == null) { e = new KingUpgrade { Player = id, Kind = kind, Avatar = p, Stats = StatsManager.instance, Room = native.Room, Values = KingValues(StatsManager.instance, kind) }; kingUpgrades.Add(e); }
                int hidden; AgentUpgradeLedger ledger = KingHiddenLedger(e, out hidden);
                // The target takes into account the visible value, the points hidden by another
                // role's ledger, and what the King has already applied.
                int wanted = KingRules.Applied(e.Current, ledger != null ? ledger.Hidden : 0, e.Applied, KingRules.Wanted(recipientAlive, ally, kind));
                if (wanted != e.Applied) ChangeKingUpgrade(e, wanted, true);
            }
        }
        // Removes avatars that were destroyed or have left, so the delay map does not keep dead
        // references.
        foreach (PlayerAvatar gone in kingReady.Keys.ToArray()) if (!gone || !players.Contains(gone)) kingReady.Remove(gone);
    } catch (Exception e) { FailKing(e); } }

    /// <summary>
    /// True when the attacker is within the King's aura, measured the same way as the ally check,
    /// with the King's usability standing in for being alive.
    /// </summary>
    private bool KingDamageAura(PlayerAvatar attacker) {
        if (!KingAuthority || kingLeaving || kingSelected == null || !attacker || !(bool)upgradeRecipientSpawned.GetValue(attacker)) return false;
        PlayerAvatar king = SemiFunc.PlayerGetList().FirstOrDefault(delegate(PlayerAvatar p) { return p && native.Id(p) == kingSelected; });
        return king && KingRules.Near(native.CanUse(king), attacker == king, true, (KingAllyPosition(attacker) - king.transform.position).sqrMagnitude);
    }

    /// <summary>
    /// A dead player whose head object is active counts from the head's position; otherwise the
    /// body transform is used.
    /// </summary>
    private Vector3 KingAllyPosition(PlayerAvatar player) {
        PlayerDeathHead head = native.IsDead(player) ? native.Head(player) : null;
        return head && head.gameObject.activeInHierarchy ? HeadPosition(head) : player.transform.position;
    }

    /// <summary>
    /// Damage passes through unchanged unless the aura applies, in which case KingRules.Damage
    /// rewrites it.
    /// </summary>
    private int KingEnemyDamage(PlayerAvatar player, int damage) {
        return KingDamageAura(player) ? KingRules.Damage(damage) : damage;
    }

    /// <summary>
    /// Rolls back the King's points on one stat before another role takes over that stat. The entry
    /// stays in the list, so the next tick can apply points again.
    /// </summary>
    private void WithdrawKingForRoleUpgrade(string player, string kind) {
        KingUpgrade e = kingUpgrades.FirstOrDefault(delegate(KingUpgrade x) { return x.Player == player && x.Kind == kind; });
        if (e != null) RestoreKingUpgrade(e);
    }

    /// <summary>
    /// A failed restoration is logged and its entry is still removed, so one bad entry cannot block
    /// the rest. The delay map is cleared, so every player waits the 0.5 s again.
    /// </summary>
    private void StopKingUpgrades(bool keepHealth = false) {
        foreach (KingUpgrade e in kingUpgrades.ToArray()) {
            // With keepHealth, current Health entries stay applied through a transition.
            if (keepHealth && e.Kind == "Health" && KingEntryCurrent(e)) continue;
            try { RestoreKingUpgrade(e); } catch (Exception error) { Logger.LogError("King upgrade restoration: " + error); }
            kingUpgrades.Remove(e);
        }
        kingReady.Clear();
    }

    /// <summary>
    /// Sets the applied amount to zero. The change goes through the live upgrade path only when
    /// this is still the host in the same room; otherwise just the stored dictionary value is
    /// rewritten.
    /// </summary>
    private void RestoreKingUpgrade(KingUpgrade e) {
        bool live = KingEntryCurrent(e) && native != null && (bool)GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && e.Room == native.Room && (bool)PunManager.instance;
        ChangeKingUpgrade(e, 0, live);
    }

    /// <summary>
    /// True if any current entry writing this StatsManager still has points applied.
    /// </summary>
    private bool KingSaveActive(StatsManager stats) {
        return kingUpgrades.Any(delegate(KingUpgrade e) { return e.Stats == stats && KingEntryCurrent(e) && e.Applied != 0; });
    }

    /// <summary>
    /// Replaces each affected player's value in a save copy with the value without the King's
    /// points. Each inner dictionary is copied first, so the live stats are never changed.
    /// </summary>
    private void AddKingSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy) {
        foreach (KingUpgrade e in kingUpgrades) {
            if (e.Stats != stats || !KingEntryCurrent(e) || e.Applied == 0) continue;
            string key = "playerUpgrade" + e.Kind;
            Dictionary<string, int> values = new Dictionary<string, int>(copy[key]);
            int hidden; AgentUpgradeLedger ledger = KingHiddenLedger(e, out hidden);
            // Worked example: Current 5, hidden 1, innate bonus 2, applied 3 gives 5 + 1 − 2 − 3 =
            // 1. The sum is done in long so it cannot overflow.
            long restored = (long)e.Current + (ledger != null ? ledger.Hidden : 0) - KingInnateBonus(e) - e.Applied;
            // The result is clamped to the range 0 to int.MaxValue.
            values[e.Player] = (int)Math.Max(0L, Math.Min(int.MaxValue, restored));
            copy[key] = values;
        }
    }

    /// <summary>
    /// Resolves private enemy fields by reflection. Any missing field or mismatched type disables
    /// only the gaze stun.
    /// </summary>
    private void InitializeKingCommand() {
        try {
            kingCommandDifficulty = AccessTools.Field(typeof(EnemyParent), "difficulty");
            // The difficulty field must be an enum that defines all three names that
            // DurationForDifficulty matches by string.
            if (kingCommandDifficulty == null || !kingCommandDifficulty.FieldType.IsEnum || !new[] { "Difficulty1", "Difficulty2", "Difficulty3" }.All(delegate(string n) { return Enum.IsDefined(kingCommandDifficulty.FieldType, n); })) throw new MissingFieldException("EnemyParent", "difficulty (Difficulty1/2/3)");
            kingCommandEnemy = KingCommandField(typeof(EnemyParent), "Enemy", typeof(Enemy)); kingCommandSpawned = KingCommandField(typeof(EnemyParent), "Spawned", typeof(bool));
            kingCommandHealth = KingCommandField(typeof(Enemy), "Health", typeof(EnemyHealth)); kingCommandHp = KingCommandField(typeof(EnemyHealth), "healthCurrent", typeof(int));
            kingCommandDead = KingCommandField(typeof(EnemyHealth), "dead", typeof(bool)); kingCommandDying = KingCommandField(typeof(EnemyHealth), "deadImpulse", typeof(bool));
            kingCommandTeleport = KingCommandField(typeof(Enemy), "TeleportedTimer", typeof(float)); kingCommandTimer = KingCommandField(typeof(EnemyStateStunned), "stunTimer", typeof(float)); kingCommandDisabled = KingCommandField(typeof(EnemyStateStunned), "overrideDisableTimer", typeof(float));
        } catch (Exception e) { FailKingCommand(e); }
    }

    /// <summary>
    /// The field type must match exactly; a missing field or a different type throws.
    /// </summary>
    private static FieldInfo KingCommandField(Type type, string name, Type expected) {
        FieldInfo field = AccessTools.Field(type, name);
        if (field == null || field.FieldType != expected) throw new MissingFieldException(type.Name, name);
        return field;
    }

    /// <summary>
    /// Turns the gaze stun off for good and drops its pending notices. Upgrade entries are not
    /// touched.
    /// </summary>
    private void FailKingCommand(Exception e) {
        kingCommandFailed = true; kingCommand.ClearNotices();
        Logger.LogError("King command stopped; existing King bonuses are unchanged: " + e);
    }

    /// <summary>
    /// Each tick works out whether the King's gaze is possible and switched on, updates the tracked
    /// stuns, then stuns enemies inside the view cone.
    /// </summary>
    private void TickKingCommandSafely() {
        if (kingCommandFailed) return;
        try {
            double now = Time.timeAsDouble;
            // A paused game (timeScale 0) or a run restart blocks the command.
            bool wanted = KingAuthority && !kingLeaving && kingSelected != null && mapReady && Time.timeScale > 0f && RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance);
            PlayerAvatar king = wanted ? SemiFunc.PlayerGetList().FirstOrDefault(delegate(PlayerAvatar p) { return p && native.Id(p) == kingSelected; }) : null;
            // While the menu is open, a local King cannot command, but a remote King still can.
            wanted = wanted && king && native.CanUse(king) && (bool)upgradeRecipientSpawned.GetValue(king) && (!menuOpen || !NativeContext.IsLocal(king));
            // A null from RoleWideEyes counts as off.
            bool active = wanted && (RoleWideEyes(king) ?? false);
            kingCommand.Begin(now, wanted, active);
            // Existing stuns are observed even when the command is not wanted. The speaker is null
            // in that case.
            if (KingAuthority && mapReady && Time.timeScale > 0f) ObserveKingCommandStuns(now, wanted ? kingSelected : null);
            // Without a usable King, pending notices are dropped so none are spoken later.
            if (!wanted) { kingCommand.ClearNotices(); return; }
            if (active && king.localCamera && EnemyDirector.instance) {
                // A local King uses the CameraNoise transform, so the ray follows the view
                // actually rendered.
                Transform eye = NativeContext.IsLocal(king) && CameraNoise.Instance ? CameraNoise.Instance.transform : king.localCamera.transform;
                Vector3 origin = eye.position; Vector3 forward = eye.forward;
                // Rejects non-finite vectors or a forward vector shorter than 0.1. This return
                // also skips speech for this tick.
                if (!Finite(origin) || !Finite(forward) || forward.sqrMagnitude < 0.01f) return;
                forward = forward.normalized; kingCommandSeen.Clear();
                foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned) {
                    if (!parent || !parent.gameObject.activeInHierarchy || !(bool)kingCommandSpawned.GetValue(parent)) continue;
                    // kingCommandSeen ensures each enemy is handled once per tick, even if more
                    // than one parent reaches it.
                    Enemy enemy = kingCommandEnemy.GetValue(parent) as Enemy; if (!enemy || !enemy.gameObject.activeInHierarchy || !kingCommandSeen.Add(enemy)) continue;
                    // Dead, dying, zero-health and recently teleported enemies are skipped.
                    EnemyHealth health = kingCommandHealth.GetValue(enemy) as EnemyHealth; if (!health || (int)kingCommandHp.GetValue(health) <= 0 || (bool)kingCommandDead.GetValue(health) || (bool)kingCommandDying.GetValue(health) || (float)kingCommandTeleport.GetValue(enemy) > 0f) continue;
                    Vector3 point = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position; Vector3 ray = point - origin;
                    // The dot product with the normalized forward vector is the distance along the
                    // view direction, which InCone compares with the squared range.
                    if (!Finite(point) || !KingCommandRules.InCone(ray.sqrMagnitude, Vector3.Dot(ray, forward))) continue;
                    EnemyStateStunned component = enemy.GetComponent<EnemyStateStunned>();
                    if (!component || !component.isActiveAndEnabled || (float)kingCommandDisabled.GetValue(component) > 0f) continue;
                    int seconds = KingCommandRules.DurationForDifficulty(kingCommandDifficulty.GetValue(parent).ToString());
                    // A duration of 0 means that difficulty is not covered. TryStart may also
                    // refuse, and it supplies the actual duration.
                    if (seconds == 0 || !kingCommand.TryStart(enemy, kingSelected, now, seconds, out var duration)) continue;
                    // On success, the stun timer actually reached is recorded; otherwise the
                    // attempt is recorded as rejected.
                    if (KingCommandApplyStun(enemy, duration)) kingCommand.Applied(enemy, now, (float)kingCommandTimer.GetValue(component));
                    else kingCommand.Rejected(enemy, now);
                }
            }
            // A failed send is logged as a warning only, so the command keeps running.
            string speech = KingCommandRules.Speech(kingCommand.NextNotice(now), ExplanationJapanese);
            if (speech != null) {
                try { SendRoleSpeech(king, speech, ExplanationJapanese ? "ja-JP" : "en-US"); } catch (Exception e) { Logger.LogWarning("King command speech: " + e.Message); }
            }
        } catch (Exception e) { FailKingCommand(e); }
    }

    /// <summary>
    /// Reports each tracked enemy's remaining stun timer, using 0 when the component is missing,
    /// and whether it is still alive with a stun component.
    /// </summary>
    private void ObserveKingCommandStuns(double now, string speaker) {
        foreach (object target in kingCommand.ActiveEnemies) {
            Enemy enemy = target as Enemy;
            bool alive = enemy && enemy.gameObject.activeInHierarchy;
            EnemyHealth health = alive ? kingCommandHealth.GetValue(enemy) as EnemyHealth : null;
            alive = alive && health && (int)kingCommandHp.GetValue(health) > 0 && !(bool)kingCommandDead.GetValue(health) && !(bool)kingCommandDying.GetValue(health);
            EnemyStateStunned component = alive ? enemy.GetComponent<EnemyStateStunned>() : null;
            kingCommand.Observe(target, now, component ? (float)kingCommandTimer.GetValue(component) : 0f, alive && component, speaker);
        }
    }

    /// <summary>
    /// Returns whether the enemy ends up stunned for at least the given duration.
    /// </summary>
    private bool KingCommandApplyStun(Enemy enemy, float duration) {
        EnemyStateStunned component = enemy.GetComponent<EnemyStateStunned>();
        if (!component || !component.isActiveAndEnabled || (float)kingCommandDisabled.GetValue(component) > 0f) return false;
        // A stun that is already as long or longer counts as success and is not shortened.
        if ((float)kingCommandTimer.GetValue(component) >= duration) return true;
        component.Set(duration);
        // Set may not take effect, so the timer is checked again afterwards.
        return (float)kingCommandTimer.GetValue(component) >= duration;
    }

    /// <summary>
    /// Maps a stat name to its StatsManager dictionary. An unknown name throws.
    /// </summary>
    private static Dictionary<string, int> KingValues(StatsManager s, string kind) {
        switch (kind) { case "Strength": return s.playerUpgradeStrength; case "Health": return s.playerUpgradeHealth; case "Stamina": return s.playerUpgradeStamina; case "CrouchRest": return s.playerUpgradeCrouchRest; case "Speed": return s.playerUpgradeSpeed; case "Range": return s.playerUpgradeRange; case "ExtraJump": return s.playerUpgradeExtraJump; default: throw new ArgumentException("Unknown King upgrade: " + kind); }
    }

    /// <summary>
    /// Finds the ledger that hides points for the same player, stat and dictionary instance,
    /// compared by reference. limit is 2 for a restricted upgrade and 1 for any other ledger, and
    /// the first match in this order wins.
    /// </summary>
    private AgentUpgradeLedger KingHiddenLedger(KingUpgrade e, out int limit) {
        limit = 0;
        RestrictedUpgrade restricted = restrictedUpgrades.FirstOrDefault(delegate(RestrictedUpgrade x) { return x.Player == e.Player && x.Kind == e.Kind && x.Values == e.Values; });
        if (restricted != null) { limit = 2; return restricted.Ledger; }
        AgentUpgradeLedger ledger = agentUpgradeLedgers.FirstOrDefault(delegate(AgentUpgradeLedger L) { return L.Player == e.Player && L.Kind == e.Kind && L.Values == e.Values; });
        if (ledger != null) { limit = 1; return ledger; }
        if (assassinRoleHealth?.Player == e.Player && assassinRoleHealth.Kind == e.Kind && assassinRoleHealth.Values == e.Values) { limit = 1; return assassinRoleHealth; }
        if (mimicHealth?.Player == e.Player && mimicHealth.Kind == e.Kind && mimicHealth.Values == e.Values) { limit = 1; return mimicHealth; }
        if (mageHealth?.Player == e.Player && mageHealth.Kind == e.Kind && mageHealth.Values == e.Values) { limit = 1; return mageHealth; }
        if (batteryHealth?.Player == e.Player && batteryHealth.Kind == e.Kind && batteryHealth.Values == e.Values) { limit = 1; return batteryHealth; }
        if (negotiatorStamina?.Player == e.Player && negotiatorStamina.Kind == e.Kind && negotiatorStamina.Values == e.Values) { limit = 1; return negotiatorStamina; }
        if (shamanStamina?.Player == e.Player && shamanStamina.Kind == e.Kind && shamanStamina.Values == e.Values) { limit = 1; return shamanStamina; }
        if (riderStamina?.Player == e.Player && riderStamina.Kind == e.Kind && riderStamina.Values == e.Values) { limit = 1; return riderStamina; }
        if (jetStrength?.Player == e.Player && jetStrength.Kind == e.Kind && jetStrength.Values == e.Values) { limit = 1; return jetStrength; }
        return null;
    }

    /// <summary>
    /// Sums the fixed bonuses that other roles add to the same player's dictionary. They must be
    /// excluded when saving.
    /// </summary>
    private int KingInnateBonus(KingUpgrade e) {
        int total = 0;
        foreach (BirdBonus b in new[] { birdJump, muscleStrength, sonicSpeed, demonAscensionStrength, demonAscensionSpeed, tankHealthBonus }) if (b != null && b.Player == e.Player && b.Values == e.Values) total += b.Amount;
        return total;
    }

    /// <summary>
    /// Moves the applied amount to nextApplied while leaving other roles' hidden points consistent.
    /// </summary>
    private void ChangeKingUpgrade(KingUpgrade e, int nextApplied, bool live) {
        int delta = nextApplied - e.Applied; if (delta == 0) return;
        int hidden; AgentUpgradeLedger ledger = KingHiddenLedger(e, out hidden);
        int baseValue = e.Current, innate = ledger != null ? ledger.Hidden : 0;
        // Worked example: base 3, hidden 1, delta 2 gives combined 6, computed in long and
        // clamped.
        int combined = (int)Math.Max(0L, Math.Min(int.MaxValue, (long)baseValue + innate + delta));
        // HiddenAfter decides how many points stay hidden. If it keeps 1, the visible target is 5
        // and the live change is 5 − 3 = 2.
        int keepInnate = KingRules.HiddenAfter(combined, hidden), combinedTarget = combined - keepInnate, liveTarget = combinedTarget - baseValue;
        // The writing flag is set during the write and restored to its previous value even if the
        // write throws.
        bool old = agentUpgradeWriting; agentUpgradeWriting = true;
        try {
            // Health, and any change that is not live, writes the dictionary directly. Other live
            // stats go through the game's upgrade calls.
            if (!live || e.Kind == "Health") e.Values[e.Player] = combinedTarget;
            else { if (liveTarget != 0) ApplyKingNative(e, liveTarget); }
        } finally { agentUpgradeWriting = old; if (ledger != null) ledger.SetHiddenForTemporaryOverlay(keepInnate); e.Applied += e.Current + keepInnate - baseValue - innate; }
        // In the example, Applied grows by 5 + 1 − 3 − 1 = 2. Any other result means another
        // handler changed the value, and the method throws.
        if (e.Current != combinedTarget || e.Applied != nextApplied) throw new InvalidOperationException("King upgrade changed by another handler.");
        if (!live) return;
        // Raises maximum health by 20 per point, never below 1, and clamps current health to the
        // new maximum.
        if (liveTarget != 0 && e.Kind == "Health" && e.Avatar && e.Avatar.playerHealth) {
            int max = (int)Math.Max(1L, Math.Min(int.MaxValue, native.MaxHealth(e.Avatar) + 20L * liveTarget));
            SetTankHealth(e.Avatar, Math.Min(native.Health(e.Avatar), max), max, false);
        }
        // Non-Health stats replay the delta on the other clients. Every stat then sends its
        // absolute value.
        if (liveTarget != 0 && SemiFunc.IsMultiplayer()) {
            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0) throw new InvalidOperationException("King native upgrade sync view unavailable.");
            if (e.Kind != "Health") view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, e.Player, e.Kind, liveTarget);
            view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgrade" + e.Kind, e.Player, e.Current);
        }
    }

    /// <summary>
    /// Health has no case here; it is always written directly by the caller.
    /// </summary>
    private static void ApplyKingNative(KingUpgrade e, int delta) {
        switch (e.Kind) { case "Strength": PunManager.instance.UpgradePlayerGrabStrength(e.Player, delta); return; case "Stamina": PunManager.instance.UpgradePlayerEnergy(e.Player, delta); return; case "CrouchRest": PunManager.instance.UpgradePlayerCrouchRest(e.Player, delta); return; case "Speed": PunManager.instance.UpgradePlayerSprintSpeed(e.Player, delta); return; case "Range": PunManager.instance.UpgradePlayerGrabRange(e.Player, delta); return; case "ExtraJump": PunManager.instance.UpgradePlayerExtraJump(e.Player, delta); return; default: throw new ArgumentException("Unsupported King live delta."); }
    }

    /// <summary>
    /// True only on the host or in single player, with the mod enabled and no Mage error recorded.
    /// </summary>
    private bool MageAuthority {
        get { return base.enabled && hostReady && modEnabled.Value && native != null && mageError == null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer(); }
    }

    /// <summary>
    /// Patches chat sending and scene changes for the Mage. Any failure disables the Mage alone.
    /// </summary>
    private void InitializeMage() {
        try {
            // The reflected members this role needs must already be resolved, or setup stops here.
            if (mageProjectilePlayer == null || mageHurtPlayer == null || healthReady == null || tankRpc == null || upgradeRecipientSpawned == null || agentUpgradeRestarting == null) throw new MissingMemberException("Mage projectile attribution API changed.");
            magePatches = new Harmony("Guest-Role.Mage");
            magePatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "ChatMessageSend"), postfix: new HarmonyMethod(typeof(Plugin), "MageLocalChatPostfix"));
            magePatches.Patch(AccessTools.Method(typeof(PlayerAvatar), "ChatMessageSendRPC"), postfix: new HarmonyMethod(typeof(Plugin), "MageChatRpcPostfix"));
            InitializeMagePrepared();
            // Every scene transition runs MageScenePrefix first, so Mage state is cleared before
            // the level changes.
            foreach (string method in new[] { "ChangeLevel", "RestartScene", "ResetProgress" }) magePatches.Patch(AccessTools.Method(typeof(RunManager), method), new HarmonyMethod(typeof(Plugin), "MageScenePrefix"));
            magePatches.Patch(AccessTools.Method(typeof(SemiFunc), "OnSceneSwitch"), new HarmonyMethod(typeof(Plugin), "MageScenePrefix"));
            InitializeMageStaff();
        } catch (Exception e) { FailMage(e); }
    }

    /// <summary>
    /// Records the base error message, clears all Mage state, and removes only patches under the
    /// Mage Harmony id.
    /// </summary>
    private void FailMage(Exception e) {
        mageError = e.GetBaseException().Message;
        ClearMagePrepared();
        StopMageHealth();
        mageRecovery.Clear();
        if (magePatches != null) magePatches.UnpatchSelf();
        Logger.LogError("Mage stopped; other roles retained: " + e);
    }

    /// <summary>
    /// Choosing the same player does nothing. Otherwise the previous Mage's state is cleared before
    /// switching.
    /// </summary>
    private void SelectMage(string id) {
        if (mageSelected == id) return;
        ClearMagePrepared();
        StopMageHealth();
        mageRecovery.Clear();
        mageSelected = id;
    }

    /// <summary>
    /// Networked shots in multiplayer are destroyed through Photon; other shots are destroyed
    /// locally. A failed destroy is logged and the loop continues.
    /// </summary>
    private void ClearMageShots() {
        foreach (GameObject shot in mageShots.ToArray()) if (shot) {
            try { if (SemiFunc.IsMultiplayer() && shot.GetComponent<PhotonView>()) PhotonNetwork.Destroy(shot); else UnityEngine.Object.Destroy(shot); }
            catch (Exception e) { Logger.LogWarning("Mage projectile cleanup: " + e.Message); }
        }
        // The tracking collections are emptied even if some destroys failed.
        mageShots.Clear(); mageStaffShots.Clear(); mageStaffVoids.Clear();
    }

    /// <summary>
    /// A static Harmony prefix acting on the current plugin, and only on the host or in single
    /// player.
    /// </summary>
    private static void MageScenePrefix() {
        Plugin p = Current; if (!p || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        p.mageLeaving = true; p.ClearMagePrepared(); p.mageCastLimit.Clear(); p.StopMageHealth(); p.mageRecovery.Clear(); p.ClearMageShots();
    }
}
