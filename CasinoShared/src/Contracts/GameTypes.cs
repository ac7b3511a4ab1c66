namespace Casino.Shared.Contracts;

public static class GameTypes
{
    /// <summary>
    /// Sent as OpenRoundRequest.GameType and reported back in RoundResponse and GameStatsDto.
    /// </summary>
    public const string Blackjack = "blackjack";
    public const string Roulette = "roulette";
    public const string Slots = "slots";
    public const string Poker = "poker";
}
