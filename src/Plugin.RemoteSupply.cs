/*
 * Tears down the plugin, randomizes guest roles, and resupplies grenades and mines on the host to
 * the players holding the Bomber and Trapper roles. OnDestroy unpatches every Harmony patch set
 * and clears role selections. TickRoleMenuShortcut turns a key tap into a menu toggle and a longer
 * hold into RandomizeRoles, which relies on the owner, name and error tables sharing one role
 * index order. InitializeRemoteConsumableSupply installs an equip prefix only when all reflection
 * handles exist. TickRemoteConsumableSupplySafely then scans at most once per second, sharing
 * remoteSupplyClock, remoteSupplyManaged and remoteSupplySending with the prefix so that managed
 * items and the plugin's own equip requests are told apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Each patch set is unpatched through ?., so a set that was never created is skipped. The
    /// muscle and zombie teardown sits in try blocks so that one exception is logged and the rest
    /// of the cleanup still runs. Current is cleared only while it still points at this instance,
    /// so a newer Plugin that has since registered keeps its reference.
    /// </summary>
    private void OnDestroy()
    {
        roleVoicePatches?.UnpatchSelf();
        forcedRoleSpeech.Clear();
        upgradePenaltyNoticePatches?.UnpatchSelf();
        upgradePenaltyUses.Clear();
        StopShamanStamina(true);
        StopRiderStamina(true);
        StopJetStrength(true);
        dedicatedItemUsePatches?.UnpatchSelf();
        dedicatedItemUseResync.Clear();
        roleChatPatches?.UnpatchSelf();
        influencerPatches?.UnpatchSelf();
        SelectSonic(null);
        SelectGunslinger(null);
        SelectShaman(null);
        SelectDemon(null);
        SelectTrader(null);
        SelectRider(null);
        SelectDragon(null);
        SelectInfluencer(null);
        SelectMimic(null);
        SelectBattery(null);
        batteryPatches?.UnpatchSelf();
        mimicPatches?.UnpatchSelf();
        sonicPatches?.UnpatchSelf();
        gunslingerPatches?.UnpatchSelf();
        SelectGunKata(null);
        SelectKing(null);
        kingPatches?.UnpatchSelf();
        gunKataPatches?.UnpatchSelf();
        CleanupMedicEquipment();
        medicEquipmentPatches?.UnpatchSelf();
        ResetMagnetField();
        SelectMage(null);
        ClearMageShots();
        magePatches?.UnpatchSelf();
        magnetPatches?.UnpatchSelf();
        StopAngryModes();
        medicRevivalPatches?.UnpatchSelf();
        musclePatches?.UnpatchSelf();
        StopNegotiatorStamina(true);
        negotiatorPatches?.UnpatchSelf();
        SelectNegotiator(null);
        try { SelectMuscle(null); }
        catch (System.Exception ex) { Logger.LogError(ex); }
        zombieJumpPatches?.UnpatchSelf();
        StopRestrictedUpgradeSuspension();
        StopAgentUpgradeSuspension(true);
        try { SelectZombie(null); StopZombieCombat(); }
        catch (System.Exception ex) { Logger.LogError(ex); }
        DisposeRoleDrawbackDamage();
        if (panelPointer) Destroy(panelPointer);
        if (panelCheckmark) Destroy(panelCheckmark);
        roleBridge?.Dispose();
        engineerPatches?.UnpatchSelf();
        tankPatches?.UnpatchSelf();
        birdPatches?.UnpatchSelf();
        meleeSpecialistPatches?.UnpatchSelf();
        CleanupScoutTracker();
        assassinPatches?.UnpatchSelf();
        RestoreTrapperMineCollisions();
        ResetTrapperMineCarry();
        trapperPatches?.UnpatchSelf();
        CleanupBomberSupplies();
        bomberPatches?.UnpatchSelf();
        remoteSupplyPatches?.UnpatchSelf();
        bladerPatches?.UnpatchSelf();
        eaterPatches?.UnpatchSelf();
        StopShamanWorld();
        shamanPatches?.UnpatchSelf();
        StopDemonWorld();
        demonPatches?.UnpatchSelf();
        traderPatches?.UnpatchSelf();
        riderPatches?.UnpatchSelf();
        dragonPatches?.UnpatchSelf();
        roleUpgradePatches?.UnpatchSelf();
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Each position is a role index shared with PanelRoles and the error table in RandomizeRoles.
    /// The null entry at index 26 has no selection field here, and its error counterpart is
    /// dragonError. That gives 28 entries in all.
    /// </summary>
    private string[] AssignedRoleOwners() => new[]
    {
        rules.Selected, repairRules.Selected, tankRules.Selected, birdSelected,
        meleeSpecialistSelected, burgerSelected, assassinSelected,
        trapperSelected, bomberSelected, bladerSelected, eaterSelected, zombieSelected,
        muscleSelected, negotiatorSelected, magnetSelected, mageSelected, kingSelected,
        gunKataSelected, batterySelected, mimicSelected, sonicSelected, gunslingerSelected,
        shamanSelected, demonSelected, traderSelected, riderSelected, null,
        influencerSelected
    };

    /// <summary>
    /// The focused flag is false while chat is active, the app is unfocused or the host is not
    /// ready. That keeps a key held while typing from toggling the menu or randomizing roles.
    /// </summary>
    private void TickRoleMenuShortcut()
    {
        bool focused = hostReady && Application.isFocused &&
                       (!ChatManager.instance || !ChatManager.instance.StateIsActive());
        RoleMenuAction action = randomMenuHold.Step(menuKey.Value.IsDown(), menuKey.Value.IsPressed(), focused, Time.unscaledTime);
        // Opening the menu refreshes the player list and resets the cursor to row 0. Randomizing
        // drops any pending panel grant or clear, so it cannot be applied over the new
        // assignments.
        if (action == RoleMenuAction.Tap) { menuOpen = !menuOpen; if (menuOpen) { RefreshPlayers(); selectedRow = 0; } }
        else if (action == RoleMenuAction.Randomize)
        { panelGrantRequested = panelClearRequested = false; RandomizeRoles(); }
    }

    /// <summary>
    /// The entries follow the same order as AssignedRoleOwners. Because of the null slot,
    /// HasGuestRole(null) returns true.
    /// </summary>
    private bool HasGuestRole(string id) => new[] { rules.Selected, repairRules.Selected, tankRules.Selected,
        birdSelected, meleeSpecialistSelected, burgerSelected,
        assassinSelected, trapperSelected, bomberSelected, bladerSelected, eaterSelected,
        zombieSelected, muscleSelected, negotiatorSelected, magnetSelected, mageSelected,
        kingSelected, gunKataSelected, batterySelected, mimicSelected, sonicSelected,
        gunslingerSelected, shamanSelected, demonSelected, traderSelected, riderSelected, null,
        influencerSelected }.Contains(id);

    private void RandomizeRoles()
    {
        // Randomizing runs only in the Main game state with the host ready and the mod enabled.
        // Otherwise it only posts a notice.
        if (!hostReady || !modEnabled.Value || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) { SetNotice("Random roles: wait until players are ready."); return; }
        RefreshPlayers();
        // Recipients are the checked players who are present, deduplicated by id so a player with
        // two avatars is counted once.
        PlayerAvatar[] recipients = players.Where(p => p && randomRolePlayers.Contains(native.Id(p)))
            .GroupBy(p => native.Id(p)).Select(g => g.First()).ToArray();
        if (recipients.Length == 0) { SetNotice("Random roles: check at least one connected player in the panel."); return; }
        // This ordinal id set decides which existing role holders get cleared and which
        // announcements get removed.
        HashSet<string> selected = new(recipients.Select(p => native.Id(p)), StringComparer.Ordinal);
        string[] before = AssignedRoleOwners();
        bool[] burger;
        // If the outfit check fails, the run stops before anything is changed.
        try { burger = recipients.Select(HasBurgerOutfit).ToArray(); }
        catch (System.Exception ex)
        { Logger.LogWarning("Random roles: Burger outfit check failed: " + ex); SetNotice("Random roles cancelled: could not check Burger head equipment."); return; }
        // The candidate role indices come from the current owners, the recipient set and whether
        // any recipient has the Burger outfit.
        int[] indices = RandomRoleRules.Available(before, selected, burger.Any(eligible => eligible));
        // The errors are positional, like the owners. Index 0 takes the first non-null of the two
        // medic errors, and index 1 the first non-null of the repair and engineer errors.
        string[] errors = new[] { medicEquipmentError ?? medicRevivalError, repairError ?? engineerError, tankError, birdError, meleeSpecialistError, burgerError, assassinError,
            trapperError, bomberError, bladerError, eaterError, zombieError, muscleError, negotiatorError, magnetError, mageError, kingError,
            gunKataError, batteryError, mimicError, sonicError, gunslingerError, shamanError, demonError, traderError, riderError, dragonError,
            influencerError
        };
        // A length drift among the three tables, or an index outside them, aborts the run with
        // nothing changed. Without this check, PanelRoles[i] and errors[i] could point at the
        // wrong role.
        if (errors.Length != before.Length || PanelRoles.Length != before.Length || indices.Any(i => i < 0 || i >= errors.Length))
        {
            Logger.LogWarning("Random roles cancelled: role tables are inconsistent; owners=" + before.Length + ", names=" + PanelRoles.Length + ", errors=" + errors.Length + ". Assignments unchanged.");
            SetNotice("Random roles cancelled: role list mismatch. Manual role selection remains available.");
            return;
        }
        // An unavailable candidate cancels the whole run rather than being skipped.
        foreach (int i in indices) if (errors[i] != null) { SetNotice("Random roles cancelled: " + PanelRoles[i] + " unavailable. " + errors[i]); return; }
        // The random source returns a value in [0, max). Plan returns one role index per
        // recipient, in recipient order, or null when they cannot be covered.
        int[] plan = RandomRoleRules.Plan(burger, indices, max => UnityEngine.Random.Range(0, max));
        if (plan == null) { SetNotice("Random roles cancelled: more recipients than available unique roles."); return; }
        roleAnnouncements.RemoveAll(a => selected.Contains(a.Id)); // Preserve unrelated feed entries.
        // Working on a clone leaves before unchanged, and only slots held by recipients are
        // nulled. For example, if before[7] is a recipient's id, cleared[7] becomes null while
        // other players' roles stay.
        string[] cleared = (string[])before.Clone();
        for (int i = 0; i < cleared.Length; i++) if (cleared[i] != null && selected.Contains(cleared[i])) cleared[i] = null;
        ApplyRoleRemovals(cleared, -1);
        int ok = 0, skipped = 0;
        // plan[i] belongs to recipients[i]. A failure is counted and the loop goes on, so a run
        // can end with only some players assigned.
        for (int i = 0; i < recipients.Length; i++)
        {
            PlayerAvatar player = recipients[i];
            if (!player) { skipped++; continue; }
            string id = native.Id(player);
            try { if (AssignRole(player, plan[i])) ok++; else skipped++; }
            catch (System.Exception ex) { skipped++; Logger.LogWarning("Random assignment failed for " + PlayerLabel(player) + ": " + ex); }
        }
        SetNotice("Random roles: " + ok + " assigned" + (skipped > 0 ? ", " + skipped + " failed (see log)" : "") + ". Stage budgets retained.");
    }
    private void InitializeRemoteConsumableSupply()
    {
        try
        {
            // If any reflection handle is missing, the code throws before patching.
            // remoteSupplyInitialized then stays false, which keeps the tick and the prefix inert.
            if (remoteGrenadeActive == null || remoteMineType == null || remoteEquippableState == null || trapperMineState == null ||
                trapperInstanceName == null || bladerInventorySlot == null)
                throw new MissingFieldException("Remote consumable supply native item API changed.");
            remoteSupplyPatches = new("Guest-Role.RemoteConsumableSupply");
            remoteSupplyPatches.Patch(original: AccessTools.Method(typeof(ItemEquippable), "RPC_RequestEquip"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(RemoteSupplyEquipPrefix)),
                postfix: null, transpiler: null, finalizer: null, ilmanipulator: null);
            remoteSupplyInitialized = true;
        }
        catch (System.Exception ex) { Logger.LogError("Remote consumable supplies unavailable: " + ex); }
    }

    /// <summary>
    /// Returning true lets the original RPC_RequestEquip run, and false suppresses it. The prefix
    /// passes everything through unless it is running on the host with supply initialized.
    /// </summary>
    private static bool RemoteSupplyEquipPrefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID)
    {
        Plugin plugin = Current;
        if (!plugin || !plugin.remoteSupplyInitialized || !__instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
            !StatsManager.instance)
            return true;
        // In multiplayer the requester is resolved from the grabber's photon view id. In
        // singleplayer it is the local avatar.
        PlayerAvatar player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID) : PlayerAvatar.instance;
        if (!player) return true;
        Dictionary<string, int>[] slots = plugin.BomberInventorySlots(StatsManager.instance);
        string id = plugin.native.Id(player);
        // An equip sent by the plugin itself is allowed only when the saved slot is free and the
        // index fits the inventory. For the local player, the spot must also be unoccupied.
        if (plugin.remoteSupplySending == __instance)
            return RemoteConsumableSupplyRules.SlotFree(slots, id, spotIndex) && Inventory.instance &&
                   spotIndex < Inventory.instance.GetAllSpots().Count && (player != PlayerAvatar.instance ||
                   !Inventory.instance.GetSpotByIndex(spotIndex).IsOccupied());
        // Any other request is blocked when the same player already has a different managed item
        // equipped in that spot. That item must also match the saved slot record.
        foreach (ItemEquippable active in plugin.remoteSupplyManaged)
        {
            if (!active || active == __instance || !active.IsEquipped() || active.GetOwnerPlayerAvatar() != player)
                continue;
            ItemAttributes attributes = active.GetComponent<ItemAttributes>();
            string instanceName = attributes ? trapperInstanceName.GetValue(attributes) as string : null;
            if ((int)bladerInventorySlot.GetValue(active) == spotIndex &&
                RemoteConsumableSupplyRules.Matches(slots, id, spotIndex, instanceName))
                return false;
        }
        return true;
    }

    private void TickRemoteConsumableSupplySafely()
    {
        if (!remoteSupplyInitialized) return;
        // On a client the clock is cleared, so no timing carries over if this machine becomes host
        // later.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { remoteSupplyClock.Clear(); return; }
        try
        {
            // When the room changes, all cached supply state is dropped and the next scan is due
            // at once.
            if (remoteSupplyRoom != session) { remoteSupplyClock.Clear(); remoteSupplyManaged.Clear(); remoteBomberSupply.Clear(); remoteTrapperSupply.Clear(); remoteSupplyTruckBoxes = null; remoteSupplyRoom = session; remoteSupplyNextScan = 0d; }
            // A new level instance likewise drops managed items, truck boxes and clocks, because
            // those refer to objects from the old level.
            if (remoteSupplyStage != LevelGenerator.Instance)
            {
                remoteBomberSupply.Clear(); remoteTrapperSupply.Clear(); remoteSupplyManaged.Clear();
                remoteSupplyClock.Clear(); remoteSupplyTruckBoxes = null;
                remoteSupplyStage = LevelGenerator.Instance; remoteSupplyNextScan = 0d;
            }
            TrackRemoteSupplyRecipient(remoteBomberSupply, bomberSelected);
            TrackRemoteSupplyRecipient(remoteTrapperSupply, trapperSelected);
            // If any precondition fails, every clock entry is discarded rather than left to keep
            // running.
            if (!enabled || !hostReady || !modEnabled.Value || session != native.Room || !mapReady || !SemiFunc.RunIsLevel() ||
                !ItemManager.instance || !StatsManager.instance || !Inventory.instance)
            { remoteSupplyClock.Clear(); return; }
            double now = Time.timeAsDouble;
            // Nothing happens while paused. Otherwise scans run once per game second: a scan at
            // 10.2 schedules the next one for 11.2.
            if (Time.timeScale <= 0f || now < remoteSupplyNextScan) return;
            remoteSupplyNextScan = now + 1d;
            remoteSupplyManaged.RemoveAll(eq => !eq || !eq.IsEquipped());
            CompleteRemoteSupply(remoteBomberSupply, bomberSelected); CompleteRemoteSupply(remoteTrapperSupply, trapperSelected);
            if (bomberSelected == null && trapperSelected == null) return;
            // The truck's box colliders are cached and searched again only when none of the cached
            // ones still exists.
            if (remoteSupplyTruckBoxes == null || !remoteSupplyTruckBoxes.Any(b => b))
                remoteSupplyTruckBoxes = FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Where(r => r && r.Truck)
                    .SelectMany(r => r.GetComponentsInChildren<BoxCollider>(true)).Where(b => b).Distinct().ToArray();
            if (!remoteSupplyTruckBoxes.Any(b => b && b.gameObject.activeInHierarchy)) { remoteSupplyClock.Clear(); return; }
            // Inactive objects are included, so stored or disabled mines and grenades are also
            // passed to TickRemoteSupply.
            GameObject[] contained = FindObjectsByType<ItemMine>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(m => m).Select(m => m.gameObject)
                .Concat(FindObjectsByType<ItemGrenade>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(g => g).Select(g => g.gameObject)).Distinct().ToArray();
            // A role that has an error resets only its own clock key, so its timer restarts once
            // the error clears.
            if (bomberError == null) TickRemoteSupply(remoteBomberSupply, bomberSelected, contained);
            else remoteSupplyClock.Reset(remoteBomberSupply.Key(bomberSelected));
            if (trapperError == null) TickRemoteSupply(remoteTrapperSupply, trapperSelected, contained);
            else remoteSupplyClock.Reset(remoteTrapperSupply.Key(trapperSelected));
        }
        catch (System.Exception ex)
        {
            // After a failure the next attempt waits three seconds instead of one.
            remoteSupplyNextScan = Time.timeAsDouble + 3d;
            remoteSupplyClock.Clear();
            Logger.LogWarning("Remote consumable supply retry deferred: " + ex);
        }
    }

    /// <summary>
    /// When the recipient changes, the clock entries of both the previous and the new holder are
    /// reset. That way neither one inherits time counted for the other.
    /// </summary>
    private void TrackRemoteSupplyRecipient(RemoteSupplyState state, string selected)
    {
        if (state.ObservedRecipient == selected) return;
        if (state.ObservedRecipient != null) remoteSupplyClock.Reset(state.Key(state.ObservedRecipient));
        if (selected != null) remoteSupplyClock.Reset(state.Key(selected));
        state.ObservedRecipient = selected;
    }
    /// <summary>
    /// The point is moved into each box's local space and offset by its center, then compared
    /// against half the size on each axis. This stays correct for rotated or scaled boxes. A
    /// non-finite point is never inside.
    /// </summary>
    private bool RemoteSupplyInsideTruck(Vector3 point)
    {
        if (!Finite(point) || remoteSupplyTruckBoxes == null) return false;
        foreach (BoxCollider b in remoteSupplyTruckBoxes)
        {
            if (!b || !b.gameObject.activeInHierarchy) continue;
            Vector3 local = b.transform.InverseTransformPoint(point) - b.center;
            Vector3 half = b.size * 0.5f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                return true;
        }
        return false;
    }
    /// <summary>
    /// A qualifying grenade has ItemGrenade but no ItemMine, and is a human grenade, a duct-taped
    /// grenade, or an explosive grenade that is neither shockwave nor stun.
    /// </summary>
    private static bool RemoteSupplyGrenade(GameObject obj) => obj && obj.GetComponent<ItemGrenade>() != null && obj.GetComponent<ItemMine>() == null &&
        (obj.GetComponent<ItemGrenadeHuman>() != null || obj.GetComponent<ItemGrenadeDuctTaped>() != null ||
         (obj.GetComponent<ItemGrenadeExplosive>() != null && obj.GetComponent<ItemGrenadeShockwave>() == null &&
          obj.GetComponent<ItemGrenadeStun>() == null));
    private static bool RemoteSupplyFamily(GameObject obj, bool trapper) => obj != null && (trapper ? obj.GetComponent<ItemMine>() != null : RemoteSupplyGrenade(obj));
    private bool RemoteSupplyTransferable(ItemEquippable eq, bool trapper)
    {
        // An item can be transferred only if it is active and its equippable state is 0. It must
        // also be ungrabbed and not toggled on.
        if (!eq || !eq.gameObject.activeInHierarchy || System.Convert.ToInt32(remoteEquippableState.GetValue(eq)) != 0) return false;
        GameObject obj = eq.gameObject;
        PhysGrabObject grab = obj.GetComponent<PhysGrabObject>();
        ItemAttributes attributes = obj.GetComponent<ItemAttributes>();
        ItemToggle toggle = obj.GetComponent<ItemToggle>();
        if (!grab || grab.playerGrabbing.Count > 0 || !attributes || !attributes.item || (toggle && toggle.toggleState)) return false;
        string name = trapperInstanceName.GetValue(attributes) as string;
        int index;
        // The instance name must exist in the saved item dictionary, at the same index that holds
        // this item's type.
        if (string.IsNullOrEmpty(name) || !StatsManager.instance.item.TryGetValue(name, out index) ||
            index != StatsManager.instance.GetIndexThatHoldsThisItemFromItemDictionary(attributes.item.name)) return false;
        int identityHash = name.GetHashCode();
        // The name's hash must not be -1 and must be unique among the saved item names. It must
        // also not already appear in any slot dictionary. For example, two saved names sharing one
        // hash make both items non-transferable.
        if (identityHash == -1 || StatsManager.instance.item.Keys.Count(savedName => savedName.GetHashCode() == identityHash) != 1 ||
            BomberInventorySlots(StatsManager.instance).Any(s => s.Values.Contains(identityHash))) return false;
        if (trapper)
        {
            ItemMine mine = obj.GetComponent<ItemMine>();
            // A mine qualifies only if it is not placed, has no pending source depletion, is
            // disarmed, and is of the explosive, shockwave or stun type.
            if (!mine || TrapperPlaced(obj) || TrapperSourceDepletionPending(obj) ||
                (ItemMine.States)trapperMineState.GetValue(mine) != ItemMine.States.Disarmed) return false;
            string type = remoteMineType.GetValue(mine).ToString();
            return type == "Explosive" || type == "Shockwave" || type == "Stun";
        }
        ItemGrenade grenade = obj.GetComponent<ItemGrenade>();
        // A grenade that is already active is never transferred.
        return RemoteSupplyGrenade(obj) && grenade && !(bool)remoteGrenadeActive.GetValue(grenade);
    }
    private bool RemoteSupplyStoredOrUnknown(PlayerAvatar player, bool trapper)
    {
        StatsManager stats = StatsManager.instance;
        // The family is the set of saved-dictionary indices of every registered item whose prefab
        // belongs to the family. Negative indices, meaning items not found, are dropped before the
        // stored-stock check.
        HashSet<int> families = new(REPOLib.Modules.Items.AllItems.Where(i => i && i.prefab != null && i.prefab.IsValid() && RemoteSupplyFamily(i.prefab.Prefab, trapper))
            .Select(i => stats.GetIndexThatHoldsThisItemFromItemDictionary(i.name)).Where(i => i >= 0));
        return TrapperStockRules.StoredMineOrUnknown(BomberInventorySlots(stats), native.Id(player), stats.item, families);
    }
}
