/*
 * Hosts an in-game menu that assigns one of fourteen guest roles to players and drives the Medic
 * role's revive and heal logic. Each frame, Update first refreshes the Medic settings and the
 * session and map state through SyncContext. It then ticks every role system. After that it either
 * runs Medic and Mechanic upkeep or, while the menu is open, handles menu input that ends in
 * AssignRole or ClearPlayerRoles. The shared fields hostReady, mapReady, session and menuOpen gate
 * the later steps. OnDisable and OnDestroy release role selections and Harmony patches; any
 * exception in Update disables the component.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs every frame, so a changed healing limit takes effect right away. A hotkey value of -1
    /// means no heal key. Any other digit is mapped to an expression index by
    /// GrantRules.ExpressionForDigit.
    /// </summary>
    private void ConfigureMedic()
    {
        rules.Configure(medicHealingLimit.Value);
        int requested = medicHealingHotkey.Value == -1
            ? -1 : GrantRules.ExpressionForDigit(medicHealingHotkey.Value);
        if (requested != medicExpression)
        {
            // The channel is reset only when the mapped expression changes, so a heal already
            // being held is not carried over to the new key.
            rules.ResetChannel();
            medicExpression = requested;
        }
    }

    /// <summary>
    /// Clamps the configured revive HP into 1..1000; for example, 0 becomes 1 and 5000 becomes
    /// 1000.
    /// </summary>
    private int ConfiguredReviveHealth => Math.Max(1, Math.Min(1000, reviveHealth.Value));

    /// <summary>
    /// Returns true only when a level is generated and in its main state. Update ignores the result
    /// and reads hostReady and mapReady instead.
    /// </summary>
    bool SyncContext()
    {
        // Role control runs only on the master client or in singleplayer, and only while a room
        // object exists.
        hostReady = enabled && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                                                   && native.Room is not null;
        if (!hostReady)
        {
            // Clearing both rule sessions and the menu here stops any menu or medic action from
            // running against a room that has gone.
            rules.SetSession(null); repairRules.SetSession(null); session = null;
            menuOpen = false; mapReady = false; selectedName = "None"; return false;
        }
        object previousSession = session; session = native.Room;
        rules.SetSession(session); repairRules.SetSession(session);
        // A new room means the old player list, role names and menu-key hold no longer apply, so
        // they are reset.
        if (previousSession != session)
        {
            randomMenuHold.Reset();
            selectedName = mechanicName = "None"; players.Clear();
        }
        // mapReady needs every one of these: run and director instances, a generated level, a
        // level run and the Main game state.
        mapReady = RunManager.instance && GameDirector.instance && LevelGenerator.Instance is { Generated: true }
                   && SemiFunc.RunIsLevel() && GameDirector.instance.currentState == GameDirector.gameState.Main;
        if (mapReady)
        {
            repairRules.SetMap(LevelGenerator.Instance);
            // SetMap returning true triggers a one-off notice describing this stage's Medic and
            // Mechanic budgets.
            if (rules.SetMap(LevelGenerator.Instance))
                SetNotice($"New stage: Medic 1 revival stock (600s cooldown) + {rules.HealingLimit} HP healing; Mechanic 50% repair available.");
        }
        return mapReady;
    }
    /// <summary>
    /// Order matters: settings and context are refreshed before any role ticks read hostReady or
    /// mapReady. The role ticks run even when the host is not ready, so the early return further
    /// down only skips menu and Medic/Mechanic handling.
    /// </summary>
    void Update()
    {
        try
        {
            ConfigureMedic();
            SyncContext();
            TickMedicRevivalSafely();
            RunEngineer(e => { e.Reconcile(); return true; });
            TankSafely(TickTank);
            TickAngryModesSafely();
            TickBirdSafely();
            TickMeleeSpecialistSafely();
            TickBurgerSafely();
            TickAssassinSafely();
            TickAgentUpgradeSuspension();
            TickTrapperSafely();
            TickBomberSafely();
            TickBomberSupplySafely();
            TickBladerSafely();
            TickEaterSafely();
            TickZombieSafely();
            TickMuscleSafely();
            TickNegotiatorSafely();
            TickNegotiatorStamina();
            TickUpgradeRestrictions();
            TickRoleSpeech();
            TickRoleExplanationsSafely();
            TickRoleMenuShortcut();
            if (!hostReady) return;
            if (!menuOpen)
            {
                // Panel requests made while the menu is closed are dropped, so they cannot fire
                // the next time it opens.
                panelGrantRequested = panelClearRequested = panelExplainRequested = false;
                TickMedic();
                TickMechanicSafely();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                menuOpen = false;
                panelGrantRequested = panelClearRequested = panelExplainRequested = false;
                return;
            }
            // These calls run every frame the menu is open and use short timeouts, so cursor
            // unlock and input blocking lapse soon after the menu closes.
            if (CursorManager.instance) SemiFunc.CursorUnlock(0.1f);
            if (CameraAim.Instance) CameraAim.Instance.OverrideAimStop();
            // The medic heal channel and the mechanic hold are reset each frame so neither builds
            // progress while the player is in the menu.
            rules.ResetChannel();
            repairRules.ResetHold();
            // blockHostInput is passed as the exception to the control lock.
            if (InputManager.instance) InputManager.instance.DisableControlsExcept(0.1f, blockHostInput);
            // The roster is rebuilt at most every 0.5s while the menu is open.
            if (Time.unscaledTime >= nextRosterRefresh) RefreshPlayers();
            if (Input.GetKeyDown(KeyCode.UpArrow)) selectedRow = Mathf.Max(0, selectedRow - 1);
            // Down is clamped to the last row; with an empty list it clamps to 0.
            if (Input.GetKeyDown(KeyCode.DownArrow)) selectedRow = Mathf.Min(Mathf.Max(0, players.Count - 1), selectedRow + 1);
            // Left and right wrap around; with L roles, Left from 0 gives (0 + L - 1) % L = L - 1.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) selectedRole = (selectedRole + PanelRoles.Length - 1) % PanelRoles.Length;
            if (Input.GetKeyDown(KeyCode.RightArrow)) selectedRole = (selectedRole + 1) % PanelRoles.Length;
            if (ConsumePanelRequest(ref panelExplainRequested)) RequestRoleExplanations();
            // A clear request is handled before a grant and cancels any pending grant in the same
            // frame.
            bool clearRequested = ConsumePanelRequest(ref panelClearRequested);
            if (clearRequested || Input.GetKeyDown(KeyCode.Backspace))
            {
                // A panel clear targets the player id stored with the request; Backspace targets
                // the highlighted row.
                string target = clearRequested ? panelClearPlayerId : HighlightedPlayerId;
                panelClearPlayerId = null; ClearPlayerRoles(target); panelGrantRequested = false; return;
            }
            if (ConsumePanelRequest(ref panelGrantRequested) || Input.GetKeyDown(KeyCode.Return))
            {
                // The menu closes only when the grant succeeds, so a refusal leaves it open with
                // its notice shown.
                if (HighlightedPlayer && AssignRole(HighlightedPlayer, selectedRole)) menuOpen = false;
            }
        }
        catch (Exception e) { DisableAfterError(e); }
        finally { TickBudgetNoticesSafely(); }
    }

    /// <summary>
    /// Returns false for a role index out of range, a missing player or an unloaded id. Most
    /// branches follow one pattern: refuse if the role already has an error, clear conflicting
    /// roles, select the player, tick once, then check again for an error raised by that tick.
    /// </summary>
    private bool AssignRole(PlayerAvatar player, int role)
    {
        if (role < 0 || role >= PanelRoles.Length) return false;
        if (!player) return false;
        string id = native.Id(player);
        if (string.IsNullOrEmpty(id)) { SetNotice("Player information is still loading."); return false; }
        // The role held before this grant is read first, so an explanation is recorded only when
        // the role actually changes.
        int previousRole = ExplanationRoleFor(id);
        if (role == 0)
        {
            ClearConflictingRoles(id, role);
            rules.Select(id); selectedName = PlayerLabel(player);
            SetNotice($"Medic: {selectedName}. Approach death heads to revive; hold {MedicKeyLabel} to heal allies.");
        }
        else if (role == 1)
        {
            // Every role after the Medic first checks its own error field and refuses before
            // touching any existing selection.
            if (repairError is not null) { SetNotice($"Mechanic unavailable: {repairError}"); return false; }
            ClearConflictingRoles(id, role);
            repairRules.Select(id); mechanicName = PlayerLabel(player);
            SetNotice($"Mechanic: {mechanicName}. Hold 7 / Expression3 while holding valuables: repair 2%/s, 50%/stage.");
        }
        else if (role == 2)
        {
            if (tankError is not null) { SetNotice($"Tank unavailable: {tankError}"); return false; }
            ClearConflictingRoles(id, role);
            tankRules.Select(id); tankName = PlayerLabel(player);
            SetNotice($"Tank: {tankName}. Cover enemy damage within 8m; restore all ally damage; pay 50% yourself, retain at least 1 HP. Direct hits are not reduced.");
        }
        else if (role == 3)
        {
            if (birdError != null) { SetNotice($"Bird unavailable: {birdError}"); return false; }
            // The immediate tick brings out setup errors now; for Bird the selection is then
            // undone if one appears.
            ClearConflictingRoles(id, role); SelectBird(id); TickBirdSafely();
            if (birdError != null) { birdSelected = null; SetNotice($"Bird unavailable: {birdError}"); return false; }
            SetNotice($"Bird: {PlayerLabel(player)}. Extra jump, Wings, fall protection and air steering.");
        }
        else if (role == 4)
        {
            if (meleeSpecialistError != null) { SetNotice($"Brawler unavailable: {meleeSpecialistError}"); return false; }
            ClearConflictingRoles(id, role); SelectMeleeSpecialist(id); TickMeleeSpecialistSafely();
            if (meleeSpecialistError != null)
            { meleeSpecialistSelected = null; SetNotice($"Brawler unavailable: {meleeSpecialistError}"); return false; }
            SetNotice($"Brawler: {PlayerLabel(player)}. Tumble Launch +1, tumble damage 30 + stun 2s, melee combo x1.1 / x1.2 / x1.3 (3s).");
        }
        else if (role == 5)
        {
            if (burgerError != null) { SetNotice($"Burger unavailable: {burgerError}"); return false; }
            ClearConflictingRoles(id, role); SelectBurger(id);
            SetNotice($"Burger: {PlayerLabel(player)}. Equip the Burger head-top mesh (bottom optional). Tumble + hold 8 while held to heal allies.");
        }
        else if (role == 6)
        {
            if (assassinError != null) { SetNotice($"Agent unavailable: {assassinError}"); return false; }
            ClearConflictingRoles(id, role); SelectAssassin(id); TickAssassinSafely();
            if (assassinError != null) { SetNotice($"Agent unavailable: {assassinError}"); return false; }
            SetNotice($"Agent: {PlayerLabel(player)}. Silent to enemies, 2x recognition time; firearms x1.1; unseen base damage x1.5 (replaces firearm bonus).");
        }
        else if (role == 7)
        {
            if (trapperError != null) { SetNotice($"Trapper unavailable: {trapperError}"); return false; }
            ClearConflictingRoles(id, role); SelectTrapper(id); TickTrapperSafely();
            if (trapperError != null) { SetNotice($"Trapper unavailable: {trapperError}"); return false; }
            SetNotice($"Trapper: {PlayerLabel(player)}. Look down at least 70 degrees while standing, then crouch for 0.5s: armed copy of the leftmost inventory mine 0.3m ahead (6 uses per original trap; no recharge; original removed after use 6; copies cannot be stored). Native mine detection ignores you and props held exclusively by you. Mines held exclusively by you do not ignite from their movement; release has up to 0.75s settling protection. Other targets can still trigger them.");
        }
        else if (role == 8)
        {
            if (bomberError != null) { SetNotice($"Bomber unavailable: {bomberError}"); return false; }
            ClearConflictingRoles(id, role); SelectBomber(id);
            SetNotice($"Bomber: {PlayerLabel(player)}. Death triggers a clown explosion; a direct kill revives you after 3s at 1 HP. One temporary grenade per stage. Allies can be hit.");
        }
        else if (role == 9)
        {
            if (bladerError != null) { SetNotice($"Blader unavailable: {bladerError}"); return false; }
            ClearConflictingRoles(id, role); SelectBlader(id); TickBladerSafely();
            SetNotice($"Blader: {PlayerLabel(player)}. Dedicated sword; close eyes to recall it.");
        }
        else if (role == 10)
        {
            if (eaterError != null) { SetNotice($"Eater unavailable: {eaterError}"); return false; }
            ClearConflictingRoles(id, role); SelectEater(id); TickEaterSafely();
            if (eaterError != null) { SetNotice($"Eater unavailable: {eaterError}"); return false; }
            SetNotice($"Eater: {PlayerLabel(player)}. Hold a Tiny/Small valuable and activate joy (0) to eat; stand on extraction to sell stored value.");
        }
        else if (role == 11)
        {
            if (zombieError != null) { SetNotice($"Zombie unavailable: {zombieError}"); return false; }
            ClearConflictingRoles(id, role); SelectZombie(id); TickZombieSafely();
            if (zombieError != null) { SetNotice($"Zombie unavailable: {zombieError}"); return false; }
            SetNotice($"Zombie: {PlayerLabel(player)}. Death Head Battery +100; head contact 20 damage (strong: 30 + 2s stun except Clown/Trudge), then 5 damage every 2s within 0.5m. Holders lose 1 HP every 2s.");
        }
        else if (role == 12)
        {
            if (muscleError != null) { SetNotice($"Muscle unavailable: {muscleError}"); return false; }
            ClearConflictingRoles(id, role); SelectMuscle(id); TickMuscleSafely();
            if (muscleError != null) { SetNotice($"Muscle unavailable: {muscleError}"); return false; }
            SetNotice($"Muscle: {PlayerLabel(player)}. Strength +20, grip fatigue cycle, melee x1.2 while fresh; pre-attachment Tick grab kill; rejects ranged/trap/throwable weapons.");
        }
        else if (role == 13)
        {
            if (negotiatorError != null) { SetNotice($"Negotiator unavailable: {negotiatorError}"); return false; }
            ClearConflictingRoles(id, role); SelectNegotiator(id); TickNegotiatorSafely();
            if (negotiatorError != null) { SetNotice($"Negotiator unavailable: {negotiatorError}"); return false; }
            SetNotice($"Negotiator: {PlayerLabel(player)}. Direct shop handover: each verdict has a 53.33% chance; stand inside a funded extraction to hold it.");
        }
        // Reached only by a successful branch; PanelRoles supplies the logged and announced role
        // name for the index.
        Logger.LogInfo($"Granted {PanelRoles[role]} to {PlayerLabel(player)}");
        if (previousRole != role) RecordRoleExplanation(player, id, role);
        AnnounceRole(player, id, role, PanelRoles[role]);
        return true;
    }

    /// <summary>
    /// Keeps the local player first, then sorts the rest by id in ordinal order, so row order stays
    /// stable between refreshes. Players with no id are left out.
    /// </summary>
    private void RefreshPlayers()
    {
        string highlighted = HighlightedPlayerId;
        nextRosterRefresh = Time.unscaledTime + 0.5f;
        players = GameDirector.instance
            ? SemiFunc.PlayerGetList()
                .Where(p => p && !string.IsNullOrEmpty(native.Id(p)))
                .OrderBy(p => p != PlayerAvatar.instance ? 1 : 0)
                .ThenBy(p => native.Id(p), StringComparer.Ordinal)
                .ToList()
            : [];
        // The highlighted player is found again by id. If that player has left, the row becomes
        // -1. If nothing was highlighted and the list is not empty, the row is left unchanged.
        int index = highlighted == null ? -1 : players.FindIndex(p => native.Id(p) == highlighted);
        if (highlighted != null) selectedRow = index;
        else if (players.Count == 0) selectedRow = -1;
    }

    /// <summary>
    /// Maps the menu's role index to a display name; 13 and any other value fall through to
    /// Negotiator.
    /// </summary>
    private string RoleName => selectedRole switch
    {
        0 => "Medic", 1 => "Mechanic", 2 => "Tank", 3 => "Bird", 4 => "Brawler",
        5 => "Burger", 6 => "Agent", 7 => "Trapper", 8 => "Bomber", 9 => "Blader",
        10 => "Eater", 11 => "Zombie", 12 => "Muscle", _ => "Negotiator",
    };

    /// <summary>
    /// The slot order here must match the role indices used by AssignRole (0 Medic through 13
    /// Negotiator). RoleSelection.Assign uses this order to decide which slots to clear for this id
    /// and role. ApplyRoleRemovals then carries out those removals.
    /// </summary>
    private void ClearConflictingRoles(string id, int role)
    {
        string[] remaining = RoleSelection.Assign([
            rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected,
            meleeSpecialistSelected, burgerSelected, assassinSelected, trapperSelected,
            bomberSelected, bladerSelected, eaterSelected, zombieSelected, muscleSelected,
            negotiatorSelected,
        ], role, id);
        ApplyRoleRemovals(remaining, role);
    }

    /// <summary>
    /// The suffix marks the local player as host only in multiplayer; every other player is
    /// labelled a guest.
    /// </summary>
    private string PlayerLabel(PlayerAvatar player) => native.Name(player) + (player == PlayerAvatar.instance
        ? SemiFunc.IsMultiplayer() ? " [Host / You]" : " [You]" : " [Guest]");

    /// <summary>
    /// Does nothing and resets the heal channel when the map is not ready, the mod is off, the game
    /// is paused or no Medic is selected.
    /// </summary>
    void TickMedic()
    {
        if (!mapReady || !modEnabled.Value || Time.timeScale <= 0f || rules.Selected is null)
        { rules.ResetChannel(); return; }
        PlayerAvatar[] roster = SemiFunc.PlayerGetList().Where(p => p).ToArray();
        PlayerAvatar medic = roster.FirstOrDefault(p => native.Id(p) == rules.Selected);
        // A Medic who cannot act, or whose position is NaN or infinite, also has the channel
        // reset, so a heal hold cannot survive an invalid frame.
        if (!native.CanUse(medic) || !Finite(medic.transform.position))
        { rules.ResetChannel(); return; }
        selectedName = PlayerLabel(medic);
        PlayerAvatar justRevived = null;
        // Revive is tried before healing so that the player just revived can be left out of this
        // frame's healing.
        if (medicRevivalError == null && rules.RevivesRemaining > 0)
        {
            // Candidates are death heads within 3m that the Medic may revive, that have a clear
            // pit, and that are not already waiting on a Tank or Eater revival. The closest wins,
            // with ties broken by ordinal id.
            PlayerDeathHead nearest = roster.Select(p => native.Head(p))
                .Where(h => !TankRevivalPending(h ? h.playerAvatar : null)
                            && !EaterRevivalPending(h ? h.playerAvatar : null)
                            && native.CanRevive(medic, h)
                            && MedicHeadPitClear(h)
                            && Within(medic.transform.position, HeadPosition(h), 3f))
                .OrderBy(h => (HeadPosition(h) - medic.transform.position).sqrMagnitude).ThenBy(h => native.Id(h.playerAvatar), StringComparer.Ordinal)
                .FirstOrDefault();
            // TryRevive gets the revive as a callback, so the stock and cooldown are spent only if
            // ReviveTeammate returns true.
            if (nearest && rules.TryRevive(rules.Selected, Time.timeAsDouble, () => ReviveTeammate(medic, nearest)))
            { justRevived = nearest.playerAvatar; SetNotice($"{native.Name(medic)} revived {native.Name(justRevived)}. Revival ready again in 10 minutes."); }
        }
        // Healing needs a configured expression (index 1 or higher) that is active. It is also
        // blocked while the Medic holds a boombox.
        bool expression = medicExpression >= 1 && native.ExpressionActive(medic, medicExpression) && !HoldingBoombox(medic);
        if (rules.HealingTick(native.Id(medic), medic, expression, Time.timeAsDouble)) HealNearby(medic, roster, justRevived);
    }

    /// <summary>
    /// Checks both the parents and the children of the grabbed transform, so a boombox is found
    /// whichever part of it is held.
    /// </summary>
    static bool HoldingBoombox(PlayerAvatar avatar)
    {
        var grabbed = avatar.physGrabber ? avatar.physGrabber.grabbedObjectTransform : null;
        return grabbed && (grabbed.GetComponentInParent<ValuableBoombox>() || grabbed.GetComponentInChildren<ValuableBoombox>());
    }

    /// <summary>
    /// Uses the grab object's center point when one exists, so distances are measured to the head's
    /// physical center.
    /// </summary>
    static Vector3 HeadPosition(PlayerDeathHead head)
    {
        var physGrab = head.GetComponent<PhysGrabObject>();
        return physGrab ? physGrab.centerPoint : head.transform.position;
    }

    /// <summary>
    /// Non-finite positions always fail, so NaN coordinates never count as in range.
    /// </summary>
    static bool Within(Vector3 a, Vector3 b, float radius)
    { return Finite(a) && Finite(b) && GrantRules.WithinRadius((a - b).sqrMagnitude, radius); }

    /// <summary>
    /// Runs inside TryRevive and repeats the range, permission and pit checks, so a target that
    /// changed after selection is refused and no stock is used.
    /// </summary>
    bool ReviveTeammate(PlayerAvatar medic, PlayerDeathHead head)
    {
        if (!modEnabled.Value || rules.Selected != native.Id(medic) || !native.CanRevive(medic, head)
            || !MedicHeadPitClear(head)
            || !Within(medic.transform.position, HeadPosition(head), 3f)) return false;
        PlayerAvatar patient = head.playerAvatar;
        // The requested HP is worked out from the configured revive health and the patient's max
        // HP before the revive happens.
        int requestedHealth = GrantRules.RevivalHealth(ConfiguredReviveHealth, native.MaxHealth(patient));
        patient.Revive(false);
        if (native.IsDead(patient)) return false;
        // The revive is treated as giving one point, so only the rest is healed; for example,
        // requestedHealth 50 gives a top-up of 49.
        int additionalHealing = requestedHealth - 1;
        if (additionalHealing > 0)
        {
            // A failed top-up is only logged. The method still returns true because the revive
            // already took place.
            try { patient.playerHealth.HealOther(additionalHealing, false); }
            catch (Exception e) { Logger.LogWarning("Revive succeeded but its HP top-up failed; use consumed, no resend: " + e); }
        }
        Logger.LogInfo($"Native revive issued: {native.Name(medic)} -> {native.Name(patient)}; requestedHP={requestedHealth}; additionalHealing={additionalHealing}");
        return true;
    }
    /// <summary>
    /// Allies within 5m are healed nearest first, so a limited healing budget goes to the closest
    /// players.
    /// </summary>
    void HealNearby(PlayerAvatar medic, PlayerAvatar[] roster, PlayerAvatar justRevived)
    {
        int healed = 0;
        foreach (PlayerAvatar avatar in roster.Where(p => p != medic && p != justRevived && native.CanUse(p)
                     && Within(medic.transform.position, p.transform.position, 5f))
                     .OrderBy(p => (p.transform.position - medic.transform.position).sqrMagnitude).ThenBy(p => native.Id(p), StringComparer.Ordinal))
        {
            // ReserveHealing takes the amount from the Medic's shared budget using the ally's
            // current and max health. A result of zero or less skips that ally.
            int amount = rules.ReserveHealing(native.Id(medic), native.Health(avatar), native.MaxHealth(avatar));
            if (amount <= 0) continue;
            avatar.playerHealth.HealOther(amount, true);
            healed += amount;
        }
        // The exhaustion notice appears only on the tick that actually healed someone and used up
        // the remaining budget.
        if (healed > 0 && rules.HealingRemaining == 0)
            SetNotice($"Ally healing exhausted; replenishes in 10 minutes: {rules.HealingUsed}/{rules.HealingLimit} HP used.");
    }

    static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    /// <summary>
    /// Notices last 8 seconds of unscaled time, so they still expire while the game is paused.
    /// </summary>
    private void SetNotice(string text) { notice = text; noticeUntil = Time.unscaledTime + 8f; }

    /// <summary>
    /// Setting enabled to false makes Unity call OnDisable, which releases the role state; the
    /// sessions are also cleared here.
    /// </summary>
    private void DisableAfterError(Exception e)
    { enabled = false; hostReady = false; menuOpen = false; rules.SetSession(null); repairRules.SetSession(null); Logger.LogError($"Guest-Role disabled after an error: {e}"); }

    /// <summary>
    /// Each role selection is released. Calls that can throw are wrapped one by one, so a single
    /// failure still lets the later cleanup run.
    /// </summary>
    void OnDisable()
    {
        StopAngryModes();
        StopAgentUpgradeSuspension(false); SelectNegotiator(null);
        try { SelectMuscle(null); }
        catch (Exception e) { Logger.LogError(e); }
        try { SelectZombie(null); }
        catch (Exception e) { Logger.LogError(e); }
        StopUpgradeRestrictions(false);
        roleAnnouncements.Clear(); ResetRoleExplanations();
        SelectBurger(null); SelectAssassin(null); SelectTrapper(null); SelectBomber(null); CleanupBomber();
        CleanupBomberSupplies(); SelectBlader(null); CleanupBlader(); SelectEater(null); CleanupEater();
        try { ReleaseMeleeSpecialist(); meleeSpecialistSelected = null; }
        catch (Exception e) { Logger.LogError(e); }
        try { ReleaseBird(); birdSelected = null; }
        catch (Exception e) { Logger.LogError(e); }
        RunEngineer(e => { e.RestoreAll(); return true; });
        try { RestoreTankMaximum(); }
        catch (Exception e) { Logger.LogError(e); }
        tankRules.SetSession(null); tankRevivals.Clear(); tankContexts.Clear(); tankWrites.Clear(); tankHitScope.Clear();
        hostReady = false;
        menuOpen = false;
        rules.SetSession(null);
        repairRules.SetSession(null);
    }

    /// <summary>
    /// Removes every Harmony patch group and frees the pointer and bridge objects. Current is
    /// cleared only if it still points to this instance.
    /// </summary>
    void OnDestroy()
    {
        StopAngryModes();
        medicRevivalPatches?.UnpatchSelf();
        brawlerPowerPatches?.UnpatchSelf();
        musclePatches?.UnpatchSelf();
        StopNegotiatorStamina(true);
        negotiatorPatches?.UnpatchSelf(); SelectNegotiator(null);
        try { SelectMuscle(null); }
        catch (Exception e) { Logger.LogError(e); }
        zombieJumpPatches?.UnpatchSelf();
        StopAgentUpgradeSuspension(true);
        try { SelectZombie(null); StopZombieCombat(); }
        catch (Exception e) { Logger.LogError(e); }
        StopUpgradeRestrictions(true);
        DisposeRoleDrawbackDamage();
        if (panelPointer) Destroy(panelPointer);
        roleBridge?.Dispose();
        engineerPatches?.UnpatchSelf();
        tankPatches?.UnpatchSelf();
        birdPatches?.UnpatchSelf();
        meleeSpecialistPatches?.UnpatchSelf();
        assassinPatches?.UnpatchSelf();
        // Trapper mine collisions and carry state are restored before the Trapper patches are
        // removed.
        RestoreTrapperMineCollisions(); ResetTrapperMineCarry();
        trapperPatches?.UnpatchSelf();
        CleanupBomberSupplies();
        bomberSupplyPatches?.UnpatchSelf();
        bomberPatches?.UnpatchSelf();
        bladerPatches?.UnpatchSelf();
        eaterPatches?.UnpatchSelf();
        roleUpgradePatches?.UnpatchSelf();
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Menu key input counts only when the host is ready, the window has focus and chat is not
    /// active.
    /// </summary>
    private void TickRoleMenuShortcut()
    {
        bool allowed = hostReady && UnityEngine.Application.isFocused
                       && (!ChatManager.instance || !ChatManager.instance.StateIsActive());
        // The hold helper tells a tap, which toggles the menu, apart from a hold, which randomizes
        // roles.
        RoleMenuAction action = randomMenuHold.Step(menuKey.Value.IsDown(), menuKey.Value.IsPressed(), allowed, Time.unscaledTime);
        if (action == RoleMenuAction.Tap)
        {
            menuOpen = !menuOpen;
            // Opening the menu rebuilds the roster and highlights the first row.
            if (menuOpen) { RefreshPlayers(); selectedRow = 0; }
        }
        else if (action == RoleMenuAction.Randomize)
        {
            // Randomizing drops pending grant and clear requests so they cannot undo the random
            // assignment.
            panelGrantRequested = panelClearRequested = false;
            RandomizeRoles();
        }
    }

    /// <summary>
    /// Checks the id against all fourteen role slots, in the same slot order that
    /// ClearConflictingRoles uses.
    /// </summary>
    bool HasGuestRole(string id)
    {
        return new[] {
            rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected,
            meleeSpecialistSelected, burgerSelected, assassinSelected, trapperSelected,
            bomberSelected, bladerSelected, eaterSelected, zombieSelected, muscleSelected,
            negotiatorSelected,
        }.Contains(id);
    }

}
