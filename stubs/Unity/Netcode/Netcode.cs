/*
 * Stand-in for Netcode for GameObjects: NetworkManager, NetworkObject, NetworkBehaviour,
 * NetworkVariable, the [Rpc] attribute and its targets, connection approval and server time.
 * The wire between processes lives in NetworkWire.cs; this file holds the objects game code sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>Base of every NetworkVariable, so the wire can read and write them untyped.</summary>
    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        internal bool Dirty;
        /// <summary>
        /// ReadPerm is never read in this stub, so Owner-readable values are sent to non-owners
        /// too, while Netcode sends them only to the owner and the server.
        /// </summary>
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
        protected NetworkVariableBase(NetworkVariableReadPermission read, NetworkVariableWritePermission write)
        {
            ReadPerm = read;
            WritePerm = write;
        }
        internal abstract object BoxedValue { get; }
        internal abstract void SetFromWire(object value);
        internal abstract Type ValueType { get; }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Behaviour != null && Behaviour.IsSpawned && !CanWrite())
                    throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable");
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var previous = this.value;
                this.value = value;
                Dirty = true;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        bool CanWrite() => WritePerm == NetworkVariableWritePermission.Server ? Behaviour.IsServer : Behaviour.IsOwner;

        internal override object BoxedValue => value;
        internal override Type ValueType => typeof(T);
        internal override void SetFromWire(object incoming)
        {
            var typed = (T)incoming;
            if (EqualityComparer<T>.Default.Equals(value, typed)) return;
            var previous = value;
            value = typed;
            OnValueChanged?.Invoke(previous, typed);
        }
    }

    /// <summary>
    /// Only seconds are kept in this stub; Netcode's NetworkTime also carries the tick, tick rate
    /// and fixed time.
    /// </summary>
    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
    }

    public sealed class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public sealed class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public sealed class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new();
        public void Add(NetworkPrefab prefab) => Prefabs.Add(prefab);
    }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool ConnectionApproval = true;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new();
        /// <summary>Seconds without a datagram before a peer counts as gone.</summary>
        public float ClientConnectionBufferTimeout = 10;
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public sealed class ConnectionApprovalRequest
    {
        public byte[] Payload;
        public ulong ClientNetworkId;
    }

    public sealed class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool CreatePlayerObject;
        public Vector3? Position;
        public Quaternion? Rotation;
        public bool Pending;
        public string Reason;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject ??= GetComponentInParent<NetworkObject>();
        /// <summary>The manager that spawned this object, as in Netcode (several may run in one process).</summary>
        public NetworkManager NetworkManager => NetworkObject != null && NetworkObject.Manager != null ? NetworkObject.Manager : NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        /// <summary>The NetworkVariable fields of this behaviour, in declaration order.</summary>
        internal List<NetworkVariableBase> Variables()
        {
            var list = new List<NetworkVariableBase>();
            for (var t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                             | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                             .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken))
                    if (f.GetValue(this) is NetworkVariableBase v) { v.Behaviour = this; list.Add(v); }
            return list;
        }
    }

    // ---------------------------------------------------------------- RPCs

    public enum SendTo { Server, NotServer, Owner, NotOwner, Me, NotMe, Everyone, ClientsAndHost, Authority, NotAuthority, SpecifiedInParams }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
    }

    public enum RpcTargetUse { Temp, Persistent }

    public class BaseRpcTarget
    {
        internal readonly ulong[] ClientIds;
        internal BaseRpcTarget(params ulong[] ids) { ClientIds = ids; }
    }

    public static class RpcTarget
    {
        /// <summary>
        /// The use argument is ignored and every call builds a new target, while in Netcode a Temp
        /// target is a shared object that must not be kept past the call.
        /// </summary>
        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new(clientId);
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new() { Send = new RpcSendParams { Target = target } };
        public static implicit operator RpcParams(RpcSendParams send) => new() { Send = send };
    }
}
