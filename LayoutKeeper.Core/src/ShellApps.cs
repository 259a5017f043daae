using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// A bitmap as raw bytes - no drawing type in Core, so the caller turns this
/// into the image its UI is made of. <see cref="Bgra"/> is <c>Width × Height</c>
/// pixels in BGRA order, top row first.
/// </summary>
public sealed record ShellIcon(int Width, int Height, byte[] Bgra);

/// <summary>
/// The Windows shell's answers about an app: what it is called and what its icon
/// looks like.
///
/// Packaged apps are resolved by their <c>AppUserModelID</c> through the
/// <c>AppsFolder</c> shell folder, everything else by its file path. That is why
/// the same two calls serve a window, an ignore-list entry and a startup item.
/// </summary>
public static class ShellApps
{
    private const int SIIGBF_ICONONLY = 0x4;

    /// <summary>
    /// What an app is called, from either way of keeping one.
    /// Packaged apps come back by the name they are installed under.
    /// </summary>
    public static string NameOf(IgnoreCandidate app)
    {
        // A live window gives the most exact answer, so the first one wins over the saved entry
        // text.
        if (app.Windows.Count > 0)
            return NameOf(app.Windows[0]);
        // An entry with '!' is read as an AppUserModelID. If the shell has no name for it, the
        // text before the first '_' is used, which for a package family name is the package name.
        if (app.Entry.Contains('!'))
            return DisplayName(AppsFolder(app.Entry)) ?? app.Entry.Split('_')[0];
        // Any other entry is a path, and the app is called by its file name without the extension.
        return Path.GetFileNameWithoutExtension(app.Entry);
    }

    /// <summary>A row with no window is named by the installed app it stands for, when known.</summary>
    public static string NameOf(IgnoreCandidate app, IReadOnlyList<InstalledApp>? installed) =>
        app.Windows.Count == 0 && installed?.FirstOrDefault(a => a.Matches(app)) is { } found ? found.Name : NameOf(app);

    public static string NameOf(WindowSnapshot w)
    {
        // A window from a packaged app is named the same way as a packaged entry, before its
        // process path is looked at at all.
        if (w.AppUserModelId is { Length: > 0 } aumid)
            return DisplayName(AppsFolder(aumid)) ?? aumid.Split('_')[0];

        var exe = Path.GetFileName(w.ProcessPath);

        // `explorer.exe` describes itself as the Windows shell, which is not
        // what anyone calls the window of a folder they opened.
        if (exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            return "File Explorer";

        try
        {
            // The version resource's description is preferred because it usually reads better than
            // the exe name. A blank or whitespace-only description falls through to the file name.
            var description = FileVersionInfo.GetVersionInfo(w.ProcessPath).FileDescription?.Trim();
            if (!string.IsNullOrEmpty(description)) return description;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The file may be gone or unreadable, and a snapshot read from a
            // save file can hold any path; fall back to the file name.
        }
        return Path.GetFileNameWithoutExtension(exe);
    }

    /// <summary>
    /// The icon an app is drawn with, or null where there is none to give.
    /// </summary>
    public static ShellIcon IconOf(IgnoreCandidate app, int size)
    {
        if (app.Windows.Count > 0)
        {
            var w = app.Windows[0];
            return Icon(w.AppUserModelId is { Length: > 0 } ? AppsFolder(w.AppUserModelId) : w.ProcessPath, size);
        }
        // Packaged entries are looked up through AppsFolder, just as NameOf does.
        if (app.Entry.Contains('!')) return Icon(AppsFolder(app.Entry), size);
        // Only an entry with a backslash is handed to the shell as a path. A bare file name gives
        // no icon rather than whatever the shell would guess it to be.
        return app.Entry.Contains('\\') ? Icon(app.Entry, size) : null;
    }

    public static ShellIcon IconOf(WindowSnapshot w, int size)
    {
        return Icon(w.AppUserModelId is { Length: > 0 } aumid ? AppsFolder(aumid) : w.ProcessPath, size);
    }

    /// <summary>
    /// The icon of whatever <paramref name="source"/> points at. A startup item
    /// is a file path or an <c>AppUserModelId</c> - the same two ways a window
    /// and an ignore-list entry carry one - so the Start menu uses this rather
    /// than learn about startup items.
    /// </summary>
    public static ShellIcon IconAt(string source, int size)
    {
        return Icon(source, size);
    }

    /// <summary>
    /// Prefixing shell:AppsFolder\ makes an AppUserModelID something SHCreateItemFromParsingName
    /// can parse.
    /// </summary>
    private static string AppsFolder(string appId) => @"shell:AppsFolder\" + appId;

    /// <summary>The name the shell shows for an item, or null.</summary>
    private static string DisplayName(string parsingName)
    {
        var iid = typeof(NativeMethods.IShellItem).GUID;
        // Any failure to create the item, or an object without IShellItem, counts as no name.
        // Callers then fall back to text taken from the id itself.
        if (NativeMethods.SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out var obj) != 0
            || obj is not NativeMethods.IShellItem item)
        {
            return null;
        }
        try
        {
            // The COM object is released on every path once it has been created, including the one
            // where the name comes back empty.
            return item.GetDisplayName(NativeMethods.SIGDN_NORMALDISPLAY, out var name) == 0
                && !string.IsNullOrWhiteSpace(name) ? name : null;
        }
        finally { Marshal.ReleaseComObject(item); }
    }

    private static ShellIcon Icon(string parsingName, int size)
    {
        var iid = typeof(NativeMethods.IShellItemImageFactory).GUID;
        if (NativeMethods.SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out var obj) != 0
            || obj is not NativeMethods.IShellItemImageFactory factory)
        {
            return null;
        }
        // Starts at zero so the finally block only frees a bitmap the factory actually handed
        // back.
        var hbitmap = IntPtr.Zero;
        try
        {
            // Ask for the icon only, never a thumbnail of the file's contents.
            if (factory.GetImage(new NativeMethods.SIZE { cx = size, cy = size },
                                 SIIGBF_ICONONLY, out hbitmap) != 0
                || hbitmap == IntPtr.Zero)
            {
                return null;
            }
            return ReadPixels(hbitmap, size);
        }
        finally
        {
            // The GDI bitmap belongs to this method once GetImage returns it. It is deleted here
            // after its pixels have been copied into the managed array.
            if (hbitmap != IntPtr.Zero) NativeMethods.DeleteObject(hbitmap);
            Marshal.ReleaseComObject(factory);
        }
    }

    private static ShellIcon ReadPixels(IntPtr bitmap, int size)
    {
        // Negative height asks for the rows top-down.
        var info = new NativeMethods.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth = size,
            biHeight = -size,
            biPlanes = 1,
            biBitCount = 32,
        };
        // The buffer holds 32-bit pixels for a square of the requested size, for example 32 × 32 ×
        // 4 = 4096 bytes.
        var bytes = new byte[size * size * 4];
        var screen = NativeMethods.GetDC(IntPtr.Zero);
        try
        {
            // GetDIBits returns the number of rows it copied. Anything short of all of them gives
            // null rather than a partly filled icon.
            return NativeMethods.GetDIBits(screen, bitmap, 0, (uint)size, bytes, ref info, 0) == size
                ? new ShellIcon(size, size, bytes)
                : null;
        }
        finally { NativeMethods.ReleaseDC(IntPtr.Zero, screen); }
    }
}
