namespace LayoutKeeper.Core.Strip;

/// <summary>
/// The maths behind the window strip and the layout canvas.
///
/// Everything here is pure. There are no screens, no windows and no threads in
/// the code, which is what lets it be tested plainly:
/// a test gives it a rectangle and an edge and compares the answer.
/// </summary>
public static class StripMath
{
    /// <summary>The thinnest the short side may be: 10% of the screen.</summary>
    public const double MinThickness = 0.1;

    /// <summary>The thickest it may be, so it can never eat the work space.</summary>
    public const double MaxThickness = 0.4;

    /// <summary>The default: 14% of the screen's short side.</summary>
    public const double DefaultThickness = 0.14;

    /// <summary>The narrowest anything is allowed to be shaped, so a tall monitor can't turn the previews into a sliver.</summary>
    public const double MinAspect = 0.75;

    /// <summary>The widest, so a very wide monitor can't turn them into a banner.</summary>
    public const double MaxAspect = 2.1;

    /// <summary>How close to an edge, as a share of the work area, counts as "near".</summary>
    public const double SnapZone = 0.16;

    /// <summary>How much of the work area the floating bar spans.</summary>
    public const double FloatingWidth = 0.62;

    /// <summary>The sliver a strip leaves behind when hidden, in pixels — room to catch the mouse again.</summary>
    public const int HiddenLine = 3;

    /// <summary>
    /// The pinned thickness at 100% scale, in pixels.
    /// </summary>
    public const int FixedThicknessAt100 = 108;

    /// <summary>
    /// Keeps a thickness inside the allowed range for a screen of this height.
    /// </summary>
    public static int ClampThickness(int pixels, int screenHeight)
    {
        // Both bounds are rounded to whole pixels, so the range can differ by one pixel from the
        // exact share of the height.
        int low = (int)Math.Round(screenHeight * MinThickness);
        int high = (int)Math.Round(screenHeight * MaxThickness);
        // Math.Clamp throws when its minimum is above its maximum, and a negative height makes low
        // larger than high, so the upper bound is never allowed below low. For a 1080-pixel screen
        // the range is 108 to 432.
        return Math.Clamp(pixels, low, Math.Max(low, high));
    }

    /// <summary>
    /// Keeps a fraction of the screen's short side inside the allowed range.
    /// </summary>
    public static double ClampFraction(double fraction)
    {
        if (double.IsNaN(fraction) || double.IsInfinity(fraction))
        {
            // NaN and the infinities cannot be clamped meaningfully, so they fall back to the
            // default rather than to either bound.
            return DefaultThickness;
        }

        // For example, 0.05 becomes 0.1, 0.5 becomes 0.4, and 0.2 passes through unchanged.
        return Math.Clamp(fraction, MinThickness, MaxThickness);
    }

    /// <summary>
    /// What the pinned thickness is at this dpi, in pixels — <see
    /// cref="FixedThicknessAt100"/> at 96 dpi, scaled from there and rounded
    /// away from zero. A dpi that is not positive counts as 96.
    /// </summary>
    public static int FixedThickness(int dpi) =>
        (int)Math.Round(FixedThicknessAt100 * (dpi > 0 ? dpi : 96) / 96d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Turns a stored fraction back into pixels for today's screen. Clamping here
    /// as well means a setting that somehow got out of range can't make a sliver or
    /// swallow the work space.
    /// </summary>
    public static int ThicknessFor(double fraction, int screenHeight) =>
        ClampThickness((int)Math.Round(ClampFraction(fraction) * screenHeight), screenHeight);

    /// <summary>
    /// How wide a window's preview is, for a strip that is <paramref name="height"/>
    /// pixels tall. This is one source of truth for the aspect number: every caller
    /// that needs to shape a box to thumbnails asks here rather than re-deriving it,
    /// so one change of aspect or clamp reshapes them all. See <see cref="Aspect"/>.
    /// </summary>
    public static int PreviewWidth(int height, int sourceWidth, int sourceHeight) =>
        (int)Math.Round(height * Aspect(sourceWidth, sourceHeight));

    /// <summary>
    /// What a preview is shaped to, as a width over height: the source window's own
    /// shape clamped between <see cref="MinAspect"/> and <see cref="MaxAspect"/>,
    /// or 8 by 5 when the shape isn't known yet.
    /// </summary>
    public static double Aspect(int width, int height) =>
        width > 0 && height > 0
            ? Math.Clamp(width / (double)height, MinAspect, MaxAspect)
            : 1.6;

    /// <summary>
    /// The height a preview wants for <paramref name="width"/> pixels wide — the
    /// other half of <see cref="PreviewWidth"/>.
    /// </summary>
    public static int PreviewHeight(int width, int sourceWidth, int sourceHeight) =>
        (int)Math.Round(width / Aspect(sourceWidth, sourceHeight));

    /// <summary>True for the two edges whose strip runs across the top or bottom.</summary>
    public static bool IsVertical(StripEdge edge) =>
        edge is StripEdge.Top or StripEdge.Bottom;

    /// <summary>
    /// Works out which edge the cursor is near, or that it is near none.
    ///
    /// <paramref name="screen"/> is the monitor the strip would snap to. Each edge is
    /// measured as a share of that monitor: the fraction of its height for Top and
    /// Bottom, of its width for Left and Right, so "near" means the same distance
    /// wherever the monitor is.
    ///
    /// The nearest wins, and near means within <paramref name="zone"/>.
    ///
    /// Coordinates on a virtual desktop mean a monitor on the left has negative X, so
    /// the distances are measured from that monitor's own edges.
    /// </summary>
    public static StripEdge SnapEdge(int x, int y, Rect screen, double zone = SnapZone)
    {
        // A monitor with no size would divide by zero below, so it never snaps.
        if (screen.Width <= 0 || screen.Height <= 0)
        {
            return StripEdge.Floating;
        }

        // A cursor a hair past an edge (up to 1% of the monitor's side) still counts, so a drag
        // that ran straight off the side is not lost.
        var edges = new[]
        {
            (Edge: StripEdge.Bottom, Distance: (double)(screen.Bottom - y) / screen.Height),
            (Edge: StripEdge.Top, Distance: (double)(y - screen.Top) / screen.Height),
            (Edge: StripEdge.Left, Distance: (double)(x - screen.Left) / screen.Width),
            (Edge: StripEdge.Right, Distance: (double)(screen.Right - x) / screen.Width),
        };

        // The bottom edge is the winner when two are tied, because OrderBy is stable and
        // Bottom is listed first.
        var near = edges.Where(candidate => candidate.Distance >= -0.01 && candidate.Distance <= zone)
                        .OrderBy(candidate => candidate.Distance).ToList();
        return near.Count > 0 ? near[0].Edge : StripEdge.Floating;
    }

    /// <summary>
    /// The four catch zones for a monitor, in the order <see cref="SnapEdge"/>
    /// prefers them: bottom, top, left, right.
    ///
    /// Each zone lies inside the monitor along its edge; the side zones stop where
    /// the top and bottom bands begin, and those leave the corners to the sides.
    /// </summary>
    public static IReadOnlyList<(StripEdge Edge, Rect Zone)> SnapZones(Rect screen, double zone = SnapZone)
    {
        // The top and bottom bands are measured from the height and the side bands from the width.
        // On a 1920 by 1080 monitor with a zone of 0.16, the band is 173 pixels and the side width
        // is 307 pixels.
        int band = (int)Math.Round(screen.Height * zone);
        int end = (int)Math.Round(screen.Width * zone);

        // The list order matches the tie order in SnapEdge, bottom first. Callers that walk the
        // zones in order therefore agree with it.
        return
        [
            (StripEdge.Bottom, new Rect(screen.Left + end, screen.Bottom - band, screen.Right - end, screen.Bottom)),
            (StripEdge.Top, new Rect(screen.Left + end, screen.Top, screen.Right - end, screen.Top + band)),
            (StripEdge.Left, new Rect(screen.Left, screen.Top + band, screen.Left + end, screen.Bottom - band)),
            (StripEdge.Right, new Rect(screen.Right - end, screen.Top + band, screen.Right, screen.Bottom - band)),
        ];
    }

    /// <summary>
    /// The strip as it sits along an edge — spanning the whole edge, so its inner
    /// side lines up with the box hosting the work space.
    ///
    /// Any edge other than top, left or right, <see cref="StripEdge.Floating"/>
    /// included, gets the bottom.
    /// </summary>
    public static Rect Docked(StripEdge edge, Rect area, int thickness)
    {
        // The default arm catches Bottom, Floating and any other value, so every edge gets a
        // rectangle.
        return edge switch
        {
            StripEdge.Top => new Rect(area.Left, area.Top, area.Right, area.Top + thickness),
            StripEdge.Left => new Rect(area.Left, area.Top, area.Left + thickness, area.Bottom),
            StripEdge.Right => new Rect(area.Right - thickness, area.Top, area.Right, area.Bottom),
            _ => new Rect(area.Left, area.Bottom - thickness, area.Right, area.Bottom),
        };
    }

    /// <summary>
    /// The floating bar: 62% of the work area wide and as tall as the row.
    ///
    /// <paramref name="centreX"/> and <paramref name="centreY"/> are where its
    /// centre should land. Whatever is asked for, the whole bar stays inside the
    /// work area.
    /// </summary>
    public static Rect Floating(Rect area, int thickness, int centreX, int centreY)
    {
        // On a 1920-pixel work area the bar is 1190 pixels wide.
        int width = (int)Math.Round(area.Width * FloatingWidth);
        // Math.Max keeps Clamp's bounds ordered when the bar is wider than the area. In that case
        // the bar is pinned to the area's left edge instead of throwing.
        int left = Math.Clamp(centreX - (width / 2), area.Left, Math.Max(area.Left, area.Right - width));
        // The same guard applies vertically, for a row taller than the work area.
        int top = Math.Clamp(centreY - (thickness / 2), area.Top, Math.Max(area.Top, area.Bottom - thickness));
        return new Rect(left, top, left + width, top + thickness);
    }

    /// <summary>
    /// The strip pulled back against an edge, leaving only a hairline — the window
    /// is still there for the mouse, but it no longer takes up the desktop.
    /// </summary>
    public static Rect Hidden(StripEdge edge, Rect shown, int line = HiddenLine) => edge switch
    {
        StripEdge.Top => shown with { Bottom = shown.Top + line },
        StripEdge.Left => shown with { Right = shown.Left + line },
        StripEdge.Right => shown with { Left = shown.Right - line },
        StripEdge.Bottom => shown with { Top = shown.Bottom - line },
        _ => shown,
    };

    /// <summary>True if the rectangle fits on one monitor.</summary>
    public static bool Inside(Rect r, Rect monitor) =>
        r.Left >= monitor.Left && r.Top >= monitor.Top && r.Right <= monitor.Right && r.Bottom <= monitor.Bottom;

    /// <summary>
    /// The thickness a drag is asking for: how far the cursor has come from the
    /// strip's own edge, in pixels.
    ///
    /// <para>
    /// Measured from the strip's outer edge rather than from the screen's. The
    /// measure depends on the edge's own orientation, so each side gets its own
    /// expression.
    /// </para>
    /// </summary>
    public static int ThicknessFromDrag(StripEdge edge, Rect strip, int x, int y) => edge switch
    {
        StripEdge.Top => y - strip.Top,
        StripEdge.Left => x - strip.Left,
        StripEdge.Right => strip.Right - x,
        StripEdge.Floating => strip.Bottom - y,
        _ => strip.Bottom - y,
    };

    /// <summary>
    /// The area the work host fills once the strip is out of the way.
    ///
    /// When the strip reserves its own space, it already sits outside the work
    /// area and the whole work area stands. <paramref name="stripReservesSpace"/>
    /// says whether that is what happened.
    ///
    /// When it covers the area instead, the host stops at the strip's inner edge.
    ///
    /// Floating never reserves space, so it asks for the whole area too.
    /// </summary>
    public static Rect FillArea(Rect workArea, StripEdge edge, Rect strip, bool stripReservesSpace)
    {
        // The check comes before the switch, so a floating strip never trims the host, whatever
        // its rectangle is.
        if (stripReservesSpace || edge == StripEdge.Floating)
        {
            return workArea;
        }

        // Max and Min keep the host inside the work area even when the strip lies partly outside
        // it.
        return edge switch
        {
            StripEdge.Top => workArea with { Top = Math.Max(workArea.Top, strip.Bottom) },
            StripEdge.Left => workArea with { Left = Math.Max(workArea.Left, strip.Right) },
            StripEdge.Right => workArea with { Right = Math.Min(workArea.Right, strip.Left) },
            _ => workArea with { Bottom = Math.Min(workArea.Bottom, strip.Top) },
        };
    }

    /// <summary>
    /// A minimum-size declaration scaled from 100% (96 dpi) to the screen's
    /// <paramref name="dpi"/>. A minimum nobody declared stays nobody's.
    /// </summary>
    public static (int Width, int Height)? ScaleMinimum((int Width, int Height)? at100, int dpi)
    {
        // The pattern both tests for a value and unpacks it. A missing minimum stays null rather
        // than becoming zero by zero.
        if (at100 is not var (width, height))
        {
            return null;
        }
        // For example, at 144 dpi the scale is 1.5, so a minimum of 500 by 300 becomes 750 by 450.
        double scale = (dpi > 0 ? dpi : 96) / 96d;
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    /// <summary>
    /// A window's box in one screen's coordinates, mapped to where that screen's box
    /// sits in another: the window stands at the same relative spot, scaled by the
    /// ratio of the two areas, and is then kept inside the target area.
    ///
    /// <paramref name="minimum"/> is what the window refuses to shrink below; the
    /// box is raised to it, but never beyond the target area.
    ///
    /// When the source area has no size, the window is centred in the target at
    /// its own size.
    /// </summary>
    public static Rect MapToScreen(Rect frame, Rect fromArea, Rect toArea,
        (int Width, int Height)? minimum = null)
    {
        // A source with no width or height would divide by zero when scaling, so centring at the
        // window's own size is used instead.
        if (fromArea.Width <= 0 || fromArea.Height <= 0)
        {
            return CentredIn(toArea, frame.Width, frame.Height, minimum);
        }

        // Double throughout, so position and size are scaled by the same factors before rounding.
        var sizeScale = toArea.Width / (double)fromArea.Width;
        // Width and height are scaled separately, so moving between screens of different shapes
        // stretches the box. For example, from 1920 by 1080 to 2560 by 1440, both factors are
        // 1.333.
        var verticalScale = toArea.Height / (double)fromArea.Height;
        // The offset from the source area's corner is scaled, not the absolute coordinate. This
        // keeps screens with negative origins mapping correctly.
        int left = toArea.Left + (int)Math.Round((frame.Left - fromArea.Left) * sizeScale);
        int top = toArea.Top + (int)Math.Round((frame.Top - fromArea.Top) * verticalScale);
        int width = (int)Math.Round(frame.Width * sizeScale);
        int height = (int)Math.Round(frame.Height * verticalScale);
        // Fit raises the box to the minimum and pulls it back inside the target, so rounding or a
        // large minimum cannot push it off the screen.
        return Fit(left, top, width, height, toArea, minimum);
    }

    /// <summary>
    /// A box of this size with its centre where asked, raised to the window's
    /// minimum, bounded by the area and kept inside it.
    /// </summary>
    public static Rect CentredAt(int x, int y, int width, int height, Rect area,
        (int Width, int Height)? minimum = null)
    {
        // Raised to the window's minimum and bounded by the work area like everything else.
        var size = Size(width, height, area, minimum);
        int w = size.Width;
        int h = size.Height;
        // Fit applies Size again. That does no harm, because a size already raised and bounded
        // comes out the same. Halving with integer division puts an odd extra pixel to the right
        // and bottom.
        return Fit(x - w / 2, y - h / 2, w, h, area, minimum);
    }

    /// <summary>
    /// Fits a laid-out box into a work area: untouched when it meets the minimum
    /// (or no minimum was declared), otherwise handed to
    /// <see cref="ScreenWizard.OversizedSpot"/> at the larger of the box and the minimum.
    /// </summary>
    public static Rect FitBox(Rect box, Rect area, (int Width, int Height)? minimum = null)
    {
        // No declared minimum, or a box already at least the minimum on both sides, leaves the box
        // exactly as laid out.
        if (minimum is not var (need1, need2) || (need1 <= box.Width && need2 <= box.Height))
        {
            return box;
        }
        // Each side grows only where the minimum asks for more, so a box wider than needed keeps
        // its width.
        return ScreenWizard.OversizedSpot(box,
            Math.Max(box.Width, need1), Math.Max(box.Height, need2), area);
    }

    /// <summary>
    /// The centre uses integer division, so an odd-sized area rounds the centre toward negative
    /// infinity only for negative sums, and down otherwise.
    /// </summary>
    private static Rect CentredIn(Rect area, int width, int height, (int Width, int Height)? minimum) =>
        CentredAt((area.Left + area.Right) / 2, (area.Top + area.Bottom) / 2, width, height, area, minimum);

    /// <summary>
    /// The size a box is laid out as: the size asked for, raised to the minimum
    /// when one was declared, then bounded by the area and never below one pixel.
    /// </summary>
    private static (int Width, int Height) Size(int width, int height, Rect area, (int Width, int Height)? minimum)
    {
        // Raised to the minimum first, then BOUNDED to the area it is placed in.
        int w = Math.Max(width, minimum?.Width ?? 0), h = Math.Max(height, minimum?.Height ?? 0);
        // The bound to the area comes after the minimum, so a minimum larger than the area is cut
        // to the area. Max(1, …) keeps a zero-sized area from producing an empty box.
        return (Math.Max(1, Math.Min(w, area.Width)), Math.Max(1, Math.Min(h, area.Height)));
    }

    /// <summary>The one place every placement stays inside the area it is placed in.</summary>
    private static Rect Fit(int left, int top, int width, int height, Rect area,
        (int Width, int Height)? minimum)
    {
        // The size is settled before clamping the position, because the allowed left and top range
        // depends on it.
        var size = Size(width, height, area, minimum);
        int w = size.Width, h = size.Height;
        // Math.Max keeps the clamp bounds ordered even if the box fills the whole area.
        left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - w));
        top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - h));
        return new Rect(left, top, left + w, top + h);
    }

    /// <summary>
    /// The order windows fill boxes in.
    ///
    /// Windows the strip has not seen come first, in the order given, and windows
    /// it has seen follow them in the strip's order; only as many as there are
    /// boxes are returned.
    /// </summary>
    public static IReadOnlyList<T> AutoFill<T>(IReadOnlyList<(T Window, bool InStrip)> inStripOrder, int boxes) =>
        inStripOrder.Where(w => !w.InStrip).Concat(inStripOrder.Where(w => w.InStrip))
                    .Select(w => w.Window).Take(Math.Max(0, boxes)).ToList();

    /// <summary>
    /// A window list ordered the way the windows stand now: each screen keeps
    /// the windows it recorded that are still on it, in the order they recorded
    /// them, and admits the ones it had not seen at the end.
    ///
    /// <para>
    /// A window that moved to another screen is dropped from the screen that
    /// recorded it, so it is never counted twice.
    /// </para>
    /// </summary>
    public static Dictionary<string, List<T>> Order<T>(IReadOnlyDictionary<string, List<T>> before,
        IReadOnlyList<(T Window, string Screen)> now)
    {
        // This maps each window to the screen it is on now.
        var screenOf = new Dictionary<T, string>();
        foreach (var (window, screen) in now)
        {
            // TryAdd means a window listed twice keeps its first screen, and the duplicate is
            // ignored here.
            screenOf.TryAdd(window, screen);
        }

        // Screen names compare without regard to case. A recorded key differing only in case
        // replaces an earlier one.
        var result = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
        // Every recorded screen stays in the result, even when none of its windows remain and its
        // list ends up empty.
        foreach (var (screen, recorded) in before)
        {
            // Only windows whose current screen is this one survive, in their recorded order. A
            // window that moved, or that has gone, is dropped here.
            result[screen] = recorded.Where(w => screenOf.TryGetValue(w, out var s)
                && string.Equals(s, screen, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // New arrivals are appended in the order they are listed now. A screen never recorded
        // before gets its own list.
        foreach (var (window, screen) in now)
        {
            if (!result.TryGetValue(screen, out var ordered))
            {
                result[screen] = ordered = [];
            }
            // The Contains check stops a window that is already kept, or listed twice, from being
            // added again. It is a linear scan per window.
            if (!ordered.Contains(window))
            {
                ordered.Add(window);
            }
        }
        return result;
    }
}

/// <summary>
/// A bounded record of undoable steps, most recent last.
/// </summary>
public sealed class StripUndo<T>
{
    /// <summary>How many steps are kept. Older ones fall off and stay applied, as before.</summary>
    public const int Steps = 30;

    /// <summary>
    /// The oldest step is at index 0 and the newest at the end.
    /// </summary>
    private readonly List<T> _steps = [];

    /// <summary>How many steps are on record.</summary>
    public int Count => _steps.Count;

    /// <summary>True while there is a step to take back.</summary>
    public bool CanUndo => _steps.Count > 0;

    /// <summary>
    /// Records a step, dropping the oldest when there are already
    /// <see cref="Steps"/> on record.
    /// </summary>
    public void Push(T step)
    {
        // The step is added first and the list trimmed after. The count reaches Steps plus one
        // only for an instant and never stays above Steps.
        _steps.Add(step);
        if (_steps.Count > Steps)
        {
            // Removing at index 0 shifts the whole list, which is cheap at thirty entries.
            _steps.RemoveAt(0);
        }
    }

    /// <summary>
    /// Forgets every step pushed after the first <paramref name="count"/>, without
    /// touching the windows.
    /// </summary>
    public void TrimTo(int count)
    {
        // A negative count, or one at or above the current count, changes nothing.
        if (count >= 0 && count < _steps.Count)
        {
            // This keeps the first count steps, the oldest ones, and removes the newer tail.
            _steps.RemoveRange(count, _steps.Count - count);
        }
    }

    /// <summary>
    /// Takes the most recent step off the record and returns it, or the default
    /// when there is none.
    /// </summary>
    public T? Pop()
    {
        if (_steps.Count == 0)
        {
            // For a value type, default looks like a real step, so check CanUndo before popping.
            return default;
        }

        // The last entry is the most recent step.
        var step = _steps[^1];
        _steps.RemoveAt(_steps.Count - 1);
        return step;
    }
}

/// <summary>
/// The strip's taskbar-style previews.
/// </summary>
public static class StripPreviews
{
    /// <summary>
    /// True when a window's preview has to be taken again: its state changed,
    /// it has no visible size at all, or its size differs from the one the
    /// thumbnail on file was taken at.
    /// </summary>
    public static bool NeedsNewThumbnail(bool stateChanged, (int Width, int Height) registered, (int Width, int Height) now) =>
        stateChanged || now is (0, 0) || registered != now;

    /// <summary>
    /// Which window's still should be taken next, or null when there is nothing
    /// to take.
    ///
    /// Windows with none go first, in list order — unless the last attempt at
    /// one is younger than <paramref name="age"/>, so a window that cannot be
    /// captured is not tried on every pass. Ones with a still refresh
    /// oldest-first once it is older than <paramref name="age"/>.
    /// </summary>
    public static T? NextStill<T>(IReadOnlyList<T> windows,
        Func<T, DateTime?> pictureAt, Func<T, DateTime?> triedAt, DateTime now, TimeSpan age) where T : class =>
        windows.FirstOrDefault(w => pictureAt(w) is null ? triedAt(w) is not { } tried || now - tried > age : false)
        ?? windows.Where(w => pictureAt(w) is { } at ? now - at > age : false).OrderBy(pictureAt).FirstOrDefault();
}

/// <summary>
/// How the spacing between tiles is cut.
///
/// A tile is free to be smaller than its box — the divider sits in the space past
/// it — but never larger, so the margin is cut out of the arrangement BEFORE
/// anything is delivered.
/// </summary>
public static class StripGroups
{
    /// <summary>The grid <paramref name="count"/> windows fill, by the strip's own rule.</summary>
    public static GridShape ShapeForCount(int count) => count switch
    {
        <= 1 => GridShape.Full,
        2 => GridShape.Halves,
        3 => GridShape.Thirds,
        4 => GridShape.Four,
        _ => GridShape.Six,
    };

    /// <summary>The area kept clear of the tiles: the box less the margin that surrounds it.</summary>
    public static Rect Inner(Rect area, int margin)
    {
        // The margin is limited to a quarter of the shorter side, so at least half of each side
        // remains for tiles. For example, a 1000 by 600 box with a margin of 200 uses 150.
        var clear = Math.Clamp(margin, 0, Math.Min(area.Width, area.Height) / 4);
        return new Rect(area.Left + clear, area.Top + clear, area.Right - clear, area.Bottom - clear);
    }

    /// <summary>
    /// The boxes with the gap cut out: each edge of a box that lies inside the
    /// inner area is pulled back by its half of the gap, and edges on the inner
    /// area's border stay, so tiles stop at the same distance from each other.
    /// </summary>
    public static IReadOnlyList<Rect> Spaced(IReadOnlyList<Rect> boxes, Rect inner, int gap)
    {
        if (gap <= 0)
        {
            // A gap of zero or less returns the same list instance rather than a copy.
            return boxes;
        }

        // An odd gap is split unevenly. With a gap of 7, left and top edges move in by 4 and right
        // and bottom edges by 3, so two neighbours end up exactly 7 pixels apart.
        var first = gap / 2;
        var second = gap - first;
        return boxes.Select(b => new Rect(
            b.Left > inner.Left ? b.Left + second : b.Left,
            b.Top > inner.Top ? b.Top + second : b.Top,
            b.Right < inner.Right ? b.Right - first : b.Right,
            b.Bottom < inner.Bottom ? b.Bottom - first : b.Bottom)).ToList();
    }

    /// <summary>
    /// A window's minimum grown by the gap that will be cut out of its box, so the
    /// window keeps its full minimum once the gap is taken away.
    /// </summary>
    public static (int Width, int Height)? WithGap((int Width, int Height)? minimum, int gap) =>
        minimum is var (width, height) ? (width + gap, height + gap) : null;

    /// <summary>The chosen windows in the order they stand: screen by screen in the order given,
    /// and along each screen's strip.</summary>
    public static IEnumerable<T> SelectionOrder<T>(IReadOnlyList<IReadOnlyList<T>> screens, ICollection<T> selected) =>
        screens.SelectMany(s => s).Where(selected.Contains).Distinct();
}

/// <summary>
/// Where the strip's tool buttons and their popups sit.
/// </summary>
public static class StripLayout
{
    /// <summary>
    /// A tool button's width: its icon square, a gap of four logical pixels at
    /// this dpi, and its label.
    /// </summary>
    public static int ToolWidth(int rowHeight, int labelWidth, int dpi) =>
        ToolIconSquare(rowHeight, dpi) + Scaled(4, dpi) + labelWidth;

    /// <summary>
    /// The square a row's tool icon is scaled into: the row's height, but never
    /// smaller than 22 logical pixels at this dpi.
    /// </summary>
    public static int ToolIconSquare(int rowHeight, int dpi) =>
        Math.Max(rowHeight, Scaled(22, dpi));

    /// <summary>Logical pixels at 96 dpi scaled to <paramref name="dpi"/>; a dpi that is not positive counts as 96.</summary>
    private static int Scaled(int logical, int dpi) =>
        (int)Math.Round(logical * (dpi > 0 ? dpi : 96) / 96d);

    /// <summary>
    /// The (row, column) cells a <paramref name="count"/> of buttons shares, filled
    /// row by row across one to three columns.
    /// </summary>
    public static IReadOnlyList<(int Row, int Column)> ToolCells(int count, int columns)
    {
        // Columns are forced into one to three. A negative count makes Enumerable.Range throw, so
        // count must be zero or more.
        columns = Math.Clamp(columns, 1, 3);
        // For example, five buttons in two columns fill (0,0), (0,1), (1,0), (1,1) and (2,0).
        return Enumerable.Range(0, count).Select(i => (i / columns, i % columns)).ToList();
    }

    /// <summary>
    /// Keeps a popup inside the work area; one wanted bigger than it is cut down
    /// to the work area's size.
    /// </summary>
    public static Rect KeepOn(Rect popup, Rect workArea)
    {
        // The size is cut to the work area first, so the clamp bounds below stay ordered for any
        // area with a positive size.
        int width = Math.Min(popup.Width, workArea.Width);
        int height = Math.Min(popup.Height, workArea.Height);
        // A popup that would run off the right or bottom edge slides back onto the area instead of
        // shrinking further.
        int left = Math.Clamp(popup.Left, workArea.Left, workArea.Right - width);
        int top = Math.Clamp(popup.Top, workArea.Top, workArea.Bottom - height);
        return new Rect(left, top, left + width, top + height);
    }

    /// <summary>
    /// The popup's rectangle for a button, given the strip and the work area.
    /// On a left or right edge it stands BESIDE the strip with its bottom at the
    /// button's bottom; on top or bottom it stands past the strip, keeping its
    /// right edge the button's. Either way it is <see cref="KeepOn"/>'d.
    /// </summary>
    public static Rect Beside(StripEdge edge, Rect strip, Rect button, int width, int height,
        Rect workArea, int gap = 8)
    {
        // On the side edges the popup's bottom lines up with the button's bottom. On the top and
        // bottom edges its right edge lines up with the button's right. The gap always separates
        // it from the strip.
        var (left, top) = edge switch
        {
            StripEdge.Top => (button.Right - width, strip.Bottom + gap),
            StripEdge.Left => (strip.Right + gap, button.Bottom - height),
            StripEdge.Right => (strip.Left - width - gap, button.Bottom - height),
            _ => (button.Right - width, strip.Top - height - gap),
        };
        // The result is clamped last, so a popup near a corner can overlap the strip rather than
        // leave the work area.
        return KeepOn(new Rect(left, top, left + width, top + height), workArea);
    }
}

/// <summary>
/// Where a floating strip hangs while it is held and after it is let go.
/// </summary>
public static class StripFloat
{
    /// <summary>The bar, held the way it has always been held: under the pointer.</summary>
    public static Rect Held(Rect screen, int thickness, int x, int y, double grabX, int grabY)
    {
        // The bar's width comes from the whole screen, not the work area, to match the bar the
        // pointer grabbed.
        int width = (int)Math.Round(screen.Width * StripMath.FloatingWidth);
        // grabX is a share of the bar's width, from 0 to 1, while grabY is in pixels. Both are
        // clamped, so the pointer always stays over the bar.
        int left = x - (int)Math.Round(Math.Clamp(grabX, 0.0, 1.0) * width);
        int top = y - Math.Clamp(grabY, 0, thickness);
        // The bar is kept on the screen. Math.Max keeps the clamp from throwing when the bar is
        // wider than the screen.
        left = Math.Clamp(left, screen.Left, Math.Max(screen.Left, screen.Right - width));
        top = Math.Clamp(top, screen.Top, Math.Max(screen.Top, screen.Bottom - thickness));
        return new Rect(left, top, left + width, top + thickness);
    }

    /// <summary>
    /// WHERE on its screen a bar stands, as a centre over the screen's size — the one
    /// number that survives the screen changing, so the next open can put the bar where
    /// it was left.
    /// </summary>
    public static (double X, double Y) Keep(Rect strip, Rect screen) =>
        (Math.Clamp((((strip.Left + strip.Right) / 2) - screen.Left) / (double)Math.Max(1, screen.Width), 0.0, 1.0),
         Math.Clamp((((strip.Top + strip.Bottom) / 2) - screen.Top) / (double)Math.Max(1, screen.Height), 0.0, 1.0));

    /// <summary>
    /// A bar where a remembered place is asked for, kept entirely on the screen's own
    /// work area.
    /// </summary>
    public static Rect Place(Rect screen, Rect workArea, int thickness, double x, double y)
    {
        // The width is also limited to the work area, so a bar sized from the whole screen cannot
        // overhang a smaller work area.
        int width = Math.Min((int)Math.Round(screen.Width * StripMath.FloatingWidth), workArea.Width);
        // The remembered share is applied to the whole screen, the same measure Keep took it from.
        // Only the final clamp uses the work area.
        int centreX = screen.Left + (int)Math.Round(x * screen.Width);
        int centreY = screen.Top + (int)Math.Round(y * screen.Height);
        // Math.Max keeps the clamp bounds ordered if the bar is thicker than the work area is
        // tall.
        int left = Math.Clamp(centreX - (width / 2), workArea.Left, Math.Max(workArea.Left, workArea.Right - width));
        int top = Math.Clamp(centreY - (thickness / 2), workArea.Top, Math.Max(workArea.Top, workArea.Bottom - thickness));
        return new Rect(left, top, left + width, top + thickness);
    }
}

/// <summary>
/// Whether a capture is worth keeping.
///
/// A capture can report success for a window that has nothing drawn yet, so a
/// window still loading would keep a blank picture as its thumbnail. A picture
/// of near-uniform colour is treated as blank.
/// </summary>
public static class StripPictures
{
    /// <summary>
    /// True when every sampled pixel is the same colour within <paramref name="tolerance"/>
    /// per 8-bit channel. No samples — including an empty image — counts as
    /// blank, since saving nothing is the point.
    /// </summary>
    public static bool LooksBlank(IReadOnlyList<int> samples, int tolerance = 6)
    {
        // An empty sample list has no Max or Min to compare, so it is settled here.
        if (samples.Count == 0)
        {
            return true;
        }

        // Each pixel is one int with its colour channels shifted apart.
        foreach (var shift in new[] { 16, 8, 0 })
        {
            // Only the three channels at bits 16, 8 and 0 are compared. Any higher bits, such as
            // alpha, are ignored.
            int Channel(int c) => (c >> shift) & 0xFF;
            // Each channel's spread from darkest to brightest must exceed the tolerance to count
            // as content. With the default of 6, values from 120 to 126 still read as blank.
            if (samples.Max(Channel) - samples.Min(Channel) > tolerance)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Whether a window is still where a canvas placed it.
///
/// The comparison allows a few pixels of slack for the frame borders
/// Windows adds and restores move a window by.
/// </summary>
public static class StripBoxes
{
    /// <summary>Pixels of slack for the invisible frame borders.</summary>
    public const int Slack = 8;

    /// <summary>True when every edge is within <see cref="Slack"/> of the box placed.</summary>
    public static bool StillInBox(Rect placed, Rect? now, bool minimized)
    {
        // A minimised window, or one whose rectangle could not be read, is never in its box.
        if (minimized || now is not { } r)
        {
            return false;
        }
        // All four edges are checked separately, so a window that was moved or resized by more
        // than 8 pixels on any side fails.
        return Math.Abs(r.Left - placed.Left) <= Slack && Math.Abs(r.Top - placed.Top) <= Slack
            && Math.Abs(r.Right - placed.Right) <= Slack && Math.Abs(r.Bottom - placed.Bottom) <= Slack;
    }

    /// <summary>
    /// Whether the window landed at the box: every edge within <see cref="Slack"/>
    /// of it, and not minimised.
    /// </summary>
    public static bool Landed(Rect wanted, Rect? now) => StillInBox(wanted, now, minimized: false);

    /// <summary>
    /// The minimum size a window has been SEEN at at its box: only a landing that
    /// is bigger than the box by more than <see cref="Slack"/> proves a minimum on
    /// that side; otherwise <paramref name="known"/> stays (or nothing, when none
    /// is known).
    /// </summary>
    public static (int Width, int Height) SeenMinimum(Rect box, Rect landed, (int Width, int Height)? known) =>
        (landed.Width > box.Width + Slack ? landed.Width : known?.Width ?? 0,
         landed.Height > box.Height + Slack ? landed.Height : known?.Height ?? 0);

    /// <summary>
    /// True when a placed window landed at its box although the box is smaller
    /// than the size learned for it by more than <see cref="Slack"/>.
    /// </summary>
    public static bool TookSmaller(Rect box, Rect? landed, (int Width, int Height) learned) =>
        Landed(box, landed) && (box.Width < learned.Width - Slack || box.Height < learned.Height - Slack);

    /// <summary>
    /// True when a window is still where its box put it — the centre stays in the
    /// box and at least half of the smaller of the two areas overlaps — even though
    /// its EXTENT may differ.
    ///
    /// A window's measured extent can carry an invisible resize border around
    /// what it displays, so it may measure bigger than its box; <see cref="StillInBox"/>
    /// (an extent comparison) would then never pass.
    /// </summary>
    public static bool StillHeld(Rect placed, Rect? now)
    {
        // A window with no area has no meaningful centre or overlap.
        if (now is not { } r || r.Width <= 0 || r.Height <= 0)
        {
            return false;
        }

        // The centre inside the box, with slack for what the border adds each side.
        var centreX = (r.Left + r.Right) / 2.0;
        var centreY = (r.Top + r.Bottom) / 2.0;
        // The centre may sit up to Slack pixels outside the box on each side.
        if (centreX < placed.Left - Slack || centreX > placed.Right + Slack
            || centreY < placed.Top - Slack || centreY > placed.Bottom + Slack)
        {
            return false;
        }

        // And most of the window's own displayed area inside the box. Area rather
        // than edges: edges let a window 6 px wide and 1,900 px tall pass as placed.
        var width = Math.Min(r.Right, placed.Right) - Math.Max(r.Left, placed.Left);
        var height = Math.Min(r.Bottom, placed.Bottom) - Math.Max(r.Top, placed.Top);
        var inside = (double)Math.Max(0, width) * Math.Max(0, height);
        // Half of the smaller area must overlap. A 1000 by 800 box holding a window measured at
        // 1016 by 816 overlaps 800,000 square pixels, well above half of 800,000. Doubles keep
        // large screens from overflowing an int product.
        return inside >= 0.5 * Math.Min((double)r.Width * r.Height, (double)placed.Width * placed.Height);
    }
}

/// <summary>
/// How big the hover preview over a strip tile is.
/// </summary>
public static class StripHover
{
    /// <summary>The width of a medium preview at 100% scale, in pixels.</summary>
    public const int MediumWidth = 460;

    /// <summary>
    /// The preview's width and picture height: half, once or twice
    /// <see cref="MediumWidth"/> by the chosen size, scaled and kept within 90% of
    /// the work area. When the picture would be taller than the room left for it
    /// (less the text and the padding), it is cut to that room and the width is
    /// reshaped to the source's aspect.
    /// </summary>
    public static (int Width, int Height) Size(HoverSize size, double scale, int sourceWidth, int sourceHeight,
        Rect workArea, int room, int padding, int text)
    {
        // Any size other than Small or Large is treated as medium.
        double factor = size switch
        {
            HoverSize.Small => 0.5,
            HoverSize.Large => 2.0,
            _ => 1.0,
        };
        int width = (int)Math.Round(MediumWidth * factor * scale);
        // The 90% limit truncates rather than rounds, and the width never falls below one pixel.
        width = Math.Max(1, Math.Min(width, (int)(workArea.Width * 0.9)));
        // The picture sits inside the padding, so its height comes from the width less the padding
        // on both sides.
        int height = StripMath.PreviewHeight(width - (2 * padding), sourceWidth, sourceHeight);
        // The height available is the smaller of the room given and the work area, less the text
        // and both paddings, and never below one pixel.
        int fits = Math.Max(1, Math.Min(room, workArea.Height) - text - (2 * padding));
        if (height > fits)
        {
            height = fits;
            // The width is derived again from the shortened picture and the padding is added back,
            // so the preview keeps the source's shape.
            width = Math.Max(1, StripMath.PreviewWidth(height, sourceWidth, sourceHeight) + (2 * padding));
        }
        return (width, height);
    }
}

/// <summary>
/// Helpers for the wizard's window list.
/// </summary>
public static class StripWizardView
{
    /// <summary>True for the bare processes a half-built layout leaves behind.</summary>
    public static bool IsJunk(string processPath)
    {
        // A blank or missing path is not treated as junk, so the window stays in the list.
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return false;
        }

        // Full names are matched by file name and patterns by the stem, so checks like the ".tmp"
        // ending see the extension while "setup" matches regardless of it.
        var file = Path.GetFileName(processPath);
        var stem = Path.GetFileNameWithoutExtension(processPath);
        return file.Equals("LayoutKeeper.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("lk.exe", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith("_unins", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith("unins0", StringComparison.OrdinalIgnoreCase)
            || stem.Contains("setup", StringComparison.OrdinalIgnoreCase)
            || stem.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }
}
