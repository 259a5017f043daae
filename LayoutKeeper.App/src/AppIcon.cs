using System.Drawing;

namespace LayoutKeeper.App;

/// <summary>The application's own icon, bundled as a resource.</summary>
internal static class AppIcon
{
    /// <summary>The icon at the system's small icon size.</summary>
    public static Icon Small { get; } = Load(SystemInformation.SmallIconSize);

    /// <summary>What sits on the window frame: the whole icon with all its sizes, so Windows can
    /// pick the one that fits.</summary>
    public static Icon Window { get; } = Load(size: null);

    /// <summary>A padlock, for the windows that ask for a passcode.</summary>
    public static Icon Lock { get; } = DrawLock();

    /// <summary>The padlock drawn at 32 pixels: a shackle over a filled body. Its handle is
    /// kept for as long as the app runs.</summary>
    private static Icon DrawLock()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        using (var shackle = new Pen(Theme.Text, 3.5f))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawArc(shackle, 9, 3, 14, 16, 180, 180);
            g.DrawLine(shackle, 9, 11, 9, 15);
            g.DrawLine(shackle, 23, 11, 23, 15);
            Theme.Fill(g, new RectangleF(5, 14, 22, 16), 3, Theme.Highlight);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>The icon as a picture at <paramref name="pixels"/>.</summary>
    public static Bitmap Image(int pixels)
    {
        using Icon icon = Load(new Size(pixels, pixels));
        // The bitmap is a separate copy, so the icon can be disposed once it is made.
        return icon.ToBitmap();
    }

    /// <summary>The icon at <paramref name="size"/>, or with all its sizes when none is given.</summary>
    private static Icon Load(Size? size)
    {
        using Stream stream = typeof(AppIcon).Assembly.GetManifestResourceStream("LayoutKeeper.ico")
            ?? throw new InvalidOperationException("LayoutKeeper.ico is missing from the build.");
        // Without a size the whole icon with every size inside it is kept; with one, the closest
        // size in the file is chosen.
        return size is { } wanted ? new Icon(stream, wanted) : new Icon(stream);
    }
}
