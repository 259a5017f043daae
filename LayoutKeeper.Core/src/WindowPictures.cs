using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>Copies a live window's picture, so a running window can stand in for a sleeping one.</summary>
public static class WindowPictures
{
    /// <remarks>
    /// Asks the window to draw itself rather than reading the screen. That is what lets a
    /// minimised window be seen; a window drawn by its own graphics card may draw nothing
    /// when asked this way.
    /// </remarks>
    public static bool Print(nint window, nint hdc) => NativeMethods.PrintWindow(window, hdc, NativeMethods.PW_RENDERFULLCONTENT);

    /// <summary>Where a window is, as drawn on the screen.</summary>
    public static Rect? Bounds(nint window)
        => NativeMethods.GetWindowRect(window, out var r) && r.Right > r.Left && r.Bottom > r.Top
            ? new Rect(r.Left, r.Top, r.Right, r.Bottom) : null;

    /// <summary>Where a distinctly drawn window is, shadow and invisible borders left out.</summary>
    public static Rect? VisibleFrame(nint window)
    {
        // Extended frame bounds leave out the drop shadow that GetWindowRect includes.
        if (NativeMethods.DwmGetWindowRect(window, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<NativeMethods.RECT>()) != NativeMethods.S_OK) return null;
        // A zero-width frame is treated as no frame.
        return r.Right > r.Left ? new Rect(r.Left, r.Top, r.Right, r.Bottom) : null;
    }

    public static bool IsMinimized(nint window) => NativeMethods.IsIconic(window);

    /// <summary>Where a window sits when restored.</summary>
    /// <remarks>
    /// A maximised window restores to its frame from before it was maximised, not to where its
    /// fill of the monitor puts it, so that fill can't serve as its place.
    /// </remarks>
    public static Rect? NormalFrame(nint window)
        => NativeMethods.IsZoomed(window) || NativeMethods.IsIconic(window) ? null : VisibleFrame(window);

    /// <summary>Where the visible frame sits within the window's rectangle, shadow left out.</summary>
    public static Rect? VisiblePart(nint window)
    {
        if (!NativeMethods.GetWindowRect(window, out var r) || NativeMethods.DwmGetWindowRect(window, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out var v, Marshal.SizeOf<NativeMethods.RECT>()) != NativeMethods.S_OK)
            return null;
        // Relative to the window rectangle's top-left. Example: a rect at (100,100) with the
        // visible frame at (107,100) gives a Left of 7, the width of the invisible border.
        return new Rect(v.Left - r.Left, v.Top - r.Top, v.Right - r.Left, v.Bottom - r.Top);
    }
}
