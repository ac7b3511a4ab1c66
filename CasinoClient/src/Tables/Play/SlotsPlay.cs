/*
 * Runs a seated slot machine session as the game-specific half of the table base, which calls Play
 * every frame while the player is seated. A press of SPIN marks a spin as pending, notes the
 * replicated SpinCount, takes the bet off the shown credits at once, starts the reels and asks the
 * machine for the spin. Each frame, Play clears the pending flag when SpinCount moves, or gives up
 * after the timeout. Balance pushes that arrive while the reels turn are parked and applied only
 * once they stop, and a notice during a pending spin ends it early.
 */
namespace Casino.Client.Tables.Play;

using Casino.Client;
using Casino.Client.Api;
using Casino.Client.Tables.Views;
using Casino.Client.World;
using Casino.Client.World.Controls;
using Casino.Common.Tables;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The slot machine session on the shared floor: stand at a cabinet, pick a bet on its button board, spin
/// with its handle. Reels and lamps follow the table's replicated game — except while a spin is on screen,
/// where the result frame is held back until the reels have stopped (and the result frame can be lost,
/// which the <see cref="ResultTimeoutSeconds"/> falls back from).
/// </summary>
public sealed class SlotsPlay : TablePlay<SlotMachine>
{
    /// <summary>
    /// Measured in unscaled time from spinStarted; if SpinCount has not moved within 15 seconds,
    /// GiveUpSpin stops the reels and reloads the real balance.
    /// </summary>
    private const float ResultTimeoutSeconds = 15f;

    /// <summary>
    /// Ascending, and betStep indexes it, so Amount at betStep 3 is 100; the BET + check relies on
    /// the next entry being the larger one.
    /// </summary>
    private static readonly long[] BetSteps = [10, 20, 50, 100, 200, 500, 1000];
    /// <summary>
    /// Bound to space here and to the gamepad south button in the constructor; it only fires
    /// between Activate and Deactivate.
    /// </summary>
    private readonly InputAction spinKey = new("Spin", InputActionType.Button, "<Keyboard>/space");

    private WorldButton less, more, spin;
    private SlotView? view;
    private int betStep;

    /// <summary>
    /// SpinCount as it stood at the press; any later value means the result frame for that spin has
    /// arrived.
    /// </summary>
    private int spinsBefore;
    private float spinStarted;
    private bool waiting;
    /// <summary>
    /// Null when no pushed balance is waiting for the reels to stop.
    /// </summary>
    private long? balanceAfterReels;

    public SlotsPlay(VisualElement worldScreen, ApiClient api) : base(worldScreen, api)
    {
        spinKey.AddBinding("<Gamepad>/buttonSouth");
        // Routed through the SPIN button's Press rather than calling Spin directly, and ignored
        // while suspended or standing.
        spinKey.performed += _ =>
        {
            if (!Suspended && Table != null)
                spin.Press();
        };
        // The events are static on SlotMachine, so these handlers hear every machine; they stay
        // attached until Dispose removes them.
        SlotMachine.Notice += OnNotice;
        SlotMachine.BalanceChanged += OnBalance;
    }

    protected override IReadOnlyList<SlotMachine> Tables => SlotMachine.Spawned;

    protected override float SitDistance => SlotMachine.SitDistance;

    /// <summary>The reels are on screen — or a result is still in flight, which is the same thing.</summary>
    private bool Turning => waiting || (view != null && view.Spinning);

    private long Amount => BetSteps[betStep];

    public override void Dispose()
    {
        SlotMachine.Notice -= OnNotice;
        SlotMachine.BalanceChanged -= OnBalance;
        spinKey.Dispose();
        base.Dispose();
    }

    public override void Activate()
    {
        base.Activate();
        spinKey.Enable();
    }

    public override void Deactivate()
    {
        base.Deactivate();
        spinKey.Disable();
    }

    protected override bool IsSeated(SlotMachine machine, Guid userId) => machine.IsSeated(userId);
    /// <summary>
    /// Only free machines are offered, because the base's Nearest skips any table CanSit rejects.
    /// </summary>
    protected override bool CanSit(SlotMachine machine) => machine.State.IsFree;
    protected override void Sit(SlotMachine machine) => machine.RequestSit();
    protected override void Leave(SlotMachine machine) => machine.RequestLeave();

    /// <summary>Looking at the machine, a little across it.</summary>
    protected override Pose View()
    {
        // Camera 1.2 units in front of the cabinet (against its forward axis) and 1.62 up, tipped
        // down 8 degrees.
        var table = Table.transform;
        return new Pose(
            table.position - table.forward * 1.2f + Vector3.up * 1.62f,
            table.rotation * Quaternion.Euler(8f, 0f, 0f));
    }

    protected override ControlBoard BuildBoard(Guid me)
    {
        // Runs each time the player takes a seat, so pending-spin state from an earlier seat is
        // reset here; betStep is not, and the last bet carries over.
        view = Table.GetComponent<SlotView>();
        waiting = false;
        balanceAfterReels = null;
        var board = new ControlBoard(Look!.transform, Look.Deck.position, Look.Deck.rotation);
        less = board.Button("BET –", new Vector2(-0.2f, 0f), new Vector2(0.125f, 0.08f), ControlBoard.Purple, () => betStep--);
        more = board.Button("BET +", new Vector2(-0.06f, 0f), new Vector2(0.125f, 0.08f), ControlBoard.Purple, () => betStep++);
        spin = board.Button("SPIN", new Vector2(0.145f, 0f), new Vector2(0.23f, 0.1f), ControlBoard.Gold, Spin);
        return board;
    }

    protected override void Play(Guid me)
    {
        var state = Table.State;
        // Arrival is checked before the timeout, so a result frame that lands on the same frame as
        // the deadline still counts as arrived.
        if (waiting && state.SpinCount != spinsBefore)
            waiting = false;                            // the result frame arrived while the reels were slow
        else if (waiting && Time.unscaledTime > spinStarted + ResultTimeoutSeconds)
            GiveUpSpin();                               // the result frame is gone for good

        // The parked balance is applied only once nothing is pending and the view reports its
        // reels stopped.
        if (!Turning && balanceAfterReels is not null)
        {
            Balance = balanceAfterReels;
            balanceAfterReels = null;
        }

        var ready = state.Phase == SlotMachinePhases.Ready && !Turning;
        less.Usable = ready && betStep > 0;
        // With betStep 2 (50) and MaxBet 100, the next step 100 fits and BET + is usable; with
        // MaxBet 80 it is not.
        more.Usable = ready && betStep < BetSteps.Length - 1 && BetSteps[betStep + 1] <= state.MaxBet;
        // An unknown balance falls back to Amount and does not block a spin; a known balance of 30
        // blocks a bet of 50.
        spin.Usable = ready && Amount >= state.MinBet && Amount <= state.MaxBet && Amount <= (Balance ?? Amount);
        view!.ShowMeters(Amount, Balance);
    }

    /// <summary>The handle: ask for a spin, and optimistically show the reels turning and the credits gone.</summary>
    private void Spin()
    {
        waiting = true;
        // Noted before the request goes out, so a reply that comes back quickly is not mistaken
        // for the old count.
        spinsBefore = Table.State.SpinCount;
        spinStarted = Time.unscaledTime;
        // Credits are taken only when a known balance covers the bet; otherwise the shown balance
        // is left as it is.
        if (Balance is long balance && balance >= Amount)
            Balance = balance - Amount;
        view!.StartReels();
        Table.RequestSpin(Amount);
    }

    /// <summary>The result frame is not coming: stop the act and show what is actually true.</summary>
    private void GiveUpSpin()
    {
        waiting = false;
        // A parked balance is dropped, since RefreshBalance loads the current one; that load is
        // kept only if no other Balance write happens first.
        balanceAfterReels = null;
        view!.StopReels();
        RefreshBalance();
    }

    private void OnNotice(SlotMachine machine, string text)
    {
        ShowNotice(text);
        // A notice from this machine arriving while a spin is pending is treated as the end of
        // that spin.
        if (waiting && machine == Table)
            GiveUpSpin();
        else
            RefreshBalance();
    }

    /// <summary>Winnings that land while the reels are still on screen wait 'til they stop.</summary>
    private void OnBalance(long value)
    {
        // With no table, the player is not seated here, so the value is applied at once.
        if (Table != null && Turning)
            balanceAfterReels = value;
        else
            Balance = value;
    }
}
