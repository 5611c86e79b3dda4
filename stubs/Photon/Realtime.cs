// Stand-in for Photon.Realtime's Player and Room: the players of the one room this process may be in.
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public partial class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == PhotonNetwork.MasterClient;

        internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public partial class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        internal Room(string name) { Name = name; }
    }
}
