/*
 * Runs account flows end to end against the shared game service: each test registers users under
 * names from GameServiceFixture.Name, drives real clients built by the fixture over HTTP and
 * asserts balances, error codes and wallet history. Expected balances are worked out from the
 * Economy constants rather than written as fixed numbers. Later steps in each test rely on the
 * state left by earlier ones, so their order matters.
 */
using Casino.Common.Http;
using Casino.Shared;
using Casino.Shared.Contracts;
using Xunit;

namespace Casino.Client.Tests;

/// <summary>
/// Classes in this xUnit collection share the one fixture, and tests in a collection are not run in
/// parallel with each other.
/// </summary>
[Collection("game service")]
public class AccountTests(GameServiceFixture service)
{
    [Fact]
    public async Task Register_login_resume_claim_and_page_history()
    {
        var name = GameServiceFixture.Name("ana");
        var api = service.NewClient();
        var registered = await api.RegisterAsync(name, "password1");
        Assert.Equal(name, registered.Username);
        Assert.Equal(Economy.StartingCredits, (await api.GetWalletAsync()).Balance);
        // Failures are tried on fresh clients so api keeps its session; name + "x" is a new name,
        // so only the short password can cause the error.
        Assert.Equal("username_taken", (await Assert.ThrowsAsync<ApiException>(() => service.NewClient().RegisterAsync(name, "password1"))).Code);
        Assert.Equal("invalid_password", (await Assert.ThrowsAsync<ApiException>(() => service.NewClient().RegisterAsync(name + "x", "short"))).Code);
        Assert.Equal("invalid_credentials", (await Assert.ThrowsAsync<ApiException>(() => service.NewClient().LoginAsync(name, "wrongpass"))).Code);

        var status = await api.GetDailyStatusAsync();
        Assert.False(status.ClaimedToday);
        var claim = await api.ClaimDailyAsync();
        // One claim adds DailyBonus on top of the signup credits; a second claim on the same day
        // is refused.
        Assert.Equal(Economy.StartingCredits + Economy.DailyBonus, claim.Balance);
        Assert.Equal("daily_already_claimed", (await Assert.ThrowsAsync<ApiException>(() => api.ClaimDailyAsync())).Code);
        Assert.True((await api.GetDailyStatusAsync()).ClaimedToday);

        // History comes newest first: a page of one gives the bonus, the cursor it returns gives
        // the signup grant, and a null NextCursor marks the last page.
        var first = await api.GetWalletHistoryAsync(limit: 1);
        Assert.Equal("DAILY_BONUS", Assert.Single(first.Entries).Type);
        var second = await api.GetWalletHistoryAsync(first.NextCursor, 1);
        Assert.Equal(("SIGNUP", Economy.StartingCredits), (Assert.Single(second.Entries).Type, second.Entries[0].Amount));
        Assert.Null(second.NextCursor);

        // a second device logs in; the first resumes from its stored refresh token
        var other = service.NewClient();
        await other.LoginAsync(name, "password1");
        Assert.Equal(name, (await other.GetMeAsync()).Username);
        // The store is seeded with api's refresh token, so resumed starts with no session and can
        // sign in only through that token.
        var store = new Api.MemoryTokenStore();
        store.Save(api.Session.RefreshToken);
        var resumed = new Api.ApiClient(new UnityWebRequestTransport(service.Url), store);
        Assert.True(await resumed.TryResumeAsync());
        // Resuming replaces the stored refresh token with a new one.
        Assert.NotEqual(api.Session.RefreshToken, store.Load());
        await resumed.LogoutAsync();
        // After LogoutAsync the same store no longer lets a new client resume.
        Assert.False(await new Api.ApiClient(new UnityWebRequestTransport(service.Url), store).TryResumeAsync());
    }

    [Fact]
    public async Task Friends_request_accept_and_gift_show_in_both_histories()
    {
        var (ana, bob) = (service.NewClient(), service.NewClient());
        var anaName = GameServiceFixture.Name("ana");
        var bobName = GameServiceFixture.Name("bob");
        await ana.RegisterAsync(anaName, "password1");
        await bob.RegisterAsync(bobName, "password1");
        Assert.Equal("user_not_found", (await Assert.ThrowsAsync<ApiException>(() => ana.SendFriendRequestAsync("nobody_" + anaName))).Code);

        Assert.Equal("requested", (await ana.SendFriendRequestAsync(bobName)).Status);
        var incoming = Assert.Single((await bob.GetFriendsAsync()).Incoming);
        Assert.Equal(anaName, incoming.Username);
        await bob.AcceptFriendAsync(incoming.UserId);
        var friend = Assert.Single((await ana.GetFriendsAsync()).Friends);
        // The accepted friend appears on ana's side under bob's name and reads as offline.
        Assert.Equal((bobName, false), (friend.Username, friend.Online));
        Assert.Equal("already_friends", (await Assert.ThrowsAsync<ApiException>(() => ana.SendFriendRequestAsync(bobName))).Code);

        // Sending the same request again, key included, returns the first transaction's id; ana's
        // balance is checked only after the first gift.
        var gift = new DonateRequest { ToUserId = friend.UserId, Amount = 500, IdempotencyKey = Guid.NewGuid() };
        var given = await ana.DonateAsync(gift);
        Assert.Equal(Economy.StartingCredits - 500, given.Balance);
        Assert.Equal(given.TransactionId, (await ana.DonateAsync(gift)).TransactionId);
        // With 500 already given, a gift of the whole daily limit would bring the day's total to
        // 500 + DailyDonationLimit, which is over the limit.
        var over = new DonateRequest { ToUserId = friend.UserId, Amount = Economy.DailyDonationLimit, IdempotencyKey = Guid.NewGuid() };
        Assert.Equal("donation_limit_exceeded", (await Assert.ThrowsAsync<ApiException>(() => ana.DonateAsync(over))).Code);

        // Entries[0] is the newest entry on each side: +500 for bob with ana named as the
        // counterparty, and -500 for ana.
        var received = (await bob.GetWalletHistoryAsync()).Entries[0];
        Assert.Equal(("DONATION", 500L, anaName), (received.Type, received.Amount, received.CounterpartyUsername));
        Assert.Equal(-500, (await ana.GetWalletHistoryAsync()).Entries[0].Amount);

        var stats = await bob.GetStatsAsync(ana.Session.UserId);
        Assert.Equal(anaName, stats.Username);
        // Removal by one side clears the friendship for the other side too.
        await ana.RemoveFriendAsync(friend.UserId);
        Assert.Empty((await bob.GetFriendsAsync()).Friends);
    }
}
