/*
 * Shapes the friends reply, which splits people into accepted friends, incoming requests and
 * outgoing requests, all as FriendDto. It also defines the request body that names the target by
 * username, and the result carrying a status string and the other person.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

public class FriendDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public DateTimeOffset Since { get; set; }   // friendship start, or request time for the lists
    public bool Online { get; set; }
    /// <summary>
    /// Null when no table is reported for that player. TableName is paired with it.
    /// </summary>
    public string? TableId { get; set; }        // presence: the table they're at
    public string? TableName { get; set; }
}

/// <summary>Response of GET /v1/banking/friends.</summary>
public class FriendsResponse
{
    public List<FriendDto> Friends { get; set; } = new();
    public List<FriendDto> Incoming { get; set; } = new();
    public List<FriendDto> Outgoing { get; set; } = new();
}

public class FriendRequestCreate
{
    public string Username { get; set; } = "";
}

/// <summary>Result of POST /v1/banking/friends/request.</summary>
public class FriendRequestResult
{
    public string Status { get; set; } = "";
    public FriendDto Friend { get; set; } = new();
}
