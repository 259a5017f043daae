namespace LayoutKeeper.Core;

/// <summary>
/// The invisible resize border around a window's visible frame: the difference between the raw window rect and the visible rect.
/// </summary>
public readonly record struct FrameBorder(int Left, int Top, int Right, int Bottom)
{
    /// <summary>DPI-scaled fallback (7 at 96 DPI) on the left, right and bottom sides; the top has none.</summary>
    public static FrameBorder Default(int dpi)
    { var f = (int)Math.Round(7d * (dpi > 0 ? dpi : 96) / 96, MidpointRounding.AwayFromZero); return new FrameBorder(f, 0, f, f); }

    /// <summary>The visible window grown by the frame = the raw window rect.</summary>
    public Rect Around(Rect visible) => new(visible.Left - Left, visible.Top - Top, visible.Right + Right, visible.Bottom + Bottom);

    /// <summary>The visible rect with the frame removed = the window rect shrunk inward on every side.</summary>
    public Rect Inside(Rect window) => new(window.Left + Left, window.Top + Top, window.Right - Right, window.Bottom - Bottom);
}
