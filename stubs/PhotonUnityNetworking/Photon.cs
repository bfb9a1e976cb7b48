// Stand-in for Photon PUN in one process (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// the host example is the master client; an RPC to All, AllBuffered, MasterClient or the local
// player runs the [PunRPC] method of that name on the PhotonView's components; an RPC to Others
// or to another player is written to the log. Room and player custom properties are real hashtables.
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
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public partial struct PhotonMessageInfo
    {
        public Photon.Realtime.Player Sender { get; set; }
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
    }

    public partial class PhotonTransformView : MonoBehaviour { }

    public static partial class PhotonNetwork
    {
    }
}
