// Stand-in for Photon.Pun.PhotonNetwork: one process, offline by default (the local player, actor 1,
// is the master and there is no room). The host may open a room and add other players to it.
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player(1, "Player");
        public static Player MasterClient => LocalPlayer;
        public static bool IsMasterClient => true;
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
            int actor = 1;
            foreach (int n in CurrentRoom.Players.Keys) if (n >= actor) actor = n + 1;
            var player = new Player(actor, nickName);
            CurrentRoom.Players[actor] = player;
            return player;
        }

        // Host API: back offline.
        public static void LeaveRoom() => CurrentRoom = null;

        internal static Player GetPlayer(int actorNumber) =>
            actorNumber == LocalPlayer.ActorNumber ? LocalPlayer
            : CurrentRoom != null && CurrentRoom.Players.TryGetValue(actorNumber, out Player p) ? p : null;
    }
}
