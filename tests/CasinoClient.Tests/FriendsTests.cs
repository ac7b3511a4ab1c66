/*
 * UI tests that drive a signed-in player client through the friends panel and the character
 * editor, against the shared in-process game service. A second API client acts as the other
 * player, and each of its calls goes through TableRig.Off. SignedIn waits for the login form, logs
 * in and waits for the wallet before returning.
 */
using Casino.Common;
using Casino.Shared.Contracts;
using Xunit;

namespace Casino.Client.Tests;

[Collection("game service")]
public class FriendsTests(GameServiceFixture service)
{
    /// <summary>A signed-in client in this process, on its wallet screen.</summary>
    PlayerRun SignedIn(string name)
    {
        // A fresh prefs path means nothing saved by an earlier run, such as a remembered login, is
        // loaded.
        var run = new PlayerRun(service, PlayerRun.NewPrefs());
        run.Until("(submit)\n");
        run.Do("type username " + name, "type password password1", "click submit");
        run.Until("Welcome credits");
        return run;
    }

    [Fact]
    public void Friend_request_accept_profile_gift_and_unfriend_through_the_panel()
    {
        // Both accounts are registered through the API first; only Bob's client is kept, to act on
        // his side.
        var (ana, bob) = (GameServiceFixture.Name("fra"), GameServiceFixture.Name("frb"));
        service.NewClient().RegisterAsync(ana, "password1").Wait();
        var bobApi = service.NewClient();
        bobApi.RegisterAsync(bob, "password1").Wait();
        using var run = SignedIn(ana);

        // The Add friend button text is waited for before each new request.
        const string ready = "[Add friend] (table-button.primary-small)\n";
        run.Do("click friends");
        run.Until(ready);
        // A one-letter name is refused by the client's username rule before any request.
        run.Do("type friends-input a", "click Add friend");
        run.Until("Usernames are 3–20 characters");
        // Pressing Enter submits the same way as the button.
        run.Do("type friends-input nobody_" + ana, "key <Keyboard>/enter");
        run.Until("There's no player with that name.");
        run.Until(ready);
        run.Do("type friends-input " + bob, "click Add friend");
        run.Until("Request sent to " + bob + ".");

        var request = Assert.Single(TableRig.Off(() => bobApi.GetFriendsAsync()).Incoming);
        // No click follows Bob's acceptance, so Ana's panel picks up the new friend on its own
        // before Profile appears.
        TableRig.Off(async () => { await bobApi.AcceptFriendAsync(request.UserId); return 0; });
        run.Until("[Profile] (table-button)\n");
        run.Do("click Profile");
        run.Until("Hasn't played yet.");

        run.Until("[Give] (table-button.primary-small)\n");
        run.Do("click Give");
        run.Until("Enter how many credits to give.");
        // 20,000 exceeds the 10,000 daily cap. The next amount is typed with a thousands separator
        // and is accepted.
        run.Do("type friends-input 20000", "click Give");
        run.Until("You can give at most 10,000 credits a day.");
        run.Do("type friends-input 9,600", "click Give");
        // A balance of 400 after giving 9,600 means the account started with 10,000.
        var screen = run.Until("You gave " + bob + " 9,600 credits. Your balance: 400.");
        Assert.Contains("\n  400\n", screen);
        run.Until("[Give] (table-button.primary-small)\n");
        // 500 more would bring the day's total to 10,100, so the message reports the 9,600 already
        // given.
        run.Do("type friends-input 500", "click Give");
        run.Until("You can give at most 10,000 credits a day; 9,600 given today.");
        // Bob's newest history entry is the donation, with a positive amount and Ana as the
        // counterparty.
        var gift = TableRig.Off(() => bobApi.GetWalletHistoryAsync()).Entries[0];
        Assert.Equal(("DONATION", 9_600L, ana), (gift.Type, gift.Amount, gift.CounterpartyUsername));

        run.Until("[Unfriend] (table-button)\n");
        run.Do("click Unfriend");
        // Unfriending takes a second, confirming click, and the friendship is gone on both sides.
        run.Until("[Really unfriend " + bob + "?]");
        run.Do("click Really unfriend " + bob + "?");
        run.Until("FRIENDS (0)");
        Assert.Empty(TableRig.Off(() => bobApi.GetFriendsAsync()).Friends);
    }

    [Fact]
    public void Character_is_saved_once_when_changed_and_not_when_unchanged()
    {
        var name = GameServiceFixture.Name("chr");
        var api = service.NewClient();
        api.RegisterAsync(name, "password1").Wait();
        using var run = SignedIn(name);
        // The test assumes the editor opens on the style derived from the user id.
        var before = PlayerStyle.For(api.Session.UserId);

        run.Do("click character");
        run.Until("YOUR CHARACTER");
        run.Do("click > 1");
        var shown = run.Screen;
        run.Do("click Done");
        var expected = PlayerStyle.Parse(before.ToString());
        // Skin has 6 choices and wraps, so a skin of 5 steps to (5 % 6 + 1) % 6 = 0.
        expected[StyleSlot.Skin] = (before[StyleSlot.Skin] % 6 + 1) % 6;
        var saved = "";
        // The save is asynchronous, so the server is polled up to 100 times, with 0.05 seconds of
        // frames between polls.
        for (var i = 0; i < 100 && saved != expected.ToString(); i++) { run.Do("wait 0.05"); saved = TableRig.Off(() => api.GetMeAsync()).Style; }
        Assert.True(expected.ToString() == saved, shown + run.Host.Output);

        // an unchanged character sends nothing: a style set elsewhere stays
        TableRig.Off(async () => { await api.SaveStyleAsync("zzzzzzzzzzzzz"); return 0; });
        // One visit is closed with Escape and one with Done; neither makes a change, and the wait
        // gives any save time to reach the server.
        run.Do("click character", "key <Keyboard>/escape", "click character", "click Done", "wait 0.5");
        Assert.Equal("zzzzzzzzzzzzz", TableRig.Off(() => api.GetMeAsync()).Style);
    }
}
