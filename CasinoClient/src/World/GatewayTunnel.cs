/*
 * Bridges a local UDP socket to a WebSocket so the game's datagram transport can reach a gateway.
 * OpenAsync connects the WebSocket within ConnectTimeout, then the constructor binds a loopback
 * UDP port and starts RunAsync at once. Two loops then run. One sends datagrams arriving on the
 * loopback port up as single binary WebSocket messages. The other sends each binary message coming
 * down to the last local sender seen. Whichever loop ends first closes both sockets, which ends
 * the other, and Closed completes once both have stopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Casino.Client.World;

/// <summary>
/// Carries one game connection as WebSocket-framed datagrams. Raw UDP traffic is forwarded unchanged.
/// </summary>
public sealed class GatewayTunnel : IDisposable
{
    /// <summary>
    /// Size of both loop buffers, and so the largest datagram the tunnel carries in either
    /// direction.
    /// </summary>
    private const int MaxDatagram = 2048;
    private static readonly TimeSpan Linger = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly ClientWebSocket webSocket;
    private readonly Socket udp;
    private readonly CancellationTokenSource stop = new();
    private volatile EndPoint? game;

    private GatewayTunnel(ClientWebSocket webSocket)
    {
        this.webSocket = webSocket;
        udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the operating system pick a free loopback port, which is read back into
        // LocalPort.
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        LocalPort = (ushort)((IPEndPoint)udp.LocalEndPoint!).Port;
        // Started in the constructor, so both loops are running as soon as OpenAsync returns the
        // tunnel.
        Closed = RunAsync();
    }

    /// <summary>The local port the game connects to in place of the gateway.</summary>
    public ushort LocalPort { get; }

    /// <summary>Completes when either transport closes.</summary>
    public Task Closed { get; }

    public static async Task<GatewayTunnel> OpenAsync(string url)
    {
        var webSocket = new ClientWebSocket();
        try
        {
            using var timeout = new CancellationTokenSource(ConnectTimeout);
            await webSocket.ConnectAsync(new Uri(url), timeout.Token);
            return new GatewayTunnel(webSocket);
        }
        catch
        {
            // Only a failed connect disposes here; on success the socket belongs to the tunnel and
            // is aborted by CloseSockets.
            webSocket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Does not close immediately: cancellation fires after Linger, and the registration made in
    /// RunAsync then closes both sockets, so traffic in flight has that long to pass.
    /// </summary>
    public void Dispose() => stop.CancelAfter(Linger);

    private async Task RunAsync()
    {
        // Disposing the registration when RunAsync ends means a later Dispose no longer triggers
        // CloseSockets.
        using var linger = stop.Token.Register(CloseSockets);
        var up = Task.Run(SendLoopAsync);
        var down = Task.Run(ReceiveLoopAsync);

        await Task.WhenAny(up, down).ConfigureAwait(false);
        // Closing both sockets makes the other loop's pending receive fail, so the WhenAll below
        // can finish.
        CloseSockets();
        try
        {
            await Task.WhenAll(up, down).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The first transport fault has already closed both.
        }
    }

    private void CloseSockets()
    {
        webSocket.Abort();
        udp.Close();
    }

    private async Task SendLoopAsync()
    {
        var buffer = new byte[MaxDatagram];
        while (true)
        {
            // ReceiveFrom overwrites this with the sender's address.
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int received;
            try
            {
                received = udp.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue; // A datagram bounced because no one listens on a client that exited.
            }

            game = from; // The tunnel serves exactly one game connection.
            // Awaited before the next read, so datagrams go up one at a time in arrival order, and
            // ClientWebSocket never has two sends outstanding.
            await webSocket.SendAsync(new ArraySegment<byte>(buffer, 0, received), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
        }
    }

    // One WebSocket message is one datagram, so a message longer than the buffer is a transport
    // fault, never a truncation to forward.
    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[MaxDatagram];
        while (true)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                // Each read fills only the space left, so the fragments of one message pack
                // together in the buffer.
                result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None).ConfigureAwait(false);
                length += result.Count;
            }
            while (!result.EndOfMessage && length < buffer.Length);

            // A text or close message, or one that filled the buffer without ending, stops this
            // loop and with it the tunnel.
            if (result.MessageType != WebSocketMessageType.Binary || !result.EndOfMessage)
            {
                return;
            }

            // Until the game has sent its first datagram there is no address to deliver to, so
            // earlier downstream messages are dropped.
            if (game is { } to)
            {
                udp.SendTo(buffer, length, SocketFlags.None, to);
            }
        }
    }
}
