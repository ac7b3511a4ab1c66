/*
 * Defines house rules as init-only settings with defaults, plus the bet check, the card-count
 * bonus lookup, and Validate, which BlackjackRound runs at construction. Validate keeps every
 * payout whole: each accepted bet is a multiple of BetUnit, and each payout ratio is checked
 * against that unit. Even BetUnit is required whenever insurance or surrender halve a bet.
 */
namespace Casino.Games.Blackjack;

/// <summary>
/// A threshold in a game's odds schedule: a winning hand of at least <see cref="MinCards"/>
/// cards pays <see cref="Pays"/> instead of even money.
/// </summary>
public sealed class CardCountBonus
{
    public CardCountBonus(int minCards, PayoutRatio pays)
    {
        // A threshold under three cards is refused at construction.
        if (minCards < 3) throw new ArgumentOutOfRangeException(nameof(minCards), "A bonus needs at least 3 cards.");
        MinCards = minCards;
        Pays = pays;
    }

    public int MinCards { get; }
    public PayoutRatio Pays { get; }
}

/// <summary>
/// House rules for one blackjack round.
/// </summary>
public sealed class BlackjackRules
{
    /// <summary>
    /// Standard decks in the shoe.
    /// </summary>
    public int DeckCount { get; init; } = 6;

    /// <summary>
    /// The share of the shoe, in percent, dealt before it needs a reshuffle.
    /// </summary>
    public int ShoePenetrationPercent { get; init; } = 75;

    /// <summary>Player seats at the table.</summary>
    public int SeatCount { get; init; } = 7;

    /// <summary>
    /// Bets are whole credits. Divisibility matters here: every payout on these rules is
    /// exactly representable (see <see cref="PayoutRatio"/> and <see cref="WinPays"/>), so
    /// settlements are whole and identical across clients. Insurance and late surrender pay
    /// stakes that are half a bet and therefore <i>not</i> whole unless the bet is even —
    /// <see cref="Validate"/> rejects bet units that leave those payouts fractional.
    /// </summary>
    public long BetUnit { get; init; } = 10;

    /// <summary>
    /// Both limits are multiples of <see cref="BetUnit"/> by validation.
    /// </summary>
    public long MinBet { get; init; } = 10;

    /// <summary>Both limits are multiples of <see cref="BetUnit"/> by validation.</summary>
    public long MaxBet { get; init; } = 5_000;

    /// <summary>
    /// What a natural pays; 3:2 by default.
    /// </summary>
    public PayoutRatio BlackjackPays { get; init; } = new(3, 2);

    /// <summary>
    /// Whether a split hand may be doubled.
    /// </summary>
    public bool DoubleAfterSplit { get; init; } = true;

    /// <summary>
    /// The most hands a seat may hold after splits.
    /// </summary>
    public int MaxHandsPerSeat { get; init; } = 4;

    /// <summary>
    /// Allows a player to give up an unsplit two-card hand for half its stake.
    /// </summary>
    public bool LateSurrender { get; init; } = true;

    /// <summary>
    /// Whether insurance is offered when the dealer shows an ace.
    /// </summary>
    public bool Insurance { get; init; } = true;

    /// <summary>
    /// Split aces receive one card each.
    /// </summary>
    public bool SplitAcesOneCardOnly { get; init; } = true;

    /// <summary>
    /// Whether the dealer hits a soft seventeen.
    /// </summary>
    public bool DealerHitsSoft17 { get; init; }

    /// <summary>
    /// The odds schedule: thresholds are the number of cards in a winning hand, and the hand
    /// pays the highest threshold it reaches instead of even money.
    /// </summary>
    public IReadOnlyList<CardCountBonus> CardCountBonuses { get; init; } =
        [new(5, new PayoutRatio(3, 2)), new(6, new PayoutRatio(2, 1)), new(7, new PayoutRatio(3, 1))];

    /// <summary>Whether split aces may be split again.</summary>
    public bool ResplitAces { get; init; }

    /// <summary>
    /// With the defaults, 30 passes, while 25 (not a multiple of 10), 0 and 5010 fail.
    /// </summary>
    public bool IsValidBet(long amount) =>
        amount >= MinBet && amount <= MaxBet && amount % BetUnit == 0;

    /// <summary>
    /// The bonus schedule's pays-ratio for a winning hand of that many cards, or
    /// <see cref="PayoutRatio.EvenMoney"/> if no threshold was reached.
    /// </summary>
    /// <remarks>
    /// The highest reached threshold applies; overlapping thresholds are not added up.
    /// </remarks>
    public PayoutRatio WinPays(int cardCount)
    {
        // Under the default schedule, 4 cards give even money, 5 give 3:2, 6 give 2:1, and 9 give
        // 3:1, the highest threshold reached.
        PayoutRatio best = PayoutRatio.EvenMoney;
        var bestThreshold = 0;
        foreach (CardCountBonus bonus in CardCountBonuses)
        {
            // Picks the largest threshold reached whatever the list order; Validate forbids
            // repeated thresholds, so there is never a tie.
            if (cardCount >= bonus.MinCards && bonus.MinCards > bestThreshold)
            {
                best = bonus.Pays;
                bestThreshold = bonus.MinCards;
            }
        }
        return best;
    }

    public void Validate()
    {
        // Each failed check throws at once, so only the first broken rule is reported.
        Require(DeckCount is >= 1 and <= 8, nameof(DeckCount) + " must be 1–8.");
        Require(ShoePenetrationPercent is >= 50 and <= 90, nameof(ShoePenetrationPercent) + " must be 50–90.");
        Require(SeatCount >= 1, nameof(SeatCount) + " must be at least 1.");
        Require(BetUnit > 0, nameof(BetUnit) + " must be positive.");
        Require(MinBet > 0 && MinBet % BetUnit == 0, nameof(MinBet) + " must be a positive multiple of " + nameof(BetUnit) + ".");
        Require(MaxBet >= MinBet && MaxBet % BetUnit == 0, nameof(MaxBet) + " must be >= " + nameof(MinBet) + " and a multiple of " + nameof(BetUnit) + ".");
        Require(MaxHandsPerSeat >= 1, nameof(MaxHandsPerSeat) + " must be at least 1.");

        // Checked before the loops below, which would otherwise fail on a null list.
        IReadOnlyList<CardCountBonus> bonuses = CardCountBonuses
            ?? throw new ArgumentException("Invalid blackjack rules: CardCountBonuses must not be null.");
        // Repeated card counts would make the bonus for that count ambiguous.
        Require(bonuses.Select(b => b.MinCards).Distinct().Count() == bonuses.Count,
            nameof(CardCountBonuses) + " must not repeat a card count.");

        // Insurance and surrender pay or stake half a bet; with an odd unit such as 5, a bet of 15
        // would halve to a truncated 7.
        Require(BetUnit % 2 == 0 || (!LateSurrender && !Insurance),
            "Surrender and insurance need an even " + nameof(BetUnit) + ".");

        // Every payout the house can pay must be whole for every bet it can accept.
        RequireWhole(BlackjackPays, nameof(BlackjackPays));
        // Checking each ratio against BetUnit alone is enough because every accepted bet is a
        // multiple of BetUnit.
        foreach (CardCountBonus bonus in bonuses)
            RequireWhole(bonus.Pays, $"{nameof(CardCountBonus)}({bonus.MinCards})");
    }

    private void RequireWhole(PayoutRatio ratio, string name) =>
        Require(ratio.IsWholeFor(BetUnit), $"{name} ({ratio}) gives fractional credits on a bet of {BetUnit}.");

    private static void Require(bool condition, string message)
    {
        // Every rule failure surfaces as ArgumentException with this common prefix.
        if (!condition) throw new ArgumentException($"Invalid blackjack rules: {message}");
    }

    /// <summary>Six decks, ten-credit steps.</summary>
    public static BlackjackRules Default { get; } = new();
}
