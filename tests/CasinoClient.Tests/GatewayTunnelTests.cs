/*
 * Checks that GatewayTunnel relays UDP datagrams over a websocket in both directions. An
 * HttpListener acts as the gateway: it answers one binary message with its bytes reversed, then
 * waits. The test's UDP socket sends to the tunnel's local port and expects the reversed bytes
 * back.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Casino.Client.World;
using Xunit;

namespace Casino.Client.Tests;

public class GatewayTunnelTests
{
    [Fact]
    public async Task Tunnel_carries_datagrams_both_ways_over_a_websocket()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The gateway side: answers every binary message with its bytes reversed.
        var gateway = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[2048];
            // Only one message is echoed; the final receive keeps the gateway open until the
            // tunnel closes its side.
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
            var reply = buffer[..result.Count].Reverse().ToArray();
            await socket.SendAsync(reply, WebSocketMessageType.Binary, true, CancellationToken.None);
            await socket.ReceiveAsync(buffer, CancellationToken.None);
        });

        using var tunnel = await GatewayTunnel.OpenAsync($"ws://127.0.0.1:{port}/");
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The reply reaching this socket shows the tunnel sends replies back to the datagram's
        // sender.
        await game.SendAsync(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, tunnel.LocalPort));
        var back = await game.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new byte[] { 3, 2, 1 }, back.Buffer);

        // Disposing the tunnel must complete Closed within ten seconds.
        tunnel.Dispose();
        await tunnel.Closed.WaitAsync(TimeSpan.FromSeconds(10));
    }

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released before the listener binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
