// Host commands and world parts for the Trader, Rider and Influencer jobs.
using System.Globalization;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>A scooter (a vehicle item) parked at (20, 0, 20): one seat and three hurt colliders that hit
    /// enemies for 10, 20 and 30.</summary>
    [World]
    void TriBuildScooter()
    {
        var item = AddItem("Item Vehicle Scooter", "Scooter", Item.ItemKind.cart, SemiFunc.itemVolume.large, typeof(ItemVehicle));
        var scooter = UnityEngine.Object.Instantiate(item.prefab.Prefab);
        scooter.transform.position = new Vector3(20f, 0f, 20f);
        var vehicle = scooter.GetComponent<ItemVehicle>();
        var parts = new HurtCollider[3];
        for (int i = 0; i < 3; i++)
        {
            var part = new GameObject("Hurt Collider " + i, typeof(BoxCollider), typeof(HurtCollider));
            part.GetComponent<BoxCollider>().isTrigger = true;
            parts[i] = part.GetComponent<HurtCollider>();
            parts[i].enemyDamage = 10 * (i + 1);
            parts[i].playerLogic = false;
            part.transform.SetParent(scooter.transform, false);
            part.transform.localPosition = Vector3.forward * (0.5f + 3f * i);
        }
        (vehicle.hurtColliderSmall, vehicle.hurtColliderMedium, vehicle.hurtColliderBig) = (parts[0], parts[1], parts[2]);
    }

    /// <summary>`ride NAME [ENEMY]`: the player mounts the scooter's seat (NAME `-` gets off); with ENEMY the
    /// scooter drives into that enemy (its small hurt collider first) and the enemy's health is printed.</summary>
    [Command("ride")]
    void TriRide(string[] a)
    {
        var vehicle = UnityEngine.Object.FindObjectOfType<ItemVehicle>();
        var seat = vehicle.seats[0];
        seat.seatedPlayer = a[0] == "-" ? null : Find(a[0]);
        seat.mountFinishTimer = 0f;
        seat.reachedFirstMount = seat.seatedPlayer;
        Frame();
        if (a.Length < 2) return;
        var enemy = FindEnemy(a[1]);
        vehicle.transform.position = enemy.Enemy.transform.position - Vector3.forward * 0.5f;
        Frames(2);
        vehicle.transform.position = new Vector3(20f, 0f, 20f);
        Frame();
        Console.WriteLine("Enemy " + a[1] + " health " + enemy.GetComponentInChildren<EnemyHealth>().healthCurrent);
    }

    /// <summary>A cart at (0, 0, -20) facing +z: a solid box with its "inCart" compartment (a trigger box).</summary>
    [World]
    void TriBuildCart()
    {
        var cart = new GameObject("Cart", typeof(BoxCollider), typeof(Rigidbody), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector), typeof(PhysGrabCart));
        cart.transform.position = new Vector3(0f, 0f, -20f);
        cart.GetComponent<Rigidbody>().useGravity = false;
        var inside = new GameObject("In Cart", typeof(BoxCollider));
        inside.GetComponent<BoxCollider>().isTrigger = true;
        inside.transform.SetParent(cart.transform, false);
        cart.GetComponent<PhysGrabCart>().inCart = inside.transform;
    }

    /// <summary>`cart NAME DX DZ [SECONDS]`: the player climbs into the cart, grabs it and, riding in it, pulls
    /// (DX, DZ) metres ahead of the grab point for SECONDS (1); then lets go and the cart's speed and place print.</summary>
    [Command("cart")]
    void TriCart(string[] a)
    {
        var avatar = Find(a[0]);
        var cart = GameObject.Find("Cart");
        var rb = cart.GetComponent<Rigidbody>();
        var pull = new Vector3(float.Parse(a[1], CultureInfo.InvariantCulture), 0f, float.Parse(a[2], CultureInfo.InvariantCulture));
        avatar.transform.position = cart.transform.position;
        Grab(new[] { a[0], "Cart" });
        var grabber = avatar.physGrabber;
        // The stand-in grabber keeps no grab point of its own: the cart's middle, where the player holds it, serves.
        grabber.physGrabPoint = cart.transform;
        float end = Time.time + (a.Length > 3 ? float.Parse(a[3], CultureInfo.InvariantCulture) : 1f);
        Vector3 speed = Vector3.zero;
        while (Time.time < end)
        {
            grabber.physGrabPointPullerPosition = grabber.physGrabPoint.position + pull;
            Frame();
            speed = rb.linearVelocity;
            avatar.transform.position = cart.transform.position;
        }
        LetGo(grabber);
        grabber.physGrabPoint = null;
        rb.linearVelocity = Vector3.zero;
        Frame();
        Console.WriteLine("Cart speed " + speed.magnitude.ToString("0.0", CultureInfo.InvariantCulture) + " m/s; at z " + cart.transform.position.z.ToString("0.0", CultureInfo.InvariantCulture));
    }

    /// <summary>`energy [N]`: the local player's stamina drops to N (as after sprinting), then is printed.</summary>
    [Command("energy")]
    void TriEnergy(string[] a)
    {
        var controller = PlayerController.instance;
        if (a.Length > 0) controller.EnergyCurrent = float.Parse(a[0], CultureInfo.InvariantCulture);
        Frame();
        Console.WriteLine("Stamina " + controller.EnergyCurrent.ToString(CultureInfo.InvariantCulture) + "/" + controller.EnergyStart.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The Semibot Walkies box, which opens into a linked pair of walkie-talkies.</summary>
    [World]
    void TriBuildWalkies()
    {
        var walkie = AddItem("Item Walkie Talkie", "Walkie Talkie", Item.ItemKind.item, SemiFunc.itemVolume.small, typeof(ItemEquippable), typeof(ItemWalkieTalkie));
        AddItem("Item Walkie Box", "Semibot Walkies", Item.ItemKind.item, SemiFunc.itemVolume.medium, typeof(ItemWalkieBox))
            .prefab.Prefab.GetComponent<ItemWalkieBox>().walkieTalkiePrefab = walkie.prefab.Prefab;
    }

    /// <summary>`target ENEMY`: prints whom the enemy targets (its shared target, and its own part's).</summary>
    [Command("target")]
    void TriTarget(string[] a)
    {
        var enemy = FindEnemy(a[0]).Enemy;
        var own = enemy.GetComponents<Component>().Select(c => (c.GetType().GetField("targetPlayer", Engine.Flags) ?? c.GetType().GetField("playerTarget", Engine.Flags))?.GetValue(c) as PlayerAvatar).FirstOrDefault(p => p);
        Console.WriteLine("Enemy " + a[0] + " targets " + (enemy.TargetPlayerAvatar ? enemy.TargetPlayerAvatar.playerName : "nobody") + "; own target " + (own ? own.playerName : "nobody"));
    }
}
