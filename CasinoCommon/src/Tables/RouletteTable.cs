/*
 * Keeps one roulette table in sync by serializing its whole state to compact JSON in a single
 * server-written network variable, which clients parse back whenever it changes. The server never
 * parses that variable and keeps the object it last passed to Publish. Client actions travel as
 * server RPCs to an IRouletteTableServer made by the static ServerFactory at spawn, and the server
 * ticks it every frame with network server time. Notices and balances reach one client through
 * targeted RPCs that raise static events there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using Casino.Games;

namespace Casino.Common.Tables
{
    // The synced shape of one roulette table: its phase, the winning number, a deadline,
    // the recent winning numbers and every player there. The JSON rides one FixedString4096.
    public sealed class RouletteTableState
    {
        [JsonProperty("p")]
        public string Phase = RouletteTablePhases.Closed;
        [JsonProperty("w")]
        public int Number = -1;
        [JsonProperty("d")]
        public double Deadline;
        [JsonProperty("h")]
        public List<int> History = new List<int>();
        [JsonProperty("s")]
        public List<RoulettePlayerState> Players = new List<RoulettePlayerState>();

        /// <summary>
        /// Ids are compared in the Guid "N" form, 32 hex digits without hyphens, so UserId must be
        /// stored that way; returns the first match, or null when the user is absent.
        /// </summary>
        public RoulettePlayerState Player(Guid userId)
        {
            string id = userId.ToString("N");
            foreach (var p in Players) if (p.UserId == id) return p;
            return null;
        }

        // Property names stay one letter so the state fits in a single FixedString4096.
        public static string Serialize(RouletteTableState state)
        {
            return JsonConvert.SerializeObject(state, Formatting.None);
        }

        public static RouletteTableState Deserialize(string json)
        {
            // The variable starts as an empty string, so a client that reads before the first
            // publish gets a default table: phase "closed", number -1, no players.
            if (string.IsNullOrEmpty(json)) return new RouletteTableState();
            return JsonConvert.DeserializeObject<RouletteTableState>(json);
        }
    }

    // One player as the tables view sees them.
    public sealed class RoulettePlayerState
    {
        [JsonProperty("u")] public string UserId = "";
        [JsonProperty("n")] public string Username = "";
        // Pairs of bet spot and amount.
        [JsonProperty("b")] public List<long> Bets = new List<long>();
        /// <summary>
        /// Ignore leaves out false or zero values to save bytes; on reading, a missing key leaves
        /// the field at its default.
        /// </summary>
        [JsonProperty("a", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Away;
        [JsonProperty("c", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Waiting;
        [JsonProperty("r", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long Net;
        [JsonIgnore] public long TotalBet
        {
            get
            {
                long sum = 0;
                // Bets is flat, spot then amount, so only odd indices are summed: [17, 50, 3, 20]
                // gives 50 + 20 = 70, and a trailing spot without an amount is skipped.
                for (int i = 1; i < Bets.Count; i += 2) sum += Bets[i];
                return sum;
            }
        }
    }

    // One NetworkBehaviour carries the whole table on a single state variable. The server
    // runs the games and arbitrates every action.
    public sealed class RouletteTable : NetworkBehaviour, ICasinoTable
    {
        // One FixedString4096 holds 4093 UTF-8 bytes; the server refuses to publish anything
        // bigger rather than truncate it.
        public const int MaxStateBytes = 4093;
        public const float SitDistance = 4f;
        public const float LeaveDistance = 6f;
        public const float SpinSeconds = 6f;

        private readonly NetworkVariable<FixedString32Bytes> tableId = new NetworkVariable<FixedString32Bytes>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString32Bytes> displayName = new NetworkVariable<FixedString32Bytes>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString4096Bytes> stateJson = new NetworkVariable<FixedString4096Bytes>(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Static, so it lists every spawned table in this process; entries are added on spawn and
        /// removed on despawn.
        /// </summary>
        private static readonly List<RouletteTable> SpawnedTables = new List<RouletteTable>();
        public static IReadOnlyList<RouletteTable> Spawned { get { return SpawnedTables; } }

        public string TableId { get { return tableId.Value.ToString(); } }
        public string DisplayName { get { return displayName.Value.ToString(); } }
        public RouletteTableState State { get { return state; } }

        public bool IsSeated(Guid userId)
        {
            RoulettePlayerState player = state.Player(userId);
            // A player marked Away stays in the list but does not count as seated.
            return player != null && !player.Away;
        }

        public static event Action<RouletteTable, string> Notice;
        public static event Action<long> BalanceChanged;

        private RouletteTableState state = new RouletteTableState();

        Transform ICasinoTable.transform { get { return transform; } }

        public static Func<RouletteTable, IRouletteTableServer> ServerFactory;
        private IRouletteTableServer server;

        /// <summary>
        /// Only the server may write these variables, so this must run on the server.
        /// </summary>
        public void ServerSetup(string id, string name)
        {
            tableId.Value = new FixedString32Bytes(id);
            displayName.Value = new FixedString32Bytes(name);
        }

        public override void OnNetworkSpawn()
        {
            SpawnedTables.Add(this);
            // OnValueChanged fires only on later changes, so the value already present at spawn is
            // read straight after.
            stateJson.OnValueChanged += OnStateJsonChanged;
            ReadState();

            if (IsServer)
            {
                // ServerFactory must be assigned before spawn; without it the RPC handlers below
                // do nothing because server is null.
                server = ServerFactory?.Invoke(this);
                if (server == null) Debug.LogError("[Casino] Roulette table " + TableId + " has no server logic.");
            }
        }

        public override void OnNetworkDespawn()
        {
            SpawnedTables.Remove(this);
            stateJson.OnValueChanged -= OnStateJsonChanged;
            server = null;
        }

        private void Update()
        {
            if (IsServer && server != null) server.Tick(NetworkManager.ServerTime.Time);
        }

        public void Publish(RouletteTableState newState)
        {
            string json = RouletteTableState.Serialize(newState);
            // The limit is in UTF-8 bytes, not chars, so the char count in the log can be lower
            // than the real size when names hold non-ASCII text.
            if (Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
            {
                // Dropping the update beats letting the write throw and kill a server frame.
                Debug.LogError("[Casino] Roulette table " + TableId + " state is too large to send (" + json.Length + " chars).");
                // A rejected update leaves both the server's state and the synced JSON at the last
                // accepted state.
                return;
            }
            // The server adopts the object here because ReadState skips the server.
            state = newState;
            stateJson.Value = new FixedString4096Bytes(json);
        }

        public void SendNotice(ulong clientId, string message)
        {
            // A Temp target is meant to be used for this one send only.
            NoticeRpc(message, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        public void SendBalance(ulong clientId, long balance)
        {
            BalanceRpc(balance, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        public Vector3? PlayerPosition(ulong clientId)
        {
            if (NetworkManager.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null)
                return client.PlayerObject.transform.position;
            return null;
        }

        public void RequestSit() { SitRpc(); }
        public void RequestLeave() { LeaveRpc(); }
        public void RequestBet(int spot, long amount) { BetRpc(spot, amount); }

        [Rpc(SendTo.Server)]
        private void SitRpc(RpcParams rpc = default)
        {
            // The acting client comes from the received RPC params, not from an argument the
            // caller chooses.
            server?.OnSit(rpc.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        private void LeaveRpc(RpcParams rpc = default)
        {
            server?.OnLeave(rpc.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        private void BetRpc(int spot, long amount, RpcParams rpc = default)
        {
            // Spot and amount reach the server logic exactly as the client sent them.
            server?.OnBet(rpc.Receive.SenderClientId, spot, amount);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void NoticeRpc(string message, RpcParams rpc)
        {
            // Runs only on the targeted client; the event is static, so handlers get the table to
            // tell which one spoke.
            Notice?.Invoke(this, message);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void BalanceRpc(long balance, RpcParams rpc)
        {
            // Runs only on the targeted client; unlike Notice, no table is passed.
            BalanceChanged?.Invoke(balance);
        }

        private void OnStateJsonChanged(FixedString4096Bytes previous, FixedString4096Bytes current)
        {
            ReadState();
        }

        private void ReadState()
        {
            // Parsing here would replace the server's published object with a copy.
            if (IsServer) return;
            // On failure the warning is logged and the previous state is kept.
            try { state = RouletteTableState.Deserialize(stateJson.Value.ToString()); }
            catch (Exception ex) { Debug.LogWarning("[Casino] Unreadable roulette table state: " + ex.Message); }
        }
    }
}
