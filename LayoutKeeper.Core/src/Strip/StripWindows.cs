/*
 * Thin helpers over user32 calls that the strip uses to find, activate, hide, stack and place
 * top-level windows. Most helpers are a single call. PlacementOf, Apply and PlaceFrame read a
 * WINDOWPLACEMENT, change its show state and normal rect, and write it back, repeating
 * SetWindowPlacement when the window's nearest monitor changed. Rects given as visible areas are
 * passed through a FrameBorder, taken from WindowEnumerator or a DPI default, before a window is
 * positioned. MonitorBoundsOf is the shared monitor check these placement methods compare against.
 */
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core.Strip;

/// <summary>Win32 window primitives the strip needs beyond what the snapshot code uses.</summary>
public static class StripWindows
{
    /// <summary>
    /// Returns IntPtr.Zero when no window has focus, for example while focus is changing.
    /// </summary>
    public static nint Foreground() => NativeMethods.GetForegroundWindow();


    public static bool IsMinimized(nint window) => NativeMethods.IsIconic(window);


    public static bool IsMaximized(nint window) => NativeMethods.IsZoomed(window);

    /// <summary>Top-level window under a screen point.</summary>
    public static nint TopLevelAt(int x, int y)
    {
        // WindowFromPoint can return a child control, so GA_ROOT climbs to its top-level window.
        // When nothing is under the point the result is zero.
        var hit = NativeMethods.WindowFromPoint(new NativeMethods.POINT { X = x, Y = y });
        return hit == IntPtr.Zero ? IntPtr.Zero : NativeMethods.GetAncestor(hit, NativeMethods.GA_ROOT);
    }

    /// <summary>Bring a window forward the way its own taskbar button would: restore it if
    /// minimized, then make it the foreground window of its process.</summary>
    public static void Activate(nint window)
    {
        if (NativeMethods.IsIconic(window))
        {
            NativeMethods.ShowWindow(window, NativeMethods.SW_RESTORE);
        }

        // GetLastActivePopup returns the window's most recently active owned popup, or the window
        // itself, so an open dialog comes forward instead of the window it blocks.
        NativeMethods.SetForegroundWindow(NativeMethods.GetLastActivePopup(window));
    }

    /// <summary>Put a window away without touching its saved normal rect.</summary>
    public static void Minimize(nint window) => NativeMethods.ShowWindow(window, NativeMethods.SW_SHOWMINNOACTIVE);

    /// <summary>
    /// Passing IntPtr.Zero as insert-after puts the window at the top of its Z band; NOACTIVATE keeps
    /// the focus where it is.
    /// </summary>
    public static void Raise(nint window)
        => NativeMethods.SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);

    /// <summary>Visible top-level windows this process owns.</summary>
    public static IReadOnlyList<nint> OwnWindows()
    {
        // EnumWindows visits top-level windows only, and the callback returns true to keep going.
        // A zero from GetWindowThreadProcessId means the handle could not be read, so it is
        // skipped.
        var pid = (uint)Environment.ProcessId;
        var found = new List<nint>();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (NativeMethods.IsWindowVisible(hwnd)
                && NativeMethods.GetWindowThreadProcessId(hwnd, out var owner) != 0
                && owner == pid)
            {
                found.Add(hwnd);
            }

            return true;
        }, IntPtr.Zero);
        return found;
    }


    /// <summary>
    /// Zero when the window has no owner.
    /// </summary>
    public static nint OwnerOf(nint window) => NativeMethods.GetWindow(window, NativeMethods.GW_OWNER);


    /// <summary>Whether the primary mouse button is physically down.</summary>
    public static bool LeftButtonDown()
    {
        // With the buttons swapped, the primary button is the physical right one, so virtual key 2
        // is read instead of 1. The high bit 0x8000 is set while the key is down right now.
        var code = NativeMethods.GetAsyncKeyState(NativeMethods.GetSystemMetrics(NativeMethods.SM_SWAPBUTTON) != 0 ? 2 : 1);
        return (code & 0x8000) != 0;
    }

    /// <summary>The subset of <paramref name="windows"/> actually open, in Z order (topmost first).</summary>
    public static IReadOnlyList<nint> ZOrder(IEnumerable<nint> windows)
    {
        // EnumWindows reports top-level windows from the top of the Z order down, so found keeps
        // that order. Requested handles that are closed or not top-level never appear, and
        // duplicates collapse in the set.
        var wanted = windows.ToHashSet();
        var found = new List<nint>();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (wanted.Contains(hwnd))
            {
                found.Add(hwnd);
            }

            return true;
        }, IntPtr.Zero);
        return found;
    }

    public static bool IsOwn(nint window) => window != IntPtr.Zero
        && NativeMethods.GetWindowThreadProcessId(window, out var owner) != 0
        && owner == (uint)Environment.ProcessId;


    /// <summary>
    /// Posts WM_COMMAND with IDCANCEL, as a Cancel button would, and returns without waiting for
    /// the dialog to handle it.
    /// </summary>
    public static void CancelDialog(nint window)
        => NativeMethods.PostMessage(window, NativeMethods.WM_COMMAND, NativeMethods.IDCANCEL, IntPtr.Zero);


    public static bool IsVisible(nint window) => NativeMethods.IsWindowVisible(window);


    public static bool IsTopmost(nint window)
        => (NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_EXSTYLE).ToInt64() & NativeMethods.WS_EX_TOPMOST) != 0;

    public static void NotTopmost(nint window)
        => NativeMethods.SetWindowPos(window, NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);

    /// <summary>Top of the topmost band without moving or activating anything.</summary>
    public static bool KeepOnTop(nint window)
        => window != IntPtr.Zero
            && NativeMethods.SetWindowPos(window, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);


    public static void MoveMany(IReadOnlyList<(nint Window, Rect Rect)> moves)
    {
        // Windows that no longer exist, are minimized or are maximized are left out of the move.
        var live = moves.Where(m => NativeMethods.IsWindow(m.Window)
            && !NativeMethods.IsIconic(m.Window) && !NativeMethods.IsZoomed(m.Window)).ToList();
        if (live.Count == 0)
        {
            return;
        }

        // Deferring all moves into one EndDeferWindowPos lets them take effect together. A zero
        // handle at any point abandons the batch.
        var deferred = NativeMethods.BeginDeferWindowPos(live.Count);
        foreach (var (window, rect) in live)
        {
            if (deferred == IntPtr.Zero)
            {
                break;
            }

            // The requested rect goes through the window's FrameBorder.Around. When no border is
            // known, a default border for the window's DPI is used.
            var framed = (WindowEnumerator.FrameBorderOf(window) ?? FrameBorder.Default((int)NativeMethods.GetDpiForWindow(window))).Around(rect);
            deferred = NativeMethods.DeferWindowPos(deferred, window, IntPtr.Zero,
                framed.Left, framed.Top, framed.Width, framed.Height,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
        }

        if (deferred != IntPtr.Zero)
        {
            NativeMethods.EndDeferWindowPos(deferred);
        }
        else
        {
            // Fallback after a failed batch: every live window, including ones already deferred,
            // is moved one by one with the same framing.
            foreach (var (window, rect) in live)
            {
                var framed = (WindowEnumerator.FrameBorderOf(window) ?? FrameBorder.Default((int)NativeMethods.GetDpiForWindow(window))).Around(rect);
                NativeMethods.SetWindowPos(window, IntPtr.Zero, framed.Left, framed.Top, framed.Width, framed.Height,
                    NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
            }
        }
    }


    public static void Restore(nint window) => NativeMethods.ShowWindow(window, NativeMethods.SW_RESTORE);

    public static void Maximize(nint window) => NativeMethods.ShowWindow(window, NativeMethods.SW_MAXIMIZE);

    /// <summary>
    /// Returns null when the window is gone or its placement cannot be read. The rect is the normal
    /// position whatever the current state. The device name comes from the monitor whose Bounds
    /// equal MonitorBoundsOf for the window, or is null when none matches.
    /// </summary>
    public static StripPlacement? PlacementOf(nint window)
    {
        var placement = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
        if (!NativeMethods.IsWindow(window) || !NativeMethods.GetWindowPlacement(window, ref placement))
        {
            return null;
        }

        var rect = placement.rcNormalPosition;
        var device = DisplayEnumerator.GetMonitors()
            .FirstOrDefault(m => m.Bounds == MonitorBoundsOf(window))?.DeviceName;
        return new StripPlacement(window, placement.showCmd, new Rect(rect.Left, rect.Top, rect.Right, rect.Bottom), device);
    }

    public static bool Apply(StripPlacement placement)
    {
        var native = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
        if (!NativeMethods.IsWindow(placement.Window) || !NativeMethods.GetWindowPlacement(placement.Window, ref native))
        {
            return false;
        }

        var start = MonitorBoundsOf(placement.Window);

        // A saved minimized state is replayed as minimized without activation, so applying a
        // placement does not take focus. Flags from the read are cleared.
        native.showCmd = placement.ShowCmd == NativeMethods.SW_SHOWMINIMIZED
            ? NativeMethods.SW_SHOWMINNOACTIVE : placement.ShowCmd;
        native.flags = 0;
        native.rcNormalPosition = DisplayEnumerator.ToNative(placement.Normal);
        var moved = NativeMethods.SetWindowPlacement(placement.Window, ref native);
        // As in PlaceFrame, a write that lands the window on a different monitor is repeated once
        // with the same data. Only the first call's result is returned.
        if (moved && MonitorBoundsOf(placement.Window) != start)
        {
            NativeMethods.SetWindowPlacement(placement.Window, ref native);
        }

        return moved;
    }

    /// <summary>
    /// Puts the window in the normal state so its visible area matches the given rect. The monitor
    /// is the one containing the rect's center, else the primary, else the first. With no monitors
    /// the method returns false.
    /// </summary>
    public static bool PlaceFrame(nint window, Rect visible)
    {
        var placement = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
        if (!NativeMethods.IsWindow(window) || !NativeMethods.GetWindowPlacement(window, ref placement))
        {
            return false;
        }

        var monitors = DisplayEnumerator.GetMonitors();
        // Integer center: a visible rect from (1920, 0) to (3840, 1080) gives (2880, 540), which
        // selects a monitor spanning x 1920 to 3840.
        var center = (x: (visible.Left + visible.Right) / 2, y: (visible.Top + visible.Bottom) / 2);
        var monitor = monitors.FirstOrDefault(m => center.x >= m.Bounds.Left && center.x < m.Bounds.Right
            && center.y >= m.Bounds.Top && center.y < m.Bounds.Bottom)
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? monitors.FirstOrDefault();
        if (monitor is null)
        {
            return false;
        }

        var border = WindowEnumerator.FrameBorderOf(window) ?? FrameBorder.Default(monitor.Dpi);

        placement.flags = 0;
        // SW_SHOWNORMAL restores a minimized or maximized window, so the new normal rect is what
        // shows.
        placement.showCmd = NativeMethods.SW_SHOWNORMAL;
        placement.rcNormalPosition = DisplayEnumerator.ToNative(ScreenWizard.NormalBoundsFor(visible, border, monitor));
        var monitorStart = MonitorBoundsOf(window);
        if (!NativeMethods.SetWindowPlacement(window, ref placement))
        {
            return false;
        }

        // A crossing can keep restore and normal coordinates in the old monitor.
        if (MonitorBoundsOf(window) != monitorStart)
        {
            NativeMethods.SetWindowPlacement(window, ref placement);
        }

        // The border is read again after placing. If it differs from the one used, as when none
        // was known before and the DPI default was used, the normal rect is recomputed with the
        // confirmed border and written once more.
        if (WindowEnumerator.FrameBorderOf(window) is { } confirmed && confirmed != border)
        {
            placement.rcNormalPosition = DisplayEnumerator.ToNative(
                ScreenWizard.NormalBoundsFor(visible, confirmed, monitor));
            NativeMethods.SetWindowPlacement(window, ref placement);
        }

        return true;
    }

    /// <summary>Bounds of the monitor nearest to <paramref name="window"/>.</summary>
    public static Rect MonitorBoundsOf(nint window)
    {
        // MONITOR_DEFAULTTONEAREST maps an off-screen window to the closest monitor. A failed
        // lookup returns a default Rect, which callers compare like any other value.
        var monitor = NativeMethods.MonitorFromWindow(window, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return default;
        }

        // rcMonitor holds the full monitor bounds, not the work area left after app bars.
        var work = info.rcMonitor;
        return new Rect(work.Left, work.Top, work.Right, work.Bottom);
    }
}
