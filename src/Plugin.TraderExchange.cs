/*
 * Runs an exchange that turns the valuables reported by TraderGoods into player upgrade items.
 * SupplyTrader spawns a ladder-type item, called the bridge, and hands it to the selected player.
 * TickTraderCarrier keeps a tiny, parked valuable-box carrier alive. TryTraderExchange prices the
 * goods, draws upgrades and spawns them hidden. TickTraderDelivery then checks that nothing
 * changed, absorbs each input through the carrier's box and places the rewards on the bridge. The
 * parallel lists traderInputs and traderInputValues, together with the counters traderConsumed and
 * traderPublished, let delivery resume after a failure. Value from a partly absorbed trade is kept
 * in traderRecoveryCredit and added to the next offer.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Meant to be called repeatedly. Each call moves the bridge one stage further (spawn,
        /// first-ready, presented) and returns early at any stage that is not yet satisfied.
        /// </summary>
        private void SupplyTrader(PlayerAvatar owner)
        {
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop()) return;
            if (!StatsManager.instance || !PunManager.instance || !Inventory.instance) return;
            // A destroyed Unity object compares equal to null, so this branch also rebuilds the
            // bridge after it has been destroyed, not only on the first call.
            if (traderItem == null || !traderItem.Object)
            {
                DestroyGunKataItem(ref traderItem, "Trader");
                // The prefab is cached after the first successful search. The search also covers
                // the "Items/Removed Items" resources and picks the first item whose prefab has an
                // ItemLadder.
                if (!traderPrefab)
                    traderPrefab = Items.AllItems.Concat(Resources.LoadAll<Item>("Items/Removed Items"))
                        .FirstOrDefault(i =>
                            i && i.prefab != null &&
                            i.prefab.IsValid() && i.prefab.Prefab &&
                            i.prefab.Prefab.GetComponent<ItemLadder>());
                if (!traderPrefab)
                    throw new InvalidOperationException("Stock Phase Bridge prefab not found; no substitute spawned.");
                // Spawns one unit above the owner and 0.6 units in front of them, so the item does
                // not start inside the player's body.
                GameObject s = NetworkPrefabs.SpawnNetworkPrefab(traderPrefab.prefab,
                    owner.transform.position + Vector3.up + owner.transform.forward * .6f, Quaternion.identity);
                if (!s) throw new InvalidOperationException("Trader bridge spawn failed.");
                traderItem = new KataItem
                {
                    Object = s,
                    Phys = s.GetComponent<PhysGrabObject>(),
                    Equip = s.GetComponent<ItemEquippable>(),
                    Battery = s.GetComponent<ItemBattery>(),
                    Owner = traderSelected,
                    ReadyAt = Time.timeAsDouble + .5d,
                    ReadyFrame = Time.frameCount + 2
                };
                // Fails loudly when the prefab lacks any component used later, instead of leaving
                // a half-working bridge in traderItem.
                if (!traderItem.Phys || !traderItem.Equip || !traderItem.Battery ||
                    !s.GetComponent<ItemToggle>() || !s.GetComponent<ItemLadder>())
                    throw new MissingComponentException("Trader bridge components missing.");
            }

            KataItem k = traderItem;
            // Name is not set here, so presentation also waits until other code has assigned it.
            // Once Presented is true, this method does nothing more until the bridge is recreated.
            if (k.Presented || Time.timeAsDouble < k.ReadyAt || Time.frameCount < k.ReadyFrame || k.Name == null)
                return;
            // Runs once per bridge. It restores energy and broadcasts GetValueRPC before the item
            // is first handed over.
            if (!k.Ready)
            {
                RestoreTraderEnergy(k);
                NativeRoleRpc.Send(k.Object, "GetValueRPC", RpcTarget.All, 0);
                k.Ready = true;
            }
            // If a player already equips or holds the bridge, presenting it again is skipped.
            if (k.Equip.IsEquipped() || k.Phys.playerGrabbing.Any(g => g && g.grabbed))
            {
                k.Presented = true;
                return;
            }
            // A remembered transport slot is reused only when it belongs to the currently selected
            // trader and is still free. The transport fields are cleared either way, so the
            // remembered slot is used at most once.
            int slot = traderTransportOwner == traderSelected && MedicEquipmentSlotFree(owner, traderTransportSlot) ? traderTransportSlot : -1;
            traderTransportOwner = null;
            traderTransportSlot = -1;
            // Otherwise the first free slot among indices 0, 1 and 2 is chosen.
            if (slot < 0)
                for (int i = 0; i < 3; i++)
                    if (MedicEquipmentSlotFree(owner, i))
                    {
                        slot = i;
                        break;
                    }
            if (slot >= 0)
            {
                k.Equip.RequestEquip(slot, owner.photonView.ViewID);
                k.Presented = true;
            }
            else if (owner.physGrabber)
            {
                // Hand delivery is throttled by traderHandAt. If the owner has no physGrabber,
                // Presented stays false and the next call tries again.
                if (Time.timeAsDouble < traderHandAt) return;
                // The owner must first let go of whatever they hold. This call forces that release
                // and waits 0.2 seconds. The item is handed over on a later call, once nothing is
                // grabbed.
                if (owner.physGrabber.grabbed)
                {
                    PhysGrabObject held = agentInventoryHeld.GetValue(owner.physGrabber) as PhysGrabObject;
                    PhotonView heldView = held ? held.GetComponent<PhotonView>() : null;
                    if (heldView) owner.physGrabber.OverrideGrabRelease(heldView.ViewID, .1f);
                    traderHandAt = Time.timeAsDouble + .2d;
                    return;
                }
                NativeRoleRpc.Send(k.Object, "RPC_UpdateItemState", RpcTarget.All,
                    3, -1, owner.photonView.ViewID);
                k.Presented = true;
            }
        }

        /// <summary>
        /// Stored credit from an earlier interrupted trade for the selected player, or 0 when there
        /// is none.
        /// </summary>
        private double TraderCredit => traderSelected != null && traderRecoveryCredit.TryGetValue(traderSelected, out double value) ? value : 0d;
        private Vector3 TraderParking => EaterParking;

        /// <summary>
        /// When this prefix returns false, the original method is skipped for the trader's own
        /// carrier box. Every other box, and every box while there is no Current instance, runs
        /// normally.
        /// </summary>
        private static bool TraderCarrierPrefix(ItemValuableBox __instance) =>
            !Current || __instance != Current.traderBox;
        /// <summary>
        /// Keeps the absorption carrier alive while a bridge exists. It creates the carrier on
        /// first need and renews its temporary overrides on every tick.
        /// </summary>
        private void TickTraderCarrier()
        {
            if (traderItem?.Object == null) return;
            if (!traderCarrier)
            {
                // Needs an item whose prefab has an ItemValuableBox (inactive children included)
                // and a PhysGrabObject on its root.
                if (!traderCarrierPrefab)
                    traderCarrierPrefab = Items.AllItems.FirstOrDefault(i =>
                        i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab &&
                        i.prefab.Prefab.GetComponentInChildren<ItemValuableBox>(true) &&
                        i.prefab.Prefab.GetComponent<PhysGrabObject>());
                if (!traderCarrierPrefab)
                    throw new InvalidOperationException("Trader native absorption carrier unavailable; no goods consumed.");
                // In multiplayer it is a room object created with three tiny floats as
                // instantiation data. In singleplayer, the next steps set localScale to that same
                // 0.00001 per axis directly.
                traderCarrier = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(traderCarrierPrefab.prefab.ResourcePath, TraderParking, Quaternion.identity, 0, new object[] { 0.00001f, 0.00001f, 0.00001f })
                    : Items.SpawnItem(traderCarrierPrefab, TraderParking, Quaternion.identity);
                if (!traderCarrier)
                    throw new InvalidOperationException("Trader absorption carrier spawn failed.");
                if (!SemiFunc.IsMultiplayer()) traderCarrier.transform.localScale = Vector3.one * 0.00001f;
                traderBox = traderCarrier.GetComponentInChildren<ItemValuableBox>(true);
                traderCarrierPhys = traderCarrier.GetComponent<PhysGrabObject>();
                if (!traderBox || !traderCarrierPhys)
                    throw new MissingComponentException("Trader carrier lacks native components.");
                // Turns off the box's inside-checker and any ItemVehicle components, so the
                // carrier only absorbs what StartAbsorb hands it.
                var insideChecker = FieldValue<PhysGrabObjectComponentInsideBoxChecker>(traderBox, "boxChecker");
                if (insideChecker) insideChecker.enabled = false;
                foreach (ItemVehicle vehicle in traderCarrier.GetComponentsInChildren<ItemVehicle>(true))
                    vehicle.enabled = false;
                // Raises valueLimit to int.MaxValue as a float, so the box's own limit does not
                // block absorbing high-value goods.
                SetFieldValue(traderBox, "valueLimit", 2147483647f);
                traderCarrierReady = Time.timeAsDouble + .7d;
            }
            DisableOrbCarrierCollisions(traderCarrier);
            // The overrides last 0.5 seconds and are renewed every tick. They stay in force only
            // while this method keeps being called.
            traderCarrierPhys.OverrideKinematic(.5f);
            traderCarrierPhys.OverrideIndestructible(.5f);
            if (Time.timeAsDouble < traderCarrierReady) return;
            // When no absorption is running, the stored meshes and the value fields are reset.
            // Absorbed value therefore never builds up in the box, and the carrier is deactivated
            // again.
            if (FieldValue<System.Collections.IList>(traderBox, "activeAbsorptions").Count == 0)
            {
                FieldValue<System.Collections.IList>(traderBox, "storedMeshes").Clear();
                traderCarrierPhys.OverrideDeactivate(.5f);
                SetFieldValue(traderBox, "currentValue", 0f);
                SetFieldValue(traderBox, "extractionValue", 0f);
            }
        }

        /// <summary>
        /// The fields are cleared before destruction, so later ticks see no carrier even if Destroy
        /// is deferred. Only the master client in a room uses a network destroy; all other cases
        /// destroy locally.
        /// </summary>
        private void DestroyTraderCarrier()
        {
            GameObject c = traderCarrier;
            traderCarrier = null;
            traderBox = null;
            traderCarrierPhys = null;
            traderCarrierReady = 0d;
            traderCarrierName = null;
            if (c)
            {
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer())
                    PhotonNetwork.Destroy(c);
                else Destroy(c);
            }
        }
        /// <summary>
        /// Resolves and caches the prefab for each upgrade kind. A cached entry whose object has
        /// been destroyed is looked up again.
        /// </summary>
        private Item TraderUpgradePrefab(TraderUpgrade kind)
        {
            if (traderUpgradePrefabs.TryGetValue(kind, out var cached) && cached) return cached;
            // Any kind not matched by the earlier tests, including Crouch Rest, maps to the
            // crouch-rest upgrade.
            Type type = kind == TraderUpgrade.Strength ? typeof(ItemUpgradePlayerGrabStrength)
                : kind == TraderUpgrade.GrabRange ? typeof(ItemUpgradePlayerGrabRange)
                : kind == TraderUpgrade.Health ? typeof(ItemUpgradePlayerHealth)
                : kind == TraderUpgrade.SprintSpeed ? typeof(ItemUpgradePlayerSprintSpeed)
                : kind == TraderUpgrade.DeathHeadBattery ? typeof(ItemUpgradeDeathHeadBattery)
                : kind == TraderUpgrade.TumbleLaunch ? typeof(ItemUpgradePlayerTumbleLaunch)
                : kind == TraderUpgrade.ExtraJump ? typeof(ItemUpgradePlayerExtraJump)
                : kind == TraderUpgrade.Stamina ? typeof(ItemUpgradePlayerEnergy)
                : typeof(ItemUpgradePlayerCrouchRest);
            Item prefab = Items.AllItems.FirstOrDefault(i =>
                i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab &&
                i.prefab.Prefab.GetComponent(type) != null && i.prefab.Prefab.GetComponent<PhysGrabObject>());
            // Nothing is cached when the lookup fails, so a later call searches again.
            if (!prefab) throw new InvalidOperationException("Trader upgrade prefab missing: " + kind);
            traderUpgradePrefabs[kind] = prefab;
            return prefab;
        }
        /// <summary>
        /// Starts a trade but removes no goods. Removal happens later in TickTraderDelivery, after
        /// the delivery delay.
        /// </summary>
        private void TryTraderExchange()
        {
            if (traderDelivery.Count > 0 || !TraderCanTrade) return;
            traderInputs.Clear();
            traderInputValues.Clear();
            traderInputs.AddRange(TraderGoods());
            // The offer is the stored credit plus each good's current dollar value. For example, a
            // credit of 500 plus goods worth 1800 and 1200 gives an offer of 3500.
            traderOfferValue = TraderCredit + traderInputs.Sum(v => (double)FieldValue<float>(v, "dollarValueCurrent"));
            int chance = traderHealthPity.ChancePercent;
            TraderUpgrade[] kinds = TraderRules.Draw(traderOfferValue, n => UnityEngine.Random.Range(0, n), chance);
            if (kinds.Length == 0)
            {
                // An empty draw means the offer bought nothing, and the goods list is dropped.
                TraderSay(ExplanationJapanese ? "交換には$3000以上必要です" : "At least $3000 is required to trade.", false);
                traderInputs.Clear();
                return;
            }
            // The carrier must exist, its 0.7-second warm-up must have passed and its
            // PhysGrabObject must report spawned. Otherwise the player is told to wait.
            if (!traderCarrier || !traderBox || Time.timeAsDouble < traderCarrierReady || !FieldValue<bool>(traderCarrierPhys, "spawned"))
            {
                TraderSay(ExplanationJapanese ? "交換準備中です" : "The trading bridge is getting ready.", false);
                traderInputs.Clear();
                return;
            }
            try
            {
                // All prefabs are resolved before any state changes. A missing prefab therefore
                // throws into the catch block while nothing has been spawned yet.
                Item[] prefabs = kinds.Select(TraderUpgradePrefab).ToArray();
                traderRewardKinds = kinds;
                traderHealthPity.Begin();
                // Each value is saved at the same index as its good, so delivery can detect value
                // changes and partial credit can sum the first N values.
                foreach (ValuableObject valuable in traderInputs)
                    traderInputValues.Add(FieldValue<float>(valuable, "dollarValueCurrent"));
                foreach (Item item in prefabs)
                {
                    // Rewards are spaced along the x axis from the parking point: the first at +2,
                    // the second at +4, and so on, because the count grows after each add.
                    GameObject go = NetworkPrefabs.SpawnNetworkPrefab(item.prefab, TraderParking + Vector3.right * (traderDelivery.Count + 1) * 2f, Quaternion.identity);
                    if (!go)
                        throw new InvalidOperationException("Trader upgrade spawn returned no object.");
                    // The reward is added before the component check, so CancelTraderPreparation
                    // also destroys an object that fails this check.
                    traderDelivery.Add(go);
                    PhysGrabObject phys = go.GetComponent<PhysGrabObject>();
                    if (!phys || !go.GetComponent<ItemUpgrade>() || !go.GetComponent<ItemAttributes>())
                        throw new MissingComponentException("Trader upgrade components unavailable.");
                    // Kinematic, indestructible and deactivated for 2 seconds. TickTraderDelivery
                    // keeps renewing this until the reward is published.
                    phys.OverrideKinematic(2f);
                    phys.OverrideIndestructible(2f);
                    phys.OverrideDeactivate(2f);
                }
                traderPublished = traderConsumed = 0;
                traderTransactionOwner = traderSelected;
                traderDeliveryReady = Time.timeAsDouble + .8d;
                var view = traderItem.Object.GetComponent<PhotonView>();
                // Everyone holding the bridge is made to let go, which keeps the landing surface
                // steady during the 0.8-second delay.
                foreach (PhysGrabber grabber in traderItem.Phys.playerGrabbing.ToArray())
                    if (grabber) grabber.OverrideGrabRelease(view.ViewID, .2f);
                // "discarded" is the part of the offer that the drawn upgrades do not use. For an
                // offer of 3500 and a total cost of 3000, it is 500.
                Logger.LogInfo("[Trader] PREPARE owner=" + traderSelected + " value=" + traderOfferValue + " goods=" + traderInputs.Count +
                    " upgrades=" + string.Join(",", kinds) + " spent=" + kinds.Sum(TraderRules.CostOf) +
                    " discarded=" + (traderOfferValue - kinds.Sum(TraderRules.CostOf)) + " healthChance=" + chance);
            }
            catch (Exception error)
            {
                // Only the spawned rewards are destroyed. The goods were never touched, so they
                // stay where they are.
                CancelTraderPreparation();
                Logger.LogWarning("[Trader] Preparation cancelled; valuables retained: " + error.GetBaseException().Message);
                TraderSay(ExplanationJapanese ? "交換を準備できませんでした" : "The trade could not be prepared.", false);
            }
        }
        /// <summary>
        /// Runs every tick while a trade is pending. The first pass validates the trade, then
        /// inputs are consumed and rewards placed, and the two counters let a retry continue from
        /// where it stopped.
        /// </summary>
        private void TickTraderDelivery()
        {
            if (traderDelivery.Count == 0) return;
            // Items already published are skipped. Only rewards still waiting keep their hidden,
            // frozen state.
            foreach (var go in traderDelivery.Skip(traderPublished))
                if (go)
                {
                    var phys = go.GetComponent<PhysGrabObject>();
                    phys.OverrideKinematic(.5f);
                    phys.OverrideIndestructible(.5f);
                    phys.OverrideDeactivate(.5f);
                }
            if (Time.timeAsDouble < traderDeliveryReady) return;
            try
            {
                BoxCollider landing = TraderSurface();
                // Validation runs only before anything has been absorbed. A retry after every
                // input was consumed skips it and goes straight to placing rewards.
                if (traderConsumed == 0)
                {
                    bool ready = TraderCanTrade && landing;
                    ready = ready && traderDelivery.All(go => go && FieldValue<bool>(go.GetComponent<PhysGrabObject>(), "spawned") && TraderRewardIdentity(go));
                    var now = ready ? TraderGoods() : new List<ValuableObject>();
                    // The current goods must be exactly the saved set (same objects, same count)
                    // and each value must be within 0.01 of its saved value. Any difference
                    // cancels the trade.
                    ready = ready && traderInputs.All(v => v && now.Contains(v));
                    ready = ready && now.Count == traderInputs.Count;
                    ready = ready && traderInputs.Select((v, i) => Math.Abs(FieldValue<float>(v, "dollarValueCurrent") - traderInputValues[i]) < .01).All(b => b);
                    if (!ready)
                    {
                        CancelTraderPreparation();
                        TraderSay(ExplanationJapanese ? "置かれた貴重品や橋の状態が変わったため交換を中止しました" : "Trade cancelled because the valuables or bridge changed.", false);
                        return;
                    }
                    // TraderPositions fills traderRewardPositions. Its indices match
                    // traderDelivery and are used when publishing.
                    if (!TraderPositions(traderDelivery, landing, out traderRewardPositions))
                    {
                        CancelTraderPreparation();
                        TraderSay(ExplanationJapanese ? "橋を伸ばして交換品を置く場所を空けてください" : "Extend the bridge and make room for the upgrades.", false);
                        return;
                    }
                }
                if (!landing) throw new InvalidOperationException("Bridge moved during trade.");
                // The top-centre of the landing collider, taken from its local centre plus half
                // its height and converted to world space. The carrier is placed there so
                // absorption happens on the bridge.
                Vector3 surface = landing.transform.TransformPoint(landing.center + Vector3.up * landing.size.y * .5f);
                traderCarrierPhys.PhysRidingDisabledSet(true);
                traderCarrierPhys.OverrideDeactivateReset();
                traderCarrierPhys.Teleport(surface, Quaternion.identity);
                NativeRoleRpc.Send(traderCarrier, "SetPositionRPC", RpcTarget.All, surface, Quaternion.identity);
                // Each input counts as consumed even when native absorption fails. In that case
                // the object is destroyed directly and its value is still treated as paid.
                while (traderConsumed < traderInputs.Count)
                {
                    ValuableObject valuable = traderInputs[traderConsumed];
                    // This throw reaches the outer catch with traderConsumed below the input
                    // count, which turns the absorbed part into credit.
                    if (!valuable || TraderIsOrb(valuable))
                        throw new InvalidOperationException("An input disappeared or became ineligible during absorption.");
                    int before = FieldValue<System.Collections.IList>(traderBox, "activeAbsorptions").Count;
                    PhysGrabObject phys = valuable.GetComponent<PhysGrabObject>();
                    try
                    {
                        CallMethod(traderBox, "StartAbsorb", phys);
                        // Success is judged by activeAbsorptions growing. If the call returns but
                        // the list does not grow, the fallback destruction still runs.
                        if (FieldValue<System.Collections.IList>(traderBox, "activeAbsorptions").Count <= before)
                            throw new InvalidOperationException("Native absorption not acknowledged locally.");
                    }
                    catch (Exception absorb)
                    {
                        Logger.LogWarning("[Trader] Absorption visual fallback: " + absorb.GetBaseException().Message);
                        if (phys) phys.DestroyPhysGrabObject();
                    }
                    traderConsumed++;
                }
                while (traderPublished < traderDelivery.Count)
                {
                    PublishTraderReward(traderPublished, traderRewardPositions[traderPublished]);
                    traderPublished++;
                }
                // The pity tracker counts the trade as successful only when no reward object was
                // missing at publish time.
                traderHealthPity.Finish(!traderRewardMissing);
                Logger.LogInfo("[Trader] COMPLETE owner=" + traderSelected + " consumed=" + traderConsumed + " value=" + traderOfferValue + " upgrades=" + traderDelivery.Count);
                TraderSay(ExplanationJapanese ? "$" + (long)traderOfferValue + "をアップグレード" + traderDelivery.Count + "個と交換しました" : "Traded $" + (long)traderOfferValue + " for " + traderDelivery.Count + " upgrades.", false);
                // Any credit used in this offer has now been spent, so it is removed for the
                // player who made the trade.
                traderRecoveryCredit.Remove(traderTransactionOwner);
                ClearTraderTransaction();
            }
            catch (Exception error)
            {
                Logger.LogError("[Trader] Native trade interrupted after " + traderConsumed + " inputs: " + error);
                // If every input is already consumed, the goods are gone. The method retries
                // placing rewards after one second instead of refunding.
                if (traderConsumed == traderInputs.Count && traderConsumed > 0)
                    traderDeliveryReady = Time.timeAsDouble + 1d;
                else
                {
                    // Otherwise the saved values of the consumed inputs become credit, and the
                    // unconsumed goods are left in place.
                    CreditTraderPartialPayment();
                    CancelTraderPreparation();
                    TraderSay(ExplanationJapanese ? "交換を中断しました。吸収済みの金額は次の交換に繰り越します" : "Trade interrupted. Absorbed value will be credited toward your next trade.", false);
                }
            }
        }
        /// <summary>
        /// Ends the hidden state and moves the reward to its spot, both locally and through
        /// SetPositionRPC. Leftover velocity is zeroed so it does not slide off the bridge.
        /// </summary>
        private void TraderPublish(GameObject go, Vector3 position)
        {
            if (!go) return;
            var phys = go.GetComponent<PhysGrabObject>();
            phys.OverrideDeactivateReset();
            phys.Teleport(position, Quaternion.identity);
            NativeRoleRpc.Send(go, "SetPositionRPC", RpcTarget.All, position, Quaternion.identity);
            NativeRoleRpc.Send(go, "GetValueRPC", RpcTarget.All, 0);
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
        /// <summary>
        /// traderRewardKinds has the same order as traderDelivery, because rewards were spawned in
        /// draw order. A destroyed reward only sets traderRewardMissing.
        /// </summary>
        private void PublishTraderReward(int index, Vector3 position)
        {
            if (!traderDelivery[index])
            {
                traderRewardMissing = true;
                return;
            }
            TraderPublish(traderDelivery[index], position);
            traderHealthPity.Delivered(traderRewardKinds[index]);
        }
        /// <summary>
        /// Destroys the unpublished rewards and resets the transaction. The goods and any stored
        /// credit are not changed.
        /// </summary>
        private void CancelTraderPreparation()
        {
            foreach (var go in traderDelivery)
                if (go)
                {
                    ForgetTraderPreparedIdentity(go);
                    // Only the master client in a room destroys over the network; all other cases
                    // destroy locally.
                    if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClientOrSingleplayer()) PhotonNetwork.Destroy(go);
                    else Destroy(go);
                }
            ClearTraderTransaction();
        }
        /// <summary>
        /// Calls traderHealthPity.Finish(false) on every path, including after a completed trade
        /// has already called Finish with its own result.
        /// </summary>
        private void ClearTraderTransaction()
        {
            traderHealthPity.Finish(false);
            traderRewardKinds = null;
            traderRewardMissing = false;
            traderDelivery.Clear();
            traderInputs.Clear();
            traderInputValues.Clear();
            traderRewardNames.Clear();
            traderConsumed = traderPublished = 0;
            traderTransactionOwner = null;
            traderRewardPositions = null;
        }
        /// <summary>
        /// Adds the saved values of the first traderConsumed inputs to the owner's credit. For
        /// example, inputs worth 1200, 900 and 2000 with two consumed add 2100.
        /// </summary>
        private void CreditTraderPartialPayment()
        {
            if (traderConsumed <= 0 || traderTransactionOwner == null) return;
            traderRecoveryCredit.TryGetValue(traderTransactionOwner, out double current);
            traderRecoveryCredit[traderTransactionOwner] = current + traderInputValues.Take(traderConsumed).Sum();
        }
        /// <summary>
        /// Settles a pending trade when the exchange is torn down. A trade not fully absorbed is
        /// refunded as credit. A fully absorbed one places its remaining rewards near the bridge.
        /// </summary>
        private void FinishTraderDeliveryOnCleanup()
        {
            if (traderConsumed == 0 || traderConsumed < traderInputs.Count)
            {
                CreditTraderPartialPayment();
                CancelTraderPreparation();
                return;
            }
            // The fallback point is the bridge if it exists, otherwise traderOwner, otherwise the
            // world origin.
            Vector3 fallback = traderItem?.Object ? traderItem.Object.transform.position : traderOwner ? traderOwner.transform.position : Vector3.zero;
            bool paidInFull = true;
            // Remaining rewards are centred on the fallback point, 0.5 units apart and 0.5 units
            // up. With three rewards the x offsets are -0.5, 0 and +0.5. One failed placement does
            // not stop the rest.
            for (int i = traderPublished; i < traderDelivery.Count; i++)
                try { PublishTraderReward(i, fallback + Vector3.up * .5f + Vector3.right * (i - (traderDelivery.Count - 1) * .5f) * .5f); }
                catch (Exception error)
                {
                    paidInFull = false;
                    Logger.LogError("[Trader] Paid reward placement failed: " + error.GetBaseException().Message);
                }
            traderHealthPity.Finish(paidInFull && !traderRewardMissing);
            if (traderTransactionOwner != null) traderRecoveryCredit.Remove(traderTransactionOwner);
            ClearTraderTransaction();
        }
        /// <summary>
        /// Returns the bridge's walkable top collider, or null. The ladder must be extended, not
        /// animating and not flickering.
        /// </summary>
        private BoxCollider TraderSurface()
        {
            if (traderItem?.Object == null) return null;
            ItemLadder ladder = traderItem.Object.GetComponent<ItemLadder>();
            if (!ladder || FieldValue<int>(ladder, "extensionIndex") <= 0 || FieldValue<bool>(ladder, "animate") || FieldValue<bool>(ladder, "flickering")) return null;
            Transform pivot = FieldValue<Transform>(ladder, "colliderPivot");
            // Among the enabled, non-trigger box colliders under the pivot, the one with the
            // largest x-by-z bounds area is taken as the deck.
            var collider = pivot ? pivot.GetComponentsInChildren<BoxCollider>().Where(c => c.enabled && !c.isTrigger)
                .OrderByDescending(c => c.bounds.size.x * c.bounds.size.z).FirstOrDefault() : null;
            // The deck's up axis must have a dot product above 0.65 with world up, which is a tilt
            // of roughly 49 degrees or less. Otherwise no landing spot is returned.
            return collider && collider.enabled && !collider.isTrigger && Vector3.Dot(collider.transform.up, Vector3.up) > .65f ? collider : null;
        }
        /// <summary>
        /// Gives the enabled solid colliders that belong to the object's own Rigidbody, or an empty
        /// array when phys is null.
        /// </summary>
        private static Collider[] TraderBodies(PhysGrabObject phys) =>
            phys ? phys.GetComponentsInChildren<Collider>().Where(c => c && c.enabled && !c.isTrigger &&
                c.attachedRigidbody == phys.GetComponent<Rigidbody>()).ToArray() : Array.Empty<Collider>();
    }
}
