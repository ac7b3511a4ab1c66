/*
 * Drives a seated game for one kind of table from the replicated seat state. Each active frame,
 * Update finds the table the local player sits at, tears down or builds the control board when
 * that changes, tracks the nearest free table within reach while standing, then calls the
 * subclass's Play and sets the camera from View. Sit and Leave only send requests; the seat change
 * is picked up on a later frame, once IsSeated reports it. Balance writes bump a version so that a
 * wallet load begun before a newer write is thrown away. Nothing runs until Activate, and
 * Deactivate tears the board down and hides the hint.
 */
namespace Casino.Client.Tables.Play;

using Casino.Client.Api;
using Casino.Client.World;
using Casino.Client.World.Controls;
using Casino.Common;
using Casino.Common.Tables;
using System;
using System.Collections.Generic;

using Casino.Client.UI;
using Casino.Shared.Contracts;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// One seated game on the shared table. It builds a tabletop board from live networked state, sends user
/// intents back to the authority, and does not run blind game logic against stale local replicas.
/// </summary>
public abstract class TablePlay<TTable> : ITablePlay
    where TTable : Component, ICasinoTable
{
    private const float NoticeSeconds = 4f;
    private const string SeatedHint = "E: get up    Hold right mouse button: look around";

    private readonly ApiClient api;
    /// <summary>
    /// Ignores picking, so the hint never catches pointer input meant for the world.
    /// </summary>
    private readonly Label hint = new() { pickingMode = PickingMode.Ignore };
    private readonly InputAction sitKey = new("Sit", InputActionType.Button, "<Keyboard>/e");

    private TTable? near;
    private string? notice;
    private float noticeUntil;
    private bool active;

    private long? balance;
    /// <summary>
    /// Bumped by every Balance write, including a write of null.
    /// </summary>
    private int balanceVersion;
    private ControlBoard? board;

    protected TablePlay(VisualElement worldScreen, ApiClient api)
    {
        this.api = api;
        hint.AddToClassList("table-hint");
        hint.style.display = DisplayStyle.None;
        worldScreen.Add(hint);
        sitKey.AddBinding("<Gamepad>/buttonNorth");
        sitKey.performed += _ => ToggleSeat();
    }

    protected abstract IReadOnlyList<TTable> Tables { get; }
    protected abstract float SitDistance { get; }
    protected abstract bool IsSeated(TTable table, Guid userId);
    protected abstract void Sit(TTable table);
    protected abstract void Leave(TTable table);
    protected abstract ControlBoard BuildBoard(Guid me);
    protected abstract void Play(Guid me);
    protected abstract Pose View();

    /// <summary>The session is down: the game keeps its seat where it is, and the session takes the mouse for itself.</summary>
    public bool Suspended { get; set; }

    protected TTable? Table { get; private set; }
    protected TableLook? Look { get; private set; }
    protected long? Balance
    {
        get => balance;
        set { balance = value; balanceVersion++; }
    }
    protected string BalanceText => "Credits  " + (Balance is long value ? ClientText.Credits(value) : "–");

    /// <summary>
    /// The mouse is wanted only while active and seated.
    /// </summary>
    public bool WantsCursor => active && Table is not null;

    /// <summary>Some tables seat one player at a time; the rest stand and wait.</summary>
    protected virtual bool CanSit(TTable table) => true;

    public virtual void Dispose() => sitKey.Dispose();

    public virtual void Activate()
    {
        active = true;
        // Also bumps the version, so a wallet load still in flight from before is discarded.
        Balance = null;
        sitKey.Enable();
    }

    public virtual void Deactivate()
    {
        // Tears the board down and frees the camera locally; no Leave request is sent.
        GetUp();
        active = false;
        near = null;
        sitKey.Disable();
        hint.style.display = DisplayStyle.None;
    }

    public void Update()
    {
        if (!active)
            return;
        var me = CasinoPlayer.Local;
        var seated = me is null ? null : SeatedAt(me.UserId);

        // Rebuilds when being seated and having a Table disagree, or when a board is left over
        // after the player stands.
        if (seated is not null != (Table is not null) || (seated is null && board is not null))
        {
            GetUp();
            if (seated is not null)
            {
                Table = seated;
                Look = seated.GetComponentInChildren<TableLook>();
                board = BuildBoard(me!.UserId);
                RefreshBalance();
            }
        }

        // A nearby table is tracked only while standing, so E means sit when standing and get up
        // when seated.
        near = Table is null ? Nearest(me) : null;

        if (Table is not null)
        {
            // me is non-null here, since Table is only set from a seat found for me.
            Play(me!.UserId);
            CameraRig.PlayView = View();
        }
        ShowHint();
    }

    private TTable? SeatedAt(Guid userId)
    {
        foreach (var candidate in Tables)
            if (IsSeated(candidate, userId))
                return candidate;
        return null;
    }

    private void GetUp()
    {
        if (board is not null)
        {
            board.Destroy();
            board = null;
            CameraRig.PlayView = null;
        }

        Table = null;
    }

    private TTable? Nearest(CasinoPlayer? me)
    {
        TTable? best = null;
        // Reach starts at SitDistance less 0.3 (1.9 for the slot machine's 2.2) and shrinks to
        // each closer match, so the nearest table in reach wins.
        var bestDistance = SitDistance - 0.3f;
        foreach (var candidate in Tables)
        {
            if (me == null || !CanSit(candidate))
                continue;
            var offset = me.transform.position - candidate.transform.position;
            // Height is zeroed, so only the distance across the floor counts.
            offset.y = 0f;
            if (offset.magnitude <= bestDistance)
            {
                best = candidate;
                bestDistance = offset.magnitude;
            }
        }
        return best;
    }

    private void ShowHint()
    {
        // For 4 seconds after ShowNotice, the notice replaces the usual hint text.
        var noticeShown = Time.unscaledTime < noticeUntil;
        var visible = !Suspended && (Table is not null || near is not null);
        hint.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        hint.EnableInClassList("table-hint--notice", noticeShown);
        if (visible)
            hint.text = noticeShown ? notice
                : Table is not null ? SeatedHint
                : "E: play " + near!.DisplayName;
    }

    private void ToggleSeat()
    {
        if (Suspended)
            return;
        if (Table is not null)
            Leave(Table);
        else if (near is not null)
            Sit(near);
    }

    protected void ShowNotice(string text)
    {
        notice = text;
        noticeUntil = Time.unscaledTime + NoticeSeconds;
    }

    protected async void RefreshBalance()
    {
        if (!api.IsSignedIn)
            return;

        // The version at the start of the load; a Balance write during the await changes it and
        // the result is dropped.
        var asked = balanceVersion;
        try
        {
            var wallet = await api.GetWalletAsync(default);
            if (asked == balanceVersion)
                Balance = wallet.Balance;
        }
        catch (Exception error)
        {
            // On failure the balance is left as it was.
            Debug.LogWarning("[Casino] Could not load the balance: " + error.Message);
        }
    }

    /// <summary>Leaning in over the felt; far enough back to keep the play spot it sits at.</summary>
    protected static Pose SeatView(Transform chair) => new(
        chair.position + chair.forward * 0.1f + Vector3.up * 1.72f,
        chair.rotation * Quaternion.Euler(34f, 0f, 0f));

    /// <summary>A control board just ahead of a seat, flat on the player's line of sight.</summary>
    protected ControlBoard SeatBoard(Transform chair, float reach, float lift = 0.06f)
    {
        var position = chair.position + chair.forward * reach;
        // Height is pinned to the table surface plus lift, whatever the chair's own height.
        position.y = Look!.Surface.position.y + lift;
        return new ControlBoard(Look.transform, position, chair.rotation * Quaternion.Euler(55f, 0f, 0f));
    }
}
