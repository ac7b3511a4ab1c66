/*
 * Runs one networked slot machine. A client's RequestSit, RequestLeave or RequestSpin becomes a
 * server RPC that is handed to an ISlotMachineServer, which ServerFactory builds at spawn. That
 * logic answers through Publish, SendNotice and SendBalance. Publish turns a SlotMachineState into
 * compact JSON inside a network variable, and every copy reads it back. Notices and balances go to
 * one client and surface there through static events. The server ticks its logic every frame and
 * keeps its own state object, while clients only rebuild theirs from the JSON; TableLook holds the
 * scene anchors for a table's parts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Common.Tables
{
    /// <summary>
    /// A standing, seatless slot machine. It sits on the floor, buttons and
    /// screen are printed on it, and one player at a time plays it from up
    /// close — walking away is leaving.
    ///
    /// As with roulette the server is the whole machine: the reels exist only
    /// there, and only their result travels. The player presses Spin — the
    /// server checks the bet against the player's own bank, draws the reels,
    /// pays, and publishes the outcome together with the facts the
    /// animation needs (which symbols stopped where, which lines won).
    /// </summary>
    public sealed class SlotMachine : NetworkBehaviour, ICasinoTable
    {
        /// <summary>
        /// The largest message a Netcode variable of this size may carry
        /// alongside its own bookkeeping, encoded.
        /// </summary>
        public const int MaxStateBytes = 4093;

        /// <summary>How close somebody must be to play the machine.</summary>
        public const float SitDistance = 2.2f;

        /// <summary>
        /// How far away playing ends. Deliberately a little wider than
        /// <see cref="SitDistance"/>.
        /// </summary>
        public const float LeaveDistance = 3.5f;
        /// <summary>A notice for the local player from this machine.</summary>
        public static event Action<SlotMachine, string> Notice;

        /// <summary>Balance after somebody here changed it.</summary>
        public static event Action<long> BalanceChanged;

        /// <summary>The slot machines alive here.</summary>
        public static IReadOnlyList<SlotMachine> Spawned => SpawnedMachines;

        /// <summary>
        /// Filled on spawn and emptied on despawn, so it lists only the machines currently spawned
        /// in this process.
        /// </summary>
        private static readonly List<SlotMachine> SpawnedMachines = new();

        /// <summary>
        /// Builds the table logic on the server. Set before the scene comes
        /// up, by whatever hosts it; without it nothing is played here.
        /// </summary>
        public static Func<SlotMachine, ISlotMachineServer> ServerFactory;

        /// <summary>
        /// Set only on the server, and only when ServerFactory returned something; it stays null on
        /// clients, so every RPC handler and Update skip it there.
        /// </summary>
        private ISlotMachineServer server;

        private readonly NetworkVariable<FixedString32Bytes> tableId = new();
        private readonly NetworkVariable<FixedString32Bytes> displayName = new();
        /// <summary>
        /// The whole machine state as one JSON string. A FixedString4096Bytes holds at most 4093
        /// UTF-8 bytes, and MaxStateBytes mirrors that limit for Publish to check against.
        /// </summary>
        private readonly NetworkVariable<FixedString4096Bytes> stateJson = new();

        /// <summary>
        /// On the server this is the object Publish last accepted; on clients it is rebuilt from
        /// stateJson. It starts as a fresh state whose Phase is "closed".
        /// </summary>
        private SlotMachineState state = new();

        public string TableId => tableId.Value.ToString();
        Transform ICasinoTable.transform => transform;
        public string DisplayName => displayName.Value.ToString();

        /// <summary>Where the machine is, who for, and what came of the last spin.</summary>
        public SlotMachineState State => state;

        /// <summary>Whether this player has the machine right now.</summary>
        public bool IsSeated(Guid userId) => state.UserId == userId.ToString("N");

        /// <summary>
        /// Both strings go into 32-byte fixed strings, which hold at most 29 UTF-8 bytes; through
        /// the network variables they then reach every copy.
        /// </summary>
        public void ServerSetup(string id, string name)
        {
            tableId.Value = new FixedString32Bytes(id);
            displayName.Value = new FixedString32Bytes(name);
        }

        public override void OnNetworkSpawn()
        {
            SpawnedMachines.Add(this);
            // Subscribe, then read once: OnValueChanged reports only later changes, so the
            // explicit ReadState picks up a state that was already published before this copy
            // spawned.
            stateJson.OnValueChanged += OnStateJsonChanged;
            ReadState();

            if (IsServer)
            {
                // A missing factory, or one that returns null, leaves the machine unplayable: the
                // error is logged, and the RPC handlers and Update stay no-ops because server
                // stays null.
                server = ServerFactory?.Invoke(this);
                if (server == null)
                {
                    Debug.LogError($"[Casino] Slot machine {TableId} has no server logic.");
                }
            }
        }

        public override void OnNetworkDespawn()
        {
            SpawnedMachines.Remove(this);
            stateJson.OnValueChanged -= OnStateJsonChanged;
            // Dropping the logic stops Update from ticking it, and any RPC that arrives during
            // teardown does nothing.
            server = null;
        }

        private void Update()
        {
            if (IsServer && server != null)
            {
                server.Tick(NetworkManager.ServerTime.Time);
            }
        }

        /// <summary>
        /// Publishes the machine's state. Server only: it travels to every
        /// copy of the machine, reels and all.
        /// </summary>
        public void Publish(SlotMachineState newState)
        {
            // The limit is checked on the UTF-8 byte count, not on characters, because the fixed
            // string stores bytes; a character outside ASCII takes two to four bytes.
            string json = SlotMachineState.Serialize(newState);
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
            {
                Debug.LogError($"[Casino] Slot machine {TableId} state is too large to send ({json.Length} chars).");
                // An oversized state is dropped whole before either field changes, so the server
                // and the clients all keep the previous state.
                return;
            }

            // Assigned directly because ReadState ignores the variable on the server; clients get
            // the JSON and rebuild their own copy.
            state = newState;
            stateJson.Value = new FixedString4096Bytes(json);
        }

        /// <summary>Sends a private notice to one player at this machine.</summary>
        public void SendNotice(ulong clientId, string message)
        {
            // RpcTargetUse.Temp reuses a shared target that is valid for this one send only, so it
            // must not be stored.
            NoticeRpc(message, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>Sends the player's own balance. Only that player hears it.</summary>
        public void SendBalance(ulong clientId, long balance)
        {
            BalanceRpc(balance, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>Where the player stands, if they are connected.</summary>
        public Vector3? PlayerPosition(ulong clientId)
        {
            // Returns null both for an unknown client id and for a connected client without a
            // player object; Netcode offers the connected-client table on the server only.
            if (NetworkManager.ConnectedClients.TryGetValue(clientId, out NetworkClient client)
                && client.PlayerObject != null)
            {
                return client.PlayerObject.transform.position;
            }

            return null;
        }

        /// <summary>Asks for the machine.</summary>
        public void RequestSit() => SitRpc();

        /// <summary>Gives the machine up.</summary>
        public void RequestLeave() => LeaveRpc();

        /// <summary>Plays one spin for the given stake.</summary>
        public void RequestSpin(long bet) => SpinRpc(bet);

        /// <summary>
        /// The sender comes from Netcode's receive data, not from a parameter, so the logic always
        /// learns which connection asked; with no server logic the request is dropped.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void SitRpc(RpcParams rpc = default) => server?.OnSit(rpc.Receive.SenderClientId);

        [Rpc(SendTo.Server)]
        private void LeaveRpc(RpcParams rpc = default) => server?.OnLeave(rpc.Receive.SenderClientId);

        [Rpc(SendTo.Server)]
        private void SpinRpc(long bet, RpcParams rpc = default)
            => server?.OnSpin(rpc.Receive.SenderClientId, bet);

        /// <summary>
        /// Runs only on the client named in the RpcParams; the static event then reaches every
        /// listener there, with the machine passed along so they can tell machines apart.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams)]
        private void NoticeRpc(string message, RpcParams rpc)
        {
            Notice?.Invoke(this, message);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void BalanceRpc(long balance, RpcParams rpc)
        {
            // Only the number arrives; listeners are not told which machine changed it.
            BalanceChanged?.Invoke(balance);
        }

        private void OnStateJsonChanged(FixedString4096Bytes previous, FixedString4096Bytes current) => ReadState();

        private void ReadState()
        {
            // The server never reads its own variable back, because its state is the object
            // Publish stored.
            if (IsServer)
            {
                return;
            }

            try
            {
                // An empty string, as before the first Publish, yields a fresh closed state; if
                // the JSON can't be read, the previous state is kept.
                state = SlotMachineState.Deserialize(stateJson.Value.ToString());
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[Casino] Unreadable slot machine state: {error.Message}");
            }
        }
    }

    /// <summary>What a slot machine shows: its limits, who has it, and the last spin.</summary>
    public sealed class SlotMachineState
    {
        /// <summary>
        /// Short JSON keys keep a full state, reels and winning lines included, under the byte
        /// limit that Publish enforces.
        /// </summary>
        [JsonProperty("p")]
        public string Phase = SlotMachinePhases.Closed;

        [JsonProperty("u")]
        public string UserId = "";

        [JsonProperty("n")]
        public string Username = "";

        [JsonProperty("min")]
        public long MinBet;

        [JsonProperty("max")]
        public long MaxBet;

        [JsonProperty("unit")]
        public long BetUnit;

        [JsonProperty("lines")]
        public int LineCount;

        [JsonProperty("k")]
        public int SpinCount;

        [JsonProperty("su")]
        public string SpinUserId = "";

        [JsonProperty("b")]
        public long Bet;

        [JsonProperty("pay")]
        public long Payout;

        [JsonProperty("jp")]
        public bool Jackpot;

        [JsonProperty("r")]
        public List<List<string>> Reels = new();

        [JsonProperty("w")]
        public List<SlotLineState> Wins = new();

        [JsonProperty("m")]
        public string Message = "";

        /// <summary>Whether nobody has the machine.</summary>
        [JsonIgnore]
        public bool IsFree => string.IsNullOrEmpty(UserId);

        public static string Serialize(SlotMachineState state) => JsonConvert.SerializeObject(state, Formatting.None);

        public static SlotMachineState Deserialize(string json)
            => string.IsNullOrEmpty(json) ? new SlotMachineState() : JsonConvert.DeserializeObject<SlotMachineState>(json);
    }

    /// <summary>One winning line of a spin.</summary>
    public sealed class SlotLineState
    {
        /// <summary>
        /// Short keys here too, since every winning line adds one entry to the published state.
        /// </summary>
        [JsonProperty("l")]
        public int Line;

        [JsonProperty("s")]
        public string Symbol = "";

        [JsonProperty("c")]
        public int Count;

        [JsonProperty("x")]
        public long Multiplier;

        [JsonProperty("pay")]
        public long Payout;
    }

    /// <summary>Where the parts of a table sit in the scene.</summary>
    public sealed class TableLook : MonoBehaviour
    {
        [Tooltip("Middle of the playing surface; its forward (+Z) points at the dealer.")]
        public Transform Surface;
        /// <summary>The spot seat <paramref name="index"/> sits at, if these seats exist.</summary>
        public Transform Seat(int index)
            => index >= 0 && index < Seats.Length ? Seats[index] : null;

        /// <summary>
        /// Seat(index) returns null for any index outside this array, so on a standing table every
        /// lookup is null; with two seats, Seat(2) and Seat(-1) are both null.
        /// </summary>
        [Tooltip("One per seat, on the floor, facing the table. Empty when players stand.")]
        public Transform[] Seats = Array.Empty<Transform>();

        [Tooltip("How far in front of a seat that player's cards lie.")]
        public float CardReach = 0.95f;
        [Tooltip("New cards come from here.")]
        public Transform Shoe;
        [Tooltip("The dealer's announcements float here.")]
        public Transform Sign;

        [Header("Roulette")]
        [Tooltip("Turns around its Y axis; the zero pocket is at its +Z.")]
        public Transform Wheel;
        public float PocketRadius = 0.3f;
        [Tooltip("A child of the wheel.")]
        public Transform Ball;
        public float TrackRadius = 0.42f;
        [Tooltip("Middle of the printed layout; zero at -X, number row 3-6-9… at +Z.")]
        public Transform Layout;
        [Tooltip("Printed layout in meters.")]
        public Vector2 LayoutSize = new(1.68f, 0.82f);
        /// <summary>Reel symbols to fill: reel 1 top to bottom, reel 2, …</summary>
        [Header("Slots")]
        [Tooltip("The symbols on the screen: reel 1 top to bottom, reel 2, …")]
        public Renderer[] ReelCells = Array.Empty<Renderer>();
        /// <summary>
        /// ReelCells above run reel by reel, so with three rows per reel cell r*3+row is in reel r
        /// counted from zero; reel 2's middle cell is index 4.
        /// </summary>
        public float ReelCellSize = 0.12f;

        [Tooltip("The machine's buttons go here; its -Z faces the player.")]
        public Transform Deck;
        [Tooltip("The line with bet, win and credits; its -Z faces the player.")]
        public Transform Meters;
        public Vector2 MetersSize = new(0.5f, 0.05f);
        [Tooltip("What the lines pay; its -Z faces the player.")]
        public Transform Paytable;
        public Vector2 PaytableSize = new(0.55f, 0.25f);

        [Tooltip("Played when somebody wins big here.")]
        public ParticleSystem[] WinEffects = Array.Empty<ParticleSystem>();
    }
}
