/*
 * Wraps the backend API in typed calls and keeps the session itself. Login and register go through
 * StartSessionAsync, and resume and renewal go through RefreshSessionAsync; both land in
 * SetSession, which stores the AuthResponse and saves or clears the refresh token. EndSession is
 * the single way out, and it raises SignedOut. Every authorized call passes through
 * SendAuthorizedAsync, which renews a token that is close to expiry and retries once after a 401.
 * All refreshes share one refreshInFlight task, so concurrent callers spend the one-use refresh
 * token only once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Casino.Common.Http;
using Casino.Shared;
using Casino.Shared.Contracts;

namespace Casino.Client.Api
{
    /// <summary>
    /// Typed client for the backend API.
    /// </summary>
    /// <remarks>
    /// Owns the session: the access token (JWT, refreshed through the stored refresh
    /// token), the refresh token (persisted), the cached profile snapshot. Callers ask
    /// for operations and never see tokens.
    ///
    /// Thread model: methods are expected to be called from the Unity main thread; the
    /// transport does the network I/O on the thread pool.
    /// </remarks>
    public sealed class ApiClient
    {
        /// <summary>
        /// Default page size for history loads.
        /// </summary>
        public const int HistoryPageSize = 50;

        /// <summary>
        /// Renew this long before expiry instead of at it: a request that starts two
        /// seconds before the deadline would cross it on the wire and be rejected.
        /// </summary>
        public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Carries every request. Auth calls and GetServerInfoAsync use it without a token;
        /// everything else goes through SendAuthorizedAsync.
        /// </summary>
        private readonly IApiTransport transport;
        /// <summary>
        /// Holds only the refresh token. SetSession writes or clears it on each new session, and
        /// EndSession always clears it.
        /// </summary>
        private readonly ITokenStore tokenStore;
        /// <summary>
        /// Compared against AccessTokenExpiresAt in GetFreshSessionAsync. The optional constructor
        /// parameter lets a caller supply a fixed time.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;

        /// <summary>
        /// The single refresh that is allowed to be in flight. Concurrent callers join
        /// it instead of each spending the same one-use refresh token (which would log
        /// the user out as a "theft" on the server).
        /// </summary>
        private Task<AuthResponse> refreshInFlight;

        /// <summary>
        /// Counts the sessions ended, so a refresh that returns after a logout is not taken up.
        /// </summary>
        private int sessionsEnded;

        /// <summary>
        /// Whether the refresh token is kept in the token store so that
        /// <see cref="TryResumeAsync"/> can pick the session up after a restart.
        /// </summary>
        public bool RememberMe { get; set; } = true;

        /// <summary>
        /// Throws ArgumentNullException when transport or tokenStore is null; only the clock may be
        /// omitted.
        /// </summary>
        public ApiClient(IApiTransport transport, ITokenStore tokenStore, Func<DateTimeOffset> clock = null)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
            // The default reads the real clock — production never passes one.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Raised when a session starts: login, register, or a resume from the stored
        /// refresh token — not on a routine refresh of a live session. Hang the
        /// things that must wait for a session on this, not on construction.
        /// </summary>
        public event Action<AuthResponse> SignedIn;

        /// <summary>
        /// Raised when the session ends for any reason: an explicit <see cref="LogoutAsync"/>,
        /// a rejected refresh token, or a 401 the refresh could not repair. Every path
        /// that clears the session must come through here, so window state (the player
        /// payload above all) follows the session instead of outliving it.
        /// </summary>
        public event Action SignedOut;

        /// <summary>The live session, or <c>null</c> when logged out.</summary>
        public AuthResponse Session { get; private set; }

        public bool IsSignedIn => Session != null;

        /// <summary>
        /// Register and login share StartSessionAsync. Both therefore store the session, persist
        /// the refresh token according to RememberMe, and raise SignedIn before returning.
        /// </summary>
        public Task<AuthResponse> RegisterAsync(string username, string password, CancellationToken ct = default)
            => StartSessionAsync("/auth/register", new RegisterRequest { Username = username, Password = password }, ct);

        public Task<AuthResponse> LoginAsync(string username, string password, CancellationToken ct = default)
            => StartSessionAsync("/auth/login", new LoginRequest { Username = username, Password = password }, ct);

        /// <summary>
        /// Tries to resume a session from the stored refresh token (app restart). Returns
        /// <c>false</c> when there is nothing stored; throws for transport/server errors.
        /// </summary>
        public async Task<bool> TryResumeAsync(CancellationToken ct = default)
        {
            // A null or an empty stored value both mean there was no earlier session, so the
            // method returns false without touching the network.
            var stored = tokenStore.Load();
            if (string.IsNullOrEmpty(stored))
            {
                return false;
            }

            try
            {
                // The refresh sets Session and raises SignedIn, because nothing was signed in yet.
                // Errors other than a rejected session propagate to the caller.
                await RefreshSessionAsync(stored);
                return true;
            }
            catch (ApiException ex) when (IsRejectedSession(ex))
            {
                return false; // refresh token expired or was rotated elsewhere — the refresh already dropped it
            }
        }

        public async Task LogoutAsync(CancellationToken ct = default)
        {
            // Captured before EndSession, which nulls Session and clears the store. The stored
            // token covers a remembered session that was never resumed in this run.
            var refreshToken = Session?.RefreshToken ?? tokenStore.Load();

            EndSession();

            // The local logout comes first, so it does not depend on the server;
            // revocation is sent afterwards.
            if (!string.IsNullOrEmpty(refreshToken))
            {
                // If this request fails or throws, the local session is already gone; only the
                // server-side revocation is lost.
                await transport.SendAsync(new ApiRequest("POST", "/auth/logout",
                    ApiJson.Serialize(new RefreshRequest { RefreshToken = refreshToken })), ct);
            }
        }

        public Task<MeResponse> GetMeAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<MeResponse>("GET", "/me", null, ct);

        /// <summary>
        /// Persists the chosen window style on the server.
        /// </summary>
        public Task SaveStyleAsync(string style, CancellationToken ct = default)
            => SendAuthorizedAsync<object>("PUT", "/me/style", new StyleRequest { Style = style }, ct);

        public Task<WalletResponse> GetWalletAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<WalletResponse>("GET", "/wallet", null, ct);

        /// <param name="cursor">Id of the oldest entry loaded so far;
        /// <c>null</c> for the first page.</param>
        /// <param name="limit">Page size, exactly as asked. <see cref="HistoryPageSize"/>
        /// is the app's default.</param>
        public Task<WalletHistoryPage> GetWalletHistoryAsync(long? cursor = null, int limit = HistoryPageSize, CancellationToken ct = default)
        {
            // Builds the query by hand. With cursor 1234 and the default limit the path is
            // /wallet/history?limit=50&cursor=1234; with no cursor, only limit is sent.
            var path = "/wallet/history?limit=" + limit;
            if (cursor is { } c)
            {
                path += "&cursor=" + c;
            }

            return SendAuthorizedAsync<WalletHistoryPage>("GET", path, null, ct);
        }

        public Task<DailyStatusResponse> GetDailyStatusAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<DailyStatusResponse>("GET", "/daily/status", null, ct);

        public Task<DailyClaimResponse> ClaimDailyAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<DailyClaimResponse>("POST", "/daily/claim", null, ct);

        public async Task<ServerInfoResponse> GetServerInfoAsync(CancellationToken ct = default)
        {
            // Sent without an access token, so it works while signed out and never triggers a
            // refresh.
            var response = await transport.SendAsync(new ApiRequest("GET", "/server/info"), ct);
            return Read<ServerInfoResponse>(response);
        }

        /// <summary>
        /// Mints a ticket that lets the game client log in as the signed-in account.
        /// </summary>
        /// <remarks>
        /// The ticket is a session credential: only open a game process with it, and
        /// never log it — anything that sees one can play as this account until it
        /// expires or is used.
        /// </remarks>
        public Task<GameTicketResponse> CreateGameTicketAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<GameTicketResponse>("POST", "/game/ticket", null, ct);

        public Task<FriendsResponse> GetFriendsAsync(CancellationToken ct = default)
            => SendAuthorizedAsync<FriendsResponse>("GET", "/friends", null, ct);

        public Task<FriendRequestResult> SendFriendRequestAsync(string username, CancellationToken ct = default)
            => SendAuthorizedAsync<FriendRequestResult>("POST", "/friends/requests", new FriendRequestCreate { Username = username }, ct);

        public Task AcceptFriendAsync(Guid userId, CancellationToken ct = default)
            => SendAuthorizedAsync<object>("POST", "/friends/requests/" + userId + "/accept", null, ct);

        public Task RemoveFriendAsync(Guid userId, CancellationToken ct = default)
            => SendAuthorizedAsync<object>("DELETE", "/friends/" + userId, null, ct);

        public Task<PlayerStatsResponse> GetStatsAsync(Guid userId, CancellationToken ct = default)
            => SendAuthorizedAsync<PlayerStatsResponse>("GET", "/stats/" + userId, null, ct);

        public Task<DonateResponse> DonateAsync(DonateRequest request, CancellationToken ct = default)
            => SendAuthorizedAsync<DonateResponse>("POST", "/wallet/donate", request, ct);

        // --- internals --------------------------------------------------------

        private async Task<AuthResponse> StartSessionAsync(string path, object body, CancellationToken ct)
        {
            // No token is attached, because these endpoints create a session rather than require
            // one.
            var response = await transport.SendAsync(
                new ApiRequest("POST", path, ApiJson.Serialize(body)), ct);

            var auth = Read<AuthResponse>(response);
            // SetSession runs before SignedIn, so handlers already see Session and IsSignedIn set.
            SetSession(auth);
            SignedIn?.Invoke(auth);
            return auth;
        }

        /// <summary>
        /// Sends a request with the Bearer token. On a 401 the token is refreshed
        /// once and the request retried: a timed-out access token must be transparent
        /// to callers. A second 401 means a real auth failure and ends the session.
        /// </summary>
        private async Task<T> SendAuthorizedAsync<T>(string method, string path, object body, CancellationToken ct)
        {
            // Serialized once, so the retry after a 401 sends the same body.
            var json = body == null ? null : ApiJson.Serialize(body);

            var session = await GetFreshSessionAsync();
            var response = await transport.SendAsync(new ApiRequest(method, path, json, session.AccessToken), ct);

            // Only status 401 takes the refresh path; every other response, success or error, goes
            // straight to Read.
            if (response.Status == 401)
            {
                // Another request may have refreshed while this one was on the wire:
                // reuse its token instead of spending the already rotated refresh
                // token again, which would log the user out.
                var latest = Session ?? throw NotSignedIn();
                // Comparing access tokens detects a refresh made by someone else. If Session now
                // holds a different token, that token is used; if it is unchanged, this request
                // starts or joins a refresh.
                session = latest.AccessToken != session.AccessToken
                    ? latest
                    : await RefreshSessionAsync(latest.RefreshToken);

                // This is the only retry. If the refresh itself fails, its exception propagates
                // and this second send never happens.
                response = await transport.SendAsync(new ApiRequest(method, path, json, session.AccessToken), ct);

                if (response.Status == 401)
                {
                    // A second 401 ends the session and raises SignedOut; the response is still
                    // passed to Read below.
                    EndSession();
                }
            }

            return Read<T>(response);
        }

        /// <summary>Renews ahead of expiry so the first request does not immediately 401.</summary>
        private async Task<AuthResponse> GetFreshSessionAsync()
        {
            var session = Session ?? throw NotSignedIn();

            // With a margin of 30 s and a token expiring at 10:00:00, the renewal point is
            // 09:59:30. A clock reading of 09:59:40 is past that point, so the token is renewed
            // before use; at 09:59:00 the current token is kept.
            if (session.AccessTokenExpiresAt - RefreshMargin <= clock())
            {
                session = await RefreshSessionAsync(session.RefreshToken);
            }

            return session;
        }

        /// <summary>
        /// Joins the refresh already in flight or starts one. The check and the
        /// assignment both happen synchronously, so on the (single-threaded) Unity side
        /// there is no window in which two callers can each see "no refresh running".
        /// </summary>
        private async Task<AuthResponse> RefreshSessionAsync(string refreshToken)
        {
            // Reads the shared task. A second caller that arrives while the first refresh is on
            // the network finds it here and awaits the same result, whatever refresh token it
            // passed in.
            var inFlight = refreshInFlight;
            if (inFlight == null)
            {
                inFlight = RefreshCoreAsync(refreshToken);
                // A refresh that already finished leaves nothing for others to join.
                if (!inFlight.IsCompleted)
                {
                    refreshInFlight = inFlight;
                }
            }

            try
            {
                // Joiners receive the same AuthResponse, or the same exception, as the caller that
                // started the refresh.
                return await inFlight;
            }
            finally
            {
                // Every awaiter runs this, but the field is cleared only while it still points at
                // this refresh. A newer refresh started in the meantime is left for its own
                // callers.
                if (ReferenceEquals(refreshInFlight, inFlight))
                {
                    refreshInFlight = null;
                }
            }
        }

        private async Task<AuthResponse> RefreshCoreAsync(string refreshToken)
        {
            // Uses no cancellation token, so one caller cancelling cannot abort a refresh that
            // other callers have joined.
            var ended = sessionsEnded;
            var response = await transport.SendAsync(new ApiRequest("POST", "/auth/refresh",
                ApiJson.Serialize(new RefreshRequest { RefreshToken = refreshToken })), default);
            // A logout while the refresh was on the network stands; its answer is dropped.
            if (ended != sessionsEnded)
            {
                throw NotSignedIn();
            }

            try
            {
                var auth = Read<AuthResponse>(response);
                // Read before SetSession. SignedIn is raised only when no session was live, as in
                // a resume, and not when a live session is renewed.
                var wasSignedIn = IsSignedIn;
                SetSession(auth);
                if (!wasSignedIn)
                {
                    SignedIn?.Invoke(auth);
                }
                return auth;
            }
            catch (ApiException ex) when (IsRejectedSession(ex))
            {
                // If no session was live, as during TryResumeAsync, SignedOut is not raised but
                // the store is still cleared; the exception is then rethrown to the caller.
                EndSession(); // expired/rotated refresh token — log out locally
                throw;
            }
        }

        /// <summary>
        /// True only for "the server does not recognise this session anymore".
        /// Transport failures and other errors must NOT end the session: a flaky
        /// network is not the user's fault and the refresh token may still be fine.
        /// </summary>
        private static bool IsRejectedSession(ApiException ex)
            => ex.Status == 401 || ex.Code == ErrorCodes.InvalidRefreshToken;

        /// <summary>
        /// The only place Session is set. With RememberMe false it also clears any token left by an
        /// earlier run, so nothing survives a restart.
        /// </summary>
        private void SetSession(AuthResponse session)
        {
            Session = session;
            if (RememberMe)
            {
                tokenStore.Save(session.RefreshToken);
            }
            else
            {
                tokenStore.Clear();
            }
        }

        private void EndSession()
        {
            // Captured first so that SignedOut fires once per session. Repeated calls, or failures
            // while already signed out, only clear the store.
            var wasSignedIn = IsSignedIn;
            Session = null;
            sessionsEnded++;
            tokenStore.Clear();
            if (wasSignedIn)
            {
                SignedOut?.Invoke();
            }
        }

        private static ApiException NotSignedIn() => new(401, ErrorCodes.Unauthorized, "Not logged in.");

        private static T Read<T>(ApiResponse response) => ApiResponseReader.Read<T>(response);
    }
}
