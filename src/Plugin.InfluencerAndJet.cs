/*
 * Runs per-tick logic for two guest roles on the shared plugin instance. For the influencer role,
 * the owner's voice loudness gates stamina pulses to nearby allies, including allies near a paired
 * walkie-talkie the owner is speaking into, and a drone item spawned out of sight plays teleport
 * visuals. For the jet-blower role, a leaf blower is spawned and kept in the selected player's
 * inventory, and its charge is kept per owner across respawns. Harmony patches keep the item's
 * name, battery stat and equip rights under the plugin's control and tear the equipment down on
 * scene changes or new runs. Tumble patches decide when a jet burst may begin and bind the flight
 * body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        void TickInfluencerStaminaVoice()
        {
            // When the owner can't use the role yet, the voice tracker is reset so loudness
            // buffered from an earlier session can't trigger a pulse later.
            if (!InfluencerStaminaReady(influencerOwner))
            {
                ResetInfluencerStamina();
                return;
            }
            // Voice chat is read only after the avatar reports it fetched; otherwise loudness
            // stays 0, which still advances the tracker with silence.
            var voice = FieldValue<bool>(influencerOwner, "voiceChatFetched")
                ? FieldValue<PlayerVoiceChat>(influencerOwner, "voiceChat") : null;
            var loudness = voice ? FieldValue<float>(voice, "clipLoudnessNoTTS") : 0f;
            if (influencerStaminaVoice.Take(Time.timeAsDouble, loudness))
                RefillInfluencerAllies(influencerOwner);
        }
        /// <summary>
        /// Returns the first active, enabled walkie-talkie that holds the owner and is paired with
        /// another walkie, or null when there is none.
        /// </summary>
        Vector3? InfluencerSpeakingWalkiePosition(PlayerAvatar owner)
        {
            foreach (var item in influencerWalkies)
            {
                var walkie = item?.Object ? item.Object.GetComponent<ItemWalkieTalkie>() : null;
                if (!walkie || !walkie.gameObject.activeInHierarchy || FieldValue<bool>(walkie, "disabled"))
                    continue;
                if (FieldValue<PlayerAvatar>(walkie, "inThisWalkie") != owner ||
                    !FieldValue<ItemWalkieTalkie>(walkie, "otherWalkie"))
                    continue;
                var phys = FieldValue<PhysGrabObject>(walkie, "physGrabObject");
                // The physics center point is preferred over the transform so the position matches
                // the grabbed body.
                return phys ? phys.centerPoint : walkie.transform.position;
            }
            return null;
        }
        /// <summary>
        /// Sends each eligible ally a +1 then -1 stamina update around their current stored value,
        /// producing a pulse without changing the stored upgrade level.
        /// </summary>
        void RefillInfluencerAllies(PlayerAvatar owner)
        {
            if (!StatsManager.instance || !PunManager.instance) return;
            // In multiplayer the stat RPCs go through the manager's PhotonView, so the refill is
            // skipped when that view is absent.
            if (SemiFunc.IsMultiplayer() && !PunManager.instance.GetComponent<PhotonView>()) return;
            var speaking = InfluencerSpeakingWalkiePosition(owner);
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (!player || player == owner || !native.CanUse(player) ||
                    !player.playerHealth || !(bool)healthReady.GetValue(player.playerHealth) ||
                    !(bool)upgradeRecipientSpawned.GetValue(player)) continue;
                // 64f is a squared distance: allies more than 8 units from the owner qualify only
                // if they are within 4 units (16f squared) of the walkie the owner is speaking
                // into.
                var outside = (player.transform.position - owner.transform.position).sqrMagnitude > 64f;
                if (outside && (!speaking.HasValue ||
                    (player.transform.position - speaking.Value).sqrMagnitude > 16f)) continue;
                var id = native.Id(player);
                if (string.IsNullOrEmpty(id)) continue;
                // A missing entry leaves current at 0, so the pulse then goes out from 0.
                StatsManager.instance.playerUpgradeStamina.TryGetValue(id, out var current);
                try
                {
                    // The finally block sends the -1 even when the +1 throws, so the ally isn't
                    // left one level above the stored value. The outer catch only logs, so one
                    // failing player doesn't stop the loop.
                    try
                    {
                        SendDemonStamina(player, 1, current);
                    }
                    finally
                    {
                        SendDemonStamina(player, -1, current);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Influencer stamina pulse failed: " + e.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Spawns the drone carrier once, then returns true only once it is initialized. Any
        /// failure sets a latch that blocks retries until CleanupInfluencerTeleportEffect clears
        /// it.
        /// </summary>
        bool EnsureInfluencerTeleportEffect()
        {
            if (influencerTeleportFailed) return false;
            try
            {
                if (!influencerTeleportIssued)
                {
                    if (!AssetManager.instance || !StatsManager.instance || !PunManager.instance)
                        return false;
                    // Set before the spawn attempt, so a throw below doesn't lead to a second
                    // spawn on the next call.
                    influencerTeleportIssued = true;
                    // Loaded items are searched first. The removed-items resource folder is the
                    // fallback, for when no loaded item carries an ItemDrone.
                    var item = Items.AllItems.FirstOrDefault(i => i && i.prefab.IsValid() &&
                        i.prefab.Prefab && i.prefab.Prefab.GetComponent<ItemDrone>()) ??
                        Resources.LoadAll<Item>("Items/Removed Items").FirstOrDefault(i => i &&
                            i.prefab.IsValid() && i.prefab.Prefab && i.prefab.Prefab.GetComponent<ItemDrone>());
                    if (!item) throw new InvalidOperationException("Native drone effect prefab missing.");
                    // Spawned at the asset manager's disabled-physics position so the carrier
                    // stays out of play. Its rigidbody is made kinematic and collision-free below.
                    var emitter = NetworkPrefabs.SpawnNetworkPrefab(item.prefab, FieldValue<Vector3>(AssetManager.instance,
                        "physDisabledPosition"), Quaternion.identity);
                    if (!emitter) throw new InvalidOperationException("Native drone effect carrier failed to spawn.");
                    influencerTeleportEmitter = MakeInfluencerItem(emitter);
                    influencerTeleportDrone = emitter.GetComponent<ItemDrone>();
                    var body = emitter.GetComponent<Rigidbody>();
                    if (body)
                    {
                        body.isKinematic = true;
                        body.detectCollisions = false;
                    }
                }
                var current = influencerTeleportEmitter;
                if (current == null || !current.Object || !influencerTeleportDrone)
                    throw new InvalidOperationException(
                        "Native drone effect carrier lost; retries suppressed until stage change.");
                // Until ReadyAt the carrier is still settling, so the caller just gets false and
                // retries next tick.
                if (Time.timeAsDouble < current.ReadyAt)
                    return false;
                if (!current.Phys || !current.Phys.rb || !FieldValue<GameObject>(influencerTeleportDrone, "teleportParticles"))
                {
                    // Missing physics or particles are tolerated for 3 seconds past ReadyAt. After
                    // that the throw latches failure and destroys the carrier.
                    if (Time.timeAsDouble > current.ReadyAt + 3d)
                        throw new InvalidOperationException("Native drone effect initialization timed out.");
                    return false;
                }
                // The 60-second overrides keep the carrier from deactivating or being grabbed.
                // Returning true each call refreshes them.
                current.Phys.OverrideDeactivate(60f);
                current.Phys.OverrideGrabDisable(60f);
                return true;
            }
            catch (Exception e)
            {
                influencerTeleportFailed = true;
                DestroyGunKataItem(ref influencerTeleportEmitter, "Influencer teleport effect");
                influencerTeleportDrone = null;
                Logger.LogWarning("Influencer teleport visual disabled; follow retained: " +
                    e.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// Does nothing unless EnsureInfluencerTeleportEffect has produced a drone. A failed
        /// reflective call disables further effects but keeps the drone object.
        /// </summary>
        void PlayInfluencerTeleportEffect(Vector3 from, Vector3 to)
        {
            if (influencerTeleportFailed || !influencerTeleportDrone) return;
            try
            {
                RequiredMethod(typeof(ItemDrone), "TeleportEffect").Invoke(influencerTeleportDrone, new object[] { from, to });
            }
            catch (Exception e)
            {
                influencerTeleportFailed = true;
                Logger.LogWarning("Influencer teleport visual failed: " + e.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Clears both the issued and failed latches so the next EnsureInfluencerTeleportEffect
        /// call spawns a fresh carrier.
        /// </summary>
        void CleanupInfluencerTeleportEffect()
        {
            DestroyGunKataItem(ref influencerTeleportEmitter, "Influencer teleport effect");
            influencerTeleportDrone = null;
            influencerTeleportIssued = false;
            influencerTeleportFailed = false;
        }
        void UpdateInfluencerVoice()
        {
            if (!influencerOwner || !FieldValue<bool>(influencerOwner, "voiceChatFetched")) return;
            var voice = FieldValue<PlayerVoiceChat>(influencerOwner, "voiceChat");
            // Both the non-TTS and TTS loudness are passed to the tracker with the current time.
            if (voice)
                influencerVoice.Observe(Time.timeAsDouble, FieldValue<float>(voice, "clipLoudnessNoTTS"),
                    FieldValue<float>(voice, "clipLoudnessTTS"));
        }
        /// <summary>
        /// True only on the authority side, and only for the avatar whose native id matches the
        /// selected dragon player.
        /// </summary>
        bool IsJetBlower(PlayerAvatar p) =>
            DragonAuthority && p && dragonSelected != null && native.Id(p) == dragonSelected;

        void InitializeJetBlowerEquipment()
        {
            InitializeJetWindPressure();
            // Each tuple names the target type, the method to patch and the Plugin prefix to run
            // before it. Three reset entry points share the new-run prefix.
            foreach (var patch in new[] {
                (typeof(StatsManager), "ItemFetchName", "JetBlowerFetchNamePrefix"),
                (typeof(StatsManager), "ItemRemove", "JetBlowerRemovePrefix"),
                (typeof(ItemEquippable), "RPC_RequestEquip", "JetBlowerEquipPrefix"),
                (typeof(StatsManager), "LoadGame", "JetBlowerNewRunPrefix"),
                (typeof(StatsManager), "ResetAllStats", "JetBlowerNewRunPrefix"),
                (typeof(RunManager), "ResetProgress", "JetBlowerNewRunPrefix")
            })
                dragonPatches.Patch(AccessTools.Method(patch.Item1, patch.Item2),
                    new HarmonyMethod(typeof(Plugin), patch.Item3));
            // The battery-life prefix and postfix bracket SetBatteryLife. The prefix records the
            // charge as it stands before the call, and the postfix writes the remembered charge
            // back.
            dragonPatches.Patch(AccessTools.Method(typeof(ItemBattery), "SetBatteryLife"),
                new HarmonyMethod(typeof(Plugin), "JetBlowerBatteryLifePrefix"),
                new HarmonyMethod(typeof(Plugin), "JetBlowerBatteryLifePostfix"));
            dragonPatches.Patch(AccessTools.Method(typeof(ItemBattery), "BatteryInit"),
                postfix: new HarmonyMethod(typeof(Plugin), "JetBlowerBatteryInitPostfix"));
        }
        void CleanupJetBlowerEquipment()
        {
            // Energy is recorded before the item is destroyed, so the next blower for the same
            // owner can restore it.
            RememberJetBlowerEnergy();
            DestroyGunKataItem(ref jetBlowerSupply, "JetBlower");
            jetBlowerLastGun = null;
            jetBlowerHandAt = 0;
            ResetJetRecall();
        }
        /// <summary>
        /// Saves the equipped inventory slot and owner before cleanup, so SupplyJetBlowerGun can
        /// put the replacement back into the same slot.
        /// </summary>
        void ExitJetBlowerEquipment()
        {
            if (jetBlowerSupply?.Equip && jetBlowerSupply.Equip.IsEquipped())
            {
                jetBlowerTransportSlot = (int)bladerInventorySlot.GetValue(jetBlowerSupply.Equip);
                jetBlowerTransportOwner = dragonSelected;
            }
            CleanupJetBlowerEquipment();
        }

        /// <summary>
        /// A load or reset clears all remembered charges, generated item names and the reserved
        /// slot, so nothing carries into the new run.
        /// </summary>
        static void JetBlowerNewRunPrefix()
        {
            var p = Current;
            if (!p) return;
            p.StopJetStrength(false);
            p.ExitJetBlowerEquipment();
            p.jetBlowerEnergy.Clear();
            p.jetBlowerNames.Clear();
            p.jetBlowerTransportSlot = -1;
            p.jetBlowerTransportOwner = null;
        }
        void TickJetBlowerEquipment(PlayerAvatar owner)
        {
            RememberJetBlowerEnergy();
            // Energy is remembered even when the owner can't use the role this tick.
            if (!native.CanUse(owner) || !StatsManager.instance || !PunManager.instance) return;
            SupplyJetBlowerGun(owner);
            ObserveJetRecall(owner);
            TickJetRecall();
        }
        /// <summary>
        /// Runs only in level, lobby or shop scenes. It spawns the blower when missing, waits for
        /// it to settle, then places it once into an inventory slot or the owner's hand.
        /// </summary>
        void SupplyJetBlowerGun(PlayerAvatar owner)
        {
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
            if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            if (jetBlowerSupply == null || !jetBlowerSupply.Object)
            {
                if (!jetBlowerPrefab)
                    jetBlowerPrefab = Items.AllItems.FirstOrDefault(x =>
                        x && x.prefab.IsValid() && x.prefab.Prefab.GetComponent<ItemLeafBlower>());
                if (!jetBlowerPrefab) throw new InvalidOperationException("Native Leaf blower prefab not found.");
                var spawned = NetworkPrefabs.SpawnNetworkPrefab(jetBlowerPrefab.prefab,
                    owner.transform.position + Vector3.up + owner.transform.forward * 0.6f, Quaternion.identity);
                if (!spawned) throw new InvalidOperationException("Leaf blower spawn failed.");
                jetBlowerSupply = CreateJetBlowerItem(spawned);
                if (jetBlowerSupply == null)
                    throw new MissingComponentException("Leaf blower components missing.");
                // Overrides the Ready/Presented values set by CreateJetBlowerItem so the spawned
                // item goes through the readiness and placement steps below.
                jetBlowerSupply.Ready = false;
                jetBlowerSupply.Owner = dragonSelected;
                jetBlowerSupply.Presented = false;
                // The item must wait both 0.5 seconds and 2 frames before placement.
                jetBlowerSupply.ReadyAt = Time.timeAsDouble + 0.5;
                jetBlowerSupply.ReadyFrame = Time.frameCount + 2;
                jetBlowerLastGun = jetBlowerSupply;
            }
            var gun = jetBlowerSupply;
            // Name is null until the fetch-name prefix assigns one, so placement waits for the
            // item's stats to be registered.
            if (gun == null || gun.Presented || !gun.Object || Time.timeAsDouble < gun.ReadyAt ||
                Time.frameCount < gun.ReadyFrame || gun.Name == null) return;
            if (!gun.Ready)
            {
                // Restores the charge once, on the first tick the item is ready.
                RestoreJetBlowerEnergy(gun);
                gun.Ready = true;
            }
            // Already equipped or held by someone counts as presented.
            if (gun.Equip.IsEquipped() || gun.Phys.playerGrabbing.Any(g => g && g.grabbed))
            {
                gun.Presented = true;
                return;
            }
            // The reserved slot is used only when it was saved for the same selected player and is
            // still free. It is cleared either way, so it applies to one attempt only.
            var reservedSlot = jetBlowerTransportOwner == dragonSelected &&
                               MedicEquipmentSlotFree(owner, jetBlowerTransportSlot)
                ? jetBlowerTransportSlot : -1;
            jetBlowerTransportOwner = null;
            jetBlowerTransportSlot = -1;
            var slot = reservedSlot;
            // Otherwise the first free slot among 0 to 2 is taken.
            if (slot < 0)
                for (var i = 0; i < 3; i++)
                    if (MedicEquipmentSlotFree(owner, i)) { slot = i; break; }
            if (slot >= 0)
            {
                gun.Equip.RequestEquip(slot, owner.photonView.ViewID);
                gun.Presented = true;
            }
            else if (owner.physGrabber)
            {
                // With no free slot, anything the owner is holding is released first. Placing the
                // blower into the hand waits 0.2 seconds after that release.
                if (Time.timeAsDouble < jetBlowerHandAt) return;
                if (owner.physGrabber.grabbed)
                {
                    var grabbed = gunslingerGrabbedObject.GetValue(owner.physGrabber) as PhysGrabObject;
                    var view = grabbed ? grabbed.GetComponent<PhotonView>() : null;
                    if (view) owner.physGrabber.OverrideGrabRelease(view.ViewID, 0.1f);
                    jetBlowerHandAt = Time.timeAsDouble + 0.2;
                }
                else
                {
                    NativeRoleRpc.Send(gun.Object, "RPC_UpdateItemState",
                        Photon.Pun.RpcTarget.All, 3, -1, owner.photonView.ViewID);
                    gun.Presented = true;
                }
            }
        }

        KataItem CreateJetBlowerItem(GameObject obj)
        {
            // Returns null unless the object has a leaf blower with physics, equippable and
            // battery components. Items built here start as ready and presented.
            if (!obj || !obj.GetComponent<ItemLeafBlower>()) return null;
            var item = new KataItem
            {
                Object = obj,
                Phys = obj.GetComponent<PhysGrabObject>(),
                Equip = obj.GetComponent<ItemEquippable>(),
                Battery = obj.GetComponent<ItemBattery>()
            };
            if (!item.Phys || !item.Equip || !item.Battery) return null;
            item.Ready = true;
            item.Presented = true;
            return item;
        }
        /// <summary>
        /// Matches by GameObject, so any component on the supplied blower resolves to it.
        /// </summary>
        KataItem JetBlowerEquipment(Component c) =>
            c && jetBlowerSupply != null && jetBlowerSupply.Object == c.gameObject ? jetBlowerSupply : null;
        void RememberJetBlowerEnergy()
        {
            var item = jetBlowerSupply;
            // Only a ready item is recorded, so the placeholder charge of a freshly spawned blower
            // never overwrites the owner's saved value.
            if (item != null && item.Ready && item.Battery)
                jetBlowerEnergy.Remember(item.Owner, item.Battery.batteryLife);
        }
        void RestoreJetBlowerEnergy(KataItem item)
        {
            if (!item.Object || !item.Battery || !jetBlowerEnergy.TryGet(item.Owner, out var charge)) return;
            SetGunKataBattery(item.Battery, charge);
        }
        static void JetBlowerBatteryLifePrefix(ItemBattery __instance)
        {
            var p = Current;
            // Only the master client or single player records or restores charge; other clients
            // let SetBatteryLife run unchanged.
            if (p && SemiFunc.IsMasterClientOrSingleplayer() && p.JetBlowerEquipment(__instance) != null)
                p.RememberJetBlowerEnergy();
        }
        static void JetBlowerBatteryLifePostfix(ItemBattery __instance)
        {
            var p = Current;
            var item = p ? p.JetBlowerEquipment(__instance) : null;
            if (item != null && SemiFunc.IsMasterClientOrSingleplayer()) p.RestoreJetBlowerEnergy(item);
        }
        static void JetBlowerBatteryInitPostfix(ItemBattery __instance, ref IEnumerator __result)
        {
            // Wraps the battery init coroutine with FinishJetBlowerBattery for the supplied blower
            // only.
            if (Current && Current.JetBlowerEquipment(__instance) != null)
                __result = FinishJetBlowerBattery(__instance, __result);
        }
        /// <summary>
        /// Returning false skips the original name fetch for the supplied blower. The name is
        /// generated here, and the battery stat is seeded before the name is set.
        /// </summary>
        static bool JetBlowerFetchNamePrefix(ItemAttributes itemAttributes, int photonViewID)
        {
            var p = Current;
            var item = p ? p.JetBlowerEquipment(itemAttributes) : null;
            if (item == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            try
            {
                if (item.Name == null)
                {
                    // A new GUID in "N" format gives each blower a unique stat key. The name is
                    // tracked so removal and new-run cleanup can find it.
                    item.Name = "GuestRoleJetBlower-" + Guid.NewGuid().ToString("N") + "/1";
                    p.jetBlowerNames.Add(item.Name);
                }
                p.RememberJetBlowerEnergy();
                // Falls back to full charge (100) when the owner has none remembered. The stat is
                // an integer floor, so 57.9 becomes 57.
                var charge = p.jetBlowerEnergy.TryGet(item.Owner, out var remembered)
                    ? remembered : 100f;
                PunManager.instance.UpdateStat("itemStatBattery", item.Name,
                    (int)Math.Floor(charge));
                PunManager.instance.SetItemName(item.Name, itemAttributes, photonViewID);
            }
            catch (Exception e)
            {
                p.FailJetBlower(e);
            }
            return false;
        }
        static bool JetBlowerRemovePrefix(StatsManager __instance, string instanceName)
        {
            var p = Current;
            // Names this plugin didn't generate fall through to the original ItemRemove.
            if (!p || !SemiFunc.IsMasterClientOrSingleplayer() || !p.jetBlowerNames.Contains(instanceName))
                return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery,
                (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
        /// <summary>
        /// __1 is the requester's Photon view id. For the supplied blower, equipping goes ahead
        /// only when that player is the selected jet blower, resolved from PlayerAvatar.instance in
        /// single player.
        /// </summary>
        static bool JetBlowerEquipPrefix(ItemEquippable __instance, int __1)
        {
            var p = Current;
            if (!p || p.JetBlowerEquipment(__instance) == null || !SemiFunc.IsMasterClientOrSingleplayer())
                return true;
            var owner = SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            return p.IsJetBlower(owner);
        }
        void FailJetBlower(Exception e)
        {
            // The message is kept in dragonError before cleanup, so the reason for stopping stays
            // available.
            dragonError = e.GetBaseException().Message;
            CleanupJetBlowerEquipment();
            Logger.LogError("Jet blower stopped: " + e);
        }
        void InitializeJetCooldown()
        {
            // JetLeaving runs before each scene-changing call. ResetProgress then has both this
            // prefix and the new-run prefix.
            foreach (var method in new[] { "ChangeLevel", "RestartScene", "ResetProgress" })
                dragonPatches.Patch(RequiredMethod(typeof(RunManager), method),
                    new HarmonyMethod(typeof(Plugin), "JetLeaving"));
            dragonPatches.Patch(RequiredMethod(typeof(SemiFunc), "OnSceneSwitch"),
                new HarmonyMethod(typeof(Plugin), "JetLeaving"));
        }
        static void JetLeaving()
        {
            var p = Current;
            if (!p) return;
            // The leaving flag is set first, then equipment exit records the slot before the
            // strength, mode, breath and burst state are reset.
            p.jetBlowerLeaving = true;
            p.ExitJetBlowerEquipment();
            p.StopJetStrength(false);
            p.jetMode.Reset();
            p.StopDragonBreath();
            p.jetBurst.Reset();
        }
        void InitializeJetFlight()
        {
            // The tumble and avatar fields are resolved before any flight patch is applied.
            foreach (var name in new[] { "tumbleOverrideTimer", "tumbleStunTimer", "isTumbling" })
                RequiredField(typeof(PlayerTumble), name);
            RequiredField(typeof(PlayerTumble), "playerAvatar");
            RequiredField(typeof(PlayerAvatar), "isGrounded");
            RequiredField(typeof(PlayerAvatar), "rbVelocityRaw");
            dragonPatches.Patch(RequiredMethod(typeof(PlayerTumble), "TumbleSet"),
                new HarmonyMethod(typeof(Plugin), "JetTumbleEntryBefore"));
            dragonPatches.Patch(RequiredMethod(typeof(PlayerTumble), "FixedUpdate"),
                postfix: new HarmonyMethod(typeof(Plugin), "JetTumbleFixedAfter"));
            dragonPatches.Patch(RequiredMethod(typeof(HurtCollider), "EnemyHurt"),
                new HarmonyMethod(typeof(Plugin), "JetNativeTumbleHitBefore"));
        }
        /// <summary>
        /// Entry depends on grounded state and squared raw velocity, as judged by JetBurstRules.
        /// </summary>
        static bool JetEntryEligible(PlayerAvatar owner)
        {
            var velocity = (Vector3)birdVelocity.GetValue(owner);
            return JetBurstRules.EntryAllowed((bool)birdGrounded.GetValue(owner), velocity.sqrMagnitude);
        }
        /// <summary>
        /// __0 is the TumbleSet argument. A false value reports a tumble exit. A true value reports
        /// an entry only when the avatar isn't already tumbling, allowed only if the owner looks
        /// angry and the entry rules pass.
        /// </summary>
        static void JetTumbleEntryBefore(PlayerTumble __instance, bool __0)
        {
            var p = Current;
            if (!p || !p.DragonAuthority || p.dragonSelected == null) return;
            try
            {
                var owner = FieldValue<PlayerAvatar>(__instance, "playerAvatar");
                if (!owner || p.native.Id(owner) != p.dragonSelected) return;
                if (!__0) p.jetBurst.Observe(false, Time.timeAsDouble, true);
                else if (!FieldValue<bool>(__instance, "isTumbling"))
                    p.jetBurst.Observe(true, Time.timeAsDouble,
                        p.AngryExpression(owner) && JetEntryEligible(owner));
            }
            catch (Exception e)
            {
                // Any reflection failure denies the burst instead of leaving it pending.
                p.jetBurst.Deny();
                p.Logger.LogWarning("Jet entry rejected: " + e.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Accepts the tumble body only while it is free and tumbling on both the avatar and tumble
        /// sides. Bodies that are grabbed, stunned or under an override longer than 0.21 seconds
        /// are rejected.
        /// </summary>
        bool EnsureJetBody(PlayerAvatar owner)
        {
            var tumble = FieldValue<PlayerTumble>(owner, "tumble");
            var body = tumble ? tumble.GetComponent<PhysGrabObject>() : null;
            if (!tumble || !body || !body.rb || body.playerGrabbing.Count > 0 ||
                FieldValue<float>(tumble, "tumbleStunTimer") > 0f || FieldValue<float>(tumble, "tumbleOverrideTimer") > .21f)
                return false;
            if (!FieldValue<bool>(owner, "isTumbling") || !FieldValue<bool>(tumble, "isTumbling")) return false;
            // A different tumble stops the current flight before rebinding, so state from the old
            // body isn't applied to the new one.
            if (jetTumble != tumble)
            {
                StopJetFlight();
                jetTumble = tumble;
                jetBody = body;
            }
            // The contact component is added once and reused while the field still holds it.
            if (!jetContact)
            {
                jetContact = body.gameObject.AddComponent<JetFlightContact>();
                jetContact.Body = body;
            }
            return true;
        }
    }
}
