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

    /// <summary>A valuable the level can spawn: its prefab, an asset that Resources.Load finds and REPOLib lists.</summary>
    internal void AddValuable(GameObject prefab)
    {
        Engine.MakeAsset(prefab);
        string path = "Valuables/" + prefab.name;
        Resources.Assets[path] = prefab;
        REPOLib.Modules.Valuables.AllValuables.Add(new PrefabRef { ResourcePath = path });
    }

    /// <summary>The weapons and staffs that the jobs of several roles use: a sledge hammer and a baseball
    /// bat (each striking for 20), the sword (50), a handgun, and the zero-gravity and torque staffs with their projectiles
    /// (the zero-gravity one's area effect holds the drift settings).</summary>
    [World]
    void BuildWeaponsAndStaffs()
    {
        foreach (var (asset, name) in new[] { ("Item Melee Sledge Hammer", "Sledge Hammer"), ("Item Melee Baseball Bat", "Baseball Bat") })
        {
            var prefab = AddItem(asset, name, Item.ItemKind.melee, SemiFunc.itemVolume.large, typeof(ItemMelee), typeof(ItemBattery), typeof(ItemEquippable)).prefab.Prefab;
            var hitbox = new GameObject("Hurt Collider", typeof(BoxCollider), typeof(HurtCollider));
            hitbox.GetComponent<BoxCollider>().isTrigger = true;
            hitbox.GetComponent<HurtCollider>().enemyDamage = 20;
            hitbox.transform.SetParent(prefab.transform, false);
            hitbox.SetActive(false);
        }
        var sword = AddItem("Item Melee Sword", "Sword", Item.ItemKind.melee, SemiFunc.itemVolume.medium, typeof(ItemMelee), typeof(ItemBattery), typeof(ItemEquippable), typeof(PhysGrabObjectCollider));
        var blade = new GameObject("Hurt Collider", typeof(BoxCollider), typeof(HurtCollider));
        blade.GetComponent<BoxCollider>().isTrigger = true;
        blade.GetComponent<HurtCollider>().enemyDamage = 50;
        blade.transform.SetParent(sword.prefab.Prefab.transform, false);
        blade.transform.localPosition = new Vector3(0f, 0f, 0.5f);
        blade.SetActive(false);
        AddItem("Item Gun Handgun", "Handgun", Item.ItemKind.gun, SemiFunc.itemVolume.medium, typeof(ItemToggle), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemGun));
        var zeroGravity = Projectile("Projectiles/Zero Gravity Orb");
        var affect = new GameObject("Semi Affect Zero Gravity", typeof(SemiAffectZeroGravity));
        Engine.MakeAsset(affect);
        Resources.Assets["Effects/" + affect.name] = affect;
        zeroGravity.Prefab.GetComponentInChildren<SemiAreaOfEffect>(true).semiAffectPrefab = new PrefabRef { ResourcePath = "Effects/" + affect.name };
        AddItem("Item Staff Zero Gravity", "Zero Gravity Staff", Item.ItemKind.staff, SemiFunc.itemVolume.medium, typeof(ItemStaffZeroGravity))
            .prefab.Prefab.GetComponent<ItemStaffZeroGravity>().projectilePrefab = zeroGravity;
        AddItem("Item Staff Torque", "Torque Staff", Item.ItemKind.staff, SemiFunc.itemVolume.medium, typeof(ItemStaffTorque))
            .prefab.Prefab.GetComponent<ItemStaffTorque>().projectilePrefab = Projectile("Projectiles/Torque Orb");
    }
}
