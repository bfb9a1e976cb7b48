// Host part for the Medic, Mechanic and Tank: the game's healing drone in the item catalogue, and
// the game events those roles' jobs hook (a player dying, grabbing, making a face, using an item,
// being hurt).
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

    /// <summary>`die NAME`: the player dies; their death head drops where they stood.</summary>
    [Command("die")]
    void DieCommand(string[] a) { Find(a[0]).PlayerDeath(-1); Frame(); }

    /// <summary>`grab NAME WHAT`: the player grabs WHAT: a player's name (that player's death head),
    /// `drone` (the healing drone) or the name of an object in the level.</summary>
    [Command("grab")]
    void GrabCommand(string[] a)
    {
        var grabber = Find(a[0]).physGrabber;
        if (grabber.grabbedPhysGrabObject) grabber.ReleaseObject(-1);
        GrabTarget(a[1]).GrabStarted(grabber);
        Frame();
    }

    PhysGrabObject GrabTarget(string what) =>
        players.TryGetValue(what, out var owner) ? owner.playerDeathHead.GetComponent<PhysGrabObject>()
        : what == "drone" ? UnityEngine.Object.FindObjectsOfType<ItemDroneHeal>().Select(d => d.GetComponent<PhysGrabObject>()).FirstOrDefault()
        : GameObject.Find(what)?.GetComponent<PhysGrabObject>() ?? throw new ArgumentException("nothing to grab named " + what);

    /// <summary>`release NAME`: the player lets go of what they hold.</summary>
    [Command("release")]
    void ReleaseCommand(string[] a) { Find(a[0]).physGrabber.ReleaseObject(-1); Frame(); }

    /// <summary>`face NAME INDEX [off]`: the player makes expression INDEX (0 angry … 4 eyes closed), or stops it.</summary>
    [Command("face")]
    void FaceCommand(string[] a)
    {
        var avatar = Find(a[0]);
        if (a.Length > 2 && a[2] == "off") avatar.photonView.RPC("PlayerExpressionStopRPC", RpcTarget.All, int.Parse(a[1]));
        else avatar.photonView.RPC("PlayerExpressionSetRPC", RpcTarget.All, int.Parse(a[1]), 100f);
        Frame();
    }

    /// <summary>`use NAME`: the player switches the item they hold on or off.</summary>
    [Command("use")]
    void UseCommand(string[] a)
    {
        var avatar = Find(a[0]);
        var toggle = avatar.physGrabber.grabbedPhysGrabObject ? avatar.physGrabber.grabbedPhysGrabObject.GetComponent<ItemToggle>() : null;
        if (toggle) toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
        else Console.WriteLine("[Host] " + avatar.playerName + " holds nothing to use");
        Frame();
    }

    /// <summary>`drone`: prints the healing drones: where, battery, who holds or carries them.</summary>
    [Command("drone")]
    void DroneCommand(string[] a)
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

    /// <summary>`hurt NAME DAMAGE [enemy]`: the player takes DAMAGE: from a fall, or from an enemy's hurt collider touching them.</summary>
    [Command("hurt")]
    void HurtCommand(string[] a)
    {
        var avatar = Find(a[0]);
        int damage = int.Parse(a[1]);
        if (a.Length < 3 || a[2] != "enemy") { avatar.playerHealth.Hurt(damage, false); Frame(); return; }
        var enemy = UnityEngine.Object.FindObjectOfType<Enemy>() ?? new GameObject("Enemy", typeof(Enemy), typeof(EnemyHealth)).GetComponent<Enemy>();
        var hit = new GameObject("Enemy Hurt Collider").AddComponent<HurtCollider>();
        hit.transform.position = avatar.transform.position;
        hit.enemyHost = enemy;
        hit.playerDamage = damage;
        hit.PlayerHurt(avatar);
        UnityEngine.Object.Destroy(hit.gameObject);
        Frame();
    }
}
