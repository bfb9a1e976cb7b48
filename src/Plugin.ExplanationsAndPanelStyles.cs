/*
 * Connects the plugin's role systems to the game. Harmony hook bodies mark projectile and
 * explosion hurt colliders with an attacking player and attack kind, and later scale enemy damage
 * by that player's role. A queue of role explanation requests is held for each session and spoken
 * through the target player's text-to-speech voice once the game is in a playable state. Role fees
 * are queued on level changes and charged from shared run currency in the shop. Shared IMGUI
 * helpers draw the role panel's rounded surfaces, checkboxes, scrollbar and buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ExitGames.Client.Photon;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using Photon.Pun;

namespace GuestMedic
{
	public sealed partial class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Runs only while this plugin has drawback damage authority. It reads the projectile's
		/// spawning prefab through reflection and acts only for staff weapons or magnet-forbidden
		/// objects. It then stamps both the direct and the area hurt collider with an owner and
		/// kind. Any exception turns drawback damage off through StopRoleDrawbackDamage.
		/// </summary>
		private static void DrawbackProjectileReady(SlowProjectile __instance)
		{
			Plugin plugin = Current;
			if (!plugin || !plugin.DrawbackDamageAuthority || !__instance) return;
			try
			{
				GameObject prefab = drawbackProjectileSpawner.GetValue(__instance) as GameObject;
				if (!prefab) return;
				bool directSpecial = prefab.GetComponent<ItemStaffTorque>() || prefab.GetComponent<ItemStaffZeroGravity>() || prefab.GetComponent<ItemStaffVoid>();
				// Magnet shares this projectile, so physical category identifies its special-weapon release explicitly.
				bool magnetSpecial = MagnetForbiddenWeapon(prefab.GetComponent<PhysGrabObject>());
				if (!directSpecial && !magnetSpecial) return;
				PlayerAvatar owner = drawbackProjectileOwner.GetValue(__instance) as PlayerAvatar;
				// When the projectile stores no owner, the last holder of the prefab's grabbable
				// object is used instead, or null if the prefab has none.
				if (!owner)
				{
					PhysGrabObject grabbed = prefab.GetComponent<PhysGrabObject>();
					owner = grabbed ? meleeSpecialistLastHolder.GetValue(grabbed) as PlayerAvatar : null;
				}
				// A prefab that matches both checks counts as SpecialPhysical. A magnet-only
				// release is stamped as Strike, with the magnet flag letting the rules tell it
				// apart.
				DrawbackAttackKind kind = directSpecial ? DrawbackAttackKind.SpecialPhysical : DrawbackAttackKind.Strike;
				// Null is passed for the direct collider when the projectile has none.
				StampDrawbackSource(__instance.hurtCollider ? __instance.hurtCollider.GetComponent<HurtCollider>() : null, owner, kind, magnetSpecial);
				StampDrawbackSource(__instance.areaOfEffectHurtCollider, owner, kind, magnetSpecial);
			}
			catch (Exception error) { plugin.StopRoleDrawbackDamage(error); }
		}

		/// <summary>
		/// While drawbackExplosionSources holds an entry, the topmost entry's owner claims the new
		/// explosion as melee. This happens before and instead of the grenade or mine test.
		/// Explosions from other sources are left unstamped.
		/// </summary>
		private static void DrawbackExplosionSpawned(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
		{
			Plugin plugin = Current;
			if (!plugin || !plugin.DrawbackDamageAuthority || !__result || !__result.HurtCollider) return;
			try
			{
				// Assassin's Hook has no generic air-burst wrapper; its traced authored detonation is melee damage.
				if (plugin.drawbackExplosionSources.Count > 0)
				{
					StampDrawbackSource(__result.HurtCollider, plugin.drawbackExplosionSources.Peek().Owner, DrawbackAttackKind.Melee, false);
					return;
				}
				if (!__instance.GetComponent<ItemGrenade>() && !__instance.GetComponent<ItemMine>()) return;
				StampDrawbackSource(__result.HurtCollider, drawbackExplosionOwner.GetValue(__result) as PlayerAvatar, DrawbackAttackKind.Explosive, false);
			}
			catch (Exception error) { plugin.StopRoleDrawbackDamage(error); }
		}
		/// <summary>
		/// Rewrites the incoming damage by reference. Zero or negative damage is left untouched,
		/// and so is any hit on an enemy with no scope from drawbackDamageScopes.Take.
		/// </summary>
		private static void DrawbackEnemyDamagePrefix(EnemyHealth __instance, ref int _damage)
		{
			Plugin plugin = Current;
			if (!plugin || !plugin.DrawbackDamageAuthority || _damage <= 0) return;
			try
			{
				Enemy enemy = assassinEnemyHealthOwner.GetValue(__instance) as Enemy;
				PlayerAvatar owner; DrawbackAttackKind kind; bool beamGatlingAttack;
				if (plugin.drawbackDamageScopes.Take(enemy, out owner, out kind, out beamGatlingAttack))
				{
					_damage = RoleDrawbackDamageRules.Damage(_damage, plugin.DrawbackAttackRole(owner), kind, beamGatlingAttack);
					// The King aura is applied to the value the role rules already adjusted, so
					// the two changes stack in this order.
					if (plugin.KingDamageAura(owner)) _damage = KingRules.Damage(_damage);
				}
			}
			catch (Exception error) { plugin.StopRoleDrawbackDamage(error); }
		}
		/// <summary>
		/// Read from the current locale on every access, so a language change takes effect on the
		/// next request or announcement.
		/// </summary>
		private bool ExplanationJapanese { get { return RoleExplanationText.IsJapanese(SemiFunc.LocaleGetCode()); } }
		/// <summary>
		/// The array position is the role number shared with RoleExplanationText.Build and
		/// PanelError; for example, an id equal to tankRules.Selected gives 2. Slot 26 holds
		/// string.Empty, and because empty ids return -1 early, that slot can never match. If one
		/// id fills several slots, the lowest index wins.
		/// </summary>
		private int ExplanationRoleFor(string id)
		{
			if (string.IsNullOrEmpty(id)) return -1;
			string[] ids = { rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected, meleeSpecialistSelected, burgerSelected, assassinSelected,
				trapperSelected, bomberSelected, bladerSelected, eaterSelected, zombieSelected, muscleSelected, negotiatorSelected,
				magnetSelected, mageSelected, kingSelected, gunKataSelected, batterySelected, mimicSelected, sonicSelected, gunslingerSelected,
				shamanSelected, demonSelected, traderSelected, riderSelected, string.Empty, influencerSelected
			};
			return Array.IndexOf(ids, id);
		}
		/// <summary>
		/// Stamping the current session lets later calls detect that all held explanation state
		/// belongs to an earlier session.
		/// </summary>
		private void ResetRoleExplanations()
		{
			explanationWindow.Clear();
			explanationPlayers.Clear();
			explanationRequests.Clear();
			panelExplainRequested = false;
			explanationSession = session;
		}
		private void RecordRoleExplanation(PlayerAvatar player, string id, int role)
		{
			// Stale state from a previous session is cleared first, so old entries never mix with
			// the new record.
			if (explanationSession != session) ResetRoleExplanations();
			explanationWindow.Record(id, role, Time.unscaledTime);
			explanationPlayers[id] = player;
			// Pending requests for the same player are dropped, so only the newest assignment can
			// be spoken.
			explanationRequests.RemoveAll(r => r.Assignment.Id == id);
		}
		/// <summary>
		/// A request is ignored when the player is not present, holds no role, or already has a
		/// request pending. The speech text and locale are fixed now, at request time. For example,
		/// a request at t=10 may speak from 10.5 and expires after 70.
		/// </summary>
		private void RequestRoleExplanation(string id)
		{
			if (!hostReady || !modEnabled.Value || string.IsNullOrEmpty(id)) return;
			PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
			int role = ExplanationRoleFor(id);
			if (!player || role < 0 || explanationRequests.Any(r => r.Assignment.Id == id)) return;
			// The record is written before Current is read, so the request carries the assignment
			// just recorded.
			RecordRoleExplanation(player, id, role);
			RoleExplanationWindow.Assignment assignment = explanationWindow.Current(id);
			bool japanese = ExplanationJapanese;
			explanationRequests.Add(new ExplanationRequest
			{
				Assignment = assignment,
				Player = player,
				Text = RoleExplanationText.Build(role, japanese),
				Locale = japanese ? "ja-JP" : "en-US",
				NotBefore = Time.unscaledTime + .5f,
				Deadline = Time.unscaledTime + 60f
			});
			SetNotice(japanese ? PlayerLabel(player) + "の役職説明を開始します。" : "Starting role explanation: " + PlayerLabel(player));
		}
		/// <summary>
		/// Walks requests from the end so RemoveAt does not skip entries. A request is discarded
		/// when its assignment is superseded, its player is gone, the role changed or the deadline
		/// passed. It waits while the game is outside Main or Fail, or before NotBefore.
		/// </summary>
		private void TickRoleExplanationsSafely()
		{
			try
			{
				if (!hostReady || !modEnabled.Value || explanationSession != session) { ResetRoleExplanations(); return; }
				List<PlayerAvatar> players = SemiFunc.PlayerGetList();
				// A snapshot is iterated because entries are removed from the same dictionary
				// inside the loop.
				foreach (var pair in explanationPlayers.ToArray())
					if (!pair.Value || !players.Contains(pair.Value) || ExplanationRoleFor(pair.Key) < 0)
					{
						explanationWindow.Remove(pair.Key);
						explanationPlayers.Remove(pair.Key);
					}
				for (int i = explanationRequests.Count - 1; i >= 0; i--)
				{
					ExplanationRequest request = explanationRequests[i];
					if (!explanationWindow.IsCurrent(request.Assignment) || !request.Player ||
						ExplanationRoleFor(request.Assignment.Id) != request.Assignment.Role ||
						Time.unscaledTime > request.Deadline) { explanationRequests.RemoveAt(i); continue; }
					if (!GameDirector.instance || (GameDirector.instance.currentState != GameDirector.gameState.Main &&
						GameDirector.instance.currentState != GameDirector.gameState.Fail) ||
						Time.unscaledTime < request.NotBefore) continue;
					PlayerVoiceChat voiceChat = roleVoiceChat?.GetValue(request.Player) as PlayerVoiceChat;
					if (!voiceChat || !voiceChat.ttsVoice || agentSpeaking == null) continue;
					// A queued role announcement for the same player, or speech already playing,
					// pushes the request back half a second rather than dropping it.
					if (roleAnnouncements.Any(a => a.Id == request.Assignment.Id) ||
						(bool)agentSpeaking.GetValue(voiceChat.ttsVoice)) { request.NotBefore = Time.unscaledTime + .5f; continue; }
					// The request is removed before sending, so a throwing send cannot repeat it.
					explanationRequests.RemoveAt(i);
					SendRoleSpeech(request.Player, request.Text, request.Locale);
				}
			}
			catch (Exception error)
			{
				// On failure only pending requests are cleared; recorded assignments stay.
				explanationRequests.Clear();
				Logger.LogWarning("Role explanation stopped: " + error.GetBaseException().Message);
			}
		}
		/// <summary>
		/// Queues a fee only after a successful normal change into a level that is not an upgrade
		/// restart, and only while the owner is still present. Random.Range with ints excludes the
		/// upper bound, giving 0 to 5.
		/// </summary>
		private void QueueRoleFee(GunKataFeeRules fee, string owner, RunManager run, bool success, bool failed, RunManager.ChangeLevelType type, string role)
		{
			if (!success || failed || type != RunManager.ChangeLevelType.Normal || !SemiFunc.RunIsLevel() ||
				(bool)agentUpgradeRestarting.GetValue(run) || owner == null ||
				!SemiFunc.PlayerGetList().Any(p => p && native.Id(p) == owner)) return;
			try { fee.Queue(SceneManager.GetActiveScene().handle, owner, UnityEngine.Random.Range(0, 6), true); }
			catch (Exception error) { Logger.LogError(role + " payment scheduling failed: " + error); }
		}
		/// <summary>
		/// BeginStage runs on every level tick. Charging happens only in a generated shop in the
		/// Main state, while ObserveShop sees the flag on every pending tick, including false.
		/// </summary>
		private void TickRoleFee(GunKataFeeRules fee, string role)
		{
			try
			{
				if (SemiFunc.RunIsLevel()) fee.BeginStage(SceneManager.GetActiveScene().handle);
				if (!fee.Pending) return;
				bool shopButton = SemiFunc.RunIsShop() && GameDirector.instance &&
					GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance &&
					LevelGenerator.Instance.Generated;
				fee.ObserveShop(shopButton, Time.timeAsDouble);
				if (!shopButton || !StatsManager.instance || !PunManager.instance) return;
				int total = SemiFunc.StatGetRunCurrency();
				if (!fee.TryCharge(total, Time.timeAsDouble)) return;
				// Marked announced before currency is changed, so a later failure does not charge
				// twice.
				fee.Announced();
				if (fee.Paid > 0) SemiFunc.StatSetRunCurrency(total - fee.Paid);
				// Paid is logged as thousands of dollars, for example 3 becomes "$3000". The long
				// cast keeps the product from overflowing int.
				Logger.LogInfo(role + " payment: $" + ((long)fee.Paid * 1000).ToString() + " from shared currency.");
				PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == fee.Owner);
				if (player) SendRoleSpeech(player, fee.Speech(ExplanationJapanese), ExplanationJapanese ? "ja-JP" : "en-US");
			}
			catch (Exception error) { fee.Announced(); Logger.LogError(role + " payment failed; not retrying uncertain deduction: " + error); }
		}

		/// <summary>
		/// Every patch pairs a prefix with a finalizer so attack state can be unwound even when the
		/// original throws. Priority.First puts this Hurt prefix ahead of other prefixes on that
		/// method.
		/// </summary>
		private void InitializeRoleFeeDamage()
		{
			drawbackDamagePatches.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
				prefix: new HarmonyMethod(typeof(RoleFeeHitHooks), "Prefix"), finalizer: new HarmonyMethod(typeof(RoleFeeHitHooks), "Finalizer"));
			drawbackDamagePatches.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
				prefix: new HarmonyMethod(typeof(RoleFeeCollisionHooks), "Prefix"), finalizer: new HarmonyMethod(typeof(RoleFeeCollisionHooks), "Finalizer"));
			drawbackDamagePatches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"),
				prefix: new HarmonyMethod(typeof(RoleFeeHealthHooks), "Prefix") { priority = Priority.First },
				finalizer: new HarmonyMethod(typeof(RoleFeeHealthHooks), "Finalizer"));
		}
		/// <summary>
		/// Pops the attack only when it is on top. Any other nesting clears the whole stack.
		/// Returning the error unchanged makes Harmony rethrow it, and null lets the call complete.
		/// </summary>
		private static Exception EndRoleFeeAttack(RoleFeeAttack state, Exception error)
		{
			if (state != null)
			{
				Stack<RoleFeeAttack> attacks = state.Plugin.roleFeeAttacks;
				if (attacks.Count > 0 && attacks.Peek() == state) attacks.Pop(); else attacks.Clear();
			}
			return error;
		}

		private string RoleDescription { get { return RoleExplanationText.Build(selectedRole, ExplanationJapanese); } }
		/// <summary>
		/// Reads a one-shot flag and clears it, so each request is acted on at most once.
		/// </summary>
		private static bool ConsumePanelRequest(ref bool request)
		{
			bool result = request;
			request = false;
			return result;
		}
		/// <summary>
		/// Built once, keyed on panelText, and must run inside OnGUI because GUI.skin is only
		/// available there. Button and row text colors are set later by PanelButton on each draw.
		/// </summary>
		private void PreparePanelStyles()
		{
			if (panelText != null) return;
			panelText = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, richText = false };
			SetPanelTextColor(panelText, PanelPaper);
			panelTitle = new GUIStyle(panelText) { fontSize = 27, fontStyle = FontStyle.Bold };
			SetPanelTextColor(panelTitle, PanelInk);
			panelSmall = new GUIStyle(panelText) { fontSize = 14 };
			SetPanelTextColor(panelSmall, PanelMuted);
			panelButton = new GUIStyle(panelText) { fontSize = 14, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
			panelRow = new GUIStyle(panelText) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false, padding = new RectOffset(16, 16, 0, 0) };
		}
		/// <summary>
		/// Backgrounds are removed from all eight states, so only text is drawn and the rounded
		/// shapes underneath stay visible.
		/// </summary>
		private static void SetPanelTextColor(GUIStyle style, Color color)
		{
			GUIStyleState[] states = { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused };
			foreach (GUIStyleState state in states) { state.background = null; state.textColor = color; }
		}
		/// <summary>
		/// GUI.color is set to white so the tint does not multiply the requested color, then
		/// restored.
		/// </summary>
		private static void PanelRound(Rect rect, Color color, float radius = 10f)
		{
			Color save = GUI.color;
			GUI.color = Color.white;
			GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0f, radius);
			GUI.color = save;
		}
		/// <summary>
		/// The fill is inset by edge on every side with a smaller radius. For example, 100x40 at
		/// radius 10 and edge 1.5 gives a 97x37 fill at radius 8.5.
		/// </summary>
		private static void PanelSurface(Rect rect, Color fill, Color border, float radius = 10f, float edge = 1.5f)
		{
			PanelRound(rect, border, radius);
			PanelRound(new Rect(rect.x + edge, rect.y + edge, rect.width - edge * 2f, rect.height - edge * 2f), fill, Mathf.Max(0f, radius - edge));
		}
		/// <summary>
		/// An invisible toggle handles input while a 40-unit box, offset 3 inside the hit area, is
		/// drawn over it. The border turns paper-colored on hover.
		/// </summary>
		private bool PanelCheckbox(Rect hitRect, bool value)
		{
			bool result = GUI.Toggle(hitRect, value, GUIContent.none, GUIStyle.none);
			bool focused = GUI.enabled && hitRect.Contains(Event.current.mousePosition);
			Rect boxRect = new Rect(hitRect.x + 3f, hitRect.y + 3f, 40f, 40f);
			PanelSurface(boxRect, result ? PanelGold : PanelInk, focused ? PanelPaper : PanelGold, 8f, 2.5f);
			if (result && Event.current.type == EventType.Repaint)
			{
				PreparePanelCheckmark();
				Color save = GUI.color;
				try { GUI.color = PanelInk; GUI.DrawTexture(boxRect, panelCheckmark, ScaleMode.StretchToFill, true); }
				finally { GUI.color = save; }
			}
			return result;
		}
		/// <summary>
		/// The 80x80 texture samples the 40-unit box at twice its resolution. Alpha is 1 within 2.5
		/// units of the two strokes and fades to 0 at 3; for example, a distance of 2.75 gives .5.
		/// Rows are written as 79-y because texture rows start at the bottom. Apply drops mipmaps
		/// and the CPU copy.
		/// </summary>
		private void PreparePanelCheckmark()
		{
			if (panelCheckmark) return;
			panelCheckmark = new Texture2D(80, 80, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
			Color[] colors = new Color[80 * 80];
			Vector2 start = new Vector2(10f, 20f), bend = new Vector2(18f, 28f), end = new Vector2(31f, 12f);
			for (int y = 0; y < 80; y++)
			{
				for (int x = 0; x < 80; x++)
				{
					Vector2 point = new Vector2((x + .5f) * 40f / 80f, (y + .5f) * 40f / 80f);
					float distance = Mathf.Min(PanelSegmentDistance(point, start, bend), PanelSegmentDistance(point, bend, end));
					float alpha = Mathf.Clamp01((3f - distance) * 2f);
					colors[(79 - y) * 80 + x] = new Color(1f, 1f, 1f, alpha);
				}
			}
			panelCheckmark.SetPixels(colors);
			panelCheckmark.Apply(false, true);
		}
		/// <summary>
		/// Projects the point onto the segment and clamps to its endpoints before measuring.
		/// </summary>
		private static float PanelSegmentDistance(Vector2 point, Vector2 from, Vector2 to)
		{
			Vector2 segment = to - from;
			float amount = Mathf.Clamp01(Vector2.Dot(point - from, segment) / segment.sqrMagnitude);
			return (point - (from + segment * amount)).magnitude;
		}
		/// <summary>
		/// Drawn only when content overflows. For example, a 300-high list with 900 of content
		/// gives a 288 track, a 96 thumb and a maximum of 600. A scroll of 300 puts the thumb 96
		/// below the track top. The slider uses empty styles for input, and the rounded shapes are
		/// painted over it.
		/// </summary>
		private void PanelScrollbar(Rect listRect, float contentHeight)
		{
			if (contentHeight <= listRect.height) return;
			if (panelScrollTrack == null)
			{
				panelScrollTrack = new GUIStyle(GUIStyle.none) { fixedWidth = 12f };
				panelScrollThumb = new GUIStyle(GUIStyle.none) { fixedWidth = 12f };
			}
			Rect trackRect = new Rect(listRect.xMax - 19f, listRect.y + 6f, 12f, listRect.height - 12f);
			float thumbHeight = Mathf.Max(28f, trackRect.height * listRect.height / contentHeight);
			float maximum = contentHeight - listRect.height;
			panelScrollThumb.fixedHeight = thumbHeight;
			panelScroll.y = GUI.VerticalSlider(trackRect, panelScroll.y, 0f, maximum, panelScrollTrack, panelScrollThumb);
			PanelRound(trackRect, PanelOlive, 6f);
			PanelRound(new Rect(trackRect.x, trackRect.y + (trackRect.height - thumbHeight) * panelScroll.y / maximum, trackRect.width, thumbHeight), PanelGold, 6f);
		}
		private static void PanelFill(Rect rect, Color color)
		{
			Color save = GUI.color;
			GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = save;
		}
		/// <summary>
		/// Hover moves the fill 18% toward gold. When disabled, the result is 60% ink and 40% of
		/// the color. Text color is rewritten on the shared style on each call.
		/// </summary>
		private bool PanelButton(Rect rect, string text, bool selected = false, bool row = false)
		{
			bool hover = rect.Contains(Event.current.mousePosition);
			Color fill = selected ? PanelGold : PanelOlive;
			Color border = selected ? PanelGold : PanelEdge;
			if (hover && GUI.enabled) { fill = Color.Lerp(fill, PanelGold, .18f); border = PanelGold; }
			if (!GUI.enabled) { fill = Color.Lerp(PanelInk, fill, .4f); border = Color.Lerp(PanelInk, border, .4f); }
			PanelSurface(rect, fill, border, row ? 9f : 12f, 1.5f);
			GUIStyle style = row ? panelRow : panelButton;
			SetPanelTextColor(style, !GUI.enabled ? PanelMuted : selected ? PanelInk : PanelPaper);
			// "Tank" is drawn one letter at a time, centered by the summed letter widths, with 2
			// extra units per letter against clipping. Its click area always uses panelButton,
			// even for rows.
			if (text == "Tank")
			{
				bool result = GUI.Button(rect, GUIContent.none, panelButton);
				if (Event.current.type == EventType.Repaint)
				{
					GUIStyle letterStyle = new GUIStyle(panelButton) { alignment = TextAnchor.MiddleLeft };
					float totalWidth = 0f;
					foreach (char letter in text) totalWidth += letterStyle.CalcSize(new GUIContent(letter.ToString())).x;
					float x = rect.x + (rect.width - totalWidth) / 2f;
					foreach (char letter in text)
					{
						GUIContent content = new GUIContent(letter.ToString());
						float width = letterStyle.CalcSize(content).x;
						letterStyle.Draw(new Rect(x, rect.y, width + 2f, rect.height), content, false, false, false, false);
						x += width;
					}
				}
				return result;
			}
			return GUI.Button(rect, text, style);
		}
		/// <summary>
		/// Uses the same role numbers as ExplanationRoleFor. Roles 0 and 1 report the first
		/// non-null of two errors. Any number outside 0 to 26 falls to the influencer error.
		/// </summary>
		private string PanelError
		{
			get
			{
				switch (selectedRole) { case 0: return medicEquipmentError ?? medicRevivalError; case 1: return repairError ?? engineerError; case 2: return tankError; case 3: return birdError; case 4: return meleeSpecialistError; case 5: return burgerError; case 6: return assassinError; case 7: return trapperError; case 8: return bomberError; case 9: return bladerError; case 10: return eaterError; case 11: return zombieError; case 12: return muscleError; case 13: return negotiatorError; case 14: return magnetError; case 15: return mageError; case 16: return kingError; case 17: return gunKataError; case 18: return batteryError; case 19: return mimicError; case 20: return sonicError; case 21: return gunslingerError; case 22: return shamanError; case 23: return demonError; case 24: return traderError; case 25: return riderError; case 26: return dragonError; default: return influencerError; }
			}
		}
	}
}
