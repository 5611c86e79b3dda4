// Stand-in for Photon.Realtime's Player and Room: the players of the one room this process may be in.
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public partial class Player
    {
        private string nickName;
        public int ActorNumber { get; }
        // The local player's new nickname reaches the other game in the room.
        public string NickName
        {
            get => nickName;
            set { nickName = value; if (IsLocal) PhotonNetwork.SendNickName(this); }
        }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == PhotonNetwork.MasterClient;

        internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; this.nickName = nickName; }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public partial class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        internal Room(string name) { Name = name; }
    }
}
