// The game's item catalogue as the host example loads it: each item is an asset (Item) with a prefab
// that Resources.Load finds and REPOLib lists; parts of Host add the items their jobs need.
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>An item the game has: the asset named assetName, its prefab with the physics and
    /// item parts every item has, plus the given components.</summary>
    internal Item AddItem(string assetName, string itemName, Item.ItemKind kind, SemiFunc.itemVolume volume, params Type[] components)
    {
        var prefab = new GameObject(assetName);
        Engine.MakeAsset(prefab);
        foreach (var type in new[] { typeof(Photon.Pun.PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector), typeof(ItemAttributes) }.Concat(components))
            prefab.AddComponent(type);
        var asset = new GameObject(assetName);
        Engine.MakeAsset(asset);
        var item = asset.AddComponent<Item>();
        item.itemName = itemName;
        item.itemType = kind;
        item.itemVolume = volume;
        item.prefab = new PrefabRef { ResourcePath = "Items/" + assetName };
        prefab.GetComponent<ItemAttributes>().item = item;
        Resources.Assets[item.prefab.ResourcePath] = prefab;
        REPOLib.Modules.Items.AllItems.Add(item);
        StatsManager.instance.itemDictionary[assetName] = item;
        return item;
    }
}
