using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Any exception from a role tick or the panel ends up in DisableAfterError, which turns
        /// the plugin off. The finally block still shows budget notices on frames that return early
        /// or fail.
        /// </summary>
        void Update()
        {
            try
            {
                // Every role ticks each frame before the hostReady and menu checks, so abilities
                // keep running while the panel is open or the host is not ready.
                SyncContext(); ObserveRoleConnections(); TickMedicRevivalSafely(); TickMedicEquipmentSafely(); TickMagnetSafely(); TickMageSafely(); RunEngineer(e => { e.Reconcile(); return true; }); TankSafely(TickTank); TickAngryModesSafely(); TickBirdSafely(); TickMeleeSpecialistSafely(); TickBurgerSafely(); TickScoutTrackerSafely(); TickAssassinSafely(); TickAgentUpgradeSuspension(); TickRestrictedUpgradeSuspension(); TickTrapperSafely(); TickBomberSafely(); TickRemoteConsumableSupplySafely(); TickBladerSafely(); TickEaterSafely(); TickZombieSafely(); TickMuscleSafely(); TickNegotiatorSafely(); TickNegotiatorStamina(); TickShamanStamina(); TickRiderStamina(); TickKingSafely(); TickKingCommandSafely(); TickGunKataSafely(); TickGunKataFeeSafely(); TickBatterySafely(); TickMimicSafely(); TickSonicSafely(); TickGunslingerSafely(); TickGunslingerFeeSafely(); TickShamanSafely(); TickDemonSafely(); TickTraderSafely(); TickRiderSafely(); TickInfluencerSafely(); TickUpgradePenaltyNoticesSafely(); TickRoleSpeech(); TickRoleExplanationsSafely();
                TickRoleMenuShortcut();
                if (!hostReady) { return; }
                // With the panel closed, pending panel clicks are dropped so they cannot fire the
                // next time it opens. Medic revival and mechanic repair only run here, never while
                // the panel is open.
                if (!menuOpen) { panelGrantRequested = panelClearRequested = panelExplainRequested = panelRandomRequested = false; TickMedic(); TickMechanicSafely(); return; }
                // Escape closes the panel before any other key or request is handled this frame,
                // and drops every pending request.
                if (Input.GetKeyDown(KeyCode.Escape)) { menuOpen = false; panelGrantRequested = panelClearRequested = panelExplainRequested = panelRandomRequested = false; return; }
                // The 0.1s unlock and control block are renewed every frame while the panel is
                // open, so they lapse about 0.1s after it closes.
                if (CursorManager.instance) { SemiFunc.CursorUnlock(0.1f); }
                if (CameraAim.Instance) { CameraAim.Instance.OverrideAimStop(); }
                // TickMechanic does not run while the panel is open, so the repair hold is reset
                // here instead of being left half-held.
                repairRules.ResetHold();
                if (InputManager.instance) { InputManager.instance.DisableControlsExcept(0.1f, blockHostInput); }
                // The roster rebuild is throttled to every 0.5s (see RefreshPlayers).
                if (Time.unscaledTime >= nextRosterRefresh) { RefreshPlayers(); }
                if (Input.GetKeyDown(KeyCode.UpArrow)) { selectedRow = Mathf.Max(0, selectedRow - 1); }
                // With an empty roster the upper bound is 0, so the row cannot pass the end.
                if (Input.GetKeyDown(KeyCode.DownArrow)) { selectedRow = Mathf.Min(Mathf.Max(0, players.Count - 1), selectedRow + 1); }
                if (Input.GetKeyDown(KeyCode.LeftArrow)) { selectedRole = RoleAvailability.Next(selectedRole, -1, PanelRoles.Length); }
                if (Input.GetKeyDown(KeyCode.RightArrow)) { selectedRole = RoleAvailability.Next(selectedRole, 1, PanelRoles.Length); }
                if (ConsumePanelRequest(ref panelExplainRequested)) { RequestRoleExplanation(panelExplainPlayerId); }
                // Randomising ends the frame, so a clear or grant requested in the same frame is
                // not applied on top of the random roles.
                if (ConsumePanelRequest(ref panelRandomRequested)) { RandomizeRoles(); return; }
                var clearRequested = ConsumePanelRequest(ref panelClearRequested);
                // Clear wins over grant. A panel click clears the player it named, while Backspace
                // clears the highlighted row.
                if (clearRequested || Input.GetKeyDown(KeyCode.Backspace))
                {
                    var targetId = clearRequested ? panelClearPlayerId : HighlightedPlayerId;
                    panelClearPlayerId = null;
                    ClearPlayerRoles(targetId);
                    // Drops a grant queued in the same frame, so the player is not given a role
                    // right after being cleared.
                    panelGrantRequested = false;
                    return;
                }
                // The panel request is consumed first, so its flag is reset even when it alone
                // triggers the grant. The panel stays open when AssignRole fails, so its notice
                // can be read.
                if ((ConsumePanelRequest(ref panelGrantRequested) || Input.GetKeyDown(KeyCode.Return)) && HighlightedPlayer
                    && AssignRole(HighlightedPlayer, selectedRole))
                {
                    menuOpen = false;
                }
            }
            catch (Exception ex) { DisableAfterError(ex); }
            finally { TickBudgetNoticesSafely(); }
        }
        /// <summary>
        /// Returns true only when the role was granted. Each branch checks its own error before
        /// ClearConflictingRoles, so a role already known to be broken leaves the player's current
        /// roles alone. Several branches tick the role once after selecting it and check the error
        /// again. On a new failure they return false after the conflicting roles have already been
        /// cleared.
        /// </summary>
        private bool AssignRole(PlayerAvatar player, int role)
        {
            if (!RoleAvailability.IsAssignable(role, PanelRoles.Length)) { return false; }
            if (!player) { return false; }
            var id = native.Id(player);
            if (string.IsNullOrEmpty(id)) { SetNotice("Player information is still loading."); return false; }
            // Read before any role is cleared, so an explanation is recorded only when the role
            // actually changes (see below).
            var oldRole = ExplanationRoleFor(id);
            if (role == 0)
            {
                if (medicEquipmentError != null)
                {
                    SetNotice("Medic drone unavailable: " + medicEquipmentError);
                    return false;
                }
                // The drone profile is loaded before conflicting roles are cleared. A load failure
                // goes through FailMedicEquipment and grants nothing.
                try { LoadMedicEquipmentProfile(); }
                catch (Exception ex) { FailMedicEquipment(ex); return false; }
                ClearConflictingRoles(id, role);
                SelectMedic(id);
                selectedName = PlayerLabel(player);
                SetNotice("Medic: " + selectedName + ". Dedicated healing drone; normal charging, 75% energy consumption. Close eyes (8 / Expression4) to recall. Hold an allied death head for 2.5 seconds to revive.");
            }
            else if (role == 1)
            {
                if (repairError != null) { SetNotice("Mechanic unavailable: " + repairError); return false; }
                ClearConflictingRoles(id, role);
                repairRules.Select(id); mechanicName = PlayerLabel(player);
                SetNotice("Mechanic: " + mechanicName + ". Hold 7 / Expression3 while holding valuables: repair 2%/s, 50%/stage.");
            }
            else if (role == 2)
            {
                if (tankError != null) { SetNotice("Tank unavailable: " + tankError); return false; }
                ClearConflictingRoles(id, role);
                tankRules.Select(id); tankName = PlayerLabel(player);
                SetNotice("Tank: " + tankName + ". Cover enemy damage within 8m; restore all ally damage; pay 50% yourself, retain at least 1 HP. Direct hits are not reduced.");
            }
            else if (role == 3)
            {
                if (birdError != null) { SetNotice("Bird unavailable: " + birdError); return false; }
                ClearConflictingRoles(id, role);
                SelectBird(id); TickBirdSafely();
                // The first tick may set birdError. In that case the selection is dropped again,
                // so the tick does not keep running it.
                if (birdError != null) { birdSelected = null; SetNotice("Bird unavailable: " + birdError); return false; }
                SetNotice("Bird: " + PlayerLabel(player) + ". Extra jump, Wings, fall protection and air steering.");
            }
            else if (role == 4)
            {
                if (meleeSpecialistError != null) { SetNotice("Brawler unavailable: " + meleeSpecialistError); return false; }
                ClearConflictingRoles(id, role);
                SelectMeleeSpecialist(id); TickMeleeSpecialistSafely();
                if (meleeSpecialistError != null) { meleeSpecialistSelected = null; SetNotice("Brawler unavailable: " + meleeSpecialistError); return false; }
                SetNotice("Brawler: " + PlayerLabel(player) + ". Tumble Launch +1, tumble damage 30 + stun 2s, melee combo x1.1 / x1.2 / x1.3 (3s).");
            }
            else if (role == 5)
            {
                if (burgerError != null) { SetNotice("Burger unavailable: " + burgerError); return false; }
                ClearConflictingRoles(id, role);
                SelectBurger(id); SetNotice("Burger: " + PlayerLabel(player) + ". Equip the Burger head-top mesh (bottom optional). Tumble while held to heal allies; death heads also heal their holders.");
            }
            else if (role == 6)
            {
                if (assassinError != null) { SetNotice("Scout unavailable: " + assassinError); return false; }
                ClearConflictingRoles(id, role);
                SelectAssassin(id); TickAssassinSafely();
                if (assassinError != null) { SetNotice("Scout unavailable: " + assassinError); return false; }
                SetNotice(ExplanationJapanese
                    ? "スカウト：マップを開くと索敵通知。チャットTTSは敵の調査を誘発しない。銃1.1倍・消費75%、未発見時のダメージ1.5倍（銃倍率と重複しない）。アイテム3つ所持で能力と一部アップグレードが無効。"
                    : "Scout: map-open radar; chat TTS does not trigger investigations. Firearms x1.1, energy 75%; unseen damage x1.5 replaces the firearm bonus. Carrying three items disables abilities and some upgrades.");
            }
            else if (role == 7)
            {
                if (trapperError != null) { SetNotice("Trapper unavailable: " + trapperError); return false; }
                ClearConflictingRoles(id, role);
                SelectTrapper(id); TickTrapperSafely();
                if (trapperError != null) { SetNotice("Trapper unavailable: " + trapperError); return false; }
                SetNotice("Trapper: " + PlayerLabel(player) + ". Look down at least 70 degrees while standing, then crouch for 0.5s: armed copy of the leftmost inventory mine 0.3m ahead (6 uses per original trap; no recharge; original removed after use 6; copies cannot be stored). Native mine detection ignores you and props held exclusively by you. Mines held exclusively by you do not ignite from their movement; release has up to 0.75s settling protection. Other targets can still trigger them.");
            }
            else if (role == 8)
            {
                if (bomberError != null) { SetNotice("Bomber unavailable: " + bomberError); return false; }
                ClearConflictingRoles(id, role);
                SelectBomber(id); SetNotice("Bomber: " + PlayerLabel(player) + ". Death triggers an explosion; an explosion kill earns revival with diminishing HP. Angry expression starts a 3-second self-destruct. Allies can be hit.");
            }
            else if (role == 9)
            {
                if (bladerError != null) { SetNotice("Blader unavailable: " + bladerError); return false; }
                ClearConflictingRoles(id, role);
                SelectBlader(id); TickBladerSafely();
                SetNotice("Blader: " + PlayerLabel(player) + ". Dedicated sword; close eyes to recall it.");
            }
            else if (role == 10)
            {
                if (eaterError != null) { SetNotice("Eater unavailable: " + eaterError); return false; }
                ClearConflictingRoles(id, role);
                SelectEater(id); TickEaterSafely();
                if (eaterError != null) { SetNotice("Eater unavailable: " + eaterError); return false; }
                SetNotice("Eater: " + PlayerLabel(player) + ". Hold a Tiny/Small valuable and activate joy (0) to eat; stand on extraction to sell stored value.");
            }
            else if (role == 11)
            {
                if (zombieError != null) { SetNotice("Zombie unavailable: " + zombieError); return false; }
                ClearConflictingRoles(id, role);
                SelectZombie(id); TickZombieSafely();
                if (zombieError != null) { SetNotice("Zombie unavailable: " + zombieError); return false; }
                SetNotice("Zombie: " + PlayerLabel(player) + ". Death Head Battery +100; head contact 20 damage (strong: 30 + 2s stun except Clown/Trudge), then 5 damage every 2s within 0.5m. Holders lose 1 HP every 2s.");
            }
            else if (role == 12)
            {
                if (muscleError != null) { SetNotice("Muscle unavailable: " + muscleError); return false; }
                ClearConflictingRoles(id,role);
                SelectMuscle(id); TickMuscleSafely();
                if (muscleError != null) { SetNotice("Muscle unavailable: " + muscleError); return false; }
                SetNotice("Muscle: " + PlayerLabel(player) + ". Strength +20, grip fatigue cycle, melee x1.2 while fresh; pre-attachment Tick grab kill; rejects ranged/trap/throwable weapons.");
            }
            else if (role == 13)
            {
                if (negotiatorError != null) { SetNotice("Negotiator unavailable: " + negotiatorError); return false; }
                ClearConflictingRoles(id, role);
                SelectNegotiator(id); TickNegotiatorSafely();
                if (negotiatorError != null) { SetNotice("Negotiator unavailable: " + negotiatorError); return false; }
                SetNotice("Negotiator: " + PlayerLabel(player) + ". Direct shop handover: each verdict has a 53.33% chance; stand inside a funded extraction to hold it.");
            }
            else if (role == 14)
            {
                if (magnetError != null) { SetNotice("Magnet unavailable: " + magnetError); return false; }
                ClearConflictingRoles(id,role);
                SelectMagnet(id); SetNotice("Magnet: " + PlayerLabel(player) + ". Narrow eyes: sustained 4m attraction plus the player, enemy or object currently aimed at. Crazy: sustained 4m repulsion. Valuable fragility: 50% in either field. Take 2 damage per second while either ability is active. After 10 idle seconds, recover half the ability HP cost at 1 HP per second. Weapon restrictions apply; shop/travel truck allow hand carrying.");
            }
            else if (role == 15)
            {
                if (mageError != null) { SetNotice("Mage unavailable: " + mageError); return false; }
                ClearConflictingRoles(id,role);
                SelectMage(id); SetNotice("Mage: " + PlayerLabel(player) + ". Chat g/r/s: Gravity/Roll/Star. Costs 10 HP (Star 5); each cast recovers 10 HP after 10s over 10s. Held staffs last 1.3x; one Health upgrade suspended.");
            }
            else if (role == 16)
            {
                if (kingError != null) { SetNotice("King unavailable: " + kingError); return false; }
                ClearConflictingRoles(id, role);
                SelectKing(id); TickKingSafely(); TickKingCommandSafely(); SetNotice("King: " + PlayerLabel(player) + ". Alive: six upgrades +1 for everyone (sprint speed excluded). Allies within 8m: Strength +1 more and enemy damage +10%. Dead: six upgrades -1 from baseline (minimum 0).");
            }
            else if (role == 17)
            {
                if (gunKataError != null) { SetNotice("Assassin unavailable: " + gunKataError); return false; }
                ClearConflictingRoles(id,role);
                SelectGunKata(id); TickGunKataSafely(); SetNotice(ExplanationJapanese ? "アサシン" : "Assassin");
            }
            else if (role == 18)
            {
                if (batteryError != null) { SetNotice("Sparky unavailable: " + batteryError); return false; }
                ClearConflictingRoles(id, role);
                SelectBattery(id); SetNotice(RoleExplanationText.Build(18, ExplanationJapanese));
            }
            else if (role == 19)
            {
                if (mimicError != null) { SetNotice("Mimic unavailable: " + mimicError); return false; }
                ClearConflictingRoles(id, role);
                SelectMimic(id); SetNotice(RoleExplanationText.Build(19, ExplanationJapanese));
            }
            else if (role == 20)
            {
                if (sonicError != null) { SetNotice("Sonic unavailable: " + sonicError); return false; }
                ClearConflictingRoles(id, role);
                SelectSonic(id); TickSonicSafely(); SetNotice(RoleExplanationText.Build(20, ExplanationJapanese));
            }
            else if (role == 21)
            {
                if (gunslingerError != null) { SetNotice("Gunslinger unavailable: " + gunslingerError); return false; }
                ClearConflictingRoles(id, role);
                SelectGunslinger(id); TickGunslingerSafely(); SetNotice(RoleExplanationText.Build(21, ExplanationJapanese));
            }
            else if (role == 22)
            {
                if (shamanError != null) { SetNotice("Shaman unavailable: " + shamanError); return false; }
                ClearConflictingRoles(id, role);
                SelectShaman(id); TickShamanSafely(); if (shamanError != null) { SetNotice("Shaman unavailable: " + shamanError); return false; }
                SetNotice(RoleExplanationText.Build(22, ExplanationJapanese));
            }
            else if (role == 23)
            {
                if (demonError != null) { SetNotice("DemonLord unavailable: " + demonError); return false; }
                ClearConflictingRoles(id, role);
                SelectDemon(id); TickDemonSafely();
                SetNotice(RoleExplanationText.Build(23, ExplanationJapanese));
            }
            else if (role == 24)
            {
                if (traderError != null) { SetNotice("Trader unavailable: " + traderError); return false; }
                ClearConflictingRoles(id, role);
                SelectTrader(id); TickTraderSafely(); if (traderError != null) { SetNotice("Trader unavailable: " + traderError); return false; }
                SetNotice(RoleExplanationText.Build(24, ExplanationJapanese));
            }
            else if (role == 25)
            {
                if (riderError != null) { SetNotice("Rider unavailable: " + riderError); return false; }
                ClearConflictingRoles(id, role);
                SelectRider(id); TickRiderSafely(); if (riderError != null) { SetNotice("Rider unavailable: " + riderError); return false; }
                SetNotice(RoleExplanationText.Build(25, ExplanationJapanese));
            }
            else if (role == 27)
            {
                if (influencerError != null) { SetNotice("Influencer unavailable: " + influencerError); return false; }
                ClearConflictingRoles(id, role);
                SelectInfluencer(id); TickInfluencerSafely();
                if (influencerError != null) { SetNotice("Influencer unavailable: " + influencerError); return false; }
                SetNotice(RoleExplanationText.Build(27, ExplanationJapanese));
            }
            // PanelRoles[role] can be indexed because IsAssignable was checked against
            // PanelRoles.Length at entry.
            Logger.LogInfo("Granted " + PanelRoles[role] + " to " + PlayerLabel(player));
            if (oldRole != role) { RecordRoleExplanation(player, id, role); }
            AnnounceRole(player, id, role, PanelRoles[role]);
            return true;
        }
        /// <summary>
        /// Rebuilds the roster and keeps the highlight on the same player id, not the same row
        /// index.
        /// </summary>
        void RefreshPlayers()
        {
            // Read before players is replaced, because HighlightedPlayerId depends on the current
            // list.
            var highlighted = HighlightedPlayerId;
            nextRosterRefresh = Time.unscaledTime + 0.5f;
            // The local player comes first, then the rest in ordinal id order, so rows stay stable
            // between refreshes whatever the culture. Players with no id yet are left out. The
            // object casts compare references, bypassing Unity's overloaded ==.
            players = GameDirector.instance ? SemiFunc.PlayerGetList().Where(p => p && !string.IsNullOrEmpty(native.Id(p))).OrderBy(p => (object)p == (object)PlayerAvatar.instance ? 0 : 1).ThenBy(p => native.Id(p), StringComparer.Ordinal).ToList() : new List<PlayerAvatar>();
            // Drops ids of players who left, so random assignment only tracks players present.
            randomRolePlayers.RemoveWhere(id => !players.Any(p => native.Id(p) == id));
            var index = highlighted == null ? -1 : players.FindIndex(p => native.Id(p) == highlighted);
            // If the highlighted player left, FindIndex gives -1, so no row stays selected. With
            // no prior highlight the row is kept unless the roster is empty.
            if (highlighted != null) { selectedRow = index; }
            else if (players.Count == 0) { selectedRow = -1; }
        }
        string RoleName { get { return PanelRoles[selectedRole]; } }
        void ClearConflictingRoles(string id, int role)
        {
            // Each position matches the role number used in AssignRole (0 medic … 27 influencer).
            // A new role must go in at its number, or the wrong selection would be cleared.
            string[] oldRoles = { rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected, meleeSpecialistSelected, burgerSelected, assassinSelected, trapperSelected, bomberSelected, bladerSelected, eaterSelected, zombieSelected, muscleSelected, negotiatorSelected, magnetSelected, mageSelected, kingSelected, gunKataSelected, batterySelected, mimicSelected, sonicSelected, gunslingerSelected, shamanSelected, demonSelected, traderSelected, riderSelected, dragonSelected, influencerSelected };
            var cleared = RoleSelection.Assign(oldRoles, role, id);
            ApplyRoleRemovals(cleared, role);
        }
        /// <summary>
        /// The host is labelled "[Host / You]" only in multiplayer, and "[You]" in single player.
        /// </summary>
        string PlayerLabel(PlayerAvatar player) { return native.Name(player) + ((object)player == (object)PlayerAvatar.instance ? SemiFunc.IsMultiplayer() ? " [Host / You]" : " [You]" : " [Guest]"); }
        void TickMedic()
        {
            // Also skipped while the game is paused (timeScale 0). Every skip resets the hold, so
            // revive progress never carries over a gap.
            if (!mapReady || !modEnabled.Value || Time.timeScale <= 0f || rules.Selected == null || medicRevivalError != null) { medicGrab.ResetHold(); return; }
            var all = SemiFunc.PlayerGetList().Where(p => p).ToArray();
            PlayerAvatar medic = all.FirstOrDefault<PlayerAvatar>(p => native.Id(p) == rules.Selected);
            medicGrab.Scope(session, LevelGenerator.Instance, medic);
            // A medic with a non-finite position is treated as unusable, because the distance
            // checks below would be meaningless.
            if (!native.CanUse(medic) || !Finite(medic.transform.position)) { medicGrab.ResetHold(); return; }
            selectedName = PlayerLabel(medic);
            var charges = rules.RevivesRemaining > 0;
            // With no revives left, no heads are gathered, so neither the notice nor the hold can
            // progress.
            var allHeads = charges ? all.Select(p => native.Head(p)).Where(h => MedicHeadEligible(medic, h)).ToArray() : new PlayerDeathHead[0];
            var now = Time.timeAsDouble;
            // Heads within 4m feed only the proximity notice. The revive itself needs the head to
            // be held.
            var near = allHeads.Where(h => Within(medic.transform.position, HeadPosition(h), 4f)).ToArray();
            TickMedicRevivalNotice(medic, charges, near, now);
            PlayerDeathHead held = allHeads.FirstOrDefault<PlayerDeathHead>(h => MedicHoldingHead(medic, h));
            // TryRevive runs ReviveTeammate as its callback. held may be null when nothing is
            // held; what happens then depends on Hold.
            if (medicGrab.Hold(held, charges, now) && rules.TryRevive(rules.Selected, now, () => ReviveTeammate(medic, held)))
            { SpeakAbility(medic, AbilityNotice.Revived); SetNotice(native.Name(medic) + " revived " + native.Name(held.playerAvatar) + ". Revival ready again in 10 minutes."); }
        }
        static Vector3 HeadPosition(PlayerDeathHead head)
        {
            // Uses the physics centre of the head when it has one, since the transform origin may
            // not sit at its centre.
            var physics = head.GetComponent<PhysGrabObject>();
            return physics ? physics.centerPoint : head.transform.position;
        }
        static bool Within(Vector3 a, Vector3 b, float radius)
        {
            // Any non-finite position counts as out of range, not as an error.
            return Finite(a) && Finite(b) && GrantRules.WithinRadius((a - b).sqrMagnitude, radius);
        }
        /// <summary>
        /// Checks the medic, head and hold again at the moment of reviving, because the callback
        /// runs after the hold was confirmed. ownerRules lets another role's rules own the revive;
        /// the default is the medic's.
        /// </summary>
        bool ReviveTeammate(PlayerAvatar medic, PlayerDeathHead head, GrantRules ownerRules = null)
        {
            ownerRules = ownerRules ?? rules;
            if (!modEnabled.Value || ownerRules.Selected != native.Id(medic) || !native.CanRevive(medic, head) || !MedicHeadEligible(medic, head) || !MedicHoldingHead(medic, head)) { return false; }
            var target = head.playerAvatar;
            var requestedHealth = GrantRules.RevivalHealth(ConfiguredReviveHealth, native.MaxHealth(target));
            // A revive that leaves the target still dead counts as a failure and returns false.
            target.Revive(false); if (native.IsDead(target)) { return false; }
            // Only the amount above 1 HP is healed after Revive. Example: a requested 50 HP gives
            // a top-up of 49.
            var extraHealth = requestedHealth - 1;
            // A failed top-up still returns true: the revive happened and its use is spent.
            if (extraHealth > 0) { try { target.playerHealth.HealOther(extraHealth, false); } catch (Exception ex) { Logger.LogWarning("Revive succeeded but its HP top-up failed; use consumed, no resend: " + ex); } }
            Logger.LogInfo("Native revive issued: " + native.Name(medic) + " -> " + native.Name(target) + "; requestedHP=" + requestedHealth + "; additionalHealing=" + extraHealth);
            return true;
        }
        /// <summary>
        /// Limited to 1..1000. A config value of 0 gives 1, and 5000 gives 1000.
        /// </summary>
        int ConfiguredReviveHealth { get { return Math.Max(1, Math.Min(1000, reviveHealth.Value)); } }
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
        /// <summary>
        /// Shown for 8s of unscaled time, so it also counts down during a pause. A new notice
        /// replaces the old one.
        /// </summary>
        void SetNotice(string text) { notice = text; noticeUntil = Time.unscaledTime + 8f; }
        /// <summary>
        /// Setting enabled to false makes Unity call OnDisable, which performs the full role
        /// cleanup.
        /// </summary>
        void DisableAfterError(Exception e) { enabled = false; hostReady = false; menuOpen = false; rules.SetSession(null); repairRules.SetSession(null); Logger.LogError("Guest-Role disabled after an error: " + e); }
        /// <summary>
        /// Releases every role and restores changed stats. The muscle, zombie, brawler, bird and
        /// tank-maximum steps are each wrapped, so an error in one is logged and the rest of the
        /// cleanup still runs.
        /// </summary>
        private void OnDisable()
        {
            ClearWideEyeCrystalGuards();
            upgradePenaltyUses.Clear();
            SelectSonic(null); SelectGunslinger(null); SelectShaman(null); SelectDemon(null); SelectTrader(null); SelectRider(null); SelectDragon(null); SelectInfluencer(null); SelectMimic(null); SelectBattery(null); SelectGunKata(null); SelectKing(null); SelectMedic(null); SelectMagnet(null); SelectMage(null); ClearMageShots(); StopAngryModes(); StopRestrictedUpgradeSuspension(); StopAgentUpgradeSuspension(false); SelectNegotiator(null);
            try { SelectMuscle(null); } catch (Exception ex) { Logger.LogError(ex); }
            try { SelectZombie(null); } catch (Exception ex) { Logger.LogError(ex); }
            roleAnnouncements.Clear();
            ResetRoleExplanations();
            randomRolePlayers.Clear(); panelRandomRequested = false;
            SelectBurger(null); SelectAssassin(null); SelectTrapper(null); SelectBomber(null); CleanupBomber(); CleanupBomberSupplies(); SelectBlader(null); CleanupBlader(); SelectEater(null); CleanupEater();
            try { ReleaseMeleeSpecialist(); meleeSpecialistSelected = null; } catch (Exception ex) { Logger.LogError(ex); }
            try { ReleaseBird(); birdSelected = null; } catch (Exception ex) { Logger.LogError(ex); }
            RunEngineer(e => { e.RestoreAll(); return true; });
            try { RestoreTankMaximum(); } catch (Exception ex) { Logger.LogError(ex); }
            // Sessions and tank bookkeeping are cleared last, after the steps above have restored
            // what they track.
            tankRules.SetSession(null); tankRevivals.Clear(); tankContexts.Clear(); tankWrites.Clear(); tankHitScope.Clear(); hostReady = false; menuOpen = false; rules.SetSession(null); repairRules.SetSession(null);
        }
    }
}
