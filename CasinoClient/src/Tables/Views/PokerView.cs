/*
 * Draws a poker table from its replicated state: the board, each seat's hole cards, stacks, street
 * bets and label, and a pile for the rest of the pot, all through the shared TablePieces between
 * Begin and End. The whole layout is rebuilt only when a new state object arrives or the local
 * player's private cards change hand, while the phase sign is refreshed every frame. Pieces keep
 * their keys between redraws, so an unchanged card or stack stays put, a changed one slides, and
 * any key not drawn again is removed.
 */
using Casino.Client.UI;
using Casino.Common;
using Casino.Common.Tables;
using UnityEngine;

namespace Casino.Client.Tables.Views
{
    /// <summary>Cards are drawn by their role (board, own hand, everyone else while cards are
    /// up), never by what the server has happened to send; the cards are drawn larger.</summary>
    public sealed class PokerView : TableView
    {
        private const float BoardCardSize = 1.4f, CardSize = 1.25f;

        private PokerTable table;
        private PokerTableState shown;
        private int shownCardsHand;

        protected override void Awake()
        {
            base.Awake();
            table = GetComponent<PokerTable>();
        }

        private void Update()
        {
            var state = table.State;
            if (!table.IsSpawned) return;

            // Runs before the redraw check so the countdown to the deadline keeps moving on frames
            // where nothing else changed.
            ShowSign(state.Message.Length > 0 ? state.Message : ClientText.PokerPhase(state.Phase), state.Deadline);
            if (ReferenceEquals(state, shown) && table.MyCardsHand == shownCardsHand) return;

            var first = shown == null;
            // True only on the frame the phase turns to results and never on the first render, so
            // each seat reacts once per hand.
            var results = !first && state.Phase == PokerTablePhases.Results && shown.Phase != PokerTablePhases.Results;
            shown = state;
            shownCardsHand = table.MyCardsHand;

            var me = CasinoPlayer.Local != null ? CasinoPlayer.Local.UserId.ToString("N") : "";
            var mine = state.Seats.Find(s => s.UserId == me);
            var myChair = mine != null ? Look.Seat(mine.Seat) : null;
            // Board and pot are laid out in the local player's chair frame so they face that
            // player; anyone without a seat gets the surface's own rotation.
            var facing = myChair != null ? myChair.rotation : Look.Surface.rotation;
            Vector3 OnFelt(float right, float away) => OnSurface(0, 0) + facing * new Vector3(right, 0, away);

            Pieces.Begin(Shoe);
            // Cards sit 0.21 apart around the middle, so five cards land at -0.42, -0.21, 0, 0.21
            // and 0.42.
            for (var i = 0; i < state.Board.Count; i++)
                Pieces.Card("b" + i, state.Board[i], OnFelt((i - 2) * 0.15f * BoardCardSize, .10f), facing, BoardCardSize);

            long bets = 0;
            foreach (var seat in state.Seats)
            {
                var chair = Look.Seat(seat.Seat);
                bets += seat.Bet;
                if (chair == null) continue;
                ShowSeat(state, seat, chair, seat.UserId == me);
                if (results) React(seat.UserId, seat.Net, state.BigBlind);
            }

            // One pile holding what is not in front of anyone, instead of every uncontested bet
            // snapping back to the dealer mid-hand.
            if (state.Phase != PokerTablePhases.Results && state.Pot > 0)
            {
                // Street bets are drawn by each seat, so this pile holds only the rest: a pot of
                // 300 with 120 in front of players shows 180, and Chips draws nothing for zero or
                // less.
                Pieces.Chips("pot", state.Pot - bets, OnFelt(0, -0.14f), Look.Surface.position);
                Pieces.Sign("pot", "Pot " + ClientText.Credits(state.Pot), OnFelt(0, .32f) + Vector3.up * .04f, 0.04f);
            }
            // The first render snaps every piece into place and stays silent; later ones slide and
            // play sounds.
            Pieces.End(first);
        }

        private void ShowSeat(PokerTableState state, PokerSeatState seat, Transform chair, bool isMe)
        {
            var prefix = "s" + seat.Seat;
            var above = chair.position + Vector3.up;

            // Other players' cards are exactly what the server sent; your own are shown only
            // while they belong to the hand being played. Each player's cards lie in front of
            // their own chair.
            if (seat.InHand && !seat.Folded)
            {
                var mine = isMe && table.MyCardsHand == state.Hand ? table.MyCards : System.Array.Empty<string>();
                for (var i = 0; i < 2; i++)
                {
                    // The server's cards come first; the private cards fill in only when the
                    // server left them out and they belong to this hand, and a null code draws the
                    // card face down.
                    var code = seat.Cards.Count > i ? seat.Cards[i] : mine.Length > i ? mine[i] : null;
                    Pieces.Card(prefix + "c" + i, code, InFrontOf(chair, Look.CardReach - 0.15f, (i - 0.5f) * 0.145f * CardSize, 0),
                        chair.rotation, CardSize);
                }
            }

            if (seat.InHand)
            {
                // The player's money and what this street has put in front of them, as its own pile.
                Pieces.Chips(prefix + "stack", seat.Stack, InFrontOf(chair, Look.CardReach - 0.13f, .28f, 0), above);
                Pieces.Chips(prefix, seat.Bet, InFrontOf(chair, Look.CardReach + .06f, 0, 0), above);
            }

            var clean = ClientText.PokerSeat(seat, state, isMe);
            var gap = clean.IndexOf("  ·  ", System.StringComparison.Ordinal);   // break the info line in two
            // Gap + 5 skips the five-character separator, so "A  ·  B" becomes A and B on two
            // lines.
            clean = gap < 0 ? clean : clean.Substring(0, gap) + "\n" + clean.Substring(gap + 5);

            // The acting seat's label is tinted; the local player's label is smaller and set
            // beside their own cards, while others stand higher and farther back.
            Pieces.Sign(prefix, state.ActingSeat == seat.Seat ? "<color=#ffc846>" + clean + "</color>" : clean,
                isMe ? InFrontOf(chair, Look.CardReach - 0.05f, -0.33f, .06f)
                     : InFrontOf(chair, Look.CardReach - 0.18f - 0.18f, 0, .20f),
                                 isMe ? 0.028f : 0.036f);
        }
    }
}
