/*
 * Copies one player's equipped and held items as new networked items for a recipient, keeps those
 * copies in check, and removes them. It also stashes the player's own items while the copies are
 * in use and puts them back afterwards. SnapshotMimicWeapons and SpawnMimicWeapons fill
 * mimicItems. TickMimicItems then pins each copy's battery, removes copies held by other players,
 * and removes copies left dropped too long. Handlers passed to Transpile intercept item naming,
 * removal, battery sync, charging and equip requests, so copies get names from mimicNames and
 * cannot be recharged. StashMimicOriginals fills mimicOriginals and records the StatsManager and
 * session. While mimicUpgrades is non-empty, TickMimicOriginalItems keeps those items held back;
 * once it is empty, RestoreMimicOriginals returns them to their slots.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true after removing the copy if any grabber with an avatar other than the
        /// recipient is holding it, or if someone other than the recipient has it equipped.
        /// Otherwise it returns false and leaves the copy alone.
        /// </summary>
        private bool RejectMimicItemHolder(MimicItem item)
        {
            PhysGrabObject phys = item.Object.GetComponent<PhysGrabObject>();
            bool foreignGrab = phys && phys.playerGrabbing.Any(g => g && g.playerAvatar && native.Id(g.playerAvatar) != item.Recipient);
            ItemEquippable equip = item.Object.GetComponent<ItemEquippable>();
            PlayerAvatar foreignEquip = equip && equip.IsEquipped() ? equip.GetOwnerPlayerAvatar() : null;
            // Grabbers with a null avatar are ignored, and an equip by the recipient counts as
            // allowed, so only foreign holders cause removal.
            if (!foreignGrab && (!foreignEquip || native.Id(foreignEquip) == item.Recipient)) return false;
            RemoveMimicItem(item);
            return true;
        }
        private void InitializeMimicItems()
        {
            // Each call passes a game type, the game method name and the name of a static handler
            // below. Following the Harmony prefix convention, a handler that returns false skips
            // the game method.
            Transpile(typeof(StatsManager), "ItemFetchName", "MimicFetchNamePrefix");
            Transpile(typeof(StatsManager), "ItemRemove", "MimicRemovePrefix");
            Transpile(typeof(ItemBattery), "BatteryFullPercentChange", "MimicBatterySyncPrefix");
            Transpile(typeof(ItemBattery), "ChargeBattery", "MimicChargePrefix");
            Transpile(typeof(ItemBattery), "ReceiveCharge", "MimicReceivePrefix");
            Transpile(typeof(ItemEquippable), "RPC_RequestEquip", "MimicEquipPrefix");
        }
        /// <summary>
        /// Linear search over the copies; entries whose object has been destroyed never match.
        /// </summary>
        private MimicItem MimicFor(GameObject obj) => mimicItems.FirstOrDefault(s => s.Object && s.Object == obj);
        /// <summary>
        /// True for objects that other role features already hand out, and for objects that are
        /// already copies. SnapshotMimicWeapons passes this to MimicRules.Allowed.
        /// </summary>
        private bool MimicDedicated(GameObject obj)
        {
            return IsBladerSword(obj) || jetBlowerSupply != null && jetBlowerSupply.Object == obj ||
                sparkyProdSupply != null && sparkyProdSupply.Object == obj ||
                gunslingerSupply != null && gunslingerSupply.Object == obj ||
                medicEquipmentDrone != null && medicEquipmentDrone.Object == obj ||
                gunKataGun != null && gunKataGun.Object == obj ||
                gunKataSword != null && gunKataSword.Object == obj || BomberSupplyFor(obj) != null ||
                obj == eaterCarrier || MimicFor(obj) != null;
        }
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and prefab assets. The scene check
        /// drops assets, so only scene items equipped by p remain. Stashed originals are excluded.
        /// </summary>
        private ItemEquippable[] MimicInventory(PlayerAvatar p)
        {
            return Resources.FindObjectsOfTypeAll<ItemEquippable>()
                .Where(e => e && e.gameObject.scene.IsValid() && e.GetOwnerPlayerAvatar() == p &&
                    e.IsEquipped() && MimicOriginalFor(e.gameObject) == null).ToArray();
        }
        /// <summary>
        /// Records the item and battery level of each equippable item p has equipped or is holding
        /// that MimicRules allows. Nothing is spawned here.
        /// </summary>
        private List<MimicWeapon> SnapshotMimicWeapons(PlayerAvatar p)
        {
            List<GameObject> objects = MimicInventory(p).Select(e => e.gameObject).ToList();
            // The held object is read through the burgerHeld reflection accessor, and only while
            // the grabber reports a grab.
            PhysGrabObject held = p.physGrabber && p.physGrabber.grabbed ? burgerHeld.GetValue(p.physGrabber) as PhysGrabObject : null;
            if (held) objects.Add(held.gameObject);
            List<MimicWeapon> weapons = new List<MimicWeapon>();
            // Distinct keeps a held item that is also equipped from being recorded twice.
            foreach (GameObject obj in objects.Distinct())
            {
                ItemAttributes attributes = obj.GetComponent<ItemAttributes>();
                if (!attributes || !attributes.item || !obj.GetComponent<ItemEquippable>()) continue;
                // Type names of every component, including those on inactive children, feed the
                // charge and healing tests below.
                string[] names = obj.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).ToArray();
                bool charge = names.Contains("ItemDroneBattery") || names.Contains("ItemOrbBattery");
                // Any component type name containing "Heal", matched case-insensitively, marks the
                // item as healing.
                bool healing = names.Any(n => n.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0);
                bool combatEffect = obj.GetComponent<ItemMelee>() || obj.GetComponent<ItemGun>();
                // Items refused by the rules, and items without a valid prefab to spawn from, are
                // skipped.
                if (!MimicRules.Allowed(attributes.item.itemType.ToString().ToLowerInvariant(), combatEffect, MimicDedicated(obj), healing, charge) ||
                    attributes.item.prefab == null || !attributes.item.prefab.IsValid()) continue;
                ItemBattery battery = obj.GetComponent<ItemBattery>();
                // Items without an ItemBattery get energy 0.
                weapons.Add(new MimicWeapon { Item = attributes.item, Energy = battery ? FieldValue<float>(battery, "batteryLife") : 0f });
            }
            return weapons;
        }
        /// <summary>
        /// Spawns one network copy per snapshot entry half a metre above p and registers it for p.
        /// A failed spawn throws, and the copies spawned before it stay in mimicItems.
        /// </summary>
        private void SpawnMimicWeapons(PlayerAvatar p, List<MimicWeapon> weapons)
        {
            foreach (MimicWeapon weapon in weapons)
            {
                GameObject obj = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(weapon.Item.prefab,
                    p.transform.position + Vector3.up * 0.5f, Quaternion.identity, 0);
                if (!obj) throw new InvalidOperationException("Mimic weapon spawn failed.");
                // Energy is clamped to 0..100, so a snapshot of 130 is stored as 100. ReadyAt and
                // ReadyFrame hold back ticking for one second and two frames.
                mimicItems.Add(new MimicItem {
                    Object = obj,
                    Recipient = native.Id(p),
                    Energy = Mathf.Clamp(weapon.Energy, 0, 100),
                    ReadyAt = Time.time + 1f,
                    ReadyFrame = Time.frameCount + 2
                });
            }
        }
        /// <summary>
        /// Iterates over a copy of the list because RemoveMimicItem and the destroyed-object branch
        /// remove entries during the loop.
        /// </summary>
        private void TickMimicItems(PlayerAvatar p)
        {
            foreach (MimicItem item in mimicItems.ToArray())
            {
                // The object is gone, so only its saved slot entries and the list entry are
                // cleared.
                if (!item.Object) { ForgetMimicSlots(item); mimicItems.Remove(item); continue; }
                if (RejectMimicItemHolder(item)) continue;
                // Name is set by MimicFetchNamePrefix. Until the copy is named and both the time
                // and frame delays have passed, nothing else is done.
                if (string.IsNullOrEmpty(item.Name) || Time.time < item.ReadyAt || Time.frameCount < item.ReadyFrame) continue;
                ItemBattery battery = item.Object.GetComponent<ItemBattery>();
                if (battery)
                {
                    float value = FieldValue<float>(battery, "batteryLife");
                    // Battery energy can only go down. On the first pass, or if the battery has
                    // risen above the stored value, the stored value is written back and the bars
                    // are resynced. Otherwise the lower reading is adopted. Example: stored 60,
                    // battery 75 gives a reset to 60; battery 55 makes stored 55.
                    if (!item.EnergySet || value > item.Energy + 0.0001f) { SetFieldValue(battery, "batteryLife", item.Energy); CallMethod(battery, "BatteryFullPercentChange",
                        (int)CallMethod(battery, "BatteryBarsGet"), false, false); }
                    else item.Energy = value;
                    item.EnergySet = true;
                    // Marked unchargeable every tick, alongside the charge prefixes, so energy is
                    // never refilled.
                    SetFieldValue(battery, "isUnchargable", true);
                }
                if (!item.Delivered)
                {
                    // CompleteBomberSupply may mark delivery. If it has not done so three seconds
                    // after ReadyAt, the copy is treated as delivered anyway.
                    CompleteBomberSupply(item);
                    if (!item.Delivered && Time.time > item.ReadyAt + 3f) item.Delivered = true;
                }
                ItemEquippable equip = item.Object.GetComponent<ItemEquippable>();
                PhysGrabObject phys = item.Object.GetComponent<PhysGrabObject>();
                bool held = phys && phys.playerGrabbing.Any(g => g);
                // An undelivered copy is passed as if it were equipped. DropDeadline returns the
                // removal time, and a negative value means no deadline is pending.
                item.DroppedAt = MimicRules.DropDeadline(held, equip && equip.IsEquipped() || !item.Delivered, item.DroppedAt, Time.timeAsDouble);
                if (item.DroppedAt >= 0 && Time.timeAsDouble >= item.DroppedAt) RemoveMimicItem(item);
            }
        }
        /// <summary>
        /// On the host, rewrites a battery's bar sync before it runs. Stashed originals are reset
        /// to their recorded energy. Copies take the lower of stored and current energy, and __0 is
        /// recomputed from the pinned value.
        /// </summary>
        private static void MimicBatterySyncPrefix(ItemBattery __instance, ref int __0)
        {
            Plugin instance = Current;
            if (!instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            MimicOriginalItem original = instance.MimicOriginalFor(__instance.gameObject);
            if (original != null) { SetFieldValue(__instance, "batteryLife", original.Energy); __0 = (int)CallMethod(__instance, "BatteryBarsGet"); return; }
            MimicItem item = instance.MimicFor(__instance.gameObject);
            if (item == null) return;
            float value = FieldValue<float>(__instance, "batteryLife");
            // On the first sync EnergySet is false, so the spawn-time energy is forced onto the
            // battery instead of the current reading.
            if (item.EnergySet) item.Energy = Mathf.Min(item.Energy, value);
            SetFieldValue(__instance, "batteryLife", item.Energy);
            item.EnergySet = true;
            __0 = (int)CallMethod(__instance, "BatteryBarsGet");
        }
        /// <summary>
        /// Lets charging run only for items that are neither copies nor stashed originals; with no
        /// plugin instance it always allows it.
        /// </summary>
        private static bool MimicChargePrefix(ItemBattery __instance)
        {
            return !Current || Current.MimicFor(__instance.gameObject) == null && Current.MimicOriginalFor(__instance.gameObject) == null;
        }
        /// <summary>
        /// For copies and stashed originals, skips receiving charge and reports 0 received.
        /// </summary>
        private static bool MimicReceivePrefix(ItemBattery __instance, ref float __result)
        {
            if (MimicChargePrefix(__instance)) return true;
            __result = 0;
            return false;
        }
        /// <summary>
        /// On the host, replaces the game's naming of a copy. It allocates a name from mimicNames
        /// once, then registers the item under that name and seeds its saved battery with the
        /// energy floored, so 42.9 becomes 42.
        /// </summary>
        private static bool MimicFetchNamePrefix(StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
        {
            Plugin instance = Current;
            if (!instance || !SemiFunc.IsMasterClientOrSingleplayer() || !itemAttributes) return true;
            MimicItem item = instance.MimicFor(itemAttributes.gameObject);
            if (item == null) return true;
            if (string.IsNullOrEmpty(item.Name)) item.Name = instance.mimicNames.AllocateName(itemName, __instance.item);
            int index = __instance.GetIndexThatHoldsThisItemFromItemDictionary(itemName);
            // An item name the dictionary does not know means the copy cannot be registered, so it
            // is removed and the game method skipped.
            if (index < 0) { instance.RemoveMimicItem(item); return false; }
            PunManager.instance.AddingItem(item.Name, index, photonViewID, itemAttributes);
            __instance.itemStatBattery[item.Name] = Mathf.FloorToInt(item.Energy);
            return false;
        }
        /// <summary>
        /// Names allocated by mimicNames are removed through BladerPersistenceRules in place of the
        /// game's removal; all other names take the normal path.
        /// </summary>
        private static bool MimicRemovePrefix(StatsManager __instance, string instanceName)
        {
            Plugin instance = Current;
            if (!instance || !SemiFunc.IsMasterClientOrSingleplayer() || !instance.mimicNames.Names.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }
        /// <summary>
        /// On the host, filters equip requests for slots 0..2. Stashed originals can never be
        /// equipped. A copy requested by anyone but its recipient is removed.
        /// </summary>
        private static bool MimicEquipPrefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID)
        {
            Plugin instance = Current;
            if (!instance || !SemiFunc.IsMasterClientOrSingleplayer() || !StatsManager.instance || spotIndex < 0 || spotIndex > 2) return true;
            if (instance.MimicOriginalFor(__instance.gameObject) != null) return false;
            // In multiplayer the requester is found by the grabber's photon view; in single player
            // it is the local avatar.
            PlayerAvatar player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID) : PlayerAvatar.instance;
            if (!player) return true;
            Dictionary<string, int>[] slots = instance.BomberInventorySlots(StatsManager.instance);
            string id = instance.native.Id(player);
            MimicItem item = instance.MimicFor(__instance.gameObject);
            if (item != null && id != item.Recipient) { instance.RemoveMimicItem(item); return false; }
            // An undelivered copy may be equipped only when mimicLeaving is false and the saved
            // slot is free for this player. The local player also needs the local inventory spot
            // to be empty.
            if (item != null && !item.Delivered)
                return !instance.mimicLeaving && BomberSupplyRules.Free(slots[spotIndex], id) &&
                    (player != PlayerAvatar.instance || !Inventory.instance.GetSpotByIndex(spotIndex).IsOccupied());
            // Otherwise the equip is refused if the target slot already records the name hash of
            // another equipped, named copy.
            foreach (MimicItem copy in instance.mimicItems)
            {
                if (!copy.Object || copy.Object == __instance.gameObject || string.IsNullOrEmpty(copy.Name) ||
                    !copy.Object.GetComponent<ItemEquippable>().IsEquipped()) continue;
                if (BomberSupplyRules.Matches(slots[spotIndex], id, copy.Name.GetHashCode())) return false;
            }
            return true;
        }
        /// <summary>
        /// Clears, for every player, each saved slot entry that holds this copy's name hash. The
        /// entries are iterated as an array because PlayerInventoryUpdate changes the dictionaries.
        /// </summary>
        private void ForgetMimicSlots(MimicItem item)
        {
            if (!StatsManager.instance || string.IsNullOrEmpty(item.Name)) return;
            Dictionary<string, int>[] slots = BomberInventorySlots(StatsManager.instance);
            for (int slot = 0; slot < slots.Length; slot++)
                foreach (KeyValuePair<string, int> entry in slots[slot].ToArray())
                    if (BomberSupplyRules.Matches(slots[slot], entry.Key, item.Name.GetHashCode()))
                        StatsManager.instance.PlayerInventoryUpdate(entry.Key, "", slot, true);
        }
        /// <summary>
        /// Host only. Detach steps are best-effort and log failures. The finally blocks always
        /// clear the slots, destroy the object, drop the persistence entry and remove the copy from
        /// mimicItems.
        /// </summary>
        private void RemoveMimicItem(MimicItem item)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                if (item.Object)
                {
                    ItemEquippable equip = item.Object.GetComponent<ItemEquippable>();
                    PlayerAvatar owner = equip ? equip.GetOwnerPlayerAvatar() : null;
                    InventorySpot occupied = equip ? bomberSupplySpot.GetValue(equip) as InventorySpot : null;
                    // A stale spot reference, pointing to a spot that now holds another item, is
                    // cleared from the equippable.
                    if (occupied && occupied.CurrentItem != equip) bomberSupplySpot.SetValue(equip, null);
                    if (equip && owner && equip.IsEquipped())
                        NativeRoleRpc.Send(item.Object, "RPC_UpdateItemState", RpcTarget.All, 0, -1, owner.photonView.ViewID);
                    PhysGrabObject phys = item.Object.GetComponent<PhysGrabObject>();
                    // Every player still grabbing the copy is forced to release it.
                    if (phys) foreach (PhysGrabber g in phys.playerGrabbing.ToArray()) if (g) g.OverrideGrabRelease(phys.GetComponent<Photon.Pun.PhotonView>().ViewID, 0.1f);
                }
            }
            catch (Exception e) { Logger.LogWarning("Mimic detach: " + e.Message); }
            finally
            {
                try { ForgetMimicSlots(item); } catch (Exception e) { Logger.LogWarning("Mimic slot cleanup: " + e.Message); }
                // In multiplayer the object is destroyed through Photon only while in a room;
                // outside a room it is left in place.
                try { if (item.Object) { if (SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.InRoom) Photon.Pun.PhotonNetwork.Destroy(item.Object); else if (!SemiFunc.IsMultiplayer()) UnityEngine.Object.Destroy(item.Object); } }
                finally { if (StatsManager.instance && !string.IsNullOrEmpty(item.Name)) BladerPersistenceRules.Remove(StatsManager.instance.item, StatsManager.instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(StatsManager.instance), item.Name); mimicItems.Remove(item); }
            }
        }
        /// <summary>
        /// Removes every copy, logging each failure so one bad entry does not stop the rest.
        /// </summary>
        private void CleanupMimicItems()
        {
            foreach (MimicItem item in mimicItems.ToArray())
            {
                try { RemoveMimicItem(item); } catch (Exception e) { Logger.LogError("Mimic cleanup: " + e); }
            }
        }

        // --- Original room inventory, unavailable to M.I.M.I.C. players ---
        private MimicOriginalItem MimicOriginalFor(GameObject obj) => mimicOriginals.FirstOrDefault(i => i.Equip && i.Equip.gameObject == obj);

        /// <summary>
        /// Refuses to start while an earlier stash is still waiting for restore. Every item is
        /// checked before any is detached, so a missing name or PhysGrabObject throws before the
        /// inventory changes.
        /// </summary>
        private void StashMimicOriginals(PlayerAvatar player)
        {
            if (mimicOriginals.Count != 0) throw new InvalidOperationException("Previous Mimic inventory restoration is still pending.");
            List<ItemEquippable> eqs = MimicInventory(player).ToList();
            PhysGrabObject held = player.physGrabber && player.physGrabber.grabbed ? burgerHeld.GetValue(player.physGrabber) as PhysGrabObject : null;
            ItemEquippable heldEq = held ? held.GetComponent<ItemEquippable>() : null;
            if (heldEq && !eqs.Contains(heldEq)) eqs.Add(heldEq);
            List<MimicOriginalItem> stash = new List<MimicOriginalItem>();
            foreach (ItemEquippable e in eqs)
            {
                if (MimicFor(e.gameObject) != null) continue;
                ItemAttributes attrs = e.GetComponent<ItemAttributes>();
                string name = attrs ? trapperInstanceName.GetValue(attrs) as string : null;
                PhysGrabObject phys = e.GetComponent<PhysGrabObject>();
                if (!phys || string.IsNullOrEmpty(name)) throw new InvalidOperationException("Original item is not initialized; copy cancelled before replacing inventory.");
                ItemBattery battery = e.GetComponent<ItemBattery>();
                // Slot is -1 for an item that is held but not equipped; such items are later
                // dropped rather than re-equipped.
                stash.Add(new MimicOriginalItem {
                    Equip = e, Phys = phys, Battery = battery, Name = name, Owner = native.Id(player),
                    Slot = e.IsEquipped() ? (int)bladerInventorySlot.GetValue(e) : -1,
                    Energy = battery ? FieldValue<float>(battery, "batteryLife") : 0,
                    Position = player.transform.position
                });
            }
            // The StatsManager and session are captured so restore and save code can tell whether
            // the run has changed since the stash.
            mimicOriginalStats = StatsManager.instance;
            mimicOriginalRoom = session;
            mimicOriginals.AddRange(stash);
            foreach (MimicOriginalItem item in stash)
            {
                DetachMimicInventoryItem(item.Equip, player);
                NativeRoleRpc.Send(item.Equip.gameObject, "RPC_UpdateItemState", RpcTarget.All, 2, -1, player.photonView.ViewID);
                item.Phys.OverrideDeactivate(1f);
            }
            // The player is made to release a held item half a second later.
            if (held) player.physGrabber.OverrideGrabRelease(held.GetComponent<Photon.Pun.PhotonView>().ViewID, 0.5f);
        }
        /// <summary>
        /// Sends the unequip state and clears the owner's saved slot, but only if that slot still
        /// records this item's name hash.
        /// </summary>
        private void DetachMimicInventoryItem(ItemEquippable eq, PlayerAvatar owner)
        {
            int slot = (int)bladerInventorySlot.GetValue(eq);
            string name = trapperInstanceName.GetValue(eq.GetComponent<ItemAttributes>()) as string;
            NativeRoleRpc.Send(eq.gameObject, "RPC_UpdateItemState", RpcTarget.All, 0, -1, owner.photonView.ViewID);
            if (slot >= 0 && slot < 3 && !string.IsNullOrEmpty(name) && BomberSupplyRules.Matches(BomberInventorySlots(StatsManager.instance)[slot], native.Id(owner), name.GetHashCode()))
                StatsManager.instance.PlayerInventoryUpdate(native.Id(owner), "", slot, true);
        }
        /// <summary>
        /// While mimicUpgrades is non-empty, keeps each stashed item deactivated, following
        /// mimicOwner, with its battery pinned. Restore starts once the list empties.
        /// </summary>
        private void TickMimicOriginalItems()
        {
            if (mimicOriginals.Count == 0) return;
            if (mimicUpgrades.Count == 0) { RestoreMimicOriginals(); return; }
            foreach (MimicOriginalItem item in mimicOriginals)
            {
                if (!item.Equip || !item.Phys) continue;
                item.Phys.OverrideDeactivate(1f);
                if (mimicOwner) item.Position = mimicOwner.transform.position;
                if (item.Battery) SetFieldValue(item.Battery, "batteryLife", item.Energy);
            }
        }
        /// <summary>
        /// Needs the local host avatar, which becomes the actor of the state changes. The item is
        /// detached from its owner, or unequipped through the host if there is no owner, and then
        /// unequipped half a metre above position.
        /// </summary>
        private void DropMimicStoredItem(ItemEquippable eq, PlayerAvatar owner, Vector3 position)
        {
            PlayerAvatar host = PlayerAvatar.instance;
            if (!host) throw new InvalidOperationException("Local host avatar is unavailable for item return.");
            if (owner) DetachMimicInventoryItem(eq, owner);
            else NativeRoleRpc.Send(eq.gameObject, "RPC_UpdateItemState", RpcTarget.All, 0, -1, host.photonView.ViewID);
            NativeRoleRpc.Send(eq.gameObject, "RPC_UpdateItemState", RpcTarget.All, 2, -1, host.photonView.ViewID);
            eq.ForceUnequip(position + Vector3.up * 0.5f, host.photonView.ViewID);
        }
        /// <summary>
        /// Items that fail or whose slot is not yet free stay in mimicOriginals and are retried on
        /// a later tick.
        /// </summary>
        private void RestoreMimicOriginals()
        {
            if (mimicOriginals.Count == 0) return;
            // If the session or StatsManager changed after the stash, the list is dropped without
            // restoring anything.
            if (!ReferenceEquals(mimicOriginalRoom, session) || !ReferenceEquals(mimicOriginalStats, StatsManager.instance)) { mimicOriginals.Clear(); return; }
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            MimicOriginalItem[] stash = mimicOriginals.ToArray();
            for (int i = 0; i < stash.Length; i++)
            {
                MimicOriginalItem item = stash[i];
                if (!item.Equip || !item.Phys) { Logger.LogWarning("Mimic original no longer exists: " + item.Name); mimicOriginals.Remove(item); continue; }
                try
                {
                    PlayerAvatar owner = GameDirector.instance ? SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == item.Owner) : null;
                    if (item.Battery) { SetFieldValue(item.Battery, "batteryLife", item.Energy); CallMethod(item.Battery, "BatteryFullPercentChange", (int)CallMethod(item.Battery, "BatteryBarsGet"), false, false); }
                    // Restore in the item's exact original native slot.
                    if (owner && !native.IsDead(owner) && item.Slot >= 0 && item.Slot < 3)
                    {
                        // Already equipped by its owner in the recorded slot with a matching saved
                        // entry, so it only needs to be dropped from the list.
                        if (item.Equip.IsEquipped() && item.Equip.GetOwnerPlayerAvatar() == owner && (int)bladerInventorySlot.GetValue(item.Equip) == item.Slot && BomberSupplyRules.Matches(BomberInventorySlots(StatsManager.instance)[item.Slot], item.Owner, item.Name.GetHashCode())) { mimicOriginals.Remove(item); continue; }
                        // Equipped copies occupying the target slot are dropped at the owner to
                        // make room.
                        foreach (ItemEquippable copy in MimicInventory(owner).Where(e => (int)bladerInventorySlot.GetValue(e) == item.Slot)) DropMimicStoredItem(copy, owner, owner.transform.position);
                        // If the slot is still not free, the item stays pending.
                        if (!MedicEquipmentSlotFree(owner, item.Slot)) continue;
                        DetachMimicInventoryItem(item.Equip, owner);
                        NativeRoleRpc.Send(item.Equip.gameObject, "RPC_UpdateItemState", RpcTarget.All, 2, item.Slot, owner.photonView.ViewID);
                    }
                    else DropMimicStoredItem(item.Equip, owner, owner ? owner.transform.position : item.Position);
                    mimicOriginals.Remove(item);
                }
                catch (Exception e) { Logger.LogWarning("Mimic original return pending: " + item.Name + ": " + e.Message); }
            }
        }
        /// <summary>
        /// Writes stashed items into a save snapshot as if they were still equipped. Each inner
        /// dictionary is copied before being changed. Example: slot 0 sets "playerInventorySpot1"
        /// to the name hash and "playerInventorySpot1Taken" to 1 for the owner.
        /// </summary>
        private void AddMimicOriginalSaveValues(SortedDictionary<string, Dictionary<string, int>> copy)
        {
            // A stash from another run or StatsManager is not written into this save.
            if (!ReferenceEquals(mimicOriginalStats, StatsManager.instance) || !ReferenceEquals(mimicOriginalRoom, session)) return;
            foreach (MimicOriginalItem item in mimicOriginals)
            {
                if (!item.Equip) continue;
                if (item.Slot >= 0 && item.Slot < 3)
                {
                    string inventoryKey = "playerInventorySpot" + (item.Slot + 1);
                    Dictionary<string, int> slots = copy.TryGetValue(inventoryKey, out Dictionary<string, int> old)
                        ? new Dictionary<string, int>(old) : new Dictionary<string, int>();
                    slots[item.Owner] = item.Name.GetHashCode();
                    copy[inventoryKey] = slots;
                    string takenKey = inventoryKey + "Taken";
                    Dictionary<string, int> taken = copy.TryGetValue(takenKey, out old)
                        ? new Dictionary<string, int>(old) : new Dictionary<string, int>();
                    taken[item.Owner] = 1;
                    copy[takenKey] = taken;
                }
                // Battery values are written only if the snapshot already has an itemStatBattery
                // table.
                if (item.Battery && copy.TryGetValue("itemStatBattery", out Dictionary<string, int> batteries))
                {
                    Dictionary<string, int> updatedBatteries = new Dictionary<string, int>(batteries);
                    updatedBatteries[item.Name] = Mathf.FloorToInt(item.Energy);
                    copy["itemStatBattery"] = updatedBatteries;
                }
            }
        }
        /// <summary>
        /// True only when no muscle error is recorded, the plugin and mod setting are enabled, and
        /// the host is ready and is master client or single player. The native room must also be
        /// the recorded one, with no transition running.
        /// </summary>
        private bool MuscleAuthority => muscleError == null && base.enabled && hostReady && modEnabled.Value &&
            GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && native != null &&
            ReferenceEquals(muscleRoom, native.Room) && !muscleTransition;
    }
}
