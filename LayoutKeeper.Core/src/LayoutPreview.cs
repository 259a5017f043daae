namespace LayoutKeeper.Core;

/// <summary>Coordinates relative to a wireframe preview's origin.</summary>
public readonly record struct PreviewRect(double X, double Y, double Width, double Height);

/// <summary>A window inside a <see cref="PreviewMonitor"/>.</summary>
public sealed record PreviewWindow(WindowSnapshot Window, PreviewRect Rect);

/// <summary>A monitor with the windows saved on it, in a wireframe preview's geometry.</summary>
public sealed record PreviewMonitor(MonitorSnapshot Monitor, PreviewRect Rect, IReadOnlyList<PreviewWindow> Windows);

/// <summary>Geometry for a wireframe preview of a session's screen arrangement.</summary>
public static class LayoutPreview
{
    /// <summary>Width, at the given height, of the bounding box of the session's screen arrangement.</summary>
    public static double WidthFor(Layout layout, double height)
    {
        if (layout.Monitors.Count is 0)
            return 0;
        var width = layout.Monitors.Max(m => m.Bounds.Right) - layout.Monitors.Min(m => m.Bounds.Left);
        var arrangementHeight = layout.Monitors.Max(m => m.Bounds.Bottom) - layout.Monitors.Min(m => m.Bounds.Top);
        // Keeps the arrangement's aspect ratio: a 3840×1080 arrangement at height 270 gives width
        // 960. A zero-height arrangement yields 0 rather than dividing by zero.
        return arrangementHeight > 0 ? width * height / arrangementHeight : 0;
    }

    /// <summary>
    /// Monitors in reading groups — left to right within each row, rows top to bottom.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<MonitorSnapshot>> Rows(IEnumerable<MonitorSnapshot> monitors)
    {
        var rows = new List<List<MonitorSnapshot>>();
        // Sorting by vertical midpoint first means rows are seeded from the top down before later
        // monitors look for a row to join.
        foreach (var monitor in monitors.OrderBy(MidHeight).ThenBy(m => m.Bounds.Left))
        {
            // A monitor joins the first existing row holding any monitor whose vertical overlap
            // with it is at least half the shorter height, e.g. 1080 and 1440 high screens
            // overlapping by 600 share a row.
            var row = rows.FirstOrDefault(r => r.Any(other => SharesRow(other.Bounds, monitor.Bounds)));
            if (row is null)
                rows.Add([monitor]);
            else
                row.Add(monitor);
        }
        // Rows are ordered by their highest midpoint and each is re-sorted left to right, since
        // joining monitors can arrive out of horizontal order.
        return rows.OrderBy(r => r.Min(MidHeight))
            .Select(r => (IReadOnlyList<MonitorSnapshot>)r.OrderBy(m => m.Bounds.Left).ToList())
            .ToList();
    }

    /// <summary>Monitors in reading order, as <see cref="Rows"/> groups them.</summary>
    public static IReadOnlyList<MonitorSnapshot> ReadingOrder(IEnumerable<MonitorSnapshot> monitors) =>
        Rows(monitors).SelectMany(row => row).ToList();

    private static double MidHeight(MonitorSnapshot m) => m.Bounds.Top + m.Bounds.Height / 2.0;

    /// <summary>Overlaps at least half the shorter monitor's height.</summary>
    private static bool SharesRow(Rect a, Rect b) =>
        Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) >= Math.Min(a.Height, b.Height) / 2.0;

    /// <param name="width">Width available for drawing.</param>
    /// <param name="height">Height available for drawing.</param>
    /// <returns>Monitors and windows in a preview's geometry; empty if the session has none.</returns>
    public static IReadOnlyList<PreviewMonitor> Compute(Layout layout, double width, double height)
    {
        if (layout.Monitors.Count is 0)
            return [];

        var left = layout.Monitors.Min(m => m.Bounds.Left);
        var top = layout.Monitors.Min(m => m.Bounds.Top);
        var totalWidth = layout.Monitors.Max(m => m.Bounds.Right) - left;
        var totalHeight = layout.Monitors.Max(m => m.Bounds.Bottom) - top;
        // Degenerate bounds would make the scale infinite, so no preview is produced.
        if (totalWidth <= 0 || totalHeight <= 0)
            return [];

        // One scale for both axes preserves proportions; the smaller ratio makes the whole
        // arrangement fit, and the offsets centre it in the leftover space.
        var scale = Math.Min(width / totalWidth, height / totalHeight);
        var offsetX = (width - totalWidth * scale) / 2;
        var offsetY = (height - totalHeight * scale) / 2;

        PreviewRect Map(Rect r) => new(offsetX + (r.Left - left) * scale,
                                       offsetY + (r.Top - top) * scale,
                                       r.Width * scale,
                                       r.Height * scale);

        return layout.Monitors.Select(monitor =>
        {
            // Minimized windows are left out, and windows appear only under the monitor whose
            // device name they were saved with.
            var shown = layout.Windows
                .Where(w => w.State != WindowState.Minimized && w.MonitorDeviceName == monitor.DeviceName)
                .Reverse()
                .Select(w => new PreviewWindow(w, Map(OnMonitor(w, monitor))))
                .ToList();
            return new PreviewMonitor(monitor, Map(monitor.Bounds), shown);
        }).ToList();
    }

    /// <summary>
    /// A window sized and placed as its monitor would show it — normal windows at their
    /// restore size clamped onto the screen, maximized windows filling its work area.
    /// </summary>
    private static Rect OnMonitor(WindowSnapshot w, MonitorSnapshot monitor)
    {
        if (w.State is WindowState.Maximized)
            return monitor.WorkArea;

        var bounds = monitor.Bounds;
        var width = Math.Min(w.NormalBounds.Width, bounds.Width);
        var height = Math.Min(w.NormalBounds.Height, bounds.Height);
        // Size is capped to the monitor first so the clamp range stays valid: a 2500 wide window
        // on a 1920 screen becomes 1920 wide at the screen's left edge.
        var left = Math.Clamp(w.NormalBounds.Left, bounds.Left, bounds.Right - width);
        var top = Math.Clamp(w.NormalBounds.Top, bounds.Top, bounds.Bottom - height);
        return new Rect(left, top, left + width, top + height);
    }
}
