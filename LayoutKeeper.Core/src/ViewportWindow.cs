namespace LayoutKeeper.Core;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

/// <summary>
/// Puts a window at the bottom of the stack over its spot, clipped to what's visible there,
/// and remembers what each window was told to cover so it can be let go again.
/// </summary>
public static class ViewportWindow
{
	private const int SimpleRegion = 2;
	private const int ComplexRegion = 3;

	/// <summary>
	/// Windows that have been told to cover a monitor, with what each was asked to cover.
	/// </summary>
	public static readonly ConcurrentDictionary<nint, Info> Active = new();

	/// <summary>Raised when a region is put on a window.</summary>
	public static event Action<nint, Info>? Applied;

	/// <summary>
	/// Raised only when this program had told the window to cover something and now lets go of it.
	/// </summary>
	public static event Action<nint>? Cleared;

	/// <returns>false if the window wouldn't take a region at all, so the caller can say why.</returns>
	public static bool Apply(nint window, Rect spot, Rect frame, Rect visible, FrameBorder border,
		double panX, double panY, string monitorDeviceName)
	{
		var at = border.Around(frame);
		// Sized and placed before the region, since the region is in window coordinates measured
		// from at.
		NativeMethods.SetWindowPos(window, NativeMethods.HWND_BOTTOM, at.Left, at.Top, at.Width, at.Height,
			NativeMethods.SWP_NOACTIVATE);
		// The region is relative to the window's own top-left, so visible is shifted by at's
		// corner.
		var region = NativeMethods.CreateRectRgn(visible.Left - at.Left, visible.Top - at.Top,
			visible.Right - at.Left, visible.Bottom - at.Top);
		// SetWindowRgn takes ownership of the region on success only.
		if (NativeMethods.SetWindowRgn(window, region, true) == 0)
		{
			NativeMethods.DeleteObject(region);
			return false;
		}
		var info = new Info(spot, frame, panX, panY, monitorDeviceName);
		// Recorded only after the region is taken, so Active never lists a window that refused
		// one.
		Active[window] = info;
		Applied?.Invoke(window, info);
		return true;
	}

	/// <summary>Whether a window carries a region at all.</summary>
	public static bool HasRegion(nint window)
		=> NativeMethods.GetWindowRgnBox(window, out _) is SimpleRegion or ComplexRegion;

	/// <summary>
	/// Lets go of a window this program told to cover something, clearing its region.
	/// </summary>
	public static void Clear(nint window)
	{
		// Only windows this program covered are touched; a region another program put on a window
		// is left alone.
		var covered = Active.TryRemove(window, out _);
		// Passing a null region removes it; it's only done when one is still there.
		if (covered && HasRegion(window)) NativeMethods.SetWindowRgn(window, IntPtr.Zero, true);
		if (covered) Cleared?.Invoke(window);
	}

	/// <summary>
	/// Without activating, so the window doesn't take focus.
	/// </summary>
	public static void ToBottom(nint window) => NativeMethods.SetWindowPos(window, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0,
		NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);

	public static nint Foreground() => NativeMethods.GetForegroundWindow();

	/// <summary>Whether the window is maximised or minimised.</summary>
	public static bool MaximizedOrMinimized(nint window) => NativeMethods.IsZoomed(window) || NativeMethods.IsIconic(window);

	/// <summary>What one window's coverage is: where the layout asked, where it put it, and how far across that made it.</summary>
	public sealed record Info(Rect Spot, Rect Frame, double PanX, double PanY, string MonitorDeviceName);
}
