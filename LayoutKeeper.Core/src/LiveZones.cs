using System.Linq;

namespace LayoutKeeper.Core;

/// <summary>
/// Zone logic for a window being dragged: which zone the pointer is over, which divider a
/// resize moves, where that divider may go, and the largest empty gap between windows.
/// </summary>
public static class LiveZones
{
    /// <summary>Whether dragging snaps to zones on this screen without holding Shift.</summary>
    public static bool SnapsWithoutShift(Layout layout, string monitorDeviceName)
    {
        var setup = ScreenWizard.SetupOf(layout, monitorDeviceName);
        return setup is not null && setup.Snap && !setup.Locked && setup.Grid is not null;
    }

    /// <summary>
    /// Whether any screen of the layout snaps to zones without holding Shift.
    /// </summary>
    public static bool AnySnapsWithoutShift(Layout layout) =>
        layout.Grids.Any(g => g is not null && g.Snap && !g.Locked && g.Grid is not null);

    /// <summary>
    /// Whether dragging with Shift held snaps to zones on this screen: any unlocked screen with a grid.
    /// </summary>
    public static bool SnapsWithShift(Layout layout, string monitorDeviceName)
    {
        var setup = ScreenWizard.SetupOf(layout, monitorDeviceName);
        return setup is not null && !setup.Locked && setup.Grid is not null;
    }

    public static bool AnySnapsWithShift(Layout layout) => layout.Grids.Any(g => g is not null && !g.Locked && g.Grid is not null);

    /// <summary>The zone the point is inside, judged the same way the snapper judges where a window is.</summary>
    public static int? ZoneAt(ScreenGrid grid, Rect workArea, int gap, int x, int y)
    {
        for (int i = 0; i < grid.Zones.Count; i++)
        {
            // Zones are tested in order, so where rectangles overlap the lower index wins.
            var r = ScreenWizard.ZoneRect(workArea, grid, grid.Zones[i], gap);
            // Left and top are inclusive and right and bottom exclusive, so a point on a shared
            // edge belongs to just one zone.
            if (x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom) return i;
        }
        return null;
    }

    /// <summary>
    /// The zone whose rectangle matches <paramref name="frame"/> within <paramref name="slack"/>
    /// pixels on every edge, or null when none does.
    /// </summary>
    /// <param name="grid">The grid.</param>
    /// <param name="workArea">The grid's work area.</param>
    /// <param name="gap">The gap between zones in pixels.</param>
    /// <param name="frame">The frame.</param>
    /// <param name="slack">The slack.</param>
    public static int? ZoneOf(ScreenGrid grid, Rect workArea, int gap, Rect frame, int slack)
    {
        for (int i = 0; i < grid.Zones.Count; i++)
        {
            var r = ScreenWizard.ZoneRect(workArea, grid, grid.Zones[i], gap);
            if (Math.Abs(r.Left - frame.Left) <= slack && Math.Abs(r.Top - frame.Top) <= slack
                && Math.Abs(r.Right - frame.Right) <= slack && Math.Abs(r.Bottom - frame.Bottom) <= slack)
                return i;
        }
        return null;
    }

    /// <summary>
    /// The zone a window matches while it's resized rather than moved: the edge being dragged is
    /// left out, and the other three must match within the slack.
    /// </summary>
    public static int? ZoneOfResizing(ScreenGrid grid, Rect workArea, int gap, Rect frame, int slack,
        bool vertical, bool farSide)
    {
        bool Near(int a, int g) => Math.Abs(a - g) <= slack;

        for (int i = 0; i < grid.Zones.Count; i++)
        {
            var z = ScreenWizard.ZoneRect(workArea, grid, grid.Zones[i], gap);

            // The dragged edge always counts as matching: a vertical resize on the near side skips
            // the left edge, on the far side the right.
            bool left = vertical && !farSide || Near(z.Left, frame.Left);
            bool right = vertical && farSide || Near(z.Right, frame.Right);
            bool top = !vertical && !farSide || Near(z.Top, frame.Top);
            bool bottom = !vertical && farSide || Near(z.Bottom, frame.Bottom);

            if (left && right && top && bottom) return i;
        }
        return null;
    }

    /// <summary>
    /// The largest rectangle with no window in it that covers the point, or null when the point is
    /// in a window or outside the work area.
    ///
    /// Every such rectangle's edge lies along an edge of some window or of the work area - grow it
    /// until it stops being empty and the edge that stopped it is one of them - so it's taken from
    /// those edges rather than searched for over pixels.
    /// </summary>
    /// <param name="workArea">The work area.</param>
    /// <param name="windows">The windows.</param>
    /// <param name="x">The x coordinate.</param>
    /// <param name="y">The y coordinate.</param>
    public static Rect? LargestGap(Rect workArea, IReadOnlyList<Rect> windows, int x, int y)
    {
        // The right and bottom edges are exclusive, matching ZoneAt.
        if (x < workArea.Left || x >= workArea.Right || y < workArea.Top || y >= workArea.Bottom) return null;

        // Clipped to the area first, with the ones that don't reach into it dropped outright.
        var rects = windows
            .Select(w => Clip(w, workArea))
            .Where(w => w.Width > 0 && w.Height > 0)
            .ToList();
        // A point inside any window has no gap, even where windows overlap.
        if (rects.Any(w => x >= w.Left && x < w.Right && y >= w.Top && y < w.Bottom)) return null;

        var xs = rects.SelectMany(w => new[] { w.Left, w.Right }).Append(workArea.Left).Append(workArea.Right)
            .Distinct().ToList();
        var ys = rects.SelectMany(w => new[] { w.Top, w.Bottom }).Append(workArea.Top).Append(workArea.Bottom)
            .Distinct().ToList();

        // Only edges at or left of the point can be a left side, and only those strictly right of
        // it a right side, so every candidate contains the point.
        var lefts = xs.Where(v => v <= x).ToList();
        var rights = xs.Where(v => v > x).ToList();
        var tops = ys.Where(v => v <= y).ToList();
        var bottoms = ys.Where(v => v > y).ToList();

        Rect? best = null;
        long bestArea = 0;
        foreach (var left in lefts)
        foreach (var right in rights)
        foreach (var top in tops)
        foreach (var bottom in bottoms)
        {
            // The area is taken as a long so large work areas can't overflow int.
            var area = (long)(right - left) * (bottom - top);
            // Checking the area before the emptiness test skips the costlier overlap scan for
            // candidates that can't win; ties keep the first found.
            if (area <= bestArea) continue;
            // The overlap test is strict, so a gap may touch a window edge without counting as
            // covered.
            if (rects.Any(w => w.Left < right && w.Right > left && w.Top < bottom && w.Bottom > top)) continue;
            best = new Rect(left, top, right, bottom);
            bestArea = area;
        }
        return best;
    }

    /// <summary>Cuts a window to the area it's being measured against.</summary>
    private static Rect Clip(Rect r, Rect to) => new(
            Math.Max(r.Left, to.Left), Math.Max(r.Top, to.Top), Math.Min(r.Right, to.Right), Math.Min(r.Bottom, to.Bottom));

    /// <summary>
    /// The divider on the edge the resize is moving. Outer edges have none.
    /// </summary>
    /// <param name="grid">The grid.</param>
    /// <param name="zone">The zone.</param>
    /// <param name="vertical">Whether vertical.</param>
    /// <param name="farSide">Whether far side.</param>
    public static Divider? DividerOf(ScreenGrid grid, Zone zone, bool vertical, bool farSide)
    {
        if (vertical)
        {
            var c = farSide ? zone.Col + zone.ColSpan : zone.Col;
            // Edge 0 and edge Cols are the outer borders of the grid, so a zone touching them
            // gives no divider.
            return c <= 0 || c >= grid.Cols ? null : new Divider(true, c);
        }
        var r = farSide ? zone.Row + zone.RowSpan : zone.Row;
        return r <= 0 || r >= grid.Rows ? null : new Divider(false, r);
    }

    /// <summary>
    /// The grid with <paramref name="divider"/> moved to <paramref name="fraction"/>. Without push
    /// it stays between its neighbours' minimums; with push the zones beyond are squeezed to make room.
    /// </summary>
    /// <param name="grid">The grid.</param>
    /// <param name="divider">The divider.</param>
    /// <param name="fraction">The fraction.</param>
    /// <param name="minimum">The minimum.</param>
    /// <param name="push">Whether push.</param>
    public static ScreenGrid MoveDivider(ScreenGrid grid, Divider divider, double fraction,
        IReadOnlyList<double>? minimum = null, bool push = false)
    {
        int count = divider.Vertical ? grid.Cols : grid.Rows;

        // The outermost edges aren't draggable, so those dividers don't exist.
        if (divider.Index <= 0 || divider.Index >= count) return grid;

        var edges = Enumerable.Range(0, count + 1)
            .Select(i => divider.Vertical ? grid.ColumnEdge(i) : grid.RowEdge(i)).ToArray();

        // Without push, a divider with no room between its neighbours' minimums stays where it is.
        if (!push)
        {
            // Without push, the divider may move only between its neighbours, each side keeping at
            // least its minimum.
            double lower = edges[divider.Index - 1] + Gap(divider.Index - 1);
            double upper = edges[divider.Index + 1] - Gap(divider.Index);
            // When the neighbours are closer together than the two minimums combined, there's no
            // valid position and the grid is returned unchanged.
            if (lower > upper) return grid;
            edges[divider.Index] = Math.Clamp(fraction, lower, upper);
            // Sizes are rebuilt from the edges, so only the two columns (or rows) beside the
            // divider change.
            var sizes = Enumerable.Range(0, count).Select(i => edges[i + 1] - edges[i]).ToList();
            return divider.Vertical ? grid with { ColumnFractions = sizes } : grid with { RowFractions = sizes };
        }

        return Pushed(grid, divider, fraction, edges, Gap);

        double Gap(int i)
        {
            // Without a minimum for an index the floor is 0.05 of the work area, and any given
            // minimum is raised to at least 0.01.
            if (minimum is null || i >= minimum.Count) return GridBuilder.MinZoneFraction;
            return Math.Max(0.01, minimum[i]);
        }
    }

    /// <summary>
    /// The division with <paramref name="divider"/> at <paramref name="fraction"/>, the zones on
    /// each side resized to share what's left there, none below its minimum.
    /// </summary>
    private static ScreenGrid Pushed(ScreenGrid grid, Divider divider, double fraction, double[] edges,
        Func<int, double> min)
    {
        int count = edges.Length - 1;
        int index = divider.Index;

        // The floor is where every column before the divider sits at its minimum; the ceiling
        // likewise for those after it, e.g. 3 columns of minimum 0.05 put the floor at 0.15.
        double floor = edges[0] + Enumerable.Range(0, index).Sum(min);
        double ceiling = edges[count] - Enumerable.Range(index, count - index).Sum(min);

        // When the minimums can't all fit, nothing moves.
        if (floor > ceiling) return grid;
        double at = Math.Clamp(fraction, floor, ceiling);

        var sizes = Enumerable.Range(0, count).Select(i => edges[i + 1] - edges[i]).ToArray();

        // Each side is shared separately, so the sizes on each side still add up to the span
        // between the outer edge and the new divider position.
        Share(sizes, 0, index, at - edges[0]);
        Share(sizes, index, count, edges[count] - at);

        var result = sizes.ToList();
        return divider.Vertical ? grid with { ColumnFractions = result } : grid with { RowFractions = result };

        // Gives one side's space to its zones in proportion to their sizes. Zones that fall below
        // their minimum are pinned to it and the rest is shared again among the others.
        void Share(double[] sizes, int from, int to, double total)
        {
            var fixedAt = new bool[sizes.Length];
            // Each round pins at least one more zone or stops, so one more round than there are
            // zones is always enough.
            for (int round = 0; round < to - from + 1; round++)
            {
                var free = Enumerable.Range(from, to - from).Where(i => !fixedAt[i]).ToList();
                double left = total - Enumerable.Range(from, to - from).Where(i => fixedAt[i])
                    .Sum(i => sizes[i]);
                var was = free.Sum(i => sizes[i]);
                foreach (var i in free)
                    sizes[i] = was > 0 ? sizes[i] * left / was : left / free.Count;

                var taken = free.Where(i => sizes[i] < min(i)).ToList();
                if (taken.Count == 0) return;
                foreach (var i in taken)
                {
                    sizes[i] = min(i);
                    fixedAt[i] = true;
                }
            }
        }
    }

    /// <summary>
    /// The smallest each column (or row) is allowed to be, as a fraction of the work area.
    /// <paramref name="need"/> gives the size in pixels of the window each zone would be given,
    /// or nothing for a zone nothing is going into; <paramref name="taken"/> names the zones that
    /// are held for windows, which then only need a sliver by default.
    /// </summary>
    /// <param name="grid">The grid.</param>
    /// <param name="workArea">The grid's work area.</param>
    /// <param name="vertical">Whether vertical.</param>
    /// <param name="need">The need.</param>
    /// <param name="taken">The taken.</param>
    public static IReadOnlyList<double> Minimums(ScreenGrid grid, Rect workArea, bool vertical,
        Func<int, (int W, int H)?> need, Func<int, bool>? taken = null)
    {
        int count = vertical ? grid.Cols : grid.Rows;
        // The length is at least 1 pixel so an empty work area can't divide by zero.
        double length = Math.Max(1, vertical ? workArea.Width : workArea.Height);

        // With held zones the default is a sliver; those zones get 120 pixels shared over their span.
        var min = Enumerable.Repeat(taken is null ? 120.0 / length : 8 / length, count)
            .ToArray();
        if (taken is not null)
            for (int z = 0; z < grid.Zones.Count; z++)
                if (taken(z))
                {
                    var zone = grid.Zones[z];
                    int at = vertical ? zone.Col : zone.Row;
                    var span = vertical ? zone.ColSpan : zone.RowSpan;
                    for (int i = at; i < at + span && i < count; i++)
                        min[i] = Math.Max(min[i], 120.0 / length / span);
                }

        // A zone a window is going into needs the window's own size, shared equally over the
        // columns (or rows) it spans.
        for (int z = 0; z < grid.Zones.Count; z++)
        {
            var w = need(z);
            if (w is not { } needed) continue;
            var zone = grid.Zones[z];
            int start = vertical ? zone.Col : zone.Row;
            var span = vertical ? zone.ColSpan : zone.RowSpan;
            int pixels = vertical ? needed.W : needed.H;
            // The bound on count keeps a zone reaching past the grid from writing outside the
            // array.
            for (int i = start; i < start + span && i < count; i++)
                min[i] = Math.Max(min[i], (double)pixels / span / length);
        }

        return min;
    }

    /// <summary>
    /// The layout with the dragged window put in <paramref name="zone"/> on <paramref name="monitor"/>.
    /// A window already in that zone takes the place the incoming one had and comes back as
    /// <paramref name="moved"/>.
    /// </summary>
    /// <param name="layout">The layout.</param>
    /// <param name="saved">The saved.</param>
    /// <param name="dragged">The dragged.</param>
    /// <param name="monitor">The monitor.</param>
    /// <param name="zone">The zone.</param>
    /// <param name="moved">When the method returns, receives the moved.</param>
    public static Layout? Snap(Layout layout, WindowSnapshot? saved, WindowSnapshot dragged,
        MonitorSnapshot monitor, int zone, out WindowSnapshot? moved)
    {
        moved = null;
        var windows = layout.Windows.ToList();

        // The saved entry of the dragged window itself is never treated as the occupant, so
        // dropping a window back into its own zone swaps nothing.
        var occupant = windows.FirstOrDefault(w =>
            !ReferenceEquals(w, saved) && w.Zone == zone
            && string.Equals(w.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase));

        // An already saved window keeps its saved details; a window new to the layout takes the
        // dragged snapshot.
        var incoming = saved ?? dragged;

        if (occupant is not null)
        {
            int at = windows.IndexOf(occupant);
            bool sameScreen = string.Equals(incoming.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase);
            // The occupant takes the incoming window's old place and is made normal, since it
            // lands in bounds meant for a plain window.
            windows[at] = occupant with
            {
                // Crossing screens it takes only the bounds, not the zone.
                Zone = sameScreen ? incoming.Zone : null,
                MonitorDeviceName = incoming.MonitorDeviceName,
                NormalBounds = incoming.NormalBounds,
                State = WindowState.Normal,
                RestoreToMaximized = false,
            };
            moved = windows[at];
        }

        var placed = incoming with
        {
            Zone = zone,
            MonitorDeviceName = monitor.DeviceName,
            State = WindowState.Normal,
            RestoreToMaximized = false,
        };
        // A saved window is replaced where it was, keeping the list order; a new one goes at the
        // end.
        if (saved is not null)
            windows[windows.IndexOf(saved)] = placed;
        else
            windows.Add(placed);

        return layout with { Windows = windows };
    }
}
