using System.Collections.Generic;
using System.Linq;

namespace LayoutKeeper.Core.Strip;

/// <summary>
/// The boxes a strip's rectangle is cut into when it arranges as a grid. Each shape is given as
/// fractions of the rectangle, so the pixels come from the strip's rectangle either way.
/// </summary>
public static class StripGrid
{
    /// <summary>
    /// The shapes offered straight away.
    /// </summary>
    public static readonly IReadOnlyList<GridShape> Shapes = new[]
    {
        GridShape.Full, GridShape.Halves, GridShape.Thirds, GridShape.WideMiddle,
        GridShape.Four, GridShape.BigPlusTwo, GridShape.TwoRows, GridShape.Six,
    };

    /// <summary>
    /// The further shapes, beyond the basic ones.
    /// </summary>
    public static readonly IReadOnlyList<GridShape> MoreShapes = new[]
    {
        GridShape.ThreeRows, GridShape.NineBoxes, GridShape.FourColumns, GridShape.EightBoxes,
        GridShape.BigPlusThree, GridShape.BigMiddleSplitSides, GridShape.BigTopPlusThree, GridShape.TwoPlusThree,
    };

    /// <summary>
    /// Every shape — the basic ones first, then the further ones.
    /// </summary>
    public static readonly IReadOnlyList<GridShape> AllShapes = Shapes.Concat(MoreShapes).ToArray();

    /// <summary>
    /// The display name of a shape; a shape with no entry falls back to its enum name.
    /// </summary>
    public static string Name(GridShape shape) => shape switch
    {
        GridShape.Full          => "Full",
        GridShape.Halves        => "Halves",
        GridShape.Thirds        => "Thirds",
        GridShape.WideMiddle    => "Wide middle",
        GridShape.Four          => "4 boxes",
        GridShape.BigPlusTwo    => "Big + 2",
        GridShape.TwoRows       => "2 rows",
        GridShape.Six           => "6 boxes",
        GridShape.ThreeRows     => "3 rows",
        GridShape.NineBoxes     => "9 boxes",
        GridShape.FourColumns   => "4 columns",
        GridShape.EightBoxes    => "8 boxes",
        GridShape.BigPlusThree  => "Big + 3",
        GridShape.BigMiddleSplitSides => "Big middle + 4",
        GridShape.BigTopPlusThree     => "Big top + 3",
        GridShape.TwoPlusThree        => "2 + 3",
        _ => shape.ToString(),
    };

    /// <summary>
    /// The boxes of a shape, each a (left, top, right, bottom) fraction of the rectangle, in reading order.
    /// </summary>
    public static IReadOnlyList<(double Left, double Top, double Right, double Bottom)> Fractions(GridShape shape) => shape switch
    {
        GridShape.Full => new[]
        {
            (0.0,        0.0,        1.0,        1.0),
        },
        GridShape.Halves => new[]
        {
            (0.0,        0.0,        0.5,        1.0),
            (0.5,        0.0,        1.0,        1.0),
        },
        GridShape.Thirds => new[]
        {
            (0.0,        0.0,        1.0 / 3.0,  1.0),
            (1.0 / 3.0,  0.0,        2.0 / 3.0,  1.0),
            (2.0 / 3.0,  0.0,        1.0,        1.0),
        },
        GridShape.WideMiddle => new[]
        {
            (0.0,        0.0,        0.25,       1.0),
            (0.25,       0.0,        0.75,       1.0),
            (0.75,       0.0,        1.0,        1.0),
        },
        GridShape.Four => new[]
        {
            (0.0,        0.0,        0.5,        0.5),
            (0.5,        0.0,        1.0,        0.5),
            (0.0,        0.5,        0.5,        1.0),
            (0.5,        0.5,        1.0,        1.0),
        },
        GridShape.BigPlusTwo => new[]
        {
            (0.0,        0.0,        0.6,        1.0),
            (0.6,        0.0,        1.0,        0.5),
            (0.6,        0.5,        1.0,        1.0),
        },
        GridShape.TwoRows => new[]
        {
            (0.0,        0.0,        1.0,        0.5),
            (0.0,        0.5,        1.0,        1.0),
        },
        GridShape.Six => new[]
        {
            (0.0,        0.0,        1.0 / 3.0,  0.5),
            (1.0 / 3.0,  0.0,        2.0 / 3.0,  0.5),
            (2.0 / 3.0,  0.0,        1.0,        0.5),
            (0.0,        0.5,        1.0 / 3.0,  1.0),
            (1.0 / 3.0,  0.5,        2.0 / 3.0,  1.0),
            (2.0 / 3.0,  0.5,        1.0,        1.0),
        },
        GridShape.ThreeRows => new[]
        {
            (0.0,        0.0,        1.0,        1.0 / 3.0),
            (0.0,        1.0 / 3.0,  1.0,        2.0 / 3.0),
            (0.0,        2.0 / 3.0,  1.0,        1.0),
        },
        GridShape.NineBoxes => Enumerable.Range(0, 9)
            .Select(i => (i % 3 / 3d, i / 3 / 3d, (i % 3 + 1) / 3d, (i / 3 + 1) / 3d))
            .ToList(),
        GridShape.FourColumns => new[]
        {
            (0.0,        0.0,        0.25,       1.0),
            (0.25,       0.0,        0.5,        1.0),
            (0.5,        0.0,        0.75,       1.0),
            (0.75,       0.0,        1.0,        1.0),
        },
        GridShape.EightBoxes => Enumerable.Range(0, 8)
            .Select(i => (i % 4 / 4d, i / 4 / 2d, (i % 4 + 1) / 4d, (i / 4 + 1) / 2d))
            .ToList(),
        GridShape.BigPlusThree => new[]
        {
            (0.0,        0.0,        0.6,        1.0),
            (0.6,        0.0,        1.0,        1.0 / 3.0),
            (0.6,        1.0 / 3.0,  1.0,        2.0 / 3.0),
            (0.6,        2.0 / 3.0,  1.0,        1.0),
        },
        GridShape.BigMiddleSplitSides => new[]
        {
            (0.0,        0.0,        0.25,       0.5),
            (0.25,       0.0,        0.75,       1.0),
            (0.75,       0.0,        1.0,        0.5),
            (0.0,        0.5,        0.25,       1.0),
            (0.75,       0.5,        1.0,        1.0),
        },
        GridShape.BigTopPlusThree => new[]
        {
            (0.0,        0.0,        1.0,        0.6),
            (0.0,        0.6,        1.0 / 3.0,  1.0),
            (1.0 / 3.0,  0.6,        2.0 / 3.0,  1.0),
            (2.0 / 3.0,  0.6,        1.0,        1.0),
        },
        GridShape.TwoPlusThree => new[]
        {
            (0.0,        0.0,        0.5,        0.5),
            (0.5,        0.0,        1.0,        0.5),
            (0.0,        0.5,        1.0 / 3.0,  1.0),
            (1.0 / 3.0,  0.5,        2.0 / 3.0,  1.0),
            (2.0 / 3.0,  0.5,        1.0,        1.0),
        },
        _ => new[]
        {
            (0.0,        0.0,        1.0,        1.0),
        },
    };

    /// <summary>
    /// A rectangle taller than it is wide — a portrait desktop, on which <see cref="Boxes"/> swaps
    /// x and y of every fraction.
    /// </summary>
    public static bool IsPortrait(Rect area) => area.Height > area.Width;

    /// <summary>
    /// The pixel rectangles of a shape's boxes within the area, in the same order as the fractions.
    /// </summary>
    public static IReadOnlyList<Rect> Boxes(GridShape shape, Rect area)
    {
        // On a portrait area every box is mirrored across the diagonal, so side-by-side columns
        // become stacked rows; Halves on a 1080×1920 area gives a top box and a bottom box.
        bool portrait = IsPortrait(area);
        // Each edge is rounded from its fraction rather than from the box width, so neighbouring
        // boxes share exactly the same pixel edge and leave no gap or overlap. Thirds of 1000 px
        // gives edges at 0, 333, 667 and 1000.
        int X(double f) => area.Left + (int)System.Math.Round(f * area.Width, System.MidpointRounding.AwayFromZero);
        // Midpoints round away from zero, so a half pixel always goes the same way, unlike the
        // default banker's rounding: 0.5 × 1081 = 540.5 becomes 541.
        int Y(double f) => area.Top  + (int)System.Math.Round(f * area.Height, System.MidpointRounding.AwayFromZero);
        (double Left, double Top, double Right, double Bottom) Swapped((double Left, double Top, double Right, double Bottom) b)
            => (b.Top, b.Left, b.Bottom, b.Right);

        // Swapping happens on the fractions before scaling, so X still uses the area width and Y
        // the area height after the swap.
        return Fractions(shape)
            .Select(f => portrait ? Swapped(f) : f)
            .Select(b => new Rect(X(b.Left), Y(b.Top), X(b.Right), Y(b.Bottom)))
            .ToList();
    }

    /// <summary>
    /// The box holding a point, its index in the order <see cref="Boxes"/> returns. Boxes share edges,
    /// so each is half open — a point on the line between two belongs to the one whose left or top
    /// edge it is.
    /// </summary>
    public static int? BoxAt(IReadOnlyList<Rect> boxes, int x, int y)
    {
        // The first box containing the point wins, so if boxes overlapped the one earlier in the
        // list would be returned.
        for (int i = 0; i < boxes.Count; i++)
            if (x >= boxes[i].Left && x < boxes[i].Right && y >= boxes[i].Top && y < boxes[i].Bottom)
                return i;
        // Null covers a point outside every box, including one on the area's right or bottom edge,
        // since those edges are exclusive.
        return null;
    }
}
