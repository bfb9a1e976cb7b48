// Host part for the Medic, Mechanic and Tank: the game's healing drone and baseball bat in the
// item catalogue, valuables and a propane trap in the level, and the game events those roles' jobs
// hook (a player dying, grabbing, making a face, using an item, being hurt, an object's impact, a
// trap set off, a death pit touched).
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>The game's healing drone: a battery drone that heals the players near it while switched on.</summary>
    [World]
    void BuildHealingDrone()
    {
        var drone = AddItem("Item Drone Heal", "Healing Drone", Item.ItemKind.item, SemiFunc.itemVolume.small,
            typeof(ItemDrone), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemDroneHeal));
        drone.prefab.Prefab.GetComponent<Rigidbody>().useGravity = false; // the level has no floor to land on
    }

    PhysGrabObject GrabbableNamed(string what) =>
        players.TryGetValue(what, out var owner) ? owner.playerDeathHead.GetComponent<PhysGrabObject>()
        : what == "drone" ? UnityEngine.Object.FindObjectsOfType<ItemDroneHeal>().Select(d => d.GetComponent<PhysGrabObject>()).FirstOrDefault()
        : GameObject.Find(what)?.GetComponent<PhysGrabObject>() ?? throw new ArgumentException("nothing to grab named " + what);

    /// <summary>The player switches the item they hold on or off: `use NAME` on an item that is no staff.</summary>
    void ToggleHeld(string[] a)
    {
        var avatar = Find(a[0]);
        var toggle = avatar.physGrabber.grabbedPhysGrabObject ? avatar.physGrabber.grabbedPhysGrabObject.GetComponent<ItemToggle>() : null;
        if (toggle) toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
        else Console.WriteLine("[Host] " + avatar.playerName + " holds nothing to use");
        Frame();
    }

    /// <summary>`drone`: prints the healing drones: where, battery, who holds or carries them.</summary>
    [Command("drone")]
    void PrintHealingDrones(string[] a)
    {
        foreach (var drone in UnityEngine.Object.FindObjectsOfType<ItemDroneHeal>())
        {
            var phys = drone.GetComponent<PhysGrabObject>();
            var equip = drone.GetComponent<ItemEquippable>();
            Console.WriteLine($"[Drone] battery {drone.GetComponent<ItemBattery>().batteryLife:0.#}; on {drone.GetComponent<ItemToggle>().toggleState}; "
                + $"held by {string.Join(",", phys.playerGrabbing.Select(g => g.playerAvatar.playerName))}; "
                + (equip.IsEquipped() ? "in inventory of " + equip.GetOwnerPlayerAvatar()?.playerName : "not in inventory") + $"; at {drone.transform.position}");
        }
    }

    /// <summary>A baseball bat lying in the level as "bat", behind the players, touching none of them.</summary>
    [World]
    void BuildBaseballBat()
    {
        var bat = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Items/Item Melee Baseball Bat"), new Vector3(1f, 0f, -1.2f), Quaternion.identity);
        bat.name = "bat";
        bat.GetComponent<Rigidbody>().useGravity = false;
    }

    /// <summary>`loot NAME VALUE`: a valuable worth VALUE lies in the level as NAME.</summary>
    [Command("loot")]
    void ValuableLies(string[] a)
    {
        var go = new GameObject(a[0], typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector));
        go.GetComponent<Rigidbody>().useGravity = false;
        go.transform.position = new Vector3(0f, 0f, 3f);
        go.GetComponent<ValuableObject>().DollarValueSetRPC(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture));
        Frame();
    }

    /// <summary>`bump NAME SPEED`: the object hits the level at SPEED m/s; prints a valuable's value.</summary>
    [Command("bump")]
    void ObjectBumps(string[] a)
    {
        var target = GameObject.Find(a[0]);
        var wall = GameObject.Find("Wall") ?? new GameObject("Wall", typeof(BoxCollider));
        target.GetComponent<PhysGrabObjectImpactDetector>().OnCollisionStay(new Collision { collider = wall.GetComponent<Collider>(), relativeVelocity = Vector3.forward * float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) });
        Frame();
        PrintValuable(target);
    }

    /// <summary>`value NAME`: prints the valuable's value.</summary>
    [Command("value")]
    void PrintValue(string[] a) => PrintValuable(GameObject.Find(a[0]));

    static void PrintValuable(GameObject target)
    {
        var valuable = target ? target.GetComponent<ValuableObject>() : null;
        Console.WriteLine(valuable ? $"[Value] {target.name}: {valuable.dollarValueCurrent:0.##}/{valuable.dollarValueOriginal:0.##}" : "[Value] gone");
    }

    /// <summary>`trap NAME`: a propane tank trap lies in the level as NAME, next to the host; once set off its fire hurts the players within 2 m.</summary>
    [Command("trap")]
    void PropaneTrapLies(string[] a)
    {
        var go = new GameObject(a[0], typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject));
        go.GetComponent<Rigidbody>().useGravity = false;
        go.transform.position = new Vector3(0f, 0f, 1f);
        var trap = go.AddComponent<PropaneTankTrap>();
        var fire = new GameObject("Fire", typeof(SphereCollider));
        fire.transform.SetParent(go.transform, false);
        fire.GetComponent<SphereCollider>().radius = 2f;
        trap.hurtCollider = fire.AddComponent<HurtCollider>();
        trap.hurtCollider.playerDamage = 25;
        trap.hurtCollider.enabled = false;
        Frame();
    }

    /// <summary>`trigger NAME`: a player sets the trap off; a frame later prints whether it is active.</summary>
    [Command("trigger")]
    void TrapIsSetOff(string[] a)
    {
        var trap = GameObject.Find(a[0]).GetComponent<Trap>();
        trap.TrapActivateSync();
        Frames(2);
        Console.WriteLine($"[Trap] {a[0]}: active {trap.trapActive}");
    }

}
