/*
 * Rebuilds the blackjack table's cards, chips and labels from the networked state whenever a new
 * state object arrives. Pieces are named by seat, hand and card, which lets each rebuild set its
 * pieces apart from the last. The phase sign refreshes every frame so its countdown keeps moving.
 * The first entry into results triggers one reaction per seated player.
 */
using Casino.Client.UI;
using Casino.Common.Tables;
using Unity.Netcode;
using UnityEngine;

namespace Casino.Client.Tables.Views;

/// The blackjack table: the bank works the felt, every chair has a seat, and cards and chips are
/// placed where the rules say rather than where they happen to fall.
public sealed class BlackjackView : TableView
{
    /// The next card on a hand is set this much further from the player than the last and shifted
    /// a touch sideways, which is how cards read as a fan instead of a pile in one spot.
    private const float CardStep = 0.055f;

    private const float CardSize = 1.25f;

    /// The dealer's row sits a little behind the player rows and the cards deal bigger,
    /// so the hand reads as something other than the player's.
    private const float DealerRow = 0.4f;

    private const float DealerCardSize = 1.35f;

    private const float DealerCardGap = 0.15f * DealerCardSize;
    private const float HoleCardOffset = DealerCardGap / 2;
    private const float DealerTotalOffset = DealerCardGap * 1.25f;
    private const float DealerTotalSize = 0.055f;
    private const float LabelHeight = 0.05f;
    private const float HandGap = 0.26f;
    private const float CardFan = 0.6f;
    private const float CardLift = 0.003f;
    private const float TotalReach = 0.14f;
    private const float BetInset = 0.2f;

    private BlackjackTable? table;
    private BlackjackTableState? shown;

    protected override void Awake()
    {
        base.Awake();
        table = GetComponent<BlackjackTable>();
    }

    private void Update()
    {
        var state = table!.State;
        if (!table.IsSpawned)
        {
            return;
        }

        // Refreshed before the unchanged-state check so the deadline countdown ticks even while
        // the state stays the same.
        ShowSign(state.Message.Length > 0 ? state.Message : ClientText.TablePhase(state.Phase), state.Deadline);
        // States are compared by reference: the layout is rebuilt only when a different state
        // object is published.
        if (ReferenceEquals(state, shown))
        {
            return;
        }

        var changed = shown == null;
        var resolving = state.Phase == BlackjackTablePhases.Results;
        // True only on the step into results from another phase, so reactions fire once per round
        // and not on a first view that opens mid-results.
        var showdown = !changed && resolving && shown!.Phase != BlackjackTablePhases.Results;
        shown = state;

        Pieces.Begin(Shoe);
        ShowDealer(state);
        foreach (var seat in state.Seats)
        {
            var chair = Look.Seat(seat.Seat);
            if (chair == null || seat.IsFree)
            {
                continue;
            }
            ShowSeat(state, seat, chair, resolving);
            if (showdown)
            {
                React(seat.UserId, seat.Net, seat.Bet);
            }
        }
        Pieces.End(changed);
    }

    /// The bank's cards, centred on the felt; while only one is dealt, a face-down card stands
    /// beside it, half a gap either side of the middle.
    private void ShowDealer(BlackjackTableState state)
    {
        for (var c = 0; c < state.DealerCards.Count; c++)
        {
            // Card c sits (c − 0.5) gaps from the middle, so the first two straddle the centre.
            Pieces.Card($"d{c}", state.DealerCards[c], OnSurface((c - 0.5f) * DealerCardGap, DealerRow),
                Look!.Surface!.rotation, DealerCardSize);
        }
        if (state.DealerCards.Count == 1)
        {
            // Keyed "d1", the slot the real second card takes when it is dealt.
            Pieces.Card("d1", null, OnSurface(HoleCardOffset, DealerRow), Look!.Surface!.rotation, DealerCardSize);
        }
        if (state.DealerCards.Count > 0)
        {
            Pieces.Sign("d", state.DealerTotal.ToString(),
                OnSurface(-DealerTotalOffset, DealerRow) + Vector3.up * LabelHeight, DealerTotalSize);
        }
    }

    private void ShowSeat(BlackjackTableState state, BlackjackSeatState seat, Transform chair, bool results)
    {
        var name = $"s{seat.Seat}h";
        var feet = chair.position + Vector3.up;

        for (var hand = 0; hand < seat.Hands.Count; hand++)
        {
            var h = seat.Hands[hand];
            // Hands spread symmetrically around the chair: two hands sit at −0.13 and +0.13.
            var nearness = (hand - (seat.Hands.Count - 1) / 2f) * HandGap;
            for (var card = 0; card < h.Cards.Count; card++)
            {
                var onTheFelt = InFrontOf(chair, Look!.CardReach + card * CardStep,
                    nearness + card * CardStep * CardFan, card * CardLift);
                Pieces.Card($"{name}{hand}c{card}", h.Cards[card], onTheFelt, chair.rotation, CardSize);
            }
            if (!results || h.Payout > 0)
            {
                // At results a losing hand's stake disappears. A push keeps it, and a surrender
                // keeps only the payout returned, via the smaller of stake and payout.
                Pieces.Chips($"{name}{hand}", results ? System.Math.Min(h.Stake, h.Payout) : h.Stake, BetSpot(Look!, chair, nearness), feet);
            }
            if (results)
            {
                // The winnings are drawn from the shoe beside the stake.
                Pieces.Chips($"{name}{hand}won", h.Payout - h.Stake, BetSpot(Look!, chair, nearness + 0.1f), Shoe);
            }

            var total = ClientText.HandTotal(h.Total, h.Soft, h.Cards.Count, h.Natural);
            var outcome = ClientText.Outcome(h.Outcome, h.Payout, h.Stake);
            var active = state.ActiveSeat == seat.Seat && state.ActiveHand == hand;
            Pieces.Sign($"{name}{hand}",
                (active ? $"<color=#ffc846>{total}</color>" : total) + (outcome.Length > 0 ? "  " + outcome : ""),
                InFrontOf(chair, Look!.CardReach + TotalReach + h.Cards.Count * CardStep, nearness, LabelHeight), 0.036f);
        }
        if (seat.Hands.Count == 0)
        {
            // Before any cards, the bet uses the key the first hand's chips will take.
            Pieces.Chips($"{name}0", seat.Bet, BetSpot(Look!, chair, 0), feet);
        }
        if (seat.Insurance > 0 && !results)
        {
            Pieces.Chips($"{name}insurance", seat.Insurance, InFrontOf(chair, Look!.CardReach + 0.35f, 0, 0), feet);
        }
    }

    /// Where this seat's stake waits for the next hand: just inside its chair, off centre along
    /// the rail, the same place for every seat.
    public static Vector3 BetSpot(TableLook look, Transform chair, float side)
        => InFrontOf(look, chair, look.CardReach - BetInset, side, 0);
}
