using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Chrome Remote Desktop at its own address, as a Chrome app window rather than a tab.
/// </summary>
public static class RemoteDesktop
{
    /// <summary>The page the tool lives at.</summary>
    public const string AccessUrl = "https://remotedesktop.google.com/access";

    /// <summary>What puts the page in a window of its own instead of a tab.</summary>
    public const string AppArgument = "--app=" + AccessUrl;

    /// <summary>What it is called, which is also how its window is recognized.</summary>
    public const string Name = "Chrome Remote Desktop";

    /// <summary>
    /// Whether a window title is this tool's: it names the tool, and is not the title of an
    /// ordinary Chrome or Edge window, which carries the browser's name after it.
    /// </summary>
    public static bool IsRemoteTitle(string title) =>
        title.Contains(Name, StringComparison.OrdinalIgnoreCase)
        && !title.EndsWith(" - Google Chrome", StringComparison.OrdinalIgnoreCase)
        && !title.Contains(" - Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the program is a browser, by its file name.</summary>
    public static bool IsBrowser(string processPath) =>
        Browsers.Contains(Path.GetFileName(processPath), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether an app identifier names this tool.</summary>
    public static bool IsRemoteAppId(string? appId) =>
        appId is not null && appId.Contains("remotedesktop", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a window is this tool's: a browser window that was saved as the remote screen,
    /// was opened with the tool's app address, or carries the tool's title.
    /// </summary>
    public static bool IsRemote(WindowSnapshot window) =>
        IsBrowser(window.ProcessPath)
        && (window.IsRemoteScreen || window.OpenWith == AppArgument || IsRemoteTitle(window.Title));

    /// <summary>
    /// Chrome, or else Edge, through its App Paths registration.
    /// </summary>
    public static string? FindBrowser()
    {
        // Chrome is tried before Edge, and the current user before the machine, for each.
        foreach (string name in Browsers)
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + name))
        {
            if (key?.GetValue(null) is string located && File.Exists(located.Trim('"'))) return located.Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Opens the tool in an app window of the browser.
    /// </summary>
    public static void Open(string browser)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(browser, AppArgument) { UseShellExecute = false };
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>Where the window opens, on whichever screen it is to open on.</summary>
    public static WindowSnapshot WindowFor(MonitorSnapshot monitor, string browser)
    {
        // Most of the screen.
        int left = monitor.Bounds.Left + monitor.WorkArea.Width / 10;
        // The offsets come from the work area but start at the monitor's full bounds. On
        // 1920×1040: left 192, top 104, 1536 by 832.
        int top = monitor.Bounds.Top + monitor.WorkArea.Height / 10;
        var bounds = new Rect(left, top, left + monitor.WorkArea.Width * 8 / 10, top + monitor.WorkArea.Height * 8 / 10);

        // Marked as the remote screen and opened with the app address, so that it is recognized
        // as the tool's window and not taken for a tab.
        return new WindowSnapshot(browser, Name, "Chrome_WidgetWin_1", bounds, WindowState.Maximized, false,
            monitor.DeviceName, null, IsRemoteScreen: true, OpenWith: AppArgument,
            OpenWithOrigin: OpenWithOrigin.Chosen);
    }

    private static readonly string[] Browsers = { "chrome.exe", "msedge.exe" };
}
