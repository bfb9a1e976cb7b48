// Host part for the Assassin, Sparky and Mimic: the game's sword, Prodzap, Bolt Zap, handgun and
// health pack in the item catalogue, enemies that see, and what players do (expressions, grabs,
// inventory, walking, crouching, swings, trigger pulls, upgrades).
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>An item of the catalogue, built once even when another part of Host asks for it too.</summary>
    Item CatalogueItem(string assetName, string itemName, Item.ItemKind kind, params Type[] components)
    {
        var item = REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i && i.name == assetName)
            ?? AddItem(assetName, itemName, kind, SemiFunc.itemVolume.medium, components);
        StatsManager.instance.itemDictionary[item.itemName] = item;
        return item;
    }

    /// <summary>The Prodzap, the Bolt Zap and a health pack.</summary>
    [World] void BuildAssassinSparkyMimicItems()
    {
        CatalogueItem("Item Melee Stun Baton", "Prodzap", Item.ItemKind.melee, typeof(ItemMelee), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemStunBaton));
        CatalogueItem("Item Gun Bolt Zap", "Bolt Zap", Item.ItemKind.gun, typeof(ItemGun), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemToggle));
        CatalogueItem("Item Health Pack Small", "Health Pack", Item.ItemKind.item, typeof(ItemToggle), typeof(ItemEquippable), typeof(ItemHealthPack));
    }

    static float Number(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    PhotonMessageInfo InfoFrom(PlayerAvatar avatar) => new(avatar.photonView.Owner, PhotonNetwork.ServerTimestamp, avatar.photonView);

    /// <summary>`turn NAME DEGREES`: a player or an enemy turns to face that yaw (0 looks along +z).</summary>
    [Command("turn")] void Turn(string[] a)
    {
        var target = players.TryGetValue(a[0], out var p) ? p.transform : FindEnemy(a[0]).transform;
        target.rotation = Quaternion.Euler(0f, Number(a[1]), 0f);
        Frame();
    }

    EnemyParent FindEnemy(string name) => UnityEngine.Object.FindObjectsOfType<EnemyParent>().FirstOrDefault(e => e.enemyName == name) ?? throw new ArgumentException("no enemy " + name);

    /// <summary>`foe NAME X Y Z [HEALTH]`: an enemy that sees spawns there, facing +z; `foe NAME` prints its health and state.</summary>
    [Command("foe")] void Foe(string[] a)
    {
        if (a.Length == 1) { EnemyCommand(a); return; }
        var root = new GameObject("Enemy " + a[0]);
        root.transform.position = new Vector3(Number(a[1]), Number(a[2]), Number(a[3]));
        root.AddComponent<EnemyParent>().enemyName = a[0];
        var enemy = new GameObject("Enable", typeof(PhotonView), typeof(Enemy), typeof(EnemyHealth), typeof(EnemyStateStunned), typeof(EnemyVision));
        enemy.transform.SetParent(root.transform, false);
        if (a.Length > 4) enemy.GetComponent<EnemyHealth>().health = int.Parse(a[4]);
        var body = new GameObject("Rigidbody", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(EnemyRigidbody));
        body.transform.SetParent(root.transform, false);
        body.GetComponent<Rigidbody>().useGravity = false;
        body.GetComponent<PhysGrabObject>().isEnemy = true;
        Frame();
    }

    /// <summary>`see ENEMY NAME [near]`: the enemy's vision catches the player once; prints the enemy.</summary>
    [Command("see")] void See(string[] a)
    {
        var avatar = Find(a[1]);
        FindEnemy(a[0]).Enemy.GetComponent<EnemyVision>().VisionTrigger(avatar.photonView.ViewID, avatar, a.Length > 2 && a[2] == "near");
        Frame();
        Foe(new[] { a[0] });
    }

    /// <summary>The item named (by its item name, spaces written as '_') nearest to the player.</summary>
    PhysGrabObject FindItem(PlayerAvatar near, string itemName) => UnityEngine.Object.FindObjectsOfType<ItemAttributes>()
        .Where(i => i.item && (i.item.itemName == itemName.Replace('_', ' ') || i.item.name == itemName) && i.gameObject.scene.IsValid())
        .OrderBy(i => Vector3.Distance(i.transform.position, near.transform.position)).Select(i => i.GetComponent<PhysGrabObject>()).FirstOrDefault()
        ?? throw new ArgumentException("no item " + itemName);

    /// <summary>`give NAME ITEM [SLOT [BATTERY]]`: an item of the catalogue (item or asset name) appears at the player (with its battery at BATTERY percent);
    /// with SLOT (1-3) the player puts it in that inventory slot.</summary>
    [Command("give")] void Give(string[] a)
    {
        var avatar = Find(a[0]);
        var item = REPOLib.Modules.Items.AllItems.First(i => i.itemName == a[1].Replace('_', ' ') || i.name == a[1]);
        var obj = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(item.prefab, avatar.transform.position + Vector3.up, Quaternion.identity);
        obj.GetComponent<Rigidbody>().useGravity = false;
        Frames(2);
        if (a.Length > 3) obj.GetComponent<ItemBattery>().SetBatteryLife(int.Parse(a[3]));
        if (a.Length > 2) Equip(new[] { a[0], a[1], a[2] });
    }

    /// <summary>`equip NAME ITEM SLOT`: the player puts the nearest such item into inventory slot SLOT (1-3).</summary>
    [Command("equip")] void Equip(string[] a)
    {
        var avatar = Find(a[0]);
        FindItem(avatar, a[1]).GetComponent<ItemEquippable>().RequestEquip(int.Parse(a[2]) - 1, avatar.photonView.ViewID);
        Frame();
    }

    /// <summary>`inventory NAME`: prints what the player holds and has equipped, with battery levels.</summary>
    [Command("inventory")] void ShowInventory(string[] a)
    {
        var avatar = Find(a[0]);
        string Describe(Component c) => c.GetComponent<ItemAttributes>().item.itemName + (c.GetComponent<ItemBattery>() is { } b && b ? $" (battery {b.batteryLife:0.##}{(b.isUnchargable ? ", unchargeable" : "")})" : "");
        var held = avatar.physGrabber.grabbedPhysGrabObject;
        int Spot(ItemEquippable e) => (int)typeof(ItemEquippable).GetField("inventorySpotIndex", Engine.Flags).GetValue(e);
        var slots = UnityEngine.Object.FindObjectsOfType<ItemEquippable>().Where(e => e.IsEquipped() && e.GetOwnerPlayerAvatar() == avatar && Spot(e) >= 0)
            .OrderBy(Spot).Select(e => $"slot {Spot(e) + 1}: {Describe(e)}");
        Console.WriteLine($"[Inventory] {avatar.playerName}: holds {(held && held.GetComponent<ItemAttributes>() ? Describe(held) : "nothing")}"
            + string.Concat(slots.Select(s => "; " + s)));
    }

    /// <summary>`items`: prints every item in the level: its name, position and battery.</summary>
    [Command("items")] void ListItems(string[] a)
    {
        foreach (var i in UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Where(i => i.item && i.gameObject.scene.IsValid()))
            Console.WriteLine($"[Item] {i.item.itemName} at ({i.transform.position.x:0.#}, {i.transform.position.y:0.#}, {i.transform.position.z:0.#})"
                + (i.GetComponent<ItemBattery>() is { } b && b ? $", battery {b.batteryLife:0.##}" : ""));
    }

    /// <summary>`walk NAME SECONDS [sprint]`: the player walks (or sprints) on the ground for that long, then stops.</summary>
    [Command("walk")] void Walk(string[] a)
    {
        var avatar = Find(a[0]);
        avatar.isGrounded = true;
        avatar.isSprinting = a.Length > 2 && a[2] == "sprint";
        avatar.InputDirectionRaw = Vector3.forward;
        var body = avatar.GetComponent<Rigidbody>();
        body.linearVelocity = Vector3.forward * (avatar.isSprinting ? 5f : 2f);
        Frames((int)Math.Ceiling(Number(a[1]) / Time.fixedDeltaTime));
        avatar.isSprinting = false;
        avatar.InputDirectionRaw = body.linearVelocity = Vector3.zero;
        Frame();
    }

    /// <summary>`crouch NAME on|off`: the player crouches or stands up.</summary>
    [Command("crouch")] void Crouch(string[] a)
    {
        Find(a[0]).isCrouching = a[1] == "on";
        Frame();
    }

    /// <summary>The melee item the player holds lands a swing (its swing-hit RPC): `hit NAME`.</summary>
    void HeldSwingLands(string[] a)
    {
        Find(a[0]).physGrabber.grabbedPhysGrabObject.GetComponent<PhotonView>().RPC("SwingHitRPC", RpcTarget.All, true);
        Frame();
    }

    /// <summary>`pull NAME`: the player pulls the trigger of the item it holds (its toggle), then frames pass for a second.</summary>
    [Command("pull")] void Pull(string[] a)
    {
        var avatar = Find(a[0]);
        var toggle = avatar.physGrabber.grabbedPhysGrabObject.GetComponent<ItemToggle>();
        toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
        Frames(50);
    }

    /// <summary>`elite ENEMY`: the optional mod VeteranEnemies is loaded (if not yet) and makes the enemy elite.</summary>
    [Command("elite")] void Elite(string[] a)
    {
        var mod = System.Reflection.Assembly.Load("VeteranEnemies").GetType("VeteranEnemies.Plugin", true);
        mod.GetMethod("MakeElite").Invoke(null, new object[] { FindEnemy(a[0]).Enemy });
        Frame();
    }
}
