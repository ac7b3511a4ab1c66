/*
 * Stand-in for Unity Transport and Netcode's messaging: one UDP socket per peer on loopback,
 * messages of any size split into datagrams of at most 1200 bytes, connection with approval,
 * client ids, spawn and despawn by prefab name, NetworkVariable values, RPCs, the owner's
 * NetworkTransform pose, server time, keep-alives, time-outs and disconnect reasons. Everything
 * is sent and received in NetworkManager.Update on the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    internal enum Kind : byte { Connect, Accepted, Refused, Disconnect, Spawn, Despawn, Var, Rpc, Pose, Alive }

    internal sealed class NetworkWire
    {
        const int MaxDatagram = 1200, Header = 8;
        const float AliveEvery = 1f, ConnectEvery = 0.5f, PoseEvery = 0.05f;

        sealed class Peer
        {
            public EndPoint EndPoint;
            public ulong ClientId;
            public float LastHeard;
            public bool Approved;
            public ConnectionApprovalResponse Pending;
            public ConnectionApprovalRequest Request;
        }

        readonly NetworkManager manager;
        readonly Socket socket;
        readonly bool server;
        readonly EndPoint serverEndPoint;
        readonly byte[] connectPayload;
        readonly Dictionary<string, Peer> peers = new();
        readonly Dictionary<(string, uint), byte[][]> partial = new();
        readonly byte[] buffer = new byte[65536];
        uint nextMessage;
        ulong nextClientId = 1;
        float lastSent, lastPose, lastHeard, started;
        readonly Dictionary<ulong, (Vector3, Quaternion)> sentPoses = new();

        NetworkWire(NetworkManager manager, Socket socket, bool server, EndPoint serverEndPoint, byte[] payload)
        {
            this.manager = manager;
            this.socket = socket;
            this.server = server;
            this.serverEndPoint = serverEndPoint;
            connectPayload = payload;
            started = lastHeard = Time.realtimeSinceStartup;
            RpcPatcher.PatchAll();
        }

        static float Now => Time.realtimeSinceStartup;

        internal static NetworkWire Listen(NetworkManager manager, UnityTransport transport)
        {
            var address = IPAddress.Parse(transport.ConnectionData.ServerListenAddress ?? transport.ConnectionData.Address);
            var socket = NewSocket();
            try { socket.Bind(new IPEndPoint(address, transport.ConnectionData.Port)); }
            catch (SocketException e)
            {
                Debug.LogError($"[Netcode] Can't listen on {address}:{transport.ConnectionData.Port}: {e.Message}");
                socket.Dispose();
                return null;
            }
            return new NetworkWire(manager, socket, true, null, null);
        }

        internal static NetworkWire Connect(NetworkManager manager, UnityTransport transport, byte[] payload)
        {
            if (!IPAddress.TryParse(transport.ConnectionData.Address, out var address))
                address = Dns.GetHostAddresses(transport.ConnectionData.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
            var socket = NewSocket();
            socket.Bind(new IPEndPoint(address.Equals(IPAddress.Loopback) ? IPAddress.Loopback : IPAddress.Any, 0));
            var wire = new NetworkWire(manager, socket, false, new IPEndPoint(address, transport.ConnectionData.Port), payload ?? Array.Empty<byte>());
            wire.lastSent = -ConnectEvery;
            return wire;
        }

        static Socket NewSocket() => new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };

        // ---------------------------------------------------------------- sending

        void Send(EndPoint to, Kind kind, Action<BinaryWriter> body = null)
        {
            // Each datagram is sent once, with no acknowledgement, resend or ordering, and a
            // SocketException drops it silently, unlike the reliable pipeline Netcode uses by
            // default: one lost fragment loses the whole message, be it an RPC, a spawn or a
            // variable update, and its other fragments stay in partial for good.
            using var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream)) { w.Write((byte)kind); body?.Invoke(w); }
            var message = stream.ToArray();
            var id = ++nextMessage;
            var count = (message.Length + MaxDatagram - Header - 1) / (MaxDatagram - Header);
            for (var i = 0; i < Math.Max(count, 1); i++)
            {
                var size = Math.Min(MaxDatagram - Header, message.Length - i * (MaxDatagram - Header));
                var datagram = new byte[Header + size];
                BitConverter.TryWriteBytes(datagram.AsSpan(0), id);
                BitConverter.TryWriteBytes(datagram.AsSpan(4), (ushort)i);
                BitConverter.TryWriteBytes(datagram.AsSpan(6), (ushort)count);
                Array.Copy(message, i * (MaxDatagram - Header), datagram, Header, size);
                try { socket.SendTo(datagram, to); }
                catch (SocketException) { }
            }
            if (!server) lastSent = Now;
        }

        void ToClients(Kind kind, Action<BinaryWriter> body, ulong except = ulong.MaxValue)
        {
            foreach (var peer in peers.Values.Where(p => p.Approved && p.ClientId != except)) Send(peer.EndPoint, kind, body);
            lastSent = Now;
        }

        void ToClient(ulong clientId, Kind kind, Action<BinaryWriter> body)
        {
            var peer = peers.Values.FirstOrDefault(p => p.Approved && p.ClientId == clientId);
            if (peer != null) Send(peer.EndPoint, kind, body);
        }

        internal void SendSpawn(NetworkObject obj) => ToClients(Kind.Spawn, w => WriteSpawn(w, obj));

        void WriteSpawn(BinaryWriter w, NetworkObject obj)
        {
            w.Write(obj.NetworkObjectId);
            w.Write(obj.PrefabName ?? "");
            w.Write(obj.OwnerClientId);
            w.Write(obj.IsPlayerObject);
            Codec.Write(w, obj.transform.position);
            Codec.Write(w, obj.transform.rotation);
            var behaviours = obj.Behaviours();
            w.Write(behaviours.Count);
            foreach (var b in behaviours)
            {
                var vars = b.Variables();
                w.Write(vars.Count);
                foreach (var v in vars) { Codec.Write(w, v.BoxedValue); v.Dirty = false; }
            }
        }

        internal void SendDespawn(NetworkObject obj)
        {
            if (server) ToClients(Kind.Despawn, w => w.Write(obj.NetworkObjectId));
        }

        internal void SendRpc(NetworkBehaviour behaviour, MethodInfo method, object[] args, IEnumerable<ulong> targets)
        {
            void Body(BinaryWriter w)
            {
                w.Write(behaviour.NetworkObjectId);
                w.Write(behaviour.NetworkObject.Behaviours().IndexOf(behaviour));
                w.Write(method.Name);
                var parameters = method.GetParameters().Where(p => p.ParameterType != typeof(RpcParams)).ToList();
                w.Write(parameters.Count);
                foreach (var p in parameters) Codec.Write(w, args[p.Position]);
            }
            if (!server) Send(serverEndPoint, Kind.Rpc, Body);
            else foreach (var id in targets) ToClient(id, Kind.Rpc, Body);
        }

        internal void Close()
        {
            if (server) foreach (var peer in peers.Values.Where(p => p.Approved)) Send(peer.EndPoint, Kind.Disconnect, w => w.Write(""));
            else Send(serverEndPoint, Kind.Disconnect, w => w.Write(""));
            socket.Dispose();
        }

        // ---------------------------------------------------------------- the frame's work

        internal void Pump()
        {
            Receive();
            if (manager.wire != this) return;
            if (server) ServerWork(); else ClientWork();
        }

        void Receive()
        {
            while (manager.wire == this)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    if (socket.Available == 0) return;
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (length < Header) continue;
                var id = BitConverter.ToUInt32(buffer, 0);
                int index = BitConverter.ToUInt16(buffer, 4), count = BitConverter.ToUInt16(buffer, 6);
                var data = buffer.AsSpan(Header, length - Header).ToArray();
                var key = (from.ToString(), id);
                if (count > 1)
                {
                    if (!partial.TryGetValue(key, out var parts)) partial[key] = parts = new byte[count][];
                    if (index >= parts.Length) continue;
                    parts[index] = data;
                    if (parts.Any(p => p == null)) continue;
                    partial.Remove(key);
                    data = parts.SelectMany(p => p).ToArray();
                }
                try { Handle(from, data); }
                catch (Exception e) when (e is EndOfStreamException or IOException or ArgumentException) { Debug.LogWarning("[Netcode] Dropped a bad message: " + e.Message); }
            }
        }

        void Handle(EndPoint from, byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            var kind = (Kind)r.ReadByte();
            if (server) HandleOnServer(from, kind, r);
            else if (from.Equals(serverEndPoint)) HandleOnClient(kind, r);
        }

        void HandleOnServer(EndPoint from, Kind kind, BinaryReader r)
        {
            peers.TryGetValue(from.ToString(), out var peer);
            if (peer != null) peer.LastHeard = Now;
            switch (kind)
            {
                case Kind.Connect when peer == null:
                    peer = new Peer { EndPoint = from, ClientId = nextClientId++, LastHeard = Now };
                    peers[from.ToString()] = peer;
                    peer.Request = new ConnectionApprovalRequest { Payload = r.ReadBytes(r.ReadInt32()), ClientNetworkId = peer.ClientId };
                    peer.Pending = new ConnectionApprovalResponse();
                    // NetworkConfig.ConnectionApproval is not read in this stub: the callback runs
                    // whenever it is set, while Netcode calls it only when ConnectionApproval is
                    // on and otherwise approves with a player object.
                    if (manager.ConnectionApprovalCallback != null) manager.ConnectionApprovalCallback(peer.Request, peer.Pending);
                    else (peer.Pending.Approved, peer.Pending.CreatePlayerObject) = (true, true);
                    break;
                case Kind.Disconnect when peer != null:
                    Drop(peer);
                    break;
                case Kind.Rpc when peer is { Approved: true }:
                    InvokeRpc(r, peer.ClientId);
                    break;
                case Kind.Var when peer is { Approved: true }:
                {
                    var (obj, variable) = ReadVar(r);
                    var value = Codec.Read(r);
                    if (obj == null || variable == null || obj.OwnerClientId != peer.ClientId || variable.WritePerm != NetworkVariableWritePermission.Owner) return;
                    variable.SetFromWire(Codec.To(value, variable.ValueType));
                    var (b, v) = (obj.Behaviours().IndexOf(variable.Behaviour), variable.Behaviour.Variables().IndexOf(variable));
                    ToClients(Kind.Var, w => { w.Write(obj.NetworkObjectId); w.Write(b); w.Write(v); Codec.Write(w, variable.BoxedValue); }, peer.ClientId);
                    break;
                }
                case Kind.Pose when peer is { Approved: true }:
                {
                    var id = r.ReadUInt64();
                    var (position, rotation) = (Codec.ReadVector3(r), Codec.ReadQuaternion(r));
                    if (!manager.spawned.TryGetValue(id, out var obj) || obj.OwnerClientId != peer.ClientId) return;
                    obj.transform.SetPositionAndRotation(position, rotation);
                    ToClients(Kind.Pose, w => { w.Write(id); Codec.Write(w, position); Codec.Write(w, rotation); }, peer.ClientId);
                    break;
                }
            }
        }

        void ServerWork()
        {
            // Approvals that were pending come through once the callback has decided.
            foreach (var peer in peers.Values.Where(p => !p.Approved && p.Pending != null && !p.Pending.Pending).ToList())
            {
                var response = peer.Pending;
                peer.Pending = null;
                if (!response.Approved)
                {
                    Send(peer.EndPoint, Kind.Refused, w => w.Write(response.Reason ?? ""));
                    peers.Remove(peer.EndPoint.ToString());
                    continue;
                }
                peer.Approved = true;
                manager.clients[peer.ClientId] = new NetworkClient { ClientId = peer.ClientId };
                Send(peer.EndPoint, Kind.Accepted, w => { w.Write(peer.ClientId); w.Write(manager.ServerTime.Time); });
                foreach (var obj in manager.spawned.Values.ToList()) Send(peer.EndPoint, Kind.Spawn, w => WriteSpawn(w, obj));
                if (response.CreatePlayerObject && manager.NetworkConfig.PlayerPrefab != null)
                {
                    var player = UnityEngine.Object.Instantiate(manager.NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                    player.GetComponent<NetworkObject>().ServerSpawn(manager, peer.ClientId, isPlayer: true);
                }
                manager.RaiseClientConnected(peer.ClientId);
            }

            // The timeout is used here for silence from a peer, and on a client also for the wait
            // for Accepted; in Netcode ClientConnectionBufferTimeout is only how long the server
            // waits for a client's connection request, and silence is judged by the transport's
            // disconnect timeout.
            foreach (var peer in peers.Values.Where(p => Now - p.LastHeard > manager.NetworkConfig.ClientConnectionBufferTimeout).ToList())
                Drop(peer);

            // Values the server wrote since the last frame.
            foreach (var obj in manager.spawned.Values.ToList())
            {
                var behaviours = obj.Behaviours();
                for (var b = 0; b < behaviours.Count; b++)
                {
                    var vars = behaviours[b].Variables();
                    for (var v = 0; v < vars.Count; v++)
                    {
                        if (!vars[v].Dirty) continue;
                        vars[v].Dirty = false;
                        var (bi, vi, value) = (b, v, vars[v].BoxedValue);
                        ToClients(Kind.Var, w => { w.Write(obj.NetworkObjectId); w.Write(bi); w.Write(vi); Codec.Write(w, value); });
                    }
                }
            }

            if (Now - lastSent > AliveEvery) ToClients(Kind.Alive, w => w.Write(manager.ServerTime.Time));
        }

        void Drop(Peer peer)
        {
            peers.Remove(peer.EndPoint.ToString());
            if (!peer.Approved) return;
            manager.clients.Remove(peer.ClientId);
            manager.RaiseClientDisconnected(peer.ClientId);
            // Only the player object is despawned; other objects the client owned stay spawned
            // with that client's id as owner, whereas Netcode destroys them unless
            // DontDestroyWithOwner is set.
            foreach (var obj in manager.spawned.Values.Where(o => o.IsPlayerObject && o.OwnerClientId == peer.ClientId).ToList())
                obj.Despawn();
        }

        void HandleOnClient(Kind kind, BinaryReader r)
        {
            lastHeard = Now;
            switch (kind)
            {
                case Kind.Accepted when !manager.IsConnectedClient:
                    manager.LocalClientId = r.ReadUInt64();
                    SyncTime(r.ReadDouble());
                    manager.IsConnectedClient = true;
                    manager.RaiseClientConnected(manager.LocalClientId);
                    break;
                case Kind.Refused:
                case Kind.Disconnect:
                    manager.DisconnectReason = r.ReadString();
                    manager.RaiseClientDisconnected(manager.LocalClientId);
                    socket.Dispose();
                    manager.ShutdownNow();
                    break;
                case Kind.Alive:
                    SyncTime(r.ReadDouble());
                    break;
                case Kind.Spawn when manager.IsConnectedClient:
                    SpawnFromWire(r);
                    break;
                case Kind.Despawn:
                    if (manager.spawned.Remove(r.ReadUInt64(), out var gone)) gone.DespawnLocal(destroy: true);
                    break;
                case Kind.Var:
                {
                    var (_, variable) = ReadVar(r);
                    var value = Codec.Read(r);
                    variable?.SetFromWire(Codec.To(value, variable.ValueType));
                    break;
                }
                case Kind.Rpc:
                    InvokeRpc(r, NetworkManager.ServerClientId);
                    break;
                case Kind.Pose:
                {
                    var id = r.ReadUInt64();
                    var (position, rotation) = (Codec.ReadVector3(r), Codec.ReadQuaternion(r));
                    // Received poses are applied at once, without interpolation, and scale is
                    // never sent, while Netcode's NetworkTransform interpolates by default and can
                    // sync scale; owners send at most once per PoseEvery seconds and only when the
                    // pose changed.
                    if (manager.spawned.TryGetValue(id, out var obj) && !obj.IsOwner) obj.transform.SetPositionAndRotation(position, rotation);
                    break;
                }
            }
        }

        /// <summary>
        /// The offset takes the server's clock as of the moment the message arrives, with no
        /// allowance for transit time, so a client's ServerTime trails the server's by the one-way
        /// delay; Netcode's clients estimate server time using the measured round-trip time.
        /// </summary>
        void SyncTime(double serverTime) => manager.timeOffset = serverTime - (Now - manager.startTime);

        void SpawnFromWire(BinaryReader r)
        {
            var id = r.ReadUInt64();
            var prefabName = r.ReadString();
            var owner = r.ReadUInt64();
            var isPlayer = r.ReadBoolean();
            var (position, rotation) = (Codec.ReadVector3(r), Codec.ReadQuaternion(r));
            var values = new List<List<object>>();
            for (int b = 0, n = r.ReadInt32(); b < n; b++)
                values.Add(Enumerable.Range(0, r.ReadInt32()).Select(_ => Codec.Read(r)).ToList());

            if (manager.spawned.TryGetValue(id, out var existing))
            {
                existing.OwnerClientId = owner;
                return;
            }
            var prefab = manager.FindPrefab(prefabName);
            if (prefab == null) { Debug.LogError("[Netcode] No registered prefab named " + prefabName); return; }
            var obj = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            obj.spawnedFromPrefab = true;
            var behaviours = obj.Behaviours();
            for (var b = 0; b < behaviours.Count && b < values.Count; b++)
            {
                var vars = behaviours[b].Variables();
                for (var v = 0; v < vars.Count && v < values[b].Count; v++) vars[v].SetFromWire(Codec.To(values[b][v], vars[v].ValueType));
            }
            obj.SpawnLocal(manager, id, owner, isPlayer);
        }

        void ClientWork()
        {
            if (!manager.IsConnectedClient)
            {
                if (Now - started > manager.NetworkConfig.ClientConnectionBufferTimeout) { Lost(); return; }
                if (Now - lastSent >= ConnectEvery) Send(serverEndPoint, Kind.Connect, w => { w.Write(connectPayload.Length); w.Write(connectPayload); });
                return;
            }
            if (Now - lastHeard > manager.NetworkConfig.ClientConnectionBufferTimeout) { Lost(); return; }

            foreach (var obj in manager.spawned.Values.Where(o => o.IsOwner).ToList())
            {
                // Owner-written variables go to the server, which passes them on.
                var behaviours = obj.Behaviours();
                for (var b = 0; b < behaviours.Count; b++)
                {
                    var vars = behaviours[b].Variables();
                    for (var v = 0; v < vars.Count; v++)
                    {
                        if (!vars[v].Dirty || vars[v].WritePerm != NetworkVariableWritePermission.Owner) continue;
                        vars[v].Dirty = false;
                        var (bi, vi, value) = (b, v, vars[v].BoxedValue);
                        Send(serverEndPoint, Kind.Var, w => { w.Write(obj.NetworkObjectId); w.Write(bi); w.Write(vi); Codec.Write(w, value); });
                    }
                }
                // The owner's NetworkTransform pose, when it moved.
                if (Now - lastPose >= PoseEvery && obj.GetComponent<NetworkTransform>() != null)
                {
                    var pose = (obj.transform.position, obj.transform.rotation);
                    if (!sentPoses.TryGetValue(obj.NetworkObjectId, out var last) || last != pose)
                    {
                        sentPoses[obj.NetworkObjectId] = pose;
                        Send(serverEndPoint, Kind.Pose, w => { w.Write(obj.NetworkObjectId); Codec.Write(w, pose.position); Codec.Write(w, pose.rotation); });
                    }
                }
            }
            if (Now - lastPose >= PoseEvery) lastPose = Now;
            if (Now - lastSent > AliveEvery) Send(serverEndPoint, Kind.Alive);
        }

        /// <summary>The server went quiet, or never answered.</summary>
        void Lost()
        {
            manager.DisconnectReason = "";
            manager.RaiseClientDisconnected(manager.LocalClientId);
            socket.Dispose();
            manager.ShutdownNow();
        }

        (NetworkObject, NetworkVariableBase) ReadVar(BinaryReader r)
        {
            var id = r.ReadUInt64();
            int b = r.ReadInt32(), v = r.ReadInt32();
            if (!manager.spawned.TryGetValue(id, out var obj)) return (null, null);
            var behaviours = obj.Behaviours();
            if (b < 0 || b >= behaviours.Count) return (obj, null);
            var vars = behaviours[b].Variables();
            return (obj, v >= 0 && v < vars.Count ? vars[v] : null);
        }

        void InvokeRpc(BinaryReader r, ulong sender)
        {
            var id = r.ReadUInt64();
            var index = r.ReadInt32();
            var name = r.ReadString();
            var args = Enumerable.Range(0, r.ReadInt32()).Select(_ => Codec.Read(r)).ToList();
            if (!manager.spawned.TryGetValue(id, out var obj)) return;
            var behaviours = obj.Behaviours();
            if (index < 0 || index >= behaviours.Count) return;
            RpcPatcher.Invoke(behaviours[index], name, args, sender);
        }
    }
}
