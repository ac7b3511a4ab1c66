/*
 * Replicates a blackjack table over Netcode. The server builds a BlackjackTableState, and Publish
 * serializes it to compact JSON in one replicated fixed string. Each client decodes that string in
 * ReadState and raises StateChanged. Player requests travel as server RPCs to a server-logic
 * object that ServerFactory creates at spawn and that Update ticks with server time. That logic
 * answers through Publish, SendNotice, SendBalance and PlayerPosition, while static lists and
 * events let UI code find live tables and receive per-player messages.
 */
using System;
using System.Collections.Generic;
using Casino.Games.Blackjack;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Common.Tables
{
    /// <summary>
    /// Networked blackjack table. Identity rides constant NetworkVariables (set before spawn),
    /// the round state goes through one replicated JSON string, and player requests are
    /// forwarded to the server logic.
    /// </summary>
    public sealed class BlackjackTable : NetworkBehaviour, ICasinoTable
    {
        /// <summary>
        /// Upper bound on the UTF-8 byte length of a published state. Publish measures bytes rather
        /// than characters, because multi-byte text takes more room than its character count
        /// suggests in the fixed string holding it.
        /// </summary>
        public const int MaxStateBytes = 4093;

        public const float SitDistance = 4f;
        public const float LeaveDistance = 6f;

        private readonly NetworkVariable<FixedString32Bytes> tableId = new NetworkVariable<FixedString32Bytes>();
        private readonly NetworkVariable<FixedString32Bytes> displayName = new NetworkVariable<FixedString32Bytes>();
        /// <summary>
        /// Holds the whole serialized round. Clients never write it; they only react to its changes
        /// through OnStateJsonChanged.
        /// </summary>
        private readonly NetworkVariable<FixedString4096Bytes> stateJson = new NetworkVariable<FixedString4096Bytes>();

        /// <summary>
        /// Static and shared by all tables. Spawn adds to it and despawn removes from it, so it
        /// lists only tables currently live on this peer.
        /// </summary>
        private static readonly List<BlackjackTable> SpawnedTables = new List<BlackjackTable>();
        public static IReadOnlyList<BlackjackTable> Spawned
        {
            get { return SpawnedTables; }
        }

        /// <summary>
        /// Must be assigned on the server before a table spawns. If it is null or returns null, the
        /// table logs an error and every RPC falls through its null check, so player requests are
        /// dropped without any reply.
        /// </summary>
        public static Func<BlackjackTable, IBlackjackTableServer> ServerFactory;

        private IBlackjackTableServer server;
        /// <summary>
        /// On clients, each successful ReadState replaces this. On the server only Publish replaces
        /// it, and only with a state that fits the byte limit.
        /// </summary>
        private BlackjackTableState state = new BlackjackTableState();

        public string TableId
        {
            get { return tableId.Value.ToString(); }
        }

        public string DisplayName
        {
            get { return displayName.Value.ToString(); }
        }

        public BlackjackTableState State
        {
            get { return state; }
        }

        public event Action<BlackjackTable> StateChanged;
        /// <summary>
        /// Static, so one subscriber hears notices from every table. The sending table is passed
        /// along, while BalanceChanged carries only the amount.
        /// </summary>
        public static event Action<BlackjackTable, string> Notice;
        public static event Action<long> BalanceChanged;

        /// <summary>Server only: set identity before spawning so every client reads it at spawn.</summary>
        public void ServerSetup(string id, string name)
        {
            tableId.Value = new FixedString32Bytes(id);
            displayName.Value = new FixedString32Bytes(name);
        }

        // ICasinoTable

        Transform ICasinoTable.transform
        {
            get { return transform; }
        }

        public override void OnNetworkSpawn()
        {
            SpawnedTables.Add(this);
            stateJson.OnValueChanged += OnStateJsonChanged;
            // Reads the value already present at spawn, so a client that joins mid-round shows the
            // current table without waiting for the next change.
            ReadState();

            if (IsServer)
            {
                server = ServerFactory?.Invoke(this);
                if (server == null)
                    Debug.LogError("[Casino] Table " + TableId + " has no server logic.");
            }
        }

        public override void OnNetworkDespawn()
        {
            SpawnedTables.Remove(this);
            stateJson.OnValueChanged -= OnStateJsonChanged;
            // Clearing the logic stops Update from ticking and turns any later RPC into a no-op.
            server = null;
        }

        private void Update()
        {
            // Tick runs only on the server and receives server time in seconds. Clients never run
            // round logic.
            if (IsServer && server != null)
                server.Tick(NetworkManager.ServerTime.Time);
        }

        // Server logic

        public IBlackjackTableServer Server
        {
            get { return server; }
        }

        public void Publish(BlackjackTableState newState)
        {
            string json = BlackjackTableState.Serialize(newState);

            // The wire cannot carry more than MaxStateBytes, so keep the last sendable
            // state and log instead.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
            {
                // For example, a 5000-byte JSON is rejected here. Both State and the replicated
                // string keep the previous round, so the server and its clients stay consistent.
                Debug.LogError("[Casino] Table " + TableId + " state is too large to send ("
                               + json.Length + " chars).");
                return;
            }

            // Both are assigned only after the size check passes, so the server's State always
            // matches what clients decode.
            state = newState;
            stateJson.Value = new FixedString4096Bytes(json);
        }

        public void SendNotice(ulong clientId, string message)
        {
            // Targets a single client for this one send, so only that player's peer raises Notice.
            NoticeRpc(message, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        public void SendBalance(ulong clientId, long balance)
        {
            BalanceRpc(balance, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        public Vector3? PlayerPosition(ulong clientId)
        {
            // Returns null when the client is not connected or has no player object yet. Callers
            // must handle that case.
            if (NetworkManager.ConnectedClients.TryGetValue(clientId, out NetworkClient client)
                && client.PlayerObject != null)
                return client.PlayerObject.transform.position;

            return null;
        }

        // Client actions

        public void RequestSit()
        {
            SitRpc();
        }

        public void RequestLeave()
        {
            LeaveRpc();
        }

        public void RequestBet(long amount)
        {
            BetRpc(amount);
        }

        public void RequestAction(BlackjackActions action)
        {
            // The enum travels as an int and is checked again on the server in ActionRpc.
            ActionRpc((int)action);
        }

        // RPCs

        [Rpc(SendTo.Server)]
        private void SitRpc(RpcParams rpc = default)
        {
            // The sender id comes from Netcode's receive parameters, not from the request's
            // arguments, so a client cannot name another player in the call.
            server?.OnSit(rpc.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        private void LeaveRpc(RpcParams rpc = default)
        {
            server?.OnLeave(rpc.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        private void BetRpc(long amount, RpcParams rpc = default)
        {
            server?.OnBet(rpc.Receive.SenderClientId, amount);
        }

        [Rpc(SendTo.Server)]
        private void ActionRpc(int action, RpcParams rpc = default)
        {
            // Any int outside the six listed actions, such as 99 from a malformed request, is
            // dropped here before it reaches the server logic.
            var typed = (BlackjackActions)action;
            if (typed != BlackjackActions.Hit
                && typed != BlackjackActions.Stand
                && typed != BlackjackActions.Double
                && typed != BlackjackActions.Split
                && typed != BlackjackActions.Surrender
                && typed != BlackjackActions.Insurance)
                return;

            server?.OnAction(rpc.Receive.SenderClientId, typed);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void NoticeRpc(string message, RpcParams rpc)
        {
            // Runs only on the peer named in the RpcParams target and forwards to the static event
            // for UI listeners.
            Notice?.Invoke(this, message);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void BalanceRpc(long balance, RpcParams rpc)
        {
            BalanceChanged?.Invoke(balance);
        }

        // Replicated state

        private void OnStateJsonChanged(FixedString4096Bytes previous, FixedString4096Bytes current)
        {
            ReadState();
        }

        private void ReadState()
        {
            // The host already holds the server model; re-deserializing it would only
            // hand out a second object the widgets are not watching, so the host's own view is
            // only told that it changed.
            if (IsServer)
            {
                StateChanged?.Invoke(this);
                return;
            }

            // A failed parse leaves the previous state in place and skips StateChanged, so
            // listeners never receive a partly read round.
            try
            {
                state = BlackjackTableState.Deserialize(stateJson.Value.ToString());
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Casino] Unreadable table state: " + ex.Message);
                return;
            }

            StateChanged?.Invoke(this);
        }
    }

    // Wire shapes (server-built, deserialized on every client by BlackjackTable)

    public sealed class BlackjackTableState
    {
        /// <summary>
        /// Short keys shrink every published state against the MaxStateBytes limit.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("p")]
        public string Phase = BlackjackTablePhases.Closed;

        [Newtonsoft.Json.JsonProperty("s")]
        public List<BlackjackSeatState> Seats = new List<BlackjackSeatState>();

        [Newtonsoft.Json.JsonProperty("as")]
        public int ActiveSeat = -1;

        [Newtonsoft.Json.JsonProperty("ah")]
        public int ActiveHand = -1;

        [Newtonsoft.Json.JsonProperty("dc")]
        public List<string> DealerCards = new List<string>();

        [Newtonsoft.Json.JsonProperty("d")]
        public double Deadline;

        [Newtonsoft.Json.JsonProperty("min")]
        public long MinBet;

        [Newtonsoft.Json.JsonProperty("max")]
        public long MaxBet;

        [Newtonsoft.Json.JsonProperty("unit")]
        public long BetUnit;

        [Newtonsoft.Json.JsonProperty("aa")]
        public int ActiveActions;

        [Newtonsoft.Json.JsonProperty("m")]
        public string Message = "";

        [Newtonsoft.Json.JsonProperty("dt")]
        public int DealerTotal;

        public static string Serialize(BlackjackTableState state)
        {
            // Formatting.None drops whitespace for the same byte limit.
            return Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.None);
        }

        public static BlackjackTableState Deserialize(string json)
        {
            // An empty replicated string, as seen before the first Publish, decodes to a fresh
            // default state rather than throwing.
            if (string.IsNullOrEmpty(json))
                return new BlackjackTableState();

            return Newtonsoft.Json.JsonConvert.DeserializeObject<BlackjackTableState>(json);
        }
    }

    public sealed class BlackjackSeatState
    {
        [Newtonsoft.Json.JsonProperty("i")]
        public int Seat;

        /// <summary>Empty string when free.</summary>
        [Newtonsoft.Json.JsonProperty("u")]
        public string UserId = "";

        [Newtonsoft.Json.JsonProperty("n")]
        public string Username = "";

        /// <summary>
        /// Ignore omits zero or false values from the JSON, and reading falls back to the field
        /// initializer. A seat with Bet 0 has no "b" key and still decodes as 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("b", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public long Bet;

        [Newtonsoft.Json.JsonProperty("ins", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public long Insurance;

        [Newtonsoft.Json.JsonProperty("dec", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public bool InsuranceDecided;

        [Newtonsoft.Json.JsonProperty("w", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public bool Waiting;

        [Newtonsoft.Json.JsonProperty("net", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public long Net;

        [Newtonsoft.Json.JsonProperty("h")]
        public List<BlackjackHandState> Hands = new List<BlackjackHandState>();

        [Newtonsoft.Json.JsonIgnore]
        public bool IsFree
        {
            // A null UserId also counts as free, so a seat whose "u" value is JSON null reads as
            // free.
            get { return string.IsNullOrEmpty(UserId); }
        }
    }

    public sealed class BlackjackHandState
    {
        /// <summary>
        /// Written as one string through CardListConverter, so a single card must not contain a
        /// space or it would read back as two cards.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("c")]
        [Newtonsoft.Json.JsonConverter(typeof(CardListConverter))]
        public List<string> Cards = new List<string>();

        [Newtonsoft.Json.JsonProperty("t")]
        public int Total;

        [Newtonsoft.Json.JsonProperty("soft", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public bool Soft;

        [Newtonsoft.Json.JsonProperty("k", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public long Stake;

        [Newtonsoft.Json.JsonProperty("x2", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public bool Doubled;

        [Newtonsoft.Json.JsonProperty("bj", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public bool Natural;

        [Newtonsoft.Json.JsonProperty("o")]
        public string Outcome = "";

        [Newtonsoft.Json.JsonProperty("pay", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public long Payout;
    }

    /// <summary>Card lists travel as one space separated string; arrays are still accepted on read.</summary>
    public sealed class CardListConverter : Newtonsoft.Json.JsonConverter<List<string>>
    {
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, List<string> value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A list holding "a" and "b" is written as "a b". A null list becomes an empty string.
            writer.WriteValue(value == null ? "" : string.Join(" ", value));
        }

        public override List<string> ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // JSON that carries the cards as an array still decodes. A null result from that path
            // becomes an empty list.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
                return serializer.Deserialize<List<string>>(reader) ?? new List<string>();

            // Any token other than a string, such as JSON null, yields an empty list.
            // RemoveEmptyEntries makes doubled or trailing spaces harmless, so "a  b " gives
            // exactly two cards.
            string text = reader.TokenType == Newtonsoft.Json.JsonToken.String ? (string)reader.Value : null;
            return string.IsNullOrEmpty(text) ? new List<string>() : new List<string>(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
