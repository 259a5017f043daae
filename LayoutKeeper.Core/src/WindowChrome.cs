namespace LayoutKeeper.Core;

using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

/// <summary>
/// Making a window look and feel like part of Windows is a handful of DWM calls. Having one
/// place that owns them means a change of how the frame is drawn is one edit rather than one
/// per window.
/// </summary>
public static class WindowChrome
{
	// Metric indexes for GetSystemMetrics(ForDpi): SM_CXSIZEFRAME and SM_CYSIZEFRAME.
	private const int SmCxSizeFrame = 32, SmCySizeFrame = 33;
	// SM_CXPADDEDBORDER.
	private const int SmCxPaddedBorder = 92;

	private const uint WmNcLButtonDown = 0x00A1;
	private const int HtCaption = 2;

	/// <summary>
	/// Whether the app is drawing dark.
	/// </summary>
	public static bool DarkLook { get; set; }

	/// <summary>Dark title bar if the app is dark, a white caption with a light border if it isn't.</summary>
	public static void UseDarkTitleBar(nint hwnd)
	{
		var dark = DarkLook ? 1 : 0;
		NativeMethods.DwmSetWindowAttribute(hwnd,
			NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
		if (DarkLook) return;
		// COLORREF values, read as 0x00BBGGRR.
		var caption = 0xFFFFFF;
		var border = 0xDAD4CE;
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_CAPTION_COLOR,
			ref caption, sizeof(int));
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_BORDER_COLOR,
			ref border, sizeof(int));
	}

	/// <summary>Always a dark title bar, whatever the app's look.</summary>
	public static void DarkTitleBar(nint hwnd)
	{
		var dark = 1;
		NativeMethods.DwmSetWindowAttribute(hwnd,
			NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
	}

	/// <summary>
	/// Rounds the window's corners. No-op on Windows 10, where the preference is simply ignored.
	/// </summary>
	public static void RoundCorners(nint hwnd, bool small = false)
	{
		var preference = small ? NativeMethods.DWMWCP_ROUNDSMALL : NativeMethods.DWMWCP_ROUND;
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE,
			ref preference, sizeof(int));
	}

	/// <summary>
	/// Squares the window's corners and drops the border line DWM draws around it.
	/// </summary>
	public static void PlainEdges(nint hwnd)
	{
		var preference = NativeMethods.DWMWCP_DONOTROUND;
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE,
			ref preference, sizeof(int));
		// DWMWA_COLOR_NONE
		var border = -2;
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_BORDER_COLOR,
			ref border, sizeof(int));
	}

	/// <summary>
	/// Gets rid of the line DWM puts around a window.
	/// </summary>
	public static void NoBorder(nint hwnd)
	{
		// DWMWA_COLOR_NONE
		var border = -2;
		NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_BORDER_COLOR,
			ref border, sizeof(int));
	}

	/// <summary>Makes the private family available by name, process-wide, until the process quits.</summary>
	public static bool AddPrivateFont(nint font, int length)
		=> NativeMethods.AddFontMemResourceEx(font, (uint)length, IntPtr.Zero, out _) != IntPtr.Zero;

	/// <summary>The text a box shows while it's empty, cleared the moment someone starts typing.</summary>
	public static void SetCueBanner(nint textBox, string text)
	{
		// A wParam of 1 keeps the cue showing while the box has focus, until something is typed.
		const uint EmSetCueBanner = 0x1501;
		NativeMethods.SendMessageText(textBox, EmSetCueBanner, 1, text);
	}

	/// <summary>
	/// Withheld from capture rather than moved aside, so nothing needs to be moved out of view.
	/// </summary>
	public static void HideFromScreenshots(nint hwnd, bool hide)
		=> NativeMethods.SetWindowDisplayAffinity(hwnd,
			hide ? NativeMethods.WDA_EXCLUDEFROMCAPTURE : NativeMethods.WDA_NONE);

	public static void RefreshFrame(nint hwnd)
		=> NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
			NativeMethods.SWP_FRAMECHANGED | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE
			| NativeMethods.SWP_NOZORDER);

	/// <summary>
	/// Holds a frameless maximised window to its monitor.
	///
	/// Windows lets the sizing frame and padded border of a maximised window hang past the
	/// monitor's edges. Pulling the proposed rectangle in by them at WM_NCCALCSIZE time keeps
	/// the whole window on the monitor.
	/// </summary>
	/// <param name="calcSizeParams">The lParam of a WM_NCCALCSIZE whose rectangles this is.</param>
	public static void KeepMaximizedOnMonitor(nint hwnd, nint calcSizeParams)
	{
		int Metric(int index) => WindowsVersion.HasWindowDpi
			? NativeMethods.GetSystemMetricsForDpi(index, NativeMethods.GetDpiForWindow(hwnd))
			: NativeMethods.GetSystemMetrics(index);

		// The sizing frame plus the padded border, on every side. Shrinking the proposed
		// rectangle by it takes back what hangs off the screen.
		var offset = Metric(SmCxPaddedBorder);
		// Each side's inset is the sizing frame plus the padded border, read for the window's DPI
		// where that's available so a scaled monitor gets its own figures.
		var x = Metric(SmCxSizeFrame) + offset;
		var y = Metric(SmCySizeFrame) + offset;

		// The first RECT at lParam is the proposed window rectangle; editing it in place is what
		// makes the system use the smaller one.
		var current = Marshal.PtrToStructure<NativeMethods.RECT>(calcSizeParams);
		current.Left += x;
		current.Top += y;
		current.Right -= x;
		current.Bottom -= y;
		Marshal.StructureToPtr(current, calcSizeParams, false);
	}

	/// <summary>
	/// Gives a window's scrollbars the dark Explorer theme when the app is drawing dark.
	/// </summary>
	public static void DarkScrollbars(nint hwnd)
	{
		// Only where the app is drawing dark.
		if (DarkLook && WindowsVersion.HasDarkScrollbars)
			NativeMethods.SetWindowTheme(hwnd, "DarkMode_Explorer", null);
	}

	/// <summary>
	/// Lets the system take over moving the window, which is what makes Aero Snap and edge
	/// tiling work for it — a window that moves itself never snaps.
	/// </summary>
	/// <remarks>
	/// Called from a mouse-down on a draggable area.
	/// </remarks>
	public static void BeginMove(nint hwnd)
	{
		// Capture has to be released first or the system's move loop doesn't start.
		NativeMethods.ReleaseCapture();
		// Pretends the press landed on the title bar, so the system runs the move as it would for
		// a real caption.
		NativeMethods.SendMessage(hwnd, WmNcLButtonDown, HtCaption, IntPtr.Zero);
	}
}
