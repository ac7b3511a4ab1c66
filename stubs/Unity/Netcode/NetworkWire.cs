/*
 * Stand-in for the Netcode wire (Unity Transport over UDP). Filled in by the world issue; until
 * then a server runs alone and a client cannot connect.
 */
using Unity.Netcode.Transports.UTP;

namespace Unity.Netcode
{
    internal sealed class NetworkWire
    {
        internal static NetworkWire Listen(NetworkManager manager, UnityTransport transport) => new();
        internal static NetworkWire Connect(NetworkManager manager, UnityTransport transport, byte[] payload) => null;
        internal void Pump() { }
        internal void Close() { }
        internal void Disconnect(ulong clientId, string reason) { }
        internal void SendSpawn(NetworkObject obj) { }
        internal void SendDespawn(NetworkObject obj) { }
    }
}
