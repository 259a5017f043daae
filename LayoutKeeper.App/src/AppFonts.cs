using System.Drawing.Text;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Plus Jakarta Sans, the typeface used across the product. It only covers Latin
/// scripts, so the languages it does not cover use Windows' own typeface.</summary>
internal static class AppFonts
{
    /// <summary>
    /// Language codes compared with L.Current; for these the typeface is never loaded and Family
    /// stays null.
    /// </summary>
    private static readonly string[] NotCovered = ["ru", "ja", "ko", "zh-Hans", "zh-Hant"];
    private static readonly PrivateFontCollection Collection = new();
    /// <summary>
    /// Declared after Collection so that static initialisation has the collection ready before Load
    /// runs.
    /// </summary>
    private static readonly FontFamily? Family = NotCovered.Contains(L.Current) ? null : Load();
    private const float BodySize = 8.5F;

    /// <summary>
    /// Null when the typeface is not loaded; callers must then keep the default font.
    /// </summary>
    public static Font? Body { get; } = Family is null ? null : new Font(Family, BodySize);

    /// <summary>The heading typeface at <paramref name="size"/> points, or Windows' own when the
    /// typeface is not loaded.</summary>
    public static Font Heading(float size)
    {
        return Family != null ? new Font(Family, size, FontStyle.Bold) : new Font(Control.DefaultFont.FontFamily, size, FontStyle.Bold);
    }

    private static FontFamily? Load()
    {
        try
        {
            // Each embedded weight is handed both to GDI+ and to the window chrome. Its memory must
            // stay for as long as it is used, which is until the app ends.
            foreach (string file in new[] { "PlusJakartaSans-Regular.ttf", "PlusJakartaSans-Bold.ttf" })
            using (Stream source = typeof(AppFonts).Assembly.GetManifestResourceStream(file) ?? throw new FileNotFoundException(file))
            using (MemoryStream copy = new())
            {
                source.CopyTo(copy);
                byte[] bytes = copy.ToArray();
                // Unmanaged memory is never freed here, since both GDI+ and the window chrome read
                // from this buffer for the life of the app.
                nint buffer = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                Collection.AddMemoryFont(buffer, bytes.Length);
                WindowChrome.AddPrivateFont(buffer, bytes.Length);
            }
            // Both weights share one family, so the first family stands for the regular and bold
            // faces alike.
            return Collection.Families.FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or ExternalException or ArgumentException)
        {
            // Never more than Windows' own typeface, and not a problem worth showing anyone.
            AppLog.Info("Font not loaded, using Windows' font: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
