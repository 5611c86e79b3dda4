// Stand-in for Photon's servers between two games on this machine: the master opens its room on a
// TCP port of the loopback address and one other game joins it as the next actor. Carried: who is in
// the room (actor numbers, nicknames, the master), objects instantiated over the network (the same
// view IDs in both games, with their owner), RPCs with their arguments, the host's events (a level
// change) and, five times a second, the transform of each network object a game owns with what its
// observed components write. The two games run in step: after each frame the master sends what the
// frame said and a tick; the other game runs its own frame on the tick and answers the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        private enum Message : byte { Join, Welcome, NickName, Instantiate, Owner, Rpc, Sync, Event, Tick, Ack }
        // Frames between two updates of the owned objects (0.2 s at the example's step).
        private const int SyncEvery = 10;

        private static TcpListener listener;
        private static TcpClient link;
        private static BinaryReader input;
        // What this game says during a frame, sent with its tick or answer.
        private static readonly MemoryStream outbox = new MemoryStream();
        private static readonly BinaryWriter output = new BinaryWriter(outbox);
        private static Player peer;
        private static int frames;
        private static readonly List<PhotonView> Networked = new List<PhotonView>();

        // Host API: how the host builds the network objects it makes itself, by prefab name, from the
        // position, rotation and instantiation data. Other names are REPOLib's network prefabs, or else
        // the game's Resources, as the game's prefab pool serves them.
        public static readonly Dictionary<string, Func<Vector3, Quaternion, object[], GameObject>> Builders =
            new Dictionary<string, Func<Vector3, Quaternion, object[], GameObject>>();

        // Host API: what the host does with the other game's events.
        public static Action<object[]> EventReceived;

        // Host API: the master lets one other game on this machine join its room through the port.
        public static void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"[Photon] room {CurrentRoom.Name} open on port {port}");
        }

        // Host API: joins the room that the master on this machine opened on the port (waiting up to
        // 10 s for it), as the next actor.
        public static void JoinRoom(string name, int port)
        {
            for (int tries = 1; link == null; tries++)
            {
                try { link = new TcpClient(IPAddress.Loopback.ToString(), port) { NoDelay = true }; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
            input = new BinaryReader(link.GetStream());
            output.Write((byte)Message.Join);
            output.Write(name);
            output.Write(LocalPlayer.NickName);
            Flush();
            if ((Message)input.ReadByte() != Message.Welcome || !input.ReadBoolean())
            {
                Disconnect();
                throw new InvalidOperationException($"no room {name} on port {port}");
            }
            LocalPlayer = new Player(input.ReadInt32(), LocalPlayer.NickName);
            CurrentRoom = new Room(name);
            for (int n = input.ReadInt32(); n > 0; n--)
            {
                var player = new Player(input.ReadInt32(), input.ReadString());
                CurrentRoom.Players[player.ActorNumber] = player;
            }
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            master = peer = CurrentRoom.Players[input.ReadInt32()];
            // Each actor's own views take IDs from its own million, as Photon's do.
            PhotonView.lastViewId = (LocalPlayer.ActorNumber - 1) * 1000000;
            Console.WriteLine($"[Photon] joined room {name} as {LocalPlayer}");
        }

        // The master takes a game that asks to join.
        private static void Accept()
        {
            if (listener == null || !listener.Pending()) return;
            link = listener.AcceptTcpClient();
            link.NoDelay = true;
            input = new BinaryReader(link.GetStream());
            input.ReadByte();
            string room = input.ReadString(), nickName = input.ReadString();
            output.Write((byte)Message.Welcome);
            output.Write(room == CurrentRoom.Name);
            if (room != CurrentRoom.Name)
            {
                Flush();
                link.Close();
                link = null;
                return;
            }
            listener.Stop();
            listener = null;
            peer = new Player(NextActor(), nickName);
            CurrentRoom.Players[peer.ActorNumber] = peer;
            output.Write(peer.ActorNumber);
            output.Write(CurrentRoom.Players.Count - 1);
            foreach (Player player in CurrentRoom.Players.Values.Where(p => p != peer))
            {
                output.Write(player.ActorNumber);
                output.Write(player.NickName);
            }
            output.Write(LocalPlayer.ActorNumber);
            Flush();
            Console.WriteLine($"[Photon] {peer} joined room {CurrentRoom.Name}");
        }

        // Host API: after each frame. The master sends what the frame said with its tick and waits for
        // the other game's frame; the game that joined sends what its frame said with its answer.
        public static void EndFrame()
        {
            Accept();
            if (link == null) return;
            if (++frames % SyncEvery == 0) WriteUpdates();
            output.Write((byte)(IsMasterClient ? Message.Tick : Message.Ack));
            Flush();
            if (IsMasterClient) Receive(Message.Ack);
        }

        // Host API: in a game that joined, before each frame: what the master's frame said, up to its
        // tick. False once the master is gone.
        public static bool AwaitTick() => link != null && Receive(Message.Tick);

        // Host API, while the host waits for input, for up to 10 ms: takes a game that asks to join; in
        // a game that joined, handles what comes in and tells whether the master's tick came (the host
        // then runs its frame).
        public static bool Service()
        {
            if (link != null && !IsMasterClient) return link.Client.Poll(10000, SelectMode.SelectRead) && Receive(Message.Tick);
            if (listener != null && listener.Server.Poll(10000, SelectMode.SelectRead)) Accept();
            else Thread.Sleep(10);
            return false;
        }

        private static bool Receive(Message until)
        {
            try
            {
                while (link != null)
                {
                    var kind = (Message)input.ReadByte();
                    if (kind == until) return true;
                    Handle(kind);
                }
            }
            catch (IOException)
            {
                Console.WriteLine($"[Photon] {peer} left the room");
                if (CurrentRoom != null && peer != null) CurrentRoom.Players.Remove(peer.ActorNumber);
                Disconnect();
            }
            return false;
        }

        private static void Handle(Message kind)
        {
            switch (kind)
            {
                case Message.NickName:
                    Player player = GetPlayer(input.ReadInt32());
                    string nickName = input.ReadString();
                    if (player != null && !player.IsLocal) player.NickName = nickName;
                    break;
                case Message.Instantiate:
                    string prefab = input.ReadString();
                    var position = (Vector3)Read();
                    var rotation = (Quaternion)Read();
                    var data = (object[])Read();
                    int owner = input.ReadInt32();
                    var ids = (int[])Read();
                    PhotonView[] views = Build(prefab, position, rotation, data).GetComponentsInChildren<PhotonView>(true);
                    for (int i = 0; i < views.Length && i < ids.Length; i++) Track(views[i], ids[i], owner);
                    break;
                case Message.Owner:
                    PhotonView owned = PhotonView.Find(input.ReadInt32());
                    int actor = input.ReadInt32();
                    if (owned) owned.SetNetworkId(owned.ViewID, actor);
                    break;
                case Message.Rpc:
                    PhotonView target = PhotonView.Find(input.ReadInt32());
                    string method = input.ReadString();
                    var args = (object[])Read();
                    if (!target) break;
                    try { target.Execute(method, args, peer); }
                    catch (Exception e) { Console.WriteLine($"[Photon] RPC {method} failed: {e.Message}"); }
                    break;
                case Message.Sync:
                    for (int n = input.ReadInt32(); n > 0; n--)
                    {
                        PhotonView view = PhotonView.Find(input.ReadInt32());
                        Vector3 at = (Vector3)Read();
                        Quaternion turn = (Quaternion)Read();
                        var stream = new PhotonStream(false, (object[])Read());
                        if (!view) continue;
                        view.transform.SetPositionAndRotation(at, turn);
                        foreach (IPunObservable observed in view.ObservedComponents.OfType<IPunObservable>())
                            observed.OnPhotonSerializeView(stream, new PhotonMessageInfo(peer));
                    }
                    break;
                case Message.Event:
                    EventReceived?.Invoke((object[])Read());
                    break;
                default:
                    throw new IOException($"unexpected message {kind}");
            }
        }

        // Host API: an object in every game in the room, owned by the local player.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        // An object of the room in every game, owned by the master; only the master makes them.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            IsMasterClient ? Spawn(prefabName, position, rotation, data, MasterClient.ActorNumber)
            : throw new InvalidOperationException("only the master client instantiates room objects");

        private static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            GameObject go = Build(prefab, position, rotation, data);
            var ids = new List<int>();
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                Track(view, view.ViewID != 0 ? view.ViewID : ++PhotonView.lastViewId, owner);
                ids.Add(view.ViewID);
            }
            if (link == null) return go;
            output.Write((byte)Message.Instantiate);
            output.Write(prefab);
            Write(position);
            Write(rotation);
            Write(data);
            output.Write(owner);
            Write(ids.ToArray());
            return go;
        }

        private static GameObject Build(string prefab, Vector3 position, Quaternion rotation, object[] data)
        {
            if (Builders.TryGetValue(prefab, out var build)) return build(position, rotation, data);
            GameObject source = REPOLib.Modules.NetworkPrefabs.Registered.TryGetValue(prefab, out PrefabRef registered)
                ? registered.Prefab : Resources.Load<GameObject>(prefab);
            return source ? UnityEngine.Object.Instantiate(source, position, rotation) : throw new ArgumentException($"no prefab {prefab}");
        }

        private static void Track(PhotonView view, int id, int owner)
        {
            view.SetNetworkId(id, owner);
            if (!Networked.Contains(view)) Networked.Add(view);
        }

        internal static void SendOwner(PhotonView view)
        {
            if (link == null || !Networked.Contains(view)) return;
            output.Write((byte)Message.Owner);
            output.Write(view.ViewID);
            output.Write(view.OwnerActorNr);
        }

        internal static void SendNickName(Player player)
        {
            if (link == null) return;
            output.Write((byte)Message.NickName);
            output.Write(player.ActorNumber);
            output.Write(player.NickName);
        }

        // To the other game, when the target (the master or a player; null for all others) is it.
        internal static void SendRpc(PhotonView view, string method, object[] args, Player to)
        {
            if (link == null || (to != null && to.ActorNumber != peer.ActorNumber)) return;
            output.Write((byte)Message.Rpc);
            output.Write(view.ViewID);
            output.Write(method);
            Write(args ?? Array.Empty<object>());
        }

        // Host API: an event of the host's for the other game.
        public static void RaiseEvent(object[] content)
        {
            if (link == null) return;
            output.Write((byte)Message.Event);
            Write(content);
        }

        // Where each network object this game owns stands (the master's game also drives the players
        // the host added to it), and what its observed components write.
        private static void WriteUpdates()
        {
            Networked.RemoveAll(v => !v);
            PhotonView[] mine = Networked.Where(v => IsMasterClient ? v.OwnerActorNr != peer.ActorNumber : v.IsMine).ToArray();
            output.Write((byte)Message.Sync);
            output.Write(mine.Length);
            foreach (PhotonView view in mine)
            {
                output.Write(view.ViewID);
                Write(view.transform.position);
                Write(view.transform.rotation);
                var stream = new PhotonStream(true);
                foreach (IPunObservable observed in view.ObservedComponents.OfType<IPunObservable>())
                    observed.OnPhotonSerializeView(stream, new PhotonMessageInfo(LocalPlayer));
                Write(stream.ToArray());
            }
        }

        private static void Flush()
        {
            try { link.GetStream().Write(outbox.GetBuffer(), 0, (int)outbox.Length); }
            catch (IOException) { }
            outbox.SetLength(0);
        }

        private static void Disconnect()
        {
            link?.Close();
            listener?.Stop();
            link = null;
            listener = null;
            peer = null;
            outbox.SetLength(0);
        }

        // The types of value that RPCs, instantiation data, updates and events carry.
        private static void Write(object value)
        {
            switch (value)
            {
                case null: output.Write((byte)0); break;
                case int i: output.Write((byte)1); output.Write(i); break;
                case bool b: output.Write((byte)2); output.Write(b); break;
                case float f: output.Write((byte)3); output.Write(f); break;
                case string s: output.Write((byte)4); output.Write(s); break;
                case Vector3 v: output.Write((byte)5); output.Write(v.x); output.Write(v.y); output.Write(v.z); break;
                case Quaternion q: output.Write((byte)6); output.Write(q.x); output.Write(q.y); output.Write(q.z); output.Write(q.w); break;
                case int[] a: output.Write((byte)7); output.Write(a.Length); foreach (int i in a) output.Write(i); break;
                case float[] a: output.Write((byte)8); output.Write(a.Length); foreach (float f in a) output.Write(f); break;
                case byte[] a: output.Write((byte)9); output.Write(a.Length); output.Write(a); break;
                case object[] a: output.Write((byte)10); output.Write(a.Length); foreach (object o in a) Write(o); break;
                default: throw new NotSupportedException($"Photon does not carry a {value.GetType().Name}");
            }
        }

        private static object Read()
        {
            switch (input.ReadByte())
            {
                case 0: return null;
                case 1: return input.ReadInt32();
                case 2: return input.ReadBoolean();
                case 3: return input.ReadSingle();
                case 4: return input.ReadString();
                case 5: return new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                case 6: return new Quaternion(input.ReadSingle(), input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                case 7: return Enumerable.Range(0, input.ReadInt32()).Select(_ => input.ReadInt32()).ToArray();
                case 8: return Enumerable.Range(0, input.ReadInt32()).Select(_ => input.ReadSingle()).ToArray();
                case 9: return input.ReadBytes(input.ReadInt32());
                case 10: return Enumerable.Range(0, input.ReadInt32()).Select(_ => Read()).ToArray();
                default: throw new IOException("unknown value type");
            }
        }
    }
}
