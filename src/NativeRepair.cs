/*
 * Repairs a valuable's dollar value through the private heal routine of its impact detector. The
 * constructor binds the needed fields, the HealLogic method and Photon's RPC call by reflection,
 * and throws if any is absent. DirectHeld finds the held object, and Valuable finds its valuable
 * and detector. Apply then heals locally and sends the same heal to the other clients.
 */
using System.Reflection;
using UnityEngine;

namespace GuestMedic;

internal sealed class NativeRepair
{
    readonly FieldInfo held, original, current, valueSet, detectorValue, detectorView;
    readonly MethodInfo healLogic, rpc;
    readonly PropertyInfo viewId;
    readonly object others;
    internal NativeRepair()
    {
        var photonView = Type.GetType("Photon.Pun.PhotonView, PhotonUnityNetworking", true);
        var rpcTarget = Type.GetType("Photon.Pun.RpcTarget, PhotonUnityNetworking", true);
        held = Field(typeof(PhysGrabber), "grabbedPhysGrabObject", typeof(PhysGrabObject));
        original = Field(typeof(ValuableObject), "dollarValueOriginal", typeof(float));
        current = Field(typeof(ValuableObject), "dollarValueCurrent", typeof(float));
        valueSet = Field(typeof(ValuableObject), "dollarValueSet", typeof(bool));
        detectorValue = Field(typeof(PhysGrabObjectImpactDetector), "valuableObject", typeof(ValuableObject));
        detectorView = Field(typeof(PhysGrabObjectImpactDetector), "photonView", photonView);
        healLogic = typeof(PhysGrabObjectImpactDetector).GetMethod("HealLogic",
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(float), typeof(Vector3) }, null);
        rpc = photonView.GetMethod("RPC", new[] { typeof(string), rpcTarget, typeof(object[]) });
        viewId = photonView.GetProperty("ViewID");
        // Others is parsed by name because RpcTarget is only available here as a runtime Type.
        others = Enum.Parse(rpcTarget, "Others");
        if (healLogic is null || rpc is null || viewId is null)
            throw new MissingMethodException("Valuable repair/Photon API changed.");
    }
    static FieldInfo Field(Type owner, string name, Type type)
    {
        var field = owner.GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field is null || field.FieldType != type) throw new MissingFieldException(owner.Name, name);
        return field;
    }
    internal float Original(ValuableObject value) => (float)original.GetValue(value);
    internal float Current(ValuableObject value) => (float)current.GetValue(value);
    /// <summary>
    /// Returns the object only while the player's grabber reports a grab and the still-active
    /// object lists that same grabber among its holders; otherwise null.
    /// </summary>
    internal PhysGrabObject DirectHeld(PlayerAvatar player)
    {
        var grabber = player ? player.physGrabber : null;
        if (!grabber || !grabber.grabbed) return null;
        var item = (PhysGrabObject)held.GetValue(grabber);
        return item && item.gameObject.activeInHierarchy && item.playerGrabbing != null &&
                item.playerGrabbing.Contains(grabber)
            ? item
            : null;
    }
    /// <summary>
    /// The valuable comes from the detector's field and is returned only when active and its dollar
    /// value has been set, so Original and Current read set values.
    /// </summary>
    internal ValuableObject Valuable(PhysGrabObject phys, out PhysGrabObjectImpactDetector detector)
    {
        detector = phys ? phys.GetComponent<PhysGrabObjectImpactDetector>() : null;
        var value = detector ? (ValuableObject)detectorValue.GetValue(detector) : null;
        return value && value.gameObject.activeInHierarchy && (bool)valueSet.GetValue(value)
            ? value
            : null;
    }
    /// <summary>
    /// In single player a present detector is enough. Otherwise its PhotonView must exist with a
    /// nonzero ViewID.
    /// </summary>
    internal bool NetworkReady(PhysGrabObjectImpactDetector detector)
    {
        if (GameManager.instance && !SemiFunc.IsMultiplayer()) return detector;
        var view = detectorView.GetValue(detector) as UnityEngine.Object;
        return view && (int)viewId.GetValue(view) != 0;
    }
    internal void Apply(PhysGrabObjectImpactDetector detector, float amount, Vector3 point)
    {
        // Only the host or a solo game may heal; without that this throws instead of skipping.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !NetworkReady(detector))
            throw new InvalidOperationException("Repair requires host/solo authority and a ready object.");
        healLogic.Invoke(detector, new object[] { amount, point });
        // HealRPC goes only to Others because the heal already ran locally, so the sender does not
        // apply it twice.
        if (SemiFunc.IsMultiplayer())
            rpc.Invoke(detectorView.GetValue(detector), new object[] { "HealRPC", others, new object[] { amount, point } });
    }
}
