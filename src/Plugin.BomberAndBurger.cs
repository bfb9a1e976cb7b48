/*
 * Runs several host-side role abilities each tick. A bomber fuse counts down aloud and then kills
 * its player, keeping the pre-death health readable during that death call. Bomber grenade
 * supplies are equipped into the recipient's inventory, and static methods with Harmony parameter
 * naming intercept the game's item naming, removal, equipping and level exit; returning false
 * skips the game's own method. The mechanic repair budget gets spoken notices and timed refills.
 * The burger heals players who hold the bearer's dead head or tumbling body and charges the bearer
 * health. Holders of dedicated role items are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A change of bearer resets the fuse so one player's countdown never carries over to
        /// another. Tick returns a negative count when nothing should happen, a positive count to
        /// announce, and zero to detonate.
        /// </summary>
        private void TickBomberFuse(PlayerAvatar player)
        {
            if (bomberFuseOwner != player)
            {
                bomberFuse.Reset();
                bomberFuseOwner = player;
            }
            int angryIndex = BomberAngryIndex(player);
            // An angry index below zero means no such expression exists, so the expression input
            // is simply false.
            int count = bomberFuse.Tick(BomberFuseAllowed(player), angryIndex >= 0 && native.ExpressionActive(player, angryIndex), Time.timeAsDouble);
            if (count < 0) return;
            if (count > 0)
            {
                // A speech failure is logged and swallowed so the countdown still reaches zero on
                // later ticks.
                try { SendRoleSpeech(player, BomberAbilityRules.Countdown(count, ExplanationJapanese), ExplanationJapanese ? "ja-JP" : "en-US"); }
                catch (Exception ex) { Logger.LogWarning("Bomber countdown speech: " + ex.GetBaseException().Message); }
                return;
            }
            // The health snapshot is stored before PlayerDeath so BomberHealthBeforeDeath can
            // report pre-death values while the death call runs. The finally block clears it even
            // if PlayerDeath throws.
            bomberIntentPlayer = player;
            bomberIntentHealth = native.Health(player);
            bomberIntentMaximum = native.MaxHealth(player);
            try { player.PlayerDeath(-1); }
            finally { bomberIntentPlayer = null; bomberIntentHealth = bomberIntentMaximum = 0; }
        }
        /// <summary>
        /// The fuse snapshot comes first, then a recorded hurt snapshot, then live health clamped
        /// to at least 0.
        /// </summary>
        private int BomberHealthBeforeDeath(PlayerAvatar player)
        {
            if (bomberIntentPlayer == player) return bomberIntentHealth;
            if (bomberHurtPlayer == player) return bomberHurtHealth;
            return Math.Max(0, native.Health(player));
        }
        /// <summary>
        /// Uses the same precedence as BomberHealthBeforeDeath, but for maximum health.
        /// </summary>
        private int BomberMaximumBeforeDeath(PlayerAvatar player)
        {
            if (bomberIntentPlayer == player) return bomberIntentMaximum;
            if (bomberHurtPlayer == player) return bomberHurtMaximum;
            return Math.Max(0, native.MaxHealth(player));
        }


        /// <summary>
        /// Indices 0 to 2 of this array line up with inventory spot indices, which is why the equip
        /// prefix rejects spot indices above 2.
        /// </summary>
        private Dictionary<string, int>[] BomberInventorySlots(StatsManager stats)
        {
            return new[] { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
        }
        // A shared slot may already contain a different visible grenade class.
        private int BomberSupplyFreeSlot(PlayerAvatar player)
        {
            // Returns -1 when there is no player, stats or inventory, or when no slot qualifies.
            if (!player || !StatsManager.instance || !Inventory.instance) return -1;
            var slots = BomberInventorySlots(StatsManager.instance);
            string id = native.Id(player);
            // The loop is bounded by both the three stat slots and the live spot count. For the
            // local avatar, the visible spot must also be empty, not only the stored slot record.
            for (int i = 0; i < slots.Length && i < Inventory.instance.GetAllSpots().Count; i++)
                if (BomberSupplyRules.Free(slots[i], id) && !(player == PlayerAvatar.instance && Inventory.instance.GetSpotByIndex(i).IsOccupied()))
                    return i;
            return -1;
        }
        private void CompleteBomberSupply(BomberSupplyItem supply)
        {
            // Delivery waits until the supply has an allocated name and its ready time, ready
            // frame and retry time have all passed. The name is assigned in
            // BomberSupplyFetchNamePrefix, so delivery never precedes that step.
            if (supply.Delivered || !supply.Object || string.IsNullOrEmpty(supply.Name) || Time.time < supply.ReadyAt || Time.frameCount < supply.ReadyFrame || Time.time < supply.RetryAt) return;
            var equippable = supply.Object.GetComponent<ItemEquippable>();
            if (!equippable) throw new MissingComponentException("Bomber supply is not equippable.");
            var physObject = supply.Object.GetComponent<PhysGrabObject>();
            // If anyone already equipped or holds the object, delivery is marked done and no
            // further equip is attempted.
            if (equippable.IsEquipped() || (physObject && physObject.playerGrabbing.Count > 0)) { supply.Delivered = true; return; }
            var recipient = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == supply.Recipient);
            // A missing or unusable recipient returns without touching RetryAt, so the next tick
            // tries again at once.
            if (!recipient || !native.CanUse(recipient)) return;
            int index = BomberSupplyFreeSlot(recipient);
            if (index < 0) return;
            // RetryAt is set before the request, so an equip that doesn't finish immediately is
            // retried at most once per second. For example, a request at 10.0 allows the next one
            // at 11.0.
            supply.RetryAt = Time.time + 1f;
            equippable.RequestEquip(index, recipient.photonView.ViewID);
            // If the equip completes later, delivery is recorded by the IsEquipped check above on
            // a later tick.
            if (equippable.IsEquipped()) supply.Delivered = true;
        }
        private BomberSupplyItem BomberSupplyFor(GameObject obj)
        {
            // Matches by object identity and skips destroyed objects.
            return bomberSupplyItems.FirstOrDefault(s => s.Object && s.Object == obj);
        }
        // Only an empty equippable reserves a generated private name for REPO's native save path.
        private static bool BomberSupplyFetchNamePrefix(StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
        {
            var self = Current;
            // Non-hosts and calls without item attributes fall through to the game's own method.
            if (!self || !SemiFunc.IsMasterClientOrSingleplayer() || !itemAttributes) return true;
            var supply = self.BomberSupplyFor(itemAttributes.gameObject);
            if (supply == null) return true;
            try
            {
                // A name is allocated only once and then reused on later calls for the same
                // supply.
                if (string.IsNullOrEmpty(supply.Name)) supply.Name = self.bomberSupplies.AllocateName(itemName, __instance.item);
                int index = __instance.GetIndexThatHoldsThisItemFromItemDictionary(itemName);
                if (index < 0) throw new InvalidOperationException("Native grenade item index unavailable.");
                // Registers the item under the private supply name instead of the name the game
                // would generate.
                PunManager.instance.AddingItem(supply.Name, index, photonViewID, itemAttributes);
            }
            catch (Exception ex)
            {
                // On failure the error is stored and every supply is torn down. The method still
                // returns false, so the native naming never runs for a supply.
                self.bomberSupplyError = ex.GetBaseException().Message;
                self.Logger.LogError("Bomber supply initialization failed: " + ex);
                self.CleanupBomberSupplies();
            }
            return false;
        }
        private static bool BomberSupplyRemovePrefix(StatsManager __instance, string instanceName)
        {
            var self = Current;
            // Only names allocated by bomberSupplies are intercepted. Their removal goes through
            // BladerPersistenceRules using the item, battery and taken-name collections, the last
            // read by reflection.
            if (!self || !SemiFunc.IsMasterClientOrSingleplayer() || !self.bomberSupplies.Names.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
        private static bool BomberSupplyEquipPrefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID)
        {
            var self = Current;
            // Spot indices outside 0 to 2 and missing stats leave the decision to the game.
            if (!self || !SemiFunc.IsMasterClientOrSingleplayer() || !StatsManager.instance || spotIndex < 0 || spotIndex > 2) return true;
            // In single player the grabber is always the local avatar.
            var player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID) : PlayerAvatar.instance;
            if (!player) return true;
            var slots = self.BomberInventorySlots(StatsManager.instance);
            string id = self.native.Id(player);
            var supply = self.BomberSupplyFor(__instance.gameObject);
            // An undelivered supply may be equipped only while no level exit is in progress, the
            // stored slot is free for that player, and, for the local avatar, the visible spot is
            // empty.
            if (supply != null && !supply.Delivered)
                return !self.bomberSupplyLeaving && BomberSupplyRules.Free(slots[spotIndex], id) && (player != PlayerAvatar.instance || !Inventory.instance.GetSpotByIndex(spotIndex).IsOccupied());
            // Any other item is refused a slot whose stored entry matches the name hash of an
            // equipped supply, so that supply's slot record isn't overwritten.
            foreach (var owned in self.bomberSupplyItems)
                if (owned.Object && owned.Object != __instance.gameObject && !string.IsNullOrEmpty(owned.Name) && owned.Object.GetComponent<ItemEquippable>().IsEquipped() && BomberSupplyRules.Matches(slots[spotIndex], id, owned.Name.GetHashCode()))
                    return false;
            return true;
        }
        // Match native cleanup even when equip/extract uses LevelChanger, not ExtractionPointSurface.
        private static void BomberSupplyChangeLevelPrefix(bool ___restarting)
        {
            // A restart skips supply cleanup; any other level change runs the exit cleanup.
            if (!___restarting) BomberSupplyExitPrefix();
        }
        private static void BomberSupplyExitPrefix()
        {
            var self = Current;
            if (!self || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The leaving flag makes the equip prefix refuse undelivered supplies during teardown.
            self.bomberSupplyLeaving = true;
            self.CleanupBomberSupplies();
        }
        private void ForgetBomberSupplySlots(BomberSupplyItem supply)
        {
            if (!StatsManager.instance || string.IsNullOrEmpty(supply.Name)) return;
            var stats = StatsManager.instance;
            var slots = BomberInventorySlots(stats);
            // Slot entries are matched by the hash of the supply name, the same value the equip
            // prefix and cleanup compare.
            int wanted = supply.Name.GetHashCode();
            // Each dictionary is enumerated through a ToArray snapshot so entries can be rewritten
            // inside the loop.
            for (int slot = 0; slot < slots.Length; slot++)
                foreach (var entry in slots[slot].ToArray())
                    if (BomberSupplyRules.Matches(slots[slot], entry.Key, wanted))
                        stats.PlayerInventoryUpdate(entry.Key, "", slot, true);
        }
        private void CleanupBomberSupplies()
        {
            // Each supply gets its own try and finally, so a failed unequip or release still lets
            // slot forgetting and destruction run for that supply.
            foreach (var supply in bomberSupplyItems)
            {
                try
                {
                    if (!SemiFunc.IsMasterClientOrSingleplayer()) continue;
                    var obj = supply.Object;
                    if (obj)
                    {
                        var equippable = obj.GetComponent<ItemEquippable>();
                        var owner = equippable ? equippable.GetOwnerPlayerAvatar() : null;
                        // A spot reference that no longer points back at this item is cleared
                        // through reflection before the slot is read.
                        if (equippable && bomberSupplySpot.GetValue(equippable) is InventorySpot spot && spot.CurrentItem != equippable)
                            bomberSupplySpot.SetValue(equippable, null);
                        int slot = equippable ? (int)bladerInventorySlot.GetValue(equippable) : -1;
                        // The item-state RPC goes out only when the item is equipped to an owner
                        // in slot 0 to 2 and that slot's record matches this supply's name hash.
                        if (equippable && owner && equippable.IsEquipped() && StatsManager.instance && !string.IsNullOrEmpty(supply.Name)
                            && slot >= 0 && slot < 3 && BomberSupplyRules.Matches(BomberInventorySlots(StatsManager.instance)[slot], native.Id(owner), supply.Name.GetHashCode()))
                            NativeRoleRpc.Send(obj, "RPC_UpdateItemState", RpcTarget.All, new object[] { 0, -1, owner.photonView.ViewID });
                        // Every current grabber is made to release the object before it is
                        // destroyed.
                        var physObject = obj.GetComponent<PhysGrabObject>();
                        if (physObject)
                            foreach (var grabber in physObject.playerGrabbing.ToArray())
                                if (grabber)
                                    grabber.OverrideGrabRelease(physObject.GetComponent<PhotonView>().ViewID, 0.1f);
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Bomber supply inventory cleanup: " + ex.Message); }
                finally
                {
                    try { if (SemiFunc.IsMasterClientOrSingleplayer()) ForgetBomberSupplySlots(supply); }
                    catch (Exception ex) { Logger.LogWarning("Bomber supply slot cleanup: " + ex.Message); }
                    try
                    {
                        if (supply.Object && SemiFunc.IsMasterClientOrSingleplayer())
                        {
                            // In a room the object is destroyed over the network; in single player
                            // it is destroyed locally. In multiplayer outside a room it is left
                            // alone.
                            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom) PhotonNetwork.Destroy(supply.Object);
                            else if (!SemiFunc.IsMultiplayer()) UnityEngine.Object.Destroy(supply.Object);
                        }
                    }
                    catch (Exception ex) { Logger.LogWarning("Bomber supply removal: " + ex.Message); }
                }
            }
            // Persistence entries are removed for every allocated name, including supplies whose
            // objects were already gone.
            if (StatsManager.instance && SemiFunc.IsMasterClientOrSingleplayer())
                foreach (var name in bomberSupplies.Names)
                    BladerPersistenceRules.Remove(StatsManager.instance.item, StatsManager.instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(StatsManager.instance), name);
            // The tracked list is emptied, but names allocated in bomberSupplies are kept.
            bomberSupplyItems.Clear();
        }
        /// <summary>
        /// Budget state is observed on every tick, even when the mod is disabled or paused, so its
        /// tracking stays current. Speech is attempted only when fully active, and any exception is
        /// logged without disabling other roles.
        /// </summary>
        private void TickBudgetNoticesSafely()
        {
            try
            {
                // Map start may have no local avatar or enabled voice component.
                if (!hostReady) noticeBudgetStage = null;
                else if (mapReady) noticeBudgetStage = LevelGenerator.Instance;
                TickRepairStartNotice();
                TickBudgetRecharges();
                // While a recharge is required, the remaining allowance is reported as 0.
                mechanicBudgetNotice.Observe(session, noticeBudgetStage, repairRules.Selected, repairRules.Used, repairRules.RechargeRequired ? 0 : repairRules.Remaining);
                if (!base.enabled || !hostReady || !mapReady || !modEnabled.Value || Time.timeScale <= 0f) return;
                SendBudgetNotice(mechanicBudgetNotice, repairRules.Selected);
            }
            catch (Exception ex) { Logger.LogWarning("Budget notification failed; role abilities retained: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Reserving the notice happens last. If the bearer is unusable, has a role announcement
        /// queued, or their TTS voice is already speaking, the notice stays pending for a later
        /// tick.
        /// </summary>
        private void SendBudgetNotice(BudgetNoticeRules notification, string id)
        {
            if (!notification.Pending) return;
            var bearer = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
            if (!native.CanUse(bearer) || roleAnnouncements.Any(a => a.Id == id)) return;
            var voice = roleVoiceChat?.GetValue(bearer) as PlayerVoiceChat;
            // The speaking flag is read by reflection, and a missing reflection field blocks the
            // notice.
            if (!voice || !voice.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)) return;
            if (!notification.TryReserve(native.Id(bearer), true)) return;
            SpeakAbility(bearer, AbilityNotice.RepairLimit);
        }

        private void TickBudgetRecharges()
        {
            double now = Time.timeAsDouble;
            // The recharge tracker is always fed the current usage, with remaining counted as 0
            // while a recharge is required. Its result says whether a refill is due.
            bool refill = mechanicRecharge.Observe(session, noticeBudgetStage, repairRules.Used, repairRules.RechargeRequired ? 0 : repairRules.Remaining, 50d, now);
            if (!base.enabled || !hostReady || !mapReady || !modEnabled.Value || Time.timeScale <= 0f) return;
            if (refill && repairError == null && !string.IsNullOrEmpty(repairRules.Selected) && now >= nextRepairRefillAttempt)
            {
                // Attempts are throttled to one every 2 seconds whether or not they succeed. A try
                // at 100 blocks retries until 102.
                nextRepairRefillAttempt = now + 2;
                var owner = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == repairRules.Selected);
                // The game-side mechanic usage reset must succeed before the local rules are
                // refilled, because && stops at the first false.
                if (owner && roleBridge != null && roleBridge.ResetNativeMechanicUsage(owner) && repairRules.Refill())
                {
                    // A successful refill clears the recharge state and rearms the budget notice,
                    // so a later exhaustion is announced again.
                    mechanicRecharge.Refilled(); mechanicBudgetNotice.Rearm();
                    SetNotice("Mechanic repair allowance fully restored.");
                    Logger.LogInfo($"Mechanic repair allowance fully restored: player={PlayerLabel(owner)}; time={now:0.##}.");
                }
            }
            // The recovery speech is attempted every active tick, not only on the tick of a
            // refill.
            SendBudgetRecovery(mechanicRecharge, repairRules.Selected, true);
        }

        private void SendBudgetRecovery(BudgetRechargeRules recharge, string id, bool isRepair)
        {
            if (!recharge.NoticePending) return;
            var bearer = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == id);
            if (!native.CanUse(bearer) || roleAnnouncements.Any(a => a.Id == id)) return;
            var voice = roleVoiceChat?.GetValue(bearer) as PlayerVoiceChat;
            if (!voice || !voice.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)) return;
            // The locale picks both the message text and the TTS language code.
            string localeCode = SemiFunc.LocaleGetCode();
            string message = BudgetRecoveryText.Message(isRepair, localeCode);
            if (!recharge.ReserveNotice(id, true)) return;
            SendRoleSpeech(bearer, message, BudgetRecoveryText.IsJapanese(localeCode) ? "ja-JP" : "en-US");
        }

        private void InitializeBurger()
        {
            // Any missing reflection field sets burgerError, which keeps TickBurgerSafely from
            // ever calling TickBurger.
            if (new[] { burgerCosmetics, burgerAssets, burgerHeld, burgerHeadSetup, burgerHeadTriggered, birdTumble, birdTumbling }.Any(f => f == null))
            { burgerError = "Burger game fields are unavailable."; Logger.LogError(burgerError); }
        }

        private void SelectBurger(string id)
        {
            // Switching to a different bearer returns the previous bearer's battery bonus first.
            if (burgerSelected != id) ReleaseBurgerBattery();
            burgerSelected = id;
            burgerRules.Reset(); burgerGrabs.Reset();
        }
        /// <summary>
        /// The change is applied locally through PunManager. In multiplayer, two RPCs are sent
        /// through tankRpc: one mirrors the delta and one sends the absolute current value.
        /// </summary>
        private void ChangeBurgerBattery(BirdBonus bonus, int delta)
        {
            if (delta == 0) return;
            PunManager.instance.UpgradeDeathHeadBattery(bonus.Player, delta);
            if (!SemiFunc.IsMultiplayer()) return;
            var view = PunManager.instance.GetComponent<PhotonView>();
            if (!view) throw new InvalidOperationException("PunManager PhotonView is unavailable.");
            tankRpc.Invoke(view, new object[] { "TesterUpgradeCommandRPC", RpcTarget.Others, new object[] { bonus.Player, "DeathHeadBattery", delta } });
            tankRpc.Invoke(view, new object[] { "UpdateStatRPC", RpcTarget.Others, new object[] { "playerUpgradeDeathHeadBattery", bonus.Player, bonus.Current } });
        }
        private void ReleaseBurgerBattery()
        {
            // The field is cleared before release so a failure can't lead to the same bonus being
            // released twice.
            var bonus = burgerBattery; burgerBattery = null;
            if (bonus == null) return;
            int release = bonus.WithoutBonus;
            // The network change is sent only in the same room and only while the stats dictionary
            // is the same instance. For example, WithoutBonus 5 and Current 30 give a delta of
            // -25. The finally block always writes back the value without the bonus.
            try { if (StatsManager.instance && PunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && burgerRoom == native.Room && ReferenceEquals(bonus.Values, StatsManager.instance.playerUpgradeDeathHeadBattery))
                ChangeBurgerBattery(bonus, release - bonus.Current); }
            finally { if (bonus.Values.ContainsKey(bonus.Player)) bonus.Values[bonus.Player] = release; }
        }
        private void EnsureBurgerBattery()
        {
            if (!StatsManager.instance || !PunManager.instance) return;
            var values = StatsManager.instance.playerUpgradeDeathHeadBattery;
            // A replaced stats dictionary means the old bonus belongs to stale data, so it is
            // released before a new one is made.
            if (burgerBattery != null && !ReferenceEquals(burgerBattery.Values, values)) ReleaseBurgerBattery();
            if (burgerBattery != null) return;
            values.TryGetValue(burgerSelected, out int current);
            // The bonus tops the stored value up toward 30, floored at 0. A current value of 12
            // gives 18; a current value of 40 gives 0.
            burgerBattery = new BirdBonus(burgerSelected, values, Math.Max(0, 30 - current));
            ChangeBurgerBattery(burgerBattery, burgerBattery.Amount);
        }
        /// <summary>
        /// Scans the worn cosmetic indices for a head accessory named Burger, ignoring case.
        /// Indices outside the asset list are skipped.
        /// </summary>
        private bool HasBurgerOutfit(PlayerAvatar player)
        {
            if (!player || !player.playerCosmetics || !MetaManager.instance || burgerCosmetics == null || burgerAssets == null) return false;
            var worn = burgerCosmetics.GetValue(player.playerCosmetics) as List<int>;
            var assets = burgerAssets.GetValue(MetaManager.instance) as List<CosmeticAsset>;
            if (worn == null || assets == null) return false;
            foreach (int index in worn)
            {
                var asset = index >= 0 && index < assets.Count ? assets[index] : null;
                if (asset && string.Equals(asset.assetName, "Burger", StringComparison.OrdinalIgnoreCase) && asset.type == SemiFunc.CosmeticType.HeadAccessory) return true;
            }
            return false;
        }
        private void TickBurgerSafely()
        {
            // A new session clears the selection, which also releases any battery bonus, and
            // forgets the map.
            if (burgerRoom != session) { SelectBurger(null); burgerRoom = session; burgerMap = null; }
            if (burgerError != null) return;
            // After an exception the burger stays off while burgerError is set, and the HP change
            // is not retried.
            try { TickBurger(); }
            catch (Exception ex) { burgerRules.Reset(); burgerError = ex.GetBaseException().Message; Logger.LogError("Burger stopped without retrying an uncertain HP change: " + ex); SetNotice("Burger unavailable. Other roles remain enabled. See LogOutput.log."); }
        }
        private void TickBurger()
        {
            var stage = mapReady ? LevelGenerator.Instance : (UnityEngine.Object)null;
            // The instant-heal charge observes session and stage on every tick, even when no
            // bearer is selected.
            burgerInstantCharge.Observe(session, stage);
            if (burgerMap != stage) { burgerRules.Reset(); burgerGrabs.Reset(); burgerMap = stage; }
            if (!hostReady || !modEnabled.Value || burgerSelected == null)
            {
                ReleaseBurgerBattery(); burgerRules.Reset(); return;
            }
            var selected = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == burgerSelected);
            bool hasOutfit = HasBurgerOutfit(selected);
            // The battery bonus follows the outfit: it is granted while the Burger accessory is
            // worn and released otherwise.
            if (hasOutfit) EnsureBurgerBattery(); else ReleaseBurgerBattery();
            if (!selected) { burgerRules.Reset(); burgerGrabs.Reset(); return; }
            // Stop only while REPO uses effectively zero simulation time.
            if (!mapReady || menuOpen || Time.timeScale <= 0f) { burgerRules.Reset(); return; }

            // The released object is the dead bearer's triggered head, or the live bearer's tumble
            // body while tumbling. Anything else resets both trackers.
            bool dead = native.IsDead(selected);
            PhysGrabObject released = null;
            if (dead)
            {
                var head = native.Head(selected);
                if (head && head.playerAvatar == selected && head.gameObject.activeInHierarchy && (bool)burgerHeadSetup.GetValue(head) && (bool)burgerHeadTriggered.GetValue(head))
                    released = head.GetComponent<PhysGrabObject>();
            }
            else if (native.CanUse(selected) && (bool)birdTumbling.GetValue(selected))
            {
                var tumble = birdTumble.GetValue(selected) as PlayerTumble;
                if (tumble && tumble.gameObject.activeInHierarchy)
                    released = tumble.GetComponent<PhysGrabObject>();
            }
            if (!released || !released.gameObject.activeInHierarchy || released.playerGrabbing == null) { burgerRules.Reset(); burgerGrabs.Reset(); return; }
            var released_set = new List<PlayerAvatar>();
            var care_set = new List<PlayerAvatar>();
            foreach (var grabber in released.playerGrabbing.ToArray())
            {
                // Only grabbers whose reflected held object is this exact object count. The
                // bearer, unusable players and duplicates are skipped.
                if (!grabber || !grabber.grabbed || burgerHeld.GetValue(grabber) as PhysGrabObject != released) continue;
                var recipient = grabber.playerAvatar; if (!recipient || recipient == selected || !native.CanUse(recipient) || released_set.Contains(recipient)) continue;
                released_set.Add(recipient);
                // care_set keeps only recipients for whom BurgerRules.Healing is above zero.
                if (BurgerRules.Healing(native.Health(recipient), native.MaxHealth(recipient), dead) > 0) care_set.Add(recipient);
            }
            // Grabs are tracked even without the outfit, so the returned ids stay current.
            var grabbed = burgerGrabs.Observe(released, released_set.Select(p => native.Id(p)));
            if (!hasOutfit) { burgerRules.Reset(); return; }
            var instantRecipients = new HashSet<PlayerAvatar>();
            if (!dead)
                foreach (var recipient in released_set)
                    if (grabbed.Contains(native.Id(recipient))) {
                        int instant = BurgerRules.InstantHealing(native.Health(recipient), native.MaxHealth(recipient));
                        // Instant healing applies only while the bearer is alive. Charge
                        // availability, a 15-health check and spending the charge are tested in
                        // that order, so the charge is spent only once the health check passes.
                        if (instant > 0 && burgerInstantCharge.Available && RequireAbilityHealth(selected, 15, true) && burgerInstantCharge.TrySpend()) {
                            int available = BurgerRules.AfterCost(native.Health(selected), 15);
                            SetTankHealth(selected, available, native.MaxHealth(selected), true);
                            recipient.playerHealth.HealOther(instant, true);
                            instantRecipients.Add(recipient);
                            // If the 15-health cost leaves 0, the bearer dies and the tick ends
                            // before any periodic healing.
                            if (available == 0) { burgerRules.Reset(); burgerGrabs.Reset(); selected.PlayerDeath(-1); return; }
                        }
                    }
            // Recipients healed instantly this tick are dropped from the periodic heal.
            care_set.RemoveAll(p => instantRecipients.Contains(p));
            // BurgerRules.Tick decides whether a periodic heal is due, based on the object,
            // whether anyone needs care, the time and the death state.
            if (!burgerRules.Tick(released, care_set.Count > 0, Time.timeAsDouble, dead)) return;
            if (!dead)
            {
                // Secure the fixed cost before any healing. Otherwise a fatal cost
                // could swallow healing and leave a live patient without a helper.
                if (!RequireAbilityHealth(selected, 3, true)) return;
                // A live bearer pays 3 health per periodic heal; a dead bearer's head heals at no
                // cost.
                int remainingHealth = BurgerRules.AfterCost(native.Health(selected), 3);
                SetTankHealth(selected, remainingHealth, native.MaxHealth(selected), true);
            }
            foreach (var patient in care_set)
                if (native.CanUse(patient))
                {
                    int heal = BurgerRules.Healing(native.Health(patient), native.MaxHealth(patient), dead);
                    if (heal > 0) patient.playerHealth.HealOther(heal, true);
                }
            // A live bearer whose health fell to 0 or below during this tick dies after the
            // patients are healed.
            if (!dead && native.Health(selected) <= 0)
            {
                burgerRules.Reset(); burgerGrabs.Reset(); selected.PlayerDeath(-1);
            }
        }
        private void TickDedicatedItemGrabsSafely()
        {
            // Only the host or single player enforces dedicated item holders, and only while the
            // mod is enabled.
            if (!base.enabled || !hostReady || !modEnabled.Value || native == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Each item is paired with its role's selected id, a flag and a number. Gun kata and
            // blader each pass two items, the second with false.
            RejectDedicatedItemHolders(traderItem?.Phys, traderSelected, true, 24);
            RejectDedicatedItemHolders(scoutTrackerItem?.Phys, assassinSelected, true, 6);
            RejectDedicatedItemHolders(sparkyProdSupply?.Phys, batterySelected, true, 18);
            RejectDedicatedItemHolders(gunslingerSupply?.Phys, gunslingerSelected, true, 21);
            RejectDedicatedItemHolders(gunKataGun?.Phys, gunKataSelected, true, 17);
            RejectDedicatedItemHolders(gunKataSword?.Phys, gunKataSelected, false, 17);
            RejectDedicatedItemHolders(bladerPrimary?.Phys, bladerSelected, true, 9);
            RejectDedicatedItemHolders(bladerSecondary?.Phys, bladerSelected, false, 9);
            RejectDedicatedItemHolders(medicEquipmentDrone?.Phys, rules.Selected, true, 0);
        }
    }
}
