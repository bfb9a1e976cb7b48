using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    private static bool TraderIsOrb(ValuableObject valuable) => valuable && valuable.GetComponentInChildren<EnemyValuable>(true);

    private List<ValuableObject> TraderGoods() => TraderDeck(false);

    /// <summary>
    /// Valuables lying on the extended deck: a box over the deck reaching 1 m above its top face,
    /// counting only colliders of a valuable's own body. Held, dead or unspawned valuables are not
    /// on the deck; orbs are listed only when asked for, and goods never include them.
    /// </summary>
    private List<ValuableObject> TraderDeck(bool orbs)
    {
        var found = new List<ValuableObject>();
        BoxCollider deck = TraderSurface();
        if (!deck) return found;
        Vector3 scale = deck.transform.lossyScale;
        Vector3 top = deck.transform.TransformPoint(deck.center + Vector3.up * deck.size.y * .5f);
        var half = new Vector3(Mathf.Abs(deck.size.x * scale.x) * .5f, .5f, Mathf.Abs(deck.size.z * scale.z) * .5f);
        foreach (Collider collider in Physics.OverlapBox(top + deck.transform.up * .5f, half, deck.transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            ValuableObject valuable = collider ? collider.GetComponentInParent<ValuableObject>() : null;
            if (!valuable || found.Contains(valuable) || TraderIsOrb(valuable) != orbs) continue;
            PhysGrabObject phys = valuable.GetComponent<PhysGrabObject>();
            if (!phys || FieldValue<bool>(phys, "dead") || !FieldValue<bool>(phys, "spawned") || phys.playerGrabbing.Any(g => g && g.grabbed) ||
                !TraderBodies(phys).Contains(collider)) continue;
            found.Add(valuable);
        }
        return found;
    }

    /// <summary>
    /// Enemy orbs on the deck are named once each (TraderOrbNoticeRules), scanning every 0.5 s.
    /// </summary>
    private void TickTraderOrbNotices()
    {
        if (Time.timeAsDouble < traderOrbScanAt) return;
        traderOrbScanAt = Time.timeAsDouble + .5d;
        int[] ids = TraderDeck(true).Select(v => v.GetInstanceID()).ToArray();
        if (traderOrbNotices.Observe(ids, Time.timeAsDouble) &&
            TraderSay(ExplanationJapanese ? "敵のオーブは交換できません" : "Enemy orbs cannot be traded.", false))
            traderOrbNotices.MarkSpoken(ids);
    }

    /// <summary>
    /// Lays the rewards out in a grid on the deck's top face, one cell per reward sized to the
    /// largest footprint plus 0.1. False when the deck cannot hold them all.
    /// </summary>
    private bool TraderPositions(List<GameObject> rewards, BoxCollider landing, out Vector3[] positions)
    {
        positions = null;
        if (!landing || rewards == null || rewards.Count == 0) return false;
        float sx = 0f, sz = 0f, height = 0f;
        foreach (GameObject reward in rewards)
        {
            Collider[] bodies = reward ? TraderBodies(reward.GetComponent<PhysGrabObject>()) : Array.Empty<Collider>();
            // A body without enabled colliders is taken as a 0.5 cube.
            Bounds bounds = bodies.Length > 0 ? bodies[0].bounds : new Bounds(Vector3.zero, Vector3.one * .5f);
            foreach (Collider body in bodies.Skip(1)) bounds.Encapsulate(body.bounds);
            sx = Mathf.Max(sx, bounds.size.x);
            sz = Mathf.Max(sz, bounds.size.z);
            height = Mathf.Max(height, bounds.extents.y);
        }
        sx += .1f;
        sz += .1f;
        Vector3 scale = landing.transform.lossyScale;
        if (!TraderLayoutRules.Grid(rewards.Count, Mathf.Abs(landing.size.x * scale.x), Mathf.Abs(landing.size.z * scale.z), sx, sz,
                out int columns, out int rows) || columns * rows < rewards.Count) return false;
        Vector3 top = landing.transform.TransformPoint(landing.center + Vector3.up * landing.size.y * .5f);
        positions = new Vector3[rewards.Count];
        for (int i = 0; i < rewards.Count; i++)
            positions[i] = top + landing.transform.right * ((i % columns - (columns - 1) * .5f) * sx) +
                landing.transform.forward * ((i / columns - (rows - 1) * .5f) * sz) + Vector3.up * (height + .05f);
        return true;
    }

    /// <summary>
    /// Gives a prepared reward its own name in the trader reward range and registers it, like a
    /// Trapper copy. True once the object's name and the registry entry both match.
    /// </summary>
    private bool TraderRewardIdentity(GameObject reward)
    {
        if (!reward || !StatsManager.instance || !PunManager.instance) return false;
        ItemAttributes attributes = reward.GetComponent<ItemAttributes>();
        PhotonView view = reward.GetComponent<PhotonView>();
        if (!attributes || !attributes.item || !view || (SemiFunc.IsMultiplayer() && view.ViewID <= 0)) return false;
        StatsManager stats = StatsManager.instance;
        string prefabName = attributes.item.name;
        int index = stats.GetIndexThatHoldsThisItemFromItemDictionary(prefabName);
        if (index < 0) throw new InvalidOperationException("Trader reward item index missing.");
        string current = trapperInstanceName.GetValue(attributes) as string;
        traderRewardNames.TryGetValue(reward, out string name);
        if (name != null && current == name && stats.item.TryGetValue(name, out int existing) && existing == index) return true;
        // An object already carrying a different name is never renamed.
        if (!string.IsNullOrEmpty(current) && current != name) return false;
        if (name == null) traderRewardNames[reward] = name = TraderIdentityRules.Allocate(prefabName, stats.item);
        if (!stats.item.TryGetValue(name, out int registered)) PunManager.instance.AddingItem(name, index, view.ViewID, attributes);
        else if (registered == index) PunManager.instance.SetItemName(name, attributes, view.ViewID);
        else throw new InvalidOperationException("Trader reward identity has an unexpected item index.");
        return trapperInstanceName.GetValue(attributes) as string == name &&
            stats.item.TryGetValue(name, out int completed) && completed == index;
    }

    /// <summary>
    /// Drops a cancelled reward's name from the registry; only reward-range names are removed.
    /// </summary>
    private void ForgetTraderPreparedIdentity(GameObject reward)
    {
        if (!traderRewardNames.TryGetValue(reward, out string name)) return;
        traderRewardNames.Remove(reward);
        if (!TraderIdentityRules.IsReward(name) || !StatsManager.instance) return;
        StatsManager stats = StatsManager.instance;
        BladerPersistenceRules.Remove(stats.item, stats.itemStatBattery, (List<string>)bladerTakenNames.GetValue(stats), name);
    }

    /// <summary>
    /// Native naming is always skipped for a prepared reward; a failure is logged and retried at
    /// delivery.
    /// </summary>
    private static bool TraderRewardFetchPrefix(ItemAttributes itemAttributes, int photonViewID)
    {
        Plugin p = Current;
        if (!p || !itemAttributes || !SemiFunc.IsMasterClientOrSingleplayer() || !p.traderDelivery.Contains(itemAttributes.gameObject)) return true;
        try { p.TraderRewardIdentity(itemAttributes.gameObject); }
        catch (Exception e) { p.Logger.LogWarning("[Trader] Reward identity will retry: " + e.GetBaseException().Message); }
        return false;
    }

    /// <summary>
    /// Reward names bypass the native ItemRemove, as Trapper copy names do.
    /// </summary>
    private static bool TraderRewardRemovePrefix(StatsManager __instance, string instanceName)
    {
        if (!Current || !SemiFunc.IsMasterClientOrSingleplayer() || !TraderIdentityRules.IsReward(instanceName)) return true;
        BladerPersistenceRules.Remove(__instance.item, __instance.itemStatBattery, (List<string>)bladerTakenNames.GetValue(__instance), instanceName);
        return false;
    }

    /// <summary>
    /// While the trader holds the extended bridge, its body keeps its height and stays level, so
    /// goods on the deck stay put during the double grab.
    /// </summary>
    private void MaintainTraderBridgeSupport()
    {
        Rigidbody body = traderItem?.Phys ? traderItem.Phys.rb : null;
        if (!body || !TraderSurface())
        {
            StopTraderBridgeSupport();
            return;
        }
        traderSupport.Begin(body);
        traderSupportedLadder = traderItem.Object.GetComponent<ItemLadder>();
    }

    private void StopTraderBridgeSupport()
    {
        traderSupport.End();
        traderSupportedLadder = null;
    }

    /// <summary>
    /// Support lasts only while trading is possible and the trader still holds the bridge.
    /// </summary>
    private void ValidateTraderBridgeSupport()
    {
        if (!traderSupport.Active && !traderSupportedLadder) return;
        if (TraderCanTrade && traderItem.Phys.playerGrabbing.Any(g => g && g.grabbed && g.playerAvatar == traderOwner)) MaintainTraderBridgeSupport();
        else StopTraderBridgeSupport();
    }

    /// <summary>
    /// For the supported bridge, the trader's grab does not release the deck from its static
    /// placement: the static pose is the current one, fully applied, and its reset timer stays at 0.
    /// </summary>
    private static void TraderLadderFixedPrefix(ItemLadder __instance)
    {
        Plugin p = Current;
        if (!p || !__instance || p.traderSupportedLadder != __instance || !p.traderSupport.Active) return;
        SetFieldValue(__instance, "justGrabbed", false);
        SetFieldValue(__instance, "staticPosition", __instance.transform.position);
        SetFieldValue(__instance, "staticRotation", __instance.transform.rotation);
        SetFieldValue(__instance, "staticLerp", 1f);
        SetFieldValue(__instance, "staticResetTimer", 0f);
    }
}
