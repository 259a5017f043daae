using System.Drawing.Drawing2D;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>A previous frame of a window, for a tile whose window has since gone: taken while
/// it was there, painted in its place.</summary>
internal static class StripStill
{
    /// <summary>Takes a picture of the window, scaled to at most <paramref name="maxWidth"/> wide,
    /// or null when it can't be taken or looks blank.</summary>
    public static Bitmap? Capture(nint window, int maxWidth)
    {
        // Gone or minimized windows, and sizes under 8 or over 16384 pixels on a side, give no
        // picture.
        if (!WindowEnumerator.Exists(window) || WindowPictures.IsMinimized(window)
            || WindowPictures.Bounds(window) is not { Width: >= 8 and <= 16384, Height: >= 8 and <= 16384 } a)
        {
            return null;
        }

        using Bitmap picture = new(a.Width, a.Height);
        using (Graphics graphics = Graphics.FromImage(picture))
        {
            nint hdc = graphics.GetHdc();
            try
            {
                // Returns inside the try so the finally still releases the device context before
                // the bitmap is disposed.
                if (!WindowPictures.Print(window, hdc))
                {
                    return null;
                }
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }
        }

        // Only the visible part of the window when it lies within the picture; otherwise all of it.
        Rect? inside = WindowPictures.VisiblePart(window);
        // The visible part is used only if it lies wholly inside the printed picture; otherwise
        // the whole window is kept.
        Rectangle crop = inside is { Width: > 0, Height: > 0 } v && v.Right <= a.Width && v.Bottom <= a.Height
            ? new Rectangle(v.Left, v.Top, v.Width, v.Height)
            : new Rectangle(0, 0, a.Width, a.Height);

        // Never scales up; e.g. a 1200×800 crop at maxWidth 300 gives 300×200, and height is at
        // least 1.
        int width = Math.Min(maxWidth, crop.Width);
        int height = Math.Max(1, (int)Math.Round(crop.Height * (double)width / crop.Width));
        Bitmap scaled = new(width, height);
        using (Graphics graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(picture, new Rectangle(0, 0, width, height), crop, GraphicsUnit.Pixel);
        }

        // A grid of sampled pixels; a picture that looks blank isn't kept.
        List<int> corners = [];
        // Sampling starts a tenth in and steps an eighth, giving about 9×9 points; the step is at
        // least 1 on tiny pictures.
        for (int y = height / 10; y < height; y += Math.Max(1, height / 8))
        {
            for (int x = width / 10; x < width; x += Math.Max(1, width / 8))
            {
                // Alpha is masked off so only color is compared.
                corners.Add(scaled.GetPixel(x, y).ToArgb() & 0xffffff);
            }
        }
        if (StripPictures.LooksBlank(corners))
        {
            // The scaled bitmap isn't returned here, so it is disposed before returning null.
            scaled.Dispose();
            return null;
        }

        return scaled;
    }
}
