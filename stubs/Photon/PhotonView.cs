// Stand-in for Photon.Pun.PhotonView, PunRPC, RpcTarget, PhotonMessageInfo, IPunObservable and
// PhotonStream. A view takes a fresh ViewID when it awakes, unless it was instantiated over the
// network, which gives it the same ID in every game. RPC calls the named [PunRPC] method on the
// view's GameObject for each target that includes this client (the sender is the local player) and
// sends it to the other game in the room where the target includes it; a call that reaches other
// clients prints one line saying where it went (All in a room with others: "-> Others" as well).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class PunRPC : Attribute { }

    public partial struct PhotonMessageInfo
    {
        public Player Sender { get; }
        internal PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public partial class PhotonView : MonoBehaviour
    {
        internal static int lastViewId;
        private static readonly Dictionary<int, PhotonView> Live = new Dictionary<int, PhotonView>();
        // Views given their ID by a network instantiation before they awoke.
        private static readonly HashSet<PhotonView> Preset = new HashSet<PhotonView>();

        public int ViewID { get; private set; }
        public List<Component> ObservedComponents = new List<Component>();
        private int ownerActorNr = 1;

        public int OwnerActorNr => ownerActorNr;
        public Player Owner => PhotonNetwork.GetPlayer(ownerActorNr);
        public bool IsMine => ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        // Host API too: the example gives a remote player's avatar to that player.
        public void TransferOwnership(Player newOwner)
        {
            ownerActorNr = newOwner.ActorNumber;
            PhotonNetwork.SendOwner(this);
        }

        public static PhotonView Find(int viewID) => Live.TryGetValue(viewID, out PhotonView v) && v ? v : null;

        internal override void OnAwake()
        {
            if (Preset.Remove(this)) return;
            ViewID = ++lastViewId;
            Live[ViewID] = this;
        }

        // The ID and owner a network instantiation gives it.
        internal void SetNetworkId(int id, int owner)
        {
            if (Live.TryGetValue(ViewID, out PhotonView v) && v == this) Live.Remove(ViewID);
            ViewID = id;
            ownerActorNr = owner;
            Live[id] = this;
            if (!awoken) Preset.Add(this);
        }

        internal override void OnTornDown()
        {
            base.OnTornDown();
            Preset.Remove(this);
            if (Live.TryGetValue(ViewID, out PhotonView v) && v == this) Live.Remove(ViewID);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            // All also goes to the room's other clients, if there are any.
            if (!here || (target == RpcTarget.All && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.Count > 1))
            {
                Console.WriteLine($"[Photon] RPC {methodName} -> {(here ? RpcTarget.Others : target)}");
                PhotonNetwork.SendRpc(this, methodName, parameters, target == RpcTarget.MasterClient ? PhotonNetwork.MasterClient : null);
            }
            if (here) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer.IsLocal) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
            else
            {
                Console.WriteLine($"[Photon] RPC {methodName} -> {targetPlayer}");
                PhotonNetwork.SendRpc(this, methodName, parameters, targetPlayer);
            }
        }

        // Every component on this GameObject with a [PunRPC] method of that name and fitting arity.
        internal void Execute(string methodName, object[] parameters, Player sender)
        {
            parameters ??= Array.Empty<object>();
            var info = new PhotonMessageInfo(sender);
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpc(mb.GetType(), methodName, parameters.Length);
                if (method == null) continue;
                object[] args = method.GetParameters().Length == parameters.Length ? parameters : parameters.Append(info).ToArray();
                try { method.Invoke(mb, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        private static MethodInfo FindRpc(Type type, string name, int count)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || !m.IsDefined(typeof(PunRPC), false)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == count || (ps.Length == count + 1 && ps[count].ParameterType == typeof(PhotonMessageInfo))) return m;
                }
            return null;
        }
    }

    // A component that writes its state into a view's updates and reads it back in the other game.
    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public partial class PhotonStream
    {
        private readonly Queue<object> values;
        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;

        internal PhotonStream(bool writing, object[] values = null)
        {
            IsWriting = writing;
            this.values = new Queue<object>(values ?? Array.Empty<object>());
        }

        public void SendNext(object obj) => values.Enqueue(obj);
        public object ReceiveNext() => values.Dequeue();
        internal object[] ToArray() => values.ToArray();
    }
}
