/*
 * Tests ApiClient and ClientText with no server. A scripted transport records every request and
 * answers from a lambda that each test swaps between steps, and a fixed clock makes token expiry
 * an exact offset. The tests cover renewing the access token shortly before it expires, retrying a
 * 401 once after a refresh, resuming from and clearing the stored refresh token, and the texts
 * shown for errors, forms, the daily bonus and wallet history.
 */
using Casino.Client.Api;
using Casino.Client.UI;
using Casino.Common.Http;
using Casino.Shared.Contracts;
using Xunit;

namespace Casino.Client.Tests;

public class ApiClientTests
{
    /// <summary>Answers each request from a script and records what was sent.</summary>
    sealed class ScriptedTransport : IApiTransport
    {
        public readonly List<ApiRequest> Sent = [];
        /// <summary>
        /// By default every request gets 200 with an empty JSON object, so paths a test does not
        /// script still succeed.
        /// </summary>
        public Func<ApiRequest, Task<ApiResponse>> Answer = _ => Task.FromResult(new ApiResponse(200, "{}"));
        public Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken ct)
        {
            Sent.Add(request);
            return Answer(request);
        }
        /// <summary>
        /// Method and path of each request in the order sent, used to check the exact call
        /// sequence.
        /// </summary>
        public IEnumerable<string> Paths => Sent.Select(r => r.Method + " " + r.Path);
    }

    /// <summary>
    /// Passed as the clock to each ApiClient, so lifetimes given to Auth are exact offsets from it.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a successful login or refresh body whose access token expires life after Now.
    /// </summary>
    static ApiResponse Auth(string access, string refresh, TimeSpan life) => new(200, ApiJson.Serialize(new AuthResponse
    {
        UserId = Guid.NewGuid(), Username = "ana", AccessToken = access, RefreshToken = refresh, AccessTokenExpiresAt = Now + life
    }));

    [Fact]
    public async Task Login_renews_ahead_of_expiry_and_shares_one_refresh()
    {
        var transport = new ScriptedTransport();
        var store = new MemoryTokenStore();
        var refreshed = new TaskCompletionSource<ApiResponse>();
        // The refresh answer is held in a TaskCompletionSource, so both wallet calls are still
        // waiting when it completes; a balance of 7 comes back only for bearer token a2, which
        // proves both calls used the renewed token.
        transport.Answer = r => r.Path switch
        {
            "/auth/login" => Task.FromResult(Auth("a1", "r1", TimeSpan.FromSeconds(20))),
            "/auth/refresh" => refreshed.Task,
            _ => Task.FromResult(new ApiResponse(200, "{\"balance\":" + (r.BearerToken == "a2" ? 7 : 0) + "}")),
        };
        var api = new ApiClient(transport, store, () => Now);
        var signedIn = 0;
        api.SignedIn += _ => signedIn++;
        await api.LoginAsync("ana", "password1");
        Assert.Equal("r1", store.Load());

        // 20 s left is inside the 30 s margin: both calls wait for one refresh
        var first = api.GetWalletAsync();
        var second = api.GetWalletAsync();
        // Releasing the single pending refresh lets both waiting calls go on with a2.
        refreshed.SetResult(Auth("a2", "r2", TimeSpan.FromMinutes(15)));
        Assert.Equal([7L, 7L], (await Task.WhenAll(first, second)).Select(w => w.Balance));
        Assert.Equal(1, transport.Paths.Count(p => p == "POST /auth/refresh"));
        Assert.Equal("r2", store.Load());
        // The count stays at 1 after login plus refresh, so the refresh does not raise SignedIn
        // again.
        Assert.Equal(1, signedIn);
    }

    [Fact]
    public async Task A_401_is_retried_once_after_a_refresh_and_a_second_one_signs_out()
    {
        var transport = new ScriptedTransport();
        var store = new MemoryTokenStore();
        var api = new ApiClient(transport, store, () => Now);
        var meCalls = 0;
        // Trace: login gives a1; the first GET /me gets 401; refresh gives a2; the second GET /me,
        // sent with a2, gets 200. That is the sequence asserted below.
        transport.Answer = r => Task.FromResult(r.Path switch
        {
            "/auth/login" => Auth("a1", "r1", TimeSpan.FromHours(1)),
            "/auth/refresh" => Auth("a2", "r2", TimeSpan.FromHours(1)),
            _ => ++meCalls == 1 || r.BearerToken == "a3" ? new ApiResponse(401, "") : new ApiResponse(200, "{\"username\":\"ana\"}"),
        });
        await api.LoginAsync("ana", "password1");
        Assert.Equal("ana", (await api.GetMeAsync()).Username);
        Assert.Equal(["POST /auth/login", "GET /me", "POST /auth/refresh", "GET /me"], transport.Paths);
        Assert.Equal("a2", transport.Sent[^1].BearerToken);

        var signedOut = false;
        api.SignedOut += () => signedOut = true;
        // Now every non-refresh call gets 401: GET /me fails, the refresh gives a3, and the retry
        // fails again. The client then gives up, signs out, clears the store and throws
        // unauthorized.
        transport.Answer = r => Task.FromResult(r.Path == "/auth/refresh" ? Auth("a3", "r3", TimeSpan.FromHours(1)) : new ApiResponse(401, ""));
        var error = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        Assert.Equal("unauthorized", error.Code);
        Assert.True(signedOut);
        Assert.False(api.IsSignedIn);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task Resume_remember_me_and_logout_follow_the_stored_token()
    {
        var transport = new ScriptedTransport();
        var store = new MemoryTokenStore();
        var api = new ApiClient(transport, store, () => Now);
        // With nothing stored, resume returns false without sending any request.
        Assert.False(await api.TryResumeAsync());
        Assert.Empty(transport.Sent);

        store.Save("old");
        // A 401 on the stored token makes resume return false and clears the store.
        transport.Answer = r => Task.FromResult(new ApiResponse(401, "{\"code\":\"invalid_refresh_token\"}"));
        Assert.False(await api.TryResumeAsync());
        Assert.Null(store.Load());

        store.Save("good");
        transport.Answer = r => Task.FromResult(Auth("a1", "r1", TimeSpan.FromHours(1)));
        Assert.True(await api.TryResumeAsync());
        Assert.True(api.IsSignedIn);

        // A network failure throws instead of returning false and keeps the token, so a later
        // resume can try again.
        transport.Answer = r => Task.FromResult(ApiResponse.NetworkFailure("down"));
        store.Save("kept");
        var offline = new ApiClient(transport, store, () => Now);
        await Assert.ThrowsAsync<ApiException>(() => offline.TryResumeAsync());
        Assert.Equal("kept", store.Load());

        transport.Answer = r => Task.FromResult(Auth("a1", "r1", TimeSpan.FromHours(1)));
        // With RememberMe off, login leaves the store empty even though "kept" was in it.
        var forgetful = new ApiClient(transport, store, () => Now) { RememberMe = false };
        await forgetful.LoginAsync("ana", "password1");
        Assert.Null(store.Load());

        // Logout sends the session's refresh token, r1 from the resume above, in the request body.
        await api.LogoutAsync();
        Assert.False(api.IsSignedIn);
        Assert.Equal("POST /auth/logout", transport.Paths.Last());
        Assert.Contains("r1", transport.Sent[^1].JsonBody);

        // the answer to a refresh still out at logout does not sign back in
        var late = new TaskCompletionSource<ApiResponse>();
        transport.Answer = r => r.Path == "/auth/refresh" ? late.Task : Task.FromResult(new ApiResponse(200, "{}"));
        store.Save("r1");
        // The resume is left waiting on its refresh while logout runs; completing it afterwards
        // must not store r2 or sign the client back in.
        var resuming = api.TryResumeAsync();
        await api.LogoutAsync();
        late.SetResult(Auth("a2", "r2", TimeSpan.FromHours(1)));
        Assert.False(await resuming);
        Assert.False(api.IsSignedIn);
        Assert.Null(store.Load());
    }

    [Fact]
    public void Client_text_explains_errors_and_checks_forms()
    {
        Assert.Equal("Wrong username or password.", ClientText.ErrorMessage(new ApiException(401, "invalid_credentials", "x")));
        Assert.Equal("Can't reach the casino server. Check your connection and try again.", ClientText.ErrorMessage(new ApiException(0, "network_error", "x")));
        // A non-empty server message is shown as it is; an empty one falls back to a generic text
        // with the code, and other exception types show their own message.
        Assert.Equal("Slow down.", ClientText.ErrorMessage(new ApiException(400, "other", "Slow down.")));
        Assert.Equal("Something went wrong (other).", ClientText.ErrorMessage(new ApiException(400, "other", "")));
        Assert.Equal("Something went wrong: boom", ClientText.ErrorMessage(new InvalidOperationException("boom")));

        // The space in "a b" fails the username check, so the hint is returned before the
        // passwords are looked at.
        Assert.Equal(ClientText.UsernameHint, ClientText.ValidateRegistration("a b", "password1", "password1"));
        Assert.Equal("Passwords need at least 8 characters.", ClientText.ValidateRegistration("ana", "short", "short"));
        Assert.Equal("The passwords don't match.", ClientText.ValidateRegistration("ana", "password1", "password2"));
        Assert.Null(ClientText.ValidateRegistration("ana", "password1", "password1"));

        // A thousands separator is accepted: "1,500" parses to 1500. Negative numbers and zero get
        // the same prompt, and 10001 is over the 10,000 daily cap.
        Assert.Null(ClientText.ValidateDonation("1,500", out var amount));
        Assert.Equal(1500, amount);
        Assert.Equal("Enter how many credits to give.", ClientText.ValidateDonation("-5", out amount));
        Assert.Equal("Enter how many credits to give.", ClientText.ValidateDonation("0", out _));
        Assert.Equal("You can give at most 10,000 credits a day.", ClientText.ValidateDonation("10001", out amount));

        var now = new DateTimeOffset(2026, 12, 15, 22, 0, 0, TimeSpan.Zero);
        // The countdown counts hours past 24 instead of wrapping into days (26:04:09), and a reset
        // time already past shows 00:00:00 rather than a negative time.
        Assert.Equal("Claimed. Next bonus in 26:04:09.", ClientText.DailyInfo(new DailyStatusResponse { ClaimedToday = true, NextResetAt = now.AddHours(26).AddMinutes(4).AddSeconds(9) }, now));
        Assert.Equal("Claimed. Next bonus in 00:00:00.", ClientText.DailyInfo(new DailyStatusResponse { ClaimedToday = true, NextResetAt = now.AddHours(-1) }, now));
        Assert.Equal("500 free credits are waiting for you.", ClientText.DailyInfo(new DailyStatusResponse { Amount = 500 }, now));
        // The sign of Amount picks the direction: a negative donation reads "Gift to" plus the
        // counterparty, while a positive one without a counterparty name reads "Gift from a
        // friend".
        Assert.Equal("Gift to bo", ClientText.HistoryDescription(new WalletHistoryEntry { Type = "DONATION", Amount = -5, CounterpartyUsername = "bo" }));
        Assert.Equal("Gift from a friend", ClientText.HistoryDescription(new WalletHistoryEntry { Type = "DONATION", Amount = 5 }));
        Assert.Equal("Poker win", ClientText.HistoryDescription(new WalletHistoryEntry { Type = "POKER_WIN" }));
    }
}
