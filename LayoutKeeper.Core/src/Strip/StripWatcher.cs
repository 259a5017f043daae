namespace LayoutKeeper.Core.Strip;

using LayoutKeeper.Core.Interop;

/// <summary>
/// Watches window events for the moment a candidate can change — destroyed, shown, hidden,
/// renamed, moved, minimized, cloaked, or the foreground moving.
/// </summary>
public sealed class StripWatcher : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003u;     // EVENT_SYSTEM_FOREGROUND
    private const uint EVENT_SYSTEM_MOVESIZESTART = 0x000Au;  // EVENT_SYSTEM_MOVESIZESTART 
    private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000Bu;    // EVENT_SYSTEM_MOVESIZEEND 
    private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016u;  // EVENT_SYSTEM_MINIMIZESTART
    private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017u;    // EVENT_SYSTEM_MINIMIZEEND
    private const uint EVENT_OBJECT_CREATE = 0x8000u;         // EVENT_OBJECT_CREATE 
    private const uint EVENT_OBJECT_DESTROY = 0x8001u;        // EVENT_OBJECT_DESTROY 
    private const uint EVENT_OBJECT_SHOW = 0x8002u;           // EVENT_OBJECT_SHOW 
    private const uint EVENT_OBJECT_HIDE = 0x8003u;           // EVENT_OBJECT_HIDE
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800Bu; // EVENT_OBJECT_LOCATIONCHANGE 
    private const uint EVENT_OBJECT_NAMECHANGE = 0x800Cu;     // EVENT_OBJECT_NAMECHANGE 
    private const uint EVENT_OBJECT_CLOAKED = 0x8017u;        // EVENT_OBJECT_CLOAKED 
    private const uint EVENT_OBJECT_UNCLOAKED = 0x8018u;      // EVENT_OBJECT_UNCLOAKED
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000u;       // WINEVENT_OUTOFCONTEXT 
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002u;     // WINEVENT_SKIPOWNPROCESS 
    private const int OBJID_WINDOW = 0;

    // Kept in a field so the delegate stays alive while native code holds the hooks
    private readonly NativeMethods.WinEventDelegate _callback;

    // Any watched change; true when it was a location change (OBJECT_LOCATIONCHANGE)
    public event Action<nint, bool>? Changed;

    // True when a drag or resize starts; false when it ends.
    public event Action<nint, bool>? MoveSize;

    private readonly List<nint> _hooks = [];

    public StripWatcher()
    {
        _callback = OnEvent;

        // Add hooks to process events
        foreach (var (first, last) in new[]
        {
            (EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND),
            (EVENT_SYSTEM_MOVESIZESTART, EVENT_SYSTEM_MOVESIZEEND),
            (EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND),
            (EVENT_OBJECT_CREATE, EVENT_OBJECT_HIDE),
            (EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_NAMECHANGE),
            (EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED),
        })
        {
            // A range that fails to hook is left out, so watching can be partial; IsWatching only
            // reports whether any hook took.
            var hook = NativeMethods.SetWinEventHook(
                first,
                last,
                IntPtr.Zero,              // No module
                _callback,
                0,                      // All processes
                0,                      // All threads
                WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
            if (hook != IntPtr.Zero)
            {
                _hooks.Add(hook);
            }
        }
    }

    public bool IsWatching => _hooks.Count > 0;

    private void OnEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // OBJID_WINDOW +  WinEventProc: child objects (scrollbars, title bars) also fire.
        if (idObject != OBJID_WINDOW || idChild != 0 || hwnd == IntPtr.Zero)
        {
            return;
        }

        // Ignore child windows; a destroyed window has no ancestor left to check
        if (eventType != EVENT_OBJECT_DESTROY && NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT) != hwnd)
        {
            return;
        }

        if (eventType is >= EVENT_SYSTEM_MOVESIZESTART and <= EVENT_SYSTEM_MOVESIZEEND)
        {
            MoveSize?.Invoke(hwnd, eventType == EVENT_SYSTEM_MOVESIZESTART);
        }

        // A move start raises only MoveSize; a move end raises both MoveSize and Changed.
        if (eventType == EVENT_SYSTEM_MOVESIZESTART)
        {
            return;
        }

        Changed?.Invoke(hwnd, eventType == EVENT_OBJECT_LOCATIONCHANGE);
    }

    public void Dispose()
    {
        foreach (var hook in _hooks)
        {
            NativeMethods.UnhookWinEvent(hook);
        }

        _hooks.Clear();
    }
}
