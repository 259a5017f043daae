namespace LayoutKeeper.Core;

/// <summary>
/// The custom layout editor — the model behind it, unit-testable without a screen.
/// Everything is a pure function: grid in, grid out; the editor wires the mouse.
///
/// Drawing is the whole interaction: pick the top-left cell, then the bottom-right, and a
/// zone takes that rectangle — zones already covering it (whole or partly) give way, so
/// you can always draw where you look. Splitting cuts a zone in half across its width; at
/// one cell wide the grid doubles and the zone keeps its area; removing one lets a
/// neighbour take its space. Merge fuses zones whose union would be one rectangle.
/// </summary>
public static class GridBuilder
{
    /// <summary>The cap on zones in a layout: past it the editor stops adding.</summary>
    public const int MaxZones = 16;

    /// <summary>The smallest zone a divider can leave — below this there's nothing to drop
    /// an app into, and a drag that small is a drag that slipped.</summary>
    public const double MinZoneFraction = 0.05;

    /// <summary>A partition line settles onto a neighbouring one this close (as a fraction
    /// of the screen) — near enough that "the same line" is the common case, so clean
    /// grids stay clean.</summary>
    public const double SnapDistance = 0.015;

    /// <summary>
    /// Tolerance for comparing fractional edges, so lines computed along different paths still
    /// count as the same line.
    /// </summary>
    private const double Eps = 0.0005;

    /// <summary>Whether the grid is a layout worth saving — valid, and within the picker's
    /// limit.</summary>
    public static bool CanSave(ScreenGrid grid) =>
        grid.IsValid() && grid.Zones.Count <= MaxZones
        && (grid.ColumnFractions == null || ScreenGrid.FractionsOk(grid.ColumnFractions, grid.Cols))
        && (grid.RowFractions == null || ScreenGrid.FractionsOk(grid.RowFractions, grid.Rows));

    /// <summary>A starter: one zone covering the screen, on the given division. It starts
    /// equal; drawing and the dividers adjust it.</summary>
    public static ScreenGrid Blank(int cols, int rows) => new(
        Math.Clamp(cols, 1, 9), Math.Clamp(rows, 1, 9),
        new[] { new Zone(0, 0, Math.Clamp(cols, 1, 9), Math.Clamp(rows, 1, 9)) }, null);

    /// <summary>Draw a zone across the rectangle between two cells (opposite corners, in
    /// either order). Anything the rect covers gives way: a zone it chops an end off is
    /// trimmed to the rest, any other zone it touches goes. Zones the rect doesn't touch
    /// stay, whatever their shape. Refused past <see cref="MaxZones"/>, or if the result
    /// isn't a valid grid.</summary>
    public static ScreenGrid Draw(ScreenGrid grid, int col1, int row1, int col2, int row2)
    {
        // Corners may come in either order or off the grid; both are sorted and clamped so the
        // drawn rect is always at least one cell inside the grid.
        int c0 = Math.Clamp(Math.Min(col1, col2), 0, grid.Cols - 1);
        int c1 = Math.Clamp(Math.Max(col1, col2), 0, grid.Cols - 1);
        int r0 = Math.Clamp(Math.Min(row1, row2), 0, grid.Rows - 1);
        int r1 = Math.Clamp(Math.Max(row1, row2), 0, grid.Rows - 1);
        var drawn = new Zone(c0, r0, c1 - c0 + 1, r1 - r0 + 1);

        var zones = new List<Zone>();
        foreach (var z in grid.Zones)
        {
            // Zones the rect doesn't touch are kept as they are, whatever their shape.
            if (!Overlaps(z, drawn)) { zones.Add(z); continue; }
            // The remainder of the zone: its cells minus the drawn rect, when that's
            // one rectangle.
            var cut = Cut(z, drawn);
            if (cut is not null) zones.Add(cut);
        }
        zones.Add(drawn);

        var candidate = grid with { Zones = Ordered(zones) };
        // Too many zones (or somehow still overlapping — which can't happen, but a bad
        // grid must never come out): the drawing doesn't take.
        return candidate.Zones.Count <= MaxZones && candidate.IsValid() ? candidate : grid;
    }

    private static bool Overlaps(Zone a, Zone b) =>
        a.Col < b.Col + b.ColSpan && b.Col < a.Col + a.ColSpan
        && a.Row < b.Row + b.RowSpan && b.Row < a.Row + a.RowSpan;

    /// <summary>What's left of <paramref name="z"/> with <paramref name="cut"/> taken out —
    /// a single rectangle when the cut runs all the way across it and chops one end off;
    /// null when it covers the whole zone or leaves anything else.</summary>
    private static Zone? Cut(Zone z, Zone cut)
    {
        // A cut that covers the zone's full width or height in both axes removes it outright.
        bool fullWidth = cut.Col <= z.Col && cut.Col + cut.ColSpan >= z.Col + z.ColSpan;
        bool fullHeight = cut.Row <= z.Row && cut.Row + cut.RowSpan >= z.Row + z.RowSpan;
        if (fullWidth && fullHeight) return null; // swallowed whole

        // Runs from top to bottom: the part to the right of the cut, or to its left.
        if (fullHeight)
        {
            // Here the cut starts at or before the zone's left edge, so the remainder is what lies
            // to its right; Make returns null if nothing is left.
            if (cut.Col <= z.Col) return Make(cut.Col + cut.ColSpan, z.Row,
                z.Col + z.ColSpan - (cut.Col + cut.ColSpan), z.RowSpan);
            if (cut.Col + cut.ColSpan >= z.Col + z.ColSpan) return Make(z.Col, z.Row, cut.Col - z.Col, z.RowSpan);
        }
        // Runs from side to side: the part below the cut, or above it.
        if (fullWidth)
        {
            if (cut.Row <= z.Row) return Make(z.Col, cut.Row + cut.RowSpan, z.ColSpan,
                z.Row + z.RowSpan - (cut.Row + cut.RowSpan));
            if (cut.Row + cut.RowSpan >= z.Row + z.RowSpan) return Make(z.Col, z.Row, z.ColSpan, cut.Row - z.Row);
        }
        // A cut through the middle or a corner would leave an L or two pieces, so the zone is
        // dropped instead.
        return null;
    }

    private static Zone? Make(int col, int row, int colSpan, int rowSpan) =>
        colSpan <= 0 || rowSpan <= 0 ? null : new Zone(col, row, colSpan, rowSpan);

    /// <summary>
    /// Zones are kept in reading order, top to bottom then left to right, so indices are stable for
    /// equal grids.
    /// </summary>
    private static List<Zone> Ordered(IEnumerable<Zone> zones) =>
        zones.OrderBy(z => z.Row).ThenBy(z => z.Col).ToList();

    /// <summary>
    /// Cut a zone in half across its width (side-by-side) or its height. A zone one cell
    /// across doubles the grid on that axis first, with every zone scaling with it, so
    /// "split this" means the same thing whatever the shape.
    /// </summary>
    public static ScreenGrid Split(ScreenGrid grid, int zoneIndex, bool sideBySide)
    {
        if (zoneIndex < 0 || zoneIndex >= grid.Zones.Count) return grid;
        if (grid.Zones.Count >= MaxZones) return grid;
        var z = grid.Zones[zoneIndex];
        int size = sideBySide ? z.ColSpan : z.RowSpan;
        if (size < 2)
        {
            // One cell across: double the grid on that axis, then cut.
            bool fits = sideBySide ? grid.Cols * 2 <= 9 : grid.Rows * 2 <= 9;
            // The index is unchanged after doubling because Double keeps zone order, and the
            // recursion ends because the span is then at least two.
            return fits ? Split(Double(grid, sideBySide), zoneIndex, sideBySide) : grid;
        }

        // An odd span gives the smaller half first: a span of 3 splits into 1 and 2.
        int half = size / 2;
        var first = sideBySide
            ? z with { ColSpan = half }
            : z with { RowSpan = half };
        var second = sideBySide
            ? z with { Col = z.Col + half, ColSpan = size - half }
            : z with { Row = z.Row + half, RowSpan = size - half };

        var zones = grid.Zones.ToList();
        zones.RemoveAt(zoneIndex);
        zones.Add(first);
        zones.Add(second);
        return grid with { Zones = Ordered(zones) };
    }

    private static ScreenGrid Double(ScreenGrid grid, bool columns)
    {
        if (columns)
        {
            var f = Enumerable.Range(0, grid.Cols)
                .SelectMany(i => Enumerable.Repeat((grid.ColumnEdge(i + 1) - grid.ColumnEdge(i)) / 2, 2)).ToList();
            return grid with
            {
                Cols = grid.Cols * 2,
                Zones = grid.Zones.Select(z => z with { Col = z.Col * 2, ColSpan = z.ColSpan * 2 }).ToList(),
                ColumnFractions = grid.ColumnFractions == null ? null : f,
            };
        }
        var rows = Enumerable.Range(0, grid.Rows)
            .SelectMany(i => Enumerable.Repeat((grid.RowEdge(i + 1) - grid.RowEdge(i)) / 2, 2)).ToList();
        return grid with
        {
            Rows = grid.Rows * 2,
            Zones = grid.Zones.Select(z => z with { Row = z.Row * 2, RowSpan = z.RowSpan * 2 }).ToList(),
            RowFractions = grid.RowFractions == null ? null : rows,
        };
    }

    /// <summary>Two zones' union, when it's one rectangle.</summary>
    public static ScreenGrid Merge(ScreenGrid grid, int a, int b)
    {
        if (a == b || a < 0 || b < 0 || a >= grid.Zones.Count || b >= grid.Zones.Count
            || MergedZone(grid.Zones[a], grid.Zones[b]) is not { } merged)
            return grid;

        var zones = grid.Zones.Where((_, i) => i != a && i != b).Append(merged);
        return grid with { Zones = Ordered(zones) };
    }

    /// <summary>Every zone that shares a whole edge with <paramref name="zoneIndex"/> —
    /// the same span and adjacent to it on any side, so their union is one rectangle.</summary>
    public static IReadOnlyList<int> MergeableWith(ScreenGrid grid, int zoneIndex)
    {
        if (zoneIndex < 0 || zoneIndex >= grid.Zones.Count) return Array.Empty<int>();
        var zones = grid.Zones;
        return Enumerable.Range(0, zones.Count)
            .Where(i => i != zoneIndex && MergedZone(zones[zoneIndex], zones[i]) != null)
            .ToList();
    }

    private static Zone? MergedZone(Zone x, Zone y)
    {
        // Adjacent horizontally (same rows) …
        if (x.Row == y.Row && x.RowSpan == y.RowSpan
            && (x.Col + x.ColSpan == y.Col || y.Col + y.ColSpan == x.Col))
            return new Zone(Math.Min(x.Col, y.Col), x.Row, x.ColSpan + y.ColSpan, x.RowSpan);
        // … or vertically (same columns).
        if (x.Col == y.Col && x.ColSpan == y.ColSpan
            && (x.Row + x.RowSpan == y.Row || y.Row + y.RowSpan == x.Row))
            return new Zone(x.Col, Math.Min(x.Row, y.Row), x.ColSpan, x.RowSpan + y.RowSpan);
        return null;
    }

    /// <summary>
    /// Remove a zone and let a neighbour take its space: it is fused with the first zone
    /// whose union with it is one rectangle, or, when there is none, removed outright.
    /// The last zone stays.
    /// </summary>
    public static ScreenGrid RemoveFilling(ScreenGrid grid, int zoneIndex)
    {
        if (zoneIndex < 0 || zoneIndex >= grid.Zones.Count || grid.Zones.Count == 1) return grid;
        var mergeable = MergeableWith(grid, zoneIndex);
        // The first mergeable zone in index order takes the space, so the neighbour chosen follows
        // zone order.
        return mergeable.Count > 0 ? Merge(grid, zoneIndex, mergeable[0]) : Delete(grid, zoneIndex);
    }

    /// <summary>
    /// Tidy away what the screen can't show. Every zone gets a floor of <paramref name="minPixels"/>
    /// on each axis; anything that can't reach it, and isn't taken, goes. A taken zone is
    /// never removed, and the last zone always stays. Cells no zone covers any more are
    /// folded into their neighbours, and lines no zone starts or ends on are dropped.
    /// <paramref name="map"/> gives each old zone's new index, or -1 when it went.
    /// Returns the grid unchanged when nothing goes.
    /// </summary>
    public static ScreenGrid Tidy(ScreenGrid grid, Rect workArea, Func<int, bool> taken,
        out int[] map, int minPixels = 160)
    {
        map = Enumerable.Range(0, grid.Zones.Count).ToArray();
        var zones = new List<(int from, Zone zone)>();
        int marooned = 0;
        for (int i = 0; i < grid.Zones.Count; i++)
        {
            var box = ScreenWizard.ZoneRect(workArea, grid, grid.Zones[i]);
            // A zone is dropped only while more than one would remain, counting those already
            // dropped, so the loop never empties the grid even when every zone is too small.
            if (!taken(i) && (box.Width < minPixels || box.Height < minPixels) && grid.Zones.Count - marooned > 1)
            { marooned++; continue; } // the last survivor stays, whatever it is
            zones.Add((i, grid.Zones[i]));
        }

        var cols = Enumerable.Range(0, grid.Cols).Select(c => grid.ColumnEdge(c + 1) - grid.ColumnEdge(c)).ToList();
        var rows = Enumerable.Range(0, grid.Rows).Select(r => grid.RowEdge(r + 1) - grid.RowEdge(r)).ToList();

        bool changed = marooned > 0;
        for (int axis = 0; axis < 2; axis++)
        {
            bool vertical = axis == 0;
            int Start(Zone z) => vertical ? z.Col : z.Row;
            int Span(Zone z) => vertical ? z.ColSpan : z.RowSpan;
            Zone Set(Zone z, int start, int span) =>
                vertical ? z with { Col = start, ColSpan = span } : z with { Row = start, RowSpan = span };

            var widths = vertical ? cols : rows;
            // A cell no zone covers is folded into the one before it (the next one for
            // the first), from the far end.
            for (int i = widths.Count - 1; i >= 0 && widths.Count > 1; i--)
            {
                if (zones.Any(t => Start(t.zone) <= i && i < Start(t.zone) + Span(t.zone))) continue;
                // An uncovered first cell has no cell before it, so its width goes to the second;
                // the loop stops at one cell, so index 1 always exists here.
                widths[i > 0 ? i - 1 : 1] += widths[i];
                widths.RemoveAt(i);
                for (int j = 0; j < zones.Count; j++)
                    if (Start(zones[j].zone) > i)
                        zones[j] = (zones[j].from, Set(zones[j].zone, Start(zones[j].zone) - 1, Span(zones[j].zone)));
                changed = true;
            }
            // Then every interior line no zone starts or ends on goes.
            for (int i = widths.Count - 1; i >= 1;)
            {
                // Zones keep their line indices after this, so a line stays whenever any zone
                // starts or ends on it; only lines strictly inside every zone go.
                if (zones.Any(t => Start(t.zone) == i || Start(t.zone) + Span(t.zone) == i)) { i--; continue; }
                widths[i - 1] += widths[i];
                widths.RemoveAt(i);
                for (int j = 0; j < zones.Count; j++)
                {
                    var z = zones[j].zone;
                    // A zone that starts at or after the removed line moves left one; a zone that
                    // runs across it loses one cell of span.
                    if (Start(z) >= i) zones[j] = (zones[j].from, Set(z, Start(z) - 1, Span(z)));
                    else if (Start(z) + Span(z) > i) zones[j] = (zones[j].from, Set(z, Start(z), Span(z) - 1));
                }
                changed = true;
                i--;
            }
        }
        if (!changed) return grid;

        // The map is rebuilt only when something changed; otherwise it stays the identity set
        // above, matching the unchanged grid returned.
        map = new int[map.Length];
        for (int k = 0; k < map.Length; k++) map[k] = -1;
        for (int k = 0; k < zones.Count; k++) map[zones[k].from] = k;
        return grid with
        {
            Cols = cols.Count, Rows = rows.Count, Name = null,
            ColumnFractions = cols, RowFractions = rows,
            Zones = zones.Select(t => t.zone).ToList(),
        };
    }

    /// <summary>Remove a zone outright, leaving a gap where it stood. The last zone is
    /// never removed — an empty grid is never a layout.</summary>
    public static ScreenGrid Delete(ScreenGrid grid, int zoneIndex) =>
        zoneIndex >= 0 && zoneIndex < grid.Zones.Count && grid.Zones.Count != 1
            ? grid with { Zones = Ordered(grid.Zones.Where((_, i) => i != zoneIndex)) }
            : grid;

    /// <summary>The fractions worth landing a divider on: a quarter, a third, a half,
    /// two thirds, three quarters. Anything else the drag hands over rounds to the
    /// nearest hundredth.</summary>
    public static readonly double[] RoundFractions = { 0.25, 1d / 3, 0.5, 2d / 3, 0.75 };

    /// <summary>Snap a fraction onto the round marks — within two points — and otherwise
    /// onto the hundredths.</summary>
    public static double SnapFraction(double fraction)
    {
        // Round marks are checked before the hundredths, so 0.34 lands on one third rather than on
        // 0.34.
        foreach (double mark in RoundFractions)
            if (Math.Abs(fraction - mark) <= 0.02) return mark;
        return Math.Round(fraction * 100) / 100;
    }

    /// <summary>
    /// A divider, dragged to a fraction: snapped to the nearest round mark (25/33/50/66/75%),
    /// or to one hundredth where no mark is near.
    /// </summary>
    public static ScreenGrid MoveDivider(ScreenGrid grid, Divider divider, double fraction)
        => LiveZones.MoveDivider(grid, divider, SnapFraction(fraction), null, false);

    /// <summary>One interval between partition lines: where it sits, how far it runs
    /// along those lines, and which zones meet it on either side — the ones it pulls or
    /// pushes when you drag it.</summary>
    public sealed record LineSegment(bool Vertical, double Position, double From, double To,
        IReadOnlyList<int> Before, IReadOnlyList<int> After);

    /// <summary>A cell as it lies on the screen: edges as fractions.</summary>
    public readonly record struct Box(double Left, double Top, double Right, double Bottom);

    /// <summary>A zone's box on the screen.</summary>
    public static Box BoxOf(ScreenGrid grid, Zone z) =>
        new(grid.ColumnEdge(z.Col), grid.RowEdge(z.Row),
            grid.ColumnEdge(z.Col + z.ColSpan), grid.RowEdge(z.Row + z.RowSpan));

    /// <summary>The segment under a point, within <paramref name="tolerance"/> of an
    /// interior line; null when the point is nowhere near one.</summary>
    /// <param name="wholeLine">
    /// Ignore where the point lies along the line: every zone meeting the line counts, so
    /// a line whose halves meet different neighbours is ONE segment (and one drag moves
    /// it end to end). Off, a line whose halves belong to different zone pairs is two.
    /// </param>
    public static LineSegment? SegmentAt(ScreenGrid grid, bool vertical, double across,
        double along, double tolerance, bool wholeLine = false)
    {
        var boxes = grid.Zones.Select(z => BoxOf(grid, z)).ToList();
        double Across(Box b) => vertical ? b.Left : b.Top;
        double Across2(Box b) => vertical ? b.Right : b.Bottom;
        double Along(Box b) => vertical ? b.Top : b.Left;
        double Along2(Box b) => vertical ? b.Bottom : b.Right;

        // The nearest interior line to the point across-wise, then its run: the stretch
        // the zones meeting it cover.
        foreach (double p in boxes.SelectMany(b => new[] { Across(b), Across2(b) })
            .Where(p => p > Eps && p < 1 - Eps && Math.Abs(p - across) <= tolerance)
            .Distinct().ToList().OrderBy(p => Math.Abs(p - across)))
        {
            var touching = Enumerable.Range(0, boxes.Count)
                .Where(i => Math.Abs(Across(boxes[i]) - p) < Eps
                    || Math.Abs(Across2(boxes[i]) - p) < Eps).ToList();
            // Unless the whole line is asked for, only the zones the point lies alongside
            // start the run; the others join when they overlap it.
            var under = wholeLine ? touching
                : touching.Where(i => Along(boxes[i]) - Eps <= along && along <= Along2(boxes[i]) + Eps).ToList();
            if (under.Count == 0) continue;
            double lo = under.Min(i => Along(boxes[i])), hi = under.Max(i => Along2(boxes[i]));
            // The run keeps growing until no touching zone overlaps it, so a chain of staggered
            // zones joins into one segment.
            for (bool grew = true; grew;)
            {
                grew = false;
                foreach (int i in touching.Except(under).ToList())
                    if (Along(boxes[i]) < hi - Eps && Along2(boxes[i]) > lo + Eps)
                    { under.Add(i); lo = Math.Min(lo, Along(boxes[i])); hi = Math.Max(hi, Along2(boxes[i])); grew = true; }
            }
            return new LineSegment(vertical, p, lo, hi,
                under.Where(i => Math.Abs(Across2(boxes[i]) - p) < Eps).Order().ToList(),
                under.Where(i => Math.Abs(Across(boxes[i]) - p) < Eps).Order().ToList());
        }
        return null;
    }

    /// <summary>The stretch a segment can travel across: nothing it moves goes under
    /// MinZoneFraction, and it never passes a zone lying alongside its run.</summary>
    public static (double Min, double Max) SegmentRange(ScreenGrid grid, LineSegment s)
    {
        var boxes = grid.Zones.Select(z => BoxOf(grid, z)).ToList();
        double Across(Box b) => s.Vertical ? b.Left : b.Top;
        double Across2(Box b) => s.Vertical ? b.Right : b.Bottom;
        double Along(Box b) => s.Vertical ? b.Top : b.Left;
        double Along2(Box b) => s.Vertical ? b.Bottom : b.Right;

        // A segment with no zone before it may reach the screen edge; otherwise each moved zone
        // keeps MinZoneFraction.
        double min = s.Before.Count > 0 ? s.Before.Max(i => Across(boxes[i])) + MinZoneFraction : 0;
        double max = s.After.Count > 0 ? s.After.Min(i => Across2(boxes[i])) - MinZoneFraction : 1;
        for (int i = 0; i < boxes.Count; i++)
        {
            if (s.Before.Contains(i) || s.After.Contains(i)) continue;
            // Zones that don't overlap the run along its length don't limit it.
            if (Along(boxes[i]) >= s.To - Eps || Along2(boxes[i]) <= s.From + Eps) continue;
            if (Across(boxes[i]) >= s.Position - Eps) max = Math.Min(max, Across(boxes[i]));
            else if (Across2(boxes[i]) <= s.Position + Eps) min = Math.Max(min, Across2(boxes[i]));
        }
        return (Math.Max(0, min), Math.Min(1, max));
    }

    /// <summary>Snap a position: onto a nearby existing line — within the snap
    /// distance — otherwise to the round marks or the hundredths. So moving a line lands
    /// on the same line as its neighbour.</summary>
    public static double SnapSegment(ScreenGrid grid, LineSegment s, double position)
    {
        var lines = grid.Zones.Select(z => BoxOf(grid, z))
            .SelectMany(b => s.Vertical ? new[] { b.Left, b.Right } : new[] { b.Top, b.Bottom })
            .Where(p => p > Eps && p < 1 - Eps && Math.Abs(p - s.Position) > Eps)
            .Distinct().OrderBy(p => Math.Abs(p - position)).ToList();
        return lines.Count > 0 && Math.Abs(lines[0] - position) <= SnapDistance
            ? lines[0] : SnapFraction(position);
    }

    /// <summary>Move a segment to a position, clamped to its range; the grid is rebuilt
    /// from the moved boxes, or stays as it was when it can't be.</summary>
    public static ScreenGrid MoveSegment(ScreenGrid grid, LineSegment s, double position)
    {
        var (min, max) = SegmentRange(grid, s);
        // Neighbours already closer than twice MinZoneFraction leave an empty range, and the move
        // is refused.
        if (min > max) return grid;
        double p = Math.Clamp(position, min, max);
        var boxes = grid.Zones.Select(z => BoxOf(grid, z)).ToList();
        foreach (int i in s.Before) boxes[i] = (s.Vertical ? boxes[i] with { Right = p } : boxes[i] with { Bottom = p });
        foreach (int i in s.After) boxes[i] = (s.Vertical ? boxes[i] with { Left = p } : boxes[i] with { Top = p });
        return FromBoxes(boxes, grid) ?? grid;
    }

    /// <summary>
    /// Boxes → a grid. Every distinct edge becomes a line, each zone spans the lines it
    /// sits between, and the gaps between the lines become the fractions. Null past nine
    /// cells an axis, when a box collapses onto one line, or when the result isn't valid.
    /// </summary>
    public static ScreenGrid? FromBoxes(IReadOnlyList<Box> boxes, ScreenGrid like)
    {
        List<double> Lines(IEnumerable<double> values)
        {
            var raw = values.Append(0.0).Append(1.0).Select(v => Math.Clamp(v, 0, 1)).Order().ToList();
            var lines = new List<double>();
            foreach (double p in raw)
                if (lines.Count == 0 || p - lines[^1] > Eps) lines.Add(p);
            // The ends are pinned to exactly 0 and 1 so the fractions sum to the whole screen.
            lines[0] = 0;
            lines[^1] = 1;
            return lines;
        }
        var xs = Lines(boxes.SelectMany(b => new[] { b.Left, b.Right }));
        var ys = Lines(boxes.SelectMany(b => new[] { b.Top, b.Bottom }));
        if (xs.Count - 1 > 9 || ys.Count - 1 > 9) return null;
        int Index(List<double> lines, double v)
        {
            int found = 0;
            for (int i = 1; i < lines.Count; i++)
                if (Math.Abs(lines[i] - v) < Math.Abs(lines[found] - v)) found = i;
            return found;
        }
        var zones = new List<Zone>();
        foreach (var b in boxes)
        {
            int c1 = Index(xs, b.Left), c2 = Index(xs, b.Right), r1 = Index(ys, b.Top), r2 = Index(ys, b.Bottom);
            // A box whose edges map to the same line would have no cells, so the rebuild fails.
            if (c2 <= c1 || r2 <= r1) return null;
            zones.Add(new Zone(c1, r1, c2 - c1, r2 - r1));
        }
        var cols = Enumerable.Range(0, xs.Count - 1).Select(i => xs[i + 1] - xs[i]).ToList();
        var rows = Enumerable.Range(0, ys.Count - 1).Select(i => ys[i + 1] - ys[i]).ToList();
        var result = like with { Cols = cols.Count, Rows = rows.Count, Zones = Ordered(zones),
            ColumnFractions = cols, RowFractions = rows };
        return result.IsValid() ? result : null;
    }

    /// <summary>Fill the empty cell under a point with a new zone: the largest free
    /// rectangle that contains it. Null when the layout is full, the point lies on a
    /// zone, or nothing fits — the canvas says so, it doesn't move a line to make room.</summary>
    public static ScreenGrid? FillEmpty(ScreenGrid grid, double x, double y)
    {
        if (grid.Zones.Count >= MaxZones) return null;
        var taken = new bool[grid.Cols, grid.Rows];
        foreach (var z in grid.Zones)
            for (int c = z.Col; c < z.Col + z.ColSpan; c++)
                for (int r = z.Row; r < z.Row + z.RowSpan; r++)
                    taken[c, r] = true;
        // A point past the last edge falls into the last cell.
        int anchorCol = Enumerable.Range(0, grid.Cols).FirstOrDefault(c => x < grid.ColumnEdge(c + 1), grid.Cols - 1);
        int anchorRow = Enumerable.Range(0, grid.Rows).FirstOrDefault(r => y < grid.RowEdge(r + 1), grid.Rows - 1);
        if (taken[anchorCol, anchorRow]) return null; // it belongs to something

        (int c1, int r1, int c2, int r2)? best = null;
        double bestArea = 0;
        for (int c1 = 0; c1 <= anchorCol; c1++)
            for (int c2 = anchorCol; c2 < grid.Cols; c2++)
                for (int r1 = 0; r1 <= anchorRow; r1++)
                    for (int r2 = anchorRow; r2 < grid.Rows; r2++)
                    {
                        bool free = true;
                        for (int x2 = c1; x2 <= c2 && free; x2++)
                            for (int y2 = r1; y2 <= r2 && free; y2++)
                                free = !taken[x2, y2];
                        if (!free) continue;
                        double area = (grid.ColumnEdge(c2 + 1) - grid.ColumnEdge(c1)) * (grid.RowEdge(r2 + 1) - grid.RowEdge(r1));
                        // Only a strictly larger area wins, so among equal rectangles the first
                        // found stays.
                        if (area > bestArea + 1e-9) { bestArea = area; best = (c1, r1, c2, r2); }
                    }
        return best is { } b
            ? grid with { Zones = Ordered(grid.Zones.Append(
                new Zone(b.c1, b.r1, b.c2 - b.c1 + 1, b.r2 - b.r1 + 1))) }
            : null;
    }

    /// <summary>
    /// Floor every zone's own minimum size — draw an 80×40 terminal and it
    /// lands as an 80×40 cell, not an equal third of a 32:9 monitor.
    /// <paramref name="need"/> gives each zone's (width, height) in logical screen px, or
    /// null to leave the zone alone. Both axes are fitted against the grid as given.
    /// Null when the screen can't hold every minimum: the caller drops them.
    /// </summary>
    public static ScreenGrid? FitMinimums(ScreenGrid grid, Rect workArea, int gap,
        Func<int, (int Width, int Height)?> need)
    {
        var cols = FitAxis(grid, workArea.Width, gap, true, need);
        var heights = FitAxis(grid, workArea.Height, gap, false, need);
        if (cols is null || heights is null) return null;
        if (!cols.Value.Fitted && !heights.Value.Fitted) return grid;
        return grid with
        {
            ColumnFractions = cols.Value.Fitted ? cols.Value.Widths : grid.ColumnFractions,
            RowFractions = heights.Value.Fitted ? heights.Value.Widths : grid.RowFractions,
        };
    }

    private static (bool Fitted, IReadOnlyList<double> Widths)? FitAxis(ScreenGrid grid, int length, int gap,
        bool vertical, Func<int, (int Width, int Height)?> need)
    {
        int count = vertical ? grid.Cols : grid.Rows;
        double total = Math.Max(1, length);
        var widths = Enumerable.Range(0, count)
            .Select(i => ((vertical ? grid.ColumnEdge(i + 1) : grid.RowEdge(i + 1))
                    - (vertical ? grid.ColumnEdge(i) : grid.RowEdge(i))) * total).ToArray();
        // Each zone's band on this axis: where it starts, how many cells it spans, and
        // how wide it needs to be (the content plus the gap it draws either side).
        var bands = new List<(int first, int span, double need)>();
        for (int i = 0; i < grid.Zones.Count; i++)
        {
            if (need(i) is not { } size) continue;
            int wanted = vertical ? size.Width : size.Height;
            if (wanted <= 0) continue;
            var z = grid.Zones[i];
            // The need includes the gap on both sides: a 400 px window with a 6 px gap needs a 412
            // px band.
            bands.Add((vertical ? z.Col : z.Row, vertical ? z.ColSpan : z.RowSpan, wanted + 2.0 * gap));
        }
        // Every band already wide enough: nothing to change.
        if (bands.All(b => TotalWidth(widths, b.first, b.span) + 2 >= b.need))
            return (false, Enumerable.Range(0, count).Select(i => widths[i] / total).ToList());
        // Grow the bands that are short from a floor of MinZoneFraction, narrowest first.
        var target = widths.Select(_ => Math.Min(total * MinZoneFraction, total / count)).ToArray();
        foreach (var b in bands.OrderBy(x => x.span))
        {
            double missing = b.need - TotalWidth(target, b.first, b.span);
            // Bands are grown narrowest first, so a wide band counts the cells a narrow band
            // inside it has already grown and only adds what is still missing, spread evenly over
            // its cells.
            if (missing <= 0) continue;
            for (int i = b.first; i < b.first + b.span; i++) target[i] += missing / b.span;
        }
        // A pattern can cost more than the screen: give up, said, rather than half.
        if (target.Sum() > total + 0.5) return null;
        var fixedAt = new bool[count];
        var result = widths.ToArray();
        bool clamped;
        List<int> free;
        // Pinning can push a free cell below its own target once the spare is shared out, so the
        // pass repeats until no new cell gets pinned or no free cell is left.
        do
        {
            clamped = false;
            for (int i = 0; i < count; i++)
            {
                // A cell already within a hundredth of a pixel of its target counts as wide
                // enough; otherwise it is pinned at its target for the rest of the loop and never
                // revisited.
                if (fixedAt[i] || result[i] >= target[i] - 0.01) continue;
                fixedAt[i] = true;
                result[i] = target[i];
                clamped = true;
            }
            // Whatever the pinned ones couldn't take is shared among the rest, by
            // how wide they are already: a zone that was half the screen stays so.
            double spare = total - Enumerable.Range(0, count).Where(i => fixedAt[i]).Sum(i => result[i]);
            free = Enumerable.Range(0, count).Where(i => !fixedAt[i]).ToList();
            double freeTotal = free.Sum(i => widths[i]);
            foreach (int i in free)
                result[i] = freeTotal > 0 ? widths[i] * spare / freeTotal : spare / free.Count;
        } while (clamped && free.Count > 0);
        // The result is renormalised to sum to 1: the pinned cells may already exceed the screen
        // once the free ones are rescaled, so the raw pixel widths are not trusted as fractions.
        double sum = result.Sum();
        return (true, result.Select(r => r / sum).ToList());
    }

    internal static double TotalWidth(double[] values, int first, int span) =>
        values.Skip(first).Take(span).Sum();

    /// <summary>
    /// Give a zone at least <paramref name="need"/> logical screen px of
    /// <paramref name="workArea"/>: widened first across, then down, through the
    /// dividers' own code. Null when it can't fit: the caller keeps the size it had.
    /// </summary>
    public static ScreenGrid? Fit(ScreenGrid grid, int zoneIndex, Rect workArea, (int Width, int Height) need)
    {
        if (zoneIndex < 0 || zoneIndex >= grid.Zones.Count
            || need.Width > workArea.Width || need.Height > workArea.Height) return null;
        // Width is fitted first; height is then fitted on the widened grid.
        var widened = Widen(grid, zoneIndex, (double)need.Width / Math.Max(1, workArea.Width), vertical: true);
        if (widened is null) return null;
        return Widen(widened, zoneIndex, (double)need.Height / Math.Max(1, workArea.Height), vertical: false);
    }

    /// <summary>This zone's far edge pushed out, then its near edge pulled back, until it
    /// spans <paramref name="need"/> of the screen wide (or tall); each neighbour keeps
    /// MinZoneFraction. Null when there's not enough room to give.</summary>
    private static ScreenGrid? Widen(ScreenGrid grid, int zoneIndex, double need, bool vertical)
    {
        double Edge(int i) => vertical ? grid.ColumnEdge(i) : grid.RowEdge(i);

        var z = grid.Zones[zoneIndex];
        int start = vertical ? z.Col : z.Row;
        int end = start + (vertical ? z.ColSpan : z.RowSpan);
        int count = vertical ? grid.Cols : grid.Rows;
        double size = Edge(end) - Edge(start);
        // A thousandth of slack counts a zone as already wide enough, and the extra two
        // thousandths cover the snap on each move.
        if (size + 0.001 >= need) return grid;
        double missing = need - size + 0.002;
        // The far edge moves first and only as far as the next cell keeps MinZoneFraction;
        // whatever it can't give is asked of the near side.
        if (end < count)
        {
            double room = Edge(end + 1) - Edge(end) - MinZoneFraction;
            double step = Math.Min(missing, Math.Max(0, room));
            if (step > 0)
            {
                // Edge is read from grid, which this call replaces, so the second step measures
                // the moved layout.
                grid = LiveZones.MoveDivider(grid, new Divider(vertical, end), Edge(end) + step, null, false);
                missing -= step;
            }
        }
        if (missing > 0.001 && start > 0)
        {
            double room = Edge(start) - Edge(start - 1) - MinZoneFraction;
            double step = Math.Min(missing, Math.Max(0, room));
            if (step > 0)
            {
                grid = LiveZones.MoveDivider(grid, new Divider(vertical, start), Edge(start) - step, null, false);
                missing -= step;
            }
        }
        // More than three thousandths still short means neither side had room, and the fit fails.
        return missing > 0.003 ? null : grid;
    }
}
