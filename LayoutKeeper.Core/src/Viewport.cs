namespace LayoutKeeper.Core;

/// <summary>
/// Where a window that's bigger than its spot goes, and which part of it shows in that spot.
///
/// A window bigger than its spot is panned across it, and its position is kept clear of the
/// other rectangles sharing the monitor's band where there's room for that.
/// </summary>
public static class Viewport
{
	/// <summary>Shift+arrows move the picture a quarter of the overflow at a time.</summary>
	public const double Step = 0.25;

	/// <summary>
	/// Where <paramref name="spot"/> (or <paramref name="width"/>×<paramref name="height"/> of it,
	/// if the window is bigger) goes and which part of the bigger rectangle is visible on
	/// <paramref name="monitor"/>.
	///
	/// The panned position is clamped per axis into the room left free by <paramref name="others"/>
	/// that share the monitor's band on that axis.
	/// </summary>
	public static (Rect Placed, Rect Visible) Place(Rect spot, int width, int height,
		double panX, double panY, Rect monitor, IReadOnlyList<Rect> others)
	{
		// A window smaller than its spot is treated as spot-sized, so the overflow below is never
		// negative.
		width = Math.Max(width, spot.Width);
		height = Math.Max(height, spot.Height);
		// Only others overlapping the monitor's vertical band can block horizontal movement, and
		// the reverse for vertical.
		var horizontal = Range(spot.Left, spot.Right, width, monitor.Left, monitor.Right,
			others.Where(o => o.Top < monitor.Bottom && o.Bottom > monitor.Top).Select(o => (o.Left, o.Right)));
		var vertical = Range(spot.Top, spot.Bottom, height, monitor.Top, monitor.Bottom,
			others.Where(o => o.Left < monitor.Right && o.Right > monitor.Left).Select(o => (o.Top, o.Bottom)));
		// Pan 0 lines the window's left edge up with the spot; pan 1 lines its right edge up. Spot
		// 100–500 with width 600: pan 0.5 gives left 0.
		var left = Clamp((int)Math.Round(spot.Left - Math.Clamp(panX, 0, 1) * (width - spot.Width)),
			horizontal.Low, horizontal.High);
		var top = Clamp((int)Math.Round(spot.Top - Math.Clamp(panY, 0, 1) * (height - spot.Height)),
			vertical.Low, vertical.High);
		var placed = new Rect(left, top, left + width, top + height);
		// The visible part is the placed window cut to the spot, so clamping away from others can
		// shrink what shows.
		var visible = new Rect(Math.Max(placed.Left, spot.Left), Math.Max(placed.Top, spot.Top),
			Math.Min(placed.Right, spot.Right), Math.Min(placed.Bottom, spot.Bottom));
		return (placed, visible);
	}

	/// <summary>Whether this window needs to be larger than its spot at all.</summary>
	public static bool Needed(Rect spot, int width, int height) => width > spot.Width + 3 || height > spot.Height + 3;

	/// <summary>Pan position after one keystroke, clamped and rounded to hundredths so the saved layout reopens exactly.</summary>
	public static (double X, double Y) Nudge(double panX, double panY, int dx, int dy) => (
		Math.Clamp(Math.Round((panX + dx * Step) * 100) / 100, 0, 1),
		Math.Clamp(Math.Round((panY + dy * Step) * 100) / 100, 0, 1));

	/// <summary>
	/// Where the picture is after dragging it by (<paramref name="dx"/>,<paramref name="dy"/>) pixels,
	/// given how much it overflows. A window that fits exactly on an axis can't be dragged along it.
	/// </summary>
	public static (double X, double Y) Dragged(double panX, double panY, int dx, int dy, Rect spot, int width, int height)
	{
		var overflowX = Math.Max(0, width - spot.Width);
		var overflowY = Math.Max(0, height - spot.Height);
		// Dragging right by dx pixels lowers pan by dx/overflow: overflow 200, dx 50 takes pan
		// from 0.5 to 0.25.
		return (overflowX == 0 ? panX : Math.Clamp(panX - (double)dx / overflowX, 0, 1),
			overflowY == 0 ? panY : Math.Clamp(panY - (double)dy / overflowY, 0, 1));
	}

	/// <summary>
	/// The range of positions on this monitor's axis where a canvas of this size stays clear of
	/// the others lying wholly before or after the monitor on that axis.
	/// Collapses to the spot itself when no position keeps it clear.
	/// </summary>
	private static (int Low, int High) Range(int spotLow, int spotHigh, int size,
		int monitorLow, int monitorHigh, IEnumerable<(int Low, int High)> others)
	{
		// Without others, the window may sit anywhere from its far edge at the spot's far edge to
		// its near edge at the spot's near edge.
		var low = spotHigh - size;
		var high = spotLow;
		foreach (var (otherLow, otherHigh) in others)
		{
			// An other wholly before the monitor pushes the low bound to the monitor's edge; one
			// wholly after pulls the high bound so the window ends by the monitor's edge.
			if (otherHigh <= monitorLow) low = Math.Max(low, Math.Max(otherHigh, monitorLow));
			else if (otherLow >= monitorHigh) high = Math.Min(high, Math.Min(otherLow, monitorHigh) - size);
		}
		// With no room left, the window starts at the spot.
		return low > high ? (spotLow, spotLow) : (low, high);
	}

	private static int Clamp(int value, int low, int high) => Math.Min(Math.Max(value, low), high);
}
