/*
 * Tests the network join path without the table rig. A JoinGate is fed fake game-service replies
 * through the Service transport to check which connection payloads it approves, refuses or holds
 * pending. A GameConnection is also run against a real local NetworkManager server to check the
 * reasons it reports. Frames pumps the player loop by hand so Netcode can progress, and the
 * finally block shuts that loop down even when an assertion fails.
 */
using System.Text;
using Casino.Client.Api;
using Casino.Common;
using Casino.Common.Http;
using Casino.Shared.Contracts;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace Casino.Client.Tests;

[Collection("game service")]
public class WorldTests
{
    /// <summary>Answers the game service's calls from a function.</summary>
    sealed class Service(Func<ApiRequest, Task<ApiResponse>> answer) : IApiTransport
    {
        /// <summary>
        /// Every request goes to the function, so a test can record it, hold it pending with a
        /// TaskCompletionSource, or answer it with a failure.
        /// </summary>
        public Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken ct) => answer(request);
    }

    static ApiResponse Json(object body) => new(200, ApiJson.Serialize(body));
    static readonly Guid Ana = Guid.NewGuid();

    /// <summary>
    /// The client id defaults to 7, which the later Lookup and Forget calls use.
    /// </summary>
    static ConnectionApprovalResponse Approve(JoinGate gate, string payload, ulong client = 7)
    {
        var response = new ConnectionApprovalResponse();
        gate.Approve(new ConnectionApprovalRequest { Payload = Encoding.UTF8.GetBytes(payload), ClientNetworkId = client }, response);
        return response;
    }

    [Fact]
    public async Task Join_gate_approves_redeemed_tickets_only_and_remembers_who_joined()
    {
        var redeem = new TaskCompletionSource<ApiResponse>();
        ApiRequest? sent = null;
        // The redeem reply is held back so the pending state can be seen.
        var gate = new JoinGate(new GameServiceClient(new Service(r => { sent = r; return redeem.Task; }), "key"), () => 0.5f);

        // Payloads without the casino2 prefix are refused before any service call: an unknown
        // prefix counts as malformed, and the casino prefix as outdated.
        Assert.Equal((false, JoinGate.MalformedReason), Tuple(Approve(gate, "lobby:abc")));
        Assert.Equal((false, JoinGate.OutdatedReason), Tuple(Approve(gate, "casino:abc")));
        Assert.Null(sent);

        // A casino2 ticket leaves the response pending while the ticket is redeemed under the
        // service key header.
        var pending = Approve(gate, "casino2:good-ticket");
        Assert.True(pending.Pending);
        Assert.Equal("/v1/games/tickets/redeem", sent!.Path);
        Assert.Equal("key", sent.Headers![Casino.Shared.InternalApi.ServiceKeyHeader]);
        Assert.Contains("good-ticket", sent.JsonBody);
        redeem.SetResult(Json(new RedeemTicketResponse { UserId = Ana, Username = "ana" }));
        // Yielding lets the continuation that completes the approval run before the response is
        // checked.
        await Task.Yield();
        Assert.False(pending.Pending);
        Assert.True(pending is { Approved: true, CreatePlayerObject: true });
        Assert.True(Vector3.Distance(pending.Position!.Value, CasinoWorld.SpawnCenter) <= CasinoWorld.SpawnRadius);
        // The gate keeps the redeemed user by client id until Forget removes it.
        Assert.Equal("ana", gate.Lookup(7)!.Value.Username);
        gate.Forget(7);
        Assert.Null(gate.Lookup(7));

        // A 401 invalid_ticket reply is a refusal and a network failure means unavailable; refused
        // clients are not remembered.
        var refusing = new JoinGate(new GameServiceClient(new Service(_ => Task.FromResult(new ApiResponse(401, "{\"code\":\"invalid_ticket\"}"))), "key"), () => 0);
        Assert.Equal((false, JoinGate.RefusedReason), Tuple(Approve(refusing, "casino2:stale")));
        var unreachable = new JoinGate(new GameServiceClient(new Service(_ => Task.FromResult(ApiResponse.NetworkFailure("down"))), "key"), () => 0);
        Assert.Equal((false, JoinGate.UnavailableReason), Tuple(Approve(unreachable, "casino2:fine")));
        Assert.Null(refusing.Lookup(7));
    }

    static (bool, string) Tuple(ConnectionApprovalResponse r) => (r.Approved, r.Reason);

    /// <summary>A NetworkManager on its own object, as the scene has one.</summary>
    static NetworkManager Manager(string name)
    {
        var go = new GameObject(name);
        var transport = go.AddComponent<UnityTransport>();
        var manager = go.AddComponent<NetworkManager>();
        manager.NetworkConfig.NetworkTransport = transport;
        manager.NetworkConfig.ClientConnectionBufferTimeout = 2;
        return manager;
    }

    static void Frames(Func<bool> done)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // This polls for up to 15 seconds of wall time, stepping 16 ms frames with short sleeps so
        // the transport's sockets can progress.
        while (!done() && clock.Elapsed.TotalSeconds < 15)
        {
            PlayerLoop.Frame(0.016f);
            Thread.Sleep(5);
        }
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void Game_connection_reports_refused_unreachable_and_lost_connections()
    {
        // A free UDP port, so nothing listens on it at first.
        var port = (ushort)GameServiceFixture.FreePort(System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        // The fake API answers server info with that port and a ticket request with a ticket; any
        // other path gets tokens, so LoginAsync succeeds.
        var api = new ApiClient(new Service(r => Task.FromResult(r.Path switch
        {
            "/server/info" => Json(new ServerInfoResponse { Address = "127.0.0.1", Port = port }),
            "/game/ticket" => Json(new GameTicketResponse { Ticket = "t-1" }),
            _ => Json(new AuthResponse { AccessToken = "a", RefreshToken = "r", AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1) }),
        })), new MemoryTokenStore());
        api.LoginAsync("ana", "password1").Wait();
        try
        {
            var client = Manager("client");
            var server = Manager("server");
            var connection = new GameConnection(api, client);
            string? reason = "none";
            var connected = false;
            // reason is reset to the "none" sentinel before each attempt, so Frames waits for a
            // fresh Disconnected.
            connection.Disconnected += r => reason = r;
            connection.Connected += () => connected = true;

            // nobody listens yet
            connection.ConnectAsync().Wait();
            Frames(() => reason != "none");
            Assert.Equal(GameConnection.ServerUnreachableMessage, reason);

            // the server's approval refuses the ticket
            var answer = new ApiResponse(401, "{\"code\":\"invalid_ticket\"}");
            // answer is captured by the closure, so reassigning it later switches the same gate
            // from refusing to approving.
            var gate = new JoinGate(new GameServiceClient(new Service(_ => Task.FromResult(answer)), "key"), () => 0);
            // The gate decides approval, and then no player object is created.
            server.ConnectionApprovalCallback = (request, response) => { gate.Approve(request, response); response.CreatePlayerObject = false; };
            ((UnityTransport)server.NetworkConfig.NetworkTransport).SetConnectionData(true, "127.0.0.1", port, "127.0.0.1");
            Assert.True(server.StartServer());
            reason = "none";
            connection.ConnectAsync().Wait();
            Frames(() => reason != "none");
            // The gate's refusal reason reaches the client as its disconnect reason.
            Assert.Equal(JoinGate.RefusedReason, reason);

            // approved, then the server stops
            answer = Json(new RedeemTicketResponse { UserId = Ana, Username = "ana" });
            reason = "none";
            connection.ConnectAsync().Wait();
            Frames(() => connected);
            // The server's gate remembers the client under the id the client was given.
            Assert.Equal("ana", gate.Lookup(client.LocalClientId)!.Value.Username);
            // Shutting down the server after a connection is reported as a lost connection, not as
            // unreachable.
            server.Shutdown();
            Frames(() => reason != "none");
            Assert.Equal(GameConnection.ConnectionLostMessage, reason);
        }
        finally { PlayerLoop.Shutdown(); }
    }
}
