// Host parts for the Negotiator, Magnet, Mage and King: an extraction point with its room volume,
// valuables, players moving and making faces, and the other game events these roles act on.
using Photon.Pun;
using UnityEngine;
using Inv = System.Globalization.CultureInfo;

namespace GuestMedic.Host;

public sealed partial class Host
{
    static float Num(string s) => float.Parse(s, Inv.InvariantCulture);

    static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, Engine.Flags).SetValue(target, value);

    /// <summary>The level's extraction point at (20,0,0): a 4×2×4 room volume, a quota of 1000.</summary>
    [World]
    void BuildExtractionPoint()
    {
        RoundDirector.instance.haulGoal = 1000;
        ExtractionPointAt("Extraction Point", new Vector3(20f, 0f, 0f), true);
    }

    /// <summary>An extraction point with its 4×2×4 room volume; an inactive one wakes when the caller activates it.</summary>
    ExtractionPoint ExtractionPointAt(string name, Vector3 position, bool active)
    {
        var point = new GameObject(name);
        point.SetActive(active);
        point.transform.position = position;
        var extraction = point.AddComponent<ExtractionPoint>();
        var room = new GameObject("Room Volume");
        room.transform.SetParent(point.transform, false);
        room.transform.localPosition = Vector3.up;
        room.AddComponent<RoomVolume>().Extraction = true;
        var box = room.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 2f, 4f);
        box.isTrigger = true;
        SetField(extraction, "roomVolume", room);
        return extraction;
    }

    /// <summary>`move NAME X Y Z`: the player walks to that point.</summary>
    [Command("move")]
    void Move(string[] a) => Find(a[0]).transform.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3]));

    /// <summary>`valuable VALUE X Y Z`: a valuable worth VALUE lies at that point; `valuable NAME SIZE VALUE X Y Z`: a
    /// named valuable of that size (Tiny, Small, Medium, Big, …).</summary>
    [Command("valuable")]
    void Valuable(string[] a)
    {
        if (!float.TryParse(a[0], out _)) { ValuableCommand(a); return; }
        var go = new GameObject("Valuable " + a[0]);
        go.transform.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3]));
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        go.AddComponent<PhysGrabObject>();
        var valuable = go.AddComponent<ValuableObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        valuable.DollarValueSetRPC(Num(a[0]));
        Frame();
    }

    /// <summary>`extract`: a player presses the extraction points' buttons.</summary>
    [Command("extract")]
    void Extract(string[] a) { foreach (var point in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()) point.ButtonPress(); Frame(); }

    /// <summary>`point`: prints the first extraction point's state, its haul, the run's currency, the values of the valuables
    /// and of the tower's pumpkins; `point X Y Z GOAL`: an extraction point (a 4 m room) with haul goal GOAL.</summary>
    [Command("point")]
    void Point(string[] a)
    {
        if (a.Length > 0) { PointCommand(a); return; }
        var point = UnityEngine.Object.FindObjectOfType<ExtractionPoint>();
        var values = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Select(v => v.dollarValueCurrent.ToString(Inv.InvariantCulture));
        var pumpkins = UnityEngine.Object.FindObjectsOfType<ExtractionHalloweenPumpkin>().Select(p => typeof(ExtractionHalloweenPumpkin).GetField("value", Engine.Flags).GetValue(p));
        Console.WriteLine($"[Point] {point.CurrentState}; haul {point.haulCurrent}/{RoundDirector.instance.haulGoal}; currency {SemiFunc.StatGetRunCurrency()}; valuables {string.Join(", ", values)}; pumpkins {string.Join(", ", pumpkins)}");
    }

    /// <summary>`pos NAME`: prints where the player or the named object is.</summary>
    [Command("pos")]
    void Pos(string[] a)
    {
        var target = players.TryGetValue(a[0], out var p) ? p.gameObject : GameObject.Find(string.Join(' ', a));
        var v = target.transform.position;
        Console.WriteLine(FormattableString.Invariant($"[Pos] {string.Join(' ', a)}: {v.x:0.00} {v.y:0.00} {v.z:0.00}"));
    }

    /// <summary>`wall X Y Z SX SY SZ`: a solid static box of that size stands there.</summary>
    [Command("wall")]
    void Wall(string[] a)
    {
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(Num(a[0]), Num(a[1]), Num(a[2]));
        wall.AddComponent<BoxCollider>().size = new Vector3(Num(a[3]), Num(a[4]), Num(a[5]));
    }

    /// <summary>A slow projectile the game spawns by path: a small ball that flies and bursts on contact.</summary>
    internal static PrefabRef Projectile(string path)
    {
        var shot = new GameObject(path.Split('/').Last());
        Engine.MakeAsset(shot);
        shot.AddComponent<PhotonView>();
        shot.AddComponent<Rigidbody>().useGravity = false;
        shot.AddComponent<SphereCollider>().isTrigger = true;
        shot.AddComponent<SlowProjectile>();
        var area = new GameObject("Area Of Effect").AddComponent<SemiAreaOfEffect>();
        area.transform.SetParent(shot.transform, false);
        area.affectTimeMin = area.affectTimeMax = 5f;
        Engine.MakeAsset(shot);
        Resources.Assets[path] = shot;
        return new PrefabRef { ResourcePath = path };
    }

    /// <summary>The star wand valuable, with its projectile.</summary>
    [World]
    void BuildStaffs()
    {
        var wand = new GameObject("Valuable Star Wand", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(ValuableStarWand));
        wand.GetComponent<ValuableStarWand>().bulletPrefab = Projectile("Projectiles/Star");
        AddValuable(wand);
    }

    /// <summary>The scene object whose name starts with the given words (an item's prefab name, an enemy's name).</summary>
    static GameObject Named(IEnumerable<string> words)
    {
        string name = string.Join(' ', words);
        return UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith(name))
            ?? throw new ArgumentException("no object " + name);
    }

    /// <summary>`item X Y Z ASSET`: the item with that asset name (e.g. Item Staff Torque) is spawned there.</summary>
    [Command("item")]
    void SpawnItem(string[] a)
    {
        var item = REPOLib.Modules.Items.AllItems.First(i => i.name == string.Join(' ', a.Skip(3)));
        REPOLib.Modules.Items.SpawnItem(item, new Vector3(Num(a[0]), Num(a[1]), Num(a[2])), Quaternion.identity).GetComponent<Rigidbody>().useGravity = false;
        Frame();
    }

    /// <summary>`use NAME`: the player uses the item they hold: a staff fires its projectile, and the
    /// host prints how long the projectile's effect lasts; another item is switched on or off.</summary>
    [Command("use")]
    void Use(string[] a)
    {
        var avatar = Find(a[0]);
        var staff = avatar.physGrabber.grabbedPhysGrabObject.gameObject;
        var prefab = staff.GetComponent<ItemStaffZeroGravity>()?.projectilePrefab ?? staff.GetComponent<ItemStaffTorque>()?.projectilePrefab;
        if (prefab == null) { ToggleHeld(a); return; }
        var shot = UnityEngine.Object.Instantiate(prefab.Prefab, staff.transform.position + avatar.transform.forward, Quaternion.identity).GetComponent<SlowProjectile>();
        shot.SetSpawner(staff);
        shot.Launch(avatar.transform.forward);
        Console.WriteLine(FormattableString.Invariant($"[Use] {avatar.playerName}: {staff.name} fires; effect lasts {shot.GetComponentInChildren<SemiAreaOfEffect>().affectTimeMax:0.0} s"));
        Frame();
    }

    /// <summary>`hit NAME ENEMY`: the weapon the player holds strikes the enemy, and the host prints the enemy's health;
    /// `hit NAME`: the melee item the player holds lands a swing.</summary>
    [Command("hit")]
    void StrikeEnemy(string[] a)
    {
        if (a.Length < 2) { HeldSwingLands(a); return; }
        var hurt = Find(a[0]).physGrabber.grabbedPhysGrabObject.GetComponentInChildren<HurtCollider>(true);
        var enemy = EnemyDirector.instance.enemiesSpawned.First(p => p.enemyName == a[1]).Enemy;
        hurt.EnemyHurt(enemy);
        Console.WriteLine($"[Hit] {a[0]} hits {a[1]}: health {enemy.Health.healthCurrent}");
        Frame();
    }

    /// <summary>`shop`: the level is won and the run goes to the shop: a keeper and two shelves (medium, large)
    /// stocked from the game's item catalogue.</summary>
    [Command("shop")]
    void Shop(string[] a)
    {
        foreach (var item in REPOLib.Modules.Items.AllItems) StatsManager.instance.itemDictionary[item.name] = item;
        RunManager.instance.ChangeLevel(true, false);
        new GameObject("Shop Keeper").AddComponent<ShopKeeper>();
        ShopManager.instance.GetAllItemsFromStatsManager();
        int count = 0;
        foreach (var (volume, x) in new[] { (SemiFunc.itemVolume.medium, 5f), (SemiFunc.itemVolume.large, 7f) })
        {
            var shelf = new GameObject("Shelf " + volume).AddComponent<ItemVolume>();
            shelf.itemVolume = volume;
            shelf.transform.position = new Vector3(x, 1f, 5f);
            PunManager.instance.SpawnShopItem(shelf, ShopManager.instance.potentialItems, ref count);
        }
        Frames(10);
    }

    /// <summary>`show NAME`: the player shows the item they hold to the shop keeper, and the host prints the keeper's verdict.</summary>
    [Command("show")]
    void Show(string[] a)
    {
        var avatar = Find(a[0]);
        var keeper = UnityEngine.Object.FindObjectOfType<ShopKeeper>();
        keeper.ItemReact(avatar.physGrabber.grabbedPhysGrabObject, avatar);
        int verdict = (int)typeof(ShopKeeper).GetField("verdict", Engine.Flags).GetValue(keeper);
        Console.WriteLine($"[Keeper] {a[0]}: {(verdict == 0 ? "discount" : "no discount")}");
    }

    /// <summary>`tower`: a second extraction point at (40,0,0) with a Halloween tower: a 4×0.2×4 floor, beams and pumpkin prefabs.</summary>
    [Command("tower")]
    void Tower(string[] a)
    {
        var extraction = ExtractionPointAt("Tower Point", new Vector3(40f, 0f, 0f), false);
        var point = extraction.gameObject;
        var floor = new GameObject("Extraction Floor");
        floor.transform.SetParent(point.transform, false);
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.size = new Vector3(4f, 0.2f, 4f);
        var tower = point.AddComponent<ExtractionHalloweenTower>();
        SetField(tower, "extractionFloor", floorBox);
        SetField(tower, "beams", point.AddComponent<ExtractionHalloweenBeams>());
        foreach (var (field, size) in new[] { ("smallPumpkin", 0.5f), ("mediumPumpkin", 0.8f), ("bigPumpkin", 1.2f) })
        {
            var pumpkin = new GameObject("Pumpkin " + field, typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(ExtractionHalloweenPumpkin));
            pumpkin.GetComponent<BoxCollider>().size = Vector3.one * size;
            pumpkin.GetComponent<Rigidbody>().useGravity = false;
            Engine.MakeAsset(pumpkin);
            Resources.Assets["Valuables/" + field] = pumpkin;
            SetField(tower, field, new PrefabRef { ResourcePath = "Valuables/" + field });
        }
        point.SetActive(true);
        Frame();
    }
}
