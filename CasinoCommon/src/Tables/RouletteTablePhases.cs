/*
 * Lists the five roulette phase strings, declared as closed, waiting, betting, spinning and
 * results.
 */
namespace Casino.Common.Tables
{
    /// <summary>
    /// Stable wire strings for roulette table phases.
    /// </summary>
    public static class RouletteTablePhases
    {
        public const string Closed = "closed";
        public const string Waiting = "waiting";
        public const string Betting = "betting";
        public const string Spinning = "spinning";
        public const string Results = "results";
    }
}
