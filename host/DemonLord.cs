// Host parts for the DemonLord's powers in use: the wizard staff valuable (its laser) and the void staff with its
// projectile and the void it leaves where it bursts.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>The wizard staff valuable, whose laser has its own hurt collider.</summary>
    [World]
    void BuildWizardStaff()
    {
        var staff = new GameObject("Valuable Wizard Staff", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector), typeof(ValuableWizardStaff));
        new GameObject("Laser Hurt Collider", typeof(HurtCollider)).transform.SetParent(staff.transform, false);
        AddValuable(staff);
    }

    /// <summary>The void staff: its projectile (contact sphere r0.2) bursts into a void that pulls in what is within 4 m for 3 s.</summary>
    [World]
    void BuildVoidStaff()
    {
        var orb = Projectile("Projectiles/Void Orb");
        var shot = orb.Prefab.GetComponent<SlowProjectile>();
        shot.hurtCollider = new GameObject("Hurt Collider", typeof(SphereCollider));
        shot.hurtCollider.transform.SetParent(shot.transform, false);
        var contact = shot.hurtCollider.GetComponent<SphereCollider>();
        contact.radius = 0.2f;
        contact.isTrigger = true;
        var impact = new GameObject("Void Impact");
        Engine.MakeAsset(impact);
        impact.AddComponent<SlowWalkerAttack>().autoStart = true;
        Resources.Assets["Effects/Void Impact"] = impact;
        var staff = AddItem("Item Staff Void", "Void Staff", Item.ItemKind.staff, SemiFunc.itemVolume.medium, typeof(ItemStaffVoid)).prefab.Prefab.GetComponent<ItemStaffVoid>();
        staff.projectilePrefab = orb;
        staff.prefabToInstantiateOnHit = new PrefabRef { ResourcePath = "Effects/Void Impact" };
    }
}
