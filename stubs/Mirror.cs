/*
 * Stand-in for Mirror networking: the client, server and connection state that the host program
 * (here the example) sets.
 */
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool active;
        public static bool isConnected;
    }

    public static class NetworkServer
    {
        public static bool activeHost;
        public static NetworkConnectionToClient localConnection;
    }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;

        public NetworkConnectionToClient(int connectionId)
        {
            this.connectionId = connectionId;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;
    }
}
