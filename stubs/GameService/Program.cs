/*
 * Stand-in for the backend web API ("game service"): an ASP.NET Core minimal API on loopback with
 * its state in memory. It serves the client's account, wallet, daily bonus, history, friends,
 * stats and game-ticket calls, the dedicated server's calls under the X-Service-Key header
 * (ticket redemption, balance, presence, rounds), server info, and, when switched on, a WebSocket
 * gateway that relays each binary message to the game server as one UDP datagram and back.
 *
 * Settings (command line --Name=value or environment Casino__Name): Casino:ServiceKey,
 * Casino:GameServerAddress, Casino:GameServerPort, Casino:Gateway (true/false),
 * Casino:MinAccountAgeDays (default Economy.MinAccountAgeDaysToDonate); bind with --urls.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Casino.GameService;
using Casino.Games.Random;
using Casino.Shared;
using Casino.Shared.Contracts;
using Casino.Shared.Ledger;

// Configuration is read once at startup, with a default for each missing setting, and one Store
// holds the users, ledgers, friend requests, tickets, donations and rounds shared by every
// request. Authed and Internal both funnel into Run, which answers 204 for a null result, passes
// an IResult through and turns any other object into JSON; Internal answers 401 without taking the
// lock when the X-Service-Key value differs. A ticket made by /game/ticket is removed on its first
// redemption, even when it has expired, and a bet repeated with the same user and bet index
// returns the current balance without a second charge. In the gateway, one task copies UDP replies
// to the socket while the loop reassembles each message in a 2048-byte buffer; a text message, or
// one that does not fit, cancels both directions.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
app.UseWebSockets();

var config = app.Configuration;
var serviceKey = config["Casino:ServiceKey"] ?? "dev-service-key";
var gameAddress = config["Casino:GameServerAddress"] ?? "127.0.0.1";
var gamePort = int.Parse(config["Casino:GameServerPort"] ?? "7777");
var gateway = bool.Parse(config["Casino:Gateway"] ?? "false");
var minAccountAge = int.Parse(config["Casino:MinAccountAgeDays"] ?? Economy.MinAccountAgeDaysToDonate.ToString());
var store = new Store();

// Every handler runs under the store's lock; a ServiceError becomes { code, detail }.
IResult Run(Func<object?> handler)
{
    try
    {
        lock (store.Gate)
        {
            var result = handler();
            return result is null ? Results.NoContent() : result as IResult ?? Results.Json(result);
        }
    }
    catch (ServiceError e) { return Results.Json(new { code = e.Code, detail = e.Message }, statusCode: e.Status); }
}

IResult Authed(HttpContext http, Func<User, object?> handler) => Run(() => handler(store.Authorize(http.Request.Headers.Authorization)));

IResult Internal(HttpContext http, Func<object?> handler) =>
    http.Request.Headers[InternalApi.ServiceKeyHeader] == serviceKey
        ? Run(handler)
        : Results.Json(new { code = ErrorCodes.Unauthorized, detail = "A valid service key is required." }, statusCode: 401);

// ---------------------------------------------------------------- accounts

app.MapPost("/auth/register", (RegisterRequest body) => Run(() => store.Session(store.Register(body.Username, body.Password))));
app.MapPost("/auth/login", (LoginRequest body) => Run(() => store.Session(store.Login(body.Username, body.Password))));
app.MapPost("/auth/refresh", (RefreshRequest body) => Run(() => store.Refresh(body.RefreshToken)));
app.MapPost("/auth/logout", (RefreshRequest body) => Run(() => { store.RefreshTokens.Remove(body.RefreshToken ?? ""); return null; }));

app.MapGet("/me", (HttpContext http) => Authed(http, u => new MeResponse
{
    UserId = u.Id, Username = u.Name, Style = u.Style, Balance = u.Balance, CreatedAt = u.CreatedAt
}));

app.MapPut("/me/style", (HttpContext http, StyleRequest body) => Authed(http, u =>
{
    if (!StyleRules.IsValid(body.Style)) throw Store.Error(400, ErrorCodes.InvalidRequest, "That style can't be saved.");
    u.Style = body.Style;
    return null;
}));

// ---------------------------------------------------------------- wallet

app.MapGet("/wallet", (HttpContext http) => Authed(http, u => new WalletResponse { Balance = u.Balance }));

app.MapGet("/wallet/history", (HttpContext http, int? limit, long? cursor) => Authed(http, u =>
{
    var size = Math.Clamp(limit ?? 50, 1, 200);
    var older = u.Ledger.Where(e => cursor == null || e.Sequence < cursor).OrderByDescending(e => e.Sequence).ToList();
    var page = older.Take(size).ToList();
    return new WalletHistoryPage { Entries = page, NextCursor = older.Count > size ? page[^1].Sequence : null };
}));

app.MapGet("/daily/status", (HttpContext http) => Authed(http, u =>
{
    var now = DateTimeOffset.UtcNow;
    return new DailyStatusResponse
    {
        Amount = Economy.DailyBonus, ClaimedToday = u.LastDaily == DateOnly.FromDateTime(now.UtcDateTime), NextResetAt = Store.NextReset(now)
    };
}));

app.MapPost("/daily/claim", (HttpContext http) => Authed(http, u =>
{
    var now = DateTimeOffset.UtcNow;
    var today = DateOnly.FromDateTime(now.UtcDateTime);
    if (u.LastDaily == today) throw Store.Error(409, ErrorCodes.DailyAlreadyClaimed, "You already claimed today's bonus.");
    u.LastDaily = today;
    store.Post(u, TransactionTypes.DailyBonus, Economy.DailyBonus);
    return new DailyClaimResponse { Amount = Economy.DailyBonus, Balance = u.Balance, NextResetAt = Store.NextReset(now) };
}));

app.MapPost("/wallet/donate", (HttpContext http, DonateRequest body) => Authed(http, u =>
{
    if (store.Donations.TryGetValue(body.IdempotencyKey, out var earlier))
        return earlier.Request.ToUserId == body.ToUserId && earlier.Request.Amount == body.Amount
            ? earlier.Response
            : throw Store.Error(409, ErrorCodes.IdempotencyConflict, "That gift was already sent with other details.");
    if (body.ToUserId == u.Id) throw Store.Error(400, ErrorCodes.CannotDonateToSelf, "You can't give credits to yourself.");
    var to = store.Get(body.ToUserId);
    if (!store.AreFriends(u.Id, to.Id)) throw Store.Error(403, ErrorCodes.NotFriends, "You can only give credits to friends.");
    if (body.Amount <= 0) throw Store.Error(400, ErrorCodes.InvalidTransfer, "Enter how many credits to give.");
    if (DateTimeOffset.UtcNow - u.CreatedAt < TimeSpan.FromDays(minAccountAge))
        throw Store.Error(403, ErrorCodes.AccountTooNew, $"Accounts can give credits after {minAccountAge} days.");
    var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
    var given = -u.Ledger.Where(e => e.Type == TransactionTypes.Donation && e.Amount < 0 && e.CreatedAt.UtcDateTime.Date == today).Sum(e => e.Amount);
    if (given + body.Amount > Economy.DailyDonationLimit)
        throw Store.Error(409, ErrorCodes.DonationLimitExceeded, $"You can give at most {Economy.DailyDonationLimit:N0} credits a day; {given:N0} given today.");
    var entry = store.Post(u, TransactionTypes.Donation, -body.Amount, counterparty: to);
    store.Post(to, TransactionTypes.Donation, body.Amount, counterparty: u);
    var response = new DonateResponse { TransactionId = entry.TransactionId, Balance = u.Balance, DonatedToday = given + body.Amount, DailyLimit = Economy.DailyDonationLimit };
    store.Donations[body.IdempotencyKey] = (body, response);
    return response;
}));

// ---------------------------------------------------------------- friends and stats

app.MapGet("/friends", (HttpContext http) => Authed(http, u =>
{
    var response = new FriendsResponse();
    foreach (var ((from, to), at) in store.Requests.Where(r => r.Key.From == u.Id || r.Key.To == u.Id))
    {
        var other = store.Users[from == u.Id ? to : from];
        if (store.AreFriends(u.Id, other.Id))
        {
            if (from == u.Id) response.Friends.Add(store.Dto(other, at > store.Requests[(to, from)] ? at : store.Requests[(to, from)]));
        }
        else (from == u.Id ? response.Outgoing : response.Incoming).Add(store.Dto(other, at));
    }
    response.Friends.Sort((a, b) => string.Compare(a.Username, b.Username, StringComparison.OrdinalIgnoreCase));
    return response;
}));

app.MapPost("/friends/requests", (HttpContext http, FriendRequestCreate body) => Authed(http, u =>
{
    var other = store.Find(body.Username ?? "") ?? throw Store.Error(404, ErrorCodes.UserNotFound, "There's no player with that name.");
    if (other.Id == u.Id) throw Store.Error(400, ErrorCodes.InvalidRequest, "You can't befriend yourself.");
    if (store.AreFriends(u.Id, other.Id)) throw Store.Error(409, ErrorCodes.AlreadyFriends, $"You and {other.Name} are already friends.");
    store.Requests.TryAdd((u.Id, other.Id), DateTimeOffset.UtcNow);
    var accepted = store.AreFriends(u.Id, other.Id);
    return new FriendRequestResult { Status = accepted ? "accepted" : "requested", Friend = store.Dto(other, store.Requests[(u.Id, other.Id)]) };
}));

app.MapPost("/friends/requests/{id:guid}/accept", (HttpContext http, Guid id) => Authed(http, u =>
{
    if (!store.Requests.ContainsKey((id, u.Id)) || store.AreFriends(u.Id, id))
        throw Store.Error(404, ErrorCodes.FriendRequestNotFound, "That friend request is gone.");
    store.Requests[(u.Id, id)] = DateTimeOffset.UtcNow;
    return null;
}));

// Unfriend, decline an incoming request or cancel an outgoing one.
app.MapDelete("/friends/{id:guid}", (HttpContext http, Guid id) => Authed(http, u =>
{
    var removed = store.Requests.Remove((u.Id, id)) | store.Requests.Remove((id, u.Id));
    return removed ? null : throw Store.Error(404, ErrorCodes.FriendRequestNotFound, "There's nothing to remove.");
}));

app.MapGet("/stats/{id:guid}", (HttpContext http, Guid id) => Authed(http, _ =>
{
    var user = store.Get(id);
    return new PlayerStatsResponse
    {
        UserId = user.Id, Username = user.Name, Games = user.Games.Values.OrderBy(g => g.GameType).ToList(),
        Blackjack = user.Blackjack, Slots = user.Slots, Poker = user.Poker,
    };
}));

// ---------------------------------------------------------------- the way into the game

app.MapGet("/server/info", (HttpContext http) => Run(() => new ServerInfoResponse
{
    Address = gameAddress, Port = gamePort, GatewayUrl = gateway ? $"ws://{http.Request.Host}/gateway" : null,
}));

app.MapPost("/game/ticket", (HttpContext http) => Authed(http, u =>
{
    var ticket = new GameTicketResponse { Ticket = Store.Token(), ExpiresAt = DateTimeOffset.UtcNow + Store.TicketLife };
    store.Tickets[ticket.Ticket] = (u.Id, ticket.ExpiresAt);
    return ticket;
}));

// ---------------------------------------------------------------- the game server's calls

app.MapPost("/v1/games/tickets/redeem", (HttpContext http, RedeemTicketRequest body) => Internal(http, () =>
{
    if (!store.Tickets.Remove(body.Ticket ?? "", out var held) || held.Expires < DateTimeOffset.UtcNow)
        throw Store.Error(401, ErrorCodes.InvalidTicket, "The game ticket is not valid. Please try again.");
    var user = store.Get(held.User);
    return new RedeemTicketResponse { UserId = user.Id, Username = user.Name };
}));

app.MapPost("/v1/games/balance", (HttpContext http, BalanceRequest body) => Internal(http, () =>
    new PlayerBalanceResponse { Balance = store.Get(body.UserId).Balance }));

app.MapPost("/v1/games/presence", (HttpContext http, PresenceReport body) => Internal(http, () =>
{
    string? Cap(string? text) => text?.Length > PresenceRules.MaxTableTextLength ? text[..PresenceRules.MaxTableTextLength] : text;
    // A player at several tables keeps the first one named.
    store.Presence = body.Players.Where(p => store.Users.ContainsKey(p.UserId))
        .GroupBy(p => p.UserId)
        .ToDictionary(g => g.Key, g => g.OrderBy(p => p.TableId == null).Select(p => new PresenceEntry { UserId = p.UserId, TableId = Cap(p.TableId), TableName = Cap(p.TableName) }).First());
    store.PresenceAt = DateTimeOffset.UtcNow;
    return new PresenceReportResponse { Online = store.Presence.Count };
}));

Round FindRound(Guid id) => store.Rounds.TryGetValue(id, out var round) ? round : throw Store.Error(404, ErrorCodes.RoundNotFound, "There's no such round.");

app.MapPost("/v1/games/rounds/open", (HttpContext http, OpenRoundRequest body) => Internal(http, () =>
{
    if (body.GameType is not (GameTypes.Blackjack or GameTypes.Roulette or GameTypes.Slots or GameTypes.Poker) || body.RoundId == Guid.Empty)
        throw Store.Error(400, ErrorCodes.InvalidRequest, "A round needs a game type and an id.");
    if (store.Rounds.ContainsKey(body.RoundId)) throw Store.Error(409, ErrorCodes.InvalidRequest, "That round id is taken.");
    // A blackjack round that continues a shoe deals from the same seed; its log skips what was dealt.
    var seed = body.ContinueShoeOf is { } previous ? FindRound(previous).Seed : SeededRandom.NewSeed();
    var round = new Round { Id = body.RoundId, TableId = body.TableId, GameType = body.GameType, Seed = seed, StartedAt = DateTimeOffset.UtcNow };
    store.Rounds[round.Id] = round;
    return new OpenRoundResponse { RoundId = round.Id, StartedAt = round.StartedAt, RngSeed = Convert.ToHexString(seed) };
}));

app.MapPost("/v1/games/rounds/{id:guid}/bets", (HttpContext http, Guid id, PlaceBetRequest body) => Internal(http, () =>
{
    var round = FindRound(id);
    if (round.Status != RoundStatuses.Open) throw Store.Error(409, ErrorCodes.RoundNotOpen, "The round is not open.");
    if (body.Amount <= 0) throw Store.Error(400, ErrorCodes.InvalidRequest, "A bet must be positive.");
    var user = store.Get(body.UserId);
    if (round.Bets.ContainsKey((user.Id, body.BetIndex)))
        return new PlaceBetResponse { TransactionId = user.Ledger.Last(e => e.RoundId == id && e.Type == TransactionTypes.Bet).TransactionId, Balance = user.Balance };
    var entry = store.Post(user, TransactionTypes.Bet, -body.Amount, round.Id);
    round.Bets[(user.Id, body.BetIndex)] = body.Amount;
    return new PlaceBetResponse { TransactionId = entry.TransactionId, Balance = user.Balance };
}));

app.MapPost("/v1/games/rounds/{id:guid}/settle", (HttpContext http, Guid id, SettleRoundRequest body) =>
    Internal(http, () => Settlement.Settle(store, FindRound(id), body)));

app.MapPost("/v1/games/rounds/{id:guid}/void", (HttpContext http, Guid id, VoidRoundRequest body) =>
    Internal(http, () => Settlement.Void(store, FindRound(id))));

app.MapGet("/v1/games/rounds/{id:guid}", (HttpContext http, Guid id) => Internal(http, () =>
{
    var round = FindRound(id);
    var users = round.Bets.Keys.Select(k => k.User).Union(round.Payouts.Keys).Distinct();
    return new RoundResponse
    {
        RoundId = round.Id, Status = round.Status, TableId = round.TableId, GameType = round.GameType, StartedAt = round.StartedAt, EndedAt = round.EndedAt,
        Participants = users.Select(u =>
        {
            var bet = round.Bets.Where(b => b.Key.User == u).Sum(b => b.Value);
            var paid = round.Payouts.GetValueOrDefault(u);
            return new RoundParticipantDto { UserId = u, Username = store.Get(u).Name, TotalBet = bet, TotalPayout = paid, Net = paid - bet,
                Outcome = paid > bet ? RoundOutcomes.Win : paid < bet ? RoundOutcomes.Loss : RoundOutcomes.Push };
        }).ToList(),
        Blackjack = round.Result as BlackjackRoundResult, Slots = round.Result as SlotsSpinResult,
        Roulette = round.Result as RouletteRoundResult, Poker = round.Result as PokerHandResult,
    };
}));

// ---------------------------------------------------------------- the gateway

// Each binary WebSocket message goes to the game server as one UDP datagram, and back.
app.Map("/gateway", async (HttpContext http) =>
{
    if (!gateway || !http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 404; return; }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    udp.Connect(gameAddress, gamePort);
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted);
    var down = Task.Run(async () =>
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var datagram = await udp.ReceiveAsync(stop.Token);
                await socket.SendAsync(datagram.Buffer, WebSocketMessageType.Binary, true, stop.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or WebSocketException) { }
    });
    var buffer = new byte[2048];
    try
    {
        while (true)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), stop.Token);
                length += result.Count;
            }
            while (!result.EndOfMessage && length < buffer.Length);
            if (result.MessageType != WebSocketMessageType.Binary || !result.EndOfMessage) break;
            await udp.SendAsync(buffer.AsMemory(0, length), stop.Token);
        }
    }
    catch (Exception e) when (e is OperationCanceledException or SocketException or WebSocketException) { }
    stop.Cancel();
    await down;
});

app.Run();

/// <summary>Body of /v1/games/balance: whose balance.</summary>
record BalanceRequest(Guid UserId);
