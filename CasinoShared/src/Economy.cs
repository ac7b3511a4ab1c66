/*
 * Fixed credit amounts and limits for signup, the daily bonus, donations and bet sizing, all
 * compile-time constants.
 */
namespace Casino.Shared;

/// <summary>The play-money economy's fixed amounts, in credits.</summary>
public static class Economy
{
    public const long StartingCredits = 10000L;
    public const long DailyBonus = 250L;
    public const long DailyDonationLimit = 10000L;
    public const int MinAccountAgeDaysToDonate = 12;
    public const long BetUnit = 10L;
}
