/*
 * Draws a role-assignment panel with Unity's immediate-mode GUI and hooks role side effects into
 * game code. The panel never grants, clears, randomizes or explains a role itself. Its buttons
 * only set request flags and player ids (panelGrantRequested, panelClearRequested,
 * panelRandomRequested, panelExplainRequested), which are read outside the GUI pass. Clearing a
 * player compares every role's holder id before and after RoleSelection.ClearPlayer, deselects the
 * roles that changed, and drops that player's queued announcements and explanations. Harmony
 * patches tag gun bullets with their role owner and drive a scout tracker item, whose per-frame
 * tick resets on room or level change and shuts down after its first exception.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Localization;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using REPOLib.Modules;
using RoleShuffle;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls this once per GUI event (layout, repaint, input), so the whole panel is
        /// rebuilt on every pass and a button returns true only on the pass that carries its click.
        /// </summary>
        void OnGUI()
        {
            if (!hostReady || !enabled)
            {
                return;
            }
            PreparePanelStyles();
            // Keeps selectedRole on an assignable index before anything reads it, asking
            // RoleAvailability.Next for a replacement with a step of 1.
            if (!RoleAvailability.IsAssignable(selectedRole, PanelRoles.Length))
            {
                selectedRole = RoleAvailability.Next(selectedRole, 1, PanelRoles.Length);
            }
            if (!menuOpen)
            {
                // While the panel is closed, only a notice box is drawn, until noticeUntil passes.
                // Its width keeps a 20 px margin per side, so a 600 px wide screen gets a 560 px
                // box.
                if (Time.unscaledTime < noticeUntil)
                {
                    PanelSurface(new Rect(20, 20, Mathf.Min(680, Screen.width - 40), 85), PanelInk, PanelEdge, 14, 1.5f);
                    GUI.Label(new Rect(32, 30, Mathf.Min(656, Screen.width - 64), 65), notice, panelText);
                }
                return;
            }
            // GUI matrix, color and enabled state are saved so the finally block restores them
            // even if drawing throws, keeping the scale and disabled buttons set below from
            // leaking into other GUI code.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            bool oldEnabled = GUI.enabled;
            try
            {
                PanelFill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .50f));
                var user = 0.5f;
                // Fits a 1280x820 reference into the screen at half size. At 1920x1080 this is
                // 0.5*min(1.5, 1.317) = 0.658, which gives a virtual canvas of about 2916x1640 and
                // puts the 1700x816 panel's left edge at 608.
                var scale = user * Mathf.Min(Screen.width / 1280f, Screen.height / 820f);
                float width = Screen.width / scale;
                float height = Screen.height / scale;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
                float left = (width - 1700) / 2;
                float top = (height - 816) / 2;
                GUI.color = Color.white;
                // The shadow is drawn first, offset 5/8 px, so the surface drawn next covers all
                // but its lower-right rim.
                PanelRound(new Rect(left + 5, top + 8, 1700, 816), new Color(0, 0, 0, .45f), 22);
                PanelSurface(new Rect(left, top, 1700, 816), new Color32(34, 35, 27, 255), PanelEdge, 20, 2);
                PanelRound(new Rect(left + 2, top + 2, 1696, 64), PanelGold, 18);
                GUI.Label(new Rect(left + 26, top + 17, 1540, 40), "Guest-Role  /  ROLE ASSIGNMENT", panelTitle);
                if (PanelButton(new Rect(left + 1700 - 62, top + 14, 44, 38), "X", false))
                {
                    menuOpen = false;
                }
                GUI.Label(new Rect(left + 26, top + 82, 1648, 25), "01  SELECT ROLE", panelSmall);
                // Roles fill two rows, and the column count rounds up: 7 active roles give 4
                // columns, and i / columns yields row 0 or 1.
                int columns = (ActivePanelRoles.Length + 1) / 2;
                float roleWidth = 1657f / columns;
                for (int i = 0; i < ActivePanelRoles.Length; i++)
                {
                    int role = ActivePanelRoles[i];
                    // Labels index the full PanelRoles table by the value stored in
                    // ActivePanelRoles, so selectedRole holds a full-table index, not a button
                    // position.
                    if (PanelButton(new Rect(left + 26 + (i % columns) * roleWidth, top + 112 + (i / columns) * 58, roleWidth - 9, 48), PanelRoles[role], selectedRole == role, false))
                    {
                        selectedRole = role;
                    }
                }
                GUI.Label(new Rect(left + 26, top + 237, 1648, 26), (ExplanationJapanese ? "02  プレイヤー選択 ／ 左のチェック：ランダム付与対象" : "02  SELECT PLAYER / CHECK BOXES FOR RANDOM ROLES") + "   " + players.Count, panelSmall);
                Rect list = new Rect(left + 26, top + 270, 1648, 156);
                PanelSurface(list, PanelInk, new Color32(72, 68, 38, 255), 12, 1.5f);
                // Auto-scrolls only when the highlighted row changed since the last pass, leaving
                // manual scrolling alone otherwise. Rows are 52 px apart and 50 px tall, so row 4
                // (top 208) in the 156 px list needs a scroll y of at least 208+50-156 = 102.
                if (lastPanelRow != selectedRow)
                {
                    float rowTop = selectedRow * 52;
                    if (rowTop < panelScroll.y) { panelScroll.y = rowTop; }
                    if (rowTop + 50 > panelScroll.y + list.height) { panelScroll.y = rowTop + 50 - list.height; }
                    lastPanelRow = selectedRow;
                }
                // Content is at least as tall as the list, so a short player list still fills the
                // view.
                float contentHeight = Mathf.Max(list.height, players.Count * 52);
                // GUIStyle.none hides Unity's built-in scrollbars; PanelScrollbar draws a custom
                // one after EndScrollView.
                panelScroll = GUI.BeginScrollView(list, panelScroll, new Rect(0, 0, 1622, contentHeight), false, false, GUIStyle.none, GUIStyle.none);
                for (int i = 0; i < players.Count; i++)
                {
                    PlayerAvatar player = players[i];
                    // Destroyed avatars are skipped, but positions still use i, so a skipped row
                    // leaves a gap rather than shifting later rows up.
                    if (!player)
                    {
                        continue;
                    }
                    string roleNames = GrantedRoles(player);
                    string text = (i + 1) + ".  " + PlayerLabel(player) + (string.IsNullOrEmpty(roleNames) ? "   [No role]" : "   " + roleNames);
                    string id = native.Id(player);
                    bool checkedPlayer = randomRolePlayers.Contains(id);
                    // The checkbox's returned state is written back on every pass, so the set
                    // follows what is drawn for listed players; ids of players no longer listed
                    // are left untouched here.
                    if (PanelCheckbox(new Rect(4, i * 52 + 3, 46, 46), checkedPlayer))
                    {
                        randomRolePlayers.Add(id);
                    }
                    else
                    {
                        randomRolePlayers.Remove(id);
                    }
                    if (PanelButton(new Rect(58, i * 52 + 3, 1364, 46), text, selectedRow == i, true))
                    {
                        selectedRow = i;
                    }
                    // Explain is enabled only when ExplanationRoleFor reports a role index (>= 0)
                    // for this id, and never when the GUI was already disabled on entry.
                    GUI.enabled = oldEnabled && ExplanationRoleFor(id) >= 0;
                    if (PanelButton(new Rect(1430, i * 52 + 3, 184, 46), ExplanationJapanese ? "能力説明" : "Explain role", false))
                    {
                        // Only records the player and raises a flag; nothing in this method shows
                        // the explanation.
                        panelExplainPlayerId = id;
                        panelExplainRequested = true;
                    }
                    GUI.enabled = oldEnabled;
                }
                if (players.Count == 0)
                {
                    // Drawn in scroll-view coordinates, so it sits inside the list frame.
                    GUI.Label(new Rect(16, 18, 1590, 80), "Waiting for players...\nOpen this panel after your character appears.", panelText);
                }
                GUI.EndScrollView();
                PanelScrollbar(list, contentHeight);
                PanelSurface(new Rect(left + 26, top + 443, 1648, 112), new Color32(48, 46, 28, 255), PanelEdge, 12, 1.5f);
                GUI.Label(new Rect(left + 42, top + 454, 1616, 94), RoleDescription, panelText);
                // Status precedence: PanelError first, then a still-active notice, then the
                // default hint.
                string status = PanelError != null ? "Unavailable: " + PanelError : Time.unscaledTime < noticeUntil ? notice : "One role per player. Assigning a role replaces their previous role.";
                GUI.Label(new Rect(left + 26, top + 570, 1648, 54), status, panelSmall);
                // Assign and clear both stay disabled until a player is highlighted.
                GUI.enabled = oldEnabled && HighlightedPlayer;
                if (PanelButton(new Rect(left + 26, top + 638, 1340, 56), "ASSIGN  " + RoleName, true))
                {
                    panelGrantRequested = true;
                }
                if (PanelButton(new Rect(left + 1700 - 318, top + 638, 292, 56), "CLEAR PLAYER ROLE", false))
                {
                    // The id is captured at click time, so the clear targets this player even if
                    // the highlight moves before the request is handled.
                    panelClearPlayerId = HighlightedPlayerId;
                    panelClearRequested = true;
                }
                GUI.enabled = oldEnabled;
                if (PanelButton(new Rect(left + 26, top + 708, 1648, 50), ExplanationJapanese ? "チェックしたプレイヤーにランダム付与" : "RANDOMIZE CHECKED PLAYERS", false))
                {
                    panelRandomRequested = true;
                }
                // Help text only; none of these keys are read in this method.
                GUI.Label(new Rect(left + 26, top + 780, 1648, 24), "Arrows: choose   Enter: assign   Backspace: clear selected player's role   " + menuKey.Value + " tap / Esc: close   Hold " + menuKey.Value + " 1s: randomize checked players", panelSmall);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.enabled = oldEnabled;
            }
            // The pointer is drawn only on Repaint and after the matrix is restored, so it lands
            // on top of the panel in real screen pixels.
            if (menuOpen && Event.current.type == EventType.Repaint)
            {
                DrawPanelPointer();
            }
        }

        /// <summary>
        /// Builds the 24x32 arrow texture once on first use, then reuses it on every repaint.
        /// </summary>
        void DrawPanelPointer()
        {
            if (!panelPointer)
            {
                panelPointer = new Texture2D(24, 32, TextureFormat.RGBA32, false);
                panelPointer.filterMode = FilterMode.Point;
                var pixels = new Color[24 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 24; x++)
                    {
                        // The body is a triangle widening 0.64 px per row for y < 25, plus a stem
                        // at x 7..12; the fill shapes sit about two pixels inside, giving a white
                        // arrow with a black outline. For example, row 20 covers x 0..12, with x
                        // 2..10 white.
                        bool body = y < 25 && x <= y * .64f;
                        bool tip = y >= 17 && y < 31 && x >= 7 && x <= 12;
                        bool fill = y >= 4 && y < 22 && x >= 2 && x <= y * .64f - 2;
                        bool tipFill = y >= 18 && y < 29 && x >= 9 && x <= 10;
                        // Row 31 - y is used because SetPixels starts at the texture's bottom row,
                        // so y = 0 here becomes the top of the image.
                        pixels[(31 - y) * 24 + x] = body || tip ? (fill || tipFill ? Color.white : Color.black) : Color.clear;
                    }
                }
                panelPointer.SetPixels(pixels);
                panelPointer.Apply();
            }
            Matrix4x4 old = GUI.matrix;
            Color color = GUI.color;
            try
            {
                // Identity matrix, so the cursor ignores the panel's scale.
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                var p = Input.mousePosition;
                // The cursor grows only above 1080 px height, for example 2x at 2160, and never
                // shrinks below 1x.
                float cursorScale = Mathf.Max(1, Screen.height / 1080f);
                // Input.mousePosition has its origin at the bottom-left and GUI at the top-left,
                // hence Screen.height - p.y.
                GUI.DrawTexture(new Rect(p.x, Screen.height - p.y, 24 * cursorScale, 32 * cursorScale), panelPointer);
            }
            finally
            {
                GUI.matrix = old;
                GUI.color = color;
            }
        }

        void ClearPlayerRoles(string id)
        {
            // An empty id, or one with no matching listed player, ends with a notice and no
            // change.
            PlayerAvatar player = string.IsNullOrEmpty(id) ? null : SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
            if (!player)
            {
                SetNotice("Select a connected player first.");
                return;
            }
            // Holds one slot per role in the order ApplyRoleRemovals indexes, from slot 0 (medic)
            // to slot 27 (influencer).
            string[] old =
            {
                rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected, meleeSpecialistSelected,
                burgerSelected, assassinSelected, trapperSelected,
                bomberSelected, bladerSelected, eaterSelected, zombieSelected, muscleSelected, negotiatorSelected, magnetSelected,
                mageSelected, kingSelected, gunKataSelected, batterySelected, mimicSelected, sonicSelected, gunslingerSelected,
                shamanSelected, demonSelected, traderSelected, riderSelected, dragonSelected, influencerSelected
            };
            string[] next = RoleSelection.ClearPlayer(old, id);
            // Identical arrays mean the player held no role, so nothing is deselected or
            // announced.
            if (old.SequenceEqual(next))
            {
                SetNotice(PlayerLabel(player) + " has no Guest-Role role.");
                return;
            }
            // -1 matches no slot index, so no changed slot is exempt from deselection.
            ApplyRoleRemovals(next, -1);
            // Queued announcements, the explanation window, explanation players and pending
            // explanation requests for this id are dropped, so a removed role is never announced
            // or explained afterwards.
            roleAnnouncements.RemoveAll(item => item.Id == id);
            explanationWindow.Remove(id);
            explanationPlayers.Remove(id);
            explanationRequests.RemoveAll(request => request.Assignment.Id == id);
            SetNotice("Role cleared: " + PlayerLabel(player) + ". Stage budgets were kept.");
            Logger.LogInfo("Cleared Guest-Role role from " + PlayerLabel(player));
        }

        /// <summary>
        /// Deselects each role whose current holder differs from next, except slot `role`, which
        /// the caller keeps; for example, role 5 leaves the burger holder untouched.
        /// </summary>
        void ApplyRoleRemovals(string[] next, int role)
        {
            StopRestrictedUpgradeSuspension();
            if (role != 0 && rules.Selected != next[0])
            {
                SelectMedic(null);
                selectedName = "None";
            }
            if (role != 1 && repairRules.Selected != next[1])
            {
                repairRules.Select(null);
                mechanicName = "None";
            }
            if (role != 2 && tankRules.Selected != next[2])
            {
                tankRules.Select(null);
                tankName = "None";
                // Clearing the tank also restores the tank maximum, run through TankSafely.
                TankSafely(RestoreTankMaximum);
            }
            if (role != 3 && birdSelected != next[3]) { SelectBird(null); }
            if (role != 4 && meleeSpecialistSelected != next[4]) { SelectMeleeSpecialist(null); }
            if (role != 5 && burgerSelected != next[5]) { SelectBurger(null); }
            if (role != 6 && assassinSelected != next[6]) { SelectAssassin(null); }
            if (role != 7 && trapperSelected != next[7]) { SelectTrapper(null); }
            if (role != 8 && bomberSelected != next[8]) { SelectBomber(null); }
            if (role != 9 && bladerSelected != next[9]) { SelectBlader(null); }
            if (role != 10 && eaterSelected != next[10]) { SelectEater(null); }
            if (role != 11 && zombieSelected != next[11]) { SelectZombie(null); }
            if (role != 12 && muscleSelected != next[12]) { SelectMuscle(null); }
            if (role != 13 && negotiatorSelected != next[13]) { SelectNegotiator(null); }
            if (role != 14 && magnetSelected != next[14]) { SelectMagnet(null); }
            if (role != 15 && mageSelected != next[15]) { SelectMage(null); }
            if (role != 16 && kingSelected != next[16]) { SelectKing(null); }
            if (role != 17 && gunKataSelected != next[17]) { SelectGunKata(null); }
            if (role != 18 && batterySelected != next[18]) { SelectBattery(null); }
            if (role != 19 && mimicSelected != next[19]) { SelectMimic(null); }
            if (role != 20 && sonicSelected != next[20]) { SelectSonic(null); }
            if (role != 21 && gunslingerSelected != next[21]) { SelectGunslinger(null); }
            if (role != 22 && shamanSelected != next[22]) { SelectShaman(null); }
            if (role != 23 && demonSelected != next[23]) { SelectDemon(null); }
            if (role != 24 && traderSelected != next[24]) { SelectTrader(null); }
            if (role != 25 && riderSelected != next[25]) { SelectRider(null); }
            // Dragon is deselected whenever it is set, without comparing to next or checking
            // `role`.
            if (dragonSelected != null) { SelectDragon(null); }
            if (role != 27 && influencerSelected != next[27]) { SelectInfluencer(null); }
            // The engineer reconcile runs last, after every deselection above.
            RunEngineer(e => { e.Reconcile(); return true; });
        }

        /// <summary>
        /// Replaces any queued announcement for this id with a new one that expires 15 s of
        /// unscaled time later, then tries to send it right away.
        /// </summary>
        void AnnounceRole(PlayerAvatar player, string id, int role, string text)
        {
            roleAnnouncements.RemoveAll(item => item.Id == id);
            roleAnnouncements.Add(new RoleAnnouncement { Player = player, Id = id, Role = role, Text = text, Room = session, Deadline = Time.unscaledTime + 15 });
            TickRoleSpeech();
        }

        void TickRoleSpeech()
        {
            // Iterates backwards so RemoveAt does not skip the following entry.
            for (int i = roleAnnouncements.Count - 1; i >= 0; i--)
            {
                RoleAnnouncement item = roleAnnouncements[i];
                // Role -1 marks a removal announcement, kept while the player holds no guest role;
                // any other entry is kept only while ExplanationRoleFor still reports the same
                // role.
                bool owned = !string.IsNullOrEmpty(item.Id) && (item.Role == -1 ? !HasGuestRole(item.Id) : item.Role >= 0 && ExplanationRoleFor(item.Id) == item.Role);
                // Entries are dropped when the host is not ready, the mod is off, the session
                // changed, the avatar is gone, the role no longer matches, or the deadline passed.
                if (!hostReady || !modEnabled.Value || item.Room != session || !item.Player || !owned || Time.unscaledTime > item.Deadline) { roleAnnouncements.RemoveAt(i); continue; }
                PlayerVoiceChat voice = roleVoiceChat?.GetValue(item.Player) as PlayerVoiceChat;
                if (GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && voice && voice.ttsVoice)
                {
                    // The entry is removed before sending, so a failed send is logged and not
                    // retried, and the role assignment stays in place.
                    roleAnnouncements.RemoveAt(i);
                    try { RoleAnnouncementSpeech.Send(item.Player, item.Text); }
                    catch (Exception error) { Logger.LogWarning("Role TTS could not be sent; role assignment retained: " + error.GetBaseException().Message); }
                }
            }
        }

        /// <summary>
        /// Checks sonic, bomber, bird, then mechanic, so the first match wins if one id holds
        /// several of these roles.
        /// </summary>
        VulnerableRole VulnerabilityRole(PlayerAvatar player)
        {
            string id = native.Id(player);
            if (string.IsNullOrEmpty(id)) { return VulnerableRole.None; }
            if (id == sonicSelected) { return VulnerableRole.Sonic; }
            if (id == bomberSelected) { return VulnerableRole.Bomber; }
            if (id == birdSelected) { return VulnerableRole.Bird; }
            return id == repairRules.Selected ? VulnerableRole.Mechanic : VulnerableRole.None;
        }
        void TickRoleVulnerability()
        {
            roleVulnerability.SetContext(session, LevelGenerator.Instance);
            Track(ref vulnerabilityBird, birdSelected);
            Track(ref vulnerabilityMechanic, repairRules.Selected);
            Track(ref vulnerabilityBomber, bomberSelected);
            Track(ref vulnerabilitySonic, sonicSelected);
            // With tank resistance inactive, all vulnerability tracking is cleared instead of
            // updated.
            if (!TankResistanceActive) { roleVulnerability.Clear(); return; }
            // Resets tracking for players who cannot use the mod or hold none of the vulnerable
            // roles.
            foreach (var player in SemiFunc.PlayerGetList()) if (player && (!native.CanUse(player) || VulnerabilityRole(player) == VulnerableRole.None)) roleVulnerability.Reset(native.Id(player));
        }
        void ApplyRoleVulnerability(TankDamageContext context, int after)
        {
            // VulnerabilityApplied makes this act at most once per damage context, even if it is
            // called again for the same hit.
            if (!TankResistanceActive || context == null || context.VulnerabilityApplied || !context.Victim) { return; }
            context.VulnerabilityApplied = true;
            var player = context.Victim;
            bool health = player.playerHealth && (bool)healthReady.GetValue(player.playerHealth);
            // Health counts as valid only when health is ready and the context is initialized;
            // writes flagged as ignored, initial health or made by the tank code are passed as a
            // separate flag. Any positive result is dealt as extra damage.
            int extra = roleVulnerability.Observe(native.Id(player), player, VulnerabilityRole(player), context.Before, after, health && !context.Uninitialized, context.Ignore || context.InitialHealth || tankWriting, context.Handled, native.CanUse(player));
            if (extra > 0) { player.playerHealth.HurtOther(extra, Vector3.zero, false, -1, true); }
        }

        void InitializeRoleWeaponShots()
        {
            // A Harmony finalizer runs whether or not ShootBulletRPC throws, so RoleShotHooks'
            // finalizer runs even on a failed shot.
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(ItemGun), nameof(ItemGun.ShootBulletRPC)), prefix: new HarmonyMethod(typeof(RoleShotHooks), nameof(RoleShotHooks.Prefix)), finalizer: new HarmonyMethod(typeof(RoleShotHooks), nameof(RoleShotHooks.Finalizer)));
            drawbackDamagePatches.Patch(AccessTools.Method(typeof(ItemGunBullet), nameof(ItemGunBullet.ActivateAll)), prefix: new HarmonyMethod(typeof(Plugin), nameof(RoleBulletActivating)));
        }
        /// <summary>
        /// Does work only while roleShotFrames holds a frame and this instance has drawback-damage
        /// authority; every HurtCollider on the bullet, including inactive children, is stamped
        /// with that frame's owner as a firearm hit.
        /// </summary>
        static void RoleBulletActivating(ItemGunBullet __instance)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.DrawbackDamageAuthority || plugin.roleShotFrames.Count == 0) { return; }
            RoleShotFrame frame = plugin.roleShotFrames.Peek();
            foreach (HurtCollider hit in __instance.GetComponentsInChildren<HurtCollider>(true))
            {
                StampDrawbackSource(hit, frame.Owner, DrawbackAttackKind.Firearm, frame.Metal);
                // Extended.Add is false for a collider already recorded, so tranquilizer stun and
                // freeze times are lengthened at most once per collider per frame.
                if (frame.SnakeTranq && frame.Extended.Add(hit))
                {
                    hit.enemyStunTime = SnakeRules.TranqDuration(hit.enemyStunTime);
                    hit.enemyFreezeTime = SnakeRules.TranqDuration(hit.enemyFreezeTime);
                }
            }
        }
        static bool DrawbackMetalWeapon(HurtCollider hit)
        {
            RoleDrawbackAttackSource source = hit.GetComponent<RoleDrawbackAttackSource>();
            // A stamped source decides; without one, the weapon is judged from its parent grab
            // object.
            return source ? source.MetalWeapon : MagnetForbiddenWeapon(hit.GetComponentInParent<PhysGrabObject>());
        }

        /// <summary>
        /// Requires the master client or singleplayer, no assassin or tracker error, and a session
        /// matching native.Room, so FailScoutTracker switches this off for the rest of the session.
        /// </summary>
        bool ScoutTrackerAuthority => enabled && hostReady && modEnabled.Value && native != null && assassinError == null && scoutTrackerError == null &&
            GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;
        KataItem ScoutTrackerEquipment(Component component)
        {
            // Returns the tracked item only when the component sits on that item's own GameObject.
            return component && scoutTrackerItem != null && scoutTrackerItem.Object == component.gameObject ? scoutTrackerItem : null;
        }
        void InitializeScoutTracker()
        {
            // All reflected fields are checked before any patch is applied, so a missing field
            // stops initialization before this method patches anything.
            foreach (FieldInfo field in new[] { scoutTrackerTarget, scoutTrackerHasTarget, scoutTrackerPhysTarget, scoutTrackerValuable, scoutTrackerValuableCustom, scoutTrackerNozzle, scoutTrackerEnemyBody, scoutTrackerBodyObject, scoutTrackerParentEnemy })
            {
                if (field == null) { throw new MissingFieldException("Scout tracker native API changed."); }
            }
            ScoutTrackerPatch(typeof(ItemTracker), nameof(ItemTracker.FindATarget), nameof(ScoutTrackerFindTargetPrefix));
            InitializeScoutTrackerModes();
            InitializeScoutTrackerFound();
            ScoutTrackerPatch(typeof(StatsManager), nameof(StatsManager.ItemFetchName), nameof(ScoutTrackerFetchNamePrefix));
            ScoutTrackerPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove), nameof(ScoutTrackerRemovePrefix));
            ScoutTrackerPatch(typeof(ItemEquippable), "RPC_RequestEquip", nameof(ScoutTrackerEquipPrefix));
            ScoutTrackerPatch(typeof(ItemBattery), nameof(ItemBattery.DrainContinuous), nameof(ScoutTrackerDrainPrefix));
            assassinPatches.Patch(AccessTools.Method(typeof(ItemBattery), nameof(ItemBattery.BatteryInit)), postfix: new HarmonyMethod(typeof(Plugin), nameof(ScoutTrackerBatteryInitPostfix)));
            // Level change, restart and scene switch share the exit prefix; progress reset, game
            // load and stat reset share the new-run prefix.
            foreach (string method in new[] { nameof(RunManager.ChangeLevel), nameof(RunManager.RestartScene) }) { ScoutTrackerPatch(typeof(RunManager), method, nameof(ScoutTrackerExitPrefix)); }
            ScoutTrackerPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch), nameof(ScoutTrackerExitPrefix));
            ScoutTrackerPatch(typeof(RunManager), nameof(RunManager.ResetProgress), nameof(ScoutTrackerNewRunPrefix));
            foreach (string method in new[] { nameof(StatsManager.LoadGame), nameof(StatsManager.ResetAllStats) }) { ScoutTrackerPatch(typeof(StatsManager), method, nameof(ScoutTrackerNewRunPrefix)); }
        }
        void ScoutTrackerPatch(Type type, string name, string prefix)
        {
            // A missing target method throws here instead of reaching Harmony as null.
            MethodInfo method = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.Name, name);
            assassinPatches.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), prefix));
        }
        void FailScoutTracker(Exception e)
        {
            // Only the first error is kept and logged, but cleanup runs on every call.
            if (scoutTrackerError == null) { scoutTrackerError = e.GetBaseException().Message; Logger.LogError("Scout tracker stopped: " + e); }
            CleanupScoutTracker();
        }
        void TickScoutTrackerSafely()
        {
            try
            {
                // A new session wipes remembered energy, names, stage and transport state.
                if (scoutTrackerRoom != session)
                {
                    CleanupScoutTracker();
                    scoutTrackerEnergy.Clear(); scoutTrackerNames.Clear(); scoutTrackerRoom = session;
                    scoutTrackerStage = null; scoutTrackerTransportOwner = null; scoutTrackerTransportSlot = -1;
                }
                // A new level cleans up the item and clears the leaving flag.
                if (scoutTrackerStage != LevelGenerator.Instance) { CleanupScoutTracker(); scoutTrackerStage = LevelGenerator.Instance; scoutTrackerLeaving = false; }
                // Energy is remembered before the authority check, so it runs even while tracking
                // is off.
                RememberScoutTrackerEnergy();
                if (!ScoutTrackerAuthority || assassinSelected == null) { CleanupScoutTracker(); return; }
                if (!GameDirector.instance) { StopScoutTrackerTracking(); return; }
                PlayerAvatar owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == assassinSelected);
                // With the owner absent, tracking stops, but the assassin role is dropped only if
                // RoleOwnerDisconnected confirms the owner left.
                if (!owner) { StopScoutTrackerTracking(); scoutTrackerOwner = null; if (RoleOwnerDisconnected(assassinSelected)) { SelectAssassin(null); } return; }
                // A new owner cleans up the previous owner's item first.
                if (scoutTrackerOwner && scoutTrackerOwner != owner) { CleanupScoutTracker(); }
                scoutTrackerOwner = owner;
                // Tracking pauses while leaving, during generation or an upgrade restart, at time
                // scale 0, or when the owner cannot use the mod.
                if (scoutTrackerLeaving || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !RunManager.instance || (bool)agentUpgradeRestarting.GetValue(RunManager.instance) || Time.timeScale <= 0 || !native.CanUse(owner)) { StopScoutTrackerTracking(); ResetScoutTrackerRecall(); return; }
                SupplyScoutTracker(owner); ObserveScoutTrackerRecall(owner); TickScoutTrackerRecall();
                // Holding needs the owner to be the assassin, holding the tracker, with battery
                // above 0.
                bool holding = ScoutTrackerHeld(owner) && IsAssassin(owner) && scoutTrackerItem.Battery.batteryLife > 0;
                // The hold observer gets the item's instance id while held and 0 otherwise.
                scoutTrackerHold.Observe(holding, holding ? scoutTrackerItem.Object.GetInstanceID() : 0, Time.timeAsDouble);
                if (!holding) { StopScoutTrackerTracking(); return; }
                var tracker = scoutTrackerItem.Object.GetComponent<ItemTracker>();
                var toggle = scoutTrackerItem.Object.GetComponent<ItemToggle>();
                SyncScoutTrackerPower(toggle);
                TickScoutTrackerModeNotice(owner);
                // Valuables mode returns before any target scan.
                if (scoutTrackerValuables) { return; }
                if (Time.timeAsDouble < scoutTrackerScanAt) { return; }
                // Throttles target scans to one every 0.25 s, at most four per second.
                scoutTrackerScanAt = Time.timeAsDouble + .25;
                UpdateScoutTrackerTarget(tracker);
            }
            catch (Exception e) { FailScoutTracker(e); }
        }
    }
}
