using Casino.Client.Api;
using Casino.Common;
using Casino.Common.Http;
using Casino.Common.Tables;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Casino.Client.Tests;

/// <summary>
/// A dedicated server and its clients in this process, over the Netcode stand-in's wire, with the
/// game service stand-in behind them. The server's table is ticked by the test's own clock.
/// </summary>
public sealed class TableRig : IDisposable
{
    public sealed class Player
    {
        public required ApiClient Api;
        public required NetworkManager Manager;
        public Guid UserId => Api.Session.UserId;
        public required string Name;
        /// <summary>This client's copy of a table.</summary>
        public T Copy<T>() where T : NetworkBehaviour =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(t => t.IsSpawned && t.NetworkManager == Manager);
        public CasinoPlayer Body => Object.FindObjectsByType<CasinoPlayer>(FindObjectsSortMode.None).First(p => p.IsSpawned && p.NetworkManager == Manager && p.IsOwner);
        public long Balance => Off(() => Api.GetWalletAsync()).Balance;
    }

    readonly GameServiceFixture service;
    readonly SynchronizationContext? previous = SynchronizationContext.Current;
    readonly GameObject prefabs = new("Prefabs");
    readonly List<GameObject> templates = [];
    readonly ushort port = (ushort)GameServiceFixture.FreePort(System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
    public NetworkManager Server { get; }
    public GameServiceClient Bank { get; }
    /// <summary>The clock the server's table is ticked with.</summary>
    public double Clock { get; private set; } = 1000;
    /// <summary>Every notice a client's table copy raised, with the copy's manager.</summary>
    public readonly List<(NetworkManager Manager, string Text)> Notices = [];

    /// <param name="dedicated">The program's own DedicatedServer starts the server and spawns the casino's tables, ticked by their own clock.</param>
    public TableRig(GameServiceFixture service, bool dedicated = false)
    {
        this.service = service;
        SynchronizationContext.SetSynchronizationContext(PlayerLoop.Context);
        prefabs.SetActive(false);
        Template("Player", typeof(CasinoPlayer), typeof(NetworkTransform));
        Template("BlackjackTable", typeof(BlackjackTable));
        Template("SlotMachine", typeof(SlotMachine));
        Template("RouletteTable", typeof(RouletteTable));
        Template("PokerTable", typeof(PokerTable));

        Server = Manager("server");
        Bank = new GameServiceClient(new UnityWebRequestTransport(service.Url), GameServiceFixture.ServiceKey);
        BlackjackTable.Notice += OnNotice;
        SlotMachine.Notice += OnNotice;
        RouletteTable.Notice += OnNotice;
        PokerTable.Notice += OnNotice;
        if (dedicated)
        {
            Environment.SetEnvironmentVariable("CASINO_API_URL", service.Url);
            Environment.SetEnvironmentVariable("CASINO_SERVICE_KEY", GameServiceFixture.ServiceKey);
            Environment.SetEnvironmentVariable("CASINO_PORT", port.ToString());
            new GameObject("CasinoServer").AddComponent<DedicatedServer>();
            Frames(() => Server.IsListening);
            return;
        }
        var gate = new JoinGate(Bank, () => 0.5f);
        Server.ConnectionApprovalCallback = gate.Approve;
        CasinoPlayer.ServerIdentityLookup = gate.Lookup;
        BlackjackTable.ServerFactory = t => Made(new BlackjackTableServer(t, Bank, gate.Lookup));
        SlotMachine.ServerFactory = t => Made(new SlotMachineServer(t, Bank, gate.Lookup));
        RouletteTable.ServerFactory = t => Made(new RouletteTableServer(t, Bank, gate.Lookup));
        PokerTable.ServerFactory = t => Made(new PokerTableServer(t, Bank, gate.Lookup));
        ((UnityTransport)Server.NetworkConfig.NetworkTransport).SetConnectionData(true, "127.0.0.1", port, "127.0.0.1");
        Assert(Server.StartServer(), "the server did not start");
    }

    /// <summary>The server logic of the table spawned last.</summary>
    public TableServer Logic { get; private set; } = null!;

    T Made<T>(T logic) where T : TableServer { Logic = logic; return logic; }

    void OnNotice(NetworkBehaviour table, string text) => Notices.Add((table.NetworkManager, text));

    void Template(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        go.AddComponent<NetworkObject>().PrefabName = name;
        foreach (var type in components) go.AddComponent(type);
        // Four chairs in a row in front of the table, each facing it.
        var look = new GameObject("TableLook").AddComponent<TableLook>();
        look.transform.SetParent(go.transform, false);
        look.Seats = Enumerable.Range(0, 4).Select(i =>
        {
            var chair = new GameObject("Seat" + i).transform;
            chair.SetParent(look.transform, false);
            chair.localPosition = new Vector3(i - 1.5f, 0, -1.2f);
            return chair;
        }).ToArray();
        templates.Add(go);
    }

    NetworkManager Manager(string name)
    {
        var go = new GameObject(name);
        var transport = go.AddComponent<UnityTransport>();
        var manager = go.AddComponent<NetworkManager>();
        manager.NetworkConfig.NetworkTransport = transport;
        manager.NetworkConfig.PlayerPrefab = templates[0];
        foreach (var template in templates) manager.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = template });
        return manager;
    }

    /// <summary>Spawns a table on the server at the origin; its clock is the test's.</summary>
    public T Spawn<T>() where T : NetworkBehaviour
    {
        var table = Object.Instantiate(templates.First(t => t.GetComponent<T>() != null)).GetComponent<T>();
        ((dynamic)table).ServerSetup("test-" + typeof(T).Name.ToLowerInvariant(), "Test " + typeof(T).Name);
        table.GetComponent<NetworkObject>().Spawn();
        table.enabled = false;
        Logic.Tick(Clock);
        return table;
    }

    /// <summary>A new account, signed in, entered through its ticket and standing at the table.</summary>
    public Player Join(string stem)
    {
        var name = GameServiceFixture.Name(stem);
        var api = service.NewClient();
        Off(() => api.RegisterAsync(name, "password1"));
        var manager = Manager(name);
        ((UnityTransport)manager.NetworkConfig.NetworkTransport).SetConnectionData(true, "127.0.0.1", port);
        manager.NetworkConfig.ConnectionData = JoinPayload.Encode(Off(() => api.CreateGameTicketAsync()).Ticket);
        Assert(manager.StartClient(), "the client did not start");
        var player = new Player { Api = api, Manager = manager, Name = name };
        Frames(() => manager.IsConnectedClient && Object.FindObjectsByType<CasinoPlayer>(FindObjectsSortMode.None).Any(p => p.NetworkManager == manager && p.IsOwner && p.UserId != Guid.Empty));
        Walk(player, Vector3.zero);
        return player;
    }

    /// <summary>Moves a player's own body; the server learns of it through the owner's pose.</summary>
    public void Walk(Player player, Vector3 to)
    {
        player.Body.transform.position = to;
        var id = player.Body.NetworkObjectId;
        Frames(() => Server.SpawnedObjects.TryGetValue(id, out var body) && Vector3.Distance(body.transform.position, to) < 0.01f);
    }

    /// <summary>Moves the server's clock on and ticks the table's logic.</summary>
    public void Tick(Action<double> tick, double seconds = 0)
    {
        Clock += seconds;
        tick(Clock);
        Frames(() => true);
    }

    /// <summary>Runs frames until the condition holds (and a few more, so replies land).</summary>
    public void Frames(Func<bool> done, double seconds = 15)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert(clock.Elapsed.TotalSeconds < seconds, "timed out");
            PlayerLoop.Frame(0.016f);
            Thread.Sleep(2);
        }
        for (var i = 0; i < 3; i++) { PlayerLoop.Frame(0.016f); Thread.Sleep(2); }
    }

    public List<string> NoticesFor(Player player) => Notices.Where(n => n.Manager == player.Manager).Select(n => n.Text).ToList();

    /// <summary>Waits for a call off the frame loop's context, which only the frames pump.</summary>
    public static T Off<T>(Func<Task<T>> call) => Task.Run(call).Result;

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new Xunit.Sdk.XunitException(message);
    }

    public void Dispose()
    {
        BlackjackTable.Notice -= OnNotice;
        SlotMachine.Notice -= OnNotice;
        RouletteTable.Notice -= OnNotice;
        PokerTable.Notice -= OnNotice;
        BlackjackTable.ServerFactory = null;
        SlotMachine.ServerFactory = null;
        RouletteTable.ServerFactory = null;
        PokerTable.ServerFactory = null;
        CasinoPlayer.ServerIdentityLookup = null;
        PlayerLoop.Shutdown();
        SynchronizationContext.SetSynchronizationContext(previous);
    }
}
