namespace LayoutKeeper.Core;

public static class WindowPlacer
{
    /// <summary>Where a window that was on one monitor goes on another.</summary>
    /// <remarks>
    /// The taskbar is left out on both sides, or a window that filled the saved monitor to its
    /// edge is as many pixels short as that monitor's taskbar is thick once it restores.
    /// </remarks>
    public static Rect Translate(Rect normalBounds, MonitorSnapshot from, MonitorSnapshot to)
    {
        // Left out of the desktop rectangle, not stripped from the numbers after it: a
        // maximised window asks to reach the work area's far edge, which on a monitor with
        // its taskbar on the right or the bottom is a long way from its screen's edge.
        var offset = WorkspaceInset(from);
        // The window is moved from screen coordinates into work-area coordinates here, and moved
        // back by the target's own inset at the end.
        var relative = Offset(normalBounds, offset);
        var fromArea = from.WorkArea;
        var toArea = to.WorkArea;
        // A DPI of zero or less means unknown, so the size is kept as it is.
        var scale = from.Dpi > 0 && to.Dpi > 0 ? (double)to.Dpi / from.Dpi : 1d;

        Rect moved;
        // Same geometry, same scale and taskbar: step it over, don't rescale it.
        // Rescaling by work-area ratios drifts a pixel per bounce (integer rounding)
        // and clamps the far edge, pulling a saved right-half window off-screen over
        // time until it reads as pushed halfway off to the side.
        if (fromArea.Width == toArea.Width && fromArea.Height == toArea.Height && scale == 1d || fromArea.Width <= 0 || fromArea.Height <= 0)
            moved = Offset(relative, (toArea.Left - fromArea.Left, toArea.Top - fromArea.Top));
        else
        {
            // The size is capped at the target work area so the clamp below always has a valid
            // range.
            var width = Math.Min((int)Math.Round(relative.Width * scale), toArea.Width);
            var height = Math.Min((int)Math.Round(relative.Height * scale), toArea.Height);
            // The position scales by the work-area ratio, and the size by the DPI ratio. Example:
            // a window 1000 wide at 1920→3840 and 96→192 DPI, at x=960, ends up 2000 wide at
            // x=1920.
            var left = toArea.Left + (int)Math.Round((double)(relative.Left - fromArea.Left) * toArea.Width / fromArea.Width);
            var top = toArea.Top + (int)Math.Round((double)(relative.Top - fromArea.Top) * toArea.Height / fromArea.Height);
            // Keeps the whole window inside the target work area.
            left = Math.Clamp(left, toArea.Left, toArea.Right - width);
            top = Math.Clamp(top, toArea.Top, toArea.Bottom - height);
            moved = new Rect(left, top, left + width, top + height);
        }

        var toOffset = WorkspaceInset(to);
        return Offset(moved, (-toOffset.X, -toOffset.Y));
    }

    /// <summary>
    /// Where a restored window sits once it has been pulled back onto its monitor's desktop.
    /// </summary>
    /// <remarks>
    /// Only when its centre is off that desktop. Pulling in windows that merely reach past its
    /// edge straightened out small border differences between restores, which is precisely how a
    /// window that touched the edge later turned out a few pixels short of it.
    /// </remarks>
    public static Rect MoveOntoMonitor(Rect normalBounds, MonitorSnapshot monitor)
    {
        var offset = WorkspaceInset(monitor);
        var desktop = Offset(normalBounds, offset);
        var area = monitor.WorkArea;

        var centerX = (desktop.Left + desktop.Right) / 2;
        var centerY = (desktop.Top + desktop.Bottom) / 2;
        // A centre inside the work area means the window stays exactly where it was.
        if (centerX >= area.Left && centerX < area.Right && centerY >= area.Top && centerY < area.Bottom)
            return normalBounds;

        // Otherwise it is shrunk to fit the area if needed and centred on it.
        var width = Math.Min(desktop.Width, area.Width);
        var height = Math.Min(desktop.Height, area.Height);
        var left = area.Left + (area.Width - width) / 2;
        var top = area.Top + (area.Height - height) / 2;
        return Offset(new Rect(left, top, left + width, top + height), (-offset.X, -offset.Y));
    }

    /// <summary>
    /// What to show a window once it has been put back: the saved one, unless leaving
    /// minimised windows alone means it stays out of the way instead.
    /// </summary>
    public static WindowState TargetState(WindowState current, WindowState saved, bool leaveMinimized)
        => leaveMinimized && current == WindowState.Minimized ? WindowState.Minimized : saved;

    /// <summary>
    /// Whether the window is already where it belongs, so putting it back would move
    /// nothing, and re-setting its place would only stir windows that were never disturbed.
    /// </summary>
    public static bool IsInPlace(WindowState current, WindowState saved, Rect currentNormal, Rect savedNormal, bool onOtherMonitor)
        => current == saved && currentNormal == savedNormal && !(saved == WindowState.Maximized && onOtherMonitor);

    /// <summary>
    /// How far the work area starts from the monitor's top-left. A taskbar on the left or top makes
    /// this non-zero.
    /// </summary>
    private static (int X, int Y) WorkspaceInset(MonitorSnapshot m) => (m.WorkArea.Left - m.Bounds.Left, m.WorkArea.Top - m.Bounds.Top);
    private static Rect Offset(Rect r, (int X, int Y) by) => new(r.Left + by.X, r.Top + by.Y, r.Right + by.X, r.Bottom + by.Y);
}
