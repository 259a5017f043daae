namespace LayoutKeeper.Core;

/// <summary>
/// One rectangle in a screen's grid, in cell units (column/row indices with a span).
/// Cell coordinates (not pixels) keep a layout portable between screens of different sizes:
/// the same grid lands proportionally on whatever monitor it's applied to.
/// </summary>
public sealed record Zone(int Col, int Row, int ColSpan = 1, int RowSpan = 1);

/// <summary>
/// The areas windows can be placed into on one monitor: a Cols x Rows grid whose Zones
/// (0-based, inside the grid) don't overlap. Each side is at most `MaxCells`; `IsValid` checks
/// that a whole grid is plausible.
/// </summary>
public sealed record ScreenGrid(int Cols, int Rows, System.Collections.Generic.IReadOnlyList<Zone> Zones, string? Name = null)
{
    /// <summary>The most columns, and the most rows, a grid may have.</summary>
    public const int MaxCells = 9;

    /// <summary>
    /// `cols` x `rows` equal cells covering the whole grid, one 1 x 1 `Zone` each, in row-major order
    /// (row 0 left to right, then every other row in turn). A layout that needs merged cells has to
    /// build its zone list by hand.
    /// </summary>
    public static ScreenGrid Uniform(int cols, int rows, string? name = null)
    {
        var zones = new System.Collections.Generic.List<Zone>();
        // Rows are the outer loop, so a 3 x 2 grid yields (0,0), (1,0), (2,0), (0,1), (1,1),
        // (2,1).
        zones.AddRange(Enumerable.Range(0, rows).SelectMany(r =>
            Enumerable.Range(0, cols).Select(c => new Zone(c, r))));
        return new ScreenGrid(cols, rows, zones.AsReadOnly(), name);
    }

    /// <summary>
    /// True when both sides are between 1 and `MaxCells`, there is at least one zone, no zone strays
    /// outside the grid and no two zones overlap. Cells are not required to be equal size or to tile the grid.
    /// </summary>
    public bool IsValid()
    {
        // The size is checked before the array is made, so a zero, negative or oversized side can
        // never allocate an occupancy array.
        if (Cols is < 1 or > MaxCells || Rows is < 1 or > MaxCells || Zones == null || Zones.Count == 0)
            return false;
        // Indexed [column, row]; each cell a zone covers is marked once, and a second mark means
        // overlap.
        var occupied = new bool[Cols, Rows];
        foreach (var z in Zones)
        {
            // The far edge is exclusive: a zone at Col 2 with ColSpan 1 fits a 3-column grid
            // because 2 + 1 = 3 is not more than 3.
            if (z.Col < 0 || z.Row < 0 || z.ColSpan < 1 || z.RowSpan < 1 ||
                z.Col + z.ColSpan > Cols || z.Row + z.RowSpan > Rows)
                return false;
            for (var i = z.Col; i < z.Col + z.ColSpan; i++)
                for (var j = z.Row; j < z.Row + z.RowSpan; j++)
                {
                    if (occupied[i, j]) return false;   // two zones overlapping
                    occupied[i, j] = true;
                }
        }
        return true;
    }

    /// <summary>
    /// The grid's column widths as relative sizes, left to right, `Cols` numbers long. Only the ratio
    /// between the numbers matters; `null` (or a list that doesn't fit, see `FractionsOk`) means even cuts.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double>? ColumnFractions { get; set; }

    /// <summary>`ColumnFractions` top to bottom: the same number per row instead of per column.</summary>
    public System.Collections.Generic.IReadOnlyList<double>? RowFractions { get; set; }

    /// <summary>
    /// Where the boundary before column `i` lies, as a fraction of the monitor's width: `0.0` for
    /// `i <= 0`, `1.0` for `i >= Cols`, between the two the boundaries the `ColumnFractions` say,
    /// or an even `i / Cols` when they don't fit.
    /// </summary>
    public double ColumnEdge(int i) => Edge(ColumnFractions, Cols, i);

    /// <summary>`ColumnEdge` for the rows: boundary `i` counted down the monitor, `RowFractions` instead.</summary>
    public double RowEdge(int i) => Edge(RowFractions, Rows, i);

    private static double Edge(System.Collections.Generic.IReadOnlyList<double>? fractions, int count, int i)
    {
        // The outer edges are fixed at 0 and 1 whatever the fractions hold, so a grid always spans
        // the whole monitor.
        if (i <= 0) return 0;
        if (i >= count) return 1;
        // A list of the wrong length or with a zero, negative, NaN or infinite entry falls back to
        // even cuts: i = 1 of 4 gives 0.25.
        if (!FractionsOk(fractions, count)) return (double)i / count;
        // Division is safe because FractionsOk guarantees every entry is above zero, so the total
        // is positive. With fractions 1, 2, 1, edge 1 is 1 / 4 = 0.25 and edge 2 is 3 / 4 = 0.75.
        var total = fractions!.Sum();
        return fractions.Take(i).Sum() / total;
    }

    /// <summary>
    /// True for a list a grid can be built with: exactly `count` entries, each a finite number above zero.
    /// </summary>
    public static bool FractionsOk(System.Collections.Generic.IReadOnlyList<double>? fractions, int count)
        => fractions != null && fractions.Count == count && fractions.All(f => f > 0 && !double.IsNaN(f) && !double.IsInfinity(f));

    /// <summary>
    /// True when the other grid has the same size and the same zones in the same order; value-based,
    /// unlike the reference comparison of record equality on the zone list.
    /// </summary>
    public bool SameAs(ScreenGrid? other)
        => other != null && other.Cols == Cols && other.Rows == Rows && other.Zones.SequenceEqual(Zones);
}

/// <summary>
/// A named grid, optionally tied to one `ScreenShape` (`Only`); `null` means it shows for every shape.
/// </summary>
public sealed record GridPreset(string Name, ScreenGrid Grid, ScreenShape? Only = null)
{
    /// <summary>How many windows this layout places on a screen: one per zone.</summary>
    public int Windows => Grid.Zones.Count;
}

/// <summary>
/// A monitor's layout settings: the monitor it belongs to, its grid, the gap around windows, and
/// whether the layout is locked and whether windows snap to it.
/// </summary>
public sealed record ScreenSetup(
    string MonitorDeviceName,
    ScreenGrid? Grid = null,
    int Gap = 0,
    bool Locked = false,
    bool Snap = false)
{
    public ScreenGrid? Grid { get; set; } = Grid;
    public int Gap { get; set; } = Gap;

    /// <summary>True when there is no grid and neither `Locked` nor `Snap` is set.</summary>
    public bool IsEmpty => Grid == null && !Locked && !Snap;
}
