using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Turns the shell's icon pixels from Core into a bitmap the UI can draw.</summary>
internal static class ShellIconBitmap
{
    /// <summary>A new bitmap of the icon, with its transparency; the caller owns it.</summary>
    public static Bitmap ToBitmap(this ShellIcon icon)
    {
        var bitmap = new Bitmap(icon.Width, icon.Height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, icon.Width, icon.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Row by row, since the bitmap's stride may be wider than the icon's rows.
            for (int row = 0; row < icon.Height; row++)
                Marshal.Copy(icon.Bgra, row * icon.Width * 4, data.Scan0 + row * data.Stride, icon.Width * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
