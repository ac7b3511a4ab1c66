/*
 * Animates a slot machine's reels from its replicated state and draws its meters and paytable.
 * Each reel is three consecutive cells of Look.ReelCells, so a cell's index is reel * 3 + row.
 * When a new spin count arrives, all reels flicker random symbols, then stop left to right at
 * fixed intervals on the drawn symbols. Only after the last reel stops are the winning cells
 * found, pulsed and reported through React. StartReels and StopReels let a seated player's input
 * drive the reels directly, and the meters show either that player's values or, to everyone else,
 * the last player's bet and win.
 */
using System;
using System.Linq;
using Casino.Client.UI;
using Casino.Client.World;
using Casino.Client.World.Controls;
using Casino.Common;
using Casino.Common.Tables;
using Casino.Games.Slots;
using TMPro;
using UnityEngine;

namespace Casino.Client.Tables.Views
{
    /// <summary>A slot machine's reels, meters and paytable.</summary>
    public sealed class SlotView : TableView
    {
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly string[] Symbols = Enum.GetNames(typeof(SlotSymbol));
        private static readonly SlotsRules Rules = SlotsRules.Default;
        /// <summary>The gap between one reel stopping and the next, and how long the reels keep
        /// flickering before the first one stops; reels always finish left to right.</summary>
        private const float ReelStopSeconds = 0.30f, SpinSeconds = 0.6f;

        private SlotMachine machine;
        private SlotMachineState shown;
        private TextMeshPro meters;
        private int shownSpin;

        private int stopped;
        private float stopsAt = -1;
        private float nextFlicker;
        private bool[] winning;

        /// <summary>
        /// stopped counts the reels already showing their final symbols; the machine is spinning
        /// until that count reaches Reels.
        /// </summary>
        public bool Spinning => stopped < Reels;
        private int Reels => Look.ReelCells.Length / SlotsRules.RowCount;

        protected override void Awake()
        {
            base.Awake();
            machine = GetComponent<SlotMachine>();
            // With the component disabled, none of the reel state, meters or paytable is set up.
            if (!enabled) return;

            winning = new bool[Look.ReelCells.Length];
            stopped = Reels;      // nothing of ours is spinning until a spin is accepted
            if (Look.Meters != null)
                meters = ControlBoard.Text(Look.Meters, Look.MetersSize, Look.MetersSize.y * 0.75f, "");
            if (Look.Paytable != null) BuildPaytable();
        }

        // ----- input-bound machines -----------------------------------------

        /// <summary>Every reel starts flickering together, the way a spin is pressed for.</summary>
        public void StartReels()
        {
            // Clearing the wins first stops the pulse; with stopsAt at -1 the reels flicker until
            // a stop time is set or StopReels is called.
            Array.Clear(winning, 0, winning.Length);
            stopped = 0;
            stopsAt = -1;
        }

        /// <summary>Stand the reels still on the drawn cells at once.</summary>
        public void StopReels()
        {
            stopped = Reels;
            stopsAt = -1;
            ShowReels(machine.State, 0, Reels);
        }

        /// <summary>The bet, the last win and the player's credits, for the one playing.</summary>
        public void ShowMeters(long bet, long? credits)
            => SetMeters("BET <color=#ffc846>" + ClientText.Credits(bet) + "</color>   WIN <color=#7dff9a>" + ClientText.Credits(LastWin) + "</color>   CREDITS <color=#ffc846>" +
                         (credits.HasValue ? ClientText.Credits(credits.Value) : "–") + "</color>");

        /// <summary>
        /// Zero while the reels turn, so the meters never show a win before the reels reach it.
        /// </summary>
        private long LastWin => Spinning || shown == null ? 0 : shown.Payout;

        private void SetMeters(string text)
        {
            // Skips the assignment when the text is unchanged, since Update may call this every
            // frame.
            if (meters != null && meters.text != text) meters.text = text;
        }

        private void Update()
        {
            // A machine with no reel cells has nothing to draw.
            if (!machine.IsSpawned || Reels == 0) return;

            if (!ReferenceEquals(machine.State, shown)) OnNewState(machine.State);

            if (Spinning) Spin();
            PulseWinners();

            // While the machine is free the meters only invite play; for the seated local player
            // this method leaves the meters to ShowMeters.
            if (shown.IsFree) { SetMeters("PLAY ME!"); return; }

            // Anyone not playing this machine sees who played, their bet and the last win.
            if (CasinoPlayer.Local == null || !machine.IsSeated(CasinoPlayer.Local.UserId))
                SetMeters(shown.Username + "   BET " + ClientText.Credits(shown.Bet) + "   WIN " + ClientText.Credits(LastWin));
        }

        /// <summary>A new state either describes the spin in progress or the result of one that
        /// has not been seen move yet; only the first result of a new spin counts.</summary>
        private void OnNewState(SlotMachineState state)
        {
            if (shown == null)
            {
                // The first state seen is drawn at once, with no spin animation.
                ShowReels(state, 0, Reels);
            }
            else if (state.SpinCount != shownSpin)             // first sight of the result: wait out the spin
            {
                StartReels();
                // Reel k then stops at stopsAt + k * 0.30: the first 0.6 seconds after the result
                // arrives, the next at 0.9, then 1.2 and so on.
                stopsAt = Time.time + SpinSeconds;
            }
            else if (state.Phase == SlotMachinePhases.Spinning)
            {
                // A spinning phase without a new count only flickers; no stop time is set.
                StartReels();
            }
            else if (shown.Phase == SlotMachinePhases.Spinning && stopsAt < 0)
            {
                // The spin ended without a scheduled stop, so the reels stand still at once.
                StopReels();
            }

            shown = state;
            // Recording the count is what makes the new-spin branch fire only once per spin.
            shownSpin = state.SpinCount;
        }

        /// <summary>All reels show random symbols while spinning, changing every 0.06 seconds,
        /// stopping one by one from the left; wins only count once the last reel is down.</summary>
        private void Spin()
        {
            if (Time.time >= nextFlicker)
            {
                nextFlicker = Time.time + 0.06f;
                // Only reels not yet stopped flicker; stopped ones keep their final cells.
                for (var cell = stopped * SlotsRules.RowCount; cell < Look.ReelCells.Length; cell++)
                    Show(cell, Symbols[UnityEngine.Random.Range(0, Symbols.Length)]);
            }

            // At most one reel stops per frame, and none while stopsAt is unset.
            if (stopsAt < 0 || Time.time < stopsAt + stopped * ReelStopSeconds) return;

            ShowReels(shown, stopped, stopped + 1);
            stopped++;
            if (CasinoLook.Current != null) CasinoAudio.PlayAt(CasinoLook.Current.ReelStopSounds, transform.position, 0.6f);

            if (!Spinning)
            {
                stopsAt = -1;
                FindWinners();
                // The reaction's net is payout minus bet, so a bet of 10 paying 25 reports 15.
                React(shown.SpinUserId, shown.Payout - shown.Bet, shown.Bet);
            }
        }

        private void FindWinners()
        {
            for (var cell = 0; cell < winning.Length; cell++)
            {
                var reel = cell / SlotsRules.RowCount;
                var row = cell % SlotsRules.RowCount;
                // A cell wins when a valid win line passes through its row on that reel and the
                // reel is among the first Count from the left; for example, a line whose entries
                // are all 1 with Count 3 lights the middle row of reels 0 to 2.
                winning[cell] = shown.Wins.Any(w => w.Line >= 0 && w.Line < Rules.Lines.Count && reel < w.Count && Rules.Lines[w.Line][reel] == row);
            }
        }

        private void PulseWinners()
        {
            var settled = !Spinning && Array.IndexOf(winning, true) >= 0;
            for (var cell = 0; cell < winning.Length; cell++)
            {
                // Winners pulse between 1.0 and 1.16 of their size, about every 0.9 seconds; with
                // no win showing, every cell stays at 1.
                var scale = settled && winning[cell] ? 1.08f + Mathf.Sin(Time.time * 7) * 0.08f :
                            settled ? 0.72f : 1;             // everything else shrinks while a win shows
                Look.ReelCells[cell].transform.localScale = new Vector3(Look.ReelCellSize * scale, Look.ReelCellSize * scale, 1);
            }
        }

        /// <summary>Reels <c>from &lt;= reel &lt; to</c>, the visible window being 3 symbols tall.</summary>
        private void ShowReels(SlotMachineState state, int from, int to)
        {
            for (var reel = from; reel < to; reel++)
                for (var row = 0; row < SlotsRules.RowCount; row++)
                {
                    // Reels or rows the state does not carry get a fixed filler pattern.
                    var known = state.Reels.Count > reel && state.Reels[reel].Count > row;
                    Show(reel * SlotsRules.RowCount + row, known ? state.Reels[reel][row] :
                         Symbols[(reel * 2 + row) % Symbols.Length]);   // filler, not a real outcome
                }
        }

        private void Show(int cell, string symbol)
        {
            // Without a current CasinoLook the cell keeps whatever it already shows.
            if (CasinoLook.Current != null)
                TablePieces.SetTexture(Look.ReelCells[cell], CasinoLook.Current.Symbol(symbol));
        }

        // ----- the paytable (client-side) --------------------------------------

        private void BuildPaytable()
        {
            var size = Look.PaytableSize;

            var back = NewQuad(Look.Paytable, Vector3.zero, size);
            back.sharedMaterial = Look.ReelCells[0].sharedMaterial;   // any unlit texture material
            TablePieces.SetTexture(back, Texture2D.whiteTexture, new Color(0.20f, 0.06f, 0.34f));

            var title = ControlBoard.Text(Look.Paytable, new Vector2(size.x, size.y * 0.16f),
                                          size.y * 0.11f, "<color=#ffc846>PAYS × LINE BET</color>  ·  " + Rules.Lines.Count + " LINES");
            title.transform.localPosition = new Vector3(0, size.y * 0.41f, -.003f);

            // Rows per column, rounded up: 9 pays give 5, so the first 5 fill the left column and
            // the other 4 the right.
            var columns = (Rules.Pays.Count + 1) / 2;
            var rowHeight = size.y * 0.8f / columns;
            for (var i = 0; i < Rules.Pays.Count; i++)
            {
                var pay = Rules.Pays[i];
                // Two columns of them, in the rules' order.
                var left = i < columns ? -size.x * 0.46f : size.x * 0.03f;
                // Rows run downward from 0.32 of the panel height, each centred in its slot.
                var top = size.y * 0.32f - ((i % columns) + 0.5f) * rowHeight;
                // Symbol icons are square, limited by both the row height and the panel width.
                var glyph = Mathf.Min(rowHeight * 0.95f, size.x * 0.085f);

                for (var n = 0; n < pay.Count; n++)
                {
                    // One icon for each symbol the pay needs, side by side from the column's left
                    // edge.
                    var symbol = NewQuad(Look.Paytable, new Vector3(left + (n + .5f) * glyph, top, -.003f), Vector2.one * glyph);
                    symbol.sharedMaterial = Look.ReelCells[0].sharedMaterial;
                    TablePieces.SetTexture(symbol, CasinoLook.Current != null ? CasinoLook.Current.Symbol(pay.Symbol.ToString()) : null);
                }

                var multiplier = ControlBoard.Text(Look.Paytable, new Vector2(size.x * 0.17f, rowHeight), rowHeight * 0.8f,
                                                   ClientText.Credits(pay.Multiplier));
                multiplier.alignment = TextAlignmentOptions.MidlineLeft;
                // The multiplier's place does not depend on how many icons the pay has, so
                // multipliers line up within each column.
                multiplier.transform.localPosition = new Vector3(left + glyph * 3.2f + size.x * 0.085f, top, -.003f);
            }
        }

        private static Renderer NewQuad(Transform parent, Vector3 position, Vector2 size)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quads are display only, so their colliders are removed.
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(parent, false);
            quad.transform.localPosition = position;
            quad.transform.localScale = new Vector3(size.x, size.y, 1);
            return quad.GetComponent<Renderer>();
        }
    }
}
