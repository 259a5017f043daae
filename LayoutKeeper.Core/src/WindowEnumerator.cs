using System.Runtime.InteropServices;
using System.Text;
using LayoutKeeper.Core.Interop;
using static LayoutKeeper.Core.Interop.NativeMethods;

namespace LayoutKeeper.Core;

/// <summary>Enumerating windows, and asking where one currently sits or whether it has gone away.</summary>
public static class WindowEnumerator
{
    private const string StoreAppFrameClass = "ApplicationFrameWindow";

    /// <summary>
    /// How far each edge of a window's DWM frame bounds lies inside its own window rectangle — the left, the top,
    /// the right and the bottom. <see langword="null"/> while the window is gone, minimized or maximized, when
    /// either rectangle can't be read, or when any gap is negative or larger than 40 pixels.
    /// </summary>
    public static FrameBorder? FrameBorderOf(nint hWnd)
    {
        if (!IsWindow(hWnd) || IsIconic(hWnd) || IsZoomed(hWnd)) return null;
        if (!GetWindowRect(hWnd, out var own)) return null;
        // A nonzero result is a failure HRESULT; the frame bounds are the visible edges, inside
        // the window rectangle.
        if (DwmGetWindowRect(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var frame, Marshal.SizeOf<RECT>()) != 0) return null;
        // Example: window rectangle (0,0)-(1000,800) and frame (7,0)-(993,793) give gaps of 7, 0,
        // 7 and 7.
        var border = new FrameBorder(frame.Left - own.Left, frame.Top - own.Top, own.Right - frame.Right, own.Bottom - frame.Bottom);
        // A normal window's gaps are a few pixels each; a negative or much larger one can't be trusted.
        bool implausible = border.Left is < 0 or > 40 || border.Top is < 0 or > 40
            || border.Right is < 0 or > 40 || border.Bottom is < 0 or > 40;
        return implausible ? null : border;
    }

    /// <summary>Whether the window is still there.</summary>
    public static bool Exists(nint hWnd) => IsWindow(hWnd);

    /// <summary>Whether the window's rectangle matches its restore place, shifted by the offset of its monitor's work
    /// area from the monitor's edge, to within a pixel on each side.</summary>
    public static bool IsAtRestoreSpot(nint hWnd)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
        if (!GetWindowPlacement(hWnd, ref placement) || !GetWindowRect(hWnd, out var rect)) return false;
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(MONITORINFOEX)) };
        // The restore place is in work-area coordinates, so it's shifted by where the work area starts on its monitor.
        var monitor = MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return false;
        // Example: with a 40-pixel taskbar along the monitor's top, dy is 40, so a restore Top of
        // 100 expects the rectangle's Top at 140.
        int dx = info.rcWork.Left - info.rcMonitor.Left, dy = info.rcWork.Top - info.rcMonitor.Top;
        var place = placement.rcNormalPosition;
        // Each edge may differ by at most one pixel, in either direction.
        return Math.Abs(place.Left + dx - rect.Left) <= 1 && Math.Abs(place.Top + dy - rect.Top) <= 1
            && Math.Abs(place.Right + dx - rect.Right) <= 1 && Math.Abs(place.Bottom + dy - rect.Bottom) <= 1;
    }

    /// <summary>Whether the window's process runs elevated. <c>true</c> also when opening the process or its token is
    /// refused with access denied; <c>false</c> when the window's gone, the process can't be opened for another reason,
    /// or its token can't be read.</summary>
    public static bool IsElevated(nint hWnd)
    {
        NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
        // A process ID of 0 means the window is already gone.
        if (pid == 0) return false;
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
            // TokenElevation is a single 32-bit value, hence the 4-byte buffer; nonzero means
            // elevated.
            try { return GetTokenInformation(token, 20 /*TokenElevation*/, out int elevated, 4, out _) && elevated != 0; }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Snapshots every real top-level window: visible, unowned, uncloaked (virtual desktops, manually
    /// hidden UWP windows) and with a title — minus the system surfaces and LayoutKeeper's own.
    /// </summary>
    public static IReadOnlyList<OpenWindow> GetOpenWindows()
    {
        var windows = new List<OpenWindow>();
        uint ownProcessId = (uint)Environment.ProcessId;
        // Each process's path and App ID are read once, not once per window.
        var processes = new Dictionary<uint, ProcessIdentity>();

        EnumWindows((h, _) =>
        {
            if (TryCapture(h, ownProcessId, processes) is { } snapshot)
                windows.Add(new OpenWindow(h, snapshot));
            // Returning true keeps EnumWindows going through every top-level window.
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    private static WindowSnapshot? TryCapture(nint hWnd, uint ownProcessId,
        Dictionary<uint, ProcessIdentity> processIds)
    {
        if (!IsWindowVisible(hWnd)) return null;
        // Checks are ordered so the cheap style tests turn windows away before title, class and
        // process are read.
        if (GetWindow(hWnd, GW_OWNER) != IntPtr.Zero) return null;            // owned = dialog/tooltip
        var ex = GetWindowLongPtr(hWnd, GWL_EXSTYLE);
        if ((ex.ToInt64() & WS_EX_TOOLWINDOW) != 0) return null;              // floating toolbars, etc.
        if (IsCloaked(hWnd)) return null;

        string title = GetTitle(hWnd);
        if (title.Length == 0) return null;

        string cls = GetClass(hWnd);
        if (IgnoredClasses.Contains(cls)) return null;

        GetWindowThreadProcessId(hWnd, out uint processId);
        // This keeps LayoutKeeper's own windows out of the list whatever its exe is named.
        if (processId == ownProcessId) return null;

        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hWnd, ref placement)) return null;

        // Any show command other than minimized or maximized, hidden included, counts as normal.
        var state = placement.showCmd switch
        {
            SW_SHOWMINIMIZED => WindowState.Minimized,
            SW_MAXIMIZE => WindowState.Maximized,
            _ => WindowState.Normal,
        };

        // A failed read is cached too, so a protected process isn't opened again for each of its
        // windows.
        if (!processIds.TryGetValue(processId, out var process)) processIds[processId] = process = GetProcessIdentity(processId);
        bool browser = RemoteDesktop.IsBrowser(process.Path ?? "");
        // The window's App ID is read only for browsers, where it decides between remote app and
        // browser profile.
        var appId = browser ? GetWindowAppId(hWnd) : null;
        bool remoteApp = browser && RemoteDesktop.IsRemoteAppId(appId);
        return new WindowSnapshot(
            process.Path ?? "",
            title,
            cls,
            // The restore place — the window's bounds when it's neither minimized nor maximized.
            DisplayEnumerator.ToRect(placement.rcNormalPosition),
            state,
            (placement.flags & WPF_RESTORETOMAXIMIZED) != 0,
            DisplayEnumerator.GetDeviceNameForWindow(hWnd),
            process.AppUserModelId ?? (cls == StoreAppFrameClass ? GetWindowAppId(hWnd) : null),
            true,
            null,
            OpenWithOrigin.Unknown,
            remoteApp)
        { BrowserProfile = browser && !remoteApp
            ? BrowserProfiles.FromAppId(appId, BrowserProfiles.For(process.Path!).Select(p => p.Directory))
            : null };
    }

    private static string? GetWindowAppId(nint hWnd)
    {
        var iid = typeof(IPropertyStore).GUID;
        if (SHGetPropertyStoreForWindow(hWnd, ref iid, out var store) != 0 || store is null) return null;
        try
        {
            var key = NativeMethods.PKEY_AppUserModel_ID;
            if (store.GetValue(ref key, out var value) != 0) return null;
            // Only a nonempty string value counts; it is copied out before PropVariantClear frees
            // it.
            try { return value.vt == NativeMethods.VT_LPWSTR ? Marshal.PtrToStringUni(value.pointerValue) is { Length: > 0 } name ? name : null : null; }
            finally { PropVariantClear(ref value); }
        }
        finally { Marshal.ReleaseComObject(store); }
    }

    /// <summary>Windows 10/11 list cloaked windows (other virtual desktops, hidden UWP windows) as visible;
    /// DWM tells them apart.</summary>
    private static bool IsCloaked(nint hWnd)
    {
        // If the attribute can't be read, the window is treated as not cloaked.
        return DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
    }

    private static string GetTitle(nint hWnd)
    {
        int len = GetWindowTextLength(hWnd);
        if (len == 0) return "";
        // One more character for the terminating null that GetWindowText writes.
        var sb = new StringBuilder(len + 1);
        GetWindowText(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string GetClass(nint hWnd)
    {
        // Window class names are at most 256 characters.
        var sb = new StringBuilder(256);
        GetClassName(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>A process's image path and its AUMID, together, one process open. A process the open fails for (protected)
    /// reads as null for both, and is remembered that way.</summary>
    private sealed record ProcessIdentity(string? Path, string? AppUserModelId);

    private static ProcessIdentity GetProcessIdentity(uint processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero) return new ProcessIdentity(null, null);
        try
        {
            // The image path; null (distinct from "") when it can't be read.
            var image = new StringBuilder(1024);
            // The size goes in as the buffer's capacity and comes back as the length written.
            uint size = (uint)image.Capacity;
            string? path = QueryFullProcessImageName(process, 0, image, ref size) ? image.ToString() : null;
            // The package app's AUMID, where Windows has store apps; null when there's none.
            var app = new StringBuilder(130);
            uint appSize = (uint)app.Capacity;
            string? appId = WindowsVersion.HasStoreApps
                && NativeMethods.GetApplicationUserModelId(process, ref appSize, app) == NativeMethods.ERROR_SUCCESS
                ? app.ToString() : null;
            // An empty App ID is stored as null, so callers only test for null.
            return new ProcessIdentity(path, string.IsNullOrEmpty(appId) ? null : appId);
        }
        finally { CloseHandle(process); }
    }

    // Shell surfaces that are never part of a layout.
    private static readonly HashSet<string> IgnoredClasses = new(StringComparer.Ordinal)
    {
        "Progman",                          // desktop
        "WorkerW",                          // desktop under icons
        "Shell_TrayWnd",                    // taskbar + notification area
        "Shell_SecondaryTrayWnd",           // taskbar on another screen
    };
}
