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
