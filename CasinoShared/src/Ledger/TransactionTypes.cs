/*
 * Defines the upper-case type codes stored on ledger entries, and IsKnown, which tests a code
 * against exactly this set. The test is an ordinal, case-sensitive constant match, so "bet" and
 * null both return false. A new code must also be added to IsKnown, or callers will reject it.
 */
namespace Casino.Shared.Ledger;

/// <summary>
/// Type codes for ledger entries. Stored as a plain string, while C# callers stay typed
/// through these constants.
/// </summary>
public static class TransactionTypes
{
    public const string Signup = "SIGNUP";          // granted when an account is created
    public const string DailyBonus = "DAILY_BONUS";
    public const string Donation = "DONATION";
    /// <summary>
    /// BET is the ledger entry written when a wager is placed in a round (see
    /// PlaceBetResponse.TransactionId).
    /// </summary>
    public const string Bet = "BET";
    public const string Payout = "PAYOUT";
    /// <summary>
    /// Poker settles through a pot account (AccountKinds.Pot), using its own pair of codes rather
    /// than Bet and Payout.
    /// </summary>
    public const string PokerBet = "POKER_BET";     // poker hand settle: ledger leg user -> pot
    public const string PokerWin = "POKER_WIN";     // poker hand settle: ledger leg pot -> user
    public const string Refund = "REFUND";          // stake returned
    public const string Adjustment = "ADJUSTMENT";  // admin mint or burn against the system account

    // Values are caller-supplied, so callers reject an unknown code rather than persisting it.
    public static bool IsKnown(string type) => type is
        Signup or DailyBonus or Donation or Bet or Payout or PokerBet or PokerWin or Refund or Adjustment;
}
