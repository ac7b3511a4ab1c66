/*
 * Stand-in for the game service's database: users, sessions, the ledger, friendships, tickets,
 * rounds, stats and presence, all in memory behind one lock. Failures are ServiceErrors carrying
 * the 003 ErrorCodes; Program.cs turns them into { code, detail } replies.
 */
using System.Security.Cryptography;
using Casino.Shared;
using Casino.Shared.Contracts;
using Casino.Shared.Ledger;

namespace Casino.GameService;

public sealed class ServiceError(int status, string code, string detail) : Exception(detail)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class User
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public byte[] Salt { get; init; } = [];
    public byte[] Hash { get; init; } = [];
    public string Style { get; set; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateOnly? LastDaily { get; set; }
    public List<WalletHistoryEntry> Ledger { get; } = [];
    public long Balance => Ledger.Count == 0 ? 0 : Ledger[^1].BalanceAfter;
    public Dictionary<string, GameStatsDto> Games { get; } = [];
    public BlackjackStatsDto? Blackjack { get; set; }
    public SlotsStatsDto? Slots { get; set; }
    public PokerStatsDto? Poker { get; set; }
}

public sealed class Round
{
    public Guid Id { get; init; }
    public string TableId { get; init; } = "";
    public string GameType { get; init; } = "";
    public byte[] Seed { get; init; } = [];
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }
    public string Status { get; set; } = RoundStatuses.Open;
    public Dictionary<(Guid User, int Index), long> Bets { get; } = [];
    public Dictionary<Guid, long> Payouts { get; } = [];
    public object? Result { get; set; }
}

public sealed class Store
{
    public readonly object Gate = new();
    public readonly Dictionary<Guid, User> Users = [];
    public readonly Dictionary<string, (Guid User, DateTimeOffset Expires)> AccessTokens = [];
    public readonly Dictionary<string, (Guid User, DateTimeOffset Expires)> RefreshTokens = [];
    public readonly Dictionary<string, (Guid User, DateTimeOffset Expires)> Tickets = [];
    /// <summary>Pairs (from, to) with the time asked; a pair both ways is a friendship.</summary>
    public readonly Dictionary<(Guid From, Guid To), DateTimeOffset> Requests = [];
    public readonly Dictionary<Guid, Round> Rounds = [];
    public readonly Dictionary<Guid, (DonateRequest Request, DonateResponse Response)> Donations = [];
    public Dictionary<Guid, PresenceEntry> Presence = [];
    public DateTimeOffset PresenceAt;
    long sequence;

    public static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15), RefreshLife = TimeSpan.FromDays(30), TicketLife = TimeSpan.FromSeconds(60);

    public static ServiceError Error(int status, string code, string detail) => new(status, code, detail);

    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public User? Find(string name) => Users.Values.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));

    public User Get(Guid id) => Users.TryGetValue(id, out var u) ? u : throw Error(404, ErrorCodes.UserNotFound, "There's no such player.");

    /// <summary>Writes a ledger entry; a debit past the balance is refused.</summary>
    public WalletHistoryEntry Post(User user, string type, long amount, Guid? roundId = null, User? counterparty = null)
    {
        if (user.Balance + amount < 0) throw Error(409, ErrorCodes.InsufficientFunds, "You don't have enough credits.");
        var entry = new WalletHistoryEntry
        {
            Type = type, TransactionId = Uuid7.New(), Sequence = ++sequence, Amount = amount,
            BalanceAfter = user.Balance + amount, CreatedAt = DateTimeOffset.UtcNow, RoundId = roundId,
            CounterpartyUserId = counterparty?.Id, CounterpartyUsername = counterparty?.Name,
        };
        user.Ledger.Add(entry);
        return entry;
    }

    public User Register(string name, string password)
    {
        if (!UsernameRules.IsValid(name)) throw Error(400, ErrorCodes.InvalidUsername, "Usernames are 3–20 letters, digits or _.");
        if ((password ?? "").Length < PasswordRules.MinLength)
            throw Error(400, ErrorCodes.InvalidPassword, $"Passwords need at least {PasswordRules.MinLength} characters.");
        if (Find(name) != null) throw Error(409, ErrorCodes.UsernameTaken, "That username is already taken.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var user = new User { Id = Uuid7.New(), Name = name, Salt = salt, Hash = Hash(password!, salt), CreatedAt = DateTimeOffset.UtcNow };
        Users[user.Id] = user;
        Post(user, TransactionTypes.Signup, Economy.StartingCredits);
        return user;
    }

    public User Login(string name, string password)
    {
        var user = UsernameRules.IsValid(name) ? Find(name) : null;
        if (user == null || !CryptographicOperations.FixedTimeEquals(user.Hash, Hash(password ?? "", user.Salt)))
            throw Error(401, ErrorCodes.InvalidCredentials, "Wrong username or password.");
        return user;
    }

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public AuthResponse Session(User user)
    {
        var now = DateTimeOffset.UtcNow;
        var auth = new AuthResponse
        {
            UserId = user.Id, Username = user.Name, AccessToken = Token(), AccessTokenExpiresAt = now + AccessLife,
            RefreshToken = Token(), RefreshTokenExpiresAt = now + RefreshLife,
        };
        AccessTokens[auth.AccessToken] = (user.Id, auth.AccessTokenExpiresAt);
        RefreshTokens[auth.RefreshToken] = (user.Id, auth.RefreshTokenExpiresAt);
        return auth;
    }

    /// <summary>Refresh tokens are one use: the old one is spent and a new pair issued.</summary>
    public AuthResponse Refresh(string token)
    {
        if (!RefreshTokens.Remove(token ?? "", out var held) || held.Expires < DateTimeOffset.UtcNow || !Users.TryGetValue(held.User, out var user))
            throw Error(401, ErrorCodes.InvalidRefreshToken, "Your session has ended. Please log in again.");
        return Session(user);
    }

    public User Authorize(string? header)
    {
        var token = header?.StartsWith("Bearer ") == true ? header[7..] : "";
        if (!AccessTokens.TryGetValue(token, out var held) || held.Expires < DateTimeOffset.UtcNow)
            throw Error(401, ErrorCodes.Unauthorized, "Your session has ended. Please log in again.");
        return Users[held.User];
    }

    public static DateTimeOffset NextReset(DateTimeOffset now) => new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddDays(1);

    public bool AreFriends(Guid a, Guid b) => Requests.ContainsKey((a, b)) && Requests.ContainsKey((b, a));

    // ---------------------------------------------------------------- presence

    public Dictionary<Guid, PresenceEntry> LivePresence() =>
        DateTimeOffset.UtcNow - PresenceAt > TimeSpan.FromSeconds(PresenceRules.ExpirySeconds) ? [] : Presence;

    public FriendDto Dto(User other, DateTimeOffset since)
    {
        var present = LivePresence().TryGetValue(other.Id, out var at);
        return new FriendDto
        {
            UserId = other.Id, Username = other.Name, Since = since, Online = present,
            TableId = present ? at!.TableId : null, TableName = present ? at!.TableName : null,
        };
    }
}
