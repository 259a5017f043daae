using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Watches for another program bringing a top-level window up on the screen. EVENT_OBJECT_SHOW
/// is the moment the window is shown, so it can be given its place as soon as it appears.
/// </summary>
public sealed class WindowShownWatcher : IDisposable
{
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint WINEVENT_OUTOFCONTEXT = 0, WINEVENT_SKIPOWNPROCESS = 2;
    private const int OBJID_WINDOW = 0;
    private const uint GA_ROOT = 2;

    private readonly NativeMethods.WinEventDelegate _callback;
    private IntPtr _hook;

    /// <summary>A top-level window has been shown. Fired on the thread that pumps the message loop.</summary>
    public event Action<IntPtr>? Shown;

    public WindowShownWatcher()
    {
        // A delegate handed to native code is not kept alive by it; without this field the garbage
        // collector could free it and the next event would call into freed memory.
        _callback = OnEvent; // keep a reference: the callback must not be collected while the hook runs
        // Out of context, so events arrive through this thread's message loop; a thread with no
        // loop never fires Shown. A failed hook leaves _hook zero, which IsWatching reports.
        _hook = NativeMethods.SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, IntPtr.Zero,
            _callback, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
    }

    public bool IsWatching => _hook != IntPtr.Zero;

    private void OnEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Events for carets, cursors and child objects carry other ids and are dropped here.
        if (idObject != OBJID_WINDOW || idChild != 0 || hwnd == IntPtr.Zero) return;
        // Only the window itself is interesting, not a control inside one becoming visible.
        if (NativeMethods.GetAncestor(hwnd, GA_ROOT) != hwnd) return;
        Shown?.Invoke(hwnd);
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) NativeMethods.UnhookWinEvent(_hook);
        // Cleared so that a second Dispose does not unhook the same handle twice.
        _hook = IntPtr.Zero;
    }
}
