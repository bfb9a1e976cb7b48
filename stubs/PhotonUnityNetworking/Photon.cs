// Stand-in for Photon PUN in one process (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// the host example is the master client; an RPC to All, AllBuffered, MasterClient or the local
// player runs the [PunRPC] method of that name on the PhotonView's components; an RPC to Others
// or to another player is written to the log. Room and player custom properties are real hashtables.
// The host example also plays each guest's own client (PhotonNetwork.As): what that client sends
// carries the guest as its sender and reaches the host, whatever its target but another guest.
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
}

namespace Photon.Realtime
{
    public partial class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; set; }
        public bool IsMasterClient { get; set; }
        public bool IsInactive { get; set; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new();
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public partial class Room
    {
        public string Name { get; set; } = "Room";
        public int PlayerCount => Players.Count;
        public byte MaxPlayers { get; set; } = 6;
        public Dictionary<int, Player> Players { get; } = new();
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new();
        public Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out var p) ? p : null;
        /// <summary>Host: another client joins the room.</summary>
        public Player AddPlayer(string nickName)
        {
            var p = new Player { ActorNumber = Players.Keys.DefaultIfEmpty(0).Max() + 1, NickName = nickName, UserId = nickName };
            Players[p.ActorNumber] = p;
            return p;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }

    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; SentServerTimestamp = timestamp; photonView = view; }
        public Player Sender { get; set; }
        public PhotonView photonView { get; set; }
        public int SentServerTimestamp { get; set; }
        public double SentServerTime => SentServerTimestamp / 1000.0;
    }

    public partial class PhotonStream
    {
        readonly Queue<object> data = new();
        public bool IsWriting { get; set; }
        public bool IsReading => !IsWriting;
        public void SendNext(object o) => data.Enqueue(o);
        public object ReceiveNext() => data.Dequeue();
    }

    public partial class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new();
        static int lastViewId;
        int viewId;
        /// <summary>Unique per view: given on Awake unless the host set one.</summary>
        public int ViewID
        {
            get => viewId;
            set { if (views.TryGetValue(viewId, out var v) && v == this) views.Remove(viewId); viewId = value; if (value != 0) views[value] = this; lastViewId = Math.Max(lastViewId, value); }
        }
        /// <summary>0 is a room object, owned by the master client.</summary>
        public int OwnerActorNr { get; set; } = PhotonNetwork.LocalPlayer.ActorNumber;
        public Player Owner => OwnerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr) ?? (OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null);
        public Player Controller => Owner;
        public bool IsMine => Owner != null && Owner.IsLocal;
        public bool IsRoomView => OwnerActorNr == 0;
        public object[] InstantiationData { get; set; }

        void Awake()
        {
            if (PhotonNetwork.instantiating is { } pending) { InstantiationData = pending.data; OwnerActorNr = pending.owner; }
            // A copy of a prefab brings the prefab's id along: it gets its own.
            if (viewId == 0 || Find(viewId) is { } other && other != this) ViewID = lastViewId + 1;
            else views[viewId] = this;
        }
        void OnDestroy() { if (views.TryGetValue(viewId, out var v) && ReferenceEquals(v, this)) views.Remove(viewId); }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;
        public static PhotonView Get(Component component) => component.GetComponent<PhotonView>();
        /// <summary>
        /// Sets the owner at once; unlike PUN, no ownership request or ownership option is involved
        /// and no other client is told.
        /// </summary>
        public void TransferOwnership(Player player) => OwnerActorNr = player.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered && PhotonNetwork.Sender.IsLocal) Debug.Log($"[Photon] RPC {methodName} to {target} on view {ViewID}: {string.Join(", ", parameters ?? [])}");
            else Execute(methodName, parameters ?? []);
        }
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters ?? []);
            else Debug.Log($"[Photon] RPC {methodName} to {targetPlayer} on view {ViewID}: {string.Join(", ", parameters ?? [])}");
        }

        void Execute(string name, object[] args)
        {
            foreach (var c in GetComponents<MonoBehaviour>())
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.IsDefined(typeof(PunRPC)) && Fits(x.GetParameters(), args));
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    var call = args.Length == ps.Length ? args : [.. args, new PhotonMessageInfo(PhotonNetwork.Sender, PhotonNetwork.ServerTimestamp, this)];
                    // The host's own copy runs it: what it sends in turn comes from the host.
                    PhotonNetwork.As(PhotonNetwork.LocalPlayer, () => { try { m.Invoke(c, call); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); } });
                    return;
                }
            Debug.LogError($"[Photon] RPC method '{name}' not found on view {ViewID}.");
        }

        static bool Fits(ParameterInfo[] ps, object[] args) =>
            ps.Length == args.Length || ps.Length == args.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo);
    }

    public partial class PhotonTransformView : MonoBehaviour { }

    public static partial class PhotonNetwork
    {
        internal static (object[] data, int owner)? instantiating;
        static Player sender;
        internal static Player Sender => sender ?? LocalPlayer;
        /// <summary>Host: runs what that player's own client does; the RPCs it sends come from him.</summary>
        public static void As(Player client, Action action) { var was = sender; sender = client; try { action(); } finally { sender = was; } }
        public static Player LocalPlayer { get; } = new() { ActorNumber = 1, NickName = "Host", UserId = "Host", IsLocal = true, IsMasterClient = true };
        /// <summary>Host: the room the host is in (set to null to be out of a room).</summary>
        public static Room CurrentRoom { get; set; } = NewRoom();
        public static bool InRoom => CurrentRoom != null;
        /// <summary>
        /// Always true in this stub, while PUN reports the real state of the connection to the
        /// server.
        /// </summary>
        public static bool IsConnected => true;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.Players.Values.FirstOrDefault(p => p.IsMasterClient) ?? LocalPlayer;
        public static Player[] PlayerList => CurrentRoom?.Players.Values.ToArray() ?? [LocalPlayer];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        /// <summary>
        /// Simulated from unscaled game time, not read from a server clock: after 50 frames of 0.02
        /// s it is 1000.
        /// </summary>
        public static int ServerTimestamp => (int)(UnityEngine.Time.unscaledTimeAsDouble * 1000);
        public static double Time => UnityEngine.Time.unscaledTimeAsDouble;

        static Room NewRoom() { var room = new Room(); room.Players[LocalPlayer.ActorNumber] = LocalPlayer; return room; }

        /// <summary>
        /// The group argument is ignored in this stub; in PUN it picks the interest group of the
        /// new object.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data, 0);

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (!prefab) { Debug.LogError($"[Photon] No prefab '{prefabName}' in Resources."); return null; }
            instantiating = (data, owner);
            try { return UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { instantiating = null; }
        }

        /// <summary>
        /// Destroys any object with no PhotonView or ownership check and removes no buffered
        /// instantiation, unlike PUN, which requires the owner or the master client.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
        public static void Destroy(PhotonView targetView) => UnityEngine.Object.Destroy(targetView.gameObject);
        /// <summary>
        /// Only logs: this stub keeps no buffered RPCs, whereas PUN removes the matching ones from
        /// the server's cache.
        /// </summary>
        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null) =>
            Debug.Log($"[Photon] Removed buffered RPCs {methodName ?? "*"} of view {viewId}.");
    }
}
