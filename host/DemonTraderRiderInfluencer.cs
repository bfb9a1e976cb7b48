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
}
