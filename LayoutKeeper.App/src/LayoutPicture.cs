using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A picture of what the desktop looked like while a layout was being
/// restored, so the browser recognizes a layout at a glance. It is taken
/// straight from the screen, with LayoutKeeper's own windows kept out of the
/// capture meanwhile. If anything goes wrong there simply isn't a picture; a
/// layout never fails over its picture.
/// </summary>
internal static class LayoutPicture
{
    /// <summary>
    /// The picture is stored at this fraction of the desktop's width and
    /// height.
    /// </summary>
    private const int Shrink = 8;
    /// <summary>
    /// How long the windows are left to settle before the capture when the
    /// caller names no time.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Passed to the JPEG encoder's Quality parameter, which takes 0 to 100; it is a long because
    /// that encoder parameter is built from a long.
    /// </summary>
    private const long JpegQuality = 75;

    /// <summary>
    /// The first Windows build that can keep a window out of screen captures.
    /// </summary>
    private const int ExcludeFromCaptureBuild = 19041;

    /// <summary>
    /// Takes the layout's picture after waiting <paramref name="settle"/> (or
    /// the default) for its windows to come to rest, and writes it where the
    /// layout's picture is kept.
    /// </summary>
    public static async Task TakeAsync(LayoutService service, Layout layout,
        TimeSpan? settle = null)
    {
        // With pictures turned off in settings, nothing is captured and no window is touched.
        if (!service.Settings.Load().ShowScreenshots) return;
        // The monitors the picture is drawn over are the ones recorded at save
        // time. A picture taken with others connected would be of a different
        // desktop than the layout is restored onto, so there's none at all.
        IReadOnlyList<MonitorSnapshot> connected = DisplayEnumerator.GetMonitors();
        // A differing count, or any saved monitor whose bounds match no connected one, means a
        // different desktop. With the counts equal, this is an exact match of bounds.
        if (layout.Monitors.Count != connected.Count ||
            !layout.Monitors.All(m => connected.Any(c => c.Bounds == m.Bounds)))
        {
            AppLog.Info($"Picture of \"{layout.Name}\" not taken: other monitors are connected");
            return;
        }
        // Only windows with a handle are collected, because hiding from capture and restoring
        // later both need that handle.
        List<Form> windows = Application.OpenForms.Cast<Form>()
            .Where(f => f.Visible && f.IsHandleCreated).ToList();
        // Older builds can't keep a window out of a capture, so there
        // LayoutKeeper's own windows are made fully transparent instead.
        bool canExclude = Environment.OSVersion.Version.Build >= ExcludeFromCaptureBuild;
        // Each opacity is recorded before anything changes, so the finally block can put back the
        // exact value rather than 1.
        Dictionary<Form, double> opacities = windows.ToDictionary(f => f, f => f.Opacity);
        foreach (Form window in windows)
        {
            if (canExclude)
                WindowChrome.HideFromScreenshots(window.Handle, true);
            else
                window.Opacity = 0;
        }
        try
        {
            // This wait starts only after the windows are hidden, so the hiding takes effect
            // before the screen is read.
            await Task.Delay(settle ?? Settle);
            // The path is looked up here, before the capture moves to a pool
            // thread.
            string path = service.Layouts.ScreenshotPath(layout.Name);
            Stopwatch clock = Stopwatch.StartNew();
            // The capture and the encoding run off the UI thread, so the UI thread stays free
            // while the windows are hidden.
            long bytes = await Task.Run(() => Capture(layout.Monitors, path));
            // Bytes are divided by 1024 with integer division, so 1,500 bytes is logged as 1 KB.
            AppLog.Info($"Picture of \"{layout.Name}\": {bytes / 1024} KB in {clock.ElapsedMilliseconds} ms");
        }
        catch (Exception e) when (e is Win32Exception or ExternalException or IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            // A closed screen device, a bitmap GDI+ refused, a folder that
            // can't be written; never worth disturbing a save for.
            AppLog.Info($"Picture of \"{layout.Name}\" not taken: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            // Windows may close during the await; a disposed form, or one without a handle, is
            // skipped so that restoring does not throw inside finally.
            foreach (Form window in windows.Where(w => !w.IsDisposed && w.IsHandleCreated))
            {
                if (canExclude)
                    WindowChrome.HideFromScreenshots(window.Handle, false);
                else
                    window.Opacity = opacities[window];
            }
        }
    }

    /// <summary>
    /// The picture of a saved layout, or null when LayoutKeeper has none of
    /// it. Read into memory first because the image keeps its file open for
    /// as long as it lives, and a card has to let go of it the moment its
    /// layout goes away.
    /// </summary>
    public static Bitmap? Load(LayoutService service, Layout layout)
    {
        // When pictures are turned off, any picture already on disk is ignored rather than shown.
        if (!service.Settings.Load().ShowScreenshots) return null;
        try
        {
            string path = service.Layouts.ScreenshotPath(layout.Name);
            if (!File.Exists(path)) return null;
            using MemoryStream stream = new(File.ReadAllBytes(path));
            using Image image = Image.FromStream(stream);
            // This copy is independent of the stream, which lets the stream and the decoded image
            // be disposed when the method returns.
            return new Bitmap(image);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A picture LayoutKeeper can no longer read is no picture at all;
            // the card still names the layout.
            AppLog.Info($"Picture of \"{layout.Name}\" unreadable: {e.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Writes the picture as a JPEG to <paramref name="path"/> and returns how
    /// many bytes it wrote. Laid out at the proportions of all monitors
    /// together, each monitor drawn at its own place. The canvas starts out
    /// black, so the gaps between monitors stay black.
    /// </summary>
    private static long Capture(IReadOnlyList<MonitorSnapshot> monitors, string path)
    {
        // The union of all monitors may start at negative coordinates, for example a monitor to
        // the left of the main one. Offsets are taken from this corner.
        int left = monitors.Min(m => m.Bounds.Left);
        int top = monitors.Min(m => m.Bounds.Top);
        // For two 1920x1080 monitors side by side, width is 3840 and height is 1080, so the canvas
        // is 480x135.
        int width = monitors.Max(m => m.Bounds.Right) - left;
        int height = monitors.Max(m => m.Bounds.Bottom) - top;

        using Bitmap canvas = new(Math.Max(1, width / Shrink),
            Math.Max(1, height / Shrink), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics graphics = Graphics.FromImage(canvas))
        {
            // Cleared first so that areas no monitor covers stay black, as the summary describes.
            graphics.Clear(Color.Black);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            foreach (MonitorSnapshot monitor in monitors)
            {
                Rect shot = monitor.Bounds;
                using Bitmap screen = new(shot.Width, shot.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                using (Graphics source = Graphics.FromImage(screen))
                    source.CopyFromScreen(shot.Left, shot.Top, 0, 0,
                        new Size(shot.Width, shot.Height), CopyPixelOperation.SourceCopy);
                graphics.DrawImage(screen,
                    new RectangleF((float)(shot.Left - left) * canvas.Width / width,
                        (float)(shot.Top - top) * canvas.Height / height,
                        (float)shot.Width * canvas.Width / width,
                        (float)shot.Height * canvas.Height / height));
            }
        }
        using MemoryStream jpeg = new();
        // First() throws if no JPEG encoder is installed. That InvalidOperationException is not
        // among the exceptions TakeAsync catches.
        System.Drawing.Imaging.ImageCodecInfo codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using System.Drawing.Imaging.EncoderParameters settings = new(1);
        settings.Param[0] = new System.Drawing.Imaging.EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality, JpegQuality);
        canvas.Save(jpeg, codec, settings);
        // The file is written only after encoding succeeds, so a failed encode leaves any earlier
        // picture in place.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, jpeg.ToArray());
        return jpeg.Length;
    }
}
