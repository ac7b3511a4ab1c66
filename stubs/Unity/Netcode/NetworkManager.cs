/*
 * Stand-in for Netcode's NetworkManager and NetworkObject: the roles (server, client), the
 * connected clients, connection approval, spawning by registered prefab, ownership, server time
 * and shutdown. What crosses between processes goes through NetworkWire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode.Transports.UTP;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new();
        public bool IsServer { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => IsServer || IsClient;
        public bool IsConnectedClient { get; internal set; }
        public bool ShutdownInProgress { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public string DisconnectReason { get; internal set; } = "";
        public const ulong ServerClientId = 0;

        internal readonly Dictionary<ulong, NetworkClient> clients = new();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;

        internal readonly Dictionary<ulong, NetworkObject> spawned = new();
        public IReadOnlyDictionary<ulong, NetworkObject> SpawnedObjects => spawned;

        internal double timeOffset;
        internal double startTime;
        public NetworkTime ServerTime => new(IsListening ? Time.realtimeSinceStartup - startTime + timeOffset : 0);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;
        public event Action<bool> OnServerStopped;
        public event Action OnServerStarted;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        internal NetworkWire wire;

        void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        void Update() => wire?.Pump();

        public bool StartServer()
        {
            if (IsListening) return false;
            ResetState();
            wire = NetworkWire.Listen(this, Transport);
            if (wire == null) return false;
            IsServer = true;
            startTime = Time.realtimeSinceStartup;
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            ResetState();
            wire = NetworkWire.Connect(this, Transport, NetworkConfig.ConnectionData);
            if (wire == null) return false;
            IsClient = true;
            startTime = Time.realtimeSinceStartup;
            return true;
        }

        /// <summary>
        /// discardMessageQueue is ignored in this stub; a Disconnect message is sent and the peer
        /// stops within this call, while Netcode uses the flag to choose between flushing and
        /// dropping queued messages.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            wire?.Close();
            ShutdownNow();
        }

        UnityTransport Transport => NetworkConfig.NetworkTransport as UnityTransport ?? GetComponent<UnityTransport>();

        void ResetState()
        {
            clients.Clear();
            spawned.Clear();
            DisconnectReason = "";
            timeOffset = 0;
        }

        /// <summary>Ends the session on this peer: despawns everything and reports the stop.</summary>
        internal void ShutdownNow()
        {
            var wasServer = IsServer;
            var wasHost = IsHost;
            // A server's objects are despawned but not destroyed here, because spawnedFromPrefab
            // is set only on objects a client built from a Spawn message; clients destroy all of
            // theirs, while Netcode's server shutdown destroys the objects it spawned dynamically.
            foreach (var obj in spawned.Values.ToList()) obj.DespawnLocal(destroy: !wasServer || obj.spawnedFromPrefab);
            spawned.Clear();
            clients.Clear();
            wire = null;
            IsServer = IsClient = IsConnectedClient = false;
            ShutdownInProgress = false;
            if (wasServer) OnServerStopped?.Invoke(wasHost);
            else OnClientStopped?.Invoke(wasHost);
        }

        internal void RaiseClientConnected(ulong id) => OnClientConnectedCallback?.Invoke(id);
        internal void RaiseClientDisconnected(ulong id) => OnClientDisconnectCallback?.Invoke(id);

        internal GameObject FindPrefab(string name) =>
            NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).Concat(new[] { NetworkConfig.PlayerPrefab })
                .FirstOrDefault(p => p != null && p.name == name);
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }
        public bool IsOwner => IsSpawned && Manager != null && OwnerClientId == Manager.LocalClientId;
        /// <summary>The manager this object is spawned by; the server's singleton until then.</summary>
        internal NetworkManager Manager;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        /// <summary>The name of the registered prefab this object was made from.</summary>
        public string PrefabName;
        internal bool spawnedFromPrefab;
        internal List<NetworkBehaviour> behaviours;

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        /// <summary>
        /// destroyWithScene is ignored in this stub, where Netcode uses it to decide whether the
        /// object is destroyed when its scene unloads; the object is always spawned through
        /// NetworkManager.Singleton.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) =>
            ServerSpawn(NetworkManager.Singleton, clientId, isPlayer: false);

        internal void ServerSpawn(NetworkManager manager, ulong clientId, bool isPlayer)
        {
            if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can spawn objects.");
            if (IsSpawned) return;
            SpawnLocal(manager, ++nextId, clientId, isPlayer);
            if (isPlayer && manager.clients.TryGetValue(clientId, out var client)) client.PlayerObject = this;
            manager.wire?.SendSpawn(this);
        }

        public void Despawn(bool destroy = true)
        {
            var manager = Manager;
            if (manager == null || !manager.IsServer || !IsSpawned) return;
            manager.wire?.SendDespawn(this);
            manager.spawned.Remove(NetworkObjectId);
            DespawnLocal(destroy);
        }

        internal List<NetworkBehaviour> Behaviours() => behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true).ToList();

        internal void SpawnLocal(NetworkManager manager, ulong id, ulong owner, bool isPlayer)
        {
            Manager = manager;
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsPlayerObject = isPlayer;
            manager.spawned[id] = this;
            foreach (var b in Behaviours()) b.Variables();
            IsSpawned = true;
            foreach (var b in Behaviours())
            {
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void DespawnLocal(bool destroy)
        {
            if (!IsSpawned) return;
            foreach (var b in Behaviours())
            {
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        void OnDestroy()
        {
            var manager = Manager;
            if (IsSpawned && manager != null)
            {
                if (manager.IsServer) manager.wire?.SendDespawn(this);
                manager.spawned.Remove(NetworkObjectId);
                DespawnLocal(false);
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Stand-in for Unity Transport: where to connect and where to listen (UDP).</summary>
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData.Address = ipv4Address;
            ConnectionData.Port = port;
            ConnectionData.ServerListenAddress = listenAddress;
        }

        /// <summary>
        /// forceOverrideCommandLineArgs is ignored here; in Unity Transport it decides whether
        /// these values win over an address and port given on the command line.
        /// </summary>
        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string listenAddress = null) =>
            SetConnectionData(ipv4Address, port, listenAddress);
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Stand-in for NetworkTransform: the owner's pose, carried to every other peer.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>Owner-authoritative, as the game's player object is set up.</summary>
        public bool CanCommitToTransform => IsSpawned && IsOwner;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform) throw new InvalidOperationException("Only the owner can teleport this object.");
            transform.SetPositionAndRotation(newPosition, newRotation);
            transform.localScale = newScale;
        }
    }
}
