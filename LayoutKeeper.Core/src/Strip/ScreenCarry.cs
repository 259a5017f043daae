namespace LayoutKeeper.Core.Strip;

using System;

/// <summary>Where a screen carries from one work area to another. Pure.</summary>
public static class ScreenCarry
{
    /// <summary>Maps a visible window's rectangle from one work area onto another: position
    /// and size scale with the areas, the size no smaller than its minimum nor larger than
    /// the target area, and the result kept inside the target area. Pure.</summary>
    public static Rect Map(Rect visible, Rect fromArea, Rect toArea, (int W, int H)? minimum)
    {
        // These are the scale factors from the old area to the new. A zero-width or zero-height
        // source is treated as 1 to avoid dividing by zero.
        var w = (double)toArea.Width / Math.Max(1, fromArea.Width);
        var h = (double)toArea.Height / Math.Max(1, fromArea.Height);
        // The size scales first and then grows to its minimum. The area's own size caps it last,
        // so a minimum larger than the area is cut down to fit.
        var cw = Math.Min(toArea.Width, Math.Max((int)Math.Round(visible.Width * w), minimum?.W ?? 0));
        var ch = Math.Min(toArea.Height, Math.Max((int)Math.Round(visible.Height * h), minimum?.H ?? 0));
        // The offset from the old area's corner scales the same way. Example: 200 px in from the
        // left of a 1000-wide area becomes 400 in a 2000-wide one.
        var cx = toArea.Left + (int)Math.Round((visible.Left - fromArea.Left) * w);
        var cy = toArea.Top + (int)Math.Round((visible.Top - fromArea.Top) * h);
        // Clamping with the final size keeps the whole window inside the area. Because the size is
        // capped at the area first, the clamp range is never inverted.
        cx = Math.Clamp(cx, toArea.Left, toArea.Right - cw);
        cy = Math.Clamp(cy, toArea.Top, toArea.Bottom - ch);
        return new(cx, cy, cx + cw, cy + ch);
    }
}
