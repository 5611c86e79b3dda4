// Stand-in for Photon.Pun.PhotonNetwork: offline by default (the local player, actor 1, is the
// master and there is no room). The host may open a room and add other players to it, or join the
// room that another game on this machine opened (Network.cs carries what passes between them).
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        private static Player master;
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player");
        public static Player MasterClient => master ?? LocalPlayer;
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;

        // Host API: enter a room named `name` with the local player alone in it (actor 1, master).
        public static Room OpenRoom(string name)
        {
            CurrentRoom = new Room(name);
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return CurrentRoom;
        }

        // Host API: another client joins the open room under the next actor number.
        public static Player AddPlayer(string nickName)
        {
            var player = new Player(NextActor(), nickName);
            CurrentRoom.Players[player.ActorNumber] = player;
            return player;
        }

        private static int NextActor()
        {
            int actor = 1;
            foreach (int n in CurrentRoom.Players.Keys) if (n >= actor) actor = n + 1;
            return actor;
        }

        // Host API: back offline.
        public static void LeaveRoom()
        {
            Disconnect();
            CurrentRoom = null;
            master = null;
        }

        internal static Player GetPlayer(int actorNumber) =>
            actorNumber == LocalPlayer.ActorNumber ? LocalPlayer
            : CurrentRoom != null && CurrentRoom.Players.TryGetValue(actorNumber, out Player p) ? p : null;
    }
}
