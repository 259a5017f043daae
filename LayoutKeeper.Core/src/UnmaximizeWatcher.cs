using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Watches windows being maximized, minimized, moved and resized. Windows gives an un-maximize
/// no event of its own — it shows only as EVENT_OBJECT_LOCATIONCHANGE, which fires for every
/// frame of every window — so a window is reported as un-maximized when it was last seen
/// maximized, no longer is, and is not being moved or resized with the mouse.
/// </summary>
public sealed class UnmaximizeWatcher : IDisposable
{
    private const uint EVENT_SYSTEM_MOVESIZESTART = 0x000A, EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    private const uint WINEVENT_OUTOFCONTEXT = 0, WINEVENT_SKIPOWNPROCESS = 2;
    private const int OBJID_WINDOW = 0;
    private const uint GA_ROOT = 2;

    private readonly NativeMethods.WinEventDelegate _callback;
    /// <summary>
    /// Handles are remembered between events, because a single location change cannot tell whether
    /// the window was maximized before it.
    /// </summary>
    private readonly HashSet<IntPtr> _maximized = new(), _moving = new(), _minimized = new();
    private IntPtr _moveHook, _locationHook;

    /// <summary>A maximized window is no longer maximized, without being moved or resized by the mouse.</summary>
    public event Action<IntPtr>? Unmaximized;

    /// <summary>A minimized window has come back, not maximized.</summary>
    public event Action<IntPtr>? Unminimized;

    /// <summary>A window started being moved or resized by the mouse. Fired on the thread that pumps the message loop.</summary>
    public event Action<IntPtr>? MoveSizeStarted;

    /// <summary>A window that is being moved or resized has changed its place.</summary>
    public event Action<IntPtr>? MoveSizeMoved;

    /// <summary>A window has stopped being moved or resized.</summary>
    public event Action<IntPtr>? MoveSizeEnded;

    public UnmaximizeWatcher()
    {
        _callback = OnEvent;
        // Start and end are adjacent event numbers, so one hook covers both.
        _moveHook = NativeMethods.SetWinEventHook(EVENT_SYSTEM_MOVESIZESTART, EVENT_SYSTEM_MOVESIZEEND,
            IntPtr.Zero, _callback, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
        // This hook fires for every frame of every window, so the handler must stay cheap.
        _locationHook = NativeMethods.SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, _callback, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
    }

    public bool IsWatching => _moveHook != IntPtr.Zero && _locationHook != IntPtr.Zero;

    private void OnEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (idObject != OBJID_WINDOW || idChild != 0 || hwnd == IntPtr.Zero) return;

        if (eventType == EVENT_SYSTEM_MOVESIZESTART) { _moving.Add(hwnd); MoveSizeStarted?.Invoke(hwnd); return; }
        // A window dragged out of maximized is forgotten here, so the move does not later count as
        // an un-maximize.
        if (eventType == EVENT_SYSTEM_MOVESIZEEND) { _moving.Remove(hwnd); MoveSizeEnded?.Invoke(hwnd); _maximized.Remove(hwnd); return; }

        if (_moving.Contains(hwnd)) MoveSizeMoved?.Invoke(hwnd);

        // A minimized window is remembered, up to a cap, so that its coming back can be told apart.
        if (NativeMethods.IsIconic(hwnd))
        {
            // The cap of 2000 keeps the set from growing with windows that close while minimized;
            // past it, a restore is not reported.
            if (NativeMethods.GetAncestor(hwnd, GA_ROOT) == hwnd && _minimized.Count < 2000) _minimized.Add(hwnd);
            return;
        }
        // A remembered minimized window that is shown again, and not maximized, has come back.
        if (_minimized.Remove(hwnd) && !NativeMethods.IsZoomed(hwnd) && NativeMethods.IsWindow(hwnd))
            Unminimized?.Invoke(hwnd);

        // Checked after the minimized test, since a window minimized from maximized reports
        // iconic, not zoomed.
        if (NativeMethods.IsZoomed(hwnd))
        {
            if (NativeMethods.GetAncestor(hwnd, GA_ROOT) == hwnd) _maximized.Add(hwnd);
            return;
        }
        if (!_maximized.Contains(hwnd) || NativeMethods.IsIconic(hwnd)) return;

        // Removed before the checks below, so a window seen mid-drag is not reported later either.
        _maximized.Remove(hwnd);
        // A window being moved or resized by the mouse, or already gone, is not reported.
        if (_moving.Contains(hwnd) || !NativeMethods.IsWindow(hwnd)) return;
        // A window closed while maximized is never removed otherwise.
        if (_maximized.Count > 500) _maximized.RemoveWhere(h => !NativeMethods.IsWindow(h));

        Unmaximized?.Invoke(hwnd);
    }

    public void Dispose()
    {
        if (_moveHook != IntPtr.Zero) NativeMethods.UnhookWinEvent(_moveHook);
        if (_locationHook != IntPtr.Zero) NativeMethods.UnhookWinEvent(_locationHook);
        _moveHook = _locationHook = IntPtr.Zero;
    }
}
