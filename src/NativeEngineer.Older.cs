/*
 * Hides eligible players' grabs of supported machines from other clients and blocks the machines'
 * effects while they are held. Register records a grab its owner announced, and Release turns it
 * into a 0.25-second grace entry. Suppress tells the caller whether an effect, from the methods
 * EffectMethods collects, must be skipped. Reconcile drops stale entries, re-announces grabs whose
 * eligibility has lapsed, and hides grabs that Register missed. RestoreAll undoes every hidden
 * grab. The shared state is hidden, keyed by object and grabber view ID, plus grace.
 */
namespace GuestMedic;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

// Keeps eligible players' grabs of supported machines hidden from the other
// clients and suppresses the machines' effects while they hold them (and for
// a short grace after release), restoring the grab once eligibility ends.
internal sealed class NativeEngineer
{
    /// <summary>
    /// This is the PhotonView.RPC(string, RpcTarget, object[]) overload, looked up once; Send calls
    /// it with RpcTarget.Others.
    /// </summary>
    static readonly MethodInfo rpc = typeof(PhotonView).GetMethod("RPC",
        new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });

    readonly Func<bool> active;
    readonly Func<PlayerAvatar, bool> eligible;
    readonly Func<PlayerAvatar, bool> nativeEngineer;
    /// <summary>
    /// Holds the grabs kept off other clients, keyed by object and grabber PhotonView ID. Each
    /// value is the grabber whose grab is hidden.
    /// </summary>
    readonly Dictionary<(PhysGrabObject Target, int ViewId), PhysGrabber> hidden
        = new Dictionary<(PhysGrabObject, int), PhysGrabber>();
    /// <summary>
    /// After a release, effects on the object stay blocked until Until, but only while the
    /// releasing avatar is still eligible.
    /// </summary>
    readonly Dictionary<PhysGrabObject, (float Until, PlayerAvatar Avatar)> grace
        = new Dictionary<PhysGrabObject, (float, PlayerAvatar)>();

    internal NativeEngineer(Func<bool> active, Func<PlayerAvatar, bool> eligible,
        Func<PlayerAvatar, bool> nativeEngineer)
    {
        this.active = active;
        this.eligible = eligible;
        this.nativeEngineer = nativeEngineer;
    }

    /// <summary>
    /// True on the master client or in singleplayer, and only while a GameManager exists.
    /// </summary>
    static bool Authority => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();

    static PhysGrabber Grabber(int viewId)
    {
        PhotonView view = PhotonView.Find(viewId);
        return view ? view.GetComponent<PhysGrabber>() : null;
    }

    // Supported by the component type names it carries and whether it holds a Trap.
    static bool Supported(PhysGrabObject phys) => phys
        && EngineerCatalog.Supports(phys.GetComponentsInChildren<Component>(true)
            .Where(c => c).Select(c => c.GetType().Name),
            phys.GetComponentInChildren<Trap>(true));

    // The owner asks before grabbing: unsupported machines cost nothing.
    internal bool Register(PhysGrabObject phys, int viewId, PhotonMessageInfo info)
    {
        // Singleplayer has no other clients to hide from, so nothing is registered.
        if (!SemiFunc.IsMultiplayer()) return false;
        if (viewId <= 0 || !active() || !Supported(phys)) return false;
        PhysGrabber grabber = Grabber(viewId);
        // The request counts only if SemiFunc.OwnerOnlyRPC passes for the grabber's own view.
        if (!grabber || !eligible(grabber.playerAvatar) || !SemiFunc.OwnerOnlyRPC(info, grabber.photonView)) return false;
        // The grabber is added locally so that Suppress and Reconcile treat the object as held. A
        // new grab also cancels any grace left from an earlier release.
        if (!phys.playerGrabbing.Contains(grabber)) phys.playerGrabbing.Add(grabber);
        hidden[(phys, viewId)] = grabber;
        grace.Remove(phys);
        return true;
    }

    internal void Release(PhysGrabObject phys, int viewId, PhotonMessageInfo info)
    {
        // Singleplayer keeps no hidden entries, so only the grace window is set, for the local
        // avatar.
        if (!SemiFunc.IsMultiplayer())
        {
            PlayerAvatar local = PlayerAvatar.instance;
            if (active() && local && eligible(local) && Supported(phys))
                grace[phys] = (Time.time + 0.25f, local);
            return;
        }
        if (viewId <= 0 || !Authority || !phys) return;
        PhysGrabber grabber = Grabber(viewId);
        if (!grabber || !SemiFunc.OwnerOnlyRPC(info, grabber.photonView)) return;
        // Grace starts only if the grabber is still eligible. The hidden entry is removed either
        // way, without re-announcing the grab.
        if (active() && eligible(grabber.playerAvatar) && Supported(phys))
            grace[phys] = (Time.time + 0.25f, grabber.playerAvatar);
        hidden.Remove((phys, viewId));
    }

    // True when the caller must release the action instead of running it.
    internal bool Suppress(Component effect)
    {
        if (!effect || !active()) return false;
        // Looks for the PhysGrabObject on the effect itself, then on its parents, then on its
        // children, including inactive ones.
        PhysGrabObject phys = effect.GetComponent<PhysGrabObject>()
            ?? effect.GetComponentInParent<PhysGrabObject>()
            ?? effect.GetComponentInChildren<PhysGrabObject>(true);
        if (!Supported(phys)) return false;
        // With no eligible grabber holding it, the effect is blocked only inside an unexpired
        // grace window whose avatar is still eligible.
        if (!phys.playerGrabbing.Any(g => g && eligible(g.playerAvatar)))
        {
            if (!grace.TryGetValue(phys, out var record)
                || !(Time.time < record.Until) || !eligible(record.Avatar)) return false;
        }
        if (effect is Trap trap)
        {
            // Clear the trap's intent without starting the run.
            trap.trapStart = trap.trapActive = trap.trapTriggered = false;
            trap.enemyInvestigate = false;
        }
        return true;
    }

    internal void Reconcile()
    {
        bool on = active();
        foreach (var h in hidden.ToArray())
        {
            PhysGrabObject phys = h.Key.Target;
            PhysGrabber grabber = h.Value;
            // An entry whose object or grabber is destroyed, or whose grab has ended, is dropped
            // without any RPC.
            if (!phys || !grabber || !phys.playerGrabbing.Contains(grabber)) { hidden.Remove(h.Key); continue; }
            if (!on || !eligible(grabber.playerAvatar))
            {
                // The grab is re-announced to others unless nativeEngineer accepts the avatar;
                // either way the entry is dropped.
                if (!nativeEngineer(grabber.playerAvatar)) Restore(h.Key);
                hidden.Remove(h.Key);
            }
        }
        // Grace entries are removed when the feature is off, the object is gone, the time is up,
        // or the avatar is no longer eligible.
        foreach (var c in grace.ToArray())
            if (!on || !c.Key || Time.time >= c.Value.Until || !eligible(c.Value.Avatar))
                grace.Remove(c.Key);
        if (!on || !SemiFunc.IsMultiplayer()) return;
        // Catch a grab whose target view ID was still zero when the prefix asked.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            // Players accepted by nativeEngineer are skipped, so their grabs stay visible.
            if (!eligible(player) || nativeEngineer(player)) continue;
            PhysGrabber grabber = player.physGrabber;
            if (!grabber || !grabber.grabbed || !grabber.grabbedObjectTransform) continue;
            PhysGrabObject phys = grabber.grabbedObjectTransform.GetComponentInParent<PhysGrabObject>();
            if (!Supported(phys) || !phys.playerGrabbing.Contains(grabber)) continue;
            var key = (phys, grabber.photonView.ViewID);
            if (hidden.ContainsKey(key)) continue;
            // Reverse the vanilla grab-start announcement on the other clients.
            PhotonView view = phys.GetComponent<PhotonView>();
            if (!view || view.ViewID == 0) continue;
            // Example: grabber view 1002 holding a supported object whose view is non-zero sends
            // GrabPlayerRemoveRPC(1002) to the others. The key is then recorded, so later passes
            // skip it.
            Send(view, "GrabPlayerRemoveRPC", key.Item2);
            hidden[key] = grabber;
        }
    }

    // Re-announces a hidden grab to the other clients.
    static void Restore((PhysGrabObject Target, int ViewId) key)
    {
        // Only the authority in multiplayer re-announces, and only when the object has a non-zero
        // view.
        if (!Authority || !key.Target || !SemiFunc.IsMultiplayer()) return;
        PhotonView view = key.Target.GetComponent<PhotonView>();
        if (view && view.ViewID != 0) Send(view, "GrabPlayerAddRPC", key.ViewId);
    }

    static void Send(PhotonView view, string method, int id)
        => rpc.Invoke(view, new object[] { method, RpcTarget.Others, new object[] { id } });

    internal void RestoreAll()
    {
        // Only grabs still held by a grabber that nativeEngineer does not accept are re-announced.
        // Both tables are then cleared.
        foreach (var key in hidden.Keys.ToArray())
            if (key.Target && hidden[key] && key.Target.playerGrabbing.Contains(hidden[key])
                && !nativeEngineer(hidden[key].playerAvatar)) Restore(key);
        hidden.Clear();
        grace.Clear();
    }

    internal static IEnumerable<MethodBase> EffectMethods()
    {
        Assembly game = typeof(Trap).Assembly;
        var targets = new HashSet<MethodBase>();
        // Every Trap subtype plus the catalog's frame types, each once.
        IEnumerable<Type> types = game.GetTypes().Where(t => typeof(Trap).IsAssignableFrom(t))
            .Concat(EngineerCatalog.FrameTypes.Select(n => game.GetType(n)).Where(t => t != null))
            .Distinct();
        foreach (Type type in types)
        {
            foreach (string name in new[] { "Update", "FixedUpdate", "LateUpdate" })
                TrapGate(targets, type, name);
            if (typeof(Trap).IsAssignableFrom(type))
                TrapGate(targets, type, "TrapActivate");
        }
        // A catalog type name that fails to resolve gives a null type, and TrapGate ignores it.
        foreach ((string typeName, string methodName) in EngineerCatalog.Activations)
            TrapGate(targets, game.GetType(typeName), methodName);
        // The base Trap methods are added last, and the HashSet keeps each method once.
        TrapGate(targets, typeof(Trap), "TrapActivateSync");
        TrapGate(targets, typeof(Trap), "TrapStart");
        return targets;
    }

    // Declared instance methods only; an absent or non-void member adds nothing.
    static void TrapGate(HashSet<MethodBase> targets, Type type, string name)
    {
        // If a type declares more than one method with this name, SingleOrDefault throws.
        MethodInfo method = type == null ? null
            : type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.NonPublic | BindingFlags.Public)
                .SingleOrDefault(m => m.Name == name);
        if (method != null && method.ReturnType == typeof(void)) targets.Add(method);
    }
}
