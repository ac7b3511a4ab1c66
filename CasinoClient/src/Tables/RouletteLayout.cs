/*
 * Maps a flat top-down plane to roulette spots and back, then carries points between that plane
 * and a table's 3D surface. The plane is 14 cells wide: the 0, twelve number columns and the 2:1
 * column. Down it run three number rows, then the dozens row and the outside row. SpotAt hit-tests
 * with AreaOf; ToTable and FromTable are exact inverses in x and z.
 */
using System;
using System.Linq;
using Casino.Games.Roulette;
using UnityEngine;

namespace Casino.Client.Tables;

/// <summary>
/// Where every roulette spot is, in one plane, as the player sees it from above.
///
/// Pick a point, get a spot; take a spot, get the area its chips are drawn over. Which bets are
/// legal and what they pay is not decided here—the layout only knows where things are.
/// </summary>
public static class RouletteLayout
{
    /// Width and depth of the surface from above: the 0, twelve columns of numbers and the 2:1
    /// cells across; three rows of numbers, the dozens and the outside bets down.
    public static readonly Vector2 Size = new(14 * CellWidth, 3 * CellHeight + 2 * OutsideHeight);

    private const float CellWidth = 48f;
    private const float CellHeight = 50f;
    private const float OutsideHeight = 42f;
    private const float EdgeSize = 18f;

    /// What an on-screen point is on. A point on a split, corner or line area is that bet, the one
    /// whose centre is nearest; otherwise it is the number or outside box under it.
    public static RouletteSpot SpotAt(Vector2 point)
        => RouletteSpot.All.Where(spot => AreaOf(spot).Contains(point))
            .OrderBy(spot => !spot.IsInside || spot.Kind == RouletteBetKind.Straight ? float.MaxValue : (AreaOf(spot).center - point).sqrMagnitude)
            .FirstOrDefault();

    /// The rectangle a spot is chipped on, in the plane above. Inside spots are laid out from the
    /// cells of their own numbers, so a split is always drawn between the cells it covers.
    public static Rect AreaOf(RouletteSpot spot) => spot.Kind switch
    {
        RouletteBetKind.Straight => CellOf(spot.Numbers[0]),
        RouletteBetKind.Column => new Rect(13 * CellWidth, CellOf(spot.Numbers[0]).y, CellWidth, CellHeight),
        RouletteBetKind.Dozen => new Rect(CellWidth * (1 + (spot.Numbers[0] - 1) / 3), 3 * CellHeight, 4 * CellWidth, OutsideHeight),
        RouletteBetKind.EvenMoney => new Rect(
            CellWidth * (1 + Array.IndexOf(OutsideLayout, spot.Code) * 2),
            3 * CellHeight + OutsideHeight,
            2 * CellWidth,
            OutsideHeight),
        _ => Inside(spot),
    };

    /// One number's cell; the 0 spans all three rows.
    public static Rect CellOf(int number) => number == 0
        ? new Rect(0, 0, CellWidth, 3 * CellHeight)
        : new Rect(CellWidth * (1 + (number - 1) / 3), CellHeight * (2 - (number - 1) % 3), CellWidth, CellHeight);

    /// Plane to table: the same place as seen from above, at the given height.
    public static Vector3 ToTable(Vector2 point, Vector2 tableSize, float height) => new(
        (point.x / Size.x - 0.5f) * tableSize.x,
        height,
        (0.5f - point.y / Size.y) * tableSize.y);

    /// Table to plane, so a point over the surface knows the spot under it.
    public static Vector2 FromTable(Vector3 point, Vector2 tableSize) => new(
        (point.x / tableSize.x + 0.5f) * Size.x,
        (0.5f - point.z / tableSize.y) * Size.y);

    private static Rect Inside(RouletteSpot spot)
    {
        var cells = spot.Numbers.Where(n => n > 0).Select(CellOf).ToList();
        // Bets that include the 0 sit on the border between the 0 and the first column. Others sit
        // at the middle of their cells: the split 1/2 centres at x 72, y 100, on the line between
        // them.
        var x = spot.Numbers[0] == 0 ? CellWidth : (cells.Min(c => c.xMin) + cells.Max(c => c.xMax)) / 2;
        var y = cells.Min(c => c.yMin) == 0 && cells.Max(c => c.yMax) == 3 * CellHeight
            ? 3 * CellHeight // a bet spanning all three rows sits on the bottom edge
            : (cells.Min(c => c.yMin) + cells.Max(c => c.yMax)) / 2;
        return new Rect(x - EdgeSize / 2, y - EdgeSize / 2, EdgeSize, EdgeSize);
    }

    private static string[] OutsideLayout { get; } =
    [
        "low", "even", "red",
        "black", "odd", "high",
    ];
}
