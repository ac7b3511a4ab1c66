/*
 * The symbols on the reels, from the commonest fruit to the seven.
 */
namespace Casino.Games.Slots;

public enum SlotSymbol
{
    Cherry,
    Lemon,
    Orange,
    Plum,
    Bell,
    Bar,
    Seven
}
