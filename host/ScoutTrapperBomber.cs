// The game's part for the Scout, Trapper and Bomber jobs: the items the level has (tracker, mines,
// grenades, the clown valuable, the explosion effect, the truck), enemies, and the player's actions.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    [World]
    void BuildScoutTrapperBomber()
    {
        // The level's floor: its top is at height 0, where the players stand.
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(200f, 1f, 200f);
        floor.transform.position = Vector3.down * 0.5f;
        AddItem("ItemTrackerValuable", "Valuable Tracker", Item.ItemKind.item, SemiFunc.itemVolume.small,
            typeof(ItemEquippable), typeof(ItemBattery), typeof(ItemToggle), typeof(ItemTracker));
        // Mines are flat discs, a little wider than a hand.
        foreach (var mine in new[] {
            AddItem("ItemMineExplosive", "Explosive Mine", Item.ItemKind.mine, SemiFunc.itemVolume.small, typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemMine)),
            AddItem("ItemMineStun", "Stun Mine", Item.ItemKind.mine, SemiFunc.itemVolume.small, typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemMine), typeof(ItemMineStun)) })
            mine.prefab.Prefab.GetComponent<BoxCollider>().size = new Vector3(0.25f, 0.08f, 0.25f);
        AddItem("ItemGrenadeHuman", "Human Grenade", Item.ItemKind.grenade, SemiFunc.itemVolume.small,
            typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemGrenade), typeof(ItemGrenadeHuman));
        // The truck: a room volume behind the players.
        var truck = new GameObject("Truck", typeof(RoomVolume), typeof(BoxCollider));
        truck.GetComponent<RoomVolume>().Truck = true;
        truck.GetComponent<BoxCollider>().isTrigger = true;
        truck.GetComponent<BoxCollider>().size = new Vector3(4f, 3f, 6f);
        truck.transform.position = new Vector3(0f, 1.5f, -10f);
        // The clown valuable: a trap whose timer ends in an explosion; and the explosion effect.
        var clown = new GameObject("Valuable Clown", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject),
            typeof(ValuableObject), typeof(ParticleScriptExplosion), typeof(ClownTrap), typeof(SyncedEventTimer));
        clown.GetComponent<ParticleScriptExplosion>().explosionPreset = new ExplosionPreset();
        clown.GetComponent<ClownTrap>().Center = clown.transform;
        clown.GetComponent<SyncedEventTimer>().onTimerEnd.AddPersistentListener(clown.GetComponent<ClownTrap>(), "TrapStop");
        AddValuable(clown);
        var explosion = new GameObject("Part Prefab Explosion", typeof(ParticlePrefabExplosion));
        Engine.MakeAsset(explosion);
        Resources.Assets["Effects/Part Prefab Explosion"] = explosion;
    }

    EnemyParent Enemy(string name) => EnemyDirector.instance.enemiesSpawned.FirstOrDefault(e => e && e.enemyName == name) ?? throw new ArgumentException("no enemy " + name);

    /// <summary>`enemies`: prints each enemy: state (with the point it investigates), health, stun time left and position.</summary>
    [Command("enemies")]
    void Enemies(string[] args)
    {
        foreach (var enemy in FindObjectsOfType<Enemy>())
        {
            var health = enemy.GetComponent<EnemyHealth>();
            var investigate = enemy.GetComponent<EnemyStateInvestigate>();
            Console.WriteLine($"[Enemy] {(enemy.GetComponentInParent<EnemyParent>() is { } parent && parent ? parent.enemyName : enemy.name)}: {enemy.CurrentState}" + (enemy.CurrentState == EnemyState.Investigate ? $" {investigate.investigatePosition}" : "")
                + (health ? $"; health {health.healthCurrent}/{health.health}" + (health.dead ? " (dead)" : "") : "")
                + (enemy.StateStunned ? FormattableString.Invariant($"; stun {enemy.StateStunned.stunTimer:0.0}") : "")
                + FormattableString.Invariant($"; at {(enemy.CenterTransform ? enemy.CenterTransform : enemy.transform).position.x:0.00} {(enemy.CenterTransform ? enemy.CenterTransform : enemy.transform).position.y:0.00} {(enemy.CenterTransform ? enemy.CenterTransform : enemy.transform).position.z:0.00}"));
        }
    }

    /// <summary>The player takes the item in inventory slot N (1-3) out into the hand.</summary>
    [Command("draw")]
    void Draw(string[] args)
    {
        var avatar = Find(args[0]);
        int slot = int.Parse(args[1]) - 1;
        var item = FindObjectsOfType<ItemEquippable>().FirstOrDefault(e => e.IsEquipped() && e.GetOwnerPlayerAvatar() == avatar
            && (int)typeof(ItemEquippable).GetField("inventorySpotIndex", Engine.Flags).GetValue(e) == slot) ?? throw new ArgumentException("nothing in slot " + args[1]);
        item.RequestUnequip();
        Frames(Mathf.CeilToInt(item.unequipTime / Time.fixedDeltaTime) + 1);
        item.GetComponent<PhysGrabObject>().GrabStarted(avatar.physGrabber);
        Frame();
    }

    static T[] FindObjectsOfType<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

    /// <summary>The player presses Interact on the item in hand (the item's own toggle).</summary>
    [Command("interact")]
    void Interact(string[] args)
    {
        var avatar = Find(args[0]);
        var held = avatar.physGrabber.grabbedPhysGrabObject ?? throw new ArgumentException(args[0] + " holds nothing");
        var toggle = held.GetComponent<ItemToggle>();
        toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
        Frame();
    }

    static GameObject Spawn(string asset, Vector3 position) =>
        REPOLib.Modules.Items.SpawnItem(REPOLib.Modules.Items.AllItems.FirstOrDefault(i => i.name == asset) ?? throw new ArgumentException("no item " + asset), position, Quaternion.identity);

    /// <summary>The player looks DEGREES down (0 ahead, 90 straight down).</summary>
    [Command("look")]
    void Look(string[] args)
    {
        Find(args[0]).localCamera.transform.rotation = Quaternion.Euler(Number(args[1]), 0f, 0f);
        Frame();
    }

    /// <summary>The player hits the enemy with a weapon swing of DAMAGE, or with "gun" a bullet of a gun.</summary>
    [Command("strike")]
    void Strike(string[] args)
    {
        var avatar = Find(args[0]);
        var hurt = new GameObject("Swing").AddComponent<HurtCollider>();
        if (args.Length > 3 && args[3] == "gun") hurt.transform.SetParent(new GameObject("Bullet", typeof(ItemGunBullet)).transform, false);
        hurt.enemyDamage = int.Parse(args[2]);
        hurt.playerCausingHurtOverride = avatar;
        hurt.EnemyHurt(Enemy(args[1]).GetComponentInChildren<Enemy>(true));
        UnityEngine.Object.Destroy(hurt.transform.root.gameObject);
        Frame();
    }

    /// <summary>The enemy sees the player (its vision triggers on them).</summary>
    [Command("spot")]
    void Spot(string[] args)
    {
        var enemy = Enemy(args[0]).GetComponentInChildren<Enemy>(true);
        var avatar = Find(args[1]);
        enemy.GetComponent<EnemyVision>().VisionTrigger(avatar.photonView.ViewID, avatar, true);
        Frame();
    }

    /// <summary>An item of the catalogue (asset name) is put in the truck.</summary>
    [Command("truck")]
    void PutInTruck(string[] args)
    {
        Spawn(args[0], new Vector3(0f, 0.5f, -10f));
        Frames(2);
    }

}
