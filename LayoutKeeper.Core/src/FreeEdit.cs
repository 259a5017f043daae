namespace LayoutKeeper.Core;

/// <summary>
/// Moving and sizing a free window (one in no zone) by its edges, in screen pixels. The dragged
/// sides follow the pointer, snap to the work area's and the other windows' edges when within
/// <c>pad</c> pixels, stay inside the work area, and never make a window smaller than its minimum.
/// Windows touching a dragged side can follow it, growing or shrinking with it. Pure.
/// </summary>
public static class FreeEdit
{
    /// <summary>The sides of a window a drag moves; all four move the whole window.</summary>
    [Flags]
    public enum Sides
    {
        Left = 1,
        Top = 2,
        Right = 4,
        Bottom = 8,
    }

    /// <summary>The smallest a window is made, in pixels, when it has no larger minimum.</summary>
    public const int Floor = 120;

    /// <summary>How far apart, in pixels, two edges may be and still touch.</summary>
    private const int Near = 4;

    private const Sides All = Sides.Left | Sides.Top | Sides.Right | Sides.Bottom;

    /// <summary>
    /// The other windows that touch the given sides of <paramref name="start"/>, each with its own side
    /// that faces them: a window just right of a dragged right side touches with its left side. A
    /// window touching two dragged sides is listed once for each.
    /// </summary>
    public static IReadOnlyList<(int Index, Sides Sides)> Touching(Rect start, Sides sides, IReadOnlyList<Rect> others)
    {
        var touch = new List<(int Index, Sides Sides)>();
        for (var i = 0; i < others.Count; i++)
        {
            var o = others[i];
            // Beside it means sharing some of its height; above or below, some of its width.
            var beside = o.Top < start.Bottom && o.Bottom > start.Top;
            var above = o.Left < start.Right && o.Right > start.Left;
            if (sides.HasFlag(Sides.Right) && beside && Math.Abs(o.Left - start.Right) <= Near) touch.Add((i, Sides.Left));
            if (sides.HasFlag(Sides.Left) && beside && Math.Abs(o.Right - start.Left) <= Near) touch.Add((i, Sides.Right));
            if (sides.HasFlag(Sides.Bottom) && above && Math.Abs(o.Top - start.Bottom) <= Near) touch.Add((i, Sides.Top));
            if (sides.HasFlag(Sides.Top) && above && Math.Abs(o.Bottom - start.Top) <= Near) touch.Add((i, Sides.Bottom));
        }
        return touch;
    }

    /// <summary>
    /// Where the window ends up when its <paramref name="sides"/> are dragged by
    /// <paramref name="dx"/>, <paramref name="dy"/>. <paramref name="clamped"/> says a minimum held it back.
    /// </summary>
    public static Rect Apply(Rect start, Sides sides, int dx, int dy, Rect workArea, (int W, int H) minimum,
        IReadOnlyList<Rect> others, int pad, out bool clamped) =>
        ApplyWithNeighbours(start, sides, dx, dy, workArea, minimum, others, [], [], pad, out clamped, out _, out _);

    /// <summary>
    /// As <see cref="Apply"/>, with the <paramref name="touch"/>ing windows following the dragged sides
    /// at the distance they had, each kept at its own minimum (never under <see cref="Floor"/>).
    /// <paramref name="rects"/> are where all the other windows end up; <paramref name="stopped"/> is
    /// the one whose minimum held the drag back, if any.
    /// </summary>
    public static Rect ApplyWithNeighbours(Rect start, Sides sides, int dx, int dy, Rect workArea, (int W, int H) minimum,
        IReadOnlyList<Rect> others, IReadOnlyList<(int MinW, int MinH)> otherMinimums,
        IReadOnlyList<(int Index, Sides Sides)> touch, int pad, out bool clamped, out Rect[] rects, out int? stopped)
    {
        clamped = false;
        stopped = null;
        rects = [.. others];
        if (sides == All)
        {
            // A move keeps the size: the nearest edge within reach snaps, then the window is kept
            // inside the work area.
            var x = start.Left + dx;
            var y = start.Top + dy;
            x += Snap([x, x + start.Width], [workArea.Left, workArea.Right, .. others.SelectMany(o => new[] { o.Left, o.Right })], pad);
            y += Snap([y, y + start.Height], [workArea.Top, workArea.Bottom, .. others.SelectMany(o => new[] { o.Top, o.Bottom })], pad);
            x = Math.Clamp(x, workArea.Left, Math.Max(workArea.Left, workArea.Right - start.Width));
            y = Math.Clamp(y, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - start.Height));
            return new Rect(x, y, x + start.Width, y + start.Height);
        }

        var followers = touch.Select(t => t.Index).ToHashSet();
        var (left, right) = Axis(start.Left, start.Right, sides.HasFlag(Sides.Left), sides.HasFlag(Sides.Right), dx,
            workArea.Left, workArea.Right, minimum.W, pad,
            [.. others.Where((_, i) => !followers.Contains(i)).SelectMany(o => new[] { o.Left, o.Right })],
            [.. touch.Where(t => t.Sides is Sides.Left or Sides.Right)
                .Select(t => (t.Index, others[t.Index].Left, others[t.Index].Right, otherMinimums[t.Index].MinW, t.Sides == Sides.Right))],
            ref clamped, ref stopped);
        var (top, bottom) = Axis(start.Top, start.Bottom, sides.HasFlag(Sides.Top), sides.HasFlag(Sides.Bottom), dy,
            workArea.Top, workArea.Bottom, minimum.H, pad,
            [.. others.Where((_, i) => !followers.Contains(i)).SelectMany(o => new[] { o.Top, o.Bottom })],
            [.. touch.Where(t => t.Sides is Sides.Top or Sides.Bottom)
                .Select(t => (t.Index, others[t.Index].Top, others[t.Index].Bottom, otherMinimums[t.Index].MinH, t.Sides == Sides.Bottom))],
            ref clamped, ref stopped);

        // Each follower's facing side keeps the distance it had from the side it touches.
        foreach (var (i, side) in touch)
            rects[i] = side switch
            {
                Sides.Left => rects[i] with { Left = right + others[i].Left - start.Right },
                Sides.Right => rects[i] with { Right = left - (start.Left - others[i].Right) },
                Sides.Top => rects[i] with { Top = bottom + others[i].Top - start.Bottom },
                _ => rects[i] with { Bottom = top - (start.Top - others[i].Bottom) },
            };
        return new Rect(left, top, right, bottom);
    }

    /// <summary>
    /// One axis of a resize. A dragged edge follows the pointer and snaps to a line, then is held
    /// inside the area, by each follower's minimum and last by the window's own. A follower before
    /// the window faces its low edge; one after it, its high edge.
    /// </summary>
    private static (int Low, int High) Axis(int low, int high, bool moveLow, bool moveHigh, int delta,
        int areaLow, int areaHigh, int minimum, int pad, List<int> lines,
        List<(int Index, int Low, int High, int Minimum, bool Before)> followers, ref bool clamped, ref int? stopped)
    {
        lines.Add(areaLow);
        lines.Add(areaHigh);
        // A window already smaller than its minimum is not made to jump; it just can't get smaller.
        var least = Math.Min(high - low, Math.Max(Floor, minimum));
        if (moveHigh)
        {
            var edge = Math.Min(areaHigh, high + delta + Snap([high + delta], lines, pad));
            foreach (var f in followers.Where(f => !f.Before))
            {
                var limit = f.High - Math.Min(f.High - f.Low, Math.Max(Floor, f.Minimum)) - (f.Low - high);
                if (edge > limit) { edge = limit; stopped = f.Index; clamped = true; }
            }
            if (edge < low + least) { edge = low + least; clamped = true; }
            high = edge;
        }
        if (moveLow)
        {
            var edge = Math.Max(areaLow, low + delta + Snap([low + delta], lines, pad));
            foreach (var f in followers.Where(f => f.Before))
            {
                var limit = f.Low + Math.Min(f.High - f.Low, Math.Max(Floor, f.Minimum)) + (low - f.High);
                if (edge < limit) { edge = limit; stopped = f.Index; clamped = true; }
            }
            if (edge > high - least) { edge = high - least; clamped = true; }
            low = edge;
        }
        return (low, high);
    }

    /// <summary>The shortest shift, within <paramref name="pad"/>, that puts one of the edges on a
    /// line; 0 when none is that near.</summary>
    private static int Snap(IReadOnlyList<int> edges, IReadOnlyList<int> lines, int pad) =>
        edges.SelectMany(e => lines.Select(l => l - e)).Where(d => Math.Abs(d) <= pad)
             .OrderBy(d => Math.Abs(d)).FirstOrDefault();
}
