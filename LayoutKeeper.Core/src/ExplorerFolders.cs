using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// File Explorer's folder windows: which folders they show, read through the shell's ShellWindows
/// list, and which folder paths are safe to open again.
/// </summary>
public static class ExplorerFolders
{
    /// <summary>Held around every late-bound shell COM call, so they never run at once.</summary>
    public static readonly object ShellComLock = new();

    /// <summary>Files that run something when opened, rather than show a document.</summary>
    private static readonly string[] Runnable =
    [
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".msc", ".cpl", ".hta", ".lnk", ".url",
        ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".reg", ".jar", ".application", ".appref-ms",
    ];

    /// <summary>A folder window of File Explorer, by its window class (not the desktop or the
    /// taskbar, which explorer.exe also owns).</summary>
    public static bool IsExplorerWindow(WindowSnapshot w) =>
        w.ClassName is "CabinetWClass" or "ExploreWClass";

    /// <summary>A folder path in one form for comparing: trimmed, unquoted, and without a trailing
    /// backslash except on a drive's root (<c>C:\</c>).</summary>
    public static string Normalize(string path)
    {
        var trimmed = path.Trim().Trim('"').Trim();
        var bare = trimmed.TrimEnd('\\', '/');
        return bare.Length == 2 && bare[1] == ':' ? bare + "\\" : bare.Length == 0 ? trimmed : bare;
    }

    /// <summary>Whether a path names a program or script that runs when opened.</summary>
    public static bool IsRunnable(string path) =>
        Runnable.Any(e => Normalize(path).TrimEnd('.').EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a saved folder may be put on Explorer's command line: one plain full path (a drive
    /// path or a network share), no quotes or switches, and nothing that would run.
    /// </summary>
    public static bool IsSafeToOpen(string folder)
    {
        var path = Normalize(folder);
        var full = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\'
                   || path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?", StringComparison.Ordinal);
        return full && !path.Contains('"') && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && !IsRunnable(path);
    }

    /// <summary>
    /// The folder an Explorer window shows, from its tabs: the tab whose name is the window's title
    /// (the selected one), otherwise its first tab; null when it has none.
    /// </summary>
    public static string? Pick(string title, IReadOnlyList<ExplorerTab> tabs) =>
        (tabs.FirstOrDefault(t => string.Equals(title, t.Name, StringComparison.OrdinalIgnoreCase)
                                  || title.StartsWith(t.Name + " - ", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(Normalize(title), Normalize(t.Path), StringComparison.OrdinalIgnoreCase))
         ?? tabs.FirstOrDefault())?.Path;

    /// <summary>
    /// The folders open in File Explorer, by the handle of the window that shows them (each tab of a
    /// window is one entry). Only file system folders are listed, so a window on Home or This PC has
    /// none. Empty where the shell cannot be asked.
    /// </summary>
    public static Dictionary<nint, IReadOnlyList<ExplorerTab>> GetByWindow()
    {
        var found = new Dictionary<nint, List<ExplorerTab>>();
        lock (ShellComLock)
        {
            var windowsType = Type.GetTypeFromCLSID(NativeMethods.CLSID_ShellWindows);
            object? windows = null;
            try
            {
                windows = windowsType is null ? null : Activator.CreateInstance(windowsType);
                // The count is read once, so a window that opens during the loop is not visited.
                int count = windows is null ? 0 : ((dynamic)windows).Count;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        dynamic item = ((dynamic)windows!).Item(i);
                        // Internet Explorer windows are in the list too; having no Folder, they
                        // fail the binder and are left out, as are Home and This PC ("::{...}").
                        string path = item.Document.Folder.Self.Path;
                        if (string.IsNullOrEmpty(path) || path.StartsWith("::", StringComparison.Ordinal))
                            continue;
                        var handle = (nint)(long)item.HWND;
                        if (!found.TryGetValue(handle, out var tabs))
                            found[handle] = tabs = [];
                        tabs.Add(new ExplorerTab((string)item.LocationName ?? "", path));
                    }
                    catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException)
                    {
                        // A window that closed while it was read, or one that is not a folder.
                    }
                }
            }
            catch (Exception ex) when (ex is COMException or TargetInvocationException or RuntimeBinderException)
            {
                // No shell to ask (Explorer not running, or no COM at all as under Mono).
                AppLog.Info($"Explorer folders: couldn't read the open windows ({ex.GetType().Name})");
            }
            finally
            {
                if (windows is not null && Marshal.IsComObject(windows))
                    Marshal.ReleaseComObject(windows);
            }
        }
        return found.ToDictionary(p => p.Key, p => (IReadOnlyList<ExplorerTab>)p.Value);
    }
}
