/*
 * Describes the handoff to the game server. The auth service issues a ticket with its expiry, the
 * game server redeems it to learn which user id and name to join as, and server-info tells clients
 * the port, gateway URL and address to connect to.
 */
using System;

namespace Casino.Shared.Contracts;

/// <summary>Response of POST /v1/auth/game-ticket — the token to hand to the game server.</summary>
public class GameTicketResponse
{
    public string Ticket { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

public class RedeemTicketRequest
{
    /// <summary>
    /// The Ticket string as returned in GameTicketResponse.
    /// </summary>
    public string Ticket { get; set; } = "";
}

/// <summary>The identity a valid ticket proves — what the game server joins the player as.</summary>
public class RedeemTicketResponse
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
}

/// <summary>Response of GET /v1/server-info — how clients reach the running game server.</summary>
public class ServerInfoResponse
{
    /// <summary>The WebSocket port.</summary>
    public int Port { get; set; }
    /// <summary>The gateway WebSocket URL. Null when no gateway is configured.</summary>
    public string? GatewayUrl { get; set; }

    /// <summary>The game server's address.</summary>
    public string Address { get; set; } = "";
}
