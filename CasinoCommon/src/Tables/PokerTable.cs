/*
 * A networked poker table in which the server owns the game state and clients only send requests.
 * The server publishes each new state as compact JSON in a synced fixed string, and every client
 * rebuilds its copy when that value changes. Sit, leave and action requests reach the server
 * through RPCs and go to an IPokerTableServer, which the static ServerFactory supplies when the
 * table spawns. That object also receives a tick every frame. Notices, balances and hole cards go
 * back to one client at a time through targeted RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Common.Tables
{
    /// A Texas Hold'em table. The turn clock runs on the server and the game state travels
    /// to the clients as JSON; each client receives its own hole cards separately.
    public sealed class PokerTable : NetworkBehaviour, ICasinoTable
    {
        /// <summary>
        /// Equals the byte capacity of FixedString4096Bytes, so any JSON within this limit fits in
        /// stateJson.
        /// </summary>
        public const int MaxStateBytes = 4093;
        public const float SitDistance = 4f;
        public const float LeaveDistance = 6f;

        /// <summary>
        /// Raised on the receiving client by NoticeRpc; the table is passed along because the event
        /// is static and shared by all tables.
        /// </summary>
        public static event Action<PokerTable, string> Notice;
        public static event Action<long> BalanceChanged;

        /// The game installs the real poker logic; null disables the server logic.
        public static Func<PokerTable, IPokerTableServer> ServerFactory;

        /// <summary>
        /// Filled in OnNetworkSpawn and emptied in OnNetworkDespawn, so it only holds tables that
        /// are currently spawned.
        /// </summary>
        static readonly List<PokerTable> SpawnedTables = new List<PokerTable>();
        public static IReadOnlyList<PokerTable> Spawned => SpawnedTables;

        readonly NetworkVariable<FixedString32Bytes> tableId = new NetworkVariable<FixedString32Bytes>();
        readonly NetworkVariable<FixedString32Bytes> displayName = new NetworkVariable<FixedString32Bytes>();
        readonly NetworkVariable<FixedString4096Bytes> stateJson = new NetworkVariable<FixedString4096Bytes>();

        /// <summary>
        /// On the server this is the object given to Publish; on clients it is rebuilt from
        /// stateJson by ReadState.
        /// </summary>
        PokerTableState state = new PokerTableState();
        IPokerTableServer server;

        public string TableId => tableId.Value.ToString();
        public string DisplayName => displayName.Value.ToString();
        Transform ICasinoTable.transform => transform;

        /// Latest poker state as published by the server.
        public PokerTableState State => state;

        /// Hand number the hole cards in MyCards belong to.
        public int MyCardsHand { get; private set; }
        /// Hole cards this client received, as card codes.
        public string[] MyCards { get; private set; } = new string[0];

        /// Is this user seated at the table and not away?
        public bool IsSeated(Guid userId)
        {
            var seat = state.SeatOf(userId);
            // A missing seat fails the pattern, so users who are not seated and users who are away
            // both give false.
            return seat is { Away: false };
        }

        public void ServerSetup(string id, string name)
        {
            tableId.Value = new FixedString32Bytes(id);
            displayName.Value = new FixedString32Bytes(name);
        }

        public override void OnNetworkSpawn()
        {
            SpawnedTables.Add(this);
            // Subscribing before the first ReadState means the value synced at spawn and every
            // later change are both read.
            stateJson.OnValueChanged += OnStateJsonChanged;
            ReadState();

            if (IsServer)
            {
                // The factory is read only once, at spawn. If it is null or returns null, Update
                // and the request RPCs do nothing for this table.
                server = ServerFactory?.Invoke(this);
                if (server == null)
                    Debug.LogError($"[Casino] Poker table {TableId} has no server logic.");
            }
        }

        public override void OnNetworkDespawn()
        {
            SpawnedTables.Remove(this);
            stateJson.OnValueChanged -= OnStateJsonChanged;
            // Clearing the server stops the ticks and the handling of requests after despawn.
            server = null;
        }

        void Update()
        {
            if (!IsServer || server == null)
                return;

            server.Tick(NetworkManager.ServerTime.Time);
        }

        /// Server. Sends the whole state to every client.
        public void Publish(PokerTableState newState)
        {
            var json = PokerTableState.Serialize(newState);
            // Counts UTF-8 bytes, not characters, because the fixed string is limited by bytes. A
            // two-byte character such as "é" in a username uses two of the 4093 bytes.
            if (Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
            {
                Debug.LogError($"[Casino] Poker table {TableId} state is too large to send ({json.Length} chars).");
                // Both state and stateJson keep their previous values, so clients go on showing
                // the last state that was sent.
                return;
            }

            // Stored directly because ReadState does nothing on the server. Later changes to this
            // same object show on the server at once but reach clients only at the next Publish.
            state = newState;
            stateJson.Value = new FixedString4096Bytes(json);
        }

        /// Server.
        public void SendNotice(ulong clientId, string message)
        {
            // A Temp target is only meant for this single call, so it is created fresh each time
            // and never kept.
            NoticeRpc(message, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// Server.
        public void SendBalance(ulong clientId, long balance)
        {
            BalanceRpc(balance, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// Server.
        public void SendHoleCards(ulong clientId, int hand, string cards)
        {
            HoleCardsRpc(hand, cards, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// Server. The client's current in-world position, if it has a player object.
        public Vector3? PlayerPosition(ulong clientId)
        {
            // Null when the client is not connected or has no player object.
            return NetworkManager.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null
                ? client.PlayerObject.transform.position
                : null;
        }

        public void RequestSit()
        {
            // No user id is sent; the server takes the sender from the RPC parameters.
            SitRpc();
        }

        public void RequestLeave()
        {
            LeaveRpc();
        }

        /// <summary>
        /// Sends a player command; the server checks it against state.Turn.
        /// raiseTo is the raise total for the move.
        /// </summary>
        public void RequestAction(int turn, int move, long raiseTo)
        {
            // The turn passed here should be the State.Turn this client last received, so the
            // server can reject a move made for an earlier turn.
            ActionRpc(turn, move, raiseTo);
        }

        /// <summary>
        /// Each request RPC passes the sender's client id to the server logic. When no server logic
        /// is installed, the null-conditional call drops the request.
        /// </summary>
        [Rpc(SendTo.Server)]
        void SitRpc(RpcParams rpc = default) => server?.OnSit(rpc.Receive.SenderClientId);

        [Rpc(SendTo.Server)]
        void LeaveRpc(RpcParams rpc = default) => server?.OnLeave(rpc.Receive.SenderClientId);

        [Rpc(SendTo.Server)]
        void ActionRpc(int turn, int move, long raiseTo, RpcParams rpc = default) =>
            server?.OnAction(rpc.Receive.SenderClientId, turn, move, raiseTo);

        /// <summary>
        /// Runs only on the client named in the RpcTarget; the parameters are used only for
        /// routing.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        void NoticeRpc(string message, RpcParams rpc) => Notice?.Invoke(this, message);

        [Rpc(SendTo.SpecifiedInParams)]
        void BalanceRpc(long balance, RpcParams rpc) => BalanceChanged?.Invoke(balance);

        [Rpc(SendTo.SpecifiedInParams)]
        void HoleCardsRpc(int hand, string cards, RpcParams rpc)
        {
            MyCardsHand = hand;
            // Splits on single spaces, so "a b" gives two codes. An empty string gives one empty
            // element, not an empty array.
            MyCards = cards.Split(' ');
        }

        /// <summary>
        /// The previous value is ignored; ReadState always parses the current one.
        /// </summary>
        void OnStateJsonChanged(FixedString4096Bytes previous, FixedString4096Bytes current) => ReadState();

        void ReadState()
        {
            if (IsServer)
                return;

            try
            {
                state = PokerTableState.Deserialize(stateJson.Value.ToString());
            }
            catch (Exception e)
            {
                // When parsing fails, state keeps its last readable value.
                Debug.LogWarning($"[Casino] Unreadable poker table state: {e.Message}");
            }
        }
    }

    /// <summary>
    /// The public state of a poker table, as JSON.
    /// </summary>
    public sealed class PokerTableState
    {
        /// <summary>
        /// The short JSON keys keep the serialized state small enough to stay under MaxStateBytes.
        /// </summary>
        [JsonProperty("p")] public string Phase = PokerTablePhases.Closed;
        [JsonProperty("d")] public double Deadline;
        [JsonProperty("h")] public int Hand;
        [JsonProperty("btn")] public int Button = -1;
        [JsonProperty("t")] public int Turn;
        [JsonProperty("as")] public int ActingSeat = -1;
        [JsonProperty("b")] public List<string> Board = new List<string>();
        [JsonProperty("bb")] public long BigBlind;
        [JsonProperty("max")] public long MaxStack;
        [JsonProperty("c")] public long ToCall;
        [JsonProperty("r1")] public long MinRaiseTo;
        [JsonProperty("r2")] public long MaxRaiseTo;
        [JsonProperty("pot")] public long Pot;
        [JsonProperty("s")] public List<PokerSeatState> Seats = new List<PokerSeatState>();
        [JsonProperty("m")] public string Message = "";

        public PokerSeatState SeatOf(Guid userId)
        {
            // The "N" format is 32 hex digits with no hyphens, so UserId must be stored in that
            // form to match. Returns null when there is no match.
            var id = userId.ToString("N");
            return Seats.FirstOrDefault(s => s.UserId == id);
        }

        public static string Serialize(PokerTableState state) =>
            JsonConvert.SerializeObject(state, Formatting.None);

        public static PokerTableState Deserialize(string json)
        {
            // A null or empty value, as on a client that has had nothing published yet, gives a
            // new default state in the "closed" phase.
            return string.IsNullOrEmpty(json)
                ? new PokerTableState()
                : JsonConvert.DeserializeObject<PokerTableState>(json);
        }
    }

    public sealed class PokerSeatState
    {
        [JsonProperty("i")] public int Seat;
        [JsonProperty("u")] public string UserId = "";
        [JsonProperty("n")] public string Username = "";
        /// <summary>
        /// Ignore leaves false and zero values out of the JSON. When reading, the missing fields
        /// keep their defaults, so nothing is lost and the payload is smaller.
        /// </summary>
        [JsonProperty("a", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Away;
        [JsonProperty("in", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool InHand;
        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Folded;
        [JsonProperty("k", DefaultValueHandling = DefaultValueHandling.Ignore)] public long Stack;
        [JsonProperty("b", DefaultValueHandling = DefaultValueHandling.Ignore)] public long Bet;
        [JsonProperty("r", DefaultValueHandling = DefaultValueHandling.Ignore)] public long Net;
        [JsonProperty("l")] public string LastMove = "";
        /// <summary>
        /// Cards, unlike the flags, is always written, even when the list is empty.
        /// </summary>
        [JsonProperty("c")] public List<string> Cards = new List<string>();
        [JsonProperty("hn")] public string HandName = "";
        [JsonProperty("w", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Waiting;
    }
}
