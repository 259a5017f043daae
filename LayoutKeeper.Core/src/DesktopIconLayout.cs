namespace LayoutKeeper.Core;

/// <summary>
/// The placement policy for desktop icons, pure so it can be tested off Windows.
///
/// Save: each icon becomes its monitor's name plus a 0-1 spot across that
/// monitor's desktop. A fraction does not care how big the monitor renders.
///
/// Plan: a spot becomes pixels on current monitors. Matching goes through the
/// monitor mapper. An icon whose monitor is gone goes to the primary monitor.
/// A leftover icon keeps the slot the user gave it; only one arriving where
/// another already sits is nudged.
/// </summary>
public static class DesktopIconLayout
{
    /// <summary>
    /// How far, in pixels, an icon may sit from its target and still count as in place.
    /// </summary>
    public const int InPlace = 8;

    /// <summary>
    /// Used to keep a whole icon cell inside the work area, so a planned spot never sits closer
    /// than this to the right edge.
    /// </summary>
    private const int IconWidth = 80;
    private const int IconHeight = 100;

    /// <summary>
    /// Icon positions turned into their portable form.
    /// </summary>
    public static IReadOnlyList<DesktopIcon> Save(IReadOnlyList<DesktopIconSpot> icons, IReadOnlyList<MonitorSnapshot> monitors)
    {
        // With no monitor there is nothing to measure against, so every icon is dropped rather
        // than saved.
        if (monitors.Count == 0) return [];
        return icons.Select(i =>
        {
            var m = MonitorAt(monitors, i.X, i.Y);
            // Max(1, ...) guards a zero-width monitor. For example, an icon at x 2880 on a monitor
            // from 1920 to 3840 saves as 0.5.
            var fx = (double)(i.X - m.Bounds.Left) / Math.Max(1, m.Bounds.Width);
            var fy = (double)(i.Y - m.Bounds.Top) / Math.Max(1, m.Bounds.Height);
            // Rounding to five places keeps the saved file stable while moving a spot by well
            // under a pixel.
            return new DesktopIcon(i.Name, m.DeviceName, Math.Round(fx, 5), Math.Round(fy, 5));
        }).ToList();
    }

    /// <summary>
    /// The moves needed to put saved icons where they belong now.
    /// </summary>
    public static IReadOnlyList<DesktopIconSpot> Plan(
        IReadOnlyList<DesktopIcon> saved,
        IReadOnlyList<MonitorSnapshot> savedMonitors,
        IReadOnlyList<DesktopIconSpot> now,
        IReadOnlyList<MonitorSnapshot> current)
    {
        if (saved.Count == 0 || current.Count == 0) return [];

        // When no monitor is flagged primary, the first one stands in.
        var primary = current.FirstOrDefault(m => m.IsPrimary) ?? current[0];
        // Fallback matches are dropped so their icons take the primary path below. Duplicate
        // device names keep the first match, compared without case.
        var onNow = MonitorMapper.Map(savedMonitors, current)
            .Where(m => !m.IsFallback)
            .GroupBy(m => m.Saved.DeviceName ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Target, StringComparer.OrdinalIgnoreCase);
        // Icons sharing a name, compared without case, collapse to the first; later ones are
        // neither read nor moved.
        var here = now.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var savedNames = new HashSet<string>(saved.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);

        // Where the icons the user already has sit, so a saved icon never lands on one.
        var taken = now.Where(i => !savedNames.Contains(i.Name))
            .Select(i => (i.X, i.Y)).ToList();

        var moves = new List<DesktopIconSpot>();
        foreach (var icon in saved)
        {
            // A saved icon that is no longer on the desktop is skipped, never recreated.
            if (!here.TryGetValue(icon.Name, out var found)) continue;

            var target = onNow.TryGetValue(icon.MonitorDeviceName, out var m) ? m : primary;
            // A monitor reporting an empty work area falls back to its full bounds.
            var work = target.WorkArea.Width > 0 ? target.WorkArea : target.Bounds;
            // For example, 0.5 on a monitor from 0 to 1920 gives 960, then clamps to at most the
            // work area's right edge less one icon width.
            var x = Clamp(target.Bounds.Left + (int)Math.Round(icon.X * target.Bounds.Width),
                          work.Left, work.Right - IconWidth);
            var y = Clamp(target.Bounds.Top + (int)Math.Round(icon.Y * target.Bounds.Height),
                          work.Top, work.Bottom - IconHeight);

            (x, y) = FreeSpot(x, y, work, taken);
            // Each placed icon claims its spot, so later saved icons are nudged around it in list
            // order.
            taken.Add((x, y));

            // The 8 px tolerance matches InPlace. An icon already that close is left alone, so a
            // repeat plan is empty.
            if (Math.Abs(found.X - x) > InPlace || Math.Abs(found.Y - y) > InPlace)
                moves.Add(new DesktopIconSpot(icon.Name, x, y));
        }
        return moves;
    }

    /// <summary>
    /// True when the two listings place every icon in the same spot.
    /// </summary>
    public static bool SamePlaces(IReadOnlyList<DesktopIcon> a, IReadOnlyList<DesktopIcon> b)
    {
        // Each icon in a must find some match in b. With equal counts but duplicates, different
        // lists can still compare equal.
        return a.Count == b.Count && a.All(x => b.Any(y =>
            string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.MonitorDeviceName, y.MonitorDeviceName, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(x.X - y.X) < 0.002 && Math.Abs(x.Y - y.Y) < 0.002));
    }

    /// <summary>
    /// The nearest spot on the same monitor that no icon already occupies.
    /// </summary>
    private static (int X, int Y) FreeSpot(int x, int y, Rect area, List<(int X, int Y)> taken)
    {
        // Two icons clash when closer than 40 px across and 50 px down, about half an icon cell.
        bool Free(int px, int py) => !taken.Any(t => Math.Abs(t.X - px) < 40 && Math.Abs(t.Y - py) < 50);
        if (Free(x, y)) return (x, y);

        // Walk the icon grid down each column before moving on.
        for (var cx = x; cx <= area.Right - IconWidth; cx += IconHeight)
            for (var cy = cx == x ? y : area.Top; cy <= area.Bottom - IconHeight; cy += IconHeight)
                if (Free(cx, cy)) return (cx, cy);
        // With no free cell the icon keeps its first spot and may overlap another.
        return (x, y);
    }

    /// <summary>
    /// When the area is smaller than an icon, min wins, so the icon stays at the area's top-left.
    /// </summary>
    private static int Clamp(int v, int min, int max) => max < min ? min : Math.Min(Math.Max(v, min), max);

    private static MonitorSnapshot MonitorAt(IReadOnlyList<MonitorSnapshot> monitors, int x, int y)
    {
        // Edges are half-open, so a point on a shared edge belongs to the monitor on its right or
        // below. A point off every monitor goes to the nearest one.
        return monitors.FirstOrDefault(m => x >= m.Bounds.Left && x < m.Bounds.Right && y >= m.Bounds.Top && y < m.Bounds.Bottom)
            ?? monitors.OrderBy(m => Distance(m.Bounds, x, y)).First();
    }

    private static long Distance(Rect r, int x, int y)
    {
        // Squared distance in long avoids int overflow for points far off screen.
        long dx = x < r.Left ? r.Left - x : x >= r.Right ? x - r.Right + 1 : 0;
        long dy = y < r.Top ? r.Top - y : y >= r.Bottom ? y - r.Bottom + 1 : 0;
        return dx * dx + dy * dy;
    }
}

/// <summary>
/// An icon and where on the desktop it sits in pixels.
/// </summary>
public sealed record DesktopIconSpot(string Name, int X, int Y);
