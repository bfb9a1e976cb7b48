// Host commands and world parts for the Trader's jobs.
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>The Phase Bridge, a ladder item that extends when switched on (its 2 m deck, room for three upgrades); the game keeps it among its removed
    /// items (not in the item list, so not in the shop). And the upgrade items the Trader's bridge hands out.</summary>
    [World]
    void TraderBuildItems()
    {
        var bridge = AddItem("Item Phase Bridge", "Phase Bridge", Item.ItemKind.item, SemiFunc.itemVolume.large, typeof(ItemToggle), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemLadder));
        REPOLib.Modules.Items.AllItems.Remove(bridge);
        StatsManager.instance.itemDictionary.Remove(bridge.name);
        var prefab = bridge.prefab.Prefab;
        var deck = new GameObject("Deck", typeof(BoxCollider));
        deck.GetComponent<BoxCollider>().size = new Vector3(1f, 0.2f, 2f);
        deck.GetComponent<BoxCollider>().enabled = false;
        deck.transform.SetParent(prefab.transform, false);
        deck.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        Resources.Assets.Remove(bridge.prefab.ResourcePath);
        bridge.prefab.ResourcePath = "Items/Removed Items/Item Phase Bridge";
        Resources.Assets[bridge.prefab.ResourcePath] = prefab;
        Resources.Assets["Items/Removed Items/Phase Bridge"] = bridge;
        foreach (var (asset, type) in new[] { ("Grab Strength", typeof(ItemUpgradePlayerGrabStrength)), ("Grab Range", typeof(ItemUpgradePlayerGrabRange)), ("Health", typeof(ItemUpgradePlayerHealth)),
            ("Sprint Speed", typeof(ItemUpgradePlayerSprintSpeed)), ("Death Head Battery", typeof(ItemUpgradeDeathHeadBattery)), ("Tumble Launch", typeof(ItemUpgradePlayerTumbleLaunch)),
            ("Extra Jump", typeof(ItemUpgradePlayerExtraJump)), ("Energy", typeof(ItemUpgradePlayerEnergy)), ("Crouch Rest", typeof(ItemUpgradePlayerCrouchRest)) })
            AddItem("Item Upgrade " + asset.Replace(" ", ""), asset + " Upgrade", Item.ItemKind.item, SemiFunc.itemVolume.small, typeof(ItemToggle), typeof(ItemUpgrade), type);
    }
}
