/*
 * Gives the assassin-role player a stock valuable-tracker item and makes it point at enemies. It
 * can switch back to the tracker's own valuable search. SupplyScoutTracker spawns the item and
 * hands it over. UpdateScoutTrackerTarget and UpdateScoutTrackerFound choose the nearest live
 * enemy and fire the tracker's found feedback. Static hooks with Harmony-style parameters reach
 * the plugin through Current and intercept tracker, battery, toggle, equip, naming and
 * stat-removal calls. All of these share scoutTrackerItem, the owner, and the target id and sync
 * timer. ScoutTrackerExitPrefix records the equipped slot before CleanupScoutTracker destroys the
 * item, so a later SupplyScoutTracker can put the tracker back into that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Each call makes one step of progress: it spawns the item if none is alive, waits until it is
    /// ready and named, then tries to present it. Presenting goes into a remembered slot, then the
    /// first free slot among 0–2, then directly into the owner's grab. It returns early at every
    /// stage, so it is meant to be called repeatedly until Presented is set.
    /// </summary>
    void SupplyScoutTracker(PlayerAvatar owner)
    {
        // Only levels, the lobby and the shop get a tracker; other run states leave any existing
        // state untouched.
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop())
        {
            return;
        }
        if (!StatsManager.instance || !PunManager.instance || !Inventory.instance)
        {
            return;
        }
        // A record whose GameObject was destroyed is discarded before respawning, so a dead item
        // is never reused.
        if (scoutTrackerItem == null || !scoutTrackerItem.Object)
        {
            DestroyGunKataItem(ref scoutTrackerItem, "Scout");
            if (!scoutTrackerPrefab)
            {
                // The lookup also searches items loaded from the "Items/Removed Items" resources.
                // It takes the first prefab whose ItemTracker is of Valuable type, and the result
                // is cached so later spawns skip the search.
                scoutTrackerPrefab = Items.AllItems.Concat(Resources.LoadAll<Item>("Items/Removed Items"))
                    .FirstOrDefault(i => i && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab
                        && i.prefab.Prefab.GetComponent<ItemTracker>()
                        && i.prefab.Prefab.GetComponent<ItemTracker>().trackerType == ItemTracker.TrackerType.Valuable);
            }
            if (!scoutTrackerPrefab)
            {
                throw new InvalidOperationException("Stock valuable tracker prefab not found; no substitute spawned.");
            }
            // The spawn point is one unit above the owner and 0.6 units in front of them.
            GameObject spawned = NetworkPrefabs.SpawnNetworkPrefab(scoutTrackerPrefab.prefab,
                owner.transform.position + Vector3.up + owner.transform.forward * 0.6f, Quaternion.identity);
            if (!spawned)
            {
                throw new InvalidOperationException("Scout tracker spawn failed.");
            }
            // Owner stores the assassin id, not the avatar, so remembered battery energy is keyed
            // per role holder. ReadyAt and ReadyFrame must both pass, which means at least 0.5
            // seconds and 2 frames after spawning.
            scoutTrackerItem = new KataItem
            {
                Object = spawned,
                Phys = spawned.GetComponent<PhysGrabObject>(),
                Equip = spawned.GetComponent<ItemEquippable>(),
                Battery = spawned.GetComponent<ItemBattery>(),
                Owner = assassinSelected,
                ReadyAt = Time.timeAsDouble + 0.5,
                ReadyFrame = Time.frameCount + 2
            };
            // Later code uses each of these components without null checks, so their absence is
            // treated as fatal here.
            if (!scoutTrackerItem.Phys || !scoutTrackerItem.Equip || !scoutTrackerItem.Battery
                || !spawned.GetComponent<ItemToggle>() || !spawned.GetComponent<ItemTracker>())
            {
                throw new MissingComponentException("Scout native tracker components missing.");
            }
        }
        KataItem tracker = scoutTrackerItem;
        // Name stays null until ScoutTrackerFetchNamePrefix assigns one, so presentation also
        // waits for the game to request the item's name.
        if (tracker.Presented || Time.timeAsDouble < tracker.ReadyAt || Time.frameCount < tracker.ReadyFrame || tracker.Name == null)
        {
            return;
        }
        // Saved battery energy is applied once, on the first pass that reaches readiness.
        if (!tracker.Ready)
        {
            RestoreScoutTrackerEnergy(tracker);
            tracker.Ready = true;
        }
        // If the item is already equipped or grabbed by anyone, it counts as presented and no
        // handover is attempted.
        if (tracker.Equip.IsEquipped() || tracker.Phys.playerGrabbing.Any(g => g && g.grabbed))
        {
            tracker.Presented = true;
            return;
        }
        // The slot remembered by ScoutTrackerExitPrefix is reused only for the same assassin and
        // only if still free. The transport fields are cleared right after, so that slot gets one
        // attempt.
        int slot = scoutTrackerTransportOwner == assassinSelected && MedicEquipmentSlotFree(owner, scoutTrackerTransportSlot)
            ? scoutTrackerTransportSlot : -1;
        scoutTrackerTransportOwner = null;
        scoutTrackerTransportSlot = -1;
        if (slot < 0)
        {
            for (int i = 0; i < 3; i++)
            {
                if (MedicEquipmentSlotFree(owner, i))
                {
                    slot = i;
                    break;
                }
            }
        }
        if (slot >= 0)
        {
            tracker.Equip.RequestEquip(slot, owner.photonView.ViewID);
            tracker.Presented = true;
            return;
        }
        // With no free slot, the item goes straight into the owner's hand, throttled by
        // scoutTrackerHandAt.
        if (!owner.physGrabber || Time.timeAsDouble < scoutTrackerHandAt)
        {
            return;
        }
        // If the owner is holding something, it is released and the hand handover retries 0.2
        // seconds later, so the tracker lands in an empty grab.
        if (owner.physGrabber.grabbed)
        {
            PhysGrabObject held = agentInventoryHeld.GetValue(owner.physGrabber) as PhysGrabObject;
            PhotonView heldView = held ? held.GetComponent<PhotonView>() : null;
            if (heldView)
            {
                owner.physGrabber.OverrideGrabRelease(heldView.ViewID, 0.1f);
            }
            scoutTrackerHandAt = Time.timeAsDouble + 0.2;
            return;
        }
        // The state RPC is sent to everyone with the owner's view id. Presented is set without
        // waiting for confirmation.
        NativeRoleRpc.Send(tracker.Object, "RPC_UpdateItemState", RpcTarget.All, new object[] { 3, -1, owner.photonView.ViewID });
        tracker.Presented = true;
    }
    /// <summary>
    /// True only while the tracker is in the owner's physical hand. It must be ready and presented,
    /// not stored in an inventory slot, and not mid equip or unequip. The method also needs
    /// authority and must not be in the leaving phase.
    /// </summary>
    bool ScoutTrackerHeld(PlayerAvatar owner)
    {
        KataItem tracker = scoutTrackerItem;
        return ScoutTrackerAuthority && !scoutTrackerLeaving && owner && tracker != null && tracker.Object
            && tracker.Ready && tracker.Presented && tracker.Equip && !tracker.Equip.IsEquipped()
            && !(bool)bladerEquipping.GetValue(tracker.Equip) && !(bool)bladerUnequipping.GetValue(tracker.Equip)
            && MedicEquipmentHeldByOwner(owner, tracker.Phys);
    }
    /// <summary>
    /// Returning true lets the tracker's own target search run. Because &amp;&amp; binds tighter
    /// than ||, clients that are not master always run it, and so does any other tracker. On the
    /// master, this tracker runs its search only in valuables mode while held by the assassin;
    /// otherwise UpdateScoutTrackerTarget chooses targets.
    /// </summary>
    static bool ScoutTrackerFindTargetPrefix(ItemTracker __instance)
    {
        Plugin p = Current;
        return p == null || !SemiFunc.IsMasterClientOrSingleplayer() || p.ScoutTrackerEquipment(__instance) == null
            || p.scoutTrackerValuables && p.ScoutTrackerHeld(p.scoutTrackerOwner) && p.IsAssassin(p.scoutTrackerOwner);
    }
    /// <summary>
    /// Scans spawned enemies and keeps the one with the smallest squared distance from the nozzle,
    /// using ScoutTrackerRules.Better with the instance id to settle ties. The tracker is then
    /// retargeted, or cleared when no enemy qualifies.
    /// </summary>
    void UpdateScoutTrackerTarget(ItemTracker tracker)
    {
        Transform nozzle = scoutTrackerNozzle.GetValue(tracker) as Transform;
        Vector3 origin = nozzle ? nozzle.position : tracker.transform.position;
        Enemy candidate = null;
        EnemyParent parent = null;
        PhotonView view = null;
        // Infinity and int.MaxValue as starting values let the first valid enemy win the
        // comparison.
        double best = double.PositiveInfinity;
        int id = int.MaxValue;
        if (Finite(origin) && EnemyDirector.instance != null)
        {
            foreach (EnemyParent spawn in EnemyDirector.instance.enemiesSpawned)
            {
                Enemy item = spawn ? scoutTrackerParentEnemy.GetValue(spawn) as Enemy : null;
                if (!ScoutEnemyAlive(item, spawn))
                {
                    continue;
                }
                EnemyRigidbody rigid = scoutTrackerEnemyBody.GetValue(item) as EnemyRigidbody;
                // The enemy's physics body comes from its rigidbody; if that is missing, a
                // PhysGrabObject on the Enemy itself is used.
                PhysGrabObject native = rigid ? scoutTrackerBodyObject.GetValue(rigid) as PhysGrabObject : null;
                if (!native)
                {
                    native = item.GetComponent<PhysGrabObject>();
                }
                if (native == null || !native.gameObject.activeInHierarchy)
                {
                    continue;
                }
                PhotonView body = native.GetComponent<PhotonView>();
                // In multiplayer the body's ViewID is sent in SetTargetRPC, so bodies without a
                // positive id are skipped.
                if (body == null || !body.gameObject.activeInHierarchy
                    || SemiFunc.IsMultiplayer() && body.ViewID <= 0)
                {
                    continue;
                }
                Vector3 point = native.midPoint;
                if (!Finite(point))
                {
                    continue;
                }
                // Squared distance keeps the same ordering without a square root. For example,
                // enemies 3 and 4 units away compare as 9 and 16.
                double value = (point - origin).sqrMagnitude;
                int candidateId = item.GetInstanceID();
                if (!ScoutTrackerRules.Better(value, candidateId, best, id))
                {
                    continue;
                }
                view = body;
                best = value;
                id = candidateId;
                candidate = item;
                parent = spawn;
            }
        }
        if (view == null)
        {
            ClearScoutTrackerTarget(tracker);
            return;
        }
        scoutTrackerDetectedEnemy = candidate;
        scoutTrackerDetectedParent = parent;
        // The cache key is the view's Unity instance id, not its Photon ViewID;
        // ClearScoutTrackerTarget resets it to 0.
        int viewId = view.GetInstanceID();
        // UpdateScoutTrackerFound sits first so found feedback is evaluated on every call. A
        // resend is skipped only when there is no new found event, the target view is unchanged,
        // the 2-second sync window is still open, and the tracker still holds that transform with
        // its target flag set.
        if (!UpdateScoutTrackerFound(tracker, view, candidate, best, origin)
            && viewId == scoutTrackerTargetId
            && Time.timeAsDouble < scoutTrackerSyncAt
            && scoutTrackerTarget.GetValue(tracker) as Transform == view.transform
            && (bool)scoutTrackerHasTarget.GetValue(tracker))
        {
            return;
        }
        // Valuable references are cleared so the tracker cannot keep following a valuable
        // alongside the enemy.
        scoutTrackerValuable.SetValue(tracker, null);
        scoutTrackerValuableCustom.SetValue(tracker, null);
        scoutTrackerPhysTarget.SetValue(tracker, null);
        // Multiplayer sets the target for every client through the tracker's RPC; singleplayer
        // writes the same fields directly.
        if (SemiFunc.IsMultiplayer())
        {
            tracker.GetComponent<PhotonView>().RPC("SetTargetRPC", RpcTarget.All, view.ViewID);
        }
        else
        {
            scoutTrackerTarget.SetValue(tracker, view.transform);
            scoutTrackerPhysTarget.SetValue(tracker, view.GetComponent<PhysGrabObject>());
            scoutTrackerHasTarget.SetValue(tracker, true);
        }
        scoutTrackerTargetId = viewId;
        // An unchanged target is pushed again at most every 2 seconds.
        scoutTrackerSyncAt = Time.timeAsDouble + 2.0;
    }
    /// <summary>
    /// An enemy counts only when both it and its parent are active and the parent is flagged as
    /// spawned. An enemy without EnemyHealth counts as alive; otherwise it must be neither dead nor
    /// dying and have health above 0.
    /// </summary>
    bool ScoutEnemyAlive(Enemy enemy, EnemyParent parent)
    {
        if (!enemy || !enemy.gameObject.activeInHierarchy || !parent
            || !parent.gameObject.activeInHierarchy || !(bool)agentEnemySpawned.GetValue(parent))
        {
            return false;
        }
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        return health == null || !(bool)agentEnemyDead.GetValue(health)
            && !(bool)agentEnemyDying.GetValue(health) && (int)agentEnemyHealth.GetValue(health) > 0;
    }
    /// <summary>
    /// Found and detected state is always dropped. The RPC or field reset happens only if a target
    /// was recorded or the tracker still flags one, which avoids repeated clear RPCs. Zeroing the
    /// id and sync time makes the next target send at once.
    /// </summary>
    void ClearScoutTrackerTarget(ItemTracker tracker)
    {
        scoutTrackerFound.ClearTarget();
        scoutTrackerDetectedEnemy = null;
        scoutTrackerDetectedParent = null;
        // With no tracker, only the id is reset; the sync time is kept.
        if (!tracker)
        {
            scoutTrackerTargetId = 0;
            return;
        }
        if (scoutTrackerTargetId != 0 || (bool)scoutTrackerHasTarget.GetValue(tracker))
        {
            if (SemiFunc.IsMultiplayer())
            {
                tracker.GetComponent<PhotonView>().RPC("CurrentTargetUpdateRPC", RpcTarget.All, false);
            }
            else
            {
                scoutTrackerTarget.SetValue(tracker, null);
                scoutTrackerPhysTarget.SetValue(tracker, null);
                scoutTrackerHasTarget.SetValue(tracker, false);
            }
        }
        scoutTrackerValuable.SetValue(tracker, null);
        scoutTrackerValuableCustom.SetValue(tracker, null);
        scoutTrackerTargetId = 0;
        scoutTrackerSyncAt = 0.0;
    }
    /// <summary>
    /// Stops all targeting and powers the tracker off but keeps the item. Without a live item it
    /// only resets the id and the power-sync flag.
    /// </summary>
    void StopScoutTrackerTracking()
    {
        scoutTrackerFound.ClearTarget();
        scoutTrackerHold.Reset();
        scoutTrackerScanAt = 0.0;
        scoutTrackerModeNotice = null;
        agentRadar.ClearTarget();
        if (scoutTrackerItem == null || !scoutTrackerItem.Object)
        {
            scoutTrackerTargetId = 0;
            scoutTrackerPowerSync = false;
            return;
        }
        ClearScoutTrackerTarget(scoutTrackerItem.Object.GetComponent<ItemTracker>());
        ItemToggle toggle = scoutTrackerItem.Object.GetComponent<ItemToggle>();
        if (toggle && (scoutTrackerPowerSync || toggle.toggleState))
        {
            // Passing -1 as the player id lets ScoutTrackerToggleLocalPrefix pass the call through
            // instead of treating it as a mode switch.
            toggle.ToggleItem(false, -1);
        }
        scoutTrackerPowerSync = false;
    }
    /// <summary>
    /// Energy is remembered before DestroyGunKataItem, because RememberScoutTrackerEnergy reads the
    /// battery from scoutTrackerItem.
    /// </summary>
    void CleanupScoutTracker()
    {
        scoutTrackerHold.Reset();
        RememberScoutTrackerEnergy();
        ResetScoutTrackerModes();
        scoutTrackerFound.Reset();
        DestroyGunKataItem(ref scoutTrackerItem, "Scout");
        scoutTrackerOwner = null;
        scoutTrackerHandAt = scoutTrackerScanAt = scoutTrackerSyncAt = 0.0;
        scoutTrackerTargetId = 0;
        scoutTrackerDetectedEnemy = null;
        scoutTrackerDetectedParent = null;
        agentRadar.ClearTarget();
        ResetScoutTrackerRecall();
    }
    /// <summary>
    /// The equipped slot is captured before cleanup destroys the item. scoutTrackerLeaving makes
    /// ScoutTrackerHeld false from here on.
    /// </summary>
    static void ScoutTrackerExitPrefix()
    {
        Plugin p = Current;
        if (p == null)
        {
            return;
        }
        if (p.scoutTrackerItem?.Equip && p.scoutTrackerItem.Equip.IsEquipped())
        {
            p.scoutTrackerTransportSlot = (int)bladerInventorySlot.GetValue(p.scoutTrackerItem.Equip);
            p.scoutTrackerTransportOwner = p.assassinSelected;
        }
        p.scoutTrackerLeaving = true;
        p.CleanupScoutTracker();
    }
    /// <summary>
    /// A new run also forgets saved energy, issued names and the transport slot, so nothing carries
    /// over between runs.
    /// </summary>
    static void ScoutTrackerNewRunPrefix()
    {
        Plugin p = Current;
        if (p == null)
        {
            return;
        }
        ScoutTrackerExitPrefix();
        p.scoutTrackerEnergy.Clear();
        p.scoutTrackerNames.Clear();
        p.scoutTrackerTransportOwner = null;
        p.scoutTrackerTransportSlot = -1;
    }
    /// <summary>
    /// Battery drain is skipped while this tracker is held by the assassin; in every other case the
    /// native drain runs.
    /// </summary>
    static bool ScoutTrackerDrainPrefix(ItemBattery __instance)
    {
        Plugin p = Current;
        return p?.ScoutTrackerEquipment(__instance) == null || !p.ScoutTrackerHeld(p.scoutTrackerOwner) || !p.IsAssassin(p.scoutTrackerOwner);
    }
    /// <summary>
    /// Only a ready item is saved, so the default charge from before the restore is never stored.
    /// </summary>
    void RememberScoutTrackerEnergy()
    {
        KataItem gun = scoutTrackerItem;
        if (gun != null && gun.Ready && gun.Battery)
        {
            scoutTrackerEnergy.Remember(gun.Owner, gun.Battery.batteryLife);
        }
    }
    void RestoreScoutTrackerEnergy(KataItem item)
    {
        float life;
        if (!item.Object || !item.Battery || !scoutTrackerEnergy.TryGet(item.Owner, out life))
        {
            return;
        }
        SetGunKataBattery(item.Battery, life);
    }
    /// <summary>
    /// Only this tracker's battery-initialisation coroutine is wrapped with
    /// FinishScoutTrackerBattery; other batteries are untouched.
    /// </summary>
    static void ScoutTrackerBatteryInitPostfix(ItemBattery __instance, ref System.Collections.IEnumerator __result)
    {
        if (Current != null && Current.ScoutTrackerEquipment(__instance) != null)
        {
            __result = FinishScoutTrackerBattery(__instance, __result);
        }
    }
    /// <summary>
    /// Gives the tracker a unique name built from a GUID and records it in scoutTrackerNames, so
    /// ScoutTrackerRemovePrefix can recognise it later. The native naming is always skipped for
    /// this tracker, and failures go to FailScoutTracker. Setting Name also unblocks
    /// SupplyScoutTracker.
    /// </summary>
    static bool ScoutTrackerFetchNamePrefix(ItemAttributes itemAttributes, int photonViewID)
    {
        Plugin p = Current;
        KataItem gun = p ? p.ScoutTrackerEquipment(itemAttributes) : null;
        if (gun == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return true;
        }
        try
        {
            if (gun.Name == null)
            {
                gun.Name = "GuestRoleScoutTracker-" + Guid.NewGuid().ToString("N") + "/1";
                p.scoutTrackerNames.Add(gun.Name);
            }
            PunManager.instance.SetItemName(gun.Name, itemAttributes, photonViewID);
        }
        catch (Exception ex)
        {
            p.FailScoutTracker(ex);
        }
        return false;
    }
    /// <summary>
    /// Names created by this plugin are removed through BladerPersistenceRules on the stats item,
    /// battery and taken-name lists, and the native removal is skipped. All other names pass
    /// through.
    /// </summary>
    static bool ScoutTrackerRemovePrefix(StatsManager __instance, string instanceName)
    {
        Plugin p = Current;
        if (p == null || !SemiFunc.IsMasterClientOrSingleplayer() || !p.scoutTrackerNames.Contains(instanceName))
        {
            return true;
        }
        List<string> taken = (List<string>)bladerTakenNames.GetValue(__instance);
        BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, taken, instanceName);
        return false;
    }
    /// <summary>
    /// __1 is the requesting player's Photon id, resolved in multiplayer; singleplayer uses the
    /// local avatar. Only the selected assassin may equip the tracker, and only with authority.
    /// </summary>
    static bool ScoutTrackerEquipPrefix(ItemEquippable __instance, int __1)
    {
        Plugin p = Current;
        if (p == null || p.ScoutTrackerEquipment(__instance) == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return true;
        }
        PlayerAvatar avatar = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1)
            : PlayerAvatar.instance;
        return p.ScoutTrackerAuthority && avatar && p.native.Id(avatar) == p.assassinSelected;
    }
    /// <summary>
    /// Checks the reflected CurrentTargetUpdate(bool) signature up front, so a mismatch fails at
    /// setup rather than at Invoke.
    /// </summary>
    void InitializeScoutTrackerFound()
    {
        if (scoutTrackerNativeFeedback == null || scoutTrackerNativeFeedback.ReturnType != typeof(void)
            || scoutTrackerNativeFeedback.GetParameters().Length != 1
            || scoutTrackerNativeFeedback.GetParameters()[0].ParameterType != typeof(bool))
        {
            throw new MissingMethodException("ItemTracker.CurrentTargetUpdate(bool)");
        }
    }
    /// <summary>
    /// In enemy mode, with the tracker held by the assassin and the target in range, sight must
    /// clear from both the player's eye and the tracker origin. scoutTrackerFound.Observe decides
    /// whether this is a found event; if so, the native feedback fires and true forces
    /// UpdateScoutTrackerTarget to resync.
    /// </summary>
    bool UpdateScoutTrackerFound(ItemTracker tracker, PhotonView target, Enemy enemy, double squared, Vector3 origin)
    {
        PlayerAvatar owner = scoutTrackerOwner;
        PhysGrabObject physical = target.GetComponent<PhysGrabObject>();
        bool range = !scoutTrackerValuables && ScoutTrackerHeld(owner) && IsAssassin(owner) && physical
            && ScoutTrackerFoundRules.InRange(squared);
        bool sight = false;
        if (range)
        {
            // Without a vision transform, a point one unit above the avatar stands in as the eye.
            Vector3 eye = owner.PlayerVisionTarget && owner.PlayerVisionTarget.VisionTransform
                ? owner.PlayerVisionTarget.VisionTransform.position : owner.transform.position + Vector3.up;
            sight = ScoutTrackerFoundSight(eye, physical.midPoint, enemy, physical)
                && ScoutTrackerFoundSight(origin, physical.midPoint, enemy, physical);
        }
        if (!scoutTrackerFound.Observe(target.GetInstanceID(), squared, range && sight, Time.timeAsDouble))
        {
            return false;
        }
        scoutTrackerNativeFeedback.Invoke(tracker, new object[] { true });
        return true;
    }
    /// <summary>
    /// Casts along the line to the target and ignores player parts and the tracker itself. Hits on
    /// the target body or enemy set the target distance; any other hit sets the obstruction
    /// distance. For example, a target hit at 5 and a wall at 3 fails, while a wall at 6 passes.
    /// With no target hit the full length is used, allowing 1 mm of tolerance.
    /// </summary>
    bool ScoutTrackerFoundSight(Vector3 origin, Vector3 point, Enemy enemy, PhysGrabObject body)
    {
        if (!Finite(origin) || !Finite(point))
        {
            return false;
        }
        Vector3 distance = point - origin;
        float target = distance.magnitude;
        // Points closer than 1 mm are treated as visible to avoid normalising a near-zero vector.
        if (target <= 0.001f)
        {
            return true;
        }
        float blocked = target;
        float unwanted = float.PositiveInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, distance / target, target, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            Collider collider = hit.collider;
            if (!collider || collider.GetComponentInParent<PlayerAvatar>()
                || collider.GetComponentInParent<PlayerController>()
                || collider.GetComponentInParent<PlayerTumble>()
                || collider.GetComponentInParent<PlayerDeathHead>())
            {
                continue;
            }
            PhysGrabObject physical = collider.GetComponentInParent<PhysGrabObject>();
            if (physical && scoutTrackerItem != null && physical == scoutTrackerItem.Phys)
            {
                continue;
            }
            if (physical == body || collider.GetComponentInParent<Enemy>() == enemy)
            {
                blocked = Mathf.Min(blocked, hit.distance);
            }
            else
            {
                unwanted = Mathf.Min(unwanted, hit.distance);
            }
        }
        return unwanted >= blocked - 0.001f;
    }
    /// <summary>
    /// Verifies that the parameterless ValuableTarget exists, then hooks both the local and RPC
    /// toggle entry points.
    /// </summary>
    void InitializeScoutTrackerModes()
    {
        if (scoutTrackerNativeValuables == null || scoutTrackerNativeValuables.GetParameters().Length != 0)
        {
            throw new MissingMethodException("ItemTracker.ValuableTarget");
        }
        ScoutTrackerPatch(typeof(ItemToggle), "ToggleItemRPC", nameof(ScoutTrackerToggleRpcPrefix));
        ScoutTrackerPatch(typeof(ItemToggle), "ToggleItem", nameof(ScoutTrackerToggleLocalPrefix));
    }
    /// <summary>
    /// Handles only singleplayer presses from a real player; negative ids from code pass through to
    /// the native toggle.
    /// </summary>
    static bool ScoutTrackerToggleLocalPrefix(ItemToggle __instance, int __1)
    {
        Plugin p = Current;
        if (p == null || SemiFunc.IsMultiplayer() || p.ScoutTrackerEquipment(__instance) == null || __1 < 0)
        {
            return true;
        }
        return p.HandleScoutTrackerInteract(__instance, PlayerAvatar.instance);
    }
    /// <summary>
    /// On the master, negative-id toggles run only if they come from the master. A player press
    /// must come from that player's owner, and power sync is flagged even when the press is
    /// rejected.
    /// </summary>
    static bool ScoutTrackerToggleRpcPrefix(ItemToggle __instance, int __1, PhotonMessageInfo __2)
    {
        Plugin p = Current;
        if (p == null || !SemiFunc.IsMasterClientOrSingleplayer() || p.ScoutTrackerEquipment(__instance) == null)
        {
            return true;
        }
        if (__1 < 0)
        {
            return SemiFunc.MasterOnlyRPC(__2);
        }
        p.scoutTrackerPowerSync = true;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(__1);
        if (!player || !player.photonView || !SemiFunc.OwnerOnlyRPC(__2, player.photonView))
        {
            return false;
        }
        return p.HandleScoutTrackerInteract(__instance, player);
    }
    /// <summary>
    /// Returns false in all cases, so a player press switches the tracker between enemy and
    /// valuable modes instead of toggling power. scoutTrackerPowerSync is set first so
    /// SyncScoutTrackerPower can switch power back on.
    /// </summary>
    bool HandleScoutTrackerInteract(ItemToggle toggle, PlayerAvatar player)
    {
        scoutTrackerPowerSync = true;
        if (!ScoutTrackerAuthority || !IsAssassin(player) || !ScoutTrackerHeld(player)
            || scoutTrackerItem.Battery.batteryLife <= 0.0f || Time.timeScale <= 0f)
        {
            return false;
        }
        try
        {
            scoutTrackerOwner = player;
            scoutTrackerValuables = !scoutTrackerValuables;
            ItemTracker tracker = toggle.GetComponent<ItemTracker>();
            ClearScoutTrackerTarget(tracker);
            agentRadar.ClearTarget();
            scoutTrackerScanAt = 0.0;
            scoutTrackerHold.Reset();
            scoutTrackerHold.Observe(true, scoutTrackerItem.Object.GetInstanceID(), Time.timeAsDouble);
            scoutTrackerModeNotice = scoutTrackerValuables ? "Switching to valuable detection"
                : "Switching to enemy detection";
            // Pushes the enemy notice back 0.5 seconds so it does not overlap the mode
            // announcement.
            scoutTrackerEnemyNoticeAt = Time.timeAsDouble + 0.5;
            if (scoutTrackerValuables)
            {
                // Valuables mode hands control to the tracker's own valuable search; enemy mode
                // picks the nearest enemy immediately.
                scoutTrackerNativeValuables.Invoke(tracker, null);
            }
            else
            {
                UpdateScoutTrackerTarget(tracker);
            }
            TickScoutTrackerModeNotice(player);
        }
        catch (Exception ex)
        {
            FailScoutTracker(ex);
        }
        return false;
    }
    /// <summary>
    /// Powers the tracker on when it is off or a sync is pending, clearing the flag; -1 lets the
    /// call pass the toggle prefixes.
    /// </summary>
    void SyncScoutTrackerPower(ItemToggle toggle)
    {
        if (!scoutTrackerPowerSync && toggle.toggleState)
        {
            return;
        }
        scoutTrackerPowerSync = false;
        toggle.ToggleItem(true, -1);
    }
    /// <summary>
    /// Speaks the pending notice only when the voice is idle and no role announcement for the
    /// assassin is queued. The notice is cleared before sending, so a failed send is logged and not
    /// retried.
    /// </summary>
    void TickScoutTrackerModeNotice(PlayerAvatar player)
    {
        if (scoutTrackerModeNotice == null)
        {
            return;
        }
        PlayerVoiceChat voice = roleVoiceChat?.GetValue(player) as PlayerVoiceChat;
        if (!voice || !voice.ttsVoice || agentSpeaking == null || (bool)agentSpeaking.GetValue(voice.ttsVoice)
            || roleAnnouncements.Any(a => a.Id == assassinSelected))
        {
            return;
        }
        string notice = scoutTrackerModeNotice;
        scoutTrackerModeNotice = null;
        scoutTrackerEnemyNoticeAt = Time.timeAsDouble + 0.5;
        try
        {
            AgentSpeech.Send(player, notice, null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Scout mode speech could not be sent: " + ex.GetBaseException().Message);
        }
    }
    void ResetScoutTrackerModes()
    {
        scoutTrackerValuables = scoutTrackerPowerSync = false;
        scoutTrackerModeNotice = null;
        scoutTrackerEnemyNoticeAt = 0.0;
    }
    void ResetScoutTrackerRecall()
    {
        scoutTrackerRecall.Reset();
        scoutTrackerExpression.Reset();
    }
    /// <summary>
    /// Feeds the expression and a gated action into the recall observer. The action also requires
    /// the owner to be able to act, the game not to be paused, and no open menu for a local owner.
    /// </summary>
    void ObserveScoutTrackerRecall(PlayerAvatar owner)
    {
        bool expression = native.ExpressionActive(owner, 4);
        bool action = scoutTrackerExpression.Observe(BladerHoldingBoombox(owner), expression, Time.timeAsDouble)
            && native.CanUse(owner) && Time.timeScale > 0f && !(menuOpen && NativeContext.IsLocal(owner));
        scoutTrackerRecall.Observe(expression, action, Time.timeAsDouble);
    }
}
