namespace LayoutKeeper.Core.Strip;

/// <summary>
/// The editable form of a grid: every column width, and every box's height inside its column.
/// </summary>
public sealed class GridTracks
{
    /// <summary>
    /// The width of the smallest box that can be.
    /// </summary>
    public const int SmallestBox = 120;

    private GridTracks(GridShape shape, double[] columns, double[][] rows, (int Column, int Row)[] cells, bool rowMajor = false)
    {
        Shape = shape; RowMajor = rowMajor; Columns = columns; Rows = rows; Cells = cells;
    }

    public GridShape Shape { get; }
    /// <summary>
    ///  Whether the boxes are numbered row by row. Only shapes built as blocks are row-major;
    ///  stripes read a column first.
    /// </summary>
    public bool RowMajor { get; }
    /// <summary>
    ///  The share of the area each column takes.
    /// </summary>
    public IReadOnlyList<double> Columns { get; }
    /// <summary>
    ///  The share of its column each box takes, per column.
    /// </summary>
    public IReadOnlyList<double[]> Rows { get; }
    /// <summary>
    /// Which column and row each box is in
    /// </summary>
    public IReadOnlyList<(int Column, int Row)> Cells { get; }
    public int Count => Cells.Count;

    /// <summary>
    ///  The grid's tracks at their default sizes.
    /// </summary>
    public static GridTracks For(GridShape shape)
    {
        // Each column's share of the area, and each box's share of its column.
        var (columns, rows) = shape switch
        {
            GridShape.Halves => (new[] { .5, .5 }, new[] { new[] { 1.0 }, new[] { 1.0 } }),
            GridShape.Thirds => (new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { new[] { 1.0 }, new[] { 1.0 }, new[] { 1.0 } }),
            GridShape.WideMiddle => (new[] { .25, .5, .25 }, new[] { new[] { 1.0 }, new[] { 1.0 }, new[] { 1.0 } }),
            GridShape.Four => (new[] { .5, .5 }, new[] { new[] { .5, .5 }, new[] { .5, .5 } }),
            GridShape.BigPlusTwo => (new[] { .6, .4 }, new[] { new[] { 1.0 }, new[] { .5, .5 } }),
            GridShape.TwoRows => (new[] { 1.0 }, new[] { new[] { .5, .5 } }),
            GridShape.Six => (new[] { .5, .5 }, new[] { new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            GridShape.ThreeRows => (new[] { 1.0 }, new[] { new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            GridShape.NineBoxes => (new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            GridShape.FourColumns => (new[] { .25, .25, .25, .25 }, new[] { new[] { 1.0 }, new[] { 1.0 }, new[] { 1.0 }, new[] { 1.0 } }),
            GridShape.EightBoxes => (new[] { .5, .5 }, new[] { new[] { .25, .25, .25, .25 }, new[] { .25, .25, .25, .25 } }),
            GridShape.BigPlusThree => (new[] { .6, .4 }, new[] { new[] { 1.0 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            GridShape.BigMiddleSplitSides => (new[] { .25, .5, .25 }, new[] { new[] { .5, .5 }, new[] { 1.0 }, new[] { .5, .5 } }),
            GridShape.BigTopPlusThree => (new[] { .6, .4 }, new[] { new[] { 1.0 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            GridShape.TwoPlusThree => (new[] { .5, .5 }, new[] { new[] { .5, .5 }, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 } }),
            _ => (new[] { 1.0 }, new[] { new[] { 1.0 } }),
        };
        // The numbering order decides which minimum in a caller's list belongs to which box, so it
        // must stay stable for a shape.
        var rowMajor = RowsFirst(shape);
        var ordered = new List<(int Column, int Row, double Left, double Top)>();
        var offset = 0.0;
        for (var c = 0; c < columns.Length; c++)
        {
            var top = 0.0;
            for (var r = 0; r < rows[c].Length; r++)
            {
                ordered.Add((c, r, offset, top));
                top += rows[c][r];
            }
            offset += columns[c];
        }
        // Positions are rounded to six places before sorting, because sums of thirds differ in the
        // last bits and would otherwise split boxes that sit on the same line. Row-major shapes
        // sort by left edge first, stripes by top edge first.
        var cells = ordered
            .OrderBy(x => rowMajor ? Math.Round(x.Left, 6) : Math.Round(x.Top, 6))
            .ThenBy(x => rowMajor ? Math.Round(x.Top, 6) : Math.Round(x.Left, 6))
            .Select(x => (x.Column, x.Row)).ToArray();
        return new GridTracks(shape, columns, rows, cells, rowMajor);
    }

    /// <summary>
    /// Whether the shape's boxes are numbered row by row.
    /// </summary>
    public static bool RowsFirst(GridShape shape) => shape is
        GridShape.Four or GridShape.Six or GridShape.NineBoxes or GridShape.EightBoxes
        or GridShape.BigTopPlusThree or GridShape.TwoPlusThree;

    /// <summary>
    /// Keeps the shape, the order of the boxes and the row-major flag, so box numbers mean the same
    /// thing before and after an edit; callers must pass arrays with the same counts as this grid.
    /// </summary>
    private GridTracks With(double[] columns, double[][] rows) => new(Shape, columns, rows, Cells.ToArray(), RowMajor);

    /// <summary>
    ///  Whether the columns run across the area rather than along it.
    /// </summary>
    private bool Turned(Rect area) => StripGrid.IsPortrait(area) != RowMajor;

    /// <summary>
    ///  The given tracks, normalised, or the shape's defaults when they no longer fit
    /// the shape or hold a value that is not a positive number.
    /// </summary>
    public static GridTracks From(GridShape shape, IReadOnlyList<double>? columns, IReadOnlyList<double[]>? rows)
    {
        var fallback = For(shape);
        // Saved tracks are kept only if they match the shape's column count and every column's box
        // count, and every share is a finite positive number; anything else gives the defaults, so
        // a stale or corrupt save never reaches the edge maths.
        if (columns is null || rows is null || columns.Count != fallback.Columns.Count ||
            rows.Count != fallback.Rows.Count || rows.Zip(fallback.Rows).Any(p => p.First is null || p.First.Length != p.Second.Length) ||
            columns.Any(c => double.IsNaN(c) || double.IsInfinity(c) || c <= 0) || rows.Any(r => r.Any(x => double.IsNaN(x) || double.IsInfinity(x) || x <= 0)))
        {  
            return fallback;
        }
        // Scales shares to sum to one, so saved sizes in any unit work. For example, 2 and 6
        // become .25 and .75. The total is never zero here, since every part was checked to be
        // positive.
        double[] Normal(IEnumerable<double> parts)
        { 
            var all = parts.ToArray();
            var total = all.Sum();
            return all.Select(x => x / total).ToArray();
        }
        return fallback.With(Normal(columns), rows.Select(Normal).ToArray());
    }

    /// <summary>
    ///  The length and start of the area along the columns (main) and across them (cross).
    /// </summary>
    private (int Main, int Cross, int MainStart, int CrossStart) Axes(Rect area)
    {
        if (!Turned(area))
        {
            return (area.Width, area.Height, area.Left, area.Top);
        }
        return (area.Height, area.Width, area.Top, area.Left);
    }

    private Rect Make(Rect area, int main0, int main1, int cross0, int cross1) => Turned(area) ?
        new Rect(cross0, main0, cross1, main1)
        : new Rect(main0, cross0, main1, cross1);

    /// <summary>
    ///  The edges of the <see cref="Columns"/>, in order, from one end to the
    ///  other, in screen coordinates along the main axis.
    /// </summary>
    private int[] ColumnEdges(Rect area)
    {
        var (main, _, main0, _) = Axes(area);
        var edges = new int[Columns.Count + 1];
        var at = 0.0;
        edges[0] = main0;
        for (var i = 0; i < Columns.Count; i++)
        {
            at += Columns[i];
            // The running sum is rounded rather than each column's own width, so neighbouring
            // boxes share an edge exactly and no pixel is lost or doubled between them. With a
            // main length of 1000 and thirds, the inner edges land at 333 and 667.
            edges[i + 1] = main0 + (int)Math.Round(at * main, MidpointRounding.AwayFromZero);
        }
        // The last edge is pinned to the far end of the area so rounding, or shares that do not
        // sum to exactly one, can never leave a gap or overshoot.
        edges[edges.Length - 1] = main0 + main;
        return edges;
    }

    /// <summary>
    ///  The edges of <b>one</b> column's boxes, in order, along the cross axis.
    /// </summary>
    private int[] RowEdges(Rect area, int column)
    {
        var (_, cross, _, cross0) = Axes(area);
        var boxes = Rows[column];
        var edges = new int[boxes.Length + 1];
        var at = 0.0;
        edges[0] = cross0;
        for (var i = 0; i < boxes.Length; i++)
        {
            at += boxes[i];
            // Same cumulative rounding as the column edges, so the boxes of one column tile its
            // height with no gap.
            edges[i + 1] = cross0 + (int)Math.Round(at * cross, MidpointRounding.AwayFromZero);
        }
        // Pins the last box to the far edge of the area whatever the shares add up to.
        edges[edges.Length - 1] = cross0 + cross;
        return edges;
    }

    /// <summary>
    ///  The boxes of the grid on the screen, in the order of <see cref="Cells"/>.
    /// </summary>
    public IReadOnlyList<Rect> Boxes(Rect area)
    {
        var cols = ColumnEdges(area);
        return Cells.Select(cell =>
        {
            var rows = RowEdges(area, cell.Column);
            return Make(area, cols[cell.Column], cols[cell.Column + 1], rows[cell.Row], rows[cell.Row + 1]);
        }).ToList();
    }

    /// <summary>
    ///  The boundaries the person can drag, each with its hit area.
    /// <paramref name="thickness"/> is the width of the hit area, which is centred on the edge.
    /// </summary>
    public IReadOnlyList<GridDivider> Dividers(Rect area, int thickness = 8)
    {
        var result = new List<GridDivider>();
        var cols = ColumnEdges(area);
        // The third value is the start of the main axis and is not used here; only the cross start
        // and length are needed for the bars.
        var (_, _, _, cross0) = Axes(area);
        var cross1 = cross0 + Axes(area).Cross;
        // Integer halving: an odd thickness leaves the bar one pixel longer after the edge than
        // before it.
        var half = thickness / 2;
        // Between two columns the boundary runs the whole way across the area.
        for (var i = 0; i + 1 < Columns.Count; i++)
        {
            result.Add(new GridDivider(true, i, i,
                Make(area, cols[i + 1] - half, cols[i + 1] - half + thickness, cross0, cross1)));
        }
        // The edges inside a column: they stop where the column does.
        for (var column = 0; column < Columns.Count; column++)
        {
            var edges = RowEdges(area, column);
            for (var i = 0; i + 1 < Rows[column].Length; i++)
            {
                result.Add(new GridDivider(false, column, i,
                    Make(area, cols[column], cols[column + 1], edges[i + 1] - half, edges[i + 1] - half + thickness)));
            }
        }
        return result;
    }

    /// <summary>
    ///  What a box's window needs, as (columns, rows) in the grid's own axes, which are swapped when the grid is turned.
    /// </summary>
    private static (double Columns, double Rows) Need((int Columns, int Rows)? minimum, bool portrait)
    {
        // A box with no stated need asks for nothing in either direction.
        var need = minimum ?? (0, 0);
        return portrait ? (need.Rows, need.Columns) : (need.Columns, need.Rows);
    }

    /// <summary>
    ///  The tracks resized so that every box has at least what its windows need,
    /// or null when they cannot all fit.
    /// </summary>
    public GridTracks Fitted(Rect area, IReadOnlyList<(int Columns, int Rows)?> minimums)
    {
        var portrait = Turned(area);
        var (main, cross, _, _) = Axes(area);
        var columnNeed = new double[Columns.Count];
        var rowNeed = Rows.Select(r => new double[r.Length]).ToArray();
        for (var box = 0; box < Cells.Count; box++)
        {
            var (column, row) = Cells[box];
            // Boxes past the end of the list are treated as needing nothing. A column or row takes
            // the largest need of the boxes in it.
            var need = box < minimums.Count ? Need(minimums[box], portrait) : (0.0, 0.0);
            columnNeed[column] = Math.Max(columnNeed[column], need.Item1);
            rowNeed[column][row] = Math.Max(rowNeed[column][row], need.Item2);
        }
        var columns = TidyPlanner.Fit(Columns, columnNeed, main);
        if (columns is null)
        {
            return null;
        }
        var rows = new double[Rows.Count][];
        for (var c = 0; c < Rows.Count; c++)
        {
            var fitted = TidyPlanner.Fit(Rows[c], rowNeed[c], cross);
            if (fitted is null)
            {
                return null;
            }
            // The planner's result is divided back into shares of the length, the same form the
            // tracks are stored in.
            rows[c] = fitted.Select(s => s / cross).ToArray();
        }
        return With(columns.Select(s => s / main).ToArray(), rows);
    }

    /// <summary>
    ///  The grid with one divider moved to the position.
    /// It stops where the boxes on either side would become smaller than their windows need.
    /// </summary>
    public GridTracks Dragged(Rect area, GridDivider divider, int position, IReadOnlyList<(int Columns, int Rows)?> minimums)
    {
        var portrait = Turned(area);
        (double Columns, double Rows) Needed(int box) => box < minimums.Count ? Need(minimums[box], portrait) : (0, 0);
        var (main, cross, _, _) = Axes(area);
        if (divider.BetweenColumns)
        {
            var i = divider.Index;
            var edges = ColumnEdges(area);
            // Each side keeps at least the smallest box and what its windows need.
            var low = edges[i] + Math.Max(SmallestBox, Enumerable.Range(0, Cells.Count).Where(b => Cells[b].Column == i).Select(b => Needed(b).Item1).DefaultIfEmpty(0).Max());
            var high = edges[i + 2] - Math.Max(SmallestBox, Enumerable.Range(0, Cells.Count).Where(b => Cells[b].Column == i + 1).Select(b => Needed(b).Item1).DefaultIfEmpty(0).Max());
            // When the two neighbours cannot both keep their minimum, the grid is returned
            // unchanged instead of moving the divider.
            if (low > high)
            {
                return this;
            }
            // The dragged position is clamped into the allowed range, so a drag past a limit stops
            // at it.
            var moved = Math.Clamp(position, low, high);
            var columns = Columns.ToArray();
            // Only the two columns beside the divider change, and their sum stays the same, so
            // every other edge keeps its place.
            columns[i] = (moved - edges[i]) / main;
            columns[i + 1] = (edges[i + 2] - moved) / main;
            return With(columns, Rows.Select(r => r.ToArray()).ToArray());
        }
        var c = divider.Column;
        var edge = divider.Index;
        var edges2 = RowEdges(area, c);

        double NeededInRow(int row) => Enumerable.Range(0, Cells.Count)
            .Where(b => Cells[b].Column == c && Cells[b].Row == row).Select(b => Needed(b).Item2).DefaultIfEmpty(0).Max();
        // A divider inside a column bounds the box above it and the one below it, by the same
        // rules as a column divider.
        var low2 = edges2[edge] + Math.Max(SmallestBox, NeededInRow(edge));
        var high2 = edges2[edge + 2] - Math.Max(SmallestBox, NeededInRow(edge + 1));
        if (low2 > high2)
        {
            return this;
        }
        var moved2 = Math.Clamp(position, low2, high2);
        var rows = Rows.Select(r => r.ToArray()).ToArray();
        // Only the two boxes beside the divider change, and their total share stays the same.
        rows[c][edge] = (moved2 - edges2[edge]) / cross;
        rows[c][edge + 1] = (edges2[edge + 2] - moved2) / cross;
        return With(Columns.ToArray(), rows);
    }

    /// <summary>
    ///  Whether anything does not fit: the first column whose boxes need more room across
    /// than the area has, with its boxes, or -1 with all boxes when the columns together
    /// need more room along the area than it has. Null when everything fits.
    /// </summary>
    public (int Shortfall, bool AlongOverflow, bool CrossOverflow, IReadOnlyList<int> Boxes)? Tight(Rect area, IReadOnlyList<(int Columns, int Rows)?> minimums)
    {
        var turned = Turned(area);
        var (main, cross, _, _) = Axes(area);
        (double Columns, double Rows) need(int box) => box < minimums.Count ? Need(minimums[box], turned) : (0, 0);
        for (var column = 0; column < Rows.Count; column++)
        {
            var boxes = Enumerable.Range(0, Cells.Count).Where(b => Cells[b].Column == column).ToList();
            // Inside each column, the heights its rows need are added up. The half pixel allows
            // for rounding, so a need equal to the length still counts as fitting.
            if (Enumerable.Range(0, Rows[column].Length).Sum(r => boxes.Where(b => Cells[b].Row == r).Select(b => need(b).Rows).DefaultIfEmpty(0).Max()) > cross + .5)
            {
                // The first column that overflows is reported, before the columns are checked
                // along the area.
                return (column, turned, turned, boxes);
            }
        }
        // Along the area, each column counts at its widest box's need, and the column needs are
        // added up.
        if (Enumerable.Range(0, Columns.Count).Sum(c => Enumerable.Range(0, Cells.Count).Where(b => Cells[b].Column == c).Select(b => need(b).Columns).DefaultIfEmpty(0).Max()) > main + .5)
        {
            // Which screen direction overflowed depends on whether the grid is turned, so the two
            // flags are swapped relative to the cross check above.
            return (-1, turned, !turned, Enumerable.Range(0, Cells.Count).ToList());
        }
        return null;
    }

    /// <summary>
    /// Makes a divider's two neighbours the same size, and leaves everything else where it sits.
    /// </summary>
    public GridTracks Even(GridDivider divider)
    {
        var columns = Columns.ToArray();
        var rows = Rows.Select(r => r.ToArray()).ToArray();
        if (divider.BetweenColumns)
        {
            var total = columns[divider.Index] + columns[divider.Index + 1];
            // The two shares are split evenly out of their sum, so nothing outside the pair moves.
            // Minimums are not checked here.
            columns[divider.Index] = columns[divider.Index + 1] = total / 2;
        }
        else
        {
            var boxes = rows[divider.Column];
            var total = boxes[divider.Index] + boxes[divider.Index + 1];
            boxes[divider.Index] = boxes[divider.Index + 1] = total / 2;
        }
        return With(columns, rows);
    }

    /// <summary>
    ///  The point a divider sits at: the horizontal centre of its bar when it moves
    /// from side to side, otherwise the vertical centre.
    /// </summary>
    public static int PositionOf(Rect area, GridDivider divider)
    {
        var bar = divider.Bar;
        // Integer division puts the centre of an even bar on the lower or left pixel of the middle
        // pair.
        return MovesHorizontally(area, divider) ? (bar.Left + bar.Right) / 2 : (bar.Top + bar.Bottom) / 2;
    }

    /// <summary>
    ///  Whether dragging this divider moves it from side to side.
    /// </summary>
    public static bool MovesHorizontally(Rect area, GridDivider divider) => divider.Bar.Height > divider.Bar.Width;
}
