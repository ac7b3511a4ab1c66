/*
 * Holds the poker state that other code reads: each seat's stakes and result, the betting choices
 * offered to the player acting, and how each pot was shared. Setters and constructors are
 * internal, so only code in this assembly changes them.
 */
using System;
using System.Collections.Generic;
using Casino.Games.Cards;

namespace Casino.Games.Poker;

/// <summary>One seat at the table.</summary>
public sealed class PokerPlayer
{
    internal PokerPlayer(int seat, Guid userId, long startStack)
    {
        Seat = seat;
        UserId = userId;
        StartStack = startStack;
    }

    public int Seat { get; }
    public Guid UserId { get; }
    /// <summary>
    /// StartStack is the chips brought to the hand. Stack is always StartStack minus TotalBet, so a
    /// stake leaves the stack only once it is added to TotalBet.
    /// </summary>
    public long StartStack { get; }

    /// <summary>The cards dealt face down. Empty until the hand starts.</summary>
    public IReadOnlyList<Card> HoleCards { get; internal set; } = Array.Empty<Card>();

    /// <summary>What's staked in the betting round the table is in right now.</summary>
    public long Bet { get; internal set; }
    /// <summary>What's staked over the whole hand.</summary>
    public long TotalBet { get; internal set; }
    /// <summary>What the player still has to bet with.</summary>
    public long Stack => StartStack - TotalBet;
    public bool Folded { get; internal set; }
    /// <summary>
    /// A folded player with nothing left is not counted as all in.
    /// </summary>
    public bool IsAllIn => !Folded && Stack == 0;
    public PokerMove? LastMove { get; internal set; }
    public PokerHandValue Hand { get; internal set; }
    /// <summary>Chips won back at the end of the hand.</summary>
    public long Payout { get; internal set; }

    /// <summary>
    /// HasActed is true once LastMove holds any move and false while LastMove is null.
    /// </summary>
    internal bool HasActed => LastMove.HasValue;
    /// <summary>
    /// A player can still bet only while not folded and with chips left, which rules out an all-in
    /// player.
    /// </summary>
    internal bool CanStillBet => !Folded && Stack > 0;
}

/// <summary>What the player about to act is being offered.</summary>
public sealed class PokerOptions
{
    internal PokerOptions(long toCall, long minRaiseTo, long maxRaiseTo)
    {
        ToCall = toCall;
        MinRaiseTo = minRaiseTo;
        MaxRaiseTo = maxRaiseTo;
    }

    /// <summary>What it costs this round just to stay in. Zero means there is
    /// nothing to call, only to check or raise.</summary>
    public long ToCall { get; }

    /// <summary>
    /// Zero in MaxRaiseTo is the sign that raising is closed, so MinRaiseTo carries no meaning when
    /// this is false.
    /// </summary>
    public bool CanRaise => MaxRaiseTo > 0;

    /// <summary>The smallest total this round's bet can be raised to, when raising
    /// at all is allowed.</summary>
    public long MinRaiseTo { get; }

    /// <summary>The most this round's bet can be raised to; zero when raising
    /// isn't allowed.</summary>
    public long MaxRaiseTo { get; }
}

/// <summary>One pot's share of a settled hand: which pot, and how its chips were
/// divided among the winners.</summary>
public sealed class PokerPotPayout
{
    internal PokerPotPayout(PokerPot pot, IReadOnlyList<(PokerPlayer Player, long Amount)> winners)
    {
        Pot = pot;
        Winners = winners;
    }

    public PokerPot Pot { get; }
    /// <summary>
    /// Each entry pairs a winning player with the chips they took from this one pot.
    /// </summary>
    public IReadOnlyList<(PokerPlayer Player, long Amount)> Winners { get; }
}
