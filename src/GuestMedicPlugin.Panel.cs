/*
 * Draws the role-assignment panel with Unity IMGUI while the host is ready, and turns its buttons
 * into request flags that other code reads later. The same file clears a player's roles, queues
 * role announcements that are spoken through the player's voice-chat TTS, and runs the Tank role:
 * its raised maximum health, its damage observation and its vulnerability bookkeeping. Role slots
 * use one fixed index order, 0 to 13, in PanelError, ClearPlayerRoles, ApplyRoleRemovals and
 * TickRoleSpeech. Harmony patches on HurtCollider.PlayerHurt and PlayerHealth.Hurt feed hit scopes
 * and damage contexts into the Tank logic. Any Tank exception sets tankError, and TankSafely then
 * skips every later Tank action.
 */
using System;
using BepInEx.Bootstrap;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GuestMedic
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Maps the selected panel role index to the error string of the subsystem behind it. Index
        /// 0 has no error. Index 1 reports repairError before engineerError. Any index above 12,
        /// including 13, falls through to negotiatorError.
        /// </summary>
        private string PanelError
        {
            get
            {
                switch (selectedRole)
                {
                    case 0: return null;
                    case 1: return repairError ?? engineerError;
                    case 2: return tankError;
                    case 3: return birdError;
                    case 4: return meleeSpecialistError;
                    case 5: return burgerError;
                    case 6: return assassinError;
                    case 7: return trapperError;
                    case 8: return bomberError;
                    case 9: return bladerError;
                    case 10: return eaterError;
                    case 11: return zombieError;
                    case 12: return muscleError;
                    default: return negotiatorError;
                }
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn until the host is ready and the component is enabled.
            if (!hostReady || !enabled) return;
            PreparePanelStyles();
            if (!menuOpen)
            {
                // While the menu is closed, only the notice banner is shown, and only until
                // noticeUntil passes. The banner width is capped at 680 pixels or the screen width
                // minus the 20-pixel margins on each side.
                if (Time.unscaledTime < noticeUntil)
                {
                    Rect n = new Rect(20, 20, Mathf.Min(680, Screen.width - 40f), 85f);
                    PanelFill(n, new Color(.12f, .12f, .14f, .94f));
                    GUI.Label(new Rect(n.x + 12, n.y + 10, n.width - 24, n.height - 20), notice, panelText);
                }
                return;
            }
            // Matrix, colour and enabled state are saved here and restored in finally, so the
            // scaling and disabled buttons below cannot leak into later OnGUI drawing, even if
            // drawing throws.
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;
            bool oldEnabled = GUI.enabled;
            try
            {
                PanelFill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .5f));
                // Scales a 1700x816 design panel to fit the screen. At 1920x1080 the scale is 0.5
                // × min(1.5, 1.317) ≈ 0.659. That gives a design space of about 2916x1640, and the
                // panel is centred at x ≈ 608, y ≈ 412.
                float scale = .5f * Mathf.Min(Screen.width / 1280f, Screen.height / 820f);
                float designWidth = Screen.width / scale, designHeight = Screen.height / scale;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
                float x = (designWidth - 1700f) / 2f, y = (designHeight - 816f) / 2f;
                PanelFill(new Rect(x, y, 1700, 816), new Color(.29f, .29f, .30f));
                PanelFill(new Rect(x, y, 1700, 66), new Color(.55f, .13f, .14f));
                GUI.Label(new Rect(x + 26, y + 17, 1540, 40), "Guest-Role  /  ROLE ASSIGNMENT", panelTitle);
                if (PanelButton(new Rect(x + 1700 - 62, y + 14, 44, 38), "X", false, false)) menuOpen = false;
                GUI.Label(new Rect(x + 26, y + 82, 1648, 25), "01  SELECT ROLE", panelSmall);
                for (int i = 0; i < PanelRoles.Length; i++)
                {
                    // The role buttons share 1657 design units of width equally, and each button
                    // is 9 units narrower than its slot to leave a gap.
                    if (PanelButton(new Rect(x + 26 + i * (1657f / PanelRoles.Length), y + 112, 1657f / PanelRoles.Length - 9, 48), PanelRoles[i], selectedRole == i, false)) selectedRole = i;
                }
                GUI.Label(new Rect(x + 26, y + 179, 1648, 26), "02  SELECT PLAYER   /   " + players.Count.ToString() + " connected", panelSmall);
                Rect list = new Rect(x + 26, y + 212, 1648, 214);
                PanelFill(list, new Color(.16f, .16f, .18f));
                // Runs only when selectedRow changed since the last frame, for example through the
                // arrow keys, and scrolls just enough to bring that 50-unit row into the 214-unit
                // view. With selectedRow 5, top is 260 and bottom is 310. With the scroll at 0,
                // bottom exceeds 214, so the scroll becomes 96.
                if (lastPanelRow != selectedRow)
                {
                    float top = selectedRow * 52f, bottom = top + 50f;
                    if (top < panelScroll.y) panelScroll.y = top;
                    if (bottom > panelScroll.y + 214f) panelScroll.y = bottom - 214f;
                    lastPanelRow = selectedRow;
                }
                panelScroll = GUI.BeginScrollView(list, panelScroll,
                    new Rect(0, 0, 1622, Mathf.Max(214, players.Count * 52)));
                for (int i = 0; i < players.Count; i++)
                {
                    // Destroyed players are skipped but keep their slot, so the row numbers, the y
                    // positions and selectedRow stay aligned with the list index.
                    if (!players[i]) continue;
                    string roles = GrantedRoles(players[i]);
                    string row = (i + 1).ToString() + ".  " + PlayerLabel(players[i]) +
                        (string.IsNullOrEmpty(roles) ? "   [No role]" : "   " + roles);
                    if (PanelButton(new Rect(4, i * 52 + 3, 1614, 46), row, selectedRow == i, true)) selectedRow = i;
                }
                if (players.Count == 0)
                    GUI.Label(new Rect(16, 18, 1590, 80),
                        "Waiting for players...\nOpen this panel after your character appears.", panelText);
                GUI.EndScrollView();
                PanelFill(new Rect(x + 26, y + 443, 1648, 112), new Color(.23f, .23f, .25f));
                GUI.Label(new Rect(x + 42, y + 454, 1616, 94), RoleDescription, panelText);
                // The status line shows the role's error first, then an unexpired notice, and
                // otherwise the default hint.
                string state = PanelError != null ? "Unavailable: " + PanelError : Time.unscaledTime < noticeUntil ? notice : "One role per player. Assigning a role replaces their previous role.";
                GUI.Label(new Rect(x + 26, y + 570, 1648, 54), state, panelSmall);
                // Assign and clear are disabled when no player is highlighted. The enabled state
                // is set back right after these two buttons.
                GUI.enabled = oldEnabled && HighlightedPlayer != null;
                // The button only raises panelGrantRequested; this method does not grant the role.
                if (PanelButton(new Rect(x + 26, y + 638, 1340, 56), "ASSIGN  " + RoleName, true, false)) panelGrantRequested = true;
                if (PanelButton(new Rect(x + 1700 - 318, y + 638, 292, 56), "CLEAR PLAYER ROLE", false, false))
                {
                    // The player id is captured at click time, so the clear targets this player
                    // even if the highlight moves before the request is handled.
                    panelClearPlayerId = HighlightedPlayerId;
                    panelClearRequested = true;
                }
                GUI.enabled = oldEnabled;
                if (PanelButton(new Rect(x + 26, y + 708, 1648, 50), ExplanationJapanese ? "ロールの説明" : "Role explanation", false, false)) panelExplainRequested = true;
                GUI.Label(new Rect(x + 26, y + 780, 1648, 24), "Arrows: choose   Enter: assign   Backspace: clear selected player's role   " + menuKey.Value + " tap / Esc: close   Hold " + menuKey.Value + " 1s: randomize all", panelSmall);
            }
            finally
            {
                GUI.matrix = old;
                GUI.color = oldColor;
                GUI.enabled = oldEnabled;
            }
            // The pointer is drawn after the panel state is restored, and only on Repaint events,
            // so it appears once per frame on top of the panel.
            if (menuOpen && Event.current.type == EventType.Repaint) DrawPanelPointer();
        }

        private void DrawPanelPointer()
        {
            // The pointer texture is built once and reused. The check uses Unity's object truth
            // test, so a destroyed texture is rebuilt.
            if (!panelPointer)
            {
                panelPointer = new Texture2D(24, 32, TextureFormat.RGBA32, false);
                panelPointer.filterMode = FilterMode.Point;
                Color[] px = new Color[24 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 24; x++)
                    {
                        // The arrow is a triangle that widens 0.64 pixels per row, plus a tail
                        // rectangle. Pixels in the inner regions are white, the rest of the shape
                        // is a black outline, and everything outside is transparent.
                        bool body = y < 25 && x <= y * .64f, tail = y >= 17 && y < 31 && x >= 7 && x <= 12,
                            inside = y >= 4 && y < 22 && x >= 2 && x <= y * .64f - 2, tailInside = y >= 18 && y < 29 && x >= 9 && x <= 10;
                        // The row is flipped with 31 - y because SetPixels starts from the bottom
                        // row, while the loop draws the arrow from its tip at the top.
                        px[(31 - y) * 24 + x] = body || tail ? (inside || tailInside ? Color.white : Color.black) : Color.clear;
                    }
                }
                panelPointer.SetPixels(px); panelPointer.Apply();
            }
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;
            try
            {
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                Vector3 mouse = Input.mousePosition;
                // The cursor size never drops below 1x and grows above 1080 pixels of height. At
                // 2160 pixels it is 2x, so the pointer is 48x64.
                float size = Mathf.Max(1, Screen.height / 1080f);
                // Input.mousePosition counts y from the bottom and GUI counts from the top, so y
                // is flipped. The matrix is identity here so the cursor ignores the panel scale.
                GUI.DrawTexture(new Rect(mouse.x, Screen.height - mouse.y, 24 * size, 32 * size), panelPointer);
            }
            finally
            {
                GUI.matrix = old;
                GUI.color = oldColor;
            }
        }

        private void ClearPlayerRoles(string id)
        {
            // An empty id or an id with no live connected player ends with a notice and changes
            // nothing.
            PlayerAvatar player = string.IsNullOrEmpty(id) ? null
                : players.FirstOrDefault(p => p && native.Id(p) == id);
            if (!player)
            {
                SetNotice("Select a connected player first.");
                return;
            }
            // The array order must match the role indices 0 to 13 used by ApplyRoleRemovals.
            string[] before = { rules.Selected, repairRules.Selected, tankRules.Selected,
                birdSelected, meleeSpecialistSelected, burgerSelected, assassinSelected,
                trapperSelected, bomberSelected, bladerSelected, eaterSelected,
                zombieSelected, muscleSelected, negotiatorSelected };
            string[] after = RoleSelection.ClearPlayer(before, id);
            // If ClearPlayer returns the same contents, the player held no slot, so nothing is
            // removed.
            if (before.SequenceEqual(after))
            {
                SetNotice(PlayerLabel(player) + " has no Guest-Role role.");
                return;
            }
            // Role -1 exempts no slot, so every slot that ClearPlayer changed is cleared.
            ApplyRoleRemovals(after, -1);
            SetNotice("Role cleared: " + PlayerLabel(player) + ". Stage budgets were kept.");
            Logger.LogInfo("Cleared Guest-Role role from " + PlayerLabel(player));
        }

        /// <summary>
        /// Compares each slot's current holder with next. Each differing slot is set to no one, not
        /// to next[i], except the slot whose index equals role, which is left untouched. The
        /// Engineer reconcile runs once after all slots are processed.
        /// </summary>
        private void ApplyRoleRemovals(string[] next, int role)
        {
            if (role != 0 && rules.Selected != next[0]) { rules.Select(null); selectedName = "None"; }
            if (role != 1 && repairRules.Selected != next[1]) { repairRules.Select(null); mechanicName = "None"; }
            // Clearing the Tank also restores the former Tank's maximum health. This runs through
            // TankSafely, so a failure disables Tank instead of escaping.
            if (role != 2 && tankRules.Selected != next[2])
            {
                tankRules.Select(null); tankName = "None";
                TankSafely(RestoreTankMaximum);
            }
            if (role != 3 && birdSelected != next[3]) SelectBird(null);
            if (role != 4 && meleeSpecialistSelected != next[4]) SelectMeleeSpecialist(null);
            if (role != 5 && burgerSelected != next[5]) SelectBurger(null);
            if (role != 6 && assassinSelected != next[6]) SelectAssassin(null);
            if (role != 7 && trapperSelected != next[7]) SelectTrapper(null);
            if (role != 8 && bomberSelected != next[8]) SelectBomber(null);
            if (role != 9 && bladerSelected != next[9]) SelectBlader(null);
            if (role != 10 && eaterSelected != next[10]) SelectEater(null);
            if (role != 11 && zombieSelected != next[11]) SelectZombie(null);
            if (role != 12 && muscleSelected != next[12]) SelectMuscle(null);
            if (role != 13 && negotiatorSelected != next[13]) SelectNegotiator(null);
            RunEngineer(e => { e.Reconcile(); return true; });
        }

        private void AnnounceRole(PlayerAvatar player, string id, int role, string text)
        {
            // Each player id keeps at most one pending announcement; a newer one replaces the
            // older one.
            roleAnnouncements.RemoveAll(a => a.Id == id);
            // An announcement expires 15 unscaled seconds after it is queued. Room ties it to the
            // current session so a room change drops it.
            roleAnnouncements.Add(new RoleAnnouncement { Player = player, Id = id, Role = role, Text = text,
                Room = session, Deadline = Time.unscaledTime + 15f });
            // Attempts delivery at once. If the voice is not ready, the entry waits for later
            // ticks.
            TickRoleSpeech();
        }

        private void TickRoleSpeech()
        {
            // The loop runs backwards because entries are removed while it iterates.
            for (int i = roleAnnouncements.Count - 1; i >= 0; i--)
            {
                RoleAnnouncement state = roleAnnouncements[i];
                // Finds the current holder of the announced slot, using the same index order as
                // the panel. Any index other than 0 to 12 reads negotiatorSelected.
                string selected = state.Role == 0 ? rules.Selected
                    : state.Role == 1 ? repairRules.Selected : state.Role == 2 ? tankRules.Selected
                    : state.Role == 3 ? birdSelected : state.Role == 4 ? meleeSpecialistSelected : state.Role == 5 ? burgerSelected : state.Role == 6 ? assassinSelected : state.Role == 7 ? trapperSelected : state.Role == 8 ? bomberSelected : state.Role == 9 ? bladerSelected : state.Role == 10 ? eaterSelected : state.Role == 11 ? zombieSelected : state.Role == 12 ? muscleSelected : negotiatorSelected;
                // -1 announces a cleared role and stays valid only while the player holds none.
                if (state.Role == -1) selected = HasGuestRole(state.Id) ? null : state.Id;
                // An entry is dropped if the host is not ready, the mod is off, the session
                // changed, the player is gone, the player no longer holds the announced role, or
                // the deadline passed.
                if (!hostReady || !modEnabled.Value || state.Room != session || !state.Player
                    || selected != state.Id || Time.unscaledTime > state.Deadline)
                {
                    roleAnnouncements.RemoveAt(i);
                    continue;
                }
                // The voice chat component is read through reflection. Speech is only sent during
                // the Main game state once a TTS voice exists; otherwise the entry stays queued.
                PlayerVoiceChat voice = roleVoiceChat?.GetValue(state.Player) as PlayerVoiceChat;
                if (GameDirector.instance
                    && GameDirector.instance.currentState == GameDirector.gameState.Main && voice
                    && voice.ttsVoice)
                {
                    // The entry is removed before sending, so a failed send is logged and never
                    // retried, and the role itself stays assigned.
                    roleAnnouncements.RemoveAt(i);
                    try { RoleAnnouncementSpeech.Send(state.Player, state.Text); }
                    catch (Exception error)
                    {
                        Logger.LogWarning("Role TTS could not be sent; role assignment retained: " +
                            error.GetBaseException().Message);
                    }
                }
            }
        }

        /// <summary>
        /// If one id holds several of these roles, Bomber wins over Bird, and Bird wins over
        /// Mechanic. Any other role gives None.
        /// </summary>
        private VulnerableRole VulnerabilityRole(PlayerAvatar player)
        {
            string id = native.Id(player);
            if (string.IsNullOrEmpty(id)) return VulnerableRole.None;
            if (id == bomberSelected) return VulnerableRole.Bomber;
            if (id == birdSelected) return VulnerableRole.Bird;
            if (id == repairRules.Selected) return VulnerableRole.Mechanic;
            return VulnerableRole.None;
        }

        private void TickRoleVulnerability()
        {
            // Context and role selections are updated every tick, even when resistance is
            // inactive, so the tracker sees session and holder changes.
            roleVulnerability.SetContext(session, LevelGenerator.Instance);
            UpdateVulnerabilitySelection(ref vulnerabilityBird, birdSelected);
            UpdateVulnerabilitySelection(ref vulnerabilityMechanic, repairRules.Selected);
            UpdateVulnerabilitySelection(ref vulnerabilityBomber, bomberSelected);
            // When resistance is inactive all tracking is cleared. Otherwise only players who
            // cannot be used, or who hold no vulnerable role, are reset.
            if (!TankResistanceActive) { roleVulnerability.Clear(); return; }
            // The list is copied to an array before the loop calls Reset on each player.
            PlayerAvatar[] tracked = SemiFunc.PlayerGetList().ToArray();
            foreach (PlayerAvatar player in tracked)
                if (player && (!native.CanUse(player)
                    || VulnerabilityRole(player) == VulnerableRole.None))
                    roleVulnerability.Reset(native.Id(player));
        }

        private void ApplyRoleVulnerability(TankDamageContext context, int after)
        {
            // VulnerabilityApplied makes this run at most once per damage context, even if it is
            // called again for the same context.
            if (!TankResistanceActive || context == null || context.VulnerabilityApplied || !context.Victim) return;
            context.VulnerabilityApplied = true;
            PlayerAvatar player = context.Victim;
            // A change counts as observed only when the victim's health component is ready and the
            // context was not built before initialisation.
            bool observed = player.playerHealth && Convert.ToBoolean(healthReady.GetValue(player.playerHealth))
                && !context.Uninitialized;
            int extra = roleVulnerability.Observe(native.Id(player), player,
                VulnerabilityRole(player), context.Before, after, observed,
                context.Ignore || context.InitialHealth || tankWriting, context.Handled,
                native.CanUse(player));
            // A positive return value is applied as extra damage through HurtOther.
            if (extra > 0)
                player.playerHealth.HurtOther(extra, Vector3.zero, false, -1, true);
        }

        /// <summary>
        /// True only for the enabled plugin on the host or in singleplayer, and only while the
        /// tracked session matches the current room.
        /// </summary>
        private bool TankAuthority => enabled && hostReady && GameManager.instance
            && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
        private bool TankModeDamageGate => !angryModesFailed && AngryModeGameplay
            && tankMode.IsActive(tankRules.Selected, Time.timeAsDouble);
        /// <summary>
        /// Tank cover needs a level run and either a ready map in the Main state, or an active Tank
        /// mode during angry-mode gameplay.
        /// </summary>
        private bool TankActive => TankAuthority
            && modEnabled.Value && tankError == null && RunManager.instance && SemiFunc.RunIsLevel()
            && GameDirector.instance && (mapReady
                && GameDirector.instance.currentState == GameDirector.gameState.Main
                || TankModeDamageGate);
        /// <summary>
        /// Resistance is looser than TankActive. It does not require a level run or a ready map,
        /// and angry-mode gameplay alone is enough.
        /// </summary>
        private bool TankResistanceActive => TankAuthority
            && modEnabled.Value && tankError == null && GameDirector.instance
            && (GameDirector.instance.currentState == GameDirector.gameState.Main
                || TankModeDamageGate || AngryModeGameplay);
        private bool IsTank(PlayerAvatar player) => player && tankRules.Selected != null && native.Id(player) == tankRules.Selected;

        /// <summary>
        /// Missing reflected members throw before any patch is applied. If anything fails, every
        /// Tank patch is removed and tankError is set, while Medic and Mechanic keep running.
        /// </summary>
        private void InitializeTank()
        {
            try
            {
                tankLogging = Config.Bind("Diagnostics", "TankLogging", false, "Log Tank damage observations and cover decisions (rate-limited). F8 also shows the latest result.");
                if (headTimer == null || healthReady == null || detectionOnly == null || ignoreLocal == null || tankRpc == null)
                    throw new MissingMemberException("Tank game API changed.");
                tankPatches = new Harmony("Guest-Role.Tank");
                Patch(typeof(HurtCollider), "PlayerHurt", "TankHitPrefix", null, "TankHitFinalizer");
                Patch(typeof(PlayerHealth), "Hurt", "TankHurtPrefix", "TankHurtPostfix", "TankContextFinalizer");
                Patch(typeof(PlayerHealth), "UpdateHealthRPC", "TankHealthPrefix", "TankHealthPostfix", "TankContextFinalizer");
                InitializeTankInvincibility();
                // The RoleShuffle assembly is looked up by name. If it is absent, or the method is
                // not found, the extra prefix is skipped without error.
                Type roleShuffle = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "RoleShuffle")?.GetType("REPOJP.StageRoles.EventRoleRuntime");
                MethodInfo original = roleShuffle == null ? null
                    : AccessTools.Method(roleShuffle, "ApplyBodyguardTransfer");
                if (original != null)
                    tankPatches.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), "TankOriginalBodyguardPrefix"));
            }
            catch (Exception error)
            {
                tankPatches?.UnpatchSelf();
                tankError = error.GetBaseException().Message;
                Logger.LogError("Tank unavailable; Medic and Mechanic retained: " + error);
            }
        }

        /// <summary>
        /// Does nothing once tankError is set. The first exception disables Tank for good, drops
        /// the recorded hits and tries to restore the maximum. The restore is called directly here,
        /// because a call through TankSafely would return at once now that tankError is set.
        /// </summary>
        private void TankSafely(Action action)
        {
            if (tankError != null) return;
            try { action(); }
            catch (Exception error)
            {
                tankError = error.GetBaseException().Message;
                tankRules.ClearHits();
                Logger.LogError("Tank stopped after an error; no uncertain transfer is retried: " + error);
                try { RestoreTankMaximum(); } catch (Exception recoveryError) { Logger.LogError(recoveryError); }
            }
        }

        private PlayerAvatar CurrentTank() => SemiFunc.PlayerGetList()
            .FirstOrDefault(p => p && native.Id(p) == tankRules.Selected);
        /// <summary>
        /// tankLastResult is updated on every call, but the log output is limited to one line per
        /// half second and only appears when TankLogging is on.
        /// </summary>
        private void TankDiagnostic(string result, PlayerAvatar victim, int before, int after)
        {
            if (tankRules.Selected == null || !GameDirector.instance) return;
            PlayerAvatar tank = CurrentTank();
            string distance = tank && victim ? Vector3.Distance(tank.transform.position,
                victim.transform.position).ToString("0.00") + "m" : "unknown";
            tankLastResult = result + " | " + (victim ? PlayerLabel(victim) : "unknown") + " " +
                before + "->" + after + " | Tank HP=" + native.Health(tank) +
                " | distance=" + distance;
            if (tankLogging != null && tankLogging.Value && Time.unscaledTime >= nextTankDiagnostic)
            {
                nextTankDiagnostic = Time.unscaledTime + .5f;
                Logger.LogInfo("[Tank] " + tankLastResult + " | tank=" + (tank ? PlayerLabel(tank) : "missing") +
                    " | active=" + TankActive + " | living=" + native.CanUse(tank));
            }
        }

        /// <summary>
        /// Returns the Tank only if Tank is active, the victim is someone else, the Tank is usable,
        /// cover is available for its health and mode, both positions are finite, and the distance
        /// is within range.
        /// </summary>
        private PlayerAvatar CoveringTank(PlayerAvatar victim)
        {
            if (!TankActive || !victim || tankRules.Selected == null) return null;
            PlayerAvatar tank = CurrentTank();
            if (!tank || tank == victim) return null;
            if (!native.CanUse(tank) || !TankInvincibilityRules.CoverAvailable(
                native.Health(tank), TankModeActive(tank))) return null;
            if (!Finite(tank.transform.position) || !Finite(victim.transform.position) || !TankRules.InRange((tank.transform.position - victim.transform.position).sqrMagnitude)) return null;
            return tank;
        }

        /// <summary>
        /// Runs in this order: vulnerability upkeep, then a reset of all per-room state on a new
        /// session, then a reset of map state on a new level. Non-host clients clear their hits and
        /// stop before any health is written.
        /// </summary>
        private void TickTank()
        {
            TickRoleVulnerability();
            if (tankRoom != session)
            {
                tankRoom = session; tankStage = null; tankName = "None";
                tankRevivals.Clear(); tankWrites.Clear(); tankRules.SetSession(session);
                tankHitScope.Clear();
                maxAvatar = null; maxRoom = null;
            }
            if (mapReady && tankStage != LevelGenerator.Instance)
            {
                tankStage = LevelGenerator.Instance; tankRules.SetMap(tankStage); tankRevivals.Clear();
            }
            if (!TankAuthority || !GameDirector.instance) { tankRules.ClearHits(); return; }
            PlayerAvatar tank = tankRules.Selected == null ? null : CurrentTank();
            // The raised maximum is taken back from the former Tank, when the mod is off or the
            // Tank changed, before it is applied to anyone else.
            if (maxAvatar && (!modEnabled.Value || maxAvatar != tank)) RestoreTankMaximum();
            if (modEnabled.Value && tank && native.CanUse(tank) && StatsManager.instance
                && Convert.ToBoolean(healthReady.GetValue(tank.playerHealth)))
            {
                tankName = PlayerLabel(tank);
                int upgrade = StatsManager.instance.GetPlayerMaxHealth(native.Id(tank));
                // The original maximum and the upgrade value are captured once per Tank, so
                // RestoreTankMaximum can account for upgrades bought later.
                if (maxAvatar != tank)
                {
                    maxAvatar = tank; maxRoom = session;
                    maxOriginal = native.MaxHealth(tank); maxUpgrade = upgrade;
                }
                maxApplied = TankRules.Maximum(upgrade);
                // On the first initialisation the Tank is set to the full raised maximum. After
                // that, health is rewritten only if the maximum drifted, and current health is
                // kept but capped at the new maximum.
                bool initialized = tankRules.InitializeHealth(native.Id(tank));
                if (initialized || native.MaxHealth(tank) != maxApplied)
                    SetTankHealth(tank, initialized ? maxApplied : Math.Min(native.Health(tank), maxApplied),
                        maxApplied, false);
            }
            if (!TankActive) tankRules.ClearHits();
            if (mapReady) FinishTankRevivals();
        }

        /// <summary>
        /// Restores only on the host, in the same room, and while the maximum still equals the
        /// applied value, so a maximum changed by other code is left alone. maxAvatar is cleared in
        /// every case.
        /// </summary>
        private void RestoreTankMaximum()
        {
            if (maxAvatar && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                && maxRoom == native.Room && StatsManager.instance && native.MaxHealth(maxAvatar) == maxApplied)
            {
                int upgrade = StatsManager.instance.GetPlayerMaxHealth(native.Id(maxAvatar));
                // Example: the original maximum was 100 with upgrade 20 at capture, and the
                // upgrade is now 40, so the result is 100 + 40 - 20 = 120. The long arithmetic
                // avoids overflow, and the result is clamped to at least 1.
                int original = (int)Math.Max(1, Math.Min(int.MaxValue, (long)maxOriginal + upgrade - maxUpgrade));
                SetTankHealth(maxAvatar, Math.Min(native.Health(maxAvatar), original), original, false);
            }
            maxAvatar = null; maxRoom = null;
        }

        /// <summary>
        /// Throws unless running on the host with a health component. In multiplayer it also needs
        /// a valid PhotonView. Health is clamped to the range 0 to maximum.
        /// </summary>
        private void SetTankHealth(PlayerAvatar player, int hp, int maximum, bool effect)
        {
            // Stats totals are host-authored. Other clients receive the RPC below.
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()
                || !player || !player.playerHealth)
                throw new InvalidOperationException("Tank health changes require the room host.");
            PhotonView view = player.playerHealth.GetComponent<PhotonView>() ?? player.photonView;
            if (SemiFunc.IsMultiplayer() && (view == null || view.ViewID <= 0))
                throw new InvalidOperationException("Tank health view is not ready.");
            hp = Math.Max(0, Math.Min(maximum, hp));
            int before = native.Health(player);
            // tankWriting marks this write so the hit and Hurt patches skip it. The previous value
            // is restored in finally, which keeps the flag correct for nested calls.
            bool writing = tankWriting; tankWriting = true;
            try
            {
                native.SetHealthFields(player, hp, maximum);
                StatsManager.instance.SetPlayerHealth(native.Id(player), hp, false);
                if (SemiFunc.IsMultiplayer())
                {
                    // The time of this write is stored per player before the health RPC is sent to
                    // the other clients.
                    tankWrites[player] = PhotonNetwork.ServerTimestamp;
                    tankRpc.Invoke(view, new object[] { "UpdateHealthRPC", RpcTarget.Others,
                        new object[] { hp, maximum, effect, false } });
                }
                // The red flash appears only when requested and only when health actually dropped.
                if (effect && hp < before) player.playerHealth.SetMaterialRed();
            }
            finally { tankWriting = writing; }
        }

        /// <summary>
        /// This Harmony prefix runs before HurtCollider.PlayerHurt, with __0 as the victim. A scope
        /// frame is opened only for local victims while Tank is active. The finalizer exits it even
        /// when the original method throws.
        /// </summary>
        private static void TankHitPrefix(HurtCollider __instance, PlayerAvatar __0,
            out TankHitScope.Frame __state)
        {
            __state = null;
            var self = Current;
            if (self == null) return;
            if (self.TankActive && __0 && NativeContext.IsLocal(__0))
                __state = self.tankHitScope.Enter(__0, __instance.enemyHost != null,
                    __instance.enemyHost);
            self.TankSafely(() =>
            {
                self.RecordTankModeContact(__instance, __0);
                self.RecordTankHit(__instance, __0);
            });
        }

        private static void TankHitFinalizer(TankHitScope.Frame __state)
        {
            if (Current != null) Current.tankHitScope.Exit(__state);
        }

        /// <summary>
        /// Skips hits when Tank is inactive, during the plugin's own writes, for victims who cannot
        /// be used, for detection-only colliders, and for players the collider ignores. A kill
        /// collider counts as damage equal to the victim's whole current health.
        /// </summary>
        private void RecordTankHit(HurtCollider collider, PlayerAvatar victim)
        {
            if (!TankActive || tankWriting || !victim || !native.CanUse(victim)
                || Convert.ToBoolean(detectionOnly.GetValue(collider))
                || collider.ignorePlayers.Contains(victim)
                || NativeContext.IsLocal(victim) && Convert.ToBoolean(ignoreLocal.GetValue(collider))) return;
            int potential = collider.playerKill ? native.Health(victim) : collider.playerDamage;
            RecordBladerIncoming(collider, victim, potential);
            tankRules.Record(native.Id(victim), collider.GetInstanceID(), native.Health(victim), potential,
                collider.enemyHost != null, Time.timeAsDouble);
        }

        /// <summary>
        /// Handles only local players. The enemy source comes from the open hit scope if there is
        /// one, and from enemyIndex otherwise. The Blader reduction changes damage through ref
        /// before Hurt applies it, but never for heal-caused hurts.
        /// </summary>
        private static void TankHurtPrefix(PlayerHealth __instance, ref int damage, int enemyIndex,
            bool hurtByHeal, out TankDamageContext __state)
        {
            __state = null;
            var self = Current;
            if (self == null || !self.TankResistanceActive || self.tankWriting) return;
            PlayerAvatar player = __instance.GetComponent<PlayerAvatar>();
            if (!player || !NativeContext.IsLocal(player)) return;
            TankHitScope.Frame scoped = self.tankHitScope.Find(player);
            Enemy scopedEnemy = scoped != null ? scoped.Source as Enemy
                : enemyIndex >= 0 ? SemiFunc.EnemyGetFromIndex(enemyIndex) : null;
            if (!hurtByHeal && self.BladerProtected(player, scopedEnemy))
                damage = BladerCombatRules.Reduced(damage);
            // Before records health before Hurt runs. The postfix compares it with the health
            // afterwards.
            __state = new TankDamageContext {
                Victim = player, Before = self.native.Health(player), Local = true, Incoming = damage,
                Enemy = scoped != null ? scoped.Enemy : enemyIndex >= 0 && SemiFunc.EnemyGetFromIndex(enemyIndex),
                Ignore = hurtByHeal, Uninitialized = !Convert.ToBoolean(healthReady.GetValue(__instance))
            };
            // Each context created here is added to tankContexts.
            self.tankContexts.Add(__state);
        }

        private static void TankHurtPostfix(int damage, TankDamageContext __state)
        {
            var self = Current;
            if (self != null && __state != null)
                self.TankSafely(() =>
                {
                    // Incoming is refreshed from the damage argument the postfix receives, and
                    // then the context is observed against the victim's current health.
                    __state.Incoming = damage;
                    self.ObserveTankDamage(__state, self.native.Health(__state.Victim));
                });
        }
    }
}
