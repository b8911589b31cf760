// Stand-in for the Photon PUN room (a plain stand-in, not the network): one room on this machine,
// joined when the run starts, with the local player and the other players the host names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; }
        public int ActorNumber { get; }

        public Player(string nickName, int actorNumber) { NickName = nickName; ActorNumber = actorNumber; }

        public override string ToString() => NickName;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        private static int _nextViewId = 1001;

        public static Player LocalPlayer { get; private set; }
        public static Player[] PlayerList { get; private set; } = new Player[0];
        public static bool InRoom => LocalPlayer != null;
        /// <summary>The local player made the room, so it is the master.</summary>
        public static bool IsMasterClient => InRoom;

        /// <summary>Host-side: join the room with the local player and the others.</summary>
        public static void JoinRoom(string localName, IEnumerable<string> others)
        {
            LocalPlayer = new Player(localName, 1);
            PlayerList = new[] { LocalPlayer }.Concat(others.Select((n, i) => new Player(n, i + 2))).ToArray();
        }

        /// <summary>The Resources prefab at that pose; its view gets the next id, owned here.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (!prefab) throw new InvalidOperationException("Failed to Instantiate prefab: " + prefabName + ". Is it in a Resources folder?");
            return EngineLoop.Spawn(prefab, position, rotation, go =>
            {
                PhotonView view = go.GetComponent<PhotonView>();
                if (view) { view.ViewID = _nextViewId++; view.Owner = LocalPlayer; }
            });
        }

        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;
    }
}
