/*
 * Wraps the shell's SHAppBarMessage calls for windows that reserve a strip along a screen edge.
 * Register sends ABM_NEW with one process-wide callback message and records the handle in a set.
 * Remove and RemoveAll send ABM_REMOVE only for handles in that set, so the shell sees each
 * registration and removal once. Query, SetPos, Activated and Moved pass edges, rectangles and
 * state changes straight to the shell and neither read nor lock the set. Every member that touches
 * the set holds Gate.
 */
namespace LayoutKeeper.Core.Strip;

using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

/// <summary>Windows' app bar arbitration: registers windows as app bars and asks the shell
/// which area an edge may take.</summary>
public static class AppBars
{
    /// <summary>
    /// Zero means the message id has not been fetched yet. RegisterWindowMessage returns the same
    /// id for the same string, so two threads racing on the first read still get one value.
    /// </summary>
    private static uint _callback;

    /// <summary>ABN_POSCHANGED and the rest, one message for the whole process.</summary>
    public static uint CallbackMessage => _callback == 0
        ? _callback = NativeMethods.RegisterWindowMessage("LayoutKeeperStrip.AppBar")
        : _callback;

    /// <summary>
    /// Handles that ABM_NEW accepted. The set stops a second ABM_NEW for the same window and is the
    /// list RemoveAll works through.
    /// </summary>
    private static readonly HashSet<nint> Registered = [];
    private static readonly object Gate = new();


    public static bool IsRegistered(nint window)
    {
        lock (Gate)
        {
            return Registered.Contains(window);
        }
    }

    /// <summary>
    /// Idempotent: a window already recorded returns true without calling the shell again. If the
    /// shell returns zero the handle is not recorded, so a later Remove sends nothing for it.
    /// </summary>
    public static bool Register(nint window)
    {
        lock (Gate)
        {
            if (Registered.Contains(window))
            {
                return true;
            }

            var data = new NativeMethods.APPBARDATA
            {
                cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(),
                hWnd = window,
                uCallbackMessage = CallbackMessage,
            };
            if (NativeMethods.SHAppBarMessage(NativeMethods.ABM_NEW, ref data) == 0)
            {
                return false;
            }

            Registered.Add(window);
            return true;
        }
    }

    /// <summary>
    /// Any value other than Top, Left or Right maps to the bottom edge, the same way the default
    /// branch in Query treats it.
    /// </summary>
    private static uint EdgeOf(StripEdge edge) => edge switch
    {
        StripEdge.Top => NativeMethods.ABE_TOP,
        StripEdge.Left => NativeMethods.ABE_LEFT,
        StripEdge.Right => NativeMethods.ABE_RIGHT,
        _ => NativeMethods.ABE_BOTTOM,
    };


    /// <summary>The area the shell grants at an edge for the caller's proposal, cut to the
    /// strip's thickness from that edge.</summary>
    public static Rect Query(nint window, StripEdge edge, Rect proposal, int thickness)
    {
        // The shell may shift the proposal away from edges that other bars hold. Its return value
        // is ignored, and whatever it wrote into rc is then cut to thickness measured from the
        // chosen edge.
        var data = new NativeMethods.APPBARDATA
        {
            cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(),
            hWnd = window,
            uEdge = EdgeOf(edge),
            rc = DisplayEnumerator.ToNative(proposal),
        };
        NativeMethods.SHAppBarMessage(NativeMethods.ABM_QUERYPOS, ref data);
        // Example: Top edge, a proposal spanning 0 to 1080 vertically, thickness 40. If the shell
        // moves the top to 30 because another bar holds 0 to 30, the bottom becomes 70 and the
        // result spans 30 to 70.
        switch (edge)
        {
            case StripEdge.Top: data.rc.Bottom = data.rc.Top + thickness; break;
            case StripEdge.Left: data.rc.Right = data.rc.Left + thickness; break;
            case StripEdge.Right: data.rc.Left = data.rc.Right - thickness; break;
            default: data.rc.Top = data.rc.Bottom - thickness; break;
        }

        return new Rect(data.rc.Left, data.rc.Top, data.rc.Right, data.rc.Bottom);
    }


    /// <summary>
    /// Only sends ABM_SETPOS. Nothing here moves the window or returns the rectangle the shell
    /// writes back into rc.
    /// </summary>
    public static void SetPos(nint window, StripEdge edge, Rect rect)
    {
        var data = new NativeMethods.APPBARDATA
        {
            cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(),
            hWnd = window,
            uEdge = EdgeOf(edge),
            rc = DisplayEnumerator.ToNative(rect),
        };
        NativeMethods.SHAppBarMessage(NativeMethods.ABM_SETPOS, ref data);
    }

    /// <summary>Tell the shell the bar was activated.</summary>
    public static void Activated(nint window)
    {
        var data = new NativeMethods.APPBARDATA { cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(), hWnd = window };
        NativeMethods.SHAppBarMessage(NativeMethods.ABM_ACTIVATE, ref data);
    }

    public static void Moved(nint window)
    {
        var data = new NativeMethods.APPBARDATA { cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(), hWnd = window };
        NativeMethods.SHAppBarMessage(NativeMethods.ABM_WINDOWPOSCHANGED, ref data);
    }

    public static void Remove(nint window)
    {
        lock (Gate)
        {
            // Removing from the set first makes a second call, or a call for a window that was
            // never registered, a no-op that sends nothing.
            if (!Registered.Remove(window))
            {
                return;
            }

            var data = new NativeMethods.APPBARDATA { cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(), hWnd = window };
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_REMOVE, ref data);
        }
    }

    /// <summary>Exit and dispose: a bar left behind would keep its edge of the work area reserved.</summary>
    public static void RemoveAll()
    {
        lock (Gate)
        {
            foreach (var window in Registered.ToList())
            {
                var data = new NativeMethods.APPBARDATA { cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>(), hWnd = window };
                // Failures are swallowed so one bad handle cannot stop the rest from being
                // released. The set is cleared afterwards either way.
                try
                {
                    NativeMethods.SHAppBarMessage(NativeMethods.ABM_REMOVE, ref data);
                }
                catch (Exception)
                {
                }
            }

            Registered.Clear();
        }
    }

    /// <summary>How many bars are registered.</summary>
    public static int Count
    {
        get
        {
            lock (Gate)
            {
                return Registered.Count;
            }
        }
    }
}
