/*
 * Sends a named component RPC. In multiplayer it goes through PhotonView.RPC; in single player the
 * matching method is called directly on the local component. Only the listed RPC names map to a
 * component type, and any other name throws.
 */
using System.Reflection;
using UnityEngine;

namespace GuestMedic;

internal static class NativeRoleRpc
{
    static readonly MethodInfo rpc = typeof(Photon.Pun.PhotonView).GetMethod(
        "RPC", new[] { typeof(string), typeof(Photon.Pun.RpcTarget), typeof(object[]) });

    internal static void Send(GameObject obj, string name, Photon.Pun.RpcTarget target, params object[] args)
    {
        if (SemiFunc.IsMultiplayer())
        {
            var view = obj.GetComponent<Photon.Pun.PhotonView>();
            if (!view || !Photon.Pun.PhotonNetwork.InRoom) throw new InvalidOperationException("Native RPC view is not ready: " + name);
            rpc.Invoke(view, new object[] { name, target, args });
            return;
        }
        // With no other clients, an Others-only call has nobody to reach and is dropped.
        if (target == Photon.Pun.RpcTarget.Others) return;
        // Each supported name selects the component type that declares it, so SwingHitRPC resolves
        // on ItemMelee.
        Type type = name == "DiscoverRPC" || name == "DollarValueSetRPC" ? typeof(ValuableObject) :
            name == "InCartRPC" ? typeof(PhysGrabObjectImpactDetector) :
            name == "StaffLaserRPC" ? typeof(ValuableWizardStaff) :
            name == "ChargeCloudStartRPC" ? typeof(ValuableDesertEnergyCrystalChunk) :
            name == "SetPositionRPC" ? typeof(PhysGrabObject) :
            name == "RPC_UpdateItemState" ? typeof(ItemEquippable) :
            name == "StateSetRPC" || name == "SwingHitRPC" || name == "MeleeBreakRPC" ||
            name == "MeleeFixRPC" ? typeof(ItemMelee) : null;
        if (type is null) throw new MissingMethodException("Unsupported local role RPC: " + name);
        var component = obj.GetComponent(type);
        var method = HarmonyLib.AccessTools.Method(type, name);
        if (!component || method is null) throw new MissingMethodException(type.Name, name);
        var parameters = method.GetParameters();
        // Args must match the parameters exactly or leave one trailing PhotonMessageInfo. That
        // last slot is filled with a default instance, since no network message exists.
        if (parameters.Length != args.Length &&
            (parameters.Length != args.Length + 1 ||
             parameters[^1].ParameterType != typeof(Photon.Pun.PhotonMessageInfo)))
            throw new TargetParameterCountException(name);
        var invocationArgs = new object[parameters.Length];
        Array.Copy(args, invocationArgs, args.Length);
        if (invocationArgs.Length > args.Length)
            invocationArgs[^1] = new Photon.Pun.PhotonMessageInfo();
        method.Invoke(component, invocationArgs);
    }
}
