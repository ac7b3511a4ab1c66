/*
 * UI tests of the login and registration form, the wallet screen and remember-me. Each test starts
 * its own player client with new prefs against the shared game service. Service-key calls seed
 * wallet history and then void it, so the balance changes from outside the client.
 */
using Casino.Shared.Contracts;
using UnityEngine;
using Xunit;

namespace Casino.Client.Tests;

[Collection("game service")]
public class ScreenTests(GameServiceFixture service)
{
    [Fact]
    public void Login_screen_refuses_bad_registrations_and_logins()
    {
        using var run = new PlayerRun(service, PlayerRun.NewPrefs());
        run.Until("[Log in] (submit)");
        // Submitting an empty form shows the missing-fields message without calling the service.
        run.Do("click submit");
        Assert.Contains("Enter your username and password.", run.Screen);

        // A username with a space fails the character rule; the next submits test the password
        // length and then the confirmation match.
        run.Do("click tab-register", "type username a b", "type password password1", "type password-confirm password1", "key <Keyboard>/enter");
        Assert.Contains("Usernames are 3–20 characters: letters, digits and _.\n", run.Screen);
        var name = GameServiceFixture.Name("reg");
        run.Do("type username " + name, "type password short", "type password-confirm short", "click submit");
        Assert.Contains("Passwords need at least 8 characters.\n", run.Screen);
        run.Do("type password password1", "type password-confirm password2", "click submit");
        Assert.Contains("The passwords don't match.", run.Screen);

        run.Do("type password-confirm password1", "click submit");
        // A successful registration lands on the wallet, whose history shows the welcome credits.
        run.Until("Welcome credits");
        run.Do("click logout");
        run.Until("(submit)\n");
        run.Do("click tab-login", "type username " + name, "type password wrongpass1", "click submit");
        run.Until("Wrong username or password.");
    }

    [Fact]
    public void Wallet_shows_balance_claims_once_and_pages_history()
    {
        var name = GameServiceFixture.Name("wal");
        var api = service.NewClient();
        var me = api.RegisterAsync(name, "password1").Result;
        // 55 wagers make two pages of history
        var round = Guid.NewGuid();
        // A roulette round opened with the service key, followed by 55 bets of 10, gives the
        // history enough entries for two pages.
        service.Internal("/v1/games/rounds/open", new OpenRoundRequest { TableId = "t", GameType = GameTypes.Roulette, RoundId = round });
        for (var i = 0; i < 55; i++)
            service.Internal($"/v1/games/rounds/{round}/bets", new PlaceBetRequest { UserId = me.UserId, BetIndex = i, Amount = 10 });

        using var run = new PlayerRun(service, PlayerRun.NewPrefs());
        run.Until("[Log in] (submit)");
        run.Do("type username " + name, "type password password1", "click submit");
        // The daily bonus has not been claimed yet, so the 250 credits are offered.
        run.Until("250 free credits are waiting for you.");
        var screen = run.Until("(load-more)");
        Assert.Contains(name, screen);
        // 10,000 minus 55 × 10 gives 9,450.
        Assert.Contains("9,450", screen);
        // The first page holds 50 bets, and the older welcome entry is not among them.
        Assert.Equal(50, screen.Split('\n').Count(l => l.Contains("  Bet  ")));
        Assert.DoesNotContain("Welcome credits", screen);

        // Loading more adds the last 5 bets and the welcome entry, and there is no further page.
        run.Do("click load-more");
        screen = run.Until("Welcome credits");
        Assert.Equal(55, screen.Split('\n').Count(l => l.Contains("  Bet  ")));
        Assert.DoesNotContain("(load-more)", screen);

        // Claiming adds 250, giving 9,700, and the button stays disabled until the next bonus.
        run.Do("click claim");
        screen = run.Until("Claimed. Next bonus in");
        Assert.Contains("9,700", screen);
        Assert.Contains("[Claim daily bonus] (claim) disabled", screen);

        // Voiding the round returns the 550 staked, giving 10,250 once the wallet is refreshed.
        service.Internal($"/v1/games/rounds/{round}/void", new VoidRoundRequest());
        run.Until("(refresh)\n");
        run.Do("click refresh");
        run.Until("10,250");
    }

    [Fact]
    public void Remember_me_resumes_after_a_restart_and_logout_and_quit_end_it()
    {
        var name = GameServiceFixture.Name("mem");
        service.NewClient().RegisterAsync(name, "password1").Wait();
        var prefs = PlayerRun.NewPrefs();
        using (var run = new PlayerRun(service, prefs))
        {
            run.Until("[Log in] (submit)");
            run.Do("type username " + name, "type password password1", "click submit");
            run.Until("Welcome credits");
        }
        using (var run = new PlayerRun(service, prefs))
        {
            run.Until("Welcome credits");
            run.Do("click logout");
            run.Until("[Log in] (submit)\n");
            run.Do("type username " + name, "type password password1", "toggle remember off", "click submit");
            run.Until("[Enter the casino]");
        }
        using (var run = new PlayerRun(service, prefs))
        {
            run.Until("[Log in] (submit)");
            run.Do("click quit-login");
            Assert.True(Application.isQuitting);
        }
    }
}
