using System.Diagnostics;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// When the remote screen counts as unattended, and how its windows are found and closed. Kept
/// apart from the screen's own code so that it can be tested without a remote session.
/// </summary>
public static class RemotePrivacy
{
    /// <summary>The time the menu starts at.</summary>
    public const int DefaultAwayMinutes = 10;

    /// <summary>The minutes the menu offers.</summary>
    public static readonly int[] AwayChoices = { 5, 10, 15, 30 };

    /// <summary>Whether it is too long since there was anything to see. Zero means never.</summary>
    public static bool IsAway(TimeSpan idle, TimeSpan limit) => limit > TimeSpan.Zero && idle >= limit;

    /// <summary>The remote windows among those open; <paramref name="extra"/> names more.</summary>
    public static IReadOnlyList<OpenWindow> RemoteWindows(IEnumerable<OpenWindow> open,
        Func<WindowSnapshot, bool>? extra = null) =>
        open.Where(w => RemoteDesktop.IsRemote(w.Snapshot) || RemoteConnect.IsSession(w.Snapshot)
            || (extra?.Invoke(w.Snapshot) ?? false)).ToList();

    /// <summary>
    /// Time since the last keyboard or mouse input in this session; zero when it cannot be asked.
    /// </summary>
    public static TimeSpan IdleTime()
    {
        var info = new NativeMethods.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.LASTINPUTINFO>() };
        if (!NativeMethods.GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both values are milliseconds since boot held in 32 bits; the unchecked subtraction stays
        // right when the counter wraps after about 49.7 days.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    /// <summary>
    /// Asks a window to close itself, as the user would from its own menu.
    /// </summary>
    public static void Disconnect(IntPtr window) => NativeMethods.PostMessage(window, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

    /// <summary>
    /// Closes a remote window. Remote Desktop asks before it closes a session, and nobody may be
    /// there to answer, so when its window is still there three seconds later and still belongs
    /// to Remote Desktop, its process is ended.
    /// </summary>
    public static void Disconnect(OpenWindow window)
    {
        Disconnect(window.Handle);
        if (!RemoteConnect.EndsByProcess(window.Snapshot)) return;

        // Copied out so the delayed work holds only the handle.
        nint handle = window.Handle;
        // Run on the thread pool after three seconds, so the caller is not held up.
        Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
        {
            // A handle can be reused by another window; the process name is checked below before
            // anything is ended.
            if (!NativeMethods.IsWindow(handle) || NativeMethods.GetWindowThreadProcessId(handle, out uint owner) == 0) return;
            try
            {
                using var process = Process.GetProcessById(unchecked((int)owner));
                if (string.Equals(process.ProcessName, "mstsc", StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    AppLog.Info("Remote screen: Remote Desktop asked before closing, so its connection was ended");
                }
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }, TaskScheduler.Default);
    }

    /// <summary>Where a window is, or null when it has no place on the screen at the moment.</summary>
    public static Rect? Bounds(IntPtr window) =>
        NativeMethods.IsWindow(window) && !NativeMethods.IsIconic(window) && NativeMethods.IsWindowVisible(window)
            && NativeMethods.GetWindowRect(window, out var rect) ? new Rect(rect.Left, rect.Top, rect.Right, rect.Bottom) : null;
}
