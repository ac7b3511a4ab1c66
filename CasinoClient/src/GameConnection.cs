/*
 * Runs the Netcode client for the game server apart from the web API. ConnectAsync asks the
 * ApiClient for server info and a ticket, opens a GatewayTunnel on loopback when the server names
 * a gateway, points UnityTransport at the resulting address, puts the ticket in the connection
 * data and starts the client. Netcode callbacks record whether the local client connected and the
 * server's own disconnect reason. When the client stops, OnClientStopped closes the tunnel and
 * raises Disconnected with a message for the player, or with null after Leave.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Casino.Client.Api;
using Casino.Client.World;
using Casino.Common;
using Casino.Common.Http;
using Casino.Shared.Contracts;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Casino.Client
{
    /// <summary>
    /// The client's gaming-server connection, kept apart from the web API so the authentication client
    /// never knows about Netcode.
    /// </summary>
    public sealed class GameConnection : IDisposable
    {
        /// <summary>What the player sees when neither the platform nor the gateway answers.</summary>
        public const string ServerUnreachableMessage =
            "Couldn't reach the casino server. Please try again later.";

        /// <summary>When the link was up and then broke.</summary>
        public const string ConnectionLostMessage =
            "The connection to the casino was lost.";

        private readonly ApiClient api;
        private readonly NetworkManager network;
        /// <summary>
        /// True only once the local client's own connect callback fires; it picks the
        /// lost-connection message over the unreachable one.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Marks a shutdown this class asked for, so the stop is reported without a reason.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// The server's text, kept from the disconnect callback until the client stops.
        /// </summary>
        private string disconnectReason;
        /// <summary>
        /// The current tunnel, or null; WatchTunnel compares against it to ignore tunnels already
        /// replaced or closed.
        /// </summary>
        private GatewayTunnel tunnel;

        public GameConnection(ApiClient api, NetworkManager network)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.network = network ?? throw new ArgumentNullException(nameof(network));
            network.OnClientConnectedCallback += OnClientConnected;
            // Keeps the server's own reason for dropping the client, so the player sees it
            // rather than the generic fallback.
            network.OnClientDisconnectCallback += OnClientDisconnect;
            network.OnClientStopped += OnClientStopped;
        }

        /// <summary>The server was reached and accepted the ticket.</summary>
        public event Action Connected;

        /// <param name="reason">Null after <see cref="Leave"/>.</param>
        public event Action<string> Disconnected;

        /// <summary>A client is running or still shutting down.</summary>
        public bool IsActive => network.IsClient || network.ShutdownInProgress;

        public bool IsConnected => connected;

        public async Task ConnectAsync()
        {
            // A second call while a client runs or is still shutting down does nothing.
            if (IsActive)
            {
                return;
            }

            // Both requests run before anything is changed, so an exception from either leaves the
            // network untouched.
            ServerInfoResponse server = await api.GetServerInfoAsync(CancellationToken.None);
            GameTicketResponse ticket = await api.CreateGameTicketAsync(CancellationToken.None);
            string address = server.Address;
            ushort port = (ushort)server.Port;
            if (!string.IsNullOrEmpty(server.GatewayUrl))
            {
                tunnel = await OpenTunnelAsync(server.GatewayUrl);
                // The tunnel listens locally, so the transport connects to loopback on its port
                // instead of the server's address.
                address = "127.0.0.1";
                port = tunnel.LocalPort;
            }

            ((UnityTransport)network.NetworkConfig.NetworkTransport)
                .SetConnectionData(true, address, port);
            // The encoded ticket travels as Netcode's connection data with the join request.
            network.NetworkConfig.ConnectionData = JoinPayload.Encode(ticket.Ticket);
            // Cleared before starting so a previous session's state can't change how this one
            // ends.
            connected = false;
            leaving = false;
            disconnectReason = null;
            if (!network.StartClient())
            {
                // The tunnel is closed before throwing, so a failed start leaves nothing open.
                CloseTunnel();
                throw new InvalidOperationException("Netcode could not start the client.");
            }

            if (tunnel != null)
            {
                // Fire-and-forget watcher: it ends the session if the gateway closes first.
                WatchTunnel(tunnel);
            }
        }

        public void Leave()
        {
            // Only a running client that isn't already shutting down is stopped; leaving makes
            // OnClientStopped report null.
            if (network.IsClient && !network.ShutdownInProgress)
            {
                leaving = true;
                network.Shutdown(false);
            }
        }

        public void Dispose()
        {
            network.OnClientConnectedCallback -= OnClientConnected;
            network.OnClientDisconnectCallback -= OnClientDisconnect;
            network.OnClientStopped -= OnClientStopped;
            // The callbacks are already removed, so this shutdown raises no Disconnected and the
            // tunnel is closed here instead.
            Leave();
            CloseTunnel();
        }

        /// <summary>Opens the local tunnel to a gateway; a failure reads as the server being unreachable.</summary>
        private static async Task<GatewayTunnel> OpenTunnelAsync(string url)
        {
            try
            {
                return await GatewayTunnel.OpenAsync(url);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Casino] Gateway " + url + ": " + exception.Message);
                throw new ApiException(0, ClientErrorCodes.Network, ServerUnreachableMessage);
            }
        }

        /// <summary>
        /// Drops the game if its gateway goes away: nothing else would notice until the transport
        /// times out, and reconnecting needs a fresh tunnel.
        /// </summary>
        private async void WatchTunnel(GatewayTunnel watched)
        {
            await watched.Closed;
            // Acts only if this is still the current tunnel and a client is running; a tunnel
            // closed by CloseTunnel no longer matches.
            if (ReferenceEquals(tunnel, watched) && network != null && network.IsClient &&
                !network.ShutdownInProgress)
            {
                // Stopping without setting leaving makes OnClientStopped report a lost or
                // unreachable server.
                network.Shutdown(false);
            }
        }

        private void CloseTunnel()
        {
            tunnel?.Dispose();
            tunnel = null;
        }

        private void OnClientConnected(ulong clientId)
        {
            // The host also connects back to itself.
            if (clientId != network.LocalClientId)
            {
                return;
            }

            connected = true;
            Connected?.Invoke();
        }

        private void OnClientDisconnect(ulong clientId)
        {
            string reason = network.DisconnectReason;
            // An empty reason, or one starting with that prefix, keeps whatever was stored before.
            if (!string.IsNullOrEmpty(reason) &&
                !reason.StartsWith("[Disconnect Event]", StringComparison.Ordinal))
            {
                disconnectReason = network.DisconnectReason;
            }
        }

        private void OnClientStopped(bool wasHost)
        {
            CloseTunnel();
            string reason = null;
            if (!leaving)
            {
                // The server's reason wins; otherwise a session that had connected reads as lost
                // and one that never did as unreachable, so a refusal with no text before
                // connecting shows ServerUnreachableMessage.
                reason = disconnectReason ?? (connected
                    ? ConnectionLostMessage
                    : ServerUnreachableMessage);
            }

            // Reset before raising the event, so a handler that reconnects starts from clean
            // state.
            connected = false;
            leaving = false;
            disconnectReason = null;
            Disconnected?.Invoke(reason);
        }
    }
}
