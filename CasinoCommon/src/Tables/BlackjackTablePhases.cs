/*
 * Lists the six blackjack phase strings; unlike roulette, it declares an insurance phase between
 * betting and playing.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// Stable wire strings for blackjack table phases.
    /// </summary>
    public static class BlackjackTablePhases
    {
        public const string Closed = "closed";
        public const string Waiting = "waiting";
        public const string Betting = "betting";
        public const string Insurance = "insurance";
        public const string Playing = "playing";
        public const string Results = "results";
    }
}
