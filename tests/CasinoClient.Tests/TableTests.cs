/*
 * Drives whole table games through TableRig against the shared game-service fixture. Players join,
 * walk, and send requests through their own copies of a table. The tests then advance frames and
 * the server clock and check phases, refusal notices, settled figures and wallet balances.
 * Frames(condition) waits until replicated state or notices arrive, while Tick(rig.Logic.Tick,
 * seconds) pushes the server past a phase timer, so each request is followed by one of these
 * before its result is read. The balance checks assume every player starts with 10_000 credits,
 * and the last two tests run a dedicated server to check friend presence and the refund made on
 * quit.
 */
using Casino.Common.Tables;
using Casino.Games.Blackjack;
using Casino.Games.Roulette;
using Casino.Shared.Contracts;
using UnityEngine;
using Xunit;

namespace Casino.Client.Tests;

/// <summary>
/// Tests in the "game service" collection share one GameServiceFixture, and xunit runs them one
/// after another.
/// </summary>
[Collection("game service")]
public class TableTests(GameServiceFixture service)
{
    /// <summary>Takes most of a player's credits in a round of its own, so a bet can be too big.</summary>
    void Drain(TableRig.Player player, long leave)
    {
        // A fresh round id and a Slots round on a table named "drain" keep this bet apart from the
        // table under test.
        var round = Guid.NewGuid();
        service.Internal("/v1/games/rounds/open", new OpenRoundRequest { TableId = "drain", GameType = GameTypes.Slots, RoundId = round });
        // The bet is the balance minus leave, so leave is what stays: with 10_000 and leave 40,
        // the bet is 9_960 and 40 remain.
        service.Internal($"/v1/games/rounds/{round}/bets", new PlaceBetRequest { UserId = player.UserId, Amount = player.Balance - leave });
    }

    [Fact]
    public void Blackjack_round_from_sit_to_settlement_with_its_guards()
    {
        using var rig = new TableRig(service);
        rig.Spawn<BlackjackTable>();
        var (ana, bob) = (rig.Join("bja"), rig.Join("bjb"));
        // Bob starts at (9,0,0), away from the table, so his first sit request is answered with a
        // notice instead of a seat; he then walks close enough to sit.
        rig.Walk(bob, new Vector3(9, 0, 0));
        bob.Copy<BlackjackTable>().RequestSit();
        rig.Frames(() => rig.NoticesFor(bob).Count > 0);
        Assert.Equal("Walk up to the table to sit down.", rig.NoticesFor(bob)[0]);
        rig.Walk(bob, new Vector3(1, 0, -1));

        ana.Copy<BlackjackTable>().RequestSit();
        bob.Copy<BlackjackTable>().RequestSit();
        // Both sit requests are in flight at once; waiting for two seats on ana's copy makes sure
        // the server took both before the state is read.
        rig.Frames(() => ana.Copy<BlackjackTable>().State.Seats.Count == 2);
        var state = ana.Copy<BlackjackTable>().State;
        // The default limits are 10 to 5000 in units of 10, and the deadline is the current clock
        // plus the betting window.
        Assert.Equal((BlackjackTablePhases.Betting, 10L, 5000L, 10L), (state.Phase, state.MinBet, state.MaxBet, state.BetUnit));
        Assert.Equal(rig.Clock + BlackjackTableServer.BettingSeconds, state.Deadline);

        // 25 is not a multiple of the 10 unit, so ana is refused; bob is drained to 40 credits, so
        // his 50 is refused for funds while his 40 is accepted later.
        ana.Copy<BlackjackTable>().RequestBet(25);
        Drain(bob, 40);
        bob.Copy<BlackjackTable>().RequestBet(50);
        rig.Frames(() => rig.NoticesFor(ana).Count > 0 && rig.NoticesFor(bob).Count > 1);
        Assert.Equal("Bets are 10–5000 in steps of 10.", rig.NoticesFor(ana)[0]);
        Assert.Equal("You don't have enough credits for that.", rig.NoticesFor(bob)[1]);
        ana.Copy<BlackjackTable>().RequestBet(100);
        bob.Copy<BlackjackTable>().RequestBet(40);
        BlackjackTableState? stepped = null;
        // The ??= keeps only the first state seen in Results, the step views react to, so it can
        // be compared with the final state.
        ana.Copy<BlackjackTable>().StateChanged += t => stepped ??= t.State.Phase == BlackjackTablePhases.Results ? t.State : null;
        rig.Frames(() => ana.Copy<BlackjackTable>().State.Seats.All(s => s.Bet > 0));
        // Ana's 100 leaves her wallet when the bet is placed, before any settlement: 10_000 - 100.
        Assert.Equal(9_900, ana.Balance);

        // Running out the betting timer closes bets, so the next bet must be refused.
        rig.Tick(rig.Logic.Tick, BlackjackTableServer.BettingSeconds);
        ana.Copy<BlackjackTable>().RequestBet(100);
        rig.Frames(() => rig.NoticesFor(ana).Count > 1);
        Assert.Equal("Bets are closed for this hand.", rig.NoticesFor(ana)[1]);
        // Insurance is offered only on some hands, so this branch answers it with Stand and waits
        // out the insurance window only when it comes up.
        if (ana.Copy<BlackjackTable>().State.Phase == BlackjackTablePhases.Insurance)
        {
            ana.Copy<BlackjackTable>().RequestAction(BlackjackActions.Stand);
            rig.Tick(rig.Logic.Tick, BlackjackTableServer.InsuranceSeconds);
        }

        // bob walks away mid-round: his hand stands on its own; ana's turn runs out
        bool Done() => ana.Copy<BlackjackTable>().State is { Phase: BlackjackTablePhases.Results, Seats: var seats } && seats.All(s => s.Hands.All(h => h.Outcome.Length > 0));
        rig.Walk(bob, new Vector3(12, 0, 0));
        // At most 20 turn timeouts; each tick ends whichever turn is running, so ana's hands,
        // bob's unattended hand and then the dealer all move on.
        for (var i = 0; i < 20 && !Done(); i++)
        {
            var now = ana.Copy<BlackjackTable>().State;
            var mine = now.Seats.First(s => s.UserId == ana.UserId.ToString("N"));
            // A split is tried only on the first pass and only when ana's first hand is up; it may
            // be refused on a non-pair, and the assertions below hold either way.
            if (now.ActiveSeat == mine.Seat && now.ActiveHand == 0 && i == 0) { ana.Copy<BlackjackTable>().RequestAction(BlackjackActions.Split); rig.Frames(() => true); }
            rig.Tick(rig.Logic.Tick, BlackjackTableServer.TurnSeconds);
        }
        rig.Frames(Done);
        state = ana.Copy<BlackjackTable>().State;
        var anaSeat = state.Seats.First(s => s.UserId == ana.UserId.ToString("N"));
        // Net is the sum of payouts minus the sum of stakes, which covers split and doubled hands.
        Assert.Equal(anaSeat.Hands.Sum(h => h.Payout) - anaSeat.Hands.Sum(h => h.Stake), anaSeat.Net);
        // the step into results, which the view reacts to, already carries the settled figures
        var stepSeat = stepped!.Seats.First(s => s.Seat == anaSeat.Seat);
        Assert.Equal((anaSeat.Net, string.Join(" ", anaSeat.Hands.Select(h => h.Outcome))), (stepSeat.Net, string.Join(" ", stepSeat.Hands.Select(h => h.Outcome))));
        // After settlement the balance is the 10_000 start plus net.
        Assert.Equal(10_000 + anaSeat.Net, ana.Balance);
        // The dealer total in state must match a fresh evaluation of the dealer's cards.
        Assert.Equal(state.DealerTotal, BlackjackScoring.Evaluate(state.DealerCards.Select(Casino.Games.Cards.Card.Parse).ToList()).Total);
        // TableRig.Off runs the async wallet call outside the frame loop; the 100 bet shows as a
        // BET entry of -100.
        var history = TableRig.Off(() => ana.Api.GetWalletHistoryAsync()).Entries;
        Assert.Contains(history, e => e.Type == "BET" && e.Amount == -100);

        // After the results window, bob, who walked away, has lost his seat, and the next betting
        // phase opens with ana alone.
        rig.Tick(rig.Logic.Tick, TableServer.ResultsSeconds);
        state = ana.Copy<BlackjackTable>().State;
        Assert.Equal((BlackjackTablePhases.Betting, 1), (state.Phase, state.Seats.Count));
    }

    [Fact]
    public void Slot_machine_spins_for_one_player_and_refuses_the_rest()
    {
        using var rig = new TableRig(service);
        rig.Spawn<SlotMachine>();
        var (ana, bob) = (rig.Join("sla"), rig.Join("slb"));
        // Ana holds the machine first, so bob's sit is refused, and her 15 spin is off the 10
        // step.
        ana.Copy<SlotMachine>().RequestSit();
        rig.Frames(() => ana.Copy<SlotMachine>().IsSeated(ana.UserId));
        bob.Copy<SlotMachine>().RequestSit();
        ana.Copy<SlotMachine>().RequestSpin(15);
        rig.Frames(() => rig.NoticesFor(bob).Count > 0 && rig.NoticesFor(ana).Count > 0);
        Assert.Equal("Someone is already playing this machine.", rig.NoticesFor(bob)[0]);
        Assert.Equal("Spins are 10–1000 in steps of 10.", rig.NoticesFor(ana)[0]);

        ana.Copy<SlotMachine>().RequestSpin(50);
        // Waiting on SpinCount keeps the state from being read between the spin and its
        // settlement.
        rig.Frames(() => ana.Copy<SlotMachine>().State.SpinCount == 1);
        var state = ana.Copy<SlotMachine>().State;
        Assert.Equal((SlotMachinePhases.Ready, 50L, ana.UserId.ToString("N")), (state.Phase, state.Bet, state.SpinUserId));
        Assert.All(state.Reels, reel => Assert.Equal(3, reel.Count));
        Assert.Equal(state.Wins.Sum(w => w.Payout), state.Payout);
        // The balance moves by the stake out and the payout in: 10_000 - 50 + payout.
        Assert.Equal(10_000 - 50 + state.Payout, ana.Balance);

        // Draining ana to 20 credits makes a 50 spin unaffordable; SpinCount stays at 1 and the
        // phase returns to Ready.
        Drain(ana, 20);
        ana.Copy<SlotMachine>().RequestSpin(50);
        rig.Frames(() => rig.NoticesFor(ana).Count > 1 && ana.Copy<SlotMachine>().State.Phase == SlotMachinePhases.Ready);
        Assert.Equal("You don't have enough credits for that.", rig.NoticesFor(ana)[1]);
        Assert.Equal(1, ana.Copy<SlotMachine>().State.SpinCount);

        // Walking away, then one server tick, frees the machine for others.
        rig.Walk(ana, new Vector3(5, 0, 0));
        rig.Tick(rig.Logic.Tick);
        rig.Frames(() => ana.Copy<SlotMachine>().State.IsFree);
    }

    [Fact]
    public void Roulette_takes_checked_bets_spins_and_pays()
    {
        using var rig = new TableRig(service);
        rig.Spawn<RouletteTable>();
        var ana = rig.Join("rla");
        ana.Copy<RouletteTable>().RequestSit();
        rig.Frames(() => ana.Copy<RouletteTable>().IsSeated(ana.UserId));
        Assert.Equal(RouletteTablePhases.Betting, ana.Copy<RouletteTable>().State.Phase);

        var copy = ana.Copy<RouletteTable>();
        // RouletteSpot.All.Count is one past the last spot index, so this bet names no spot.
        copy.RequestBet(RouletteSpot.All.Count, 10);
        // 600 is above the 500 limit on a single number and is refused; the 20 is accepted.
        copy.RequestBet(RouletteSpot.Get("17").Index, 600);
        copy.RequestBet(RouletteSpot.Get("17").Index, 20);
        // Two bets on red stack into one entry of 150, so the total is 20 + 150 = 170.
        copy.RequestBet(RouletteSpot.Get("red").Index, 100);
        copy.RequestBet(RouletteSpot.Get("red").Index, 50);
        rig.Frames(() => rig.NoticesFor(ana).Count == 2 && ana.Copy<RouletteTable>().State.Player(ana.UserId).TotalBet == 170);
        Assert.Equal(["That isn't a bet on this table.", "Bets on 17 are 10–500 in steps of 10."], rig.NoticesFor(ana));
        // Bets is a flat list of spot index and amount pairs.
        Assert.Equal([RouletteSpot.Get("17").Index, 20L, RouletteSpot.Get("red").Index, 150L], ana.Copy<RouletteTable>().State.Player(ana.UserId).Bets);
        Assert.Equal(10_000 - 170, ana.Balance);

        // Once betting closes, the phase is Spinning and the winning number is already in state.
        rig.Tick(rig.Logic.Tick, RouletteTableServer.BettingSeconds);
        var spinning = ana.Copy<RouletteTable>().State;
        Assert.Equal(RouletteTablePhases.Spinning, spinning.Phase);
        Assert.InRange(spinning.Number, 0, 36);
        // Sent while the wheel spins, this bet is refused with the third notice checked below.
        copy.RequestBet(RouletteSpot.Get("black").Index, 10);
        rig.Tick(rig.Logic.Tick, RouletteTable.SpinSeconds);
        rig.Frames(() => ana.Copy<RouletteTable>().State.Phase == RouletteTablePhases.Results);
        var results = ana.Copy<RouletteTable>().State;
        // History[0] holds the most recent number.
        Assert.Equal(spinning.Number, results.History[0]);
        // 20 on 17 returns 720, which is 35 to 1 plus the stake, and 150 on red returns 300, so
        // net is won - 170.
        var won = (spinning.Number == 17 ? 720 : 0) + (RouletteWheel.ColorOf(spinning.Number) == RouletteColor.Red ? 300 : 0);
        Assert.Equal(won - 170, results.Player(ana.UserId).Net);
        Assert.Equal(10_000 - 170 + won, ana.Balance);
        Assert.Equal("No more bets.", rig.NoticesFor(ana)[2]);
    }

    [Fact]
    public void Poker_hand_deals_takes_turns_and_settles()
    {
        using var rig = new TableRig(service);
        rig.Spawn<PokerTable>();
        var (ana, bob) = (rig.Join("pka"), rig.Join("pkb"));
        ana.Copy<PokerTable>().RequestSit();
        bob.Copy<PokerTable>().RequestSit();
        // Two seated players move the table into Starting, and that phase's timer starts a hand.
        rig.Frames(() => ana.Copy<PokerTable>().State.Phase == PokerTablePhases.Starting);
        rig.Tick(rig.Logic.Tick, PokerTableServer.StartingSeconds);
        // Hole cards reach each player privately: MyCards holds two, and MyCardsHand names the
        // hand they belong to, while the public seats show no cards.
        rig.Frames(() => ana.Copy<PokerTable>().State.Phase == PokerTablePhases.Dealing && bob.Copy<PokerTable>().MyCards.Length == 2);
        Assert.Equal(2, ana.Copy<PokerTable>().MyCards.Length);
        Assert.Equal(ana.Copy<PokerTable>().State.Hand, ana.Copy<PokerTable>().MyCardsHand);
        Assert.Empty(ana.Copy<PokerTable>().State.Seats.SelectMany(s => s.Cards));
        rig.Tick(rig.Logic.Tick, PokerTableServer.DealingSeconds);

        var state = ana.Copy<PokerTable>().State;
        // The blinds put 30 in the pot, and the acting player, who posted 10, has 10 more to call.
        Assert.Equal((PokerTablePhases.Playing, 30L, 10L), (state.Phase, state.Pot, state.ToCall));
        // Whoever is acting becomes first and the other becomes second.
        var (first, second) = state.Seats.First(s => s.Seat == state.ActingSeat).UserId == ana.UserId.ToString("N") ? (ana, bob) : (bob, ana);
        // Second acts out of turn here; the checks below go on with first still to act.
        second.Copy<PokerTable>().RequestAction(state.Turn, (int)Casino.Games.Poker.PokerMove.Call, 0);
        // A turn number one below the current turn is refused as stale.
        first.Copy<PokerTable>().RequestAction(state.Turn - 1, (int)Casino.Games.Poker.PokerMove.Call, 0);
        rig.Frames(() => rig.NoticesFor(first).Count > 0);
        Assert.Equal("That was for an earlier turn.", rig.NoticesFor(first)[0]);
        // A raise to 30 is under the minimum of 40 and is refused with the allowed range.
        first.Copy<PokerTable>().RequestAction(state.Turn, (int)Casino.Games.Poker.PokerMove.Raise, 30);
        rig.Frames(() => rig.NoticesFor(first).Count > 1);
        Assert.Equal("Raise to 40–2000 in steps of 10.", rig.NoticesFor(first)[1]);
        // Raising to 100 moves the turn on, and second, with 20 in, now faces 80.
        first.Copy<PokerTable>().RequestAction(state.Turn, (int)Casino.Games.Poker.PokerMove.Raise, 100);
        rig.Frames(() => ana.Copy<PokerTable>().State.Turn == state.Turn + 1);
        Assert.Equal(80, ana.Copy<PokerTable>().State.ToCall);

        // the other player's turn runs out facing a raise: a fold
        rig.Tick(rig.Logic.Tick, PokerTableServer.TurnSeconds);
        // Waiting also for a nonzero net makes sure settlement has reached state.
        rig.Frames(() => ana.Copy<PokerTable>().State.Phase == PokerTablePhases.Results && ana.Copy<PokerTable>().State.Seats.Any(s => s.Net != 0));
        var results = ana.Copy<PokerTable>().State;
        Assert.True(results.Seats.Single(s => s.UserId == second.UserId.ToString("N")).Folded);
        // First wins second's 20 blind: the table stack is the rules' stack for a 10_000 balance
        // plus 20, and the wallets move by 20 each way.
        Assert.Equal(Casino.Games.Poker.PokerRules.Default.StackFor(10_000) + 20, results.Seats.Single(s => s.UserId == first.UserId.ToString("N")).Stack);
        Assert.Equal(10_000 + 20, first.Balance);
        Assert.Equal(10_000 - 20, second.Balance);
        // The lost blind is recorded as a POKER_BET entry of -20.
        Assert.Contains(TableRig.Off(() => second.Api.GetWalletHistoryAsync()).Entries, e => e.Type == "POKER_BET" && e.Amount == -20);
    }

    /// <summary>A new player, through the program's own dedicated server, seated at its roulette table.</summary>
    static TableRig.Player SeatedAtRoulette(TableRig rig, string stem)
    {
        var player = rig.Join(stem);
        // The player walks to the first roulette table's position before asking to sit, since
        // sitting from afar is refused.
        rig.Walk(player, Casino.Common.CasinoWorld.RouletteTables[0].Position);
        player.Copy<RouletteTable>().RequestSit();
        rig.Frames(() => player.Copy<RouletteTable>().IsSeated(player.UserId));
        return player;
    }

    [Fact]
    public void Dedicated_server_reports_a_seated_player_to_friends_as_at_that_table()
    {
        using var rig = new TableRig(service, dedicated: true);
        var ana = SeatedAtRoulette(rig, "pra");
        var bob = service.NewClient();
        // Bob is a plain API client outside the game; he requests the friendship and ana accepts
        // it.
        TableRig.Off(() => bob.RegisterAsync(GameServiceFixture.Name("prb"), "password1"));
        TableRig.Off(() => bob.SendFriendRequestAsync(ana.Name));
        TableRig.Off(async () => { await ana.Api.AcceptFriendAsync(bob.Session.UserId); return 0; });
        // The check waits until one heartbeat interval has passed in unscaled time, then expects
        // bob's single friend to be listed online at Roulette.
        var heartbeat = Time.unscaledTime + PresenceRules.HeartbeatSeconds;
        rig.Frames(() => Time.unscaledTime > heartbeat && TableRig.Off(() => bob.GetFriendsAsync()).Friends.Single() is { Online: true, TableName: "Roulette" }, 30);
    }

    [Fact]
    public void Stopping_the_dedicated_server_refunds_a_stake_still_down()
    {
        using var rig = new TableRig(service, dedicated: true);
        var ana = SeatedAtRoulette(rig, "stp");
        // The 100 on red is taken from the wallet at once, leaving 9_900; quitting while it is
        // still down must return it, giving 10_000.
        ana.Copy<RouletteTable>().RequestBet(RouletteSpot.Get("red").Index, 100);
        rig.Frames(() => ana.Copy<RouletteTable>().State.Player(ana.UserId)?.TotalBet == 100);
        Assert.Equal(9_900, ana.Balance);
        Application.Quit();
        rig.Frames(() => Application.isQuitting);
        Assert.Equal(10_000, ana.Balance);
    }
}
