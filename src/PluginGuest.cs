/*
 * Runs host-side behaviour for one selected player by patching game methods with Harmony: a held
 * Bolt Zap gun fires in bursts with rewritten timing fields, its bar drain is replaced by a
 * rules-based cost, spent charge is shared out to other carried batteries, and a stun baton item
 * is spawned, equipped, persisted and recalled for that player. Every patch reaches the live
 * Plugin through Current and falls back to the game's own code when battery authority or the host
 * role is missing. sparkyGun and sparkyTiming pair the modified gun with its saved original field
 * values, so ReleaseSparkyGun can undo the changes. sparkyProdSupply holds the spawned baton and
 * sparkyProdEnergy its remembered charge per owner. InitializeSparkyCombat and
 * InitializeSparkyEquipment install the patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// True only while the component is enabled, hostReady is set, a GameManager exists, this
        /// client is master or singleplayer, and the tracked session still equals the native room.
        /// </summary>
        private bool TankAuthority => base.enabled && hostReady && (bool)GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && session == native.Room;

        /// <summary>
        /// Measures how much charge the drained battery lost since the state was captured and
        /// splits it evenly across the owner's other carried batteries, skipping stun batons. For
        /// example, 30 spent over three targets gives 10 each. The returns inside the try still
        /// pass through finally, so the battery leaves sparkyDraining on every path after the
        /// plugin check.
        /// </summary>
        private static void EndSparkyDrain(SparkyDrainState state, Exception error)
        {
            if (state == null || !state.Plugin) return;
            var plugin = state.Plugin;
            try
            {
                // An error from the drain, a destroyed battery or a lost permission ends the
                // transfer without charging anything.
                if (error != null || !state.Battery || !plugin.BatteryExerciseAllowed(state.Owner))
                    return;
                float spent = SparkyChargeRules.Spent(state.Before, state.Battery.batteryLife);
                if (spent <= 0f) return;
                plugin.batteryInventoryScanAt = 0f;
                List<ItemBattery> targets = new List<ItemBattery>();
                // The drained battery itself is excluded so it cannot recharge from its own loss.
                foreach (ItemBattery battery in plugin.BatteryCarriedChargeTargets(state.Owner))
                    if (battery && battery != state.Battery && !battery.GetComponent<ItemStunBaton>())
                        targets.Add(battery);
                // The count check keeps the division from running with zero targets; when there
                // are none, the energy snapshot below is still taken.
                if (targets.Count > 0)
                    foreach (ItemBattery battery in targets) ChargeSparkyItem(battery, spent / targets.Count);
                plugin.RememberSparkyEnergy();
            }
            catch (Exception problem)
            {
                plugin.FailBattery(problem);
            }
            finally
            {
                plugin.sparkyDraining.Remove(state.Battery);
            }
        }

        /// <summary>
        /// Resolves by reflection every ItemGun and ItemBattery member the patches later read or
        /// invoke, then installs the three combat patches.
        /// </summary>
        private void InitializeSparkyCombat()
        {
            foreach (string name in SparkyTimingFields) RequiredField(typeof(ItemGun), name);
            RequiredField(typeof(ItemGun), "prevToggleState");
            RequiredMethod(typeof(ItemGun), "Shoot");
            RequiredMethod(typeof(ItemBattery), "RemoveFullBar");
            // Priority.Last orders this prefix after other prefixes on RemoveFullBar.
            batteryPatches.Patch(AccessTools.Method(typeof(ItemBattery), "RemoveFullBar"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SparkyBarsPrefix)) { priority = Priority.Last });
            batteryPatches.Patch(AccessTools.Method(typeof(ItemGun), "ShootLogic"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SparkyShootPrefix)));
            batteryPatches.Patch(AccessTools.Method(typeof(ItemToggle), "ToggleItemLogic"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(SparkyTogglePostfix)));
        }

        /// <summary>
        /// Returns null when authority is missing, no player is selected, or no live avatar has the
        /// selected native id.
        /// </summary>
        private PlayerAvatar SparkyOwner()
        {
            if (!BatteryAuthority || batterySelected == null) return null;
            return SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == batterySelected);
        }

        /// <summary>
        /// Returns the object the owner is grabbing only when it is active, spawned, not dead,
        /// listed as held by this grabber, and not equipped or partway through equipping or
        /// unequipping. A null owner ends the check at BatteryExerciseAllowed.
        /// </summary>
        private PhysGrabObject SparkyHeldObject(PlayerAvatar owner)
        {
            if (!BatteryExerciseAllowed(owner) || !owner.physGrabber || !owner.physGrabber.grabbed) return null;
            PhysGrabber grabber = owner.physGrabber;
            PhysGrabObject phys = FieldValue<PhysGrabObject>(grabber, "grabbedPhysGrabObject");
            if (!phys || !phys.gameObject.activeInHierarchy || FieldValue<bool>(phys, "dead") || !FieldValue<bool>(phys, "spawned") ||
                phys.playerGrabbing == null || !phys.playerGrabbing.Contains(grabber)) return null;
            ItemEquippable equipment = phys.GetComponent<ItemEquippable>();
            if (equipment && (equipment.IsEquipped() || FieldValue<bool>(equipment, "isEquipping") || FieldValue<bool>(equipment, "isUnequipping"))) return null;
            ItemToggle toggle = phys.GetComponent<ItemToggle>();
            // When a toggle reports a use claim, the claim must be dedicated and belong to the
            // selected player. A toggle with no claim does not block the object.
            if (toggle && DedicatedItemUseOwner(toggle, out string supportOwner, out bool dedicated, out _))
            { if (!dedicated || supportOwner != batterySelected) return null; }
            return phys;
        }

        /// <summary>
        /// Requires both ItemGun and ItemBattery on the object and passes the object name, item
        /// asset name and item display name to the name test. Null entries are passed when the item
        /// is missing.
        /// </summary>
        private static bool SparkyBoltZap(PhysGrabObject phys)
        {
            ItemAttributes attributes = phys ? phys.GetComponent<ItemAttributes>() : null;
            Item item = attributes ? attributes.item : null;
            return phys && phys.GetComponent<ItemGun>() && phys.GetComponent<ItemBattery>() &&
                SparkyWeaponRules.IsBoltZap(new string[] { phys.name, item ? item.name : null, item ? item.itemName : null });
        }

        /// <summary>
        /// Writes the saved values back by index, so sparkyTiming must stay in the same order as
        /// SparkyTimingFields.
        /// </summary>
        private void ReleaseSparkyGun()
        {
            sparkyBurst.Stop();
            if (sparkyGun && sparkyTiming != null)
                for (int i = 0; i < SparkyTimingFields.Length; i++)
                    RequiredField(typeof(ItemGun), SparkyTimingFields[i]).SetValue(sparkyGun, sparkyTiming[i]);
            sparkyGun = null;
            sparkyTiming = null;
        }

        /// <summary>
        /// Finds the Bolt Zap the owner is holding. When that gun changes, it restores the previous
        /// gun, snapshots the new gun's timing fields, validates them, and then writes modified
        /// values. batteryDrain and gunRecoilForce are halved, for example 0.2 becomes 0.1, and
        /// every other field goes through SparkyWeaponRules.Interval.
        /// </summary>
        private void RefreshSparkyGun()
        {
            PhysGrabObject phys = SparkyHeldObject(SparkyOwner());
            ItemGun gun = SparkyBoltZap(phys) ? phys.GetComponent<ItemGun>() : null;
            if (sparkyGun != gun)
            {
                ReleaseSparkyGun();
                if (!gun) return;
                float[] timing = new float[SparkyTimingFields.Length];
                for (int i = 0; i < timing.Length; i++)
                {
                    timing[i] = (float)RequiredField(typeof(ItemGun), SparkyTimingFields[i]).GetValue(gun);
                    // The throw happens before sparkyGun is assigned and before any field is
                    // written, so a gun with a bad value is left unmodified and untracked.
                    if (float.IsNaN(timing[i]) || float.IsInfinity(timing[i]) || timing[i] < 0f)
                        throw new InvalidOperationException("Invalid Bolt Zap firing interval.");
                }
                sparkyGun = gun;
                sparkyTiming = timing;
                for (int i = 0; i < timing.Length; i++)
                    RequiredField(typeof(ItemGun), SparkyTimingFields[i]).SetValue(gun,
                        SparkyTimingFields[i] == "batteryDrain" ? timing[i] * 0.5f :
                        SparkyTimingFields[i] == "gunRecoilForce" ? timing[i] * 0.5f :
                        SparkyWeaponRules.Interval(timing[i]));
            }
            // Checked on every refresh, including when the gun is unchanged, so an empty battery
            // ends a running burst.
            if (sparkyGun && sparkyGun.GetComponent<ItemBattery>().batteryLife <= 0f) sparkyBurst.Stop();
        }

        /// <summary>
        /// Runs after ToggleItemLogic. __1 is that method's second argument, a Photon player id,
        /// and a negative value stops the burst. Any other value starts the burst only for the
        /// selected player and only while the battery has charge.
        /// </summary>
        private static void SparkyTogglePostfix(ItemToggle __instance, int __1)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.BatteryAuthority) return;
            try
            {
                plugin.RefreshSparkyGun();
                if (!plugin.sparkyGun || plugin.sparkyGun.gameObject != __instance.gameObject) return;
                RequiredField(typeof(ItemGun), "prevToggleState").SetValue(plugin.sparkyGun, __instance.toggleState);
                // Uses __1 as described above: a negative value stops the burst before any player
                // lookup.
                if (__1 < 0) { plugin.sparkyBurst.Stop(); return; }
                PlayerAvatar owner = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
                if (!owner || plugin.native.Id(owner) != plugin.batterySelected) return;
                plugin.sparkyBurst.Start(plugin.sparkyGun.GetComponent<ItemBattery>().batteryLife > 0f);
            }
            catch (Exception problem) { plugin.FailBattery(problem); }
        }

        /// <summary>
        /// For the managed gun this prefix replaces ShootLogic entirely by returning false. Shots
        /// happen only by invoking Shoot directly while a burst is active and time is not paused,
        /// and Shoot's bool result is reported to the burst. Exceptions also suppress the original.
        /// </summary>
        private static bool SparkyShootPrefix(ItemGun __instance)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.BatteryAuthority) return true;
            try
            {
                plugin.RefreshSparkyGun();
                if (plugin.sparkyGun != __instance) return true;
                if (plugin.sparkyBurst.Active && Time.timeScale > 0f)
                    plugin.sparkyBurst.ShotAccepted((bool)RequiredMethod(typeof(ItemGun), "Shoot").Invoke(__instance, null));
                return false;
            }
            catch (Exception problem) { plugin.FailBattery(problem); return false; }
        }

        /// <summary>
        /// Replaces RemoveFullBar for the battery of the held Bolt Zap. Life drops by BarCost for
        /// the requested bars and is floored at zero. Non-positive bar counts, empty or non-finite
        /// life, shop items, shop runs and any other battery run the original.
        /// </summary>
        private static bool SparkyBarsPrefix(ItemBattery __instance, int _bars)
        {
            Plugin plugin = Current;
            if (!plugin || !plugin.BatteryAuthority || _bars <= 0 || !__instance || __instance.batteryBars <= 0 ||
                __instance.batteryLife <= 0f || float.IsNaN(__instance.batteryLife) || float.IsInfinity(__instance.batteryLife))
                return true;
            ItemAttributes attributes = __instance.GetComponent<ItemAttributes>();
            if (!attributes || FieldValue<bool>(attributes, "shopItem") || SemiFunc.RunIsShop()) return true;
            PhysGrabObject held = plugin.SparkyHeldObject(plugin.SparkyOwner());
            if (!SparkyBoltZap(held) || held.GetComponent<ItemBattery>() != __instance) return true;
            SetGunKataBattery(__instance, Math.Max(0f, __instance.batteryLife -
                SparkyWeaponRules.BarCost(_bars, __instance.batteryBars)));
            return false;
        }

        /// <summary>
        /// Bars are refreshed only when ReceiveCharge reports a positive accepted amount. The
        /// current bar count from BatteryBarsGet is passed to BatteryFullPercentChange with two
        /// flags.
        /// </summary>
        private static void ChargeSparkyItem(ItemBattery battery, float amount)
        {
            if (battery.ReceiveCharge(amount) <= 0f) return;
            int bars = (int)RequiredMethod(typeof(ItemBattery), "BatteryBarsGet").Invoke(battery, null);
            RequiredMethod(typeof(ItemBattery), "BatteryFullPercentChange").Invoke(battery, new object[] { bars, true, false });
        }

        private bool IsSparky(PlayerAvatar p) => BatteryAuthority && p && batterySelected != null && native.Id(p) == batterySelected;

        /// <summary>
        /// Loading a game, resetting all stats and resetting run progress share one prefix, so each
        /// clears the carried baton state. SetBatteryLife gets both a prefix and a postfix so the
        /// baton's remembered charge can be saved around it.
        /// </summary>
        private void InitializeSparkyEquipment()
        {
            ValueTuple<Type, string, string>[] patches = {
                (typeof(StatsManager), "ItemFetchName", nameof(SparkyFetchNamePrefix)),
                (typeof(StatsManager), "ItemRemove", nameof(SparkyRemovePrefix)),
                (typeof(ItemEquippable), "RPC_RequestEquip", nameof(SparkyEquipPrefix)),
                (typeof(StatsManager), "LoadGame", nameof(SparkyNewRunPrefix)),
                (typeof(StatsManager), "ResetAllStats", nameof(SparkyNewRunPrefix)),
                (typeof(RunManager), "ResetProgress", nameof(SparkyNewRunPrefix))
            };
            foreach (ValueTuple<Type, string, string> patch in patches)
                batteryPatches.Patch(AccessTools.Method(patch.Item1, patch.Item2), prefix: new HarmonyMethod(typeof(Plugin), patch.Item3));
            batteryPatches.Patch(AccessTools.Method(typeof(ItemBattery), "SetBatteryLife"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SparkyBatteryLifePrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(SparkyBatteryLifePostfix)));
            batteryPatches.Patch(AccessTools.Method(typeof(ItemBattery), "Update"),
                transpiler: new HarmonyMethod(typeof(Plugin), "SparkyBatteryPreviewTranspiler"));
            batteryPatches.Patch(AccessTools.Method(typeof(ItemBattery), "BatteryInit"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(SparkyBatteryInitPostfix)));
        }

        /// <summary>
        /// Energy is remembered before the item is destroyed so its charge outlives the object. The
        /// recall trackers are reset afterwards.
        /// </summary>
        private void CleanupSparkyEquipment()
        {
            RememberSparkyEnergy();
            DestroyGunKataItem(ref sparkyProdSupply, "Sparky");
            sparkyProdLastGun = null;
            sparkyProdHandAt = 0;
            ResetSparkyRecall();
        }

        /// <summary>
        /// When the baton is equipped, its inventory slot and owner are recorded so the next supply
        /// can re-equip it into the same slot.
        /// </summary>
        private void ExitSparkyEquipment()
        {
            if (sparkyProdSupply?.Equip && sparkyProdSupply.Equip.IsEquipped())
            {
                sparkyProdTransportSlot = (int)bladerInventorySlot.GetValue(sparkyProdSupply.Equip);
                sparkyProdTransportOwner = batterySelected;
            }
            RememberSparkyEnergy();
            if (batterySelected != null && sparkyProdSupply != null && sparkyProdEnergy.TryGet(batterySelected, out float savedPercent))
                Logger.LogInfo($"Sparky charge carry saved: owner={batterySelected}; percent={savedPercent}");
            CleanupSparkyEquipment();
        }

        /// <summary>
        /// Exit runs first because it remembers energy and may set a transport slot. Both are then
        /// cleared so nothing carries into the new run.
        /// </summary>
        private static void SparkyNewRunPrefix()
        {
            Plugin plugin = Current; if (!plugin) return;
            plugin.ExitSparkyEquipment();
            plugin.sparkyProdEnergy.Clear();
            plugin.sparkyProdNames.Clear();
            plugin.sparkyProdTransportSlot = -1;
            plugin.sparkyProdTransportOwner = null;
        }

        /// <summary>
        /// Energy is remembered before the guards, so the snapshot updates even on ticks where
        /// supply and recall are skipped.
        /// </summary>
        private void TickSparkyEquipment(PlayerAvatar owner)
        {
            RememberSparkyEnergy();
            if (!BatteryExerciseAllowed(owner) || !StatsManager.instance || !PunManager.instance) return;
            SupplySparkyGun(owner);
            ObserveSparkyRecall(owner);
            TickSparkyRecall();
        }

        /// <summary>
        /// Runs only in levels, the lobby or the shop. With no live baton, it spawns a stun baton
        /// prefab from the REPOLib item list and holds it unready. Once the delays pass and a name
        /// exists, it restores the saved charge once, then hands the item over: equip into a free
        /// slot, free the owner's hands, or send the item-state RPC.
        /// </summary>
        private void SupplySparkyGun(PlayerAvatar owner)
        {
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
            if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            if (sparkyProdSupply == null || !sparkyProdSupply.Object)
            {
                if (!sparkyProdPrefab) sparkyProdPrefab = REPOLib.Modules.Items.AllItems.FirstOrDefault(x => x && x.prefab.IsValid() && x.prefab.Prefab.GetComponent<ItemStunBaton>());
                if (!sparkyProdPrefab) throw new InvalidOperationException("Native Prodzap prefab not found.");
                GameObject obj = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(sparkyProdPrefab.prefab,
                    owner.transform.position + Vector3.up + owner.transform.forward * 0.6f, Quaternion.identity, 0);
                if (!obj) throw new InvalidOperationException("Prodzap spawn failed.");
                sparkyProdSupply = CreateSparkyItem(obj);
                if (sparkyProdSupply == null) throw new MissingComponentException("Prodzap components missing.");
                sparkyProdSupply.Ready = false;
                sparkyProdSupply.Owner = batterySelected;
                sparkyProdSupply.Presented = false;
                // Both a half-second delay and two frames must pass before the item is handled
                // further.
                sparkyProdSupply.ReadyAt = Time.timeAsDouble + 0.5;
                sparkyProdSupply.ReadyFrame = Time.frameCount + 2;
                sparkyProdLastGun = sparkyProdSupply;
            }
            KataItem item = sparkyProdSupply;
            // Name stays null until SparkyFetchNamePrefix assigns one, which holds back the
            // restore and hand-over.
            if (item == null || item.Presented || !item.Object || Time.timeAsDouble < item.ReadyAt || Time.frameCount < item.ReadyFrame || item.Name == null) return;
            if (!item.Ready)
            {
                RestoreSparkyEnergy(item);
                item.Ready = true;
                Logger.LogInfo($"Sparky charge carry restored: owner={item.Owner}; percent={item.Battery.batteryLife}");
            }
            if (item.Equip.IsEquipped() || item.Phys.playerGrabbing.Any(g => g && g.grabbed)) { item.Presented = true; return; }
            // The recorded slot is used once. It counts only for the same owner and only if free,
            // and it is cleared here either way.
            int preferred = sparkyProdTransportOwner == batterySelected && MedicEquipmentSlotFree(owner, sparkyProdTransportSlot) ? sparkyProdTransportSlot : -1;
            sparkyProdTransportOwner = null;
            sparkyProdTransportSlot = -1;
            int slot = preferred;
            // Without a usable recorded slot, the first free slot among 0, 1 and 2 is taken.
            if (slot < 0) for (int i = 0; i < 3; i++) if (MedicEquipmentSlotFree(owner, i)) { slot = i; break; }
            if (slot >= 0)
            {
                item.Equip.RequestEquip(slot, owner.photonView.ViewID);
                item.Presented = true;
            }
            else if (owner.physGrabber)
            {
                // While the hands are busy, the current grab is released and another attempt waits
                // 0.2 seconds.
                if (Time.timeAsDouble < sparkyProdHandAt) return;
                if (owner.physGrabber.grabbed)
                {
                    PhysGrabObject current = gunslingerGrabbedObject.GetValue(owner.physGrabber) as PhysGrabObject;
                    PhotonView view = current ? current.GetComponent<PhotonView>() : null;
                    if (view) owner.physGrabber.OverrideGrabRelease(view.ViewID, 0.1f);
                    sparkyProdHandAt = Time.timeAsDouble + 0.2;
                }
                else
                {
                    NativeRoleRpc.Send(item.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, owner.photonView.ViewID);
                    item.Presented = true;
                }
            }
        }

        /// <summary>
        /// Returns null unless the object has a stun baton, grab object, equippable and battery.
        /// The item starts ready and presented, which SupplySparkyGun overrides for fresh spawns.
        /// </summary>
        private KataItem CreateSparkyItem(GameObject obj)
        {
            if (!obj || !obj.GetComponent<ItemStunBaton>()) return null;
            KataItem item = new KataItem { Object = obj, Phys = obj.GetComponent<PhysGrabObject>(), Equip = obj.GetComponent<ItemEquippable>(), Battery = obj.GetComponent<ItemBattery>() };
            if (!item.Phys || !item.Equip || !item.Battery) return null;
            item.Ready = true; item.Presented = true;
            return item;
        }

        /// <summary>
        /// Maps a component to the supply item only when both share the same GameObject.
        /// </summary>
        private KataItem SparkyEquipment(Component c) => c && sparkyProdSupply != null && sparkyProdSupply.Object == c.gameObject ? sparkyProdSupply : null;

        /// <summary>
        /// Only ready items are saved, so a fresh spawn's default charge cannot overwrite the
        /// remembered value before RestoreSparkyEnergy has run.
        /// </summary>
        private void RememberSparkyEnergy()
        {
            KataItem item = sparkyProdSupply;
            if (item != null && item.Ready && item.Battery) sparkyProdEnergy.Remember(item.Owner, item.Battery.batteryLife);
        }

        /// <summary>
        /// Does nothing when no charge is remembered for the item's owner, leaving the battery at
        /// its spawned level.
        /// </summary>
        private void RestoreSparkyEnergy(KataItem item)
        {
            if (!item.Object || !item.Battery || !sparkyProdEnergy.TryGet(item.Owner, out float percent)) return;
            SetGunKataBattery(item.Battery, percent);
        }

        /// <summary>
        /// Saves the baton's charge before SetBatteryLife runs. The postfix then writes the
        /// remembered value back, so outside changes through this method do not stick on the host.
        /// </summary>
        private static void SparkyBatteryLifePrefix(ItemBattery __instance)
        {
            Plugin plugin = Current;
            if (plugin && SemiFunc.IsMasterClientOrSingleplayer() && plugin.SparkyEquipment(__instance) != null) plugin.RememberSparkyEnergy();
        }

        private static void SparkyBatteryLifePostfix(ItemBattery __instance)
        {
            Plugin plugin = Current;
            KataItem item = plugin ? plugin.SparkyEquipment(__instance) : null;
            if (item != null && SemiFunc.IsMasterClientOrSingleplayer()) plugin.RestoreSparkyEnergy(item);
        }

        /// <summary>
        /// BatteryInit returns a coroutine; for the baton it is wrapped by FinishSparkyBattery.
        /// </summary>
        private static void SparkyBatteryInitPostfix(ItemBattery __instance, ref System.Collections.IEnumerator __result)
        {
            if (Current && Current.SparkyEquipment(__instance) != null) __result = FinishSparkyBattery(__instance, __result);
        }

        /// <summary>
        /// For the baton on the host, this prefix replaces the original. It creates one unique
        /// instance name on first use and records it. It then writes the battery stat as the floor
        /// of the saved percent, or 100 when none is saved; for example, 57.8 becomes 57. Errors go
        /// to FailBattery and still skip the original.
        /// </summary>
        private static bool SparkyFetchNamePrefix(ItemAttributes itemAttributes, int photonViewID)
        {
            Plugin plugin = Current;
            KataItem item = plugin ? plugin.SparkyEquipment(itemAttributes) : null;
            if (item == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            try
            {
                if (item.Name == null) { item.Name = "GuestRoleSparky-" + Guid.NewGuid().ToString("N") + "/1"; plugin.sparkyProdNames.Add(item.Name); }
                plugin.RememberSparkyEnergy();
                float percent = plugin.sparkyProdEnergy.TryGet(item.Owner, out float saved) ? saved : 100f;
                PunManager.instance.UpdateStat("itemStatBattery", item.Name, (int)Math.Floor(percent));
                PunManager.instance.SetItemName(item.Name, itemAttributes, photonViewID);
            }
            catch (Exception problem) { plugin.FailBattery(problem); }
            return false;
        }

        /// <summary>
        /// Only names created for the baton are intercepted. Their removal goes through
        /// BladerPersistenceRules against the item table, battery stats and taken-name list, and
        /// the original is skipped.
        /// </summary>
        private static bool SparkyRemovePrefix(StatsManager __instance, string instanceName)
        {
            Plugin plugin = Current;
            if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !plugin.sparkyProdNames.Contains(instanceName)) return true;
            BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
            return false;
        }

        /// <summary>
        /// __1 is the requester's Photon id. Equipping the baton goes ahead only when that avatar
        /// is the selected player.
        /// </summary>
        private static bool SparkyEquipPrefix(ItemEquippable __instance, int __1)
        {
            Plugin plugin = Current;
            if (!plugin || plugin.SparkyEquipment(__instance) == null || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            PlayerAvatar avatar = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            return plugin.IsSparky(avatar);
        }

        private void ResetSparkyRecall()
        {
            sparkyProdRecall.Reset();
            sparkyProdExpression.Reset();
        }

        /// <summary>
        /// Expression 4 is the recall input. A wheel opening counts only if the owner can act, time
        /// is not paused, and either the menu is closed or the owner is not the local player.
        /// </summary>
        private void ObserveSparkyRecall(PlayerAvatar owner)
        {
            bool recallHeldNow = native.ExpressionActive(owner, 4);
            bool wheelOpened = sparkyProdExpression.Observe(BladerHoldingBoombox(owner), recallHeldNow, Time.timeAsDouble) &&
                native.CanUse(owner) && Time.timeScale > 0f && (!menuOpen || !NativeContext.IsLocal(owner));
            sparkyProdRecall.Observe(recallHeldNow, wheelOpened, Time.timeAsDouble);
        }

        /// <summary>
        /// After Take accepts a recall, the baton is left alone if someone else has it equipped or
        /// another player grabs it. If the owner has it equipped, it is only unequipped this time.
        /// Otherwise it is teleported in front of the owner's eyes, and the item-state RPC is sent.
        /// </summary>
        private void TickSparkyRecall()
        {
            KataItem item = sparkyProdLastGun;
            bool allowed = BatteryAuthority && !batteryLeaving && batteryOwner && item != null && item.Object &&
                item.Ready && item.Presented && item.Equip && item.Phys && !(bool)bladerEquipping.GetValue(item.Equip) && !(bool)bladerUnequipping.GetValue(item.Equip);
            bool held = item != null && MedicEquipmentHeldByOwner(batteryOwner, item.Phys);
            if (!sparkyProdRecall.Take(allowed, held, Time.timeAsDouble)) return;

            if (item.Equip.IsEquipped() && item.Equip.GetOwnerPlayerAvatar() != batteryOwner) return;
            if (item.Phys.playerGrabbing.Any(grabber => grabber && grabber != batteryOwner.physGrabber && grabber.grabbed &&
                (gunslingerGrabbedObject.GetValue(grabber) as PhysGrabObject) == item.Phys)) return;
            if (item.Equip.IsEquipped()) { item.Equip.RequestUnequip(); return; }

            PlayerAvatar avatar = batteryOwner;
            Transform eye = avatar.PlayerVisionTarget ? avatar.PlayerVisionTarget.VisionTransform : null;
            Vector3 origin = eye ? eye.position : avatar.transform.position + Vector3.up;
            Vector3 direction = avatar.localCamera ? avatar.localCamera.transform.forward : avatar.transform.forward;
            // Non-finite or near-zero vectors stop the recall before any movement.
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            // Start at 0.8 units and shorten it to each obstruction's distance minus 0.2, never
            // below 0.15; a wall at 0.5 gives 0.3, a wall at 0.3 gives 0.15. Hits on players,
            // controllers or the baton itself are ignored.
            float distance = 0.8f;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<PlayerAvatar>() || hit.collider.GetComponentInParent<PlayerController>() ||
                    hit.collider.GetComponentInParent<PhysGrabObject>() == item.Phys) continue;
                distance = Mathf.Min(distance, Mathf.Max(0.15f, hit.distance - 0.2f));
            }

            item.Phys.OverrideDeactivateReset();
            // Velocities are cleared only on non-kinematic bodies.
            if (item.Phys.rb && !item.Phys.rb.isKinematic)
            {
                item.Phys.rb.linearVelocity = Vector3.zero;
                item.Phys.rb.angularVelocity = Vector3.zero;
            }
            // A look direction within about 11 degrees of vertical would be nearly parallel to
            // Vector3.up, so forward is used as the up hint instead.
            Vector3 upward = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            item.Phys.Teleport(origin + direction * distance, Quaternion.LookRotation(direction, upward));
            NativeRoleRpc.Send(item.Object, "RPC_UpdateItemState", RpcTarget.All, 3, -1, avatar.photonView.ViewID);
            Logger.LogInfo($"Sparky Prodzap recalled; battery retained for {native.Name(avatar)}");
        }

        /// <summary>
        /// Does nothing in singleplayer or for a zero delta. Otherwise it sends other clients the
        /// delta command first and then the absolute current strength value.
        /// </summary>
        private static void SendStrengthUpgradeDelta(PhotonView view, BirdBonus bonus, int delta)
        {
            if (!SemiFunc.IsMultiplayer() || delta == 0) return;
            if (!view || view.ViewID <= 0) throw new InvalidOperationException("Strength upgrade sync view is unavailable.");
            view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others, bonus.Player, "Strength", delta);
            view.RPC("UpdateStatRPC", RpcTarget.Others, "playerUpgradeStrength", bonus.Player, bonus.Current);
        }
    }
}
