// Host commands and world parts for the Sonic, Gunslinger and Shaman jobs: rolling, enemy orbs and
// throws, walls, the moon level, deaths and moves, the Human Gun and the truck's charging station.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>`roll NAME [SPEED|off]`: the player tumbles, rolling forward (+z) at SPEED m/s (0); `off` gets up.</summary>
    [Command("roll")]
    void SgsRoll(string[] args)
    {
        var avatar = Find(args[0]);
        var tumble = avatar.tumble;
        var body = tumble.GetComponent<Rigidbody>();
        // The body tumbles from where the player stands; the host's physics holds nothing up, so
        // it keeps that height.
        body.useGravity = false;
        tumble.transform.position = avatar.transform.position;
        bool off = args.Length > 1 && args[1] == "off";
        tumble.TumbleRequest(!off, true);
        body.linearVelocity = off ? Vector3.zero : Vector3.forward * (args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 0f);
        Frame();
    }

    /// <summary>The valuable box item, which absorbs valuables put inside it.</summary>
    [World]
    void SgsBuildValuableBox() => CatalogueItem("Item Valuable Box", "Valuable Box", Item.ItemKind.cart, typeof(ItemValuableBox));

    /// <summary>`enemyorb NAME DISTANCE [VALUE]`: an enemy's orb ($1000) that can explode floats at waist height DISTANCE m ahead (+z) of the player; 0 touches the player.</summary>
    [Command("enemyorb")]
    void SgsEnemyOrb(string[] args)
    {
        var avatar = Find(args[0]);
        var orb = new GameObject("Enemy Valuable", typeof(PhotonView), typeof(Rigidbody), typeof(SphereCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector));
        orb.transform.position = avatar.transform.position + Vector3.up * 0.5f + Vector3.forward * float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
        orb.GetComponent<Rigidbody>().useGravity = false;
        orb.GetComponent<SphereCollider>().radius = 0.2f;
        var value = orb.GetComponent<ValuableObject>();
        value.dollarValueOriginal = value.dollarValueCurrent = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 1000f;
        var explosion = new GameObject("Explosion", typeof(SphereCollider), typeof(HurtCollider));
        explosion.transform.SetParent(orb.transform, false);
        explosion.SetActive(false);
        var valuable = orb.AddComponent<EnemyValuable>();
        valuable.hasExplosion = true;
        valuable.enemyValuableExplosion = explosion;
        Frame();
    }

    PhysGrabObject SgsNearest(PlayerAvatar avatar) => UnityEngine.Object.FindObjectsOfType<PhysGrabObject>()
        .Where(p => p.GetComponent<ValuableObject>() && p.gameObject.activeInHierarchy).OrderBy(p => Vector3.Distance(p.transform.position, avatar.transform.position)).FirstOrDefault();

    /// <summary>`grasp NAME`: the player grabs the nearest valuable.</summary>
    [Command("grasp")]
    void SgsGrasp(string[] args) { var avatar = Find(args[0]); SgsNearest(avatar).GrabStarted(avatar.physGrabber); Frame(); }

    /// <summary>`fling NAME SPEED`: the valuable nearest the player flies forward (+z) at SPEED m/s for a second, then stops.</summary>
    [Command("fling")]
    void SgsFling(string[] args)
    {
        var orb = SgsNearest(Find(args[0]));
        orb.rb.linearVelocity = Vector3.forward * float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
        Frames(50);
        if (orb) orb.rb.linearVelocity = Vector3.zero;
    }

    /// <summary>`valuables`: prints each valuable's value.</summary>
    [Command("valuables")]
    void SgsValuables(string[] args)
    {
        foreach (var v in UnityEngine.Object.FindObjectsOfType<ValuableObject>()) Console.WriteLine($"[Valuable] {v.name}: ${v.dollarValueCurrent}");
    }

    /// <summary>`moon N`: the run has reached moon level N (the Shaman's detonation needs 4, the role text's level 20).</summary>
    [Command("moon")]
    void SgsMoon(string[] args) { RunManager.instance.moonLevel = int.Parse(args[0]); Frame(); }

    /// <summary>`slay NAME`: an enemy kills the player; the death head drops where he stood.</summary>
    [Command("slay")]
    void SgsSlay(string[] args)
    {
        var avatar = Find(args[0]);
        avatar.PlayerDeath(0);
        // The host's physics holds nothing up, so the head stays where it fell.
        avatar.playerDeathHead.GetComponent<Rigidbody>().useGravity = false;
        Frame();
    }

    /// <summary>`goto NAME X Z`: the player (or his death head, once dead) moves to that point.</summary>
    [Command("goto")]
    void SgsGoto(string[] args)
    {
        var avatar = Find(args[0]);
        var point = new Vector3(float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture), 0f, float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture));
        (avatar.deadSet ? avatar.playerDeathHead.transform : avatar.transform).position = point;
        Frame();
    }

    /// <summary>The Human Gun, a revolver that fires on its battery.</summary>
    [World]
    void SgsBuildHumanGun() => CatalogueItem("Item Gun Human", "Human Gun", Item.ItemKind.gun,
        typeof(ItemToggle), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemGun), typeof(ItemGunRevolver));

    /// <summary>The truck's charging station.</summary>
    [World]
    void SgsBuildChargingStation()
    {
        var station = new GameObject("Charging Station", typeof(PhotonView), typeof(ChargingStation));
        station.transform.position = new Vector3(0f, 0f, -20f);
    }

    /// <summary>`guns`: prints each gun: its name, battery, loaded rounds, state, aim point and who has it equipped or holds it.</summary>
    [Command("guns")]
    void SgsGuns(string[] args)
    {
        foreach (var gun in UnityEngine.Object.FindObjectsOfType<ItemGun>())
        {
            var equip = gun.GetComponent<ItemEquippable>();
            var owner = equip ? equip.GetOwnerPlayerAvatar() : null;
            var revolver = gun.GetComponent<ItemGunRevolver>();
            int chambers = revolver ? (int)typeof(ItemGunRevolver).GetField("loadedChambers", Engine.Flags).GetValue(revolver) : 0;
            Console.WriteLine($"[Gun] {typeof(ItemAttributes).GetField("instanceName", Engine.Flags).GetValue(gun.GetComponent<ItemAttributes>()) ?? gun.name}: battery {gun.GetComponent<ItemBattery>().batteryLife:0.#}%, rounds {System.Numerics.BitOperations.PopCount((uint)chambers)}, "
                + $"{typeof(ItemGun).GetField("stateCurrent", Engine.Flags).GetValue(gun)}, aiming at {typeof(ItemGun).GetField("aimTarget", Engine.Flags).GetValue(gun)}" + (equip && equip.IsEquipped() ? $", equipped by {owner?.playerName}" : "")
                + string.Concat(gun.GetComponent<PhysGrabObject>().playerGrabbing.Select(g => ", held by " + g.playerAvatar?.playerName)));
        }
    }

    /// <summary>`fire NAME COUNT SECONDS`: the player holds the gun he carries up in front of him, along his view, and
    /// pulls its trigger COUNT times, SECONDS apart; then half a second passes.</summary>
    [Command("fire")]
    void SgsFire(string[] args)
    {
        var avatar = Find(args[0]);
        var gun = avatar.physGrabber.grabbedPhysGrabObject;
        gun.rb.useGravity = false;
        var toggle = gun.GetComponent<ItemToggle>();
        int frames = Math.Max(1, (int)Math.Round(float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) / Time.fixedDeltaTime));
        for (int i = 0; i < int.Parse(args[1]); i++)
        {
            gun.Teleport(avatar.transform.position + avatar.transform.forward * 0.6f, avatar.transform.rotation);
            toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
            Frames(frames);
        }
        Frames(25);
    }

    /// <summary>`spin NAME SECONDS [up]`: the player turns the gun he holds end over end for that long: its muzzle turns downward, or with `up` upward.</summary>
    [Command("spin")]
    void SgsSpin(string[] args)
    {
        var grabber = Find(args[0]).physGrabber;
        grabber.isRotating = true;
        grabber.mouseTurningVelocity = new Vector3(0f, args.Length > 2 && args[2] == "up" ? -5f : 5f, 0f);
        Frames((int)Math.Ceiling(float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) / Time.fixedDeltaTime));
        grabber.isRotating = false;
        grabber.mouseTurningVelocity = Vector3.zero;
        Frame();
    }

    /// <summary>`station`: prints the charge left in the truck's charging station.</summary>
    [Command("station")]
    void SgsStation(string[] args)
    {
        var station = ChargingStation.instance;
        Console.WriteLine($"[Station] charge {(float)typeof(ChargingStation).GetField("chargeFloat", Engine.Flags).GetValue(station) * 100f:0.##}%, segment {typeof(ChargingStation).GetField("chargeSegmentCurrent", Engine.Flags).GetValue(station)}");
    }

    /// <summary>`complete [failed]`: the level is completed and the truck leaves for the shop; `failed`: the level is lost.</summary>
    [Command("complete")]
    void SgsComplete(string[] args)
    {
        bool failed = args.Length > 0 && args[0] == "failed";
        RunManager.instance.ChangeLevel(!failed, failed, RunManager.ChangeLevelType.Normal);
        Frame();
    }

    /// <summary>`money [N]`: the team's shared money becomes $N thousand (as hauls bring it in); prints it.</summary>
    [Command("money")]
    void SgsMoney(string[] args)
    {
        if (args.Length > 0) SemiFunc.StatSetRunCurrency(int.Parse(args[0]));
        Console.WriteLine($"[Money] ${SemiFunc.StatGetRunCurrency()}k");
    }
}
