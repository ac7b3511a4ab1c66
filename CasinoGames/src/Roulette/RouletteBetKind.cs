/*
 * The kinds of roulette bet and the pocket colours. The inside kinds come first: RouletteSpot
 * counts a bet as inside when its kind is SixLine or lower.
 */
namespace Casino.Games.Roulette;

public enum RouletteBetKind
{
    Straight,
    Split,
    Street,
    Corner,
    SixLine,
    Column,
    Dozen,
    EvenMoney
}

public enum RouletteColor
{
    Green,
    Red,
    Black
}
