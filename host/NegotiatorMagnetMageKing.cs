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
        var point = new GameObject("Extraction Point");
        point.transform.position = new Vector3(20f, 0f, 0f);
        var extraction = point.AddComponent<ExtractionPoint>();
        var room = new GameObject("Room Volume");
        room.transform.SetParent(point.transform, false);
        room.transform.localPosition = Vector3.up;
        room.AddComponent<RoomVolume>().Extraction = true;
        var box = room.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 2f, 4f);
        box.isTrigger = true;
        SetField(extraction, "roomVolume", room);
    }

    /// <summary>`move NAME X Y Z`: the player walks to that point.</summary>
    [Command("move")]
    void Move(string[] a) => Find(a[0]).transform.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3]));

    /// <summary>`valuable VALUE X Y Z`: a valuable worth VALUE lies at that point.</summary>
    [Command("valuable")]
    void Valuable(string[] a)
    {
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

    /// <summary>`point`: prints the first extraction point's state, its haul, the values of the valuables and of the tower's pumpkins.</summary>
    [Command("point")]
    void Point(string[] a)
    {
        var point = UnityEngine.Object.FindObjectOfType<ExtractionPoint>();
        var values = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Select(v => v.dollarValueCurrent.ToString(Inv.InvariantCulture));
        var pumpkins = UnityEngine.Object.FindObjectsOfType<ExtractionHalloweenPumpkin>().Select(p => typeof(ExtractionHalloweenPumpkin).GetField("value", Engine.Flags).GetValue(p));
        Console.WriteLine($"[Point] {point.CurrentState}; haul {point.haulCurrent}/{RoundDirector.instance.haulGoal}; valuables {string.Join(", ", values)}; pumpkins {string.Join(", ", pumpkins)}");
    }

    /// <summary>`upgrade NAME KIND [N]`: the player takes N upgrades of that kind (Health, Stamina, Strength, …).</summary>
    [Command("upgrade")]
    void TakeUpgrade(string[] a)
    {
        var names = new Dictionary<string, string> { ["Stamina"] = "Energy", ["Strength"] = "GrabStrength", ["Range"] = "GrabRange", ["Speed"] = "SprintSpeed", ["Throw"] = "ThrowStrength", ["Launch"] = "TumbleLaunch" };
        var method = typeof(PunManager).GetMethod("UpgradePlayer" + names.GetValueOrDefault(a[1], a[1]));
        method.Invoke(PunManager.instance, new object[] { Find(a[0]).steamID, a.Length > 2 ? int.Parse(a[2]) : 1 });
        Frame();
    }

    /// <summary>`seed N`: the game's random numbers start from seed N.</summary>
    [Command("seed")]
    void Seed(string[] a) => UnityEngine.Random.InitState(int.Parse(a[0]));

    /// <summary>`face NAME EXPRESSION|off`: the player makes an expression (its index or name, e.g. 3 or Crazy) at full strength, or drops every expression.</summary>
    [Command("face")]
    void Face(string[] a)
    {
        var avatar = Find(a[0]);
        var info = new PhotonMessageInfo(avatar.photonView.Owner, PhotonNetwork.ServerTimestamp, avatar.photonView);
        if (a[1] == "off") avatar.PlayerExpressionResetRPC(info);
        else avatar.PlayerExpressionSetRPC(int.TryParse(a[1], out int i) ? i : avatar.playerExpression.expressions.FindIndex(e => e.expressionName == a[1]), 100f, info);
        Frame();
    }

    /// <summary>`pos NAME`: prints where the player or the named object is.</summary>
    [Command("pos")]
    void Pos(string[] a)
    {
        var target = players.TryGetValue(a[0], out var p) ? p.gameObject : GameObject.Find(string.Join(' ', a));
        var v = target.transform.position;
        Console.WriteLine(FormattableString.Invariant($"[Pos] {string.Join(' ', a)}: {v.x:0.00} {v.y:0.00} {v.z:0.00}"));
    }

    /// <summary>`enemy NAME X Y Z [DIFFICULTY]`: an enemy (difficulty 1 to 3) spawns there.</summary>
    [Command("enemy")]
    void EnemyAt(string[] a)
    {
        var parent = new GameObject("Enemy " + a[0]).AddComponent<EnemyParent>();
        parent.enemyName = a[0];
        parent.difficulty = (EnemyParent.Difficulty)(a.Length > 4 ? int.Parse(a[4]) - 1 : 0);
        var enemy = new GameObject("Enemy", typeof(Enemy), typeof(EnemyHealth), typeof(EnemyStateStunned));
        enemy.transform.SetParent(parent.transform, false);
        var body = new GameObject(a[0], typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(EnemyRigidbody));
        body.transform.SetParent(parent.transform, false);
        body.transform.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3]));
        body.GetComponent<Rigidbody>().useGravity = false;
        enemy.GetComponent<Enemy>().CenterTransform = body.transform;
        Frame();
    }

    /// <summary>`enemies`: prints each spawned enemy's state, health, stun time and position.</summary>
    [Command("enemies")]
    void ListEnemies(string[] a)
    {
        foreach (var parent in EnemyDirector.instance.enemiesSpawned.Where(p => p))
        {
            var e = parent.Enemy; var v = e.CenterTransform.position;
            Console.WriteLine(FormattableString.Invariant($"[Enemy] {parent.enemyName}: {e.CurrentState}; health {e.Health.healthCurrent}; stun {e.StateStunned.stunTimer:0.0}; at {v.x:0.00} {v.y:0.00} {v.z:0.00}"));
        }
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
    static PrefabRef Projectile(string path)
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

    /// <summary>The staffs the shop sells (zero gravity, torque) and the star wand valuable, each with its projectile.</summary>
    [World]
    void BuildStaffs()
    {
        AddItem("Item Staff Zero Gravity", "Zero Gravity Staff", Item.ItemKind.staff, SemiFunc.itemVolume.medium, typeof(ItemStaffZeroGravity))
            .prefab.Prefab.GetComponent<ItemStaffZeroGravity>().projectilePrefab = Projectile("Projectiles/Zero Gravity Orb");
        AddItem("Item Staff Torque", "Torque Staff", Item.ItemKind.staff, SemiFunc.itemVolume.medium, typeof(ItemStaffTorque))
            .prefab.Prefab.GetComponent<ItemStaffTorque>().projectilePrefab = Projectile("Projectiles/Torque Orb");
        var wand = new GameObject("Valuable Star Wand", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(ValuableStarWand));
        Engine.MakeAsset(wand);
        wand.GetComponent<ValuableStarWand>().bulletPrefab = Projectile("Projectiles/Star");
        Resources.Assets["Valuables/Valuable Star Wand"] = wand;
        REPOLib.Modules.Valuables.AllValuables.Add(new PrefabRef { ResourcePath = "Valuables/Valuable Star Wand" });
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

    /// <summary>`grab NAME OBJECT`: the player grabs the object (its name's start), `grab NAME` lets go.</summary>
    [Command("grab")]
    void GrabObject(string[] a)
    {
        var grabber = Find(a[0]).physGrabber;
        if (a.Length == 1) grabber.grabbedPhysGrabObject?.GrabEnded(grabber);
        else Named(a.Skip(1)).GetComponent<PhysGrabObject>().GrabStarted(grabber);
        Frame();
    }

    /// <summary>`use NAME`: the player uses the staff they hold; it fires its projectile, and the
    /// host prints how long the projectile's effect lasts.</summary>
    [Command("use")]
    void Use(string[] a)
    {
        var avatar = Find(a[0]);
        var staff = avatar.physGrabber.grabbedPhysGrabObject.gameObject;
        var prefab = staff.GetComponent<ItemStaffZeroGravity>()?.projectilePrefab ?? staff.GetComponent<ItemStaffTorque>()?.projectilePrefab;
        var shot = UnityEngine.Object.Instantiate(prefab.Prefab, staff.transform.position + avatar.transform.forward, Quaternion.identity).GetComponent<SlowProjectile>();
        shot.SetSpawner(staff);
        shot.Launch(avatar.transform.forward);
        Console.WriteLine(FormattableString.Invariant($"[Use] {avatar.playerName}: {staff.name} fires; effect lasts {shot.GetComponentInChildren<SemiAreaOfEffect>().affectTimeMax:0.0} s"));
        Frame();
    }

    /// <summary>`hurt NAME N`: the player takes N damage (and dies at 0 health).</summary>
    [Command("hurt")]
    void HurtByGame(string[] a) { Find(a[0]).playerHealth.Hurt(int.Parse(a[1]), false); Frame(); }

    /// <summary>Melee weapons the shop sells: an iron sledge hammer and a baseball bat, each striking for 20.</summary>
    [World]
    void BuildMeleeWeapons()
    {
        foreach (var (asset, name) in new[] { ("Item Melee Sledge Hammer", "Sledge Hammer"), ("Item Melee Baseball Bat", "Baseball Bat") })
        {
            var prefab = AddItem(asset, name, Item.ItemKind.melee, SemiFunc.itemVolume.large, typeof(ItemMelee)).prefab.Prefab;
            var hurt = new GameObject("Hurt Collider", typeof(BoxCollider), typeof(HurtCollider));
            hurt.transform.SetParent(prefab.transform, false);
            hurt.GetComponent<HurtCollider>().enemyDamage = 20;
            hurt.SetActive(false);
            Engine.MakeAsset(prefab);
        }
    }

    /// <summary>`hit NAME ENEMY`: the weapon the player holds strikes the enemy, and the host prints the enemy's health.</summary>
    [Command("hit")]
    void StrikeEnemy(string[] a)
    {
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

    /// <summary>`items`: prints the names of the items lying in the level.</summary>
    [Command("items")]
    void Items(string[] a) =>
        Console.WriteLine("[Items] " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Select(i => i.gameObject.name)));

    /// <summary>`tower`: a second extraction point at (40,0,0) with a Halloween tower: a 4×0.2×4 floor, beams and pumpkin prefabs.</summary>
    [Command("tower")]
    void Tower(string[] a)
    {
        var point = new GameObject("Tower Point");
        point.SetActive(false);
        point.transform.position = new Vector3(40f, 0f, 0f);
        var extraction = point.AddComponent<ExtractionPoint>();
        var room = new GameObject("Room Volume");
        room.transform.SetParent(point.transform, false);
        room.transform.localPosition = Vector3.up;
        room.AddComponent<RoomVolume>().Extraction = true;
        var box = room.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 2f, 4f);
        box.isTrigger = true;
        SetField(extraction, "roomVolume", room);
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
