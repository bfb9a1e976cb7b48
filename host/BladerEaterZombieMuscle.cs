// Host commands and world parts for the Blader, Eater, Zombie and Muscle jobs: the game's sword,
// valuables, extraction point and enemies, and what players and enemies do (expressions, grabs, swings, contact).
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    readonly Dictionary<string, EnemyParent> enemies = new(StringComparer.OrdinalIgnoreCase);

    static Vector3 At(string[] a, int i) => a.Length > i + 2 ? new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])) : Vector3.zero;
    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The cargo bike: an item whose box stores the valuables put in it.</summary>
    [World] void BuildCargoBike() => AddItem("Item Cargo Bike", "Cargo Bike", Item.ItemKind.cart, SemiFunc.itemVolume.large, typeof(ItemValuableBox));

    /// <summary>`valuable NAME SIZE VALUE X Y Z`: a valuable (SIZE Tiny, Small, Medium, Big, …) worth VALUE lies there.</summary>
    void ValuableCommand(string[] a)
    {
        var go = new GameObject(a[0], typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector), typeof(ValuableObject));
        go.transform.position = At(a, 3);
        go.GetComponent<Rigidbody>().useGravity = false;
        var valuable = go.GetComponent<ValuableObject>();
        valuable.volumeType = Enum.Parse<ValuableVolume.Type>(a[1], true);
        valuable.DollarValueSetRPC(F(a[2]));
        Frame();
    }

    /// <summary>`point X Y Z GOAL`: an extraction point (a 4 m room) with haul goal GOAL.</summary>
    void PointCommand(string[] a)
    {
        var go = new GameObject("Extraction Point");
        go.transform.position = At(a, 0);
        var point = go.AddComponent<ExtractionPoint>();
        var room = new GameObject("Room Volume", typeof(BoxCollider), typeof(RoomVolume));
        room.GetComponent<BoxCollider>().size = Vector3.one * 4f;
        room.GetComponent<BoxCollider>().isTrigger = true;
        room.GetComponent<RoomVolume>().Extraction = true;
        room.transform.SetParent(go.transform, false);
        var hurt = new GameObject("Hurt Colliders");
        hurt.transform.SetParent(go.transform, false);
        hurt.SetActive(false);
        typeof(ExtractionPoint).GetField("roomVolume", Engine.Flags).SetValue(point, room);
        typeof(ExtractionPoint).GetField("hurtColliders", Engine.Flags).SetValue(point, hurt);
        RoundDirector.instance.haulGoal = int.Parse(a[3]);
        Frame();
    }

    /// <summary>`head NAME`: prints where the player's death head is and its jump charge.</summary>
    [Command("head")] void HeadCommand(string[] a)
    {
        var head = Find(a[0]).playerDeathHead;
        Console.WriteLine($"[Head] {a[0]}: {(head.gameObject.activeInHierarchy ? "at " + head.transform.position : "inactive")}; jump charge {head.spectatedJumpChargeAmount:0.00}");
    }

    /// <summary>`headhit NAME ENEMY SPEED`: the player's death head flies into the enemy at SPEED m/s and comes to rest against it.</summary>
    [Command("headhit")] void HeadHitCommand(string[] a)
    {
        var body = Find(a[0]).playerDeathHead.GetComponent<Rigidbody>();
        var target = enemies[a[1]].GetComponentInChildren<EnemyRigidbody>().transform.position;
        float speed = F(a[2]);
        body.position = target + Vector3.back * (0.98f + speed * Time.fixedDeltaTime);
        body.isKinematic = false;
        body.linearVelocity = Vector3.forward * speed;
        Frame();
        // The stand-in's physics has no floor: the head is laid to rest where it hit.
        body.linearVelocity = Vector3.zero;
        body.isKinematic = true;
        Frame();
    }

    /// <summary>`overcharge NAME`: the enemy the player holds overcharges the grab and knocks the player back.</summary>
    [Command("overcharge")] void OverchargeCommand(string[] a)
    {
        var avatar = Find(a[0]);
        avatar.physGrabber.photonView.RPC("PhysGrabOverChargeImpactRPC", RpcTarget.All);
        Frame();
        Console.WriteLine($"[Tumble] {a[0]}: {(avatar.isTumbling ? "tumbling" : "on their feet")}");
    }

    /// <summary>`enemy NAME TYPE X Y Z [HEALTH [KIND]]`: an enemy of that type spawns (KIND a component such as EnemyTick,
    /// EnemyGnome, EnemyBeamer); `enemy NAME`: prints its health and state.</summary>
    void EnemyCommand(string[] a)
    {
        if (a.Length == 1)
        {
            var e = FindEnemy(a[0]).Enemy;
            var h = e.GetComponent<EnemyHealth>();
            Console.WriteLine($"[Enemy] {a[0]}: health {h.healthCurrent}/{h.health}{(h.dead ? " (dead)" : "")}; state {e.CurrentState}");
            return;
        }
        var root = new GameObject("Enemy " + a[0]);
        root.transform.position = At(a, 2);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = a[0];
        var kinds = new List<Type> { typeof(PhotonView), typeof(Enemy), typeof(EnemyHealth), typeof(EnemyStateStunned) };
        if (a.Length > 6) kinds.Add(typeof(EnemyParent).Assembly.GetType(a[6], true));
        var enemyObject = new GameObject("Enable", kinds.ToArray());
        enemyObject.transform.SetParent(root.transform, false);
        var enemy = enemyObject.GetComponent<Enemy>();
        enemy.Type = Enum.Parse<EnemyType>(a[1], true);
        if (a.Length > 5) enemyObject.GetComponent<EnemyHealth>().health = int.Parse(a[5]);
        var body = new GameObject("Rigidbody", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(EnemyRigidbody));
        body.transform.SetParent(root.transform, false);
        body.GetComponent<Rigidbody>().useGravity = false;
        body.GetComponent<PhysGrabObject>().isEnemy = true;
        body.GetComponent<EnemyRigidbody>().grabForceNeeded = new GrabForce { amount = 1f };
        enemies[a[0]] = parent;
        Frame();
    }

    /// <summary>`holding NAME`: prints what the player holds.</summary>
    [Command("holding")] void HoldingCommand(string[] a)
    {
        var held = Find(a[0]).physGrabber.grabbedPhysGrabObject;
        Console.WriteLine($"[Holding] {a[0]}: {(held ? held.name : "nothing")}");
    }

    /// <summary>`battery NAME PERCENT`: the battery of the item the player holds is at PERCENT (spent or charged).</summary>
    [Command("battery")] void BatteryCommand(string[] a)
    {
        var battery = Find(a[0]).physGrabber.grabbedPhysGrabObject?.GetComponent<ItemBattery>() ?? throw new ArgumentException(a[0] + " holds no battery item");
        battery.SetBatteryLife(int.Parse(a[1]));
        Frame();
    }

    /// <summary>`spawn NAME ASSET X Y Z`: an item of the game's catalogue (asset name, `_` for spaces) appears, named NAME.</summary>
    [Command("spawn")] void SpawnCommand(string[] a)
    {
        var item = REPOLib.Modules.Items.AllItems.First(i => i.prefab.ResourcePath == "Items/" + a[1].Replace('_', ' '));
        REPOLib.Modules.Items.SpawnItem(item, At(a, 2), Quaternion.identity).name = a[0];
        Frame();
    }

    PhysGrabObject GrabTarget(string name)
    {
        if (enemies.TryGetValue(name, out var e)) return e.GetComponentInChildren<PhysGrabObject>(true);
        if (name.StartsWith("held:")) return Find(name[5..]).physGrabber.grabbedPhysGrabObject;
        if (name.StartsWith("head:")) return Find(name[5..]).playerDeathHead.GetComponent<PhysGrabObject>();
        return UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).FirstOrDefault(p => p.name.StartsWith(name)) ?? throw new ArgumentException("no object " + name);
    }
}
