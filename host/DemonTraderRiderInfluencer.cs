// Host commands and world parts for the DemonLord, Trader, Rider and Influencer jobs.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>The valuable box item, which absorbs valuables put inside it.</summary>
    [World]
    void BuildValuableBox() => AddItem("Item Valuable Box", "Valuable Box", Item.ItemKind.cart, SemiFunc.itemVolume.large, typeof(ItemValuableBox));

    /// <summary>`face NAME INDEX [off]`: the player makes (or stops) the expression of that index.</summary>
    [Command("face")]
    void Face(string[] args)
    {
        var avatar = Find(args[0]);
        int index = int.Parse(args[1]);
        if (args.Length > 2 && args[2] == "off") avatar.PlayerExpressionStopRPC(index, default);
        else avatar.PlayerExpressionSetRPC(index, 100f, default);
        Frame();
    }

    /// <summary>`orb NAME [VALUE]`: an enemy dies next to the player and drops its orb there.</summary>
    [Command("orb")]
    void Orb(string[] args)
    {
        var avatar = Find(args[0]);
        var orb = new GameObject("Enemy Valuable");
        orb.transform.position = avatar.transform.position + avatar.transform.forward * 0.5f + Vector3.up;
        orb.AddComponent<PhotonView>().OwnerActorNr = 0;
        orb.AddComponent<Rigidbody>().useGravity = false;
        orb.AddComponent<SphereCollider>().radius = 0.2f;
        orb.AddComponent<PhysGrabObject>();
        var value = orb.AddComponent<ValuableObject>();
        value.dollarValueOriginal = value.dollarValueCurrent = args.Length > 1 ? float.Parse(args[1]) : 1000f;
        orb.AddComponent<PhysGrabObjectImpactDetector>();
        orb.AddComponent<EnemyValuable>();
        Frame();
    }

    /// <summary>`grab NAME PLAYER`: the player grabs the other player's health grab (their hand).</summary>
    [Command("grab")]
    void Grab(string[] args)
    {
        var grabber = Find(args[0]).physGrabber;
        var grab = Find(args[1]).GetComponentInChildren<StaticGrabObject>(true);
        if (!grab.playerGrabbing.Contains(grabber)) grab.playerGrabbing.Add(grabber);
        Frame();
    }

    /// <summary>`release NAME`: the player lets go of whatever he holds.</summary>
    [Command("release")]
    void Release(string[] args)
    {
        var grabber = Find(args[0]).physGrabber;
        foreach (var grab in UnityEngine.Object.FindObjectsOfType<StaticGrabObject>()) grab.playerGrabbing.Remove(grabber);
        foreach (var phys in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>()) if (phys.playerGrabbing.Contains(grabber)) phys.GrabEnded(grabber);
        Frame();
    }

    /// <summary>`kill NAME`: an enemy kills the player.</summary>
    [Command("kill")]
    void Kill(string[] args) { Find(args[0]).PlayerDeath(0); Frame(); }
}

